/*
 * Walks the user through email verification using panels that Go switches between: send, code,
 * done and error. Both action buttons go through Run, which disables the button, makes the gateway
 * call unless demo mode is on, and then moves to the next step or to the error panel with a
 * message. Before each call, Run sets _retry to tell the retry button which step to return to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveMex.Growth;
using RalveMex.Ipc;
using RalveMex.Theme;

namespace RalveMex.Views;

/// 验证邮箱：发码（step null）→ 填码（"code"）→ 成功（"done"）；出错（"error"）可以重来。
/// 演示模式不调服务，按顺序往下走。
public partial class VerifyEmailWindow : Window
{
    /// <summary>
    /// "code" when verifying and null when sending; Go treats null as the send step.
    /// </summary>
    string? _retry;   // 重试回到哪一步：填码失败回填码（已发的码还有效），发码失败回发码

    public VerifyEmailWindow()
    {
        InitializeComponent();
        TitleBar.Attach(this);
        var email = AppState.Current.Status.Email;
        SendText.Text = string.IsNullOrWhiteSpace(email)
            ? "我们会给你的邮箱发一个 6 位验证码。"
            : $"我们会给 {email} 发一个 6 位验证码。";
    }

    public static void Open(Window? owner, string? step)
    {
        var w = new VerifyEmailWindow();
        // Without an owner the window is centred on screen.
        if (owner is null) w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        else w.Owner = owner;
        // 演示里的出错页给一句样例
        w.Go(step, step == "error" ? "验证码不对或已过期，重新获取一个。" : "");
        w.ShowDialog();
    }

    void Go(string? step, string error = "")
    {
        // Any step not named here, including null, shows the send panel.
        SendStep.Visibility = step is "code" or "error" or "done" ? Visibility.Collapsed : Visibility.Visible;
        CodeStep.Visibility = step == "code" ? Visibility.Visible : Visibility.Collapsed;
        ErrorStep.Visibility = step == "error" ? Visibility.Visible : Visibility.Collapsed;
        DoneStep.Visibility = step == "done" ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = error;
        Note.Text = "";
        // Entering the code step clears the box and focuses it, so a retry starts with an empty
        // box.
        if (step == "code") { CodeBox.Clear(); CodeBox.Focus(); }
    }

    async void OnSend(object sender, RoutedEventArgs e) =>
        await Run(SendBtn, "code", () => AppState.Current.GatewayAsync<object>("POST", "/v1/me/email/code"));

    void OnCodeKey(object sender, KeyEventArgs e)
    {
        // Enter takes the same path as the button, including the check that blocks it while a
        // verify is still running.
        if (e.Key == Key.Enter) OnVerify(sender, e);
    }

    async void OnVerify(object sender, RoutedEventArgs e)
    {
        if (!VerifyBtn.IsEnabled) return;   // Enter while the last check is still running
        var code = CodeBox.Text.Trim();
        // The code is checked locally with GrowthCopy.IsCode before any call is made.
        if (!GrowthCopy.IsCode(code)) { Note.Text = "验证码是 6 位数字。"; return; }
        await Run(VerifyBtn, "done", async () =>
        {
            await AppState.Current.GatewayAsync<object>("POST", "/v1/me/email/verify", new { code });
            // 刷新账号，「我的」页的验证横幅就会消失
            await AppState.Current.RefreshAccountAsync();
        });
    }

    void OnRetry(object sender, RoutedEventArgs e) => Go(_retry);

    async Task Run(Button b, string next, Func<Task> call)
    {
        b.IsEnabled = false;
        // For example, Run(VerifyBtn, "done") sets _retry to "code", so after a failed check Retry
        // reopens the code panel; Run(SendBtn, "code") sets it to null, so Retry goes back to
        // sending.
        _retry = next == "done" ? "code" : null;
        try
        {
            // In demo mode the call is skipped and the step advances as if it had succeeded; an
            // IPC error with an empty message shows its Code instead.
            if (!AppState.Current.Demo) await call();
            Go(next);
        }
        catch (IpcException ex) { Go("error", string.IsNullOrWhiteSpace(ex.Message) ? ex.Code : ex.Message); }
        catch { Go("error", "连不上加速服务。"); }
        finally { b.IsEnabled = true; }
    }
}
