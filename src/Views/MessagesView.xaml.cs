/*
 * Shows the account's messages in a WPF list and reloads them each time the view becomes visible.
 * In demo mode it shows built-in sample messages. Otherwise it fetches the messages from the
 * gateway and lists them newest first. It then posts a read mark for each unread message and
 * refreshes the account if any mark succeeded. When loading fails, the Empty text shows a message
 * in place of the list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Views;

public partial class MessagesView : UserControl
{
    private readonly System.Collections.ObjectModel.ObservableCollection<MessageRowVm> _rows = new();

    public MessagesView()
    {
        InitializeComponent();
        Rows.ItemsSource = _rows;
        IsVisibleChanged += (_, e) =>
        {
            // Loads only when the view is shown, not when it is hidden, and the returned task is
            // discarded.
            if ((bool)e.NewValue) _ = LoadAsync();
        };
    }

    public async Task LoadAsync()
    {
        if (AppState.Current.Demo)
        {
            Render(Demo());
            return;
        }
        try
        {
            var m = await AppState.Current.GatewayAsync<MessagesResponse>("GET", "/v1/messages");
            if (m is null) { Empty.Text = "拿不到消息。"; return; }
            Render(m);
            // Marking happens after Render, so rows from this load keep their unread dot until the
            // next load.
            await MarkReadAsync(m.Messages ?? Array.Empty<MessageItem>());
        }
        catch (IpcException ex)
        {
            Empty.Text = ex.Code == ErrCode.AuthRequired ? "请先登录。" : ex.Message;
        }
        catch
        {
            Empty.Text = "连不上加速服务。";
        }
    }

    private void Render(MessagesResponse r)
    {
        var list = (r.Messages ?? Array.Empty<MessageItem>()).OrderByDescending(m => m.CreatedMs).ToArray();
        _rows.Clear();
        foreach (var m in list)
        {
            _rows.Add(new MessageRowVm
            {
                Title = m.Title,
                Body = m.Body ?? "",
                When = When(m.CreatedMs),
                Dot = m.Read ? System.Windows.Media.Brushes.Transparent : (System.Windows.Media.Brush)FindResource("BrandCyanBrush"),
            });
        }
        Empty.Text = list.Length == 0 ? "还没有消息。到期提醒和开通结果会出现在这里。" : "";
    }

    private async Task MarkReadAsync(MessageItem[] list)
    {
        var any = false;
        // Already-read messages are skipped, and so are messages with an empty Id, since the Id
        // becomes a segment of the request path.
        foreach (var m in list.Where(x => !x.Read && x.Id.Length > 0))
        {
            try
            {
                // A failed post is swallowed by the empty catch, so one failure does not stop the
                // remaining marks.
                await AppState.Current.GatewayAsync<object>("POST", "/v1/messages/" + Uri.EscapeDataString(m.Id) + "/read");
                any = true;
            }
            catch { }
        }
        // The account is refreshed once at most, and only if at least one post succeeded.
        if (any) await AppState.Current.RefreshAccountAsync();
    }

    private static string When(long ms)
    {
        // A timestamp of zero or less shows no time.
        if (ms <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        // Dates in the current year omit the year, for example "03-05 14:20", while older dates
        // show the full "yyyy-MM-dd HH:mm".
        return d.Year == DateTimeOffset.Now.Year ? d.ToString("MM-dd HH:mm") : d.ToString("yyyy-MM-dd HH:mm");
    }

    private static MessagesResponse Demo() => new()
    {
        Messages = new[]
        {
            new MessageItem { Id = "m1", Title = "开通成功", Body = "基础版 3 个月已开通，到期 2026-10-09。", Read = false, CreatedMs = DateTimeOffset.UtcNow.AddHours(-3).ToUnixTimeMilliseconds() },
            new MessageItem { Id = "m2", Title = "香港线路维护", Body = "9 月 12 日 02:00–04:00 香港线路维护，期间可以先用台湾或新加坡。", Read = true, CreatedMs = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds() },
            new MessageItem { Id = "m3", Title = "你的专属 IP 已经绑定好了", Read = true, CreatedMs = DateTimeOffset.UtcNow.AddDays(-12).ToUnixTimeMilliseconds() },
        },
    };
}

/// 消息列表的一行；Dot 是未读圆点（已读时透明）。
public sealed class MessageRowVm
{
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string When { get; init; } = "";
    public System.Windows.Media.Brush? Dot { get; init; }
}
