/*
 * Shows the referral rules held in AppState.Current.Referral, and renders them again whenever that
 * property changes or the view becomes visible. Render rebuilds one line for each level from 1 to
 * 8 that has rates, plus the first-order discount, converting every basis-point value with Pct.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalveMex.Views;

/// 邀请规则：1 到 8 级的积分比例和一级好友的首单折扣，都按百分比显示。
public partial class RulesView : UserControl
{
    public RulesView()
    {
        InitializeComponent();
        AppState.Current.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.Referral)) Render();
        };
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Render(); };
    }

    void Render()
    {
        var r = AppState.Current.Referral;
        Levels.Children.Clear();
        Intro.Text = r is null ? "规则没拿到，回邀请页再进来一次。" : "好友付款后，你按所在级别的比例拿到积分：";
        // LevelBp is keyed by the level number as a string; a level that is missing or has an
        // empty array gets no line, and several rates for one level are joined with " / ".
        for (int i = 1; i <= 8; i++)
            if (r?.LevelBp?.TryGetValue(i.ToString(), out var bp) == true && bp.Length > 0)
                Levels.Children.Add(new TextBlock
                {
                    Text = $"第 {i} 级好友：{string.Join(" / ", bp.Select(Pct))}",
                    Margin = new Thickness(0, 4, 0, 0),
                });
        // The discount line stays empty when there are no rules or the discount is zero.
        Discount.Text = r is { FirstOrderDiscountBp: > 0 } ? $"一级好友首单立减 {Pct(r.FirstOrderDiscountBp)}" : "";
    }

    /// 基点 → 百分比：1000 → "10%"，25 → "0.25%"。
    internal static string Pct(long bp) => (bp / 100m).ToString("0.##") + "%";

    void OnBack(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.Show("invite");
}
