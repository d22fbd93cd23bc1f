/*
 * A rectangle to record, in physical pixels relative to the captured monitor or window. Validate
 * checks it against the captured size before recording starts.
 */
namespace JijianLuping.Core.Interop;

internal readonly record struct CaptureRegion(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Throws when the region is under 2 × 2 (the encoder rounds each side down to even) or does not
    /// lie inside width × height. The edge test subtracts instead of adding, so a huge width cannot
    /// overflow past it.
    /// </summary>
    public void Validate(int width, int height)
    {
        if (Width < 2 || Height < 2)
            throw new ArgumentException($"录制区域太小（{Width}×{Height}），至少需要 2×2 像素。");
        if (X < 0 || Y < 0 || Width > width - X || Height > height - Y)
            throw new ArgumentException($"录制区域（{X}, {Y}, {Width}×{Height}）超出了录制范围 {width}×{height}。");
    }
}
