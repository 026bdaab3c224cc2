/*
 * Unit tests for the rules that need no files or services outside the test: feed and ad-list
 * parsing from gzip, Defender status JSON and scan exit codes, version-file parsing, leftover
 * installer cleanup, and merging the block into hosts and removing it again. Every input is built
 * inline, and gzip inputs go through the Gzip helper, so each test shows the exact text being
 * parsed.
 */
using System.IO.Compression;
using System.Text;

namespace BraroRio.Uji;

/// <summary>Aturan inti: daftar malware, status dan pindai Defender, pembaruan, hosts, daftar iklan.</summary>
public sealed class UjiInti
{
    /// <summary>
    /// Compresses UTF-8 text into memory. Disposing the GZipStream first flushes the gzip trailer,
    /// and leaveOpen keeps m usable afterwards. Position = 0 lets DariGzip read from the start.
    /// </summary>
    private static MemoryStream Gzip(string teks)
    {
        var m = new MemoryStream();
        using (var gz = new GZipStream(m, CompressionMode.Compress, leaveOpen: true))
            gz.Write(Encoding.UTF8.GetBytes(teks), 0, Encoding.UTF8.GetByteCount(teks));
        m.Position = 0;
        return m;
    }

    [Fact]
    public void FeedMembacaSidikDanNamaKeluarga()
    {
        var a = new string('a', 64);
        var b = new string('b', 64);
        // Four lines: a comment that contains a valid-looking hash, a hash with a family name, an
        // uppercase hash without a name (lowercased on read), and a non-hash line that SidikSah
        // drops. So Jumlah is 2, and the 'c' hash is not found.
        var feed = Feed.DariGzip(Gzip($"# komentar {new string('c', 64)}\n{a} Trojan.Contoh\n{b.ToUpperInvariant()}\nbukan-sidik Nama\n"));

        Assert.Equal(2, feed.Jumlah);
        Assert.Equal("Trojan.Contoh", feed.Cari(a));
        Assert.Equal("", feed.Cari(b));
        Assert.Null(feed.Cari(new string('c', 64)));
    }

    [Fact]
    public void BerkasYangMasihDiunduhDiabaikan()
    {
        Assert.True(Aturan.Abaikan("setup.exe.crdownload"));
        // The suffix match ignores case, so .TMP also counts as still downloading.
        Assert.True(Aturan.Abaikan("~DF12.TMP"));
        Assert.False(Aturan.Abaikan("setup.exe"));
    }

    /// <summary>
    /// Rows: everything on with age 0 gives Bersih. Real-time protection off, or the service off,
    /// gives Bahaya. Everything on but age 30, which is above UsiaDefinisiMaks of 7, gives
    /// Mencurigakan.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, 0, Tingkat.Bersih)]
    [InlineData(true, true, false, 0, Tingkat.Bahaya)]
    [InlineData(false, true, true, 0, Tingkat.Bahaya)]
    [InlineData(true, true, true, 30, Tingkat.Mencurigakan)]
    public void StatusDefenderDitafsirkan(bool layanan, bool antivirus, bool waktuNyata, int usiaDefinisi, Tingkat tingkat)
    {
        // bool.ToString yields "True"/"False", so ToLower turns them into JSON literals.
        // QuickScanAge 65535 is the value Hari maps to "belum pernah", which every row expects to
        // find in Pesan.
        var json = $"{{\"AMServiceEnabled\":{layanan.ToString().ToLower()},\"AntivirusEnabled\":{antivirus.ToString().ToLower()}," +
                   $"\"RealTimeProtectionEnabled\":{waktuNyata.ToString().ToLower()},\"AntivirusSignatureAge\":{usiaDefinisi}," +
                   "\"QuickScanAge\":65535,\"AMRunningMode\":\"Normal\"}";
        var st = Aturan.TafsirStatus(json);

        Assert.Equal(tingkat, st.Tingkat);
        Assert.Contains("Pindai cepat terakhir: belum pernah.", st.Pesan);
    }

    /// <summary>
    /// Both null and non-JSON error text must fall back to TakTersedia, which is Mencurigakan
    /// rather than Bahaya.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("Get-MpComputerStatus : gagal")]
    public void StatusDefenderTakTerbacaBukanBahaya(string? keluaran)
    {
        var st = Aturan.TafsirStatus(keluaran);

        Assert.NotEqual(Tingkat.Bahaya, st.Tingkat);
        Assert.Contains("tidak tersedia", st.Judul);
    }

    [Fact]
    public void KodeKeluarPindaiDitafsirkan()
    {
        Assert.Equal(Tingkat.Bersih, Aturan.TafsirPindai(0));
        Assert.Equal(Tingkat.Bahaya, Aturan.TafsirPindai(2));
        // -1 is neither 0 nor 2, so TafsirPindai returns null.
        Assert.Null(Aturan.TafsirPindai(-1));
    }

    [Fact]
    public void BerkasVersiDiurai()
    {
        var sha = new string('A', 64);
        // The relative url is joined to the origin after a slash is added, and the uppercase hash
        // comes back lowercased.
        var info = Pembaruan.Urai($"{{\"versi\":\"1.2.0\",\"url\":\"/unduh/BraroRio-Setup-1.2.0.exe\",\"sha256\":\"{sha}\"}}", "https://pembaruan.example");

        Assert.Equal(new InfoVersi(new Version(1, 2, 0), "https://pembaruan.example/unduh/BraroRio-Setup-1.2.0.exe", sha.ToLowerInvariant()), info);
        Assert.True(Pembaruan.LebihBaru(info, new Version(1, 1, 9, 0)));
        Assert.False(Pembaruan.LebihBaru(info, new Version(1, 2, 0, 0)));
        // An absolute url replaces the origin entirely.
        Assert.Equal("https://cermin.example/x.exe",
            Pembaruan.Urai($"{{\"versi\":\"1.2.0\",\"url\":\"https://cermin.example/x.exe\",\"sha256\":\"{sha}\"}}", "https://pembaruan.example").Url);
        // A three-character hash fails SidikSah, and HTML fails JSON parsing; both are expected to
        // throw.
        Assert.ThrowsAny<Exception>(() => Pembaruan.Urai("{\"versi\":\"1.2.0\",\"url\":\"/x.exe\",\"sha256\":\"123\"}", "https://pembaruan.example"));
        Assert.ThrowsAny<Exception>(() => Pembaruan.Urai("<html>", "https://pembaruan.example"));
    }

    [Fact]
    public void HanyaSisaInstallerLamaBolehDihapus()
    {
        var terpasang = new Version(1, 2, 0, 0);
        Assert.True(Pembaruan.SisaBolehDihapus("BraroRio-Setup-1.1.0.exe", terpasang));
        Assert.True(Pembaruan.SisaBolehDihapus("BraroRio-Setup-1.2.0.exe", terpasang));
        Assert.False(Pembaruan.SisaBolehDihapus("BraroRio-Setup-1.3.0.exe", terpasang));
        Assert.False(Pembaruan.SisaBolehDihapus("BraroRio-Setup-baru.exe", terpasang));
        Assert.False(Pembaruan.SisaBolehDihapus("Lain-Setup-1.0.0.exe", terpasang));
    }

    [Fact]
    public void HostsDigabungDanDilepas()
    {
        const string milikPengguna = "127.0.0.1 localhost\r\n# catatan";
        // Ten valid domains, plus one name with a space that must not reach the output.
        var domain = Enumerable.Range(1, 10).Select(i => $"d{i}.example.com").Append("bukan domain");

        var isi = Hosts.Gabung(milikPengguna, domain, "2026-11-01");

        Assert.True(Hosts.Aktif(isi));
        Assert.Equal("2026-11-01", Hosts.TanggalDaftar(isi));
        // The user's text has no final newline, so CRLF is expected before the start marker.
        Assert.StartsWith(milikPengguna + "\r\n" + Hosts.Awal, isi);
        Assert.Contains("0.0.0.0 d1.example.com d2.example.com d3.example.com d4.example.com d5.example.com d6.example.com d7.example.com d8.example.com d9.example.com\r\n0.0.0.0 d10.example.com\r\n" + Hosts.Akhir, isi);
        Assert.DoesNotContain("bukan domain", isi);
        // Removal is expected to give back the user's text plus the CRLF that the merge added.
        Assert.Equal(milikPengguna + "\r\n", Hosts.Lepas(isi));
        // The start marker quoted inside a user comment line must not count as an active block.
        Assert.False(Hosts.Aktif("# kata pengguna: " + Hosts.Awal));
    }

    [Fact]
    public void BlokHostsTerpotongDilepas()
    {
        // Removes the end marker to mimic a truncated block, then adds a user line after it. Lepas
        // is expected to drop only the block and keep both user lines.
        var terpotong = Hosts.Gabung("127.0.0.1 localhost\n", ["a.example.com"], "2026-11-01").Replace(Hosts.Akhir + "\r\n", "")
                        + "10.0.0.1 nas\n";

        Assert.Equal("127.0.0.1 localhost\n10.0.0.1 nas\n", Hosts.Lepas(terpotong));
    }

    [Fact]
    public void DaftarIklanDibacaDanDisaring()
    {
        // Expected results: the date comes from the "# Tanggal:" line, case and the trailing dot
        // are normalised, the "*." prefix is stripped, and the protected vendor host, localhost,
        // the spaced name and the non-ASCII name are all dropped.
        var daftar = DaftarIklan.DariGzip(Gzip("# Daftar\n# Tanggal: 2026-11-01\nADS.Example.com.\n*.pelacak.example.net\nwww.microsoft.com\nlocalhost\nbukan domain\nиклама.example.com\n"));

        Assert.Equal("2026-11-01", daftar.Tanggal);
        Assert.Equal(["ads.example.com", "pelacak.example.net"], daftar.Domain);
        Assert.True(DaftarIklan.Sah("ads.example.com"));
        // login.live.com is rejected but notlive.com is accepted, so the protection must match
        // whole labels, not a bare text suffix.
        Assert.False(DaftarIklan.Sah("login.live.com"));
        Assert.True(DaftarIklan.Sah("notlive.com"));
    }

    [Fact]
    public void DaftarIklanTanpaDomainYangDiizinkan()
    {
        var daftar = DaftarIklan.DariGzip(Gzip("# 2026-11-01\nads.example.com\ncdn.ads.example.com\nbadads.example.com\niklan.example.net\n"));

        // Allowing ads.example.com also removes its subdomain cdn.ads.example.com. It does not
        // remove badads.example.com, which only shares trailing text.
        Assert.Equal(["badads.example.com", "iklan.example.net"], daftar.Tanpa([DaftarIklan.NormalkanMasukan("https://ads.example.com:8080/x")!]));
        // Normalisation is expected to trim and lowercase the input and drop the scheme, port,
        // path, query and fragment.
        Assert.Equal("ads.example.com", DaftarIklan.NormalkanMasukan(" HTTPS://Ads.Example.com:8080/x?y#z "));
        Assert.Null(DaftarIklan.NormalkanMasukan("not a domain"));
    }
}
