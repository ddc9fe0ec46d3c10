/*
 * Modal dialog for an account at its device limit. It first names the device that will be signed
 * out (WillEvict). A second pane lists every device, most recent first, so the user can choose
 * another. OnDo asks the gateway to remove the chosen device, except in demo mode. Callers use
 * Ask, which blocks until the window closes and then read LeftLabel and LeftNow.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveMex.Ipc;

namespace RalveMex.Views;

public sealed class FullDeviceRowVm : INotifyPropertyChanged
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Tag { get; init; } = "";
    public Geometry? Icon { get; init; }

    bool _selected;
    public bool Selected
    {
        get => _selected;
        // Raises the change on every set, even when the value is unchanged, so the row's selection
        // binding and the OnChecked refresh stay current.
        set { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public partial class DeviceFullWindow : Window
{
    private readonly DeviceFull _full;
    private readonly ObservableCollection<FullDeviceRowVm> _rows = new();

    /// <summary>要退出的那台设备的名字</summary>
    public string LeftLabel { get; private set; } = "";
    /// <summary>
    /// True only after OnDo succeeds. Closing through Continue leaves it false, with LeftLabel
    /// still naming the predicted device.
    /// </summary>
    public bool LeftNow { get; private set; }

    private DeviceFullWindow(DeviceFull full)
    {
        InitializeComponent();
        _full = full;

        var will = full.WillEvict;
        LeftLabel = DeviceUi.Name(will.Label, null, will.Platform);
        var plan = string.IsNullOrWhiteSpace(full.Plan) ? "你的套餐" : full.Plan;
        FirstHead.Text = $"这个账号已经在 {full.Limit} 台设备上登录";
        FirstBody.Text = $"{plan}可以同时在 {full.Limit} 台设备上用。在{DeviceUi.ThisOne}登录后，最久没用的那台会先退出：";

        WillIcon.Data = (Geometry)FindResource(DeviceUi.IconKey(will.Platform));
        WillName.Text = LeftLabel;
        WillWhen.Text = "上次使用 " + DeviceUi.When(will.LastSeenMs);

        // A null device list gives an empty list.
        foreach (var d in (full.Devices ?? Array.Empty<FullDevice>()).OrderByDescending(x => x.LastSeenMs))
        {
            // Empty parts are dropped. For example, a null AppVersion leaves two parts joined by
            // one separator, not a doubled one.
            var detail = string.Join(" · ", new[] {
                DeviceUi.PlatformName(d.Platform),
                d.AppVersion ?? "",
                "上次使用 " + DeviceUi.When(d.LastSeenMs),
            }.Where(x => x.Length > 0));
            // The predicted device starts tagged and selected, so Do is enabled as soon as the
            // window opens.
            var mark = d.DeviceId == will.DeviceId;
            _rows.Add(new FullDeviceRowVm
            {
                Id = d.DeviceId,
                Name = DeviceUi.Name(d.Label, null, d.Platform),
                Detail = detail,
                Tag = mark ? "最久没用" : "",
                Icon = (Geometry)FindResource(DeviceUi.IconKey(d.Platform)),
                Selected = mark,
            });
        }
        Rows.ItemsSource = _rows;
        SyncDo();
    }

    public static DeviceFullWindow Ask(Window owner, DeviceFull full, bool startOnPick = false)
    {
        var w = new DeviceFullWindow(full) { Owner = owner };
        // Switches to the picking pane before the modal loop starts.
        if (startOnPick) w.OnPick(w, new RoutedEventArgs());
        w.ShowDialog();
        return w;
    }

    /// <summary>
    /// If several rows are selected, the first one wins.
    /// </summary>
    FullDeviceRowVm? Chosen => _rows.FirstOrDefault(r => r.Selected);

    void SyncDo()
    {
        var r = Chosen;
        Do.IsEnabled = r is not null;
        Do.Content = r is null ? "选一台" : "让" + DeviceUi.Sp(r.Name) + "退出，继续登录";
    }

    void OnChecked(object sender, RoutedEventArgs e) => SyncDo();
    void OnContinue(object sender, RoutedEventArgs e) => Close();

    void OnPick(object sender, RoutedEventArgs e)
    {
        First.Visibility = Visibility.Collapsed;
        Pick.Visibility = Visibility.Visible;
    }

    void OnBack(object sender, RoutedEventArgs e)
    {
        // Clears any earlier error so it doesn't reappear when the user returns.
        Problem.Text = "";
        Pick.Visibility = Visibility.Collapsed;
        First.Visibility = Visibility.Visible;
    }

    async void OnDo(object sender, RoutedEventArgs e)
    {
        var r = Chosen;
        if (r is null) return;
        Problem.Text = "";
        Do.IsEnabled = false;
        try
        {
            if (!AppState.Current.Demo)
                await AppState.Current.GatewayAsync<object>("DELETE", "/v1/devices/" + Uri.EscapeDataString(r.Id));
            LeftLabel = r.Name;
            LeftNow = true;
            Close();
        }
        catch (IpcException ex) { Problem.Text = ex.Message; }
        catch { Problem.Text = "连不上加速服务。"; }
        finally
        {
            // Re-enables only if a row is still selected.
            Do.IsEnabled = Chosen is not null;
        }
    }
}
