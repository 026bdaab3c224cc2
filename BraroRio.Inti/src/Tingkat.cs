namespace BraroRio.Inti;

/// <summary>Tingkat temuan atau status: dipakai riwayat, warna tampilan dan balon peringatan.</summary>
public enum Tingkat
{
    Bersih,
    Mencurigakan,
    Bahaya,
}
