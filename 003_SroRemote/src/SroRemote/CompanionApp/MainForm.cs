using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SroRemote.Companion;

namespace SroRemote.CompanionApp;

// SroRemote PC — ana pencere. Durum / Oyun klasörleri / Telefon bağlantısı /
// Cihazlar / Güvenlik (günlük).
internal sealed class MainForm : Form
{
    private readonly HostApi _h;
    private readonly NotifyIcon _tray;
    private bool _exiting;
    private bool _trustOpen;
    private int _clientsTick;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    // Durum
    private readonly Label _lic = new() { AutoSize = true };
    private readonly Label _clients = new() { AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly FlowLayoutPanel _urls = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown };
    private readonly Label _srv = new() { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
    private readonly CheckBox _lan = new() { Text = "Telefondan bağlanılabilsin (aynı Wi-Fi / ev ağı)", AutoSize = true };

    // Oyun klasörleri
    private readonly ListView _folders = new() { View = System.Windows.Forms.View.Details, FullRowSelect = true, Width = 600, Height = 220, HideSelection = false };

    // Bağlantı
    private readonly Label _code = new() { AutoSize = true, Font = new Font("Consolas", 28f, FontStyle.Bold), ForeColor = Color.DarkGoldenrod };
    private readonly Label _codeLeft = new() { AutoSize = true, ForeColor = Color.DimGray };
    private readonly TextBox _pwCur = new() { UseSystemPasswordChar = true, Width = 220 };
    private readonly TextBox _pwNew = new() { UseSystemPasswordChar = true, Width = 220 };
    private readonly TextBox _pwNew2 = new() { UseSystemPasswordChar = true, Width = 220 };
    private readonly Label _pwState = new() { AutoSize = true };

    // Cihazlar / Güvenlik
    private readonly ListView _devices = new() { View = System.Windows.Forms.View.Details, FullRowSelect = true, Width = 600, Height = 260, HideSelection = false };
    private readonly ListView _log = new() { View = System.Windows.Forms.View.Details, FullRowSelect = true, Width = 600, Height = 300 };

    public MainForm(HostApi h)
    {
        _h = h;
        Text = "SroRemote";
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(660, 470);
        MinimumSize = new Size(640, 460);
        Font = new Font("Segoe UI", 9.5f);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(StatusPage());
        tabs.TabPages.Add(FoldersPage());
        tabs.TabPages.Add(ConnectionPage());
        tabs.TabPages.Add(DevicesPage());
        tabs.TabPages.Add(SecurityPage());

        var footer = new StatusStrip();
        var disc = new ToolStripStatusLabel("İletişim: Discord: Calbezo") { ForeColor = Color.SteelBlue };
        footer.Items.Add(disc);
        footer.Items.Add(new ToolStripStatusLabel { Spring = true });
        footer.Items.Add(new ToolStripStatusLabel("Lisans: " + (LicenseGate.Current?.Name ?? "—")));

        Controls.Add(tabs); // önce Fill (en arkaya)
        Controls.Add(footer); // sonra alt bar → en üstte, içerik bunun üstüne çizilmesin

        var menu = new ContextMenuStrip();
        menu.Items.Add("SroRemote'u aç", null, (_, _) => ShowMe());
        menu.Items.Add("Paneli aç (tarayıcı)", null, (_, _) => OpenPanel());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Çıkış", null, (_, _) => ExitApp());
        _tray = new NotifyIcon
        {
            Icon = AppIcon.Get(),
            Text = "SroRemote",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _tray.DoubleClick += (_, _) => ShowMe();

        FormClosing += (_, e) =>
        {
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; // kapatınca arka planda kalsın
                Hide();
                _tray.ShowBalloonTip(3000, "SroRemote çalışmaya devam ediyor",
                    "Simge sağ altta. Kapatmak için simgeye sağ tık → Çıkış.", ToolTipIcon.Info);
            }
        };

        _h.Log.Added += (e) => BeginInvokeSafe(() =>
        {
            AddLogRow(e, top: true);
            if (e.Kind is SecurityLog.Kind.Connected or SecurityLog.Kind.Request or SecurityLog.Kind.Warning)
                _tray.ShowBalloonTip(4000, e.Kind == SecurityLog.Kind.Warning ? "SroRemote — uyarı" : "SroRemote",
                    e.Text, e.Kind == SecurityLog.Kind.Warning ? ToolTipIcon.Warning : ToolTipIcon.Info);
            if (e.Kind == SecurityLog.Kind.Connected)
                RefreshDevices();
        });
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        RefreshAll();
    }

    private void BeginInvokeSafe(Action a)
    {
        try
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(a);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
    private void ShowMe()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }
    private void OpenPanel()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_h.Urls[0]) { UseShellExecute = true }); }
        catch { }
    }
    private void ExitApp()
    {
        _exiting = true;
        _tray.Visible = false;
        _tray.Dispose();
        Environment.Exit(0);
    }

    private static TabPage Page(string title, out FlowLayoutPanel body)
    {
        var tp = new TabPage(title) { Padding = new Padding(12) };
        var f = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        body = f;
        tp.Controls.Add(body);
        return tp;
    }
    private static Label H(string t) => new() { Text = t, AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Margin = new Padding(3, 8, 3, 4) };
    private static Label Note(string t) => new() { Text = t, AutoSize = true, MaximumSize = new Size(600, 0), ForeColor = Color.DimGray };

    // ---------------- Durum ----------------
    private TabPage StatusPage()
    {
        var tp = Page("Durum", out var b);
        b.Controls.Add(new Label { Text = "SroRemote", AutoSize = true, Font = new Font("Segoe UI", 18f, FontStyle.Bold) });
        b.Controls.Add(_lic);

        b.Controls.Add(H("Panel adresi"));
        b.Controls.Add(_urls);
        var open = new Button { Text = "Paneli aç", AutoSize = true };
        open.Click += (_, _) => OpenPanel();
        b.Controls.Add(open);

        b.Controls.Add(H("Telefon erişimi"));
        if (_h.Server != null)
        {
            var (_, _, url) = _h.Server();
            b.Controls.Add(_srv);
            b.Controls.Add(new Label { Text = url, AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.SteelBlue });
            b.Controls.Add(Note("Telefonda bu adresi aç (dışarıdan, mobil veriyle de olur). Yeni cihaz için 9 haneli kod + şifre + burada \"Cihaza güven\" onayı gerekir. Bu bilgisayarda dışarıya açık bir kapı (port) yoktur: SroRemote sunucuya kendisi bağlanır; telefonun her komutu telefonun kendi anahtarıyla imzalıdır ve burada kontrol edilir."));
        }
        else
        {
            _lan.Checked = _h.Settings.LanAccess;
            _lan.CheckedChanged += (_, _) =>
            {
                _h.Settings.LanAccess = _lan.Checked;
                _h.Settings.Save();
                _h.Log.Add(SecurityLog.Kind.Info, _lan.Checked ? "Ev ağından erişim açıldı" : "Ev ağından erişim kapatıldı");
                MessageBox.Show(this, "Değişiklik SroRemote yeniden açılınca geçerli olur.", "SroRemote");
            };
            b.Controls.Add(_lan);
            b.Controls.Add(Note("Kapalıyken panele sadece bu bilgisayardan girilir. Açıkken telefon da girebilir; her yeni cihaz için 9 haneli kod + şifre + burada \"Cihaza güven\" onayı gerekir. Windows güvenlik duvarında TCP 8777'ye ev ağı için izin verilmelidir."));
        }

        b.Controls.Add(H("Oyun"));
        b.Controls.Add(_clients);

        b.Controls.Add(H("İletişim"));
        var contact = new Label { Text = "Discord: Calbezo", AutoSize = true, ForeColor = Color.SteelBlue };
        if (_h.Server == null) contact.Font = new Font("Segoe UI", 11f, FontStyle.Regular);
        b.Controls.Add(contact);
        return tp;
    }

    // ---------------- Oyun klasörleri ----------------
    private TabPage FoldersPage()
    {
        var tp = Page("Oyun Klasörleri", out var b);
        b.Controls.Add(Note("SroRemote sadece burada eklediğin klasörlerden açılan oyun clientleriyle çalışır. Birden fazla klasör ekleyebilirsin; görseller (ikonlar, harita) ana klasörden okunur."));
        _folders.Columns.Add("Klasör", 400);
        _folders.Columns.Add("Durum", 180);
        b.Controls.Add(_folders);

        var row = new FlowLayoutPanel { AutoSize = true };
        var add = new Button { Text = "Klasör ekle…", AutoSize = true };
        var remove = new Button { Text = "Kaldır", AutoSize = true };
        var main = new Button { Text = "Ana klasör yap", AutoSize = true };
        row.Controls.AddRange(new Control[] { add, remove, main });
        b.Controls.Add(row);

        add.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Oyunun kurulu olduğu klasörü seç (sro_client.exe'nin olduğu)",
                UseDescriptionForTitle = true,
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var err = _h.AddFolder(dlg.SelectedPath);
            if (err != null)
                MessageBox.Show(this, err, "SroRemote");
            else
                _h.Log.Add(SecurityLog.Kind.Info, "Klasör eklendi: " + dlg.SelectedPath);
            RefreshFolders();
        };
        remove.Click += (_, _) =>
        {
            if (_folders.SelectedItems.Count == 0) return;
            var p = _folders.SelectedItems[0].Text;
            if (MessageBox.Show(this, p + "\n\nkaldırılsın mı?", "SroRemote", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                _h.RemoveFolder(p);
                _h.Log.Add(SecurityLog.Kind.Info, "Klasör kaldırıldı: " + p);
                RefreshFolders();
            }
        };
        main.Click += (_, _) =>
        {
            if (_folders.SelectedItems.Count == 0) return;
            var err = _h.MakeMain(_folders.SelectedItems[0].Text);
            if (err != null) MessageBox.Show(this, err, "SroRemote");
            RefreshFolders();
        };
        return tp;
    }

    // ---------------- Telefon bağlantısı ----------------
    private TabPage ConnectionPage()
    {
        var tp = Page("Telefon Bağlantısı", out var b);
        b.Controls.Add(H("Eşleştirme kodu"));
        b.Controls.Add(Note("Telefonda panel açılınca bu 9 haneli kodu ve aşağıdaki şifreyi gir. Kod 5 dakika geçerli ve tek kullanımlık; sonra burada \"Cihaza güven\" onayı çıkar."));
        b.Controls.Add(_code);
        b.Controls.Add(_codeLeft);
        var regen = new Button { Text = "Yeni kod", AutoSize = true };
        regen.Click += (_, _) => { _h.Pairing.NewCode(); _h.Log.Add(SecurityLog.Kind.Info, "Yeni eşleştirme kodu üretildi"); Tick(); };
        b.Controls.Add(regen);

        b.Controls.Add(H("Bağlantı şifresi"));
        b.Controls.Add(_pwState);
        var t = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        void app(string l, Control c) { t.Controls.Add(new Label { Text = l, AutoSize = true, Margin = new Padding(3, 7, 8, 3) }); t.Controls.Add(c); }
        app("", _pwCur);
        app("", _pwNew);
        app("", _pwNew2);
        b.Controls.Add(t);
        var save = new Button { Text = "Şifreyi kaydet", AutoSize = true };
        save.Click += (_, _) => SavePassword();
        b.Controls.Add(save);
        b.Controls.Add(Note("Şifre yoksa hiçbir telefon bağlanamaz. 4-32 karakter. Şifre değişince bağlı telefonlar bağlı kalır; istersen Cihazlar'dan kaldır."));
        return tp;
    }

    private void SavePassword()
    {
        var cur = _h.Settings.PinHash;
        if (cur != null && !PairingManager.CheckPin(_pwCur.Text, cur))
        {
            MessageBox.Show(this, "Mevcut şifre yanlış.", "SroRemote");
            return;
        }
        if (_pwNew.Text != _pwNew2.Text)
        {
            MessageBox.Show(this, "Yeni şifreler aynı değil.", "SroRemote");
            return;
        }
        var np = _pwNew.Text;
        if (np.Length == 0)
        {
            if (MessageBox.Show(this, "Şifre kaldırılsın mı? Şifre yokken telefon bağlanamaz.",
                "SroRemote", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            _h.Settings.PinHash = null;
        }
        else
        {
            if (np.Length is < 4 or > 32)
            {
                MessageBox.Show(this, "Şifre 4-32 karakter olmalı.", "SroRemote");
                return;
            }
            _h.Settings.PinHash = PairingManager.HashPin(np);
        }
        _h.Settings.Save();
        _pwCur.Text = _pwNew.Text = _pwNew2.Text = "";
        _h.Log.Add(SecurityLog.Kind.Info, _h.Settings.PinHash == null ? "Bağlantı şifresi kaldırıldı" : "Bağlantı şifresi değiştirildi");
        RefreshPassword();
        MessageBox.Show(this, "Kaydedildi.", "SroRemote");
    }

    // ---------------- Cihazlar ----------------
    private TabPage DevicesPage()
    {
        var tp = Page("Cihazlar", out var b);
        b.Controls.Add(Note("Panele bağlanabilen cihazlar. Tanımadığın bir cihaz görürsen kaldır; tekrar bağlanmak isterse kod + şifre + onay gerekir."));
        _devices.Columns.Add("Cihaz", 220);
        _devices.Columns.Add("Eşleşme", 130);
        _devices.Columns.Add("Son bağlantı", 200);
        b.Controls.Add(_devices);

        var row = new FlowLayoutPanel { AutoSize = true };
        var one = new Button { Text = "Seçileni kaldır", AutoSize = true };
        var all = new Button { Text = "Hepsini kaldır", AutoSize = true };
        var refresh = new Button { Text = "Yenile", AutoSize = true };
        row.Controls.AddRange(new Control[] { one, all, refresh });
        b.Controls.Add(row);

        one.Click += (_, _) =>
        {
            if (_devices.SelectedItems.Count == 0) return;
            var it = _devices.SelectedItems[0];
            _h.Pairing.RevokeById((string)it.Tag!);
            _h.Log.Add(SecurityLog.Kind.Info, "Cihaz kaldırıldı: " + it.Text);
            RefreshDevices();
        };
        all.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Bütün cihazların eşleşmesi kaldırılsın mı? Hepsi yeniden kod + şifre + onayla bağlanmak zorunda kalır.",
                "SroRemote", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            foreach (var d in _h.Pairing.Devices)
                _h.Pairing.Revoke(d.Token);
            _h.Log.Add(SecurityLog.Kind.Info, "Bütün cihazlar kaldırıldı");
            RefreshDevices();
        };
        refresh.Click += (_, _) => RefreshDevices();
        return tp;
    }

    // ---------------- Güvenlik ----------------
    private TabPage SecurityPage()
    {
        var tp = Page("Güvenlik", out var b);
        b.Controls.Add(Note("Bağlanan cihazlar, eşleştirme istekleri, yanlış kod/şifre denemeleri. Bir adres 10 dakikada 5 kez yanlış denerse 10 dakika engellenir."));
        _log.Columns.Add("Saat", 130);
        _log.Columns.Add("Olay", 450);
        b.Controls.Add(_log);
        return tp;
    }

    private void AddLogRow(SecurityLog.Entry e, bool top)
    {
        var it = new ListViewItem(e.Time.ToString("dd.MM HH:mm:ss"));
        it.ForeColor = e.Kind switch
        {
            SecurityLog.Kind.Warning => Color.Firebrick,
            SecurityLog.Kind.Connected => Color.SeaGreen,
            SecurityLog.Kind.Request => Color.DarkOrange,
            _ => Color.Black,
        };
        it.SubItems.Add(e.Text);
        if (top)
            _log.Items.Insert(0, it);
        else
            _log.Items.Add(it);
    }

    // ---------------- ortak ----------------
    private void RefreshAll()
    {
        var lic = LicenseGate.Current;
        _lic.Text = lic != null
            ? $"Lisans: {lic.Name} · {(lic.Expires is { } d ? "bitiş " + d.ToString("dd.MM.yyyy") : "süresiz")} · Makine {LicenseGate.MachineId()}"
            : "Lisans: —";

        _urls.Controls.Clear();
        foreach (var u in _h.Urls)
        {
            var ll = new LinkLabel { Text = u, AutoSize = true, Tag = u };
            ll.LinkClicked += (_, _) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo((string)ll.Tag!) { UseShellExecute = true }); }
                catch { }
            };
            _urls.Controls.Add(ll);
        }

        RefreshFolders();
        RefreshPassword();
        RefreshDevices();

        _log.Items.Clear();
        foreach (var e in _h.Log.All().AsEnumerable().Reverse())
            AddLogRow(e, top: false);

        Tick();
    }

    private void RefreshFolders()
    {
        _folders.Items.Clear();
        foreach (var (p, main, exists, game) in _h.Folders())
        {
            var it = new ListViewItem(p);
            it.SubItems.Add(!exists ? "klasör yok" : !game ? "oyun clienti yok" : main ? "ana klasör ✓" : "oyun clienti ✓");
            if (!exists || !game) it.ForeColor = Color.Firebrick;
            _folders.Items.Add(it);
        }
    }

    private void RefreshPassword()
    {
        _pwState.Text = _h.Settings.PinHash == null
            ? "Şifre yok — telefon bağlanamaz. Aşağıdan belirle."
            : "Şifre belirlenmiş ✓";
    }

    private void RefreshDevices()
    {
        _devices.Items.Clear();
        foreach (var d in _h.Pairing.Devices.OrderByDescending(d => d.PairedAt))
        {
            var it = new ListViewItem(d.Name) { Tag = PairingManager.DeviceId(d.Token) };
            it.SubItems.Add(d.PairedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            var last = _h.Log.LastSeen(d.Token);
            it.SubItems.Add(last is { } l ? $"{l.When:dd.MM HH:mm} · {l.Who}" : "bu açılışta bağlanmadı");
            _devices.Items.Add(it);
        }
    }

    private void Tick()
    {
        if (_h.Server != null)
        {
            var (up, err, _) = _h.Server();
            _srv.Text = up ? "● Sunucuya bağlı" : "● Sunucu: " + err;
            _srv.ForeColor = up ? Color.ForestGreen : Color.Firebrick;
        }
        var (code, codeExp) = _h.Pairing.CurrentCode;
        if (code == null || codeExp <= DateTimeOffset.UtcNow)
        {
            _h.Pairing.NewCode();
            (code, codeExp) = _h.Pairing.CurrentCode;
        }
        _code.Text = code == null ? "—" : $"{code[..3]} {code[3..6]} {code[6..]}";
        var left = codeExp - DateTimeOffset.UtcNow;
        _codeLeft.Text = $"Kalan süre: {(int)left.TotalMinutes}:{left.Seconds:00}";

        if (_clientsTick++ % 5 == 0)
        {
            var running = _h.RunningClients();
            _clients.Text = running.Count == 0 ? "Açık oyun yok (eklediğin klasörlerden)." : "Açık: " + string.Join(", ", running);
        }

        if (!_trustOpen)
        {
            var p = _h.Pairing.Pending().OrderBy(p => p.Created).FirstOrDefault();
            if (p != null) AskTrust(p);
        }
    }

    private void AskTrust(PairingManager.PendingPair p)
    {
        _trustOpen = true;
        if (!Visible) ShowMe();
        Activate();
        System.Media.SystemSounds.Exclamation.Play();
        var ok = MessageBox.Show(this,
            $"Yeni cihaz bağlanmak istiyor:\n\n{p.Name}\n{p.Ip} · {p.Created.ToLocalTime():HH:mm:ss}\n\nBu sen değilsen \"Hayır\"a bas.\n\nCihaza güvenilsin mi?",
            "SroRemote — Cihaza güven", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        if (_h.Pairing.Answer(p.Id, ok))
            _h.Log.Add(ok ? SecurityLog.Kind.Info : SecurityLog.Kind.Warning, (ok ? "Cihaza güvenildi: " : "Cihaz reddedildi: ") + p.Name + " (" + p.Ip + ")");
        _trustOpen = false;
        RefreshDevices();
    }
}
