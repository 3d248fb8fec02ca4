/*
 * Recommends a place to train or hunt from a character level that only counts once it has been
 * seen repeatedly, plus optional character stats. Observe debounces level readings into Level and
 * Signal, and Current, Minimum and Paint all derive their output from Level, Matched, Easy and
 * Offline on each call. Route picks from the route table for levels 10–259, while levels 260–289
 * rank the field table, either locally or from a server reply in Stats.Server. Data and Read
 * round-trip the overlay settings through a text file, one value per line. Spot parses both tables
 * and scores fields by experience and estimated kill fraction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal sealed class Hunt
{
    public Point? Anchor;
    public bool HintClosed;
    public int Level;
    /// <summary>
    /// Both tables are parsed once for the whole process; rows with at most six columns take the
    /// short route layout in the Spot constructor, and longer rows take the full field layout.
    /// </summary>
    static readonly Spot[] spots = Combat.Rows("fields").Select(row => new Spot(row)).ToArray(), routes = Combat.Rows("routes").Select(row => new Spot(row)).ToArray();
    int candidate, count;

    /// <summary>
    /// Returns true when either Level or Signal changed, so the caller only needs to repaint then.
    /// </summary>
    public bool Observe(int value)
    {
        string old = Signal;
        int previous = Level;
        // A zero reading clears the streak but keeps the last accepted Level, so a single failed
        // capture never drops the shown level.
        if (value == 0) { candidate = count = 0; Signal = Level == 0 ? "화면 확인 필요" : "마지막 확인값"; }
        else
        {
            // A new value restarts the streak; for example, readings of 120, 120 and 121 leave
            // count at 1 for 121, and Level stays unchanged.
            if (value != candidate) { candidate = value; count = 0; }
            if (count < 3) count++;
            // Level is only accepted on the third consecutive equal reading; count is capped at 3,
            // so later repeats keep Signal live without re-counting.
            if (count == 3) { Level = value; Signal = "실시간"; }
            else Signal = Level == 0 ? "화면 확인 중" : "변경 확인 중";
        }
        return previous != Level || old != Signal;
    }

    public string Data { get { return string.Join("\n", new[] { Anchor.HasValue ? Anchor.Value.X + "," + Anchor.Value.Y : "", HintClosed.ToString(), bool.FalseString, "0", "live", Easy ? "easy" : "", Monitor }) + "\n"; } }
    public static Hunt Read(string path)
    {
        var h = new Hunt();
        if (!File.Exists(path)) return h;
        var d = File.ReadAllLines(path);
        // A file with fewer than six lines is ignored entirely and defaults are kept, even if its
        // anchor line is valid.
        if (d.Length < 6) return h;
        var p = d[0].Split(','); int x, y;
        if (p.Length == 2 && int.TryParse(p[0], out x) && int.TryParse(p[1], out y)) h.Anchor = new Point(x, y);
        bool.TryParse(d[1], out h.HintClosed);
        h.Easy = d[5] == "easy";
        if (d.Length > 6) h.Monitor = d[6];
        return h;
    }

    public Stats Character = new Stats();
    public bool Easy, Offline, HoverMode;
    /// <summary>
    /// Stats only count when they were taken at the currently accepted Level; otherwise every
    /// stats-based path treats the character as unknown.
    /// </summary>
    public Stats Matched { get { return Character == null || Character.Level != Level ? null : Character; } }
    /// <summary>
    /// Reference covers offline use in the 260–289 band without matched stats, where fields are
    /// ranked by table data alone.
    /// </summary>
    bool Reference { get { return Offline && Matched == null && Level >= 260 && Level <= 289; } }
    public bool Training { get { return Level >= 10 && Level < 260; } }
    /// <summary>
    /// Keeps routes already unlocked at Level. "S" rows are only eligible in efficient mode and
    /// when the known Star value reaches the row's Force.
    /// </summary>
    Spot Route(Stats s)
    {
        var rows = routes.Where(m => m.From <= Level && (m.Kind != "S" || !Easy && s != null && s.Star >= m.Force));
        if (Level >= 200)
        {
            int arc = s == null ? -1 : s.Arcane;
            // With a known Arcane value below 30, the last pre-200 route of the mode's kind ("T"
            // for easy, blank otherwise) is returned instead.
            if (arc >= 0 && arc < 30)
            {
                return routes.Last(m => m.From < 200 && m.Kind == (Easy ? "T" : ""));
            }
            rows = rows.Where(m => m.From >= 200 && (arc < 0 || m.Force <= arc));
        }
        // Prefers the highest unlocked From, then the mode's preferred kind, then non-"T" rows.
        // First() needs at least one remaining row.
        return rows.OrderByDescending(m => m.From).ThenByDescending(m => Easy ? m.Kind == "T" : m.Kind == "S").ThenBy(m => m.Kind == "T").First();
    }
    /// <summary>
    /// Allows monsters from 9 levels below to 4 levels above the character. At Level 270 that means
    /// monster levels 261 to 274.
    /// </summary>
    IEnumerable<Spot> Candidates() { return spots.Where(map => map.From <= Level && Level - map.Monster <= 9 && map.Monster - Level <= 4); }
    public static Spot Find(HuntReply.Field f, Stats s)
    {
        // Accepts the server's pick only if the character's Force covers it and a table field
        // matches its map, region and force under the same level window.
        if (f == null || f.need > s.Force) return null;
        return spots.FirstOrDefault(p => p.Name == f.map && p.Region == f.region && p.Force == f.need && p.From <= s.Level && s.Level - p.Monster <= 9 && p.Monster - s.Level <= 4);
    }
    /// <summary>
    /// Order matters: training levels always use routes, then the offline reference ranking, then a
    /// server reply if present. Otherwise it falls back to a local ranking limited to fields whose
    /// Force the character meets.
    /// </summary>
    public Spot Current
    {
        get
        {
            Stats s = Matched;
            if (Training) return Route(s);
            if (Reference) return Candidates().OrderBy(map => Easy ? map.Difficulty : 0).ThenByDescending(map => map.Exp * map.Spawn * Combat.Experience(Level - map.Monster)).ThenBy(map => map.Difficulty).ThenBy(map => map.Width).FirstOrDefault();
            if (s == null || Level < 260 || Level > 289 || string.IsNullOrEmpty(s.Job)) return null;
            if (s.Server != null) return Find(Easy ? s.Server.terrain : s.Server.efficiency, s);
            return Candidates()
                .Where(map => map.Force <= s.Force)
                .OrderBy(map => Easy ? map.Difficulty : 0)
                .ThenByDescending(map => map.Yield(s))
                .ThenBy(map => map.Difficulty)
                .ThenByDescending(map => map.Wave(s))
                .ThenBy(map => map.Width)
                .FirstOrDefault();
        }
    }
    /// <summary>
    /// Lowest-force eligible field, with ties going to the monster level nearest the character.
    /// Paint shows it when no field is reachable.
    /// </summary>
    public Spot Minimum { get { return Matched != null && Level >= 260 && Level <= 289 ? Candidates().OrderBy(map => map.Force).ThenBy(map => Math.Abs(map.Monster - Level)).FirstOrDefault() : null; } }

    public string Monitor = "", WaitReason = "", Signal = "화면 확인 중", Missing = "API 연결 필요", DisplayName = "", Notice = "";
    public static readonly Rectangle ModeBounds = new Rectangle(230, 29, 60, 34);
    static void DrawForce(Graphics g, int current, int required)
    {
        var flags = TextFormatFlags.Right;
        string force = required.ToString();
        // The required value is right-aligned ending at x 345. For required 1000 it gets width 39,
        // the divider sits at 306, and the current value fills 211 to 292.
        int forceWidth = force.Length * 9 + 3;
        int divider = 345 - forceWidth, currentWidth = divider - 14 - 211;
        int color = current < required ? 0xFF7777 : Theme.Text;
        Theme.T(g, current.ToString(), 211, 90, currentWidth, 23, 15, color, true, flags);
        Theme.T(g, "/", divider - 13, 90, 13, 23, 14, Theme.Muted, false, TextFormatFlags.HorizontalCenter);
        Theme.T(g, force, divider, 90, forceWidth, 23, 14, Theme.Muted, false, flags);
    }

    /// <summary>
    /// True in exactly the states where Current can return a recommendation, so the mode toggle is
    /// only shown when it changes something.
    /// </summary>
    public bool ModeVisible { get { return Training || Reference || Matched != null && Level >= 260 && Level <= 289; } }
    public void Paint(Graphics g)
    {
        Stats s = Matched;
        Spot map = Current;
        int titleWidth = 155, valueX = 15, valueW = 107;
        string level = Level > 0 ? "Lv." + Level : "사냥터";
        if (s != null) level += "  " + s.Job;
        else if (Reference) level += "  사냥터 참고";
        Theme.Surface(g, 360, 120, 14, 0x0E1116, 0);
        
        var rightText = TextFormatFlags.Right;
        Theme.T(g, level, valueX, 4, titleWidth, 27, 14, Theme.Label, true, TextFormatFlags.Default);
        Theme.T(g, s == null ? Notice : DisplayName, 170, 4, 112, 27, 13, Theme.Muted, false, rightText);
        Theme.Rule(g, valueX, 68, 330);

        // When no field is reachable but a minimum exists, that field's region and force are still
        // shown, and the name slot gets a shortage label instead.
        Spot display = map ?? Minimum;
        if (display == null)
        {
            // Picks the waiting message by cause: no level yet, level outside the supported band,
            // matched stats with no qualifying field, stats at another level, or no stats at all.
            string text = Level == 0 ? (WaitReason != "" ? WaitReason : "레벨 확인 중")
                : Level < 260 || Level > 289 ? "Lv. 10–289" : s != null ? "추천 조건 미충족" : Character != null ? "캐릭터 레벨 불일치" : Missing;
            Theme.T(g, text, valueX, 29, 267, 34, 18, Theme.Text, true);
            Theme.T(g, "Ctrl + F8", valueX, 77, 330, 30, 14, Theme.Label);
        }
        else
        {
            // Long names get a smaller font: over 13 characters use 13, 12–13 use 15, and shorter
            // names use 17.
            int titleTop = 28, titleSize = display.Name.Length > 13 ? 13 : (display.Name.Length > 11 ? 15 : 17);
            int pin = 23, pinPoint = 46;
            Theme.Pin(g, pin, pinPoint);
            int nameStart = 39, nameEnd = 230, nameWidth = nameEnd - nameStart;
            Theme.T(g, map == null ? "어센틱포스 부족" : map.Name, nameStart, titleTop, nameWidth, 36, titleSize, Theme.Text, true);
            if (HoverMode) Theme.Box(g, 230, 30, 60, 32, 7, 0x22272D, 0x353B44);
            Theme.T(g, Easy ? "지형" : "효율", 231, 29, 37, 34, 14, Theme.Gold, true, rightText);
            bool arcane = display.From >= 200;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Theme.C(Theme.Muted), 1.5f))
            {
                pen.LineJoin = LineJoin.Round; pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                g.DrawLines(pen, new[] { new PointF(276f, 42.5f), new PointF(279.5f, 46f), new PointF(276f, 49.5f) });
            }

            if (Training || Reference)
            {
                Theme.T(g, "지역", 15, 72, 126, 18, 12, Theme.Muted, false);
                Theme.T(g, display.Region, 15, 90, 132, 23, 15, Theme.Text, true);
                if (display.Force > 0)
                {
                    // Route spots from level 200 compare against Arcane, and earlier ones against
                    // Star. Without stats, -1 switches to showing only the requirement.
                    int current = s == null ? -1 : arcane ? s.Arcane : s.Star;
                    string label = Reference ? "어센틱포스" : arcane ? "아케인포스" : "스타포스";
                    Theme.T(g, current < 0 ? "필요 " + label : label, 213, 72, 132, 18, 12, Theme.Muted, false, rightText);
                    if (current < 0)
                    {
                        Theme.T(g, display.Force.ToString(), 217, 90, 128, 23, 15, Theme.Text, true, rightText);
                    }
                    else
                    {
                        DrawForce(g, current, display.Force);
                    }
                }
                else
                {
                    // Rows with no force requirement show their Note instead, with a label chosen
                    // by level band or by the note's prefix.
                    Theme.T(g, Level >= 200 ? "아케인포스 30 미만" : display.Note.StartsWith("길라잡이") ? "이동" : "사냥 정보", 149, 72, 196, 18, 12, Theme.Muted, false, rightText);
                    Theme.T(g, display.Note, 136, 90, 209, 23, 14, Theme.Text, true, rightText);
                }
                return;
            }
            // From here the stats path runs, which is only reached when Matched is non-null
            // because Current and Minimum both require it.
            int infoTop = 72, valueTop = 90, startX = 15;
            Theme.T(g, "인게임 전투력", startX, infoTop, 102, 18, 12, Theme.Muted);
            Theme.T(g, s.Power.ToString("N0"), startX, valueTop, valueW, 23, 15, Theme.Text, true);

            int regionX = 131, regionW = 100;
            int forceLabelX = 239, forceLabelW = 106;
            Theme.T(g, "지역", regionX, infoTop, regionW, 18, 12, Theme.Muted);
            Theme.T(g, display.Region, regionX, valueTop, regionW, 23, 15, Theme.Text, true);
            Theme.T(g, "어센틱포스", forceLabelX, infoTop, forceLabelW, 18, 12, Theme.Muted, false, rightText);
            DrawForce(g, s.Force, display.Force);
        }
    }
    public sealed class Stats
    {
        public int Level, Star = -1, Arcane = -1, Force;
        public HuntReply Server;
        public long Power;
        public string Job, Skill = "";
        public Combat.Model Plan;
        public double Low, High, Damage, Normal, Ignore, Crit, CritDamage, PerPacket, RemainingDefense;
        public int Targets;
    }

    public sealed class Spot
    {
        public readonly int From, Force, Monster, Spawn, Defense, Width, Height, Tiers, Difficulty;
        public readonly long Hp, Exp;
        public readonly string Region, Name, Note, Kind;
        public string Terrain { get { return Difficulty == 0 ? "쉬움" : Difficulty == 1 ? "보통" : "어려움"; } }
        /// <summary>
        /// Short rows are From, Region, Name, Note, optional Kind and optional Force. Full rows
        /// read columns 0 to 11 and 14, and skip 12 and 13.
        /// </summary>
        public Spot(string[] row)
        {
            From = int.Parse(row[0]); Region = row[1]; Name = row[2];
            if (row.Length <= 6)
            {
                Note = row[3]; Kind = row.Length > 4 ? row[4] : ""; Force = row.Length > 5 ? int.Parse(row[5]) : 0; return;
            }
            Force = int.Parse(row[3]); Spawn = int.Parse(row[4]); Monster = int.Parse(row[5]); Hp = long.Parse(row[6]); Exp = long.Parse(row[7]);
            Defense = int.Parse(row[8]); Width = int.Parse(row[9]); Height = int.Parse(row[10]); Tiers = int.Parse(row[11]); Difficulty = int.Parse(row[14]);
        }
        public double Wave(Stats s) { return Exp * Spawn * Combat.Experience(s.Level - Monster); }
        /// <summary>
        /// The force surplus bonus is capped at 50, giving at most a 25% gain. A surplus of 20
        /// gives a factor of 1.1.
        /// </summary>
        public double Impact(Stats s, Combat.Part part) { return s.Plan.MeanImpact(part, s, Defense) * Combat.LevelDamage(s.Level - Monster) * (1 + Math.Min(50, s.Force - Force) / 200.0) / Hp; }
        public double Fraction(Stats s, int bound = 0)
        {
            // Returns 0 without damage data, when Force is short, when the field is still locked,
            // or when the monster is more than 4 levels above the character.
            if (s.PerPacket <= 0 || s.Force < Force || s.Level < From || s.Level - Monster < -4) return 0;
            double hit = s.Plan == null ? s.PerPacket * (1 - Defense * .01 * s.RemainingDefense) : s.Plan.Damage(s, Defense, bound);
            return hit * Combat.LevelDamage(s.Level - Monster) * (1 + Math.Min(50, s.Force - Force) / 200.0) / Hp;
        }
        /// <summary>
        /// Bound -1 and 1 give the low and high damage estimates: a low estimate of at least one
        /// kill is certain, and a high estimate below one is impossible.
        /// </summary>
        public string Cut(Stats s)
        {
            if (s.Plan == null) return "계산 대기";
            if (Fraction(s, -1) >= 1) return "원킬 추정";
            if (Fraction(s, 1) < 1) return "원킬 미달";
            return "조건부 원킬";
        }
        public double Packets(Stats s)
        {
            // Hits needed per kill, so a fraction of 0.4 needs 3 hits. Zero marks an unusable
            // field.
            double f = Fraction(s); return f > 0 ? Math.Ceiling(1 / f) : 0;
        }
        public double Yield(Stats s)
        {
            if (s.PerPacket <= 0) return Wave(s);
            // Number of attacks needed to cover the spawn; with 20 monsters and 8 targets per hit,
            // that is 3.
            double targets = s.Targets > 0 ? Math.Ceiling((double)Spawn / s.Targets) : 1;
            double oneHit = s.Plan == null ? Fraction(s) : s.Plan.AreaDamage(s, Defense, Math.Max(1, s.Targets)) * Combat.LevelDamage(s.Level - Monster) * (1 + Math.Min(50, s.Force - Force) / 200.0) / Hp;
            // The damage fraction is capped at 1, so overkill adds nothing. Yield is experience
            // per wave scaled by the share killed per attack, divided by the attacks needed.
            return Wave(s) * Math.Min(1, oneHit) / targets;
        }
    }
}
