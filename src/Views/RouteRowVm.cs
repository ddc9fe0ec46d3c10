using System.Windows;
using System.Windows.Media;

namespace RalveMex.Views;

/// One row on the 选线路 page.
public sealed class RouteRowVm
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";

    /// Country code of the row; empty for rows that don't name a country.
    public string Iso { get; init; } = "";

    public string Ms { get; init; } = "";
    public string Group { get; set; } = "";          // shown under the label
    /// <summary>
    /// Defaults to an empty array, never null, so the chart can loop over it without a check.
    /// </summary>
    public Bar[] Bars { get; init; } = Array.Empty<Bar>();
    public string Count { get; init; } = "";
    public string GroupKey { get; init; } = "";
    /// <summary>
    /// Hidden rather than Collapsed keeps the chevron's space, so rows with and without one line
    /// up.
    /// </summary>
    public Visibility ChevronVis { get; init; } = Visibility.Hidden;
    public double ChevronAngle { get; init; }
    public string ChevronTip { get; init; } = "";
    public bool Current { get; init; }
    public Thickness RowMargin { get; init; }
}

/// One country filter chip on the 选线路 page.
public sealed class ChipVm
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public int Count { get; init; }
    public bool On { get; init; }
    /// <summary>
    /// True only for a positive count, so a chip with zero matching rows reads as empty.
    /// </summary>
    public bool Any => Count > 0;
}

/// One vertical bar in a row's speed chart.
public sealed class Bar
{
    public double H { get; init; }
    public Brush? Fill { get; init; }
}
