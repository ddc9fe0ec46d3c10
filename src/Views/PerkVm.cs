/*
 * Pairs display text with a WPF Brush; Brush stays null unless set at creation.
 */
using System.Windows.Media;

namespace RalveMex.Views;

public sealed class PerkVm
{
    public string Text { get; init; } = "";

    public Brush Brush { get; init; } = null!;
}
