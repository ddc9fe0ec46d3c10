using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

/// 「我的 → 设备」：账号下登录着的设备，别的设备可以在这里移除。
public partial class DevicesView : UserControl
{
    readonly ObservableCollection<DeviceRowVm> _rows = new();
    DeviceView[] _list = [];

    public DevicesView()
    {
        InitializeComponent();
        Rows.ItemsSource = _rows;
        // 每次显示都重新拉一遍。
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) _ = LoadAsync();
        };
    }

    async Task LoadAsync()
    {
        Problem.Text = "";
        if (AppState.Current.Demo) { Render(Demo()); return; }
        try
        {
            var r = await AppState.Current.GatewayAsync<DevicesResponse>("GET", "/v1/devices");
            Render(r?.Devices ?? []);
        }
        catch (Exception ex) { Problem.Text = Say(ex); }
    }

    void Render(DeviceView[] list)
    {
        // 这台电脑排最前，其余最近用过的在前。
        _list = list.OrderByDescending(d => d.Current).ThenByDescending(d => d.LastSeenMs).ToArray();
        _rows.Clear();
        foreach (var d in _list)
        {
            _rows.Add(new DeviceRowVm
            {
                Id = d.DeviceId,
                Name = DeviceUi.Name(d.Label ?? "", d.Model ?? "", d.Platform ?? ""),
                Detail = string.Join(" · ", new[] {
                    DeviceUi.PlatformName(d.Platform ?? ""),
                    d.AppVersion ?? "",
                    "上次使用 " + DeviceUi.When(d.LastSeenMs),
                }.Where(x => x.Length > 0)),
                IsCurrent = d.Current,
                Icon = (Geometry)FindResource(DeviceUi.IconKey(d.Platform ?? "")),
            });
        }
        var limit = AppState.Current.KnownDeviceLimit;
        Count.Text = limit > 0 ? $"已登录 {_list.Length} / {limit} 台" : $"已登录 {_list.Length} 台";
    }

    async void OnRemove(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not DeviceRowVm row || row.IsCurrent) return;
        if (!DalnolixDialog.ConfirmDanger(Window.GetWindow(this), "移除这台设备？",
                $"{DeviceUi.Sp(row.Name)}会退出登录。账号和套餐都在，在那台设备上重新登录就能接着用。", "移除", "取消"))
            return;
        Problem.Text = "";
        // 演示模式不调网关，只从列表里拿掉。
        if (AppState.Current.Demo) { Render(_list.Where(d => d.DeviceId != row.Id).ToArray()); return; }
        try
        {
            await AppState.Current.GatewayAsync<object>("DELETE", "/v1/devices/" + Uri.EscapeDataString(row.Id));
            await LoadAsync();
        }
        catch (Exception ex) { Problem.Text = Say(ex); }
    }

    static string Say(Exception ex) => ex is IpcException ie
        ? (ie.Code == ErrCode.AuthRequired ? "请先登录。" : ie.Message)
        : "连不上加速服务。";

    static DeviceView[] Demo() =>
    [
        new() { DeviceId = "d-this", Label = "我的笔记本", Platform = "windows", AppVersion = "2.4.0", LastSeenMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Current = true },
        new() { DeviceId = "d-phone", Label = "Pixel 8", Platform = "android", AppVersion = "2.4.0", LastSeenMs = DateTimeOffset.UtcNow.AddHours(-3).ToUnixTimeMilliseconds() },
    ];
}
