using System;
using System.Collections.Generic;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>The per-biome pool table behind the environment-scroll setting.
    /// Pure parsing and lookup.</summary>
    internal sealed class EnvironmentTable
    {
        /// <summary>
        /// Matched case-insensitively ahead of the biome names, so "default" can never be read as a
        /// biome.
        /// </summary>
        internal const string DefaultKey = "Default";

        internal IReadOnlyDictionary<int, string> ByBiome => _byBiome;
        private readonly Dictionary<int, string> _byBiome = new Dictionary<int, string>();

        /// <summary>The pool for any biome without its own line. Empty when there is none,
        /// which is what lets one line paint the whole world.</summary>
        internal string Default { get; private set; } = string.Empty;

        /// <summary>Entries that would not parse, never including the whole value being
        /// blank, which is how a pool comes off.</summary>
        internal List<string> Problems { get; } = new List<string>();

        /// <summary>Pairs separate with commas or semicolons, keys from the enum names,
        /// and anything that cannot be read is reported rather than swallowed.</summary>
        internal static EnvironmentTable Parse(string text)
        {
            EnvironmentTable table = new EnvironmentTable();

            // Null counts as empty, and empty pieces from doubled separators are dropped, so ",,"
            // is no problem.
            foreach (string piece in (text ?? string.Empty).Split(new[] { ',', ';' },
                System.StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = piece.IndexOf(':');
                // Zero catches a piece beginning with a colon, so no entry ever has a blank key.
                if (colon <= 0)
                {
                    if (piece.Trim().Length > 0)
                    {
                        table.Problems.Add(piece.Trim());
                    }

                    continue;
                }

                string key = piece.Substring(0, colon).Trim();
                string pool = piece.Substring(colon + 1).Trim();

                // A blank pool is reported and never stored, so it cannot overwrite a Default or
                // biome pool set earlier.
                if (pool.Length == 0)
                {
                    table.Problems.Add(piece.Trim());
                }
                else if (key.Equals(DefaultKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    table.Default = pool;
                }
                else if (TryParseBiome(key, out WeatherBiomes biome))
                {
                    // Keyed by the enum's int value; a repeated biome keeps the last line, e.g.
                    // "Meadows:a;Meadows:b" leaves "b".
                    table._byBiome[(int)biome] = pool;
                }
                else
                {
                    table.Problems.Add(piece.Trim());
                }
            }

            return table;
        }

        /// <summary>A biome with no line of its own takes the default pool rather than
        /// none, which is what lets one line cover the world. Empty when neither is
        /// there, and the receiver is then left alone.</summary>
        internal string For(int biome)
        {
            return _byBiome.TryGetValue(biome, out string pool) ? pool : Default;
        }

        private static bool TryParseBiome(string key, out WeatherBiomes biome)
        {
            // Spaces are taken out, so "Black Forest" matches an enum name written without them.
            string wanted = key.Replace(" ", string.Empty);
            foreach (WeatherBiomes candidate in System.Enum.GetValues(typeof(WeatherBiomes)))
            {
                // None is left out, so no line can set a pool for it.
                if (candidate != WeatherBiomes.None
                    && candidate.ToString().Equals(wanted, System.StringComparison.OrdinalIgnoreCase))
                {
                    biome = candidate;
                    return true;
                }
            }

            biome = WeatherBiomes.None;
            return false;
        }
    }
}
