/*
 * Blocks ad domains by writing them into the system hosts file. The unelevated app loads the
 * domain list, can refresh it over HTTP and keeps a user allow-list. It writes the filtered
 * domains to a staging file in the data folder, then relaunches its own executable with the runas
 * verb and a command-line switch. The elevated instance handles that switch in ModeBaris, which
 * merges the block into hosts or strips it and reports the outcome as an exit code.
 * JalankanAdminAsync turns that code into a message. Catatan appends timestamped lines to a
 * size-capped log that both instances use.
 */
global using System.Diagnostics;

namespace BraroRio;

static class BlokirIklan
{
    public const string UrlDaftar = "https://shield.example/feed/iklan.txt.gz";
    const string NamaUntukHosts = "iklan-untuk-hosts.txt";
    const int UacDibatalkan = 1223;

    /// <summary>
    /// Local copy of the gzip feed, written by PerbaruiDaftarAsync and read by Muat at the next
    /// start.
    /// </summary>
    static string BerkasDaftar => Path.Combine(Penjaga.FolderData, "iklan.feed");
    static string BerkasIzin => Path.Combine(Penjaga.FolderData, "izin-iklan.txt");
    static string BerkasUntukHosts => Path.Combine(Penjaga.FolderData, NamaUntukHosts);

    /// <summary>
    /// Loaded when the class is first used; after that it is replaced only by an accepted download
    /// in PerbaruiDaftarAsync.
    /// </summary>
    public static Inti.DaftarIklan Daftar { get; private set; } = Muat();

    /// <summary>
    /// Uses the local file only if it parses and holds at least one entry; otherwise it falls back
    /// to the embedded "iklan.feed" resource. Any exception there yields the empty list, so the
    /// static initializer never throws.
    /// </summary>
    static Inti.DaftarIklan Muat()
    {
        try
        {
            if (File.Exists(BerkasDaftar))
            {
                using var berkas = File.OpenRead(BerkasDaftar);
                var daftar = Inti.DaftarIklan.DariGzip(berkas);
                if (daftar.Jumlah > 0) return daftar;
            }
        }
        catch (Exception e) { Catatan.Tulis($"daftar iklan lokal rusak: {e.Message}"); }
        try
        {
            using var bawaan = typeof(BlokirIklan).Assembly.GetManifestResourceStream("iklan.feed");
            return Inti.DaftarIklan.DariGzip(bawaan!);
        }
        catch (Exception) { return Inti.DaftarIklan.Kosong; }
    }

    public static async Task<bool> PerbaruiDaftarAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BraroRio/1.0");
            var data = await http.GetByteArrayAsync(UrlDaftar);
            var baru = Inti.DaftarIklan.DariGzip(new MemoryStream(data));
            // Refuses a download that is empty, that shrinks by more than a tenth (integer math),
            // or that has the same date as the current list. Example: with 50,000 current entries
            // the floor is 45,000, so a 44,999-entry feed is rejected.
            if (baru.Jumlah == 0 || baru.Jumlah < Daftar.Jumlah * 9 / 10
                || baru.Tanggal == Daftar.Tanggal) return false;
            Directory.CreateDirectory(Penjaga.FolderData);
            // The raw compressed bytes are stored, so Muat can parse them the same way as the
            // embedded resource.
            await File.WriteAllBytesAsync(BerkasDaftar, data);
            Daftar = baru;
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// With lempar false, a read error becomes "" and is treated as "no block present"; with true,
    /// the exception reaches the caller.
    /// </summary>
    static string BacaHosts(bool lempar = false)
    {
        try
        {
            // Latin1 maps each byte to one char, so bytes survive unchanged when Tulis writes the
            // text back in the same encoding.
            return File.Exists(Inti.Hosts.Jalur) ? File.ReadAllText(Inti.Hosts.Jalur, System.Text.Encoding.Latin1) : "";
        }
        catch (Exception) when (!lempar) { return ""; }
    }

    /// <summary>Sudah terpasang? Dan daftar apa yang tertulis di sana.</summary>
    public static (bool aktif, string? tanggal) Keadaan()
    {
        var isi = BacaHosts();
        return (Inti.Hosts.Aktif(isi), Inti.Hosts.TanggalDaftar(isi));
    }

    /// <summary>Tanggal di hosts beda 30 hari atau lebih dari daftar yang diperbarui.</summary>
    public static bool PerluDiperbarui(string? tanggalDiHosts)
        => tanggalDiHosts != null
            && DateTime.TryParse(tanggalDiHosts, out var di)
            && DateTime.TryParse(Daftar.Tanggal, out var baru)
            && (baru - di).TotalDays >= 30;

    /// <summary>
    /// Each line goes through NormalkanMasukan, lines it maps to null are dropped by OfType, and
    /// the rest are deduplicated and sorted. An unreadable file gives an empty list.
    /// </summary>
    public static List<string> Izin()
    {
        try
        {
            return File.Exists(BerkasIzin)
                ? File.ReadAllLines(BerkasIzin).Select(Inti.DaftarIklan.NormalkanMasukan).OfType<string>().Distinct().Order().ToList()
                : new List<string>();
        }
        catch (Exception) { return new List<string>(); }
    }

    public static void SimpanIzin(IEnumerable<string> izin)
    {
        Directory.CreateDirectory(Penjaga.FolderData);
        // Entries are stored as given and are normalized only when Izin reads them back.
        File.WriteAllLines(BerkasIzin, izin.Distinct().Order());
    }

    /// <summary>Tulis berkas berisi domain, lalu naikkan hak istimewa (UAC) untuk menyentuh hosts.</summary>
    public static async Task<string?> NyalakanAsync()
    {
        // A null return means success; every other result is a message for the user.
        if (Daftar.Jumlah == 0) return "Daftar iklan belum ada. Sambungkan internet lalu coba lagi.";
        Directory.CreateDirectory(Penjaga.FolderData);
        var izin = Izin();
        // The first line holds the list date after "# "; each later line holds one domain not on
        // the allow-list. The text is written as UTF-8 without a BOM.
        await File.WriteAllTextAsync(BerkasUntukHosts,
            $"# {Daftar.Tanggal}\n" + string.Join('\n', Daftar.Tanpa(izin)) + "\n",
            new System.Text.UTF8Encoding(false));
        // The path is quoted so that spaces in the data folder survive argument splitting in the
        // elevated instance.
        return await JalankanAdminAsync($"--tulis-hosts \"{BerkasUntukHosts}\"");
    }

    public static Task<string?> MatikanAsync() => JalankanAdminAsync("--lepas-hosts");

    /// <summary>
    /// The runas verb requires shell execute and brings up the UAC prompt. Exit code 0 maps to
    /// null, 3 to a corrupt list, and any other code (1 for bad arguments, 2 for an exception) to a
    /// hosts write failure.
    /// </summary>
    static async Task<string?> JalankanAdminAsync(string argumen)
    {
        try
        {
            using var proses = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, argumen)
            { UseShellExecute = true, Verb = "runas" });
            await proses!.WaitForExitAsync();
            // Only the switch is logged, not the staging path.
            Catatan.Tulis($"admin {argumen.Split(' ')[0]}: kode {proses.ExitCode}");
            return proses.ExitCode switch
            {
                0 => null,
                3 => "Daftar iklan rusak. Tekan \"Perbarui Defender dan daftar malware\" lalu coba lagi.",
                _ => "Berkas hosts tidak bisa ditulis (mungkin dikunci antivirus lain). Rincian di catatan.log.",
            };
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == UacDibatalkan)
        {
            return "Dibatalkan. Blokir iklan butuh izin admin: pilih \"Ya\" di kotak Windows yang muncul.";
        }
        catch (Exception e)
        {
            Catatan.Tulis($"admin gagal: {e}");
            return "Gagal: " + e.Message;
        }
    }

    /// <summary>Dipanggil oleh instance hak istimewa lewat Verb=runas. Tanpa jendela.</summary>
    public static int ModeBaris(string[] args)
    {
        try
        {
            // An unreadable hosts fails the mode (2) instead of being taken as empty.
            var isi = BacaHosts(lempar: true);
            // An empty args array throws here and ends in exit code 2.
            switch (args[0])
            {
                case "--cek-hosts":
                    // The exit code itself is the answer: 1 means the block is present, 0 means it
                    // is not.
                    return Inti.Hosts.Aktif(isi) ? 1 : 0;
                case "--lepas-hosts":
                    // Removing an absent block succeeds without touching hosts.
                    if (!Inti.Hosts.Aktif(isi)) return 0;
                    Tulis(Inti.Hosts.Lepas(isi));
                    Catatan.Tulis("hosts: blok iklan dilepas");
                    return 0;
                // A file with any other name, in any folder, is refused with 1; the name
                // comparison ignores case.
                case "--tulis-hosts":
                    // Hanya berkas bernama resmi.
                    if (args.Length < 2 || !string.Equals(Path.GetFileName(args[1]), NamaUntukHosts,
                        StringComparison.OrdinalIgnoreCase)) return 1;
                    var naskah = File.ReadAllLines(args[1]);
                    // Keeps at most ten ASCII digits and hyphens from the header, so the "# "
                    // prefix disappears.
                    var cap = new string((naskah.FirstOrDefault() ?? "").Where(
                        c => char.IsAsciiDigit(c) || c == '-').Take(10).ToArray());
                    // Skips the header line and keeps only lines that Sah accepts.
                    var domain = naskah.Skip(1).Where(Inti.DaftarIklan.Sah).ToList();
                    // Berkas tanpa satu pun domain sah = bukan daftar kita.
                    if (domain.Count == 0) return 3;
                    // Keaslian hosts dicatat sekali saat masih asli, supaya bisa dikembalikan permanen.
                    var cadangan = Inti.Hosts.Jalur + ".syvonex-cadangan";
                    // The copy is made only while hosts exists, carries no block and has no backup
                    // yet, so it always holds pre-block content.
                    if (!Inti.Hosts.Aktif(isi) && !File.Exists(cadangan)
                        && File.Exists(Inti.Hosts.Jalur)) File.Copy(Inti.Hosts.Jalur, cadangan);
                    Tulis(Inti.Hosts.Gabung(isi, domain, cap));
                    Catatan.Tulis($"hosts: blok iklan ditulis ({domain.Count} domain, daftar {cap})");
                    return 0;
                default:
                    return 1;
            }
        }
        catch (Exception e)
        {
            Catatan.Tulis("mode hosts gagal: " + e);
            return 2;
        }
    }

    /// <summary>
    /// The read-only flag is cleared first because File.Replace refuses a read-only destination. No
    /// backup copy is kept, and a missing hosts file is created by moving the new file into place.
    /// </summary>
    static void Tulis(string isi)
    {
        // Tulis dulu ke berkas baru, lalu tukar sekaligus.
        var jalur = Inti.Hosts.Jalur;
        var baru = jalur + ".syvonex-baru";
        File.WriteAllText(baru, isi, System.Text.Encoding.Latin1);
        if (File.Exists(jalur))
        {
            var atribut = File.GetAttributes(jalur);
            if (atribut.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(jalur, atribut & ~FileAttributes.ReadOnly);
            File.Replace(baru, jalur, null);
        }
        else
        {
            File.Move(baru, jalur);
        }
        try
        {
            // Flushes the DNS resolver cache so that changed entries apply; it waits at most ten
            // seconds and ignores failures.
            using var flush = Process.Start(new ProcessStartInfo("ipconfig", "/flushdns") { CreateNoWindow = true, UseShellExecute = false });
            flush?.WaitForExit(10000);
        }
        catch (Exception) { }
    }
}

static class Catatan
{
    static readonly string Berkas = Path.Combine(Penjaga.FolderData, "catatan.log");
    static readonly object Kunci = new();

    public static void Tulis(string pesan)
    {
        try
        {
            // The lock only serializes writers inside one process.
            lock (Kunci)
            {
                Directory.CreateDirectory(Penjaga.FolderData);
                // Once the log passes 200,000 bytes it is deleted and starts over rather than
                // being trimmed.
                if (File.Exists(Berkas) && new FileInfo(Berkas).Length > 200_000) File.Delete(Berkas);
                // Each line holds the local time, the first three components of Pembaru.Terpasang
                // and the message; any failure is swallowed so logging never throws.
                File.AppendAllText(Berkas, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Pembaru.Terpasang.ToString(3)}] {pesan}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }

    public static void PasangPenangkap()
    {
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the app;
        // it must run before any control is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Tulis("GALAT (UI): " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Tulis("GALAT FATAL: " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Tulis("GALAT (tugas): " + e.Exception);
            // Marking the exception as observed keeps it from escalating any further.
            e.SetObserved();
        };
        Application.ApplicationExit += (_, _) => Tulis("app keluar (ApplicationExit)");
    }
}
