/*
 * Lists monitors with user32 (bounds in physical pixels) and creates GraphicsCaptureItems for a
 * monitor or a window through the COM interface IGraphicsCaptureItemInterop, which the WinRT
 * projection does not expose.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using WinRT;

namespace JijianLuping.Core.Interop;

internal static class CaptureInterop
{
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, in Guid iid);
        nint CreateForMonitor(nint monitor, in Guid iid);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfoNative
    {
        public int Size;
        public int Left, Top, Right, Bottom;          // rcMonitor
        public int WorkLeft, WorkTop, WorkRight, WorkBottom;
        public uint Flags;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoNative info);
    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    private const uint MONITORINFOF_PRIMARY = 1;
    private static readonly nint PerMonitorAwareV2 = -4;
    /// <summary>IID of IGraphicsCaptureItem, the interface the created item is returned as.</summary>
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>
    /// Monitors in EnumDisplayMonitors order; the list index is what --monitor counts. The thread is
    /// made per-monitor DPI aware for the call, so a process without a DPI manifest also gets
    /// physical pixels.
    /// </summary>
    public static IReadOnlyList<MonitorInfo> ListMonitors()
    {
        var list = new List<MonitorInfo>();
        nint previous = SetThreadDpiAwarenessContext(PerMonitorAwareV2);
        try
        {
            EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
            {
                var info = new MonitorInfoNative { Size = Marshal.SizeOf<MonitorInfoNative>() };
                if (GetMonitorInfo(monitor, ref info))
                    list.Add(new MonitorInfo(list.Count, monitor, (info.Flags & MONITORINFOF_PRIMARY) != 0,
                        info.Left, info.Top, info.Right - info.Left, info.Bottom - info.Top));
                return true;
            }, 0);
        }
        finally { if (previous != 0) SetThreadDpiAwarenessContext(previous); }
        return list;
    }

    public static GraphicsCaptureItem CreateItemForMonitor(nint monitor) =>
        Wrap(Interop().CreateForMonitor(monitor, GraphicsCaptureItemIid));

    public static GraphicsCaptureItem CreateItemForWindow(nint window) =>
        Wrap(Interop().CreateForWindow(window, GraphicsCaptureItemIid));

    private static IGraphicsCaptureItemInterop Interop() => GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();

    /// <summary>
    /// FromAbi takes its own reference, so the one returned by the interop call is released here.
    /// </summary>
    private static GraphicsCaptureItem Wrap(nint item)
    {
        try { return GraphicsCaptureItem.FromAbi(item); }
        finally { Marshal.Release(item); }
    }
}
