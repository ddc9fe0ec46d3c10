// 替身服务（stand-in，见 README）：代替 Windows 上的 RalveMexService。只在内存里，按自己的状态办事：
// 登录和验证码、线路和隧道（只是状态，不真的转发流量）、实时保护、更新、客服，
// 以及转发给账号服务器的 gateway 调用（那一半在 Service.Gateway.cs）。
using System.Security.Cryptography;
using System.Text.Json;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Stub;

public sealed partial class Service
{
    public const string Version = "2.4.0";
    public const string ThisDevice = "this-pc";
    /// 种子账号：基础版，两台设备上限，另外已经有两台设备 —— 登录就会遇到设备已满。
    public const string SeedEmail = "demo@example.com";
    public const string SeedPassword = "demo-pass-1";

    readonly object _lock = new();
    readonly Status _status = new() { SvcVersion = Version, Device = ThisDevice, Mode = "all", Apps = [] };
    readonly Dictionary<string, (string? Code, DateTime At)> _codes = new();
    readonly string _latest;
    readonly bool _required;
    Account? _me;
    int _connectGen;

    // 实时保护
    bool _protectReady;
    readonly List<ProtectSite> _sites = new();
    readonly List<string> _allowed = new();
    readonly int[] _week = new int[7];

    static readonly NodeView[] AllNodes =
    [
        new() { Id = "hk-1", Label = "香港 01", Iso = "HK", Group = "亚洲" },
        new() { Id = "hk-2", Label = "香港 02", Iso = "HK", Group = "亚洲" },
        new() { Id = "jp-1", Label = "东京 01", Iso = "JP", Group = "亚洲" },
        new() { Id = "sg-1", Label = "新加坡 01", Iso = "SG", Group = "亚洲" },
        new() { Id = "us-1", Label = "洛杉矶 01", Iso = "US", Group = "美洲" },
        new() { Id = "de-1", Label = "法兰克福 01", Iso = "DE", Group = "欧洲" },
    ];

    /// 服务推给所有界面的事件：(Evt.*, data)。
    public event Action<string, object>? Event;

    /// 发出去的验证码打印在控制台（代替邮件）；这里同样报一次，给测试用。
    public event Action<string, string>? CodeSent;

    public Service(string? latest = null, bool required = false)
    {
        _latest = latest ?? Version;
        _required = required;
        _status.UpdateRequired = Update().Required;
        Seed();
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public object Handle(string cmd, JsonElement args)
    {
        lock (_lock)
        {
            return cmd switch
            {
                Cmd.Status => Snapshot(),
                Cmd.Nodes => Nodes(),
                Cmd.Connect => Connect(Opt(args, "node")),
                Cmd.Disconnect => Disconnect(),
                Cmd.Speedtest => new { rtt_ms = Rtt(Node(Str(args, "node"))) },
                Cmd.Login => Login(args),
                Cmd.LoginCode => LoginCode(Str(args, "email")),
                Cmd.RegisterCode => RegisterCode(Str(args, "email")),
                Cmd.Register => Register(args),
                Cmd.Forgot => Forgot(Str(args, "email")),
                Cmd.Reset => Reset(args),
                Cmd.Logout => Logout(),
                Cmd.Routing => SetStatus(s => { s.Mode = Str(args, "mode"); s.Apps = args.TryGetProperty("apps", out var a) ? a.Deserialize<string[]>() : []; }),
                Cmd.AutoConnect => SetStatus(s => s.AutoConnect = args.GetProperty("on").GetBoolean()),
                Cmd.Gateway => Gateway(Str(args, "method"), Str(args, "path"), args.TryGetProperty("body", out var b) ? b : default),
                Cmd.Update => Update(),
                Cmd.UpdateApply => throw new IpcException(ErrCode.BadArg, "还没有下载好的新版本。"),
                Cmd.Support => Support(args),
                Cmd.Protect => Protect(args.Deserialize<ProtectArg>(Pipe.Json) ?? new()),
                _ => throw new IpcException(ErrCode.UnknownCmd, "不认识的命令：" + cmd),
            };
        }
    }

    static string Str(JsonElement args, string name) => Opt(args, name) ?? throw new IpcException(ErrCode.BadArg, "缺少参数 " + name);

    static string? Opt(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    Account SignedIn() => _me ?? throw new IpcException(ErrCode.AuthRequired, "请先登录。");

    // ---- 状态 ----

    JsonElement Snapshot() => JsonSerializer.SerializeToElement(_status, Pipe.Json);

    void PushStatus()
    {
        var live = _status.State is "connected" or "recovering";
        _status.ProtectActive = _status.ProtectOn && (_status.ProtectMode == ProtectMode.Always || live);
        _status.Guarding = _status.ProtectActive;
        _status.ProtectToday = _week[6];
        Event?.Invoke(Evt.Status, Snapshot());
    }

    JsonElement SetStatus(Action<Status> change)
    {
        change(_status);
        PushStatus();
        return Snapshot();
    }

    // ---- 线路和隧道 ----

    object Nodes()
    {
        SignedIn();
        return new { nodes = AllNodes };
    }

    static NodeView Node(string id) => AllNodes.FirstOrDefault(n => n.Id == id)
        ?? throw new IpcException(ErrCode.UnknownNode, "没有这条线路：" + id);

    /// 首跳延迟：每条线路一个基数，加一点抖动。
    static int Rtt(NodeView n) => n.Iso switch { "HK" => 35, "JP" => 60, "SG" => 70, "US" => 160, _ => 210 } + RandomNumberGenerator.GetInt32(0, 15);

    JsonElement Connect(string? nodeId)
    {
        SignedIn();
        var n = Node(nodeId ?? _status.NodeId ?? AllNodes[0].Id);
        var gen = ++_connectGen;
        _status.State = "connecting";
        _status.NodeId = n.Id;
        _status.NodeLabel = n.Label;
        _status.LastFail = null;
        PushStatus();
        // 隧道建起来要一会儿：稍后推 connected。
        _ = Task.Delay(200).ContinueWith(_ =>
        {
            lock (_lock)
            {
                if (gen != _connectGen || _status.State != "connecting") return;
                _status.State = "connected";
                _status.Since = Now;
                _status.Protocol = "wg";
                _status.ExitIp = "203.0.113." + (10 + Array.IndexOf(AllNodes, n));
                _status.ExitRegion = n.Iso;
                _status.ExitLabel = n.Label;
                _status.RttMs = Rtt(n);
                _protectReady = true; // 第一次连上时拦截名单下好了
                PushStatus();
            }
        });
        return Snapshot();
    }

    JsonElement Disconnect()
    {
        _connectGen++;
        _status.State = "idle";
        _status.ExitIp = _status.ExitRegion = _status.ExitLabel = _status.Protocol = null;
        _status.RttMs = 0;
        _status.Since = 0;
        PushStatus();
        return Snapshot();
    }

    // ---- 外面的世界（控制台行和测试都调这些） ----

    /// 一次被拦下的访问。实时保护没在工作、或这个网站放行过时什么都不发生，返回 false。
    public bool Block(string site, int cat)
    {
        lock (_lock)
        {
            if (!_status.ProtectActive || _allowed.Contains(site)) return false;
            var at = Now;
            _sites.Insert(0, new ProtectSite { Site = site, Cat = cat, At = at });
            _week[6]++;
            Event?.Invoke(Evt.Blocked, new BlockedEvent { Site = site, Cat = cat, At = at });
            PushStatus();
            return true;
        }
    }

    /// 这台设备在别处被退出登录；连着的隧道不受影响。
    public void Evict(string reason, string by)
    {
        lock (_lock)
        {
            _me?.Devices.RemoveAll(d => d.DeviceId == ThisDevice);
            _me = null;
            _status.LoggedIn = false;
            _status.Evicted = new Evicted { Reason = reason, By = by, AtMs = Now };
            PushStatus();
        }
    }

    public void Pause(string? reason)
    {
        lock (_lock)
        {
            _status.Paused = reason;
            PushStatus();
        }
    }

    // ---- 更新 ----

    UpdateInfo Update()
    {
        var has = System.Version.Parse(_latest) > System.Version.Parse(Version);
        return new UpdateInfo
        {
            Current = Version, Latest = _latest, Has = has, Required = has && _required,
            Note = has ? null : "已经是最新版本。", Url = has ? "https://vpn.example/download/" : null,
        };
    }

    // ---- 客服 ----

    object Support(JsonElement args)
    {
        var me = SignedIn();
        if (Str(args, "op") == "thread")
        {
            me.UnreadSupport = 0;
            return new SupportThreadResponse { Messages = me.Support.ToArray() };
        }
        var body = Str(args, "body").Trim();
        if (body.Length == 0) throw new IpcException(ErrCode.BadArg, "写点什么再发。");
        var m = new SupportMessage { Id = "s" + (me.Support.Count + 1), Body = body, CreatedMs = Now };
        me.Support.Add(m);
        return new SupportPostResponse { Message = m };
    }

    // ---- 实时保护 ----

    ProtectView Protect(ProtectArg a)
    {
        switch (a.Op)
        {
            case ProtectOp.Get: break;
            case ProtectOp.Set:
                _status.ProtectOn = a.On ?? throw new IpcException(ErrCode.BadArg, "缺少参数 on");
                if (a.Mode is not null) _status.ProtectMode = a.Mode;
                PushStatus();
                break;
            case ProtectOp.Mode:
                _status.ProtectMode = a.Mode is ProtectMode.Vpn or ProtectMode.Always ? a.Mode : throw new IpcException(ErrCode.BadArg, "不认识的模式");
                PushStatus();
                break;
            case ProtectOp.Allow or ProtectOp.Reblock:
                var site = a.Site ?? throw new IpcException(ErrCode.BadArg, "缺少参数 site");
                var allow = a.Op == ProtectOp.Allow;
                _allowed.Remove(site);
                if (allow) _allowed.Add(site);
                foreach (var s in _sites.Where(s => s.Site == site)) s.Allowed = allow;
                break;
            case ProtectOp.Clear:
                _sites.Clear();
                Array.Clear(_week);
                PushStatus();
                break;
            case ProtectOp.Leak:
                if (_status.State is not ("connected" or "recovering"))
                    throw new IpcException(ErrCode.BadArg, "先连上加速才能检查。");
                return new ProtectView
                {
                    Ready = _protectReady, Sites = _sites.ToList(), Allowed = _allowed.ToList(), Week = [.. _week],
                    Leak =
                    [
                        new() { Title = "网站看到的地址", Value = _status.ExitIp ?? "", Why = "是加速的出口地址，不是你的", Ok = true },
                        new() { Title = "查网址这一步", Value = "走加速", Why = "查地址的请求也在加速里", Ok = true },
                        new() { Title = "另一条上网通道", Value = "已拦住", Why = "IPv6 没有绕开加速", Ok = true },
                    ],
                };
            default: throw new IpcException(ErrCode.BadArg, "不认识的操作：" + a.Op);
        }
        return new ProtectView { Ready = _protectReady, Sites = _sites.ToList(), Allowed = _allowed.ToList(), Week = [.. _week] };
    }
}
