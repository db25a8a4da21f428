using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// The Harrow-Spur Rite: spawn areas inside the rite's reach get a shorter
// spawn interval and a raised cap, unless their prefab is excluded.
internal static class SpawnerSpur
{
    /// <summary>
    /// Base tick length that ExtraTime scales. With a multiplier of 3, ExtraTime is 2 × (3 − 1) = 4
    /// extra seconds per tick.
    /// </summary>
    private const float Tick = 2f;

    private const float NormalWidth = 2.5f;

    /// <summary>
    /// Each spawner prefab name is logged once per session, until ClearSession empties the set.
    /// </summary>
    private static readonly HashSet<string> Logged = new HashSet<string>();
    internal static void ClearSession() => Logged.Clear();

    internal static bool Reaches(int prefab, Vector3 position) =>
        WeatherState.Reaches(WeatherKind.HarrowSpur, position)
        && !PluginConfig.HarrowSpurExcludedPrefabs().Contains(prefab);

    internal static bool Reaches(SpawnArea area)
    {
        // Reach is checked first, so spawners outside it never touch their view or get logged.
        if (!WeatherState.Reaches(WeatherKind.HarrowSpur, area.transform.position)) return false;
        var nview = area.m_nview;
        // A missing view or ZDO means no prefab hash to test against the exclusions, so the area
        // counts as not reached.
        if (!nview || nview.GetZDO() == null) return false;
        var prefabName = nview.GetPrefabName();
        // Logging happens before the exclusion test, so excluded prefabs inside the reach are
        // logged too.
        if (Logged.Add(prefabName)) Plugin.ModLogger.LogInfo(
            $"Harrow-Spur Rite reaches spawner {prefabName}.");
        return !PluginConfig.HarrowSpurExcludedPrefabs()
            .Contains(nview.GetZDO().GetPrefab());
    }

    /// Extra time per Tick seconds: Tick times the multiplier less one.
    internal static float ExtraTime => Tick *
        (Mathf.Max(1f, PluginConfig.HarrowSpurSpeedMultiplier.Value) - 1f);

    // The widest mesh footprint of the prefab, relative to a normal width.
    private static float Scale(GameObject prefab)
    {
        float width = 0f;
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh) continue;
            var size = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale);
            width = Mathf.Max(width, Mathf.Max(size.x, size.z));
        }
        // Width 5 gives 2, clamped to 1.6. Width 0.5 gives 0.2, raised to 0.5. No meshes gives 1.
        return width > 0f ? Mathf.Clamp(width / NormalWidth, 0.5f, 1.6f) : 1f;
    }

    /// The area's spawn interval shortened by the multiplier, and its raised cap.
    internal static (float interval, int cap) Pace(SpawnArea area) =>
        (area.m_spawnIntervalSec / Mathf.Max(1f, PluginConfig.HarrowSpurSpeedMultiplier.Value),
            Cap(area.m_maxNear));

    /// <summary>
    /// Never below the current limit, and multipliers under 1 count as 1. For example, limit 4 with
    /// multiplier 1.5 gives 6.
    /// </summary>
    internal static int Cap(int limit) =>
        Mathf.Max(limit, Mathf.RoundToInt(limit *
            Mathf.Max(1f, PluginConfig.HarrowSpurCapMultiplier.Value)));

    internal static readonly SpedWork Work = new NestWork();

    private sealed class NestWork : SpedWork
    {
        public NestWork() : base(WeatherKind.HarrowSpur) { }
        internal override float Speed => 1f;
        internal override bool ShowMotes => PluginConfig.ShowHarrowSpurMotes.IsOn();

        /// <summary>
        /// Any prefab with a SpawnArea, including an inactive one, is taken.
        /// </summary>
        internal override float? Takes(GameObject prefab) =>
            prefab.GetComponentInChildren<SpawnArea>(true) ? Scale(prefab) : null;

        /// <summary>
        /// The view is not consulted; excluded prefabs are never busy.
        /// </summary>
        internal override bool Busy(ZDO zdo, ZNetView view) =>
            !PluginConfig.HarrowSpurExcludedPrefabs().Contains(zdo.GetPrefab());

        internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
        {
        }
    }
}
