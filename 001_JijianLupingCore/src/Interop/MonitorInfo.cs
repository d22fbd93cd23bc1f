namespace JijianLuping.Core.Interop;

// SKELETON: to be written (issue 4).
internal sealed record MonitorInfo(nint Handle, bool IsPrimary, int Left, int Top, int Width, int Height);
