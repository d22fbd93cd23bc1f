/*
 * Wraps user32 calls that act on a WPF window's native handle: setting display affinity, moving
 * and sizing it, and registering or removing global hotkeys.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace JijianLuping.Desktop;

internal static class NativeWindow
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")]
    internal static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    internal static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, uint flags);

    /// <summary>
    /// The handle is zero until the window's native source exists, so call this after creation; the
    /// returned bool reports success.
    /// </summary>
    internal static bool ExcludeFromCapture(Window window) =>
        SetWindowDisplayAffinity(new WindowInteropHelper(window).Handle, 0x00000011);

    internal static void Place(Window window, int x, int y, int w, int h) =>
        SetWindowPos(new WindowInteropHelper(window).Handle, 0, x, y, w, h, 0x0004 | 0x0010);
}
