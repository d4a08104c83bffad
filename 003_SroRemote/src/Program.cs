using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using SroRemote.Assets;
using SroRemote.Companion;
using SroRemote.CompanionApp;
using SroRemote.Memory;

/// <summary>
/// SroRemote Companion — runs on the same PC as the game (needs it for the process
/// handle and for reading the client's data files). It serves a JSON API for the
/// phone, either locally or through the cloud relay bridge.
/// </summary>
partial class Program
{
    static async Task<int> Main(string[] args)
    {
        // SRO_DATA overrides the per-user LocalApplicationData\SroRemote folder. CreateDirectory
        // does nothing if the folder already exists, so this is safe on every start.
        var dataDir = Environment.GetEnvironmentVariable("SRO_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroRemote");
        Directory.CreateDirectory(dataDir);
        // Nothing starts without a valid license — the window refuses and
        // closes, so that the server / process handle is never even created.
        if (!LicenseGate.EnsureLicensed(dataDir)) return 0;
        licensed = true;
        secLog = new SecurityLog();
        secLog.Add(SecurityLog.Kind.Info, "SroRemote açıldı · lisans: " + LicenseGate.Current?.Name);
        settings = Settings.Load(Path.Combine(dataDir, "settings.json"));
        // The main client folder always belongs to the folder list.
        if (settings.ClientDir != null && !settings.ClientDirs.Any(d => Same(d, settings.ClientDir)))
        { settings.ClientDirs.Add(settings.ClientDir); settings.Save(); }
        // The filter is true only for folders outside ClientDirs. It reads settings on each call,
        // so later adds and removes take effect without setting it again.
        ClientFingerprint.FolderFilter = d => !settings.ClientDirs.Any(x => Same(x, d));
        pairing = new PairingManager(Path.Combine(dataDir, "paired-devices.json"));
        pairFails = new Dictionary<string, List<DateTimeOffset>>();
        // Secret the CLOUD uses to identify itself on every request — the bridge sends it, the relay reads it.
        relaySecret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        // Configs are kept in memory here.
        vault = new ConfigVault();
        serverStopped = false;
        // Relay bridge: the outgoing side of the cloud tunnel.
        const string defaultServer = "https://panel.relay-host.example";
        // An empty SRO_SERVER counts as unset. The bridge is null only when both the variable and
        // defaultServer are empty.
        var serverAddr = Environment.GetEnvironmentVariable("SRO_SERVER") is { Length: > 0 } e ? e : defaultServer.Length > 0 ? defaultServer : null;
        bridge = serverAddr is null ? null : new BridgeClient(serverAddr, () => dataDir, LicenseGate.MachineId(), pairing, relaySecret, vault, secLog, Log);
        // SRO_CONFIG=server skips the local config folder, so no local files are put into the
        // vault.
        var configDir = Environment.GetEnvironmentVariable("SRO_CONFIG")=="server" ? null : FindConfigDir();
        // Keys are bare file names, such as "offsets.sro_client.json", which is the name the Get
        // and Has calls below look up.
        if (configDir != null) vault.Put(Directory.GetFiles(configDir, "*.json").ToDictionary(Path.GetFileName, f => File.ReadAllText(f)!));
        // The bridge starts only after the local files are in the vault, and before the
        // empty-vault check below.
        bridge?.Start();
        // Without any config the local bootstrap has to succeed, otherwise the companion stops.
        if (vault.Empty && !localhostbootstrap()) return 0;
        // All three Def parsers below take this text, so it must be read before it is cleared.
        var offsetsJson=vault.Get("offsets.sro_client.json");
        offsets = OffsetConfig.Parse(offsetsJson);
        functions = vault.Has("functions.sro_client.json") ? SroFunctions.Parse(vault.Get("functions.sro_client.json")) : new SroFunctions();
        chatDef = ChatDefFromOffsets(offsetsJson);
        equipDef = EquipDefFromOffsets(offsetsJson);
        playerDef = PlayerDefFromOffsets(offsetsJson);
        offsetsJson="";
        // If SRO_PID is missing or not a number, there is no default process.
        defaultPid = int.TryParse(Environment.GetEnvironmentVariable("SRO_PID"), out var pidArg) ? pidArg : null;
        chatCounter = 0;
        chatLog = new System.Collections.Concurrent.ConcurrentDictionary<int, List<ChatEntry>>();
        chatHistory = new System.Collections.Concurrent.ConcurrentDictionary<int, ChatHistory>();
        buffSeen = new System.Collections.Concurrent.ConcurrentDictionary<int, BuffWatch>();
        nearbyObjs = new System.Collections.Concurrent.ConcurrentDictionary<int, NearbyCache>();
        scanSessions = new System.Collections.Concurrent.ConcurrentDictionary<int, (ValueKind, List<ScanHit>)>();
        stores = new System.Collections.Concurrent.ConcurrentDictionary<string, AssetStore>(StringComparer.OrdinalIgnoreCase);  // client's asset (item) lists

        // Try to listen on the LAN (so the phone works over plain HTTP without
        // the relay). Binding a wildcard http://+:PORT needs an admin-approved
        // URL reservation, so instead we bind each existing private-LAN address
        // explicitly: http://127.0.0.1:PORT/, http://192.168.x.x:PORT/, etc.
        // If an explicit bind still fails (no reservation), we fall back to
        // loopback-only so the companion keeps working for this machine.
        // SECURITY: LAN addresses are added only when the LAN-access setting is on
        // and there is no cloud bridge.
        var bindAdrs = (Environment.GetEnvironmentVariable("SRO_BIND") ?? "http://127.0.0.1:8777/").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        // LAN prefixes are added only when LanAccess is on and there is no bridge.
        if (settings.LanAccess&& bridge==null)
        foreach (var addr in NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
        {
            var b = addr.GetAddressBytes();
            bool priv = (b[0] == 10)
                     || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                     || (b[0] == 192 && b[1] == 168);
            // LAN prefixes always use port 8777, whatever port SRO_BIND uses.
            var pfx = $"http://{addr}:8777/";
            // The exact-string check keeps the prefix list free of duplicates.
            if (priv && !bindAdrs.Contains(pfx)) bindAdrs.Add(pfx);
        }
        http = new HttpListener();
        foreach (var prefix in bindAdrs) http.Prefixes.Add(prefix);
        // The fallback runs only when there is more than one prefix. With a single prefix the
        // exception leaves Main.
        try { http.Start(); }
        catch (HttpListenerException lanNotFree) when (bindAdrs.Count > 1)
        {
            Console.WriteLine("  UYARI: ev ağı adresi dinlenemedi (" + lanNotFree.Message + "). Companion'ı yönetici olarak çalıştır. Sadece bu PC'den açılır.");
            http.Close();
            // A fresh listener is built rather than reusing the one that failed to start.
            http = new HttpListener();
            // Only loopback prefixes are kept. If SRO_BIND had none, the default loopback address
            // is added.
            bindAdrs = bindAdrs.Where(p => p.Contains("127.0.0.1") || p.Contains("localhost")).ToList();
            if (bindAdrs.Count == 0) bindAdrs.Add("http://127.0.0.1:8777/");
            foreach (var prefix in bindAdrs) http.Prefixes.Add(prefix);
            http.Start();
        }
        // The listener is disposed when Main returns.
        using var httpOwner = http;
        // The bridge forwards relayed requests to the local loopback address.
        if (bridge != null)
            bridge.LocalBase=bindAdrs.First(p => p.Contains("127.0.0.1") || p.Contains("localhost"));
        var pin = pairing.NewCode();
        Console.WriteLine("SroRemote Companion running.");
        Console.WriteLine("  listening: " + string.Join(", ", bindAdrs));
        Console.WriteLine("  client folder: " + (settings.ClientDir ?? "(not set - choose it in the window)"));
        Console.WriteLine($"  paired devices: {pairing.Devices.Count}");
        Console.WriteLine("  EŞLEŞTİRME KODU (telefona gir, 9 hane): " + pin);
        Console.WriteLine("  R = yeni kod, G = bekleyen cihaza güven, D = reddet, Q = çıkış.");
        if (settings.PinHash == null)
            Console.WriteLine("  Not: telefon bağlanabilmesi için önce panelde şifre belirle (Ayarlar → Cihazlar ve Güvenlik).");
        host = new HostApi                         // options + the window = ONE source of truth
        {
            Settings = settings, Pairing = pairing, Log = secLog, Urls = bindAdrs,
            Server = bridge == null ? null : () => Program.bridge==null ? (false, "YOK", "") : (bridge.Connected, Server.Domain, Server.Mode),
            // Client folder management.
            Folders = () => settings.ClientDirs.Select(d => (d, Directory.Exists(d), ClientFingerprint.FileMatches(d), IsRunningFrom(d))).ToList(),
            AddFolder = d => AddClientDir(d, false),
            RemoveFolder = d => { settings.ClientDirs.RemoveAll(x => Same(x, d)); settings.Save(); },
            MakeMain = d => AddClientDir(d, true),
            // Running game clients whose Media.pk2 matches the main folder's.
            RunningClients = () => settings.ClientDir is string m ? ClientProcesses.GetProcesses().Select(pr => { try { return Path.Combine(Path.GetDirectoryName(pr.MainModule!.FileName!)!, "Media.pk2"); } catch { return ""; } })
                .Where(pk => ClientFingerprint.MatchesKeys(ClientFingerprint.FileKey(pk, 4096), ClientFingerprint.FileKey(Path.Combine(m, "Media.pk2"), 4096))).Distinct().ToList() : new List<string>(),
        };

        // Native window. Settings/device-control/PIN are done on the PC.
        var ui = new Thread(() => Application.Run(new CompanionForm(dataDir, settings, pairing, secLog, bridge, host))) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();

        _ = Task.Run(() => localhostbootstrap());
        notifier = new Notifier();
        features = new FeatureHub(dataDir);
        // Sale notifications go out through the bridge.
        notifier.OnSale = (id, itemName, level, price) => bridge!.PushSale(id, itemName, level, price);
        _ = Task.Run(() => features.Run(bridge, offsets, stores));
        // Match state and party members seen nearby, tracked in the background.
        matches = new System.Collections.Concurrent.ConcurrentDictionary<int, MatchState>();
        partyObjs = new System.Collections.Concurrent.ConcurrentDictionary<int, System.Collections.Concurrent.ConcurrentDictionary<string, ulong>>();
        partyScanAt = new System.Collections.Concurrent.ConcurrentDictionary<int, DateTime>();
        _ = Task.Run(() => matchLoop(siege));
        _ = Task.Run(PartyLoop);

        // Each request goes to the thread pool, so a slow handler never blocks accepting the next
        // one. The loop ends once GetContextAsync throws, for example after the listener is
        // stopped.
        while (http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await http.GetContextAsync(); } catch { break; }
            _ = Task.Run(() => handleContext(ctx));
        }
        return 0;
    }

    static string HexA(ulong a) => "0x" + a.ToString("X");

    /// <summary>
    /// At most 60 hits are listed; count still reports the full total.
    /// </summary>
    static object ScanHitsBody(ValueKind kind, List<ScanHit> hits) => new
    {
        count = hits.Count,
        hits = hits.Take(60).Select(h => new
        {
            address = "0x" + h.Address.ToString("X"),
            value = ValueCodec.Decode(kind, h.Value)?.ToString(),
        }).ToList(),
    };

    /// <summary>The client folder's .exe files, sorted by name, each with its fingerprint status.</summary>
    static List<object> ClientFiles(string? dir)
    {
        var list = new List<object>();
        // A null, empty or missing folder gives an empty list, not an error.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
        foreach (var f in Directory.GetFiles(dir, "*.exe").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            list.Add(new
            {
                name = Path.GetFileName(f),
                verified = ClientFingerprint.FileMatches(f),   // has its own authentic fingerprint
                size = new FileInfo(f).Length,
            });
        return list;
    }

    /// <summary>Directory browser step for the folder picker: bare PC = drive letters; otherwise folder content + where you can go up.</summary>
    static object BrowseDirs(string? path)
    {
        // An empty path means the top level: the ready drives only, with hasClient not checked.
        if (string.IsNullOrWhiteSpace(path))
            return new
            {
                path = "",
                parent = (string?)null,
                looksLikeClient = false,
                dirs = DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .Select(d => new { name = d.Name, path = d.RootDirectory.FullName, hasClient = false })
                    .ToList(),
            };
        try
        {
            // Surrounding whitespace and quotes are removed, as in a pasted "C:\Games\Client".
            var d = new DirectoryInfo(path.Trim().Trim('"'));
            if (!d.Exists)
                return new { error = "Klasör bulunamadı: " + path };
            var list = d.EnumerateDirectories()
                .Where(x => (x.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => new { name = x.Name, path = x.FullName, hasClient = HasClientFiles(x.FullName) })
                .ToList();
            return new
            {
                path = d.FullName,
                parent = d.Parent?.FullName ?? "",
                looksLikeClient = HasClientFiles(d.FullName),
                dirs = list,
            };
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or ArgumentException)
        {
            return new { error = "Bu klasör açılamadı: " + ex.Message };
        }
    }

    // A folder looks like a client when ClientFingerprint finds a client executable in it.
    static bool HasClientFiles(string d)
    {
        try
        {
            // Any error counts as "no client", so one unreadable folder doesn't break the listing.
            return ClientFingerprint.ClientExesIn(d).Count > 0;
        }
        catch { return false; }
    }

    static object InvSlotBody(InventorySlot s, ItemInfo? info, ItemCatalog cat)
    {
        var f = s.Fields;
        // Each magic entry is an [option, value] pair. A missing or differently typed entry gives
        // an empty list.
        var magic = (f.GetValueOrDefault("magic") as List<int[]> ?? new())
            .Select(m => new { option = m[0], value = m[1],
                name = cat.OptName((long)m[0]), report = cat.OptValue((long)m[0], m[1]) }).ToList();
        // Stat block — only equipment has one; its fields depend on the reinforce target.
        var target = info?.Target ?? ReinforceTarget.None;
        // Only equipment gets a stat block. The indexers throw if Fields lacks a key that the
        // chosen target needs.
        object? equip = info is not null && info.Kind == ItemKind.Equipment ? target switch
        {
            ReinforceTarget.Weapon => new { phy = new object?[] { f["phyAtkMin"], f["phyAtkMax"] }, mag = new object?[] { f["magAtkMin"], f["magAtkMax"] }, hitRate = f["hitRate"], critical = f["critical"] },
            ReinforceTarget.Shield => new { phy = f["phyDef"], mag = f["magDef"], parry = f["parry"], block = (object?)null },
            ReinforceTarget.Protector => new { phy = f["phyDef"], mag = f["magDef"], parry = (object?)null, block = f["blockRatio"] },
            ReinforceTarget.Accessory => new { phy = f["phyAbsorb"] },
            _ => null,
        } : null;
        // Without item info the defaults are reqGender 2, maxStack 1, equipSlot -1 and zero for
        // the other numbers.
        return new { slot = s.Index, id = f["itemId"], count = f["count"], plus = f["plus"],
            durability = info?.Kind == ItemKind.Equipment ? f["durability"] : null,
            name = info?.Name, codeName = info?.CodeName, icon = info?.IconPath,
            kind = info?.Kind.ToString(), degree = info?.Degree ?? 0, type = info?.Target.ToString(), typeName = info?.TypeName,
            seal = info?.Seal,
            equipSlot = info?.EquipSlot ?? -1, reqLevel = info?.ReqLevel ?? 0, reqGender = info?.ReqGender ?? 2,
            durMax = info?.DurMax ?? 0, maxStack = info?.MaxStack ?? 1, twoHanded = info?.TwoHanded ?? false,
            range = info?.Range ?? 0, sell = info?.SellPrice ?? 0, equip, magic };
    }

    static (double X, double Z) WorldPos(int region, float x, float z) => Decode3(region, x, z);

    static object StatsBody(int pid, SessionStats s) => new
    {
        pid, running = true,
        elapsedMin          = Math.Round(s.Elapsed.TotalMinutes, 1),
        startLevel          = s.StartLevel,
        level               = s.Level,
        levelsGained        = s.LevelsGained,
        expGained           = s.ExpGained,
        expPerHour          = s.ExpPerHour,
        goldChange          = s.GoldChange,
        goldPerHour         = s.GoldPerHour,
        spGained            = s.SpGained,
        minutesToNextLevel  = s.NextLevelIn.HasValue ? Math.Round(s.NextLevelIn.Value.TotalMinutes) : (double?)null,
        percentOfLevel      = s.LevelPercent,
    };

    static (double X, double Z) Decode3(int region, float x, float z)
    {
        // The low 8 bits give rx and the next 7 bits give rz. For example, region 0x1A6A gives rx
        // 106 and rz 26, so X = 106*1920 + x and Z = 26*1920 + z.
        int rx = region & 0xFF, rz = (region >> 8) & 0x7F;
        return (rx * 1920.0 + x, rz * 1920.0 + z);
    }

    static (double X, double Z) WorldPosRaw(int region, float x, float z) => Decode3(region, x, z);

    /// <summary>Chat configuration = the offsets file's "chat" section; the game version's offset layout is here.</summary>
    static ChatDef ChatDefFromOffsets(string offsetsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(offsetsJson, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // If there is no "chat" section, all ChatDef defaults apply.
            if (!doc.RootElement.TryGetProperty("chat", out var ch)) return new ChatDef();
            var d = new ChatDef
            {
                ListVtable = (ulong)(ch.TryGetProperty("listVtable", out var v) ? ValueCodec.ParseNumber(v.GetString()) : 0xD9E37C),
                ListHead = N("listHead", 0x3D8), ListSize = N("listSize", 0x3DC), TabCount = N("tabCount", 5), TabSpacing = N("tabSpacing", 0x3EC),
                NodeText = Nn("text", 12), NodeIndex = Nn("lineIndex", 36), NodeColor = Nn("color", 40),
            };
            // Game engine color code -> meaning. Different version/pack; configurable in JSON.
            if (ch.TryGetProperty("colors", out var colors))
                foreach (var kv in colors.EnumerateObject())
                {
                    // Only the first word of the value counts, so "party chat" maps to "party".
                    // Values with unknown words are ignored.
                    var key = (kv.Value.GetString() ?? "").Split(' ')[0];    // only the first word counts
                    if (key is "party" or "guild" or "union" or "all" or "global" or "notice" or "system" or "pm")
                        ChatParse.ExtraColors[(uint)ValueCodec.ParseNumber(kv.Name)] = key;
                }
            return d;

            int N(string name, int def) => ch.TryGetProperty(name, out var v)
                ? (v.ValueKind == JsonValueKind.Number ? v.GetInt32() : (int)ValueCodec.ParseNumber(v.GetString())) : def;
            int Nn(string name, int def) => ch.TryGetProperty("node", out var nd) && nd.TryGetProperty(name, out var v) ? (int)ValueCodec.ParseNumber(v.GetString()) : def;
        }
        catch (Exception e) when (e is JsonException or IOException or FormatException) { return new ChatDef(); }
    }

    /// <summary>Equipment configuration = the offsets file's "equipment" section.</summary>
    static GameClient.EquipDef EquipDefFromOffsets(string offsetsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(offsetsJson, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (!doc.RootElement.TryGetProperty("equipment", out var e))
                return new GameClient.EquipDef(0xDA6EDC, 0xF10, 13, 0x1D0);
            long N(string nm, long def) => e.TryGetProperty(nm, out var v)
                ? (v.ValueKind == JsonValueKind.Number ? v.GetInt64() : ValueCodec.ParseNumber(v.GetString())) : def;
            return new GameClient.EquipDef((ulong)N("ownerVtable", 0xDA6EDC), (int)N("arrayOffset", 0xF10), (int)N("slots", 13), (int)N("stride", 0x1D0));
        }
        catch (Exception e) when (e is JsonException or IOException or FormatException)
        { return new GameClient.EquipDef(0xDA6EDC, 0xF10, 13, 0x1D0); }
    }

    /// <summary>Player-list configuration = the offsets file's "players" section.</summary>
    static GameClient.PlayerDef PlayerDefFromOffsets(string offsetsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(offsetsJson, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (!doc.RootElement.TryGetProperty("players", out var p))
                return new GameClient.PlayerDef(0xDE2E7C, 0xF8, 0x114, 0x80, 0x7C);
            // d exists only to supply defaults. A missing or null key keeps its value, and
            // entityMap, stallObject and stallTitle default to 0.
            var d = new GameClient.PlayerDef(0xDE2E7C, 0xF8, 0x114, 0x80, 0x7C);
            long N(string nm, long def) => p.TryGetProperty(nm, out var v) && v.ValueKind != JsonValueKind.Null
                ? (v.ValueKind == JsonValueKind.Number ? v.GetInt64() : ValueCodec.ParseNumber(v.GetString())) : def;
            return new GameClient.PlayerDef((ulong)N("userVtable", (long)d.UserVtable),
                (int)N("uid", d.Uid), (int)N("name", d.Name), (int)N("pos", d.Pos), (int)N("region", d.Region),
                (ulong)N("entityMap", 0), (int)N("stallObject", 0), (int)N("stallTitle", 0)); // personal stall
        }
        catch (Exception e) when (e is JsonException or IOException or FormatException) { return new GameClient.PlayerDef(0xDE2E7C, 0xF8, 0x114, 0x80, 0x7C); }
    }

    /// <summary>Reads the request body as JSON.</summary>
    static JsonElement ReadJson(HttpListenerRequest req)
    {
        using var sr = new StreamReader(req.InputStream, req.ContentEncoding);
        // An empty or invalid body throws a JsonException to the caller.
        using var doc = JsonDocument.Parse(sr.ReadToEnd());
        // Clone is needed because the document is disposed when this method returns.
        return doc.RootElement.Clone();
    }

    /// <summary>Sends a JSON response.</summary>
    static void Json(HttpListenerContext ctx, int status, object? body)
    {
        // A null body is written as the JSON literal null.
        var bytes = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(body));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
        // Close ends the response, so nothing may be written to ctx after this call.
        ctx.Response.Close();
    }

    /// <summary>Serves an HTML page.</summary>
    static void Html(HttpListenerContext ctx, string html)
    {
        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        // Interface edits must show up the next time the page is opened; an access
        // token never gets cached in browser history this way either.
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    /// <summary>Finds the config folder: climbs upward from the exe folder until it finds the offsets file.</summary>
    static string? FindConfigDir()
    {
        // This climbs to the drive root and returns the first ancestor's config folder that holds
        // the offsets file. It returns null if none does.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var c = Path.Combine(d.FullName, "config");
            if (File.Exists(Path.Combine(c, "offsets.sro_client.json"))) return c;
        }
        return null;
    }
}
