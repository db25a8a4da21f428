/*
 * Speeds up taming work for tamed animals and eggs inside the active Kindred weather. BreedingWork
 * plugs into SpedWork: Takes selects which prefabs qualify and Busy tells whether a timer is
 * running. Since reads when that timer started, and Hurry moves the start earlier by a number of
 * seconds, which brings the finish closer. Eggs keep their start as float seconds in s_growStart,
 * while growing young and pregnant adults keep DateTime ticks in s_spawnTime or s_pregnant. The
 * GrownIn, DueIn and HatchesIn helpers return the remaining seconds through RiteSpeedup.ReadyIn,
 * or -1 when no timer can be read.
 */
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    internal static class KindredBreeding
    {
        internal static readonly SpedWork Work = new BreedingWork();

        private const float YoungHearts = 0.55f;
        private const float GrownHearts = 0.8f;
        private const float EggHearts = 0.4f;

        private static float Speed => System.Math.Max(1f, PluginConfig.KindredGrowthMultiplier.Value);

        /// <summary>
        /// Both checks must pass: Kindred must be active and must reach the animal's position, and
        /// the animal's ZDO must carry the tamed flag. The view is tested both as a C# reference
        /// and as a Unity object, which also rejects destroyed components.
        /// </summary>
        internal static bool Reaches(Component animal)
        {
            if (!WeatherState.IsActive(WeatherKind.Kindred) ||
                !WeatherState.Reaches(WeatherKind.Kindred, animal.transform.position, 0f))
                return false;

            var view = animal.GetComponent<ZNetView>();
            return view != null && view && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_tamed, false);
        }

        /// <summary>
        /// The multiplier is floored at 1 and the result never falls below usual. With usual 4, a
        /// multiplier of 1.5 gives 6, and 0.5 gives 4.
        /// </summary>
        internal static int Crowd(int usual) =>
            Mathf.Max(usual, Mathf.RoundToInt(usual * System.Math.Max(1f, PluginConfig.KindredCrowdMultiplier.Value)));

        /// <summary>
        /// This grants Speed - 1 extra checks, with the fractional part used as a probability. At
        /// Speed 2.3 the result is 1, or 2 with a 30% chance. At Speed 1 or below it is always 0.
        /// </summary>
        internal static int ExtraChecks()
        {
            var checks = Speed - 1f;
            var whole = Mathf.FloorToInt(checks);
            return whole + (Random.value < checks - whole ? 1 : 0);
        }

        private sealed class BreedingWork : SpedWork
        {
            public BreedingWork() : base(WeatherKind.Kindred) { }

            internal override float Speed => PluginConfig.KindredGrowthMultiplier.Value;

            internal override bool ShowMotes => PluginConfig.ShowKindredHearts.IsOn();

            internal override float MotesEvery => 3f;

            internal override float? Takes(GameObject prefab)
            {
                // Eggs are tested before the Character lookup because they need no Character
                // component. Bosses and players are excluded, and a prefab with Growup takes the
                // young value even if it also has Procreation.
                if (prefab.GetComponent<EggGrow>()) return EggHearts;

                var character = prefab.GetComponent<Character>();
                if (character == null || !character || character.IsBoss() || character.IsPlayer())
                    return null;

                if (prefab.GetComponent<Growup>()) return YoungHearts;
                if (prefab.GetComponent<Procreation>()) return GrownHearts;
                return null;
            }

            internal override bool Busy(ZDO zdo, ZNetView view)
            {
                // Values of 1 or below count as unset. Hurry never lowers a timestamp past 1, so a
                // timer pushed all the way down reads as not busy here.
                if (view.GetComponent<EggGrow>())
                    return zdo.GetFloat(ZDOVars.s_growStart, 0f) > 0f;

                if (!zdo.GetBool(ZDOVars.s_tamed, false))
                    return false;

                return view.GetComponent<Growup>()
                    ? zdo.GetLong(ZDOVars.s_spawnTime, 0L) > 1L
                    : zdo.GetLong(ZDOVars.s_pregnant, 0L) > 1L;
            }

            internal override double? Since(ZDO zdo)
            {
                double? longest = null;
                // The latest of the three start times is taken, and unset egg starts become null.
                // The result is null only when no entry yields a value.
                foreach (var since in new[]
                {
                    RiteSpeedup.FromTicks(zdo.GetLong(ZDOVars.s_spawnTime, 0L)),
                    RiteSpeedup.FromTicks(zdo.GetLong(ZDOVars.s_pregnant, 0L)),
                    zdo.GetFloat(ZDOVars.s_growStart, 0f) > 0f ? (double)zdo.GetFloat(ZDOVars.s_growStart, 0f) : (double?)null
                })
                {
                    if (since is double at && (longest is null || at > longest)) longest = at;
                }

                return longest;
            }

            internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
            {
                if (view.GetComponent<EggGrow>())
                {
                    var start = zdo.GetFloat(ZDOVars.s_growStart, 0f);
                    // Lowering the start time makes the elapsed time look longer. For example, an
                    // egg started at 500 s and hurried by 60 s now reads as started at 440 s, with
                    // a floor of 1.
                    if (start > 0f) zdo.Set(ZDOVars.s_growStart, Mathf.Max(1f, (float)(start - seconds)));
                    return;
                }

                var key = view.GetComponent<Growup>() ? ZDOVars.s_spawnTime : ZDOVars.s_pregnant;
                var at = zdo.GetLong(key, 0L);
                // TimeSpan ticks are 100 ns, so 10 seconds subtracts 100,000,000 ticks.
                if (at > 1L) zdo.Set(key, System.Math.Max(1L, at - System.TimeSpan.FromSeconds(seconds).Ticks));
            }

            internal override Vector3 MotesAt(ZNetView view, Vector3 position)
            {
                var character = view.GetComponent<Character>();
                // Motes are placed 0.2 m above the top of the collider. Without a live collider,
                // the base position is used.
                return character != null && character && character.m_collider
                    ? character.GetTopPoint() + Vector3.up * 0.2f
                    : base.MotesAt(view, position);
            }
        }

        internal static double GrownIn(Growup growup)
        {
            var view = growup.GetComponent<ZNetView>();
            // -1 means there is no valid view, the timestamp is unset, or the network is missing.
            return view == null || !view || !view.IsValid()
                ? -1d
                : ReadyIn(view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L), growup.m_growTime);
        }

        internal static double DueIn(Procreation procreation)
        {
            var view = procreation.GetComponent<ZNetView>();
            return view == null || !view || !view.IsValid()
                ? -1d
                : ReadyIn(view.GetZDO().GetLong(ZDOVars.s_pregnant, 0L), procreation.m_pregnancyDuration);
        }

        internal static double HatchesIn(EggGrow egg)
        {
            var view = egg.GetComponent<ZNetView>();
            if (view == null || !view || !view.IsValid() || !ZNet.instance) return -1d;

            var started = view.GetZDO().GetFloat(ZDOVars.s_growStart, 0f);
            // The remaining time is the grow time minus the seconds elapsed since growStart. With
            // 1800 s to grow and 600 s elapsed, 1200 s is passed to Left.
            return started <= 0f ? -1d : Left(egg.m_growTime - (ZNet.instance.GetTimeSeconds() - started));
        }

        private static double ReadyIn(long since, double takes)
        {
            if (since < 1L || !ZNet.instance) return -1d;
            // The since value is read as DateTime ticks against ZNet's current time. With 3000 s
            // to grow and 1000 s elapsed, 2000 s is passed to Left.
            return Left(takes - (ZNet.instance.GetTime() - new System.DateTime(since)).TotalSeconds);
        }

        private static double Left(double left) =>
            RiteSpeedup.ReadyIn(WeatherKind.Kindred, PluginConfig.KindredGrowthMultiplier.Value, left);
    }
}
