using System.Windows;
using System.Windows.Documents;
using RalveMex.Theme;

namespace RalveMex.Views;

/// 两个按钮的问话框：右边的是主按钮（最后一个参数），左边的是另一个。
public partial class DalnolixDialog : Window
{
    // 1 = 右边的按钮，2 = 左边的，0 = 直接关掉
    int _result;

    public DalnolixDialog()
    {
        InitializeComponent();
        TitleBar.Attach(this);
    }

    public static bool Ask(Window? owner, string title, string body, string cancel, string ok)
        => Run(owner, title, body, cancel, ok, "PrimaryButton") == 1;

    public static int Pick(Window? owner, string title, string body, string second, string first)
        => Run(owner, title, body, second, first, "PrimaryButton");

    public static bool ConfirmDanger(Window? owner, string title, string body, string danger, string cancel)
        => Run(owner, title, body, cancel, danger, "DangerButton") == 1;

    static int Run(Window? owner, string title, string body, string second, string first, string firstStyle)
    {
        var d = new DalnolixDialog { Title = title, Owner = owner };
        if (owner is null) d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        d.Head.Text = title;
        // **x** 加粗：按 ** 切开，单数段是粗体
        var parts = body.Split("**");
        for (var i = 0; i < parts.Length; i++)
            d.Body.Inlines.Add(new Run(parts[i]) { FontWeight = i % 2 == 1 ? FontWeights.Bold : FontWeights.Normal });
        d.SecondBtn.Content = second;
        d.FirstBtn.Content = first;
        d.FirstBtn.SetResourceReference(StyleProperty, firstStyle);
        d.ShowDialog();
        return d._result;
    }

    void OnFirst(object sender, RoutedEventArgs e) => Finish(1);
    void OnSecond(object sender, RoutedEventArgs e) => Finish(2);

    void Finish(int r)
    {
        _result = r;
        Close();
    }
}
