/*
 * Turns raw device fields (platform string, label, model, last-use timestamp, eviction reason and
 * source device) into Chinese display text and icon keys. Name falls back from label to model to
 * the PlatformName result. The eviction page and banner texts pass the other device's name through
 * Sp, so Latin names get spaced from the surrounding Chinese.
 */
using System;

namespace RalveMex.Views;

/// <summary>
/// 设备相关的文案和图标。
/// </summary>
public static class DeviceUi
{
    // ── 图标：安卓/苹果手机画成一台手机，浏览器插件是地球，别的都是电脑 ──

    public static string IconKey(string platform)
    {
        // Null becomes empty and matching ignores case, so "Android 14" gets the phone icon;
        // anything unmatched, including empty, gets the laptop.
        var p = (platform ?? "").ToLowerInvariant();
        if (p.StartsWith("android") || p.StartsWith("ios")) return "IcPhone";
        if (p == "extension") return "IcGlobe";
        return "IcLaptop";
    }

    /// <summary>
    /// Unknown non-empty platforms pass through lowercased, e.g. "Linux" shows as "linux"; empty
    /// stays empty so Name can detect it.
    /// </summary>
    public static string PlatformName(string platform) => (platform ?? "").ToLowerInvariant() switch
    {
        "extension" => "浏览器插件",
        { } p when p.StartsWith("android") => "安卓",
        { } p when p.StartsWith("ios") => "iPhone",
        { } p when p.StartsWith("windows") => "Windows",
        { } p when p.StartsWith("mac") => "Mac",
        "" => "",
        var p => p,
    };

    // ── 设备的显示名 ────────────────────────────────────

    public static string Name(string label, string model, string platform)
    {
        if (!string.IsNullOrWhiteSpace(label)) return label;
        if (!string.IsNullOrWhiteSpace(model)) return model;
        var p = PlatformName(platform);
        // With no label, model or platform this gives a generic device; "windows" yields "Windows
        // 设备".
        return p.Length == 0 ? "一台设备" : p + " 设备";
    }

    // ── 「最近使用」是人话，不是一串时间戳 ────────────────────────────────

    public static string When(long ms)
    {
        // Zero or negative means no recorded use.
        if (ms <= 0) return "—";
        var then = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        var now = DateTimeOffset.Now;
        // Future timestamps give a negative difference and also read as just now.
        if (now - then < TimeSpan.FromMinutes(10)) return "刚刚";
        if (then.Date == now.Date) return "今天 " + then.ToString("HH:mm");
        if (then.Date == now.Date.AddDays(-1)) return "昨天 " + then.ToString("HH:mm");
        // Older dates show month and day only, with no year.
        return $"{then.Month} 月 {then.Day} 日";
    }

    // ── 横幅 / 页面上的原因 ───────────────────────────────────────────────

    /// <summary>名字以英文字母或数字开头/结尾时，在那一侧留一个空格，跟中文隔开。</summary>
    public static string Sp(string label)
    {
        static bool Latin(char c) => c < 128 && char.IsLetterOrDigit(c);
        if (string.IsNullOrEmpty(label)) return label;
        // Only the first and last characters are checked: "iPad" becomes " iPad ", while "小米" is
        // returned unchanged.
        return (Latin(label[0]) ? " " : "") + label + (Latin(label[^1]) ? " " : "");
    }

    /// <summary>退出原因不是统一的一句话 —— 设备满了以后顶掉的是**最久没用**的那台。
    /// 这里分三种说法：手动退出、太久没用、新设备登录。</summary>
    public static string EvictedPage(string reason, string by, int limit, string plan)
    {
        by = string.IsNullOrWhiteSpace(by) ? "另一台设备" : by;
        // A non-positive limit drops the sentence about the plan and its device count.
        var how = limit > 0
            ? $"{(string.IsNullOrWhiteSpace(plan) ? "你的套餐" : plan)}可以同时在 {limit} 台设备上用，满了以后会先让最久没用的那台退出，这次是这台。"
            : "设备满了以后会先让最久没用的那台退出，这次是这台。";
        // Any reason other than manual or stale, including null, gets the new-login wording.
        return reason switch
        {
            "manual" => $"这台电脑在{Sp(by)}上被退出了。账号和套餐都在，重新登录就能接着用。",
            "stale" => $"它已经 60 多天没用过，{Sp(by).TrimStart()}登录时先让它退出了。账号和套餐都在，重新登录就能接着用。",
            _ => $"你的账号刚在{Sp(by)}上登录。{how}",
        };
    }

    public static bool IsExpired(string reason) => reason == ExpiredReason;

    /// <summary>主界面顶上那条横幅 —— 登录失效不是被挤掉的，文案要说清这一点。</summary>
    public static string EvictedBanner(string reason, string by)
    {
        // Expired is checked first, so its wording never mentions another device.
        if (IsExpired(reason)) return "登录已失效。这次加速不受影响，断开后重新登录就能接着用。";
        by = string.IsNullOrWhiteSpace(by) ? "另一台设备" : by;
        var what = reason == "manual" ? $"这台电脑在{Sp(by)}上被退出了。" : $"账号在{Sp(by)}上新登录，{ThisOne}已退出登录。";
        return what + "这次加速不受影响，断开后重新登录就能接着用。";
    }

    public const string ThisOne = "这台电脑";
    public const string ExpiredReason = "expired";

    public const string ExpiredLogin = "登录已失效，请重新登录。";
}
