using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class RoutesView : UserControl
{
    public RoutesView()
    {
        InitializeComponent();
    }

    public void SetQuery(string q) { }
    public void ResetFilter() { }
}
