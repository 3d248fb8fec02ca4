/*
 * Reads a character's skill rows by calling the supplied reader once per skill set, indexes them
 * by a normalised key, and parses the Korean skill text with regular expressions into damage
 * parts. ReadSkill drives the process: it looks up the job's primary skill in an embedded table
 * and turns it into the main Part, then adds the strikes and buffs listed for the job and for "*".
 * Model.Recalculate must run after the parts are set. It fills each part's Mean, Low and High and
 * writes PerPacket and RemainingDefense into the stats, and MeanImpact, AreaDamage and Damage then
 * read those values. The three lookup tables load from embedded resources before the class is
 * first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class Combat
{
    /// <summary>
    /// One parsed skill row. Text holds the effect text that all number parsing reads, and
    /// Description is read only for the level bonuses of a core enhancement.
    /// </summary>
    private sealed class Skill
    {
        public string Name;
        public string Text;
        public string Description;
        public int Level;
    }

    private sealed class Book
    {
        public readonly Dictionary<string, Skill> Known = new Dictionary<string, Skill>();

        public Book(Func<string, Dictionary<string, object>> read)
        {
            // Sets are read in this fixed order, and the indexer assignment overwrites, so when
            // two sets hold the same key the set read last wins.
            foreach (var set in "1 1.5 2 2.5 3 4 hyperpassive hyperactive 5 6".Split(' '))
                foreach (var row in Nexon.List(read("skill-" + set), "character_skill"))
                {
                    int level;
                    // Rows whose level is zero, negative or not an integer are skipped, as are
                    // rows with an empty name or effect text.
                    if (!int.TryParse(Nexon.Value(row, "skill_level"), out level) || level <= 0) continue;
                    var name = Nexon.Value(row, "skill_name");
                    var text = Nexon.Value(row, "skill_effect");
                    if (name != "" && text != "")
                        Known[Key(name)] = new Skill { Name = name, Level = level, Text = text,
                            Description = Nexon.Value(row, "skill_description") };
                }
        }

        /// <summary>
        /// Resolves a base key to the most advanced variant that is known. It tries the VI form
        /// first, then a few per-skill replacement names, then suffixes from most to least
        /// advanced, ending with the bare key and then I. For example, with both k and kIV known,
        /// Find(k) returns kIV, because IV is tried before the empty suffix. Returns null when
        /// nothing matches.
        /// </summary>
        public Skill Find(string k)
        {
            Skill hit;
            if (Known.TryGetValue(k + "VI", out hit)) return hit;
            if (k == "파이널어택" && (Known.TryGetValue("어드밴스드" + k, out hit) ||
                Known.TryGetValue(k + ":활", out hit) || Known.TryGetValue(k + ":석궁", out hit))) return hit;
            if (k == "마크오브어쌔신" && Known.TryGetValue("마크오브나이트로드", out hit)) return hit;
            if (k == "오비탈플레임" && Known.TryGetValue(k + "IV", out hit)) return hit;
            if (k == "씨서펜트" && Known.TryGetValue("씨서펜트버스트II", out hit)) return hit;
            if (k == "솔라슬래시" && Known.TryGetValue("셀레스티얼비전III", out hit)) return hit;
            if (k == "어스브레이크" && Known.TryGetValue("어드밴스드" + k, out hit)) return hit;
            foreach (var suffix in new[] { "마스터리II", "최종강화", "IV", "III", "II", "ll", "", "I" })
                if (Known.TryGetValue(k + suffix, out hit)) return hit;
            return null;
        }

        /// <summary>
        /// Joins, one per line, the effect texts of every skill whose key starts with k and a
        /// hyphen, leaving out keys that contain 보스. The result is empty when nothing matches, and
        /// Number then reads 0 from it.
        /// </summary>
        public string Hyper(string k)
        { return string.Join("\n", Known.Where(p => p.Key.StartsWith(k + "-") && !p.Key.Contains("보스")).Select(p => p.Value.Text)); }

        /// <summary>
        /// Finds an enhancement skill: its name ends in " 강화", and the rest of the name, keyed and
        /// split on slashes, contains k. Its text must also mention 최종 데미지. The Substring drops
        /// that three-character suffix. Returns the first match in dictionary order, or null.
        /// </summary>
        public Skill Core(string k)
        {
            return Known.Values.FirstOrDefault(s => s.Name.EndsWith(" 강화") &&
                Key(s.Name.Substring(0, s.Name.Length - 3)).Split('/').Contains(k) &&
                s.Text.Contains("최종 데미지"));
        }
    }

    /// <summary>
    /// One damage source or buff. Factor is the total skill percentage divided by 100, Rate is the
    /// chance it fires, and Defense is the fraction of monster defense it still faces. Mean, Low
    /// and High are outputs written by Recalculate.
    /// </summary>
    public sealed class Part
    {
        public string Name;
        public string Kind;
        public double Factor;
        public double Bonus;
        public double Crit;
        public double CritDmg;
        public int Targets;
        public bool Auto;
        public bool Master;
        public bool Enabled;
        /// <summary>
        /// Rate, Defense and Final default to 1, so a part without those effects leaves every
        /// product unchanged.
        /// </summary>
        public double Rate = 1;
        public double Defense = 1;
        public double Final = 1;
        public int Projectiles = 1;
        public double Mean;
        public double Low;
        public double High;
        /// <summary>
        /// Fraction of total crit chance that Recalculate adds to crit damage. Only the 크리티컬리인포스
        /// buff sets it.
        /// </summary>
        public double CritConversion;
        public bool Buff { get { return Kind == "버프"; } }
        public bool Active { get { return Auto || Enabled; } }
        /// <summary>
        /// Builds the display text. For example, Rate .35 with 3 projectiles appends "  35% · 1/3발"
        /// to the name.
        /// </summary>
        public string Label
        {
            get
            {
                var s = Name + (Master ? " (마스터)" : "");
                if (Rate < 1) s += "  " + (Rate * 100).ToString("0.#") + "%";
                if (Projectiles > 1) s += " · 1/" + Projectiles + "발";
                return s;
            }
        }
    }

    /// <summary>
    /// Main is kept apart from Parts and always enters the damage sums, whatever its Active state.
    /// Missing collects the names of linked skills whose numbers could not be parsed.
    /// </summary>
    public sealed class Model
    {
        public readonly List<Part> Parts = new List<Part>();
        public Part Main;
        public readonly List<string> Missing = new List<string>();

        /// <summary>
        /// Works in two passes. The first sums bonus, crit and crit damage over the active buffs
        /// and multiplies their final and defense factors. The second prices every non-buff part,
        /// plus Main, with those totals.
        /// </summary>
        public void Recalculate(Hunt.Stats stats)
        {
            double normal = 0, crit = 0, critDmg = 0, final = 1, ignore = 1;
            foreach (var part in Parts.Where(p => p.Active && p.Buff))
            {
                normal += part.Bonus;
                crit += part.Crit;
                critDmg += part.CritDmg;
                final *= part.Final;
                ignore *= part.Defense;
            }
            // Runs after the buff pass because the conversion uses the summed buff crit plus
            // stats.Crit. For example, 40 + 60 crit with a conversion of .2 adds 20 crit damage.
            foreach (var part in Parts.Where(p => p.Active && p.CritConversion > 0))
                critDmg += (crit + stats.Crit) * part.CritConversion;
            // Inactive non-buff parts are priced as well; only AreaDamage and Damage filter on
            // Active.
            foreach (var part in Parts.Where(p => !p.Buff).Concat(new[] { Main }))
            {
                // Bonus damage is taken relative to 100 + stats.Damage. For example, Factor 3 with
                // buff bonus 20, part bonus 0, stats.Normal 30 and Damage 50 gives 3 * (1 +
                // 50/150) = 4 before the final multiplier.
                var hit = part.Factor * final * (1 + (normal + part.Bonus + stats.Normal) / (100 + stats.Damage));
                // Crit chance is capped at 100%. Crit damage is stored in percent, so 50 becomes
                // .5.
                var rate = Math.Min(1, (crit + part.Crit + stats.Crit) / 100);
                var multiplier = (stats.CritDamage + critDmg + part.CritDmg) / 100;
                // Mean averages the low and high ends of the range and adds expected crit as rate
                // * (.35 + multiplier); rate .5 with multiplier .5 gives 1.425. Low counts crit
                // only when it is certain, at 1.2 + multiplier. High counts it whenever any crit
                // chance exists, at 1.5 + multiplier.
                part.Mean = hit * (stats.Low + stats.High) * .5 * (1 + rate * (.35 + multiplier));
                part.Low = hit * stats.Low * (rate >= 1 ? 1.2 + multiplier : 1);
                part.High = hit * stats.High * (rate > 0 ? 1.5 + multiplier : 1);
            }
            stats.PerPacket = Main.Mean;
            // Combines the stat ignore percent with the product of the buff defense factors. For
            // example, 90 ignore and one buff at .8 leave .1 * .8 = .08.
            stats.RemainingDefense = (1 - stats.Ignore / 100) * ignore;
        }

        /// <summary>
        /// Expected damage after proc rate and defense. Defense is a percentage, scaled by the
        /// remaining defense and the part's own factor, and the multiplier is floored at zero. For
        /// example, defense 300 with .08 remaining gives 1 - .24 = .76.
        /// </summary>
        public double MeanImpact(Part part, Hunt.Stats s, int defense)
        { return part.Mean * part.Rate * Math.Max(0, 1 - defense * .01 * s.RemainingDefense * part.Defense); }

        /// <summary>
        /// Adds the main attack unscaled, then each active non-buff part weighted by the share of
        /// targets it reaches. For example, 2 targets times 3 projectiles covers 6, which gives
        /// full weight against 5 targets and 6/10 against 10.
        /// </summary>
        public double AreaDamage(Hunt.Stats s, int defense, int targets)
        {
            var area = MeanImpact(Main, s, defense);
            foreach (var part in Parts)
                if (part.Active && !part.Buff)
                {
                    var volleys = Math.Max(1, part.Targets) * part.Projectiles;
                    area += MeanImpact(part, s, defense) * Math.Min(1, volleys / (double)targets);
                }
            return area;
        }

        /// <summary>
        /// Sums one hit from Main and from each active non-buff part. A negative bound gives Low
        /// for parts that always fire and zero for proc parts. A positive bound gives High and
        /// ignores Rate. Zero gives Mean weighted by Rate.
        /// </summary>
        public double Damage(Hunt.Stats s, int defense, int bound)
        {
            double damage = 0;
            foreach (var part in Parts.Concat(new[] { Main }))
                if (!part.Buff && (part == Main || part.Active))
                {
                    var hit = bound < 0 ? (part.Rate == 1 ? part.Low : 0) : bound > 0 ? part.High : part.Mean * part.Rate;
                    damage += hit * Math.Max(0, 1 - defense * .01 * s.RemainingDefense * part.Defense);
                }
            return damage;
        }
    }

    /// <summary>
    /// Clears the plan and result fields first, so an early return leaves them empty instead of
    /// holding an earlier character's values. It returns without a plan when the job has no primary
    /// skill, the skill is not in the book, or its text yields no damage phrase.
    /// </summary>
    public static void ReadSkill(Hunt.Stats stats, Func<string, Dictionary<string, object>> read)
    {
        stats.Plan = null;
        stats.PerPacket = 0;
        stats.Skill = "";
        stats.Targets = 0;
        var primary = Key(Primary(stats.Job));
        if (primary == "") return;
        var book = new Book(read);
        var skill = book.Find(primary);
        if (skill == null) return;
        // For 아델, hyper bonuses are searched under 트리거 instead of the primary key.
        var main = Strike(book, primary, skill, skill.Text, stats.Job == "아델" ? "트리거" : primary);
        if (main == null) return;
        var model = new Model { Main = main };
        stats.Skill = main.Name;
        stats.Targets = main.Targets;
        // Job-specific tokens come before the shared "*" tokens. Every job that has a primary
        // skill needs an effects row, or the indexer throws.
        foreach (var token in links[stats.Job].Concat(links["*"]))
        {
            var part = Linked(stats, book, token, model);
            if (part != null) model.Parts.Add(part);
        }
        stats.Plan = model;
        model.Recalculate(stats);
    }

    /// <summary>
    /// Returns the job's primary skill name, or an empty string for a job missing from the table,
    /// which makes ReadSkill stop.
    /// </summary>
    public static string Primary(string job)
    { string value; return skills.TryGetValue(job, out value) ? value : ""; }

    /// <summary>
    /// Damage multiplier for a level gap. Gaps of zero or more give 1.1 plus .02 per level, capped
    /// at 5 levels, so 3 gives 1.16. Gaps of -1 to -4 read the table, where -2 gives 1.007. diff
    /// must be at least -4, since lower values index past the table.
    /// </summary>
    public static double LevelDamage(int diff)
    {
        var gap = new[] { 1.1, 1.053, 1.007, .962, .918 };
        return diff >= 0 ? 1.1 + .02 * Math.Min(5, diff) : gap[-diff];
    }

    /// <summary>
    /// The gap counts in either direction: 1.2 within 1 level, 1.1 within 4, otherwise 1.05.
    /// </summary>
    public static double Experience(int diff)
    {
        if (Math.Abs(diff) <= 1) return 1.2;
        if (Math.Abs(diff) <= 4) return 1.1;
        return 1.05;
    }

    /// <summary>
    /// Parses the first capture group of the first match with the invariant culture, or returns 0
    /// when there is no match. Callers treat 0 as an absent effect.
    /// </summary>
    private static double Number(string s, string pattern)
    {
        var match = Regex.Match(s, pattern);
        return match.Success ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// Reads the percentage and hit count from the text before the passive marker. It then applies
    /// hyper adjustments found under group and the core enhancement for k. Returns null when no
    /// damage phrase is found or the factor or hit count is not positive.
    /// </summary>
    private static Part Strike(Book book, string k, Skill skill, string text, string group)
    {
        var body = text.Split(new[] { "[패시브 효과" }, StringSplitOptions.None)[0];
        // Group 1 is the percentage, group 2 the hit count and group 3 an optional repeat count.
        // For example, "250% 데미지로 최대 8명의 적을 6번씩 2회" gives 250 and 6 * 2 = 12 hits.
        var match = Regex.Match(body, @"([\d,]+(?:\.\d+)?)%의?\s*" +
            @"(?:데미지로|데미지의|추가타|폭발 데미지|로\s+(?=\d+번))" +
            @"\s*(?:최대\s*\d+명의 적을\s*)?(?:(\d+)번(?:씩\s*(\d+)회)?)?");
        if (!match.Success) return null;
        // double.Parse accepts commas as thousands separators here, so 1,200 reads as 1200.
        double factor = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        double hits = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 1;
        if (match.Groups[3].Success) hits *= int.Parse(match.Groups[3].Value);
        if (factor <= 0 || hits <= 0) return null;
        var hyper = book.Hyper(group);
        // Hyper texts can add hits and subtract percentage points before Factor is formed. For
        // example, 250% over 12 hits gives Factor 30.
        hits += Number(hyper, @"공격 횟수\s*(\d+)\s*(?:회\s*)?증가");
        factor -= Number(hyper, @"데미지\s*(\d+)%p\s*감소");
        // Defense multiplies the remaining fractions: 20% ignore from the skill and 10% from hyper
        // leave .8 * .9 = .72.
        var part = new Part
        {
            Name = skill.Name,
            Targets = (int)Number(body, @"최대\s*(\d+)명의 적"),
            Factor = factor * hits / 100,
            Bonus = Number(body, @"일반 몬스터 공격 시 데미지\s*(\d+)%") + Number(hyper, @"(?m)^데미지\s*(\d+)%\s*증가"),
            Crit = Number(body, @"추가 크리티컬 확률\s*(\d+)%"),
            Defense = (1 - Number(body, @"(?:방어율 무시|몬스터의 방어율)\s*(\d+)%") / 100) *
                (1 - Number(hyper, @"방어율 무시\s*(\d+)%") / 100)
        };
        // When the text describes a bounce to 3 more enemies, the target count is set to 4.
        if (k == "쉐도우배트" && body.Contains("3명의 적에게 튕겨")) part.Targets = 4;
        var enhancement = book.Core(k);
        if (enhancement != null)
        {
            // The enhancement's final damage percent scales Factor, so 60% turns 30 into 48. Level
            // 40 adds defense ignore, and level 20 adds normal bonus and targets, all read from
            // Description.
            part.Factor *= 1 + Number(enhancement.Text, @"최종 데미지\s*([\d.]+)%") / 100;
            if (enhancement.Level >= 40)
                part.Defense *= 1 - Number(enhancement.Description, @"40레벨\s*:\s*몬스터 방어율 무시 (\d+)%") / 100;
            if (enhancement.Level >= 20)
            {
                part.Bonus += Number(enhancement.Description, @"20레벨\s*:\s*일반 몬스터 공격 시 데미지 (\d+)%");
                part.Targets += (int)Number(enhancement.Description, @"20레벨\s*:\s*최대 공격 가능 대상 (\d+) 증가");
            }
        }
        return part;
    }

    /// <summary>
    /// A few names get their own formula. The rest read final damage, bonus, defense ignore, crit
    /// and crit damage from the text before the passive marker. Returns null when the buff changes
    /// nothing from the defaults, or when Final is zero or negative.
    /// </summary>
    private static Part Buff(string job, string name, Skill skill)
    {
        var text = skill.Text;
        var part = new Part { Kind = "버프", Name = skill.Name };
        // 엘리멘탈고스트 instead raises Final by repeat count times afterimage percent, so 2 repeats at
        // 50% make Final 2.
        if (name == "크리티컬리인포스") part.CritConversion = Number(text, @"크리티컬 확률의 (\d+)%") / 100;
        else if (name == "엘리멘탈고스트") part.Final += Number(text, @"같은 스킬로 (\d+)번") * Number(text, @"잔상의 최종 데미지는 (\d+)%") / 100;
        else if (name == "블루블러드" || name == "쉐도우파트너" || name == "미러이미징" || name == "버추얼프로젝션")
        {
            part.Final += Number(text, @"최종 데미지의\s*(\d+)%") / 100;
            // Of this group, only 블루블러드 can be automatic, and only when its text has a passive
            // section.
            part.Auto = name == "블루블러드" && text.Contains("패시브 효과");
        }
        else if (name == "벅샷")
        {
            // For 벅샷, Final is replaced rather than added to: 3 times at 45% gives 1.35.
            part.Auto = text.Contains("패시브 효과");
            part.Final = Number(text, @"공격 횟수\s*(\d+)배") * Number(text, @"최종 데미지\s*(\d+)%로") / 100;
        }
        else if (name == "그란디스여신의축복")
        {
            var entry = job == "렌" || job == "라라" || job == "호영" ? "아니마" :
                job == "아델" || job == "칼리" || job == "아크" || job == "일리움" ? "레프" : "노바";
            // The lookahead ends the section at the next 레프, 아니마 or 호영은 label or at the end of the
            // text. When the section is not found, nothing is added.
            var section = Regex.Match(text, entry + @"\s*:(.*?)(?=레프\s*:|아니마\s*:|호영은|$)", RegexOptions.Singleline);
            part.Final += Number(section.Value, @"최종 데미지\s*([\d.]+)%") / 100;
        }
        else
        {
            var effects = text.Split(new[] { "[패시브 효과" }, StringSplitOptions.None)[0];
            part.Final += Number(effects, @"최종 데미지\s*([\d.]+)%\s*증가") / 100;
            // The lookbehinds keep 최종 데미지 and 크리티컬 데미지 from being read as plain bonus damage.
            part.Bonus = Number(effects, @"(?<!최종 )(?<!크리티컬 )데미지\s*(\d+)%(?:\s*증가|, 공격력)");
            part.Defense *= 1 - Number(effects, @"방어율 무시\s*(\d+)%") / 100;
            part.Crit = Number(effects, @"크리티컬 확률\s*(\d+)%");
            part.CritDmg = Number(effects, @"크리티컬 데미지\s*(\d+)%");
        }
        if (name == "레디투다이") part.Name += " 1단계";
        return part.Final <= 0 || part.CritConversion == 0 && part.Final == 1 && part.Bonus == 0 && part.Crit == 0 && part.CritDmg == 0 && part.Defense == 1 ? null : part;
    }

    /// <summary>
    /// The token's first character is the marker: B builds a buff, and any other marker parses a
    /// strike. The rest of the token names the skill, optionally followed by @ and a phrase where
    /// parsing starts. A skill not in the book gives null, and a known skill that yields no numbers
    /// goes into Missing.
    /// </summary>
    private static Part Linked(Hunt.Stats s, Book b, string token, Model m)
    {
        var marker = token[0];
        var select = token.Substring(1).Split('@');
        var k = select[0];
        var skill = b.Find(k);
        if (skill == null) return null;
        if (marker == 'B')
        {
            // This buff is skipped when 샤프아이즈 is also known.
            if (k == "쓸만한샤프아이즈" && b.Find("샤프아이즈") != null) return null;
            return Buff(s.Job, k, skill);
        }
        var text = skill.Text;
        if (select.Length == 2)
        {
            // With an @ phrase, only the text from that phrase onward is parsed, and the token is
            // dropped when the phrase is absent.
            var start = text.IndexOf(select[1], StringComparison.Ordinal);
            if (start < 0) return null;
            text = text.Substring(start);
        }
        if (k == "캡틴디그니티") text = text.Substring(Math.Max(0, text.IndexOf("파이널 어택류", StringComparison.Ordinal)));
        var part = Strike(b, k, skill, text, k);
        string[] mastery;
        // For a level 30 skill without a parseable damage phrase, the job's mastered row supplies
        // a number at a per-skill column. Factor becomes that number times 4, 8 or 6 over 100, so
        // 200 in column 1 gives 8.
        if (part == null && skill.Level == 30 && mastered.TryGetValue(s.Job, out mastery))
        {
            var index = k == "에르다샤워" ? 1 : k == "솔야누스:새벽" ? 2 : k == "솔야누스:황혼" ? 3 :
                k == "스파이더인미러" ? 4 : k == "크레스트오브더솔라" ? 5 : 0;
            if (index > 0 && int.Parse(mastery[index]) > 0)
                part = new Part { Name = skill.Name, Factor = int.Parse(mastery[index]) * (index == 1 ? 4 : index == 4 ? 8 : 6) / 100d, Master = true };
        }
        if (part == null) { m.Missing.Add(k == "에르다샤워" ? "에르다 파운틴" : skill.Name); return null; }
        // S gives 소환·설치, M, F and P give 사출, and the rest give 추가타. A, P and D make the part
        // automatic.
        part.Kind = marker == 'S' ? "소환·설치" : marker == 'M' || marker == 'F' || marker == 'P' ? "사출" : "추가타";
        part.Auto = marker == 'A' || marker == 'P' || marker == 'D';
        if (marker == 'P' || marker == 'A' || marker == 'F')
        {
            // Rate comes from the first "N% 확률로" phrase, capped at 1. For 느와르카르트 the chance is
            // scaled by crit capped at 100, so 50% at 80 crit becomes 40%.
            var chance = Number(text, @"(\d+(?:\.\d+)?)%의?\s*확률로");
            if (k == "여우령") chance += Number(b.Hyper(k), @"소환 확률\s*(\d+)%");
            if (k == "느와르카르트") chance *= Math.Min(100, s.Crit) / 100;
            if (k == "소울시커")
            {
                var expert = b.Find("소울시커엑스퍼트");
                if (expert == null) return null;
                // 소울시커 takes its chance and a factor multiplier from the expert skill, and the
                // part is dropped when that skill is not known.
                chance = Number(expert.Text, @"(\d+)%\s*확률로") + Number(expert.Text, @"생성 확률\s*(\d+)%");
                part.Factor *= Number(expert.Text, @"스킬 데미지의\s*(\d+)%") / 100;
            }
            if (chance <= 0 || part.Factor <= 0) { m.Missing.Add(skill.Name); return null; }
            part.Rate = Math.Min(1, chance / 100);
        }
        if (k == "샤드" && b.Find("원더") == null) return null;
        // For these keys, Projectiles is the count after the named object word, at least 1.
        // AreaDamage multiplies targets by it, and Label shows it as 1/N.
        if (k == "매화검2초식:쇄매" || k == "샤드" || k == "텔레키네시스" || k == "마크오브어쌔신" ||
            k == "환영분신부" || k == "크래프트:자벨린" || k == "로켓시스템" || k == "권술:호접지몽")
            part.Projectiles = Math.Max(1, (int)Number(text, @"(?:꽃잎이|조각|에너지탄|표창|분신|파편|로켓|나비를)\s*(\d+)(?:개|마리)"));
        // These keys get fixed display names in place of the skill name.
        if (k == "매직서킷풀드라이브") part.Name = "마력 폭풍";
        if (k == "매화검절기:만리향") part.Name = "만리향 · 참매 1회";
        if (k == "망혼각성") part.Name = "망혼각성 · 천아 1회";
        if (k == "어스브레이크") part.Name = "어스 브레이크 · 충격파";
        if (k == "크래프트:자벨린") part.Name = "자벨린 · 파편";
        if (k == "플레인차지드라이브") part.Name = "플레인 스펠";
        if (k == "스파이더인미러") part.Name = "거울 속의 거미";
        if (k == "크레스트오브더솔라") part.Name = "불꽃의 문양";
        if (k == "에르다샤워") part.Name = "에르다 파운틴";
        if (k == "엘리멘탈고스트") part.Name = "에우렐의 형상";
        if (k == "오라웨폰") part.Name = "오라 파동";
        return part;
    }

    /// <summary>
    /// Streams an embedded resource line by line, skipping empty lines and splitting the rest on
    /// '|'. A missing resource makes the StreamReader constructor throw when enumeration starts.
    /// </summary>
    internal static IEnumerable<string[]> Rows(string name)
    {
        using (var reader = new StreamReader(typeof(Combat).Assembly.GetManifestResourceStream(name)))
            for (string line; (line = reader.ReadLine()) != null;)
                if (line.Length > 0) yield return line.Split('|');
    }
    /// <summary>
    /// Keyed by the first column, and ToDictionary throws on a duplicate key. mastered keeps the
    /// whole row, so its indexes count the job name as column 0.
    /// </summary>
    private static readonly Dictionary<string, string> skills = Rows("jobs").ToDictionary(r => r[0], r => r[1]);
    private static readonly Dictionary<string, string[]> links = Rows("effects")
        .ToDictionary(r => r[0], r => r.Skip(1).ToArray());

    private static readonly Dictionary<string, string[]> mastered = Rows("mastered")
        .ToDictionary(r => r[0], r => r);

    /// <summary>
    /// Removes spaces and replaces the Roman numeral glyphs with ASCII letters, so book keys and
    /// lookup keys compare equal.
    /// </summary>
    private static string Key(string text)
    { return text.Replace(" ", "").Replace("Ⅳ", "IV").Replace("Ⅲ", "III").Replace("Ⅱ", "II"); }
}
