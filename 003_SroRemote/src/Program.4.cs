/*
 * Tracks per-process game state for a companion tool. ChatHistory turns repeated chat reads into a
 * list of only the new lines. Notifier.Check takes those lines with a fresh character snapshot and
 * compares it to the previous snapshot, raising PM, death, disconnect and stall-sale events. It
 * stores them in a bounded list that callers poll with Since. Gone drops watches for processes
 * that are no longer alive. BuffWatch saves its timestamps to a semicolon-separated file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SroRemote.Companion;
using SroRemote.Memory;

internal record ChatEntry(DateTimeOffset Time, string Channel, string From, string To, string Text, bool Outgoing);

internal sealed class MatchState {
  public string Title = ""; public byte Type, Purpose, MinLevel = 1, MaxLevel = 140;
  public uint MatchId; public bool AutoAccept;
  public HashSet<uint> Seen = new HashSet<uint>();
  public List<GameClient.JoinRequest> Pending = new List<GameClient.JoinRequest>();
  public List<string> Log = new List<string>();
}
internal sealed class NearbyCache { public bool Scanning; public DateTime At = DateTime.MinValue; public List<ValueTuple<ulong,string>> Objects = new List<ValueTuple<ulong,string>>(); }
internal sealed class BuffWatch {
  public bool Started; public Dictionary<(int,uint,uint), DateTime?> Since = new Dictionary<(int,uint,uint), DateTime?>();
  /// <summary>
  /// Only lines with four fields whose first three parse are kept, and an empty or unparsable
  /// fourth field stores null. Started becomes true only when the file exists and reads without an
  /// IOException.
  /// </summary>
  public static BuffWatch Load(string file) {
    var w = new BuffWatch();
    try {
      if (!System.IO.File.Exists(file)) return w;
      foreach (var ln in System.IO.File.ReadAllLines(file)) {
        var p = ln.Split(';'); int fl; uint a, b; long t;
        if (p.Length == 4 && int.TryParse(p[0], out fl) && uint.TryParse(p[1], out a) && uint.TryParse(p[2], out b)) w.Since[(fl, a, b)] = long.TryParse(p[3], out t) ? new DateTime(t, DateTimeKind.Utc) : (DateTime?)null;
      }
      w.Started = true;
    } catch (System.IO.IOException) { return w; }
    return w;
  }
  /// <summary>
  /// Ticks are written so that Load can rebuild them as UTC, a null becomes an empty field, and IO
  /// errors are ignored.
  /// </summary>
  public void Save(string file) { try { System.IO.File.WriteAllLines(file, Since.Select(kv => $"{kv.Key.Item1};{kv.Key.Item2};{kv.Key.Item3};{(kv.Value.HasValue ? kv.Value.Value.Ticks.ToString() : "")}")); } catch (System.IO.IOException) { } }
}
internal sealed class Notifier {
 public sealed record Event(long Seq, DateTimeOffset Time, int Pid, string Char, string Kind, string Text);
 private readonly List<Event> _events=new List<Event>(); private long _seq;
 public Action<int,string,string,long> OnSale { get; set; }
 /// <summary>
 /// Sequence numbers grow under the lock, and only the newest 500 events are kept. The console
 /// write runs on a background task, so output never blocks the caller.
 /// </summary>
 public void Add(int pid,string who,string kind,string text){ lock(_events){ _events.Add(new Event(++_seq,DateTimeOffset.Now,pid,who,kind,text)); if(_events.Count>500) _events.RemoveRange(0,_events.Count-500);} string line="  [bildirim] "+who+": "+text; _=Task.Run(()=>{try{Console.WriteLine(line);}catch{}}); }
 /// <summary>
 /// The returned sequence is the cursor the caller passes back next time. Events trimmed past 500
 /// are never seen by a slow poller.
 /// </summary>
 public (List<Event> events,long seq) Since(long since){ lock(_events) return (_events.Where(e=>e.Seq>since).ToList(),_seq); }
 private sealed class Watch { public bool Primed,InGame,DcSent; public string Name=""; public uint Hp; public long Gold=-1; public Dictionary<int,(uint,int)> Bag; public DateTime LastSeen=DateTime.UtcNow; }
 private static readonly TimeSpan DcAfter = TimeSpan.FromSeconds(20);
 private readonly Dictionary<int,Watch> _watch=new Dictionary<int,Watch>();
 public bool Primed(int pid){ lock(_watch) return _watch.TryGetValue(pid,out var w)&&w.Primed; }
 public void Check(int pid,GameClient g,List<ChatHistory.Stored> freshChat,GameClient.PlayerDef pd,Func<int,string> itemName){
   Watch w; lock(_watch) w=_watch.TryGetValue(pid,out var o)?o:(_watch[pid]=new Watch());
   IReadOnlyDictionary<string,object> ch=null; try{ch=g?.ReadCharacter();}catch{}
   string cq=ch?.GetValueOrDefault("char.name") as string;
   object aa2=ch!=null?ch.GetValueOrDefault("char.level"):null; if(aa2==null)aa2=0; int aw=Convert.ToInt32(aa2);
   // A missing name, control characters or a level outside 1..255 count as out of game. A dc event
   // fires once, only after being in game and only when the last valid reading is over 20 seconds
   // old.
   if(string.IsNullOrWhiteSpace(cq)||cq.Any(char.IsControl)||aw<=0||aw>=256){ if(w.InGame && !w.DcSent && DateTime.UtcNow-w.LastSeen>DcAfter){Add(pid,w.Name,"dc","Oyundan düştü (DC) ya da karakter ekranına döndü"); w.DcSent=true; w.InGame=false;} return; }
   // A character switch resets the baselines, so the new character's first values raise no false
   // death or sale.
   if(w.Name!=cq){ w.Name=cq; w.Hp=0;w.Gold=-1; w.Bag=null; }
   w.LastSeen=DateTime.UtcNow; w.InGame=true; w.DcSent=false;
   uint hp=Convert.ToUInt32(ch.GetValueOrDefault("char.hp")??0u); long gold=Convert.ToInt64(ch.GetValueOrDefault("char.gold")??-1L);
   string own=null; try{ own=g.OwnStallTitle(pd,Convert.ToUInt32(ch.GetValueOrDefault("char.uid")??0u)); }catch{}
   // The bag is read only while OwnStallTitle returns non-null, so sales are detected only with a
   // stall open. Each slot index maps to an (itemId, count) pair.
   Dictionary<int,(uint,int)> bag=null; if(own!=null){ try{ var inv=g.ReadInventory(); if(inv.Ok) bag=inv.Slots.ToDictionary(s=>s.Index,s=>(s.Fields.GetValueOrDefault("itemId") is uint id?id:0u, Convert.ToInt32(s.Fields.GetValueOrDefault("count")??0))); }catch{} }
   // The first call for a process only records baselines.
   if(w.Primed){
     foreach(var f in freshChat) if(f.Line.Channel=="pm"){ var fr = f.Line.From; if(fr!=null&&fr.Length>0) Add(pid,w.Name,"pm","PM — "+fr+": "+f.Line.Text); }
     if(w.Hp>0&&hp==0) Add(pid,w.Name,"death","Karakter öldü");
     if(bag!=null&&w.Bag!=null&&w.Gold>=0&&gold>w.Gold){
       // For the same item the loss is the drop in count, otherwise it is the whole previous
       // count. If a slot held item 7 ×10, it counts ×6 when item 7 ×4 remains and ×10 when the
       // slot is empty. Gold must also have risen.
       var sold=new List<string>(); foreach(var kv in w.Bag){ int sl=kv.Key; var (item,was)=kv.Value; if(item==0||was<=0)continue; var now=bag.TryGetValue(sl,out var x)?x:(0u,0); int d=now.Item1==item?was-now.Item2:was; if(d>0) sold.Add($"{itemName((int)item)??"item "+item} ×{d}"); }
       if(sold.Count>0){ Add(pid,w.Name,"sale",$"Stall'dan satıldı: {string.Join(", ",sold)} (+{gold-w.Gold:N0} gold)"); try{OnSale?.Invoke(pid,w.Name,string.Join(", ",sold),gold-w.Gold);}catch{} }
     }
   }
   // A gold value of -1 means it was unread, so the previous gold baseline is kept.
   w.Hp=hp; if(gold>=0) w.Gold=gold; w.Bag=bag; w.Primed=true;
 }
 public void Gone(HashSet<int> alive){ lock(_watch) foreach(var kv in _watch.ToArray()) if(!alive.Contains(kv.Key)){ if(kv.Value.InGame&&!kv.Value.DcSent)Add(kv.Key,kv.Value.Name,"dc","Oyun kapandı"); _watch.Remove(kv.Key);} }
}
internal sealed class ChatHistory {
  public sealed record Stored(long Seq, ParsedChat Line, DateTimeOffset Seen);
  private const int Max = 5000;
  private readonly Dictionary<string,Stored> _byKey=new Dictionary<string,Stored>(); private readonly List<Stored> _ordered=new List<Stored>(); private long _seq;
  /// <summary>
  /// The key is index plus raw text, so rereading a line adds nothing and only new entries are
  /// returned. Past 5000 the oldest entry and its key are removed, so that line would count as new
  /// if it were seen again.
  /// </summary>
  public List<Stored> Add(IEnumerable<ParsedChat> lines){ var f=new List<Stored>(); lock(_byKey) foreach(var l in lines){ var key=l.Index+"|"+l.Raw; if(_byKey.ContainsKey(key))continue; var s=new Stored(++_seq,l,DateTimeOffset.Now); _byKey[key]=s; _ordered.Add(s); f.Add(s); if(_ordered.Count>Max){ var old=_ordered[0]; _byKey.Remove(old.Line.Index+"|"+old.Line.Raw); _ordered.RemoveAt(0);} } return f; }
  public List<Stored> Snapshot(){ lock(_byKey) return _ordered.ToList(); }
}
