using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// Atribut [GeneratedRegex] untuk net48, yang tak punya generator sumbernya: metode parsial di
    /// bawah mengisi tiap pola dengan Regex tersimpan dari pola atributnya.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern) : Attribute
    {
        public string Pattern { get; } = pattern;
    }
}

namespace BraroRio.Inti
{
    internal static class PolaRegex
    {
        /// <summary>Regex dari pola [GeneratedRegex] pada metode bernama itu.</summary>
        public static Regex Dari(Type jenis, string metode) =>
            new(jenis.GetMethod(metode, BindingFlags.NonPublic | BindingFlags.Static)!
                .GetCustomAttribute<GeneratedRegexAttribute>()!.Pattern, RegexOptions.Compiled);
    }

    public sealed partial class DaftarIklan
    {
        private static Regex? _polaDomain, _polaTanggal;
        private static partial Regex PolaDomain() => _polaDomain ??= PolaRegex.Dari(typeof(DaftarIklan), nameof(PolaDomain));
        private static partial Regex PolaTanggal() => _polaTanggal ??= PolaRegex.Dari(typeof(DaftarIklan), nameof(PolaTanggal));
    }

    public static partial class Hosts
    {
        private static Regex? _polaTanggal;
        private static partial Regex PolaTanggal() => _polaTanggal ??= PolaRegex.Dari(typeof(Hosts), nameof(PolaTanggal));
    }
}
