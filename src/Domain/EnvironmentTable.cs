using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain;

/// <summary>Which weather environment a biome uses: one Default plus optional per-biome overrides, read from Key:Environment pairs.</summary>
internal sealed class EnvironmentTable
{
    /// <summary>The reserved pair key for the baseline, matched case-insensitively like every name in these strings.</summary>
    internal const string DefaultKey = "Default";

    /// <summary>The environment value that keeps a biome's own weather.</summary>
    internal const string NoneValue = "None";

    internal string Default { get; private set; } = string.Empty;
    internal IReadOnlyDictionary<int, string> ByBiome => _byBiome;

    /// <summary>Pairs that could not be read - no colon, no value, or an unknown biome name; the parser skips them and keeps going.</summary>
    internal List<string> Problems { get; } = new List<string>();

    internal static bool KeepsOwn(string environment)
    {
        return environment.Equals(NoneValue, System.StringComparison.OrdinalIgnoreCase);
    }

    private readonly Dictionary<int, string> _byBiome = new Dictionary<int, string>();

    /// <summary>Parses free text - comma and/or semicolon separated Key:Value pairs. The reserved key Default sets the baseline; a key naming a WeatherBiomes member becomes a per-biome override; anything unrecognized is kept in Problems and skipped.</summary>
    internal static EnvironmentTable Parse(string text)
    {
        EnvironmentTable table = new EnvironmentTable();
        // A null or empty string gives no overrides, an empty Default and no problems. Empty
        // entries, such as from ",,", are dropped.
        string[] pairs = (text ?? string.Empty).Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
        foreach (string pair in pairs)
        {
            int split = pair.IndexOf(':');
            // A split of 0 means an empty key, as in ":Rain", which is reported like a pair with
            // no colon. Blank pairs are skipped silently.
            if (split <= 0)
            {
                if (pair.Trim().Length > 0)
                {
                    table.Problems.Add(pair.Trim());
                }

                continue;
            }

            string key = pair.Substring(0, split).Trim();
            // Everything after the first colon is the value, so "Default:A:B" sets "A:B".
            string environment = pair.Substring(split + 1).Trim();
            if (environment.Length == 0)
            {
                table.Problems.Add(pair.Trim());
                continue;
            }

            // a Default key wins over any enum member of the same name.
            if (key.Equals(DefaultKey, System.StringComparison.OrdinalIgnoreCase))
            {
                // A later Default pair replaces an earlier one.
                table.Default = environment;
            }
            else if (TryParseBiome(key, out WeatherBiomes biome))
            {
                // A later pair for the same biome overwrites the earlier one.
                table._byBiome[(int)biome] = environment;
            }
            else
            {
                table.Problems.Add(pair.Trim());
            }
        }

        return table;
    }

    /// <summary>The environment for one biome, falling back to Default for a biome no pair names.</summary>
    internal string For(int biome)
    {
        // Default stays empty when no Default pair was given, so unlisted biomes then get an empty
        // string.
        return _byBiome.TryGetValue(biome, out string environment) ? environment : Default;
    }

    /// <summary>Matches a pair name against WeatherBiomes' members, case-insensitively and ignoring spaces (DeepSwamp and Deep Swamp both land on DeepSwamp). The zero member None is excluded: every biome not listed is Default's job.</summary>
    private static bool TryParseBiome(string key, out WeatherBiomes biome)
    {
        // Keys are already trimmed; only inner spaces are removed here.
        string name = key.Replace(" ", string.Empty);
        foreach (WeatherBiomes member in System.Enum.GetValues(typeof(WeatherBiomes)))
        {
            // A key of "None" never matches and ends up in Problems.
            if (member != WeatherBiomes.None && member.ToString().Equals(name, System.StringComparison.OrdinalIgnoreCase))
            {
                biome = member;
                return true;
            }
        }

        biome = WeatherBiomes.None;
        return false;
    }
}
