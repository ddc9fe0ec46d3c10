/*
 * Shows the account page, rebuilding every field from AppState.Current.Account and Status whenever
 * the control becomes visible or one of three watched state properties changes. Refresh is the
 * only method that writes the display, and ApplyDedicated fills the dedicated-exit card as part of
 * it. The _strictBusy flag ties that card to the async strict toggle, so a refresh that fires
 * mid-toggle cannot overwrite the switch. Button handlers either navigate through the hosting
 * MainWindow by page name or await AppState operations, showing an IpcException's message and a
 * fixed fallback text for any other failure.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class MeView : UserControl
{
    // 防止给专属出口开/关严格模式的过程里又来一次点击。
    private bool _strictBusy;

    public MeView()
    {
        InitializeComponent();
        // XAML bindings and the PropertyChanged subscription below both use the same shared
        // AppState instance.
        DataContext = AppState.Current;
        AppState.Current.PropertyChanged += OnStateChanged;
        IsVisibleChanged += (_, e) =>
        {
            // NewValue is a boxed bool; only becoming visible refreshes, and hiding does nothing.
            if ((bool)e.NewValue)
            {
                Refresh();
            }
        };
        // Initial fill, so the page is populated before any state change arrives.
        Refresh();
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property names are matched as strings, so a renamed AppState property would no longer
        // trigger a rebuild.
        if (e.PropertyName is "Account" or "UnreadTotal" or "Status")
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        var a = AppState.Current.Account;

        // Always cleared; nothing in this view writes a device count.
        DevicesValue.Text = "";

        // 只给有流量配额套餐的账号显示
        var hasQuota = a is not null && a.TrafficLimit > 0;
        PackRow.Visibility = hasQuota ? Visibility.Visible : Visibility.Collapsed;

        // The a! is sound because hasQuota implies a is not null. Example: with a limit of 100 GB
        // and 120 GB used, Math.Max clamps the remainder to 0 instead of showing a negative
        // amount.
        PackValue.Text = hasQuota
            ? $"本月剩余 {Growth.AccessRules.HumanBytes(Math.Max(0, a!.TrafficLimit - a.TrafficUsed))}"
            : "";
        // Plural yields an empty string for zero, so a row never reads "0 unread".
        SupportValue.Text = a is null ? "" : Plural(a.UnreadSupport, "条未读");
        MessagesValue.Text = a is null ? "" : Plural(a.UnreadMessages, "条未读");

        // 软更新 —— 有新版本时这里要亮出来，否则早期客户端就静默吃亏了。
        // 不在启动期自动弹（见 AppState.Start 的说明），用户自己点才查。
        var required = AppState.Current.Status.UpdateRequired;
        UpdateValue.Text = required ? "该更新了" : "";
        // SetResourceReference keeps the colour tied to the named theme resource instead of a
        // fixed brush.
        UpdateValue.SetResourceReference(Control.ForegroundProperty, required ? "StateHealingBrush" : "TextSecondaryBrush");

        // With no account, ApplyDedicated hides the card.
        ApplyDedicated(a);

        // 邮箱没验证的横幅：已登录、且账号里 EmailVerified 明确是 false 时亮。
        VerifyBanner.Visibility =
            AppState.Current.LoggedIn && a?.EmailVerified == false
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void OnVerify(object sender, RoutedEventArgs e) =>
        VerifyEmailWindow.Open(Window.GetWindow(this), null);

    private void ApplyDedicated(AccountView? a)
    {
        var d = a?.DedicatedExit;
        // An exit record without an IP is treated the same as having no exit.
        if (d is null || string.IsNullOrWhiteSpace(d.Ip))
        {
            DedicatedCard.Visibility = Visibility.Collapsed;
            return;
        }
        DedicatedCard.Visibility = Visibility.Visible;
        // A null country becomes an empty ISO code; the code is upper-cased for the flag control.
        DedicatedFlag.Iso = (d.Country ?? "").ToUpperInvariant();
        var where = string.IsNullOrWhiteSpace(d.CountryLabel) ? "" : d.CountryLabel + " · ";
        DedicatedLine.Text = where + d.Ip;
        DedicatedNote.Text = "只有你一个人在用。连上之后可以自己核对一遍：随便打开一个查 "
                             + "IP 的网站，看到的应当就是这个地址。需要更换请联系客服。";

        // 正在那个开关过程里就别回头踩一脚（会把刚改的开关弹回去）。
        if (!_strictBusy)
        {
            StrictToggle.IsChecked = d.Strict;
        }
    }

    private async void OnStrict(object sender, RoutedEventArgs e)
    {
        // IsChecked already reflects the user's click when this handler runs.
        var wanted = StrictToggle.IsChecked == true;
        StrictProblem.Text = "";
        // Set before the await, so any Refresh caused by state changes during the call leaves the
        // toggle alone.
        _strictBusy = true;
        StrictToggle.IsEnabled = false;
        try
        {
            await AppState.Current.SetDedicatedStrictAsync(wanted);
        }
        catch (IpcException ex)
        {
            // A blank IpcException message falls back to a generic retry text; any other exception
            // is reported as the service not running.
            StrictProblem.Text = string.IsNullOrWhiteSpace(ex.Message) ? "没改成，过一会儿再试一次。" : ex.Message;
        }
        catch
        {
            StrictProblem.Text = "没改成 —— 加速服务可能没在运行。";
        }
        finally
        {
            _strictBusy = false;
            StrictToggle.IsEnabled = true;

            // 不管成没成都回到实际值 —— 没成就要把开关弹回去，别让它装作已经变了。
            // 这一步必须放在解锁**之后**：`_strictBusy` 为真期间 ApplyDedicated 不会碰开关，
            // 要是回落值写在它前面，这里写进去的就是上一次的状态。
            StrictToggle.IsChecked = AppState.Current.Account?.DedicatedExit?.Strict == true;
        }
    }

    /// <summary>
    /// Example: Plural(3, "条未读") gives "3 条未读"; Plural(0, …) gives "".
    /// </summary>
    private static string Plural(int n, string unit) => n > 0 ? $"{n} {unit}" : "";

    /// <summary>
    /// Null when the view is hosted in any other window type, so every Shell(this)?. call becomes a
    /// no-op.
    /// </summary>
    private static MainWindow? Shell(DependencyObject d) => Window.GetWindow(d) as MainWindow;

    private void OnRenew(object sender, RoutedEventArgs e)
    {
        // "续费"指的就是套餐页——别扔给一个灰掉的续费按钮。
        Shell(this)?.Show("plans");
    }

    private void OnSettings(object sender, RoutedEventArgs e) => Shell(this)?.Show("settings");

    private void OnPack(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.OpenPack();

    private void OnDevices(object sender, RoutedEventArgs e)
    {
        var w = Shell(this);
        // Devices and messages are gated by RequireLogin; settings, support and renew navigate
        // without it.
        if (w is not null && w.RequireLogin())
        {
            w.Show("devices");
        }
    }

    private void OnMessages(object sender, RoutedEventArgs e)
    {
        var w = Shell(this);
        if (w is not null && w.RequireLogin())
        {
            w.Show("messages");
        }
    }

    private void OnSupport(object sender, RoutedEventArgs e) => Shell(this)?.Show("support");

    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        // Placeholder text shown while the check is awaited.
        UpdateValue.Text = "正在查…";
        try
        {
            var u = await AppState.Current.CheckUpdateAsync();
            // A null result is shown the same way as an exception.
            if (u is null)
            {
                UpdateValue.Text = "查不到";
                return;
            }
            // Required takes precedence over Has when choosing the label.
            UpdateValue.Text = u.Required ? "该更新了" : u.Has ? $"有新版本 {u.Latest}" : $"当前 {u.Current}";

            // Up to date: show the server note, or the current version if there is no note, and
            // stop.
            if (!u.Has && !u.Required)
            {
                MessageBox.Show(
                    Window.GetWindow(this),
                    string.IsNullOrEmpty(u.Note) ? $"当前版本 {u.Current}。" : u.Note,
                    "检查更新",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // 能就地装就别扔进浏览器——沿用"一步做完不让用户再手动一次"的口径。
            if (u.Staged)
            {
                // A staged update is offered in place and the handler returns whatever the user
                // picks, so the browser path below never runs for staged updates.
                if (MessageBox.Show(
                        Window.GetWindow(this),
                        $"新版本 {u.StagedVersion} 已经下载好了（你现在是 {u.Current}）。\n"
                        + "点「确定」现在更新：会断开加速几秒，装完 RalveMex 会自己重新打开。",
                        "检查更新",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information) == MessageBoxResult.OK)
                {
                    UpdateValue.Text = "正在更新…";
                    try
                    {
                        // Only IpcException is caught here; any other failure reaches the outer
                        // catch and shows "查不到".
                        await AppState.Current.ApplyUpdateAsync();
                    }
                    catch (IpcException ex)
                    {
                        UpdateValue.Text = "没更新成";
                        MessageBox.Show(Window.GetWindow(this), ex.Message, "检查更新");
                    }
                }
                return;
            }

            var text = u.Required
                ? $"你这个版本（{u.Current}）太旧了，可能连不上。\n"
                  + $"新版本是 {u.Latest}。\n"
                  + (string.IsNullOrEmpty(u.Url) ? u.Note : "点「确定」在浏览器里打开下载页。")
                : $"有新版本 {u.Latest}（你现在是 {u.Current}）。\n"
                  + (string.IsNullOrEmpty(u.Url) ? u.Note : "点「确定」在浏览器里打开下载页。");

            // Without a Url, the Note replaces the browser prompt and the box offers only OK.
            var btn = string.IsNullOrEmpty(u.Url) ? MessageBoxButton.OK : MessageBoxButton.OKCancel;
            var icon = u.Required ? MessageBoxImage.Warning : MessageBoxImage.Information;
            var pick = MessageBox.Show(Window.GetWindow(this), text, "检查更新", btn, icon);
            if (pick == MessageBoxResult.OK && !string.IsNullOrEmpty(u.Url))
            {
                // UseShellExecute opens the URL with the system's default handler rather than
                // trying to run it as an executable.
                Process.Start(new ProcessStartInfo(u.Url) { UseShellExecute = true });
            }
        }
        catch
        {
            UpdateValue.Text = "查不到";
        }
    }

    private async void OnLogout(object sender, RoutedEventArgs e)
    {
        // 退出会断开加速、并且要重新登录，分量跟"退出时是否中断下载"一样，得确认——
        // 误点就是登录一遍。
        if (!DalnolixDialog.ConfirmDanger(
                Window.GetWindow(this),
                "退出登录？",
                "退出登录会断开当前连接，并清掉本机缓存的线路列表。\n重新登录之后会重新下载，下次要重新输密码。",
                "退出登录",
                "先不退出"))
        {
            return;
        }

        try { await AppState.Current.LogoutAsync(); }
        catch (Exception ex)
        {
            // Only an IpcException's own message is shown; every other exception gets the fixed
            // service text.
            MessageBox.Show(Window.GetWindow(this), ex is IpcException ? ex.Message : "连不上加速服务。", "退出登录");
        }
    }

    private void OnGoLogin(object sender, RoutedEventArgs e)
    {
        // Does nothing when the view is not inside a MainWindow.
        if (Window.GetWindow(this) is MainWindow w)
        {
            w.Show("login");
        }
    }
}
