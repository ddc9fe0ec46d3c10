using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RalveMex.Theme;

/// 系统标题栏跟着主题走深色 / 浅色。
public static class TitleBar
{
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    public static void Attach(Window w)
    {
        if (new WindowInteropHelper(w).Handle != IntPtr.Zero) Paint(w);
        else w.SourceInitialized += (_, _) => Paint(w);
    }

    internal static void Paint(Window w)
    {
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd == IntPtr.Zero) return;
            var dark = Themes.Dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        }
        catch { /* 老系统没有这个属性：标题栏保持原样 */ }
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
}
