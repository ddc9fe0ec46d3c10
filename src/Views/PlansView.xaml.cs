/*
 * Loads plans and payment methods through the gateway, renders period tabs plus tier cards for the
 * selected period, then switches to a checkout panel showing a server quote before handing the
 * chosen plan to MainWindow for payment. Several fields are shared across methods: _plans and
 * _methods come from the last Fill, _months picks which period's cards are shown, _tier picks
 * which tier is highlighted, and _plan is the plan in checkout. _gen is bumped whenever checkout
 * or demo data takes over, so a gateway load still in flight is discarded. The demo entry points
 * fill fixed data without calling the gateway.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

/// <summary>国别 tab 上显示的一项：旗标 + 国名。</summary>
public sealed class CountryVm
{
    public string Iso { get; init; } = "";
    public string Label { get; init; } = "";
}

/// <summary>支付方式 tab 上显示的一项。</summary>
public sealed class PayTabVm
{
    /// <summary>
    /// CNY maps to a Chinese label, an empty code stays empty, and any other code is shown as-is.
    /// </summary>
    public string CurrencyLabel => Currency switch
    {
        "CNY" => "人民币",
        "" => "",
        _ => Currency,
    };

    public bool On { get; init; }
    public Brush? Brand { get; init; }
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";
    public string Currency { get; init; } = "";
    public string Glyph { get; init; } = "";
}

public partial class PlansView : System.Windows.Controls.UserControl
{
    PlanView[] _plans = [];
    PayMethodView[] _methods = [];
    PlanView? _plan;              // 结算中的那一档
    /// <summary>
    /// Period in months whose cards are shown; it is 0 when no plan has a positive period, and then
    /// no card matches.
    /// </summary>
    int _months;
    /// <summary>
    /// Tier of the current or most recently chosen plan. Empty means none, which makes every card's
    /// button primary in Render.
    /// </summary>
    string _tier = "";
    int _gen;                     // 结算 / Demo* 之后，晚到的加载结果不再覆盖

    public PlansView()
    {
        InitializeComponent();
        // Reloads each time the view becomes visible. The task is discarded, so LoadAsync reports
        // its own errors in Problem.
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) _ = LoadAsync(); };
    }

    async Task LoadAsync()
    {
        Problem.Text = "";
        if (AppState.Current.Demo) { Fill(DemoPlans(), null); return; }
        // Snapshot of _gen. If ShowCheckout or DemoFill bumps it during the awaits, the Fill check
        // below drops the late result.
        var gen = _gen;
        try
        {
            var plans = await AppState.Current.GatewayAsync<PlansResponse>("GET", "/v1/plans");
            PublicConfigResponse? cfg = null;
            // A failed config request is ignored; a null cfg only hides the banner.
            try { cfg = await AppState.Current.GatewayAsync<PublicConfigResponse>("GET", "/v1/public/config"); }
            catch { /* 没有 banner 也能买 */ }
            // A null plans response renders as an empty list.
            if (gen == _gen) Fill(plans ?? new(), cfg);
        }
        catch (IpcException ex)
        {
            // An AuthRequired error gets a login hint instead of the raw message.
            Problem.Text = ex.Code == ErrCode.AuthRequired ? "登录后可以查看套餐。" : ex.Message;
        }
        catch
        {
            Problem.Text = "连不上加速服务。";
        }
    }

    void Fill(PlansResponse d, PublicConfigResponse? cfg)
    {
        _plans = d.Plans ?? [];
        _methods = d.PayMethods ?? [];
        // The account's plan is matched by code; its tier and months become the initial selection.
        var cur = _plans.FirstOrDefault(p => p.Code == AppState.Current.Account?.PlanCode);
        _tier = cur?.Tier ?? "";
        // Example: with no current plan and periods 1, 3 and 12, the minimum positive period is 1.
        // If no period is positive, DefaultIfEmpty makes it 0.
        _months = cur?.Months ?? _plans.Select(p => p.Months).Where(m => m > 0).DefaultIfEmpty().Min();
        // Banner text comes from the "plans_banner" config key; a missing key or missing config
        // leaves it empty and hidden.
        Banner.Text = cfg?.Config?.GetValueOrDefault("plans_banner") ?? "";
        Banner.Visibility = Banner.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Render();
    }

    /// <summary>
    /// Example: PeriodName(6) gives "6 个月".
    /// </summary>
    internal static string PeriodName(int m) => m switch { 1 => "月付", 3 => "季付", 12 => "年付", _ => $"{m} 个月" };

    // 周期 tab 和当前周期的各档卡片；回到列表（收起结算）。
    void Render()
    {
        // Render also closes checkout, which is why OnBack only calls Render.
        Cards.Visibility = Visibility.Visible;
        Checkout.Visibility = Visibility.Collapsed;
        // Tabs are the distinct positive periods in ascending order; MinBy cannot be null because
        // every m comes from _plans.
        Periods.ItemsSource = _plans.Select(p => p.Months).Where(m => m > 0).Distinct().Order().Select(m =>
        {
            // 最便宜的一档：月均价，和同档月付比省多少
            var p = _plans.Where(x => x.Months == m).MinBy(x => x.PriceCents)!;
            var one = _plans.FirstOrDefault(x => x.Tier == p.Tier && x.Months == 1);
            // Example: the cheapest quarterly plan costs 1347 cents and the same tier's monthly
            // plan 499, so full is 1497 and 134700/1497 truncates to 89, giving "省 11%". The
            // per-month price 1347/3 truncates to 449. With no monthly plan in that tier, full is
            // 0 and Save stays empty.
            var full = (one?.PriceCents ?? 0) * m;
            return new PeriodVm
            {
                Title = PeriodName(m), Months = m, On = m == _months,
                Monthly = "低至 " + UsdText.PerMonth(p.PriceCents / m),
                Save = full > p.PriceCents ? $"省 {100 - p.PriceCents * 100 / full}%" : "",
            };
        }).ToList();
        var curCode = AppState.Current.Account?.PlanCode;
        // curTier decides between "续费" and "开通" on every card of that tier; IsCurrent marks only
        // the exact plan code.
        var curTier = _plans.FirstOrDefault(p => p.Code == curCode)?.Tier;
        Tiers.ItemsSource = _plans.Where(p => p.Months == _months).Select(p => new TierVm
        {
            Code = p.Code,
            Title = p.Name,
            Price = UsdText.PerMonth(p.PriceCents / p.Months),
            Math = $"{p.Months} 个月共 {UsdText.Bare(p.PriceCents)}",
            Cta = p.Tier == curTier ? "续费" : "开通",
            IsCurrent = p.Code == curCode,
            Buyable = p.Buyable,
            Blocked = p.Blocked ?? "",
            Perks = (p.Perks ?? []).Select(t => new PerkVm { Text = t, Brush = (Brush)FindResource("BrandCyanBrush") }).ToArray(),
            Accent = (Brush)FindResource(p.Tier == _tier ? "BrandCyanBrush" : "SeparatorBrush"),
            CtaStyle = (Style)FindResource(p.Tier == _tier || _tier == "" ? "PrimaryButton" : "SecondaryButton"),
        }).ToList();
    }

    void OnPeriod(object s, RoutedEventArgs e)
    {
        // The clicked tab's DataContext carries the PeriodVm built in Render.
        if ((s as FrameworkElement)?.DataContext is not PeriodVm p) return;
        _months = p.Months;
        Render();
    }

    async void OnBuy(object s, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this) as MainWindow;
        // Login is required before requesting a quote; the handler also stops outside a
        // MainWindow.
        if (win is null || !win.RequireLogin()) return;
        if ((s as FrameworkElement)?.DataContext is not TierVm t) return;
        // Card codes are copied from _plans in Render, so First finds the matching plan.
        var plan = _plans.First(p => p.Code == t.Code);
        // Remembered so that returning with OnBack highlights the chosen tier.
        _tier = plan.Tier;
        Problem.Text = "";
        if (AppState.Current.Demo) { ShowCheckout(plan, DemoQuote(plan)); return; }
        ((Button)s).IsEnabled = false;
        try
        {
            var q = await AppState.Current.GatewayAsync<QuoteView>("POST", "/v1/orders/quote", new { plan_code = plan.Code });
            if (q is null) Problem.Text = "没拿到报价，过一会儿再试。";
            else ShowCheckout(plan, q);
        }
        catch (IpcException ex) { Problem.Text = ex.Message; }
        catch { Problem.Text = "连不上加速服务。"; }
        finally { ((Button)s).IsEnabled = true; }
    }

    void ShowCheckout(PlanView plan, QuoteView q)
    {
        _plan = plan;
        // Bumping _gen stops a late LoadAsync from replacing checkout with the card list.
        _gen++;
        Cards.Visibility = Visibility.Collapsed;
        Checkout.Visibility = Visibility.Visible;
        CoTitle.Text = $"{plan.Name} · {PeriodName(plan.Months)}";
        // Clears the lines left by any earlier quote.
        CoLines.Children.Clear();
        // An upgrade quote shows the price-difference breakdown instead of the list price.
        if (q.Upgrade is { } u)
        {
            Line($"升级：{u.FromName} → {u.ToName}");
            Line(u.DaysText);
            Line("每月差价 " + UsdText.PerMonth(u.MonthlyDiffCents));
            if (u.MinApplied) Line("差价低于最低收费，按最低金额收取。");
        }
        else Line("原价 " + UsdText.Of(q.ListCents));
        // The discount is passed negated so it displays as a deduction.
        if (q.DiscountCents > 0) Line("优惠 " + UsdText.Of(-q.DiscountCents));
        if (q.PointsUsed > 0) Line($"使用积分 {q.PointsUsed}（可用 {q.PointsAvailable}）");
        if (q.BonusDays > 0) Line($"另送 {q.BonusDays} 天");
        if (!string.IsNullOrEmpty(q.InviteNote)) Line(q.InviteNote);
        // 报价的 PriceCents 是积分前的价；实付要减去用掉的积分（1 积分抵 1 美分）
        CoTotal.Text = "合计 " + UsdText.Of(q.PriceCents - q.PointsUsed);
    }

    void Line(string text) => CoLines.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });

    void OnBack(object s, RoutedEventArgs e) => Render();

    void OnGoPay(object s, RoutedEventArgs e)
    {
        // Does nothing until a quote has been shown, because _plan is only set by ShowCheckout.
        if (_plan is not null) (Window.GetWindow(this) as MainWindow)?.GoPay(_plan, _methods);
    }

    // ---- 演示数据（--demo / --screen），不走网关 ----

    public static PlansResponse DemoPlans()
    {
        (string tier, string name, long[] cents, string[] perks)[] tiers =
        [
            ("basic", "基础版", [499, 1347, 4788], ["2 台设备", "每月 200 GB", "全部公共线路"]),
            ("pro", "专业版", [899, 2427, 8388], ["5 台设备", "不限流量", "全部公共线路", "优先客服"]),
            ("dedicated", "专属出口版", [2999, 8097, 29988], ["5 台设备", "不限流量", "独享出口 IP", "可开严格模式"]),
        ];
        string[] names = ["month", "quarter", "year"];
        // names, months and each tier's cents array are indexed in parallel.
        int[] months = [1, 3, 12];
        // Builds nine plans in tier-major order, so plans[^1] is the dedicated yearly plan.
        var plans = tiers.SelectMany(t => months.Select((m, i) => new PlanView
        {
            Code = $"{t.tier}-{names[i]}", Tier = t.tier, Name = t.name, Months = m,
            PriceCents = t.cents[i], Perks = t.perks, Buyable = true,
        })).ToArray();
        // The last plan is made unbuyable so the Blocked message can be seen.
        plans[^1].Buyable = false;
        plans[^1].Blocked = "年付专属出口暂时没有空位，可以先选季付。";
        return new()
        {
            Plans = plans,
            TrafficPacks = [new() { Code = "pack-50", Gb = 50, AmountCents = 299 }, new() { Code = "pack-200", Gb = 200, AmountCents = 999 }],
            PayMethods =
            [
                new() { Code = "alipay", Label = "支付宝", Currency = "CNY" },
                new() { Code = "card", Label = "银行卡", Currency = "USD" },
                new() { Code = "usdt", Label = "USDT", Currency = "USDT" },
            ],
        };
    }

    // 演示报价；pts 标记时用上积分（1 积分抵 1 美分）。
    internal static QuoteView DemoQuote(PlanView p)
    {
        // Example: with the "pts" flag, a 499-cent plan uses 499 points and the checkout total is
        // 0, while a 2999-cent plan uses 1200 and totals 1799. Yearly plans get 30 bonus days.
        var pts = AppState.Current.DemoFlags.Contains("pts");
        return new()
        {
            PlanCode = p.Code, ListCents = p.PriceCents, PriceCents = p.PriceCents,
            BonusDays = p.Months == 12 ? 30 : 0,
            PointsAvailable = pts ? 1200 : 0, PointsUsed = pts ? Math.Min(1200, p.PriceCents) : 0,
        };
    }

    // 装上演示数据并选中某档某周期，返回那一档。
    PlanView? DemoFill(string tier, int months)
    {
        // Bumped before filling so any pending gateway load is dropped.
        _gen++;
        Fill(DemoPlans(), null);
        _tier = tier;
        // Overrides the period that Fill derived from the account.
        _months = months;
        Render();
        // Null when that tier and period combination does not exist in the demo data.
        return _plans.FirstOrDefault(p => p.Tier == tier && p.Months == months);
    }

    public Task DemoSelectAsync(string tier, int months)
    {
        DemoFill(tier, months);
        return Task.CompletedTask;
    }

    public Task DemoCheckoutAsync(string code)
    {
        // The code is checked against a fresh demo list, then DemoFill loads the same data and
        // returns the matching plan.
        var p = DemoPlans().Plans!.FirstOrDefault(x => x.Code == code);
        if (p is not null && DemoFill(p.Tier, p.Months) is { } plan) ShowCheckout(plan, DemoQuote(plan));
        return Task.CompletedTask;
    }

    public Task DemoUpgradeAsync()
    {
        // Pro quarterly with a fixed upgrade quote, where the quoted price differs from the list
        // price.
        if (DemoFill("pro", 3) is { } plan)
            ShowCheckout(plan, new QuoteView
            {
                PlanCode = plan.Code, ListCents = plan.PriceCents, PriceCents = 893,
                Upgrade = new()
                {
                    FromCode = "basic-quarter", FromName = "基础版", ToName = "专业版",
                    DaysText = "当前套餐还剩 67 天，按剩余天数补差价", MonthlyDiffCents = 400,
                },
            });
        return Task.CompletedTask;
    }

    public Task DemoPayAsync()
    {
        // Basic yearly goes straight to payment, using the demo methods that Fill loaded into
        // _methods.
        if (DemoFill("basic", 12) is { } plan) (Window.GetWindow(this) as MainWindow)?.GoPay(plan, _methods);
        return Task.CompletedTask;
    }
}
