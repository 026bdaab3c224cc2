using System.Text.Json;

namespace BraroRio.Inti;

/// <summary>Status Windows Defender untuk jendela dan balon: Pesan berisi baris-baris rincian.</summary>
public sealed record StatusDefender(Tingkat Tingkat, string Judul, string[] Pesan);

/// <summary>Aturan penjaga yang tak menyentuh berkas atau proses, sehingga bisa diuji sendiri.</summary>
public static class Aturan
{
    /// <summary>Definisi ancaman yang lebih tua dari ini (hari) dianggap usang.</summary>
    public const int UsiaDefinisiMaks = 7;

    /// <summary>Kode keluar MpCmdRun bila pemindaian menemukan ancaman.</summary>
    private const int AncamanDitemukan = 2;

    private static readonly StatusDefender TakTersedia = new(Tingkat.Mencurigakan,
        "Windows Defender tidak tersedia",
        ["Status Windows Defender tidak bisa dibaca di PC ini.", "Folder Unduhan tetap diperiksa dengan daftar malware."]);

    /// <summary>Berkas yang masih diunduh peramban (.crdownload / .tmp) belum diperiksa.</summary>
    public static bool Abaikan(string nama) =>
        nama.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase)
        || nama.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tafsir keluaran Get-MpComputerStatus (JSON); null atau rusak = Defender tak tersedia.</summary>
    public static StatusDefender TafsirStatus(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return TakTersedia;
        try
        {
            using var dok = JsonDocument.Parse(json!);
            var s = dok.RootElement;
            var mati = new List<string>();
            if (!s.GetProperty("AMServiceEnabled").GetBoolean()) mati.Add("Layanan antimalware mati.");
            if (!s.GetProperty("AntivirusEnabled").GetBoolean()) mati.Add("Antivirus mati.");
            if (!s.GetProperty("RealTimeProtectionEnabled").GetBoolean()) mati.Add("Perlindungan waktu nyata mati.");
            var usia = s.GetProperty("AntivirusSignatureAge").GetInt32();
            List<string> rincian =
            [
                Hari("Definisi ancaman diperbarui", usia),
                Hari("Pindai cepat terakhir", s.GetProperty("QuickScanAge").GetInt32()),
            ];
            if (s.TryGetProperty("AMRunningMode", out var mode) && mode.ValueKind == JsonValueKind.String)
                rincian.Add($"Mode: {mode.GetString()}.");

            if (mati.Count > 0)
                return new(Tingkat.Bahaya, "Perlindungan Windows Defender mati", [.. mati, "Nyalakan lagi di Keamanan Windows.", .. rincian]);
            if (usia > UsiaDefinisiMaks)
                return new(Tingkat.Mencurigakan, "Definisi ancaman sudah lama",
                    ["Tekan \"Perbarui Defender dan daftar malware\".", .. rincian]);
            return new(Tingkat.Bersih, "Windows Defender aktif", [.. rincian]);
        }
        catch (Exception) { return TakTersedia; }
    }

    /// <summary>Kode keluar MpCmdRun: 0 bersih, 2 ancaman ditemukan, selain itu tak diketahui (null).</summary>
    public static Tingkat? TafsirPindai(int kode) => kode switch
    {
        0 => Tingkat.Bersih,
        AncamanDitemukan => Tingkat.Bahaya,
        _ => null,
    };

    // Defender melaporkan 65535 hari untuk yang belum pernah terjadi.
    private static string Hari(string apa, int hari) => hari switch
    {
        >= 65535 => $"{apa}: belum pernah.",
        0 => $"{apa}: hari ini.",
        _ => $"{apa}: {hari} hari lalu.",
    };
}
