/*
 * Runs each user job end to end against a live in-process service. Each test builds a StandIn,
 * which hosts Service behind a PipeServer and an AppState already connected to it. The test then
 * calls AppState much as the UI would and checks both the returned values and AppState's own
 * state: LoggedIn, Account, Status and the raised events. Status changes that the service pushes
 * arrive asynchronously, so tests wait for them with StandIn.Until instead of asserting at once.
 * The "pipe" collection runs these tests one at a time because they share a pipe name. The last
 * test uses demo mode and needs no service.
 */
using RalveMex.Gateway;
using RalveMex.Growth;
using RalveMex.Ipc;
using RalveMex.Stub;

namespace RalveMex.Tests;

/// 每个活儿一条：经 AppState 走管道，对面是进程内的替身服务。
[Collection("pipe")]
public sealed class JobTests
{
    [Fact]
    public async Task Password_sign_in_meets_device_full_and_deleting_another_keeps_the_limit()
    {
        await using var s = await StandIn.StartAsync();
        // An unregistered email is refused with the EmailNotFound code rather than a generic
        // failure.
        var notFound = await Assert.ThrowsAsync<IpcException>(() => s.App.LoginAsync("nobody@example.com", "whatever1"));
        Assert.Equal(ErrCode.EmailNotFound, notFound.Code);

        // The seed account signs in but finds its devices full. LastDeviceFull names office-pc as
        // the device that would be dropped, and the account is limited to 2 devices.
        await s.App.LoginAsync(Service.SeedEmail, Service.SeedPassword);
        Assert.True(s.App.LoggedIn);
        Assert.Equal("office-pc", s.App.LastDeviceFull!.WillEvict.DeviceId);
        Assert.Equal(2, s.App.KnownDeviceLimit);
        Assert.Equal("基础版", s.App.Account!.PlanName);

        // 界面里选了另一台（不是最久没用的那台）让它退出。
        await s.App.GatewayAsync<object>("DELETE", "/v1/devices/pixel-8");
        // Deleting pixel-8 takes the place of the default eviction, so office-pc survives. Order()
        // sorts the ids so the check does not depend on the service's list order.
        var left = await s.App.GatewayAsync<DevicesResponse>("GET", "/v1/devices");
        Assert.Equal(["office-pc", Service.ThisDevice], left!.Devices!.Select(d => d.DeviceId).Order());

        await s.App.LogoutAsync();
        Assert.False(s.App.LoggedIn);
        Assert.Null(s.App.Account);
        // Logout clears Account, but KnownDeviceLimit keeps the last limit it saw.
        Assert.Equal(2, s.App.KnownDeviceLimit);
    }

    [Fact]
    public async Task Device_full_left_alone_drops_the_least_recently_seen_device()
    {
        await using var s = await StandIn.StartAsync();
        await s.App.LoginAsync(Service.SeedEmail, Service.SeedPassword);
        // With no device deleted, the service itself drops office-pc, the device LastDeviceFull
        // named in the previous test.
        var left = await s.App.GatewayAsync<DevicesResponse>("GET", "/v1/devices");
        Assert.Equal(["pixel-8", Service.ThisDevice], left!.Devices!.Select(d => d.DeviceId).Order());
    }

    [Fact]
    public async Task Code_sign_in_creates_the_account_and_drops_a_bad_invite()
    {
        await using var s = await StandIn.StartAsync();
        const string email = "new@example.com";
        Assert.True(await s.App.LoginCodeAsync(email));
        var code = s.CodeFor(email);

        // The invite "zzzzzz" is refused with BadInvite, so SubmitCodeAsync retries without it.
        // The outcome reports success, no invite used and the upper-cased invite that was dropped.
        var o = await LoginFlow.SubmitCodeAsync(inv => s.App.LoginWithCodeAsync(email, code, inv), "zzzzzz",
            ex => ex is IpcException { Code: ErrCode.BadInvite });
        Assert.Equal(new LoginFlow.Outcome(true, null!, "ZZZZZZ"), o);
        Assert.True(s.App.LoggedIn);
        Assert.Equal(email, s.App.Account!.Email);
        // A freshly created account starts with no device-full notice.
        Assert.Null(s.App.LastDeviceFull);
    }

    [Fact]
    public async Task Code_sign_in_carries_a_good_invite()
    {
        await using var s = await StandIn.StartAsync();
        await s.App.LoginCodeAsync("friend@example.com");
        // A good invite is upper-cased, kept on the successful sign-in and later shows up as the
        // referral's InvitedBy.
        var o = await LoginFlow.SubmitCodeAsync(inv => s.App.LoginWithCodeAsync("friend@example.com", s.CodeFor("friend@example.com"), inv),
            "friend", ex => ex is IpcException { Code: ErrCode.BadInvite });
        Assert.Equal("FRIEND", o.InviteUsed);
        await s.App.LoadReferralAsync();
        Assert.Equal("FRIEND", s.App.Referral!.InvitedBy);
    }

    [Fact]
    public async Task Register_checks_code_email_invite_password_and_rate_then_forgot_and_reset()
    {
        await using var s = await StandIn.StartAsync();
        // Returns the refusal's message so each check compares the exact text the user would see.
        async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<IpcException>(call)).Message;

        Assert.Equal("这个邮箱已经注册过了", await Refused(() => s.App.RegisterCodeAsync(Service.SeedEmail)));
        await s.App.RegisterCodeAsync("me@example.com");
        Assert.Equal("太频繁了，过一会儿再试", await Refused(() => s.App.RegisterCodeAsync("me@example.com")));
        var code = s.CodeFor("me@example.com");
        // Picks a code that cannot match the one that was actually sent.
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.Equal("验证码不对或已过期，重新获取一个", await Refused(() => s.App.RegisterAsync("me@example.com", "long-enough", wrong, null)));
        Assert.Equal("密码至少 8 位。", await Refused(() => s.App.RegisterAsync("me@example.com", "short", code, null)));
        var bad = await Assert.ThrowsAsync<IpcException>(() => s.App.RegisterAsync("me@example.com", "long-enough", code, "NOSUCH"));
        Assert.Equal((ErrCode.BadInvite, "这个邀请码不存在，检查一下或者先空着"), (bad.Code, bad.Message));

        // The real code still works after the refused attempts above.
        await s.App.RegisterAsync("me@example.com", "long-enough", code, null);
        Assert.Equal("me@example.com", s.App.Account?.Email);
        // Status.Email only follows the new account after a refresh.
        await s.App.RefreshAsync();
        Assert.Equal("me@example.com", s.App.Status.Email);

        // 忘记密码：任何邮箱都是同一个回答；只有注册过的才收到验证码。
        // 页面的 40 秒期限要传到管道上：取消了的请求不等回答。
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => s.App.ForgotAsync("me@example.com", new CancellationToken(true)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => s.App.ResetPasswordAsync("me@example.com", "000000", "brand-new-pass", new CancellationToken(true)));
        await s.App.ForgotAsync("ghost@example.com");
        await s.App.ForgotAsync("me@example.com");
        Assert.Throws<KeyNotFoundException>(() => s.CodeFor("ghost@example.com"));
        // The reset only counts if the old session is dropped and the new password then signs in.
        await s.App.ResetPasswordAsync("me@example.com", s.CodeFor("me@example.com"), "brand-new-pass");
        await s.App.LogoutAsync();
        await s.App.LoginAsync("me@example.com", "brand-new-pass");
        Assert.True(s.App.LoggedIn);
    }

    [Fact]
    public async Task Connect_and_disconnect_follow_status_events_and_hop1_fills_rtt()
    {
        await using var s = await StandIn.StartAsync();
        await s.SignInSeedAsync();
        // After the refresh with a filter that always returns true, all six nodes carry a measured
        // RttMs above zero.
        await s.App.RefreshThenFillHop1Async(() => true);
        Assert.Equal(6, s.App.Nodes.Length);
        Assert.All(s.App.Nodes, n => Assert.True(n.RttMs > 0));

        // An id the service does not know is refused with UnknownNode.
        var unknown = await Assert.ThrowsAsync<IpcException>(() => s.App.ConnectAsync("xx-9"));
        Assert.Equal(ErrCode.UnknownNode, unknown.Code);

        await s.App.ConnectAsync("jp-1");
        // ConnectAsync returns before the tunnel is up, so the test polls for the "connected"
        // status event.
        await StandIn.Until(() => s.App.Status.State == "connected");
        Assert.Equal("东京 01", s.App.Status.NodeLabel);
        Assert.True(s.App.Status.HasExitReading());

        // Disconnect, unlike connect, is already reflected in Status by the time the call returns.
        await s.App.DisconnectAsync();
        Assert.Equal("idle", s.App.Status.State);
        Assert.False(s.App.Status.HasExitReading());
    }

    [Fact]
    public async Task Protect_ops_change_the_view_and_the_first_turn_on_notices_once()
    {
        await using var s = await StandIn.StartAsync();
        await s.SignInSeedAsync();
        // Resets the flag so that the first turn-on raises its one-time notice. UiSettings writes
        // into the temp directory set up by TestSetup.
        UiSettings.Current.ProtectOnNoticeSeen = false;
        var notices = new List<string>();
        var blocked = new List<BlockedEvent>();
        s.App.ProtectOnNotice += notices.Add;
        s.App.ProtectBlocked += blocked.Add;

        // Before protection is turned on, Get reports it is not Ready.
        Assert.False((await s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Get })).Ready);
        await s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Set, On = true, Mode = ProtectMode.Always });
        await s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Set, On = false });
        await s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Set, On = true });
        // Protection was turned on twice, yet the notice was raised only once.
        Assert.Equal([ProtectCopy.OnNotice], notices);
        await StandIn.Until(() => s.App.Status.ProtectActive);

        // The service simulates blocking a site with category 2. Both the ProtectBlocked event and
        // the ProtectToday count arrive asynchronously.
        Assert.True(s.Svc.Block("paypa1-verify.example", 2));
        await StandIn.Until(() => blocked.Count == 1 && s.App.Status.ProtectToday == 1);
        Assert.Equal("paypa1-verify.example", blocked[0].Site);

        // Allow puts the site on the allowed list and marks its entry in Sites.
        var v = await s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Allow, Site = "paypa1-verify.example" });
        Assert.Equal(["paypa1-verify.example"], v.Allowed);
        Assert.True(v.Sites[0].Allowed);
        v = await s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Reblock, Site = "paypa1-verify.example" });
        Assert.Empty(v.Allowed);
        // Week index 6 is today, the last of the seven week labels, and it holds the one block.
        Assert.Equal(1, v.Week![6]);

        // The Leak check is refused with BadArg while no tunnel is up. Once connected, it returns
        // its three check titles and Ready is true.
        var leak = await Assert.ThrowsAsync<IpcException>(() => s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Leak }));
        Assert.Equal(ErrCode.BadArg, leak.Code);
        await s.App.ConnectAsync();
        await StandIn.Until(() => s.App.Status.State == "connected");
        v = await s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Leak });
        Assert.Equal(["网站看到的地址", "查网址这一步", "另一条上网通道"], v.Leak!.Select(l => l.Title));
        Assert.True(v.Ready);

        await s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Mode, Mode = ProtectMode.Vpn });
        // Clear empties the site list but keeps the mode just set to Vpn.
        v = await s.App.ProtectAsync(new ProtectArg { Op = ProtectOp.Clear });
        Assert.Empty(v.Sites);
        Assert.Equal(ProtectMode.Vpn, s.App.Status.ProtectMode);
    }

    [Fact]
    public async Task Eviction_is_raised_once_and_held_while_connected_until_the_tunnel_drops()
    {
        await using var s = await StandIn.StartAsync();
        var evicted = new List<Evicted>();
        var lost = new List<string>();
        s.App.EvictedOut += evicted.Add;
        s.App.AuthLost += lost.Add;

        await s.SignInSeedAsync();
        await s.App.ConnectAsync();
        await StandIn.Until(() => s.App.Status.State == "connected");
        // An eviction while connected sets Status.Evicted, but EvictedOut is held back. It fires
        // exactly once, only after the tunnel drops and a refresh runs.
        s.Svc.Evict("new", "Pixel 8");
        await StandIn.Until(() => s.App.Status.Evicted is not null);
        Assert.Empty(evicted);
        await s.App.DisconnectAsync();
        await s.App.RefreshAsync();
        Assert.Equal("Pixel 8", Assert.Single(evicted).By);

        // An "expired" eviction after signing in again raises AuthLost with the account email. It
        // does not raise EvictedOut a second time.
        await s.SignInSeedAsync();
        s.Svc.Evict("expired", "");
        await StandIn.Until(() => lost.Count == 1);
        Assert.Equal([Service.SeedEmail], lost);
        Assert.Single(evicted);
    }

    [Fact]
    public async Task Gateway_and_account_calls_pass_through_the_service()
    {
        await using var s = await StandIn.StartAsync();
        // Account paths need a session and fail with AuthRequired while signed out. The public
        // summary loads without one.
        var signedOut = await Assert.ThrowsAsync<IpcException>(() => s.App.GatewayAsync<AccountView>("GET", "/v1/me"));
        Assert.Equal(ErrCode.AuthRequired, signedOut.Code);
        await s.App.LoadPublicAsync();
        Assert.Equal(6, s.App.PublicSummary!.Lines);

        await s.SignInSeedAsync();
        // Paths outside the gateway's allowed set are refused with PathDenied.
        var denied = await Assert.ThrowsAsync<IpcException>(() => s.App.GatewayAsync<object>("GET", "/admin"));
        Assert.Equal(ErrCode.PathDenied, denied.Code);

        Assert.Equal(1, s.App.Account!.UnreadMessages);
        Assert.Equal(Access.Plan, s.App.Access);
        var m = await s.App.GatewayAsync<MessagesResponse>("GET", "/v1/messages");
        // Marks the one unread message as read. RefreshAccountAsync returns true and the unread
        // count drops to 0.
        await s.App.GatewayAsync<object>("POST", $"/v1/messages/{m!.Messages![0].Id}/read");
        Assert.True(await s.App.RefreshAccountAsync());
        Assert.Equal(0, s.App.Account.UnreadMessages);

        await s.App.LoadReferralAsync();
        Assert.Equal("FRIEND", s.App.Referral!.Code);
        // StandIn builds the service with latest "2.5.0" marked required, so the update check
        // reports a required update.
        var u = await s.App.CheckUpdateAsync();
        Assert.True(u.Has && u.Required && u.Latest == "2.5.0");
        await s.App.RefreshUpdateAsync();
        Assert.True(s.App.Status.UpdateRequired);

        // Changing auto-connect and routing must not reset the UpdateRequired flag already in
        // Status.
        await s.App.SetAutoConnectAsync(true);
        await s.App.SetRoutingAsync("apps", [@"C:\Apps\game.exe"]);
        Assert.True(s.App.Status.AutoConnect && s.App.Status.UpdateRequired);
        Assert.Equal(("apps", @"C:\Apps\game.exe"), (s.App.Status.Mode, s.App.Status.Apps!.Single()));

        // The posted support message comes back as the only message in the thread.
        var posted = await s.App.SupportAddAsync("连不上香港线路");
        var thread = await s.App.SupportThreadAsync();
        Assert.Equal(posted.Message!.Id, thread.Messages!.Single().Id);
    }

    [Fact]
    public async Task Orders_stay_pending_until_marked_paid_which_changes_the_plan()
    {
        await using var s = await StandIn.StartAsync();
        await s.SignInSeedAsync();
        // Quotes an upgrade of the seed account from its current plan.
        var quote = await s.App.GatewayAsync<QuoteView>("POST", "/v1/orders/quote", new { plan_code = "pro-month" });
        Assert.NotNull(quote!.Upgrade);
        // 20 天 × 每月差 4 美元 ≈ 2.66 美元，500 积分够抵：报价是积分前的价，实付在订单里。
        Assert.Equal((266L, 266L, 0L), (quote.PointsUsed, quote.PriceCents, quote.CashCents));

        // Points cover the whole price, so the order asks for no cash: "0.00 USDT". It still
        // carries a payment address and stays pending.
        var order = await s.App.GatewayAsync<OrderView>("POST", "/v1/orders", new { plan_code = "pro-month", method = "usdt" });
        Assert.Equal((0L, "0.00 USDT"), (order!.Quote.CashCents, order.AmountText));
        Assert.NotNull(order.Address);
        Assert.Equal("pending", (await s.App.GatewayAsync<OrderView>("GET", "/v1/orders/" + order.Id))!.Status);

        // Only the service's MarkPaid turns the order paid. After an account refresh the plan
        // becomes pro-month with a 5-device limit.
        Assert.True(s.Svc.MarkPaid(order.Id));
        Assert.Equal("paid", (await s.App.GatewayAsync<OrderView>("GET", "/v1/orders/" + order.Id))!.Status);
        await s.App.RefreshAccountAsync();
        Assert.Equal("pro-month", s.App.Account!.PlanCode);
        Assert.Equal(5, s.App.KnownDeviceLimit);

        var second = await s.App.GatewayAsync<OrderView>("POST", "/v1/orders", new { plan_code = "pack-50", method = "alipay" });
        // The second order spends the 500 − 266 = 234 points left, so its cash price is its price
        // minus 234. Cancelling returns those 234 points.
        Assert.Equal(second!.Quote.PriceCents - (500 - 266), second.Quote.CashCents);
        var back = await s.App.GatewayAsync<CancelOrderResponse>("POST", $"/v1/orders/{second.Id}/cancel", null);
        Assert.Equal(500 - 266, back!.PointsReturned);
        Assert.Equal("cancelled", (await s.App.GatewayAsync<OrderView>("GET", "/v1/orders/" + second.Id))!.Status);
    }

    [Fact]
    public async Task Demo_mode_answers_from_memory_without_a_service()
    {
        // Demo mode: Start(true, ["pts"]) signs in straight away and serves six nodes from memory.
        // Here protection turns active on Set alone and turns off again on Disconnect.
        var app = new AppState();
        app.Start(true, ["pts"]);
        Assert.True(app.LoggedIn && app.DemoFlags.Contains("pts"));
        Assert.Equal(6, app.Nodes.Length);
        await app.LoginAsync("u8391@example.com", "demo");
        Assert.Equal(2, app.LastDeviceFull!.Limit);
        await app.ProtectAsync(new ProtectArg { Op = ProtectOp.Set, On = true, Mode = ProtectMode.Vpn });
        Assert.True(app.Status.ProtectActive);
        var v = await app.ProtectAsync(new ProtectArg { Op = ProtectOp.Clear });
        Assert.Empty(v.Sites);
        await app.DisconnectAsync();
        Assert.False(app.Status.ProtectActive);
    }
}
