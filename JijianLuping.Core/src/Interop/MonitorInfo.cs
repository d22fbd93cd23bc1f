/*
 * One monitor as listed by CaptureInterop.ListMonitors: its handle, whether it is the primary one,
 * and its bounds in physical pixels. ToString is the text shown in the monitor combo box.
 */
namespace JijianLuping.Core.Interop;

/// <param name="Index">Position in ListMonitors, which is also what --monitor takes.</param>
internal sealed record MonitorInfo(int Index, nint Handle, bool IsPrimary, int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// Numbers start at 1 for people, so index 0 reads "显示器 1 · 1920×1080（主显示器）".
    /// </summary>
    public override string ToString() => $"显示器 {Index + 1} · {Width}×{Height}{(IsPrimary ? "（主显示器）" : "")}";
}
