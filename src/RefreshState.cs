/*
 * Tracks one character in levels 260 to 289, fetches its stats on a schedule and draws a countdown
 * ring. Tick is the entry point: in remote mode it hands off to ServerTick, which calls
 * HuntReply.Load and checks the reply with Match; otherwise it lists profiles, picks the one at
 * the given level and refreshes it through Select. Both paths share Busy, Due, Retry and
 * nextClick, so manual clicks are throttled to one per 30 seconds and a failure blocks fetching
 * until Retry. Paint reads the same fields each frame, animating a sweep while Busy and easing
 * back to the remaining time afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
/// <summary>
/// Enabled is fixed at construction. started and finished hold Stopwatch milliseconds, with -1
/// meaning that phase of the animation is not running.
/// </summary>
internal sealed class RefreshState{public List<Profile> Profiles=new List<Profile>();public Hunt.Stats Stats;public Profile Selected;public string Force="",Error="";public DateTime Due,Last,Retry;public bool Enabled=HuntReply.Endpoint!=""||File.Exists(Nexon.Credential),Busy;Nexon api;DateTime nextLookup,nextClick;public readonly bool Remote=HuntReply.Endpoint!="";public string Nickname="";public int BoundLevel;readonly Stopwatch motion=Stopwatch.StartNew();long started=-1,finished=-1;double startFraction,endFraction,finishAngle;
/// <summary>
/// Clears everything tied to the previous nickname, including the click throttle, so the next tick
/// may fetch at once.
/// </summary>
public void Bind(string name)
{
Nickname=name;
Stats=null;
Selected=null;
BoundLevel=0;
Error="";
Last=Due=Retry=nextClick=DateTime.MinValue;
}
async Task ServerTick(int level,bool manual)
{
// Captured before awaiting so a Bind during the request can be detected afterwards.
var name=Nickname;
if(level!=BoundLevel)
{
Stats=null;
Selected=null;
Error="";
Retry=Due=DateTime.MinValue;
BoundLevel=level;
}
// The level is recorded even when out of range, so a later change back still resets state.
if(level<260||level>289||name==""||Busy)return;
var now=DateTime.UtcNow;
// Retry blocks both kinds of call; manual calls also wait for the 30-second throttle, automatic
// ones for Due.
if(now<Retry||(manual?now<nextClick:now<Due))return;
Busy=true;Error="";
HuntReply reply=null;
try
{
reply=await Task.Run(()=>HuntReply.Load(name,manual));
// A rebind or level change during the request makes the reply stale, so it is dropped without
// touching state.
if(name!=Nickname||BoundLevel!=level)return;
var stats=reply.Match(level,name);
if(stats==null)throw new Nexon.Limit("레벨 불일치");
Stats=stats;
Selected=new Profile{Name=reply.name,Level=level};
Last=DateTime.UtcNow;
// Ttl is clamped to 1..900 seconds in Load, so Due is at most 15 minutes after Last.
Due=Last.AddSeconds(reply.Ttl);
nextClick=Last.AddSeconds(30);
}
catch(Exception ex)
{
if(name!=Nickname||BoundLevel!=level)return;
// Only Limit messages are shown as they are; any other failure gets the generic message, and both
// wait one minute.
Error=ex is Nexon.Limit?ex.Message:"조회 지연";
Stats=null;Selected=null;
Retry=DateTime.UtcNow.AddMinutes(1);
}
finally{Busy=false;}
}

public string Name{get{return Selected==null?"":Selected.Name;}}
public async Task Tick(int level,bool manual)
{
if(Remote){await ServerTick(level,manual);return;}
DateTime now=DateTime.UtcNow;
if(!Enabled||Busy||now<Retry||manual&&now<nextClick)return;
// An automatic tick with no error, the same level and a fresh listing proceeds only when a
// selected profile is already due.
if(!manual&&Error==""&&level==BoundLevel&&now<nextLookup&&(Selected==null||now<Due))return;
if(manual)nextClick=now.AddSeconds(30);
Busy=true;Error="";
try
{
api=new Nexon();
if(now>=nextLookup||manual)
{
Profiles=await Task.Run(()=>{Nexon.Expire();return api.Profiles(manual);});
nextLookup=DateTime.UtcNow.AddMinutes(15);
}
// Take(2) is enough to tell one match from several; with two profiles at this level target is null
// and nothing is selected.
var matches=Profiles.Where(x=>x.Level==level).Take(2).ToList();
Profile target=matches.Count==1?matches[0]:null;
if(Selected==null||target==null||Selected.Id!=target.Id||BoundLevel!=level)Select(target,level);
// Automatic ticks stop here until Due; manual ones always refresh.
if(Selected==null||!manual&&DateTime.UtcNow<Due)return;
var refreshing=Selected;
await Task.Run(()=>api.Refresh(refreshing,manual));
// Select again reads back the stats and timestamp that Refresh stored.
Select(refreshing,level);
if(Stats==null)throw new Nexon.Limit("캐릭터 데이터 확인");
// Aligning nextLookup with Due lets the next automatic tick through when the refresh falls due.
nextClick=DateTime.UtcNow.AddSeconds(30);nextLookup=Due;
}
catch(Nexon.Limit ex){Error=ex.Message;Retry=DateTime.UtcNow.AddMinutes(15);nextLookup=Retry;}
catch(Exception){Error="API 연결 오류";Retry=DateTime.UtcNow.AddMinutes(15);nextLookup=Retry;}
finally{Busy=false;}
}

/// <summary>
/// With no profile or no stored stats, Due becomes MinValue, so the next tick is not held back by
/// Due.
/// </summary>
void Select(Profile p,int level)
{
Selected=p;
BoundLevel=level;
Last=p==null?DateTime.MinValue:Nexon.Last(p);
Due=Last.AddMinutes(15);
Stats=null;
if(p!=null)Stats=Nexon.ReadStats(p);
Force=Stats==null?"":Stats.Force.ToString();
if(Stats==null)Due=DateTime.MinValue;
}
/// <summary>
/// Rounds up and clamps to 0..900: 61.2 seconds shows 01:02, anything over 15 minutes shows 15:00.
/// </summary>
public static string Countdown(double seconds)
{
int display=Math.Max(0,Math.Min(15*60,(int)Math.Ceiling(seconds)));
int minutes=display/60;
return minutes.ToString("00")+":"+(display%60).ToString("00");
}
/// <summary>
/// Stays true for 300 ms after the busy sweep ends so callers keep repainting through the ease.
/// </summary>
public bool Animating{get{return Busy||started>=0||(finished>=0&&motion.ElapsedMilliseconds-finished<300);}}
public void Paint(Graphics g)
{
DateTime now=DateTime.UtcNow;
long elapsed=motion.ElapsedMilliseconds;
// During a retry wait the ring counts down to Retry instead of Due, in the retry colour.
bool retry=now<Retry;
double seconds=((retry?Retry:Due)-now).TotalSeconds;
string text=Selected==null&&!retry?"":Countdown(seconds);
if(Remote&&Selected==null&&!Busy){
text=Nickname==""||Error=="닉네임 확인"?"닉네임":Error==""?"":"변경";
}
// The fill is remaining time over 900 seconds; 450 seconds left gives 0.5.
double target=Math.Min(1,Math.Max(0,seconds/900));
// Starting from the current fill keeps the ring from jumping when Busy begins.
if(Busy&&started<0){started=elapsed;startFraction=target;finished=-1;}
if(started>=0)
{
double progress=elapsed-started;
double fraction=Smooth(Math.Min(1,progress/240));
// The fill eases over 240 ms toward a level swinging between 0.22 and 0.42 every 1460 ms, while
// the arc turns 0.3 degrees per millisecond.
double overdraw=.32+.1*Math.Sin(progress*Math.PI/730);
endFraction=startFraction+(overdraw-startFraction)*fraction;
finishAngle=(progress*.30)%360;
if(Busy){DrawTimer(g,"",endFraction,(float)finishAngle,false);return;}
finished=elapsed;started=-1;
}
// For 300 ms the fill eases from the busy level to the real target while the rotation adds a final
// 90 degrees.
if(finished>=0&&elapsed-finished<300)
{
double fraction=Smooth((elapsed-finished)/300d);
double angle=finishAngle+90*fraction;
DrawTimer(g,text,endFraction+(target-endFraction)*fraction,(float)angle,retry);
}
else DrawTimer(g,text,target,0,retry);
}
/// <summary>
/// Smoothstep: 0 at 0, 0.5 at 0.5, 1 at 1, with zero slope at both ends.
/// </summary>
static double Smooth(double t)
{
return t*t*(3-2*t);
}
public static void DrawTimer(Graphics g,string text,double fraction,float rotation,bool retry)
{
g.SmoothingMode=SmoothingMode.AntiAlias;
g.PixelOffsetMode=PixelOffsetMode.Half;
var rect=new RectangleF(3,3,50,50);
using(var fill=new SolidBrush(Theme.C(0x10141B)))
using(var ring=new Pen(Theme.C(0x303742),1.6f))
using(var color=new Pen(Theme.C(retry?0xCA9382:0xA89A7A),1.8f))
{
g.FillEllipse(fill,rect);
g.DrawEllipse(ring,rect);
color.StartCap=color.EndCap=LineCap.Round;
float sweep=(float)(175*fraction);
// Two arcs of up to 175 degrees grow in opposite directions from the bottom of the circle; sweeps
// under one degree are skipped.
if(sweep>=1){g.DrawArc(color,rect,90+rotation,-sweep);g.DrawArc(color,rect,90+rotation,sweep);}
}
Theme.T(g,text,2,0,52,56,13,0xC8CBD0,true,TextFormatFlags.HorizontalCenter);
}
}
internal sealed class HuntReply
{
    /// <summary>
    /// An embedded service.url resource wins; otherwise a local endpoint is used only when an
    /// environment variable is "1", and an empty result turns remote mode off.
    /// </summary>
    static string Address()
    {
        using (Stream file = typeof(HuntReply).Assembly.GetManifestResourceStream("service.url"))
        {
            if (file != null)
                using (StreamReader reader = new StreamReader(file))
                    return reader.ReadToEnd();
        }
        return Environment.GetEnvironmentVariable("PELRAVIA_MAPLE_LOCAL_TEST") == "1"
            ? "http://127.0.0.1:18796/v1/hunt" : "";
    }
    public static readonly string Endpoint = Address();
    public static bool ValidName(string name)
    {
        // Accepts 2 to 12 characters, each a Hangul syllable, ASCII letter or digit.
        return name != null && System.Text.RegularExpressions.Regex.IsMatch(
            name, @"\A[가-힣A-Za-z0-9]{2,12}\z");
    }
    public sealed class Field
    {
        public string map { get; set; }
        public string region { get; set; }
        public int need { get; set; }
    }
    public string name { get; set; }
    public int level { get; set; }
    public string job { get; set; }
    public long power { get; set; }
    public int force { get; set; }
    public int minimum { get; set; }
    public Field efficiency { get; set; }
    public Field terrain { get; set; }
    public int Ttl = 900;
    public Hunt.Stats Match(int hudLevel,string nickname)
    {
        // The name is compared without regard to case; any mismatch or negative value yields null.
        if(hudLevel!=level||level<260||level>289||string.IsNullOrEmpty(job)
           ||force<0||power<0||!string.Equals(name,nickname,StringComparison.OrdinalIgnoreCase))
            return null;
        Hunt.Stats stats=new Hunt.Stats{Level=level,Job=job,Power=power,
            Force=force,Server=this};
        // Below the minimum force both grounds must be absent; otherwise both must be found by
        // Hunt.Find.
        if(minimum>force)return efficiency==null&&terrain==null?stats:null;
        return Hunt.Find(efficiency,stats)!=null&&Hunt.Find(terrain,stats)!=null?stats:null;
    }
    public static HuntReply Load(string nickname,bool refresh)
    {
        // Fails before any network call when no endpoint is set or the name is invalid.
        if(Endpoint==""||!ValidName(nickname))
        {
            throw new Nexon.Limit("닉네임 확인");
        }
        var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=8<<10};
        byte[] request=System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(
            new {name=nickname,refresh}));
        if(Endpoint.StartsWith("https://",StringComparison.Ordinal))
            System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
        var webRequest=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(Endpoint);
        webRequest.Method="POST";webRequest.AllowAutoRedirect=false;
        webRequest.ContentType="application/json";webRequest.ContentLength=request.Length;
        webRequest.Headers["X-Maple-Client"]="1";
        webRequest.Timeout=webRequest.ReadWriteTimeout=25000;
        if(webRequest.RequestUri.IsLoopback)webRequest.Proxy=null;
        try
        {
            using (Stream outgoing=webRequest.GetRequestStream())
                outgoing.Write(request,0,request.Length);
            using (var response=(System.Net.HttpWebResponse)webRequest.GetResponse())
            using (var reader=new StreamReader(response.GetResponseStream(),
                                               System.Text.Encoding.UTF8))
            {
                // A declared length over 8 KiB is rejected; a missing length passes, and
                // MaxJsonLength still bounds the parse.
                if(response.ContentLength>8<<10)throw new System.IO.InvalidDataException();
                var result=serializer.Deserialize<HuntReply>(reader.ReadToEnd());
                // A missing or unparsable header gives 900; 5000 gives 900 and 0 gives 1.
                int ttl;result.Ttl=int.TryParse(response.Headers["X-Maple-TTL"],
                    out ttl)?Math.Max(1,Math.Min(ttl,900))
                    :900;
                return result;
            }
        }
        catch(System.Net.WebException ex)
        {
            // A 422 and a 404 each get their own Limit message; other statuses and failures with
            // no response get the generic one, and the response is disposed.
            System.Net.HttpWebResponse response=ex.Response as System.Net.HttpWebResponse;
            using(response)throw new Nexon.Limit(
                     response==null?"조회 지연":
                     response.StatusCode==(System.Net.HttpStatusCode)422?"레벨 불일치":
                     response.StatusCode==System.Net.HttpStatusCode.NotFound?"닉네임 확인":
                     "조회 지연");
        }
    }
}
public interface ILayerWindow
{
    Bitmap Frame();
}
