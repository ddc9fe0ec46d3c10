using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class DalnolixDialog : Window
{
    public DalnolixDialog()
    {
        InitializeComponent();
    }

    public static bool Ask(Window? owner, string title, string body, string cancel, string ok) => false;
    public static int Pick(Window? owner, string title, string body, string second, string first) => 0;
    public static bool ConfirmDanger(Window? owner, string title, string body, string danger, string cancel) => false;
}
