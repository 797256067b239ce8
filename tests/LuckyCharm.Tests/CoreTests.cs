using LuckyCharm.Core;
using Xunit;

public class ProtocolTests
{
    [Theory]
    [InlineData("luckycharm://show", LuckyCharmProtocolCommand.Show)]
    [InlineData("LuckyCharm://HIDE/", LuckyCharmProtocolCommand.Hide)]
    [InlineData("luckycharm:bless", LuckyCharmProtocolCommand.Bless)]
    public void ReadsTheCommandOfALuckyCharmUrl(string url, LuckyCharmProtocolCommand expected)
    {
        Assert.True(LuckyCharmProtocol.TryParse(url, out var command));
        Assert.Equal(expected, command);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("https://show")]
    [InlineData("luckycharm://dance")]
    [InlineData("luckycharm://42")]
    [InlineData("luckycharm://show/extra")]
    [InlineData("luckycharm:show/extra")]
    [InlineData("show")]
    public void RefusesAnythingElse(string? url)
    {
        Assert.False(LuckyCharmProtocol.TryParse(url, out _));
    }
}

public class TaskbarAttachmentLayoutTests
{
    static readonly ScreenRect Screen = new(0, 0, 1920, 1080);

    [Fact]
    public void ABottomTaskbarPutsTheCharmAboveItNearTheEnd()
    {
        var spot = TaskbarAttachmentLayout.Resolve(Screen, Screen with { Height = 1040 });
        Assert.Equal(new TaskbarAttachment(TaskbarEdge.Bottom, 1876, 1032), spot);
        // With the clock on the far half, the charm sits just before it.
        var clock = TaskbarAttachmentLayout.Resolve(Screen, Screen with { Height = 1040 }, new ScreenRect(1800, 1040, 80, 40));
        Assert.Equal(1788, clock.AnchorX);
    }

    [Fact]
    public void ASideTaskbarPutsTheCharmBesideItKeptClearOfTheEnds()
    {
        var spot = TaskbarAttachmentLayout.Resolve(Screen, new ScreenRect(60, 0, 1860, 1080));
        Assert.Equal(new TaskbarAttachment(TaskbarEdge.Left, 68, 1036), spot);
        // A clock near the top puts the charm after it, but never closer than 28 to the end.
        var clock = TaskbarAttachmentLayout.Resolve(Screen, new ScreenRect(0, 0, 1860, 1080), new ScreenRect(1860, 0, 60, 10));
        Assert.Equal(new TaskbarAttachment(TaskbarEdge.Right, 1852, 28), clock);
    }

    [Fact]
    public void WithoutInsetsTheClockOrAKnownEdgeDecides()
    {
        // An auto-hidden taskbar reserves nothing; the edge nearest the clock wins.
        var hidden = TaskbarAttachmentLayout.Resolve(Screen, Screen, new ScreenRect(1840, 4, 80, 30));
        Assert.Equal(TaskbarEdge.Top, hidden.Edge);
        Assert.Equal(TaskbarEdge.Bottom, TaskbarAttachmentLayout.Resolve(Screen, Screen).Edge);
        // A known edge is taken as it is, whatever the geometry says.
        Assert.Equal(TaskbarEdge.Right, TaskbarAttachmentLayout.Resolve(Screen, Screen with { Height = 1040 }, knownEdge: TaskbarEdge.Right).Edge);
        // A span too short for both margins takes its midpoint.
        var narrow = new ScreenRect(0, 0, 40, 30);
        Assert.Equal(20, TaskbarAttachmentLayout.Resolve(narrow, narrow with { Height = 20 }).AnchorX);
    }
}
