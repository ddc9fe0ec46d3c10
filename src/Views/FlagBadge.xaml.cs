using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class FlagBadge : UserControl
{
    public FlagBadge()
    {
        InitializeComponent();
    }

    public string Iso { get; set; } = "";
}
