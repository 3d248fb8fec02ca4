/*
 * Hints.Track returns true only when the pointer moves into a different zone or out of every zone.
 * Current names the zone under the pointer and is empty outside them all.
 */
using System.Drawing;
using Xunit;

public class HintsTests
{
    [Fact]
    public void TrackReportsZoneChangesAndCurrentNamesTheZoneUnderThePointer()
    {
        var hints = new Hints();
        hints.Begin();
        hints.Add(new Rectangle(0, 0, 10, 10), "새로고침");
        hints.Add(new Rectangle(20, 0, 10, 10), "설정");
        Assert.True(hints.Track(new Point(5, 5)));
        Assert.Equal("새로고침", hints.Current);
        Assert.False(hints.Track(new Point(6, 6)));
        Assert.True(hints.Track(new Point(25, 5)));
        Assert.Equal("설정", hints.Current);
        Assert.True(hints.Track(new Point(15, 5)));
        Assert.Equal("", hints.Current);
    }
}
