/*
 * Keeps one UI per Windows session by creating a named mutex whose name includes the session id,
 * plus a suffix for demo mode. TryAcquire reports whether this process created it. A later launch
 * that gets false can call PokeExisting to restore and bring forward another same-named process's
 * main window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace RalveMex;

/// <summary>
/// 关掉弹窗又启动一次时，悄悄把桌面里那一个叫出来；
/// 不再弹"应用已经在运行"。
/// </summary>
public static class SingleInstance
{
    static Mutex? _mutex;

    public static bool TryAcquire(bool demo = false)
    {
        var session = Process.GetCurrentProcess().SessionId;
        // Holding the mutex in a static field keeps it referenced for the whole process, so the
        // name stays claimed until exit.
        _mutex = new Mutex(true, $@"Local\RalveMex-ui-{session}{(demo ? "-demo" : "")}", out var created);
        return created;
    }

    public static void PokeExisting()
    {
        try
        {
            var me = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(me.ProcessName))
            {
                // Skips itself and any process without a main window, and stops at the first
                // window it acts on. Errors are swallowed.
                if (p.Id == me.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                ShowWindow(p.MainWindowHandle, SW_RESTORE);
                SetForegroundWindow(p.MainWindowHandle);
                return;
            }
        }
        catch { }
    }

    const int SW_RESTORE = 9;

    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
}
