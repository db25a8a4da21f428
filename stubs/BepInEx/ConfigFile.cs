// Stand-in for BepInEx.Configuration.ConfigFile: binds settings, writes them to a .cfg text file and reads them back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Config");

        private readonly object _sync = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no bound setting claims yet; they are written back on Save.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        // Above zero while the file is being read or a setting bound, so setting values then does not rewrite the file.
        private int _quiet;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Settings of type {typeof(T)} can't be written to a config file.", nameof(defaultValue));
            }
            lock (_sync)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new InvalidOperationException($"{configDefinition} is already bound as {existing.SettingType.Name}.");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries.Add(configDefinition, entry);
                if (_orphans.Remove(configDefinition, out string text))
                {
                    _quiet++;
                    try
                    {
                        entry.SetSerializedValue(text);
                    }
                    catch (Exception e) when (IsParseError(e))
                    {
                        Log.LogWarning($"{configDefinition} = {text} can't be read ({e.Message}); the default is used.");
                    }
                    finally
                    {
                        _quiet--;
                    }
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        // Reads the file and sets every bound setting found in it. A value that can't be read leaves its
        // setting unchanged; the other values are still applied, then a FormatException names the bad ones.
        public void Reload()
        {
            var problems = new List<string>();
            lock (_sync)
            {
                Dictionary<ConfigDefinition, string> values = ReadFile();
                _quiet++;
                try
                {
                    _orphans.Clear();
                    foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                    {
                        if (!_entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                        {
                            _orphans[pair.Key] = pair.Value;
                            continue;
                        }
                        if (pair.Value == entry.GetSerializedValue())
                        {
                            continue;
                        }
                        try
                        {
                            entry.SetSerializedValue(pair.Value);
                        }
                        catch (Exception e) when (IsParseError(e))
                        {
                            // In BepInEx a value that can't be parsed is logged and ignored inside
                            // SetSerializedValue, so its Reload never ends in this
                            // FormatException.
                            problems.Add($"{pair.Key} = {pair.Value} ({e.Message})");
                        }
                    }
                }
                finally
                {
                    _quiet--;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
            if (problems.Count > 0)
            {
                throw new FormatException($"{ConfigFilePath}: values that can't be read: {string.Join("; ", problems)}");
            }
        }

        public void Save()
        {
            lock (_sync)
            {
                var text = new StringWriter();
                if (_owner != null)
                {
                    text.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    text.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    text.WriteLine();
                }
                var all = _entries.Keys.Concat(_orphans.Keys);
                foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.WriteLine($"[{section.Key}]");
                    text.WriteLine();
                    foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            entry.WriteDescription(text);
                            text.WriteLine($"{definition.Key} = {entry.GetSerializedValue()}");
                        }
                        else
                        {
                            text.WriteLine($"{definition.Key} = {_orphans[definition]}");
                        }
                        text.WriteLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            // A handler that throws stops this call here, and the file is then not saved. BepInEx
            // calls each handler in its own try block, logs any exception and still saves.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            lock (_sync)
            {
                if (SaveOnConfigSet && _quiet == 0)
                {
                    Save();
                }
            }
        }

        private Dictionary<ConfigDefinition, string> ReadFile()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = null;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0 || section == null)
                {
                    continue;
                }
                try
                {
                    values[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
                catch (ArgumentException)
                {
                    // A line whose section or key could never be bound is skipped, as a comment would be.
                }
            }
            return values;
        }

        private static bool IsParseError(Exception e) => e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException;
    }
}
