/*
 * Checks a user-given recording path, then hands the file to the Windows shell, either opening it
 * in its associated player or showing it selected in its Explorer folder. Both public actions go
 * through RequireFile, which runs NormalizePath and then an existence check, so the shell only
 * ever receives a full, checked path. OpenLocation wraps its two shell calls in COM initialization
 * and the matching cleanup.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace JijianLuping.Desktop;

internal static class RecordingFileActions
{
    [DllImport("ole32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CoInitializeEx(nint reserved, uint flags);
    [DllImport("ole32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void CoUninitialize();
    [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int SHParseDisplayName(string name, nint bindContext, out nint item, uint attributes, out uint actualAttributes);
    [DllImport("shell32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int SHOpenFolderAndSelectItems(nint item, uint count, nint children, uint flags);

    internal static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("请选择一个录像文件。", nameof(path));
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("此功能需要 Windows。");
        string raw = path.Replace('/', '\\');
        // Relative paths and drive-relative forms such as C:a.mp4 are not drive-absolute, so the
        // check below rejects them.
        bool driveAbsolute = raw.Length >= 3 && char.IsAsciiLetter(raw[0]) && raw[1] == ':' && raw[2] == '\\';
        bool unc = raw.StartsWith(@"\\", StringComparison.Ordinal);
        // The colon search starts past the drive colon, so a path such as C:\v\a.mp4:s is
        // rejected.
        if ((!driveAbsolute && !unc) || raw.StartsWith(@"\\?\", StringComparison.Ordinal) || raw.StartsWith(@"\\.\", StringComparison.Ordinal) || raw.Any(c => c < ' ' || "\"<>|?*".Contains(c)) || raw.IndexOf(':', driveAbsolute ? 2 : 0) >= 0)
            throw new ArgumentException("请使用完整的 Windows 文件路径，不支持网址、设备路径或附加数据流。", nameof(path));
        string full = Path.GetFullPath(raw);
        string[] parts = full.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // A UNC path needs a server, a share and a file name, so \\srv\share splits into only two
        // parts and fails.
        if (!Path.IsPathFullyQualified(full) || string.IsNullOrEmpty(Path.GetFileName(full)) || (unc && parts.Length < 3)) throw new ArgumentException("请指定录像文件，不能只指定磁盘或共享文件夹。", nameof(path));
        // Only the drive segment is skipped, so for UNC paths the server and share names are
        // checked like any other part.
        foreach (string part in parts.Skip(driveAbsolute ? 1 : 0))
        {
            string stem = part.Split('.')[0].ToUpperInvariant();
            // The stem ends at the first dot, so con.mp4 and COM1.tar.gz both count as reserved.
            // COM and LPT match only with one trailing digit from 1 to 9 or a superscript one, two
            // or three.
            bool reserved = stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" || ((stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem.Length == 4 && stem[3] is >= '1' and <= '9' or '\u00b2' or '\u00b3' or '\u00b9');
            if (part.EndsWith(' ') || part.EndsWith('.') || reserved) throw new ArgumentException("文件路径包含 Windows 不支持的名称或结尾字符。", nameof(path));
        }
        return full;
    }

    internal static string RequireFile(string path)
    {
        string full = NormalizePath(path);
        if (!File.Exists(full)) throw new FileNotFoundException("找不到录像文件，可能已移动、删除或当前无法访问。", full);
        return full;
    }

    public static void OpenExternal(string path)
    {
        string full = RequireFile(path);
        string extension = Path.GetExtension(full).ToLowerInvariant();
        if (extension is not (".mp4" or ".m4v" or ".mov" or ".avi" or ".wmv" or ".mkv" or ".webm")) throw new ArgumentException("外部播放器仅支持打开视频文件。", nameof(path));
        // Shell execution opens the file with its associated program. The returned Process, which
        // may be null, is only disposed.
        using var _ = Process.Start(new ProcessStartInfo { FileName = full, UseShellExecute = true, Verb = "open", WorkingDirectory = Path.GetDirectoryName(full)! });
    }

    public static void OpenLocation(string path)
    {
        string full = RequireFile(path);
        int init = CoInitializeEx(0, 0);
        // Negative results are thrown, except for one specific code that lets the shell calls run
        // anyway.
        if (init < 0 && init != unchecked((int)0x80010106)) Marshal.ThrowExceptionForHR(init);
        nint item = 0;
        try
        {
            Marshal.ThrowExceptionForHR(SHParseDisplayName(full, 0, out item, 0, out _));
            Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(item, 0, 0, 0));
        }
        finally
        {
            // The COM-allocated item from SHParseDisplayName is freed even when opening the folder
            // throws.
            if (item != 0) Marshal.FreeCoTaskMem(item);
            // Cleanup runs only after a non-negative initialization, so nothing is undone after
            // the tolerated failure code.
            if (init >= 0) CoUninitialize();
        }
    }
}
