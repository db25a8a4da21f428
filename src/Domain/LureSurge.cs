using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The Primal Hearth's wisp surge: wisp lures reached by an active Primal Hearth
/// spawn faster, and the spawn cap around them is raised in step.
/// </summary>
internal static class LureSurge
{
    /// <summary>
    /// One extra spawn attempt for every 10 seconds of hurrying saved up.
    /// </summary>
    private const double TryEvery = 10d;
    /// <summary>
    /// A cap on saved time, so a long wait turns into at most two attempts together rather than a
    /// burst of them.
    /// </summary>
    private const double MaxSaved = 20d;

    internal static string Seeking;
    internal static string Counting;

    internal static float Draw =>
        Mathf.Max(1f, PluginConfig.PrimalHearthSpawnMultiplier.Value);

    internal static float Capacity =>
        Mathf.Max(1f, PluginConfig.PrimalHearthCapacityMultiplier.Value);

    /// <summary>Whether this spawner stands within an active Primal Hearth.</summary>
    internal static bool Reaches(Component spawner)
    {
        return spawner && WeatherState.Reaches(WeatherKind.PrimalHearth, spawner.transform.position, 0f);
    }

    /// <summary>The prefab name a lured wisp was spawned as, remembered per wisp.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<LuredWisp, string> Kinds = new();

    /// <summary>Which kind a lured wisp is, by its prefab name.</summary>
    internal static string KindOf(LuredWisp wisp)
    {
        // The prefab name is looked up once per wisp and then kept, and the weak table lets the
        // entry go when the wisp is collected.
        return Kinds.GetValue(wisp, static lured => Utils.GetPrefabName(lured.gameObject));
    }

    /// <summary>Which kind a <see cref="WispSpawner"/>'s own prefab draws, or <c>null</c> if it has none.</summary>
    internal static string Draws(WispSpawner spawner)
    {
        return spawner.m_wispPrefab ? spawner.m_wispPrefab.name : null;
    }

    /// <summary>
    /// The closest spawner within <paramref name="maxRange"/> of <paramref name="point"/>
    /// that is free to spawn more; inside a Primal Hearth only one drawing this same kind.
    /// </summary>
    internal static WispSpawner BestFor(string kind, Vector3 point, float maxRange)
    {
        WispSpawner best = null;
        var bestDistance = 0f;

        foreach (var item in WispSpawner.s_spawners)
        {
            if (!item || !item.m_spawnPoint)
            {
                continue;
            }

            var distance = Vector3.Distance(item.m_spawnPoint.position, point);
            // A spawner no closer than the best already found is skipped before its costlier
            // status check.
            if (distance > maxRange || (best && distance >= bestDistance))
            {
                continue;
            }

            // Inside a Primal Hearth, a spawner drawing a different kind is not a match.
            if (Reaches(item))
            {
                var drawn = Draws(item);
                // A spawner whose prefab is not set still counts as a match.
                if (drawn != null && drawn != kind)
                {
                    continue;
                }
            }

            var status = item.GetStatus();

            // No room or already full: it cannot take more.
            if (status is WispSpawner.Status.NoSpace or
                WispSpawner.Status.TooManyWisps)
            {
                continue;
            }

            // In daytime a spawner only counts if the point lies within its own spawn area.
            if (status == WispSpawner.Status.Daytime && distance > item.m_maxSpawnedArea)
            {
                continue;
            }

            best = item;
            bestDistance = distance;
        }

        return best;
    }

    /// <summary>How many lured wisps of this kind stand within <paramref name="r"/> of a point.</summary>
    internal static int Around(string kind, Vector3 point, float r)
    {
        var range2 = r * r;
        var count = 0;

        foreach (var wisp in LuredWisp.m_wisps)
        {
            if (wisp && Utils.DistanceSqr(point, wisp.transform.position) < range2 &&
                KindOf(wisp) == kind)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>The wisp lure's <see cref="SpedWork"/>.</summary>
    internal static readonly SpedWork Work = new LureWork();

    /// <summary>Seconds of hurrying saved up per spawner, toward its next extra spawn attempt.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WispSpawner, System.Runtime.CompilerServices.StrongBox<double>> Saved = new();

    private sealed class LureWork : SpedWork
    {
        public LureWork() : base(WeatherKind.PrimalHearth) { }

        internal override float Speed => LureSurge.Draw;
        internal override bool CatchesUp => false;
        internal override bool ShowMotes => PluginConfig.ShowPrimalHearthMotes.IsOn();

        // Any prefab carrying a wisp spawner is taken.
        internal override float? Takes(GameObject prefab) => prefab.GetComponentInChildren<WispSpawner>(true) ? 0.9f : null;

        internal override bool Busy(ZDO zdo, ZNetView view)
        {
            var spawner = view.GetComponentInChildren<WispSpawner>();
            return spawner && spawner.GetStatus() == WispSpawner.Status.Ok;
        }

        /// <summary>Saves up <paramref name="seconds"/> (bounded) and, every <see cref="TryEvery"/> seconds saved,
        /// makes the spawner try once more.</summary>
        internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
        {
            var spawner = view.GetComponentInChildren<WispSpawner>();
            if (!spawner || !spawner)
            {
                return; // No spawner - nothing to hurry.
            }

            var record = Saved.GetOrCreateValue(spawner);
            // For example, with 8 seconds saved, a call adding 5 makes 13, which is at least 10,
            // so one attempt is made and 3 seconds are left for the next.
            record.Value = Math.Min(record.Value + seconds, MaxSaved);
            if (record.Value < TryEvery)
            {
                return;
            }

            // The 10 seconds are taken off only when the attempt is made, so whatever is left over
            // carries on to the next call.
            record.Value -= TryEvery;
            spawner.TrySpawn();
        }

        internal override Vector3 MotesAt(ZNetView view, Vector3 position)
        {
            var spawner = view.GetComponentInChildren<WispSpawner>();
            return spawner && spawner && spawner.m_spawnPoint ? spawner.m_spawnPoint.position : position + Vector3.up * 1.5f;
        }
    }
}
