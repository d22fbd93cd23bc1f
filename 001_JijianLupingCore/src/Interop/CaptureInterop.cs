using Windows.Graphics.Capture;

namespace JijianLuping.Core.Interop;

// SKELETON: to be written (issue 4).
internal static class CaptureInterop
{
    public static IReadOnlyList<MonitorInfo> ListMonitors() => throw new NotImplementedException();
    public static GraphicsCaptureItem CreateItemForMonitor(nint monitor) => throw new NotImplementedException();
    public static GraphicsCaptureItem CreateItemForWindow(nint window) => throw new NotImplementedException();
}
