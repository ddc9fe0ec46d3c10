using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    public void Prefill(string? email, string? note, bool byPassword) { }
}
