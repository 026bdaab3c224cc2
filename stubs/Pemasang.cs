// Pengganti installer BraroRio (BraroRio-Setup-{versi}.exe) yang disajikan situs tiruan
// (stubs/situs.py mengompilasinya dengan mcs). Tidak memasang apa pun: hanya mencatat bahwa ia
// dijalankan, dan apakah dengan /S (senyap), di ~/.local/share/BraroRio/pemasang-tiruan.log.
using System;
using System.IO;

static class Pemasang
{
    static void Main(string[] args)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRio");
        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, "pemasang-tiruan.log"),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} installer dijalankan {(Array.IndexOf(args, "/S") >= 0 ? "senyap (/S)" : "tanpa /S")}: {string.Join(" ", args)}\n");
    }
}
