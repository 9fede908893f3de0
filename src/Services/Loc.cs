/*
 * Keeps one process-wide table of texts, keyed by language code and then by text key, and looks
 * keys up for the current code with an English fallback. Register merges per-area tables into it.
 * Init picks the code from the saved preference or the UI culture. Set switches, saves and
 * notifies through the single instance so bindings re-read the indexer. Both accept only
 * registered codes, so Register must run first.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui.Storage;

namespace DorlaZo.Mobile.Services
{
    public sealed partial class Loc : INotifyPropertyChanged
    {
        public static readonly (string Code, string Name)[] Languages =
        {
            ("en", "English"),
            ("zh",  "中文"),
            ("de",  "Deutsch"),
            ("pt",  "Português"),
            ("ru",  "Русский"),
            ("es",  "Español"),
            ("hi",  "हिन्दी"),
            ("ar",  "العربية"),
            ("fa",  "فارسی"),
            ("ur",  "اردو"),
            ("vi",  "Tiếng Việt"),
            ("ka",  "ქართული"),
        };

        private const string StorageKey = "mt4_locale";

        private static string _code = "en";

        /// <summary>
        /// The outer lookup ignores the case of language codes. The inner maps built by Register
        /// compare keys case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Catalogue =
            new(System.StringComparer.OrdinalIgnoreCase);

        public static Loc Instance { get; } = new();

        private Loc() { }

        public event PropertyChangedEventHandler PropertyChanged;

        public static string Code => _code;

        public static void Init()
        {
            var saved = Preferences.Default.Get(StorageKey, "");
            // A saved code counts only if that language is registered.
            if (!string.IsNullOrEmpty(saved) && Catalogue.ContainsKey(saved))
            {
                _code = saved;
                return;
            }

            // For example, a German UI culture gives "de", which is used if a "de" table exists,
            // otherwise "en".
            var sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            _code = Catalogue.ContainsKey(sys) ? sys : "en";
        }

        public static void Set(string code)
        {
            if (!Catalogue.ContainsKey(code) || code == _code)
                return;

            _code = code;
            Preferences.Default.Set(StorageKey, code);
            // An empty property name tells bindings that every property changed, so all indexer
            // bindings refresh.
            Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(string.Empty));
            Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(nameof(Language)));
        }

        public string Language => _code;

        public string this[string key] => T(key);

        public static string T(string key, params (string Name, string Value)[] args)
        {
            if (!Catalogue.TryGetValue(_code, out var map) || !map.TryGetValue(key, out var text))
            {
                // Falls back to English, then to the key itself. An "en" table must be registered
                // whenever this line runs.
                if (!Catalogue["en"].TryGetValue(key, out text))
                    return key;
            }

            foreach (var (name, value) in args)
                text = text.Replace("{" + name + "}", value);

            return text;
        }

        public static void Register(Dictionary<string, Dictionary<string, string>> areaCatalogue)
        {
            foreach (var pair in areaCatalogue)
            {
                // An unseen language gets a copy. For a known language, later entries overwrite
                // same-named keys.
                if (!Catalogue.TryGetValue(pair.Key, out var target))
                {
                    Catalogue[pair.Key] = new Dictionary<string, string>(pair.Value);
                    continue;
                }

                foreach (var entry in pair.Value)
                    target[entry.Key] = entry.Value;
            }
        }
    }
}
