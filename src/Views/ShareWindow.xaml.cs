/*
 * Fills the share dialog once, from AppState.Current.Referral, when the dialog is created. With no
 * share URL it shows only a note and hides the body and the copy button; otherwise it shows the
 * code, the link and a QR image of the link. Open shows the dialog modally over the given owner.
 */
using System.Windows;
using RalveMex.Growth;
using RalveMex.Theme;

namespace RalveMex.Views;

/// 分享邀请：链接、邀请码、链接的二维码，一键复制链接。
public partial class ShareWindow : Window
{
    public ShareWindow()
    {
        InitializeComponent();
        TitleBar.Attach(this);
        var r = AppState.Current.Referral;
        if (string.IsNullOrWhiteSpace(r?.ShareUrl))
        {
            Note.Text = "现在还没有可以分享的邀请链接。";
            Body.Visibility = Copy.Visibility = Visibility.Collapsed;
            return;
        }
        Code.Text = r.Code ?? "";
        Link.Text = r.ShareUrl;
        // 编不出二维码时不放图
        var qr = (System.Windows.Media.Imaging.BitmapSource?)QrImage.Build(r.ShareUrl, scale: 6);
        if (qr is null) Qr.Visibility = Visibility.Collapsed;
        else Qr.Source = qr;
    }

    public static void Open(Window owner) => new ShareWindow { Owner = owner }.ShowDialog();

    void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button text reports the outcome, and a clipboard failure is caught and shown
            // instead of escaping the handler.
            Clipboard.SetText(Link.Text);
            Copy.Content = "已复制";
        }
        catch { Copy.Content = "没复制成，再点一次"; }
    }
}
