/*
 * One top-level window that can be recorded, and List, which enumerates them with user32 and
 * dwmapi: visible, not minimized, with a title, not cloaked and not a tool window.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace JijianLuping.Core.Interop;

internal sealed record WindowInfo(nint Handle, string Title)
{
    private delegate bool EnumWindowsProc(nint hwnd, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc proc, nint data);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    private static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    private const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80, DWMWA_CLOAKED = 14;

    /// <summary>
    /// Windows in z-order, topmost first. Minimized windows are left out because they deliver no
    /// frames; cloaked ones are, for example, apps suspended on another virtual desktop.
    /// </summary>
    public static IReadOnlyList<WindowInfo> List()
    {
        var list = new List<WindowInfo>();
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd) || IsIconic(hwnd) || (GetWindowLong(hwnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0)
                return true;
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;
            int length = GetWindowTextLength(hwnd);
            if (length == 0) return true;
            var title = new StringBuilder(length + 1);
            if (GetWindowText(hwnd, title, title.Capacity) > 0) list.Add(new WindowInfo(hwnd, title.ToString()));
            return true;
        }, 0);
        return list;
    }
}
