/*
 * Exercises the pure rule functions behind each job with fixed inputs and no service. These cover
 * protect texts and their precedence, the notify gate, the invite retry flow, access state, invite
 * parsing, QR layout, device texts, dollar formatting and WAV output. Times are passed explicitly
 * so the results do not depend on the clock.
 */
using RalveMex.Gateway;
using RalveMex.Growth;
using RalveMex.Ipc;
using RalveMex.Views;

namespace RalveMex.Tests;

/// 各个活儿底下的规则：文案的分支、限流、邀请码、账号状态、二维码、金额。
public sealed class RulesTests
{
    /// <summary>
    /// Converts a local DateTime to Unix milliseconds using the machine's offset. Day-based texts
    /// then line up with the local "now" passed beside them.
    /// </summary>
    static long Ms(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    [Fact]
    public void Protect_state_home_line_and_keep_question_follow_their_precedence()
    {
        // When the first flag is false, the result is always "已关闭" with the Off tone. The
        // remaining cases split on mode and the two readiness flags.
        Assert.Equal(("已关闭", ProtectTone.Off), ProtectCopy.State(false, "always", true, true));
        Assert.Equal(("已启用", ProtectTone.On), ProtectCopy.State(true, "vpn", false, true));
        Assert.Equal(("未启用 · 正在等待加速", ProtectTone.Wait), ProtectCopy.State(true, "vpn", false, false));
        Assert.Equal(("正在准备", ProtectTone.Off), ProtectCopy.State(true, "always", false, false));
        // Chip keeps only the part before the " · " separator.
        Assert.Equal("未启用", ProtectCopy.Chip("未启用 · 正在等待加速"));
        Assert.Equal("今天拦下 4 个可能不安全的网站", ProtectCopy.HomeLine(true, "vpn", true, true, 4));
        Assert.Equal("拦截名单还在准备", ProtectCopy.HomeLine(true, "vpn", true, false, 0));
        Assert.Equal("连上加速后启用", ProtectCopy.HomeLine(true, "vpn", false, false, 0));
        Assert.Equal(("诈骗", "恶意网站", "总是开启"), (ProtectCopy.CategoryName(1), ProtectCopy.CategoryName(9), ProtectCopy.ModeName("always")));

        // The keep question is asked only in vpn mode, after a manual change, while live, and when
        // it has not been asked yet this run.
        Assert.True(ProtectCopy.ShouldAskKeep(true, "vpn", wasLive: true, manual: true, askedThisRun: false));
        Assert.False(ProtectCopy.ShouldAskKeep(true, "always", true, true, false));
        Assert.False(ProtectCopy.ShouldAskKeep(true, "vpn", true, manual: false, false));
        Assert.False(ProtectCopy.ShouldAskKeep(true, "vpn", true, true, askedThisRun: true));
    }

    [Fact]
    public void Protect_times_count_calendar_days()
    {
        // "now" is ten minutes past midnight. Five minutes back is still "今天", but twenty minutes
        // back is "昨天", so days follow the calendar rather than 24-hour spans.
        var now = new DateTime(2026, 12, 16, 0, 10, 0, DateTimeKind.Local); // 周三
        Assert.Equal("今天 00:05", ProtectCopy.TimeText(Ms(now.AddMinutes(-5)), now));
        Assert.Equal("昨天 23:50", ProtectCopy.TimeText(Ms(now.AddMinutes(-20)), now));
        // Three days back shows the weekday. Seven days back switches to month and day.
        Assert.Equal("周日 00:10", ProtectCopy.TimeText(Ms(now.AddDays(-3)), now));
        Assert.Equal("12月9日", ProtectCopy.TimeText(Ms(now.AddDays(-7)), now));
        // The week labels run from six days back up to today, which is shown as "今天".
        Assert.Equal(["四", "五", "六", "日", "一", "二", "今天"], ProtectCopy.WeekLabels(now));
    }

    [Fact]
    public void Notify_gate_allows_one_per_site_a_day_and_three_an_hour()
    {
        var gate = new ProtectNotifyGate();
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A blank site is never allowed.
        Assert.False(gate.Allow(" ", t));
        Assert.True(gate.Allow("a.example", t));
        // Sites are compared without regard to case. A repeat 23 hours later is still within the
        // day, so it is refused.
        Assert.False(gate.Allow("A.EXAMPLE", t.AddHours(23)));
        Assert.True(gate.Allow("b.example", t.AddMinutes(1)));
        Assert.True(gate.Allow("c.example", t.AddMinutes(2)));
        // a, b and c fill the hour, so d is refused. At exactly one hour later, a has left the
        // window and d passes.
        Assert.False(gate.Allow("d.example", t.AddMinutes(3)));
        Assert.True(gate.Allow("d.example", t.AddHours(1)));
        Assert.True(gate.Allow("a.example", t.AddHours(24)));
    }

    [Fact]
    public async Task Login_flow_retries_only_a_refused_invite()
    {
        var seen = new List<string?>();
        // Records every invite it is handed and refuses only BAD123.
        Task<bool> Login(string? inv)
        {
            seen.Add(inv);
            return inv == "BAD123" ? throw new IpcException(ErrCode.BadInvite, "") : Task.FromResult(true);
        }
        static bool Bad(Exception e) => e is IpcException { Code: ErrCode.BadInvite };

        // The invite is trimmed and upper-cased before use.
        Assert.Equal(new LoginFlow.Outcome(true, "GOOD12", null!), await LoginFlow.SubmitCodeAsync(Login, " good12 ", Bad));
        Assert.Equal(new LoginFlow.Outcome(true, null!, "BAD123"), await LoginFlow.SubmitCodeAsync(Login, "bad123", Bad));
        // A blank invite becomes null and needs no retry. The seen list shows the single retry
        // made after BAD123.
        Assert.Equal(new LoginFlow.Outcome(true, null!, null!), await LoginFlow.SubmitCodeAsync(Login, "  ", Bad));
        Assert.Equal(["GOOD12", "BAD123", null, null], seen);
        // Errors other than a refused invite propagate unchanged.
        await Assert.ThrowsAsync<IOException>(() => LoginFlow.SubmitCodeAsync(_ => throw new IOException(), "X", Bad));
        Assert.True(LoginFlow.ShouldAskHint(true, ""));
        Assert.False(LoginFlow.ShouldAskHint(true, "ABC123"));
        Assert.False(LoginFlow.ShouldAskHint(false, ""));
    }

    [Fact]
    public void Access_follows_trial_plan_and_quota()
    {
        // Precedence: no account gives None, and an armed trial comes first. A trial end after now
        // gives TrialActive. An expiry after now gives Plan, or QuotaOut once used reaches the
        // limit. With both at exactly now, the result is TrialEnded.
        const long now = 1_000_000;
        Assert.Equal(Access.None, AccessRules.Of(null, now));
        Assert.Equal(Access.TrialArmed, AccessRules.Of(new AccountView { TrialArmed = true, ExpiresMs = now + 1 }, now));
        Assert.Equal(Access.TrialActive, AccessRules.Of(new AccountView { TrialEndsMs = now + 1 }, now));
        Assert.Equal(Access.Plan, AccessRules.Of(new AccountView { ExpiresMs = now + 1, TrafficLimit = 10, TrafficUsed = 9 }, now));
        Assert.Equal(Access.QuotaOut, AccessRules.Of(new AccountView { ExpiresMs = now + 1, TrafficLimit = 10, TrafficUsed = 10 }, now));
        Assert.Equal(Access.TrialEnded, AccessRules.Of(new AccountView { TrialEndsMs = now, ExpiresMs = now }, now));
        Assert.Equal(Access.None, AccessRules.Of(new AccountView { ExpiresMs = now - 1 }, now));

        // Units are binary: 3 << 29 is 1.5 × 2^30, which gives "1.5 GB", and 1 << 40 gives "1 TB".
        Assert.Equal(("512 B", "1.5 GB", "1 TB"), (AccessRules.HumanBytes(512), AccessRules.HumanBytes(3L << 29), AccessRules.HumanBytes(1L << 40)));
        // A zero reset time gives empty text.
        Assert.Equal("", AccessRules.ResetText(0));
        Assert.Equal("10 月 1 日", AccessRules.ResetText(Ms(new DateTime(2026, 10, 1, 12, 0, 0, DateTimeKind.Local))));
    }

    [Fact]
    public void Invite_codes_are_found_in_links_and_after_the_label()
    {
        // A code must be exactly six characters, and lower-case letters are rejected.
        Assert.True(GrowthCopy.IsCode("012345"));
        Assert.False(GrowthCopy.IsCode("01234"));
        Assert.False(GrowthCopy.IsCode("01234a"));
        // Codes are found in an /i/ path, an invite= query or after the label, and are
        // upper-cased. A code that is too long, a bare code in plain text or null input gives
        // null.
        Assert.Equal("M4R8WN", GrowthCopy.InviteFromClipboard("来用 https://vpn.example/i/m4r8wn 吧"));
        Assert.Equal("AB12CD", GrowthCopy.InviteFromClipboard("https://vpn.example/?invite=AB12CD&x=1"));
        Assert.Equal("QQ7788", GrowthCopy.InviteFromClipboard("我的邀请码：qq7788"));
        Assert.Null(GrowthCopy.InviteFromClipboard("https://vpn.example/i/TOOLONG1"));
        Assert.Null(GrowthCopy.InviteFromClipboard("随便一段话 ABC123"));
        Assert.Null(GrowthCopy.InviteFromClipboard(null));
    }

    [Fact]
    public void Qr_matrix_leaves_out_the_quiet_zone()
    {
        var qr = QrCode.Encode("https://vpn.example/i/M4R8WN")!;
        // QR sizes step by 4 from 21, so the size fitting that rule shows there is no quiet-zone
        // border.
        Assert.Equal(0, (qr.Size - 21) % 4);
        // 左上角的定位图形：外圈深、隔一圈浅、中间 3x3 深。
        Assert.True(qr[0, 0] && qr[6, 6] && qr[3, 3] && qr[qr.Size - 1, 0]);
        // (1,1) lies in the light ring of the finder pattern, and (7,7) lies in its light
        // separator.
        Assert.False(qr[1, 1] || qr[7, 7]);
        // Text too long to encode gives null.
        Assert.Null(QrCode.Encode(new string('x', 5000)));
    }

    [Fact]
    public void Device_names_icons_and_eviction_texts()
    {
        // Any text containing android or ios maps to a phone, extension maps to a globe, and
        // anything else, even null, maps to a laptop.
        Assert.Equal(("IcPhone", "IcPhone", "IcGlobe", "IcLaptop"),
            (DeviceUi.IconKey("Android 14"), DeviceUi.IconKey("ios"), DeviceUi.IconKey("extension"), DeviceUi.IconKey(null!)));
        Assert.Equal(("安卓", "Mac", "linux", ""), (DeviceUi.PlatformName("android"), DeviceUi.PlatformName("macos"), DeviceUi.PlatformName("Linux"), DeviceUi.PlatformName(null!)));
        // The name falls back from the custom name (blank counts as missing), to the model, to the
        // platform plus "设备", and finally to a generic name.
        Assert.Equal(("办公室", "Pixel 8", "安卓 设备", "一台设备"),
            (DeviceUi.Name("办公室", "Pixel 8", "android"), DeviceUi.Name(" ", "Pixel 8", "android"), DeviceUi.Name("", "", "android"), DeviceUi.Name("", "", "")));
        // Sp pads a Latin name with spaces and leaves CJK text as it is.
        Assert.Equal((" Pixel 8 ", "小米"), (DeviceUi.Sp("Pixel 8"), DeviceUi.Sp("小米")));
        Assert.Equal("—", DeviceUi.When(0));
        Assert.Equal("刚刚", DeviceUi.When(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

        Assert.StartsWith("这台电脑在 Mac 上被退出了", DeviceUi.EvictedPage("manual", "Mac", 2, "基础版"));
        Assert.StartsWith("它已经 60 多天没用过，Mac 登录时", DeviceUi.EvictedPage("stale", "Mac", 2, ""));
        Assert.Contains("基础版可以同时在 2 台设备上用", DeviceUi.EvictedPage("new", "", 2, "基础版"));
        // With a limit of 0, the sentence about how many devices the plan allows is left out.
        Assert.DoesNotContain("台设备上用", DeviceUi.EvictedPage("new", "", 0, "基础版"));
        Assert.StartsWith("登录已失效", DeviceUi.EvictedBanner("expired", "Mac"));
        Assert.StartsWith("账号在另一台设备上新登录，这台电脑已退出登录", DeviceUi.EvictedBanner("new", ""));
    }

    [Fact]
    public void Usd_text_groups_and_signs_cents()
    {
        Assert.Equal("$1,234.56", UsdText.Bare(123456));
        // Negative amounts use a minus sign rather than a hyphen.
        Assert.Equal("−$0.05", UsdText.Bare(-5));
        Assert.Equal("$5.99 美元 / 月", UsdText.PerMonth(599));
    }

    [Fact]
    public void Feedback_tones_are_whole_wav_files()
    {
        var path = Path.GetTempFileName();
        // 这台机器没有声卡接口：SoundPlayer 在写完 WAV 之后才会失败。
        try { Feedback.SelfTest("disconnect", path); }
        catch (PlatformNotSupportedException) { }
        var wav = File.ReadAllBytes(path);
        // Two segments of 90 ms and 140 ms at 44100 Hz give 3969 + 6174 = 10143 samples, at 2
        // bytes each: 20286 bytes.
        var dataLen = (44100 * 90 / 1000 + 44100 * 140 / 1000) * 2;
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // In the 44-byte header, offset 4 holds the RIFF size (36 + data) and offset 40 holds the
        // data chunk size.
        Assert.Equal(36 + dataLen, BitConverter.ToInt32(wav, 4));
        Assert.Equal(dataLen, BitConverter.ToInt32(wav, 40));
        Assert.Equal(44 + dataLen, wav.Length);
    }
}
