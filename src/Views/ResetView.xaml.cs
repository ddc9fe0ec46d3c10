using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveMex.Ipc;

namespace RalveMex.Views;

/// Forgot password: the same email → code → password sequence registration uses; once the
/// password is changed, it returns to the login form with the email filled in. The answer
/// to "send code" reads the same for ANY address: a stranger can ask, but can't proceed.
public partial class ResetView : UserControl
{
    const int MinPassword = 8;
    const int CooldownSeconds = 60;

    readonly System.Windows.Threading.DispatcherTimer _cool = new() { Interval = TimeSpan.FromSeconds(1) };
    int _left;

    public ResetView()
    {
        InitializeComponent();
        _cool.Tick += (_, _) =>
        {
            // The first tick after StartCooldown shows 59, because the start already drew 60.
            _left--;
            if (_left > 0) Send.Content = $"{_left} 秒";
            else StopCooldown();
        };
        // The timer stops when the view leaves the visual tree.
        Unloaded += (_, _) => _cool.Stop();
    }

    void StartCooldown()
    {
        _left = CooldownSeconds;
        Send.Content = $"{_left} 秒";
        Send.IsEnabled = false;
        _cool.Start();
    }

    void StopCooldown()
    {
        _cool.Stop();
        // Zeroing _left lets Busy(false) enable the send button again.
        _left = 0;
        Send.Content = "发验证码";
        Send.IsEnabled = true;
    }

    /// Fill the email (carried over from the login screen) and put the caret somewhere
    /// sensible — there is usually nothing else left to do but fetch the code.
    public void Prefill(string? email)
    {
        // A null email becomes empty, and the caret then goes to the email box.
        Email.Text = email ?? "";
        Code.Clear();
        Secret.Clear();
        SecretHint.Visibility = Visibility.Visible;
        Note.Text = "";
        if (Email.Text.Length > 0) Code.Focus(); else Email.Focus();
    }

    void OnSecretChanged(object sender, RoutedEventArgs e) =>
        SecretHint.Visibility = Secret.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    void OnSecretKey(object sender, KeyEventArgs e)
    {
        // Enter submits the new password, the same as the button, unless a reset is still running.
        if (e.Key == Key.Enter && Go.IsEnabled) ResetAsync();
    }

    void OnBack(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow m)
            m.GoLogin(Email.Text.Trim());
    }

    async void OnSend(object sender, RoutedEventArgs e) => await SendAsync();

    async Task SendAsync()
    {
        var email = Email.Text.Trim();
        if (email.Length == 0) { Fail("先填邮箱。"); Email.Focus(); return; }

        Busy(true); Note.Text = "";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            await AppState.Current.ForgotAsync(email, cts.Token);
            // Same wording whether or not the address is registered — by design.
            Ok("发出去了。如果这个邮箱注册过，几分钟内会收到验证码 —— 记得看一眼垃圾邮件。");
            StartCooldown();
            Code.Focus();
        }
        catch (IpcException ex)
        { Fail(string.IsNullOrWhiteSpace(ex.Message) ? ex.Code : ex.Message);
          // A rate-limit reply also starts the cooldown, so the person cannot keep pressing send
          // while throttled.
          if (ex.Message.Contains("太频繁") || ex.Message.Contains("429")) StartCooldown(); }
        catch (OperationCanceledException) { Fail("等太久了 —— 换个网络再试试。"); }
        catch { Fail("连不上加速服务。它可能没在运行。"); }
        finally { Busy(false); }
    }

    async void OnReset(object sender, RoutedEventArgs e) => await ResetAsync();

    async Task ResetAsync()
    {
        var email = Email.Text.Trim();
        var code = Code.Text.Trim();
        var secret = Secret.Password;
        if (email.Length == 0 || code.Length == 0 || secret.Length == 0)
        { Fail("邮箱、验证码、新密码都要填。"); return; }
        // Only length is checked here; other password rules come back as server errors.
        if (secret.Length < MinPassword)
        { Fail($"新密码至少 {MinPassword} 位。"); return; }

        Busy(true); Note.Text = "";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            await AppState.Current.ResetPasswordAsync(email, code, secret, cts.Token);
            if (Window.GetWindow(this) is MainWindow m)
                m.GoLogin(email, note: "密码改好了，用新密码登录。");
        }
        catch (IpcException ex)
        { Fail(string.IsNullOrWhiteSpace(ex.Message) ? ex.Code : ex.Message); }
        catch (OperationCanceledException) { Fail("等太久了 —— 换个网络再试试。"); }
        catch { Fail("连不上加速服务。它可能没在运行。"); }
        finally { Busy(false); }
    }

    void Ok(string s) { Note.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush"); Note.Text = s; }
    void Fail(string s) { Note.SetResourceReference(Control.ForegroundProperty, "StateFailedBrush"); Note.Text = s; }
    void Busy(bool on)
    {
        Go.IsEnabled = !on;
        // While the cooldown runs, the send button stays disabled after the busy state ends.
        if (_left <= 0) Send.IsEnabled = !on;
        Go.Content = on ? "请稍候…" : "重设密码";
    }
}
