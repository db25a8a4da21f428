using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Verdant Growth speeds up crops that are growing and picked forageables that regrow.
    ///
    /// Only what has started runs on: a healthy planted crop, or a bush that was picked and has
    /// a respawn time. Not thread safe.
    /// </summary>
    internal static class VerdantGrowth
    {
        /// <summary>
        /// Mote values for each kind of growth; only crops and regrowing forageables get one.
        /// </summary>
        private const float PlantMotes = 0.45f;
        private const float BushMotes = 0.8f;
        private static HashSet<int> _plants;
        private static HashSet<int> _bushes;

        internal static readonly SpedWork Work = new GrowthWork();

        private sealed class GrowthWork : SpedWork
        {
            public GrowthWork() : base(WeatherKind.Verdant)
            {
            }

            internal override float Speed
            {
                get { return PluginConfig.VerdantGrowthMultiplier.Value; }
            }

            internal override bool ShowMotes
            {
                get { return PluginConfig.ShowVerdantSparkles.IsOn(); }
            }

            internal override int MotesEach
            {
                get { return 2; }
            }

            internal override float MotesEvery
            {
                get { return 2f; }
            }

            /// <summary>The mote value of a crop or of a forageable that regrows; anything else is
            /// not sped up.</summary>
            internal override float? Takes(GameObject prefab)
            {
                if (prefab.GetComponent<Plant>())
                {
                    return PlantMotes;
                }

                var bush = prefab.GetComponent<Pickable>();
                // A forageable with no respawn time never regrows, so it is left out.
                return bush is { m_respawnTimeMinutes: > 0f } ? BushMotes : (float?)null;
            }

            /// <summary>A crop is busy when planted and healthy, a forageable when picked and its
            /// pick time is set.</summary>
            internal override bool Busy(ZDO zdo, ZNetView view)
            {
                // A plant time of 0 means unset; crops use 1 as their lowest set value, picked
                // bushes 2, matching the floors in Hurry.
                return IsPlant(zdo)
                    ? zdo.GetLong(ZDOVars.s_plantTime) >= 1L &&
                      view.GetComponent<Plant>() is { } plant && plant && plant.m_status == Plant.Status.Healthy
                    : zdo.GetBool(ZDOVars.s_picked) && zdo.GetLong(ZDOVars.s_pickedTime) >= 2L;
            }

            internal override double? Since(ZDO zdo)
            {
                return RiteSpeedup.FromTicks(zdo.GetLong(IsPlant(zdo) ? ZDOVars.s_plantTime : ZDOVars.s_pickedTime));
            }

            internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
            {
                var crop = IsPlant(zdo);
                var field = crop ? ZDOVars.s_plantTime : ZDOVars.s_pickedTime;
                // Moving the start time back by the sped-up seconds makes growth finish sooner;
                // the floor keeps the value above the unset mark so Busy still sees it as started.
                var floor = crop ? 1L : 2L;
                zdo.Set(field, Math.Max(floor, zdo.GetLong(field) - TimeSpan.FromSeconds(seconds).Ticks));
            }

            private static bool IsPlant(ZDO zdo)
            {
                // Before the scene is loaded nothing counts as a crop, so every object is treated
                // as a forageable.
                return Prefabs() && _plants.Contains(zdo.GetPrefab());
            }
        }

        internal static bool IsGrowing(int prefab)
        {
            return Prefabs() && (_plants.Contains(prefab) || _bushes.Contains(prefab));
        }

        /// <summary>Whether a crop grows faster now: the weather is on, the crop is healthy and
        /// within its reach.</summary>
        internal static bool Speeds(Plant plant)
        {
            return WeatherState.IsActive(WeatherKind.Verdant) && plant.m_status == Plant.Status.Healthy &&
                   WeatherState.Reaches(WeatherKind.Verdant, plant.transform.position);
        }

        /// <summary>When a growing crop will be ready, counting from now, or negative when it is not
        /// known.</summary>
        internal static double ReadyIn(Plant plant)
        {
            return !plant.m_nview || !plant.m_nview.IsValid()
                ? -1
                : ReadyIn(plant.m_nview.GetZDO().GetLong(ZDOVars.s_plantTime), plant.GetGrowTime());
        }

        /// <summary>When a picked bush will put its berries back, or negative when the weather does
        /// not speed it up.</summary>
        internal static double RegrowsIn(Pickable bush)
        {
            if (!bush.m_nview || !bush.m_nview.IsValid() || !WeatherState.IsActive(WeatherKind.Verdant))
            {
                return -1;
            }

            var zdo = bush.m_nview.GetZDO();
            return !zdo.GetBool(ZDOVars.s_picked) || !IsGrowing(zdo.GetPrefab()) ||
                   !WeatherState.Reaches(WeatherKind.Verdant, bush.transform.position)
                ? -1
                : ReadyIn(zdo.GetLong(ZDOVars.s_pickedTime), bush.m_respawnTimeMinutes * 60d);
        }

        private static double ReadyIn(long since, double takes)
        {
            // A start time of 1 or less is treated as unknown.
            if (since <= 1L || !ZNet.instance)
            {
                return -1;
            }

            // Seconds still left at normal speed: e.g. 3000 s to grow, 1000 s since planting,
            // leaves 2000 s, which RiteSpeedup scales by the multiplier.
            var left = takes - (ZNet.instance.GetTime() - new DateTime(since)).TotalSeconds;
            return RiteSpeedup.ReadyIn(WeatherKind.Verdant, PluginConfig.VerdantGrowthMultiplier.Value, left);
        }

        private static bool Prefabs()
        {
            // The sets are built once per process from the scene's prefabs and never refreshed.
            if (_plants != null)
            {
                return true;
            }

            if (!ZNetScene.instance)
            {
                return false;
            }

            _plants = new HashSet<int>();
            _bushes = new HashSet<int>();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab)
                {
                    continue;
                }

                // A prefab that is both a plant and a pickable counts only as a plant.
                if (prefab.GetComponent<Plant>())
                {
                    _plants.Add(prefab.name.GetStableHashCode());
                }
                else if (prefab.GetComponent<Pickable>() is { m_respawnTimeMinutes: > 0f })
                {
                    _bushes.Add(prefab.name.GetStableHashCode());
                }
            }

            return true;
        }
    }
}
