/*
 * Builds the route picker from AppState.Current: a row of country chips and a filtered list of
 * routes when signed in, or only a count of available routes when signed out. Redraw rebuilds both
 * lists from scratch whenever the nodes, status, public summary or sign-in state change, and
 * whenever a filter changes, so the two filter fields are the only state kept here. Clicking a row
 * leaves the picker, goes home and then hands the route id to ConnectAsync.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RalveMex.Ipc;

namespace RalveMex.Views;

/// 选线路：国家筛选 + 搜索，点一行就连那条线路并回首页。没登录时只说有几条线路。
public partial class RoutesView : UserControl
{
    /// <summary>
    /// _q is the trimmed search text and _iso the chosen chip key; an empty string in either means
    /// that filter is off.
    /// </summary>
    string _q = "", _iso = "";

    public RoutesView()
    {
        InitializeComponent();
        AppState.Current.PropertyChanged += OnStateChanged;
        Redraw();
    }

    void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "Nodes" or "Status" or "PublicSummary" or "LoggedIn") Redraw();
    }

    /// 搜索框里的字：按名字、分组或国家代码筛（不分大小写）。
    public void SetQuery(string q)
    {
        _q = q.Trim();
        Redraw();
    }

    public void ResetFilter()
    {
        _q = "";
        _iso = "";
        Redraw();
    }

    /// <summary>
    /// An empty query matches every route; otherwise a route passes if its label, group or country
    /// code contains the query, so "hk" matches an Iso of "HK".
    /// </summary>
    bool Match(NodeView n) => _q.Length == 0 ||
        new[] { n.Label, n.Group, n.Iso }.Any(x => x.Contains(_q, StringComparison.OrdinalIgnoreCase));

    void Redraw()
    {
        var st = AppState.Current;
        SignedOut.Visibility = st.LoggedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedIn.Visibility = st.LoggedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!st.LoggedIn)
        {
            var lines = st.PublicSummary?.Lines ?? 0;
            LinesText.Text = lines > 0 ? $"现有 {lines} 条线路，登录后就能选。" : "登录后就能选线路。";
            return;
        }

        var nodes = st.Nodes;
        // One chip per distinct non-empty Iso with its route count, preceded by an "all" chip
        // keyed "" whose count covers every node, including nodes with no Iso; the chip whose key
        // equals _iso is marked On.
        Chips.ItemsSource = nodes.Where(n => n.Iso.Length > 0).GroupBy(n => n.Iso)
            .Select(g => new ChipVm { Key = g.Key, Title = g.Key, Count = g.Count(), On = g.Key == _iso })
            .Prepend(new ChipVm { Key = "", Title = "全部", Count = nodes.Length, On = _iso.Length == 0 })
            .ToList();

        var cur = st.Status.NodeId;
        // The country and text filters must both pass; an RttMs of 0 shows a dash instead of "0
        // ms", and the route whose id equals the status NodeId is flagged Current.
        var rows = nodes.Where(n => (_iso.Length == 0 || n.Iso == _iso) && Match(n))
            .Select(n => new RouteRowVm
            {
                Id = n.Id, Label = n.Label, Iso = n.Iso, Group = n.Group,
                Ms = n.RttMs == 0 ? "—" : $"{n.RttMs} ms",
                Current = n.Id == cur,
            })
            .ToList();
        Rows.ItemsSource = rows;
        // The empty message tells apart having no routes at all from having routes that the
        // filters hide.
        Empty.Text = rows.Count > 0 ? "" : nodes.Length == 0 ? "还没有线路。" : "没有符合的线路。";
    }

    void OnChip(object sender, RoutedEventArgs e)
    {
        // The chip button's Tag is read as the country key, so a chip with an empty key clears the
        // country filter.
        _iso = (string)((Button)sender).Tag;
        Redraw();
    }

    void OnLogin(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.Show("login");

    /// 连这条线路，回首页看连接状态；在极简选路界面里就先退出来。
    async void OnRow(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this) as MainWindow;
        if (win is null || !win.RequireLogin()) return;
        var id = (string)((Button)sender).Tag;
        // The picker is left and home is shown before the connect is awaited, so the home page is
        // already up while the connection attempt runs; IPC errors show their own message and any
        // other failure shows a generic one.
        win.ExitPicker();
        win.GoHome();
        try { await AppState.Current.ConnectAsync(id); }
        catch (IpcException ex) { win.Toast(ex.Message); }
        catch { win.Toast("连不上加速服务。"); }
    }
}
