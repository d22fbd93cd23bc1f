/*
 * The one recording timeline that video, audio, the UI and the watchdog share. Times go in as
 * ticks (100 ns) of the performance counter, the same counter that stamps captured frames, or of
 * an injected time source. The first SetOrigin fixes time zero; paused spans are taken out of the
 * timeline; Stop freezes it. All members are thread-safe behind one lock.
 */
using System.Diagnostics;

namespace JijianLuping.Core.Audio;

internal sealed class RecordingClock
{
    private readonly Func<long> _now;
    private readonly object _lock = new();
    private long _origin, _resumedAt, _pausedTotal;
    private long? _pausedAt, _stoppedAt;
    private bool _hasOrigin;

    /// <param name="timeSource">当前时刻（100 ns 刻度）；null 表示真实时间 <see cref="NowTicks"/>。</param>
    public RecordingClock(Func<long>? timeSource = null) => _now = timeSource ?? NowTicks;

    /// <summary>
    /// Performance counter in 100 ns units, the timeline of Direct3D11CaptureFrame.SystemRelativeTime.
    /// The split avoids overflow and rounding: at 10 MHz, 12,345 counts give 12,345 ticks.
    /// </summary>
    public static long NowTicks()
    {
        long count = Stopwatch.GetTimestamp(), freq = Stopwatch.Frequency;
        return count / freq * TimeSpan.TicksPerSecond + count % freq * TimeSpan.TicksPerSecond / freq;
    }

    public bool HasOrigin { get { lock (_lock) return _hasOrigin; } }
    public bool IsPaused { get { lock (_lock) return _pausedAt is not null; } }
    public bool IsStopped { get { lock (_lock) return _stoppedAt is not null; } }

    /// <summary>
    /// Recorded time so far: zero before the origin; frozen at the pause or stop instant. Example:
    /// origin 0, paused from 2 s to 5 s, now 7 s gives 4 s.
    /// </summary>
    public TimeSpan Elapsed
    {
        get
        {
            lock (_lock)
            {
                if (!_hasOrigin) return TimeSpan.Zero;
                long end = _pausedAt ?? _stoppedAt ?? _now();
                return TimeSpan.FromTicks(end - _origin - _pausedTotal);
            }
        }
    }

    /// <summary>The first call fixes time zero; later calls, and calls after Stop, change nothing.</summary>
    public void SetOrigin(long ticks)
    {
        lock (_lock)
        {
            if (_hasOrigin || _stoppedAt is not null) return;
            _origin = _resumedAt = ticks;
            _hasOrigin = true;
        }
    }

    /// <summary>
    /// Position of an instant on the recording timeline. Null before the origin (or before the
    /// latest resume, whose time may already be covered), inside a pause, and at or after the stop.
    /// </summary>
    public TimeSpan? ToPts(long ticks)
    {
        lock (_lock)
        {
            if (!_hasOrigin || ticks < _resumedAt || ticks >= _pausedAt || ticks >= _stoppedAt) return null;
            return TimeSpan.FromTicks(ticks - _origin - _pausedTotal);
        }
    }

    /// <summary>Only acts with an origin, while running and not stopped.</summary>
    public void Pause()
    {
        lock (_lock)
        {
            if (_hasOrigin && _pausedAt is null && _stoppedAt is null) _pausedAt = _now();
        }
    }

    /// <summary>Only acts while paused and not stopped; the paused span leaves the timeline.</summary>
    public void Resume()
    {
        lock (_lock)
        {
            if (_pausedAt is not long pausedAt || _stoppedAt is not null) return;
            _resumedAt = _now();
            _pausedTotal += _resumedAt - pausedAt;
            _pausedAt = null;
        }
    }

    /// <summary>Repeatable; the first call fixes the stop instant and so freezes Elapsed.</summary>
    public void Stop()
    {
        lock (_lock) _stoppedAt ??= _now();
    }
}
