// Pengganti peluncur program Windows untuk stubs/mulai.sh (dibundel dengan mkbundle sebagai "braro").
// Di Windows, BraroRio.exe adalah program sendiri dan installer yang diunduh dijalankan Windows. Di
// Mono, program harus berupa bundel supaya Environment.ProcessPath menunjuk program (relaunch
// "runas" blokir iklan), tetapi Mono menjalankan setiap .exe terkelola lewat executable yang sedang
// berjalan, yaitu bundel itu. Maka bundel ini membagi: bila argumen pertama berkas .exe, jalankan
// berkas itu (installer) dengan sisa argumennya; selain itu jalankan BraroRio.exe di sampingnya.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Peluncur
{
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0].EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(args[0]))
            return AppDomain.CurrentDomain.ExecuteAssembly(args[0], args.Skip(1).ToArray());
        var folder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        return AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(folder, "BraroRio.exe"), args);
    }
}
