/*
 * Parses a gzip-compressed blocklist into lowercase host names plus a date from its header, and
 * also validates and normalizes host names. DariGzip reads line by line, takes dates from '#'
 * lines and keeps each other cleaned line only if Sah accepts it. Sah and NormalkanMasukan share
 * one domain pattern, but only Sah adds length bounds, the protected suffixes and localhost names.
 * Tanpa filters the result against a user allow list with the same suffix matching.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace BraroRio.Inti;

public sealed partial class DaftarIklan
{
    public static DaftarIklan Kosong { get; } = new([], "?");

    public IReadOnlyList<string> Domain { get; }
    public string Tanggal { get; }
    public int Jumlah => Domain.Count;

    private DaftarIklan(List<string> domain, string tanggal)
    {
        Domain = domain;
        Tanggal = tanggal;
    }

    // Hanya nama inang ASCII yang lolos (IDN harus berbentuk Punycode), sehingga
    // huruf mirip dari abjad lain (mis. Kiril) ditolak.
    public static bool Sah(string d) =>
        d.Length is > 3 and <= 253
        && PolaDomain().IsMatch(d)
        && !CocokAkhiran(d, KecualikanAkhiran)
        && d is not ("localhost" or "localhost.localdomain" or "local");

    // Inang yang tak boleh diblokir walau tercantum di daftar sumber.
    private static readonly string[] KecualikanAkhiran =
    [
        "microsoft.com", "microsoftonline.com", "msn.com", "live.com", "live.net",
        "bing.com", "bing.net", "windows.com", "windows.net", "windowsupdate.com",
        "office.com", "office.net", "office365.com", "outlook.com", "skype.com",
        "xbox.com", "xboxlive.com", "msftncsi.com", "msedge.net", "azureedge.net",
        "s-microsoft.com", "microsoft.akadns.net", "onedrive.com", "sharepoint.com",
        "aka.ms", "microsoftstore.com", "msocsp.com",
    ];

    /// <summary>
    /// The reader owns the gzip stream and, by default, disposes it and the given stream when the
    /// method ends.
    /// </summary>
    public static DaftarIklan DariGzip(Stream gz)
    {
        using var baca = new StreamReader(new GZipStream(gz, CompressionMode.Decompress));
        var domain = new List<string>(80_000);
        var tanggal = "?";
        string? baris;
        while ((baris = baca.ReadLine()) is not null)
        {
            if (baris.StartsWith('#'))
            {
                var m = PolaTanggal().Match(baris);
                // Each matching header line overwrites the date, so the last one wins; with none,
                // the "?" placeholder also used by Kosong remains.
                if (m.Success) tanggal = m.Value;
                continue;
            }
            // Example: "*.Ads.Example.com." becomes "ads.example.com" before validation; lines
            // containing spaces, such as hosts-style entries, fail the pattern and are dropped.
            var d = baris.Trim().ToLowerInvariant().TrimEnd('.');
            if (d.StartsWith("*.", StringComparison.Ordinal)) d = d[2..];
            if (Sah(d)) domain.Add(d);
        }
        return new DaftarIklan(domain, tanggal);
    }

    /// <summary>Domain daftar yang tak tercakup izin pengguna — yang akan ditulis ke hosts.</summary>
    public IEnumerable<string> Tanpa(IReadOnlyCollection<string> izin) =>
        izin.Count == 0 ? Domain : Domain.Where(d => !CocokAkhiran(d, izin));

    // Masukan pengguna: skema, jalur, kueri dan porta dibuang; sah hanya bila
    // sisanya domain polos.
    public static string? NormalkanMasukan(string s)
    {
        s = s.Trim().ToLowerInvariant();
        var skema = s.IndexOf("://", StringComparison.Ordinal);
        if (skema >= 0) s = s[(skema + 3)..];
        s = s.Split('/', '?', '#', ':')[0].TrimEnd('.');
        return s.Length > 0 && PolaDomain().IsMatch(s) ? s : null;
    }

    /// <summary>
    /// The "." prefix makes "example.com" cover "ads.example.com" but not "badexample.com".
    /// </summary>
    private static bool CocokAkhiran(string d, IEnumerable<string> akhiran) =>
        akhiran.Any(a => d == a || d.EndsWith("." + a, StringComparison.Ordinal));

    [GeneratedRegex(@"^([a-z0-9_]([a-z0-9_-]{0,61}[a-z0-9_])?\.)+[a-z][a-z0-9-]{0,62}$")]
    private static partial Regex PolaDomain();

    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}")]
    private static partial Regex PolaTanggal();
}
