/*
 * Builds the protection page in code as a WPF user control with four sub-views chosen by _sub:
 * main, the real-time protection settings ("rtp"), the blocked-site list ("sites") and the real-IP
 * leak check ("leak"). Data comes from AppState.Current.ProtectAsync with a ProtectArg op (get,
 * set, mode, allow, reblock, clear, leak). Every path that gets an answer stores it in _v or an
 * error text, then calls Render, which clears Body and rebuilds the current sub-view from those
 * fields and the global status. Reads are triggered by becoming visible, by Open and by
 * blocked-site pushes while visible. Changes go through DoAsync, and the leak check keeps its own
 * idle/running/done state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RalveMex.Growth;
using RalveMex.Ipc;
using Path = System.Windows.Shapes.Path;
using StackPanel = System.Windows.Controls.StackPanel;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
namespace RalveMex.Views
{
    /// 保护页：主页、实时保护、已拦截的网站、检查真实 IP。
    public partial class ProtectPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Picks what Render draws: "rtp", "sites" and "leak" have their own views, and any other
        /// value falls through to the main view.
        /// </summary>
        string _sub = "main";
        /// <summary>
        /// Last ProtectView the service returned. It is null until the first successful call, and a
        /// failed call leaves the previous value in place, so older data stays on screen under the
        /// error bar.
        /// </summary>
        ProtectView _v;
        /// <summary>
        /// Text for the warning bar drawn by ErrorBar; every successful service call sets it back
        /// to null.
        /// </summary>
        string _err;
        /// <summary>
        /// True while DoAsync has a request pending; DoAsync drops any further call until it is
        /// reset.
        /// </summary>
        bool _busy;

        /// <summary>
        /// Leak check state: "idle" before any check, "running" while the request is pending,
        /// "done" once it has finished, whether it succeeded or failed.
        /// </summary>
        string _leakState = "idle";
        /// <summary>
        /// Items from the last finished leak check. It stays null when the check failed, which is
        /// how RenderLeak tells a result apart from an error.
        /// </summary>
        List<LeakItem> _leak;
        /// <summary>
        /// Error text from a failed leak check, shown instead of the advice bar.
        /// </summary>
        string _leakErr;

        public ProtectPage()
        {
            InitializeComponent();
            // Status changes only re-render; blocked-site pushes trigger a fresh read.
            AppState.Current.PropertyChanged += OnState;
            AppState.Current.ProtectBlocked += OnBlocked;
            // ProtectPage 始终 Loaded，"显示"靠 IsVisibleChanged；切页立刻读一次。
            IsVisibleChanged += (_, _) => { if (IsVisible) _ = ReloadAsync(); };
            // First draw happens with _v still null, so the views show their empty or loading text
            // until the first read finishes.
            Render();
        }

        void OnState(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The `is … or …` pattern binds tighter than &&, so this means (Status or
            // ServiceRunning) and visible. It redraws from the data already in _v without asking
            // the service, because On, Mode, Active and Live all read Status.
            if (e.PropertyName is nameof(AppState.Status) or nameof(AppState.ServiceRunning) && IsVisible) Render();
        }

        void OnBlocked(BlockedEvent b)
        {
            // 推送只当"该刷了"的信号。
            if (IsVisible) _ = ReloadAsync();
        }

        /// <summary>
        /// Switches sub-view, draws at once with the data already held, then reads fresh data and
        /// draws again.
        /// </summary>
        public void Open(string sub)
        {
            // 页被顶替再回来就丢掉上次那个结果：显示它，就是让人看着陈旧的
            // "✓ 你的地址被藏住了"，还以为刚保护了一次。
            if (sub != "leak" && _leakState != "running")
            {
                // A check that is still running keeps its state, so the result is still there if
                // the user comes back to the leak view after it finishes.
                _leakState = "idle";
                _leak = null;
                _leakErr = null;
            }

            // Back() also goes through here with "main", so leaving any sub-view clears an old
            // leak result.
            _sub = sub;
            // 点"已拦截"是页面切换；继承上一页的滚动位置，进来就会停在半截。
            Scroll.ScrollToTop();
            Render();
            _ = ReloadAsync();
        }

        public string Sub => _sub;

        /// <summary>
        /// Always sends op "get". It does not look at _busy, so it can run while DoAsync is
        /// pending, and whichever request finishes last decides _v.
        /// </summary>
        public async Task ReloadAsync()
        {
            try
            {
                _v = await AppState.Current.ProtectAsync(new ProtectArg { Op = "get" });
                _err = null;
            }
            catch (System.Exception ex)
            {
                // _v is not cleared here, so the page keeps showing the last good data together
                // with the message.
                _err = Explain(ex);
            }
            Render();
        }

        /// <summary>
        /// Turns a failure into the text for the bar. An IpcException with a non-empty message is
        /// shown as is. Anything else, including an IpcException with an empty message, gets one of
        /// two fixed texts chosen by whether the service is running.
        /// </summary>
        static string Explain(System.Exception ex)
        {
            if (ex is IpcException { Message.Length: > 0 } ipc) return ipc.Message;
            return AppState.Current.ServiceRunning
                ? "没能读到实时保护的设置，过一会儿再试。"
                : "加速服务没在运行，现在看不到也改不了实时保护。";
        }

        /// <summary>
        /// Null when the page is not hosted in a MainWindow, which is why every use goes through ?.
        /// </summary>
        MainWindow Shell => Window.GetWindow(this) as MainWindow;

        /// <summary>
        /// Counts "recovering" as connected too; the leak check and its start button need this to
        /// be true.
        /// </summary>
        static bool Live => AppState.Current.Status.State is "connected" or "recovering";

        static bool On => AppState.Current.Status.ProtectOn;
        /// <summary>
        /// A missing mode is treated as "vpn", both for display and when it is sent back with op
        /// "set".
        /// </summary>
        static string Mode => AppState.Current.Status.ProtectMode ?? "vpn";
        static bool Active => AppState.Current.Status.ProtectActive;

        (string, ProtectTone) State => ProtectCopy.State(On, Mode, Live, Active);

        /// <summary>
        /// Active wins over On. Active gives "on", On but not active gives "warn", and off gives
        /// "off". For example On = true and Active = false gives "warn".
        /// </summary>
        string TileTone => !Active ? (On ? "warn" : "off") : "on";

        /// <summary>
        /// Runs one changing request at a time. A call made while another is pending returns at
        /// once, with no request and no toast. On success it replaces _v with the service's answer
        /// and clears the error. On failure it only sets _err.
        /// </summary>
        async Task DoAsync(ProtectArg a, string toast)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                _v = await AppState.Current.ProtectAsync(a);
                _err = null;
                // The toast appears only after the service has answered without throwing.
                if (toast != null) Shell?.Toast(toast);
            }
            catch (System.Exception ex)
            {
                _err = Explain(ex);
            }
            finally { _busy = false; }
            Render();
        }

        /// <summary>
        /// Turning on asks the user for a mode first, preselecting the current one, and a null
        /// answer means cancel with nothing sent. Turning off sends the current mode with On =
        /// false.
        /// </summary>
        public async Task FlipAsync()
        {
            if (!On)
            {
                var mode = ProtectDialog.AskEnable(Window.GetWindow(this), Mode);
                if (mode == null) return;
                await DoAsync(new ProtectArg { Op = "set", @On = true, Mode = mode }, "实时保护已开启");
            }
            else await DoAsync(new ProtectArg { Op = "set", @On = false, Mode = Mode }, "已关闭实时保护");
        }

        /// <summary>
        /// Picking the mode that is already active sends nothing and shows no toast.
        /// </summary>
        Task SetModeAsync(string mode)
            => mode == Mode ? Task.CompletedTask
                : DoAsync(new ProtectArg { Op = "mode", Mode = mode }, $"改成「{ProtectCopy.ModeName(mode)}」");

        /// <summary>
        /// The dialog answer picks the op. Only "allow" and "reblock" send a request, and any other
        /// answer, such as closing the dialog, does nothing.
        /// </summary>
        public async Task OpenSiteAsync(ProtectSite s)
        {
            var r = ProtectDialog.AskSite(Window.GetWindow(this), s);
            if (r == "allow") await DoAsync(new ProtectArg { Op = "allow", Site = s.Site }, "已放行，以后不再拦这个网站");
            else if (r == "reblock") await DoAsync(new ProtectArg { Op = "reblock", Site = s.Site }, "已重新拦截");
        }

        /// <summary>
        /// The callback lets the allowed-sites dialog re-block a site and then get the list to
        /// redraw. It returns the Allowed list of _v after DoAsync, so if the request failed or was
        /// dropped because _busy was set, the dialog gets the old list back.
        /// </summary>
        void OpenAllowed()
            => ProtectDialog.ShowAllowed(Window.GetWindow(this), _v?.Allowed ?? new List<string>(),
                async site =>
                {
                    await DoAsync(new ProtectArg { Op = "reblock", Site = site }, "已重新拦截");
                    return _v?.Allowed ?? new List<string>();
                });

        /// <summary>
        /// Asks for confirmation with the danger dialog; declining returns before any request.
        /// </summary>
        async Task ClearAsync()
        {
            if (!DalnolixDialog.ConfirmDanger(Window.GetWindow(this), "删除全部记录？",
                "只删这台电脑上的记录。放行过的网站还是放行。", "删除", "取消")) return;
            await DoAsync(new ProtectArg { Op = "clear" }, "记录已删除");
        }

        /// <summary>
        /// Runs the leak check once. It does nothing when not connected or when a check is already
        /// running. It draws spinners first, then stores the whole answer in _v and its Leak items
        /// in _leak, and treats a missing list as empty. Either way it ends in "done" and redraws.
        /// </summary>
        async Task RunLeakAsync()
        {
            if (!Live || _leakState == "running") return;
            _leakState = "running";
            _leak = null;
            _leakErr = null;
            Render();
            try
            {
                _v = await AppState.Current.ProtectAsync(new ProtectArg { Op = "leak" });
                // An empty list still counts as a shown result: every row shows a dash, and with
                // nothing failing, the all-clear note.
                _leak = _v.Leak ?? new List<LeakItem>();
            }
            catch (System.Exception ex) { _leakErr = Explain(ex); }
            // Set after both success and failure; on failure _leak stays null, so RenderLeak shows
            // the error bar rather than results.
            _leakState = "done";
            Render();
        }

        void OpenPrivacy()
        {
            // UseShellExecute hands the address to the system's default handler; any exception
            // from that is swallowed.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vpn-app.example/privacy/") { UseShellExecute = true }); }
            catch { /* 没有浏览器 */ }
        }

        /// <summary>
        /// Rebuilds the whole page every time: all children and their click handlers are discarded
        /// and recreated for the current _sub.
        /// </summary>
        void Render()
        {
            Body.Children.Clear();
            switch (_sub)
            {
                case "rtp": RenderRtp(); break;
                case "sites": RenderSites(); break;
                case "leak": RenderLeak(); break;
                default: RenderMain(); break;
            }
        }

        void Add(UIElement e) => Body.Children.Add(e);
        void Gap(double h) => Body.Children.Add(new Border { Height = h });

        /// <summary>
        /// The subtitle is optional; passing null adds only the title.
        /// </summary>
        void Title(string t, string sub)
        {
            var title = new TextBlock { Text = t };
            title.SetResourceReference(StyleProperty, "PageTitle");
            Add(title);
            if (sub != null)
            {
                var subText = new TextBlock { Text = sub };
                subText.SetResourceReference(StyleProperty, "PageSub");
                Add(subText);
            }
        }

        /// <summary>
        /// Draws the "保护" back button at the top of each sub-view. Clicking it calls Open("main"),
        /// which also clears an old leak result and reads fresh data.
        /// </summary>
        void Back()
        {
            var back = new Path { VerticalAlignment = VerticalAlignment.Center };
            back.SetResourceReference(StyleProperty, "Icon");
            back.SetResourceReference(Path.DataProperty, "IcBack");
            // Scales the 24-unit icon down to 13 units (13/24 ≈ 0.54).
            back.LayoutTransform = new ScaleTransform(13f / 24, 13f / 24);
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(back);
            label.Children.Add(new TextBlock { Text = "保护", Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var b = new Button { Content = label, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-9, -6, 0, 0) };
            b.SetResourceReference(StyleProperty, "TextButton");
            AutomationProperties.SetAutomationId(b, "ProtectBack");
            // Going through Open rather than setting _sub directly also scrolls to the top and
            // reloads.
            b.Click += (_, _) => Open("main");
            Add(b);
        }

        // ---- 主页 ----

        void ErrorBar()
        {
            // Draws nothing when there is no error, so no gap is added either.
            if (_err == null) return;
            Add(ProtectUi.Bar(_err, "warn"));
            Gap(16);
        }

        /// <summary>
        /// Card shown at the top of the main view only while protection is off. Its button runs
        /// FlipAsync, so it opens the same mode dialog as the settings switch.
        /// </summary>
        FrameworkElement OffCard()
        {
            var b = new Button { Content = "开启", Height = 32, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            b.SetResourceReference(StyleProperty, "PrimaryButton");
            AutomationProperties.SetAutomationId(b, "ProtectOffCardOn");
            b.Click += async (_, _) => await FlipAsync();
            var card = (Border)ProtectUi.Row(
                new ProtectTile("IcShieldOff", "warn"),
                "实时保护已关闭",
                "拦截在线诈骗和钓鱼网站",
                b,
                focusable: true);
            // Overrides the padding and minimum height that ProtectUi.Row gives the row, so the
            // card is more compact than a list row.
            card.Padding = new Thickness(14, 12, 14, 12);
            card.MinHeight = 0;
            return ProtectUi.Card(card, new Thickness(0));
        }

        /// <summary>
        /// Main view: title, error bar, the off card when disabled, then two columns. The left
        /// column holds the links, and the right holds the weekly statistics.
        /// </summary>
        void RenderMain()
        {
            Title("保护", "在这台电脑上按网址拦，不看你浏览的内容。");
            ErrorBar();
            // The off card comes before the rows, so when protection is off it appears above
            // everything except the title and error bar.
            if (!On) { Add(OffCard()); Gap(16); }

            var (line, tone) = State;
            var rows = new List<FrameworkElement>
            {
                ProtectUi.Row(new ProtectTile(On ? "IcShieldOk" : "IcShield", TileTone),
                    "实时保护", "拦截诈骗和钓鱼网站",
                    state: ProtectUi.StateText(ProtectCopy.Chip(line), ProtectUi.ToneKey(tone)),
                    onClick: () => Open("rtp"),
                    focusable: true,
                    automationId: "ProtectRowRtp"),
            };
            // The blocked-sites row appears on the main view only while protection is on.
            if (On)
            {
                var sites = _v?.Sites ?? new List<ProtectSite>();
                object last = "近期没有拦截";
                if (sites.Count > 0)
                {
                    var lead = ProtectUi.Text("最近：", 11.5, "TextTertiaryBrush");
                    lead.TextWrapping = TextWrapping.NoWrap;
                    lead.TextTrimming = TextTrimming.CharacterEllipsis;
                    // Shows the site at index 0 of the list as the latest one, in monospace,
                    // trimmed with an ellipsis when too long.
                    lead.Inlines.Add(new Run(sites[0].Site) { FontFamily = ProtectUi.Mono });
                    last = lead;
                }
                // The number counts only entries that are not allowed. For example, 5 entries with
                // 2 allowed shows 3.
                rows.Add(ProtectUi.Row(new ProtectTile("IcBan", "off"), "已拦截的网站",
                    last,
                    ProtectUi.Num(sites.Count(x => !x.Allowed)),
                    onClick: () => Open("sites"),
                    focusable: true,
                    automationId: "ProtectRowSites"));
            }

            // The left StackPanel has no Grid.Column set, so it sits in column 0.
            var left = new StackPanel();
            left.Children.Add(ProtectUi.Label("诈骗和钓鱼防护"));
            left.Children.Add(ProtectUi.List(rows.ToArray()));
            left.Children.Add(new Border { Height = 16 });
            left.Children.Add(ProtectUi.Label("保护工具"));
            left.Children.Add(ProtectUi.List(
                ProtectUi.Row(new ProtectTile("IcSearch", "off"), "检查一次有没有漏出去",
                    "看看真实地址有没有从旁边露出来",
                    onClick: () => Open("leak"),
                    focusable: true,
                    automationId: "ProtectRowLeak")
            ));
            left.Children.Add(new Border { Height = 16 });
            left.Children.Add(ProtectUi.Label("隐私"));
            left.Children.Add(ProtectUi.List(
                ProtectUi.Row(new ProtectTile("IcDoc", "off"), "隐私政策",
                    "不记录你访问的网站和程序",
                    onClick: OpenPrivacy,
                    focusable: true)
            ));

            var right = new StackPanel();
            right.Children.Add(ProtectUi.Label("威胁统计", "只存在这台电脑上"));
            right.Children.Add(Stats());

            // 两栏 1.25fr : 1，中间隔 18px。
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(left);
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            Add(grid);
        }

        /// <summary>
        /// Weekly statistics card. With protection off it shows only a placeholder text. Otherwise
        /// it draws the total, today's count and a seven-bar chart scaled to the busiest day.
        /// </summary>
        FrameworkElement Stats()
        {
            // IA 没给未开启态统计的稿。套名片本身，不发明新布局。
            if (!On)
                return ProtectUi.Card(
                    ProtectUi.Text("开启实时保护之后，拦下的威胁会显示在这里。", 12.5, "TextTertiaryBrush"),
                    new Thickness(16, 22, 16, 22));

            // 服务下面的 IPC 这会儿可能正好掉着：Switch 一直是这个，
            // 这里让它渲染到一半抛异常，面板就清到只剩标题和开启条。
            var week = _v?.Week;
            // Anything other than exactly seven values, null included, becomes seven zeros, so the
            // indexing below cannot go out of range.
            var w = week is { Count: 7 } ? week : new List<int> { 0, 0, 0, 0, 0, 0, 0 };
            var total = w.Sum();
            // The floor of 1 keeps the division below defined when every day is zero.
            var max = System.Math.Max(1, w.Max());

            var body = new StackPanel();
            var big = new TextBlock();
            var num = new Run(total.ToString()) { FontSize = 34, FontWeight = FontWeights.SemiBold };
            num.SetResourceReference(TextElement.ForegroundProperty, "TextPrimaryBrush");
            var unit = new Run(" 个") { FontSize = 13 };
            unit.SetResourceReference(TextElement.ForegroundProperty, "TextSecondaryBrush");
            big.Inlines.Add(num);
            big.Inlines.Add(unit);
            body.Children.Add(big);
            // Index 6 is used as today; the same index also gets the highlight colour on its bar.
            var today = ProtectUi.Text($"这周拦下的恶意网站 · 今天 {w[6]} 个", 12.5, "TextTertiaryBrush");
            today.Margin = new Thickness(0, 2, 0, 0);
            body.Children.Add(today);

            // The labels are indexed 0 to 6 in step with the counts, so WeekLabels has to return
            // at least seven entries.
            var labels = ProtectCopy.WeekLabels(System.DateTime.Now);
            // The 96px height holds the bar area (up to 75px) plus the label row.
            var chart = new Grid { Height = 96, Margin = new Thickness(0, 16, 0, 0) };
            for (var i = 0; i < 7; i++)
            {
                chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Inner margins of 4 on each side leave 8px between neighbouring bars, and none at
                // the outer edges.
                var col = new Grid { Margin = new Thickness(i == 0 ? 0 : 4, 0, i == 6 ? 0 : 4, 0) };
                col.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // 0 是真值: 不垫。垫到 6px 会画出一根并不存在的柱。
                if (w[i] > 0)
                {
                    // Height is the share of the busiest day times 75, with a floor of 8%. With
                    // max 10, a count of 3 gives 0.3 × 75 = 22.5px, and a count of 1 out of 40
                    // gives 0.025, raised to 0.08, which is 6px.
                    var bar = new Border
                    {
                        MaxWidth = 22,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        CornerRadius = new CornerRadius(5, 5, 2, 2),
                        Height = System.Math.Max(0.08, (double)w[i] / max) * 75,
                    };
                    bar.SetResourceReference(Border.BackgroundProperty, i == 6 ? "BrandCyanBrush" : "ProtectBarBrush");
                    col.Children.Add(bar);
                }

                var lab = ProtectUi.Text(labels[i], 11, "TextTertiaryBrush");
                lab.HorizontalAlignment = HorizontalAlignment.Center;
                lab.Margin = new Thickness(0, 6, 0, 0);
                Grid.SetRow(lab, 1);
                col.Children.Add(lab);

                Grid.SetColumn(col, i);
                chart.Children.Add(col);
            }
            body.Children.Add(chart);

            var note = ProtectUi.Text("诈骗、网络钓鱼和恶意软件网站都算在这里。", 11.5, "TextTertiaryBrush");
            note.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(note);
            return ProtectUi.Card(body, new Thickness(16, 14, 16, 16));
        }

        // ---- 实时保护 ----

        void RenderRtp()
        {
            // Settings view: a large header, the on/off row, and while on, the mode choices, the
            // list-readiness notice and links to the site lists.
            Back();
            var (line, tone) = State;

            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 18) };
            head.Children.Add(new ProtectTile(On ? "IcShieldOk" : "IcShield", TileTone, lg: true));
            var t = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { Text = "实时保护", Margin = new Thickness(0) };
            title.SetResourceReference(StyleProperty, "PageTitle");
            t.Children.Add(title);
            var desc = ProtectUi.Text("上网时帮你避开诈骗、钓鱼和恶意网站。", 12.5, "TextSecondaryBrush");
            desc.Margin = new Thickness(0, 3, 0, 0);
            t.Children.Add(desc);
            head.Children.Add(t);
            Add(head);

            ErrorBar();

            var block = new StackPanel { Width = 560, HorizontalAlignment = HorizontalAlignment.Left };

            // 开关 + 状态行。原生 ToggleSwitch 的口径就是这两行：整行可点，
            // 标题和说明左右对齐，开关在尾部。
            var sw = new System.Windows.Controls.Primitives.ToggleButton
            {
                IsChecked = On,
                IsHitTestVisible = false,
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The switch cannot be clicked or focused; the whole row button below handles input.
            // Its checked state only changes when the page is redrawn after FlipAsync.
            sw.SetResourceReference(StyleProperty, "Switch");
            var states = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            states.Children.Add(ProtectUi.Text("开启实时保护", 13.5, "TextPrimaryBrush", semibold: true));
            // While off, the state line always reads "已关闭" instead of the line from
            // ProtectCopy.State, but it keeps that state's tone colour.
            var stateText = ProtectUi.Text(On ? line : "已关闭", 11.5, ProtectUi.ToneKey(tone));
            stateText.Margin = new Thickness(0, 1, 0, 0);
            states.Children.Add(stateText);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(states);
            Grid.SetColumn(sw, 1);
            row.Children.Add(sw);
            var toggle = new Button { Content = row, MinHeight = 56 };
            toggle.SetResourceReference(StyleProperty, "ListRow");
            AutomationProperties.SetAutomationId(toggle, "ProtectSwitch");
            AutomationProperties.SetName(toggle, "开启实时保护");
            toggle.Click += async (_, _) => await FlipAsync();
            block.Children.Add(ProtectUi.Card(toggle, new Thickness(4)));

            if (On)
            {
                block.Children.Add(new Border { Height = 16 });
                block.Children.Add(ProtectUi.Label("何时启用实时保护？"));
                var opts = new StackPanel { Margin = new Thickness(2) };
                // One option per ProtectCopy.Modes entry; the entry whose key equals Mode is drawn
                // selected.
                foreach (var (mode, name, desc2) in ProtectCopy.Modes)
                {
                    // The foreach variable is a new variable on each pass, so each option's
                    // handler keeps its own mode.
                    opts.Children.Add(ProtectUi.Option(name, desc2, Mode == mode,
                        async () => await SetModeAsync(mode), $"ProtectMode_{mode}"));
                }
                block.Children.Add(ProtectUi.Card(opts, new Thickness(2)));
                // Matches only when _v exists and Ready is false, so nothing is shown before the
                // first read.
                if (_v is { Ready: false })
                {
                    block.Children.Add(new Border { Height = 12 });
                    block.Children.Add(ProtectUi.Bar("拦截名单还在准备，连上加速之后会自动下载。", "info"));
                }

                block.Children.Add(new Border { Height = 16 });
                block.Children.Add(ProtectUi.Label("网站"));
                block.Children.Add(ProtectUi.List(
                    ProtectUi.Row(new ProtectTile("IcBan", "off"), "已拦截的网站",
                        onClick: () => Open("sites"),
                        focusable: true,
                        automationId: "ProtectRtpSites"),
                    ProtectUi.Row(new ProtectTile("IcCheck", "off"), "放行过的网站", null,
                        ProtectUi.Num(_v?.Allowed.Count ?? 0), onClick: OpenAllowed,
                        focusable: true, automationId: "ProtectRtpAllowed"),
                    ProtectUi.Row(new ProtectTile("IcFlag", "off"), "有网站被误拦了",
                        "告诉我们是哪个，我们从名单里拿掉",
                        onClick: () => Shell?.GoSupport(),
                        focusable: true)
                ));
            }
            Add(block);
        }

        // ---- 已拦截的网站 ----

        /// 同一格式用于表头和每一行，按 1.6fr、0.7fr、0.8fr、0.55fr。
        static readonly GridLength[] Cols = { new(1.6, GridUnitType.Star), new(0.7, GridUnitType.Star), new(0.8, GridUnitType.Star), new(0.55, GridUnitType.Star) };

        /// <summary>
        /// Lays out one table line using the shared column widths in Cols. It reads one cell per
        /// column, so it needs at least as many cells as Cols has entries, and any extra cells are
        /// ignored. Every cell gets single-line trimming, and every cell except the last gets a
        /// 12px right gap.
        /// </summary>
        static Grid TableRow(params TextBlock[] cells)
        {
            var g = new Grid();
            for (var i = 0; i < Cols.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = Cols[i] });
                var c = cells[i];
                c.TextWrapping = TextWrapping.NoWrap;
                c.TextTrimming = TextTrimming.CharacterEllipsis;
                c.Margin = new Thickness(0, 0, i < Cols.Length - 1 ? 12 : 0, 0);
                c.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(c, i);
                g.Children.Add(c);
            }
            return g;
        }

        /// <summary>
        /// Blocked-site list: a header row and one clickable row per entry, which opens the
        /// allow/re-block dialog. Below it is a button that clears the whole list after
        /// confirmation.
        /// </summary>
        void RenderSites()
        {
            Back();
            Title("已拦截的网站", "涉嫌诈骗、网络钓鱼或恶意软件的网站。记录只在这台电脑上。");
            ErrorBar();

            var sites = _v?.Sites ?? new List<ProtectSite>();

            if (sites.Count == 0)
            {
                // "正在读取…" appears only when there is neither data nor an error yet. After an error
                // with no data it falls back to "近期没有拦截".
                var empty = ProtectUi.Text(_v == null && _err == null ? "正在读取…" : "近期没有拦截", 12.5, "TextTertiaryBrush");
                empty.HorizontalAlignment = HorizontalAlignment.Center;
                Add(ProtectUi.Card(empty, new Thickness(0, 40, 0, 40)));
                return;
            }

            var body = new StackPanel();
            // 名单面板表头样式与行同表格，不套 PageTitle/Muted。
            // TextTertiaryBrush 是表头的颜色。
            var head = TableRow(
                ProtectUi.Text("网址", 11.5, "TextTertiaryBrush"),
                ProtectUi.Text("类别", 11.5, "TextTertiaryBrush"),
                ProtectUi.Text("时间", 11.5, "TextTertiaryBrush"),
                ProtectUi.Text("状态", 11.5, "TextTertiaryBrush"));
            head.Margin = new Thickness(13, 8, 13, 8);
            body.Children.Add(head);

            // Read once, so every row's relative time is measured from the same moment.
            var now = System.DateTime.Now;
            for (var i = 0; i < sites.Count; i++)
            {
                var s = sites[i];
                var site = ProtectUi.Text(s.Site, 13, "TextPrimaryBrush");
                site.FontFamily = ProtectUi.Mono;
                var row = TableRow(
                    site,
                    ProtectUi.Text(ProtectCopy.CategoryName(s.Cat), 13, "TextSecondaryBrush"),
                    ProtectUi.Text(ProtectCopy.TimeText(s.At, now), 13, "TextTertiaryBrush"),
                    ProtectUi.StateText(s.Allowed ? "已放行" : "已拦截", s.Allowed ? "TextTertiaryBrush" : "TextSecondaryBrush"));
                var cell = new Button
                {
                    Content = row,
                    Padding = new Thickness(13, 11, 13, 11),
                    MinHeight = 0,
                };
                cell.SetResourceReference(StyleProperty, "ListRow");
                // Automation ids follow list position, so the same site can get a different id
                // after the list changes.
                AutomationProperties.SetAutomationId(cell, $"ProtectSite_{i}");
                AutomationProperties.SetName(cell, s.Site);
                // s is declared inside the loop body, so each handler keeps its own site.
                cell.Click += async (_, _) => await OpenSiteAsync(s);
                var seg = new Border();
                seg.SetResourceReference(StyleProperty, "RowSep");
                // A separator is added before each row, the first one included.
                body.Children.Add(seg);
                body.Children.Add(cell);
            }
            Add(ProtectUi.Card(body, new Thickness(4)));

            Gap(12);
            var clear = new Button { Content = "删除全部记录", Height = 30, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Right };
            clear.SetResourceReference(StyleProperty, "DangerButton");
            AutomationProperties.SetAutomationId(clear, "ProtectClear");
            clear.Click += async (_, _) => await ClearAsync();
            Add(clear);
        }

        // ---- 检查真实 IP ----

        static readonly (string Title, string Tip)[] LeakTitles = {
            ("网站看到的地址", "网站认出的是哪个地址"),
            ("查网址这一步", "打开网站前先查地址，这一步走哪里"),
            ("另一条上网通道", "有些网站会走这条路"),
        };

        /// <summary>
        /// Leak view. It shows the three fixed checks in LeakTitles, matches service items to them
        /// by exact Title and marks each as passed or failed. The buttons below depend on
        /// connection, running state and result.
        /// </summary>
        void RenderLeak()
        {
            Back();
            Title("检查一次有没有漏出去", "连着加速时，看看真实地址有没有从旁边露出来。");
            var block = new StackPanel { Width = 560, HorizontalAlignment = HorizontalAlignment.Left };

            var live = Live;
            // Only a finished check with an item list counts as a result; a failed check leaves
            // _leak null, so shown is false.
            var shown = _leakState == "done" && _leak != null;
            var rows = new StackPanel();
            for (var i = 0; i < LeakTitles.Length; i++)
            {
                var (title, tip) = LeakTitles[i];
                // Items whose Title is not one of the three fixed titles are never drawn. A fixed
                // title with no matching item shows a dash.
                var item = shown ? _leak.FirstOrDefault(s => s.Title == title) : null;

                var left = new StackPanel();
                var head = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                head.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                head.Inlines.Add(new Run(title));
                var tipRun = new Run($" · {tip}") { FontSize = 11.5, FontWeight = FontWeights.Normal };
                tipRun.SetResourceReference(TextElement.ForegroundProperty, "TextTertiaryBrush");
                head.Inlines.Add(tipRun);
                left.Children.Add(head);

                FrameworkElement trail;
                // While running, every row shows a spinner, whatever is held from before.
                if (_leakState == "running")
                    trail = ProtectUi.Spinner();
                else if (item != null)
                {
                    var value = ProtectUi.Text(item.Value, 12.5, item.Ok ? "TextPrimaryBrush" : "StateFailedBrush");
                    value.Margin = new Thickness(0, 4, 0, 0);
                    var why = ProtectUi.Text(item.Why, 11.5, "TextTertiaryBrush");
                    why.Margin = new Thickness(0, 1, 0, 0);
                    left.Children.Add(value);
                    left.Children.Add(why);
                    // A passed item gets the check icon in the success colour, and a failed one
                    // the collapse icon in the failure colour.
                    trail = ProtectUi.Glyph(item.Ok ? "IcCheck" : "IcCollapse",
                        item.Ok ? "StateFulfilledBrush" : "StateFailedBrush", 18);
                }
                else
                    trail = ProtectUi.Text("—", 11.5, "TextTertiaryBrush");

                var g = new Grid { Margin = new Thickness(0, 14, 0, 14) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.Children.Add(left);
                trail.VerticalAlignment = VerticalAlignment.Top;
                trail.Margin = new Thickness(12, 2, 0, 0);
                Grid.SetColumn(trail, 1);
                g.Children.Add(trail);
                if (i > 0)
                {
                    var seg = new Border { Height = 1 };
                    seg.SetResourceReference(Border.BackgroundProperty, "SeparatorBrush");
                    rows.Children.Add(seg);
                }
                rows.Children.Add(g);
            }
            block.Children.Add(ProtectUi.Card(rows, new Thickness(16, 4, 16, 4)));

            // Checks every returned item, including ones whose title matched no row, so a failure
            // can be flagged without a visible red row.
            var bad = shown && _leak.Any(s => !s.Ok);
            // An error wins over the advice bar. Because _leak is null after an error, bad is
            // false anyway.
            if (_leakErr != null)
            {
                block.Children.Add(new Border { Height = 12 });
                block.Children.Add(ProtectUi.Bar(_leakErr, "warn"));
            }
            else if (bad)
            {
                block.Children.Add(new Border { Height = 12 });
                block.Children.Add(ProtectUi.Bar("先断开再重新连接一次；还是这样的话点「告诉我们」，把这个结果一起发过来。", "warn", "怎么办："));
            }
            block.Children.Add(new Border { Height = 16 });

            // Single-line muted note placed beside the buttons.
            TextBlock Note(string t)
            {
                var n = ProtectUi.Text(t, 12.5, "TextTertiaryBrush");
                n.VerticalAlignment = VerticalAlignment.Center;
                n.TextWrapping = TextWrapping.NoWrap;
                return n;
            }

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            // The order matters: being disconnected is checked first, so after disconnecting, even
            // a shown result gets only the disabled start button.
            if (!live)
            {
                actions.Children.Add(Btn("开始检查", "PrimaryButton", null, "ProtectLeakRun"));
                actions.Children.Add(Note("先连上加速才能检查 —— 没连着的时候，本来就是你自己的地址"));
            }
            else if (_leakState == "running")
                actions.Children.Add(Btn("正在检查…", "PrimaryButton", null, "ProtectLeakRun"));
            else if (bad)
            {
                actions.Children.Add(Btn("告诉我们", "PrimaryButton", () => Shell?.GoSupport(), "ProtectLeakReport"));
                actions.Children.Add(Btn("再查一次", "SecondaryButton", () => _ = RunLeakAsync(), "ProtectLeakRun"));
            }
            else if (shown)
            {
                actions.Children.Add(Btn("再查一次", "SecondaryButton", () => _ = RunLeakAsync(), "ProtectLeakRun"));
                // Reached only with a shown result and no failed item, such as an empty item list.
                actions.Children.Add(Note("刚刚 · 三项都没漏"));
            }
            else
                actions.Children.Add(Btn("开始检查", "PrimaryButton", () => _ = RunLeakAsync(), "ProtectLeakRun"));
            block.Children.Add(actions);
            Add(block);
        }

        /// <summary>
        /// Builds a styled button with an automation id and a 12px right margin. A null onClick
        /// gives a disabled button with no click handler.
        /// </summary>
        internal static Button Btn(string text, string style, System.Action onClick, string id)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 12, 0), IsEnabled = onClick != null };
            b.SetResourceReference(StyleProperty, style);
            AutomationProperties.SetAutomationId(b, id);
            if (onClick != null) b.Click += (_, _) => onClick();
            return b;
        }
    }
}
