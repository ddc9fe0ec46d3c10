using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class ShareWindow : Window
{
    public ShareWindow()
    {
        InitializeComponent();
    }

    public static void Open(Window owner) { }
}
