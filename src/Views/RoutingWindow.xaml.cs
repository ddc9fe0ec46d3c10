using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class RoutingWindow : Window
{
    public RoutingWindow()
    {
        InitializeComponent();
    }

}
