/*
 * Checks the API client against a Stand serving the JSON under tests/data/api. The tests look at
 * the request count in Calls, the daily counter and raw cache under Nexon.Home, and each profile's
 * folder from Nexon.Folder. Refresh writes a stamp and an issues file to that folder, and
 * ReadStats only accepts files that fit that stamp. Error replies turn into Limit exceptions whose
 * messages the tests compare.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class NexonTests
{
    /// <summary>
    /// A profile whose name, world and id match the served data.
    /// </summary>
    static Profile Hero() { return new Profile { Name = "루나빛", World = "스카니아", Id = "ocid-a", Level = 275 }; }

    [Fact]
    public void ProfilesComeHighestFirstAndTheListIsReusedFromItsCache()
    {
        using (new Stand("api", "api").Api())
        {
            var api = new Nexon();
            var profiles = api.Profiles(false);
            Assert.Equal(new[] { "별하늘", "루나빛" }, profiles.Select(p => p.Name));
            // Repeating the call with false reuses the cached list; only true makes a new call.
            Assert.Equal(1, api.Calls);
            api.Profiles(false);
            Assert.Equal(1, api.Calls);
            api.Profiles(true);
            Assert.Equal(2, api.Calls);
            // The second line of requests.txt is the day's request count.
            Assert.Equal("2", File.ReadAllLines(Path.Combine(Nexon.Home, "requests.txt"))[1]);
        }
    }

    [Fact]
    public void ABadRequestLeavesAMarkerThatHoldsOffTheSameCall()
    {
        using (new Stand("api", "api").Api())
        {
            var api = new Nexon();
            // The failed search is noted in Issues. The second search on the next lines finds the
            // marker and makes no call.
            Assert.Null(api.Search("없는이름"));
            Assert.Equal(1, api.Calls);
            Assert.Contains("id 400 OPENAPI00004", api.Issues);
            Assert.Null(api.Search("없는이름"));
            Assert.Equal(1, api.Calls);
            Assert.Contains("id cached unavailable", api.Issues);
        }
    }

    [Theory]
    [InlineData(403, "API 권한 확인")]
    [InlineData(429, "호출 제한")]
    [InlineData(503, "넥슨 응답 지연")]
    public void AnErrorStatusStopsTheRunWithItsMessage(int status, string message)
    {
        using (var stand = new Stand("api", "api").Api())
        {
            // The status is put into the list file's name. With that file in place, the test
            // expects the message that belongs to the status.
            File.Move(Path.Combine(stand.Root, "character-list.json"), Path.Combine(stand.Root, "character-list." + status + ".json"));
            Assert.Equal(message, Assert.Throws<Nexon.Limit>(() => new Nexon().Profiles(true)).Message);
        }
    }

    [Fact]
    public void AWrongKeyOrNoServerStopsTheRun()
    {
        using (var stand = new Stand("api", "api").Api("wrong-key"))
            Assert.Equal("API 권한 확인", Assert.Throws<Nexon.Limit>(() => new Nexon().Profiles(true)).Message);
        // The address is pointed at a port from Stand.FreePort, where no Stand is listening.
        Environment.SetEnvironmentVariable("PELRAVIA_MAPLE_API", "http://127.0.0.1:" + Stand.FreePort());
        Assert.Equal("네트워크 확인", Assert.Throws<Nexon.Limit>(() => new Nexon().Profiles(true)).Message);
    }

    [Fact]
    public void SearchTakesTwoCallsAndItsPublicRefreshGivesTheStats()
    {
        using (var stand = new Stand("api", "api").Api())
        {
            var api = new Nexon();
            var found = api.Search("루나빛");
            // Searching a name costs two calls.
            Assert.Equal(2, api.Calls);
            Assert.True(found.PublicLookup);
            Assert.Equal("ocid-a", found.Id);
            Assert.Equal(275, found.Level);
            // Before a refresh, Force is an empty string.
            Assert.Equal("", Nexon.Force(found));
            api.Refresh(found, false);
            // Basic, stat, two equipments, id, vmatrix and eleven skill grades; nothing else.
            Assert.Equal(2 + 17, api.Calls);
            var stats = Nexon.ReadStats(found);
            Assert.Equal("히어로", stats.Job);
            Assert.Equal(123456789, stats.Power);
            Assert.Equal(220, stats.Star);
            Assert.Equal(1320, stats.Arcane);
            Assert.Equal("레이징 블로우", stats.Skill);
            Assert.Equal("170", Nexon.Force(found));
        }
    }

    [Fact]
    public void ARefreshWithoutStatsIsNotStamped()
    {
        using (var stand = new Stand("api", "api").Api())
        {
            // Without the stat file, Refresh fails partway.
            File.Delete(Path.Combine(stand.Root, "character-stat-ocid-a.json"));
            var profile = Hero();
            profile.PublicLookup = true;
            Assert.Equal("일부 갱신 실패", Assert.Throws<Nexon.Limit>(() => new Nexon().Refresh(profile, false)).Message);
            Assert.True(File.Exists(Path.Combine(Nexon.Folder(profile), "issues.txt")));
            // A failed refresh leaves an issues file, but no stamp and no readable stats.
            Assert.Equal(DateTime.MinValue, Nexon.Last(profile));
            Assert.Null(Nexon.ReadStats(profile));
        }
    }

    [Fact]
    public void ReadStatsTakesOnlyARecentStampAndBasicAndStatFromItsRun()
    {
        using (new Stand("api", "api").Api())
        {
            var profile = Hero();
            profile.PublicLookup = true;
            new Nexon().Refresh(profile, false);
            Assert.NotNull(Nexon.ReadStats(profile));
            string folder = Nexon.Folder(profile), basic = Path.Combine(folder, "character-basic.json");
            // A basic file six minutes older than the stamp is refused. One minute older, on the
            // next line, is accepted.
            File.SetLastWriteTimeUtc(basic, Nexon.Last(profile).AddMinutes(-6));
            Assert.Null(Nexon.ReadStats(profile));
            File.SetLastWriteTimeUtc(basic, Nexon.Last(profile).AddMinutes(-1));
            Assert.NotNull(Nexon.ReadStats(profile));
            // last.txt holds the stamp as UTC ticks in text. A stamp two hours old is refused.
            File.WriteAllText(Path.Combine(folder, "last.txt"), DateTime.UtcNow.AddHours(-2).Ticks.ToString());
            Assert.Null(Nexon.ReadStats(profile));
        }
    }

    [Fact]
    public void ParseStatsRejectsAnotherNameOrWorld()
    {
        var parser = new System.Web.Script.Serialization.JavaScriptSerializer();
        Func<string, System.Collections.Generic.Dictionary<string, object>> read = name =>
            parser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(Path.Combine(Stand.Repo, "tests", "data", "api", name + ".json")));
        var basic = read("character-basic-ocid-a");
        var stat = read("character-stat-ocid-a");
        // The part lookup returns null, so only basic and stat go into the result.
        Assert.Equal(170, Nexon.ParseStats(Hero(), basic, stat, part => null).Force);
        // A basic file for another name or another world gives null.
        Assert.Null(Nexon.ParseStats(new Profile { Name = "별하늘", World = "스카니아" }, basic, stat, part => null));
        Assert.Null(Nexon.ParseStats(new Profile { Name = "루나빛", World = "루나" }, basic, stat, part => null));
    }

    [Fact]
    public void TheDailyCounterStartsAgainOnANewKoreanDay()
    {
        using (new Stand("api", "api").Api())
        {
            string counter = Path.Combine(Nexon.Home, "requests.txt");
            // The counter file holds a date line and a count line. An old date with 41 requests
            // starts again at today's date and a count of 1.
            File.WriteAllText(counter, "20000101\n41");
            new Nexon().Profiles(true);
            Assert.Equal(new[] { Nexon.Kst.ToString("yyyyMMdd"), "1" }, File.ReadAllLines(counter));
        }
    }

    [Fact]
    public void ExpireDeletesCacheFilesOlderThan29Days()
    {
        using (new Stand("api", "api").Api())
        {
            new Nexon().Profiles(true);
            string list = Path.Combine(Nexon.Home, "raw", "character-list.json");
            // A fresh file survives Expire. Once it is set thirty days old, Expire deletes it.
            Nexon.Expire();
            Assert.True(File.Exists(list));
            File.SetLastWriteTimeUtc(list, DateTime.UtcNow.AddDays(-30));
            Nexon.Expire();
            Assert.False(File.Exists(list));
        }
    }
}
