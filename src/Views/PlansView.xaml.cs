using System.Windows.Media;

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
    public PlansView()
    {
        InitializeComponent();
    }

    public static RalveMex.Gateway.PlansResponse DemoPlans() => new();
    public Task DemoSelectAsync(string tier, int months) => Task.CompletedTask;
    public Task DemoCheckoutAsync(string code) => Task.CompletedTask;
    public Task DemoUpgradeAsync() => Task.CompletedTask;
    public Task DemoPayAsync() => Task.CompletedTask;
}
