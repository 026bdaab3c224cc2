using System.Text.Json;

namespace BraroRio
{
    /// <summary>Satu berkas yang diperiksa, untuk ditampilkan di riwayat.</summary>
    public sealed record Kejadian(DateTime Waktu, string Berkas, Inti.Tingkat Tingkat, string Keterangan, string? JalurKarantina = null);

    /// <summary>
    /// Penjaga: mengawasi folder Downloads, memeriksa setiap berkas baru dengan feed Syvonex (sidik)
    /// dan pemindai malware Windows (Defender), lalu mengkarantina yang cocok dengan malware yang dikenal.
    ///
    /// Program ini tak butuh izin tinggi: hanya membaca berkas yang diunduh dan memindahkan yang cocok.
    /// </summary>
    sealed class Penjaga : IDisposable
    {
        public const string UrlFeed = "https://pembaruan.example/feed/windows.txt.gz";

        private readonly FileSystemWatcher _pengawas;

        public event Action<Kejadian>? Ditemukan;

        public Inti.Feed Feed { get; private set; } = Inti.Feed.Kosong;
        public string FolderUnduhan { get; } = CariUnduhan();
        public List<Kejadian> Riwayat { get; } = [];

        public static string FolderData { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRio");
        public static string FolderKarantina { get; } = Path.Combine(FolderData, "karantina");
        static string BerkasFeed => Path.Combine(FolderData, "windows.feed");
        static string BerkasRiwayat => Path.Combine(FolderData, "riwayat.json");

        // Menemukan folder Downloads (termasuk bila lokasinya diubah)
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint jalur);

        public Penjaga()
        {
            // Creating the quarantine folder also creates FolderData, which the history and feed
            // writes rely on.
            Directory.CreateDirectory(FolderKarantina);
            MuatFeed();
            MuatRiwayat();

            // Event Created muncul saat file dibuat (sebelum selesai diunduh), jadi baru diperiksa
            // setelah ukurannya stabil. Peramban mengunduh sambil menulis .crdownload / .tmp;
            // saat disimpan, berkas dinamai ulang sehingga memicu Renamed.
            _pengawas = new FileSystemWatcher(FolderUnduhan)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024,  // tingkatkan dari default (sekitar 8K) agar tak menjatuhkan event unduhan masif
            };
            _pengawas.Created += (_, e) => Antre(e.FullPath);
            _pengawas.Renamed += (_, e) => Antre(e.FullPath);
            // Raising is enabled only after both handlers are attached and the feed and history
            // are loaded.
            _pengawas.EnableRaisingEvents = true;
        }

        /// <summary>Antre pemeriksaan di luar thread pengawas (pemindaian bisa menunggu hingga proses bebas).</summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _sedang =
            new(StringComparer.OrdinalIgnoreCase); // jalur yang SEDANG diperiksa (tak dipindai dobel)

        /// <summary>Jalur yang baru dipulihkan pengguna: kemunculannya di Unduhan tidak dikarantina lagi.</summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _dipulihkan =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Saving a download can fire Created and then Renamed for the same path; the second is
        /// dropped while the first check runs. Keys ignore case, as Windows paths do.
        /// </summary>
        private void Antre(string jalur)
        {
            if (Inti.Aturan.Abaikan(Path.GetFileName(jalur)) || _dipulihkan.TryRemove(jalur, out _) || !_sedang.TryAdd(jalur, 0)) return;
            // Runs off the watcher thread so its buffer keeps draining while a check waits up to
            // 30 minutes.
            _ = Task.Run(async () =>
            {
                try { await PeriksaAsync(jalur, tungguSelesai: true); }
                finally { _sedang.TryRemove(jalur, out _); }
            });
        }

        /// <summary>Periksa satu berkas. Tunggu selesai ditulis bila diminta (untuk berkas baru).</summary>
        public async Task<Kejadian?> PeriksaAsync(string jalur, bool tungguSelesai)
        {
            if (tungguSelesai && !await TungguSelesaiDitulisAsync(jalur)) return null;
            if (!File.Exists(jalur)) return null;

            var nama = Path.GetFileName(jalur);
            var sha = HitungSidik(jalur);
            // A null digest (file over 1 GiB or unreadable) skips the list and goes to Defender.
            // From Cari, null means no match; an empty name still means a listed hash.
            var keluarga = sha == null ? null : Feed.Cari(sha);

            Kejadian kejadian;
            if (keluarga != null)
            {
                // Sidik cocok dengan malware yang dikenal: karantina tanpa bertanya.
                var dipindah = Karantinakan(jalur, sha!, keluarga);
                kejadian = new Kejadian(DateTime.Now, nama, Inti.Tingkat.Bahaya,
                    $"Cocok dengan malware yang dikenal ({(keluarga == "" ? "tanpa nama" : keluarga)}). " +
                    (dipindah == null ? "Berkas tidak bisa dipindahkan; hapus sendiri." : "Dipindahkan ke karantina Syvonex."),
                    dipindah);
            }
            else
            {
                // The existence check comes after the scan because Defender may remove the file
                // itself; that case is still recorded.
                var vonis = await Defender.PindaiBerkasAsync(jalur);
                // Any verdict other than Bersih or Bahaya is shown as clean, with a note that
                // Defender was unavailable.
                kejadian = vonis switch
                {
                    Inti.Tingkat.Bersih => new Kejadian(DateTime.Now, nama, Inti.Tingkat.Bersih,
                        "Tidak cocok dengan daftar malware; Windows Defender tidak menemukan ancaman."),
                    Inti.Tingkat.Bahaya => new Kejadian(DateTime.Now, nama, Inti.Tingkat.Bahaya,
                        "Windows Defender menemukan ancaman dan menanganinya (lihat Keamanan Windows > Riwayat perlindungan)."),
                    _ => new Kejadian(DateTime.Now, nama, Inti.Tingkat.Bersih,
                        "Tidak cocok dengan daftar malware. (Pemindaian Defender tidak tersedia di PC ini.)"),
                };
                // Berkas hilang sendiri = pengguna memindahkan/menghapusnya; itu tindakan pengguna, bukan temuan.
                if (!File.Exists(jalur) && vonis != Inti.Tingkat.Bahaya) return null;
            }

            Catat(kejadian);
            return kejadian;
        }

        /// <summary>True bila ukurannya berhenti berubah dan berkas bisa dibuka (sudah ditulis penuh).</summary>
        private static async Task<bool> TungguSelesaiDitulisAsync(string jalur)
        {
            long ukuranLalu = -1;
            // 600 rounds of 3 s is 30 minutes. The first round never succeeds since ukuranLalu
            // starts at -1, so a file needs two equal sizes at least 6 s apart.
            for (int i = 0; i < 600; i++) // maksimum 30 menit
            {
                await Task.Delay(3000);
                if (!File.Exists(jalur)) return false;
                try
                {
                    var ukuran = new FileInfo(jalur).Length;
                    // Opening with FileShare.Read throws IOException while a writer still holds
                    // write access; that round leaves ukuranLalu unchanged.
                    using (File.Open(jalur, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                    if (ukuran == ukuranLalu) return true;
                    ukuranLalu = ukuran;
                }
                catch (IOException) { /* masih ditulis */ }
                catch (UnauthorizedAccessException) { return false; }
            }
            return false;
        }

        private static string? HitungSidik(string jalur)
        {
            try
            {
                // 1 GiB is 1,073,741,824 bytes; larger files get no digest.
                if (new FileInfo(jalur).Length > 1024L * 1024 * 1024) return null; // terlalu besar untuk diperiksa ringan
                using var baca = File.OpenRead(jalur);
                return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(baca));
            }
            catch (Exception) { return null; }
        }

        private string? Karantinakan(string jalur, string sha, string keluarga)
        {
            try
            {
                // The name has one-second resolution, so two same-named files quarantined in the
                // same second collide; File.Move then throws and null is returned.
                var simpan = Path.Combine(FolderKarantina, $"{DateTime.Now:yyyyMMdd-HHmmss}_{Path.GetFileName(jalur)}.karantina");
                File.Move(jalur, simpan);
                // Catat asal + sidiknya di sidecar `.karantina.json` agar berkas bisa dipulihkan ke tempat asalnya.
                File.WriteAllText(simpan + ".json", JsonSerializer.Serialize(new { asal = jalur, sha, keluarga, tanggal = DateTime.Now }));
                return simpan;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Pemulihan (tindakan pengguna): pindahkan balik dari karantina. Mengembalikan jalur pemulihan atau null.</summary>
        public static string? Pulihkan(string jalurKarantina)
        {
            try
            {
                var meta = JsonDocument.Parse(File.ReadAllText(jalurKarantina + ".json")).RootElement;
                var asal = meta.GetProperty("asal").GetString()!;
                // Bentrok = berkas lain memakai nama asal: pulihkan di samping, jangan timpa.
                if (File.Exists(asal))
                    asal = Path.Combine(Path.GetDirectoryName(asal)!, "dipulihkan_" + Path.GetFileName(asal));
                // If the "dipulihkan_" name is also taken, File.Move throws and null is returned.
                // Dicatat sebelum dipindah, supaya pengawas yang melihatnya muncul sudah tahu.
                _dipulihkan[asal] = 0;
                try { File.Move(jalurKarantina, asal); }
                catch (Exception) { _dipulihkan.TryRemove(asal, out _); throw; }
                // The sidecar is removed only after the move succeeded, so a failed restore can be
                // tried again.
                File.Delete(jalurKarantina + ".json");
                return asal;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Penghapusan permanen di karantina (tindakan pengguna, berkas+sidecar sekalian).</summary>
        public static bool HapusPermanen(string jalurKarantina)
        {
            try
            {
                // File.Delete does not throw for a missing file, so a missing sidecar still
                // returns true.
                File.Delete(jalurKarantina);
                File.Delete(jalurKarantina + ".json");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sidecars end in ".karantina.json" and are not listed.
        /// </summary>
        public static IEnumerable<string> IsiKarantina()
            => Directory.Exists(FolderKarantina)
                ? Directory.EnumerateFiles(FolderKarantina, "*.karantina")
                : Array.Empty<string>();

        private void Catat(Kejadian k)
        {
            // Checks run on separate tasks; the lock covers both the list and the history file
            // write.
            lock (Riwayat)
            {
                Riwayat.Insert(0, k);
                // Newest first; only the latest 200 are kept, in memory and on disk.
                if (Riwayat.Count > 200) Riwayat.RemoveRange(200, Riwayat.Count - 200);
                try { File.WriteAllText(BerkasRiwayat, JsonSerializer.Serialize(Riwayat)); } catch (Exception) { }
            }
            // Raised outside the lock, on the checking task's thread rather than the UI thread.
            Ditemukan?.Invoke(k);
        }

        private void MuatRiwayat()
        {
            // A missing or unreadable history file leaves the list empty.
            try { Riwayat.AddRange(JsonSerializer.Deserialize<List<Kejadian>>(File.ReadAllText(BerkasRiwayat)) ?? []); }
            catch (Exception) { }
        }

        private void MuatFeed()
        {
            try
            {
                // feed hasil pembaruan ditulis ke sini
                if (File.Exists(BerkasFeed))
                {
                    using var s = File.OpenRead(BerkasFeed);
                    Feed = Inti.Feed.DariGzip(s);
                }
            }
            catch (Exception) { }
            // Bawaan: feed tertanam sebagai resource assembly (jalan tanpa jaringan).
            if (Feed.Jumlah == 0)
            {
                // The embedded list is used when the saved file is missing, unreadable or empty.
                try
                {
                    using var s = typeof(Penjaga).Assembly.GetManifestResourceStream("windows.feed")!;
                    Feed = Inti.Feed.DariGzip(s);
                }
                catch (Exception) { }
            }
        }

        /// <summary>Unduh feed malware terbaru dari situs.
        /// Gagal senyap: tanpa jaringan daftar lama tetap dipakai; daftar yang tampak korup ditolak.</summary>
        public async Task<bool> PerbaruiFeedAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("BraroRio/1.0");
                var isi = await http.GetByteArrayAsync(UrlFeed);
                // Example for the check below: with 100,000 entries in use, a new list needs at
                // least 90,000. With an empty current list any non-empty one passes.
                var baru = Inti.Feed.DariGzip(new MemoryStream(isi));
                // Guard-rail integritas: daftar yang jumlahnya anjlok dibanding yang dipakai = korup → ditolak.
                if (baru.Jumlah == 0 || baru.Jumlah < Feed.Jumlah * 9 / 10) return false;
                // The raw gzip bytes are saved so MuatFeed can read them with DariGzip on the next
                // start.
                await File.WriteAllBytesAsync(BerkasFeed, isi);
                Feed = baru;
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string CariUnduhan()
        {
            try
            {
                // FOLDERID_Downloads
                if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, 0, out var p) == 0)
                {
                    // 0 means success; the string was allocated by the shell and must be freed
                    // with FreeCoTaskMem once copied.
                    var jalur = System.Runtime.InteropServices.Marshal.PtrToStringUni(p)!;
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p);
                    if (Directory.Exists(jalur)) return jalur;
                }
            }
            catch (Exception) { }
            // Used when the shell call fails or returns a folder that does not exist.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// Only the watcher is disposed; checks already queued keep running.
        /// </summary>
        public void Dispose() => _pengawas.Dispose();
    }
}
