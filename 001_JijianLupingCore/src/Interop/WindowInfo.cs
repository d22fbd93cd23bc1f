namespace JijianLuping.Core.Interop;

// SKELETON: to be written (issue 4).
internal sealed record WindowInfo(nint Handle, string Title)
{
    public static IReadOnlyList<WindowInfo> List() => throw new NotImplementedException();
}
