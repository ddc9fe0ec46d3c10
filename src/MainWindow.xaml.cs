/*
 * Hosts the app's main pages as views inside one window and switches which one is shown by a
 * string tag; the sidebar, the search box and the Go* helpers all funnel through Show. The
 * constructor binds to AppState.Current, starts a 30-second access tick and a 10-minute account
 * and update poll, and subscribes to app-wide events for protect notices, device eviction and lost
 * sign-in. It also reads --uiscale and --screen command-line switches that open a chosen page or
 * dialog for screenshots. A picker mode collapses the navigation column while the user searches
 * routes, and closing the window either really closes it or hides it to the tray.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RalveMex.Gateway;
using RalveMex.Growth;
using RalveMex.Ipc;
using RalveMex.Views;

namespace RalveMex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created on the first Toast call and reused for every later toast; it stays null until then.
    /// </summary>
    DispatcherTimer? _toastTimer;
    /// <summary>
    /// _picking is true while the collapsed picker layout is active. _muteSearch makes OnSearch
    /// ignore the text change caused when ExitPicker clears the box, because ExitPicker resets the
    /// route filter itself.
    /// </summary>
    bool _picking, _muteSearch;
    // 账号状态每 10 分钟拉一次；切回窗口（距上次刷新超过 1 分钟）时再刷新一次
    internal static readonly TimeSpan AccountRefreshEvery = TimeSpan.FromMinutes(10);
    /// <summary>
    /// UTC time of the last successful account refresh. It starts at MinValue, so the first
    /// activation always refreshes. It is stamped only on success, so after a failure the next
    /// activation tries again.
    /// </summary>
    DateTime lastAccount = DateTime.MinValue;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = AppState.Current;
        Theme.TitleBar.Attach(this);

        // Calls TickAccess every 30 seconds for as long as the window's dispatcher runs.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        clock.Tick += (_, _) => AppState.Current.TickAccess();
        clock.Start();

        var accountPoll = new DispatcherTimer { Interval = AccountRefreshEvery };
        // Shared by the poll and by window activation. It does nothing in demo mode or when logged
        // out. lastAccount moves forward only when RefreshAccountAsync reports true.
        async void Refresh()
        {
            if (AppState.Current.Demo || !AppState.Current.LoggedIn) return;
            if (!await AppState.Current.RefreshAccountAsync()) return;
            lastAccount = DateTime.UtcNow;
        }
        // Every 10 minutes both the account and the update state are refreshed; the update task is
        // started without being awaited.
        accountPoll.Tick += (_, _) =>
        {
            Refresh();
            AppState.Current.RefreshUpdateAsync();
        };
        // 冷启动 8 秒后静默查一次更新
        Loaded += async (_, _) =>
        {
            // Counted from the window's Loaded event, not from process start.
            await Task.Delay(TimeSpan.FromSeconds(8));
            await AppState.Current.RefreshUpdateAsync();
        };
        // 排在保护页自己的「已开启」之后，留在屏幕上的是这条提示
        AppState.Current.ProtectOnNotice += msg => Dispatcher.BeginInvoke(DispatcherPriority.Background, () => Toast(msg));
        accountPoll.Start();
        AppState.Current.EvictedOut += ev =>
        {
            // Fills the eviction page with the event and the last known device limit and plan
            // before showing it. Show("evicted") then unchecks every sidebar button.
            EvictedPage.Show(ev, AppState.Current.KnownDeviceLimit, AppState.Current.KnownPlan);
            Show("evicted");
        };
        // When sign-in is lost, the login page opens with the email prefilled, the expired-login
        // note and byPassword set to false.
        AppState.Current.AuthLost += email => GoLogin(email, DeviceUi.ExpiredLogin, false);
        Activated += (_, _) =>
        {
            // The one-minute gap limits refreshes from frequent focus changes. For example,
            // activating the window 30 seconds after a successful refresh does nothing, while
            // activating it 90 seconds after refreshes both the account and the update state.
            if (DateTime.UtcNow - lastAccount > TimeSpan.FromMinutes(1))
            {
                Refresh();
                AppState.Current.RefreshUpdateAsync();
            }
        };

        // 截图场景开关：
        // --uiscale 1.25 —— 放大整窗（仅演示模式）
        // --screen <名称> —— 直接打开某个页面或弹窗
        var av = Environment.GetCommandLineArgs();
        // The bound i + 1 < av.Length ensures every switch has a value after it, so a trailing
        // switch with no value is ignored. The scale applies only in demo mode and only strictly
        // between 0.5 and 4: "--uiscale 1.25" scales by 1.25, while "0.5" or "4" are rejected. The
        // value is parsed with the invariant culture.
        for (int i = 0; i + 1 < av.Length; i++)
        {
            if (AppState.Current.Demo &&
                string.Equals(av[i], "--uiscale", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(av[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) &&
                scale > 0.5 && scale < 4)
            {
                // A LayoutTransform on the root content makes layout measure the enlarged size, so
                // the whole window scales rather than just being drawn larger.
                if (Content is FrameworkElement root)
                    root.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
            }
        }
        // Every --screen occurrence is handled in order. Cases that need a finished window add a
        // Loaded handler and queue their work on the dispatcher, so it runs after the window
        // appears.
        for (int i = 0; i + 1 < av.Length; i++)
            if (string.Equals(av[i], "--screen", StringComparison.OrdinalIgnoreCase))
                switch (av[i + 1].ToLowerInvariant())
                {
                    case "login": Show("login"); break;
                    case "evicted":
                        // If the status has no eviction record, the page is shown without being
                        // filled.
                        var e = AppState.Current.Status.Evicted;
                        if (e != null) EvictedPage.Show(e, AppState.Current.KnownDeviceLimit, AppState.Current.KnownPlan);
                        Show("evicted");
                        break;
                    case "device-full":
                    case "device-pick":
                        // The same flow serves both switches; this flag tells DeviceFullWindow.Ask
                        // which of the two it is.
                        bool pick = av[i + 1].ToLowerInvariant() == "device-pick";
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () =>
                        {
                            // Logs in with demo credentials; the device dialog appears only if the
                            // login left a LastDeviceFull record.
                            await AppState.Current.LoginAsync("u8391@example.com", "demo");
                            if (AppState.Current.LastDeviceFull is { } df)
                                DeviceFullWindow.Ask(this, df, pick);
                        });
                        break;
                    case "routes": NavRoutes.IsChecked = true; break;
                    case "protect": GoProtect(); break;
                    case "protect-rtp": GoProtect("rtp"); break;
                    case "protect-sites": GoProtect("sites"); break;
                    case "protect-leak": GoProtect("leak"); break;
                    case "protect-first":
                        GoProtect("rtp");
                        // Opens the real-time subpage first, then flips protection once the window
                        // has loaded.
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () => await Protect.FlipAsync());
                        break;
                    case "protect-site":                           // 点开首条规则
                        GoProtect("sites");
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () =>
                        {
                            // Fetches the protect state with the "get" operation and opens the
                            // first site rule only when at least one exists.
                            var r = await AppState.Current.ProtectAsync(new ProtectArg { Op = "get" });
                            if (r.Sites.Count > 0) await Protect.OpenSiteAsync(r.Sites[0]);
                        });
                        break;
                    case "protect-keep":
                        Loaded += (_, _) => Dispatcher.BeginInvoke(() => Home.AskKeepProtect());
                        break;
                    case "protect-notify":
                        Loaded += (_, _) => Dispatcher.BeginInvoke(() => AppState.Current.DemoBlocked("paypa1-verify.example", 1));
                        break;
                    case "blocked": Loaded += (_, _) => Dispatcher.BeginInvoke(() => Home.ExplainBlocked()); break;
                    case "routing":
                        Loaded += (_, _) => Dispatcher.BeginInvoke(() => new RoutingWindow { Owner = this }.ShowDialog());
                        break;
                    case "plans": NavPlans.IsChecked = true; break;
                    case "plans-blocked":
                    case "plans-dedicated": // 专线套餐选择态
                        // "plans-blocked" selects the dedicated plan with cycle 12, and
                        // "plans-dedicated" with cycle 3.
                        int cycle = av[i + 1].ToLowerInvariant() == "plans-blocked" ? 12 : 3;
                        NavPlans.IsChecked = true;
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () =>
                            await Plans.DemoSelectAsync("dedicated", cycle));
                        break;
                    case "me": NavMe.IsChecked = true; break;
                    // These switch values equal the view tags, so the lowercased value goes
                    // straight to Show.
                    case "devices": case "support": case "messages":
                        NavMe.IsChecked = true;
                        Show(av[i + 1].ToLowerInvariant());
                        break;
                    case "settings":
                        NavMe.IsChecked = true;
                        Show("settings");
                        break;
                    case "pay":
                        NavPlans.IsChecked = true;
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () => await Plans.DemoPayAsync());
                        break;
                    case "usdt":
                        NavPlans.IsChecked = true;
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () =>
                        {
                            // With the "pts" demo flag the flow goes through the basic-year
                            // checkout; otherwise it goes through the demo payment. Either way it
                            // ends on the USDT state.
                            if (AppState.Current.DemoFlags.Contains("pts")) await Plans.DemoCheckoutAsync("basic-year");
                            else await Plans.DemoPayAsync();
                            Pay.DemoUsdt();
                        });
                        break;
                    case "register":
                        Show("register");
                        break;
                    case "invite":
                        GoInvite();
                        break;
                    case "points":
                        NavInvite.IsChecked = true;
                        Show("points");
                        break;
                    case "rules":
                        NavInvite.IsChecked = true;
                        Show("rules");
                        break;
                    case "share":
                        GoInvite();
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () =>
                        {
                            await AppState.Current.LoadReferralAsync();
                            ShareWindow.Open(this);
                        });
                        break;
                    case "verify-code": case "verify-done": case "verify": case "verify-error": // 邮箱验证弹窗
                        // Maps the switch to a dialog step. Plain "verify" maps to "", which is
                        // passed to VerifyEmailWindow.Open as null.
                        string step = av[i + 1].ToLowerInvariant() switch
                        {
                            "verify-code" => "code", "verify-error" => "error", "verify-done" => "done", _ => ""
                        };
                        NavMe.IsChecked = true;
                        Loaded += (_, _) => Dispatcher.BeginInvoke(() => VerifyEmailWindow.Open(this, step.Length == 0 ? null : step));
                        break;
                    case "upgrade":
                        NavPlans.IsChecked = true;
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () => await Plans.DemoUpgradeAsync());
                        break;
                    case "checkout":
                        NavPlans.IsChecked = true;
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () =>
                            await Plans.DemoCheckoutAsync("basic-year"));
                        break;
                    case "checkout-month":
                        NavPlans.IsChecked = true;
                        Loaded += (_, _) => Dispatcher.BeginInvoke(async () =>
                            await Plans.DemoCheckoutAsync("basic-month"));
                        break;
                }
    }

    void OnMinimize(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximized and normal; any other state becomes maximized.
    /// </summary>
    void OnMaximize(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    void OnClose(object s, RoutedEventArgs e) => Close();
    void OnRenew(object s, RoutedEventArgs e) => GoPlans();
    public void GoRoutes() => NavRoutes.IsChecked = true;

    /// <summary>
    /// While picking, Enter leaves the picker and is marked handled, so the focused control never
    /// receives it. Every other key goes through normal handling.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _picking)
        {
            ExitPicker();
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Each call replaces the text and restarts the 3-second countdown. Removing the handler before
    /// adding it keeps exactly one subscription. For example, with toasts at 0 s and 2 s, the
    /// second stays visible until 5 s.
    /// </summary>
    public void Toast(string msg)
    {
        ShellToastText.Text = msg;
        ShellToast.Visibility = Visibility.Visible;
        if (_toastTimer == null) _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _toastTimer.Stop();
        _toastTimer.Tick -= OnToastTick;
        _toastTimer.Tick += OnToastTick;
        _toastTimer.Start();
    }
    /// <summary>
    /// Fires once per toast: it stops the timer, so the toast hides until the next Toast call
    /// restarts it.
    /// </summary>
    void OnToastTick(object? s, EventArgs e)
    {
        _toastTimer?.Stop();
        ShellToast.Visibility = Visibility.Collapsed;
    }

    public void GoHome()
    {
        NavHome.IsChecked = true;
        Show("home");
    }

    /// <summary>
    /// Skips when the Routes view is not available yet, and while muted. A non-empty keyword pulls
    /// the user to the routes page from any page; an empty one only updates the query where they
    /// are.
    /// </summary>
    void OnSearch(object? s, TextChangedEventArgs e)
    {
        if (Routes == null || _muteSearch) return;
        var kw = Search.Text.Trim();
        // 一打搜索词就必须看到结果——不管当前停在哪个导航页，回连接页查
        if (kw.Length > 0 && NavRoutes.IsChecked != true)
        {
            NavRoutes.IsChecked = true;
            Show("routes");
        }
        Routes.SetQuery(kw);
    }

    /// <summary>
    /// Users who are not logged in get the login page. An account with no traffic limit (0 or less)
    /// goes straight to plans. Any failure loading plans counts as no data, and with no usable pack
    /// the user lands on plans. Otherwise the user confirms or picks a pack, and the chosen pack
    /// opens the pay page.
    /// </summary>
    public async void OpenPack()
    {
        if (!RequireLogin()) return;
        var acct = AppState.Current.Account;
        if (acct is null || acct.TrafficLimit <= 0) { GoPlans(); return; }
        PlansResponse? data;
        try
        {
            data = AppState.Current.Demo
                ? PlansView.DemoPlans()
                : await AppState.Current.GatewayAsync<PlansResponse>("GET", "/v1/plans?traffic=1");
        }
        catch { data = null; }
        // Keeps the two smallest packs above 0 GB. For example, packs of 50, 10, 0 and 20 GB give
        // 10 and 20.
        var packs = (data?.TrafficPacks ?? [])
            .Where(k => k.Gb > 0)
            .OrderBy(k => k.Gb)
            .Take(2)
            .ToArray();
        if (packs.Length == 0)
        {
            GoPlans();
            return;
        }
        // When the reset text is empty, the message falls back to a generic next-reset wording.
        var reset = AccessRules.ResetText(acct.TrafficResetAt);
        var detail = "加上立刻能用，**本期内有效** —— " + (reset.Length > 0 ? reset + "重置" : "下次重置") +
                     "时没用完的不带到下个月。";
        // With one pack, confirming yields 1 and cancelling yields 0. With two, Pick gets the
        // smaller label first and the larger second. Below, choice 1 takes packs[^1] and choice 2
        // takes packs[0], and any other value cancels.
        var choice = packs.Length == 1
            ? (DalnolixDialog.Ask(this, "加流量包", detail, "取消", PackLabel(packs[0])) ? 1 : 0)
            : DalnolixDialog.Pick(this, "加流量包", detail, PackLabel(packs[0]), PackLabel(packs[^1]));
        TrafficPackView? pack = choice == 1 ? packs[^1]
            : choice == 2 ? packs[0]
            : null;
        if (pack is null) return;
        NavPlans.IsChecked = true;
        Show("plans");
        // The pay page receives the pack as a plan, plus the plan response's payment methods or an
        // empty array if there are none.
        GoPay(pack.AsPlan(), data?.PayMethods ?? []);
    }

    /// <summary>
    /// Builds a label such as "+10 GB · " followed by the price formatted by UsdText from cents.
    /// </summary>
    static string PackLabel(TrafficPackView k) => $"+{k.Gb} GB · {UsdText.Of(k.AmountCents)}";

    /// <summary>
    /// Show("pay") runs before Start because Show stops the pay view for every other tag.
    /// </summary>
    public void GoPay(PlanView plan, PayMethodView[] methods)
    {
        Show("pay");
        Pay.Start(plan, methods);
    }

    /// <summary>
    /// Set to true to make the next close really close instead of hiding to the tray.
    /// </summary>
    public bool ExitRequested { get; set; }

    /// <summary>
    /// Closes normally when exit was requested or close-to-tray is off. Otherwise, while the tip is
    /// still unseen, it asks once and closes only if the user chooses quit; in every other case the
    /// close is cancelled and the window is hidden.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // 明确要求退出，或没开「关闭到托盘」时照常关闭
        if (ExitRequested || !UiSettings.Current.CloseToTray)
        {
            base.OnClosing(e);
            return;
        }

        // 还没看过关闭提示时先问一次；否则直接藏进托盘
        if (!UiSettings.Current.CloseTipSeen)
        {
            var tip = new CloseTipWindow { Owner = this };
            tip.ShowDialog();
            if (tip.Quit)  // 选择退出才真正关闭
            {
                ExitRequested = true;
                base.OnClosing(e);
                return;
            }
        }
        e.Cancel = true;
        Hide();
    }

    void OnNav(object sender, RoutedEventArgs e)
    {
        // Falls back to "home" when the sender is not a RadioButton or its Tag is not a string.
        string tag = (sender as RadioButton)?.Tag as string ?? "home";
        // 邀请页属于账号：没登录时点侧栏改弹登录界面
        if (tag == "invite" && !RequireLogin()) return;
        Show(tag);
        // Entering protect from the sidebar always starts on the "main" subpage.
        if (tag == "protect") Protect.Open("main");
    }

    /// <summary>切到「保护」页并打开指定分页</summary>
    public void GoProtect(string sub = "main")
    {
        NavProtect.IsChecked = true;
        Show("protect");
        Protect.Open(sub);
    }

    public void GoSupport()
    {
        NavMe.IsChecked = true;
        Show("support");
    }

    public void GoInvite()
    {
        NavInvite.IsChecked = true;
        Show("invite");
    }

    public void GoPlans()
    {
        NavPlans.IsChecked = true;
        Show("plans");
    }

    public void GoRegister(string email)
    {
        Register.Prefill(email);
        Show("register");
    }

    /// <summary>
    /// Returns without changing anything while any of the listed views is still null. Pages outside
    /// the sidebar (login, reset, register, evicted) uncheck all six nav buttons. Each view is
    /// visible only when its tag matches, so an unknown tag hides every view.
    /// </summary>
    public void Show(string tag)
    {
        if (Home == null || Routes == null || Settings == null || Plans == null || Me == null ||
            Pay == null || Devices == null || Messages == null || Support == null || Register == null || Invite == null || Points == null || Rules == null || Protect == null)
        {
            return;
        }

        if (tag == "login" || tag == "reset" || tag == "register" || tag == "evicted")
        {
            NavHome.IsChecked = false; NavRoutes.IsChecked = false; NavProtect.IsChecked = false;
            NavPlans.IsChecked = false; NavInvite.IsChecked = false; NavMe.IsChecked = false;
        }
        Home.Visibility = tag == "home" ? Visibility.Visible : Visibility.Collapsed;
        Routes.Visibility = tag == "routes" ? Visibility.Visible : Visibility.Collapsed;
        Protect.Visibility = tag == "protect" ? Visibility.Visible : Visibility.Collapsed;
        Plans.Visibility = tag == "plans" ? Visibility.Visible : Visibility.Collapsed;
        Pay.Visibility = tag == "pay" ? Visibility.Visible : Visibility.Collapsed;
        // Pay.Stop runs on every non-pay Show, even if the pay page was not showing.
        if (tag != "pay") Pay.Stop();     // 离开付款页立即停止
        Me.Visibility = tag == "me" ? Visibility.Visible : Visibility.Collapsed;
        Devices.Visibility = tag == "devices" ? Visibility.Visible : Visibility.Collapsed;
        Messages.Visibility = tag == "messages" ? Visibility.Visible : Visibility.Collapsed;
        Support.Visibility = tag == "support" ? Visibility.Visible : Visibility.Collapsed;
        Settings.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        Login.Visibility = tag == "login" ? Visibility.Visible : Visibility.Collapsed;
        EvictedPage.Visibility = tag == "evicted" ? Visibility.Visible : Visibility.Collapsed;
        Reset.Visibility = tag == "reset" ? Visibility.Visible : Visibility.Collapsed;
        Register.Visibility = tag == "register" ? Visibility.Visible : Visibility.Collapsed;
        Invite.Visibility = tag == "invite" ? Visibility.Visible : Visibility.Collapsed;
        Points.Visibility = tag == "points" ? Visibility.Visible : Visibility.Collapsed;
        Rules.Visibility = tag == "rules" ? Visibility.Visible : Visibility.Collapsed;

        // 进连接页先刷新线路，再在页面仍可见时补测首跳延迟
        if (tag == "routes")
        {
            AppState.Current.RefreshThenFillHop1Async(() => Routes.Visibility == Visibility.Visible);
        }

        // 回主页补测首跳延迟
        if (tag == "home")
        {
            AppState.Current.FillHop1Async(() => Home.Visibility == Visibility.Visible);
        }

        // Logged-out users still get the public route data loaded when the routes page opens.
        if (tag == "routes" && !AppState.Current.LoggedIn)
        {
            AppState.Current.LoadPublicAsync();
        }
    }

    /// <summary>整窗切成极简选路界面：左侧导航收起</summary>
    public void EnterPicker()
    {
        // Calling it again while already picking does nothing. A width of 0 hides the navigation
        // column without removing it.
        if (_picking) return;
        _picking = true;
        NavCol.Width = new GridLength(0);
        NavPanel.Visibility = Visibility.Collapsed;
        Brand.Visibility = Visibility.Collapsed;
        BackFromPick.Visibility = Visibility.Visible;
        NavRoutes.IsChecked = true;
        Show("routes");
    }

    /// <summary>从极简界面退回原布局（Enter 键 / 「返回」都走这里）</summary>
    public void ExitPicker()
    {
        if (!_picking) return;
        _picking = false;
        NavCol.Width = new GridLength(186);
        NavPanel.Visibility = Visibility.Visible;
        Brand.Visibility = Visibility.Visible;
        BackFromPick.Visibility = Visibility.Collapsed;
        // Muting around the clear stops OnSearch from pushing an empty query; ResetFilter below
        // takes its place.
        _muteSearch = true;
        Search.Text = "";
        _muteSearch = false;
        Routes?.ResetFilter();
        // The picker always returns to home, wherever picking started.
        GoHome();
    }

    void OnExitPicker(object s, RoutedEventArgs e) => ExitPicker();

    // 焦点落到线路搜索框上 → 进入极简界面
    void OnSearchFocus(object s, KeyboardFocusChangedEventArgs e) => EnterPicker();

    void OnGoLogin(object s, RoutedEventArgs e) => Show("login");

    /// <summary>
    /// Defaults to no email, no note and password login.
    /// </summary>
    public void GoLogin(string? email = null, string? note = null, bool byPassword = true)
    {
        Login.Prefill(email, note, byPassword);
        Show("login");
    }

    public void GoReset(string email)
    {
        Reset.Prefill(email);
        Show("reset");
    }

    /// <summary>触发式登录——操作前未登录时把登录界面顶上来，返回 true 才继续原操作</summary>
    public bool RequireLogin()
    {
        if (AppState.Current.LoggedIn)
        {
            return true;
        }

        Show("login");
        return false;
    }

}
