/*
 * Stores UI preferences as JSON in ui.json under the user's roaming ApplicationData folder. The
 * first read of Current loads the file once and caches the result. FirstRun is set only when the
 * file does not exist. ApplyFirstRunDefaults reads FirstRun before touching Current, so Current
 * must already have been read or it does nothing. UsdText formats cent amounts as text.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveMex;

public sealed class UiSettings
{
    private static UiSettings? _current;

    [JsonPropertyName("close_to_tray")] public bool CloseToTray { get; set; } = true;
    [JsonPropertyName("close_tip_seen")] public bool CloseTipSeen { get; set; }
    [JsonPropertyName("autostart")] public bool Autostart { get; set; } = true;
    [JsonPropertyName("sound")] public bool Sound { get; set; } = true;
    [JsonPropertyName("theme")] public string Theme { get; set; } = "system";
    [JsonPropertyName("protect_on_notice_seen")] public bool ProtectOnNoticeSeen { get; set; }

    [JsonPropertyName("friend_invite")] public string? FriendInvite { get; set; }

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalveMex");
    static string FilePath => Path.Combine(Dir, "ui.json");

    public static UiSettings Current => _current ??= Load();

    /// <summary>曾经没有 ui.json —— 这台电脑第一次用昆仑</summary>
    public static bool FirstRun { get; private set; }

    static UiSettings Load()
    {
        try
        {
            // A file holding JSON null yields defaults. Properties missing from the file keep
            // their initializer values.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        // An unreadable ui.json is not a first run: the autostart choice in it stays untouched.
        catch { return new UiSettings(); }
        // Reached only when the file is absent.
        FirstRun = true;
        return new UiSettings();
    }

    /// <summary>
    /// 第一次打开时写一遍这些设置。
    /// </summary>
    public static void ApplyFirstRunDefaults()
    {
        if (!FirstRun) return;

        // Autostart defaults to true, so a fresh install registers itself to start at logon.
        if (Current.Autostart)
            // 登录时也要起得来，所以写进 HKCU
            Startup.Set(true);

        // Writing the file means the next launch loads it and is not a first run.
        Current.Save();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Writes to a temp file and then replaces ui.json, so an interrupted write does not
            // leave a truncated ui.json. On failure the settings live only in memory.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }
}

/// <summary>
/// 金额格式，金额以分为单位。
/// </summary>
public static class UsdText
{
    public const string Unit = "美元";

    const string Minus = "−"; // U+2212

    public static string Bare(long cents)
    {
        // Example: -12345 gives abs 12345, then 123.45, then "$123.45", and the result is the
        // minus sign plus "$123.45". InvariantCulture keeps "1,234.56"-style separators on every
        // locale.
        var abs = cents < 0 ? -cents : cents;
        var s = "$" + (abs / 100m).ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture);
        return cents < 0 ? Minus + s : s;
    }

    public static string Of(long cents) => Bare(cents) + " " + Unit;
    public static string PerMonth(long cents) => Of(cents) + " / 月";
}
