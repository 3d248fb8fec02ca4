/*
 * Runs HuntReply's name and level checks, its loading and RefreshState's ticks against a Stand for
 * "lookup" on port 18796. Each test disposes the Stand when it ends. The Server trait lets these
 * tests be picked out or left out by that name. An optional fourth Stand argument sets the time to
 * live that Load reads back.
 */
using System;
using System.Threading.Tasks;
using Xunit;

[Trait("Server", "lookup")]
public class HuntReplyTests
{
    /// <summary>
    /// By default Match accepts this reply: level 275, force 170 over a minimum of 100, and both
    /// fields named with a need of 160.
    /// </summary>
    static HuntReply Reply(int level = 275, int force = 170, int minimum = 100)
    {
        return new HuntReply { name = "Luna", level = level, job = "히어로", power = 1, force = force, minimum = minimum,
            efficiency = new HuntReply.Field { map = "봄바람 머무는 곳 3", region = "도원경", need = 160 },
            terrain = new HuntReply.Field { map = "봄바람 머무는 곳 1", region = "도원경", need = 160 } };
    }

    [Fact]
    public void MatchChecksTheLevelTheNameAndTheForce()
    {
        // A name that differs only in letter case still matches.
        Assert.Equal(170, Reply().Match(275, "lUNA").Force);
        Assert.Null(Reply().Match(276, "Luna"));
        // A reply at level 259 is refused even when the levels agree.
        Assert.Null(Reply(259).Match(259, "Luna"));
        Assert.Null(Reply().Match(275, "Luna2"));
        // Under the minimum force the reply must name no field; with the force, both must be found.
        Assert.Null(Reply(275, 90, 100).Match(275, "Luna"));
        var weak = Reply(275, 90, 100);
        weak.efficiency = weak.terrain = null;
        // Under the minimum force, a reply with no fields is accepted.
        Assert.NotNull(weak.Match(275, "Luna"));
        var unknown = Reply();
        // A field name that cannot be found makes the whole reply fail.
        unknown.terrain.map = "없는 곳";
        Assert.Null(unknown.Match(275, "Luna"));
        // Force 150 is over the minimum of 100 but under the fields' need of 160, and the reply is
        // refused.
        Assert.Null(Reply(275, 150).Match(275, "Luna"));
    }

    [Fact]
    public void ValidNameTakesTwoToTwelveHangulLettersOrDigits()
    {
        Assert.True(HuntReply.ValidName("루나빛"));
        Assert.True(HuntReply.ValidName("Ab12"));
        Assert.False(HuntReply.ValidName("a"));
        Assert.False(HuntReply.ValidName("ab!c"));
        // Thirteen letters, one over the limit.
        Assert.False(HuntReply.ValidName("가나다라마바사아자차카타파"));
        Assert.False(HuntReply.ValidName(null));
    }

    /// <summary>
    /// Each name makes Load throw Limit with the paired message. The one-letter name fails the same
    /// way an unknown name does.
    /// </summary>
    [Theory]
    [InlineData("모르는이름", "닉네임 확인")]
    [InlineData("구름", "레벨 불일치")]
    [InlineData("바람", "조회 지연")]
    [InlineData("a", "닉네임 확인")]
    public void LoadTurnsRefusalsIntoTheirMessages(string name, string message)
    {
        using (new Stand("lookup", "lookup", 18796))
            Assert.Equal(message, Assert.Throws<Nexon.Limit>(() => HuntReply.Load(name, false)).Message);
    }

    /// <summary>
    /// A time to live of 5000 is cut to 900 seconds, and 0 is raised to 1.
    /// </summary>
    [Theory]
    [InlineData("5000", 900)]
    [InlineData("0", 1)]
    public void LoadKeepsTheTimeToLiveBetweenOneSecondAndFifteenMinutes(string ttl, int expected)
    {
        using (new Stand("lookup", "lookup", 18796, ttl))
        {
            var reply = HuntReply.Load("루나빛", true);
            Assert.Equal(expected, reply.Ttl);
            Assert.Equal("봄바람 머무는 곳 3", reply.efficiency.map);
        }
    }

    [Fact]
    public async Task ServerTickTakesTheReplyForTheBoundNameAtTheHudLevel()
    {
        using (new Stand("lookup", "lookup", 18796, "600"))
        {
            // With the Stand up, a new RefreshState uses the remote lookup.
            var sync = new RefreshState();
            Assert.True(sync.Remote);
            sync.Bind("루나빛");
            await sync.Tick(275, false);
            Assert.Equal("", sync.Error);
            Assert.Equal("루나빛", sync.Name);
            // The next tick is due the reply's time to live after the last one: 600 seconds here.
            Assert.Equal(sync.Last.AddSeconds(600), sync.Due);
            var hunt = new Hunt { Character = sync.Stats };
            // Three equal reads make Hunt accept 275 and choose from the reply's fields. Easy
            // switches it to the terrain field.
            for (int i = 0; i < 3; i++) hunt.Observe(275);
            Assert.Equal("봄바람 머무는 곳 3", hunt.Current.Name);
            hunt.Easy = true;
            Assert.Equal("봄바람 머무는 곳 1", hunt.Current.Name);
            sync.Bind("Star");
            await sync.Tick(275, false);
            // Rebinding to a name whose reply has another level clears Stats and sets Retry more
            // than 50 seconds ahead.
            Assert.Equal("레벨 불일치", sync.Error);
            Assert.Null(sync.Stats);
            Assert.True(sync.Retry > DateTime.UtcNow.AddSeconds(50));
        }
    }

    [Fact]
    public async Task ServerTickDropsAReplyThatArrivesAfterARebind()
    {
        using (new Stand("lookup", "lookup", 18796))
        {
            var sync = new RefreshState();
            sync.Bind("루나빛");
            // The rebind happens while the first tick is still running. Its reply is then dropped
            // with no error, and Stats and Selected stay null.
            Task tick = sync.Tick(275, false);
            sync.Bind("Star");
            await tick;
            Assert.Null(sync.Stats);
            Assert.Null(sync.Selected);
            Assert.Equal("", sync.Error);
        }
    }
}
