using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace LanleRel.ChestKit.Data;

/// <summary>
/// The labels our patches put in the game's UI, in the language the game
/// has selected.
///
/// English is embedded in the assembly and is the fallback: a language
/// without a file, or a text missing from one, shows the English text.
/// Language files are checked against English when they load: unknown keys,
/// missing texts and placeholders that don't fit are logged.
/// </summary>
internal sealed class Translations
{
    /// <summary>
    /// Group 1 is the argument index. "{0}", "{1:N2}" and "{2,5}" all match.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)[^{}]*\}", RegexOptions.Compiled);
    private const string English = "English";

    private readonly Dictionary<string, string> _english;
    private readonly string[] _folders;
    private readonly string _modName;

    /// <summary>
    /// The game's type is only touched inside this separate method, so a failure to resolve it
    /// surfaces at the call inside GameLanguage's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string ReadGameLanguage() =>
        Localization.instance == null ? English : Localization.instance.GetSelectedLanguage();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ListenForLanguageChange() =>
        Localization.OnLanguageChange += () => _gameLanguage = null;

    /// <summary>
    /// These two are shared by every instance. The handler is subscribed at most once, while
    /// _language and _selected are per instance.
    /// </summary>
    private static string _gameLanguage;
    private static bool _listening;
    private string _language;
    private Dictionary<string, string> _selected;

    /// <param name="englishResource">The embedded English file, e.g. "Plugin.English.json".</param>
    public Translations(Assembly assembly, string englishResource)
    {
        _modName = assembly.GetName().Name;

        // A missing or unreadable English resource is logged and leaves an empty table. Get then
        // returns keys as they are.
        _english = Load(() =>
        {
            using Stream resource = assembly.GetManifestResourceStream(englishResource)
                ?? throw new FileNotFoundException($"Embedded resource {englishResource} not found");
            using StreamReader reader = new(resource);
            return reader.ReadToEnd();
        }, englishResource) ?? new Dictionary<string, string>();

        // language files named <Name>.<Language>.json are looked for in the
        // Translations/ folder next to the dll first, then next to the dll.
        string folder = Path.GetDirectoryName(assembly.Location) ?? "";
        _folders = new[] { Path.Combine(folder, "Translations"), folder };
    }

    public string Get(string key)
    {
        string language = GameLanguage();
        // The file is read only when the language changes. A file added later isn't seen until the
        // language changes again.
        if (language != _language)
        {
            _language = language;
            _selected = language == English ? null : LoadLanguage(language);
        }

        if (_selected != null && _selected.TryGetValue(key, out string text))
            return text;

        // The last fallback is the key itself.
        return _english.TryGetValue(key, out string fallback) ? fallback : key;
    }

    public IReadOnlyDictionary<string, string> EnglishTexts => _english;

    /// <summary>
    /// A label from the game's own localization, or the fallback when the
    /// game has no translation for the token.
    /// </summary>
    public static string Game(string token, string fallback)
    {
        try
        {
            string text = Localize(token);
            // A result that is empty, equal to the token, or starting with '[' counts as
            // untranslated.
            return string.IsNullOrEmpty(text) || text == token || text.StartsWith("[") ? fallback : text;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Localize(string token) =>
        Localization.instance == null ? token : Localization.instance.Localize(token);

    private Dictionary<string, string> LoadLanguage(string language)
    {
        foreach (string folder in _folders)
        {
            string path = Path.Combine(folder, $"{_modName}.{language}.json");
            if (!File.Exists(path))
                continue;

            Dictionary<string, string> texts = Load(() => File.ReadAllText(path), path);
            if (texts != null)
                Check(texts, Path.GetFileName(path));

            // The first file found ends the search even when it can't be parsed. Null then leaves
            // _selected empty, and English is shown.
            return texts;
        }

        return null;
    }

    private void Check(Dictionary<string, string> texts, string file)
    {
        List<string> broken = new();
        List<string> unknown = new();
        List<string> missing = new();

        foreach (KeyValuePair<string, string> pair in texts)
        {
            if (!_english.TryGetValue(pair.Key, out string english))
                unknown.Add(pair.Key);
            else if (!Fits(english, pair.Value))
                broken.Add(pair.Key);
        }

        // Removing broken keys makes Get show English for them. They are left out of "missing"
        // because they are already reported.
        foreach (string key in broken)
            texts.Remove(key);
        foreach (string key in _english.Keys)
            if (!texts.ContainsKey(key) && !broken.Contains(key))
                missing.Add(key);

        if (broken.Count > 0)
            ChestKitCore.Logger?.LogWarning(
                $"{file}: placeholders don't match English, showing English for: {string.Join(", ", broken)}");
        if (unknown.Count > 0)
            ChestKitCore.Logger?.LogWarning(
                $"{file}: unknown keys (renamed or misspelled?): {string.Join(", ", unknown)}");
        if (missing.Count > 0)
            ChestKitCore.Logger?.LogInfo($"{file}: {missing.Count} texts not translated, shown in English: {string.Join(", ", missing)}");
    }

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
    /// A translation using a placeholder English doesn't have would throw
    /// the next time the text is formatted.
    /// </summary>
    public static bool Fits(string english, string translated)
    {
        // placeholders is the highest index plus one. English "{0} of {2}" gives 3 arguments, and
        // a translation using {1} is still rejected because English lacks it.
        int placeholders = 0;
        HashSet<int> known = new();
        foreach (Match match in Placeholder.Matches(english))
        {
            int index = int.Parse(match.Groups[1].Value);
            known.Add(index);
            placeholders = Math.Max(placeholders, index + 1);
        }

        foreach (Match match in Placeholder.Matches(translated))
            if (!known.Contains(int.Parse(match.Groups[1].Value)))
                return false;

        try
        {
            object[] arguments = new object[placeholders];
            for (int i = 0; i < placeholders; i++)
                arguments[i] = string.Empty;
            // Formatting with empty strings catches malformed braces, such as a lone "{", which
            // the regex doesn't see.
            string.Format(translated, arguments);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string GameLanguage()
    {
        if (_gameLanguage != null)
            return _gameLanguage;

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
            // English is cached like a real answer, so later calls don't try again.
            _gameLanguage = English;
        }
        return _gameLanguage;
    }
}
