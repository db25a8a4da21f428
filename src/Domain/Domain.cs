/*
 * Runs three rite effects. DomainWork wakes every half second while the local player exists and
 * Amber-Mend is active: it scans a rolling window of wear pieces into a damaged list and repairs
 * one, preferring pieces far from the last repair. DraughtTimes rescales a consumable's status
 * effect when Draught-Flush is active: recovery effects get shorter and plain buffs get longer.
 * DropAnchor keeps reached dropped items from despawning by refreshing their spawn time. It also
 * swaps their spark emitters to a slow white seal, lighting views that Keep added since the last
 * Sweep and restoring views that were not kept again, because Sweep empties Kept every time it
 * runs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using static LanleRel.TempestRite.Settings.Constants;

namespace LanleRel.TempestRite.Domain
{
    internal static class DomainWork
    {
        /// <summary>
        /// Key passed to PatchGuard: once the feature is disabled, Update does nothing, and any
        /// exception from Mend is reported under this name.
        /// </summary>
        const string Feature = "Amber-Mend Rite";
        const float MendInterval = 0.5f;
        const int MendsPerTick = 1;
        /// <summary>
        /// Caps how many instances one tick examines; with 1000 wear pieces, a full pass takes
        /// three ticks, about 1.5 seconds at the half-second interval.
        /// </summary>
        const int ScanPerTick = 400;
        const float MendRange = 80f;
        /// <summary>
        /// Pick samples up to this many mendable candidates and keeps the one farthest from the
        /// last repair.
        /// </summary>
        const int PickTries = 3;

        /// <summary>
        /// The list allows random picks and constant-time swap removal, and the set stops a piece
        /// from being listed twice; Drop keeps the two in step.
        /// </summary>
        static readonly List<WearNTear> Damaged = new List<WearNTear>();
        static readonly HashSet<WearNTear> DamagedSet = new HashSet<WearNTear>();
        static float _nextMend;
        /// <summary>
        /// Scan cursor into WearNTear.GetAllInstances that persists across ticks, so each sweep
        /// resumes where the last one stopped.
        /// </summary>
        static int _scanIndex;
        /// <summary>
        /// Null until the first repair of a session; while null, every candidate scores distance 0.
        /// </summary>
        static Vector3? _lastMended;

        internal static void ClearSession()
        {
            // Zeroing the timer makes the next frame run Mend at once; after that the emptied list
            // stops further clears and the timer throttles again.
            _nextMend = 0f;
            _scanIndex = 0;
            _lastMended = null;
            Damaged.Clear();
            DamagedSet.Clear();
        }

        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature) || ZNet.instance == null || ZNetScene.instance == null)
                return;
            try { Mend(); }
            catch (Exception failure) { PatchGuard.Fail(Feature, failure); }
        }

        static void Mend()
        {
            if (Time.time < _nextMend) return;
            // The next tick is scheduled even when nothing is mended, so an idle rite still only
            // checks twice a second.
            _nextMend = Time.time + MendInterval;
            Player player = Player.m_localPlayer;
            if (player == null || !WeatherState.IsActive(WeatherKind.AmberMend))
            {
                // ClearSession runs once when the rite ends or the player is gone; the Count check
                // keeps it from repeating every tick.
                if (Damaged.Count > 0) ClearSession();
                return;
            }
            Vector3 here = player.transform.position;
            // Sweep runs before picking, so pieces damaged since the last tick can be mended now.
            Sweep(here);
            for (int mends = 0; mends < MendsPerTick && Damaged.Count > 0; mends++)
            {
                WearNTear piece = Pick(here);
                // Null means every sampled entry was dropped as no longer mendable.
                if (piece == null) break;
                Vector3 where = piece.transform.position;
                // Only a successful Repair records the spot for the next Pick and plays effects.
                if (piece.Repair())
                {
                    _lastMended = where;
                    var placed = piece.GetComponent<Piece>();
                    // Replays the piece's own placement effect at the mended spot.
                    if (placed != null) placed.m_placeEffect.Create(where, piece.transform.rotation);
                    if (Settings.PluginConfig.ShowDomainEffects.IsOn())
                        DomainVisuals.Burst(WeatherKind.AmberMend, where + Vector3.up * 0.5f, DomainVisuals.RiteColor(WeatherKind.AmberMend), 1f, always: false);
                }
            }
        }

        static void Sweep(Vector3 here)
        {
            List<WearNTear> all = WearNTear.GetAllInstances();
            for (int scanned = 0; scanned < ScanPerTick && scanned < all.Count; scanned++)
            {
                // Increment-then-wrap: with 1000 instances, cursor 999 moves to 0. The loop bound
                // keeps an empty list from reaching the modulo, and a cursor left past a shrunken
                // list is brought back into range.
                _scanIndex = (_scanIndex + 1) % all.Count;
                WearNTear piece = all[_scanIndex];
                // Pieces already listed or not currently mendable are skipped; a skipped piece can
                // still enter on a later pass.
                if (DamagedSet.Contains(piece) || !Mendable(piece, here)) continue;
                Damaged.Add(piece);
                DamagedSet.Add(piece);
            }
        }

        static WearNTear Pick(Vector3 here)
        {
            WearNTear best = null;
            int bestIndex = -1;
            float bestDistance = -1f;
            int tries = 0;
            while (tries < PickTries && Damaged.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, Damaged.Count);
                WearNTear piece = Damaged[index];
                // A stale entry is dropped without using a try. Drop moves the tail entry into
                // this slot, so if the current best was at the tail (now equal to Count), its
                // index follows it here.
                if (!Mendable(piece, here)) { Drop(index); if (bestIndex == Damaged.Count) bestIndex = index; continue; }
                tries++;
                // Before any repair, the first mendable sample wins (0 beats -1) and later ones
                // tie without replacing it.
                float distance = _lastMended is Vector3 last ? Utils.DistanceXZ(piece.transform.position, last) : 0f;
                if (distance > bestDistance) { best = piece; bestIndex = index; bestDistance = distance; }
            }
            // The chosen piece leaves the list before its repair; if Repair fails, a later Sweep
            // can list it again.
            if (bestIndex >= 0) Drop(bestIndex);
            return best;
        }

        static bool Mendable(WearNTear piece, Vector3 here)
        {
            if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid()) return false;
            Vector3 at = piece.transform.position;
            if (Utils.DistanceXZ(at, here) > MendRange || !WeatherState.Reaches(WeatherKind.AmberMend, at)) return false;
            // Health is read from the ZDO and defaults to the prefab maximum, so a piece with no
            // stored health counts as intact.
            return piece.m_nview.GetZDO().GetFloat(ZDOVars.s_health, piece.m_health) < piece.m_health;
        }

        /// <summary>
        /// Swap-with-tail removal: constant time, but list order is not kept.
        /// </summary>
        static void Drop(int index)
        {
            WearNTear last = Damaged[index];
            int tail = Damaged.Count - 1;
            Damaged[index] = Damaged[tail];
            Damaged.RemoveAt(tail);
            DamagedSet.Remove(last);
        }
    }

    static class DraughtTimes
    {
        internal static int Drinking;

        internal static bool Applies(Player player, ItemDrop.ItemData item)
        {
            // Only the local player drinking a non-food item that carries a consume status effect
            // qualifies.
            return item != null && player == Player.m_localPlayer && item.m_shared.m_consumeStatusEffect
                && item.m_shared.m_food <= 0f && Blessings.IsActive(WeatherKind.DraughtFlush);
        }

        internal static void Adjust(StatusEffect effect)
        {
            // Effects with no positive duration are left unchanged.
            if (effect.m_ttl <= 0f) return;
            if (effect is SE_Stats stats && Recovery(stats))
            {
                float held = Mathf.Max(Restoring(stats.m_healthOverTime, stats.m_healthOverTimeDuration),
                             Mathf.Max(Restoring(stats.m_staminaOverTime, stats.m_staminaOverTimeDuration),
                                 Restoring(stats.m_eitrOverTime, stats.m_eitrOverTimeDuration)));
                // A recovery effect shrinks but never below its longest over-time restore. With
                // ttl 10, multiplier 0.5 and a health restore lasting 8, the result is max(5, 8) =
                // 8.
                effect.m_ttl = Mathf.Max(effect.m_ttl * RecoveryMultiplier(PluginConfig.DraughtRecoveryMultiplier.Value), held);
                return;
            }
            float multiplier = BuffMultiplier(PluginConfig.DraughtBuffMultiplier.Value);
            if (effect is SE_Stats buff)
            {
                // Over-time amounts without their own duration last for the whole effect, so the
                // amount is scaled along with the ttl; a 600-second buff at multiplier 2 lasts
                // 1200 seconds.
                if (buff.m_healthOverTime > 0f && buff.m_healthOverTimeDuration <= 0f) buff.m_healthOverTime *= multiplier;
                if (buff.m_staminaOverTime > 0f && buff.m_staminaOverTimeDuration <= 0f) buff.m_staminaOverTime *= multiplier;
                if (buff.m_eitrOverTime > 0f && buff.m_eitrOverTimeDuration <= 0f) buff.m_eitrOverTime *= multiplier;
            }
            effect.m_ttl *= multiplier;
        }

        /// <summary>
        /// Config values are clamped: 0.05 gives 0.1 for recovery, and 7 gives 5 for buffs.
        /// </summary>
        internal static float RecoveryMultiplier(float value) { return Mathf.Clamp(value, 0.1f, 1f); }
        internal static float BuffMultiplier(float value) { return Mathf.Clamp(value, 1f, 5f); }

        static bool Recovery(SE_Stats stats)
        {
            return Short(stats.m_healthOverTime, stats.m_healthOverTimeDuration, stats.m_ttl)
                || Short(stats.m_staminaOverTime, stats.m_staminaOverTimeDuration, stats.m_ttl)
                || Short(stats.m_eitrOverTime, stats.m_eitrOverTimeDuration, stats.m_ttl);
        }
        static bool Short(float amount, float duration, float ttl)
        {
            // A channel counts as recovery when it restores a positive amount over a duration
            // shorter than the effect itself.
            return amount > 0f && duration > 0f && duration < ttl;
        }
        static float Restoring(float amount, float duration)
        {
            // Only positive channels contribute their duration, and negative durations count as 0.
            return amount > 0f ? Mathf.Max(0f, duration) : 0f;
        }
    }

    /// <summary>
    /// Holds dropped items in place while the Mantle Anchor rite reaches them and
    /// gives them a sign: a single spark, white and slow, replacing the item's own
    /// spark emitter until the rite no longer keeps it.
    /// </summary>
    internal static class DropAnchor
    {
        /// <summary>
        /// The spawn time is rewritten only once it is over 60 seconds old, so an owner writes the
        /// ZDO about once a minute per item instead of on every call.
        /// </summary>
        const double RefreshAfter = 60d;
        const string Feature = "Pitch-Seal sparks";
        const string SparkMaterial = "item_particle";
        static readonly ParticleSystem.MinMaxCurve SealSize = new ParticleSystem.MinMaxCurve(0.18f, 0.26f);
        static readonly ParticleSystem.MinMaxCurve SealLifetime = new ParticleSystem.MinMaxCurve(3f, 4f);
        static readonly ParticleSystem.MinMaxCurve SealTilt = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
        const float SealRate = 0.3f;
        const float SealRise = 0.3f;

        internal static bool Reaches(Component item)
        {
            return item != null && WeatherState.Reaches(WeatherKind.MantleAnchor, item.transform.position);
        }

        /// <summary>Keeps a reached item from despawning. Only the instance's owner refreshes its spawn time.</summary>
        internal static bool Holds(ItemDrop item)
        {
            if (!Reaches(item) || item.m_nview == null || !item.m_nview.IsValid()) return false;
            // Non-owners still return true, so they treat the item as held even though the owner
            // does the refresh.
            if (item.m_nview.IsOwner())
            {
                ZDO zdo = item.m_nview.GetZDO();
                DateTime now = ZNet.instance.GetTime();
                // A missing spawn time defaults to now, giving age 0 and no write.
                var spawned = new DateTime(zdo.GetLong(ZDOVars.s_spawnTime, now.Ticks));
                if ((now - spawned).TotalSeconds > RefreshAfter) zdo.Set(ZDOVars.s_spawnTime, now.Ticks);
            }
            return true;
        }

        // ---- The sign ----

        internal static readonly SpedWork Work = new AnchorWork();

        /// <summary>
        /// Views currently lit, each with the saved original settings of its swapped emitters.
        /// </summary>
        static readonly Dictionary<ZNetView, List<Swapped>> Showing = new Dictionary<ZNetView, List<Swapped>>();
        /// <summary>
        /// Views requested through Keep since the last Sweep.
        /// </summary>
        static readonly HashSet<ZNetView> Kept = new HashSet<ZNetView>();
        /// <summary>
        /// Scratch list so Showing is not changed while it is being enumerated.
        /// </summary>
        static readonly List<ZNetView> Gone = new List<ZNetView>();

        sealed class Swapped
        {
            internal ParticleSystem Sparks;
            internal ParticleSystemRenderer Renderer;
            internal Material Material;
            internal ParticleSystem.MinMaxGradient Color;
            internal ParticleSystem.MinMaxCurve Size;
            internal ParticleSystem.MinMaxCurve Lifetime;
            internal ParticleSystem.MinMaxCurve Rotation;
            internal int MaxParticles;
            internal ParticleSystem.MinMaxCurve Rate;
            internal bool Spins;
            internal ParticleSystem.MinMaxCurve Rise;
        }

        sealed class AnchorWork : SpedWork
        {
            public AnchorWork() : base(WeatherKind.MantleAnchor) { }
            internal override float Speed { get { return 1f; } }
            internal override bool ShowMotes { get { return PluginConfig.ShowMantleAnchorMotes.IsOn(); } }
            internal override float? Takes(GameObject prefab)
            {
                var item = prefab.GetComponent<ItemDrop>();
                // Answers 0.5 only for prefabs whose ItemDrop has m_autoDestroy set, and null for
                // everything else.
                return item != null && item.m_autoDestroy ? 0.5f : (float?)null;
            }
            internal override bool Busy(ZDO zdo, ZNetView view) { return true; }
            internal override void Hurry(ZDO zdo, ZNetView view, double seconds) { }
            internal override bool Glows(ZDO zdo, ZNetView view, bool busy) { return false; }
        }

        internal static void Keep(ZNetView view)
        {
            Kept.Add(view);
        }

        internal static void ClearSession()
        {
            foreach (List<Swapped> swapped in Showing.Values)
                try { Restore(swapped); } catch (Exception) { }
            Showing.Clear();
            Kept.Clear();
        }

        /// <summary>Lights the sign on every kept item and puts it out on every item no longer kept.</summary>
        internal static void Sweep()
        {
            // While disabled, requests are discarded and lit views are left as they are.
            if (PatchGuard.IsDisabled(Feature)) { Kept.Clear(); return; }
            try
            {
                // With the motes off nothing is kept, so every lit spark is put back.
                if (!Work.ShowMotes) Kept.Clear();
                Gone.Clear();
                foreach (ZNetView view in Showing.Keys)
                    if (view == null || !Kept.Contains(view)) Gone.Add(view);
                foreach (ZNetView view in Gone) { Restore(Showing[view]); Showing.Remove(view); }
                // Views already showing are not swapped again, so their saved settings stay the
                // originals.
                foreach (ZNetView view in Kept) if (view != null && !Showing.ContainsKey(view)) Showing[view] = Swap(view);
            }
            catch (Exception failure) { PatchGuard.Fail(Feature, failure); ClearSession(); }
            finally { Kept.Clear(); }
        }

        static List<Swapped> Swap(ZNetView view)
        {
            var swapped = new List<Swapped>();
            Material seal = DomainVisuals.TarMaterial();
            // With no seal material, an empty list is stored, and the view is not retried while it
            // stays kept.
            if (seal == null || seal == null) return swapped;
            var color = new ParticleSystem.MinMaxGradient(new Color(0.9f, 0.9f, 0.9f), Color.white);
            foreach (ParticleSystemRenderer renderer in view.GetComponentsInChildren<ParticleSystemRenderer>())
            {
                // Only emitters whose shared material name starts with item_particle are changed.
                if (renderer == null || !IsSparks(renderer.sharedMaterial)) continue;
                var sparks = renderer.GetComponent<ParticleSystem>();
                if (sparks == null || sparks == null) continue;
                ParticleSystem.MainModule main = sparks.main;
                ParticleSystem.EmissionModule emission = sparks.emission;
                ParticleSystem.RotationOverLifetimeModule rotation = sparks.rotationOverLifetime;
                ParticleSystem.VelocityOverLifetimeModule velocity = sparks.velocityOverLifetime;
                // Originals are saved before any module is overwritten, so Restore can put them
                // back.
                swapped.Add(new Swapped
                {
                    Sparks = sparks, Renderer = renderer, Material = renderer.sharedMaterial,
                    Color = main.startColor, Size = main.startSize, Lifetime = main.startLifetime, Rotation = main.startRotation, MaxParticles = main.maxParticles,
                    Rate = emission.rateOverTime, Spins = rotation.enabled, Rise = velocity.y,
                });
                // One particle at most, with a 0.3-per-second rate and a 3 to 4 second life, gives
                // a single slow spark at a time.
                main.startColor = color; main.startSize = SealSize; main.startLifetime = SealLifetime; main.startRotation = SealTilt; main.maxParticles = 1;
                emission.rateOverTime = SealRate;
                rotation.enabled = false;
                // Only a constant upward velocity is replaced; curves are left untouched, and
                // Restore applies the same test.
                if (velocity.enabled && velocity.y.mode == ParticleSystemCurveMode.Constant) velocity.y = SealRise;
                renderer.sharedMaterial = seal;
                // Clearing removes sparks emitted with the old look right away.
                sparks.Clear(withChildren: false);
            }
            return swapped;
        }

        /// <summary>Only the spark emitter.</summary>
        static bool IsSparks(Material material) { return material != null && material.name.StartsWith(SparkMaterial, StringComparison.Ordinal); }

        static void Restore(List<Swapped> swapped)
        {
            foreach (Swapped mark in swapped)
            {
                // Emitters destroyed since the swap are skipped.
                if (mark.Sparks == null) continue;
                ParticleSystem.MainModule main = mark.Sparks.main;
                main.startColor = mark.Color; main.startSize = mark.Size; main.startLifetime = mark.Lifetime; main.startRotation = mark.Rotation; main.maxParticles = mark.MaxParticles;
                ParticleSystem.EmissionModule emission = mark.Sparks.emission;
                emission.rateOverTime = mark.Rate;
                ParticleSystem.RotationOverLifetimeModule rotation = mark.Sparks.rotationOverLifetime;
                rotation.enabled = mark.Spins;
                ParticleSystem.VelocityOverLifetimeModule velocity = mark.Sparks.velocityOverLifetime;
                if (velocity.enabled && velocity.y.mode == ParticleSystemCurveMode.Constant) velocity.y = mark.Rise;
                // The renderer may already be destroyed, so the material is only put back while it
                // exists.
                if (mark.Renderer) mark.Renderer.sharedMaterial = mark.Material;
                mark.Sparks.Clear(withChildren: false);
            }
        }

        internal static string DespawnLine(ItemDrop item)
        {
            if (item.IsInsideBase()) return Messages.AnchorStaysBase;
            if (item.InTar()) return Messages.AnchorStaysTar;
            float rift = Math.Max(0f, WeatherState.Remaining(WeatherKind.MantleAnchor));
            float despawn = DespawnSeconds;
            if (item.m_nview != null && item.m_nview.IsValid() && ZNet.instance != null)
            {
                DateTime now = ZNet.instance.GetTime();
                long spawned = item.m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, now.Ticks);
                // Example: an item spawned 600 seconds ago has 3000 seconds left; with 120 seconds
                // of rite remaining, the line shows 3120 seconds. A future spawn time clamps to
                // 3600, and an age past an hour clamps to 0.
                despawn = Mathf.Clamp(DespawnSeconds - (float)(now - new DateTime(spawned)).TotalSeconds, 0f, DespawnSeconds);
            }
            return string.Format(Messages.AnchorDespawnIn, TimeText.Duration(rift + despawn));
        }

        /// <summary>A dropped item hangs one hour after its spawn time, then despawns.</summary>
        const float DespawnSeconds = 3600f;
    }
}
