/*
 * Harmony patches steer creature AI during two weather rites. Each MonsterAI and AnimalAI update
 * first goes through Shun, which returns one of three outcomes: it takes the whole update itself
 * (fleeing or holding back), it lets vanilla run but has the postfix flee if the foe is then lost,
 * or it leaves vanilla alone. Dull may also cut view and hearing for that one update, and the
 * finalizer restores them. Idle movement, random move points and structure target picks are
 * filtered separately, and damage taken near the Packward storm is stamped on the creature's ZDO
 * so nearby creatures of the same faction become provoked. Per-creature caches keyed by instance
 * ID hold homes, provocation, hold timers and Carrion path blocks, and ClearSession empties all of
 * them.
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
    // Two storms shape what animals do, each in its own way. Packward Wind keeps
    // them apart: an animal with its blood up that still senses its foe presses
    // on and fights, while one that does not leaves the area or turns back
    // toward its home. Carrion Rain draws them: an idle animal in the rain
    // walks toward the storm's centre, its senses dulled while it does.
    internal static class CreaturePatches
    {
        /// <summary>
        /// Passed to PatchGuard both to ask whether these patches are disabled and to report any
        /// exception they catch.
        /// </summary>
        private const string Feature = "Packward and Carrion Rites";
        private const float LostSight = 5f;
        private const float EdgeWait = 5f;
        /// <summary>
        /// Seconds a Carrion walker is left to vanilla after failing to reach the centre. The same
        /// 10 also sets the arrival distance to that centre, the smallest provoke search range and
        /// GiveUp's target timer.
        /// </summary>
        private const float NoPathWait = 10f;
        /// <summary>
        /// Extra distance added around the storm radius, the home radius and the location radius.
        /// It is also the shortest flee run and the stop distance when walking to the Carrion
        /// centre.
        /// </summary>
        private const float HomeMargin = 8f;
        private const float HomeRecheck = 5f;
        /// <summary>
        /// Seconds a found home stays cached. It is also reused as the longest flee run and as the
        /// ground height threshold for water checks in GoOut.
        /// </summary>
        private const float HomeKept = 30f;
        private const float SpawnerSpot = 1.5f;
        private const float ProvokeCheck = 1f;
        /// <summary>
        /// Per instance ID, when the current unbroken hold-back began and when it was last seen.
        /// Only HeldTooLong reads and writes it.
        /// </summary>
        private static readonly Dictionary<int, (float From, float To)> Holding = new Dictionary<int, (float, float)>();
        /// <summary>
        /// Per instance ID, the time until which Carrion steering leaves the animal to vanilla
        /// idling.
        /// </summary>
        private static readonly Dictionary<int, float> NoPathUntil = new Dictionary<int, float>();
        /// <summary>
        /// Cached home lookups. A found home is kept for HomeKept seconds, but a miss only for
        /// HomeRecheck seconds, so the search is retried sooner.
        /// </summary>
        private static readonly Dictionary<int, (bool Found, Vector3 Center, float Radius, float Until)> Homes = new Dictionary<int, (bool, Vector3, float, float)>();
        /// <summary>
        /// Every SpawnArea seen waking. FindHome searches it and prunes the destroyed ones.
        /// </summary>
        private static readonly HashSet<SpawnArea> Nests = new HashSet<SpawnArea>();
        /// <summary>
        /// Scratch list of destroyed nests. It is filled while Nests is enumerated and applied
        /// afterwards, because a HashSet cannot change during its own enumeration.
        /// </summary>
        private static readonly List<SpawnArea> GoneNests = new List<SpawnArea>();
        /// <summary>
        /// Per instance ID, the last Provoked answer and the time it expires.
        /// </summary>
        private static readonly Dictionary<int, (float Until, bool Provoked)> Provokes = new Dictionary<int, (float, bool)>();

        /// <summary>
        /// Empties every per-creature cache and the nest registry, so no instance ID or SpawnArea
        /// from one session is read in the next.
        /// </summary>
        internal static void ClearSession()
        {
            Homes.Clear();
            Nests.Clear();
            GoneNests.Clear();
            NoPathUntil.Clear();
            Provokes.Clear();
            Holding.Clear();
        }

        // While Packward blows, a steered creature near the storm, or one
        // aiming at a structure near it, cannot pick that structure to strike.
        private static void Refuse(BaseAI ai, ref StaticTarget target)
        {
            // A null result from the vanilla search passes through untouched.
            if (!target || PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            // A failure is reported to PatchGuard and leaves the vanilla target in place.
            try
            {
                if (Spares(ai, target))
                {
                    // Nulling the ref result makes the vanilla finder return no structure, so the
                    // creature picks no static target this time.
                    target = null;
                }
            }
            catch (Exception failure)
            {
                PatchGuard.Fail(Feature, failure);
            }
        }

        /// <summary>
        /// True when a structure target must be dropped. Away from home the rule is wide: the
        /// structure is spared when either the creature or the structure is within HomeMargin of
        /// the storm's reach.
        /// </summary>
        private static bool Spares(BaseAI ai, StaticTarget target)
        {
            if (!WeatherState.IsActive(WeatherKind.Packward) || !Owned(ai))
            {
                return false;
            }

            Character self = ai.m_character;
            if (!self || !CreatureRites.Steered(self, WeatherKind.Packward))
            {
                return false;
            }

            Vector3 position = self.transform.position;
            // Where WeatherState suspends the Packward rite at this spot, nothing is spared.
            if (WeatherState.Suspended(WeatherKind.Packward, position))
            {
                return false;
            }

            // At home, only a structure near the storm and outside the home is spared.
            if (HomeOf(ai, out Vector3 home, out float homeRadius) && Utils.DistanceXZ(position, home) <= homeRadius)
            {
                return WeatherState.Reaches(WeatherKind.Packward, target.GetCenter(), HomeMargin) && Utils.DistanceXZ(target.GetCenter(), home) > homeRadius;
            }

            return WeatherState.Reaches(WeatherKind.Packward, position, HomeMargin) || WeatherState.Reaches(WeatherKind.Packward, target.GetCenter(), HomeMargin);
        }

        // A foe counts as sensed when the animal has sensed it, or was hurt,
        // within the last few seconds.
        private static bool SensesFoe(BaseAI ai)
        {
            // AnimalAI and other non-monster AIs fall back to the plain HaveTarget check, with no
            // time window.
            if (!(ai is MonsterAI monster))
            {
                return ai.HaveTarget();
            }

            // A MonsterAI needs a target creature plus either a sense or a hit within LostSight
            // seconds. For example, a foe sensed 6 s ago still counts if the monster was hurt 2 s
            // ago.
            return monster.m_targetCreature
                && (monster.m_timeSinceSensedTargetCreature < LostSight || ai.m_timeSinceHurt < LostSight);
        }

        // When an update left a fighting animal with no sensed foe, it leaves
        // the Packward storm at once instead of waiting for the next update.
        private static void FleeIfNoTarget(BaseAI ai, Senses state)
        {
            // FleeAfter is set only by the UpdateAI prefixes when Shun returned Steer.FleeAfter,
            // so on every other update this postfix does nothing.
            if (!state.FleeAfter || PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                // If vanilla's update found the foe again, or the storm ended meanwhile, the
                // animal is left to act as vanilla chose.
                if (!ai || SensesFoe(ai) || !WeatherState.IsActive(WeatherKind.Packward))
                {
                    return;
                }

                // The exit radius is the storm radius plus HomeMargin, the same edge Shun uses.
                // For a homed animal the flee target may be its spawn point.
                GoOut(ai, state.Dt, WeatherState.Position(WeatherKind.Packward), PluginConfig.Radius(WeatherKind.Packward) + HomeMargin, HasHome(ai));
            }
            catch (Exception failure)
            {
                PatchGuard.Fail(Feature, failure);
            }
        }

        /// <summary>
        /// Only the instance that owns the network view steers. Every steering path checks this
        /// before it writes a mood or moves anything.
        /// </summary>
        private static bool Owned(BaseAI ai)
        {
            return ai.m_nview && ai.m_nview.IsValid() && ai.m_nview.IsOwner();
        }

        // Where an animal belongs, and how far that home reaches: the location
        // it spawned in, else a creature spawner or spawn area at its spawn
        // point. The answer is cached for a while, so the lookup runs rarely.
        private static bool HomeOf(BaseAI ai, out Vector3 center, out float radius)
        {
            int id = ai.GetInstanceID();
            float now = Time.time;
            // A missing or expired entry triggers a fresh FindHome. A miss is cached too, so an
            // animal without a home does not rescan every spawner and nest on each update.
            if (!Homes.TryGetValue(id, out (bool Found, Vector3 Center, float Radius, float Until) stored) || now >= stored.Until)
            {
                stored = FindHome(ai, out Vector3 place, out float range)
                    ? (true, place, range, now + HomeKept)
                    : (false, Vector3.zero, 0f, now + HomeRecheck);
                // The cache is bounded by clearing it outright once it passes 1000 entries. Every
                // creature then recomputes on its next call.
                if (Homes.Count > 1000)
                {
                    Homes.Clear();
                }

                Homes[id] = stored;
            }

            center = stored.Center;
            radius = stored.Radius;
            return stored.Found;
        }

        /// <summary>
        /// Searches in this order: the location containing the spawn point, then a creature spawner
        /// within SpawnerSpot of it, then a SpawnArea whose spawn radius plus half a unit covers
        /// it. The first match wins.
        /// </summary>
        private static bool FindHome(BaseAI ai, out Vector3 center, out float radius)
        {
            Vector3 first = ai.m_spawnPoint;
            Location location = Location.GetLocation(first, true);
            if (location)
            {
                center = location.transform.position;
                // Example: a location with a max radius of 20 yields a home radius of 28.
                radius = location.GetMaxRadius() + HomeMargin;
                return true;
            }

            // Spawner and nest homes start from the creature's own random move range, at least 2,
            // plus HomeMargin. A range of 20 gives 28.
            radius = Mathf.Max(ai.m_randomMoveRange, 2f) + HomeMargin;
            foreach (CreatureSpawner spawner in CreatureSpawner.m_creatureSpawners)
            {
                if (spawner && Utils.DistanceXZ(spawner.transform.position, first) <= SpawnerSpot)
                {
                    center = spawner.transform.position;
                    return true;
                }
            }

            foreach (SpawnArea nest in Nests)
            {
                if (!nest)
                {
                    GoneNests.Add(nest);
                    continue;
                }

                if (Utils.DistanceXZ(nest.transform.position, first) <= nest.m_spawnRadius + 0.5f)
                {
                    center = nest.transform.position;
                    // A nest adds its own spawn radius: a range of 20 and a spawn radius of 10
                    // give 28 + 10 = 38.
                    radius = radius + nest.m_spawnRadius;
                    return true;
                }
            }

            // Destroyed nests are pruned only when the scan ends without a match. An early return
            // leaves them queued in GoneNests for a later pass.
            foreach (SpawnArea nest in GoneNests)
            {
                Nests.Remove(nest);
            }

            GoneNests.Clear();
            center = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Wrapper that discards the home's position and radius. It shares HomeOf's cache.
        /// </summary>
        private static bool HasHome(BaseAI ai)
        {
            return HomeOf(ai, out Vector3 center, out float radius);
        }

        // Where an animal counts as having made its way home: at its spawn
        // point, or well inside its home.
        private static bool Arrived(BaseAI ai, Vector3 position, Vector3 home, float homeRadius)
        {
            // Example: with a home radius of 28, being within 20 of the centre, or within 3 of the
            // spawn point, ends the run home. The inner HomeMargin band keeps an animal that has
            // only just crossed the home edge heading inward.
            return Utils.DistanceXZ(position, ai.m_spawnPoint) <= 3f
                || Utils.DistanceXZ(position, home) <= homeRadius - HomeMargin;
        }

        /// <summary>
        /// Used by WanderPoint to let a homed animal keep choosing move points inside its home,
        /// even near the storm.
        /// </summary>
        private static bool AtHome(BaseAI ai, Vector3 position)
        {
            return HomeOf(ai, out Vector3 home, out float homeRadius) && Utils.DistanceXZ(position, home) <= homeRadius;
        }

        /// <summary>
        /// Outcome of Shun for the UpdateAI prefixes. None lets vanilla run as usual. Took means
        /// the update was done here and vanilla is skipped. FleeAfter lets vanilla run so the
        /// animal can fight, then has the postfix flee if no foe is sensed afterwards.
        /// </summary>
        private enum Steer
        {
            None,
            Took,
            FleeAfter
        }

        // The Packward's rite. An animal with its blood up that still senses
        // its foe keeps fighting. Otherwise one inside the storm leaves the
        // area, and one just outside it holds back while its target is inside.
        // An animal with a home is handled by ShunFromHome instead.
        private static Steer Shun(BaseAI ai, float dt, Character target, StaticTarget targetStatic)
        {
            if (!WeatherState.IsActive(WeatherKind.Packward) || !Owned(ai))
            {
                return Steer.None;
            }

            Character self = ai.m_character;
            ZDO zdo = ai.m_nview.GetZDO();
            // The mood is reset to None when the creature is not steered, or when the rite is
            // suspended at its spot, so a stale mood on the ZDO does not carry into later updates.
            if (!CreatureRites.Steered(self, WeatherKind.Packward))
            {
                CreatureRites.SetMood(zdo, CreatureRites.Mood.None);
                return Steer.None;
            }

            Vector3 center = WeatherState.Position(WeatherKind.Packward);
            float radius = PluginConfig.Radius(WeatherKind.Packward);
            Vector3 position = self.transform.position;
            if (WeatherState.Suspended(WeatherKind.Packward, position))
            {
                CreatureRites.SetMood(zdo, CreatureRites.Mood.None);
                return Steer.None;
            }

            // A homed animal is judged against its home instead. The rest of this method handles
            // homeless animals.
            if (HomeOf(ai, out Vector3 home, out float homeRadius))
            {
                return ShunFromHome(ai, dt, target, targetStatic, home, homeRadius);
            }

            CreatureRites.Mood mood = CreatureRites.MoodOf(zdo);
            float distance = Utils.DistanceXZ(position, center);
            CreatureRites.Mood wanted = CreatureRites.Mood.None;
            // Blood is up when the animal was hurt within PackwardFightSeconds, or when it is
            // provoked. Provoked is only asked near the storm and only when not already fighting,
            // which limits how often its scan over all AIs runs.
            bool fighting = ai.m_timeSinceHurt < PluginConfig.PackwardFightSeconds.Value;
            bool provoked = !fighting && distance <= radius + HomeMargin && Provoked(ai);
            bool bloodUp = fighting || provoked;
            // Fleeing starts inside the radius but, once under way, lasts out to radius plus
            // HomeMargin. Example with a radius of 40: an animal at 45 starts no flight, while one
            // already fleeing at 45 keeps going until it is past 48.
            if (!bloodUp || !SensesFoe(ai))
            {
                if (distance <= radius || (mood == CreatureRites.Mood.Fleeing && distance <= radius + HomeMargin))
                {
                    wanted = CreatureRites.Mood.Fleeing;
                }
                else if (distance <= radius + HomeMargin && TargetInside(target, targetStatic, center, radius, out Vector3 _))
                {
                    // Holding back needs a target inside the storm. The AnimalAI prefix passes no
                    // targets, so those animals never hold back; they only flee or are left alone.
                    wanted = CreatureRites.Mood.HoldingBack;
                }
            }

            // A hold that has lasted LostSight seconds turns into flight. GiveUp drops the target
            // and sets the target timer to NoPathWait.
            if (wanted == CreatureRites.Mood.HoldingBack && HeldTooLong(ai))
            {
                wanted = CreatureRites.Mood.Fleeing;
                GiveUp(ai);
            }

            // The mood is written to the ZDO, and logged, only when it changes.
            if (wanted != mood)
            {
                CreatureRites.SetMood(zdo, wanted);
                if (wanted != CreatureRites.Mood.None)
                {
                    Plugin.ModLogger.LogDebug($"Packward Rite: {self.m_name} {(wanted == CreatureRites.Mood.Fleeing ? "leaves the area" : "holds back")}.");
                }
            }

            if (wanted == CreatureRites.Mood.None)
            {
                return Steer.None;
            }

            // Reached only with blood up but no sensed foe. Vanilla gets this update, and
            // FleeIfNoTarget runs the flight after it if the foe is still lost.
            if (bloodUp && wanted == CreatureRites.Mood.Fleeing)
            {
                return Steer.FleeAfter;
            }

            // Runs only the base BaseAI part of the update. If that reports false, the steering
            // below is skipped and the caller's vanilla update runs.
            if (!BaseUpdate.Run(ai, dt))
            {
                return Steer.None;
            }

            if (wanted == CreatureRites.Mood.Fleeing)
            {
                GoOut(ai, dt, center, radius + HomeMargin, false);
            }
            else
            {
                // Holding back means standing still and only turning to face the target.
                ai.StopMoving();
                if (TargetInside(target, targetStatic, center, radius, out Vector3 spot))
                {
                    ai.LookAt(spot);
                }
            }

            return Steer.Took;
        }

        // An animal with a home: outside it and near the storm it goes back
        // home; once there, it holds back while its target is near the storm
        // and outside the home.
        private static Steer ShunFromHome(BaseAI ai, float dt, Character target, StaticTarget targetStatic, Vector3 home, float homeRadius)
        {
            ZDO zdo = ai.m_nview.GetZDO();
            Vector3 center = WeatherState.Position(WeatherKind.Packward);
            // Here the radius already includes HomeMargin. Example: a storm radius of 40 gives 48,
            // and an animal already heading home keeps fleeing out to 56.
            float radius = PluginConfig.Radius(WeatherKind.Packward) + HomeMargin;
            Vector3 position = ai.m_character.transform.position;
            float distance = Utils.DistanceXZ(position, center);
            bool indoors = Utils.DistanceXZ(position, home) <= homeRadius;
            CreatureRites.Mood mood = CreatureRites.MoodOf(zdo);
            // In this method a Fleeing mood means the animal is on its way home.
            bool backHome = mood == CreatureRites.Mood.Fleeing;
            // Provoked is checked only when the animal was not hurt recently and is within the
            // widened radius, because the || stops at the first true.
            bool fighting = ai.m_timeSinceHurt < PluginConfig.PackwardFightSeconds.Value
                || (distance <= radius && Provoked(ai));
            CreatureRites.Mood wanted = CreatureRites.Mood.None;
            if (!fighting || !SensesFoe(ai))
            {
                if (indoors)
                {
                    // Inside the home, a run home continues until Arrived. Once arrived, Forget
                    // drops the target and zeroes the target timer, and the animal then holds back
                    // only while its target is near the storm and outside the home.
                    if (backHome && !Arrived(ai, position, home, homeRadius))
                    {
                        wanted = CreatureRites.Mood.Fleeing;
                    }
                    else
                    {
                        if (backHome)
                        {
                            Forget(ai);
                        }

                        if (TargetOut(target, targetStatic, center, radius, home, homeRadius, out Vector3 _))
                        {
                            wanted = CreatureRites.Mood.HoldingBack;
                        }
                    }
                }
                else if (distance <= radius + (backHome ? HomeMargin : 0f))
                {
                    wanted = CreatureRites.Mood.Fleeing;
                }
            }

            // Here an overlong hold ends in None rather than flight, since the animal is already
            // at home. GiveUp still drops its target.
            if (wanted == CreatureRites.Mood.HoldingBack && HeldTooLong(ai))
            {
                wanted = CreatureRites.Mood.None;
                GiveUp(ai);
            }

            if (wanted != mood)
            {
                CreatureRites.SetMood(zdo, wanted);
                if (wanted != CreatureRites.Mood.None)
                {
                    Plugin.ModLogger.LogDebug($"Packward Rite: {ai.m_character.m_name} {(wanted == CreatureRites.Mood.Fleeing ? "goes back home" : "holds back at home")}.");
                }
            }

            if (wanted == CreatureRites.Mood.None)
            {
                return Steer.None;
            }

            if (fighting && wanted == CreatureRites.Mood.Fleeing)
            {
                return Steer.FleeAfter;
            }

            if (!BaseUpdate.Run(ai, dt))
            {
                return Steer.None;
            }

            if (wanted == CreatureRites.Mood.Fleeing)
            {
                // With home set, GoOut heads for the spawn point when a path to it exists.
                GoOut(ai, dt, center, radius, true);
            }
            else
            {
                ai.StopMoving();
                if (TargetOut(target, targetStatic, center, radius, home, homeRadius, out Vector3 spot))
                {
                    ai.LookAt(spot);
                }
            }

            return Steer.Took;
        }

        // A target within reach of the storm and outside the home.
        private static bool TargetOut(Character target, StaticTarget targetStatic, Vector3 center, float reach, Vector3 home, float homeRadius, out Vector3 at)
        {
            // When there is both a creature and a structure, the creature's position wins. With
            // neither, the result is false and the point is zero.
            at = target
                ? target.transform.position
                : targetStatic
                    ? targetStatic.GetCenter()
                    : Vector3.zero;
            return (target || targetStatic)
                && Utils.DistanceXZ(at, center) <= reach
                && Utils.DistanceXZ(at, home) > homeRadius;
        }

        // Holding back gives way once it has lasted a few seconds without a break.
        private static bool HeldTooLong(BaseAI ai)
        {
            // A hold counts as unbroken while calls come at most ProvokeCheck (1 s) apart.
            // Example: called every frame from t=10, it returns true at t=15. A 1.5 s gap at t=12
            // restarts the count, so true comes at t=17 instead.
            int id = ai.GetInstanceID();
            float now = Time.time;
            if (!Holding.TryGetValue(id, out (float From, float To) held) || now - held.To > ProvokeCheck)
            {
                held = (now, now);
            }

            if (now - held.From >= LostSight)
            {
                // The record is removed when it fires, so the next hold starts counting from
                // scratch.
                Holding.Remove(id);
                return true;
            }

            Holding[id] = (held.From, now);
            // Clearing the map once it passes 500 entries bounds its size. This also drops the
            // entry just written, so every hold in progress restarts.
            if (Holding.Count > 500)
            {
                Holding.Clear();
            }

            return false;
        }

        /// <summary>
        /// Used when an animal has arrived home. It drops any monster target, sets the target timer
        /// to zero, then clears the alert.
        /// </summary>
        private static void Forget(BaseAI ai)
        {
            if (ai is MonsterAI monster)
            {
                monster.m_targetCreature = null;
                monster.m_targetStatic = null;
                monster.m_updateTargetTimer = 0f;
            }

            ai.SetAlerted(false);
        }

        /// <summary>
        /// Used when a hold lasts too long. It works like Forget, but sets the target timer to
        /// NoPathWait instead of zero.
        /// </summary>
        private static void GiveUp(BaseAI ai)
        {
            if (ai is MonsterAI monster)
            {
                monster.m_targetCreature = null;
                monster.m_targetStatic = null;
                monster.m_updateTargetTimer = NoPathWait;
            }

            ai.SetAlerted(false);
        }

        // Whether a creature of the same faction within view range was hurt
        // lately. Becoming provoked alerts the animal. The answer is cached
        // for a second.
        private static bool Provoked(BaseAI ai)
        {
            // Each creature's provoked status is searched at most once per ProvokeCheck second.
            // Within that window the cached answer is returned.
            int id = ai.GetInstanceID();
            float now = Time.time;
            if (Provokes.TryGetValue(id, out (float Until, bool Provoked) read) && now < read.Until)
            {
                return read.Provoked;
            }

            bool found = false;
            Character list = ai.m_character;
            Vector3 position = list.transform.position;
            // The search range is the view range, but never under 10 units. Distance here is full
            // 3D, unlike the XZ distances used elsewhere in this class.
            float range = Mathf.Max(ai.m_viewRange, NoPathWait);
            foreach (BaseAI other in BaseAI.BaseAIInstances)
            {
                if (!other || other == ai || !other.m_nview || !other.m_nview.IsValid())
                {
                    continue;
                }

                Character body = other.m_character;
                if (!body || body.GetFaction() != list.GetFaction()
                    || Vector3.Distance(position, body.transform.position) > range)
                {
                    continue;
                }

                // HurtLately reads the stamp that the Hurt postfix writes on a creature damaged
                // near the Packward storm, so one hurt member of a faction provokes the others
                // around it.
                if (CreatureRites.HurtLately(other.m_nview.GetZDO()))
                {
                    found = true;
                    break;
                }
            }

            // read still holds the expired cached answer, or false when there was no entry. Alert
            // therefore fires only when the answer turns from false to true.
            if (found && !read.Provoked)
            {
                ai.Alert();
            }

            Provokes[id] = (now + ProvokeCheck, found);
            // The cache is cleared wholesale once it passes 500 entries.
            if (Provokes.Count > 500)
            {
                Provokes.Clear();
            }

            return found;
        }

        /// <summary>
        /// Picks the target the same way as TargetOut, but judges it only by its distance to the
        /// storm centre.
        /// </summary>
        private static bool TargetInside(Character target, StaticTarget targetStatic, Vector3 center, float radius, out Vector3 at)
        {
            at = target
                ? target.transform.position
                : targetStatic
                    ? targetStatic.GetCenter()
                    : Vector3.zero;
            return (target || targetStatic) && Utils.DistanceXZ(at, center) <= radius;
        }

        // Runs the animal out of the storm using vanilla's flee target: home
        // to its spawn point when it has one and can reach it, else to a
        // reachable point beyond the storm's edge.
        private static void GoOut(BaseAI ai, float dt, Vector3 center, float exitRadius, bool home)
        {
            // The flee target is kept between intervals, so MoveTo below keeps heading for the
            // last choice on updates that pick nothing new.
            Vector3 self = ai.transform.position;
            float now = Time.time;
            // The flee target is picked afresh on vanilla's flee interval.
            if (now - ai.m_fleeTargetUpdateTime > ai.m_fleeInterval)
            {
                // Both timestamps are set to now. m_lastFlee is vanilla's own record of the last
                // flight.
                ai.m_fleeTargetUpdateTime = now;
                ai.m_lastFlee = now;
                if (home && ai.HavePath(ai.m_spawnPoint))
                {
                    ai.m_fleeTarget = ai.m_spawnPoint;
                }
                else
                {
                    // "Away" is the flat direction from the storm centre to the creature. A
                    // creature within 0.1 units of the centre gets a random heading instead.
                    Vector3 away = self - center;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f)
                    {
                        away = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                    }

                    away.Normalize();
                    // The run aims 4 units past the exit edge, clamped to 8..30. Example with an
                    // exit radius of 48: at distance 30 the run is 22; at distance 46 it is 6,
                    // raised to 8; at distance 5 it is 47, cut to 30.
                    float run = Mathf.Clamp(exitRadius - Utils.DistanceXZ(self, center) + 4f, HomeMargin, HomeKept);
                    Vector3 resting = self + away * run;
                    // Up to ten candidates are tried: the first straight away, the rest turned up
                    // to 70 degrees either way. A candidate needs a path, ground not below
                    // HomeKept for a water-avoiding creature that is not already swimming, and no
                    // lava for a creature that avoids it. If none passes, the straight-away point
                    // is used anyway.
                    for (int tried = 0; tried < 10; tried++)
                    {
                        Vector3 candidate = self + Quaternion.Euler(0f, tried == 0 ? 0f : UnityEngine.Random.Range(-70f, 70f), 0f) * away * run;
                        if (!ai.HavePath(candidate)
                            || (ai.m_avoidWater && !ai.m_character.IsSwimming() && ZoneSystem.instance.GetSolidHeight(candidate) < HomeKept)
                            || (ai.m_avoidLavaFlee && ZoneSystem.instance.IsLava(candidate, false)))
                        {
                            continue;
                        }

                        resting = candidate;
                        break;
                    }

                    ai.m_fleeTarget = resting;
                }
            }

            // Runs toward the flee target, stopping within 1 unit of it.
            ai.MoveTo(dt, ai.m_fleeTarget, 1f, true);
        }

        // The Carrion dulling: while the rain reaches an unalerted animal
        // without a target, its view and hearing ranges are cut to the
        // configured fraction for this update. Restore puts them back.
        private static void Dull(BaseAI ai, ref Senses senses)
        {
            // Only an owned creature that is not alerted and has no target is dulled. The Carrion
            // reach check uses no extra margin.
            if (!WeatherState.IsActive(WeatherKind.Carrion)
                || !Owned(ai)
                || ai.IsAlerted()
                || ai.HaveTarget())
            {
                return;
            }

            Character self = ai.m_character;
            if (!WeatherState.Reaches(WeatherKind.Carrion, self.transform.position, 0f))
            {
                return;
            }

            if (!CreatureRites.Steered(self, WeatherKind.Carrion))
            {
                return;
            }

            float fraction = PluginConfig.CarrionSenses.Value;
            // The untouched ranges are saved in the state first, so Restore in the finalizer can
            // put them back whatever happens during the update. Example: with a fraction of 0.5, a
            // view range of 30 becomes 15.
            senses = new Senses { Dulled = true, View = ai.m_viewRange, Hear = ai.m_hearRange };
            ai.m_viewRange *= fraction;
            // A hearing range of 1000 or more is left unchanged.
            if (ai.m_hearRange < 1000f)
            {
                ai.m_hearRange *= fraction;
            }
        }

        /// <summary>
        /// Runs as the finalizer, so it also runs when the prefix skipped vanilla or the update
        /// threw. A default state, with Dulled false, changes nothing.
        /// </summary>
        private static void Restore(BaseAI ai, Senses senses)
        {
            if (!senses.Dulled || !ai)
            {
                return;
            }

            ai.m_viewRange = senses.View;
            ai.m_hearRange = senses.Hear;
        }

        // Replaces an idle step. While Packward blows, an animal without a
        // home whose spawn point is near the storm wanders around where it
        // stands instead of around its spawn point. While Carrion rains on an
        // animal, it walks toward the storm's centre and wanders there; when
        // it cannot get there, it is left to vanilla idling for a while.
        private static bool Wander(BaseAI ai, float dt)
        {
            // A true result makes the Idle prefix skip vanilla idling.
            Character self = ai.m_character;
            if (!self || !Owned(ai))
            {
                return false;
            }

            Vector3 position = self.transform.position;
            // Packward takes precedence: while it blows, Carrion is never considered in this
            // method.
            if (WeatherState.IsActive(WeatherKind.Packward))
            {
                // Only homeless, steered animals whose spawn point lies near the storm are moved.
                // They wander around where they stand rather than around that spawn point, and
                // WanderPoint separately rejects move points near the storm.
                if (!WeatherState.Reaches(WeatherKind.Packward, ai.m_spawnPoint, HomeMargin))
                {
                    return false;
                }

                if (!CreatureRites.Steered(self, WeatherKind.Packward) || HasHome(ai))
                {
                    return false;
                }

                ai.RandomMovement(dt, position, true);
                return true;
            }

            if (!WeatherState.IsActive(WeatherKind.Carrion) || !WeatherState.Reaches(WeatherKind.Carrion, position, 0f))
            {
                return false;
            }

            if (!CreatureRites.Steered(self, WeatherKind.Carrion))
            {
                return false;
            }

            int id = ai.GetInstanceID();
            // A blocked animal is left to vanilla until its time runs out, after which the entry
            // is removed.
            if (NoPathUntil.TryGetValue(id, out float blockedUntil))
            {
                if (Time.time < blockedUntil)
                {
                    return false;
                }

                NoPathUntil.Remove(id);
            }

            Vector3 center = WeatherState.Position(WeatherKind.Carrion);
            // Within 10 units of the centre, the animal wanders in a 6-unit circle around it.
            if (Utils.DistanceXZ(position, center) <= NoPathWait)
            {
                ai.RandomMovementArroundPoint(dt, center, 6f, false);
                return true;
            }

            // MoveTo toward the centre stops within 8 units, so a true result while still more
            // than 10 away is taken as no way through. The animal is then left to vanilla for 10
            // seconds.
            if (ai.MoveTo(dt, center, HomeMargin, false) && Utils.DistanceXZ(position, center) > NoPathWait)
            {
                NoPathUntil[id] = Time.time + NoPathWait;
                // The map is cleared wholesale once it passes 500 entries.
                if (NoPathUntil.Count > 500)
                {
                    NoPathUntil.Clear();
                }
            }

            return true;
        }

        /// <summary>
        /// Harmony replaces Run's body with a copy of the unpatched BaseAI.UpdateAI, so Shun can
        /// run the base part of the update without the subclass logic. The stub's own body answers
        /// only if the reverse patch was not applied.
        /// </summary>
        [HarmonyPatch]
        private static class BaseUpdate
        {
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
            [HarmonyReversePatch]
            internal static bool Run(BaseAI instance, float dt)
            {
                _ = instance;
                _ = dt;
                return false;
            }
        }

        /// <summary>
        /// A monster's update runs in this order: drop a spared static target, run Shun unless the
        /// monster is asleep, and skip vanilla on Took. Otherwise the prefix records the flee flag
        /// and delta time and may dull senses. The postfix may then flee, and the finalizer always
        /// restores senses.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        private static class Monsters
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result, out Senses __state)
            {
                __state = default;
                if (PatchGuard.IsDisabled(Feature))
                {
                    return true;
                }

                try
                {
                    if (__instance.m_targetStatic && Spares(__instance, __instance.m_targetStatic))
                    {
                        __instance.m_targetStatic = null;
                    }

                    // A sleeping monster gets no Packward steering but can still be dulled.
                    Steer steer = __instance.IsSleeping() ? Steer.None : Shun(__instance, dt, __instance.m_targetCreature, __instance.m_targetStatic);
                    if (steer == Steer.Took)
                    {
                        // Setting __result to true reports the update as handled, since Shun took
                        // it.
                        __result = true;
                        return false;
                    }

                    __state.FleeAfter = steer == Steer.FleeAfter;
                    __state.Dt = dt;
                    Dull(__instance, ref __state);
                }
                catch (Exception failure)
                {
                    // On failure vanilla still runs, and whatever part of __state was filled is
                    // still restored by the finalizer.
                    PatchGuard.Fail(Feature, failure);
                }

                return true;
            }

            private static void Postfix(MonsterAI __instance, Senses __state)
            {
                FleeIfNoTarget(__instance, __state);
            }

            private static Exception Finalizer(MonsterAI __instance, Senses __state, Exception __exception)
            {
                Restore(__instance, __state);
                return __exception;
            }
        }

        /// <summary>
        /// Follows the same flow as Monsters, but without the sleep check or static target
        /// handling. Shun gets no targets here, so these animals only flee or are left alone.
        /// </summary>
        [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
        private static class Animals
        {
            private static bool Prefix(AnimalAI __instance, float dt, ref bool __result, out Senses __state)
            {
                __state = default;
                if (PatchGuard.IsDisabled(Feature))
                {
                    return true;
                }

                try
                {
                    Steer steer = Shun(__instance, dt, null, null);
                    if (steer == Steer.Took)
                    {
                        __result = true;
                        return false;
                    }

                    __state.FleeAfter = steer == Steer.FleeAfter;
                    __state.Dt = dt;
                    Dull(__instance, ref __state);
                }
                catch (Exception failure)
                {
                    PatchGuard.Fail(Feature, failure);
                }

                return true;
            }

            private static void Postfix(AnimalAI __instance, Senses __state)
            {
                FleeIfNoTarget(__instance, __state);
            }

            private static Exception Finalizer(AnimalAI __instance, Senses __state, Exception __exception)
            {
                Restore(__instance, __state);
                return __exception;
            }
        }

        /// <summary>
        /// Stamps the network time on the ZDO of a steered creature hurt near the Packward storm.
        /// Provoked reads these stamps on nearby creatures of the same faction.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.OnDamaged))]
        private static class Hurt
        {
            private static void Postfix(BaseAI __instance)
            {
                if (PatchGuard.IsDisabled(Feature))
                {
                    return;
                }

                try
                {
                    if (!WeatherState.IsActive(WeatherKind.Packward) || !Owned(__instance) || !ZNet.instance)
                    {
                        return;
                    }

                    Character self = __instance.m_character;
                    if (!WeatherState.Reaches(WeatherKind.Packward, self.transform.position, HomeMargin)
                        || !CreatureRites.Steered(self, WeatherKind.Packward))
                    {
                        return;
                    }

                    // The stamp uses ZNet's time, which is why ZNet.instance is checked first.
                    __instance.m_nview.GetZDO().Set(CreatureRites.HurtKey, ZNet.instance.GetTime().Ticks);
                }
                catch (Exception failure)
                {
                    PatchGuard.Fail(Feature, failure);
                }
            }
        }

        /// <summary>
        /// Both structure searches pass through Refuse, so neither the priority search nor the
        /// random search yields a spared structure.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindClosestStaticPriorityTarget))]
        private static class PriorityStructure
        {
            private static void Postfix(BaseAI __instance, ref StaticTarget __result)
            {
                Refuse(__instance, ref __result);
            }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindRandomStaticTarget))]
        private static class RandomStructure
        {
            private static void Postfix(BaseAI __instance, ref StaticTarget __result)
            {
                Refuse(__instance, ref __result);
            }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IdleMovement))]
        private static class Idle
        {
            /// <summary>
            /// Returning false skips vanilla idling, which happens exactly when Wander handled the
            /// step. On an exception, vanilla runs.
            /// </summary>
            private static bool Prefix(BaseAI __instance, float dt)
            {
                if (PatchGuard.IsDisabled(Feature))
                {
                    return true;
                }

                try
                {
                    return !Wander(__instance, dt);
                }
                catch (Exception failure)
                {
                    PatchGuard.Fail(Feature, failure);
                    return true;
                }
            }
        }

        /// <summary>
        /// Patched by name string. It rejects a random move point within 4 units of the Packward
        /// reach for a steered creature, unless the point lies in that creature's home.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "IsValidRandomMovePoint")]
        private static class WanderPoint
        {
            private static void Postfix(BaseAI __instance, Vector3 point, ref bool __result)
            {
                if (!__result || PatchGuard.IsDisabled(Feature) || !WeatherState.IsActive(WeatherKind.Packward))
                {
                    return;
                }

                try
                {
                    if (WeatherState.Reaches(WeatherKind.Packward, point, 4f)
                        && CreatureRites.Steered(__instance.m_character, WeatherKind.Packward)
                        && !AtHome(__instance, point))
                    {
                        __result = false;
                    }
                }
                catch (Exception failure)
                {
                    PatchGuard.Fail(Feature, failure);
                }
            }
        }

        /// <summary>
        /// Registers every SpawnArea as it wakes, so FindHome can match a spawn point to a nest
        /// without searching the scene.
        /// </summary>
        [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.Awake))]
        private static class NestLoaded
        {
            private static void Postfix(SpawnArea __instance)
            {
                if (__instance)
                {
                    Nests.Add(__instance);
                }
            }
        }

        /// <summary>
        /// Carries data from an UpdateAI prefix to its postfix and finalizer through Harmony's
        /// __state: the undulled ranges with their flag, and the flee-after flag with the update's
        /// delta time.
        /// </summary>
        private struct Senses
        {
            internal bool Dulled;
            internal float View;
            internal float Hear;
            internal bool FleeAfter;
            internal float Dt;
        }
    }
}
