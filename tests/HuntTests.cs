/*
 * Checks Hunt's level reading, its settings file, and how it chooses a route from the level, star
 * force, arcane force, force and easy mode. At gives Observe three equal reads so the level is
 * accepted, then copies the level into the Stats. The route tests rely on that order.
 */
using System.Drawing;
using System.IO;
using Xunit;

public class HuntTests
{
    /// <summary>
    /// Three equal reads are what Observe needs before it accepts a level.
    /// </summary>
    static Hunt At(int level, bool easy = false, Hunt.Stats stats = null)
    {
        var hunt = new Hunt { Easy = easy, Character = stats };
        for (int i = 0; i < 3; i++) hunt.Observe(level);
        if (stats != null) stats.Level = level;
        return hunt;
    }

    [Fact]
    public void ObserveAcceptsALevelOnlyAfterThreeEqualReads()
    {
        var hunt = new Hunt();
        // The first read alone is not accepted.
        Assert.False(hunt.Observe(120));
        hunt.Observe(120);
        hunt.Observe(121);
        // Two reads of 120 and one of 121 leave no level accepted.
        Assert.Equal(0, hunt.Level);
        Assert.Equal("화면 확인 중", hunt.Signal);
        hunt.Observe(121);
        // The third 121 in a row is accepted and reported as a change.
        Assert.True(hunt.Observe(121));
        Assert.Equal(121, hunt.Level);
        Assert.Equal("실시간", hunt.Signal);
        // LiveHud.Read returns 0 for a missing or minimized window. Here 0 keeps 121 as the level
        // but changes the signal.
        Assert.True(hunt.Observe(0));
        Assert.Equal(121, hunt.Level);
        Assert.Equal("마지막 확인값", hunt.Signal);
    }

    [Fact]
    public void SettingsRoundTripThroughTheFileAndAShortFileKeepsTheDefaults()
    {
        string path = Path.GetTempFileName();
        // The negative Y checks that an anchor above the screen survives the round trip.
        var saved = new Hunt { Anchor = new Point(120, -4), HintClosed = true, Easy = true, Monitor = "Display 1" };
        File.WriteAllText(path, saved.Data);
        var read = Hunt.Read(path);
        Assert.Equal(new Point(120, -4), read.Anchor);
        Assert.True(read.HintClosed && read.Easy);
        Assert.Equal("Display 1", read.Monitor);
        // This five-line file is too short, so Read falls back to defaults: no anchor and both
        // flags false.
        File.WriteAllText(path, "120,-4\nTrue\nFalse\n0\nlive\n");
        read = Hunt.Read(path);
        Assert.Null(read.Anchor);
        Assert.False(read.HintClosed || read.Easy);
    }

    [Fact]
    public void RoutesFollowTheStarForceArcaneForceAndTerrainRules()
    {
        Assert.Equal("메이플 길라잡이", At(10).Current.Name);
        Assert.Equal("추억의 길 3", At(120).Current.Name);
        // Easy mode picks a different route at the same level.
        Assert.Equal("추억의 길 1", At(120, true).Current.Name);
        // Star force rows need the stars, and only in the efficient mode.
        Assert.Equal("황혼의 페리온 사원 앞", At(185, false, new Hunt.Stats { Star = 60 }).Current.Name);
        Assert.Equal("망각의 길 4", At(185, false, new Hunt.Stats { Star = 59 }).Current.Name);
        // With no Stats at all, the result is the same as being short of stars.
        Assert.Equal("망각의 길 4", At(185).Current.Name);
        // With easy mode on, the star row is skipped even when the stars are there.
        Assert.Equal("망각의 길 4", At(185, true, new Hunt.Stats { Star = 60 }).Current.Name);
        // Under 30 arcane force the last route before 200 of the mode's kind.
        Assert.Equal("망각의 길 4", At(210, false, new Hunt.Stats { Arcane = 20 }).Current.Name);
        Assert.Equal("물류 창고 1", At(210, true, new Hunt.Stats { Arcane = 20 }).Current.Name);
        // From 200 the arcane force caps the route; easy terrain prefers a "T" row of the same level.
        Assert.Equal("동굴 아랫길", At(240, false, new Hunt.Stats { Arcane = 100 }).Current.Name);
        Assert.Equal("동굴 윗길", At(240, true, new Hunt.Stats { Arcane = 100 }).Current.Name);
        // At 259 with no Stats, a route is still chosen.
        Assert.Equal("세계가 끝나는 곳 1", At(259).Current.Name);
    }

    [Fact]
    public void OfflineReferenceRanksTheTableByExperienceAndEasyTerrainFirst()
    {
        // Every level from 260 to 289 has an offline reference field.
        for (int level = 260; level <= 289; level++)
        {
            var hunt = At(level);
            hunt.Offline = true;
            Assert.NotNull(hunt.Current);
        }
        var reference = At(275);
        reference.Offline = true;
        Assert.Equal("봄바람 머무는 곳 3", reference.Current.Name);
        reference.Easy = true;
        Assert.Equal("봄바람 머무는 곳 1", reference.Current.Name);
        // Without Offline and without Stats, nothing is chosen at 275.
        Assert.Null(At(275).Current);
    }

    [Fact]
    public void StatsRankOnlyFieldsTheForceReachesAndMinimumNamesTheShortfall()
    {
        Assert.Equal("봄바람 머무는 곳 3", At(275, false, new Hunt.Stats { Job = "히어로", Force = 170 }).Current.Name);
        // With force 150 the first choice is out of reach and the next field that fits is chosen.
        Assert.Equal("점령당한 골목 1", At(275, false, new Hunt.Stats { Job = "히어로", Force = 150 }).Current.Name);
        var shortfall = At(275, false, new Hunt.Stats { Job = "히어로", Force = 50 });
        Assert.Null(shortfall.Current);
        // When nothing is reachable, Current is null and Minimum names the field with the lowest
        // force, along with that force.
        Assert.Equal("종착지 없는 횡단열차 1", shortfall.Minimum.Name);
        Assert.Equal(100, shortfall.Minimum.Force);
    }
}
