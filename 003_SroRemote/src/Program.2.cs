/*
 * Builds the objects that the companion's endpoints return by attaching to game client processes
 * and reading character, party, bag, buff and nearby-player data from memory, alongside the shared
 * feature trackers and item catalog. Most readers open a short-lived GameClient per call and
 * return an error object instead of throwing. Static dictionaries keyed by process id carry state
 * across polls (buff first sightings, party object addresses, nearby-player lists). The slow
 * object-list scans run on background tasks and fill caches that the next request reads. A
 * separate sliding ten-minute window of failures per client IP drives the pairing lockout.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SroRemote.Assets;
using SroRemote.Companion;
using SroRemote.CompanionApp;
using SroRemote.Memory;

static partial class Program
{
    // pairing-code lockout: 5 failures per client IP within 10 minutes
    internal static bool pairLocked(string ip)
    {
        // Expired timestamps are pruned only here, when the IP is checked; pairFailed just
        // appends. Example: failures at minutes 0, 3, 4, 9 and 9.5 make the IP locked at 9.5; at
        // 10.1 the first one drops out, four remain, and the lock lifts.
        lock (pairFails)
        {
            if (!pairFails.TryGetValue(ip, out var c)) return false;
            c.RemoveAll(t => DateTimeOffset.Now - t > TimeSpan.FromMinutes(10));
            return c.Count >= 5;
        }
    }

    internal static void pairFailed(string ip)
    {
        lock (pairFails)
        {
            // The same lock on pairFails guards the dictionary and every per-IP list, so this
            // append cannot race with the pruning in pairLocked.
            if (!pairFails.TryGetValue(ip, out var c)) pairFails[ip] = c = new List<DateTimeOffset>();
            c.Add(DateTimeOffset.Now);
        }
    }

    // character info + session EXP rate for the in-game info overlay.
    internal static string charNameFor(int? pid)
    {
        // Any attach or read failure collapses to an empty string, as does a name value that is
        // not a string.
        try { using var g = GameClient.Attach(offsets, functions, null, pid); return g.ReadCharacter().GetValueOrDefault("char.name") as string ?? ""; } catch { return ""; }
    }

    internal static object? charInfoFor(int? pid)
    {
        try
        {
            using var g = GameClient.Attach(offsets, functions, null, pid);
            var pid2 = g.ProcessId;
            // The session tracker is given a level-to-EXP lookup; a null session yields ok=false
            // with the resolved pid instead of a payload.
            var s = features.Session(pid2, lev => LevelExp(lev));
            return s is null ? new { pid = pid2, ok = false } : charPayload(pid2, s);
        }
        catch (Exception ex) { return new { error = ex.Message }; }
    }

    // every connected client summarised (name/level/gold, bag, buffs, session), errors included
    internal static object charsList()
    {
        var list = new List<object>();
        // Each client has its own try block, so one unreadable process adds an entry carrying its
        // error and the loop moves on to the rest.
        foreach (var (cpid, exe, _) in GameClient.ListClients(offsets.Process))
        {
            try
            {
                using var g = new GameClient(cpid, offsets, functions);
                var ch = g.ReadCharacter();
                var name = ch.GetValueOrDefault("char.name") as string;
                var lvl = Convert.ToInt32(ch.GetValueOrDefault("char.level") ?? 0);
                // A client counts as logged in only with a non-blank name free of control
                // characters and a level from 1 to 255; otherwise only pid, ok=false and the home
                // folder are reported.
                var logged = !string.IsNullOrWhiteSpace(name) && !name!.Any(char.IsControl) && lvl > 0 && lvl < 256;
                // home is the name of the folder holding the executable, so C:\Games\A\client.exe
                // gives "A".
                var home = exe is null ? "" : Path.GetFileName(Path.GetDirectoryName(exe) ?? "");
                if (!logged) { list.Add(new { pid = cpid, ok = false, home }); continue; }
                double? xpPct = null;
                var exp = Convert.ToInt64(ch.GetValueOrDefault("char.exp") ?? 0L);
                var cur = LevelExp(lvl);
                // xpPct is current EXP as a percentage of LevelExp(lvl): 1500 of 6000 gives 25.0.
                // It stays null when the lookup gives 0, which avoids dividing by zero.
                if (cur > 0) xpPct = Math.Round(exp * 100.0 / cur, 2);
                var bag = features.Bag(cpid);
                var stats = features.Session(cpid, lev => LevelExp(lev));
                // Since(0) returns the full notification list, and the last entry matching this
                // pid is the newest.
                var nt = notifier.Since(0).Events.LastOrDefault(x => x.Pid == cpid);      // most recent notification, for the "active" marker
                // In buffs, entries with Id 0 or a Kind outside 0 to 2 are dropped, and that
                // filter keeps the Kind usable as an index into the three-name array.
                list.Add(new
                {
                    pid = cpid,
                    ok = true,
                    home,
                    name,
                    level = lvl,
                    xpPct,
                    gold = ch.GetValueOrDefault("char.gold"),
                    hp = ch.GetValueOrDefault("char.hp"),
                    hpMax = ch.GetValueOrDefault("char.hpMax"),
                    mp = ch.GetValueOrDefault("char.mp"),
                    mpMax = ch.GetValueOrDefault("char.mpMax"),
                    region = ch.GetValueOrDefault("char.region"),
                    bag = bag is null ? null : new { bag.Used, bag.Total, hpPots = bag.HpPots, mpPots = bag.MpPots, vigor = bag.Vigor, ts = bag.Time.ToString("HH:mm:ss"), error = features.BagError(cpid) },
                    ownStall = features.OwnStallTitle(cpid),
                    zone = features.ZoneOf(cpid),
                    inTown = features.InTown(cpid),
                    stuckSec = Math.Round(features.StuckState(cpid).Item2, 1),
                    stuck = features.StuckState(cpid).Item1,
                    buffs = g.ReadBuffs().Where(b => b is { Id: not 0, Kind: >= 0 and <= 2 }).Select(b => new { k = new[] { "ops", "dps", "act" }[b.Kind], id = b.Id.ToString() }).ToArray(),
                    session = stats is null ? null : charPayload(cpid, stats),
                    notify = nt is null ? null : new { ts = nt.Time.ToString("HH:mm"), kind = nt.Kind, text = nt.Text },
                });
            }
            catch (Exception ex) { list.Add(new { pid = cpid, ok = false, error = ex.Message }); }
        }
        return new { clients = list };
    }

    // this sign-in's own stall: whether it is open, its title, the logged listings and the sales history with gold totals
    internal static object ownStallFor(int? pid)
    {
        try
        {
            using var g = GameClient.Attach(offsets, functions, null, pid);
            var name = g.ReadCharacter().GetValueOrDefault("char.name") as string ?? "";
            // Listings and sales are looked up by character name rather than pid. If the name
            // cannot be read, the empty string is used as the key.
            var (lst, sales) = features.OwnStall.For(name);
            var cat = Catalog(g.ProcessId).Items;
            // todayGold compares each sale's own date with the local current date.
            var today = DateTimeOffset.Now.Date;
            // Sales are listed newest first and capped at 100, while todayGold and totalGold sum
            // the full history. Items missing from the catalog show as "item {id}" with an empty
            // icon.
            return new
            {
                pid = g.ProcessId,
                name,
                open = features.OwnStallTitle(g.ProcessId) is not null,
                title = features.OwnStallTitle(g.ProcessId),
                listings = lst.Select(l => new { slot = l.StallSlot, itemId = l.ItemId, name = cat.Get(l.ItemId)?.Name ?? $"item {l.ItemId}",
                    icon = cat.Get(l.ItemId)?.IconPath ?? "", count = l.Count, price = l.Price, ts = l.Time.ToString("dd.MM HH:mm") }),
                sales = sales.AsEnumerable().Reverse().Take(100).Select(s => new { ts = s.Time.ToString("dd.MM HH:mm"), items = s.Items, gold = s.Gold }),
                todayGold = sales.Where(s => s.Time.Date == today).Sum(s => s.Gold),
                totalGold = sales.Sum(s => s.Gold),
            };
        }
        catch (Exception e) { return new { error = e.Message }; }
    }

    // per-buff first-seen moments (persisted per process), so remaining time can be worked out from our own observations
    internal static BuffWatch watchBuffs(int pid, List<GameClient.BuffIcon> icons)
    {
        // The state file is per pid. GetOrAdd loads it once per process id for the run, and later
        // calls reuse the in-memory object.
        var file = Path.Combine(dataDir, $"buffs-{pid}.json");
        var w = buffSeen.GetOrAdd(pid, _ => BuffWatch.Load(file));
        lock (w)
        {
            // Buffs already active on the first pass get a null start because their real start was
            // not observed. Only buffs that appear later get a timestamp.
            var firstPass = !w.Started;
            w.Started = true;
            var now = DateTime.UtcNow;
            var dirty = false;
            // The key includes Token, so the same buff id with a new token counts as a new
            // sighting and restarts its timer.
            var keys = icons.Select(b => (b.Kind, b.Id, b.Token)).ToHashSet();
            // ToList snapshots the stale keys so Since can be modified during the loop.
            foreach (var k in w.Since.Keys.Where(k => !keys.Contains(k)).ToList()) { w.Since.Remove(k); dirty = true; }     // buff gone → reset its timer
            foreach (var k in keys)
                if (!w.Since.ContainsKey(k)) { w.Since[k] = firstPass ? null : now; dirty = true; }                        // first sighting marks the start, unless it's the first pass
            // The file is rewritten only when the set of buffs changed, not on every poll.
            if (dirty) w.Save(file);
        }
        // Callers get the shared cached instance, which later calls keep mutating under lock(w).
        return w;
    }

    // latest position of each party member: one memory read each while in region, else a wide object-list scan (memberIds
    // aren't object uids — matched by name; the object index caches across polls, re-found by name when it goes stale)
    internal static Dictionary<uint, (int region, float x, float z, bool nearby)> partyPositions(GameClient g, GameClient.PartyState p)
    {
        var pos = new Dictionary<uint, (int, float, float, bool)>();
        // The per-process map goes from member name to the address of that member's object in game
        // memory.
        var objs = partyObjs.GetOrAdd(g.ProcessId, _ => new ConcurrentDictionary<string, ulong>());
        var miss = false;
        // Members with zero HP get no entry, so gmTp leaves them out.
        foreach (var m in p.Members.Where(m => m.Hp is not 0))
        {
            // A failed read of the cached address marks it stale. The entry is removed and the
            // party data's own region and coordinates are used, with nearby=false.
            if (objs.TryGetValue(m.Name, out var addr) && g.ReadPlayerAt(addr, playerDef, m.Name) is { } np) pos[m.MemberId] = ((int)np.Region, np.X, np.Z, true);
            else { objs.TryRemove(m.Name, out _); miss = true; pos[m.MemberId] = ((int)m.Region, m.X, m.Z, false); }
        }
        if (miss && (!partyScanAt.TryGetValue(g.ProcessId, out var at) || DateTime.UtcNow - at > TimeSpan.FromSeconds(10)))  // throttled; runs off the request thread
        {
            // The timestamp is written before the task starts, so polls in the next 10 s skip
            // scanning even while this scan is still running.
            partyScanAt[g.ProcessId] = DateTime.UtcNow;
            // The pid and names are copied because g is disposed when the request returns; the
            // task opens its own GameClient.
            var scanPid = g.ProcessId;
            var names = p.Members.Select(m => m.Name).ToHashSet();
            _ = Task.Run(() =>
            {
                try
                {
                    using var gs = new GameClient(scanPid, offsets, functions);
                    var mine = Convert.ToUInt32(gs.ReadCharacter().GetValueOrDefault("char.uid") ?? 0u);
                    foreach (var pl in gs.ReadNearbyPlayers(playerDef, 1024))
                        if (names.Contains(pl.Name) && pl.Uid != mine) objs[pl.Name] = pl.Object;   // never bind your own character — serverIndex often clashes with your uid, which pins the wrong object
                }
                catch { }
            });
        }
        // The result comes from the cache as it stood before any scan; a background scan's finds
        // only take effect on the next poll.
        return pos;
    }

    // nearby player objects, re-read on each call from a cached object list that a background scan refreshes at most every 8 s
    internal static List<GameClient.NearbyPlayer> nearbyPlayersCached(GameClient g)
    {
        var cache = nearbyObjs.GetOrAdd(g.ProcessId, _ => new NearbyCache());
        List<(ulong obj, string nm)> objs; List<GameClient.NearbyPlayer> result;
        // The list is copied under the lock so the background scan can swap in a new list while
        // the reads below proceed.
        lock (cache) objs = cache.Objects.ToList();
        // bulk read outside the lock
        result = objs.Select(o => g.ReadPlayerAt(o.obj, playerDef, o.nm)).Where(x => x is not null).Select(x => x!).ToList();
        lock (cache)
        {
            // At is set when a scan finishes, so the 8 s window counts from the end of the last
            // scan. Scanning stops a second one from overlapping.
            if (!cache.Scanning && DateTime.UtcNow - cache.At > TimeSpan.FromSeconds(8))
            {
                cache.Scanning = true;     // one scan at a time, rate-limited; background so request threads aren't blocked
                var scanPid = g.ProcessId;
                _ = Task.Run(() =>
                {
                    List<(ulong obj, string nm)> fresh;
                    try
                    {
                        using var gs = new GameClient(scanPid, offsets, functions);
                        var mine = Convert.ToUInt32(gs.ReadCharacter().GetValueOrDefault("char.uid") ?? 0u);
                        fresh = gs.ReadNearbyPlayers(playerDef).Where(p => p.Uid != mine).Select(p => (p.Object, p.Name)).ToList();
                        // The object list is replaced only on success; a failed scan keeps the
                        // previous entries.
                        lock (cache) cache.Objects = fresh;
                    }
                    catch { /* keep previous list; retry after the next window */ }
                    finally { lock (cache) { cache.At = DateTime.UtcNow; cache.Scanning = false; } }
                });
            }
        }
        // The result comes from the pre-scan snapshot, so players found by a scan started now
        // appear on a later call.
        return result;
    }

    // own position, party members, other nearby players and NPCs of the surrounding regions, for the map overlay
    internal static object? gmTp(int? pid)
    {
        try
        {
            using var g = GameClient.Attach(offsets, functions, null, pid);
            var ch = g.ReadCharacter();
            var party = g.ReadParty();
            var pos = partyPositions(g, party);
            var tables = Catalog(g.ProcessId).Tables;
            // The region value packs fields into bits: the low byte is lx, bits 8 to 14 are lz,
            // and bit 0x8000 marks a town. Example: 0x6A4B gives lx 75, lz 106, not a town.
            int meInt = Convert.ToInt32(ch.GetValueOrDefault("char.region") ?? 0);
            // The catalog's zone table is tried first, and ZoneName supplies a name for regions it
            // lacks.
            var region = tables.Zones.GetValueOrDefault(meInt) ?? ZoneName(meInt);
            float heading = Convert.ToSingle(ch.GetValueOrDefault("char.angle") ?? 0f);
            float posX = Convert.ToSingle(ch.GetValueOrDefault("char.posX") ?? 0f);
            float posY = Convert.ToSingle(ch.GetValueOrDefault("char.posY") ?? 0f);
            float posZ = Convert.ToSingle(ch.GetValueOrDefault("char.posZ") ?? 0f);
            var (wx, wz) = worldFromLocal(meInt, posX, posZ);
            // Other players who share a name with a party member are excluded, since members are
            // shown separately. NPCs are listed only when you are outside a town, and only for
            // non-town regions within two steps on each axis, a 5×5 block. Example: at lx 75 NPCs
            // in lx 73 to 77 qualify.
            return new
            {
                pid = g.ProcessId,
                name = ch.GetValueOrDefault("char.name") as string ?? "",
                region = meInt,
                isTown = (meInt & 0x8000) != 0,
                lx = meInt & 0xFF,
                lz = (meInt >> 8) & 0x7F,
                regionName = region,
                heading,
                x = posX,
                y = posY,
                z = posZ,
                wx,
                wz,
                members = party.Members.Where(m => pos.ContainsKey(m.MemberId) && pos[m.MemberId].region != 0).Select(m =>
                {
                    // A true nearby flag means the position came from a live object read; false
                    // means it came from the party data.
                    var (mreg, mx, mz, mnear) = pos[m.MemberId];
                    var (memX, memZ) = worldFromLocal(mreg, mx, mz);
                    return new { name = m.Name, level = m.Level, region = mreg, isTown = (mreg & 0x8000) != 0, wx = memX, wz = memZ, nearby = mnear, leader = m.MemberId == party.LeaderId, hp = m.Hp, mp = m.Mp };
                }).ToList(),
                others = nearbyPlayersCached(g)
                    .Where(o => !party.Members.Any(m => m.Name == o.Name))
                    .Select(o => { var (wx2, wz2) = worldFromLocal(o.Region, o.X, o.Z); return new { name = o.Name, wx = wx2, wz = wz2 }; }).ToList(),
                npcs = tables.Npcs
                    .Where(n => (meInt & 0x8000) == 0 && n.Region > 0 && (n.Region & 0x8000) == 0
                        && Math.Abs((n.Region & 0xFF) - (meInt & 0xFF)) <= 2 && Math.Abs(((n.Region >> 8) & 0xFF) - ((meInt >> 8) & 0xFF)) <= 2)
                    .Select(n => { var (nwx, nwz) = worldFromLocal(n.Region, n.X, n.Z); return new { id = n.Id, name = n.Name, shop = n.HasShop, wx = nwx, wz = nwz }; }).ToList(),
            };
        }
        catch (Exception ex) { return new { error = ex.Message }; }
    }

    // every nearby player with their region and world distance from you (in tenths of world units)
    internal static object whoNear(int? pid)
    {
        try
        {
            using var g = GameClient.Attach(offsets, functions, null, pid);
            var ch = g.ReadCharacter();
            var x = Convert.ToSingle(ch.GetValueOrDefault("char.posX") ?? 0f);
            var z = Convert.ToSingle(ch.GetValueOrDefault("char.posZ") ?? 0f);
            var r = Convert.ToInt32(ch.GetValueOrDefault("char.region") ?? 0);
            var my = Convert.ToUInt32(ch.GetValueOrDefault("char.uid") ?? 0u);   // own uid; excluded
            // This uses worldFromLocalExact, unlike the map overlay, for both your own position
            // and each player's.
            var (wx, wz) = worldFromLocalExact(r, x, z);
            var list = g.ReadNearbyPlayers(playerDef).Where(p => p.Uid != my).Select(p =>
            {
                var (wx2, wz2) = worldFromLocalExact(p.Region, p.X, p.Z);
                // Distance is the straight-line world distance divided by 10 and rounded to one
                // decimal: offsets of 30 and 40 give 50, reported as 5.0.
                return new { uid = p.Uid, name = p.Name, region = p.Region, dist = Math.Round(Math.Sqrt((wx2 - wx) * (wx2 - wx) + (wz2 - wz) * (wz2 - wz)) / 10.0, 1), stallTitle = p.StallTitle };
            }).OrderBy(p => p.dist).ToList();
            return new { pid = g.ProcessId, nearby = list };
        }
        catch (Exception ex) { return new { pid = pid.GetValueOrDefault(), nearby = Array.Empty<object>(), error = ex.Message }; }
    }
}
