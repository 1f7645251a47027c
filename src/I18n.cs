using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace SelectOR
{
    /// <summary>
    /// Lightweight runtime localisation. The fixed UI strings are kept as Spanish
    /// (the developer's language) and translated to the player's language here;
    /// anything without a translation falls back to the English table and then to
    /// the Spanish original, so an incomplete table never breaks the UI. Language
    /// precedence: SELECTOR_LANG override → explicit choice → OpenRails language →
    /// system culture → English.
    /// </summary>
    public static partial class I18n
    {
        static Dictionary<string, string> _other;
        public static bool English;
        static string _lang;

        /// <summary>Normalised choice: en | es | de | fr | it | pt-BR | pt-PT | pl | ru | ja | zh.</summary>
        public static string Lang
        {
            get => _lang;
            // Clearing _other forces the next lookup to load the table of the new language;
            // English stays true for every language except Spanish.
            set { _lang = Normalize(value); English = _lang != "es"; _other = null; }
        }

        public static string Normalize(string code)
        {
            // Trimming, lowercasing and turning "_" into "-" let "pt_BR", " PT-br" and "pt-BR" all
            // match the same prefix.
            var c = (code ?? "").Trim().Replace('_', '-').ToLowerInvariant();
            if (c.StartsWith("es")) return "es";
            if (c.StartsWith("de")) return "de";
            if (c.StartsWith("fr")) return "fr";
            if (c.StartsWith("it")) return "it";
            if (c.StartsWith("pt-br")) return "pt-BR";
            // The pt-br test must come before this one, or Brazilian codes would become pt-PT.
            if (c.StartsWith("pt")) return "pt-PT";   // pt-PT or bare pt → reference Portuguese
            if (c.StartsWith("pl")) return "pl";
            if (c.StartsWith("ru")) return "ru";
            if (c.StartsWith("ja")) return "ja";
            if (c.StartsWith("zh")) return "zh";      // zh-Hans reference (simplified)
            return "en";
        }

        /// <summary>Resolve the effective language from explicit choice and OR.</summary>
        public static string Resolve(string chosen, string orLanguage)
        {
            // Test/launch override: SELECTOR_LANG=en|es|de|fr|it|pt|pl|ru|ja|zh
            var env = Environment.GetEnvironmentVariable("SELECTOR_LANG");
            // A non-empty environment value beats every other source, including an explicit
            // choice.
            if (!string.IsNullOrEmpty(env)) return Normalize(env);

            // "auto" and empty both mean no explicit choice, so the OpenRails language and then
            // the UI culture decide.
            if (!string.IsNullOrEmpty(chosen) && chosen != "auto") return Normalize(chosen);
            return Normalize(string.IsNullOrEmpty(orLanguage)
                ? CultureInfo.CurrentUICulture.Name
                : orLanguage);
        }

        /// <summary>Culture for formatting and parsing numbers, times, and dates —
        /// follows the shown language. This determines the decimal/digit-grouping
        /// separators: e.g. French uses a comma ("14,7 h", "1 234,5 m"). Unknown → en-GB.</summary>
        public static string CultureName => _lang switch
        {
            "es" => "es-ES",
            "de" => "de-DE",
            "fr" => "fr-FR",
            "it" => "it-IT",
            "pt-BR" => "pt-BR",
            "pt-PT" => "pt-PT",
            "pl" => "pl-PL",
            "ru" => "ru-RU",
            "ja" => "ja-JP",
            "zh" => "zh-CN",
            _ => "en-GB",
        };

        public static CultureInfo Culture
        {
            // If the culture is unavailable, numbers and dates fall back to invariant formatting
            // instead of throwing.
            get { try { return CultureInfo.GetCultureInfo(CultureName); } catch { return CultureInfo.InvariantCulture; } }
        }

        static Dictionary<string, string> Other
        {
            get
            {
                // Spanish is the source text and English comes from the built-in table, so neither
                // loads a resource; the getter returns null for them, and T only reads it for
                // other languages.
                if (_other != null || _lang == "es" || _lang == "en") return _other;
                var d = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    using var s = typeof(I18n).Assembly
                        .GetManifestResourceStream("lang." + _lang + ".json");
                    if (s != null)
                    {
                        var loaded = JsonSerializer
                            .Deserialize<Dictionary<string, string>>(s);
                        if (loaded != null)
                            foreach (var kv in loaded)
                                if (!string.IsNullOrEmpty(kv.Value))
                                    d[kv.Key] = kv.Value;
                    }
                }
                catch { /* no/bad table → English fallback */ }
                // The table is cached even when empty, so a missing or broken resource is looked
                // up only once per language; setting Lang clears the cache.
                _other = d;
                return d;
            }
        }

        static readonly Dictionary<string, string> En;

        /// <summary>Entry count of a shipped table (English = the built-in).</summary>
        public static int Count(string code)
        {
            // Spanish and English both report the built-in table's size.
            if (code == "es" || code == "en") return En.Count;
            try
            {
                using var s = typeof(I18n).Assembly
                    .GetManifestResourceStream("lang." + code + ".json");
                return s == null ? 0
                    : JsonSerializer.Deserialize<Dictionary<string, string>>(s)?.Count ?? 0;
            }
            catch { return 0; }
        }

        public static string T(string es)
        {
            if (string.IsNullOrEmpty(es) || _lang == "es") return es;
            // A translated entry wins; keys with empty values were dropped on load, so they fall
            // through to English and then to the Spanish key itself.
            if (_lang != "en" && Other is { } o && o.TryGetValue(es, out var x)) return x;
            return En.TryGetValue(es, out var s) ? s : es;   // fallback: Spanish
        }
    }
}
