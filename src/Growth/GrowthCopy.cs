/*
 * Checks that a verification code has exactly six digits and pulls an invite code out of clipboard
 * text.
 */
using System.Text.RegularExpressions;

namespace RalveMex.Growth;

/// 注册 / 登录 / 邀请那几步共用的判断。
public static partial class GrowthCopy
{
    /// 邮件里的验证码：正好 6 位数字。
    public static bool IsCode(string? s) => s is { Length: 6 } && s.All(char.IsAsciiDigit);

    /// 剪贴板里的邀请码：分享链接（/i/CODE 或 invite=CODE）里的，或者「邀请码」后面那 6 位。
    /// 找不到返回 null；找到的一律大写。
    public static string? InviteFromClipboard(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = InviteRx().Match(text);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// A code must be exactly six letters or digits, not followed by a seventh. It may come after
    /// /i/, after invite=, or after the label with an optional ASCII or full-width colon. The first
    /// match wins, so "/i/m4r8wn" gives "M4R8WN".
    /// </summary>
    [GeneratedRegex(@"(?:/i/|invite=|邀请码\s*[:：]?\s*)([A-Za-z0-9]{6})(?![A-Za-z0-9])")]
    private static partial Regex InviteRx();
}
