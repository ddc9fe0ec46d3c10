using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Growth;
using RalveMex.Ipc;

namespace RalveMex.Views;

/// 首页：连接状态、线路、连接 / 断开，以及账号和保护的提示。
public partial class HomeView : UserControl
{
    bool _busy;
    bool _askedKeep;            // 「断开后保持保护」这次运行里只问一次
    Action? _accessAct;

    public HomeView()
    {
        InitializeComponent();
        AppState.Current.PropertyChanged += OnStateChanged;
        Redraw();
    }

    MainWindow? Win => Window.GetWindow(this) as MainWindow;

    void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "Status" or "Access" or "Account" or "ServiceRunning") Redraw();
    }

    static bool Live(string state) => state is "connected" or "recovering";

    void Redraw()
    {
        var st = AppState.Current;
        var s = st.Status;
        ServiceLine.Visibility = st.ServiceRunning || st.Demo ? Visibility.Collapsed : Visibility.Visible;

        EvictedBar.Visibility = s.Evicted is null ? Visibility.Collapsed : Visibility.Visible;
        if (s.Evicted is { } ev) EvictedText.Text = DeviceUi.EvictedBanner(ev.Reason, ev.By);

        StateLine.Text = s.State switch
        {
            "connecting" => "正在连接……",
            "connected" => "已连接",
            "recovering" => "网络波动，正在恢复……",
            "failed" => "连接失败",
            _ => "未连接",
        };
        StateLine.SetResourceReference(TextBlock.ForegroundProperty, s.State switch
        {
            "connected" => "StateFulfilledBrush",
            "recovering" => "StateHealingBrush",
            "failed" => "StateFailedBrush",
            _ => "TextPrimaryBrush",
        });
        FailLine.Text = s.State == "failed" ? (string.IsNullOrEmpty(s.Msg) ? s.LastFail ?? "" : s.Msg) : "";

        RouteText.Text = string.IsNullOrEmpty(s.NodeLabel) ? "选线路 ›" : $"线路：{s.NodeLabel} ›";

        ExitLine.Text = s.HasExitReading()
            ? "出口 " + string.Join(" · ", new[]
                {
                    s.ExitIp ?? "",
                    string.IsNullOrEmpty(s.ExitLabel) ? s.ExitRegion ?? "" : s.ExitLabel,
                    s.RttMs > 0 ? $"{s.RttMs} ms" : "",
                }.Where(x => x.Length > 0))
            : "";

        ConnectBtn.Content = s.State is "idle" or "failed" ? "连接" : "断开";
        ConnectBtn.IsEnabled = !_busy;

        NoticeLine.Text = s.Notice ?? "";
        NoticeLine.SetResourceReference(TextBlock.ForegroundProperty, s.NoticeLevel switch
        {
            "error" => "StateFailedBrush",
            "warn" => "StateHealingBrush",
            _ => "TextSecondaryBrush",
        });

        PausedRow.Visibility = string.IsNullOrEmpty(s.Paused) ? Visibility.Collapsed : Visibility.Visible;
        PausedText.Text = s.Paused == PausedReason.DedicatedDown ? "专属出口连不上，加速已暂停。" : "加速已暂停。";

        DrawAccess(st.Access, st.Account);

        var mode = s.ProtectMode ?? ProtectCopy.ModeVpn;
        ProtectLine.Text = ProtectCopy.HomeLine(s.ProtectOn, mode, Live(s.State), s.ProtectActive, s.ProtectToday);
    }

    void DrawAccess(Access access, AccountView? a)
    {
        (string Text, string? Act, Action? Go) r = access switch
        {
            Access.QuotaOut => ("本期流量用完了。", "加流量包", () => Win?.OpenPack()),
            Access.TrialEnded => ("试用已结束。", "去开通", () => Win?.GoPlans()),
            Access.None when a?.ExpiresMs > 0 => ("套餐已到期。", "去开通", () => Win?.GoPlans()),
            Access.TrialActive => ($"试用中，{When(a!.TrialEndsMs)} 结束。", null, null),
            Access.TrialArmed => ("试用已备好，第一次连接时开始计时。", null, null),
            _ => ("", null, null),
        };
        AccessRow.Visibility = r.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AccessText.Text = r.Text;
        AccessBtn.Content = r.Act;
        AccessBtn.Visibility = r.Act is null ? Visibility.Collapsed : Visibility.Visible;
        _accessAct = r.Go;
    }

    static string When(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("M 月 d 日 HH:mm");

    void OnRoute(object sender, RoutedEventArgs e) => Win?.GoRoutes();
    void OnAccess(object sender, RoutedEventArgs e) => _accessAct?.Invoke();
    void OnProtect(object sender, RoutedEventArgs e) => Win?.GoProtect();
    void OnWhy(object sender, RoutedEventArgs e) => ExplainBlocked();

    async void OnConnect(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var st = AppState.Current;
        var s = st.Status;
        // 断开前记下，演示模式会改同一个 Status 对象
        bool off = s.State is "idle" or "failed", wasLive = Live(s.State), on = s.ProtectOn;
        if (off && Win?.RequireLogin() != true) return;
        var mode = s.ProtectMode ?? ProtectCopy.ModeVpn;
        _busy = true;
        ErrLine.Text = "";
        Redraw();
        try
        {
            if (off) await st.ConnectAsync(s.NodeId);
            else
            {
                await st.DisconnectAsync();
                if (ProtectCopy.ShouldAskKeep(on, mode, wasLive, manual: true, _askedKeep)) AskKeepProtect();
            }
        }
        catch (IpcException ex) { ErrLine.Text = ex.Message; }
        catch { ErrLine.Text = "连不上加速服务。"; }
        finally
        {
            _busy = false;
            Redraw();
        }
    }

    /// 断开后问一次：要不要让实时保护一直开着（改成「总是开启」）。
    public async void AskKeepProtect()
    {
        _askedKeep = true;
        var win = Win;
        if (!DalnolixDialog.Ask(win, "断开后也保持实时保护？",
                "加速断开后，实时保护也跟着停了。改成「总是开启」，没连加速时也会拦住诈骗和钓鱼网站。",
                "不用了", "保持开启")) return;
        try
        {
            await AppState.Current.ProtectAsync(new ProtectArg { Op = ProtectOp.Mode, Mode = ProtectCopy.ModeAlways });
        }
        catch (IpcException ex) { win?.Toast(ex.Message); }
        catch { win?.Toast("连不上加速服务。"); }
    }

    /// 加速为什么暂停了；「联系客服」去客服页。
    public void ExplainBlocked()
    {
        var body = AppState.Current.Status.Paused == PausedReason.DedicatedDown
            ? "你的专属出口现在连不上。你开着严格模式，所以加速先停下来，不改走别的出口，免得网站看到别的地址。出口恢复后会自动接上；急用的话可以在「我的」里关掉严格模式。"
            : "加速暂时停下来了，恢复后会自动接上。一直这样的话，告诉我们。";
        var win = Win;
        if (DalnolixDialog.Ask(win, "加速为什么暂停了？", body, "知道了", "联系客服")) win?.GoSupport();
    }
}
