using JijianLuping.Core.Interop;
using Xunit;

namespace JijianLuping.Tests;

public class CaptureRegionTests
{
    [Fact]
    public void RegionTouchingEveryEdgeIsAccepted()
    {
        new CaptureRegion(0, 0, 1920, 1080).Validate(1920, 1080);
        new CaptureRegion(1918, 1078, 2, 2).Validate(1920, 1080);
    }

    [Theory]
    [InlineData(0, 0, 1, 10)]                 // narrower than 2
    [InlineData(0, 0, 10, 1)]                 // lower than 2
    [InlineData(-1, 0, 10, 10)]               // negative x
    [InlineData(0, -1, 10, 10)]               // negative y
    [InlineData(1911, 0, 10, 10)]             // one pixel past the right edge
    [InlineData(0, 1071, 10, 10)]             // one pixel past the bottom edge
    [InlineData(10, 0, int.MaxValue, 10)]     // x + width would overflow
    public void RegionOutsideOrTooSmallIsRejected(int x, int y, int w, int h)
        => Assert.Throws<ArgumentException>(() => new CaptureRegion(x, y, w, h).Validate(1920, 1080));
}
