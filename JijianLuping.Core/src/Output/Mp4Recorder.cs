/*
 * Records a cropped monitor region, with optional PCM audio, into an H.264/AAC MP4 by feeding
 * samples to a MediaStreamSource that MediaTranscoder pulls from. RecordAsync builds the source
 * and encoding profile, then starts capture and a watchdog. The watchdog, a caller cancel or a
 * capture loss calls Stop. After Stop, each sample request ends its stream cleanly: video repeats
 * its last frame up to the time limit, and audio drains what is left. The sample handlers,
 * watchdog and cleanup share _latest, _lastPts, _failure, _videoEnded and the clock. Cleanup takes
 * both gates before it disposes any surfaces.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using JijianLuping.Core.Audio;
using JijianLuping.Core.Capture;
using JijianLuping.Core.Interop;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage.Streams;

namespace JijianLuping.Core.Output;

internal sealed class Mp4Recorder
{
    private readonly MonitorCapture _capture;
    private readonly AudioPipeline? _audio;
    private readonly RecordingClock _clock;
    private readonly TimeSpan _duration;
    private readonly CancellationToken _token;
    /// <summary>
    /// Each gate lets only one request per stream run at a time. Cleanup acquires both, so no fill
    /// method is still touching surfaces when they are disposed.
    /// </summary>
    private readonly SemaphoreSlim _videoGate = new(1, 1), _audioGate = new(1, 1);
    /// <summary>
    /// Surfaces handed to the encoder, keyed by frame id. Each one is disposed when its sample's
    /// Processed fires, or else during cleanup.
    /// </summary>
    private readonly ConcurrentDictionary<long, OwnedSurface> _inFlight = new();
    private readonly CaptureRegion _region;
    /// <summary>
    /// Most recent cropped copy. It is re-emitted with a fresh timestamp when capture yields no new
    /// frame.
    /// </summary>
    private OwnedSurface? _latest;
    private Exception? _failure;
    private volatile bool _videoEnded;
    /// <summary>
    /// Starting at -1 tick lets a first frame stamped exactly zero pass the strictly-later check.
    /// </summary>
    private TimeSpan _frameDuration, _lastPts = TimeSpan.FromTicks(-1);
    private long _encodedFrames, _audioChunks, _actualTicks, _audioTicks;

    public long EncodedFrames => Interlocked.Read(ref _encodedFrames);
    public long AudioChunks => Interlocked.Read(ref _audioChunks);
    public TimeSpan ActualDuration => TimeSpan.FromTicks(Interlocked.Read(ref _actualTicks));
    public TimeSpan AudioDuration => TimeSpan.FromTicks(Interlocked.Read(ref _audioTicks));
    public string? PartialPath { get; private set; }

    public Mp4Recorder(MonitorCapture capture, AudioPipeline? audio, RecordingClock clock,
        TimeSpan duration, CancellationToken token, CaptureRegion? region = null)
    {
        // A pipeline with no sources counts as no audio, so neither an audio stream nor an AAC
        // track is created.
        _capture = capture; _audio = audio?.HasAnySource == true ? audio : null;
        _clock = clock; _duration = duration; _token = token;
        // With no region given, the whole monitor is recorded; Validate then checks the region
        // against the capture size.
        _region = region ?? new(0, 0, capture.Size.Width, capture.Size.Height);
        _region.Validate(capture.Size.Width, capture.Size.Height);
        if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
    }

    // ---------------- 公开入口 ----------------

    public int Width => _region.Width & ~1;  // H.264 出于 YUV420 子采样需要偶数尺寸
    /// <summary>
    /// Example: a 1365×767 region encodes at 1364×766.
    /// </summary>
    public int Height => _region.Height & ~1;

    public async Task RecordAsync(string outputPath, uint fps, uint bitrate)
    {
        if (fps is < 1 or > 120 || bitrate < 100_000) throw new ArgumentException("帧率或码率超出支持范围。");
        outputPath = Path.GetFullPath(outputPath);
        if (File.Exists(outputPath)) throw new IOException("输出文件已存在，请换一个文件名。");
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // The random suffix keeps concurrent or repeated runs apart. This file is kept and named
        // in the error if the run fails.
        PartialPath = outputPath + $".partial-{Guid.NewGuid():N}.mp4";
        // Integer tick division truncates: at 30 fps each frame lasts 333,333 ticks.
        _frameDuration = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / fps);

        var video = new VideoStreamDescriptor(
            VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)Width, (uint)Height));
        video.EncodingProperties.FrameRate.Numerator = fps;
        video.EncodingProperties.FrameRate.Denominator = 1;
        // 48 kHz stereo 16-bit PCM gives 4 bytes per audio frame, which FillAudioAsync relies on
        // when it computes sample durations.
        var source = _audio is null ? new(video)
            : new MediaStreamSource(video, new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(48000, 2, 16)));
        // With no read-ahead buffering, requests follow live capture instead of waiting to fill a
        // buffer.
        source.BufferTime = TimeSpan.Zero;
        source.Starting += OnStarting;
        source.SampleRequested += OnSampleRequested;

        // HD1080p only seeds the profile; size, bitrate, frame rate and aspect ratio are all
        // overwritten below.
        MediaEncodingProfile profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Video!.Width = (uint)Width; profile.Video.Height = (uint)Height;
        profile.Video.Bitrate = bitrate;
        profile.Video.FrameRate.Numerator = fps; profile.Video.FrameRate.Denominator = 1;
        profile.Video.PixelAspectRatio.Numerator = profile.Video.PixelAspectRatio.Denominator = 1;
        profile.Audio = _audio is null ? null : AudioEncodingProperties.CreateAac(48000, 2, 192_000);

        // A caller cancel stops capture so the streams end gracefully. Only the watchdog fires
        // abort, which abandons the transcoder awaits.
        using var registration = _token.Register(Stop);
        using var abort = new CancellationTokenSource();
        using var watchdog = new CancellationTokenSource();
        Task? watch = null;
        bool completed = false;
        try
        {
            using (var stream = new FileStream(PartialPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
            using (var output = stream.AsRandomAccessStream())
            {
                _token.ThrowIfCancellationRequested();
                _capture.Start();
                watch = WatchAsync(watchdog.Token, abort);
                // Both awaits observe abort, so an encoder that never finishes is left behind once
                // the watchdog gives up.
                var result = await new MediaTranscoder { HardwareAccelerationEnabled = true }
                    .PrepareMediaStreamSourceTranscodeAsync(source, output, profile).AsTask(abort.Token).ConfigureAwait(false);
                if (!result.CanTranscode) throw new InvalidOperationException($"编码器无法启动：{result.FailureReason}");
                await result.TranscodeAsync().AsTask(abort.Token).ConfigureAwait(false);
                // A failure recorded by a handler or the watchdog outranks a transcode that
                // appears to have completed.
                if (_failure is not null)
                    throw new InvalidOperationException("录制中断：" + _failure.Message, _failure);
                if (EncodedFrames == 0)
                    throw new InvalidOperationException("没有采集到画面。请确认桌面已解锁且目标窗口未最小化。");
                // Flushing to disk before the rename means the final path never names a
                // half-written file.
                stream.Flush(true);
            }
            File.Move(PartialPath, outputPath);
            PartialPath = null;
            completed = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_token.IsCancellationRequested)
        {
            // Any error except a cancellation caused by the caller's token arrives here. The
            // message prefers the recorded failure over the exception that surfaced it.
            throw new IOException((_failure?.Message ?? ex.Message) + "\n未完成的文件保留在：" + PartialPath, ex);
        }
        finally
        {
            // Order matters: stop capture, end the watchdog, detach the handlers, flag video as
            // ended, then take both gates before disposing surfaces.
            Stop();
            watchdog.Cancel();
            if (watch is not null) await watch.ConfigureAwait(false);
            source.SampleRequested -= OnSampleRequested;
            source.Starting -= OnStarting;
            _videoEnded = true;
            await _videoGate.WaitAsync().ConfigureAwait(false);
            await _audioGate.WaitAsync().ConfigureAwait(false);
            _latest?.Dispose(); _latest = null;
            // These are surfaces whose Processed event never fired.
            foreach (long key in _inFlight.Keys) if (_inFlight.TryRemove(key, out var surface)) surface.Dispose();
            _audioGate.Release(); _videoGate.Release();
            // Only an empty partial file is removed; one that holds data is kept for recovery.
            if (!completed && PartialPath is not null && File.Exists(PartialPath) && new FileInfo(PartialPath).Length == 0)
                File.Delete(PartialPath);
        }
    }

    // ---------------- 生命周期 ----------------

    private void Stop()
    {
        _clock.Stop();
        _capture.Stop();
    }

    /// <summary>
    /// The stream end time is elapsed time capped at the limit: 12 s elapsed with a 10 s limit
    /// gives 10 s.
    /// </summary>
    private TimeSpan Limit => _clock.Elapsed < _duration ? _clock.Elapsed : _duration;

    private static void OnStarting(MediaStreamSource sender, MediaStreamSourceStartingEventArgs args)
        => args.Request.SetActualStartPosition(TimeSpan.Zero);

    /// <summary>
    /// Polls every 50 ms until cleanup cancels the token.
    /// </summary>
    private async Task WatchAsync(CancellationToken token, CancellationTokenSource abort)
    {
        var started = Stopwatch.StartNew();
        long stoppingAt = -1;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // No frame has set the clock origin within ten seconds of starting.
                if (!_clock.HasOrigin && started.Elapsed > TimeSpan.FromSeconds(10))
                {
                    _failure = new TimeoutException("十秒内没有获得画面，请解锁桌面并恢复目标窗口。");
                    Stop();
                }
                if (_clock.Elapsed >= _duration || _capture.IsStopped) Stop();
                if (_clock.IsStopped)
                {
                    // Once stopped, the encoder gets 15 seconds to finish before abort is fired.
                    if (stoppingAt < 0) stoppingAt = started.ElapsedMilliseconds;
                    if (started.ElapsedMilliseconds - stoppingAt > 15_000)
                    {
                        _failure ??= new TimeoutException("编码器未能及时收尾。");
                        abort.Cancel(); return;
                    }
                }
                await Task.Delay(50, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    // ---------------- 视频 ----------------

    private async void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        var request = args.Request;
        // The deferral keeps the request open across the awaits; it is completed in finally.
        var deferral = request.GetDeferral();
        bool audio = request.StreamDescriptor is AudioStreamDescriptor;
        var gate = audio ? _audioGate : _videoGate;
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (audio) await FillAudioAsync(request).ConfigureAwait(false);
            else await FillVideoAsync(request).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The first error wins; later ones keep the recorded failure.
            Interlocked.CompareExchange(ref _failure, ex, null);
            // Stopping and flagging video as ended makes later requests finish both streams
            // instead of waiting.
            Stop(); _videoEnded = true;
            // NotifyError can itself throw once the source is torn down, so that is ignored.
            try { sender.NotifyError(MediaStreamSourceErrorStatus.Other); } catch { }
        }
        finally { gate.Release(); deferral.Complete(); }
    }

    private async Task FillVideoAsync(MediaStreamSourceSampleRequest request)
    {
        for (; ; )
        {
            // After Stop, one padding sample runs from Limit minus a frame up to Limit. Example:
            // Limit 10 s, last pts 9.9 s at 30 fps gives a sample at 9.9666667 s lasting 333,333
            // ticks. Otherwise the request is left without a sample, which ends the video stream.
            if (_clock.IsStopped)
            {
                var target = Limit;
                var pad = target - _frameDuration;
                if (_latest is not null && pad > _lastPts) EmitVideo(request, pad, target - pad);
                else { Interlocked.Exchange(ref _actualTicks, Math.Max(0, target.Ticks)); _videoEnded = true; }
                return;
            }
            // frame is null when nothing arrives within the wait.
            using var frame = await _capture.NextFrameAsync(_token, 150).ConfigureAwait(false);
            // Capture loss switches to the stopped branch on the next pass.
            if (_capture.IsStopped) { Stop(); continue; }
            // No samples are produced while paused.
            if (_clock.IsPaused) { await Task.Delay(10).ConfigureAwait(false); continue; }
            TimeSpan? pts;
            if (frame is not null)
            {
                _clock.SetOrigin(frame.SystemRelativeTime.Ticks);
                pts = _clock.ToPts(frame.SystemRelativeTime.Ticks);
                // Frames not strictly later than the last emitted one are dropped, which keeps
                // timestamps increasing.
                if (pts is null || pts <= _lastPts) continue;
                // Reaching the limit stops recording; the stopped branch then writes the final
                // sample.
                if (pts >= _duration) { Stop(); continue; }
                var snap = SurfaceCopy.Copy(frame.Surface, _region);
                _latest?.Dispose(); _latest = snap;
            }
            else
            {
                if (_latest is null) continue;  // 还没有任何画面
                pts = _clock.ToPts(RecordingClock.NowTicks());
                if (pts is null || pts <= _lastPts) continue;
                if (pts >= _duration) { Stop(); continue; }
            }
            // The last frame is clipped to the limit: with a 10 s limit and pts 9.99 s, it lasts
            // 0.01 s.
            TimeSpan d = _duration - pts.Value;
            EmitVideo(request, pts.Value, d < _frameDuration ? d : _frameDuration);
            return;
        }
    }

    private void EmitVideo(MediaStreamSourceSampleRequest request, TimeSpan timestamp, TimeSpan duration)
    {
        // 每个样本绑定自己的副本：编码器允许跨帧保持样本引用，直接复用同一 Surface 会导致内容被改写。
        var copy = _latest!.Retain();
        // The id doubles as the encoded-frame counter.
        long id = Interlocked.Increment(ref _encodedFrames);
        _inFlight[id] = copy;
        var sample = MediaStreamSample.CreateFromDirect3D11Surface(copy.Surface, timestamp);
        sample.Duration = duration;
        sample.Processed += (_, _) =>
        {
            if (_inFlight.TryRemove(id, out var stale)) stale.Dispose();
        };
        request.Sample = sample;
        _lastPts = timestamp;
        // Actual duration is the end of the latest video sample.
        Interlocked.Exchange(ref _actualTicks, (timestamp + duration).Ticks);
    }

    // ---------------- 音频 ----------------

    private async Task FillAudioAsync(MediaStreamSourceSampleRequest request)
    {
        for (; ; )
        {
            byte[]? data;
            TimeSpan pts;
            // Once video has ended, audio drains up to Limit, and a null chunk ends the audio
            // stream.
            if (_videoEnded || _clock.IsStopped)
            {
                if (!_clock.HasOrigin) return;   // 视频从未启动，没有音频需要收尾
                data = _audio!.DrainChunk(Limit, out pts);
                if (data is null) return;
            }
            else data = _audio!.TryNextChunk(out pts);
            if (data is not null)
            {
                using var writer = new DataWriter();
                writer.WriteBytes(data);
                var sample = MediaStreamSample.CreateFromBuffer(writer.DetachBuffer(), pts);
                // Bytes divided by 4 gives frames. Example: 1920 bytes is 480 frames, which is 10
                // ms or 100,000 ticks.
                sample.Duration = TimeSpan.FromTicks(data.Length / 4 * TimeSpan.TicksPerSecond / 48_000);
                request.Sample = sample;
                Interlocked.Exchange(ref _audioTicks, (pts + sample.Duration).Ticks);
                Interlocked.Increment(ref _audioChunks);
                break;
            }
            // While no chunk is ready, this polls every 5 ms until one arrives or recording stops.
            await Task.Delay(5).ConfigureAwait(false);
        }
    }
}
