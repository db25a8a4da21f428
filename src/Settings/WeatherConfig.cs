/*
 * Wraps one rite's settings group in config entries. Minutes, Radius and Environments stay null
 * when the group doesn't define them. Table parses the environments text on first use and parses
 * it again whenever that text changes, logging each entry it can't read.
 */
using System;
using BepInEx.Configuration;

using LanleRel.TempestRite.Domain;

namespace LanleRel.TempestRite.Settings;

internal sealed class WeatherConfig
{
    internal ConfigEntry<Common.Toggle> Enabled { get; }
    internal ConfigEntry<float> Minutes { get; }
    internal ConfigEntry<string> KeyItem { get; }
    internal ConfigEntry<int> KeyAmount { get; }
    internal ConfigEntry<string> Environments { get; }
    internal ConfigEntry<float> Radius { get; }
    internal bool DistinctKeys { get; }

    private string _parsedText;
    private EnvironmentTable _table;

    /// <summary>
    /// Gives 0 when the group has no Minutes entry; 2.5 minutes gives 150 seconds.
    /// </summary>
    internal float Seconds => (Minutes?.Value ?? 0f) * 60f;

    internal WeatherConfig(RiteSettings group)
    {
        Enabled = ConfigOptions.Config(group.Enabled);
        DistinctKeys = group.DistinctKeys;
        Minutes = group.Minutes != null ? ConfigOptions.Config(group.Minutes) : null;
        KeyItem = ConfigOptions.Config(group.KeyItem);
        KeyAmount = ConfigOptions.Config(group.KeyAmount);
        Radius = group.Radius != null ? ConfigOptions.Config(group.Radius) : null;
        Environments = group.Environments != null ? ConfigOptions.Config(group.Environments) : null;
    }

    internal EnvironmentTable Table
    {
        get
        {
            if (Environments == null)
            {
                return null;
            }
            string text = Environments.Value;
            // The cache is keyed on the raw text, so a config edit is parsed on the next read, and
            // the warnings are logged again each time the text is parsed.
            if (_table == null || text != _parsedText)
            {
                _parsedText = text;
                _table = EnvironmentTable.Parse(text);
                foreach (string problem in _table.Problems)
                {
                    Plugin.ModLogger.LogWarning($"Couldn't read \"{problem}\" in {Environments.Definition.Section} > {Environments.Definition.Key}: use Biome: Environment.");
                }
            }
            return _table;
        }
    }
}
