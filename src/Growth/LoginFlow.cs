using System;
using System.Threading.Tasks;

namespace RalveMex.Growth
{
    /// <summary>
    /// The email-code sign-in flow.
    ///
    /// There is no password any more: a bare email gets a six-digit code, and that one step both
    /// registers a new account and signs an existing one in. Which it was is reported afterwards,
    /// because the visitor can't be asked up front.
    ///
    /// What this file owns is the plain text of that flow and the two decisions it has to get right.
    /// </summary>
    public static class LoginFlow
    {
        /// <summary>Where the "this only uses your email" note points.</summary>
        public const string PrivacyUrl = "https://vpn.example/privacy/";

        /// <summary>Shown under the code box on the step after the email.</summary>
        public const string NewAccountNote =
            "这个邮箱第一次用，输入验证码后会自动建好账号。";

        /// <summary>Title of the "did a friend send you?" dialog.</summary>
        public const string HintTitle = "是朋友邀请你来的吗？";

        public const string HintYes = "是，用这个码";

        public const string HintNo = "不是";

        /// <summary>
        /// The ten-minute figure is wording only; nothing in this class checks it.
        /// </summary>
        public static string SentNote(string email) =>
            $"验证码已发到 {email}，10 分钟内有效；没收到看看垃圾邮件";

        /// <summary>Shown under the invite box once there is one the code step could use.</summary>
        public static string InviteCarried(string code) => $"已带上邀请码 {code}";

        /// <summary>Shown when the invite could not be applied.</summary>
        public static string InviteDropped(string code) =>
            $"邀请码 {code} 用不了，已去掉";

        /// <summary>
        /// Whose invite it was - the first line of the hint dialog.
        ///
        /// Naming the code is what makes a guessed choice look guessed, and a real one look real.
        /// </summary>
        public static string HintBody(string code) =>
            $"你刚才打开过邀请码 {code} 的邀请链接。确认之后，第一次开通现价再打九折。";

        /// <summary>Shown in place of the dialog once it is settled, so the reasoning isn't lost.</summary>
        public static string HintLocked(string code) => $"已绑定邀请码 {code}";

        /// <summary>
        /// Whether signing this account up should be paused to ask "did a friend send you?".
        ///
        /// Only a new account that has no invite yet is asked.
        /// </summary>
        public static bool ShouldAskHint(bool newAccount, string invitedWith) =>
            newAccount && string.IsNullOrEmpty(invitedWith);

        /// <summary>What the login transaction produced.</summary>
        /// <param name="NewAccount">Whether this created a new account.</param>
        /// <param name="InviteUsed">The invite that is now bound, or null if none was.</param>
        /// <param name="DroppedInvite">The invite that was refused, or null if none was.</param>
        public readonly record struct Outcome(bool NewAccount, string InviteUsed, string DroppedInvite);

        /// <summary>
        /// Runs the sign-in transaction.
        ///
        /// <paramref name="login"/> does the sign-in with an optional invite and says whether the account is new.
        /// <paramref name="isBadInvite"/> tells a code that was refused apart from other failures;
        /// a refused invite is dropped and the sign-in is retried without it.
        /// </summary>
        public static async Task<Outcome> SubmitCodeAsync(
            Func<string, Task<bool>> login,
            string invite,
            Func<Exception, bool> isBadInvite)
        {
            // Blank or whitespace-only input means no invite. Anything else is trimmed and
            // upper-cased, so " ab12 " becomes "AB12", and that form is what gets reported back.
            invite = string.IsNullOrWhiteSpace(invite) ? null : invite.Trim().ToUpperInvariant();

            // With no invite there is nothing to drop, so a failure from login propagates without
            // a retry.
            if (invite is null)
                return new Outcome(await login(null), null, null);

            // Only exceptions that isBadInvite accepts are caught; every other failure propagates.
            // An exception from the retry inside the catch is not caught again, even if it is also
            // a bad-invite error.
            try
            {
                // InviteUsed is set only when login with the invite returned without throwing.
                return new Outcome(await login(invite), invite, null);
            }
            catch (Exception ex) when (isBadInvite(ex))
            {
                // The invite was refused: sign in again without it and report it as dropped.
                return new Outcome(await login(null), null, invite);
            }
        }
    }
}
