/*
 * Works out from an account and the current time whether it can be used and why, and formats byte
 * counts and reset dates for display.
 */
using System.Globalization;
using RalveMex.Gateway;

namespace RalveMex.Growth;

/// 账号现在能不能用、为什么，以及配套的两句文案。
public static class AccessRules
{
    /// <summary>
    /// The checks run in order: an armed trial wins over everything, then a running trial, then a
    /// paid plan. The quota only matters under a plan, and a limit of 0 means unlimited. For
    /// example, a 200 GiB limit with 37 GiB used gives Plan, and 200 GiB used gives QuotaOut.
    /// </summary>
    public static Access Of(AccountView? a, long nowMs)
    {
        if (a is null) return Access.None;
        if (a.TrialArmed) return Access.TrialArmed;
        if (a.TrialEndsMs > nowMs) return Access.TrialActive;
        if (a.ExpiresMs > nowMs)
            return a.TrafficLimit > 0 && a.TrafficUsed >= a.TrafficLimit ? Access.QuotaOut : Access.Plan;
        // 套餐没有或已过期：试用过的说「试用结束」，没试用过的就是什么都没有。
        return a.TrialEndsMs > 0 ? Access.TrialEnded : Access.None;
    }

    /// 1024 进位，最多一位小数：1536 MiB → "1.5 GB"。
    public static string HumanBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        var i = 0;
        // Division stops at TB. For example, 1610612736 is divided three times to give 1.5 GB.
        // Negative values stay in B.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return v.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[i];
    }

    /// 流量重置那天，本地日期："10 月 1 日"；没有就是空串。
    public static string ResetText(long ms)
    {
        // Zero or a negative value means there is no reset date.
        if (ms <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return $"{d.Month} 月 {d.Day} 日";
    }
}
