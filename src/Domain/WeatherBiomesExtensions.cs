using System.Collections.Generic;
using LanleRel.ChestKit.Data;
using LanleRel.TempestRite.Common;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>Which biomes a kind of weather touches, and the name of each for the settings.</summary>
    internal static class WeatherBiomesExtensions
    {
        private static readonly WeatherBiomes[] Each =
        {
            WeatherBiomes.Meadows, WeatherBiomes.BlackForest, WeatherBiomes.Swamp, WeatherBiomes.Mountain,
            WeatherBiomes.Plains, WeatherBiomes.Mistlands, WeatherBiomes.AshLands, WeatherBiomes.DeepNorth,
            WeatherBiomes.Ocean
        };

        /// <summary>An unknown biome is always included.</summary>
        internal static bool Includes(this WeatherBiomes affected, int biome)
        {
            // Biome 0 is the game's unknown value; treating it as included keeps effects on when
            // the biome can't be read.
            return biome == 0 || ((int)affected & biome) != 0;
        }

        /// <summary>
        /// The biomes out of the set, in the game's words, joined with commas. Empty when the set is
        /// every biome.
        /// </summary>
        internal static string LeftOut(this WeatherBiomes affected)
        {
            var left = new List<string>();
            foreach (var biome in Each)
            {
                // A biome counts as left out only when none of its bits are in the set.
                if ((affected & biome) == 0)
                {
                    left.Add(Name(biome));
                }
            }

            return string.Join(", ", left);
        }

        /// <summary>A biome's own word, as the game writes it, falling back to our own when the game
        /// has none.</summary>
        private static string Name(WeatherBiomes biome)
        {
            // The key is built from the enum name in lower case, so renaming an enum member
            // changes the lookup.
            var key = "$biome_" + biome.ToString().ToLowerInvariant();
            var fallback = biome switch
            {
                WeatherBiomes.BlackForest => "Black Forest",
                WeatherBiomes.AshLands => "Ashlands",
                WeatherBiomes.DeepNorth => "Deep North",
                _ => biome.ToString()
            };
            return Translations.Game(key, fallback);
        }
    }
}
