/*
 * Holds the dark UI palette, maps threat levels to colors and loads the app icon from an embedded
 * resource.
 */
namespace BraroRio;

static class Tampilan
{
    public static readonly Color Latar = Color.FromArgb(7, 18, 31);
    public static readonly Color Kartu = Color.FromArgb(14, 32, 51);
    public static readonly Color Kepala = Color.FromArgb(10, 30, 54);
    public static readonly Color Teks = Color.FromArgb(232, 241, 247);
    public static readonly Color Redup = Color.FromArgb(159, 179, 196);
    public static readonly Color Toska = Color.FromArgb(46, 230, 197);
    public static readonly Color Kuning = Color.FromArgb(255, 200, 97);
    public static readonly Color Merah = Color.FromArgb(255, 107, 107);

    /// <summary>
    /// Any level other than Bahaya or Mencurigakan, including unknown values, gets Toska.
    /// </summary>
    public static Color Warna(Inti.Tingkat t) => t switch
    {
        Inti.Tingkat.Bahaya => Merah,
        Inti.Tingkat.Mencurigakan => Kuning,
        _ => Toska,
    };

    public static Icon Ikon(int ukuran = 32)
    {
        try
        {
            using var s = typeof(Tampilan).Assembly
                .GetManifestResourceStream("shield.ico")!;
            // Picks the closest image size in the icon file; a missing resource or any other
            // failure falls back to the system shield icon.
            return new Icon(s, ukuran, ukuran);
        }
        catch (Exception) { return SystemIcons.Shield; }
    }
}
