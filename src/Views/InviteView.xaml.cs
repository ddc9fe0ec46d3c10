using System.Windows;
using System.Windows.Controls;

namespace RalveMex.Views;

/// 邀请页：邀请码、积分、首单折扣，全部来自 AppState.Referral。
public partial class InviteView : UserControl
{
    bool _loading;

    public InviteView()
    {
        InitializeComponent();
        AppState.Current.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.Referral)) Render();
        };
        IsVisibleChanged += async (_, e) =>
        {
            if (!(bool)e.NewValue) return;
            // 侧栏已经要求登录；没登录时这里只显示一句话，不去拉
            _loading = AppState.Current.LoggedIn;
            Render();
            if (!_loading) return;
            await AppState.Current.LoadReferralAsync();
            _loading = false;
            Render();
        };
    }

    void Render()
    {
        var r = AppState.Current.Referral;
        Body.Visibility = r is { Eligible: true } ? Visibility.Visible : Visibility.Collapsed;
        if (r is null)
        {
            Note.Text = !AppState.Current.LoggedIn ? "登录后才能邀请好友。"
                : _loading ? "正在加载…" : "邀请信息没拿到，过一会儿再进来看看。";
            return;
        }
        if (!r.Eligible)
        {
            Note.Text = string.IsNullOrWhiteSpace(r.Reason) ? "你的账号现在还不能邀请好友。" : r.Reason;
            return;
        }
        Note.Text = "好友用你的邀请码注册，首单有优惠，你也能拿到积分。";
        Code.Text = r.Code ?? "";
        InvitedBy.Text = string.IsNullOrWhiteSpace(r.InvitedBy) ? "" : "邀请你的人：" + r.InvitedBy;
        Friends.Text = $"已邀请 {r.Friends?.Length ?? 0} 位好友";
        Available.Text = $"可用积分 {r.PointsAvailable}";
        Pending.Text = $"待解冻积分 {r.PointsPending}"
                       + (r.NextAvailableMs > 0 ? $"（{PointsView.Day(r.NextAvailableMs)} 起可用）" : "");
        Discount.Text = r.FirstOrderDiscountBp > 0 ? $"好友首单立减 {RulesView.Pct(r.FirstOrderDiscountBp)}" : "";
    }

    MainWindow? Shell => Window.GetWindow(this) as MainWindow;

    void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(Code.Text);
            Shell?.Toast("邀请码已复制");
        }
        catch { Shell?.Toast("没复制成，再点一次。"); }
    }

    void OnShare(object sender, RoutedEventArgs e)
    {
        if (Shell is { } w) ShareWindow.Open(w);
    }

    void OnPoints(object sender, RoutedEventArgs e) => Shell?.Show("points");
    void OnRules(object sender, RoutedEventArgs e) => Shell?.Show("rules");
}
