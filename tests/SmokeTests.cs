using Xunit;

namespace ZalraFen.Tests;

public class SmokeTests : GameTest
{
    [Fact]
    public void ThrowHitsCreatureAndComesBack()
    {
        Give();
        Assert.Equal("Steel Balls", Held.GetName());
        Click();
        Run(0.5f);
        Assert.True(Near.Health < 100);
        Run(2f);
        Assert.Equal(0, Flying);
    }
}
