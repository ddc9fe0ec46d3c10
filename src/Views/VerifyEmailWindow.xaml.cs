using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class VerifyEmailWindow : Window
{
    public VerifyEmailWindow()
    {
        InitializeComponent();
    }

    public static void Open(Window? owner, string? step) { }
}
