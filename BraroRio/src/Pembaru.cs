using BraroRio.Inti;
using System.Text.Json;

namespace BraroRio
{
    // Pemasang pembaruan: baca versi-windows.json dari situs, bandingkan versi,
    // unduh installer, verifikasi SHA-256, jalankan. Installer HANYA dijalankan bila sidik cocok.
    static class Pembaru
    {
        /// <summary>Situs asal. Untuk uji, UjiAsal (dari argumen --uji-pembaruan) menggantikannya.</summary>
        static string Asal => UjiAsal ?? "https://pembaruan.example";
        /// <summary>
        /// Set once at startup from --uji-pembaruan with any trailing slash removed, so the paths
        /// appended to Asal get a single slash.
        /// </summary>
        public static string? UjiAsal { get; set; }
        public static Version Terpasang { get; } = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

        /// <summary>
        /// Returns null both when the installed version is current and on any failure, so callers
        /// cannot tell the two apart.
        /// </summary>
        public static async Task<InfoVersi?> CekAsync()
        {
            try
            {
                using var http = Http(TimeSpan.FromSeconds(30));
                // cache-bust: tanpa ini pengecekan bisa terus melihat berkas versi lama dari cache.
                var info = Pembaruan.Urai(await http.GetStringAsync($"{Asal}/unduh/versi-windows.json?t={DateTime.UtcNow.Ticks}"), Asal);
                return Pembaruan.LebihBaru(info, Terpasang) ? info : null;
            }
            catch (Exception) { return null; } // tak ada jaringan / format salah -> diamkan
        }

        /// <summary>Unduh + verifikasi + jalankan. Kemajuan dikirim 0..100. Mengembalikan pesan
        /// gagal, atau null bila installer dijalankan.</summary>
        public static async Task<string?> PasangAsync(InfoVersi info, IProgress<int>? kemajuan = null)
        {
            // File.Create below truncates any leftover file of the same name from an earlier
            // attempt at this version.
            var tujuan = Path.Combine(Path.GetTempPath(), $"BraroRio-Setup-{info.Versi}.exe");
            try
            {
                using (var http = Http(TimeSpan.FromMinutes(15)))
                using (var jawab = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    jawab.EnsureSuccessStatusCode();
                    // Without a Content-Length header total stays 0 and no progress is reported at
                    // all.
                    var total = jawab.Content.Headers.ContentLength ?? 0;
                    using var masuk = await jawab.Content.ReadAsStreamAsync();
                    using var keluar = File.Create(tujuan);
                    var buf = new byte[81920];
                    long dapat = 0; int n;
                    while ((n = await masuk.ReadAsync(buf)) > 0)
                    {
                        await keluar.WriteAsync(buf.AsMemory(0, n));
                        dapat += n;
                        // Example: 40960 of 81920 bytes reports 50.
                        if (total > 0) kemajuan?.Report((int)(dapat * 100 / total));
                    }
                }
                string sidik;
                using (var baca = File.OpenRead(tujuan))
                {
                    // The digest is lowercase hex and the comparison below is ordinal, so it
                    // matches only a lowercase info.Sha256.
                    sidik = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(baca));
                }
                if (sidik != info.Sha256)
                {
                    File.Delete(tujuan);
                    return "Unduhan pembaruan tidak cocok dengan sidik resminya (rusak atau tertukar), jadi TIDAK dipasang. Coba lagi nanti.";
                }
                // /S = pemasangan senyap.
                Process.Start(new ProcessStartInfo(tujuan, "/S") { UseShellExecute = true });
                return null;
            }
            catch (Exception ex)
            {
                // Removes a partial or rejected download; the inner catch keeps a delete failure
                // from replacing the original error message.
                try { File.Delete(tujuan); } catch (Exception) { }
                return $"Pembaruan gagal diunduh: {ex.Message}";
            }
        }

        /// <summary>Rapikan installer lama yang ditinggal dari pembaruan sebelumnya
        /// (berkas &quot;BraroRio-Setup-*.exe&quot; di folder sementara) yang boleh dihapus.</summary>
        public static void BersihkanSisa()
        {
            try
            {
                foreach (var berkas in Directory.EnumerateFiles(Path.GetTempPath(), "BraroRio-Setup-*.exe"))
                {
                    if (Pembaruan.SisaBolehDihapus(Path.GetFileName(berkas), Terpasang))
                    {
                        try { File.Delete(berkas); Catatan.Tulis($"hapus sisa installer: {Path.GetFileName(berkas)}"); }
                        catch (Exception) { } // masih terkunci: coba lagi lain kali
                    }
                }
            }
            catch (Exception) { } // %TEMP% tak terbaca: lewati, bersihkan berikutnya
        }

        /// <summary>
        /// Each caller disposes its own client and sets its own timeout.
        /// </summary>
        static HttpClient Http(TimeSpan batas)
        {
            var h = new HttpClient { Timeout = batas };
            h.DefaultRequestHeaders.UserAgent.ParseAdd($"BraroRio/{Terpasang}");
            return h;
        }
    }
}
