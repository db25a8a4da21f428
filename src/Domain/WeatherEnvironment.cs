using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Which environment the active kind of weather puts up where the player stands, and which one
    /// the game itself would have chosen there.
    /// Not thread safe.
    /// </summary>
    internal static class WeatherEnvironment
    {
        /// <summary>Environments already reported as unknown to the game, so the report is once each.</summary>
        private static readonly HashSet<string> Unknown = new();

        internal static bool Overriding { get; private set; }

        private static (long Night, int Biome, bool Ashlands, bool DeepNorth) _naturalKey;
        private static EnvSetup _natural;


        internal static void ClearSession()
        {
            Unknown.Clear();
            Overriding = false;
            _naturalKey = default;
            _natural = null;
        }


        /// <summary>
        /// The environment the active kind of weather puts up by where the player stands, or none when
        /// the kind of weather is off, the biome is not affected, or the settings did not name an
        /// environment the game knows.
        /// </summary>
        internal static string Current(EnvMan envMan)
        {
            Overriding = false;

            var kind = WeatherState.Active(EffectSlot.Weather);
            if (kind == WeatherKind.None)
            {
                return null;
            }

            CustomEnvironments.Ensure(envMan);

            var biome = (int)envMan.GetBiome().Biome;
            if (!PluginConfig.AffectedBiomes.Value.Includes(biome))
            {
                return null;
            }

            var table = PluginConfig.For(kind)?.Table;
            if (table == null)
            {
                return null;
            }

            var chosen = table.For(biome);
            // A biome entry the game doesn't know falls back to the table default; the assignment
            // inside the condition makes the default the answer.
            if (!Exists(envMan, chosen) && !Exists(envMan, chosen = table.Default))
            {
                return null;
            }

            // Set only once a known environment is found; every earlier return leaves it false.
            Overriding = true;
            return chosen;
        }


        /// <summary>Told by Climate when the game is the one choosing.</summary>
        internal static void NotOverriding()
        {
            Overriding = false;
        }


        /// <summary>
        /// The environment the active incursion dresses the sky in, when it reaches the camera,
        /// or none.
        /// </summary>
        internal static string Incursion(EnvMan envMan)
        {
            var kind = WeatherState.Active(EffectSlot.Incursion);
            if (kind == WeatherKind.None)
            {
                return null;
            }

            var camera = Utils.GetMainCamera();
            if (!camera || !WeatherState.Reaches(kind, camera.transform.position))
            {
                return null;
            }

            CustomEnvironments.Ensure(envMan);
            var name = kind switch
            {
                WeatherKind.Ragnarok => PluginConfig.RagnarokEnvironment.Value,
                WeatherKind.HoardBane => PluginConfig.HoardBaneEnvironment.Value,
                _ => PluginConfig.CrimsonEnvironment.Value
            };
            return Exists(envMan, name) ? name : null;
        }


        /// <summary>
        /// Whether the game knows the environment, reporting a name it doesn't once.
        /// </summary>
        private static bool Exists(EnvMan envMan, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (envMan.GetEnv(name) != null)
            {
                return true;
            }

            // HashSet.Add returns false for a name already seen, so each unknown name is logged
            // once per session.
            if (Unknown.Add(name))
            {
                Plugin.ModLogger.LogWarning("Environment \"" + name + "\" is not one the game knows. " +
                                            "Check the Environments settings.");
            }

            return false;
        }


        /// <summary>
        /// The game's own choice for the player's biome in the current environment period, reproduced
        /// with the game's picker seeded by that period, with the caller's random state put back
        /// afterwards. The answer is kept until the period, biome or region changes.
        /// </summary>
        internal static EnvSetup Natural(EnvMan envMan)
        {
            var camera = Utils.GetMainCamera();
            if (!camera || !ZNet.instance)
            {
                return null;
            }

            var position = camera.transform.position;
            var biome = envMan.GetBiome();
            // The environment period index: game seconds divided by the environment duration,
            // truncated.
            var night = (long)ZNet.instance.GetTimeSeconds() / envMan.m_environmentDuration;
            var ashlands = WorldGenerator.IsAshlands(position.x, position.z);
            var deepNorth = WorldGenerator.IsDeepnorth(position.x, position.z);
            var key = (night, (int)biome.Biome, ashlands, deepNorth);
            // The null check matters because a default key would otherwise match before anything
            // was stored.
            if (_natural != null && key.Equals(_naturalKey))
            {
                return _natural;
            }

            _naturalKey = key;
            // Cleared first so a failed lookup is not served from the cache; it is retried on the
            // next call.
            _natural = null;
            var caller = Random.state;
            try
            {
                // Seeding by period reproduces the game's pick; the caller's random state is put
                // back in finally so other random draws stay unaffected.
                Random.InitState((int)night);
                var available = envMan.GetAvailableEnvironments(biome);
                if (available == null || available.Count == 0)
                {
                    return null;
                }

                var pick = envMan.SelectWeightedEnvironment(available);
                foreach (var entry in available)
                {
                    // Later matching override entries win over earlier ones and over the weighted
                    // pick.
                    if (entry.m_ashlandsOverride && ashlands)
                    {
                        pick = entry.m_env;
                    }

                    if (entry.m_deepnorthOverride && deepNorth)
                    {
                        pick = entry.m_env;
                    }
                }

                _natural = pick;
                return pick;
            }
            finally
            {
                Random.state = caller;
            }
        }
    }
}
