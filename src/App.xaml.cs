/*
 * Handles app startup. It parses the command line, then either hands control to an already running
 * copy and quits, or sets up the first run, the saved theme, AppState, the main window and the
 * tray icon. The tray menu's Open item and a double-click both go through ShowMain. Blocked-site
 * events from AppState become balloon tips, filtered through one gate that lasts the whole
 * session.
 */
using System.Windows;
using RalveMex.Growth;
using RalveMex.Theme;
using Forms = System.Windows.Forms;

namespace RalveMex;

/// 启动：参数、单实例、首次运行的默认设置、主题、连服务、主窗口和托盘。
public partial class App : Application
{
    Forms.NotifyIcon? _tray;
    // 拦截提醒的限流要管整个会话，所以由 App 持有这一份。
    readonly ProtectNotifyGate _notifyGate = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        var demo = args.Contains("--demo");
        var flags = new List<string>();
        // The loop stops one element early, so a trailing --demo-flags with no value is ignored.
        // "--demo-flags a, b,,c" adds a, b and c, because empty parts are dropped and spaces are
        // trimmed.
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--demo-flags")
                flags.AddRange(args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        if (!SingleInstance.TryAcquire(demo))
        {
            SingleInstance.PokeExisting();
            Shutdown();
            return;
        }

        UiSettings.ApplyFirstRunDefaults();
        // Parsing ignores case. A saved theme that is empty or unknown falls back to System.
        Themes.Apply(Enum.TryParse<RalveMex.Theme.ThemeMode>(UiSettings.Current.Theme, true, out var mode) ? mode : RalveMex.Theme.ThemeMode.System);

        AppState.Current.Start(demo, flags);
        var win = new MainWindow();
        MainWindow = win;
        // Closing the main window ends the whole process, so the tray cannot outlive it.
        win.Closed += (_, _) => Shutdown();
        // 开机自启（Startup.Set 写的 --tray）只进托盘，不弹窗口。
        if (!args.Contains("--tray")) win.Show();

        _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "RalveMex", Visible = true };
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("打开", null, (_, _) => ShowMain());
        menu.Items.Add("退出", null, (_, _) =>
        {
            // ExitRequested is set before Close so that it is already true while the window
            // handles this close.
            win.ExitRequested = true;
            win.Close();
        });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowMain();

        AppState.Current.ProtectBlocked += b =>
        {
            // The gate is asked for each site with the current UTC time. A refused event shows no
            // balloon at all.
            if (!_notifyGate.Allow(b.Site, DateTime.UtcNow)) return;
            _tray.ShowBalloonTip(5000, $"已拦下：{ProtectCopy.CategoryName(b.Cat)}", b.Site, Forms.ToolTipIcon.Info);
        };
    }

    void ShowMain()
    {
        var w = MainWindow;
        if (w is null) return;
        w.Show();
        // Show alone leaves a minimized window minimized, so the window is restored before it is
        // activated.
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // 不收掉的话托盘里会留一个点了没反应的图标。
        _tray?.Dispose();
        base.OnExit(e);
    }
}
