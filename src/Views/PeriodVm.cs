/*
 * Immutable holder, set only at initialization, for one period's display strings, month count and
 * boolean flag.
 */
namespace RalveMex.Views;

public sealed class PeriodVm
{
    public string Title { get; init; } = "";
    public int Months { get; init; }
    public string Monthly { get; init; } = "";
    public string Save { get; init; } = "";
    public bool On { get; init; }
}
