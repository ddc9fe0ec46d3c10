/*
 * Holds fixed display data for one tier in a WPF view: text values, two flags, a perk list and an
 * optional brush and style, all set only at initialization.
 */
using System.Windows;
using System.Windows.Media;

namespace RalveMex.Views;

public sealed class TierVm
{
    public string Code { get; init; } = "";
    public string Title { get; init; } = "";
    public string Price { get; init; } = "";
    public string Math { get; init; } = "";
    public string Cta { get; init; } = "";
    public bool IsCurrent { get; init; }
    public bool Buyable { get; init; }
    public string Blocked { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, like the strings default to empty, so readers can enumerate it
    /// without a null check.
    /// </summary>
    public PerkVm[] Perks { get; init; } = System.Array.Empty<PerkVm>();
    public Brush? Accent { get; init; }
    public Style? CtaStyle { get; init; }
}
