/*
 * Main window over one shared Penjaga, showing Windows Defender status, check history, quarantine,
 * ad blocking and updates. The constructor builds the layout from small factory helpers and then
 * calls MuatUlang, which rereads every data source and refills the controls. Every action that
 * changes data ends by calling MuatUlang again. Feedback goes through Kabar into one line below
 * the buttons. Installing an update is requested through MintaPerbarui, and a close by the user
 * only hides the window unless BolehTutup is set.
 */
using BraroRio.Inti;

namespace BraroRio;

/// <summary>
/// Jendela utama: status Defender, riwayat, karantina, blokir iklan dan pembaruan. Menutupnya hanya
/// menyembunyikan jendela; penjaga tetap jalan di baki sampai Keluar.
/// </summary>
internal sealed class JendelaUtama : Form
{
    private readonly Penjaga _penjaga;
    private readonly Label _infoFolder = Teks();
    /// <summary>
    /// Hidden until TampilkanPembaruan reports a newer version.
    /// </summary>
    private readonly FlowLayoutPanel _barPembaruan = Baris();
    private readonly Label _teksPembaruan = Teks(warna: Tampilan.Kuning);
    private readonly Button _tombolPasang;
    private readonly ProgressBar _kemajuan = new() { Width = 200, Visible = false };
    private readonly Label _judulStatus = Teks(tebal: true);
    private readonly Label _pesanStatus = Teks(warna: Tampilan.Redup);
    private readonly Button _tombolPindai, _tombolPerbaruiDaftar;
    /// <summary>
    /// The single feedback line that Kabar writes; each new message replaces the previous one.
    /// </summary>
    private readonly Label _kabar = Teks(warna: Tampilan.Kuning);
    private readonly ListView _riwayat = new()
    {
        View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill,
        BackColor = Tampilan.Kartu, ForeColor = Tampilan.Teks, BorderStyle = BorderStyle.None,
    };
    /// <summary>
    /// Items are full quarantine paths. The Format handler shows only the file name, and Pulihkan
    /// and HapusPermanen read the full path back from SelectedItem.
    /// </summary>
    private readonly ListBox _karantina = Daftar();
    private readonly Label _keadaanIklan = Teks();
    private readonly TextBox _masukanIzin = new() { Width = 260, BackColor = Tampilan.Kartu, ForeColor = Tampilan.Teks };
    private readonly ListBox _izin = Daftar();

    /// <summary>Tombol "Perbarui sekarang" ditekan (Baki memasang pembaruannya).</summary>
    public event Func<Task>? MintaPerbarui;

    /// <summary>Bila diset, menutup jendela benar-benar menutupnya (saat aplikasi keluar).</summary>
    public bool BolehTutup { get; set; }

    public JendelaUtama(Penjaga penjaga)
    {
        _penjaga = penjaga;
        Text = "BraroRio";
        Icon = Tampilan.Ikon(32);
        ClientSize = new Size(860, 640);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Tampilan.Latar;
        ForeColor = Tampilan.Teks;

        // Awaits the subscriber's task when one is attached; with no subscriber the button does
        // nothing.
        _tombolPasang = Tombol("Perbarui sekarang", async (_, _) =>
        {
            if (MintaPerbarui != null) await MintaPerbarui();
        });
        _barPembaruan.Visible = false;
        _barPembaruan.BackColor = Tampilan.Kartu;
        _barPembaruan.Controls.AddRange([_teksPembaruan, _tombolPasang, _kemajuan]);

        var kepala = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill,
            BackColor = Tampilan.Kepala, Padding = new Padding(12, 10, 12, 10), WrapContents = false,
        };
        var judul = Teks("BraroRio", Tampilan.Toska, tebal: true);
        // The title font is derived from the form's font family at 14 pt bold.
        judul.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
        kepala.Controls.AddRange([judul, _infoFolder]);

        var status = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill,
            BackColor = Tampilan.Kartu, Padding = new Padding(12, 8, 12, 8), WrapContents = false,
        };
        _judulStatus.Text = "Membaca status Windows Defender…";
        status.Controls.AddRange([_judulStatus, _pesanStatus]);

        _tombolPindai = Tombol("Pindai cepat (Defender)", (_, _) => PindaiCepat());
        _tombolPerbaruiDaftar = Tombol("Perbarui Defender dan daftar malware", async (_, _) => await PerbaruiDaftarAsync());
        var tombol = Baris();
        tombol.Controls.AddRange([Tombol("Periksa berkas…", (_, _) => PilihBerkas()), _tombolPindai, _tombolPerbaruiDaftar]);

        _riwayat.Columns.Add("Waktu", 130);
        _riwayat.Columns.Add("Berkas", 200);
        _riwayat.Columns.Add("Keterangan", 480);
        // Format changes only the displayed text; the items themselves stay full paths.
        _karantina.Format += (_, e) => e.Value = Path.GetFileName((string)e.ListItem!);

        var tab = new TabControl { Dock = DockStyle.Fill };
        tab.TabPages.Add(Halaman("Riwayat", _riwayat));
        tab.TabPages.Add(Halaman("Karantina", Susun(
            Teks("Berkas yang cocok dengan malware yang dikenal dipindahkan ke sini.", Tampilan.Redup),
            Baris(Tombol("Pulihkan", (_, _) => Pulihkan()), Tombol("Hapus permanen", (_, _) => HapusPermanen())),
            _karantina)));
        var tambahIzin = Baris(_masukanIzin, Tombol("Tambah", (_, _) => TambahIzin()), Tombol("Hapus", (_, _) => HapusIzin()));
        // Enter in the input box adds the domain, just as the Tambah button does.
        _masukanIzin.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) TambahIzin(); };
        tab.TabPages.Add(Halaman("Blokir iklan", Susun(
            _keadaanIklan,
            Baris(Tombol("Nyalakan blokir iklan", async (_, _) => await UbahIklanAsync(BlokirIklan.NyalakanAsync)),
                Tombol("Matikan blokir iklan", async (_, _) => await UbahIklanAsync(BlokirIklan.MatikanAsync))),
            Teks("Domain yang diizinkan (tidak diblokir; berlaku saat blokir iklan dinyalakan lagi):", Tampilan.Redup),
            tambahIzin,
            _izin)));

        _kabar.Margin = new Padding(12, 0, 12, 6);
        // Susun gives the last control, the tab set, all remaining height; the other rows size to
        // their content.
        var susunan = Susun(kepala, _barPembaruan, status, tombol, _kabar, tab);
        // Clears the 8-pixel padding that Susun sets, so the header and bars reach the window
        // edges.
        susunan.Padding = Padding.Empty;
        Controls.Add(susunan);
        MuatUlang();
    }

    /// <summary>Muat ulang riwayat, karantina, blokir iklan dan jumlah daftar malware.</summary>
    public void MuatUlang()
    {
        // N0 adds thousands separators, so 12345 shows as 12,345 under an English culture.
        _infoFolder.Text = $"Menjaga folder: {_penjaga.FolderUnduhan}    Daftar malware: {_penjaga.Feed.Jumlah:N0} sidik";

        List<Kejadian> riwayat;
        // Copies Riwayat under its lock so the loop below does not enumerate the list while other
        // code adds to it.
        lock (_penjaga.Riwayat) riwayat = [.. _penjaga.Riwayat];
        // BeginUpdate and EndUpdate stop the list from redrawing after every added row.
        _riwayat.BeginUpdate();
        _riwayat.Items.Clear();
        foreach (var k in riwayat)
            _riwayat.Items.Add(new ListViewItem([k.Waktu.ToString("yyyy-MM-dd HH:mm"), k.Berkas, k.Keterangan])
            { ForeColor = Tampilan.Warna(k.Tingkat) });
        _riwayat.EndUpdate();

        _karantina.Items.Clear();
        _karantina.Items.AddRange([.. Penjaga.IsiKarantina()]);

        // tanggal is null when no date was found in hosts, and is then shown as "?".
        var (aktif, tanggal) = BlokirIklan.Keadaan();
        var daftar = BlokirIklan.Daftar;
        _keadaanIklan.Text = (aktif ? $"Blokir iklan: MENYALA (daftar {tanggal ?? "?"} di berkas hosts)." : "Blokir iklan: mati.")
            + $"\nDaftar iklan: {daftar.Jumlah:N0} domain, tanggal {daftar.Tanggal}."
            + (aktif && BlokirIklan.PerluDiperbarui(tanggal)
                ? "\nHosts masih memakai daftar lama. Nyalakan blokir iklan lagi untuk memakai daftar baru." : "");
        _izin.Items.Clear();
        _izin.Items.AddRange([.. BlokirIklan.Izin()]);
    }

    /// <summary>Baca status Defender, tampilkan dalam warna tingkatnya.</summary>
    public async Task<StatusDefender> SegarkanStatusAsync()
    {
        // Also returns the status so the caller can act on its Tingkat.
        var st = await Defender.StatusAsync();
        _judulStatus.Text = st.Judul;
        _judulStatus.ForeColor = Tampilan.Warna(st.Tingkat);
        _pesanStatus.Text = string.Join("\n", st.Pesan);
        return st;
    }

    public async void PilihBerkas()
    {
        using var dialog = new OpenFileDialog { Title = "Pilih berkas untuk diperiksa" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        Kabar($"Memeriksa {Path.GetFileName(dialog.FileName)}…");
        var k = await _penjaga.PeriksaAsync(dialog.FileName, tungguSelesai: false);
        // A null result means the file was gone before it could be checked; that message keeps the
        // default yellow.
        Kabar(k is null ? "Berkas itu sudah tidak ada." : $"{k.Berkas}: {k.Keterangan}", k is null ? null : Tampilan.Warna(k.Tingkat));
        MuatUlang();
    }

    public async void PindaiCepat()
    {
        // Enabled doubles as a busy flag, so a second call during a scan returns at once. The
        // finally block turns the button back on even if the scan throws.
        if (!_tombolPindai.Enabled) return;
        _tombolPindai.Enabled = false;
        Kabar("Pindai cepat berjalan…");
        try
        {
            // Any result other than Bersih or Bahaya, including null for an unknown exit code, is
            // reported as Defender unavailable.
            Kabar(await Defender.PindaiCepatAsync() switch
            {
                Tingkat.Bersih => "Pindai cepat selesai: tidak ada ancaman.",
                Tingkat.Bahaya => "Pindai cepat: Windows Defender menemukan ancaman (lihat Keamanan Windows > Riwayat perlindungan).",
                _ => "Pindai cepat tidak bisa dijalankan: Windows Defender tidak tersedia di PC ini.",
            });
            // Rereads status afterwards so the quick-scan age in the status text reflects the scan
            // that just ran.
            await SegarkanStatusAsync();
        }
        finally { _tombolPindai.Enabled = true; }
    }

    public void TampilkanPembaruan(Version versi)
    {
        _teksPembaruan.Text = $"Versi baru BraroRio {versi} tersedia.";
        _barPembaruan.Visible = true;
    }

    /// <summary>Unduh dan pasang dengan bilah kemajuan. Null bila installer dijalankan, selain itu pesan gagal.</summary>
    public async Task<string?> PasangPembaruanAsync(InfoVersi info)
    {
        _tombolPasang.Enabled = false;
        _kemajuan.Value = 0;
        _kemajuan.Visible = true;
        _teksPembaruan.Text = $"Mengunduh BraroRio {info.Versi}…";
        // Progress<int> created on the UI thread posts each report back to it. Math.Min clamps the
        // value to 100, the bar's default maximum.
        var gagal = await Pembaru.PasangAsync(info, new Progress<int>(p => _kemajuan.Value = Math.Min(p, 100)));
        // On success the bar stays visible and the button stays disabled, because null means the
        // installer has started.
        if (gagal is null) return null;
        _kemajuan.Visible = false;
        _tombolPasang.Enabled = true;
        _teksPembaruan.Text = gagal;
        return gagal;
    }

    private async Task PerbaruiDaftarAsync()
    {
        _tombolPerbaruiDaftar.Enabled = false;
        Kabar("Memperbarui Windows Defender, daftar malware dan daftar iklan…");
        try
        {
            // The three updates run one after another, each awaited in turn inside the
            // initializer, and each yields true when something was updated.
            var hasil = new Dictionary<string, bool>
            {
                ["definisi Windows Defender"] = await Defender.PerbaruiAsync(),
                ["daftar malware"] = await _penjaga.PerbaruiFeedAsync(),
                ["daftar iklan"] = await BlokirIklan.PerbaruiDaftarAsync(),
            };
            await SegarkanStatusAsync();
            MuatUlang();
            // Joins the keys that have the given outcome, in insertion order. If only the malware
            // list updated, the message becomes "Diperbarui: daftar malware." followed by the
            // other two names under "Tidak diperbarui".
            string Gabung(bool berhasil) => string.Join(", ", hasil.Where(h => h.Value == berhasil).Select(h => h.Key));
            Kabar((hasil.ContainsValue(true) ? $"Diperbarui: {Gabung(true)}. " : "")
                + (hasil.ContainsValue(false) ? $"Tidak diperbarui (sudah terbaru, tak tersambung, atau ditolak): {Gabung(false)}." : ""));
        }
        finally { _tombolPerbaruiDaftar.Enabled = true; }
    }

    private void Pulihkan()
    {
        // SelectedItem is null when nothing is selected, so the type pattern fails and the user is
        // prompted instead.
        if (_karantina.SelectedItem is not string jalur) { Kabar("Pilih berkas di karantina dulu."); return; }
        // Returns the path the file was written to, or null on failure.
        var ke = Penjaga.Pulihkan(jalur);
        Kabar(ke is null ? "Berkas gagal dipulihkan (catatan asalnya hilang atau tempat asalnya tak bisa ditulis)." : $"Dipulihkan ke {ke}");
        MuatUlang();
    }

    private void HapusPermanen()
    {
        if (_karantina.SelectedItem is not string jalur) { Kabar("Pilih berkas di karantina dulu."); return; }
        // Asks for confirmation first; any answer other than Yes leaves the file in quarantine.
        if (MessageBox.Show(this, $"Hapus {Path.GetFileName(jalur)} untuk selamanya?", "Hapus permanen",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        Kabar(Penjaga.HapusPermanen(jalur) ? "Berkas dihapus permanen." : "Berkas gagal dihapus.");
        MuatUlang();
    }

    private async Task UbahIklanAsync(Func<Task<string?>> ubah)
    {
        Kabar("Mengubah berkas hosts…");
        Kabar(await ubah() ?? "Selesai.");
        MuatUlang();
    }

    private void TambahIzin()
    {
        // Returns null for text that is not a domain, such as "not a domain", and nothing is saved
        // then.
        var domain = DaftarIklan.NormalkanMasukan(_masukanIzin.Text);
        if (domain is null) { Kabar($"\"{_masukanIzin.Text.Trim()}\" bukan nama domain; tidak disimpan."); return; }
        // Saves the whole list with the new domain appended; this step does not filter out
        // duplicates.
        BlokirIklan.SimpanIzin([.. BlokirIklan.Izin(), domain]);
        _masukanIzin.Clear();
        Kabar($"{domain} diizinkan. Berlaku saat blokir iklan dinyalakan lagi.");
        MuatUlang();
    }

    private void HapusIzin()
    {
        if (_izin.SelectedItem is not string domain) { Kabar("Pilih domain yang akan dihapus dari izin."); return; }
        // Rewrites the list without the selected domain. The comparison is exact, so every equal
        // entry is removed.
        BlokirIklan.SimpanIzin(BlokirIklan.Izin().Where(d => d != domain));
        Kabar($"{domain} tidak lagi diizinkan. Berlaku saat blokir iklan dinyalakan lagi.");
        MuatUlang();
    }

    private void Kabar(string pesan, Color? warna = null)
    {
        _kabar.Text = pesan;
        // Without an explicit colour, the message is shown in the default yellow.
        _kabar.ForeColor = warna ?? Tampilan.Kuning;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Tombol tutup hanya menyembunyikan jendela; penjaga tetap jalan di baki.
        if (!BolehTutup && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    private static Label Teks(string teks = "", Color? warna = null, bool tebal = false) => new()
    {
        Text = teks, AutoSize = true, ForeColor = warna ?? Tampilan.Teks, MaximumSize = new Size(820, 0),
        Margin = new Padding(0, 3, 0, 3),
        Font = tebal ? new Font(Control.DefaultFont, FontStyle.Bold) : Control.DefaultFont,
    };

    private static Button Tombol(string teks, EventHandler klik)
    {
        var b = new Button
        {
            Text = teks, AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = Tampilan.Kartu, ForeColor = Tampilan.Teks, Margin = new Padding(0, 0, 8, 0),
        };
        b.FlatAppearance.BorderColor = Tampilan.Toska;
        b.Click += klik;
        return b;
    }

    private static FlowLayoutPanel Baris(params Control[] isi)
    {
        // WrapContents lets the buttons flow onto a new line when the window is narrow.
        var b = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 6), WrapContents = true };
        b.Controls.AddRange(isi);
        return b;
    }

    private static ListBox Daftar() => new()
    {
        Dock = DockStyle.Fill, BackColor = Tampilan.Kartu, ForeColor = Tampilan.Teks,
        BorderStyle = BorderStyle.None, FormattingEnabled = true,
    };

    /// <summary>Susun dari atas ke bawah; yang terakhir mengisi sisa tinggi.</summary>
    private static TableLayoutPanel Susun(params Control[] isi)
    {
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = isi.Length, Padding = new Padding(8) };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < isi.Length; i++)
        {
            // Only the last row takes a percentage height, so it fills whatever the auto-sized
            // rows above leave.
            t.RowStyles.Add(i == isi.Length - 1 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            t.Controls.Add(isi[i], 0, i);
        }
        return t;
    }

    private static TabPage Halaman(string judul, Control isi)
    {
        var h = new TabPage(judul) { BackColor = Tampilan.Latar, ForeColor = Tampilan.Teks };
        h.Controls.Add(isi);
        return h;
    }
}
