using System.IO.Compression;

namespace BraroRio.Inti;

/// <summary>
/// Daftar sidik malware yang dikenal. Isi gzip-nya: satu SHA-256 huruf kecil per baris, boleh
/// diikuti spasi dan nama keluarganya; baris berawalan '#' adalah komentar.
/// </summary>
public sealed class Feed
{
    public static Feed Kosong { get; } = new(new Dictionary<string, string>());

    private readonly Dictionary<string, string> _keluarga;

    public int Jumlah => _keluarga.Count;

    private Feed(Dictionary<string, string> keluarga) => _keluarga = keluarga;

    public static Feed DariGzip(Stream gz)
    {
        using var baca = new StreamReader(new GZipStream(gz, CompressionMode.Decompress));
        var keluarga = new Dictionary<string, string>(StringComparer.Ordinal);
        string? baris;
        while ((baris = baca.ReadLine()) is not null)
        {
            baris = baris.Trim();
            if (baris.Length == 0 || baris.StartsWith('#')) continue;
            var bagian = baris.Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries);
            var sha = bagian[0].ToLowerInvariant();
            // Baris yang bukan SHA-256 dilewati, seperti domain tak sah di DaftarIklan.
            if (!SidikSah(sha)) continue;
            keluarga[sha] = bagian.Length > 1 ? bagian[1].Trim() : "";
        }
        return new Feed(keluarga);
    }

    /// <summary>64 digit heksa: bentuk SHA-256 di feed dan di berkas versi.</summary>
    internal static bool SidikSah(string sha) => sha.Length == 64 && sha.All(Uri.IsHexDigit);

    /// <summary>Nama keluarga ("" bila tercantum tanpa nama), atau null bila tidak tercantum.</summary>
    public string? Cari(string sha256) => _keluarga.TryGetValue(sha256.ToLowerInvariant(), out var nama) ? nama : null;
}
