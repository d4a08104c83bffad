/*
 * Starts a local HTTP companion server for a running game client: it reads startup options, loads
 * settings, builds shared state, and registers one HTML page plus JSON endpoints on a RemoteApp.
 * Each endpoint handler either edits the saved client-folder settings through the Cfg helpers or
 * attaches to a client process and reads character, inventory, equipment, trade, stall, party or
 * stat data. Asset stores are opened once per client directory and cached, and item ids read from
 * memory are resolved against them. The offsets, function table, match states and scan sessions
 * are created once in Main and captured by every handler. The static party offsets on GameClient
 * are assigned before any endpoint is registered, so they are in place before any request is
 * handled.
 */
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SroRemote.Companion;
using SroRemote.CompanionApp;
using SroRemote.Memory;
using AssetStore = SroRemote.Assets.AssetStore;

namespace SroRemote;

internal static partial class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // UTF-8 output lets the Turkish and other non-ASCII text in log and error strings print
        // correctly in the console.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // The server id is read once and reused for both the window title and the shipped-state
        // snapshot.
        string serverId = ClientFingerprint.ServerId;
        string title = $"SRO Remote [{serverId}]";
        Console.Title = title;
        // The snapshot is taken before settings load or any data file is refreshed, so it captures
        // the state the program shipped with.
        ConfigLoader.SnapshotShippedState(serverId);
        // Defaults apply when no option is given: port 8890 and no token.
        int port = 8890; string? token = null;
        // Unknown arguments are skipped, and a trailing "--port" or "--token" with no value is
        // ignored by the when guards. A non-numeric port makes int.Parse throw, which ends
        // startup.
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
                case "--token" when i + 1 < args.Length: token = args[++i]; break;
            }

        var settings = Settings.Load();
        // Each item-log file is refreshed from its bundled copy only when a local copy already
        // exists in the settings directory; a missing local file is left missing.
        foreach (string sibling in new[] { "itemlog.txt", "itemlog-english.txt" })
        {
            string local = Path.Combine(Settings.Dir, sibling);
            string bundled = Path.Combine(AppContext.BaseDirectory, "data", sibling);
            if (File.Exists(local)) ConfigLoader.RefreshCell(bundled, local, "ItemLog");
        }

        // Asset stores are cached per client directory and compared case-insensitively, so
        // "C:\Game" and "c:\game" share one store.
        var stores = new System.Collections.Concurrent.ConcurrentDictionary<string, AssetStore>(StringComparer.OrdinalIgnoreCase);
        // One offset configuration and one function table are built here and passed to every
        // GameClient and PacketInjector the handlers create.
        var offsets = new OffsetConfig();
        var functions = new SroFunctions();
        // Match state is keyed by process id, so each running client has at most one entry.
        var matches = new System.Collections.Concurrent.ConcurrentDictionary<int, MatchState>();
        int? defaultPid = null;
        // The party creation offsets live in static fields on GameClient, so they are copied from
        // the offset config before any client is attached.
        GameClient.CreatePartyOff = offsets.parseParties.CreatePartyOff;
        GameClient.CreatePartyCallOff = offsets.parseParties.CreatePartyCallOff;
        // Memory-scan sessions are kept per process id: a first scan stores its hits here, and
        // later narrowing scans read and replace them.
        var scanSessions = new System.Collections.Concurrent.ConcurrentDictionary<int,
            (ValueKind kind, List<SroRemote.Memory.ScanHit> hits)>();
        // The equipment layout is resolved once and reused by every equipment read.
        GameClient.EquipDef equipDef = offsets.EquipConfig();

        var app = new RemoteApp("SRO Remote", port, token);
        // Developer handler: resolves the target process, opens a memory reader for that one
        // request, and dispatches on the path. Any exception, including parse errors in the query,
        // is turned into an error object instead of escaping.
        object? GameState(string path, string method, HttpListenerRequest req)
        {
                // Only POST requests have a JSON body read; for other methods the body stays
                // default.
                JsonElement body = method == "POST" ? ReadJsonBody(req) : default;
                // The pid comes from the query, else from defaultPid, else 0. Zero, or a pid that
                // is not in the running-client list, is rejected before any memory is opened.
                int pid = int.TryParse(Qv(req, "pid"), out int q) ? q : defaultPid ?? 0;
                if (pid == 0 || !ClientFingerprint.RunningClients().Any(c => c.pid == pid))
                    return new { error = "pid desteklenen/izinli açık client değil" };
                try
                {
                    // The reader is disposed when the switch returns, so no handle outlives the
                    // request.
                    using var pm = new ProcessMemoryReader(pid);
                    switch (path)
                    {
                        case "/dev/injbuild":
                        {
                            // The opcode is parsed as hexadecimal, so "op=7021" means 0x7021. The
                            // body hex is optional, and an empty or missing value builds a packet
                            // with no payload.
                            ushort o = Convert.ToUInt16(Qv(req, "op"), 16);
                            string hx = Qv(req, "hex");
                            byte[] bodyB = hx != null && hx.Length > 0 ? Convert.FromHexString(hx) : [];
                            var (okp, sz, built, rep, bop, note) = new PacketInjector(pid, functions).InspectBuild(o, bodyB);
                            return new
                            {
                                ok = okp,
                                len = sz,
                                note,
                                op = "0x" + bop.ToString("X"),
                                mask = built.Length >= 12 ? BitConverter.ToUInt32(built, 8) : 0u,
                                built = Convert.ToHexString(built),
                                repr = Convert.ToHexString(rep),
                            };
                        }
                        case "/dev/modules":
                            return new
                            {
                                pid,
                                modules = pm.GetModules().Select(m => new
                                {
                                    name = m.Name,
                                    @base = Hex(m.Base),
                                    size = Hex(m.Size),
                                })
                                .ToList(),
                            };
                        case "/dev/read":
                        {
                            // The length defaults to 64 and is clamped to 1..8192; for example
                            // "len=0" reads 1 byte and "len=100000" reads 8192. A failed read
                            // returns ok=false with a null hex.
                            ulong a = (ulong)ValueCodec.ParseNumber(Qv(req, "addr"));
                            int len = int.TryParse(Qv(req, "len"), out int l) ? l : 64;
                            len = Math.Clamp(len, 1, 8192);
                            var buf = new byte[len];
                            bool ok = pm.TryRead(a, buf);
                            return new
                            {
                                ok,
                                addr = Hex(a),
                                len,
                                hex = ok ? Convert.ToHexString(buf) : null,
                            };
                        }
                        case "/dev/scan":
                        {
                            // The value text is encoded with the requested kind, so the same
                            // "value" matches different bytes as, for example, a 4-byte integer or
                            // a float.
                            var kind = ValueCodec.ParseKind(Qv(req, "type"));
                            byte[] enc = ValueCodec.Encode(kind, Qv(req, "value"));
                            // The tolerance is parsed with the invariant culture so "0.5" is read
                            // the same on any locale; a missing or invalid value means 0.
                            // Alignment stays null unless given.
                            double tol = double.TryParse(Qv(req, "tol"), CultureInfo.InvariantCulture, out double t) ? t : 0;
                            int? align = int.TryParse(Qv(req, "align"), out int al) ? al : null;
                            // A first scan keeps at most 400,000 hits and replaces any earlier
                            // session for this pid.
                            var hits = MemoryScanner.FirstScan(pm, kind, enc, tol, maxHits: 400_000, align: align);
                            scanSessions[pid] = (kind, hits);
                            return DevView(kind, hits);
                        }
                        case "/dev/next":
                        {
                            // A next scan works only on hits from an earlier /dev/scan for the
                            // same pid.
                            if (!scanSessions.TryGetValue(pid, out var s))
                                return new { error = "önce /dev/scan yap" };
                            // Any mode other than the four named ones, including an empty one,
                            // falls back to Equal.
                            var mode = Qv(req, "mode").ToLowerInvariant() switch
                            {
                                "changed" => NextScanMode.Changed,
                                "unchanged" => NextScanMode.Unchanged,
                                "increased" => NextScanMode.Increased,
                                "decreased" => NextScanMode.Decreased,
                                _ => NextScanMode.Equal,
                            };
                            // Only Equal compares against a new value, so only Equal encodes one,
                            // using the kind stored with the session; the relative modes pass
                            // null.
                            byte[]? enc2 = mode == NextScanMode.Equal
                                ? ValueCodec.Encode(s.kind, Qv(req, "value")) : null;
                            double tol2 = double.TryParse(Qv(req, "tol"), CultureInfo.InvariantCulture, out double t2) ? t2 : 0;
                            var kept = MemoryScanner.NextScan(pm, s.hits, s.kind, mode, enc2, tol2);
                            // The kept hits replace the session, so each call narrows the previous
                            // result: for example 400,000 hits, then "changed", then "equal 100"
                            // keeps fewer each time.
                            scanSessions[pid] = (s.kind, kept);
                            return DevView(s.kind, kept);
                        }
                        case "/dev/show":
                        {
                            if (!scanSessions.TryGetValue(pid, out var s))
                                return new { error = "açık scan yok" };
                            // Shows the current bytes at each stored address without changing the
                            // session. Addresses that can no longer be read are left out of this
                            // view but stay in the stored hits.
                            var live = new List<SroRemote.Memory.ScanHit>();
                            foreach (var h in s.hits)
                            {
                                var cur = new byte[h.Value.Length];
                                if (pm.TryRead(h.Address, cur))
                                    live.Add(new SroRemote.Memory.ScanHit(h.Address, cur));
                            }
                            return DevView(s.kind, live);
                        }
                        default:
                            return new { error = "bilinmeyen dev yolu" };
                    }
                }
                catch (Exception ex) { return new { error = ex.Message }; }
        }

        // ----- settings: client path + server instances -----
        object CfgView()
        {
            // The client exe is chosen lazily: when none is set but a valid folder is,
            // sro_client.exe is preferred among the matching exes, else the first match. Settings
            // are saved only when an exe was found.
            if (settings.ClientExe == null && settings.ClientDir != null && Directory.Exists(settings.ClientDir))
            {
                var found = Directory.GetFiles(settings.ClientDir, "*.exe")
                    .Where(ClientFingerprint.FileMatches)
                    .Select(f => Path.GetFileName(f))
                    .ToList();
                settings.ClientExe = found.FirstOrDefault(n => n.Equals("sro_client.exe", StringComparison.OrdinalIgnoreCase)) ?? found.FirstOrDefault();
                if (settings.ClientExe != null) settings.Save();
            }
            // Opening the active store here is what fills mediaOk, mediaError and itemCount in the
            // reply.
            string dataDir = StoreDir();
            var store = GetStore(dataDir);
            return new
            {
                clientDir = settings.ClientDir,
                autoDetected = settings.AutoDetected,
                mediaOk = store.MediaOk,
                mediaError = store.MediaError,
                itemCount = store.Items.Count,
                dataDir,
                exeTarget = settings.ClientExe,
                exes = ClientCatalog(settings.ClientDir),
                clientDirs = settings.ClientDirs.Select(d => new
                {
                    path = d,
                    active = settings.ClientDir is not null && Settings.Norm(d) == Settings.Norm(settings.ClientDir),
                    exists = Directory.Exists(d),
                    mediaOk = SroRemote.Assets.AssetStore.MediaIn(d) is not null && GetStore(d).MediaOk,
                }).ToList(),
            };
        }

        AssetStore GetStore(string? dir)
        {
            string key = dir ?? "<none>";
            return stores.GetOrAdd(key, _ => SroRemote.Assets.AssetStore.Open(dir));
        }

        // Sets the active client folder, but only after every check passes; a rejected folder
        // leaves settings untouched.
        object CfgSetDir(string dir)
        {
            // Surrounding whitespace and quotes are stripped, so a pasted "\"D:\\Game\"" becomes
            // D:\Game.
            dir = dir.Trim().Trim('"');
            if (ClientFingerprint.IsBlockedFolder(dir))
                return new { ok = false, error = "Bu klasör (Golden Online) kullanılamaz." };
            if (!Directory.Exists(dir))
                return new { ok = false, error = "Klasör bulunamadı: " + dir };
            var exes = ClientFingerprint.ClientExesIn(dir);
            if (exes.Count == 0)
                return new { ok = false, error = "Bu klasörde desteklenen oyun clienti (exe) bulunamadı." };

            // The stored path is made absolute and loses its trailing backslash, and the folder
            // list gets no duplicates under Settings.Norm.
            dir = Path.GetFullPath(dir).TrimEnd('\\');
            settings.ClientDir = dir;
            settings.AutoDetected = false;
            if (!settings.ClientDirs.Any(d => Settings.Norm(d) == Settings.Norm(dir))) settings.ClientDirs.Add(dir);
            // The current exe is kept when it still exists in the new folder; otherwise
            // sro_client.exe is preferred, else the first exe. First() cannot fail here because an
            // empty list was rejected above.
            if (settings.ClientExe == null || !exes.Contains(settings.ClientExe, StringComparer.OrdinalIgnoreCase))
                settings.ClientExe = exes.FirstOrDefault(n => n.Equals("sro_client.exe", StringComparison.OrdinalIgnoreCase)) ?? exes.First();
            settings.Save();
            // The fingerprint state is reset and any cached store for this folder is disposed and
            // removed, so the next read reopens the folder with current files.
            ClientFingerprint.Reset();
            if (stores.TryRemove(dir, out var old)) old.Dispose();
            return new { ok = true, state = CfgView() };
        }

        // Removes every entry equal to the folder under Settings.Norm. When the active folder is
        // removed, the first remaining one becomes active, or null if none is left.
        object CfgRemoveDir(string dir)
        {
            settings.ClientDirs.RemoveAll(d => Settings.Norm(d) == Settings.Norm(dir));
            if (settings.ClientDir != null && Settings.Norm(settings.ClientDir) == Settings.Norm(dir))
            { settings.ClientDir = settings.ClientDirs.FirstOrDefault(); settings.ClientExe = null; }
            settings.Save();
            ClientFingerprint.Reset();
            return new { ok = true, state = CfgView() };
        }

        // Selects which exe in the active folder is the client. Path.GetFileName drops any
        // directory part of the name, so only files directly inside the active folder can be
        // chosen.
        object CfgSetClientExe(string name)
        {
            if (settings.ClientDir == null) return new { ok = false, error = "önce klasör seç" };
            string full = Path.Combine(settings.ClientDir, Path.GetFileName(name));
            if (!File.Exists(full)) return new { ok = false, error = name + " bulunamadı" };
            // The file must exist and also match the client fingerprint; otherwise the saved exe
            // is not changed.
            if (!ClientFingerprint.FileMatches(full))
                return new { ok = false, error = name + " bu sunucunun oyun clienti değil (farklı sürüm)" };
            settings.ClientExe = Path.GetFileName(full);
            settings.Save();
            return new { ok = true, state = CfgView() };
        }

        // Builds one row per client listed by GameClient.ListClients. Each row attaches only long
        // enough to read the character, and failures leave the character fields null.
        object ProcessList()
        {
            var rows = new List<object>();
            foreach (var c in GameClient.ListClients(offsets.Process))
            {
                string? name = null;
                object? lvl = null, hp = null, hpMax = null;   // "char.X" value types differ (ushort/uint)
                try
                {
                    using var gc = new GameClient(c.pid, offsets, functions);
                    var ch = gc.ReadCharacter();
                    name = ch.GetValueOrDefault("char.name") as string;
                    lvl = ch.GetValueOrDefault("char.level");
                    hp = ch.GetValueOrDefault("char.hp");
                    hpMax = ch.GetValueOrDefault("char.hpMax");
                }
                catch { /* no char context yet */ }
                // A character counts as in game only when the name is non-blank with no control
                // characters and the level is 1..255. For example, level 0 or a name made of
                // garbage bytes shows the row as not in game and hides name and level.
                int lvlInt = lvl is null ? 0 : Convert.ToInt32(lvl);
                bool charReal = !string.IsNullOrWhiteSpace(name) && name.All(ch => !char.IsControl(ch))
                    && lvlInt > 0 && lvlInt < 256;
                // The client label is the name of the exe's folder, or "client" when the path is
                // unknown. isActive compares full paths case-insensitively against the active
                // folder.
                string cdir = c.path != null ? System.IO.Path.GetDirectoryName(c.path) ?? "" : "";
                rows.Add(new
                {
                    pid = c.pid,
                    name = charReal ? name : null,
                    level = charReal ? lvl : null,
                    hp, hpMax,
                    inGame = charReal,
                    client = cdir.Length > 0 ? System.IO.Path.GetFileName(cdir) : "client",
                    file = c.path != null ? System.IO.Path.GetFileName(c.path) : null,
                    dir = cdir,
                    isActive = settings.ClientDir != null
                        && string.Equals(Path.GetFullPath(cdir), Path.GetFullPath(settings.ClientDir), StringComparison.OrdinalIgnoreCase),
                });
            }
            return rows;
        }

        // Attaches to the given pid, or leaves the choice to GameClient.Attach when pid is null.
        // It reads the character and, when asked, the inventory and equipment. Any exception
        // returns ok=false with its message.
        object CharacterInfo(int? pid, bool withInv)
        {
            try
            {
                using var gc = GameClient.Attach(offsets, functions, pid: pid);
                var ch = gc.ReadCharacter();
                var inv = withInv ? gc.ReadInventory() : null;
                // The defaults from=0 and to=-1 describe an empty slot range when the inventory is
                // empty or was not read.
                object? slots = null; object? invErr = null; int from = 0; int to = -1;
                if (inv is not null)
                {
                    if (inv.Ok)
                    {
                        // Slot range read from the client's inventory array (live)
                        if (inv.Slots.Count > 0)
                        {
                            // The range spans the lowest and highest slot index read, empty slots
                            // included, before empties are filtered out below.
                            from = inv.Slots.Min(s => s.Index);
                            to = inv.Slots.Max(s => s.Index);
                        }
                        var cat = StoreFor(gc.ProcessId).Items;
                        // Only slots whose itemId is a non-zero uint are returned. Each id is
                        // looked up in the item catalog of that process's store, and name, type
                        // and flags are null when the id is not found.
                        slots = inv.Slots
                            .Where(s => s.Fields.GetValueOrDefault("itemId") is uint id && id != 0)
                            .Select(s =>
                            {
                                var d = cat.Get((int)(uint)s.Fields["itemId"]);
                                return new
                                {
                                    slot = s.Index,
                                    itemId = s.Fields["itemId"],
                                    plus = s.Fields["plus"],
                                    binding = s.Fields["binding"],
                                    name = d.Found ? d.Name : null as string,
                                    type = d.Found ? d.Type : null as string,
                                    cFlag = d.Found ? d.Flag : null as uint?,
                                    classFlags = d.Found ? d.Flags : null as uint?,
                                    durability = s.Fields["durability"],
                                    count = s.Fields["count"],
                                };
                            })
                            .ToList();
                    }
                    else invErr = inv.Error;
                }
                var eq = withInv ? gc.ReadEquipment(equipDef) : null;
                object? equipment = null;
                if (eq is not null)
                {
                    var cat = StoreFor(gc.ProcessId).Items;
                    // Each equipment slot is resolved through NamedItem with the same catalog used
                    // for the inventory.
                    equipment = eq.Select(s => (object)NamedItem(s, cat.Get((int)(uint)s.Fields["itemId"]), cat)).ToList();
                }
                return new
                {
                    ok = true,
                    pid = gc.ProcessId, character = ch,
                    inventory = slots, inventoryError = invErr,
                    invFrom = from, invTo = to, equipment,
                };
            }
            catch (Exception e) { return new { ok = false, error = e.Message }; }
        }

        // Reads the trade window using a fixed layout of offsets. A null read returns ok=false
        // without an error message, which the caller can treat as "no trade open".
        object ExchangeInfo(int? pid)
        {
            try
            {
                using var gc = GameClient.Attach(offsets, functions, pid: pid);
                var xv = gc.ReadExchange(new GameClient.ExchangeDef(0xDBCE4Cu, 0x838, 0x1D0, 0xC, 0x33C8, 0x33C0, 0x7BD, 0x7BE, 97, 0x28));
                if (xv is null) return new { ok = false };
                var cat = StoreFor(gc.ProcessId).Items;
                // One row builder is shared by both sides of the trade, so both lists carry the
                // same fields and catalog lookups.
                object Row(SroRemote.Memory.InventorySlot s) { var d = cat.Get((int)(uint)s.Fields["itemId"]); return new { itemId = s.Fields["itemId"], plus = s.Fields["plus"], name = d.Found ? d.Name : null as string, type = d.Found ? d.Type : null as string, cFlag = d.Found ? d.Flag : null as uint? }; }
                return new
                {
                    ok = true, open = xv.Open, pid = gc.ProcessId,
                    mine = xv.Mine.Select(Row).ToList(),
                    theirs = xv.Theirs.Select(Row).ToList(),
                    myGold = xv.MyGold, theirGold = xv.TheirGold,
                    myLocked = xv.MyLocked, theirLocked = xv.TheirLocked,
                };
            }
            catch (Exception e) { return new { ok = false, error = e.Message }; }
        }

        // Reads the open stall, returning ok=false when none is open. Each entry's item is
        // resolved through NamedItem.
        object StallInfo(int? pid)
        {
            try
            {
                using var gc = GameClient.Attach(offsets, functions, pid: pid);
                var entries = gc.ReadStallView();
                if (entries is null) return new { ok = false };
                var cat = StoreFor(gc.ProcessId).Items;
                return new
                {
                    ok = true, pid = gc.ProcessId,
                    entries = entries.Select(s => new
                    {
                        slot = s.Slot, count = s.Count, price = s.Price,
                        item = NamedItem(s.Item, cat.Get((int)(uint)s.Item.Fields["itemId"]), cat),
                    }).ToList(),
                };
            }
            catch (Exception e) { return new { ok = false, error = e.Message }; }
        }

        // Builds the party view: members with distance and range, the match state of this process,
        // and any incoming request of kind 6 or 7. Any exception returns only an error message.
        object PartyInfo(int? pid)
        {
            try
            {
                using var gc = GameClient.Attach(offsets, functions, pid: pid);
                var ps = gc.ReadParty();
                // our position for the distance calc
                var self = gc.ReadCharacter();
                // Missing position fields fall back to 0, and the region and local coordinates are
                // converted through PlanePos so they can be compared with the members' converted
                // positions.
                float myX = Convert.ToSingle(self.GetValueOrDefault("char.posX") ?? 0f);
                float myZ = Convert.ToSingle(self.GetValueOrDefault("char.posZ") ?? 0f);
                var (mx, mz) = PlanePos(
                    Convert.ToInt32(self.GetValueOrDefault("char.region") ?? 0), myX, myZ);
                // known positions per member, else the party data
                var pos = RefreshPositions(gc, ps);
                // no filter - show everyone
                var nearbyList = ps.Members.Select(m => {
                    bool me = m.MemberId == ps.MyId;
                    int mRgn; float mwx, mwz;
                    // The position from RefreshPositions is preferred; when a member has none, the
                    // region and coordinates from the party data are used.
                    if (pos.TryGetValue(m.MemberId, out var sp))
                        (mRgn, mwx, mwz, _) = sp;
                    else
                    {
                        mRgn = m.Region;
                        mwx = m.X; mwz = m.Z;
                    }
                    var (wx, wz) = PlanePos(mRgn, mwx, mwz);
                    // Distance is the plane distance divided by 10 and rounded to one decimal. For
                    // example dx=300 and dz=400 give 500/10 = 50.0, which is in range; the
                    // player's own row is always 0.
                    double wm = me ? 0 : Math.Round(Math.Sqrt((wx - mx) * (wx - mx) + (wz - mz) * (wz - mz)) / 10.0, 1);
                    return new { pid = m.MemberId, name = m.Name, guild = m.Guild, model = m.Model,
                        level = m.Level, hp = m.Hp, mp = m.Mp, region = m.Region, dist = wm,
                        isMe = me, isLeader = m.MemberId == ps.LeaderId,
                        // within 100 m; self always counts as in range
                        inRange = me || wm <= 100.0 };
                }).ToList();
                // The match state is read under its own lock, so the copied fields and the last 10
                // log lines come from one consistent state.
                matches.TryGetValue(gc.ProcessId, out var match);
                object? matchView = null;
                if (match is not null)
                    lock (match)
                        matchView = new { title = match.Title, type = match.Type, purpose = match.Purpose,
                            minLevel = match.MinLevel, maxLevel = match.MaxLevel, matchId = match.MatchId,
                            autoAccept = match.AutoAccept,
                            pending = match.Pending.Select(x => new { requestId = x.RequestId, joinerId = x.JoinerId,
                                name = x.Name, level = x.Level, model = x.Model }).ToList(),
                            log = match.Log.TakeLast(10).ToList() };
                var inc = gc.ReadIncomingRequest();
                // only request kinds 6 and 7 are shown
                if (inc is not null && inc.Kind is not 6 and not 7)
                    inc = null;
                return new { pid = gc.ProcessId, inParty = ps.InParty, leaderId = ps.LeaderId,
                    myId = ps.MyId, isLeader = ps.InParty && ps.LeaderId == ps.MyId,
                    expShare = ps.ExpShare, itemShare = ps.ItemShare, anyoneInvites = ps.AnyoneInvites,
                    members = nearbyList, match = matchView,
                    incoming = inc is null ? null : new { kind = inc.Kind, name = inc.Name, uid = inc.Uid } };
            }
            catch (Exception e) { return new { error = e.Message }; }
        }

        // Combines the character fields, combat stats, level experience table and buffs into one
        // reply. Missing level or exp fields count as 0.
        object StatsInfo(int? pid)
        {
            try
            {
                using var gc = GameClient.Attach(offsets, functions, pid: pid);
                var ch = gc.ReadCharacter();
                var combat = gc.ReadCombatStats();
                var tables = StoreFor(gc.ProcessId).Tables;
                int lv = Convert.ToInt32(ch.GetValueOrDefault("char.level") ?? 0);
                long exp = Convert.ToInt64(ch.GetValueOrDefault("char.exp") ?? 0L);
                // The experience needed is looked up by the current level, and a level missing
                // from the table gives 0.
                long nextExp = tables.LevelExp.GetValueOrDefault(lv);   // need for NEXT level
                var now = DateTime.UtcNow;
                var buffList = gc.ReadBuffs();
                // TrackBuffStart returns the start times shared for this process, and it is locked
                // while they are read. The indexer assumes every buff in buffList has an entry
                // there.
                var seen = TrackBuffStart(gc.ProcessId, buffList);
                List<object> buffs;
                lock (seen)
                    buffs = buffList.Select(b2 => (object)new
                    {
                        skillId = b2.SkillId,
                        name = b2.Name,
                        inBattle = b2.InBattle,
                        providerId = b2.ProviderId,
                        remaining = b2.Remaining,
                        totalDuration = b2.Total,
                        startedAt = seen[b2.SkillId].start.ToString("HH:mm"),
                        elapsed = RemainingLabel((int)Math.Max(0, (now - seen[b2.SkillId].start).TotalSeconds)),
                    }).ToList();
                return new
                {
                    pid = gc.ProcessId,
                    name = ch.GetValueOrDefault("char.name"),
                    level = lv,
                    exp,
                    nextExp,
                    expPct = nextExp > 0 ? Math.Round(exp * 100.0 / nextExp, 2) : (double?)null,
                    spExp = ch.GetValueOrDefault("char.spExp"),
                    sp = ch.GetValueOrDefault("char.sp"),
                    statPoints = ch.GetValueOrDefault("char.statPoints"),
                    gold = ch.GetValueOrDefault("char.gold"),
                    hp = ch.GetValueOrDefault("char.hp"),
                    mp = ch.GetValueOrDefault("char.mp"),
                    combat = combat is null ? null : new
                    {
                        phyAtk = new uint[] { combat.PhyAtkMin, combat.PhyAtkMax },
                        magAtk = new uint[] { combat.MagAtkMin, combat.MagAtkMax },
                        phyDef = combat.PhyDef,
                        magDef = combat.MagDef,
                        hitRate = combat.HitRate,
                        parry = combat.Parry,
                        maxHp = combat.MaxHp,
                        maxMp = combat.MaxMp,
                        str = combat.Str,
                        @int = combat.Int,
                    },
                    buffs,
                };
            }
            catch (Exception e) { return new { error = e.Message }; }
        }

        // Registers the single-page UI. The markup only lays out the sections, and /app.js fills
        // them by calling the endpoints registered below.
        app.AddPage(@"<!doctype html><html><head><meta charset='utf-8'><title>SRO Remote</title>
<link rel='stylesheet' href='/style.css'><link rel=""icon"" type=""image/png"" href=""/favicon.png"">
</head><body><div class='topbar'><b>SRO Remote</b><div id='clients'></div><span class='sp'></span>
<button onclick=""go('ps')"">Processes</button><button onclick=""go('itempick')"">Item catalog</button><button onclick=""hideProcesses=1-hideProcesses;try{localStorage.setItem('hideProcesses',hideProcesses)}catch(e){};renderClients()"" id='hpbtn'>Hide Proc.</button><button onclick=""go('upd')"">Client Updates</button><button onclick=""go('cfg')"">Settings</button><button onclick=""go('about')"">About</button><button onclick=""disconnect()"">Disconnect</button></div>
<aside id='sbnav' style='position:fixed;right:10px;top:52px;z-index:250;display:none'><div style='display:flex;align-items:center;gap:6px;padding:6px 8px;border-radius:10px;background:rgba(18,23,31,.93);border:1px solid var(--line)'><button onclick='scrollByPct(-100)' title='Yukarı' style='border:1px solid #2a333f;background:#0f1410;color:#bfe4ac;border-radius:6px;width:30px;height:28px;cursor:pointer;font-size:15px'>↑</button><input id='sbslide' type=range orient=vertical min=0 max=100 value=0 style='-webkit-appearance:slider-vertical;appearance:slider-vertical;width:26px;height:170px' oninput='scrollToPct(this.value)'><button onclick='scrollByPct(100)' title='Aşağı' style='border:1px solid #2a333f;background:#0f1410;color:#bfe4ac;border-radius:6px;width:30px;height:28px;cursor:pointer;font-size:15px'>↓</button></div><button onclick='sbautobtn()' id='sbautobtn' title='Oto-kaydırma' style='margin:8px 0 0 16px;border:0;border-radius:10px;cursor:pointer;width:48px;height:48px;font-size:26px;line-height:1;color:#fff;background:#1e2a38;box-shadow:0 4px 18px rgba(0,0,0,.55)'>⇅</button></aside>
<main>
<section id='v-ps'>
 <h2 style='display:flex;align-items:center;gap:10px;margin-bottom:8px'><span style='font-size:22px;line-height:1'>📷</span><span style='font-weight:800;letter-spacing:.2px'>Screenshots</span><span id='shotTotal' style='font-size:12px;color:#8a93a0'></span></h2>
 <div style='display:flex;gap:8px;align-items:center;flex-wrap:wrap'><button class='warn' id='refbtn' onclick='refresh()'>Detect & Refresh</button>
 <span class='hint'>Clients in the views below are supported and allowed.</span></div>
 <div id='sterr' class='hint' style='margin-top:6px;color:#c08484'></div>
 <h2 style='margin:16px 0 6px'>Open clients</h2>
 <div id='pslist'></div>
</section>
<section id='v-itempick'><h2>Item catalog <span class='hint' id='icCount'></span></h2>
 <div style='display:flex;gap:8px;flex-wrap:wrap;margin-bottom:10px'>
  <input id='icSearch' placeholder='search by item name or ID...' oninput='icFilter()' style='flex:1;min-width:220px'>
  <select id='icKind' onchange='icFilter()'>
   <option value=''>Main Category</option>
   <option value='ctrl:10'>Equipment</option>
   <option value='ctrl:0:0'>Pets</option>
   <option value=':::'>Potions</option>
   <option value=':7:5:0'>Pet Food</option>
   <option value=':7:0:0'>Accessory</option>
   <option value=':7:2:0'>Recovery (Others)</option>
   <option value=':7:4:0'>Stone</option>
   <option value=':8:4:0'>Scroll</option>
   <option value=':1:2:0'>Useable</option>
   <option value=':11:0'>Useable</option>
   <option value=':5:0'>Useable</option>
   <option value=':1:4:0'>Useable</option>
   <option value=':8:0:0'>Alchemy</option>
   <option value=':8:13:0'>Alchemy</option>
   <option value=':8:15:0'>Alchemy</option>
   <option value=':12'>Alchemy</option>
   <option value=':9:12:0'>Consignment</option>
   <option value=':1:1:0'>Quest</option>
   <option value=':1:3:0'>Quest</option>
   <option value=':8:14:0'>Quest</option>
   <option value=':4'>Jobitem</option>
   <option value=':0'>(unknown)</option>
  </select>
  <select id='icGrade' onchange='icFilter()'>
   <option value=''>Grade</option>
   <option value='0'>Normal</option><option value='1'>Blue</option><option value='2'>Pink</option>
   <option value='3'>Yellow</option><option value='4'>Orange</option><option value='5'>Gold</option>
   <option value='8'>S</option><option value='9'>S+</option><option value='10'>S+1</option>
  </select>
  <select id='icCountry' onchange='icFilter()'>
   <option value=''>Origin</option>
   <option value='1'>Chinese</option><option value='2'>Euro</option><option value='3'>Turkish</option>
   <option value='4'>Taiwanese</option><option value='5'>Japanese</option><option value='6'>Thai</option>
  </select>
 </div>
 <div id='icList'></div>
</section>
<section id='v-upd'><h2>Client Updates</h2>
 <div style='display:flex;gap:8px;align-items:center;flex-wrap:wrap;margin-bottom:10px'>
  <button onclick='devClear()'>Clean Data</button><span class='hint' id='ezdStatus'>Clean the data patched into the client folder so the client also sees new data. Ctrl click clears from the client data.</span>
 </div>
 <h3>Import / Export (text)</h3>
 <div class='hint' style='margin-bottom:6px'>Paste text copied from another SRO Remote into the box and the text below it will be filled in.</div>
 <div style='display:flex;gap:6px;align-items:center;flex-wrap:wrap;margin-bottom:6px'>
  <select id='textDataType' style='background:#141922;border:1px solid var(--line);border-radius:6px;color:#e8ebf0;padding:6px'>
   <option value='items'>Items</option><option value='skills'>Skill</option><option value='strings'>String</option>
  </select>
  <button onclick='textDataExport()'>Write the data here.</button><span class='hint' id='textDataStatus'></span>
 </div>
 <textarea id='textDataBox' style='width:100%;height:240px;background:#141922;border:1px solid var(--line);border-radius:6px;color:#e8ebf0;padding:8px;font-family:monospace;font-size:12px;resize:vertical'></textarea>
 <details id='updDbg' style='margin-top:12px'>
  <summary class='hint' style='cursor:pointer'>Show debug tools</summary>
  <div style='margin-top:10px'>
   <div style='display:flex;gap:6px;align-items:center;flex-wrap:wrap;margin-bottom:6px'>
    <button onclick='devApplyDump()'>Apply the file.</button><span class='hint'>Overwrite the client Data files with other file names and offsets.</span>
   </div>
   <textarea id='devDumpText' style='width:100%;height:170px;background:#141922;border:1px solid var(--line);border-radius:6px;color:#e8ebf0;padding:8px;font-family:monospace;font-size:12px;resize:vertical' placeholder='resfilter.txt&#10;resshine.txt; 0x8139E7; 1'></textarea>
  </div>
 </details>
</section>
<section id='v-cfg'><h2>Settings</h2>
 <h3>Zoom</h3>
 <p class='hint' style='margin:0 0 6px'>The default zoom is 100%.</p>
 <div style='display:flex;gap:6px;align-items:center;flex-wrap:wrap;margin-top:8px'>
  <button onclick='zoomBy(-0.1)' title='Zoom Out'>-</button><span id='zoomVal' class='hint' style='min-width:54px;text-align:center'>100%</span><button onclick='zoomBy(0.1)' title='Zoom In'>+</button>
  <span class='hint' style='margin-left:8px'>Use the + / - buttons or Ctrl+mouse wheel</span>
 </div>
 <h3 style='margin-top:14px'>Active Client</h3>
 <p class='hint' style='margin:0 0 6px'>Switch the Active Client when you have multiple servers. The Card.pk2 file is required. One of the following files is also required: icondata_china.pk2, icondata_euro.pk2, icondata_tw.pk2, icondata_jpn.pk2, icondata_thai.pk2, or icondata_vtn.pk2.</p>
 <div id='cfgState'></div>
</section>
<section id='v-about'><h2>About</h2><p class='hint'>SRO ver. <span id='abVer'></span> • <a href='https://community.example' target='_blank'>Discord Geliştiricileri: Kerem & Deniz</a></p></section>
<section id='v-detay'>
 <h2>Client: <span id='detayKey'></span></h2>
 <div class='row' style='gap:6px;flex-wrap:wrap'>
  <button onclick=""show('ps')"">← Return</button>
  <div id='tabs' style='display:flex;gap:6px;flex-wrap:wrap'></div>
 </div>
 <div id='procDetail' style='margin-top:12px'></div>
</section>
</main>
<div id='modal'></div>
<script src='/app.js'></script></body></html>");

        // Exports the active folder's tables as text. Any type other than "skills" or "strings",
        // including a missing one, exports items.
        app.AddEndpoint("POST", "/data/textexp", (r, b) =>
        {
            string type = JString(b, "type") ?? "items";
            var tables = GetStore(settings.ClientDir).Tables;
            string text = type == "skills" ? ToolPorts.ExportSkills(tables)
                        : type == "strings" ? ToolPorts.ExportStrings(tables)
                        : ToolPorts.ExportItems(tables);
            return new { ok = true, type, text, chars = text.Length };
        });
        // Imports text into the active client folder. The type defaults to items and the mode
        // defaults to "replace", and only the items import also receives the store's Camp data.
        app.AddEndpoint("POST", "/data/textimport", (r, b) =>
        {
            string type = JString(b, "type") ?? "items";
            string text = JString(b, "text") ?? "";
            string mode = JString(b, "mode") ?? "replace";
            var me = GetStore(settings.ClientDir);
            string client = me.ClientRoot ?? "";
            // An import is refused when the active store has no client root, so nothing is written
            // without a folder.
            if (client.Length == 0)
                return new { ok = false, error = "client folder is not set (Settings)" };
            try
            {
                return type == "skills" ? ToolPorts.ApplySkills(me.Tables, text, client, mode)
                     : type == "strings" ? ToolPorts.ApplyStrings(me.Tables, text, client, mode)
                     : ToolPorts.ApplyItems(me.Camp, me.Tables, text, client, mode);
            }
            catch (Exception ex) { return new { ok = false, error = ex.Message }; }
        });

        app.AddEndpoint("GET", "/state", (r, b) => new { kind = "config", state = CfgView() });
        // The folder is taken from the JSON body first, then from the X-Dir header, then from the
        // "dir" query value; an empty string fails the existence check.
        app.AddEndpoint("POST", "/cfg/set", (r, b) =>
            CfgSetDir(JString(b, "dir") ?? (r.Headers["X-Dir"] ?? r.Headers["x-dir"] ?? Qv(r, "dir") ?? "")));
        app.AddEndpoint("POST", "/cfg/remove", (r, b) => CfgRemoveDir(JString(b, "dir") ?? ""));
        // Auto-detection sets and saves the active folder directly. It does not add the folder to
        // the list or run the checks in CfgSetDir, and a failed detection still returns the
        // current state.
        app.AddEndpoint("POST", "/cfg/detect", (r, b) =>
        {
            string? d = ClientFinder.FindClientDir();
            if (d == null) return new { ok = false, state = CfgView() };
            settings.ClientDir = d; settings.Save();
            return new { ok = true, state = CfgView() };
        });
        app.AddEndpoint("POST", "/cfg/clientexe", (r, b) => CfgSetClientExe(JString(b, "name") ?? ""));

        // ----- processes/clients -----
        app.AddEndpoint("GET", "/processes", (r, b) => ProcessList());

        // Client state - only valid while ingame (+inventory if asked).
        app.AddEndpoint("GET", "/character", (r, b) =>
        {
            // A missing or non-numeric pid is passed on as null. The inventory and equipment are
            // read only for "inventory=1".
            int? pid = int.TryParse(Qv(r, "pid"), out int p) ? p : null;
            bool withInv = Qv(r, "inventory") == "1";
            return CharacterInfo(pid, withInv);
        });

        // Exchange = trade window (open only while trading)
        app.AddEndpoint("GET", "/exchange", (r, b) =>
        {
            // Like the other per-client reads, an unparsable pid becomes null rather than an
            // error.
            int? pid = int.TryParse(Qv(r, "pid"), out int p) ? p : null;
            return ExchangeInfo(pid);
        });

        // Stall (personal shop) - open only while a stall is open
        app.AddEndpoint("GET", "/stallview", (r, b) =>
        {
            int? pid = int.TryParse(Qv(r, "pid"), out int p) ? p : null;
            return StallInfo(pid);
        });

        // Party - members with distance, match state and pending request
        app.AddEndpoint("GET", "/party", (r, b) =>
        {
            int? pid = int.TryParse(Qv(r, "pid"), out int p) ? p : null;
            return PartyInfo(pid);
        });

        // Stats use the same pid handling: a missing or invalid pid is passed on as null.
        app.AddEndpoint("GET", "/stats", (r, b) =>
        {
            int? pid = int.TryParse(Qv(r, "pid"), out int p) ? p : null;
            return StatsInfo(pid);
        });


    }
}
