/*
 * Turns launch-at-logon on or off through a value under the current user's Run key. The value runs
 * the current executable with --tray.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace RalveMex;

/// <summary>
/// 开机自动启动：当前用户的 Run 键。
/// </summary>
public static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RalveMex";

    public static bool Enabled
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RunKey);
                // Any non-empty string counts as enabled, whatever path it holds. A missing key,
                // missing value or read error gives false.
                return k?.GetValue(ValueName) is string s && s.Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool Set(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (k is null) return false;
            if (on)
            {
                var path = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (path.Length == 0) return false;
                // The path is quoted so a path with spaces stays one argument before --tray.
                k.SetValue(ValueName, "\"" + path + "\" --tray");
            }
            else
            {
                // Passing false makes deleting an already-absent value a no-op rather than an
                // error.
                k.DeleteValue(ValueName, false);
            }

            // Reads the value back, so true means the registry now matches the request.
            return Enabled == on;
        }
        catch
        {
            return false;
        }
    }
}
