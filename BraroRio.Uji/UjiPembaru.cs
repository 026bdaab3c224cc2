/*
 * Runs Pembaru against an HttpListener on loopback. The constructor picks a free port, starts
 * serving and points Pembaru.UjiAsal at it, and Dispose clears UjiAsal and closes the listener.
 * The version file advertises 99.1.0 with a hash of 64 'a' characters, and every other path
 * returns a short text body, so a download can never match the advertised hash. Requested paths
 * are recorded for the test that waits on the UI.
 */
using System.Net;
using System.Windows.Forms;

namespace BraroRio.Uji;

/// <summary>Pembaruan sendiri terhadap situs kecil di loopback (lewat --uji-pembaruan, yaitu Pembaru.UjiAsal).</summary>
public sealed class UjiPembaru : IDisposable
{
    private readonly HttpListener _situs = new();
    private readonly string _asal;
    private readonly List<string> _diminta = new();

    public UjiPembaru()
    {
        // Port 0 lets the OS choose a free port. The TcpListener is stopped right away so
        // HttpListener can bind the same number.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        _asal = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        _situs.Prefixes.Add(_asal + "/");
        _situs.Start();
        // The serving loop runs in the background; its task is discarded, so its end is never
        // awaited.
        _ = Task.Run(Layani);
        Pembaru.UjiAsal = _asal;
    }

    public void Dispose()
    {
        Pembaru.UjiAsal = null;
        _situs.Close();
    }

    private async Task Layani()
    {
        while (_situs.IsListening)
        {
            var c = await _situs.GetContextAsync();
            // _diminta is read from the test thread through Diminta, so both sides take the same
            // lock.
            lock (_diminta) _diminta.Add(c.Request.Url!.AbsolutePath);
            var isi = System.Text.Encoding.UTF8.GetBytes(c.Request.Url!.AbsolutePath switch
            {
                "/unduh/versi-windows.json" =>
                    $"{{\"versi\": \"99.1.0\", \"url\": \"/unduh/BraroRio-Setup-99.1.0.exe\", \"sha256\": \"{new string('a', 64)}\"}}",
                _ => "bukan installer resmi",
            });
            // The length is set before writing, so the response is sent with a fixed
            // Content-Length.
            c.Response.ContentLength64 = isi.Length;
            await c.Response.OutputStream.WriteAsync(isi, 0, isi.Length);
            c.Response.Close();
        }
    }

    [Fact]
    public async Task VersiBaruDitemukanTapiSidikSalahDitolak()
    {
        var info = await Pembaru.CekAsync();

        Assert.Equal(new Version(99, 1, 0), info!.Versi);
        Assert.Equal(_asal + "/unduh/BraroRio-Setup-99.1.0.exe", info.Url);

        var kemajuan = new List<int>();
        // SinkronProgress records each report on the calling thread instead of posting it the way
        // Progress<T> does, so the list is complete when PasangAsync returns. Progress is expected
        // to reach 100 before the hash is rejected, and the download must be gone from temp.
        var gagal = await Pembaru.PasangAsync(info, new SinkronProgress(kemajuan));
        Assert.Contains("tidak cocok dengan sidik resminya", gagal);
        Assert.Equal(100, kemajuan.Last());
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "BraroRio-Setup-99.1.0.exe")));
    }

    [Fact]
    public void PembaruanLangsungMenungguCekDariJendela()
    {
        // Jendela yang dibuka saat mulai sudah memulai cek versi; pembaruan langsung tetap mengunduh.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        Baki? baki = null;
        // Baki needs its own STA thread running a message loop. IsBackground keeps a stuck loop
        // from holding the test process open.
        var ui = new Thread(() => Application.Run(baki = new Baki(tampilkan: true, perbaruiLangsung: true))) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        var installer = "/unduh/BraroRio-Setup-99.1.0.exe";
        // Polls up to 200 × 100 ms, about 20 seconds, for the installer request. That request
        // shows the direct update went ahead even though the window had already started a version
        // check.
        for (var i = 0; i < 200 && !Diminta(installer); i++) Thread.Sleep(100);
        Assert.True(Diminta(installer));
        // ExitThread has to run on the UI thread, so it is invoked through the first open form.
        Application.OpenForms[0].Invoke(new Action(baki!.ExitThread));
        Assert.True(ui.Join(5000));
    }

    private bool Diminta(string jalur) { lock (_diminta) return _diminta.Contains(jalur); }

    [Fact]
    public void SisaInstallerLamaDihapusYangBaruDisimpan()
    {
        // BersihkanSisa is expected to delete the 0.9.0 leftover and keep the 99.0.0 one, which
        // the test deletes itself afterwards.
        var lama = Path.Combine(Path.GetTempPath(), "BraroRio-Setup-0.9.0.exe");
        var baru = Path.Combine(Path.GetTempPath(), "BraroRio-Setup-99.0.0.exe");
        File.WriteAllText(lama, "");
        File.WriteAllText(baru, "");

        Pembaru.BersihkanSisa();

        Assert.False(File.Exists(lama));
        Assert.True(File.Exists(baru));
        File.Delete(baru);
    }

    /// <summary>
    /// Appends each reported value directly, without switching threads.
    /// </summary>
    private sealed class SinkronProgress(List<int> nilai) : IProgress<int>
    {
        public void Report(int value) => nilai.Add(value);
    }
}
