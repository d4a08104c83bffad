/*
 * Tracks each game client by process id in a PerClient record that is created on first use, and
 * turns repeated reads of that client into notifications and JSON logs. Pass is the per-client
 * entry point. It watches buffs, updates the session, scans chat for keywords, reads the inventory
 * on every fifth tick, tracks the own stall, records viewed stall offers on every second tick for
 * 20MB clients, and then runs Watch2 for history, stuck, death and drop tracking. Most stages
 * catch their own exceptions, so one failure leaves the others running. SaveSettings bumps a
 * version counter, and each client rebuilds its alarm latches on its next inventory read.
 */
using SroRemote.Assets;
using SroRemote.Companion;
using SroRemote.Memory;

namespace SroRemote.CompanionApp;

/// <summary>
/// Per-client background watchers: session stats, bag and potion alarms, buffs, own stall,
/// stall market prices, drops, deaths and stuck detection.
/// </summary>
internal sealed class FeatureHub
{
    private readonly string _settingsPath;
    /// <summary>
    /// Bumped with Interlocked.Increment in SaveSettings. PassRest compares it with
    /// PerClient.SettingsVer to tell that the settings changed since that client's latches were
    /// built.
    /// </summary>
    private int _settingsVer;

    /// <summary>
    /// Holds all mutable state for one client. It lives until Forget drops its pid, and it is
    /// reached only through For.
    /// </summary>
    private sealed class PerClient
    {
        public int SettingsVer;
        public BagInfo? BagInfo;
        public int Tick;
        public bool StallWasOpen;
        public string? OwnStall;
        public string? BagError;
        /// <summary>
        /// Buffs seen on the previous pass, keyed by (kind, id, token), each with its label and
        /// full duration in ms. Null until the first pass, so that pass only sets a baseline.
        /// </summary>
        public Dictionary<(int, uint, uint), (string, long)>? Buffs;
        public DateTimeOffset LastSample;
        /// <summary>
        /// Item id to total count from the previous inventory read. Watch2 diffs against it to
        /// detect drops.
        /// </summary>
        public Dictionary<uint, int>? BagTotals;
        public uint LastHp;
        public string? Zone;
        public bool InTown;
        public readonly SessionTracker Session = new();
        public Latch Bag = new();
        public Latch Hp = new();
        public Latch Mp = new();
        public string Name = "";
        /// <summary>
        /// Buff keys that have already had their "about to expire" notice. The key is removed again
        /// when the buff ends.
        /// </summary>
        public readonly HashSet<(int, uint, uint)> SoonSent = new();
        /// <summary>
        /// Capped at 720 samples. Guarded by locking the list itself, because HistoryOf reads it
        /// from other callers.
        /// </summary>
        public readonly List<HistorySample> History = new();
        public readonly StuckWatch Stuck = new();
    }

    public JsonLog<DropRecord> Drops { get; }
    public JsonLog<DeathRecord> Deaths { get; }

    /// <summary>
    /// A null or unknown zone is passed straight to Towns.IsTown.
    /// </summary>
    public static bool IsTown(string? zone) => Towns.IsTown(zone);

    public string? BagError(int pid) => For(pid).BagError;

    public FeatureSettings Settings { get; private set; }
    public MarketBook Market { get; }
    public OwnStallLog OwnStall { get; }

    private readonly Dictionary<int, PerClient> _pc = new();

    public FeatureHub(string dataDir)
    {
        _settingsPath = Path.Combine(dataDir, "features.json");
        Settings = FeatureSettings.Load(_settingsPath);
        Market = new MarketBook(Path.Combine(dataDir, "market.json"));
        OwnStall = new OwnStallLog(Path.Combine(dataDir, "ownstall.json"));
        Drops = new JsonLog<DropRecord>(Path.Combine(dataDir, "drops.json"), 2000);
        Deaths = new JsonLog<DeathRecord>(Path.Combine(dataDir, "deaths.json"), 500);
    }

    public List<HistorySample> HistoryOf(int pid)
    {
        var p = For(pid);
        // Copies the list under the lock, so the caller can enumerate it while Watch2 keeps
        // appending.
        lock (p.History) return p.History.ToList();
    }

    /// <summary>
    /// Runs last in PassRest. bagNow and slots are non-null only on passes where the inventory was
    /// read successfully, so drop diffs always compare two successive inventory reads.
    /// </summary>
    private void Watch2(int pid, PerClient p, IReadOnlyDictionary<string, object?> me, string name,
                        Func<int, ItemInfo?> item, Func<int, string?> zoneOf, Notifier notifier, BagInfo? bagNow,
                        IReadOnlyList<InventorySlot>? slots)
    {
        var now = DateTimeOffset.Now;
        var s = Settings;
        int region = Convert.ToInt32(me.GetValueOrDefault("char.region") ?? 0);
        // A region with bit 0x8000 set gets the fixed label "zindan" instead of a zoneOf lookup.
        p.Zone = (region & 0x8000) != 0 ? "zindan" : zoneOf(region);
        p.InTown = IsTown(p.Zone);
        uint hp = Convert.ToUInt32(me.GetValueOrDefault("char.hp") ?? 0u);
        var stats = p.Session.Stats(now, _ => 0L);

        // Samples at most once every 30 seconds. With the 720 cap, history covers about six hours.
        // When this pass did not read the bag, the last known BagInfo is used, and -1 marks
        // unknown pot counts.
        if (now - p.LastSample >= TimeSpan.FromSeconds(30))
        {
            p.LastSample = now;
            var bag = bagNow ?? p.BagInfo;
            lock (p.History)
            {
                p.History.Add(new HistorySample(now, stats?.ExpGained ?? 0L,
                    Convert.ToInt64(me.GetValueOrDefault("char.gold") ?? 0L),
                    bag?.HpPots ?? -1, bag?.MpPots ?? -1,
                    Convert.ToInt32(me.GetValueOrDefault("char.level") ?? 0)));
                if (p.History.Count > 720) p.History.RemoveRange(0, p.History.Count - 720);
            }
        }

        if (p.Stuck.Update(stats?.ExpGained ?? 0L, p.InTown, hp != 0, s.StuckMinutes, now))
            notifier.Add(pid, name, "stuck",
                $"{s.StuckMinutes} dk'dır EXP gelmiyor ({p.Zone ?? "bölge " + region}) — bot takılmış olabilir");

        // A death is logged only on a change from non-zero to zero HP, so a character that stays
        // dead is recorded once.
        if (p.LastHp > 0 && hp == 0)
        {
            float x = Convert.ToSingle(me.GetValueOrDefault("char.posX") ?? 0f);
            float z = Convert.ToSingle(me.GetValueOrDefault("char.posZ") ?? 0f);
            // World coordinates come from the low byte and bits 8–14 of region, each times 1920,
            // plus local x and z. Example: region 0x6A5C and x 100 give 92 × 1920 + 100 = 176740.
            Deaths.Add(new DeathRecord(now, name, region, x, z,
                (region & 255) * 1920d + x, ((region >> 8) & 127) * 1920d + z, p.Zone));
        }
        p.LastHp = hp;

        if (slots != null)
        {
            // Empty or unreadable slots add to item id 0, and a missing count is taken as 1.
            var totals = BagDiff.Totals(slots.Select(sl => (
                sl.Fields.GetValueOrDefault("itemId") is uint id ? id : 0u,
                Convert.ToInt32(sl.Fields.GetValueOrDefault("count") ?? 1))));
            // The first read after start has no earlier totals, so the bag's contents are not
            // reported as drops.
            if (p.BagTotals != null)
            {
                foreach (var (itemId, count) in BagDiff.Gained(p.BagTotals, totals))
                {
                    var info = item((int)itemId);
                    string itemName = info?.Name ?? $"item {itemId}";
                    // An item is notable when its code name contains "_RARE" or its name matches a
                    // drop keyword. Every gain is logged, but only notable gains outside town
                    // trigger a notification.
                    bool notable = info?.CodeName?.Contains("_RARE") == true
                                   || Keywords.FirstMatch(itemName, s.DropKeywords) != null;
                    Drops.Add(new DropRecord(now, name, (int)itemId, itemName, count, p.Zone, p.InTown, notable));
                    if (notable && !p.InTown)
                        notifier.Add(pid, name, "drop",
                            $"Değerli drop: {itemName} ×{count}" + (p.Zone == null ? "" : " (" + p.Zone + ")"));
                }
            }
            p.BagTotals = totals;
        }
    }

    public void SaveSettings(FeatureSettings s)
    {
        Settings = s;
        s.Save(_settingsPath);
        Interlocked.Increment(ref _settingsVer);
    }

    /// <summary>
    /// Creates the record on first use under the dictionary lock, so concurrent callers for one pid
    /// get the same instance.
    /// </summary>
    private PerClient For(int pid)
    {
        lock (_pc)
        {
            if (!_pc.TryGetValue(pid, out var p)) _pc[pid] = p = new PerClient();
            return p;
        }
    }

    /// <summary>
    /// Removes every client whose pid is not in alive, along with its history, latches and session.
    /// </summary>
    public void Forget(HashSet<int> alive)
    {
        lock (_pc)
        {
            foreach (var k in _pc.Keys.Where(k => !alive.Contains(k)).ToList()) _pc.Remove(k);
        }
    }

    /// <summary>
    /// Returns 1 for HP, 2 for MP, 3 for combined potions and 0 otherwise, including a null item.
    /// Combined codes are tested first.
    /// </summary>
    public static int PotKind(ItemInfo? it)
    {
        string code = it?.CodeName ?? "";
        if (code.Contains("ALL_POTION") || code.Contains("ALL_SPOTION")) return 3;
        if (code.Contains("HP_POTION") || code.Contains("HP_SPOTION")) return 1;
        if (code.Contains("MP_POTION") || code.Contains("MP_SPOTION")) return 2;
        return 0;
    }

    public void Pass(int pid, GameClient g, IReadOnlyDictionary<string, object?> me,
                     List<ChatHistory.Stored> freshChat, bool primed, GameClient.PlayerDef pd,
                     Func<int, ItemInfo?> item, Func<int, long> levelExp, Notifier notifier,
                     Func<int, string?>? skillName = null, Func<int, string?>? zoneOf = null)
    {
        // Buff failures are swallowed, so the rest of the pass still runs.
        try { WatchBuffs(pid, g, item, skillName, notifier, me.GetValueOrDefault("char.name") as string ?? ""); }
        catch { }
        PassRest(pid, g, me, freshChat, primed, pd, item, levelExp, notifier, zoneOf ?? (_ => null));
    }

    private void WatchBuffs(int pid, GameClient g, Func<int, ItemInfo?> item, Func<int, string?>? skillName,
                            Notifier notifier, string name)
    {
        var p = For(pid);
        var now = new Dictionary<(int, uint, uint), (string, long)>();
        foreach (var b in g.ReadBuffs())
        {
            var key = (b.Kind, b.Id, b.Token);
            // Kind 5 entries take their label from the item table. All other kinds use the
            // optional skill lookup. Both fall back to the raw id.
            string label = b.Kind != 5
                ? skillName?.Invoke((int)b.Id) ?? $"skill {b.Id}"
                : item((int)b.Id)?.Name ?? $"item {b.Id}";
            now[key] = (label, b.DurationMs);
            // A warning is sent once per key, only for item buffs longer than an hour that have
            // under an hour left. Example: 1,500,000 ms left gives 25 minutes. Under one minute
            // still shows 1.
            if (p.Buffs != null && b.Kind == 5 && b.LeftMs is long left
                && left < 3600000L && b.DurationMs > 3600000L && p.SoonSent.Add(key))
                notifier.Add(pid, name, "buff", $"{label}: bitmesine {Math.Max(1L, left / 60000L)} dk kaldı");
        }
        if (p.Buffs != null)
        {
            foreach (var (key, (label, duration)) in p.Buffs)
            {
                // A buff counts as ended when its key is gone from this pass's list. Buffs shorter
                // than 10 minutes are not reported.
                if (!now.ContainsKey(key) && duration >= 600000L)
                {
                    notifier.Add(pid, name, "buff", label + " bitti");
                    p.SoonSent.Remove(key);
                }
            }
        }
        p.Buffs = now;
    }

    private void PassRest(int pid, GameClient g, IReadOnlyDictionary<string, object?> me, List<ChatHistory.Stored> freshChat,
                          bool primed, GameClient.PlayerDef pd, Func<int, ItemInfo?> item,
                          Func<int, long> levelExp, Notifier notifier, Func<int, string?> zoneOf)
    {
        IReadOnlyList<InventorySlot>? slots = null;
        BagInfo? bagNow = null;
        var c = For(pid);
        string name = me.GetValueOrDefault("char.name") as string ?? "";
        // A new character name resets the session. Clearing BagInfo makes the next inventory read
        // skip bag and pot alarms.
        if (c.Name != name)
        {
            c.Name = name;
            c.Session.Reset();
            c.BagInfo = null;
        }
        c.Tick++;
        var now = DateTimeOffset.Now;
        c.Session.Update(Convert.ToInt32(me.GetValueOrDefault("char.level") ?? 0),
                         Convert.ToInt64(me.GetValueOrDefault("char.exp") ?? 0L),
                         Convert.ToInt64(me.GetValueOrDefault("char.gold") ?? 0L),
                         Convert.ToInt64(me.GetValueOrDefault("char.sp") ?? 0L),
                         levelExp, now);
        var s = Settings;

        // primed gates keyword alerts, and lines from the character itself are ignored.
        if (primed && s.Keywords.Count > 0)
        {
            foreach (var stored in freshChat)
            {
                var line = stored.Line;
                if (!s.KeywordChannels.Contains(line.Channel) || line.From == name) continue;
                string? hit = Keywords.FirstMatch(line.Text, s.Keywords);
                if (hit != null)
                    notifier.Add(pid, name, "keyword", $"[{hit}] {line.Channel} — {line.From}: {line.Text}");
            }
        }

        // The first pass gets tick 1, so the inventory is read on ticks 1, 6, 11 and so on.
        if (c.Tick % 5 == 1)
        {
            try
            {
                var inv = g.ReadInventory();
                if (inv.Ok && inv.Slots.Count > 0)
                {
                    int used = 0, hpPots = 0, mpPots = 0, allPots = 0;
                    foreach (var slot in inv.Slots)
                    {
                        // A slot counts as used only when it has a non-zero item id and a positive
                        // count.
                        if (slot.Fields.GetValueOrDefault("itemId") is not uint id || id == 0) continue;
                        int count = Convert.ToInt32(slot.Fields.GetValueOrDefault("count") ?? 0);
                        if (count <= 0) continue;
                        used++;
                        switch (PotKind(item((int)id)))
                        {
                            case 1: hpPots += count; break;
                            case 2: mpPots += count; break;
                            case 3: allPots += count; break;
                        }
                    }
                    var bag = new BagInfo(used, inv.Slots.Count, hpPots, mpPots, allPots, now);
                    slots = inv.Slots;
                    bagNow = bag;
                    bool hadBag = c.BagInfo != null;
                    // After SaveSettings, fresh latches are built so the new thresholds start from
                    // a clean state.
                    if (c.SettingsVer != _settingsVer)
                    {
                        c.SettingsVer = _settingsVer;
                        c.Bag = new Latch();
                        c.Hp = new Latch();
                        c.Mp = new Latch();
                    }
                    c.BagInfo = bag;
                    int pct = bag.Total > 0 ? used * 100 / bag.Total : 0;
                    // Each alarm condition and its second condition leave a gap between them. With
                    // BagPercent 80, the first holds at pct ≥ 80 and the second at pct < 75, so at
                    // 77 neither holds. Pot checks use a 10-pot gap. A zero setting disables the
                    // first condition.
                    bool bagTrip = c.Bag.Trip(s.BagPercent > 0 && pct >= s.BagPercent, pct < s.BagPercent - 5);
                    bool hpTrip = c.Hp.Trip(s.HpPots > 0 && hpPots < s.HpPots, hpPots >= s.HpPots + 10);
                    bool mpTrip = c.Mp.Trip(s.MpPots > 0 && mpPots < s.MpPots, mpPots >= s.MpPots + 10);
                    c.BagError = null;
                    if (hadBag && bagTrip) notifier.Add(pid, name, "bag", $"Çanta doluyor: {used}/{bag.Total} (%{pct})");
                    if (hadBag && hpTrip) notifier.Add(pid, name, "pots", $"HP pot azaldı: {hpPots} kaldı");
                    if (hadBag && mpTrip) notifier.Add(pid, name, "pots", $"MP pot azaldı: {mpPots} kaldı");
                }
            }
            catch (Exception ex)
            {
                // Records the last inventory failure for BagError. It is cleared on the next
                // successful non-empty read.
                c.BagError = ex.GetType().Name + ": " + ex.Message;
            }
        }

        try
        {
            c.OwnStall = g.OwnStallTitle(pd, Convert.ToUInt32(me.GetValueOrDefault("char.uid") ?? 0u));
            // The stall is reported as closed only on the change from open to none. A failed read
            // leaves StallWasOpen as it was.
            if (c.StallWasOpen && c.OwnStall == null) OwnStall.Closed(name);
            c.StallWasOpen = c.OwnStall != null;
        }
        catch { }

        if (g.Is20MB && c.Tick % 2 == 0)
        {
            try
            {
                var view = g.ReadStallView();
                if (view != null && view.Count > 0)
                {
                    // The seller is found from the selected target's uid among nearby players.
                    // Failing that, the stall view's texts are matched against nearby stall
                    // titles: exact, with brackets trimmed, or as a substring.
                    uint seller = g.SelectedTargetUid();
                    var nearby = g.ReadNearbyPlayers(pd);
                    string? sellerName = seller == 0 ? null : nearby.FirstOrDefault(x => x.Uid == seller)?.Name;
                    if (sellerName == null)
                    {
                        var texts = g.StallViewTexts();
                        sellerName = nearby
                            .Where(x => !string.IsNullOrEmpty(x.StallTitle))
                            .FirstOrDefault(x => texts.Any(t =>
                                t == x.StallTitle
                                || t == x.StallTitle.Trim('[', ']')
                                || t.Contains(x.StallTitle.Trim('[', ']'))))?.Name;
                    }
                    Market.Record(sellerName ?? "(satıcı bilinmiyor)",
                        view.Select(x => (x.Slot,
                                          (int)(x.Item.Fields.GetValueOrDefault("itemId") as uint?).GetValueOrDefault(),
                                          x.Count, x.Price)),
                        now);
                }
            }
            catch { }
        }

        try { Watch2(pid, c, me, name, item, zoneOf, notifier, bagNow, slots); }
        catch { }
    }

    public string? ZoneOf(int pid) => For(pid).Zone;
    public bool InTown(int pid) => For(pid).InTown;

    /// <summary>
    /// Returns the stuck alarm flag and how many minutes have passed without EXP gain.
    /// </summary>
    public (bool alarmed, double minutes) StuckState(int pid)
    {
        var p = For(pid);
        return (p.Stuck.Alarmed, p.Stuck.MinutesWithoutExp(DateTimeOffset.Now));
    }

    public SessionStats Session(int pid, Func<int, long> levelExp) => For(pid).Session.Stats(DateTimeOffset.Now, levelExp);
    public void ResetSession(int pid) => For(pid).Session.Reset();
    public BagInfo? Bag(int pid) => For(pid).BagInfo;
    public string? OwnStallTitle(int pid) => For(pid).OwnStall;

    /// <summary>
    /// Groups all recorded offers by item and sorts each group by unit price. Example: 1,000,000
    /// for 4 gives 250,000, and a zero count uses the raw price. q filters by item name, but total
    /// still counts all offers.
    /// </summary>
    public object MarketView(string q, Func<int, ItemInfo?> item)
    {
        var groups = Market.All().GroupBy(o => o.ItemId).Select(gr =>
        {
            var info = item(gr.Key);
            var offers = gr.OrderBy(o => o.Count > 0 ? (double)o.Price / o.Count : o.Price).ToList();
            return new
            {
                id = gr.Key,
                name = info?.Name ?? $"item {gr.Key}",
                icon = info?.IconPath ?? "",
                offers = offers.Select(o => new
                {
                    seller = o.Seller,
                    count = o.Count,
                    price = o.Price,
                    unit = o.Count > 0 ? Math.Round((double)o.Price / o.Count) : o.Price,
                    seen = o.Seen.ToString("dd.MM HH:mm")
                }).ToList()
            };
        });
        if (!string.IsNullOrWhiteSpace(q))
            groups = groups.Where(x => Keywords.FirstMatch(x.name, [q]) != null);
        return new { total = Market.Count, items = groups.OrderBy(x => x.name).ToList() };
    }
}
