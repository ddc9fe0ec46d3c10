/*
 * Fills and saves the settings page. Close-to-tray, start with Windows, sound and theme are local
 * UI settings, each written to UiSettings as soon as it is toggled, while auto-connect is sent to
 * the service through SetAutoConnectAsync. Fill rereads every value and clears any old error each
 * time the view becomes visible. The two switches that can fail, start with Windows and
 * auto-connect, are flipped back when they fail and say why in Problem.
 */
using System.Windows;
using System.Windows.Controls;
using RalveMex.Ipc;
using RalveMex.Theme;

namespace RalveMex.Views;

/// 「我的 → 设置」：本机的界面设置（存 ui.json）和服务那边的开机自动连接。
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // 每次显示都按当前的值重填。
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) Fill();
        };
    }

    void Fill()
    {
        var ui = UiSettings.Current;
        var s = AppState.Current.Status;
        Problem.Text = "";
        CloseTray.IsChecked = ui.CloseToTray;
        Autostart.IsChecked = ui.Autostart;
        Sound.IsChecked = ui.Sound;
        AutoConnect.IsChecked = s.AutoConnect;
        // A missing or unknown theme name falls back to System; parsing ignores case, which
        // matches the lowercase names that OnTheme stores.
        var mode = Enum.TryParse<RalveMex.Theme.ThemeMode>(ui.Theme, true, out var m) ? m : RalveMex.Theme.ThemeMode.System;
        ThemeSystem.IsChecked = mode == RalveMex.Theme.ThemeMode.System;
        ThemeLight.IsChecked = mode == RalveMex.Theme.ThemeMode.Light;
        ThemeDark.IsChecked = mode == RalveMex.Theme.ThemeMode.Dark;
        // The version line appears only when the service is running or demo mode is on, and a
        // version has been reported.
        Version.Text = (AppState.Current.ServiceRunning || AppState.Current.Demo) && !string.IsNullOrEmpty(s.SvcVersion)
            ? "加速服务版本 " + s.SvcVersion
            : "加速服务没在运行。";
    }

    void OnCloseTray(object sender, RoutedEventArgs e)
    {
        UiSettings.Current.CloseToTray = CloseTray.IsChecked == true;
        UiSettings.Current.Save();
    }

    void OnAutostart(object sender, RoutedEventArgs e)
    {
        var on = Autostart.IsChecked == true;
        Problem.Text = "";
        // 写不进注册表就把开关放回去。
        if (!Startup.Set(on))
        {
            Autostart.IsChecked = !on;
            Problem.Text = "没改成开机启动，过一会儿再试一次。";
            return;
        }
        // The setting is saved only after Startup.Set succeeded, so the stored flag matches what
        // was actually applied.
        UiSettings.Current.Autostart = on;
        UiSettings.Current.Save();
    }

    void OnSound(object sender, RoutedEventArgs e)
    {
        UiSettings.Current.Sound = Sound.IsChecked == true;
        UiSettings.Current.Save();
    }

    void OnTheme(object sender, RoutedEventArgs e)
    {
        // Any sender other than the light and dark buttons, which means the system button, maps to
        // System.
        var mode = sender == ThemeLight ? RalveMex.Theme.ThemeMode.Light
            : sender == ThemeDark ? RalveMex.Theme.ThemeMode.Dark
            : RalveMex.Theme.ThemeMode.System;
        // Stored in lowercase, for example "dark", then applied at once with Themes.Apply.
        UiSettings.Current.Theme = mode.ToString().ToLowerInvariant();
        UiSettings.Current.Save();
        Themes.Apply(mode);
    }

    async void OnAutoConnect(object sender, RoutedEventArgs e)
    {
        var on = AutoConnect.IsChecked == true;
        Problem.Text = "";
        // The switch stays disabled while the call is pending, so it cannot be toggled again
        // before the first change lands.
        AutoConnect.IsEnabled = false;
        try
        {
            await AppState.Current.SetAutoConnectAsync(on);
        }
        catch (Exception ex)
        {
            // 没改成：开关放回去。
            AutoConnect.IsChecked = !on;
            Problem.Text = ex is IpcException ie ? ie.Message : "连不上加速服务。";
        }
        finally { AutoConnect.IsEnabled = true; }
    }

    /// <summary>
    /// The routing window opens modally over this window, and its result is not used here.
    /// </summary>
    void OnRouting(object sender, RoutedEventArgs e) =>
        new RoutingWindow { Owner = Window.GetWindow(this) }.ShowDialog();
}
