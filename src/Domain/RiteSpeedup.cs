/*
 * Once per interval, this code speeds up listed kinds of work on objects near active weather and
 * pays owned objects back for sped time they missed. It first maps scene prefabs to entries in
 * Works, then records weather spans and works out which works are active or still owed. It then
 * walks the scene's networked instances. For each object this client owns, it either hurries live
 * work each pass or catches it up from recorded history, storing a millisecond mark in the
 * object's data. Near the local player it also keeps station fire and glow effects and shows motes
 * on randomly chosen busy spots. All per-work arrays share the index of Works, and ClearSession
 * resets them between sessions.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // speeds up the listed kinds of work while their weather kind is active, and catches
    // owned objects up on the time they were owed.
    internal static class RiteSpeedup
    {
        /// <summary>
        /// data key for the network time, in milliseconds, that a spot has been caught up to; Mark
        /// never writes below 1, so 0 or absent reads as no mark.
        /// </summary>
        internal static readonly int SpedKey = "TempestRite_SpedTo".GetStableHashCode();
        private const string Feature = "Rite speedup";
        /// <summary>
        /// Update runs at most once per this many seconds of Time.time; the live hurry in Tick pays
        /// speed-1 seconds per pass on that basis.
        /// </summary>
        private const float Interval = 1f;
        private const float SettleSeconds = 5f;
        /// <summary>
        /// an idle or suspended spot's mark moves on only once it is at least this old, which keeps
        /// data writes rare.
        /// </summary>
        private const double IdleMarkSeconds = 30d;
        /// <summary>
        /// horizontal distance from the local player within which effects are kept and motes shown.
        /// </summary>
        private const float ShowRange = 80f;

        /// <summary>
        /// a work's position here is the index stored in _prefabs and used by every per-work array
        /// below; a prefab belongs to the first work whose Takes answers, so order decides ties.
        /// </summary>
        private static readonly SpedWork[] Works =
        {
            VerdantGrowth.Work,
            StationWork.Fermenting,
            StationWork.Cooking,
            TaprootFlow.Refining,
            StationWork.Smelting,
            KindredBreeding.Work,
            SpawnerSpur.Work,
            SentryTargets.Work,
            TaprootFlow.Extracting,
            TaprootFlow.Refilling,
            DropAnchor.Work,
            LureSurge.Work,
            RestKindle.Work
        };

        /// <summary>
        /// reused each tick to avoid allocating, and cleared afterwards so no views are held
        /// between passes.
        /// </summary>
        private static readonly List<KeyValuePair<ZDO, ZNetView>> Instances = new List<KeyValuePair<ZDO, ZNetView>>();
        /// <summary>
        /// Active means the work's weather kind is active now, Show means motes are due this pass,
        /// and Owing means the work catches up and history still holds a span of its kind.
        /// </summary>
        private static readonly bool[] Active = new bool[Works.Length];
        private static readonly bool[] Show = new bool[Works.Length];
        private static readonly bool[] Owing = new bool[Works.Length];

        // each kind whose work catches up, once, in the works' listing order.
        private static readonly WeatherKind[] Kinds = KindsCaughtUp();

        // when each spot was first seen without progress.
        private static readonly Dictionary<ZDO, float> FirstSeen = new Dictionary<ZDO, float>();

        /// <summary>
        /// Time.time before which the work shows no more motes; it is set only after a burst
        /// succeeds.
        /// </summary>
        private static readonly float[] NextMotes = new float[Works.Length];

        // each work's spots that may show motes this pass, one bucket apiece.
        private static readonly List<(ZNetView view, Vector3 pos, float rise)>[] Working = MakeWorking();

        // the spot most lately shown, per work - kept out of the next pick.
        private static readonly ZNetView[] LastShown = new ZNetView[Works.Length];

        private static List<(ZNetView view, Vector3 pos, float rise)>[] MakeWorking()
        {
            var buckets = new List<(ZNetView view, Vector3 pos, float rise)>[Works.Length];
            for (var i = 0; i < buckets.Length; i++)
                buckets[i] = new List<(ZNetView, Vector3, float)>();
            return buckets;
        }

        /// <summary>
        /// relies on Works being initialised first, which holds because static fields initialise in
        /// textual order; two catching-up works sharing a kind yield it once.
        /// </summary>
        private static WeatherKind[] KindsCaughtUp()
        {
            var kinds = new List<WeatherKind>();
            foreach (var work in Works)
                if (work.CatchesUp && !kinds.Contains(work.Kind))
                    kinds.Add(work.Kind);
            return kinds.ToArray();
        }
        /// <summary>
        /// prefab name hash to (work index, mote rise); null until Prefabs builds it.
        /// </summary>
        private static Dictionary<int, (int kind, float rise)> _prefabs;
        private static float _next;
        private static float _nextPrune;
        /// <summary>
        /// zeroing the timers makes the next Update and prune run at once; per-work views and
        /// buckets are dropped so nothing from the old scene is touched.
        /// </summary>
        internal static void ClearSession()
        {
            _next = 0f;
            _nextPrune = 0f;
            FirstSeen.Clear();
            RiteHistory.ClearSession();
            for (var i = 0; i < Works.Length; i++)
            {
                NextMotes[i] = 0f;
                LastShown[i] = null;
                Working[i].Clear();
            }

            SmelterFire.ClearSession();
            DropAnchor.ClearSession();
            LureGlow.ClearSession();
            TetherGlow.ClearSession();
        }

        /// <summary>
        /// None for prefabs no work takes, or while the scene isn't there to build the map.
        /// </summary>
        internal static WeatherKind KindOf(int prefab)
        {
            if (!Prefabs() || !_prefabs.TryGetValue(prefab, out var work))
                return WeatherKind.None;

            return Works[work.kind].Kind;
        }
        internal static bool Takes(WeatherKind kind, int prefab)
        {
            return Prefabs() && _prefabs.TryGetValue(prefab, out var work) && Works[work.kind].Kind == kind;
        }

        internal static bool Speeds(WeatherKind kind, Component component)
        {
            return WeatherState.IsActive(kind) && WeatherState.Reaches(kind, component.transform.position);
        }

        // how long work with the given time left takes, sped while the kind lasts.
        internal static double ReadyIn(WeatherKind kind, float speed, double left)
        {
            if (left <= 0d) return 0d;

            double s = Math.Max(1f, speed);
            double spell = Math.Max(0f, WeatherState.Remaining(kind));

            // e.g. speed 3, 10 s of weather left: 12 s of work takes 12/3 = 4 s; 45 s of work
            // takes 10 + (45 - 30) = 25 s. Speeds below 1 count as 1, and negative remaining time
            // as 0.
            return left <= spell * s ? left / s : spell + (left - spell * s);
        }

        internal static void MarkNow(ZDO zdo)
        {
            if (!ZNet.instance || !Prefabs() || !_prefabs.TryGetValue(zdo.GetPrefab(), out var work) ||
                !Works[work.kind].CatchesUp)
                return;

            Mark(zdo, ZNet.instance.GetTimeSeconds());
        }

        // the later of the stored mark and the work's own reading.
        internal static double SpedTo(ZDO zdo, SpedWork work = null)
        {
            // with no stored mark and no reading from the work, the result is negative infinity,
            // so all recorded history counts as owed.
            var since = zdo.GetLong(SpedKey, 0L);
            var read = since > 0 ? since / 1000d : double.NegativeInfinity;
            var gap = work?.Since(zdo);

            return Math.Max(read, gap ?? double.NegativeInfinity);
        }

        internal static bool Owed(ZDO zdo, Vector3 position)
        {
            if (!Prefabs() || !_prefabs.TryGetValue(zdo.GetPrefab(), out var work))
                return false;

            var kind = Works[work.kind];

            return kind.CatchesUp && RiteHistory.Pending(kind.Kind, position, SpedTo(zdo, kind));
        }

        private static void Mark(ZDO zdo, double now)
        {
            // the floor of 1 keeps a mark made at time 0 readable as set.
            zdo.Set(SpedKey, Math.Max(1L, (long)(now * 1000d)));
        }

        internal static double? FromTicks(long ticks)
        {
            // e.g. 25,000,000 ticks gives 2.5 seconds; 0 or 1 tick gives null.
            return ticks > 1L ? ticks / (double)TimeSpan.TicksPerSecond : (double?)null;
        }

        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature) || Time.time < _next) return;
            _next = Time.time + Interval;

            try
            {
                // without the network or scene the pass ends early, but the effect helpers are
                // still swept as at the end of a normal pass.
                if (!ZNet.instance || !ZNetScene.instance || !Prefabs())
                {
                    SmelterFire.Sweep();
                    DropAnchor.Sweep();
                    LureGlow.Sweep();
                    return;
                }

                var now = ZNet.instance.GetTimeSeconds();
                // spans are tracked before Owing is read from RiteHistory.All below, so this pass
                // sees them.
                RiteHistory.Track(Kinds, now);

                var anyCaughtUp = false;
                for (var i = 0; i < Works.Length; i++)
                {
                    // bool |= does not short-circuit, so Active and Owing are filled for every
                    // work even after one is found.
                    anyCaughtUp |= Active[i] = WeatherState.IsActive(Works[i].Kind);
                    anyCaughtUp |= Owing[i] = Works[i].CatchesUp && HasSpan(Works[i].Kind);
                }

                if (!anyCaughtUp)
                {
                    // with nothing active or owed, settle timing restarts from scratch next time.
                    FirstSeen.Clear();
                    SmelterFire.Sweep();
                    DropAnchor.Sweep();
                    LureGlow.Sweep();
                    return;
                }

                Tick(now);
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
            }
        }

        // whether any recorded span of the kind remains.
        private static bool HasSpan(WeatherKind kind)
        {
            foreach (var span in RiteHistory.All)
                if (span.Kind == kind)
                    return true;

            return false;
        }

        private static void Tick(double now)
        {
            var player = Player.m_localPlayer;
            var playerPos = player ? player.transform.position : Vector3.zero;

            for (var i = 0; i < Works.Length; i++)
            {
                Show[i] = player && Works[i].ShowMotes && Time.time >= NextMotes[i];
                Working[i].Clear();
            }

            // only the owner of a spot's data hurries or marks it; other clients only show
            // effects.
            var self = ZDOMan.GetSessionID();
            Instances.Clear();
            Instances.AddRange(ZNetScene.instance.m_instances);

            foreach (var kvp in Instances)
            {
                var zdo = kvp.Key;
                if (!_prefabs.TryGetValue(zdo.GetPrefab(), out var work)) continue;

                var kind = work.kind;
                if (!Active[kind] && !Owing[kind]) continue;

                var spot = Works[kind];
                var pos = zdo.GetPosition();
                var view = kvp.Value;
                if (!view) continue;

                // busy is set only when CatchUp ran; later steps ask Busy only if it is still
                // unknown, so each spot calls Busy at most once per pass.
                var mine = zdo.GetOwner() == self;

                // known only where it was already checked.
                bool? busy = Owing[kind] && mine ? CatchUp(zdo, view, spot, pos, now) : null;

                // catch-up has already run whatever the reach; live hurrying and effects need the
                // kind active and reaching this position.
                if (!Active[kind] || !WeatherState.Reaches(spot.Kind, pos)) continue;

                var near = player && Utils.DistanceXZ(pos, playerPos) <= ShowRange;

                // at most one kept effect per spot, and only within ShowRange; refining passes its
                // speed, floored at 1.
                if (near && spot == StationWork.Smelting)
                    SmelterFire.Keep(view, PluginConfig.PitchBellowsFireTint.Value, false, 1f);
                else if (near && spot == TaprootFlow.Refining)
                    SmelterFire.Keep(view, PluginConfig.TaprootSurgeFireTint.Value, true, Math.Max(1f, spot.Speed));
                else if (near && spot == DropAnchor.Work)
                    DropAnchor.Keep(view);
                else if (near && spot == LureSurge.Work)
                    LureGlow.Keep(view);

                // catching-up works are paid from history in CatchUp, so only the others are
                // hurried live; e.g. speed 3 adds 2 seconds per pass while busy.
                if (!spot.CatchesUp && spot.Speed > 1f && mine)
                {
                    busy ??= spot.Busy(zdo, view);
                    if (busy.Value)
                        spot.Hurry(zdo, view, (Math.Max(1f, spot.Speed) - 1d) * 1d);
                }

                if (!Show[kind] || !near) continue;

                busy ??= spot.Busy(zdo, view);
                if (spot.Glows(zdo, view, busy.Value))
                    Working[kind].Add((view, pos, work.rise));
            }

            Instances.Clear();

            SmelterFire.Sweep();
            DropAnchor.Sweep();
            LureGlow.Sweep();
            // pruning runs after the pass so spots seen this tick are still in the scene.
            PruneSeen();

            for (var i = 0; i < Works.Length; i++)
                if (Show[i] && Working[i].Count > 0)
                    Puff(i);
        }

        // null where nothing was owed; otherwise whether the work was busy.
        private static bool? CatchUp(ZDO zdo, ZNetView view, SpedWork work, Vector3 position, double now)
        {
            // null also tells Tick that Busy has not been asked yet.
            if (!RiteHistory.Reaches(work.Kind, position)) return null;

            var sped = SpedTo(zdo, work);

            // while suspended nothing is owed; the mark is moved on after a while.
            if (WeatherState.Suspended(work.Kind, position))
            {
                // a suspended spot owes nothing, but its mark still moves to now once it is 30 s
                // or more stale, so the suspended stretch isn't paid later.
                if (now - sped >= IdleMarkSeconds)
                    Mark(zdo, now);

                return null;
            }

            var owed = RiteHistory.Owed(work.Kind, position, sped, now);
            if (owed <= 0d) return null;

            // e.g. speed 4 and 10 s owed: Hurry gets 30 s, since the work's own clock already ran
            // 10.
            var busy = work.Busy(zdo, view);
            if (busy)
            {
                // the work's own clock already ran one second of each sped second.
                work.Hurry(zdo, view, (Math.Max(1f, work.Speed) - 1d) * owed);
                // marking right after paying keeps the same history from being paid twice.
                Mark(zdo, now);
            }
            else if (now - sped >= IdleMarkSeconds && Settled(zdo))
            {
                // idle long enough and seen idle before - move the mark on.
                Mark(zdo, now);
            }

            // Tick reuses this answer instead of asking Busy again.
            return busy;
        }

        // whether a spot has been seen for at least the settle time.
        private static bool Settled(ZDO zdo)
        {
            // a first sighting only starts the clock, so an idle spot needs sightings at least
            // SettleSeconds apart before its mark moves.
            if (!FirstSeen.TryGetValue(zdo, out var seen))
            {
                FirstSeen[zdo] = Time.time;
                return false;
            }

            return Time.time - seen >= SettleSeconds;
        }

        // drops spots no longer in the scene, every 30 seconds.
        private static void PruneSeen()
        {
            if (Time.time < _nextPrune) return;
            _nextPrune = Time.time + 30f;

            List<ZDO> gone = null;
            // keys are collected first because removing from a dictionary while enumerating its
            // keys throws.
            foreach (var zdo in FirstSeen.Keys)
                if (!ZNetScene.instance.m_instances.ContainsKey(zdo))
                    (gone ??= new List<ZDO>()).Add(zdo);

            if (gone != null)
                foreach (var zdo in gone)
                    FirstSeen.Remove(zdo);
        }

        // shows motes on randomly picked spots, avoiding the last one shown where there's a choice.
        private static void Puff(int work)
        {
            var spot = Works[work];
            var bucket = Working[work];

            // the last shown spot is dropped only when others remain, so a lone spot can show
            // again; a destroyed view is ignored.
            if (bucket.Count > 1 && LastShown[work] is { } last && last)
                bucket.RemoveAll(entry => entry.view == last);

            // up to MotesEach picks, each a different entry because every pick is removed.
            for (var i = 0; i < spot.MotesEach && bucket.Count > 0; i++)
            {
                var pick = UnityEngine.Random.Range(0, bucket.Count);
                var (view, pos, rise) = bucket[pick];
                bucket.RemoveAt(pick);

                // a failed burst leaves the cooldown and last shown spot as they were, and the
                // loop tries another pick.
                if (!view || !DomainVisuals.Burst(spot.Kind, spot.MotesAt(view, pos),
                        DomainVisuals.RiteColor(spot.Kind), rise, false)) continue;

                LastShown[work] = view;
                NextMotes[work] = Time.time + spot.MotesEvery;
            }

            bucket.Clear();
        }

        private static bool Prefabs()
        {
            // built once, lazily, the first time the scene exists.
            if (_prefabs != null) return true;
            if (!ZNetScene.instance) return false;

            _prefabs = new Dictionary<int, (int, float)>();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab) continue;
                for (var i = 0; i < Works.Length; i++)
                    if (Works[i].Takes(prefab) is { } rise)
                    {
                        // keyed by the name's stable hash so lookups with a ZDO's prefab hash find
                        // it; break keeps the first matching work.
                        _prefabs[prefab.name.GetStableHashCode()] = (i, rise);
                        break;
                    }
            }

            return true;
        }
    }
}
