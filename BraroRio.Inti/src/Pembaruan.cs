using System.Text.Json;

namespace BraroRio.Inti;

/// <summary>Versi yang ditawarkan situs: installer di Url, dengan SHA-256 huruf kecil.</summary>
public sealed record InfoVersi(Version Versi, string Url, string Sha256);

/// <summary>Aturan pembaruan sendiri, tanpa jaringan dan berkas (diuji terpisah dari Pembaru).</summary>
public static class Pembaruan
{
    private const string AwalanSisa = "BraroRio-Setup-";

    /// <summary>
    /// Urai unduh/versi-windows.json: {"versi": "1.2.0", "url": "/unduh/…exe", "sha256": "…"}.
    /// Url relatif diselesaikan terhadap asal. Masukan rusak melempar pengecualian.
    /// </summary>
    public static InfoVersi Urai(string json, string asal)
    {
        using var dok = JsonDocument.Parse(json);
        var akar = dok.RootElement;
        var versi = Version.Parse(akar.GetProperty("versi").GetString()!);
        var url = new Uri(new Uri(asal.TrimEnd('/') + "/"), akar.GetProperty("url").GetString()!);
        var sha = akar.GetProperty("sha256").GetString()!.ToLowerInvariant();
        if (!Feed.SidikSah(sha)) throw new FormatException("sha256 bukan SHA-256: " + sha);
        return new InfoVersi(versi, url.AbsoluteUri, sha);
    }

    public static bool LebihBaru(InfoVersi info, Version terpasang) => info.Versi > terpasang;

    /// <summary>Hanya installer "BraroRio-Setup-{versi}.exe" yang versinya tidak lebih baru dari yang terpasang.</summary>
    public static bool SisaBolehDihapus(string nama, Version terpasang)
    {
        if (!nama.StartsWith(AwalanSisa, StringComparison.OrdinalIgnoreCase)
            || !nama.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        return Version.TryParse(nama[AwalanSisa.Length..^4], out var versi) && versi <= terpasang;
    }
}
