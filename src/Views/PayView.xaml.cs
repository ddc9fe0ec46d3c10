using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class PayView : UserControl
{
    PlanView? _plan;
    PayMethodView[] _methods = [];
    string _method = "";
    OrderView? _order;            // 已下的单；null = 还在选支付方式
    DispatcherTimer? _poll;
    int _gen;                     // Stop 之后，晚到的回复不再动页面

    public PayView()
    {
        InitializeComponent();
    }

    public void Start(PlanView plan, PayMethodView[] methods)
    {
        Stop();
        _plan = plan;
        _methods = methods;
        PlanName.Text = plan.Months > 0 ? $"{plan.Name} · {PlansView.PeriodName(plan.Months)}" : plan.Name;
        Select(methods.FirstOrDefault()?.Code ?? "");
        Reset();
        Note.Text = methods.Length == 0 ? "暂时没有可用的支付方式。" : "";
    }

    /// 离开付款页：停止轮询。没 Start 过也能调。
    public void Stop()
    {
        _poll?.Stop();
        _poll = null;
        _gen++;
    }

    // 回到选支付方式的状态
    void Reset()
    {
        _order = null;
        PlanPrice.Text = UsdText.Of(_plan!.PriceCents);
        Tabs.IsEnabled = true;
        PayBtn.Visibility = Visibility.Visible;
        PayBtn.IsEnabled = _methods.Length > 0;
        AddrPanel.Visibility = Visibility.Collapsed;
        CancelBtn.Visibility = Visibility.Collapsed;
    }

    void Select(string code)
    {
        _method = code;
        Tabs.ItemsSource = _methods.Select(m => new PayTabVm
        {
            Code = m.Code, Label = m.Label, Currency = m.Currency, On = m.Code == code,
            Brand = (Brush)FindResource(m.Code == code ? "BrandCyanBrush" : "SeparatorBrush"),
        }).ToList();
    }

    void OnTab(object s, RoutedEventArgs e)
    {
        if (_order is null && (s as FrameworkElement)?.DataContext is PayTabVm t) Select(t.Code);
    }

    async void OnPay(object s, RoutedEventArgs e)
    {
        if (_plan is null || _method.Length == 0) return;
        if (AppState.Current.Demo)
        {
            if (_method == "usdt") ShowOrder(DemoOrder(_plan));
            else Note.Text = "演示模式不会真的下单。";
            return;
        }
        var gen = _gen;
        PayBtn.IsEnabled = false;
        Note.Text = "";
        try
        {
            var o = await AppState.Current.GatewayAsync<OrderView>("POST", "/v1/orders", new { plan_code = _plan.Code, method = _method });
            if (gen != _gen) return;
            if (o is null) { Note.Text = "没下成单，过一会儿再试。"; PayBtn.IsEnabled = true; return; }
            ShowOrder(o);
            if (o.PayUrl is { Length: > 0 } url)
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch { Note.Text = "打不开浏览器，请手动打开：" + url; }
            }
            _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _poll.Tick += OnPoll;
            _poll.Start();
        }
        catch (IpcException ex) { Note.Text = ex.Message; PayBtn.IsEnabled = true; }
        catch { Note.Text = "连不上加速服务。"; PayBtn.IsEnabled = true; }
    }

    void ShowOrder(OrderView o)
    {
        _order = o;
        PlanPrice.Text = UsdText.Of(o.Quote.CashCents);   // 下了单就显示实付（积分、升级都算进去了）
        Tabs.IsEnabled = false;
        PayBtn.Visibility = Visibility.Collapsed;
        CancelBtn.Visibility = Visibility.Visible;
        Note.Text = "付款到账后这里会自动更新。";
        if (o.Address is not { Length: > 0 } a) return;
        AddrPanel.Visibility = Visibility.Visible;
        Amount.Text = o.AmountText ?? "";
        Addr.Text = a;
        Qr.Source = Growth.QrImage.Build(a, scale: 6);
    }

    async void OnPoll(object? s, EventArgs e)
    {
        if (_order is null) return;
        var gen = _gen;
        try
        {
            var o = await AppState.Current.GatewayAsync<OrderView>("GET", "/v1/orders/" + Uri.EscapeDataString(_order.Id));
            if (gen != _gen || o is null) return;
            if (o.Status == "paid")
            {
                Stop();
                AddrPanel.Visibility = Visibility.Collapsed;
                CancelBtn.Visibility = Visibility.Collapsed;
                Note.Text = "开通成功";
                await AppState.Current.RefreshAccountAsync();
            }
            else if (o.Status == "cancelled")
            {
                Stop();
                Reset();
                Note.Text = "订单已撤销。";
            }
        }
        catch { /* 下一轮再查 */ }
    }

    async void OnCancel(object s, RoutedEventArgs e)
    {
        if (_order is null) return;
        CancelBtn.IsEnabled = false;
        try
        {
            var r = AppState.Current.Demo
                ? new CancelOrderResponse { PointsReturned = _order.Quote.PointsUsed }
                : await AppState.Current.GatewayAsync<CancelOrderResponse>("POST", "/v1/orders/" + Uri.EscapeDataString(_order.Id) + "/cancel");
            Stop();
            Reset();
            Note.Text = r?.PointsReturned > 0 ? $"订单已撤销，{r.PointsReturned} 积分已退回。" : "订单已撤销。";
        }
        catch (IpcException ex) { Note.Text = ex.Message; }
        catch { Note.Text = "连不上加速服务。"; }
        finally { CancelBtn.IsEnabled = true; }
    }

    void OnCopy(object s, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(Addr.Text);
            (Window.GetWindow(this) as MainWindow)?.Toast("地址已复制");
        }
        catch { Note.Text = "复制失败，请手动选中地址。"; }
    }

    void OnBack(object s, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.GoPlans();

    static OrderView DemoOrder(PlanView plan)
    {
        var q = PlansView.DemoQuote(plan);
        q.CashCents = q.PriceCents - q.PointsUsed;
        return new()
        {
            Id = "demo", Address = "TQ7demoAddr5x8Jw2kVb9R3nYp4LmZs6Hc", Quote = q,
            AmountText = UsdText.Bare(q.CashCents).TrimStart('$') + " USDT",
        };
    }

    /// 演示：选中 USDT，显示演示地址和二维码（付款页没打开时先打开）。
    public void DemoUsdt()
    {
        if (_plan is null || Visibility != Visibility.Visible)
        {
            var plan = PlansView.DemoPlans().Plans!.First(p => p.Code == "basic-year");
            (Window.GetWindow(this) as MainWindow)?.GoPay(_plan ?? plan, PlansView.DemoPlans().PayMethods!);
        }
        if (_plan is null) return;
        Select("usdt");
        ShowOrder(DemoOrder(_plan));
    }
}
