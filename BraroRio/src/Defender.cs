/*
 * Queries and drives the built-in Windows Defender through child processes: PowerShell's
 * Get-MpComputerStatus supplies compact JSON status, and MpCmdRun.exe runs scans and signature
 * updates. Every call goes through JalankanAsync, which runs the program hidden with its output
 * redirected under a time limit. Inti.Aturan turns the resulting exit codes or JSON into results.
 */
namespace BraroRio;

static class Defender
{
    static string MpCmdRun => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");

    public static async Task<Inti.StatusDefender> StatusAsync()
    {
        const string cmd =
            "Get-MpComputerStatus | Select-Object AMServiceEnabled,AntivirusEnabled," +
            "RealTimeProtectionEnabled,AntivirusSignatureAge,QuickScanAge,AMRunningMode | ConvertTo-Json -Compress";
        var (kode, keluaran) = await JalankanAsync("powershell.exe",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{cmd}\"", TimeSpan.FromSeconds(30));
        // A non-zero exit passes null, leaving TafsirStatus to handle the unavailable case.
        return Inti.Aturan.TafsirStatus(kode == 0 ? keluaran.Trim() : null);
    }

    /// <summary>Pindai satu berkas (pindai kustom). Null bila Defender tak tersedia.</summary>
    public static async Task<Inti.Tingkat?> PindaiBerkasAsync(string jalur)
    {
        // Null here lets callers tell "no Defender" apart from a scan outcome.
        if (!File.Exists(MpCmdRun)) return null;
        var (kode, _) = await JalankanAsync(MpCmdRun,
            $"-Scan -ScanType 3 -File \"{jalur}\"", TimeSpan.FromMinutes(5));
        return Inti.Aturan.TafsirPindai(kode);
    }

    public static async Task<Inti.Tingkat?> PindaiCepatAsync()
    {
        if (!File.Exists(MpCmdRun)) return null;
        var (kode, _) = await JalankanAsync(MpCmdRun, "-Scan -ScanType 1", TimeSpan.FromMinutes(60));
        return Inti.Aturan.TafsirPindai(kode);
    }

    /// <summary>Definisi ancaman diperbarui ke yang terbaru.</summary>
    public static async Task<bool> PerbaruiAsync()
    {
        if (!File.Exists(MpCmdRun)) return false;
        var (kode, _) = await JalankanAsync(MpCmdRun, "-SignatureUpdate", TimeSpan.FromMinutes(10));
        return kode == 0;
    }

    static async Task<(int kode, string keluaran)> JalankanAsync(string exe, string arg, TimeSpan batas)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, arg)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            // Both pipes are read before waiting, so the child cannot block on a full output
            // buffer; stderr is drained and discarded.
            var baca = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            using var tenggat = new CancellationTokenSource(batas);
            // When the time limit passes, the child process is killed, the wait throws and the
            // method returns (-1, "").
            using var bunuh = tenggat.Token.Register(() => { try { p.Kill(); } catch (Exception) { } });
            await p.WaitForExitAsync(tenggat.Token);
            // Any start failure also yields (-1, ""), which StatusAsync treats as unavailable.
            return (p.ExitCode, await baca);
        }
        catch (Exception) { return (-1, ""); }
    }
}
