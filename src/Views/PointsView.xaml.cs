using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalveMex.Views;

/// 积分明细：三项余额和流水，新的在上。数据是邀请页拉好的 Referral。
public partial class PointsView : UserControl
{
    public PointsView()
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
        Balances.Text = r is null ? "" : $"可用 {r.PointsAvailable} · 待解冻 {r.PointsPending} · 已兑 {r.PointsRedeemed}";
        Rows.ItemsSource = (r?.Statement ?? [])
            .OrderByDescending(s => s.AtMs)
            .Select(s => new PointRowVm(Day(s.AtMs), s.Note, s.Points > 0 ? "+" + s.Points : s.Points.ToString()))
            .ToArray();
        Empty.Text = r is null ? "积分信息没拿到，回邀请页再进来一次。"
            : r.Statement is not { Length: > 0 } ? "还没有积分记录。" : "";
    }

    /// 毫秒时间戳 → 本地日期。
    internal static string Day(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd");

    void OnBack(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.Show("invite");
}

/// 积分流水的一行。
public sealed record PointRowVm(string When, string Note, string Amount);
