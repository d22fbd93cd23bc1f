namespace JijianLuping.Core.Audio;

// SKELETON: to be written (issue 3).
internal sealed class RecordingClock
{
    public RecordingClock(Func<long>? timeSource = null) { }
    public static long NowTicks() => throw new NotImplementedException();
    public bool HasOrigin => throw new NotImplementedException();
    public bool IsPaused => throw new NotImplementedException();
    public bool IsStopped => throw new NotImplementedException();
    public TimeSpan Elapsed => throw new NotImplementedException();
    public void SetOrigin(long ticks) => throw new NotImplementedException();
    public TimeSpan? ToPts(long ticks) => throw new NotImplementedException();
    public void Pause() => throw new NotImplementedException();
    public void Resume() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
}
