/*
 * AppState is the one process-wide object the UI binds to. Start records the UI
 * SynchronizationContext. Outside demo mode, RunAsync keeps reconnecting an IpcClient, refreshes
 * status and account on each connect, and waits until the pipe closes. Pushed events and status
 * replies both go through ApplyStatus, which replaces Status and decides when to raise the
 * eviction events. Account-server requests go to the service as Gateway commands. Most commands
 * check Demo first and use the in-memory demo instead. Set raises PropertyChanged only when a
 * value actually changes.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RalveMex.Gateway;
using RalveMex.Growth;
using RalveMex.Ipc;
using RalveMex.Views;

namespace RalveMex;

/// 界面唯一的状态对象：服务的状态、账号、线路，以及所有发给服务的命令。
/// 这里不碰 WPF：事件经 Start 时记下的 SynchronizationContext 回到界面线程。
public sealed partial class AppState : INotifyPropertyChanged
{
    public static AppState Current { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    /// 第一次开启实时保护时的提示（只一次）。
    public event Action<string>? ProtectOnNotice;
    /// 这台设备在别处被退出了（没连着时才报；连着时先在首页横幅里说，断开后再报）。
    public event Action<Evicted>? EvictedOut;
    /// 登录失效，参数是邮箱，好让登录页填上。
    public event Action<string>? AuthLost;
    /// <summary>
    /// Raised for every blocked site. Service events arrive already posted to the UI thread, while
    /// DemoBlocked raises it directly.
    /// </summary>
    public event Action<BlockedEvent>? ProtectBlocked;

    SynchronizationContext? _ui;
    IpcClient? _ipc;
    /// <summary>
    /// _statusSeen stays false until the first status is applied. _evictRaised makes sure an
    /// eviction is reported once, and is cleared again when a status arrives without Evicted.
    /// </summary>
    bool _statusSeen, _evictRaised;
    readonly object _statusLock = new();

    public bool Demo { get; private set; }
    public HashSet<string> DemoFlags { get; } = new();

    Status _status = new();
    public Status Status
    {
        get => _status;
        // The setter does not compare values, so reassigning the same instance still notifies.
        // LoggedIn is raised as well because it is derived from Status.
        private set { _status = value; Raise(); Raise(nameof(LoggedIn)); }
    }

    public bool LoggedIn => Status.LoggedIn;

    bool _serviceRunning;
    public bool ServiceRunning { get => _serviceRunning; private set => Set(ref _serviceRunning, value); }

    AccountView? _account;
    public AccountView? Account { get => _account; private set => Set(ref _account, value); }

    Access _access;
    public Access Access { get => _access; private set => Set(ref _access, value); }

    /// 最近一次账号或设备已满回复里的设备上限和套餐名；退出登录后也留着，被顶掉的页面要用。
    int _knownDeviceLimit;
    public int KnownDeviceLimit { get => _knownDeviceLimit; private set => Set(ref _knownDeviceLimit, value); }
    string _knownPlan = "";
    public string KnownPlan { get => _knownPlan; private set => Set(ref _knownPlan, value); }

    DeviceFull? _lastDeviceFull;
    public DeviceFull? LastDeviceFull { get => _lastDeviceFull; private set => Set(ref _lastDeviceFull, value); }

    NodeView[] _nodes = [];
    public NodeView[] Nodes { get => _nodes; private set => Set(ref _nodes, value); }

    PublicSummaryResponse? _publicSummary;
    public PublicSummaryResponse? PublicSummary { get => _publicSummary; private set => Set(ref _publicSummary, value); }

    ReferralView? _referral;
    public ReferralView? Referral { get => _referral; private set => Set(ref _referral, value); }

    /// 从分享链接 / 剪贴板拿到的朋友邀请码，存在本机设置里，注册或登录用掉后清空。
    public string FriendInviteCode
    {
        // Each assignment writes the settings file straight away.
        get => UiSettings.Current.FriendInvite ?? "";
        set
        {
            UiSettings.Current.FriendInvite = value;
            UiSettings.Current.Save();
            Raise();
        }
    }

    /// <summary>
    /// 演示模式只填演示数据、不开管道；否则后台一直连着服务，服务不在时每 2 秒重试。
    /// 这里不弹更新提示：启动时只静默记下 UpdateRequired，「我的」里用户自己点才查、才问。
    /// </summary>
    public void Start(bool demo, IEnumerable<string> flags)
    {
        // Start must be called on the UI thread so that this captures its context. If it is null,
        // as in tests, Post runs actions inline.
        _ui = SynchronizationContext.Current;
        Demo = demo;
        DemoFlags.UnionWith(flags);
        if (demo) FillDemo();
        else _ = RunAsync();
    }

    async Task RunAsync()
    {
        while (true)
        {
            try
            {
                // The connect timeout is 2000 ms. Events are posted to the UI thread before
                // OnEvent sees them. A failure here, or in the refreshes below, lands in the
                // catch, disposes the client and waits 2 s before retrying.
                using var ipc = await IpcClient.ConnectAsync((evt, data) => Post(() => OnEvent(evt, data)), 2000);
                _ipc = ipc;
                Post(() => ServiceRunning = true);
                // Status comes first so that LoggedIn reflects the service before deciding whether
                // to load the account.
                await RefreshAsync();
                if (LoggedIn) await RefreshAccountAsync();
                // This waits here until the read loop ends; leaving the block then disposes the
                // client.
                await ipc.Closed;
            }
            catch { /* 服务不在：稍后再连 */ }
            // Clearing _ipc makes CallAsync throw the "service not running" IOException while
            // disconnected.
            _ipc = null;
            Post(() => ServiceRunning = false);
            await Task.Delay(2000);
        }
    }

    void Post(Action a)
    {
        if (_ui is null) a();
        else _ui.Post(_ => a(), null);
    }

    void OnEvent(string evt, JsonElement data)
    {
        switch (evt)
        {
            case Evt.Status:
                ApplyStatus(data.Deserialize<Status>(Pipe.Json)!);
                break;
            case Evt.Notice:
                // A Notice event patches two fields of the current Status without replacing it; a
                // missing key clears that field. Status must be raised by hand because its setter
                // is not used.
                Status.Notice = data.TryGetProperty("notice", out var n) ? n.GetString() : null;
                Status.NoticeLevel = data.TryGetProperty("notice_level", out var l) ? l.GetString() : null;
                Raise(nameof(Status));
                break;
            case Evt.Blocked:
                ProtectBlocked?.Invoke(data.Deserialize<BlockedEvent>(Pipe.Json)!);
                break;
        }
    }

    void ApplyStatus(Status s)
    {
        // 没有界面线程（测试里）时，回复和事件会在两个线程上同时到：一次只处理一个。
        lock (_statusLock) ApplyStatusLocked(s);
    }

    void ApplyStatusLocked(Status s)
    {
        // 第一次拿到状态时旧状态当 ""：启动时不响提示音。
        var prev = _statusSeen ? Status.State : "";
        var email = Status.Email;
        _statusSeen = true;
        Status = s;
        // This gets the old and new state, with "" as the old state on the very first status.
        Feedback.OnTransition(prev, s.State);
        // While connected or recovering, an eviction waits without being reported, and a later
        // status after the disconnect reports it. An expired reason becomes AuthLost; any other
        // reason becomes EvictedOut.
        if (s.Evicted is null) _evictRaised = false;
        else if (!_evictRaised && s.State is not ("connected" or "recovering"))
        {
            _evictRaised = true;
            if (DeviceUi.IsExpired(s.Evicted.Reason)) AuthLost?.Invoke(s.Email ?? email ?? "");
            else EvictedOut?.Invoke(s.Evicted);
        }
    }

    // ---- 调服务 ----

    Task<JsonElement> CallAsync(string cmd, object? args = null, CancellationToken ct = default)
        => (_ipc ?? throw new IOException("加速服务没在运行")).CallAsync(cmd, args, ct);

    /// <summary>
    /// The non-null assertion means a null data payload yields null despite the type.
    /// </summary>
    async Task<T> CallAsync<T>(string cmd, object? args = null, CancellationToken ct = default)
        => (await CallAsync(cmd, args, ct)).Deserialize<T>(Pipe.Json)!;

    async Task CallStatusAsync(string cmd, object? args = null)
    {
        // In demo mode this returns without touching state; demo callers update state themselves.
        if (Demo) return;
        ApplyStatus(await CallAsync<Status>(cmd, args));
    }

    public Task RefreshAsync() => CallStatusAsync(Cmd.Status);

    public async Task LoginAsync(string email, string password)
    {
        // Demo login also publishes the device-full sample, so that screen can be shown.
        if (Demo) { DemoSignIn(); SetDeviceFull(DemoDeviceFull()); return; }
        await AfterLoginAsync(await CallAsync(Cmd.Login, new { email, password }));
    }

    /// 给邮箱发登录验证码；返回这个邮箱是不是新的（输完验证码会建号）。
    public async Task<bool> LoginCodeAsync(string email)
        => !Demo && NewAccount(await CallAsync(Cmd.LoginCode, new { email }));

    /// 用验证码登录（新邮箱就此建号）；返回是不是新账号。
    public async Task<bool> LoginWithCodeAsync(string email, string code, string? invite)
    {
        if (Demo) { DemoSignIn(); return false; }
        // This uses the same Login command as the password form, with code and invite in place of
        // password.
        var data = await CallAsync(Cmd.Login, new { email, code, invite });
        await AfterLoginAsync(data);
        return NewAccount(data);
    }

    /// <summary>
    /// A missing new_account field counts as false.
    /// </summary>
    static bool NewAccount(JsonElement data) => data.TryGetProperty("new_account", out var v) && v.GetBoolean();

    async Task AfterLoginAsync(JsonElement data)
    {
        // A reply without device_full clears LastDeviceFull. This runs before the refreshes so
        // that the device-full data is in place first.
        SetDeviceFull(data.TryGetProperty("device_full", out var df) ? df.Deserialize<DeviceFull>(Pipe.Json) : null);
        await RefreshAsync();
        await RefreshAccountAsync();
    }

    void SetDeviceFull(DeviceFull? df)
    {
        // LastDeviceFull is always replaced, but the known limit and plan are only overwritten
        // when a value is present, so they survive logout.
        LastDeviceFull = df;
        if (df is null) return;
        KnownDeviceLimit = df.Limit;
        KnownPlan = df.Plan;
    }

    public Task RegisterCodeAsync(string email, CancellationToken ct = default)
        => Demo ? Task.CompletedTask : CallAsync(Cmd.RegisterCode, new { email }, ct);

    /// 注册即登录：成功后像登录一样拉一次账号。
    public async Task RegisterAsync(string email, string password, string code, string? invite, CancellationToken ct = default)
    {
        if (Demo) { DemoSignIn(); return; }
        // An empty invite is sent as null.
        await CallAsync(Cmd.Register, new { email, password, code, invite = string.IsNullOrEmpty(invite) ? null : invite }, ct);
        await RefreshAccountAsync();
    }

    public Task ForgotAsync(string email, CancellationToken ct = default)
        => Demo ? Task.CompletedTask : CallAsync(Cmd.Forgot, new { email }, ct);

    public Task ResetPasswordAsync(string email, string code, string password, CancellationToken ct = default)
        => Demo ? Task.CompletedTask : CallAsync(Cmd.Reset, new { email, code, password }, ct);

    public async Task LogoutAsync()
    {
        // In demo mode CallStatusAsync returns at once and DemoSignOut does the work. After that,
        // account, nodes and referral are cleared and Access recomputes to None, while
        // KnownDeviceLimit and KnownPlan stay.
        await CallStatusAsync(Cmd.Logout);
        if (Demo) DemoSignOut();
        Account = null;
        Nodes = [];
        Referral = null;
        TickAccess();
    }

    public async Task ConnectAsync(string? node = null)
    {
        // A null node keeps the current node.
        if (Demo) { DemoSetState("connected", node); return; }
        await CallStatusAsync(Cmd.Connect, new { node });
    }

    public async Task DisconnectAsync()
    {
        if (Demo) { DemoSetState("idle", null); return; }
        await CallStatusAsync(Cmd.Disconnect);
    }

    /// 先刷新线路（已登录时），再补测首跳延迟。
    public async Task RefreshThenFillHop1Async(Func<bool> stillWanted)
    {
        if (!Demo && LoggedIn)
        {
            // If this fails the current nodes are kept; a null list becomes an empty array.
            try { Nodes = (await CallAsync<NodesReply>(Cmd.Nodes)).Nodes ?? []; }
            catch { /* 拿不到就用手上的 */ }
        }
        await FillHop1Async(stillWanted);
    }

    /// 给还没测过（rtt_ms 为 0）的线路逐个测速；页面不再需要时停下。
    public async Task FillHop1Async(Func<bool> stillWanted)
    {
        if (Demo) return;
        // ToArray takes a snapshot, so replacing Nodes during the loop does not disturb it. Each
        // node is updated in place, which is why Nodes is raised by hand after each result.
        foreach (var n in Nodes.Where(n => n.RttMs == 0).ToArray())
        {
            if (!stillWanted()) return;
            try
            {
                var r = await CallAsync(Cmd.Speedtest, new { node = n.Id });
                // A reply without rtt_ms throws into the catch, leaving the node at 0.
                n.RttMs = r.GetProperty("rtt_ms").GetInt32();
                Raise(nameof(Nodes));
            }
            catch { /* 测不了的留着「—」 */ }
        }
    }

    sealed class NodesReply
    {
        [System.Text.Json.Serialization.JsonPropertyName("nodes")] public NodeView[]? Nodes { get; set; }
    }

    public async Task LoadPublicAsync()
    {
        if (Demo) return;
        try { PublicSummary = await GatewayAsync<PublicSummaryResponse>("GET", "/v1/public/summary"); }
        catch { /* 没拿到就不显示线路数 */ }
    }

    public async Task LoadReferralAsync()
    {
        if (Demo) return;
        try { Referral = await GatewayAsync<ReferralView>("GET", "/v1/referral"); }
        catch { /* 页面按 Referral 为 null 显示 */ }
    }

    /// 拉一次账号；成功 true，任何失败 false。
    public async Task<bool> RefreshAccountAsync()
    {
        try
        {
            // A JSON null reply clears Account and returns false. An exception also returns false
            // but keeps the previous account.
            var a = await GatewayAsync<AccountView>("GET", "/v1/me");
            SetAccount(a);
            return a is not null;
        }
        catch { return false; }
    }

    void SetAccount(AccountView? a)
    {
        Account = a;
        if (a is not null)
        {
            KnownDeviceLimit = a.DeviceLimit;
            KnownPlan = a.PlanName ?? "";
        }
        TickAccess();
    }

    public async Task SetDedicatedStrictAsync(bool strict)
        => SetAccount(await GatewayAsync<AccountView>("POST", "/v1/me/dedicated", new { strict }));

    public Task<UpdateInfo> CheckUpdateAsync() => CallAsync<UpdateInfo>(Cmd.Update);

    /// 静默查一次更新，只更新 Status.UpdateRequired；什么都不弹。
    public async Task RefreshUpdateAsync()
    {
        try
        {
            var u = await CheckUpdateAsync();
            // Status is only raised when the flag actually changes.
            if (Status.UpdateRequired == u.Required) return;
            Status.UpdateRequired = u.Required;
            Raise(nameof(Status));
        }
        catch { /* 服务不在或查不到：下次再说 */ }
    }

    public Task ApplyUpdateAsync() => CallAsync(Cmd.UpdateApply);

    public Task SetAutoConnectAsync(bool on) => CallStatusAsync(Cmd.AutoConnect, new { on });

    /// mode: "all" 全部走加速，"apps" 只让 apps 里的程序走。
    public Task SetRoutingAsync(string mode, string[] apps) => CallStatusAsync(Cmd.Routing, new { mode, apps });

    public Task<SupportThreadResponse> SupportThreadAsync()
        => CallAsync<SupportThreadResponse>(Cmd.Support, new { op = "thread" });

    public Task<SupportPostResponse> SupportAddAsync(string body)
        => CallAsync<SupportPostResponse>(Cmd.Support, new { op = "add", body });

    /// 经服务转发给账号服务器，path 以 /v1/ 开头。
    public async Task<T?> GatewayAsync<T>(string method, string path, object? body = null)
    {
        var data = await CallAsync(Cmd.Gateway, new { method, path, body });
        // An undefined or null data field gives default(T) instead of an error.
        return data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? default : data.Deserialize<T>(Pipe.Json);
    }

    public async Task<ProtectView> ProtectAsync(ProtectArg arg)
    {
        var v = Demo ? DemoProtect(arg) : await CallAsync<ProtectView>(Cmd.Protect, arg);
        // This runs only after the call succeeds. The seen flag is saved before raising the event,
        // so the notice appears once per installation.
        if (arg.Op == ProtectOp.Set && arg.On == true && !UiSettings.Current.ProtectOnNoticeSeen)
        {
            UiSettings.Current.ProtectOnNoticeSeen = true;
            UiSettings.Current.Save();
            ProtectOnNotice?.Invoke(ProtectCopy.OnNotice);
        }
        return v;
    }

    /// <summary>
    /// The rules compare against the current time, so this must be called again as time passes for
    /// trial and expiry to take effect.
    /// </summary>
    public void TickAccess() => Access = AccessRules.Of(Account, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }
}
