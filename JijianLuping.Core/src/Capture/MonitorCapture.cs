/*
 * Captures a monitor or window item with Windows.Graphics.Capture into a free-threaded frame pool.
 * FrameArrived keeps only the newest frame; a frame replaced before anyone took it is disposed and
 * counted as dropped unless it came within 1/fps of the frame last handed out. NextFrameAsync hands
 * the newest due frame to the recorder, at most fps a second, waiting briefly for one.
 * Capture stops on Stop, or by itself when the item closes, which sets StopReason.
 */
using JijianLuping.Core.Audio;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace JijianLuping.Core.Capture;

internal sealed class MonitorCapture : IDisposable
{
    private readonly GraphicsCaptureItem _item;
    private readonly Direct3D11CaptureFramePool _pool;
    private readonly GraphicsCaptureSession _session;
    /// <summary>Guards _pending, _waiter and _stopped between the pool thread and the recorder.</summary>
    private readonly object _lock = new();
    private Direct3D11CaptureFrame? _pending;
    /// <summary>Completed by the next frame or by Stop, to wake a waiting NextFrameAsync.</summary>
    private TaskCompletionSource? _waiter;
    private volatile bool _stopped;
    private volatile string? _stopReason;
    private long _dropped;
    /// <summary>1/fps in 100 ns ticks.</summary>
    private readonly long _interval;
    /// <summary>SystemRelativeTime ticks from which a frame is due: the last frame handed out plus 1/fps.</summary>
    private long _due;

    /// <summary>
    /// The pool keeps the item's initial size for the whole recording, because the recorder crops a
    /// fixed region of it. The frame-interval setting does not exist on the Windows versions targeted,
    /// so NextFrameAsync paces the frames it hands out to fps a second.
    /// </summary>
    public MonitorCapture(IDirect3DDevice device, GraphicsCaptureItem item, bool captureCursor, uint fps)
    {
        _item = item;
        Size = item.Size;
        _interval = TimeSpan.TicksPerSecond / fps;
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, Size);
        _session = _pool.CreateCaptureSession(item);
        _session.IsCursorCaptureEnabled = captureCursor;
        _pool.FrameArrived += OnFrameArrived;
        _item.Closed += OnItemClosed;
    }

    public SizeInt32 Size { get; }
    public bool IsStopped => _stopped;
    public long DroppedFrames => Interlocked.Read(ref _dropped);
    /// <summary>Null unless capture ended by itself.</summary>
    public string? StopReason => _stopReason;

    /// <summary>
    /// Does nothing once stopped; holding the lock keeps a concurrent Stop from closing the session
    /// between the check and the start.
    /// </summary>
    public void Start()
    {
        lock (_lock) if (!_stopped) _session.StartCapture();
    }

    /// <summary>
    /// Safe to call more than once and from any thread. It drops the pending frame, wakes a waiter
    /// and closes the session so no more frames arrive.
    /// </summary>
    public void Stop()
    {
        Direct3D11CaptureFrame? pending;
        TaskCompletionSource? waiter;
        lock (_lock)
        {
            if (_stopped) return;
            _stopped = true;
            pending = _pending; _pending = null;
            waiter = _waiter; _waiter = null;
        }
        pending?.Dispose();
        waiter?.TrySetResult();
        _session.Dispose();
    }

    /// <summary>
    /// Returns the newest frame not yet taken. Asked sooner than 1/fps after the frame it last handed
    /// out, it waits out the rest of that interval; a due frame arriving ends the wait at once. Then it
    /// waits up to timeoutMs for a due frame and, failing one, returns the newest it has, so the last
    /// picture of a screen that stopped changing is not lost. Null means none came in time, capture
    /// stopped, or the token was cancelled; cancellation is not thrown, so the recorder can finish its
    /// streams. The caller disposes the frame.
    /// </summary>
    public async Task<Direct3D11CaptureFrame?> NextFrameAsync(CancellationToken token, int timeoutMs)
    {
        long until = 0;
        for (; ; )
        {
            Task wait;
            long rest;
            lock (_lock)
            {
                if (_stopped || token.IsCancellationRequested || _pending is not null && IsDue(_pending)) return Take();
                long now = RecordingClock.NowTicks();
                if (now >= _due && until == 0) until = now + timeoutMs * TimeSpan.TicksPerMillisecond;
                rest = (now < _due ? _due : until) - now;
                if (rest <= 0) return Take();
                _waiter ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                wait = _waiter.Task;
            }
            // Rounded up to whole milliseconds, so a rest under 1 ms does not spin.
            await Task.WhenAny(wait, Task.Delay((int)((rest + TimeSpan.TicksPerMillisecond - 1) / TimeSpan.TicksPerMillisecond), token)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Called with the lock held. A frame is due at 1/fps after the last one handed out, less 1 ms of
    /// timestamp jitter, so a 60 Hz display recorded at 30 fps gives every second frame.
    /// </summary>
    private bool IsDue(Direct3D11CaptureFrame frame) => frame.SystemRelativeTime.Ticks >= _due - TimeSpan.TicksPerMillisecond;

    /// <summary>Called with the lock held.</summary>
    private Direct3D11CaptureFrame? Take()
    {
        var frame = _pending;
        _pending = null;
        if (frame is not null) _due = frame.SystemRelativeTime.Ticks + _interval;
        return frame;
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        var frame = sender.TryGetNextFrame();
        if (frame is null) return;
        Direct3D11CaptureFrame? replaced = null;
        TaskCompletionSource? waiter = null;
        lock (_lock)
        {
            if (_stopped) replaced = frame;
            else
            {
                if (_pending is not null)
                {
                    replaced = _pending;
                    // A frame that came within 1/fps of the last one handed out was not due.
                    if (IsDue(replaced)) Interlocked.Increment(ref _dropped);
                }
                _pending = frame;
                waiter = _waiter; _waiter = null;
            }
        }
        replaced?.Dispose();
        waiter?.TrySetResult();
    }

    /// <summary>
    /// A closed window or a disconnected monitor ends capture. The reason is kept only when capture
    /// was still running, so a user stop is not reported as the target closing.
    /// </summary>
    private void OnItemClosed(GraphicsCaptureItem sender, object args)
    {
        if (!_stopped) _stopReason = "录制目标已关闭（例如窗口被关闭）。";
        Stop();
    }

    public void Dispose()
    {
        Stop();
        _item.Closed -= OnItemClosed;
        _pool.FrameArrived -= OnFrameArrived;
        _pool.Dispose();
    }
}
