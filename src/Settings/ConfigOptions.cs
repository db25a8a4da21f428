/*
 * Binds BepInEx configuration entries and registers each one with a ServerSync `ConfigSync`, so
 * every setting carries a sync flag and a ConfigurationManager display order. `Initialize` must
 * run before any `Config` call; until then binding throws `InvalidOperationException`.
 * `ConfigInfo` bundles the arguments for one entry, so a setting can be declared once and bound
 * with a single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ServerSync;

// Creates BepInEx configuration entries and keeps server configuration responsibilities.
namespace LanleRel.TempestRite.Settings
{
    // Describes one configurable value. `Synchronized` says whether the server's value is
    // pushed to connected clients; `IsAdvanced` marks the entry as advanced in the settings window.
    internal sealed class ConfigInfo<T>(
        string group,
        string name,
        ConfigDescription description,
        T defaultValue,
        bool synchronized = true)
    {
        /// <summary>
        /// Convenience overload that wraps a plain description string in a `ConfigDescription` with
        /// no acceptable-value range or tags.
        /// </summary>
        internal ConfigInfo(string group, string name, string description, T defaultValue, bool synchronized = true)
            : this(group, name, new ConfigDescription(description), defaultValue, synchronized)
        {
        }
        internal string Group { get; } = group;
        internal string Name { get; } = name;
        internal ConfigDescription Description { get; } = description;
        internal T DefaultValue { get; } = defaultValue;
        internal bool Synchronized { get; } = synchronized;
        /// <summary>
        /// Not a constructor parameter, so it stays false unless set after construction.
        /// </summary>
        internal bool IsAdvanced { get; set; }
    }

    // Binds entries through the plugin's `ConfigSync`, so the server's values can be sent
    // to connected clients.
    internal static class ConfigOptions
    {
        private static ConfigFile? _configFile;
        private static ConfigSync? _configSync;

        /// <summary>
        /// Holds the next display order for each group.
        /// </summary>
        private static readonly Dictionary<string, int> NextOrder = new();

        internal static void Initialize(ConfigFile config, ConfigSync configSync)
        {
            _configFile = config;
            _configSync = configSync;
        }

        internal static ConfigEntry<T> Config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true, bool advanced = false)
        {
            // The first entry in a group gets 1000, the next 999, then 998, so entries are
            // numbered downward in the order they are bound.
            int order = NextOrder.TryGetValue(group, out int next) ? next : 1000;
            NextOrder[group] = order - 1;

            // Any existing tags are kept, with null treated as empty. An `IsAdvanced` of null
            // leaves the attribute unset rather than false.
            ConfigDescription extendedDescription =
                new ConfigDescription(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues,
                    (description.Tags ?? Array.Empty<object>())
                        .Append(new ConfigurationManagerAttributes { Order = order, IsAdvanced = advanced ? true : null })
                        .ToArray());
            ConfigEntry<T> configEntry = (_configFile ?? throw new InvalidOperationException(nameof(ConfigOptions) + " is not initialized.")).Bind(group, name, value, extendedDescription);

            SyncedConfigEntry<T> syncedConfigEntry = (_configSync ?? throw new InvalidOperationException(nameof(ConfigOptions) + " is not initialized.")).AddConfigEntry(configEntry);
            // Set after registration, so unsynced entries are still tracked by the `ConfigSync`
            // but keep their local value.
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }
        /// <summary>
        /// Always binds a non-advanced entry.
        /// </summary>
        internal static ConfigEntry<T> Config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) => Config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        internal static ConfigEntry<T> Config<T>(ConfigInfo<T> configInfo) => Config(configInfo.Group, configInfo.Name, configInfo.DefaultValue, configInfo.Description, configInfo.Synchronized, configInfo.IsAdvanced);
    }
}
