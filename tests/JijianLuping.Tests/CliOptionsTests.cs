using JijianLuping.Core;
using Xunit;

namespace JijianLuping.Tests;

public class CliOptionsTests
{
    [Fact]
    public void Defaults()
    {
        var o = CliOptions.Parse([]);
        Assert.Equal(30u, o.Fps);
    }
}
