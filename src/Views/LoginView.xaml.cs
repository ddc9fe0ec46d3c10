using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveMex.Growth;
using RalveMex.Ipc;

namespace RalveMex.Views;

/// 登录：密码，或邮箱验证码（新邮箱输完验证码就建好账号）。
public partial class LoginView : UserControl
{
    bool _newAccount;   // 上次发码时服务说这个邮箱是新的

    public LoginView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) OnShown(); };
    }

    /// 填邮箱、显示说明（null 清掉），打开密码或验证码表单。
    public void Prefill(string? email, string? note, bool byPassword)
    {
        if (!string.IsNullOrWhiteSpace(email)) Email.Text = email;
        Note.Text = note ?? "";
        UseForm(byPassword);
    }

    void OnShown()
    {
        Fail("");
        if (AppState.Current.Demo) return;
        try
        {
            // 剪贴板里的朋友邀请码留着，验证码建号时问一句
            var code = GrowthCopy.InviteFromClipboard(Clipboard.ContainsText() ? Clipboard.GetText() : null);
            if (code is not null) AppState.Current.FriendInviteCode = code;
        }
        catch { /* 剪贴板被别的程序占着 */ }
    }

    void UseForm(bool byPassword)
    {
        PwdForm.Visibility = byPassword ? Visibility.Visible : Visibility.Collapsed;
        CodeForm.Visibility = byPassword ? Visibility.Collapsed : Visibility.Visible;
        Fail("");
    }

    void OnToCode(object sender, RoutedEventArgs e) => UseForm(false);
    void OnToPassword(object sender, RoutedEventArgs e) => UseForm(true);

    // ---- 密码 ----

    void OnSecretKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnLogin(sender, e);
    }

    async void OnLogin(object sender, RoutedEventArgs e)
    {
        if (!Go.IsEnabled) return;   // 上一次还没回来
        Fail("");
        var email = Email.Text.Trim();
        var pwd = Secret.Password;
        var miss = email.Length == 0 ? (pwd.Length == 0 ? "邮箱和密码" : "邮箱") : pwd.Length == 0 ? "密码" : null;
        if (miss is not null) { Fail($"先填{miss}。"); return; }

        Go.IsEnabled = false; Go.Content = "正在登录…";
        try
        {
            await AppState.Current.LoginAsync(email, pwd);
            Secret.Clear();
            Done(null);
        }
        catch (IpcException ex) when (ex.Code == ErrCode.EmailNotFound)
        { Fail(Say(ex)); ToRegister.Visibility = Visibility.Visible; }
        catch (IpcException ex) { Fail(Say(ex)); }
        catch { Fail("连不上加速服务。它可能没在运行。"); }
        finally { Go.IsEnabled = true; Go.Content = "登录"; }
    }

    void OnForgot(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow m) m.GoReset(Email.Text.Trim());
    }

    void OnToRegister(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow m) m.GoRegister(Email.Text.Trim());
    }

    // ---- 邮箱验证码 ----

    async void OnGetCode(object sender, RoutedEventArgs e)
    {
        Fail("");
        var email = Email.Text.Trim();
        if (email.Length == 0) { Fail("先填邮箱，验证码会发到这里。"); return; }

        GetCode.IsEnabled = false; GetCode.Content = "正在发…";
        try
        {
            _newAccount = await AppState.Current.LoginCodeAsync(email);
            CodeNote.Text = LoginFlow.SentNote(email) + (_newAccount ? "\n" + LoginFlow.NewAccountNote : "");
            Code.Focus();
        }
        catch (IpcException ex) { Fail(Say(ex)); }
        catch { Fail("连不上加速服务。它可能没在运行。"); }
        finally { GetCode.IsEnabled = true; GetCode.Content = "获取验证码"; }
    }

    async void OnCodeLogin(object sender, RoutedEventArgs e)
    {
        Fail("");
        var email = Email.Text.Trim();
        var code = Code.Text.Trim();
        var invite = Invite.Text.Trim();
        if (email.Length == 0) { Fail("先填邮箱。"); return; }
        if (!GrowthCopy.IsCode(code)) { Fail("先点「获取验证码」，把邮件里的 6 位数字填进来。"); return; }

        // 新账号、没填邀请码、手上有朋友的码：问一句是不是朋友邀请来的
        var friend = AppState.Current.FriendInviteCode;
        if (LoginFlow.ShouldAskHint(_newAccount, invite) && friend.Length > 0 &&
            DalnolixDialog.Ask(Window.GetWindow(this), LoginFlow.HintTitle, LoginFlow.HintBody(friend), LoginFlow.HintNo, LoginFlow.HintYes))
        {
            Invite.Text = invite = friend;
            InviteNote.Text = LoginFlow.HintLocked(friend);
        }

        GoCode.IsEnabled = false; GoCode.Content = "正在登录…";
        try
        {
            var o = await LoginFlow.SubmitCodeAsync(inv => AppState.Current.LoginWithCodeAsync(email, code, inv),
                invite, ex => ex is IpcException { Code: ErrCode.BadInvite });
            if (o.InviteUsed is not null || o.DroppedInvite is not null) AppState.Current.FriendInviteCode = "";
            Code.Clear(); Invite.Clear(); CodeNote.Text = ""; InviteNote.Text = ""; _newAccount = false;
            Done(o.DroppedInvite is { } d ? LoginFlow.InviteDropped(d)
                : o.InviteUsed is { } u ? LoginFlow.InviteCarried(u) : null);
        }
        catch (IpcException ex) { Fail(Say(ex)); }
        catch { Fail("连不上加速服务。它可能没在运行。"); }
        finally { GoCode.IsEnabled = true; GoCode.Content = "登录"; }
    }

    void OnPrivacy(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(LoginFlow.PrivacyUrl) { UseShellExecute = true }); }
        catch { /* 没有浏览器 */ }
    }

    // ---- 共用 ----

    /// 登上了：设备满了先让人看一眼，再回主页；toast 在主页上显示（换一台退出时说是哪台）。
    void Done(string? toast)
    {
        Note.Text = "";
        if (Window.GetWindow(this) is not MainWindow m) return;
        if (AppState.Current.LastDeviceFull is { } df && DeviceFullWindow.Ask(m, df) is { LeftNow: true } w)
            toast = $"已让「{w.LeftLabel}」退出登录。" + toast;
        m.GoHome();
        if (toast is not null) m.Toast(toast);
    }

    static string Say(IpcException ex) => string.IsNullOrWhiteSpace(ex.Message) ? ex.Code : ex.Message;

    void Fail(string msg) { Problem.Text = msg; ToRegister.Visibility = Visibility.Collapsed; }
}
