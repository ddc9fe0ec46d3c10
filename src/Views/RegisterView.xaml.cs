using System.Windows;
using System.Windows.Controls;
using RalveMex.Growth;
using RalveMex.Ipc;

namespace RalveMex.Views;

/// Sign up. Errors say what to do and show next to the field they concern; an invite code
/// found on the clipboard is filled in automatically.
public partial class RegisterView : UserControl
{
    /// <summary>
    /// Ticks once a second and drives the resend countdown held in _left.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _cd = new()
    { Interval = TimeSpan.FromSeconds(1) };
    int _left;
    bool _autoFilled;          // the invite is here because we found it, not because they typed it
    bool _muteInvite;          // our own writes must not clear that flag
    /// <summary>
    /// Set by 不是这个; after that, showing the view never re-fills the invite from the clipboard.
    /// </summary>
    bool _declined;

    public RegisterView()
    {
        InitializeComponent();
        _cd.Tick += (_, _) => TickCountdown();
        // Permanent spam nudge: a small hint line beside the caption, not a popup, so it
        // never overlaps the code box. It stays visible, so it is seeded once here.
        CodeHint.Text = "收不到？看看垃圾箱 / 广告邮件";
        // Runs on every transition to visible, not only the first, so errors are cleared and the
        // clipboard is checked each time the view comes back.
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) OnShown(); };
    }

    /// Pre-fill the email (after a failed login, or an expired session).
    public void Prefill(string? email)
    {
        if (!string.IsNullOrWhiteSpace(email)) Email.Text = email;
    }

    void OnShown()
    {
        ClearErrors();
        // Every entry point lands here — the window's own sign-up button included — so no
        // caller ever has to remember to look at the clipboard.
        if (Invite.Text.Length > 0 || _declined) return;
        // The invite box is empty and the person has not declined an auto-filled code.
        string? code;
        if (AppState.Current.Demo)
            code = "M4R8WN";
        else try
        {
            // Reading the clipboard can throw when another process holds it; any failure just
            // skips the auto-fill.
            code = GrowthCopy.InviteFromClipboard(Clipboard.ContainsText() ? Clipboard.GetText() : null);
        }
        catch { return; }
        if (code is null) return;
        // Only a code the parser accepts gets here; a null result leaves the invite box untouched.
        SetInvite(code, auto: true);
        if (AppState.Current.Demo && AppState.Current.DemoFlags.Contains("reg-sent"))
        {
            Email.Text = "you@example.com";
            StartCountdown();
            CodeHint.Text = "已发出，10 分钟内有效，验证码也写在邮件标题里。收不到？看看垃圾箱 / 广告邮件";
            // StartCountdown has just set 60, so this overrides it and draws 58 at once without
            // waiting for a tick.
            _left = 58; TickCountdown(skipDecrement: true);
        }
        if (AppState.Current.Demo && AppState.Current.DemoFlags.Contains("reg-bad-invite"))
        {
            Email.Text = "you@example.com"; Code.Text = "482913";
            // auto: false hides the auto-fill row, so this invite reads as typed, not found.
            SetInvite("AAAAAA", auto: false);
            ShowError("这个邀请码不存在，检查一下或者先空着");
        }
        if (AppState.Current.Demo && AppState.Current.DemoFlags.Contains("reg-err"))
        {
            Email.Text = "you@example.com"; Code.Text = "000000";
            ShowError("验证码不对或已过期，重新获取一个");
        }
    }

    void SetInvite(string code, bool auto)
    {
        // The mute flag brackets the write so OnInviteTyped, which fires synchronously, does not
        // treat it as a keystroke.
        _muteInvite = true; Invite.Text = code; _muteInvite = false;
        // Set after the write, because the TextChanged handler reads this flag.
        _autoFilled = auto;
        AutoCode.Text = code;
        AutoRow.Visibility = auto ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnInviteTyped(object sender, TextChangedEventArgs e)
    {
        // Only the first real edit after an auto-fill hides the row; later edits find _autoFilled
        // already false.
        if (_muteInvite || !_autoFilled) return;       // a keystroke, not the auto-fill
        _autoFilled = false; AutoRow.Visibility = Visibility.Collapsed;
    }

    void OnNotThis(object sender, RoutedEventArgs e)
    {
        _declined = true;
        // An empty code with auto: false clears the box and hides the auto-fill row.
        SetInvite("", auto: false);
        Invite.Focus();
    }

    // ---- password: the hint shows while the box is empty; Enter submits ----

    void OnSecretChanged(object sender, RoutedEventArgs e) =>
        SecretHint.Visibility = Secret.SecurePassword.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    void OnSecretKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) OnRegister(sender, e);
    }

    // ---- email verification: before you can have an account, the mail must arrive ----

    async void OnGetCode(object sender, RoutedEventArgs e)
    {
        ClearErrors();
        var email = Email.Text.Trim();
        // Only a rough check for an @; the server decides whether the address is valid.
        if (email.Length == 0 || !email.Contains('@'))
        { ShowEmailError("先填邮箱，验证码会发到这里。", offerLogin: false); return; }

        GetCode.IsEnabled = false; GetCode.Content = "正在发…";
        try
        {
            // The call is abandoned after 40 s and lands in the OperationCanceledException branch.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            await AppState.Current.RegisterCodeAsync(email, cts.Token);
            StartCountdown();
            // The spam nudge is the permanent sub-line under the caption (seeded in the
            // constructor) — no popup to open here.
            CodeHint.Text = "已发出，10 分钟内有效，验证码也写在邮件标题里。收不到？看看垃圾箱 / 广告邮件";
            Code.Focus();
        }
        catch (IpcException ex) { ResetCodeButton(); ShowError(Say(ex)); }
        catch (OperationCanceledException) { ResetCodeButton(); CodeErr.Text = "等太久了 —— 网络可能不通，过一会儿再试一次。"; }
        catch { ResetCodeButton(); CodeErr.Text = "连不上加速服务。它可能没在运行。"; }
    }

    void StartCountdown()
    {
        _left = 60;
        GetCode.IsEnabled = false;
        // Draws "60 秒后重发" immediately; the timer's first tick then shows 59.
        TickCountdown(skipDecrement: true);
        _cd.Start();
    }

    /// One second elapsed. <paramref name="skipDecrement"/> is for the immediate draw when
    /// the countdown starts — the timer hasn't fired yet, so the number stays as given.
    void TickCountdown(bool skipDecrement = false)
    {
        if (!skipDecrement) _left--;
        // At zero the idle reset runs first, then the label is replaced with 重新发送 to show a send
        // already happened.
        if (_left <= 0) { _cd.Stop(); ResetCodeButton(); GetCode.Content = "重新发送"; return; }
        GetCode.Content = $"{_left} 秒后重发";
    }

    /// Button back to its idle state.
    void ResetCodeButton() { GetCode.IsEnabled = true; GetCode.Content = "获取验证码"; }

    async void OnRegister(object sender, RoutedEventArgs e)
    {
        if (!Go.IsEnabled) return;   // Enter while the last sign-up is still running
        ClearErrors();
        var email = Email.Text.Trim();
        var code = Code.Text.Trim();
        var secret = Secret.Password;
        // Upper-cased before sending, so a code typed in lower case matches one pasted in upper
        // case.
        var invite = Invite.Text.Trim().ToUpperInvariant();
        if (email.Length == 0) { ShowEmailError("先填邮箱。", offerLogin: false); return; }
        // The server checks the password length; only an empty password is stopped here.
        if (!GrowthCopy.IsCode(code))
        { CodeErr.Text = "先点「获取验证码」，把邮件里的 6 位数字填进来"; return; }
        if (secret.Length == 0)
        { Problem.Text = "密码要填，至少 8 位。"; return; }

        Go.IsEnabled = false; Go.Content = "正在注册…";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            await AppState.Current.RegisterAsync(email, secret, code, invite, cts.Token);
            // Clears any stored friend invite once sign-up has succeeded.
            AppState.Current.FriendInviteCode = "";
            // Clears the password from the box once it has been sent.
            Secret.Clear();
            // Demo mode has no live state to reload. The account exists now, so a failed reload
            // is left to the status events and does not keep the person on sign-up.
            if (!AppState.Current.Demo)
                try { await AppState.Current.RefreshAsync(); } catch { }
            if (Window.GetWindow(this) is MainWindow m) m.GoHome();
        }
        catch (IpcException ex) { ShowError(Say(ex)); }
        catch (OperationCanceledException) { Problem.Text = "等太久了 —— 网络可能不通，过一会儿再试一次。"; }
        catch { Problem.Text = "连不上加速服务。它可能没在运行。"; }
        finally { Go.IsEnabled = true; Go.Content = "注册"; }
    }

    /// <summary>
    /// Falls back to the error code when the server sends no readable message.
    /// </summary>
    static string Say(IpcException ex)
        => !string.IsNullOrWhiteSpace(ex.Message) ? ex.Message : ex.Code;

    /// Route a server message to the field it's about, so the person sees it next to the
    /// thing they need to fix. Anything that doesn't name a field lands at the bottom.
    void ShowError(string msg)
    {
        // Checks run in this order, so a message naming both the invite and the email goes beside
        // the invite field.
        if (msg.Contains("邀请码")) { InviteErr.Text = msg; return; }
        if (msg.Contains("验证码") || msg.Contains("太频繁") || msg.Contains("发不出去")) { CodeErr.Text = msg; return; }
        // Offers 去登录 only when the message says the address is already registered.
        if (msg.Contains("邮箱")) { ShowEmailError(msg, offerLogin: msg.Contains("注册过")); return; }
        Problem.Text = msg;
    }

    void ShowEmailError(string msg, bool offerLogin)
    { EmailErr.Text = msg; EmailErrRow.Visibility = Visibility.Visible; ToLogin.Visibility = offerLogin ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>
    /// Hides the email row instead of clearing its text; ShowEmailError always sets the text again
    /// before showing it.
    /// </summary>
    void ClearErrors()
    { EmailErrRow.Visibility = Visibility.Collapsed; CodeErr.Text = ""; InviteErr.Text = ""; Problem.Text = ""; }

    void OnToLogin(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow m) m.GoLogin(Email.Text.Trim());
    }
}
