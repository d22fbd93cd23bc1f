using Windows.Graphics.DirectX.Direct3D11;

namespace JijianLuping.Core.Interop;

// SKELETON: to be written (issue 4).
internal static class Direct3DInterop
{
    public static IDirect3DDevice CreateDevice(out bool warp) => throw new NotImplementedException();
}
