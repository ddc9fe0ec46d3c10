/*
 * Demo mode runs without the service. FillDemo fills every AppState property from fixed data, and
 * the other methods fake sign-in, sign-out, connecting and protection actions by editing Status
 * and _demoProtect in memory. After each change, DemoSetState recomputes the protection fields and
 * assigns Status again, which raises the property-change notifications.
 */
using RalveMex.Gateway;
using RalveMex.Growth;
using RalveMex.Ipc;

namespace RalveMex;

/// 演示模式（--demo）：不连服务，界面上的数据全在这里，保护页的操作只改内存。
public sealed partial class AppState
{
    /// <summary>
    /// Every DemoProtect operation edits and returns this same instance, so changes made on the
    /// protection page build up until FillDemo replaces it.
    /// </summary>
    ProtectView _demoProtect = new();

    /// <summary>
    /// Turns "how long ago" into Unix milliseconds. A negative span gives a future time:
    /// FromDays(-67) is 67 days from now, which is used for the expiry and reset dates.
    /// </summary>
    static long Ms(TimeSpan ago) => DateTimeOffset.UtcNow.Subtract(ago).ToUnixTimeMilliseconds();

    void FillDemo()
    {
        Status = new Status
        {
            State = "connected", LoggedIn = true, Email = "u8391@example.com", SvcVersion = "2.4.0",
            Device = "d-this", NodeId = "hk-1", NodeLabel = "香港 01", Protocol = "wg",
            ExitIp = "203.0.113.24", ExitRegion = "HK", ExitLabel = "香港", RttMs = 38, Mode = "all",
            // 实时保护先关着：--screen protect-first 要从「开启」那一步走起，打开后下面的演示记录才显示。
            Since = Ms(TimeSpan.FromMinutes(42)), ProtectMode = ProtectCopy.ModeVpn,
        };
        Nodes =
        [
            new() { Id = "hk-1", Label = "香港 01", Iso = "HK", Group = "亚洲", RttMs = 38 },
            new() { Id = "hk-2", Label = "香港 02", Iso = "HK", Group = "亚洲", RttMs = 45 },
            new() { Id = "tw-1", Label = "台湾 01", Iso = "TW", Group = "亚洲", RttMs = 52 },
            new() { Id = "sg-1", Label = "新加坡 01", Iso = "SG", Group = "亚洲", RttMs = 71 },
            new() { Id = "jp-1", Label = "东京 01", Iso = "JP", Group = "亚洲", RttMs = 64 },
            new() { Id = "us-1", Label = "洛杉矶 01", Iso = "US", Group = "美洲", RttMs = 158 },
        ];
        // This goes through SetAccount rather than the Account setter so that KnownDeviceLimit,
        // KnownPlan and Access update as they would for a real account. Traffic is 200 GiB with 37
        // GiB used and the expiry is in the future, so Access becomes Plan.
        SetAccount(new AccountView
        {
            Email = "u8391@example.com", EmailVerified = true, PlanCode = "basic-quarter", PlanName = "基础版",
            ExpiresMs = Ms(TimeSpan.FromDays(-67)), DeviceLimit = 2,
            TrafficLimit = 200L << 30, TrafficUsed = 37L << 30, TrafficResetAt = Ms(TimeSpan.FromDays(-17)),
            UnreadMessages = 1,
        });
        // The line count is simply the number of demo nodes, which is 6.
        PublicSummary = new PublicSummaryResponse { Lines = Nodes.Length };
        Referral = new ReferralView
        {
            Eligible = true, Code = "M4R8WN", ShareUrl = "https://vpn.example/i/M4R8WN",
            PointsAvailable = 1200, PointsPending = 300, NextAvailableMs = Ms(TimeSpan.FromDays(-5)),
            Friends = [1021, 1077], FirstOrderDiscountBp = 1000,
            Statement =
            [
                new() { AtMs = Ms(TimeSpan.FromDays(2)), Points = 300, Note = "好友首单返积分（冻结中）" },
                new() { AtMs = Ms(TimeSpan.FromDays(20)), Points = 1200, Note = "好友首单返积分" },
            ],
            LevelBp = new() { ["1"] = [1000], ["2"] = [500], ["3"] = [300], ["4"] = [200], ["5"] = [100], ["6"] = [100], ["7"] = [50], ["8"] = [50] },
        };
        _demoProtect = new ProtectView
        {
            Ready = true,
            Sites =
            [
                new() { Site = "paypa1-verify.example", Cat = 2, At = Ms(TimeSpan.FromMinutes(25)) },
                new() { Site = "win-prize-now.example", Cat = 1, At = Ms(TimeSpan.FromHours(5)) },
                new() { Site = "free-codec.example", Cat = 3, At = Ms(TimeSpan.FromDays(2)), Allowed = true },
            ],
            Allowed = ["free-codec.example"],
            Week = [4, 0, 2, 7, 1, 5, 3],
        };
    }

    DeviceFull DemoDeviceFull()
    {
        var devices = new[]
        {
            new FullDevice { DeviceId = "d-pc", Label = "办公室电脑", Platform = "windows", AppVersion = "2.3.1", LastSeenMs = Ms(TimeSpan.FromDays(9)) },
            new FullDevice { DeviceId = "d-phone", Label = "Pixel 8", Platform = "android", AppVersion = "2.4.0", LastSeenMs = Ms(TimeSpan.FromHours(3)) },
        };
        // The first device (the one last seen 9 days ago) is the one marked for eviction.
        return new DeviceFull { Limit = 2, Plan = "基础版", WillEvict = devices[0], Devices = devices };
    }

    /// <summary>
    /// If a node id matches, the status switches to that node. Its exit address ends in 24 plus the
    /// node's index: hk-2, at index 1, gets .25. An unknown id leaves the node unchanged.
    /// </summary>
    void DemoSetState(string state, string? node)
    {
        var s = Status;
        s.State = state;
        if (node is not null && Nodes.FirstOrDefault(n => n.Id == node) is { } n)
        {
            s.NodeId = n.Id;
            s.NodeLabel = n.Label;
            s.RttMs = n.RttMs;
            s.ExitIp = "203.0.113." + (24 + Array.IndexOf(Nodes, n));
            s.ExitRegion = n.Iso;
            s.ExitLabel = n.Label;
        }
        if (state == "idle") s.ExitIp = s.ExitRegion = s.ExitLabel = null;
        // Protection counts as active only when it is switched on, and then only if the mode is
        // "always" or the state is connected.
        s.ProtectActive = s.ProtectOn && (s.ProtectMode == ProtectCopy.ModeAlways || state == "connected");
        s.Guarding = s.ProtectActive;
        // Today's count is the last of the seven weekly entries. It is 0 if Week is missing or has
        // a different length.
        s.ProtectToday = _demoProtect.Week is { Count: 7 } w ? w[6] : 0;
        // Status is the same object, but its setter does not compare values, so assigning it still
        // raises the notifications for Status and LoggedIn.
        Status = s;
    }

    /// 演示里退出登录：断开、显示未登录。
    void DemoSignOut()
    {
        // These fields are changed in place. DemoSetState then assigns Status, which is what
        // publishes the change.
        Status.LoggedIn = false;
        Status.Email = null;
        DemoSetState("idle", null);
    }

    /// 演示里登录、注册：退出过就重新填上演示数据。
    void DemoSignIn()
    {
        // After DemoSignOut, LoggedIn is false, so FillDemo restores every field. If the user is
        // still logged in, nothing is refilled.
        if (!LoggedIn) FillDemo();
    }

    ProtectView DemoProtect(ProtectArg a)
    {
        var v = _demoProtect;
        switch (a.Op)
        {
            case ProtectOp.Set:
                // On is nullable; null is treated as off.
                Status.ProtectOn = a.On == true;
                if (a.Mode is not null) Status.ProtectMode = a.Mode;
                break;
            case ProtectOp.Mode:
                Status.ProtectMode = a.Mode;
                break;
            case ProtectOp.Allow or ProtectOp.Reblock:
                var allow = a.Op == ProtectOp.Allow;
                // Removing before adding keeps Allowed free of duplicates. Reblock stops after the
                // removal. A null site is stored as "".
                v.Allowed.Remove(a.Site ?? "");
                if (allow) v.Allowed.Add(a.Site ?? "");
                // Every history entry for this site is flagged, not only the newest one.
                foreach (var s in v.Sites.Where(s => s.Site == a.Site)) s.Allowed = allow;
                break;
            case ProtectOp.Clear:
                v.Sites.Clear();
                // Week is reset to seven zeros rather than emptied, so the today lookup in
                // DemoSetState still finds index 6.
                v.Week = [0, 0, 0, 0, 0, 0, 0];
                break;
            case ProtectOp.Leak:
                // The first leak row shows the current exit address, which is empty while idle.
                v.Leak =
                [
                    new() { Title = "网站看到的地址", Value = Status.ExitIp ?? "", Why = "是加速的出口地址，不是你的", Ok = true },
                    new() { Title = "查网址这一步", Value = "走加速", Why = "查地址的请求也在加速里", Ok = true },
                    new() { Title = "另一条上网通道", Value = "已拦住", Why = "这台电脑的 IPv6 没有绕开加速", Ok = true },
                ];
                break;
        }
        // This runs after every operation to recompute ProtectActive, Guarding and ProtectToday,
        // keeping the current state and node.
        DemoSetState(Status.State, null);
        return v;
    }

    /// 演示用：造一次拦截（保护页记下这个网站），再照真的那样推给界面。
    public void DemoBlocked(string site, int cat)
    {
        // The new entry goes to index 0 (history is newest first) and today's count goes up.
        // Raising ProtectBlocked then triggers the same tray balloon and rate gate as a real event
        // from the service.
        var b = new BlockedEvent { Site = site, Cat = cat, At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        _demoProtect.Sites.Insert(0, new ProtectSite { Site = site, Cat = cat, At = b.At });
        if (_demoProtect.Week is { Count: 7 } w) w[6]++;
        ProtectBlocked?.Invoke(b);
    }
}
