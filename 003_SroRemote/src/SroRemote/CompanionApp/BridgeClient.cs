/*
 * Keeps a WebSocket open to the server's /bridge endpoint. It sends a hello with the license,
 * machine and version, and after a welcome it stores any delivered config in the vault before
 * marking itself online. While connected, a background loop reports the pairing code whenever it
 * changes, and each incoming "req" frame is served on its own task. Unless method and path are in
 * the unsigned set, a request needs a known device public key, a valid signature and a fresh nonce
 * before it is forwarded to the local web UI. A reject or revoked frame ends the loop for good;
 * other drops reconnect after a delay that doubles from 2 up to 30 seconds.
 */
using System.Net.Http;
using System.Net.WebSockets;
using SroRemote.Companion;

namespace SroRemote.CompanionApp;

/// <summary>
/// CompanionApp'in sunucuya WebSocket kanalı. /bridge'e lisans anahtarıyla bağlanır;
/// geçerli eşleştirme kodunu sunucuya bildirir ve telefondan gelen istekleri imza
/// doğrulamasından sonra yerel web arayüzüne iletir.
/// - Sunucu reddederse ya da lisansı durdurursa kanal kapanır.
/// - Bağlantı koparsa artan beklemeyle yeniden denenir.
/// </summary>
public sealed class BridgeClient
{
    public const string DefaultServer = "https://panel.example";
    /// <summary>
    /// Replay tracking lives on the instance, so seen nonces persist across reconnects for the
    /// lifetime of this client.
    /// </summary>
    private readonly NonceGuard _nonces = new();
    private readonly HttpClient _local;
    private bool _stopped;

    public BridgeClient(string serverUrl, Func<string> license, string machine,
        PairingManager pairing, string relaySecret, ConfigVault vault, SecurityLog secLog,
        Action<string> onRevoked)
    {
        _serverUrl = serverUrl; _license = license; _machine = machine;
        _pairing = pairing; _relaySecret = relaySecret; _vault = vault;
        _secLog = secLog; _onRevoked = onRevoked;
        // No proxy and no redirect following, so a local redirect reaches the phone as a status
        // code instead of being chased here; each forwarded request may take up to 60 seconds.
        _local = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(60) };
    }

    readonly string _serverUrl;
    /// <summary>
    /// Read on every connect, so a license changed while running is used on the next reconnect.
    /// </summary>
    readonly Func<string> _license;
    readonly string _machine;
    readonly PairingManager _pairing;
    readonly string _relaySecret;
    readonly ConfigVault _vault;
    readonly SecurityLog _secLog;
    readonly Action<string> _onRevoked;            // sunucu lisansı durdurduğunda

    /// <summary>Web UI'nin dinlediği yer.</summary>
    public string? LocalBase { get; set; }
    public string State { get; private set; } = "bağlanıyor…";
    public bool Online { get; private set; }
    public string? BridgeId { get; private set; }
    public string ServerUrl => _serverUrl;

    public void Start() => Task.Run(RunAsync);

    async Task RunAsync()
    {
        // Seconds to wait before the next attempt.
        var wait = 2;
        while (!_stopped)
        {
            try
            {
                using var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                var url = new Uri(_serverUrl.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://") + "/bridge");
                State = "bağlanıyor…";
                // A timeout surfaces as OperationCanceledException, which the catch below turns
                // into a retry.
                await ws.ConnectAsync(url, new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token);
                var wire = new RelayWire(ws);
                await wire.SendAsync(new RelayFrame
                {
                    T = "hello", License = _license(), Machine = _machine, Version = typeof(BridgeClient).Assembly.GetName().Version?.ToString(3)
                });
                var welcome = await wire.ReceiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token);
                // Stop sets _stopped, and returning here skips the retry delay, so a rejected
                // license never reconnects.
                if (welcome?.T == "reject" || welcome?.T == "revoked") { Stop(welcome.Error ?? "Sunucu reddetti"); return; }
                if (welcome?.T != "welcome") throw new WebSocketException("no welcome");
                BridgeId = welcome.Bridge;
                // Lisanslı config dosyalarını önce kasaya koy, SONRA çevrimiçi ol.
                if (welcome.Config is { Count: > 0 })
                    _vault.Put(welcome.Config);
                // The backoff resets only after a full welcome, so a later drop retries after 2
                // seconds again.
                Online = true; State = "bağlı"; wait = 2;
                _secLog.Add(SecurityLog.Kind.Info, "Sunucuya bağlanıldı");

                using var cts = new CancellationTokenSource();
                // Not awaited; the finally block cancels it when the receive loop ends.
                _ = ReportCodes(wire, cts.Token);
                try
                {
                    while (ws.State == WebSocketState.Open)
                    {
                        var f = await wire.ReceiveAsync();
                        if (f is null) break;
                        // Requests run concurrently, so responses can go out in any order; the
                        // frame Id pairs each one with its request.
                        if (f.T == "req") _ = Task.Run(() => Serve(wire, f));     // telefon/panel isteği
                        else if (f.T is "revoked" or "reject") { Stop(f.Error ?? "Lisans durduruldu"); return; }
                    }
                }
                finally { cts.Cancel(); Online = false; }
                _secLog.Add(SecurityLog.Kind.Warning, "Sunucu bağlantısı koptu, yeniden bağlanılıyor");
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or HttpRequestException or IOException
                                            or System.Text.Json.JsonException or InvalidDataException)
            {
                Online = false; State = "bağlanamadı, tekrar denenecek";
            }
            // Successive failures wait 2, 4, 8, 16, then 30 seconds on every later attempt.
            await Task.Delay(TimeSpan.FromSeconds(wait));
            wait = Math.Min(wait * 2, 30);
        }
    }

    void Stop(string why)
    {
        _stopped = true; Online = false; State = why;
        _secLog.Add(SecurityLog.Kind.Warning, "Sunucu: " + why);
        _onRevoked(why);
    }

    async Task ReportCodes(RelayWire wire, CancellationToken ct)
    {
        // "-" matches neither a real code nor null, so the first pass always sends, even when
        // there is no valid code.
        string? sent = "-";
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var (code, until) = _pairing.CurrentCode;
                // A code past its expiry is reported as null, which tells the server there is no
                // usable code.
                var now = code is not null && DateTimeOffset.UtcNow < until ? code : null;
                if (now != sent)
                {
                    await wire.SendAsync(new RelayFrame { T = "code", Code = now }, ct);
                    sent = now;
                }
                await Task.Delay(1000, ct);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException) { }
    }

    async Task Serve(RelayWire wire, RelayFrame f)
    {
        RelayFrame resp;
        // Any failure becomes a 500 JSON reply; double quotes in the message are swapped for
        // single quotes so the JSON string stays well formed.
        try { resp = await Handle(f); }
        catch (Exception ex) { resp = Json(f.Id, 500, "{\"error\":\"" + ex.Message.Replace("\"", "'") + "\"}"); }
        try { await wire.SendAsync(resp); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
    }

    static RelayFrame Json(string id, int status, string json) => new()
    {
        T = "res", Id = id, Status = status, ContentType = "application/json; charset=utf-8",
        Body = RelayWire.B64(System.Text.Encoding.UTF8.GetBytes(json))
    };

    /// <summary>İmzalanmadan servis edilenler (panel statiği + eşleştirme akışı). /pair
    /// imzasız — telefon eşleşmeden önce anahtarını veremez, imza kuramaz; orada koruma
    /// eşleştirme kodundadır.</summary>
    static readonly HashSet<string> Unsigned = new() { "GET /", "GET /ui", "GET /asset", "GET /maptile",
        "GET /ping", "GET /pair/status", "POST /pair" };

    async Task<RelayFrame> Handle(RelayFrame f)
    {
        var method = (f.Method ?? "GET").ToUpperInvariant();
        var path = f.Path ?? "/";
        // Example: "/pair/?x=1" becomes "/pair"; "/" trims to "" and is reset to "/" on the next
        // line.
        var bare = path.Split('?')[0].TrimEnd('/');           // sorgusuz, sondaki eğik çizgisiz yol
        if (bare == "") bare = "/";
        var body = RelayWire.Bytes(f.Body);
        var h = f.Headers ?? new Dictionary<string, string>();
        string? authHeader = null;                            // iletilecek bearer (Unsigned'da yok)
        // Unsigned listesi TAM eşleşme (method + normalize yol).
        if (!Unsigned.Contains(method + " " + bare))
        {
            // HER İSTEK İMZALI + TAZE + TEKİL
            var devId = h.GetValueOrDefault("X-Sro-Dev") ?? "";
            var dev = devId.Length > 0 ? _pairing.ByDeviceId(devId) : null;
            if (dev?.PublicKey is null)                       // genel anahtarı göndermemiş (eski eşleştirme)
                return Json(f.Id, 401, "{\"error\":\"unauthorized\"}");
            if (!long.TryParse(h.GetValueOrDefault("X-Sro-Ts"), out var ts))
                return Json(f.Id, 401, "{\"error\":\"unauthorized\"}");
            var nonce = h.GetValueOrDefault("X-Sro-Nonce") ?? "";
            // The signature covers the raw path including the query, not the normalized form used
            // for the unsigned lookup.
            var canonical = DeviceAuth.Canonical(method, path, ts, nonce, body);
            if (!DeviceAuth.Verify(dev.PublicKey, canonical, h.GetValueOrDefault("X-Sro-Sig") ?? ""))
            {
                _secLog.Add(SecurityLog.Kind.Warning, $"İmzası tutmayan istek reddedildi ({dev.Name}, {f.Ip})");
                return Json(f.Id, 401, "{\"error\":\"unauthorized\"}");
            }
            // Checked only after the signature passes, so only signed requests are recorded by the
            // nonce guard.
            if (!_nonces.Fresh(devId, ts, nonce, DateTimeOffset.UtcNow))
                return Json(f.Id, 401, "{\"error\":\"stale request (saat ayarını kontrol et)\"}");
            // The device's token is passed on as the bearer, so the local UI sees the paired
            // device's identity.
            authHeader = dev.Token;
        }

        if (LocalBase is null) return Json(f.Id, 503, "{\"error\":\"SroRemote başlıyor\"}");
        using var msg = new HttpRequestMessage(new HttpMethod(method), LocalBase.TrimEnd('/') + path);
        msg.Headers.TryAddWithoutValidation("X-Sro-Relay", _relaySecret);
        msg.Headers.TryAddWithoutValidation("X-Sro-Ip", f.Ip ?? "?");
        if (authHeader is not null) msg.Headers.Authorization = new("Bearer", authHeader);
        // POST always gets a body, even an empty one; other methods get one only when bytes were
        // sent.
        if (body.Length > 0 || method == "POST")
        {
            msg.Content = new ByteArrayContent(body);
            msg.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(
                h.GetValueOrDefault("Content-Type") ?? "application/json", out var ct) ? ct : null;
        }
        using var r = await _local.SendAsync(msg);
        var rb = await r.Content.ReadAsByteArrayAsync();
        var rh = new Dictionary<string, string>();
        // Cache-Control is the only response header carried back to the phone.
        if (r.Headers.CacheControl is not null) rh["Cache-Control"] = r.Headers.CacheControl.ToString();
        return new RelayFrame { T = "res", Id = f.Id, Status = (int)r.StatusCode, ContentType = r.Content.Headers.ContentType?.ToString(), Headers = rh, Body = rb.Length > 0 ? RelayWire.B64(rb) : null };
    }
}
