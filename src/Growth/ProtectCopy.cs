using System;

namespace RalveMex.Growth
{
    /// <summary>
    /// Wording and status rules for the real-time protection panel.
    ///
    /// Centralized on purpose: several places describe the same two settings, and each state has
    /// one copy here rather than being invented at the call site.
    /// </summary>
    public static class ProtectCopy
    {
        /// <summary>The notice for the very first turn-on.</summary>
        public const string OnNotice = "实时保护已开启，会帮你拦住诈骗和钓鱼网站。不需要的话在「保护」里关掉";

        /// <summary>Backend mode value. Anything other than <see cref="ModeAlways"/> reads as this one.</summary>
        public const string ModeVpn = "vpn";

        /// <summary>
        /// Mode comparisons are exact and case-sensitive, so "Always" reads as ModeVpn.
        /// </summary>
        public const string ModeAlways = "always";

        /// <summary>Visitor-facing name for a threat category. Unknown numbers read as malicious.</summary>
        public static string CategoryName(int c) => c switch
        {
            1 => "诈骗",
            2 => "网络钓鱼",
            _ => "恶意网站",
        };

        /// <summary>Visitor-facing name for a backend mode string. Unknown reads as <see cref="ModeVpn"/>.</summary>
        public static string ModeName(string mode) => mode == ModeAlways ? "总是开启" : "只在使用加速时";

        /// <summary>
        /// The state label and its tone for the current protection settings.
        /// </summary>
        public static (string Text, ProtectTone Tone) State(bool on, string mode, bool live, bool active) =>
            !on ? ("已关闭", ProtectTone.Off)
            : active ? ("已启用", ProtectTone.On)
            : mode != ModeAlways && !live ? ("未启用 · 正在等待加速", ProtectTone.Wait)
            : ("正在准备", ProtectTone.Off);

        /// <summary>
        /// The name half of a state label - the text before " · ", for places with little room.
        /// </summary>
        public static string Chip(string label)
        {
            // Ordinal, so culture rules can't change where the separator is found. A null label
            // throws.
            int split = label.IndexOf(" · ", StringComparison.Ordinal);
            // A label without the separator is returned whole: "已关闭" stays as it is, and "未启用 ·
            // 正在等待加速" gives "未启用".
            return split < 0 ? label : label[..split];
        }

        /// <summary>
        /// The short one-liner for the home card - states only.
        /// </summary>
        public static string HomeLine(bool on, string mode, bool live, bool active, int today)
        {
            // The "正在准备" check below matches State's text exactly. If that wording changes in
            // State, the case falls through to the waiting line.
            string state = State(on, mode, live, active).Text;

            // Same precedence as State: off first, then active.
            if (!on)
                return "拦截在线诈骗和钓鱼网站";
            if (active)
                return $"今天拦下 {today} 个可能不安全的网站";
            if (state == "正在准备")
                return "拦截名单还在准备";

            // Reached only when on, not active, not in always mode and not live, which is State's
            // waiting case.
            return "连上加速后启用";
        }

        /// <summary>
        /// When a blocked visit happened, in the visitor's own words: clock time for today and
        /// yesterday, weekday and time for this week, month and day beyond it.
        /// </summary>
        public static string TimeText(long atMs, DateTime nowLocal)
        {
            // atMs is Unix epoch milliseconds and is converted to this machine's zone. nowLocal
            // must be local too, or the day counts shift.
            DateTime local = DateTimeOffset.FromUnixTimeMilliseconds(atMs).ToLocalTime().DateTime;
            string hm = local.ToString("HH:mm");

            // This counts calendar days, not elapsed time: 23:50 yesterday against 00:10 today
            // gives 1, "昨天". A future timestamp gives a negative count and falls to month and day.
            int days = (nowLocal.Date - local.Date).Days;
            // DayOfWeek numbers Sunday as 0, which is why the lookup string starts with 日. From
            // seven days back the time is left out.
            return days switch
            {
                0 => "今天 " + hm,
                1 => "昨天 " + hm,
                >= 2 and <= 6 => "周" + "日一二三四五六"[(int)local.DayOfWeek] + " " + hm,
                _ => $"{local.Month}月{local.Day}日",
            };
        }

        /// <summary>
        /// One-line descriptions for the two modes, shown with their radio options.
        /// </summary>
        public static readonly (string Value, string Label, string Description)[] Modes =
        [
            (ModeVpn,
                "只在使用加速时",
                "连上加速时自动启用，断开时自动停用。"),
            (ModeAlways,
                "总是开启",
                "没连加速时也启用。RalveMex 会一直留在托盘里，托盘图标上多一个小盾牌 —— 那是实时保护在工作，不代表正在加速。"),
        ];

        /// <summary>
        /// Seven day labels ending in today, indexed from oldest.
        /// </summary>
        public static string[] WeekLabels(DateTime todayLocal)
        {
            string[] labels = new string[7];
            for (int i = 0; i < 7; i++)
            {
                // i = 0 is six days before today and i = 6 is today. For a Wednesday the labels
                // run 四 五 六 日 一 二 今天.
                DateTime day = todayLocal.Date.AddDays(i - 6);
                labels[i] = i == 6 ? "今天" : "日一二三四五六"[(int)day.DayOfWeek].ToString();
            }
            return labels;
        }

        /// <summary>
        /// Whether to ask about keeping protection on after a protected session ended.
        /// Only asked once per run, in "only while accelerating" mode, after a disconnect the
        /// visitor made themselves (<paramref name="manual"/>).
        /// </summary>
        public static bool ShouldAskKeep(bool on, string mode, bool wasLive, bool manual, bool askedThisRun) =>
            on && mode != ModeAlways && wasLive && manual && !askedThisRun;
    }
}
