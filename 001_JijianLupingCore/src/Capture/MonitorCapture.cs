using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace JijianLuping.Core.Capture;

// SKELETON: to be written (issue 4).
internal sealed class MonitorCapture : IDisposable
{
    public MonitorCapture(IDirect3DDevice device, GraphicsCaptureItem item, bool captureCursor, uint fps) { }
    public SizeInt32 Size => throw new NotImplementedException();
    public bool IsStopped => throw new NotImplementedException();
    public long DroppedFrames => throw new NotImplementedException();
    public string? StopReason => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public Task<Direct3D11CaptureFrame?> NextFrameAsync(CancellationToken token, int timeoutMs) => throw new NotImplementedException();
    public void Dispose() { }
}
