using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class PayView : UserControl
{
    public PayView()
    {
        InitializeComponent();
    }

    public void Start(PlanView plan, PayMethodView[] methods) { }
    public void Stop() { }
    public void DemoUsdt() { }
}
