/*
 * Keeps the app running from a tray icon rather than from its window, so the file watcher
 * continues while the window is hidden. The constructor builds the watcher, the main window and
 * the tray menu. It marshals watcher events and second-instance signals onto the UI thread through
 * the captured synchronization context. It starts a six-hour timer and two startup background
 * tasks. A newer version found by CekVersiAsync is stored in _versiBaru, shown in the menu and
 * balloon, and installed by PerbaruiAsync, which ends the app through Keluar when the installer
 * starts.
 */
using BraroRio.Inti;

namespace BraroRio;

/// <summary>Ikon di baki sistem. Menjaga sepi: penjaga tetap jalan walau jendela tertutup.</summary>
internal sealed class Baki : ApplicationContext
{
    private readonly NotifyIcon _ikon;
    private readonly Penjaga _penjaga;
    private readonly JendelaUtama _jendela;
    /// <summary>
    /// Every callback from other threads is posted here so that the window and icon are only
    /// touched on the thread that built them.
    /// </summary>
    private readonly SynchronizationContext _ui;
    private readonly System.Windows.Forms.Timer _berkala;
    private readonly ToolStripMenuItem _menuPerbarui;
    /// <summary>
    /// Stays null until a check finds a newer version; PerbaruiAsync does nothing while it is null.
    /// </summary>
    private InfoVersi? _versiBaru;
    private bool _sedangCekVersi;
    /// <summary>
    /// MinValue makes the first CekVersiKalauLama call always run a check.
    /// </summary>
    private DateTime _terakhirCekVersi = DateTime.MinValue;

    public Baki(bool tampilkan, bool perbaruiLangsung = false)
    {
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        _penjaga = new Penjaga();
        _jendela = new JendelaUtama(_penjaga);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Buka BraroRio", null, (_, _) => Tampilkan());
        menu.Items.Add("Periksa berkas…", null, (_, _) => { Tampilkan(); _jendela.PilihBerkas(); });
        menu.Items.Add("Pindai cepat (Defender)", null, (_, _) => { Tampilkan(); _jendela.PindaiCepat(); });
        // Stays hidden until CekVersiAsync finds a newer version.
        _menuPerbarui = new ToolStripMenuItem("Perbarui", null, async (_, _) => await PerbaruiAsync())
        { Visible = false };
        menu.Items.Add(_menuPerbarui);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Keluar (berhenti menjaga)", null, (_, _) => Keluar());

        _ikon = new NotifyIcon
        {
            Icon = Tampilan.Ikon(32),
            Text = "BraroRio — menjaga folder Unduhan",
            ContextMenuStrip = menu,
            Visible = true
        };
        _ikon.DoubleClick += (_, _) => Tampilkan();
        _ikon.BalloonTipClicked += (_, _) => Tampilkan();

        // Kejadian bisa datang dari utas mana saja (watcher, tugas latar).
        _penjaga.Ditemukan += k =>
            _ui.Post((_) =>
            {
                _jendela.MuatUlang();
                if (k.Tingkat == Tingkat.Bahaya)
                    _ikon.ShowBalloonTip(15000, "Bahaya: " + k.Berkas, k.Keterangan, ToolTipIcon.Error);
            }, null);

        // Instance kedua meminta jendela ditampilkan.
        Sinyal.Dengar(() => _ui.Post(_ => Tampilkan(), null));

        // Tiap enam jam: cek Defender dan versi; daftar ancaman dan iklan tiap dua putaran.
        _berkala = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
        // Only even ticks refresh the feed and ad list, so with a six-hour interval that happens
        // every twelve hours. The first tick skips it because the startup task has just done it.
        int putaran = 0;
        _berkala.Tick += async (_, _) =>
        {
            if (++putaran % 2 == 0)
            {
                await _penjaga.PerbaruiFeedAsync();
                // The window is reloaded only when the ad-list refresh reports true.
                if (await BlokirIklan.PerbaruiDaftarAsync())
                    _jendela.MuatUlang();
            }
            await CekDefenderAsync();
            await CekVersiAsync();
            Pembaru.BersihkanSisa();
        };
        _berkala.Start();

        // Segarkan daftar di utas latar saat baru menyala.
        _ = Task.Run(async () =>
        {
            await _penjaga.PerbaruiFeedAsync();
            await BlokirIklan.PerbaruiDaftarAsync();
            _ui.Post(_ => _jendela.MuatUlang(), null);
        });
        _ = CekDefenderAsync();
        _jendela.MintaPerbarui += PerbaruiAsync;
        // Cek versi sebentar setelah menyala, lalu bersihkan sisa pembaruan lama.
        _ = Task.Run(async () => {
            // An immediate update waits 0 ms; otherwise the check runs 20 seconds after start.
            await Task.Delay(perbaruiLangsung ? 0 : 20_000);
            _ui.Post(async _ =>
            {
                if (perbaruiLangsung)
                {
                    // A check already running (the window opened at start) is waited for first,
                    // because an overlapping check returns at once without a version.
                    while (_sedangCekVersi) await Task.Delay(200);
                    await CekVersiAsync();
                    if (_versiBaru is not null) await PerbaruiAsync();
                }
                else
                    CekVersiKalauLama("baru menyala");
            }, null);
            // Leftover cleanup runs about 40 seconds after the check is posted, so about a minute
            // after a normal start.
            await Task.Delay(40_000);
            Pembaru.BersihkanSisa();
        });

        if (tampilkan) Tampilkan();
    }

    private async Task CekDefenderAsync()
    {
        var st = await _jendela.SegarkanStatusAsync();
        if (st.Tingkat == Tingkat.Bahaya)
            _ikon.ShowBalloonTip(15000, st.Judul, string.Join(" ", st.Pesan), ToolTipIcon.Warning);
    }

    /// <summary>Cek versi sendiri kalau sudah lama sejak cek terakhir.</summary>
    private void CekVersiKalauLama(string sebab)
    {
        // Example: after a check at 10:00, opening the window at 10:05 does nothing, and opening
        // it at 10:11 checks again.
        if (DateTime.Now - _terakhirCekVersi < TimeSpan.FromMinutes(10)) return;
        Catatan.Tulis($"cek versi karena {sebab}");
        _ = CekVersiAsync();
    }

    /// <summary>Cek versi baru secara senyap; kalau ada, tampilkan menu perbarui dan balon.</summary>
    private async Task CekVersiAsync()
    {
        // An overlapping call returns at once and leaves _versiBaru unchanged.
        if (_sedangCekVersi) return;
        _sedangCekVersi = true;
        InfoVersi? r;
        try
        {
            r = await Pembaru.CekAsync();
        }
        finally
        {
            // Both are reset in finally, so a throwing CekAsync does not block later checks; the
            // exception still reaches the caller.
            _sedangCekVersi = false;
            _terakhirCekVersi = DateTime.Now;
        }
        Catatan.Tulis("cek versi: " +
            (r is null ? "tak ada yang lebih baru" : r.Versi.ToString()));
        // A version that was already announced is not announced again, which avoids a repeated
        // balloon on every check.
        if (r is null || r.Versi == _versiBaru?.Versi) return;
        _versiBaru = r;
        _menuPerbarui.Text = $"Perbarui ke versi {r.Versi}";
        _menuPerbarui.Visible = true;
        _jendela.TampilkanPembaruan(r.Versi);
        _ikon.ShowBalloonTip(15000,
            "Versi baru BraroRio " + r.Versi,
            "Klik untuk membuka, lalu tekan \"Perbarui sekarang\". Hanya butuh beberapa detik.",
            ToolTipIcon.Info);
    }

    /// <summary>
    /// Pasang pembaruan. Kalau installer berhasil dijalankan, aplikasi keluar. Kalau gagal,
    /// tampilkan alasannya apa adanya.
    /// </summary>
    private async Task PerbaruiAsync()
    {
        if (_versiBaru is null) return;
        // Disabled while installing so a second click cannot start another install; it is
        // re-enabled only on failure.
        _menuPerbarui.Enabled = false;
        var gagal = await _jendela.PasangPembaruanAsync(_versiBaru);
        Catatan.Tulis($"pasang pembaruan {_versiBaru.Versi}: {gagal ?? "installer dijalankan, app keluar"}");
        // A null result means the installer was started, so the app exits to let it replace the
        // files.
        if (gagal is null)
        {
            Keluar();
            return;
        }
        _menuPerbarui.Enabled = true;
        _ikon.ShowBalloonTip(15000, "Pembaruan gagal", gagal, ToolTipIcon.Warning);
    }

    private void Tampilkan()
    {
        _jendela.Show();
        // Show alone leaves a minimized window minimized.
        if (_jendela.WindowState == FormWindowState.Minimized)
            _jendela.WindowState = FormWindowState.Normal;
        _jendela.Activate();
        CekVersiKalauLama("jendela dibuka");
    }

    private void Keluar()
    {
        Catatan.Tulis("Keluar() dipanggil");
        _ikon.Visible = false;
        _penjaga.Dispose();
        _jendela.BolehTutup = true;
        _jendela.Close();
        // Ends the message loop that runs this context, which ends the app.
        ExitThread();
    }
}

/// <summary>Jembatan satu arah: instance yang datang menyalakan yang sudah jalan.</summary>
internal static class Sinyal
{
    /// <summary>
    /// The Local\ prefix scopes the named event to the current session.
    /// </summary>
    private const string Nama = @"Local\BraroRio-tampil";

    public static void Kirim()
    {
        try
        {
            // Throws when no running instance has created the event; the catch ignores that.
            using var ev = EventWaitHandle.OpenExisting(Nama);
            ev.Set();
        }
        catch { /* kalau penjaga sedang keluar, biarlah. */ }
    }

    public static void Dengar(Action aksi)
    {
        // AutoReset releases one WaitOne per Set. Several Sets that arrive while aksi is running
        // merge into a single extra run.
        var ev = new EventWaitHandle(false, EventResetMode.AutoReset, Nama);
        // A background thread does not keep the process alive after exit. aksi runs on this
        // thread, so the caller must post to the UI itself.
        new Thread(() => { while (true) { ev.WaitOne(); aksi(); } })
        { IsBackground = true }.Start();
    }
}
