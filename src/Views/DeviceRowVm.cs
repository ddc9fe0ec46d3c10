/*
 * Read-only row data for a device list. A non-empty Hint dims the row to 0.62 opacity.
 */
using System.Windows.Media;

namespace RalveMex.Views;

public sealed class DeviceRowVm
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Hint { get; init; } = "";
    public bool IsCurrent { get; init; }
    public Geometry? Icon { get; init; }
    public double RowOpacity => Hint.Length > 0 ? 0.62 : 1;
}
