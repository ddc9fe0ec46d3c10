/*
 * Runs the support chat page. Each time the view becomes visible, LoadAsync refills _rows from the
 * service thread, or from two sample messages in demo mode, sorted by time; OnSend appends the
 * message the service returns. Errors from either path go through Say into Problem. OnExport
 * builds a short text profile from the current status and account, passes it to
 * LogExport.ToDesktop on a background thread, then reports the file and calls Reveal on it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RalveMex.Diagnostics;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

/// 「我的 → 客服」：跟客服的对话，外加把服务日志导出到桌面。
public partial class SupportView : UserControl
{
    readonly ObservableCollection<SupportRowVm> _rows = new();

    public SupportView()
    {
        InitializeComponent();
        Rows.ItemsSource = _rows;
        IsVisibleChanged += (_, e) =>
        {
            // The task is not awaited, and LoadAsync catches its own errors.
            if ((bool)e.NewValue) _ = LoadAsync();
        };
    }

    async Task LoadAsync()
    {
        Problem.Text = "";
        try
        {
            // A null Messages array counts as an empty thread.
            var list = AppState.Current.Demo ? Demo() : (await AppState.Current.SupportThreadAsync()).Messages ?? [];
            // The list is cleared only after the fetch succeeds, so a failed reload keeps the old
            // messages on screen.
            _rows.Clear();
            foreach (var m in list.OrderBy(m => m.CreatedMs)) Add(m);
            Empty.Text = _rows.Count == 0 ? "还没有对话。写下你遇到的问题，客服会在这里回你。" : "有问题直接写在这里，客服会在这里回你。";
        }
        catch (Exception ex) { Empty.Text = ""; Problem.Text = Say(ex); }
    }

    void Add(SupportMessage m)
    {
        _rows.Add(new SupportRowVm
        {
            Who = m.Staff ? "客服" : "我",
            Body = m.Body,
            When = DeviceUi.When(m.CreatedMs),
            Align = m.Staff ? HorizontalAlignment.Left : HorizontalAlignment.Right,
        });
        // Scrolls after every added row so the newest message stays in view.
        Scroll.ScrollToEnd();
    }

    async void OnSend(object sender, RoutedEventArgs e)
    {
        var text = Body.Text.Trim();
        if (text.Length == 0) { Problem.Text = "先写下要说的话再发送。"; return; }
        Problem.Text = "";
        Send.IsEnabled = false;
        try
        {
            // 演示模式不调服务，直接加进对话。
            var m = AppState.Current.Demo
                ? new SupportMessage { Id = "demo", Body = text, CreatedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
                : (await AppState.Current.SupportAddAsync(text)).Message;
            // A null message in the reply adds nothing, but the text box is still cleared.
            if (m is not null) Add(m);
            Body.Text = "";
        }
        catch (Exception ex) { Problem.Text = Say(ex); }
        finally { Send.IsEnabled = true; }
    }

    async void OnExport(object sender, RoutedEventArgs e)
    {
        var s = AppState.Current.Status;
        // Missing values show as a dash, and a missing email shows as not signed in.
        var profile = string.Join(Environment.NewLine,
            "邮箱：" + (s.Email ?? "未登录"),
            "套餐：" + (AppState.Current.Account?.PlanName ?? "—"),
            "服务版本：" + (s.SvcVersion ?? "—"),
            "状态：" + s.State,
            "线路：" + (s.NodeLabel ?? "—"),
            "上次失败：" + (s.LastFail ?? "—"));
        Export.IsEnabled = false;
        ExportLine.Text = "正在导出…";
        // 读事件日志可能要一会儿，放到后台。
        var r = await Task.Run(() => LogExport.ToDesktop(profile));
        Export.IsEnabled = true;
        // On an error, the error text replaces the progress line and nothing is revealed.
        if (r.Error is not null) { ExportLine.Text = r.Error; return; }
        ExportLine.Text = $"已导出 {r.Count} 条记录到桌面：{Path.GetFileName(r.Path)}";
        LogExport.Reveal(r.Path);
    }

    /// <summary>
    /// Auth-required errors get a sign-in prompt, other IPC errors show their own message, and any
    /// other exception gives a generic can't-connect line.
    /// </summary>
    static string Say(Exception ex) => ex is IpcException ie
        ? (ie.Code == ErrCode.AuthRequired ? "请先登录。" : ie.Message)
        : "连不上加速服务。";

    static SupportMessage[] Demo() =>
    [
        new() { Id = "s1", Body = "晚上连香港线路经常断，要重连好几次。", CreatedMs = DateTimeOffset.UtcNow.AddHours(-5).ToUnixTimeMilliseconds() },
        new() { Id = "s2", Staff = true, Body = "收到。麻烦点一下「导出日志到桌面」，把桌面上的文件发给我们看看。", CreatedMs = DateTimeOffset.UtcNow.AddHours(-4).ToUnixTimeMilliseconds() },
    ];
}

/// 对话里的一条；客服的靠左，自己的靠右。
public sealed class SupportRowVm
{
    public string Who { get; init; } = "";
    public string Body { get; init; } = "";
    public string When { get; init; } = "";
    public HorizontalAlignment Align { get; init; }
}
