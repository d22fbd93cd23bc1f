/*
 * Checks CliOptions.Parse on literal argument arrays: the defaults, every flag, hex or decimal
 * window handles, audio names, and bad input. Bad input must raise ArgumentException with a
 * message containing the given fragment.
 */
using JijianLuping.Core;
using JijianLuping.Core.Audio;
using JijianLuping.Core.Interop;
using Xunit;

namespace JijianLuping.Tests;

public class CliOptionsTests
{
    [Fact]
    public void Defaults_record_the_primary_monitor_for_ten_seconds_with_both_sources()
    {
        var o = CliOptions.Parse([]);
        // All defaults are compared at once as a tuple.
        Assert.Equal((30u, TimeSpan.FromSeconds(10), "out.mp4", AudioSources.SystemAndMicrophone, true, true),
                     (o.Fps, o.Duration, o.OutputPath, o.Audio, o.CaptureCursor, o.Analytics));
        Assert.Null(o.MonitorIndex);
        Assert.Null(o.WindowHandle);
        Assert.Null(o.Bitrate);
    }

    [Fact]
    public void Each_flag_sets_its_value_and_a_repeated_flag_wins()
    {
        // --fps appears twice and the later 60 wins; the upper-case .MP4 is accepted and kept as
        // written.
        var o = CliOptions.Parse(["--monitor", "1", "--region", "10,20,640,480", "--duration", "1.5",
            "--output", "clip.MP4", "--fps", "24", "--fps", "60", "--bitrate", "2000000", "--no-cursor",
            "--audio", "MIC", "--no-analytics", "--profile", "prof", "--list-monitors", "--list-windows", "-h"]);
        Assert.Equal(1, o.MonitorIndex);
        Assert.Equal(new CaptureRegion(10, 20, 640, 480), o.Region);
        Assert.Equal(TimeSpan.FromSeconds(1.5), o.Duration);
        Assert.Equal("clip.MP4", o.OutputPath);
        Assert.Equal(60u, o.Fps);
        Assert.Equal(2_000_000u, o.Bitrate);
        Assert.False(o.CaptureCursor);
        Assert.Equal(AudioSources.Microphone, o.Audio);
        Assert.False(o.Analytics);
        // The profile path is made absolute against the current directory.
        Assert.Equal(Path.GetFullPath("prof"), o.ProfileDirectory);
        Assert.True(o.ListMonitors && o.ListWindows && o.ShowHelp);
    }

    [Theory]
    [InlineData("0x1A2B", 0x1A2B)]
    [InlineData("6699", 6699)]
    public void Window_takes_hex_or_decimal(string value, long handle)
        => Assert.Equal((nint)handle, CliOptions.Parse(["--window", value]).WindowHandle);

    [Theory]
    [InlineData("system", (int)AudioSources.System)]
    [InlineData("both", (int)AudioSources.SystemAndMicrophone)]
    [InlineData("none", (int)AudioSources.None)]
    public void Audio_names_map_to_sources(string value, int expected)
        => Assert.Equal((AudioSources)expected, CliOptions.Parse(["--audio", value]).Audio);

    /// <summary>
    /// Each row gives the expected message fragment, then the arguments. -h does not stop parsing
    /// before --bogus, and --fps -1 fails as a format error, not a range error. A handle too large
    /// for 64 bits is also a format error. Out of range are 0 and 121 frames per second, a 99999
    /// bitrate, and durations of 0, NaN or 86401 seconds. --window cannot be combined with
    /// --monitor or --region.
    /// </summary>
    [Theory]
    [InlineData("未知参数", "--bogus")]
    [InlineData("未知参数", "-h", "--bogus")]
    [InlineData("缺少取值", "--fps")]
    [InlineData("格式不正确", "--fps", "abc")]
    [InlineData("格式不正确", "--fps", "-1")]
    [InlineData("格式不正确", "--window", "0x7FFFFFFFFFFFFFFFFF")]
    [InlineData("--fps 范围", "--fps", "0")]
    [InlineData("--fps 范围", "--fps", "121")]
    [InlineData("--bitrate 范围", "--bitrate", "99999")]
    [InlineData("--duration 范围", "--duration", "0")]
    [InlineData("--duration 范围", "--duration", "NaN")]
    [InlineData("--duration 范围", "--duration", "86401")]
    [InlineData("--audio 只能是", "--audio", "left")]
    [InlineData("--region 格式", "--region", "1,2,3")]
    [InlineData("目标编号无效", "--monitor", "-1")]
    [InlineData("目标编号无效", "--window", "0")]
    [InlineData("不能与", "--window", "0x10", "--monitor", "0")]
    [InlineData("不能与", "--window", "0x10", "--region", "0,0,100,100")]
    [InlineData(".mp4", "--output", "clip.avi")]
    public void Bad_arguments_are_refused_with_their_message(string message, params string[] args)
        => Assert.Contains(message, Assert.Throws<ArgumentException>(() => CliOptions.Parse(args)).Message);
}
