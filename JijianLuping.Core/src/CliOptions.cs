/*
 * Turns command-line arguments into an immutable CliOptions record. It starts from the property
 * defaults and replaces one property per recognised flag with a `with` copy. The array is read
 * once, from left to right, and a flag that takes a value consumes the argument after it.
 * Number-format and overflow errors are rethrown as ArgumentException. Range and combination
 * checks run only after every argument has been read, so every rejection reaches the caller as
 * ArgumentException.
 */
namespace JijianLuping.Core;

using JijianLuping.Core.Audio;
using JijianLuping.Core.Interop;
using System.Globalization;
using System.IO;

/// <summary>录制参数。</summary>
internal sealed record CliOptions
{
    public bool ShowHelp { get; init; }
    public bool ListMonitors { get; init; }
    public bool ListWindows { get; init; }
    public int? MonitorIndex { get; init; }
    public nint? WindowHandle { get; init; }
    public CaptureRegion? Region { get; init; }
    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(10);
    public string OutputPath { get; init; } = "out.mp4";
    public uint Fps { get; init; } = 30;
    /// <summary>
    /// Null means no bitrate was given, and the range check below skips it.
    /// </summary>
    public uint? Bitrate { get; init; }
    public bool CaptureCursor { get; init; } = true;
    public AudioSources Audio { get; init; } = AudioSources.SystemAndMicrophone;
    /// <summary>本次录制是否参与匿名使用统计（默认开启）。</summary>
    public bool Analytics { get; init; } = true;
    /// <summary>覆盖所用的配置文件目录。</summary>
    public string? ProfileDirectory { get; init; }

    /// <summary>
    /// A repeated flag overwrites the earlier value, so "--fps 24 --fps 60" gives 60. Help and list
    /// flags do not stop parsing, so an unknown argument after -h still throws.
    /// </summary>
    public static CliOptions Parse(string[] args)
    {
        var opts = new CliOptions();
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Advances the shared loop index past the consumed value so the loop never reads
                // that value as a flag. Throws when the flag is the last argument.
                string Next(string name)
                {
                    if (i + 1 >= args.Length) throw new ArgumentException($"{name} 后面缺少取值。");
                    return args[++i];
                }
                switch (args[i])
                {
                    case "-h" or "--help": opts = opts with { ShowHelp = true }; break;
                    case "--list-monitors": opts = opts with { ListMonitors = true }; break;
                    case "--list-windows": opts = opts with { ListWindows = true }; break;
                    case "--no-cursor": opts = opts with { CaptureCursor = false }; break;
                    case "--no-analytics": opts = opts with { Analytics = false }; break;
                    case "--analytics": opts = opts with { Analytics = true }; break;
                    case "--audio":
                        // The value is lower-cased with invariant rules, so "MIC" and "Both" are
                        // accepted.
                        opts = opts with { Audio = Next("--audio").ToLowerInvariant() switch
                        {
                            "system" or "sys" => AudioSources.System,
                            "mic" => AudioSources.Microphone,
                            "all" or "both" => AudioSources.SystemAndMicrophone,
                            "off" or "none" => AudioSources.None,
                            _ => throw new ArgumentException("--audio 只能是 system/mic/both/none。")
                        } };
                        break;
                    case "--monitor":
                        opts = opts with { MonitorIndex = int.Parse(Next("--monitor"), CultureInfo.InvariantCulture) };
                        break;
                    case "--window":
                        // Takes either 0x-prefixed hexadecimal ("0x1A2B" gives 6699) or decimal.
                        // The checked cast throws OverflowException when the long does not fit
                        // nint, and the catch below reports that.
                        var hex = Next("--window");
                        opts = opts with {
                            WindowHandle = checked((nint)(hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                                ? long.Parse(hex[2..], NumberStyles.HexNumber)
                                : long.Parse(hex, CultureInfo.InvariantCulture))) };
                        break;
                    case "--region":
                        // Expects exactly four comma-separated integers, for example
                        // "0,0,1280,720". The values themselves are not range-checked here.
                        var n = Next("--region").Split(',').Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                        if (n.Length != 4) throw new ArgumentException("--region 格式为 x,y,宽,高（相对于所选显示器的物理像素）。");
                        opts = opts with { Region = new CaptureRegion(n[0], n[1], n[2], n[3]) };
                        break;
                    case "--profile":
                        // Resolved to an absolute path against the current directory at parse
                        // time.
                        opts = opts with { ProfileDirectory = Path.GetFullPath(Next("--profile")) };
                        break;
                    case "--output":
                        opts = opts with { OutputPath = Next("--output") };
                        break;
                    case "--fps":
                        opts = opts with { Fps = uint.Parse(Next("--fps"), CultureInfo.InvariantCulture) };
                        break;
                    case "--bitrate":
                        opts = opts with { Bitrate = uint.Parse(Next("--bitrate"), CultureInfo.InvariantCulture) };
                        break;
                    case "--duration":
                        // Invariant culture means the decimal separator is always '.', so "1.5"
                        // gives 1.5 seconds. NaN, infinity, zero, negative values and anything
                        // over one day are rejected.
                        double sec = double.Parse(Next("--duration"), CultureInfo.InvariantCulture);
                        if (!double.IsFinite(sec) || sec <= 0 || sec > 86400) throw new ArgumentException("--duration 范围为 0～86400 秒（不含 0）。");
                        opts = opts with { Duration = TimeSpan.FromSeconds(sec) };
                        break;
                    default:
                        throw new ArgumentException($"未知参数「{args[i]}」。");
                }
            }
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            // Keeps the original exception as the inner exception.
            throw new ArgumentException("数值参数格式不正确或超出范围。", ex);
        }
        // This check also covers the default of 30. Negative input never gets here, because
        // uint.Parse already fails on it.
        if (opts.Fps is < 1 or > 120) throw new ArgumentException("--fps 范围为 1～120。");
        // Checked only when a bitrate was supplied.
        if (opts.Bitrate is { } b and (< 100_000 or > 100_000_000)) throw new ArgumentException("--bitrate 范围为 100000～100000000。");
        // Null passes, so only an explicit negative monitor or a zero handle is rejected.
        if (opts.MonitorIndex is < 0 || opts.WindowHandle is 0) throw new ArgumentException("目标编号无效。");
        // A window target excludes monitor and region, but monitor plus region is allowed.
        if (opts.WindowHandle is not null && (opts.MonitorIndex is not null || opts.Region is not null))
            throw new ArgumentException("--window 不能与 --monitor/--region 同时使用。");
        // The extension match ignores case, so "clip.MP4" passes.
        if (string.IsNullOrWhiteSpace(opts.OutputPath) || !opts.OutputPath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("输出文件必须是 .mp4。");
        return opts;
    }
}
