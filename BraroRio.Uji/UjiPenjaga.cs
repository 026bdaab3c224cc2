// Uji ini memakai folder data pengguna (Penjaga.FolderData ikut HOME): jalankan dengan HOME
// sementara seperti perintah uji di README. Uji berurutan karena berbagi folder kerja dan HOME.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroRio.Uji;

/// <summary>
/// Each test gets a fresh Penjaga and a private temp folder for the files it checks. Dispose
/// releases the Penjaga before deleting that folder.
/// </summary>
public sealed class UjiPenjaga : IDisposable
{
    /// <summary>
    /// The standard antivirus test string. The tests expect the malware list to match it with the
    /// family name EICAR-Test-File.
    /// </summary>
    internal const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uji-" + Guid.NewGuid())).FullName;
    private readonly Penjaga _penjaga;

    public UjiPenjaga()
    {
        // Penjaga mengawasi HOME/Downloads; folder itu harus ada.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        _penjaga = new Penjaga();
    }

    public void Dispose()
    {
        _penjaga.Dispose();
        Directory.Delete(_folder, true);
    }

    private string Tulis(string nama, string isi)
    {
        var jalur = Path.Combine(_folder, nama);
        File.WriteAllText(jalur, isi);
        return jalur;
    }

    [Fact]
    public async Task BerkasTercantumDikarantinakanDanDicatat()
    {
        var jalur = Tulis("eicar.com", Eicar);

        // A listed file is expected to be moved into quarantine with a .json record beside it that
        // names the original file. It should also become Riwayat[0] and be saved to riwayat.json.
        var k = await _penjaga.PeriksaAsync(jalur, tungguSelesai: false);

        Assert.Equal(Tingkat.Bahaya, k!.Tingkat);
        Assert.Contains("EICAR-Test-File", k.Keterangan);
        Assert.False(File.Exists(jalur));
        Assert.Contains(k.JalurKarantina, Penjaga.IsiKarantina());
        Assert.Contains("eicar.com", File.ReadAllText(k.JalurKarantina + ".json"));
        Assert.Same(k, _penjaga.Riwayat[0]);
        Assert.Contains("eicar.com", File.ReadAllText(Path.Combine(Penjaga.FolderData, "riwayat.json")));
    }

    [Fact]
    public async Task BerkasTakTercantumBersihTanpaDefender()
    {
        var jalur = Tulis("biasa.txt", "halo");

        // An unlisted file is expected to stay in place and be marked Bersih, with a note that
        // Defender is not available.
        var k = await _penjaga.PeriksaAsync(jalur, tungguSelesai: false);

        Assert.Equal(Tingkat.Bersih, k!.Tingkat);
        Assert.Contains("tidak tersedia", k.Keterangan);
        Assert.True(File.Exists(jalur));
        Assert.Same(k, _penjaga.Riwayat[0]);
    }

    [Fact]
    public async Task KarantinaDipulihkanDanDihapusPermanen()
    {
        var asal = Tulis("pulih.com", Eicar);
        // Two listed files are quarantined, one to restore and one to delete.
        var dipulihkan = (await _penjaga.PeriksaAsync(asal, false))!.JalurKarantina!;
        var dihapus = (await _penjaga.PeriksaAsync(Tulis("hapus.com", Eicar), false))!.JalurKarantina!;
        // Nama asal sudah dipakai berkas lain: pulihkan di sampingnya, jangan timpa.
        File.WriteAllText(asal, "berkas lain");

        // The original path is now taken, so the restore is expected to use a "dipulihkan_" name
        // and leave the other file untouched. It also removes the .json record, which makes a
        // second restore return null.
        Assert.Equal(Path.Combine(_folder, "dipulihkan_pulih.com"), Penjaga.Pulihkan(dipulihkan));
        Assert.Equal(Eicar, File.ReadAllText(Path.Combine(_folder, "dipulihkan_pulih.com")));
        Assert.Equal("berkas lain", File.ReadAllText(asal));
        Assert.False(File.Exists(dipulihkan + ".json"));
        Assert.Null(Penjaga.Pulihkan(dipulihkan));

        // Permanent deletion must remove both the file and its record and drop the entry from
        // IsiKarantina.
        Assert.True(Penjaga.HapusPermanen(dihapus));
        Assert.False(File.Exists(dihapus) || File.Exists(dihapus + ".json"));
        Assert.DoesNotContain(dihapus, Penjaga.IsiKarantina());
    }
}
