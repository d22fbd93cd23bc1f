/*
 * Tests RecordingClock with a lambda returning now in ticks as its time source. The tests check
 * how Elapsed and ToPts map raw instants onto a timeline that starts at the first origin, leaves
 * out paused spans and ends at the first stop.
 */
using JijianLuping.Core.Audio;
using Xunit;

namespace JijianLuping.Tests;

public class RecordingClockTests
{
    private const long S = TimeSpan.TicksPerSecond;

    [Fact]
    public void FirstOriginWinsAndTimesBeforeItHaveNoPts()
    {
        long now = 0;
        var clock = new RecordingClock(() => now);
        Assert.Null(clock.ToPts(5 * S));
        clock.SetOrigin(2 * S);
        // Ignored: with origin 2 s, Elapsed at 7 s is 5 s and instant 3 s maps to 1 s.
        clock.SetOrigin(4 * S);
        now = 7 * S;
        Assert.Equal(TimeSpan.FromSeconds(5), clock.Elapsed);
        Assert.Equal(TimeSpan.FromSeconds(1), clock.ToPts(3 * S));
        Assert.Null(clock.ToPts(1 * S));
    }

    [Fact]
    public void PauseTakesItsSpanOutOfTheTimeline()
    {
        long now = 0;
        var clock = new RecordingClock(() => now);
        clock.SetOrigin(0);
        now = 2 * S; clock.Pause();
        now = 4 * S;
        Assert.Equal(TimeSpan.FromSeconds(2), clock.Elapsed);
        Assert.Null(clock.ToPts(3 * S));
        now = 5 * S; clock.Resume();
        now = 7 * S;
        Assert.Equal(TimeSpan.FromSeconds(4), clock.Elapsed);
        // The 3 s pause is subtracted: 7 − 3 = 4 s elapsed, and 6 s maps to 3 s.
        Assert.Equal(TimeSpan.FromSeconds(3), clock.ToPts(6 * S));
        // An instant from before the latest resume may already be covered on the timeline.
        Assert.Null(clock.ToPts(1 * S));
    }

    [Fact]
    public void FirstStopFreezesTheTimeline()
    {
        long now = 0;
        var clock = new RecordingClock(() => now);
        clock.SetOrigin(0);
        now = 3 * S; clock.Stop();
        // The second Stop is ignored, so the timeline ends at 3 s.
        now = 5 * S; clock.Stop();
        Assert.Equal(TimeSpan.FromSeconds(3), clock.Elapsed);
        Assert.Equal(TimeSpan.FromSeconds(2), clock.ToPts(2 * S));
        Assert.Null(clock.ToPts(4 * S));

        // Stopped while paused: the pause instant stays the end.
        var paused = new RecordingClock(() => now);
        paused.SetOrigin(0);
        paused.Pause();
        now = 9 * S; paused.Stop();
        // Paused at 5 s, so the later stop at 9 s adds nothing.
        Assert.Equal(TimeSpan.FromSeconds(5), paused.Elapsed);
    }
}
