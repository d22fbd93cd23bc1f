/*
 * Captures system sound (WASAPI loopback of a render device) and the microphone (a capture
 * device) and mixes them into one 48 kHz stereo 16-bit PCM track on the recording clock. Each
 * capture thread hands its packets to Feed, which converts them to 48 kHz stereo float, measures
 * the level, and places them on the timeline by their arrival time; packets from before the
 * origin, inside a pause or after the stop are dropped. The mixer hands out 10 ms chunks from pts
 * 0 without gaps once the clock has passed them by a latency margin, with silence wherever a
 * source delivered nothing. A source that cannot open or fails midway is logged and reported in
 * Status and Warnings, and recording goes on with the rest.
 */
using System.Buffers.Binary;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace JijianLuping.Core.Audio;

internal sealed class AudioPipeline : IDisposable
{
    private const int Rate = 48_000, ChunkFrames = 480;
    /// <summary>
    /// Chunks trail the clock by 200 ms, so packets (NAudio polls about every 50 ms) have arrived
    /// before their span is mixed.
    /// </summary>
    private const long LatencyFrames = Rate / 5;
    /// <summary>
    /// A packet more than 50 ms later than where its source left off starts after a gap (loopback
    /// sends nothing while nothing plays); one more than 50 ms earlier means the device runs ahead
    /// of the clock, and it is skipped.
    /// </summary>
    private const long DriftFrames = Rate / 20;

    private readonly RecordingClock _clock;
    private readonly Input[] _inputs;
    private readonly object _lock = new();
    /// <summary>Frames of the mixed track handed out so far; every input's Buffer starts here.</summary>
    private long _emitted;
    private bool _disposed;

    private sealed class Input(string label, bool requested, string? deviceId)
    {
        public readonly string Label = label;
        public readonly bool Requested = requested;
        public readonly string? DeviceId = deviceId;
        public string DeviceName = "";
        public WasapiCapture? Capture;
        /// <summary>Set while the source is open; it stays set after a loss.</summary>
        public WaveFormat? Format;
        public string? Problem;
        public bool Signal;
        public float Peak;
        public long PeakAt;
        /// <summary>Resampler: position of the next output frame between Prev (0) and the current input frame (1).</summary>
        public double Pos = 1;
        public float PrevL, PrevR;
        /// <summary>Timeline frame where this source's next converted frame belongs.</summary>
        public long? Next;
        /// <summary>Interleaved stereo samples from frame _emitted on.</summary>
        public readonly List<float> Buffer = [], Converted = [];
    }

    public AudioPipeline(RecordingClock clock, AudioSources sources, string? systemDeviceId, string? microphoneDeviceId)
    {
        _clock = clock;
        _inputs = [new("系统声音", sources.HasFlag(AudioSources.System), systemDeviceId),
                   new("麦克风", sources.HasFlag(AudioSources.Microphone), microphoneDeviceId)];
    }

    /// <summary>至少有一路请求的音源成功打开。</summary>
    public bool HasAnySource { get { lock (_lock) return _inputs.Any(i => i.Format is not null); } }

    /// <summary>Always two entries: [0] system sound, [1] microphone.</summary>
    public IReadOnlyList<AudioInputStatus> Status
    {
        get
        {
            lock (_lock)
            {
                long now = Environment.TickCount64;
                return _inputs.Select(i => new AudioInputStatus(i.Label, i.Requested, Decayed(i, now),
                    !i.Requested ? "未启用" : i.Problem is null ? (i.Signal ? "正常" : "无信号")
                        : i.Format is null ? "无法打开" : "已断开",
                    i.Problem, i.DeviceName)).ToArray();
            }
        }
    }

    /// <summary>每路请求的音源缺了什么（打不开、中途断开、全程无信号），一行一条；都正常时为空串。</summary>
    public string Warnings
    {
        get
        {
            lock (_lock)
                return string.Join("\n", _inputs.Where(i => i.Requested && (i.Problem is not null || !i.Signal))
                    .Select(i => i.Label + "：" + (i.Problem ?? "没有检测到声音")));
        }
    }

    public string Describe()
    {
        lock (_lock)
        {
            var names = _inputs.Where(i => i.Format is not null).Select(i => i.Label).ToArray();
            return names.Length == 0 ? "无声音" : string.Join(" + ", names);
        }
    }

    /// <summary>Opens every requested source; a null device id means the default device.</summary>
    public void Start(TextWriter log)
    {
        for (int index = 0; index < _inputs.Length; index++)
        {
            var input = _inputs[index];
            if (!input.Requested) continue;
            bool loopback = index == 0;
            WasapiCapture? capture = null;
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var device = input.DeviceId is { } id ? enumerator.GetDevice(id)
                    : enumerator.GetDefaultAudioEndpoint(loopback ? DataFlow.Render : DataFlow.Capture,
                                                         loopback ? Role.Multimedia : Role.Console);
                capture = loopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
                int source = index;
                capture.DataAvailable += (_, e) => Feed(source, e.Buffer, e.BytesRecorded, RecordingClock.NowTicks());
                // A stop without an exception is our own Dispose.
                capture.RecordingStopped += (_, e) => { if (e.Exception is not null) Lose(source, e.Exception, log); };
                Attach(index, capture.WaveFormat, device.FriendlyName);
                capture.StartRecording();
                lock (_lock) input.Capture = capture;
                log.WriteLine($"{input.Label}：{input.DeviceName}");
            }
            catch (Exception ex)
            {
                capture?.Dispose();
                lock (_lock) { input.Format = null; input.Problem = $"无法打开（{ex.Message}）"; }
                log.WriteLine($"{input.Label}无法打开，本次不录这一路：{ex.Message}");
            }
        }
    }

    /// <summary>Takes a source's packet format; only 32-bit float and 16-bit PCM are read.</summary>
    internal void Attach(int index, WaveFormat format, string deviceName)
    {
        if (!(format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32
              || format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16))
            throw new NotSupportedException($"不支持的音频格式：{format}");
        lock (_lock) { _inputs[index].Format = format; _inputs[index].DeviceName = deviceName; }
    }

    /// <summary>
    /// One packet of a source, taken to end at its arrival time. Example: 480 frames arriving at
    /// pts 150 ms belong at 140..150 ms.
    /// </summary>
    internal void Feed(int index, byte[] data, int bytes, long arrivalTicks)
    {
        lock (_lock)
        {
            var input = _inputs[index];
            if (_disposed || input.Format is not { } format) return;
            int channels = format.Channels, width = format.BitsPerSample / 8, frames = bytes / format.BlockAlign;
            double step = (double)format.SampleRate / Rate;
            var converted = input.Converted;
            converted.Clear();
            float peak = 0;
            for (int n = 0, o = 0; n < frames; n++)
            {
                float l = 0, r = 0;
                for (int c = 0; c < channels; c++, o += width)
                {
                    float v = width == 4 ? BitConverter.ToSingle(data, o) : BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(o)) / 32768f;
                    peak = Math.Max(peak, Math.Abs(v));
                    if (channels == 1) l = r = v;
                    else if (c == 0) l = v;
                    else if (c == 1) r = v;
                    // 5.1/7.1 order: the front centre goes to both sides and the LFE (3) is left out;
                    // other extra channels come in left/right pairs.
                    else if (channels >= 6 && c == 2) { l += v * 0.7071f; r += v * 0.7071f; }
                    else if (channels < 6 || c > 3) { if (c % 2 == 0) l += v * 0.7071f; else r += v * 0.7071f; }
                }
                // Linear interpolation between the previous input frame and this one.
                for (; input.Pos <= 1; input.Pos += step)
                {
                    converted.Add(input.PrevL + (l - input.PrevL) * (float)input.Pos);
                    converted.Add(input.PrevR + (r - input.PrevR) * (float)input.Pos);
                }
                input.Pos -= 1;
                input.PrevL = l; input.PrevR = r;
            }
            long now = Environment.TickCount64;
            input.Peak = Math.Max(peak, Decayed(input, now));
            input.PeakAt = now;
            input.Signal |= peak > 0.0001f;

            int count = converted.Count / 2;
            long span = frames * TimeSpan.TicksPerSecond / format.SampleRate;
            // The whole packet must lie on the running timeline; one reaching into a pause is dropped.
            if (count == 0 || _clock.ToPts(arrivalTicks) is not { } end || _clock.ToPts(arrivalTicks - span) is null) return;
            long at = ToFrames(end) - count, next = input.Next ?? at;
            if (at > next + DriftFrames) next = at;
            else if (at < next - DriftFrames) return;
            for (int k = 0; k < count; k++, next++)
            {
                if (next < _emitted) continue;   // too late, already mixed
                while (_emitted + input.Buffer.Count / 2 < next) { input.Buffer.Add(0); input.Buffer.Add(0); }
                input.Buffer.Add(converted[2 * k]); input.Buffer.Add(converted[2 * k + 1]);
            }
            input.Next = next;
        }
    }

    /// <summary>
    /// The next 10 ms chunk once the clock is 200 ms past its end; null before the origin and
    /// while not ready.
    /// </summary>
    public byte[]? TryNextChunk(out TimeSpan pts)
    {
        lock (_lock)
        {
            pts = default;
            if (!_clock.HasOrigin || ToFrames(_clock.Elapsed) - LatencyFrames < _emitted + ChunkFrames) return null;
            return Mix(ChunkFrames, out pts);
        }
    }

    /// <summary>
    /// After stop: the rest up to limit, the last chunk shortened, then null. Example: 5 ms left
    /// gives 240 frames (960 bytes).
    /// </summary>
    public byte[]? DrainChunk(TimeSpan limit, out TimeSpan pts)
    {
        lock (_lock)
        {
            pts = default;
            long frames = Math.Min(ChunkFrames, ToFrames(limit) - _emitted);
            return frames > 0 ? Mix((int)frames, out pts) : null;
        }
    }

    public void Dispose()
    {
        WasapiCapture?[] captures;
        lock (_lock)
        {
            _disposed = true;
            captures = _inputs.Select(i => i.Capture).ToArray();
            foreach (var input in _inputs) input.Capture = null;
        }
        // Outside the lock: Dispose joins the capture thread, which may be waiting in Feed.
        foreach (var capture in captures) capture?.Dispose();
    }

    /// <summary>Sums the sources and clamps to 16 bits; a source without data there adds silence.</summary>
    private byte[] Mix(int frames, out TimeSpan pts)
    {
        var bytes = new byte[frames * 4];
        for (int k = 0; k < frames * 2; k++)
        {
            float sum = 0;
            foreach (var input in _inputs) if (k < input.Buffer.Count) sum += input.Buffer[k];
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(k * 2), (short)Math.Clamp(MathF.Round(sum * 32767f), -32768f, 32767f));
        }
        foreach (var input in _inputs) input.Buffer.RemoveRange(0, Math.Min(input.Buffer.Count, frames * 2));
        pts = TimeSpan.FromTicks(_emitted * TimeSpan.TicksPerSecond / Rate);
        _emitted += frames;
        return bytes;
    }

    private void Lose(int index, Exception ex, TextWriter log)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _inputs[index].Problem = "中途断开，之后为静音";
        }
        log.WriteLine($"{_inputs[index].Label}中途断开，之后录为静音：{ex.Message}");
    }

    private static long ToFrames(TimeSpan time) => time.Ticks * Rate / TimeSpan.TicksPerSecond;

    /// <summary>The meter peak halves every 300 ms without new packets.</summary>
    private static float Decayed(Input input, long now) => input.Peak * MathF.Pow(0.5f, (now - input.PeakAt) / 300f);
}
