/*
 * Fixed string values for the IPC protocol: command names, error codes, event names, the blocked
 * reason, and protect modes and verbs. Only the string values are sent, so renaming a constant
 * leaves messages unchanged. Editing a value changes what gets sent or matched.
 */
namespace RalveMex.Ipc;

/// 命令名。
public static class Cmd
{
    /// <summary>
    /// Evt.Status below holds the same "status" string; the two are kept in different tables.
    /// </summary>
    public const string Status = "status";
    public const string Nodes = "nodes";
    public const string Connect = "connect";
    public const string Disconnect = "disconnect";
    public const string Speedtest = "speedtest";

    // 账户门面。
    public const string Login = "login";
    public const string Register = "register";
    public const string Logout = "logout";
    public const string Routing = "routing";
    /// <summary>
    /// Cmd.Gateway is "gateway" but ErrCode.Gateway is "gateway_error", so don't swap them.
    /// </summary>
    public const string Gateway = "gateway";

    // 邮箱验证那一组。
    public const string Forgot = "forgot";
    public const string Reset = "reset";
    /// <summary>
    /// These use snake_case values, unlike the single-word commands above.
    /// </summary>
    public const string RegisterCode = "register_code";
    public const string LoginCode = "login_code";

    /// 本机的「开机自动连接」开关。存在服务这边而不是界面的本地设置文件里，
    /// 因为服务开机就拉起来 —— 开机连的时候界面进程还不存在。
    public const string AutoConnect = "auto_connect";

    // 升级。
    public const string Update = "update";
    public const string UpdateApply = "update_apply";

    // 在线客服。
    public const string Support = "support";

    // 保护机制。
    public const string Protect = "protect";
}

/// ErrorDetail.Code 的字符串常量。集中放，拼写不走样。
public static class ErrCode
{
    public const string AuthRequired = "auth_required";
    public const string UnknownCmd = "unknown_cmd";
    public const string BadArg = "bad_arg";
    public const string UnknownNode = "unknown_node";
    public const string PathDenied = "path_denied";

    /// 账户门面一组。code 字段只在某个 cmd 的范围内有意义，
    /// 共用常量只是为了拼写不走样。
    public const string Gateway = "gateway_error";

    /// 未捕获异常那一支会写这个。
    public const string Internal = "internal";

    public const string EmailNotFound = "email_not_found";
    public const string BadInvite = "bad_invite";
    /// <summary>
    /// The constant is named Evicted, but its value is "device_evicted".
    /// </summary>
    public const string Evicted = "device_evicted";
}

public static class Evt
{
    public const string Status = "status";
    public const string Notice = "notice";
    public const string Blocked = "blocked";
}

/// Evt.Blocked.Reason 的取值。
public static class PausedReason
{
    public const string DedicatedDown = "dedicated_down";
}

/// 保护模式。
public static class ProtectMode
{
    public const string Vpn = "vpn";       // 只在隧道内守护
    public const string Always = "always"; // 一直守护
}

/// Cmd.Protect 的动词分发。
public static class ProtectOp
{
    /// <summary>
    /// There are seven verbs, all lowercase single words. They are sub-operations under
    /// Cmd.Protect, not commands of their own.
    /// </summary>
    public const string Get = "get";
    public const string Set = "set";
    public const string Mode = "mode";
    public const string Allow = "allow";
    public const string Reblock = "reblock";
    public const string Leak = "leak";
    public const string Clear = "clear"; // 清记录，不动规则
}
