/*
 * Attaches to one running supported game process and exposes reads of its memory together with
 * actions sent through a PacketInjector. The reads cover character fields, bag, equipment,
 * exchange, stall, chat, party, buffs, nearby players and requests; the actions go out either as
 * built packets or as small generated machine-code call stubs. Structures are located by checking
 * identifying words at candidate addresses, and the results of costly scans are kept in static
 * per-process caches keyed by pid, revalidated on each use and removed when validation fails.
 * Is20MB, true exactly when the SetState function address is non-zero, selects the layout, packet
 * builder or stub each method uses. Create an instance with Attach and call Dispose to release the
 * memory reader.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using SroRemote.Memory;

namespace SroRemote.Companion;

/// <summary>
/// İzinli tek client için bütün client-spesifik (adresli/struct) işler: mevcut offsets.json
/// (SroRemote.Memory.OffsetConfig) ile belleği okur.
/// </summary>
public sealed class GameClient : IDisposable
{
    /// <summary>
    /// Every memory read goes through this reader; its PointerSize is also the element stride used
    /// when walking the bag pointer array.
    /// </summary>
    private readonly ProcessMemoryReader _reader;
    private readonly PacketInjector _injector;
    /// <summary>
    /// The Inventory section may be null; methods that need it then return an empty, null or
    /// unsuccessful result instead of reading.
    /// </summary>
    private readonly OffsetConfig _offsets;
    /// <summary>
    /// Function addresses for the injected stubs; a zero address counts as absent and drives the
    /// Has* checks and Is20MB.
    /// </summary>
    private readonly SroFunctions _functions;

    public int ProcessId { get; }

    /// <summary>
    /// Opens the reader and injector for the pid without checking that it is running or supported;
    /// Attach performs those checks before calling here.
    /// </summary>
    public GameClient(int processId, OffsetConfig offsets, SroFunctions functions)
    {
        ProcessId = processId;
        _reader = new ProcessMemoryReader(processId);
        _offsets = offsets;
        _functions = functions;
        _injector = new PacketInjector(processId, functions);
    }

    // offsets.json "inventory.packetSlotBase" varsa onu, yoksa 13'ü kullanır.
    public int PacketSlotBase => _offsets.Inventory?.PacketSlotBase ?? BagPacketSlotBase;

    /// <summary>
    /// Both the send and the close address must be non-zero, because stall handling uses both.
    /// </summary>
    public bool HasStallFunctions => _functions.StallSend != 0 && _functions.StallClose != 0;

    /// <summary>
    /// Uses the same SetState test as Is20MB, so the key stub addresses always match the client
    /// variant the other methods assume.
    /// </summary>
    private StallKeyStub.Addrs KeyAddrs =>
        _functions.SetState == 0 ? StallKeyStub.Addrs.Client11MB : StallKeyStub.Addrs.Client20MB;

    /// <summary>
    /// Added to a zero-based bag index to get the packet slot number, and subtracted to go back:
    /// bag index 0 is packet slot 13.
    /// </summary>
    public const int BagPacketSlotBase = 13;

    /// <summary>
    /// Absolute addresses read as-is: PartyBlock feeds PartyLayout.Client11MB, and StatsBlock is
    /// read by ReadCombatStats when Is20MB is false.
    /// </summary>
    public const uint PartyBlock = 0x00EEEBF8;
    public const uint StatsBlock = 0x00EEEDD8;

    /// <summary>
    /// StatsBlock20MB replaces StatsBlock when Is20MB is true; MyMatchId20MB is added to the main
    /// module base in FindMatchId, not read as an absolute address.
    /// </summary>
    public const uint StatsBlock20MB = 0x019BFA00;
    public const uint MyMatchId20MB = 0x015BF848;

    /// <summary>
    /// Tek açık client üzerinden: en az bir oyun client'ı açık; birden fazla varsa
    /// pid ile seçilir.
    /// </summary>
    public static GameClient Attach(OffsetConfig offsets, SroFunctions functions, string? processName = null, int? pid = null)
    {
        // An explicit pid must both be running and appear in the fingerprinted client list, so an
        // unrelated process cannot be attached even when it is alive.
        if (pid is { } explicitPid)
        {
            if (!IsRunning(explicitPid))
                throw new InvalidOperationException($"pid {explicitPid} is not running");
            if (!ClientFingerprint.RunningClients().Any(c => c.Item1 == explicitPid))
                throw new InvalidOperationException($"pid {explicitPid} desteklenen oyun clienti değil");
            return new GameClient(explicitPid, offsets, functions);
        }

        // Without a pid, exactly one client must be running: zero throws, and more than one throws
        // with the count so the caller can choose by pid.
        var clients = ListClients();
        if (clients.Count == 0)
            throw new InvalidOperationException("oyun clienti açık değil");
        if (clients.Count > 1)
            throw new InvalidOperationException($"{clients.Count} client açık; karakter seç (pid)");
        return new GameClient(clients[0].Item1, offsets, functions);
    }

    /// <summary>
    /// Any exception from GetProcessById, such as one for a pid that no longer exists, is treated
    /// as not running.
    /// </summary>
    private static bool IsRunning(int pid)
    {
        try { return !Process.GetProcessById(pid).HasExited; }
        catch { return false; }
    }

    /// <summary>
    /// Re-queries the process on each access and returns false, not an exception, once the process
    /// has exited or vanished.
    /// </summary>
    public bool IsAlive
    {
        get
        {
            try
            {
                return !Process.GetProcessById(ProcessId).HasExited;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Keeps only fields whose status is Ok; ToDictionary throws if two such fields share a name.
    /// </summary>
    public IReadOnlyDictionary<string, object?> ReadCharacter() =>
        FieldReader.ReadAll(_reader, _offsets)
            .Where(f => f.Status == FieldStatus.Ok)
            .ToDictionary(f => f.Name, f => f.Value);

    /// <summary>
    /// Without an Inventory section the result is an unsuccessful reading with an empty slot list,
    /// never null.
    /// </summary>
    public InventoryReading ReadInventory()
    {
        return _offsets.Inventory is not null ? ReadInventoryBySignature()
               : new InventoryReading(false, "no inventory config", null, Array.Empty<InventorySlot>());
    }

    /// <summary>
    /// Finds the bag pointer array in three steps from cheapest to most costly: the configured
    /// vector, the cached bag for this pid, then a full signature scan whose result is cached for
    /// later calls.
    /// </summary>
    public InventoryReading ReadInventoryBySignature()
    {
        var inv = _offsets.Inventory;
        if (inv?.ItemVtable is null)
            return new InventoryReading(false, "no itemVtable in config", null, Array.Empty<InventorySlot>());

        // Every live item object is expected to start with this word, and LooksLikeBag tests each
        // non-null entry against it.
        var vtable = (ulong)ValueCodec.ParseNumber(inv.ItemVtable);
        int ptr = _reader.PointerSize;

        InventoryCandidate? bag = null;
        // 1) config'teki vektör alanı: begin/end okunup doğrulanır.
        if (inv.Base is not null)
        {
            var vecAddr = AddressResolver.Resolve(_reader, inv.ToSpec()).Address;
            // The configured address holds a begin pointer and, one pointer further on, an end
            // pointer; the span is accepted only if end is past begin and holds at most MaxSlots
            // entries. With 4-byte pointers, begin 0x1000 and end 0x1060 give 0x60 / 4 = 24 slots.
            if (vecAddr is { } v
                && _reader.TryReadPointer(v, out var direct)
                && _reader.TryReadPointer(v + (ulong)ptr, out var dirEnd)
                && dirEnd > direct
                && (dirEnd - direct) / (ulong)ptr <= (ulong)inv.MaxSlots)
            {
                var c = new InventoryCandidate(
                    direct,
                    (int)((dirEnd - direct) / (ulong)ptr),
                    0,
                    Array.Empty<ulong>());
                // A correctly sized vector is still rejected unless its entries look like items,
                // so stale configuration falls through to the cache and the scan.
                if (LooksLikeBag(c, vtable)) bag = c;
            }
        }
        // 2) önceden bulunan bag adresini yeniden doğrula.
        if (bag is null && BagCache.TryGetValue(ProcessId, out var cached)
            && LooksLikeBag(cached, vtable))
            bag = cached;

        // Reached only when both the configured vector and the cached bag failed validation.
        if (bag is null)
        {
            // 3) fallback: tüm belleğe imza taraması (ilk keşif).
            var candidates = InventoryFinder.Find(_reader, vtable, 3, 8, inv.MaxSlots);
            if (candidates.Count == 0)
                return new InventoryReading(false, "signature scan found no inventory vector", null,
                    Array.Empty<InventorySlot>());
            // Only the first candidate is used, aligned to its vector, and it is stored without
            // passing LooksLikeBag here; it is checked on the next call's cache step.
            bag = InventoryFinder.AlignToVector(_reader, candidates[0]);
            BagCache[ProcessId] = bag;
        }

        var slots = new List<InventorySlot>();
        // Unreadable or null entries are skipped, so the slot list is sparse and each slot keeps
        // its own number: index 2 with base 13 becomes slot 15.
        for (int i = 0; i < bag.Count; i++)
        {
            if (!_reader.TryReadPointer(bag.ArrayBegin + (ulong)(i * ptr), out var item) || item == 0) continue;
            slots.Add(new InventorySlot(i + PacketSlotBase, item, ReadItemFields(item)));
        }
        // Success reports the array start address alongside the slots, even when no slot holds an
        // item.
        return new InventoryReading(true, null, bag.ArrayBegin, slots);
    }

    /// <summary>
    /// Reads each configured slot field at the item address plus its offset, sized by its kind and
    /// length; an unreadable field maps to null, so every configured name is always present as a
    /// key. Callers reach this only after the Inventory section has been confirmed.
    /// </summary>
    private Dictionary<string, object?> ReadItemFields(ulong item)
    {
        var d = new Dictionary<string, object?>();
        foreach (var (name, sf) in _offsets.Inventory!.SlotFields)
        {
            var kind = ValueCodec.ParseKind(sf.Type);
            var addr = item + (ulong)ValueCodec.ParseNumber(sf.Offset);
            var buf = new byte[ValueCodec.Size(kind, sf.Length)];
            d[name] = _reader.TryRead(addr, buf) ? ValueCodec.Decode(kind, buf) : null;
        }
        // Written last, so it replaces any configured slot field that is also named magic.
        d["magic"] = ReadMagicOptions(item); // [[statType, value], ...]
        return d;
    }

    /// <summary>
    /// Equipment items sit inline in the owner object rather than behind pointers; null means the
    /// owner could not be found, and an empty list means it was found but held no item.
    /// </summary>
    public List<InventorySlot>? ReadEquipment(EquipDef d)
    {
        var o = FindOwner(EquipOwner, d.OwnerVtable, d.ArrayOffset);
        return o is 0 ? null : ReadEmbedded(o, d.ArrayOffset, 0, d.Slots, d.Stride);
    }

    /// <summary>
    /// An owner is an object whose first word equals ownerVt and whose word at arrayOffset equals
    /// the item vtable, meaning the first inline element starts there. The cached owner for this
    /// pid is reused only if it still matches; otherwise the first match from a word scan is used.
    /// A miss removes the cache entry, and 0 is returned when no item vtable is configured.
    /// </summary>
    private ulong FindOwner(ConcurrentDictionary<int, ulong> cache, ulong ownerVt, int arrayOffset)
    {
        if (_offsets.Inventory?.ItemVtable is null) return 0;
        var itemVt = (ulong)ValueCodec.ParseNumber(_offsets.Inventory.ItemVtable);
        bool Owns(ulong o) =>
            _reader.TryReadPointer(o, out var v) && v == ownerVt
            && _reader.TryReadPointer(o + (ulong)arrayOffset, out var x) && x == itemVt;
        if (cache.TryGetValue(ProcessId, out var c) && Owns(c)) return c;
        c = InventoryFinder.FindWord(_reader, ownerVt, 8)
            .FirstOrDefault(Owns);
        if (c == 0) cache.TryRemove(ProcessId, out _); else cache[ProcessId] = c;
        return c;
    }

    /// <summary>
    /// Element i lies at owner + arrayOffset + i * stride; with the EquipDef defaults, element 2
    /// lies at owner + 3856 + 928 = owner + 4784. An element counts only if it starts with the item
    /// vtable and its itemId field decodes as a non-zero uint, and the returned index is i itself,
    /// not i - from.
    /// </summary>
    private List<InventorySlot> ReadEmbedded(ulong owner, int arrayOffset, int from, int count, int stride)
    {
        var itemVt = (ulong)ValueCodec.ParseNumber(_offsets.Inventory!.ItemVtable!);
        var result = new List<InventorySlot>();
        for (int i = from; i < from + count; i++)
        {
            ulong elem = owner + (ulong)arrayOffset + (ulong)(i * stride);
            if (!_reader.TryReadPointer(elem, out var item) || item != itemVt) continue;
            var fields = ReadItemFields(elem);
            // An itemId stored under any type other than uint, or a null from a failed read, skips
            // the element.
            if (fields.GetValueOrDefault("itemId") is uint id && id != 0)
                result.Add(new InventorySlot(i, elem, fields));
        }
        return result;
    }

    /// <summary>
    /// The inline array holds SideSlots elements for the other party followed by SideSlots for this
    /// character; the second half is renumbered from 0, so with 12 per side element 14 becomes Mine
    /// index 2.
    /// </summary>
    public ExchangeView? ReadExchange(ExchangeDef d)
    {
        var owner = FindOwner(ExchangeOwner, d.OwnerVtable, d.ArrayOffset);
        if (owner is 0) return null;
        // Shared by every U64 call; each one overwrites it and decodes all 8 bytes, and a failed
        // read yields 0.
        byte[] buf = new byte[8];
        ulong U64(int off) => _reader.TryRead(owner + (ulong)off, buf) ? BitConverter.ToUInt64(buf, 0) : 0;
        bool Flag(int off)
        {
            var b = new byte[1];
            return _reader.TryRead(owner + (ulong)off, b) && b[0] != 0;
        }
        // An element is reported only if the byte at ItemLive inside it is non-zero, on top of
        // ReadEmbedded's vtable and itemId checks.
        bool Live(InventorySlot s)
        {
            var b = new byte[1];
            return _reader.TryRead(s.ItemObject + (ulong)d.ItemLive, b) && b[0] != 0;
        }
        InventorySlot Rebase(InventorySlot s) => s with { Index = s.Index - d.SideSlots };

        // When the open flag is zero or unreadable, no further reads happen: both lists are empty,
        // both golds are 0 and both locks are false.
        bool open = Flag(d.OpenFlag);
        var theirs = open
            ? ReadEmbedded(owner, d.ArrayOffset, 0, d.SideSlots, d.Stride).Where(Live).ToList()
            : new List<InventorySlot>();
        var mine = open
            ? ReadEmbedded(owner, d.ArrayOffset, d.SideSlots, d.SideSlots, d.Stride)
                .Where(Live).Select(Rebase).ToList()
            : new List<InventorySlot>();
        return new ExchangeView(open, mine, theirs,
            open ? U64(d.MyGold) : 0, open ? U64(d.TheirGold) : 0,
            open && Flag(d.MyLocked), open && Flag(d.TheirLocked));
    }

    /// <summary>
    /// Works only when Is20MB is true and an item vtable is configured; it finds the stall window
    /// by a fixed leading word, caches it per pid, and reads up to ten slots from it, sorted by
    /// slot number.
    /// </summary>
    public List<StallViewSlot>? ReadStallView()
    {
        bool Valid(ulong t) => _reader.TryReadPointer(t, out var v) && v == 0x01486F8C;
        if (!Is20MB || _offsets.Inventory?.ItemVtable is null) return null;
        var itemVt = (ulong)ValueCodec.ParseNumber(_offsets.Inventory.ItemVtable);
        if (!StallViewWindow.TryGetValue(ProcessId, out var w) || !Valid(w))
        {
            // Scans for the leading word with a result limit of 4 and takes the first address that
            // validates; on a miss the cache entry is removed so the next call scans again.
            w = InventoryFinder.FindWord(_reader, 0x01486F8C, 4).FirstOrDefault(Valid);
            if (w == 0) { StallViewWindow.TryRemove(ProcessId, out _); return null; }
            StallViewWindow[ProcessId] = w;
        }
        var result = new List<StallViewSlot>();
        for (int i = 0; i < 10; i++)
        {
            // Ten 4-byte pointers start at window + 0x7DC; each non-zero one must point to an
            // object whose first word equals a second fixed value.
            if (!_reader.TryReadPointer(w + 0x7DC + (uint)(i * 4), out var k) || k == 0) continue;
            if (!_reader.TryReadPointer(k, out var kv) || kv != 0x01487EC4) continue;
            var kb = new byte[44];
            // Reads 44 bytes at entry + 840: bit 0 of byte 4 marks occupancy, the u32 at 0 is the
            // slot number, and the u32 at 8 points to a block whose item object starts 880 bytes
            // in.
            if (!(_reader.TryRead(k + 840, kb) && (kb[4] & 1) != 0)) continue; // occupied
            var slot = BitConverter.ToUInt32(kb, 0);
            var codex = BitConverter.ToUInt32(kb, 8);
            ulong m = codex + 880UL;
            if (codex == 0 || !_reader.TryReadPointer(m, out var mv) || mv != itemVt) continue;
            var fields = ReadItemFields(m);
            if (fields.GetValueOrDefault("itemId") is uint id && id != 0)
            {
                var price = BitConverter.ToUInt64(kb, 32);   // +872: u64 fiyat
                var count = (int)BitConverter.ToUInt32(kb, 40); // +880: u32 adet
                result.Add(new StallViewSlot((int)slot,
                    new InventorySlot((int)slot, m, fields), count, price));
            }
        }
        // Entries are collected in pointer order, so sorting is needed for the result to follow
        // slot numbers.
        return result.OrderBy(s => s.Slot).ToList();
    }

    /// <summary>
    /// Depends on ReadStallView having cached the window for this pid first; without it, the result
    /// is empty. It treats each 4-byte-aligned offset in the first 2012 bytes as a possible string
    /// object and keeps the ones that decode to readable text.
    /// </summary>
    public List<string> StallViewTexts()
    {
        var result = new List<string>();
        if (!StallViewWindow.TryGetValue(ProcessId, out var wnd) || wnd == 0) return result;
        // MSVC std::basic_string: +16 size (u32), +20 capacity (u32).
        var buf = new byte[2012];
        if (!_reader.TryRead(wnd, buf)) return result;
        // The bound i + 24 keeps both header fields inside the buffer; for example i = 100 reads
        // the size at 116 and the capacity at 120.
        for (int i = 0; i + 24 <= buf.Length; i += 4)
        {
            uint size = BitConverter.ToUInt32(buf, i + 16), cap = BitConverter.ToUInt32(buf, i + 20);
            // Plausibility filter: size 2 to 120, capacity 7 to 400, and size no larger than
            // capacity; random data rarely passes all three.
            if (size < 2 || size > 120 || cap < 7 || cap > 400 || size > cap) continue;
            var s = ValueCodec.ReadMsvcWString(_reader, wnd + (uint)i, 128) ?? "";
            // Blank strings and strings with control characters are dropped, but duplicates found
            // at different offsets are all kept.
            if (!string.IsNullOrWhiteSpace(s) && !s.Any(char.IsControl)) result.Add(s);
        }
        return result;
    }

    /// <summary>
    /// Returns the configured Magic override parsed as a number when the name exists, otherwise the
    /// built-in default.
    /// </summary>
    private int Mag(string name, int def) =>
        _offsets.Inventory?.Magic is { } m && m.TryGetValue(name, out var s) ? (int)ValueCodec.ParseNumber(s) : def;

    /// <summary>
    /// The item holds a tree of magic options: a head pointer at item + head and a u32 count at
    /// item + size, which must be 1 to 16. The word at root + 4 is the top node, and nodes are
    /// walked depth-first with left and right links as u32 values at node offsets 0 and 8. Each
    /// node gives a u16 key and an i32 value, and the pairs come back sorted by key.
    /// </summary>
    private List<int[]> ReadMagicOptions(ulong item)
    {
        uint head = (uint)Mag("head", 0xC8), size = (uint)Mag("size", 0xCC);
        int key = Mag("nodeKey", 0x0C), val = Mag("nodeValue", 0x10), nil = Mag("nodeIsNil", 0x15);
        var result = new List<int[]>();
        if (!_reader.TryReadPointer(item + head, out var root) || root == 0) return result;
        var sb = new byte[4];
        if (!_reader.TryRead(item + size, sb)) return result;
        int count = BitConverter.ToInt32(sb);
        if (count <= 0 || count > 16) return result;
        if (!_reader.TryReadPointer(root + 4, out ulong top)) return result; // head.parent

        var stack = new Stack<ulong>();
        var seen = new HashSet<ulong>();
        stack.Push(top);
        // Large enough for the furthest field read; with the defaults this is max(0x0C + 2, 0x10 +
        // 4, 0x15 + 1) = 22 bytes.
        var nb = new byte[Math.Max(Math.Max(key + 2, val + 4), nil + 1)];
        // Stops after count results or 64 distinct nodes, so a corrupt tree cannot loop or grow
        // without limit.
        while (stack.Count > 0 && result.Count < count && seen.Count < 64)
        {
            ulong n = stack.Pop();
            // The root acts as the sentinel and is skipped like zero; the seen set drops nodes
            // already visited, which breaks cycles.
            if (n == 0 || n == root || !seen.Add(n)) continue;
            // A non-zero byte at the nil offset marks a sentinel node, which yields no pair and
            // whose children are not followed.
            if (!_reader.TryRead(n, nb) || nb[nil] != 0) continue;
            result.Add(new[] { (int)BitConverter.ToUInt16(nb, key), BitConverter.ToInt32(nb, val) });
            stack.Push(BitConverter.ToUInt32(nb, 8)); // right
            stack.Push(BitConverter.ToUInt32(nb, 0)); // left
        }
        // Sorting by key makes the result independent of the order of traversal.
        result.Sort((a, b) => a[0].CompareTo(b[0]));
        return result;
    }

    /// <summary>
    /// Rejects the candidate if any entry is unreadable or any non-null entry points to an object
    /// not starting with the vtable, and requires at least 3 items; 24 slots holding only 2 items
    /// are rejected.
    /// </summary>
    private bool LooksLikeBag(InventoryCandidate c, ulong vtable)
    {
        int ptr = _reader.PointerSize;
        int nonNull = 0;
        for (int i = 0; i < c.Count; i++)
        {
            if (!_reader.TryReadPointer(c.ArrayBegin + (ulong)(i * ptr), out var item)) return false;
            if (item == 0) continue;
            if (!_reader.TryReadPointer(item, out var v) || v != vtable) return false;
            nonNull++;
        }
        return nonNull >= 3;
    }

    /// <summary>
    /// Builds the packet with Packets.Equip from bagSlot and a fixed second value, then sends it
    /// through the injector.
    /// </summary>
    public InjectResult Equip(int bagSlot = 1)
    {
        var (op, body) = Packets.Equip(bagSlot, 6);
        return _injector.Send(op, body);
    }

    public InjectResult Unequip(int bagSlot = 1)
    {
        // Passes the same fixed value first and bagSlot second, the reverse of Equip's argument
        // order.
        var (op, body) = Packets.Unequip(6, bagSlot);
        return _injector.Send(op, body);
    }

    /// <summary>
    /// The sole variant switch; a non-zero SetState address selects every 20MB layout, builder and
    /// address in this class.
    /// </summary>
    public bool Is20MB => _functions.SetState != 0;

    public InjectResult Chat(string message, byte counter = 1, ChatType type = ChatType.All)
    {
        // On 20MB clients ChatType.All is sent as AllNormal through Chat20, where the type comes
        // first; other types are passed unchanged.
        var (op, body) = Is20MB
            ? Packets.Chat20(type == ChatType.All ? ChatType.AllNormal : type, message, counter)
            : Packets.Chat(message, counter, type);
        return _injector.Send(op, body);
    }

    public InjectResult Pm(string receiver, string message, byte counter = 1)
    {
        // Both variants carry the receiver; Chat20 takes it as its last argument with the Pm type.
        var (op, body) = Is20MB
            ? Packets.Chat20(ChatType.Pm, message, counter, receiver)
            : Packets.Pm(receiver, message, counter);
        return _injector.Send(op, body);
    }

    public InjectResult MoveItem(byte src, byte dst, ushort count = 0)
    {
        // The slots and count are passed to the builder unchanged, including the default count of
        // 0.
        var (op, body) = Packets.ItemMove(src, dst, count);
        return _injector.Send(op, body);
    }

    /// <summary>
    /// Any number of material slots may follow the item slot, including none.
    /// </summary>
    public InjectResult AlchemyReinforce(byte itemSlot, params byte[] materialSlots)
    {
        var (op, body) = Packets.AlchemyReinforce(itemSlot, materialSlots);
        return _injector.Send(op, body);
    }

    public InjectResult AlchemyMagicStone(byte itemSlot, byte stoneSlot)
    {
        var (op, body) = Packets.AlchemyMagicStone(itemSlot, stoneSlot);
        return _injector.Send(op, body);
    }

    public InjectResult AlchemyAttrStone(byte itemSlot, byte stoneSlot)
    {
        var (op, body) = Packets.AlchemyAttrStone(itemSlot, stoneSlot);
        return _injector.Send(op, body);
    }

    /// <summary>
    /// Chat tab addresses are cached per pid and checked with StillValid on each call. When they
    /// are invalid, FindTabs runs at most once every 30 seconds; until the back-off ends the method
    /// returns null without scanning, and a successful find clears the back-off.
    /// </summary>
    public List<ChatLine>? ReadChat(ChatDef def)
    {
        if (!ChatTabs.TryGetValue(ProcessId, out var tabs) || !ChatReader.StillValid(_reader, def, tabs))
        {
            if (ChatMissUntil.TryGetValue(ProcessId, out var until) && DateTime.UtcNow < until) return null;
            tabs = ChatReader.FindTabs(_reader, def);
            if (tabs is null)
            {
                ChatTabs.TryRemove(ProcessId, out _);
                ChatMissUntil[ProcessId] = DateTime.UtcNow.AddSeconds(30);
                return null;
            }
            ChatTabs[ProcessId] = tabs;
            ChatMissUntil.TryRemove(ProcessId, out _);
        }
        return ChatReader.ReadLines(_reader, def, tabs);
    }

    /// <summary>
    /// Returns the player only if the object starts with UserVtable and its name exactly equals
    /// expectName; a failure to read position, uid or region also returns null.
    /// </summary>
    public NearbyPlayer? ReadPlayerAt(ulong obj, PlayerDef d, string expectName)
    {
        if (!_reader.TryReadPointer(obj, out var vt) || vt != d.UserVtable) return null;
        var name = ValueCodec.ReadMsvcWString(_reader, obj + (ulong)d.Name, 32);
        if (name != expectName) return null;
        var pos = new byte[12];
        var uid = new byte[4];
        var region = new byte[2];
        if (!_reader.TryRead(obj + (ulong)d.Pos, pos) || !_reader.TryRead(obj + (ulong)d.Uid, uid)
            || !_reader.TryRead(obj + (ulong)d.Region, region)) return null;
        return new NearbyPlayer(BitConverter.ToUInt32(uid), name, BitConverter.ToSingle(pos, 0),
            BitConverter.ToSingle(pos, 4), BitConverter.ToSingle(pos, 8), BitConverter.ToUInt16(region), obj);
    }

    /// <summary>
    /// Needs a configured entity map and a non-zero uid; returns the stall title of the first
    /// entity whose uid matches, or null.
    /// </summary>
    public string? OwnStallTitle(PlayerDef d, uint myUid)
    {
        if (d.EntityMap == 0 || myUid == 0) return null;
        foreach (var obj in ReadEntityObjects(d.EntityMap))
        {
            var uid = new byte[4];
            if (_reader.TryRead(obj + (ulong)d.Uid, uid) && BitConverter.ToUInt32(uid) == myUid)
                return ReadStallTitle(obj, d);
        }
        return null;
    }

    /// <summary>
    /// Both offsets must be configured and the stall pointer non-zero; that pointer only gates the
    /// read, and the title string is read at StallTitle relative to the entity object itself.
    /// </summary>
    private string? ReadStallTitle(ulong obj, PlayerDef d)
    {
        if (d.StallObject == 0 || d.StallTitle == 0) return null;
        if (!_reader.TryReadPointer(obj + (ulong)d.StallObject, out var stall) || stall == 0) return null;
        var title = ValueCodec.ReadMsvcWString(_reader, obj + (ulong)d.StallTitle, 128);
        // Blank titles and titles with control characters come back as null.
        return !string.IsNullOrWhiteSpace(title) && !title.Any(char.IsControl) ? title : null;
    }

    /// <summary>
    /// mapHeadPtr is relative to the main module base, found by module name or else as the first
    /// module, and holds the tree header. Its + 4 word is the top node. Nodes are walked in order
    /// with left at + 0, right at + 8, a nil byte at + 13 and an entity pointer at + 20, and at
    /// most max non-zero entity pointers are returned.
    /// </summary>
    public List<ulong> ReadEntityObjects(ulong mapHeadPtr, int max = 4096)
    {
        var result = new List<ulong>();
        var main = _reader.FindModule("sro_client.exe") ?? _reader.GetModules().FirstOrDefault();
        if (mapHeadPtr == 0 || main is null
            || !_reader.TryReadPointer(main.Base + mapHeadPtr, out var head) || head == 0) return result;
        if (!_reader.TryReadPointer(head + 4, out var cur)) return result; // head.parent
        var stack = new Stack<ulong>();
        var nil = new byte[1];
        // A node counts as a leaf when it is zero, is the header, has an unreadable nil byte or
        // has that byte set, so bad links end a branch instead of failing.
        bool Leaf(ulong n) => n == 0 || n == head || !_reader.TryRead(n + 13, nil) || nil[0] != 0;

        // inorder gezinti: sol dallara in, düğümün nesnesini al, sağa geç.
        while ((!Leaf(cur) || stack.Count > 0) && result.Count < max)
        {
            // The depth limit of 256 stops descent along a corrupt left chain; the walk then
            // continues from the nodes already on the stack.
            while (!Leaf(cur) && stack.Count < 256)
            {
                stack.Push(cur);
                if (!_reader.TryReadPointer(cur, out cur)) cur = 0;
            }
            // Reached when the current node is a leaf and nothing is left on the stack, meaning
            // traversal is complete.
            if (stack.Count == 0) break;
            cur = stack.Pop();
            if (_reader.TryReadPointer(cur + 20, out var obj) && obj != 0) result.Add(obj);
            if (!_reader.TryReadPointer(cur + 8, out cur)) cur = 0;
        }
        return result;
    }

    /// <summary>
    /// Candidate objects come from a scan for UserVtable, at most 1024, when no entity map is
    /// configured, or otherwise from the entity map filtered to objects starting with UserVtable.
    /// Entries with blank or control-character names, a failed read or a zero uid are dropped, and
    /// the first object seen for each uid wins.
    /// </summary>
    public List<NearbyPlayer> ReadNearbyPlayers(PlayerDef d)
    {
        var result = new List<NearbyPlayer>();
        var seen = new HashSet<uint>();
        IEnumerable<ulong> objects;
        if (d.EntityMap == 0)
            objects = InventoryFinder.FindWord(_reader, d.UserVtable, 1024);
        else
            objects = ReadEntityObjects(d.EntityMap)
                .Where(o => _reader.TryReadPointer(o, out var v) && v == d.UserVtable);

        foreach (var obj in objects)
        {
            var name = ValueCodec.ReadMsvcWString(_reader, obj + (ulong)d.Name, 32);
            if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl)) continue;
            // Reads 16 bytes at the position offset, of which only the first three floats are
            // used.
            var pos = new byte[16];
            if (!_reader.TryRead(obj + (ulong)d.Pos, pos)) continue;
            var uid = new byte[4];
            var region = new byte[2];
            if (!_reader.TryRead(obj + (ulong)d.Uid, uid) || !_reader.TryRead(obj + (ulong)d.Region, region)) continue;
            var id = BitConverter.ToUInt32(uid);
            if (id != 0 && seen.Add(id))
                result.Add(new NearbyPlayer(id, name, BitConverter.ToSingle(pos, 0), BitConverter.ToSingle(pos, 4),
                    BitConverter.ToSingle(pos, 8), BitConverter.ToUInt16(region), obj, ReadStallTitle(obj, d)));
        }
        return result;
    }

    /// <summary>
    /// Reads a 40-byte block at the layout's absolute address; a failed read gives an empty,
    /// not-in-party state. Members form a circular list whose next link is the u32 at node offset
    /// 0, walked from the node the head points to until it returns to head or reaches 0, for at
    /// most 8 members.
    /// </summary>
    public PartyState ReadParty()
    {
        var layout = Is20MB ? PartyLayout.Client20MB : PartyLayout.Client11MB;
        var blk = new byte[40];
        uint U(int o) => BitConverter.ToUInt32(blk, o);
        if (!_reader.TryRead(layout.Block, blk))
            return new PartyState(false, 0, 0, false, false, false, new List<PartyMember>());

        uint head = U(layout.Head), count = U(layout.Count);
        var members = new List<PartyMember>();
        // The stored count must be 1 to 8 and the head non-zero; otherwise no member is read, but
        // leader, own id and flags still come from the block.
        if (head != 0 && count > 0 && count <= 8 && _reader.TryReadPointer(head, out var node))
        {
            var buf = new byte[112];
            for (int i = 0; i < 8 && node != 0 && node != head; i++)
            {
                if (!_reader.TryRead(node, buf)) break;
                // Names and guilds are read as separate string objects at node offsets, not from
                // the 112-byte node buffer; a failed read gives an empty string.
                var name = ValueCodec.ReadMsvcWString(_reader, node + (ulong)layout.Name, 32) ?? "";
                var guild = ValueCodec.ReadMsvcWString(_reader, node + (ulong)layout.Guild, 32) ?? "";
                members.Add(new PartyMember(
                    BitConverter.ToUInt32(buf, layout.Id), name, guild,
                    BitConverter.ToUInt32(buf, layout.Model),
                    (int)BitConverter.ToUInt32(buf, layout.Level),
                    (int)BitConverter.ToUInt32(buf, layout.Hp),
                    (int)BitConverter.ToUInt32(buf, layout.Mp),
                    BitConverter.ToUInt16(buf, layout.Region),
                    BitConverter.ToSingle(buf, layout.Pos),
                    BitConverter.ToSingle(buf, layout.Pos + 4),
                    BitConverter.ToSingle(buf, layout.Pos + 8)));
                node = BitConverter.ToUInt32(buf, 0);
            }
        }
        // InParty means at least one member was read; the three flags are consecutive u32 values
        // at Flags, Flags + 4 and Flags + 8.
        return new PartyState(members.Count > 0, U(layout.Leader), U(layout.Me),
            U(layout.Flags) != 0, U(layout.Flags + 4) != 0, U(layout.Flags + 8) != 0, members);
    }

    /// <summary>
    /// Reads a 44-byte block at the variant's absolute address: u32 values at offsets 0, 4, 8 and
    /// 12, u16 values at 16 to 22, u32 values at 24 and 28, and u16 values at 32 and 34.
    /// </summary>
    public CombatStats? ReadCombatStats()
    {
        var b = new byte[44];
        ushort W(int o) => BitConverter.ToUInt16(b, o);
        uint D(int o) => BitConverter.ToUInt32(b, o);
        if (!_reader.TryRead(Is20MB ? StatsBlock20MB : StatsBlock, b)) return null;
        return new CombatStats(D(0), D(4), D(8), D(12), W(16), W(18), W(20), W(22), D(24), D(28), W(32), W(34));
    }

    /// <summary>
    /// Tries each path in order: a pointer read at a fixed base plus Table, then pointers at Map1
    /// and Map2, then the list at map + Node. The first path whose list passes Buffs20MB wins, and
    /// null means none did.
    /// </summary>
    private List<BuffIcon>? ReadBuffs20MB()
    {
        foreach (var (table, map1, map2, node) in BuffPaths20MB)
        {
            if (!_reader.TryReadPointer(0x00400000UL + table, out var p1) || p1 == 0
                || !_reader.TryReadPointer(p1 + (ulong)map1, out var p2) || p2 == 0
                || !_reader.TryReadPointer(p2 + (ulong)map2, out var map) || map == 0)
                continue;
            if (Buffs20MB(map + (ulong)node) is { } icons)
                return icons;
        }
        return null;
    }

    /// <summary>
    /// The header holds a head pointer and a u32 size at + 4, which must be at most 64. Each node
    /// must be readable and its back link at + 4 must equal the previous node, and the walk must
    /// return to head after exactly size nodes, or the whole list is rejected. For size 3, three
    /// nodes must lead back to head.
    /// </summary>
    private List<BuffIcon>? Buffs20MB(ulong list)
    {
        if (!_reader.TryReadPointer(list, out var head) || head == 0) return null;
        var sizeRaw = new byte[4];
        if (!_reader.TryRead(list + 4, sizeRaw)) return null;
        var size = BitConverter.ToUInt32(sizeRaw);
        if (size > 64) return null;

        var items = new List<BuffIcon>();
        var node = new byte[52];
        var prev = head;
        if (!_reader.TryReadPointer(head, out var current))
            return null;

        var count = 0;
        for (; current != head && count <= 64; count++)
        {
            if (current == 0 || !_reader.TryRead(current, node) || BitConverter.ToUInt32(node, 4) != (uint)prev)
                return null;
            var kind = node[9];
            // Only kinds 1, 3 and 5 are reported, so the returned list can be shorter than the
            // validated size.
            if (kind is 1 or 3 or 5)
                items.Add(new BuffIcon(kind, BitConverter.ToUInt32(node, 12), BitConverter.ToUInt32(node, 48),
                    BitConverter.ToUInt32(node, 16), BitConverter.ToUInt32(node, 32)));
            prev = current;
            current = BitConverter.ToUInt32(node, 0);
        }
        return count == size ? items : null;
    }

    /// <summary>
    /// On 20MB clients a failed lookup becomes an empty list. Otherwise a fixed pointer chain
    /// reaches a list whose sentinel is map + 0x418, and up to 64 nodes are read by their next link
    /// alone, without back-link or kind checks and without duration fields, so LeftMs is null for
    /// these icons.
    /// </summary>
    public List<BuffIcon> ReadBuffs()
    {
        if (Is20MB) return ReadBuffs20MB() ?? new List<BuffIcon>();
        var res = new List<BuffIcon>();
        if (!_reader.TryReadPointer(0xEEEA74, out var pd) || pd == 0
            || !_reader.TryReadPointer(pd + 0xAC, out var map) || map == 0) return res;
        ulong h = map + 0x418;
        if (!_reader.TryReadPointer(h, out var n)) return res;
        var node = new byte[52];
        for (int i = 0; i < 64 && n != 0 && n != h; i++)
        {
            if (!_reader.TryRead(n, node)) break;
            res.Add(new BuffIcon(node[9], BitConverter.ToUInt32(node, 12), BitConverter.ToUInt32(node, 48)));
            n = BitConverter.ToUInt32(node, 0);
        }
        return res;
    }

    // IncomingRequest — talep eden bekleme.
    public IncomingRequest? ReadIncomingRequest()
    {
        // The first u32 at the fixed address gates the read, and the second is the request object
        // pointer; kind, uid and name are read at fixed offsets from that object.
        var b8 = new byte[8];
        if (!_reader.TryRead(0xEB5E30, b8)) return null;
        if (BitConverter.ToUInt32(b8, 0) == 0) return null;
        ulong req = BitConverter.ToUInt32(b8, 4);
        if (req == 0) return null;
        var kind = new byte[4]; var uid = new byte[4];
        if (!_reader.TryRead(req + 0x88, kind) || !_reader.TryRead(req + 0xA4, uid)) return null;
        string name = ValueCodec.ReadMsvcWString(_reader, req + 0x70, 32) ?? "";
        return new IncomingRequest((int)BitConverter.ToUInt32(kind), name, BitConverter.ToUInt32(uid));
    }

    /// <summary>
    /// On 20MB clients the id is read directly at module base + MyMatchId20MB and the other
    /// parameters are not used. Otherwise the scan looks for the record body: four zero bytes,
    /// type, purpose, min, max, a title length byte, a zero and the ASCII title.
    /// </summary>
    public uint FindMatchId(string title, byte type, byte purpose, byte min, byte max)
    {
        if (Is20MB)
        {
            var main = _reader.FindModule("sro_client.exe") ?? _reader.GetModules().FirstOrDefault();
            var oid = new byte[4];
            if (main is null || !_reader.TryRead(main.Base + MyMatchId20MB, oid)) return 0;
            return BitConverter.ToUInt32(oid);
        }
        var block = new List<byte> { 0, 0, 0, 0, type, purpose, min, max, (byte)title.Length, 0 };
        block.AddRange(System.Text.Encoding.ASCII.GetBytes(title));
        var needle = block.ToArray();
        uint best = 0;
        // Image-backed regions are skipped; each region is read in 1 MiB steps with windows 0x40
        // bytes longer, so a match starting near the end of one step can still fit inside its
        // window.
        foreach (var r in _reader.GetReadableRegions().Where(x => !x.IsImage))
            for (ulong a = r.Base; a < r.Base + r.Size; a += 0x100000)
            {
                int size = (int)Math.Min(0x100040, r.Base + r.Size - a);
                if (size < needle.Length + 8) continue;
                var buf = new byte[size];
                if (!_reader.TryRead(a, buf)) continue;
                // Starting at 5 leaves room for the flag byte and the id before the match; for a
                // match at i = 20 the id is bytes 16 to 19 and the flag is byte 15. The zero test
                // on the first needle byte rejects most positions before the full comparison.
                for (int i = 5; i + needle.Length <= size; i++)
                    if (buf[i] == 0 && buf.AsSpan(i, needle.Length).SequenceEqual(needle))
                    {
                        uint id = BitConverter.ToUInt32(buf, i - 4);
                        // Among matches whose preceding byte is 1, the largest id below one
                        // million is kept.
                        if (buf[i - 5] == 1 && id > best && id < 1000000) best = id;
                    }
            }
        return best;
    }

    /// <summary>
    /// Scans the same windows for join records: byte 21 is 0xFF, the non-zero u32 at 4 repeats at
    /// 22, a u16 name length of 1 to 16 is at 26, and the printable ASCII name at 28 is followed by
    /// a u32 model in one of two ranges and then a level byte. For a name length of 5 the name
    /// covers bytes 28 to 32, the model 33 to 36 and the level byte 37.
    /// </summary>
    public List<JoinRequest> FindJoinRequests()
    {
        var found = new Dictionary<uint, JoinRequest>();
        var regions = _reader.GetReadableRegions().Where(x => !x.IsImage).ToList();
        var buf = new byte[0x100040];
        foreach (var r in regions)
            for (ulong a = r.Base; a < r.Base + r.Size; a += 0x100000)
            {
                int size = (int)Math.Min(0x100040, r.Base + r.Size - a);
                if (size < 40) continue;
                // Full-size windows reuse one buffer; only the shorter last window of a region
                // gets a fresh one.
                var b = size == buf.Length ? buf : new byte[size];
                if (!_reader.TryRead(a, b)) continue;
                // The i < 0x100000 bound keeps the start inside the current step, so the overlap
                // bytes are not scanned twice as starting positions.
                for (int i = 0; i + 40 <= size && i < 0x100000; i++)
                {
                    if (b[i + 21] != 0xFF) continue;
                    uint req = BitConverter.ToUInt32(b, i + 4);
                    if (req == 0 || req != BitConverter.ToUInt32(b, i + 22)) continue;
                    int nl = BitConverter.ToUInt16(b, i + 26);
                    if (nl < 1 || nl > 16 || i + 28 + nl + 5 > size) continue;
                    var ok = true;
                    for (var k = 0; k < nl; k++) { var c = b[i + 28 + k]; if (c < 32 || c > 126) { ok = false; break; } }
                    if (!ok) continue;
                    uint emp = BitConverter.ToUInt32(b, i + 28 + nl);
                    if (!((emp >= 1907 && emp <= 1932)
                         || (emp >= 14875 && emp <= 14900))) continue;
                    uint id = BitConverter.ToUInt32(b, i);
                    // Keyed by the id at offset 0, so a later match with the same id replaces an
                    // earlier one; results are sorted by that id.
                    if (id != 0 && id <= 1000000)
                        found[id] = new JoinRequest(id, req, BitConverter.ToUInt32(b, i + 8),
                            System.Text.Encoding.ASCII.GetString(b, i + 28, nl), emp, b[i + 32 + nl]);
                }
            }
        return found.Values.OrderBy(x => x.RequestId).ToList();
    }

    /// <summary>
    /// Converts the packet slot to a zero-based bag index for the stub, so slot 15 with base 13
    /// becomes 2, and asks the stub for the Key result.
    /// </summary>
    public InjectResult StallItemKey(int bagPacketSlot) =>
        _injector.Run(Array.Empty<byte>(),
            (stub, _) => StallKeyStub.Build(stub, bagPacketSlot - PacketSlotBase, KeyAddrs, StallKeyStub.Result.Key),
            Is20MB);                                    // 11MB sonucu ESI'de

    /// <summary>
    /// The same stub and slot conversion as StallItemKey, requesting the ItemType result instead.
    /// </summary>
    public InjectResult ItemUseType(int bagPacketSlot) =>
        _injector.Run(Array.Empty<byte>(),
            (stub, _) => StallKeyStub.Build(stub, bagPacketSlot - PacketSlotBase, KeyAddrs, StallKeyStub.Result.ItemType),
            Is20MB);                                    // 11MB sonucu ESI'de

    /// <summary>
    /// A negative bagPacketSlot sends bag index 0; any other value is converted to a zero-based
    /// index and cast to a byte. The stub receives the stall send function and its this value.
    /// </summary>
    public InjectResult StallUpdate(byte type, byte stallSlot = 0, int bagPacketSlot = -1,
        uint count = 0, ulong price = 0, byte flag = 0)
    {
        var bag = bagPacketSlot < 0 ? (byte)0 : (byte)(bagPacketSlot - PacketSlotBase);
        return _injector.Run(Array.Empty<byte>(),
        (stub, _) => StallUpdateStub.Build(stub, type, stallSlot, bag, count, price, flag,
                0, _functions.StallSend, _functions.StallThis),
        true);
    }

    /// <summary>
    /// Type 2 with a stall slot, source slot, count and price adds an item.
    /// </summary>
    public InjectResult StallAddItem(byte stallSlot, int bagPacketSlot, uint count, ulong price)
        => StallUpdate(type: 2, stallSlot, bagPacketSlot, count, price);

    // type=5: flag=1 açık, flag=0 kapalı.
    public InjectResult StallSetActive(bool active) => StallUpdate(5, flag: active ? (byte)1 : (byte)0);

    public bool HasStallViewFunction => _functions.StallView != 0 && _functions.StallThis != 0;

    /// <summary>
    /// Only on 20MB clients: follows a pointer at a fixed address and reads the uid at + 0x5BC,
    /// returning 0 when either step fails.
    /// </summary>
    public uint SelectedTargetUid()
    {
        if (!Is20MB || !_reader.TryReadPointer(0x019EBB4C, out var ai) || ai == 0) return 0;
        var b = new byte[4];
        return _reader.TryRead(ai + 0x5BC, b) ? BitConverter.ToUInt32(b) : 0;
    }

    public bool HasTargetSelectFunction => _functions.TargetSelect != 0 && _functions.TargetSelectThisPtr != 0;

    /// <summary>
    /// Pushes the uid, loads ecx the same way ItemUseStub does but from TargetSelectThisPtr, calls
    /// TargetSelect and ends with the three bytes shared by every stub here. The call displacement
    /// is measured from the end of the call instruction: the push takes 5 bytes and the load 6, so
    /// the displacement is TargetSelect - (stub + 16).
    /// </summary>
    public InjectResult SelectTargetCall(uint uid) =>
        _injector.Run(Array.Empty<byte>(), (stub, _) =>
        {
            var s = new List<byte> { 0x68 };
            s.AddRange(BitConverter.GetBytes(uid));                 // push uid
            s.AddRange(new byte[] { 0x8B, 0x0D });
            s.AddRange(BitConverter.GetBytes(_functions.TargetSelectThisPtr));
            s.Add(0xE8);                                            // call TargetSelect
            s.AddRange(BitConverter.GetBytes((int)(_functions.TargetSelect - (stub + (uint)s.Count + 4))));
            s.AddRange(new byte[] { 0xC2, 0x04, 0x00 });
            return s.ToArray();
        }, true);

    /// <summary>
    /// Unlike SelectTargetCall, StallThis itself is the 4-byte operand rather than an address read
    /// from memory; the call displacement is StallView - (stub + 15).
    /// </summary>
    public InjectResult StallViewCall(uint ownerUid) =>
        _injector.Run(Array.Empty<byte>(), (stub, _) =>
        {
            var s = new List<byte> { 0x68 };
            s.AddRange(BitConverter.GetBytes(ownerUid));            // push ownerUid
            s.Add(0xB9);
            s.AddRange(BitConverter.GetBytes(_functions.StallThis));
            s.Add(0xE8);
            s.AddRange(BitConverter.GetBytes((int)(_functions.StallView - (stub + (uint)s.Count + 4))));
            s.AddRange(new byte[] { 0xC2, 0x04, 0x00 });
            return s.ToArray();
        }, true);

    /// <summary>
    /// No argument is pushed; with the 5-byte ecx setup the displacement is StallClose - (stub +
    /// 10).
    /// </summary>
    public InjectResult StallCloseCall() =>
        _injector.Run(Array.Empty<byte>(), (stub, _) =>
        {
            var s = new List<byte> { 0xB9 };
            s.AddRange(BitConverter.GetBytes(_functions.StallThis));
            s.Add(0xE8);
            s.AddRange(BitConverter.GetBytes((int)(_functions.StallClose - (stub + (uint)s.Count + 4))));
            s.AddRange(new byte[] { 0xC2, 0x04, 0x00 });
            return s.ToArray();
        }, true);

    public bool HasItemUseFunction => _functions.ItemUse != 0 && _functions.ItemUseThisPtr != 0;

    /// <summary>
    /// The stub receives the zero-based bag index, the packet slot minus PacketSlotBase; mode
    /// defaults to -1.
    /// </summary>
    public InjectResult UseItemCall(int bagPacketSlot, int mode = -1) =>
        _injector.Run(Array.Empty<byte>(),
            (stub, _) => ItemUseStub(stub, _functions.ItemUse, _functions.ItemUseThisPtr,
                (uint)(bagPacketSlot - PacketSlotBase), mode),
            true);

    /// <summary>
    /// Static so it can be built without an instance. The mode is truncated to a signed byte, so -1
    /// becomes 0xFF and values outside -128 to 127 wrap. The setup before the call takes 15 bytes,
    /// so the displacement is function - (stub + 20), which unsigned arithmetic wraps correctly for
    /// targets below the stub.
    /// </summary>
    public static byte[] ItemUseStub(uint stub, uint function, uint thisPtr, uint bagIndex, int mode = -1)
    {
        var s = new List<byte> { 0x8B, 0x0D };                       // mov ecx, [thisPtr]
        s.AddRange(BitConverter.GetBytes(thisPtr));
        s.AddRange(new byte[] { 0x6A, 0xFF, 0x6A, (byte)(sbyte)mode }); // push -1; push mode
        s.Add(0x68);                                                 // push bagIndex
        s.AddRange(BitConverter.GetBytes(bagIndex));
        s.Add(0xE8);                                                 // call function
        s.AddRange(BitConverter.GetBytes(function - (stub + (uint)s.Count + 4)));
        s.AddRange(new byte[] { 0xC2, 0x04, 0x00 });
        return s.ToArray();
    }

    /// <summary>
    /// All three addresses must be non-zero, because the stub calls the copy constructor and the
    /// item-use function and loads the this pointer.
    /// </summary>
    public bool HasGlobalChatFunction => _functions.ItemUseGlobalChat != 0 && _functions.WStringCopyCtor != 0
        && _functions.ItemUseThisPtr != 0;

    /// <summary>
    /// The injector places the data block and hands its address to the stub builder, which writes
    /// that address into the stub.
    /// </summary>
    public InjectResult UseGlobalChatCall(int bagPacketSlot, string message) =>
        _injector.Run(GlobalChatData(message), (stub, dataAddr) =>
            GlobalChatStub(stub, dataAddr, _functions.ItemUseGlobalChat, _functions.WStringCopyCtor,
                _functions.ItemUseThisPtr, (uint)(bagPacketSlot - PacketSlotBase)),
            true);

    // [16]=UTF-16 uzunluk, [20]=capacity, [32..]=metin.
    public static byte[] GlobalChatData(string message)
    {
        // The text includes a terminating zero character; the size field is message.Length in
        // UTF-16 code units and the capacity is at least 8. For "hi" the block is 32 + 6 = 38
        // bytes, with size 2 and capacity 8, and the first 16 bytes are left zero for the stub to
        // fill.
        var text = System.Text.Encoding.Unicode.GetBytes(message + "\0");
        var data = new byte[32 + text.Length];
        text.CopyTo(data, 32);
        BitConverter.GetBytes((uint)message.Length).CopyTo(data, 16);
        BitConverter.GetBytes((uint)Math.Max(message.Length, 8)).CopyTo(data, 20);
        return data;
    }

    /// <summary>
    /// The stub first stores dataAddr + 32 into the block's first 4 bytes so the header points at
    /// the inline text. It then pushes 0, reserves 24 bytes of stack, points ecx at them and calls
    /// copyCtor with dataAddr pushed, copying the string into that space. Last, it pushes bagIndex,
    /// loads ecx from thisPtr and calls the function. The Call helper computes its displacement
    /// from the current length, so it must run exactly where the call byte belongs.
    /// </summary>
    public static byte[] GlobalChatStub(uint stub, uint dataAddr, uint function, uint copyCtor, uint thisPtr, uint bagIndex)
    {
        var s = new List<byte>();
        void Call(uint target)
        {
            s.Add(0xE8);
            s.AddRange(BitConverter.GetBytes(target - (stub + (uint)s.Count + 4)));
        }
        s.Add(0xC7);                                                 // mov [dataAddr], dataAddr+32
        s.Add(0x05);
        s.AddRange(BitConverter.GetBytes(dataAddr));
        s.AddRange(BitConverter.GetBytes(dataAddr + 32));
        s.AddRange(new byte[] { 0x6A, 0x00 });                       // push 0
        s.AddRange(new byte[] { 0x83, 0xEC, 0x18 });                 // sub esp, 24
        s.AddRange(new byte[] { 0x8B, 0xCC });                       // mov ecx, esp
        s.Add(0x68);                                                 // push dataAddr
        s.AddRange(BitConverter.GetBytes(dataAddr));
        Call(copyCtor);
        s.Add(0x68);                                                 // push bagIndex
        s.AddRange(BitConverter.GetBytes(bagIndex));
        s.AddRange(new byte[] { 0x8B, 0x0D });                       // mov ecx, [thisPtr]
        s.AddRange(BitConverter.GetBytes(thisPtr));
        Call(function);
        s.AddRange(new byte[] { 0xC2, 0x04, 0x00 });
        return s.ToArray();
    }

    /// <summary>
    /// Sends a prebuilt tuple from a Packets builder unchanged.
    /// </summary>
    public InjectResult Send((ushort Op, byte[] Body) p) => _injector.Send(p.Op, p.Body);

    /// <summary>
    /// The first element of each tuple is the pid, which Attach uses to pick and validate a client.
    /// </summary>
    public static List<(int, string, string)> ListClients(string? processName = null) =>
        ClientFingerprint.RunningClients();

    /// <summary>
    /// Releases only the memory reader; the static caches keep their entries for this pid.
    /// </summary>
    public void Dispose() => _reader.Dispose();

    /// <summary>
    /// Static, so every instance attached to the same pid shares these results;
    /// ConcurrentDictionary allows calls from several threads.
    /// </summary>
    private static readonly ConcurrentDictionary<int, ulong> EquipOwner = new();
    private static readonly ConcurrentDictionary<int, ulong> ExchangeOwner = new();
    private static readonly ConcurrentDictionary<int, ulong> StallViewWindow = new();
    private static readonly ConcurrentDictionary<int, InventoryCandidate> BagCache = new();
    private static readonly ConcurrentDictionary<int, ulong[]> ChatTabs = new();
    private static readonly ConcurrentDictionary<int, DateTime> ChatMissUntil = new();

    /// <summary>
    /// Alternative pointer paths tried in order by ReadBuffs20MB; the first that yields a valid
    /// list is used.
    /// </summary>
    private static readonly (uint Table, int Map1, int Map2, int Node)[] BuffPaths20MB =
    {
        (0x015F0EF0, 0x14C, 0x120, 0x70C),
        (0x015F0EF0, 0x150, 0x120, 0x70C),
        (0x015F0EF0, 0x148, 0x12C, 0x70C),
        (0x011D3DB0, 0x118, 0x398, 0x34C),
    };

    /// <summary>
    /// Defaults describe 13 inline items of 464 bytes each, starting at offset 3856 in the owner
    /// object.
    /// </summary>
    public sealed record EquipDef(ulong OwnerVtable = 0xDA6EDC, int ArrayOffset = 3856, int Slots = 13, int Stride = 464);

    /// <summary>
    /// Offsets are relative to the exchange owner object, except ItemLive, which is relative to
    /// each inline item element.
    /// </summary>
    public sealed record ExchangeDef(
        ulong OwnerVtable = 0xDBCE4C,
        int ArrayOffset = 2104,
        int Stride = 464,
        int SideSlots = 12,
        int MyGold = 13256,
        int TheirGold = 13248,
        int MyLocked = 1981,
        int TheirLocked = 1982,
        int OpenFlag = 97,
        int ItemLive = 40);

    public sealed record ExchangeView(
        bool Open, List<InventorySlot> Mine, List<InventorySlot> Theirs,
        ulong MyGold, ulong TheirGold, bool MyLocked, bool TheirLocked);

    public sealed record StallViewSlot(int Slot, InventorySlot Item, int Count, ulong Price);

    /// <summary>
    /// Object is the entity address the data came from; StallTitle is null when there is no stall
    /// or titles are not configured.
    /// </summary>
    public sealed record NearbyPlayer(
        uint Uid, string Name, float X, float Y, float Z, ushort Region, ulong Object = 0,
        string? StallTitle = null);

    /// <summary>
    /// EntityMap 0 selects the slower full scan for UserVtable, and StallObject or StallTitle 0
    /// turns off stall title reading.
    /// </summary>
    public sealed record PlayerDef(
        ulong UserVtable = 0x00DE2E7C, int Uid = 0xF8, int Name = 0x114, int Pos = 0x80, int Region = 0x7C,
        ulong EntityMap = 0, int StallObject = 0, int StallTitle = 0);

    public sealed record PartyMember(
        uint MemberId, string Name, string Guild, uint Model, int Level, int Hp, int Mp,
        ushort Region, float X, float Y, float Z);

    public sealed record PartyState(
        bool InParty, uint LeaderId, uint MyId, bool ExpShare, bool ItemShare, bool AnyoneInvites,
        List<PartyMember> Members);

    /// <summary>
    /// Block is an absolute address and Flags through Count are offsets into the 40-byte block; the
    /// other fields are offsets into a member node, with Name and Guild read as separate string
    /// objects.
    /// </summary>
    public sealed record PartyLayout(
        uint Block, int Flags, int Leader, int Me, int Head, int Count,
        int Name, int Guild, int Model, int Id, int Level, int Hp, int Mp, int Region, int Pos)
    {
        public static readonly PartyLayout Client11MB = new(
            PartyBlock, 0x00, 0x14, 0x18, 0x20, 0x24,
            0x0C, 0x28, 0x40, 0x44, 0x48, 0x4C, 0x50, 0x62, 0x64);

        public static readonly PartyLayout Client20MB = new(
            0x019BF7E0, 0x04, 0x18, 0x1C, 0x20, 0x24,
            0x08, 0x20, 0x38, 0x3C, 0x40, 0x44, 0x48, 0x5A, 0x5C);
    }

    public sealed record CombatStats(
        uint PhyAtkMin, uint PhyAtkMax, uint MagAtkMin, uint MagAtkMax,
        ushort PhyDef, ushort MagDef, ushort HitRate, ushort Parry, uint MaxHp, uint MaxMp,
        ushort Str, ushort Int);

    public sealed record BuffIcon(int Kind, uint Id, uint Token, long DurationMs = 0, long ElapsedMs = -1)
    {
        /// <summary>
        /// Null when either value is missing, which the default values give; otherwise clamped at
        /// zero, so a duration of 10000 with 12500 elapsed gives 0.
        /// </summary>
        public long? LeftMs => DurationMs <= 0 || ElapsedMs < 0
            ? null
            : Math.Max(0, DurationMs - ElapsedMs);
    }

    public sealed record IncomingRequest(int Kind, string Name, uint Uid);

    /// <summary>
    /// Model holds the u32 that follows the name and Level the byte after it, as read by
    /// FindJoinRequests.
    /// </summary>
    public sealed record JoinRequest(uint RequestId, uint JoinerId, uint MatchId, string Name, uint Model, int Level);
}
