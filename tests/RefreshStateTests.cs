using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class RefreshStateTests
{
    [Fact]
    public void CountdownRoundsUpAndStaysWithinFifteenMinutes()
    {
        // 61.2 seconds rounds up to 62, shown as 01:02; 5000 is held at 15:00 and a negative value
        // at 00:00.
        Assert.Equal("01:02", RefreshState.Countdown(61.2));
        Assert.Equal("15:00", RefreshState.Countdown(5000));
        Assert.Equal("00:00", RefreshState.Countdown(-3));
    }

    [Fact]
    public async Task TickPicksTheCharacterAtTheLevelRefreshesItAndThrottlesClicks()
    {
        using (var stand = new Stand("api", "api").Api())
        {
            var sync = new RefreshState();
            Assert.True(sync.Enabled && !sync.Remote);
            await sync.Tick(275, false);
            Assert.Equal("", sync.Error);
            Assert.Equal("루나빛", sync.Name);
            Assert.Equal("170", sync.Force);
            Assert.Equal(123456789, sync.Stats.Power);
            Assert.Equal(sync.Last.AddMinutes(15), sync.Due);
            Assert.True(File.Exists(Path.Combine(Nexon.Folder(sync.Selected), "last.txt")));
            DateTime last = sync.Last;
            await sync.Tick(275, true);
            await sync.Tick(275, true);
            // Two more flagged ticks at once leave Last unchanged, so the refresh was not
            // repeated.
            Assert.Equal(last, sync.Last);
            // Two characters at the level: nothing is picked.
            File.Copy(Path.Combine(Stand.Repo, "tests", "data", "api-same", "character-list.json"), Path.Combine(stand.Root, "character-list.json"), true);
            var other = new RefreshState();
            await other.Tick(275, true);
            Assert.Null(other.Selected);
            Assert.Equal("", other.Error);
        }
    }

    [Fact]
    public async Task TickShowsTheFailureAndWaitsForTheRetry()
    {
        using (new Stand("api", "api").Api("wrong-key"))
        {
            var sync = new RefreshState();
            await sync.Tick(275, false);
            Assert.Equal("API 권한 확인", sync.Error);
            Assert.True(sync.Retry > DateTime.UtcNow.AddMinutes(14));
            // Until the retry time a tick does nothing, even with the server gone.
            Environment.SetEnvironmentVariable("PELRAVIA_MAPLE_API", "http://127.0.0.1:" + Stand.FreePort());
            await sync.Tick(275, true);
            Assert.Equal("API 권한 확인", sync.Error);
            var fresh = new RefreshState();
            await fresh.Tick(275, false);
            Assert.Equal("네트워크 확인", fresh.Error);
        }
    }
}
