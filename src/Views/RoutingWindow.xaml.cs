/*
 * Edits split tunnelling: either all programs use the tunnel, or only those in a list of
 * executable paths. The window starts from the service status's Mode and Apps and keeps the list
 * in an observable collection whose changes re-run Sync. On save it sends the mode ("apps" or
 * "all") with the full list to SetRoutingAsync, and the window closes with DialogResult true only
 * if that succeeds.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RalveMex.Ipc;
using RalveMex.Theme;

namespace RalveMex.Views;

/// 分流：全部程序走加速，或只让选中的程序走。保存后交给服务。
public partial class RoutingWindow : Window
{
    readonly ObservableCollection<string> _apps = new();

    public RoutingWindow()
    {
        InitializeComponent();
        TitleBar.Attach(this);
        var s = AppState.Current.Status;
        foreach (var a in s.Apps ?? []) _apps.Add(a);
        Apps.ItemsSource = _apps;
        _apps.CollectionChanged += (_, _) => Sync();
        (s.Mode == "apps" ? Only : All).IsChecked = true;
        Sync();
    }

    /// 程序列表只在「只有下面这些程序」时能改。
    void Sync()
    {
        AppsPanel.IsEnabled = Only.IsChecked == true;
        NoApps.Visibility = _apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnMode(object sender, RoutedEventArgs e) => Sync();

    void OnAdd(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "程序|*.exe" };
        // A path already in the list, compared without regard to case, is not added a second time.
        if (d.ShowDialog(this) == true && !_apps.Contains(d.FileName, StringComparer.OrdinalIgnoreCase))
            _apps.Add(d.FileName);
    }

    void OnRemove(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is string a) _apps.Remove(a);
    }

    async void OnSave(object sender, RoutedEventArgs e)
    {
        var only = Only.IsChecked == true;
        Problem.Text = "";
        Save.IsEnabled = false;
        try
        {
            // The list is sent whichever mode is chosen; on failure the window stays open with the
            // error and the Save button is enabled again.
            await AppState.Current.SetRoutingAsync(only ? "apps" : "all", _apps.ToArray());
            DialogResult = true;
        }
        catch (IpcException ex) { Problem.Text = ex.Message; }
        catch { Problem.Text = "连不上加速服务。"; }
        finally { Save.IsEnabled = true; }
    }
}
