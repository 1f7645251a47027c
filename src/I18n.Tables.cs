using System.Text.Json;
namespace SelectOR
{
    public static partial class I18n
    {
        /// <summary>The languages offered in the settings (code, name in that language).</summary>
        public static readonly (string, string)[] Languages =
        {
            ("en", "English"), ("es", "Español"), ("de", "Deutsch"), ("fr", "Français"), ("it", "Italiano"),
            ("pt-BR", "Português (Brasil)"), ("pt-PT", "Português (Portugal)"), ("pl", "Polski"),
            ("ru", "Русский"), ("ja", "日本語"), ("zh", "中文"),
        };

        // The English table is the embedded resource lang.en.json; the other languages load
        // lang.<code>.json on demand (Other). A missing table leaves the Spanish text.
        static I18n()
        {
            En = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using var s = typeof(I18n).Assembly.GetManifestResourceStream("lang.en.json");
                if (s != null)
                    foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new Dictionary<string, string>())
                        if (!string.IsNullOrEmpty(kv.Value)) En[kv.Key] = kv.Value;
            }
            catch { }
        }

        /// <summary>The language an explicit choice gives, the simulator's own language unknown.</summary>
        public static string Resolve(string chosen) => Resolve(chosen, null);
    }
}
