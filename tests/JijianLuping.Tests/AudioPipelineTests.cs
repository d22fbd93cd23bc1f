/*
 * Tests AudioPipeline against a RecordingClock whose time is a local variable, so time moves only
 * when a test sets now. Sources are attached with their wave format and fed packets stamped with
 * their arrival time. Chunks are then pulled by TryNextChunk, or by DrainChunk once the clock
 * stops, and read as 16-bit stereo PCM. A 10 ms chunk at 48 kHz is 480 frames of 4 bytes, which is
 * 1920 bytes.
 */
using System.Buffers.Binary;
using JijianLuping.Core.Audio;
using NAudio.Wave;
using Xunit;

namespace JijianLuping.Tests;

public class AudioPipelineTests
{
    private const long Ms = TimeSpan.TicksPerMillisecond;
    private static readonly WaveFormat Float48 = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

    /// <summary>A float packet repeating one frame, such as (0.5, -0.5) for stereo.</summary>
    private static byte[] FloatPacket(int frames, params float[] frame)
    {
        // Four bytes per float sample, so 960 stereo frames are 7680 bytes, the 960 * 8 passed to
        // Feed.
        var data = new byte[frames * frame.Length * 4];
        for (int i = 0; i < frames * frame.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(i * 4), frame[i % frame.Length]);
        return data;
    }

    /// <summary>
    /// Samples are interleaved 16-bit, so channel 1 of the first frame sits at byte 2.
    /// </summary>
    private static short First(byte[] chunk, int channel = 0) => BinaryPrimitives.ReadInt16LittleEndian(chunk.AsSpan(channel * 2));

    /// <summary>
    /// Pulls every chunk the pipeline will release at the current time, stopping at the first null.
    /// </summary>
    private static List<(byte[] Data, TimeSpan Pts)> Take(AudioPipeline pipeline)
    {
        var chunks = new List<(byte[], TimeSpan)>();
        while (pipeline.TryNextChunk(out var pts) is { } data) chunks.Add((data, pts));
        return chunks;
    }

    [Fact]
    public void TrackKeepsPaceWithTheClockAndPlacesPacketsByArrival()
    {
        long now = 0;
        var clock = new RecordingClock(() => now);
        using var pipeline = new AudioPipeline(clock, AudioSources.System, null, null);
        pipeline.Attach(0, WaveFormat.CreateIeeeFloatWaveFormat(96_000, 2), "test");
        // Before SetOrigin nothing is released.
        Assert.Null(pipeline.TryNextChunk(out _));

        clock.SetOrigin(0);
        // 10 ms at 96 kHz arriving at 150 ms becomes 480 frames at 140..150 ms.
        now = 150 * Ms;
        pipeline.Feed(0, FloatPacket(960, 0.5f, 0.5f), 960 * 8, now);
        now = 400 * Ms;
        var chunks = Take(pipeline);

        // 400 ms minus the 200 ms margin: 20 chunks of silence except the packet's one.
        Assert.Equal(20, chunks.Count);
        for (int i = 0; i < chunks.Count; i++)
        {
            // Chunk i starts at 10·i ms; chunk 14 covers 140..150 ms, where the packet landed, and
            // 0.5 becomes 16384.
            Assert.Equal(TimeSpan.FromMilliseconds(10 * i), chunks[i].Pts);
            Assert.Equal(1920, chunks[i].Data.Length);
            Assert.All(chunks[i].Data.Chunk(2), s => Assert.Equal(i == 14 ? 16384 : 0, BinaryPrimitives.ReadInt16LittleEndian(s)));
        }
    }

    [Fact]
    public void SourcesAreSummedAndClampedAndMonoPcmFillsBothSides()
    {
        long now = 0;
        var clock = new RecordingClock(() => now);
        using var pipeline = new AudioPipeline(clock, AudioSources.SystemAndMicrophone, null, null);
        pipeline.Attach(0, Float48, "system");
        pipeline.Attach(1, new WaveFormat(48_000, 16, 1), "mic");
        clock.SetOrigin(0);
        now = 10 * Ms;
        pipeline.Feed(0, FloatPacket(480, 0.75f, -0.75f), 480 * 8, now);
        var mic = new byte[480 * 2];
        for (int i = 0; i < 480; i++) BinaryPrimitives.WriteInt16LittleEndian(mic.AsSpan(i * 2), 16384);
        pipeline.Feed(1, mic, mic.Length, now);

        // At 300 ms the first chunk, 0..10 ms, holds both packets that arrived at 10 ms; the mic's
        // 16384 is 0.5 and is copied to both channels.
        now = 300 * Ms;
        var first = Take(pipeline)[0].Data;
        Assert.Equal(32767, First(first));       // 0.75 + 0.5 clamps
        Assert.Equal(-8192, First(first, 1));    // -0.75 + 0.5
    }

    [Fact]
    public void SoundFromInsideAPauseIsNotWritten()
    {
        long now = 0;
        var clock = new RecordingClock(() => now);
        using var pipeline = new AudioPipeline(clock, AudioSources.System, null, null);
        pipeline.Attach(0, Float48, "test");
        clock.SetOrigin(0);
        // Sets now, then feeds 10 ms (480 frames at 48 kHz) of one value stamped with that time.
        void Feed(long at, float value) { now = at * Ms; pipeline.Feed(0, FloatPacket(480, value, value), 480 * 8, now); }

        Feed(100, 0.5f);                          // 90..100 ms
        clock.Pause();
        Feed(150, 0.9f);                          // paused
        now = 200 * Ms; clock.Resume();
        Feed(205, 0.9f);                          // began inside the pause
        Feed(300, 0.25f);                         // timeline 190..200 ms, after a gap
        now = 600 * Ms;
        var chunks = Take(pipeline);

        // The pause ran from 100 to 200 ms, so after the resume the timeline is 100 ms behind. 600
        // − 100 − 200 ms of margin gives 30 chunks; the first packet lands in chunk 9 and the last
        // in chunk 19 (0.25 becomes 8192).
        Assert.Equal(30, chunks.Count);
        Assert.Equal([0, 0, 0, 0, 0, 0, 0, 0, 0, 16384, 0, 0, 0, 0, 0, 0, 0, 0, 0, 8192],
                     chunks.Take(20).Select(c => (int)First(c.Data)));
    }

    [Fact]
    public void DrainFillsUpToTheLimitThenEnds()
    {
        long now = 0;
        var clock = new RecordingClock(() => now);
        using var pipeline = new AudioPipeline(clock, AudioSources.System, null, null);
        pipeline.Attach(0, Float48, "test");
        clock.SetOrigin(0);
        now = 300 * Ms;
        // 300 ms minus the 200 ms margin leaves 10 chunks released.
        Assert.Equal(10, Take(pipeline).Count);
        clock.Stop();

        // Draining goes past the margin up to the limit: 100 and 110 ms are full chunks, then
        // 120..123.5 ms is 168 frames of 4 bytes.
        var limit = TimeSpan.FromTicks(1235 * Ms / 10);   // 123.5 ms
        var sizes = new List<(int, TimeSpan)>();
        while (pipeline.DrainChunk(limit, out var pts) is { } data) sizes.Add((data.Length, pts));
        Assert.Equal([(1920, TimeSpan.FromMilliseconds(100)), (1920, TimeSpan.FromMilliseconds(110)), (168 * 4, TimeSpan.FromMilliseconds(120))], sizes);
    }

    [Fact]
    public void WarningsNameRequestedSourcesWithoutSignal()
    {
        long now = 0;
        var clock = new RecordingClock(() => now);
        using var pipeline = new AudioPipeline(clock, AudioSources.SystemAndMicrophone, null, null);
        pipeline.Attach(0, Float48, "speakers");
        pipeline.Attach(1, Float48, "mic");
        // The origin is never set here, yet feeding still updates each source's level.
        pipeline.Feed(0, FloatPacket(480, 0.1f, 0.1f), 480 * 8, now);
        pipeline.Feed(1, FloatPacket(480, 0f, 0f), 480 * 8, now);

        Assert.Equal("麦克风：没有检测到声音", pipeline.Warnings);
        Assert.Equal(["正常", "无信号"], pipeline.Status.Select(s => s.Text));
        Assert.True(pipeline.Status[0].Peak > 0f);
    }
}
