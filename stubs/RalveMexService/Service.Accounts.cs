// 替身服务（stand-in，见 README）：账号、验证码和登录。验证码是随机的 6 位数字，打印在控制台上代替邮件。
using System.Security.Cryptography;
using System.Text.Json;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Stub;

public sealed class Account
{
    public int Id;
    public string Email = "";
    public string? Password;
    public bool EmailVerified;
    public string Tier = "";
    public string? PlanCode;
    public long ExpiresMs;
    public long TrafficLimit, TrafficUsed, TrafficResetAt;
    public int UnreadSupport;
    public DedicatedExitView? Dedicated;
    public string InviteCode = "";
    public Account? InvitedBy;
    public readonly List<int> Friends = new();
    public long PointsAvailable, PointsPending, PointsRedeemed;
    public readonly List<StatementRow> Statement = new();
    public readonly List<DeviceView> Devices = new();
    public readonly List<MessageItem> Messages = new();
    public readonly List<SupportMessage> Support = new();
    public readonly List<OrderView> Orders = new();
}

public sealed partial class Service
{
    const string WrongCode = "验证码不对或已过期，重新获取一个";
    const string BadInvite = "这个邀请码不存在，检查一下或者先空着";

    readonly List<Account> _accounts = new();

    void Seed()
    {
        var a = NewAccount(SeedEmail, SeedPassword, null);
        a.EmailVerified = true;
        a.InviteCode = "FRIEND";
        SetPlan(a, "basic-month", Now + 20 * Day);
        a.TrafficUsed = 37L << 30;
        a.PointsAvailable = 500;
        a.Statement.Add(new StatementRow { AtMs = Now - 86_400_000L * 30, Points = 500, Note = "好友首单返积分" });
        a.Devices.Add(new DeviceView { DeviceId = "office-pc", Label = "办公室电脑", Platform = "windows", AppVersion = "2.3.1", LastSeenMs = Now - 86_400_000L * 9 });
        a.Devices.Add(new DeviceView { DeviceId = "pixel-8", Label = "Pixel 8", Model = "Pixel 8", Platform = "android", AppVersion = "2.4.0", LastSeenMs = Now - 3_600_000L * 3 });
    }

    Account NewAccount(string email, string? password, Account? invitedBy)
    {
        var a = new Account
        {
            Id = 1000 + _accounts.Count, Email = email, Password = password, InvitedBy = invitedBy,
            InviteCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6),
        };
        invitedBy?.Friends.Add(a.Id);
        a.Messages.Add(new MessageItem { Id = "m1", Title = "欢迎使用 RalveMex", Body = "账号建好了。开通套餐后就能连上所有线路。", CreatedMs = Now });
        _accounts.Add(a);
        return a;
    }

    Account? Find(string email) => _accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    Account? Invite(string? code) => string.IsNullOrEmpty(code) ? null
        : _accounts.FirstOrDefault(a => a.InviteCode == code.ToUpperInvariant()) ?? throw new IpcException(ErrCode.BadInvite, BadInvite);

    // ---- 验证码：按用途分开，同一邮箱 60 秒内只发一次 ----

    void SendCode(string purpose, string email, bool deliver = true)
    {
        var key = purpose + ":" + email.ToLowerInvariant();
        if (_codes.TryGetValue(key, out var old) && DateTime.UtcNow - old.At < TimeSpan.FromSeconds(60))
            throw new IpcException(ErrCode.BadArg, "太频繁了，过一会儿再试");
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        // 没发出去的也记一笔（没有码，什么都对不上），好让「太频繁」对任何邮箱都一样。
        _codes[key] = (deliver ? code : null, DateTime.UtcNow);
        if (!deliver) return;
        Console.WriteLine($"验证码 [{purpose}] {email}: {code}");
        CodeSent?.Invoke(email, code);
    }

    /// 对上了才算；10 分钟过期。consume = false 时先不作废（邀请码不对还要拿它重试）。
    void CheckCode(string purpose, string email, string code, bool consume = true)
    {
        var key = purpose + ":" + email.ToLowerInvariant();
        if (!_codes.TryGetValue(key, out var c) || c.Code != code || DateTime.UtcNow - c.At > TimeSpan.FromMinutes(10))
            throw new IpcException(ErrCode.BadArg, WrongCode);
        if (consume) _codes.Remove(key);
    }

    static void CheckPassword(string password)
    {
        if (password.Length < 8) throw new IpcException(ErrCode.BadArg, "密码至少 8 位。");
    }

    object LoginCode(string email)
    {
        SendCode("login", email);
        return new { new_account = Find(email) is null };
    }

    object RegisterCode(string email)
    {
        if (Find(email) is not null) throw new IpcException(ErrCode.BadArg, "这个邮箱已经注册过了");
        SendCode("register", email);
        return new { };
    }

    object Register(JsonElement args)
    {
        var email = Str(args, "email");
        var password = Str(args, "password");
        if (Find(email) is not null) throw new IpcException(ErrCode.BadArg, "这个邮箱已经注册过了");
        CheckPassword(password);
        CheckCode("register", email, Str(args, "code"), consume: false);
        var inviter = Invite(Opt(args, "invite"));
        CheckCode("register", email, Str(args, "code"));
        SignIn(NewAccount(email, password, inviter));
        return new { };
    }

    object Login(JsonElement args)
    {
        var email = Str(args, "email");
        var acct = Find(email);
        var isNew = false;
        if (Opt(args, "password") is { } password)
        {
            if (acct is null) throw new IpcException(ErrCode.EmailNotFound, "这个邮箱还没注册。");
            if (acct.Password != password) throw new IpcException(ErrCode.BadArg, "密码不对。");
        }
        else
        {
            var code = Str(args, "code");
            CheckCode("login", email, code, consume: false);
            var inviter = acct is null ? Invite(Opt(args, "invite")) : null;
            CheckCode("login", email, code);
            if (acct is null)
            {
                acct = NewAccount(email, null, inviter);
                isNew = true;
            }
        }
        return new { new_account = isNew, device_full = SignIn(acct) };
    }

    /// 这台设备登上这个账号。设备超过上限时照样登上，回一个 DeviceFull：最久没用的另一台会被请出去。
    DeviceFull? SignIn(Account a)
    {
        _me = a;
        a.Devices.RemoveAll(d => d.DeviceId == ThisDevice);
        a.Devices.Add(new DeviceView { DeviceId = ThisDevice, Label = "这台电脑", Platform = "windows", AppVersion = Version, LastSeenMs = Now });
        _status.LoggedIn = true;
        _status.Email = a.Email;
        _status.Evicted = null;
        PushStatus();
        var others = a.Devices.Where(d => d.DeviceId != ThisDevice).OrderBy(d => d.LastSeenMs).ToList();
        var limit = DeviceLimit(a);
        if (a.Devices.Count <= limit) return null;
        return new DeviceFull
        {
            Limit = limit, Plan = PlanName(a), WillEvict = Full(others[0]), Devices = others.Select(Full).ToArray(),
        };
    }

    static FullDevice Full(DeviceView d) => new()
    {
        DeviceId = d.DeviceId, Label = d.Label ?? "", Platform = d.Platform ?? "", AppVersion = d.AppVersion, LastSeenMs = d.LastSeenMs,
    };

    /// 设备超过上限、界面又没自己删掉一台时，在下一次设备调用里请走最久没用的另一台。
    void TrimDevices(Account a)
    {
        while (a.Devices.Count > DeviceLimit(a))
            a.Devices.Remove(a.Devices.Where(d => d.DeviceId != ThisDevice).MinBy(d => d.LastSeenMs)!);
    }

    object Forgot(string email)
    {
        // 不管邮箱注册没注册，回的都一样；只有注册过的才真的发。
        SendCode("reset", email, deliver: Find(email) is not null);
        return new { };
    }

    object Reset(JsonElement args)
    {
        var email = Str(args, "email");
        var password = Str(args, "password");
        CheckPassword(password);
        CheckCode("reset", email, Str(args, "code"));
        Find(email)!.Password = password;
        return new { };
    }

    JsonElement Logout()
    {
        _me?.Devices.RemoveAll(d => d.DeviceId == ThisDevice);
        _me = null;
        _status.LoggedIn = false;
        _status.Email = null;
        return Disconnect();
    }
}
