/*
 * Downloads game data from the remote web API using a key decrypted for the current Windows user,
 * and caches each JSON response as a file under a per-character folder, reusing it while it is
 * younger than a given number of minutes. Every request goes through Fetch, which checks a
 * negative-result marker, then a fresh cache file, and only then spends a counted, throttled call
 * and saves the raw bytes atomically. Refresh drives Fetch through a fixed sequence of endpoint
 * groups and updates Phase as it goes. Finish then records issues and the success timestamp that
 * ReadStats needs before it accepts a basic/stat pair. Failures that must stop a run are thrown as
 * Limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

sealed class Nexon {
 public static readonly string Home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelraVia","MapleHunt");
 static readonly string Raw=Path.Combine(Home,"raw");
 /// <summary>
 /// The constructor decrypts this file with DPAPI in CurrentUser scope, so a copy opened under
 /// another Windows account fails to decrypt.
 /// </summary>
 public static readonly string Credential=Path.Combine(Home,"nexon.dpapi");
 static string E(string text){return Uri.EscapeDataString(text);}
 /// <summary>
 /// Korea time as UTC plus nine hours with no daylight shift, used for the daily counter and for
 /// ranking and history dates.
 /// </summary>
 public static DateTime Kst{get{return DateTime.UtcNow.AddHours(9);}}
 readonly string key;readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=33554432};
 public readonly List<string> Issues=new List<string>();
 /// <summary>
 /// Counts only real network requests made by this instance; cache hits and markers do not
 /// increment it.
 /// </summary>
 public int Calls;
 /// <summary>
 /// Stage label that Refresh updates; volatile makes each write visible to other threads without
 /// locking.
 /// </summary>
 public volatile string Phase="계정";
 public sealed class Limit:Exception {public Limit(string message):base(message){}}
 public Nexon(){
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  // Throws if the credential file is missing or cannot be decrypted, so no instance exists without
  // a key.
  key=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Credential),null,DataProtectionScope.CurrentUser));
  Directory.CreateDirectory(Raw);
 }
 public static string Folder(Profile p){
  using(SHA256 h=SHA256.Create()){
   // Hex SHA-256 of the id gives a fixed 64-character name that is valid on the file system
   // whatever the id contains.
   string hash=BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(p.Id))).Replace("-","");
   return Path.Combine(Raw,hash);
  }
 }
 /// <summary>
 /// Writes a .tmp file first and swaps it in, so a reader never sees a half-written file;
 /// File.Replace needs an existing target, hence the Move branch.
 /// </summary>
 static void Save(string file,byte[] data){
  Directory.CreateDirectory(Path.GetDirectoryName(file));
  string temp=file+".tmp";
  File.WriteAllBytes(temp,data);
  if(File.Exists(file))File.Replace(temp,file,null);
  else File.Move(temp,file);
 }
 public static void Write(string file,string text){Save(file,Encoding.UTF8.GetBytes(text));}
 public static void Expire(){
  if(!Directory.Exists(Raw)) return;
  // Deletes every cached file older than 29 days, including markers, last.txt and issues.txt.
  foreach(string path in Directory.EnumerateFiles(Raw,"*",SearchOption.AllDirectories))
   if(File.GetLastWriteTimeUtc(path)<DateTime.UtcNow.AddDays(-29))File.Delete(path);
 }
 /// <summary>
 /// The file holds a Korea-time date line and a count line; a stored count of 5 for today becomes
 /// 6, while another date or a malformed file restarts at 1.
 /// </summary>
 static void CountRequest(string path){
  string today=Kst.ToString("yyyyMMdd");int value=0;
  if(File.Exists(path)){string[] parts=File.ReadAllLines(path);if(parts.Length==2&&parts[0]==today)int.TryParse(parts[1],out value);}
  Write(path,today+"\n"+(value+1));
 }
 /// <summary>
 /// Every real request is counted and then delayed 270 ms, which keeps a run under about four calls
 /// per second.
 /// </summary>
 void Reserve(){CountRequest(Path.Combine(Home,"requests.txt"));Thread.Sleep(270);Calls++;}
 /// <summary>
 /// Returns "" for a null dictionary or a missing field, so chained lookups on failed fetches never
 /// throw.
 /// </summary>
 internal static string Value(Dictionary<string,object> d,string field){object v;return d!=null&&d.TryGetValue(field,out v)?Convert.ToString(v):"";}
 internal static IEnumerable<Dictionary<string,object>> List(Dictionary<string,object> d,string field){object v;return d!=null&&d.TryGetValue(field,out v)&&v is IEnumerable?((IEnumerable)v).OfType<Dictionary<string,object>>():Enumerable.Empty<Dictionary<string,object>>();}
 /// <summary>
 /// The cache name swaps slashes for dashes and adds the suffix, so "character/skill" with "-1.5"
 /// becomes character-skill-1.5.json; minutes 0 skips both cache checks and always calls the
 /// network.
 /// </summary>
 Dictionary<string,object> Fetch(string dir,string path,string query="",string suffix="",int minutes=0){
  string file=path.Replace('/', '-')+suffix,saved=Path.Combine(dir,file+".json");
  // A .missing marker records an earlier 400 for this endpoint, which is not retried within the
  // same window.
  if(minutes>0&&File.Exists(saved+".missing")&&File.GetLastWriteTimeUtc(saved+".missing")>DateTime.UtcNow.AddMinutes(-minutes)){Issues.Add(file+" cached unavailable");return null;}
  // A cache file that fails to parse falls through to a new request.
  if(minutes>0&&File.Exists(saved)&&File.GetLastWriteTimeUtc(saved)>DateTime.UtcNow.AddMinutes(-minutes)){try{return json.Deserialize<Dictionary<string,object>>(File.ReadAllText(saved));}catch(ArgumentException){}}
  Reserve();
  HttpWebRequest req=(HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("PELRAVIA_MAPLE_API")??"https://open.api.nexon.com")+"/maplestory/v1/"+path+(query==""?"":"?"+query));
  // With redirects off, a 3xx arrives as a non-OK response and is rejected at the status check
  // below.
  req.AllowAutoRedirect=false;req.Headers["x-nxopen-api-key"]=key;req.Timeout=12000;req.ReadWriteTimeout=12000;
  try{using(HttpWebResponse res=(HttpWebResponse)req.GetResponse())using(Stream stream=res.GetResponseStream())using(MemoryStream data=new MemoryStream()){
   if(res.StatusCode!=HttpStatusCode.OK)throw new Limit("API 응답 확인 필요");
   // The exact downloaded bytes are saved, not a re-serialized copy.
   stream.CopyTo(data);byte[] buffer=data.ToArray();var value=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(buffer));
   // A body that parses to null or carries an "error" field is logged and not cached.
   if(value==null||value.ContainsKey("error")){Issues.Add(file+" invalid");return null;}
   Save(saved,buffer);if(File.Exists(saved+".missing"))File.Delete(saved+".missing");return value;
  }}
  catch(WebException error){using(HttpWebResponse err=error.Response as HttpWebResponse){
   // No response at all means the request never got an HTTP reply, which aborts the run.
   if(err==null)throw new Limit("네트워크 확인");
   int code=(int)err.StatusCode;string id="";
   using(StreamReader reader=new StreamReader(err.GetResponseStream())){Match m=Regex.Match(reader.ReadToEnd(),"OPENAPI[0-9]+");id=m.Value;}
   // Only a 400 on a cached call leaves a marker; 429, 401/403 and 5xx abort the run, and any
   // other status returns null so the caller carries on.
   Issues.Add(file+" "+code+" "+id);if(minutes>0&&code==400)Write(saved+".missing",id);
   if(code==429)throw new Limit("호출 제한");if(code==401||code==403)throw new Limit("API 권한 확인");if(code>=500)throw new Limit("넥슨 응답 지연");return null;
  }}
 }
 /// <summary>
 /// Yields MinValue when the stamp is missing, unparsable, zero or later than now.
 /// </summary>
 public static DateTime Last(Profile p){string path=Path.Combine(Folder(p),"last.txt");long ticks;return File.Exists(path)&&long.TryParse(File.ReadAllText(path),out ticks)&&ticks>0&&ticks<=DateTime.UtcNow.Ticks?new DateTime(ticks,DateTimeKind.Utc):DateTime.MinValue;}
 /// <summary>
 /// Accepts data only if the last successful refresh was within the hour and both basic and stat
 /// were written in the five minutes before it, so they come from one run; other parts passed
 /// through read may be up to 6.5 hours older than the stamp.
 /// </summary>
 public static Hunt.Stats ReadStats(Profile profile){
  string folder = Folder(profile);
  DateTime snapshot = Last(profile), now = DateTime.UtcNow;
  if (snapshot < now.AddHours(-1)) return null;
  var parser = new JavaScriptSerializer();
  var values = new Dictionary<string, object>[2];
  int count = 0;
  foreach (string part in new[] { "basic", "stat" })
  {
   string path = Path.Combine(folder, "character-" + part + ".json");
   DateTime written = File.GetLastWriteTimeUtc(path);
   if (written > snapshot || written < snapshot.AddMinutes(-5)) return null;
   values[count++] = parser.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
  }
  Func<string, Dictionary<string, object>> read = part =>
  {
   string path = Path.Combine(folder, "character-" + part + ".json");
   return File.GetLastWriteTimeUtc(path) >= snapshot.AddHours(-6.5) ? parser.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : null;
  };
  return ParseStats(profile, values[0], values[1], read);
 }
 public static Hunt.Stats ParseStats(Profile profile, Dictionary<string, object> basic, Dictionary<string, object> stat, Func<string, Dictionary<string, object>> read)
 {
  var record = new Hunt.Stats { Job = Value(basic, "character_class") };
  // Rejects data for a different name or world, an empty class, or a non-integer level.
  if (Value(basic, "character_name") != profile.Name || Value(basic, "world_name") != profile.World || string.IsNullOrEmpty(record.Job) || !int.TryParse(Value(basic, "character_level"), out record.Level)) return null;
  IEnumerable<Dictionary<string, object>> totals = List(stat, "final_stat");
  if (!long.TryParse(Value(totals.FirstOrDefault(x => Value(x, "stat_name") == "전투력"), "stat_value"), out record.Power) ||
   !int.TryParse(Value(totals.FirstOrDefault(x => Value(x, "stat_name") == "어센틱포스"), "stat_value"), out record.Force) || record.Force < 0) return null;
  Func<string, double> number = key =>
  {
   double value;
   // Missing or unparsable values become -1; invariant culture makes "1.5" parse the same on any
   // system locale.
   return double.TryParse(Value(totals.FirstOrDefault(t => Value(t, "stat_name") == key), "stat_value"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : -1;
  };
  record.Star = (int)number("스타포스"); record.Arcane = (int)number("아케인포스"); record.Low = number("최소 스탯공격력"); record.High = number("최대 스탯공격력");
  record.Damage = number("데미지"); record.Normal = number("일반 몬스터 데미지"); record.Ignore = number("방어율 무시"); record.Crit = number("크리티컬 확률"); record.CritDamage = number("크리티컬 데미지");
  // Skill data is read only when every rate is present and the minimum stat attack is positive and
  // not above the maximum.
  if (record.Low > 0 && record.High >= record.Low && record.Damage >= 0 && record.Normal >= 0 && record.Ignore >= 0 && record.Crit >= 0 && record.CritDamage >= 0) Combat.ReadSkill(record, read);
  return record;
 }
 /// <summary>
 /// An empty string means no current, consistent stats.
 /// </summary>
 public static string Force(Profile p){Hunt.Stats stats=ReadStats(p);return stats==null?"":stats.Force.ToString();}
 public List<Profile> Profiles(bool force){
  // The character list is shared by all characters in Raw and reused for 15 minutes unless force
  // is set; entries without an id are dropped and the rest are sorted by level, highest first.
  var list=Fetch(Raw,"character/list","","",force?0:15);if(list==null)throw new Limit("계정 조회 실패");
  var output=new List<Profile>();
  foreach(var account in List(list,"account_list"))foreach(var item in List(account,"character_list")){
   var p=new Profile{Name=Value(item,"character_name"),World=Value(item,"world_name"),Id=Value(item,"ocid"),Level=Convert.ToInt32(item["character_level"])};
   if(!string.IsNullOrEmpty(p.Id))output.Add(p);
  }
  return output.OrderByDescending(p=>p.Level).ToList();
 }
 public Profile Search(string name){
  // Lookups live under a hash of the searched name, apart from the per-character folders, and take
  // two calls: name to ocid, then basic.
  string hash;using(SHA256 h=SHA256.Create())hash=BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(name))).Replace("-","");string folder=Path.Combine(Raw,"lookup",hash);
  string ocid=Value(Fetch(folder,"id","character_name="+E(name),"",15),"ocid");if(ocid=="")return null;
  var b=Fetch(folder,"character/basic","ocid="+E(ocid),"",15);int level;if(!int.TryParse(Value(b,"character_level"),out level))return null;
  return new Profile{Name=Value(b,"character_name"),World=Value(b,"world_name"),Id=ocid,Level=level,PublicLookup=true};
 }
 public void Refresh(Profile p,bool manual){
  // Rankings use today's Korea date, or yesterday's before 10:00 Korea time; at 09:30 the previous
  // day is used, and at 10:00 the current one.
  string dir=Folder(p),q="ocid="+E(p.Id),date=(Kst-(Kst.TimeOfDay<TimeSpan.FromHours(10)?TimeSpan.FromDays(1):TimeSpan.Zero)).ToString("yyyy-MM-dd");
  // A manual refresh passes 0 and forces the network for these groups; otherwise cached copies
  // serve for six hours. Basic, stat and equipment are always fetched fresh.
  int volatileMinutes=manual?0:360;
  Phase="캐릭터";
  var basic=Fetch(dir,"character/basic",q);if(basic==null||Value(basic,"character_name")!=p.Name)throw new Limit("캐릭터 확인 필요");
  foreach(string part in new[]{"stat","symbol-equipment","item-equipment"})Fetch(dir,"character/"+part,q);
  if(!p.PublicLookup)Fetch(dir,"scheduler/character-state",q);
  Fetch(dir,"id","character_name="+E(p.Name),"",volatileMinutes);
  foreach(string kind in "popularity hyper-stat propensity ability cashitem-equipment set-effect beauty-equipment android-equipment pet-equipment link-skill vmatrix hexamatrix hexamatrix-stat dojang other-stat ring-reserve-skill-equipment".Split(' '))
   if(!p.PublicLookup||kind=="vmatrix")Fetch(dir,"character/"+kind,q,"",volatileMinutes);
  // The grade suffix keeps each grade in its own file.
  foreach(string grade in "0 1 1.5 2 2.5 3 4 hyperpassive hyperactive 5 6".Split(' '))Fetch(dir,"character/skill",q+"&character_skill_grade="+grade,"-"+grade,volatileMinutes);
  // Public lookups end here but still go through Finish.
  if(p.PublicLookup){Finish(dir);return;}
  Phase="유니온";
  foreach(string kind in "union union-raider union-artifact union-champion".Split(' '))Fetch(dir,"user/"+kind,q,"",volatileMinutes);
  // Account-level data is stored in Raw itself, shared by all characters.
  Fetch(Raw,"user/achievement","","",volatileMinutes);
  Fetch(Raw,"ouid","","",1440);
  string guild=Value(basic,"character_guild_name");Phase="랭킹";
  if(guild!=""){
   string context="world_name="+E(p.World)+"&guild_name="+E(guild);
   var lookup=Fetch(dir,"guild/id",context,"",volatileMinutes);string guildId=Value(lookup,"oguild_id");
   if(guildId!="")Fetch(dir,"guild/basic","oguild_id="+E(guildId),"",volatileMinutes);
   // Three guild ranking types, 0 to 2, each cached for six hours whatever the manual flag.
   for(int type=0;type<3;type++)Fetch(dir,"ranking/guild",context+"&date="+date+"&ranking_type="+type,"-"+type,360);
  }
  foreach(string scope in "overall union theseed achievement".Split(' '))Fetch(dir,"ranking/"+scope,q+"&date="+date,"",360);
  for(int d=0;d<2;d++)Fetch(dir,"ranking/dojang",q+"&date="+date+"&difficulty="+d,"-"+d,360);
  Phase="연무장";
  var list=Fetch(dir,"battle-practice/replay-id",q,"",volatileMinutes);
  foreach(var record in List(list,"replay_list")){
   string replay=Value(record,"replay_id");if(replay=="")continue;
   // A hex form of the replay id's bytes keeps any characters in the id out of the file name.
   string suffix="-"+BitConverter.ToString(Encoding.UTF8.GetBytes(replay)).Replace("-",""),context="replay_id="+E(replay);
   foreach(string kind in "character-info result".Split(' '))Fetch(dir,"battle-practice/"+kind,context,suffix,1440);
   int pages=1;
   // pages starts at 1 and is reset from each page's total_page_no; paging stops at a failed page
   // or a missing total.
   for(int page=1;page<=pages;page++){
    var detail=Fetch(dir,"battle-practice/skill-timeline",context+"&page_no="+page,suffix+"-"+page,1440);
    if(detail==null||!int.TryParse(Value(detail,"total_page_no"),out pages))break;
   }
  }
  Phase="강화 기록";
  // The first page is queried by today's Korea date and later pages by cursor; the loop ends when
  // the cursor is empty or repeats, and pages numbers the file suffixes 1, 2 and on.
  foreach(string kind in "starforce potential cube soul-potential".Split(' ')){
   string cursor="";int pages=0;
   do{string context=pages==0?"date="+Kst.ToString("yyyy-MM-dd"):"cursor="+E(cursor);
    var page=Fetch(Raw,"history/"+kind,"count=1000&"+context,"-"+(++pages),volatileMinutes);
    string next=Value(page,"next_cursor");if(next==cursor)break;cursor=next;
   }while(cursor!="");
  }
  Phase="공지";
  foreach(string kind in "notice notice-update notice-event notice-cashshop".Split(' ')){
   // The list field is "notice" for plain notices; otherwise "notice-update" maps to
   // "update_notice".
   var notices=Fetch(Raw,kind,"","",1440);string root=kind=="notice"?kind:kind.Substring(7)+"_notice";
   foreach(var item in List(notices,root)){int id;if(int.TryParse(Value(item,"notice_id"),out id))
    Fetch(Path.Combine(Raw,"notices"),kind+"/detail","notice_id="+id,"-"+id,1440);}
  }
  Finish(dir);
 }
 /// <summary>
 /// Issues are always written; any issue with stat, item or symbol equipment throws before last.txt
 /// is stamped, so ReadStats keeps rejecting the data.
 /// </summary>
 void Finish(string dir){
  Write(Path.Combine(dir,"issues.txt"),String.Join("\n",Issues));
  if(Issues.Any(x=>x.StartsWith("character-stat ")||x.StartsWith("character-item-equipment ")||x.StartsWith("character-symbol-equipment ")))throw new Limit("일부 갱신 실패");
  Write(Path.Combine(dir,"last.txt"),DateTime.UtcNow.Ticks.ToString());
 }
}
/// <summary>
/// One character as the account list, a name search or the lookup server names it.
/// </summary>
sealed class Profile{public string Name,World,Id;public int Level;public bool PublicLookup;}
