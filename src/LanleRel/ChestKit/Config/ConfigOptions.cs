using BepInEx.Configuration;
using ServerSync;
using System;
using System.Collections.Generic;
using System.Linq;
namespace LanleRel.ChestKit.Config
{
    /// <summary>
    /// Everything one setting needs, so it can be bound through Config(ConfigInfo). IsAdvanced can
    /// still be set after construction.
    /// </summary>
    internal sealed class ConfigInfo<T>
    {
        public string Group { get; }

        public string Name { get; }

        public ConfigDescription Description { get; }

        public T DefaultValue { get; }

        public bool Synchronized { get; }

        public bool IsAdvanced { get; set; }

        public ConfigInfo(string group, string name, string description, T defaultValue, bool synchronized = true)
            : this(group, name, new ConfigDescription(description), defaultValue, synchronized) { }

        public ConfigInfo(string group, string name, ConfigDescription description, T defaultValue, bool synchronized = true)
        {
            Group = group;
            Name = name;
            Description = description;
            DefaultValue = defaultValue;
            Synchronized = synchronized;
        }
    }

    /// <summary>
    /// Binds plugin settings to a <see cref="ConfigFile"/> and flags each one
    /// for server synchronization.
    ///
    /// A plugin must <see cref="Initialize"/> this with its own
    /// <c>BepInEx.ConfigFile</c> before anything is bound.
    /// </summary>
    internal static class ConfigOptions
    {
        private static ConfigFile _configFile;
        private static ConfigSync _configSync;

        /// <summary>
        /// Configuration Manager lists higher Order first. Each group counts down from 1000, so its
        /// settings appear in the order they were bound: 1000, 999, 998.
        /// </summary>
        private static readonly Dictionary<string, int> NextOrder = new();

        public static void Initialize(ConfigFile config, ConfigSync configSync)
        {
            _configFile = config;
            _configSync = configSync;
        }

        /// <summary>
        /// Binds a setting and registers it with the synchronization layer.
        /// </summary>
        /// <param name="group">The grouping used for Configuration Manager display order and the TOML file.</param>
        /// <param name="name">The setting name.</param>
        /// <param name="value">The default value.</param>
        /// <param name="description">Description, acceptable values or tags.</param>
        /// <param name="synchronizedSetting">True when the server's value overrides the client.</param>
        /// <param name="advanced">Hidden until Configuration Manager's advanced settings are switched on.</param>
        public static ConfigEntry<T> Config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true, bool advanced = false)
        {
            // Each group keeps its own counter, so every group starts again at 1000.
            int order = NextOrder.TryGetValue(group, out int next) ? next : 1000;
            NextOrder[group] = order - 1;

            // IsAdvanced stays null unless asked for, so Configuration Manager keeps its own
            // default.
            ConfigurationManagerAttributes attributes = new() { Order = order };
            if (advanced)
                attributes.IsAdvanced = true;

            // Tags may be null. The attributes go after any tags the caller gave, and the suffix
            // tells users whether the server's value applies.
            ConfigDescription decorated = new(
                description.Description + (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                description.AcceptableValues,
                (description.Tags ?? Array.Empty<object>()).Append(attributes).ToArray());

            // Binding before Initialize throws InvalidOperationException.
            ConfigEntry<T> entry = (_configFile ?? throw new InvalidOperationException($"{nameof(ConfigOptions)} is not initialized."))
                .Bind(group, name, value, decorated);
            (_configSync ?? throw new InvalidOperationException($"{nameof(ConfigOptions)} is not initialized."))
                .AddConfigEntry(entry).SynchronizedConfig = synchronizedSetting;
            return entry;
        }

        /// <summary>
        /// Binds a setting with plain string description.
        /// </summary>
        public static ConfigEntry<T> Config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) =>
            Config(group, name, value, new ConfigDescription(description), synchronizedSetting);

        public static ConfigEntry<T> Config<T>(ConfigInfo<T> configInfo) =>
            Config(configInfo.Group, configInfo.Name, configInfo.DefaultValue, configInfo.Description, configInfo.Synchronized, configInfo.IsAdvanced);
    }

    /// <summary>
    /// Extra per-setting metadata read by Configuration Manager.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Configuration Manager reads these fields by name from the tags, so the names must stay
        /// as they are.
        /// </summary>
        public int? Order;

        /// <summary>
        /// When true, hides the setting unless the config manager shows its advanced settings.
        /// </summary>
        public bool? IsAdvanced;

        /// <summary>
        /// When true, the setting can't be changed in the config manager.
        /// </summary>
        public bool? ReadOnly;

        public bool? Browsable;

        public string DispName;

        public string Category;
    }
}
