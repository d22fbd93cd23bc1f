using JijianLuping.Core.Interop;
using Windows.Graphics.DirectX.Direct3D11;

namespace JijianLuping.Core.Capture;

// SKELETON: to be written (issue 4).
internal static class SurfaceCopy
{
    public static OwnedSurface Copy(IDirect3DSurface surface, CaptureRegion region) => throw new NotImplementedException();
}

internal sealed class OwnedSurface : IDisposable
{
    public IDirect3DSurface Surface => throw new NotImplementedException();
    public OwnedSurface Retain() => throw new NotImplementedException();
    public void Dispose() { }
}
