/*
 * Exercises the command-line hosts modes of BlokirIklan inside a throwaway temp folder. The
 * constructor makes that folder the process-wide current directory and seeds Hosts.Jalur with a
 * one-line hosts file. Each test then writes list files beside it and checks exit codes and file
 * contents. Dispose restores the directory and deletes the folder; because the current directory
 * is shared by the whole process, this relies on the assembly-wide setting that turns off parallel
 * tests.
 */
namespace BraroRio.Uji;

/// <summary>Mode baris hosts, di folder kerja sementara (di bawah Mono Hosts.Jalur relatif).</summary>
public sealed class UjiBlokirIklan : IDisposable
{
    private const string Asli = "127.0.0.1 localhost\n";
    /// <summary>
    /// Captured before the constructor changes it, so Dispose can put the current directory back.
    /// </summary>
    private readonly string _semula = Environment.CurrentDirectory;
    private readonly string _kerja = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uji-" + Guid.NewGuid())).FullName;

    public UjiBlokirIklan()
    {
        Environment.CurrentDirectory = _kerja;
        // Hosts.Jalur can include folders, and they must exist before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(Hosts.Jalur)!);
        File.WriteAllText(Hosts.Jalur, Asli);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _semula;
        Directory.Delete(_kerja, true);
    }

    private string Daftar(string nama, string isi)
    {
        var jalur = Path.Combine(_kerja, nama);
        File.WriteAllText(jalur, isi);
        return jalur;
    }

    [Fact]
    public void TulisCekLepasHosts()
    {
        // The first comment line carries the list date, and the spaced line is not a domain name,
        // so the test expects it to be left out of hosts.
        var daftar = Daftar("iklan-untuk-hosts.txt", "# 2026-11-01 dan lain-lain\nads.example.com\nbukan domain\n");

        Assert.Equal(0, BlokirIklan.ModeBaris(["--tulis-hosts", daftar]));
        var isi = File.ReadAllText(Hosts.Jalur);
        Assert.StartsWith(Asli, isi);
        Assert.Contains("0.0.0.0 ads.example.com\r\n", isi);
        Assert.DoesNotContain("bukan domain", isi);
        // Keadaan is expected to report the block as present, with the date taken from the list's
        // comment line.
        Assert.Equal((true, "2026-11-01"), BlokirIklan.Keadaan());
        // --cek-hosts returns 1 while the block is in hosts and 0 once it has been removed, as the
        // end of this test checks.
        Assert.Equal(1, BlokirIklan.ModeBaris(["--cek-hosts"]));

        // Ditulis lagi: cadangan tetap salinan asli.
        Assert.Equal(0, BlokirIklan.ModeBaris(["--tulis-hosts", daftar]));
        // A second write must not replace the backup with the already-blocked file, so the backup
        // still equals Asli.
        Assert.Equal(Asli, File.ReadAllText(Hosts.Jalur + ".syvonex-cadangan"));

        Assert.Equal(0, BlokirIklan.ModeBaris(["--lepas-hosts"]));
        Assert.Equal(Asli, File.ReadAllText(Hosts.Jalur));
        Assert.Equal(0, BlokirIklan.ModeBaris(["--cek-hosts"]));
    }

    [Fact]
    public void BerkasDaftarDitolak()
    {
        // Exit code 1 is expected for a list not named iklan-untuk-hosts.txt and for a missing
        // path. Exit code 3 is expected for a correctly named list whose only entry, localhost, is
        // not usable. None of these cases may change hosts.
        Assert.Equal(1, BlokirIklan.ModeBaris(["--tulis-hosts", Daftar("lain.txt", "# 2026-11-01\nads.example.com\n")]));
        Assert.Equal(3, BlokirIklan.ModeBaris(["--tulis-hosts", Daftar("iklan-untuk-hosts.txt", "# 2026-11-01\nlocalhost\n")]));
        Assert.Equal(1, BlokirIklan.ModeBaris(["--tulis-hosts"]));
        Assert.Equal(Asli, File.ReadAllText(Hosts.Jalur));
    }

    [Fact]
    public void HostsTerkunciGagalTanpaMengubahnya()
    {
        var daftar = Daftar("iklan-untuk-hosts.txt", "# 2026-11-01\nads.example.com\n");
        Assert.Equal(0, BlokirIklan.ModeBaris(["--tulis-hosts", daftar]));
        var isi = File.ReadAllText(Hosts.Jalur);

        // FileShare.None locks hosts, so both modes are expected to fail with exit code 2 and
        // leave its content exactly as it was.
        using (new FileStream(Hosts.Jalur, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Equal(2, BlokirIklan.ModeBaris(["--lepas-hosts"]));
            Assert.Equal(2, BlokirIklan.ModeBaris(["--tulis-hosts", daftar]));
        }
        Assert.Equal(isi, File.ReadAllText(Hosts.Jalur));
    }
}
