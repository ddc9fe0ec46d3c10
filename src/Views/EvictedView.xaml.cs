/*
 * Code-behind for the evicted page: Show fills the body text from an eviction record, and the
 * relogin handler sends the user to login.
 */
using System.Windows;
using System.Windows.Controls;
using RalveMex.Ipc;

namespace RalveMex.Views;

/// <summary>
/// 这台设备被顶掉之后的页面，说明为什么被退出，并提供重新登录的按钮。
/// </summary>
public partial class EvictedView : UserControl
{
    public EvictedView()
    {
        InitializeComponent();
    }

    public void Show(Evicted ev, int limit, string plan) =>
        Body.Text = DeviceUi.EvictedPage(ev.Reason, ev.By, limit, plan);

    private void OnRelogin(object sender, RoutedEventArgs e)
    {
        // Acts only when hosted in a MainWindow; otherwise the click does nothing.
        if (Window.GetWindow(this) is MainWindow win) win.GoLogin();
    }
}
