namespace JijianLuping.Core.Interop;

// SKELETON: to be written (issue 4).
internal readonly record struct CaptureRegion(int X, int Y, int Width, int Height)
{
    public void Validate(int width, int height) => throw new NotImplementedException();
}
