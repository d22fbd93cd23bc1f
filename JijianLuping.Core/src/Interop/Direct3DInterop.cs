/*
 * Bridges Direct3D 11 (through Vortice) and the WinRT Direct3D types that capture and the encoder
 * use: it creates the device as an IDirect3DDevice, reads the D3D11 texture behind a WinRT surface,
 * and wraps a texture back into a WinRT surface.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace JijianLuping.Core.Interop;

internal static class Direct3DInterop
{
    // Vortice exposes these only through built-in COM wrappers, which CsWinRT types cannot use, so
    // the raw exports are imported here.
    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint inspectable);
    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11SurfaceFromDXGISurface(nint dxgiSurface, out nint inspectable);

    /// <summary>
    /// A hardware device with BGRA support, else WARP with warp set. The device is made
    /// multithread-protected because copies, capture and the encoder use it from different threads.
    /// </summary>
    public static IDirect3DDevice CreateDevice(out bool warp)
    {
        warp = D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out ID3D11Device? device).Failure;
        if (warp)
            D3D11.D3D11CreateDevice(null, DriverType.Warp, DeviceCreationFlags.BgraSupport, null, out device).CheckError();
        using (device)
        {
            using (var multithread = device!.QueryInterface<ID3D11Multithread>())
                multithread.SetMultithreadProtected(true);
            using var dxgi = device.QueryInterface<IDXGIDevice>();
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out nint inspectable));
            return FromAbi<IDirect3DDevice>(inspectable);
        }
    }

    /// <summary>
    /// The texture behind a WinRT surface, with its own reference; the caller disposes it.
    /// </summary>
    public static ID3D11Texture2D GetTexture(IDirect3DSurface surface)
    {
        var unknown = ((IWinRTObject)surface).NativeObject.ThisPtr;
        Guid iid = typeof(IDirect3DDxgiInterfaceAccess).GUID;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in iid, out nint accessPtr));
        using var access = new IDirect3DDxgiInterfaceAccess(accessPtr);
        return access.GetInterface<ID3D11Texture2D>();
    }

    /// <summary>
    /// A WinRT surface over the texture; the surface holds its own reference to it.
    /// </summary>
    public static IDirect3DSurface CreateSurface(ID3D11Texture2D texture)
    {
        using var dxgi = texture.QueryInterface<IDXGISurface>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11SurfaceFromDXGISurface(dxgi.NativePointer, out nint inspectable));
        return FromAbi<IDirect3DSurface>(inspectable);
    }

    /// <summary>
    /// FromAbi adds its own reference, so the one handed out by d3d11.dll is released here.
    /// </summary>
    private static T FromAbi<T>(nint inspectable)
    {
        try { return MarshalInterface<T>.FromAbi(inspectable); }
        finally { Marshal.Release(inspectable); }
    }
}
