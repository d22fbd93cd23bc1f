/*
 * Copies a region of a captured surface into a new texture of even size, wrapped as a WinRT
 * surface the encoder accepts. OwnedSurface counts its owners and frees the texture when the last
 * one disposes.
 */
using JijianLuping.Core.Interop;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics.DirectX.Direct3D11;

namespace JijianLuping.Core.Capture;

internal static class SurfaceCopy
{
    /// <summary>
    /// The copy is Width &amp; ~1 × Height &amp; ~1, as Mp4Recorder encodes, and lives on the source
    /// texture's device. The source box is clipped to the source texture, so a region reaching past
    /// it leaves the rest of the copy unwritten instead of failing.
    /// </summary>
    public static OwnedSurface Copy(IDirect3DSurface surface, CaptureRegion region)
    {
        using var source = Direct3DInterop.GetTexture(surface);
        using var device = source.Device;
        var size = source.Description;
        int width = region.Width & ~1, height = region.Height & ~1;
        var texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
        });
        try
        {
            var box = new Box(region.X, region.Y, 0,
                Math.Min(region.X + width, (int)size.Width), Math.Min(region.Y + height, (int)size.Height), 1);
            using var context = device.ImmediateContext;
            context.CopySubresourceRegion(texture, 0, 0, 0, 0, source, 0, box);
            return new OwnedSurface(texture, Direct3DInterop.CreateSurface(texture));
        }
        catch { texture.Dispose(); throw; }
    }
}

/// <summary>
/// One cropped copy shared by several owners: Retain adds an owner and returns the same instance,
/// and each owner disposes once.
/// </summary>
internal sealed class OwnedSurface : IDisposable
{
    private readonly ID3D11Texture2D _texture;
    private int _owners = 1;

    internal OwnedSurface(ID3D11Texture2D texture, IDirect3DSurface surface)
    {
        _texture = texture;
        Surface = surface;
    }

    public IDirect3DSurface Surface { get; }

    public OwnedSurface Retain()
    {
        Interlocked.Increment(ref _owners);
        return this;
    }

    public void Dispose()
    {
        if (Interlocked.Decrement(ref _owners) != 0) return;
        Surface.Dispose();
        _texture.Dispose();
    }
}
