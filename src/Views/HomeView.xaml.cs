using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    public void AskKeepProtect() { }
    public void ExplainBlocked() { }
}
