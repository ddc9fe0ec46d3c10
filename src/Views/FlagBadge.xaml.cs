using System.Windows.Controls;

namespace RalveMex.Views;

public partial class FlagBadge : UserControl
{
    public FlagBadge()
    {
        InitializeComponent();
    }

    /// 两个字母的国家代码，比如 "JP"；随时改随时显示。
    public string Iso
    {
        get => Letters.Text;
        set => Letters.Text = value;
    }
}
