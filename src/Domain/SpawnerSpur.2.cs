/*
 * Decides whether the Harrow-Spur weather reaches a spawner, and gives the adjusted spawn timing
 * for those it does. Both multipliers are floored at 1, so the rite can never slow a spawner or
 * shrink its limit. The SpawnArea overload tests the weather zone, then the view and ZDO, and only
 * then the exclusion list. Along the way it records each prefab name in Logged, which ClearSession
 * empties. NestWork only places motes over nests and leaves its Hurry empty.
 */
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // Harrow-Spur Rite -- spawners come alive under the cloth.
    //
    // Inside the cloth a spawner's interval counts down faster and its near-limit admits
    // more; excluded prefabs are left alone.
    internal static class SpawnerSpur
    {
        /// <summary>
        /// Seconds per tick that ExtraTime scales: at a multiplier of 3 each tick gains 2 * (3 - 1)
        /// = 4 extra seconds, and at 1 or below it gains none.
        /// </summary>
        private const float Tick = 2f;
        /// <summary>
        /// The divisor in Scale: a 5-unit footprint gives 5 / 2.5 = 2, which is clamped to 1.6.
        /// </summary>
        private const float NormalWidth = 2.5f;

        /// <summary>
        /// Empties the logged-name set, so the next session names each reached spawner again.
        /// </summary>
        internal static void ClearSession() => Logged.Clear();

        /// <summary>Whether the rite reaches a spawner prefab at this position, excluded
        /// prefabs aside.</summary>
        internal static bool Reaches(int prefab, Vector3 position) =>
            WeatherState.Reaches(WeatherKind.HarrowSpur, position, 0f) &&
            !PluginConfig.HarrowSpurExcludedPrefabs().Contains(prefab);

        internal static bool Reaches(SpawnArea area)
        {
            // Spawners outside the cloth return here, before any logging.
            if (!WeatherState.Reaches(WeatherKind.HarrowSpur, area.transform.position, 0f)) return false;

            ZNetView view = area.m_nview;
            // The Unity-aware check also catches a destroyed view. Without a ZDO there is no
            // prefab hash to test against the exclusions.
            if (!view || view.GetZDO() == null) return false;

            // One line per spawner prefab, per session: this names every spawner the cloth
            // reaches (exclusions too).
            string prefabName = view.GetPrefabName();
            // HashSet.Add is false for a name already present, so many spawners of one prefab log
            // a single line.
            if (Logged.Add(prefabName))
                Plugin.ModLogger.LogInfo($"Harrow-Spur Rite reaches spawner {prefabName}.");

            // Exclusion goes by the ZDO's prefab hash, while the log goes by prefab name.
            return !PluginConfig.HarrowSpurExcludedPrefabs().Contains(view.GetZDO().GetPrefab());
        }

        /// <summary>Extra time a spawner in the cloth gains per tick under the rite's
        /// multiplier.</summary>
        internal static float ExtraTime =>
            Tick * (Mathf.Max(1f, PluginConfig.HarrowSpurSpeedMultiplier.Value) - 1f);

        // Every spawner prefab that has answered the rite this session.
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>Mote scale from the widest mesh footprint, relative to a normal nest's
        /// width, clamped.</summary>
        private static float Scale(GameObject prefab)
        {
            // Stays 0 when no child has a mesh, which falls through to the default scale of 1.
            float width = 0f;
            // Inactive children are included, so hidden mesh parts still count toward the
            // footprint.
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh) continue;
                // Local mesh size times world scale: a 1 x 2 x 1 mesh under a lossy scale of 2
                // measures 2 x 4 x 2.
                Vector3 scaled = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale);
                // Only the horizontal x and z extents count, so a tall nest does not get larger
                // motes.
                width = Mathf.Max(width, Mathf.Max(scaled.x, scaled.z));
            }
            // A 1-unit footprint gives 1 / 2.5 = 0.4, which is clamped up to 0.5.
            return width > 0f ? Mathf.Clamp(width / NormalWidth, 0.5f, 1.6f) : 1f;
        }

        /// <summary>The spawn interval under the rite's multiplier, and the raised
        /// near-limit.</summary>
        internal static (float interval, int allowance) Pace(SpawnArea area) => (
            interval:  area.m_spawnIntervalSec / Mathf.Max(1f,
                       PluginConfig.HarrowSpurSpeedMultiplier.Value),
            allowance: Cap(area.m_maxNear));

        /// <summary>Breed more than normal: the near-limits admit a multiple of themselves.</summary>
        internal static int Cap(int limit) =>
            Mathf.Max(limit, Mathf.RoundToInt(limit * Mathf.Max(1f,
                PluginConfig.HarrowSpurCapMultiplier.Value)));

        // The rite's work is the cloth motes over the nests, driven by the generic runner.
        internal static readonly SpedWork Work = new NestWork();

        /// <summary>Cloth motes over every spawner that isn't excluded.</summary>
        private sealed class NestWork : SpedWork
        {
            public NestWork() : base(WeatherKind.HarrowSpur) { }
            /// <summary>
            /// Fixed at 1, because the pace is applied through Pace and ExtraTime and not through
            /// the runner's clock.
            /// </summary>
            internal override float Speed => 1f;
            internal override bool ShowMotes => PluginConfig.ShowHarrowSpurMotes.IsOn();

            /// <summary>
            /// A SpawnArea anywhere under the prefab, even on an inactive child, qualifies it. A
            /// null result means the prefab is not taken.
            /// </summary>
            internal override float? Takes(GameObject prefab) =>
                prefab.GetComponentInChildren<SpawnArea>(true) ? Scale(prefab) : (float?)null;

            /// <summary>
            /// Counts as busy whenever the prefab is not excluded; there is no other gate.
            /// </summary>
            internal override bool Busy(ZDO zdo, ZNetView view) =>
                !PluginConfig.HarrowSpurExcludedPrefabs().Contains(zdo.GetPrefab());

            // Spawners keep no work clock to credit -- the pace goes through the spawn area itself.
            internal override void Hurry(ZDO zdo, ZNetView view, double seconds) { }
        }
    }
}
