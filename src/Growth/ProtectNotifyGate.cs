using System;
using System.Collections.Generic;

namespace RalveMex.Growth
{
    /// <summary>
    /// Decides which "we blocked a site" messages earn their place.
    ///
    /// A blocked page typically fetches several pieces of content, so one visit could become
    /// several near-identical notices.
    ///
    /// The rule has two parts:
    /// <list type="bullet">
    /// <item>One notice per site per <see cref="PerSite"/>.</item>
    /// <item>At most <see cref="MaxPerWindow"/> across different sites per <see cref="Window"/>.</item>
    /// </list>
    /// <para>
    /// The counters live in memory for the session only.
    /// </para>
    /// </summary>
    public sealed class ProtectNotifyGate
    {
        public static readonly TimeSpan PerSite = TimeSpan.FromHours(24);
        public static readonly TimeSpan Window = TimeSpan.FromHours(1);
        public const int MaxPerWindow = 3;

        private readonly Dictionary<string, DateTime> _lastBySite =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<DateTime> _recent = new();

        public bool Allow(string site, DateTime nowUtc)
        {
            // A blank site never notifies and is never recorded.
            if (string.IsNullOrWhiteSpace(site))
                return false;

            // The per-site check comes first so a repeat doesn't take a window slot. Keys ignore
            // case.
            if (_lastBySite.TryGetValue(site, out DateTime last) && nowUtc - last < PerSite)
                return false;

            // An entry exactly one Window old has expired.
            while (_recent.Count > 0 && nowUtc - _recent.Peek() >= Window)
                _recent.Dequeue();

            if (_recent.Count >= MaxPerWindow)
                return false;

            // Only allowed notices are recorded, so suppressed ones don't extend the 24 hours.
            _lastBySite[site] = nowUtc;
            _recent.Enqueue(nowUtc);
            return true;
        }
    }
}
