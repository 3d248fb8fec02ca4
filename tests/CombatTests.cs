/*
 * Checks how Combat reads skills and how Hunt.Spot turns the result into kill counts, using a hero
 * whose numbers can be worked by hand. Hero builds fake skill sets with Row and Set and passes a
 * lookup over them to Combat.ReadSkill. ReadSkill fills in the Stats it is handed (Skill, Targets,
 * Plan), so each test calls Hero for a fresh copy.
 */
using System.Collections.Generic;
using Xunit;

public class CombatTests
{
    /// <summary>
    /// One skill row in the shape ReadSkill reads. The damage figures come only from the effect
    /// text; the description is left empty.
    /// </summary>
    static Dictionary<string, object> Row(string name, int level, string effect)
    {
        return new Dictionary<string, object> { { "skill_name", name }, { "skill_level", level }, { "skill_effect", effect }, { "skill_description", "" } };
    }

    /// <summary>
    /// Wraps the rows as the list under "character_skill", which is the shape of one skill set's
    /// reply.
    /// </summary>
    static Dictionary<string, object> Set(params Dictionary<string, object>[] rows)
    {
        return new Dictionary<string, object> { { "character_skill", new List<object>(rows) } };
    }

    /// <summary>
    /// A hero whose rows give the main strike, a final attack, and a mastered skill with no damage
    /// phrase; the stats are chosen so each number can be worked by hand.
    /// </summary>
    internal static Hunt.Stats Hero()
    {
        // Low and High average to 15000, which the expected means use. Ignore 90 is the value
        // behind RemainingDefense .1 below.
        var stats = new Hunt.Stats { Job = "히어로", Level = 275, Force = 160, Low = 10000, High = 20000, Damage = 50, Normal = 30, Ignore = 90, Crit = 60, CritDamage = 40 };
        var rows = new Dictionary<string, Dictionary<string, object>> {
            { "skill-4", Set(Row("레이징 블로우", 30, "MP 20 소비, 최대 6명의 적을 250% 데미지로 6번 공격"),
                Row("어드밴스드 파이널 어택", 30, "공격 시 60% 확률로 최대 3명의 적을 300% 데미지로 2번 공격")) },
            { "skill-6", Set(Row("에르다 샤워", 30, "에르다의 힘을 모아 주변에 쏟아낸다.")) } };
        // Any set name other than the two keys gets null, so ReadSkill has to cope with sets that
        // are missing.
        Combat.ReadSkill(stats, set => rows.ContainsKey(set) ? rows[set] : null);
        return stats;
    }

    [Fact]
    public void ReadSkillBuildsThePlanAndRecalculatePricesIt()
    {
        var stats = Hero();
        var plan = stats.Plan;
        Assert.Equal("레이징 블로우", stats.Skill);
        Assert.Equal(6, stats.Targets);
        // 250% × 6 hits = 15; × (1 + 30 / 150) = 18; × 15000 × (1 + .6 × (.35 + .4)) = 391500.
        Assert.Equal(15, plan.Main.Factor, 6);
        Assert.Equal(391500, plan.Main.Mean, 6);
        // The bottom of the range is 18 × 10000, with no critical gain added.
        Assert.Equal(180000, plan.Main.Low, 6);
        // The top of the range is 18 × 20000 × 1.9.
        Assert.Equal(684000, plan.Main.High, 6);
        // PerPacket equals the main strike's mean when nothing else is counted per packet.
        Assert.Equal(391500, stats.PerPacket, 6);
        Assert.Equal(.1, stats.RemainingDefense, 6);
        var final = plan.Parts.Find(p => p.Name == "어드밴스드 파이널 어택");
        Assert.Equal("추가타", final.Kind);
        Assert.True(final.Auto);
        Assert.Equal(.6, final.Rate, 6);
        Assert.Equal(3, final.Targets);
        // 300% × 2 hits = 6; × 1.2 = 7.2; × 15000 × 1.45 = 156600. The 60% rate is not in this
        // mean; Rate holds it separately.
        Assert.Equal(156600, final.Mean, 6);
        // A mastered skill with no damage phrase takes the job's mastered number: 1150 × 4 / 100.
        var fountain = plan.Parts.Find(p => p.Name == "에르다 파운틴");
        Assert.True(fountain.Master);
        Assert.Equal(46, fountain.Factor, 6);
        Assert.Equal("소환·설치", fountain.Kind);
    }

    [Fact]
    public void CutPacketsAndImpactFollowThePlan()
    {
        var stats = Hero();
        var field = new Hunt.Spot("275|도원경|봄바람 머무는 곳 1|160|33|275|10640000|82410|300|2080|1000|4|||0".Split('|'));
        // One hit: (391500 + 156600 × .6) × (1 − 300 × .01 × .1) × 1.1 / 10640000 ≈ .0351, so 29 hits.
        Assert.Equal(29, field.Packets(stats));
        Assert.Equal("원킬 미달", field.Cut(stats));
        // At 500000 HP the same hit is about .75 of the HP. At 100000 HP on the next line it is
        // about 3.7 times the HP.
        Assert.Equal("조건부 원킬", new Hunt.Spot("275|도원경|시험|160|33|275|500000|82410|300|2080|1000|4|||0".Split('|')).Cut(stats));
        Assert.Equal("원킬 추정", new Hunt.Spot("275|도원경|시험|160|33|275|100000|82410|300|2080|1000|4|||0".Split('|')).Cut(stats));
        // Impact takes a single part, so the final attack's share is left out here. The .7 is the
        // defense term.
        Assert.Equal(391500 * .7 * 1.1 / 10640000, field.Impact(stats, stats.Plan.Main), 9);
        // A Stats with nothing computed gives the waiting label instead of a cut.
        Assert.Equal("계산 대기", field.Cut(new Hunt.Stats()));
    }

    [Fact]
    public void LabelShowsMasteryRateAndProjectiles()
    {
        // Rate is shown as a whole percent and projectiles as "1/N". The mastery tag comes after
        // the name.
        Assert.Equal("샤드 (마스터)  35% · 1/3발", new Combat.Part { Name = "샤드", Master = true, Rate = .35, Projectiles = 3 }.Label);
        // With none of these set, the label is just the name.
        Assert.Equal("샤드", new Combat.Part { Name = "샤드" }.Label);
    }
}
