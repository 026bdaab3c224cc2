using System.Text;
using System.Text.RegularExpressions;

namespace BraroRio.Inti;

/// <summary>
/// Menaruh blok domain di dalam berkas hosts secara terbatas: melepas blok lama (jika
/// ada) dan mengembalikan teksnya - yang karenanya dapat diuji tanpa menyentuh berkas
/// apa pun.
/// </summary>
public static partial class Hosts
{
    /// <summary>
    /// Penanda awal blok; awalannya dipindai untuk mengenali dan melepas blok.
    /// </summary>
    public const string Awal = "# >>> BraroRio - blokir iklan. Jangan diubah; matikan lewat app BraroRio.";
    public const string Akhir = "# <<< BraroRio";
    private const string AwalPrefiks = "# >>> BraroRio";
    private const string BarisDaftar = "# daftar ";
    public const int NamaPerBaris = 9;

    public static string Jalur => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    public static bool Aktif(string isi) => CariAwal(isi) >= 0;

    public static string? TanggalDaftar(string isi)
    {
        var awal = CariAwal(isi);
        if (awal < 0) return null;
        // The date is taken only from the list line after the marker, never from any other date in
        // the file.
        var daftar = isi.IndexOf("\n" + BarisDaftar, awal, StringComparison.Ordinal);
        if (daftar < 0) return null;
        var m = PolaTanggal().Match(isi, daftar, AkhirBaris(isi, daftar + 1) - daftar);
        return m.Success ? m.Value : null;
    }

    /// <summary>Teks hosts tanpa blok BraroRio, termasuk blok yang terpotong.</summary>
    public static string Lepas(string isi)
    {
        // Searching again from the start after each cut removes every block, including duplicates;
        // each pass shortens the text, so the loop ends.
        for (var awal = CariAwal(isi); awal >= 0; awal = CariAwal(isi))
        {
            var akhir = isi.IndexOf("\n" + Akhir, awal, StringComparison.Ordinal);
            int berhenti;
            if (akhir >= 0)
            {
                // Removal runs through the newline of the end marker, so the text after the block
                // keeps its own first line intact.
                berhenti = AkhirBaris(isi, akhir + 1);
            }
            else
            {
                // Blok terpotong (tanpa penanda akhir): buang baris awal beserta baris
                // daftar dan baris 0.0.0.0 yang langsung menyusul.
                berhenti = AkhirBaris(isi, awal);
                while (berhenti < isi.Length && (isi.AsSpan(berhenti).StartsWith("0.0.0.0 ") || isi.AsSpan(berhenti).StartsWith(BarisDaftar)))
                    berhenti = AkhirBaris(isi, berhenti);
            }
            isi = isi[..awal] + isi[berhenti..];
        }
        return isi;
    }

    /// <summary>Teks baru (isi di luar blok tak disentuh).</summary>
    public static string Gabung(string isi, IEnumerable<string> domain, string tanggal)
    {
        var bersih = Lepas(isi);
        var keluaran = new StringBuilder(bersih, bersih.Length + 2_500_000);
        // Without a line break here the start marker would be glued onto the user's last line and
        // would not be found at a line start later.
        if (bersih.Length > 0 && !bersih.EndsWith('\n')) keluaran.Append("\r\n");
        keluaran.Append(Awal).Append("\r\n");
        keluaran.Append(BarisDaftar).Append(tanggal).Append(" - sumber: StevenBlack/hosts (MIT), OISD small (GPL-3.0)\r\n");
        var rombongan = new List<string>(NamaPerBaris);
        foreach (var d in domain)
        {
            // Domains are checked again, so a caller that skips Sah cannot write an invalid name
            // into hosts.
            if (!DaftarIklan.Sah(d)) continue;
            rombongan.Add(d);
            if (rombongan.Count == NamaPerBaris)
            {
                keluaran.Append("0.0.0.0 ").AppendJoin(' ', rombongan).Append("\r\n");
                rombongan.Clear();
            }
        }
        // The last batch holds the remaining 1 to 8 names; for example, 20 domains give two lines
        // of 9 and one line of 2.
        if (rombongan.Count > 0) keluaran.Append("0.0.0.0 ").AppendJoin(' ', rombongan).Append("\r\n");
        keluaran.Append(Akhir).Append("\r\n");
        return keluaran.ToString();
    }

    private static int CariAwal(string isi)
    {
        for (var i = isi.IndexOf(AwalPrefiks, StringComparison.Ordinal); i >= 0;
             i = isi.IndexOf(AwalPrefiks, i + 1, StringComparison.Ordinal))
        {
            // A marker counts only at the start of a line, optionally after a leading byte order
            // mark, so the same text inside a user comment is not taken as a block.
            if (i == 0 || isi[i - 1] == '\n' || (i == 1 && isi[0] == '\uFEFF')) return i;
        }
        return -1;
    }

    private static int AkhirBaris(string isi, int i)
    {
        var nl = isi.IndexOf('\n', i);
        return nl < 0 ? isi.Length : nl + 1;
    }

    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}")]
    private static partial Regex PolaTanggal();
}
