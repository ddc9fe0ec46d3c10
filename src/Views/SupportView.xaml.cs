using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class SupportView : UserControl
{
    public SupportView()
    {
        InitializeComponent();
    }

}
