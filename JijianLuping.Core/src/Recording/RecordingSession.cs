/*
 * Runs one recording. It checks that capture is supported, creates a Direct3D device, and starts
 * the monitor capture and the audio pipeline on a shared clock. It then picks a bitrate and lets
 * Mp4Recorder run until a stop request, the capture ending, or the duration limit. Pause, Resume
 * and Stop act on that shared clock, and Stop also cancels the token the recorder watches. The
 * result gathers the recorder's counts, the dropped frames and a notice built from capture,
 * graphics-fallback and audio warnings.
 */
using JijianLuping.Core.Analytics;
using JijianLuping.Core.Audio;
using JijianLuping.Core.Capture;
using JijianLuping.Core.Interop;
using JijianLuping.Core.Output;
using System.Linq;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace JijianLuping.Core.Recording;

/// <summary>
/// 一次录制会话：把捕获、音频、编码串起来，负责从开始到收尾的全过程。
///
/// 一个实例只录一次。Ctrl+C 或调用 <see cref="Stop"/> 都是“请求停止”，具体在哪个音视频对齐位置
/// 收尾见 <see cref="RecordingClock.Stop"/> —— 也就是说 stopped_at 可能早于用户按下 Ctrl+C 的时刻，
/// 以保证两条轨长度相等。
/// </summary>
internal sealed class RecordingSession : IDisposable
{
    /// <summary>外部（控制台 Ctrl+C 处理函数、未来的 GUI）通过它请求停止；本类拥有它的生命周期。</summary>
    private readonly CancellationTokenSource _stop = new();

    private bool _started;
    /// <summary>
    /// Stays null until the audio pipeline has started, so AudioStatus reports an empty list before
    /// that or if Start throws.
    /// </summary>
    private AudioPipeline? _audio;

    /// <summary>录制时钟；音视频共用。</summary>
    public RecordingClock Clock { get; } = new RecordingClock(null);

    /// <summary>各音频源的最新状态；对外快照，不持有锁。无音频录制且开始录制前为空列表。</summary>
    public IReadOnlyList<AudioInputStatus> AudioStatus => Volatile.Read(ref _audio)?.Status
                                                          ?? Array.Empty<AudioInputStatus>();

    /// <summary>暂停录制；只有录制已经开始（有原点）且未停止时有效。</summary>
    public void Pause()
    {
        // A pause is ignored before the clock has an origin, so pressing pause before the first
        // sample changes nothing.
        if (!Clock.IsPaused && Clock.HasOrigin && !Clock.IsStopped)
        {
            Clock.Pause();
            AnalyticsClient.Track("recording_pause", "recording");
        }
    }

    /// <summary>继续录制；暂停中且未停止时有效。</summary>
    public void Resume()
    {
        if (Clock.IsPaused && !Clock.IsStopped)
        {
            Clock.Resume();
            AnalyticsClient.Track("recording_resume", "recording");
        }
    }

    /// <summary>请求停止。</summary>
    public void Stop()
    {
        // The clock is stopped before the token is cancelled, so the stop position is already
        // fixed when the recorder sees cancellation.
        Clock.Stop();
        _stop.Cancel();
    }

    /// <summary>录制全过程；返回成功收尾后的结果摘要。失败抛异常。</summary>
    public async Task<RecordingResult> RunAsync(RecordingOptions options, TextWriter log)
    {
        // The flag is set before the support check, so a session that failed that check still
        // cannot run again.
        if (_started)
        {
            throw new InvalidOperationException("一次会话只能录制一次。");
        }

        _started = true;

        if (!GraphicsCaptureSession.IsSupported())
        {
            throw new InvalidOperationException("需要支持录屏的 Windows 10 2004 或更新系统。");
        }

        using IDirect3DDevice device = Direct3DInterop.CreateDevice(out bool warp);
        using var capture  = new MonitorCapture(device, options.Item, options.CaptureCursor, options.Fps);
        using var audio    = new AudioPipeline(Clock, options.Audio, options.SystemDeviceId, options.MicrophoneDeviceId);
        audio.Start(log);
        // Published with a volatile write because AudioStatus may be read from another thread
        // while recording.
        Volatile.Write(ref _audio, audio);

        // A region's size overrides the captured size. For example, 1920×1080 at 30 fps gives
        // 1920×1080×30×0.12 = 7,464,960 bps, inside the 500 kbps to 80 Mbps clamp. The double
        // multiply avoids integer overflow.
        var bitrate = options.Bitrate ?? (uint)Math.Clamp(
            (options.Region is { } r ? r.Width : capture.Size.Width) *
            (double)(options.Region is { } r2 ? r2.Height : capture.Size.Height) * options.Fps * 0.12,
            500_000, 80_000_000);

        // A null duration becomes TimeSpan.MaxValue, so only a stop request or the capture ending
        // finishes the recording.
        var recorder = new Mp4Recorder(capture, audio, Clock, options.Duration ?? TimeSpan.MaxValue,
                                       _stop.Token, options.Region);
        bool success = false;
        AnalyticsClient.Track("recording_start", "recording",
            new Dictionary<string, object?> { ["audioSource"] = options.Audio.ToString(),
                ["quality"] = $"{recorder.Width}x{recorder.Height}@{options.Fps}" });
        try
        {
            await recorder.RecordAsync(options.OutputPath, options.Fps, bitrate).ConfigureAwait(false);

            // Set only after RecordAsync returns normally, so the finish event reports false
            // whenever recording throws.
            success = true;

            // 组一句收尾说明：WARP 降级 + 捕获意外结束 + 音频降级，任意组合都行
            string? notice = capture.StopReason;
            if (warp)
            {
                // Where drops a null StopReason, so no empty first line appears in the notice.
                notice = string.Join("\n", new[] { notice, "正在使用软件图形设备，较高画质可能影响性能。" }.Where(x => x is not null));
            }

            string? audioWarn = audio.Warnings;
            if (audioWarn is { Length: > 0 })
            {
                notice = string.Join("\n", new[] { notice, audioWarn }.Where(x => x is not null));
            }

            return new RecordingResult(
                     Path.GetFullPath(options.OutputPath),
                     recorder.ActualDuration,
                     recorder.AudioDuration,
                     recorder.EncodedFrames,
                     capture.DroppedFrames,
                     recorder.Width, recorder.Height,
                     audio.Describe(),
                     notice ?? "");
        }
        finally
        {
            // Runs even on failure. A user stop takes precedence over a capture stop reason, and
            // "duration" is reported only when neither applies.
            AnalyticsClient.Track("recording_finish", "recording",
                new Dictionary<string, object?> { ["succeeded"] = success,
                    ["durationSeconds"] = (long)recorder.ActualDuration.TotalSeconds,
                    ["encodedFrames"] = recorder.EncodedFrames,
                    ["usedWarp"] = warp,
                    ["stopReason"] = _stop.IsCancellationRequested ? "user_stop"
                                        : capture.StopReason is not null ? "source_closed" : "duration" });
        }
    }

    /// <summary>
    /// Requests a stop, then releases the token source.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _stop.Dispose();
    }
}
