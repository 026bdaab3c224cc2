using System.IO.Pipes;
using BraroRio.Inti;

namespace BraroRio
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Mode baris perintah untuk berkas hosts pemblokir iklan.
            if (args.Length > 0 && (args[0] == "--tulis-hosts" || args[0] == "--lepas-hosts" || args[0] == "--cek-hosts"))
                Environment.Exit(BlokirIklan.ModeBaris(args));

            // Satu salinan: mutex bernama lokal.
            using var tunggal = new Mutex(true, "Local\\BraroRio", out bool utama);
            // The hosts modes above exit before this point, so they work while the tray app is
            // open. "Local\" scopes the mutex to the current session.
            if (!utama)
            {
                Sinyal.Kirim(); // aplikasi sudah berjalan; beri tahu salinan itu, lalu keluar
                return;
            }

            ApplicationConfiguration.Initialize();
            Catatan.PasangPenangkap();
            Catatan.Tulis("mulai: " + string.Join(' ', args));
            var i = Array.IndexOf(args, "--uji-pembaruan");
            // The site must directly follow the flag; without it UjiAsal stays unset.
            if (i >= 0 && i + 1 < args.Length) Pembaru.UjiAsal = args[i + 1].TrimEnd('/');
            Application.Run(new Baki(!args.Contains("--latar"), i >= 0));
        }
    }
}
