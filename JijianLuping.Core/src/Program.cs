/*
 * The command-line program's start. It parses the arguments with CliOptions, prints the usage or
 * the capture targets when asked, and otherwise records once: the services refresh the
 * installation's control and update policy first, a ban or a required update refuses to record,
 * and then a RecordingSession runs on the chosen monitor, region or window until the duration
 * ends or Ctrl+C asks it to stop. Exit codes: 0 done, 1 failure, 2 bad arguments, 3 refused.
 */
using JijianLuping.Core.Analytics;
using JijianLuping.Core.Interop;
using JijianLuping.Core.Recording;
using JijianLuping.Core.Services;
using Windows.Graphics.Capture;

namespace JijianLuping.Core;

/// <summary>
/// Main returns early for parse errors, help and the listing flags, before any services exist, so
/// those paths never touch the profile directory. Only the recording path creates AppServices. From
/// there, every exit runs the finally block, which stops the services, clears the static analytics
/// store and disposes them. That covers a refusal (3), a failure (1) and success (0). Ctrl+C is
/// tied to the session only while RunAsync is awaited.
/// </summary>
internal static class Program
{
    const string Usage = """
        极简录屏 命令行
        用法：JijianLuping.Core [选项]

          -h, --help            显示本说明
          --list-monitors       列出显示器及 --monitor 所用的编号
          --list-windows        列出可录制的窗口及 --window 所用的句柄
          --monitor N           录制第 N 个显示器（默认：主显示器）
          --window 句柄         录制一个窗口（0x 开头为十六进制），不能与 --monitor/--region 同用
          --region x,y,宽,高    只录所选显示器的一块区域（物理像素）
          --duration 秒         录制时长，0～86400（默认 10），可用 Ctrl+C 提前结束
          --output 文件.mp4     输出文件（默认 out.mp4）
          --fps N               帧率 1～120（默认 30）
          --bitrate bps         码率 100000～100000000（默认按画面大小估算）
          --no-cursor           不录鼠标指针（默认录制）
          --audio 音源          system/mic/both/none（默认 both）
          --analytics           发送匿名使用统计（默认）
          --no-analytics        不发送匿名使用统计
          --profile 目录        安装编号与服务状态的保存目录（默认：本地应用数据）

        退出码：0 完成，1 失败，2 参数错误，3 当前安装不能录制。

        """;

    public static async Task<int> Main(string[] args)
    {
        CliOptions opts;
        try
        {
            opts = CliOptions.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine("使用 --help 查看用法。");
            // A bad argument gets exit code 2 and skips every later step, including help, so "-h
            // --bogus" prints this error rather than the usage.
            return 2;
        }
        // Help is checked before the list flags, so "-h --list-monitors" prints only the usage.
        if (opts.ShowHelp)
        {
            Console.Out.Write(Usage);
            return 0;
        }
        if (opts.ListMonitors || opts.ListWindows)
        {
            try
            {
                if (opts.ListMonitors)
                {
                    var monitors = CaptureInterop.ListMonitors();
                    for (int i = 0; i < monitors.Count; i++)
                    {
                        var m = monitors[i];
                        // The printed number is the list index, which is the value --monitor
                        // expects.
                        Console.Out.WriteLine($"[{i}] {m.Width}×{m.Height} 位置 ({m.Left},{m.Top}){(m.IsPrimary ? " 主显示器" : "")}");
                    }
                }
                if (opts.ListWindows)
                {
                    foreach (var w in WindowInfo.List())
                        Console.Out.WriteLine($"0x{(long)w.Handle:X}  {w.Title}");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        var services = new AppServices(new ClientContext(opts.ProfileDirectory));
        try
        {
            // The store is assigned before Start, so Start can already use this run's analytics
            // store.
            AnalyticsClient.Store = services.Analytics;
            AnalyticsClient.Start(opts.Analytics);
            await services.RefreshAsync();
            // The reason is read after the refresh, so it reflects the current control and update
            // policy. A refusal still passes through the finally block below.
            if (services.StartBlockReason is { } reason)
            {
                Console.Error.WriteLine(reason);
                return 3;
            }
            GraphicsCaptureItem item;
            if (opts.WindowHandle is { } window)
            {
                item = CaptureInterop.CreateItemForWindow(window);
            }
            else
            {
                var monitors = CaptureInterop.ListMonitors();
                // An explicit index must be below the count, since Parse already rejects
                // negatives. With two monitors, "--monitor 2" throws ArgumentException, which the
                // outer catch reports with exit code 1, not 2. Without an index, the primary
                // monitor is used, else the first, else it throws.
                var monitor = opts.MonitorIndex is { } index
                    ? index < monitors.Count ? monitors[index] : throw new ArgumentException($"没有编号为 {index} 的显示器，请用 --list-monitors 查看。")
                    : monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault() ?? throw new InvalidOperationException("没有找到显示器。");
                item = CaptureInterop.CreateItemForMonitor(monitor.Handle);
            }
            var options = new RecordingOptions(item, opts.OutputPath, opts.Audio, opts.Fps, opts.Bitrate,
                                               opts.CaptureCursor, opts.Duration, opts.Region);
            using var session = new RecordingSession();
            // Setting e.Cancel keeps Ctrl+C from ending the process, so the handler only asks the
            // session to stop.
            ConsoleCancelEventHandler stop = (_, e) => { e.Cancel = true; session.Stop(); };
            Console.CancelKeyPress += stop;
            try
            {
                var result = await session.RunAsync(options, Console.Out);
                Console.Out.WriteLine($"已保存：{result.Path}");
                // The length is in bytes and is divided by 1024 twice, so 5,242,880 bytes prints
                // as 5.0.
                Console.Out.WriteLine($"大小：{new FileInfo(result.Path).Length / 1024.0 / 1024.0:F1} MB · 画面 {result.Width}×{result.Height}");
                Console.Out.WriteLine($"时长：{result.Duration:hh\\:mm\\:ss\\.fff} · 音频 {result.AudioDuration:hh\\:mm\\:ss\\.fff}");
                Console.Out.WriteLine($"帧数：{result.Frames} · 丢帧 {result.DroppedFrames}");
                Console.Out.WriteLine($"声音：{result.Audio}");
                if (!string.IsNullOrEmpty(result.Notice)) Console.Out.WriteLine($"提示：{result.Notice}");
            }
            finally
            {
                // The handler is removed before the session is disposed at the end of the outer
                // block, so a later Ctrl+C does not reach it.
                Console.CancelKeyPress -= stop;
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        finally
        {
            // The services are stopped before they are disposed.
            await services.StopAsync();
            // The static store is cleared only while it still holds this run's analytics, so a
            // store assigned elsewhere is left alone.
            if (AnalyticsClient.Store == services.Analytics) AnalyticsClient.Store = null;
            services.Dispose();
        }
    }
}
