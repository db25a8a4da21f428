using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace LanleRel.ChestKit.Data
{
    /// <summary>
    /// Translations for one mod: the texts it shows the player.
    /// </summary>
    /// <remarks>
    /// <para>
    /// English is built in, and the game's own language comes from files beside
    /// the mod or in its Translations folder. Text that's missing, or doesn't fit,
    /// shows in English, and a whole file that can't be read is logged and ignored.
    /// </para>
    /// <para>
    /// A replacement's <c>{0}</c> placeholders must be ones English has. What fits is
    /// <c>string.Format</c> with what English has, checked when the file is read:
    /// one that doesn't fit is logged and not used.
    /// </para>
    /// </remarks>
    internal sealed class Translations
    {
        private const string English = "English";

        /// <summary>
        /// Shared by every instance. Null means the language is read again on the next Get.
        /// </summary>
        private static string _gameLanguage;
        /// <summary>
        /// Subscribes once per process, however many instances exist.
        /// </summary>
        private static bool _listening;

        private readonly Dictionary<string, string> _english;
        private readonly string[] _folders;
        private readonly string _modName;

        private string _language;
        /// <summary>
        /// Null when English is selected or no file was found or readable. Get then falls back to
        /// English.
        /// </summary>
        private Dictionary<string, string> _selected;

        /// <summary>
        /// Reads the built-in English texts; the game's language is looked up
        /// when a text is first asked for.
        /// </summary>
        public Translations(Assembly assembly, string englishResource)
        {
            _modName = assembly.GetName().Name;

            _english = Load(() =>
            {
                using (Stream stream = assembly.GetManifestResourceStream(englishResource))
                {
                    if (stream == null) throw new FileNotFoundException("Embedded resource " + englishResource + " not found");
                    using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
                }
            }, englishResource) ?? new Dictionary<string, string>();

            string here = Path.GetDirectoryName(assembly.Location) ?? "";
            // The Translations folder is searched before the mod's own folder.
            _folders = new[] { Path.Combine(here, "Translations"), here };
        }

        public string Get(string key)
        {
            string language = GameLanguage();
            // Files are loaded only when the language changes, so a missing or broken file isn't
            // retried on every call.
            if (language != _language)
            {
                _language = language;
                _selected = language == English ? null : LoadLanguage(language);
            }

            // Lookup order is the selected language, then English, then the key itself.
            return _selected != null && _selected.TryGetValue(key, out string text)
                ? text
                : _english.TryGetValue(key, out text) ? text : key;
        }

        /// <summary>
        /// Every English text, e.g. to write the file a translator starts from.
        /// </summary>
        public IReadOnlyDictionary<string, string> EnglishTexts => _english;

        /// <summary>
        /// A string the game itself has already translated, or
        /// <paramref name="fallback"/>.
        /// </summary>
        public static string Game(string token, string fallback)
        {
            try
            {
                // A missing key comes back as "[token]", and a file that isn't loaded
                // gives back the token itself.
                string text = Localize(token);
                // Any text starting with '[' is treated as missing.
                return string.IsNullOrEmpty(text) || text == token || text.StartsWith("[") ? fallback : text;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Whether a translation can be filled in with what English fills in.
        /// </summary>
        public static bool Fits(string english, string translated)
        {
            int needed = 0;
            var wanted = new HashSet<int>();
            foreach (Match match in Placeholder.Matches(english))
            {
                int index = int.Parse(match.Groups[1].Value);
                wanted.Add(index);
                // English "{0} of {2}" gives needed = 3, so Format gets three fillers.
                needed = Math.Max(needed, index + 1);
            }

            foreach (Match match in Placeholder.Matches(translated))
            {
                // Using fewer placeholders than English fits. A placeholder index English lacks
                // does not.
                if (!wanted.Contains(int.Parse(match.Groups[1].Value))) return false;
            }

            try
            {
                var filler = new object[needed];
                for (int i = 0; i < needed; i++) filler[i] = string.Empty;
                // Throws FormatException on unbalanced braces or a malformed placeholder such as
                // "{0".
                string.Format(translated, filler);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// The game's own language - choosing another at its language screen
        /// shows the file for it at once.
        /// </summary>
        /// <remarks>
        /// The game's types are only touched in methods that aren't inlined, so
        /// failing to reach them is caught here and English is used.
        /// </remarks>
        private static string GameLanguage()
        {
            if (_gameLanguage != null) return _gameLanguage;

            try
            {
                _gameLanguage = ReadGameLanguage();
                if (!_listening)
                {
                    _listening = true;
                    ListenForLanguageChange();
                }
            }
            catch (Exception)
            {
                // Cached, so a failing lookup isn't repeated on every Get.
                _gameLanguage = English;
            }

            return _gameLanguage;
        }

        /// <summary>
        /// Keeping the game's type out of GameLanguage means a load failure surfaces at this call,
        /// inside the try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadGameLanguage()
        {
            // The result is cached even when the game's localization doesn't exist yet. Only a
            // language change clears it.
            return Localization.instance == null ? English : Localization.instance.GetSelectedLanguage();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ListenForLanguageChange()
        {
            Localization.OnLanguageChange += () => _gameLanguage = null;
        }

        /// <summary>
        /// The game's translation of a token, or the token itself when the game
        /// has none loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Localize(string token)
        {
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        private Dictionary<string, string> LoadLanguage(string language)
        {
            // For German this looks for "<mod name>.German.json".
            string file = _modName + "." + language + ".json";
            foreach (string folder in _folders)
            {
                string path = Path.Combine(folder, file);
                if (!File.Exists(path)) continue;

                Dictionary<string, string> texts = Load(() => File.ReadAllText(path), path);
                // Check removes entries that don't fit from texts itself.
                if (texts != null) Check(texts, Path.GetFileName(path));

                // The first file found is the one used, even if it can't be read.
                return texts;
            }

            return null;
        }

        private void Check(Dictionary<string, string> texts, string file)
        {
            var replaced = new List<string>();
            var unknown = new List<string>();
            var missing = new List<string>();
            foreach (KeyValuePair<string, string> pair in texts)
            {
                if (!_english.TryGetValue(pair.Key, out string english)) unknown.Add(pair.Key);
                else if (!Fits(english, pair.Value)) replaced.Add(pair.Key);
            }

            // Removed after the loop because changing a dictionary while enumerating it throws.
            foreach (string key in replaced) texts.Remove(key);

            foreach (string key in _english.Keys)
            {
                // Replaced keys are already logged, so they aren't also counted as missing.
                if (!texts.ContainsKey(key) && !replaced.Contains(key)) missing.Add(key);
            }

            if (replaced.Count > 0)
                ChestKitCore.Logger?.LogWarning($"{file}: placeholders don't match English, showing English for: {string.Join(", ", replaced)}");

            if (unknown.Count > 0)
                ChestKitCore.Logger?.LogWarning($"{file}: unknown keys (renamed or misspelled?): {string.Join(", ", unknown)}");

            if (missing.Count > 0)
                ChestKitCore.Logger?.LogInfo($"{file}: {missing.Count} texts not translated, shown in English: {string.Join(", ", missing)}");
        }

        /// <summary>
        /// Returns null on any read or parse failure. Callers treat that the same as having no
        /// file.
        /// </summary>
        private static Dictionary<string, string> Load(Func<string> read, string source)
        {
            try
            {
                return FlatJson.Parse(read());
            }
            catch (Exception ex)
            {
                ChestKitCore.Logger?.LogWarning($"Couldn't read translations from {source}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Matches "{0}", "{0:N0}" and "{1,5}". Group 1 is the argument index.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{(\d+)[^{}]*\}", RegexOptions.Compiled);
    }
}
