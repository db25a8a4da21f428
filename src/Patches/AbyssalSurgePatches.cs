/*
 * Raises sea spawns while the Abyssal Surge weather is active by editing SpawnSystem spawn entries
 * just before UpdateSpawnList uses them, then putting every edited value back. SpawnLists' Prefix
 * passes a list of Saved snapshots to its Finalizer as Harmony state, and the Finalizer writes
 * them back whether or not the update threw. BigFish separately scales the level-up chance
 * returned for fish entries. PatchGuard disabling this feature, or the weather not being active,
 * turns both patches off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class AbyssalSurgePatches
    {
        private const string Feature = "Abyssal Surge Rite";
        /// <summary>
        /// Serpent entries are found by comparing this hash with the hash of the prefab name, so
        /// the name must match exactly.
        /// </summary>
        private static readonly int Serpent = "Serpent".GetStableHashCode();

        /// <summary>
        /// Holds the entry reference and the four fields the Prefix may change; restoring writes
        /// back through Data, so the same SpawnData object gets its old values.
        /// </summary>
        private readonly struct Saved
        {
            public Saved(SpawnSystem.SpawnData data)
            {
                Data = data;
                Chance = data.m_spawnChance;
                GroupMin = data.m_groupSizeMin;
                GroupMax = data.m_groupSizeMax;
                MaxSpawned = data.m_maxSpawned;
            }

            internal SpawnSystem.SpawnData Data { get; }
            internal float Chance { get; }
            internal int GroupMin { get; }
            internal int GroupMax { get; }
            internal int MaxSpawned { get; }
        }

        /// <summary>
        /// Fish are entries whose prefab carries a Fish component; an entry with no prefab is not a
        /// fish.
        /// </summary>
        private static bool IsFish(SpawnSystem.SpawnData data)
            => data.m_prefab && data.m_prefab.GetComponent<Fish>();

        /// <summary>
        /// While the surge is active, serpents spawn more often and fish come in
        /// larger groups (with their caps raised alike); the spawn data is
        /// restored once the list has been updated.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        private static class SpawnLists
        {
            private static void Prefix(List<SpawnSystem.SpawnData> spawners, out List<Saved> __state)
            {
                // A null state tells the Finalizer that nothing was changed.
                __state = null;

                // Lifted variables are mutated and restored in place, never
                // replaced: other mods may hold on to these same lists.
                if (PatchGuard.IsDisabled(Feature) || !WeatherState.IsActive(WeatherKind.AbyssalSurge)) return;

                try
                {
                    // Multipliers below 1 are lifted to 1, so the surge never lowers spawns.
                    float serpent = Mathf.Max(1f, PluginConfig.SerpentMultiplier.Value);
                    float fish = Mathf.Max(1f, PluginConfig.FishMultiplier.Value);

                    foreach (SpawnSystem.SpawnData data in spawners)
                    {
                        if (!data.m_prefab) continue;

                        if (data.m_prefab.name.GetStableHashCode() == Serpent)
                        {
                            (__state ?? (__state = new List<Saved>())).Add(new Saved(data));
                            // Each entry is snapshotted before it is changed, so if the loop
                            // throws partway the Finalizer still restores the entries already
                            // edited. The chance is capped at 100: a chance of 20 with multiplier
                            // 3 becomes 60, but 50 becomes 100 rather than 150.
                            data.m_spawnChance = Mathf.Min(100f, data.m_spawnChance * serpent);
                        }
                        else if (IsFish(data))
                        {
                            (__state ?? (__state = new List<Saved>())).Add(new Saved(data));
                            data.m_groupSizeMin = Mathf.Max(1, Mathf.RoundToInt(data.m_groupSizeMin * fish));
                            // With multiplier 1.5, a group of 2 to 4 becomes 3 to 6; the minimum
                            // never drops below 1 and the maximum never drops below the new
                            // minimum.
                            data.m_groupSizeMax = Mathf.Max(data.m_groupSizeMin, Mathf.RoundToInt(data.m_groupSizeMax * fish));

                            // Only positive caps are scaled; a cap of 0 or less is left as it is.
                            if (data.m_maxSpawned > 0) data.m_maxSpawned = Mathf.RoundToInt(data.m_maxSpawned * fish);
                        }
                    }
                }
                catch (Exception e) { PatchGuard.Fail(Feature, e); }
            }

            /// <summary>
            /// Runs after UpdateSpawnList even when it throws, and returns the exception unchanged
            /// so Harmony still rethrows it.
            /// </summary>
            private static Exception Finalizer(Exception __exception, List<Saved> __state)
            {
                if (__state != null)
                {
                    foreach (Saved saved in __state)
                    {
                        saved.Data.m_spawnChance = saved.Chance;
                        saved.Data.m_groupSizeMin = saved.GroupMin;
                        saved.Data.m_groupSizeMax = saved.GroupMax;
                        saved.Data.m_maxSpawned = saved.MaxSpawned;
                    }
                }
                return __exception;
            }
        }

        /// <summary>Fish are more likely to spawn at a higher level during the surge.</summary>
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.GetLevelUpChance),
            new System.Type[] { typeof(Vector3), typeof(SpawnSystem.SpawnData) })]
        private static class BigFish
        {
            private static void Postfix(SpawnSystem.SpawnData creature, ref float __result)
            {
                if (PatchGuard.IsDisabled(Feature) || !WeatherState.IsActive(WeatherKind.AbyssalSurge)) return;
                if (creature == null || !IsFish(creature)) return;

                // The fish level-up chance is multiplied by at least 1 and capped at 100.
                __result = Mathf.Min(100f, __result * Mathf.Max(1f, PluginConfig.BigFishMultiplier.Value));
            }
        }
    }
}
