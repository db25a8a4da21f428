/*
 * Defines the sped-up work for fermenters and cooking stations under the vat-boil rite, and for
 * smelters under the pitch-bellows rite. Each kind is a SpedWork subclass kept in one static
 * field. Each subclass reports whether a prefab is its kind (a value from Takes, or null), whether
 * a live instance is busy, how to push its progress forward by a number of seconds, and where its
 * motes show. Fermenters are hurried by moving their stored start time earlier, and cooking
 * stations by raising each open slot's cooked time. Smelters are hurried by adding to their
 * accumulated time, capped at MaxOwed, and TaprootFlow's refinery work reuses the same smelter
 * helpers. FermentedIn separately reports the remaining fermentation time under the rite.
 */
using System;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// The fixed-time stations: fermenters and cooking stations (the vat-boil),
// and the smelters (the pitch-bellows).
internal static class StationWork
{
    /// <summary>
    /// Upper bound, in seconds, on a smelter's accumulated time after a push; e.g. 3590 stored plus
    /// 30 pushed is stored as 3600.
    /// </summary>
    private const float MaxOwed = 3600f;

    /// How long until the fermenter is done under the rite, in seconds;
    /// -1 when it is not fermenting.
    internal static double FermentedIn(Fermenter fermenter)
    {
        // A missing or invalid view, or any status other than Fermenting, gives -1, so callers can
        // tell an idle fermenter from a remaining time.
        if (!fermenter.m_nview || !fermenter.m_nview.IsValid()
            || fermenter.GetStatus() != Fermenter.Status.Fermenting) return -1;
        // The remaining base time is the full duration less the time fermented so far (e.g. 2400 -
        // 600 = 1800 seconds). RiteSpeedup.ReadyIn receives it with the vat-boil kind and
        // multiplier.
        return RiteSpeedup.ReadyIn(WeatherKind.VatBoil,
            PluginConfig.VatBoilSpeedMultiplier.Value,
            fermenter.m_fermentationDuration - fermenter.GetFermentationTime());
    }

    // Where the motes show: above the renderer's centre, or a fixed height
    // above the position when there is none.
    private static Vector3 Above(ZNetView view, Vector3 position)
    {
        var renderer = view.GetComponentInChildren<Renderer>();
        // The null test covers a missing component, and Unity's implicit bool test covers one that
        // has been destroyed.
        if (renderer != null && renderer)
        {
            var b = renderer.bounds;
            // This lands sixty percent of the way from the centre to the top of the bounds; e.g. a
            // centre at height 1 with half-height 0.5 puts the motes at 1.3.
            return b.center + Vector3.up * (b.extents.y * 0.6f);
        }
        return position + Vector3.up * 1.2f;
    }

    // Work queued, fuel present where needed, roofed where needed and not
    // blocked by smoke.
    internal static bool SmelterBusy(ZNetView view)
    {
        var smelter = view.GetComponent<Smelter>();
        // A smelter with m_maxFuel of 0 is read as needing no fuel, and m_haveRoof only matters
        // when a roof is required. Any false clause makes the smelter idle for both this rite and
        // the refinery work.
        return smelter != null && smelter
            && smelter.GetQueueSize() > 0
            && (smelter.m_maxFuel == 0 || smelter.GetFuel() > 0f)
            && (!smelter.m_requiresRoof || smelter.m_haveRoof)
            && !smelter.m_blockedSmoke;
    }

    // Clamped, so an unbounded push must not bank a burst.
    internal static void SmelterHurry(ZDO zdo, double seconds) =>
        zdo.Set(ZDOVars.s_accTime, Mathf.Min(
            zdo.GetFloat(ZDOVars.s_accTime, 0f) + (float)seconds, MaxOwed));

    /// <summary>
    /// These are single shared instances; the refinery reuses SmelterBusy and SmelterHurry instead
    /// of a field here.
    /// </summary>
    internal static readonly SpedWork Fermenting = new FermenterWork();
    internal static readonly SpedWork Cooking = new CookingWork();
    internal static readonly SpedWork Smelting = new SmelterWork();

    private sealed class FermenterWork : SpedWork
    {
        /// <summary>
        /// Fermenting and cooking share the vat-boil rite, its speed multiplier and its motes
        /// switch.
        /// </summary>
        public FermenterWork() : base(WeatherKind.VatBoil) { }
        internal override float Speed => PluginConfig.VatBoilSpeedMultiplier.Value;
        internal override bool ShowMotes => PluginConfig.ShowVatBoilMotes.IsOn();

        /// <summary>
        /// Only a Fermenter on the prefab's root object counts, not one in its children.
        /// </summary>
        internal override float? Takes(GameObject prefab) =>
            prefab.GetComponent<Fermenter>() ? 0.8f : null;

        internal override bool Busy(ZDO zdo, ZNetView view)
        {
            var fermenter = view.GetComponent<Fermenter>();
            // The fermenter is busy only while fermenting under a roof and not exposed; both flags
            // are read as the fermenter last set them.
            return fermenter != null && fermenter
                && fermenter.GetStatus() == Fermenter.Status.Fermenting
                && !fermenter.m_exposed && fermenter.m_hasRoof;
        }

        /// <summary>
        /// The stored start time is read as ticks, and an unset value reads as 0.
        /// </summary>
        internal override double? Since(ZDO zdo) =>
            RiteSpeedup.FromTicks(zdo.GetLong(ZDOVars.s_startTime, 0L));

        internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
        {
            // Moving the start earlier makes the fermenter count the pushed seconds as already
            // elapsed; e.g. 30 seconds is 300,000,000 ticks.
            var started = zdo.GetLong(ZDOVars.s_startTime, 0L);
            // A start of 0 means unset and is left alone. The result is held at 1 or more, so a
            // large push never makes it 0 or negative.
            if (started > 0L)
                zdo.Set(ZDOVars.s_startTime, Math.Max(1L,
                    started - TimeSpan.FromSeconds(seconds).Ticks));
        }

        internal override Vector3 MotesAt(ZNetView view, Vector3 position) =>
            Above(view, position);
    }

    private sealed class CookingWork : SpedWork
    {
        public CookingWork() : base(WeatherKind.VatBoil) { }
        internal override float Speed => PluginConfig.VatBoilSpeedMultiplier.Value;
        internal override bool ShowMotes => PluginConfig.ShowVatBoilMotes.IsOn();

        /// <summary>
        /// Only a CookingStation on the root object counts, and it returns 0.6 where fermenters
        /// return 0.8.
        /// </summary>
        internal override float? Takes(GameObject prefab) =>
            prefab.GetComponent<CookingStation>() ? 0.6f : null;

        // Lit or fuelled, with at least one slot still cooking.
        internal override bool Busy(ZDO zdo, ZNetView view)
        {
            var station = view.GetComponent<CookingStation>();
            if (station == null || !station)
                return false;
            // A station that needs neither fire nor fuel is never busy, since both flags are then
            // false.
            var lit = station.m_requireFire && station.IsFireLit();
            var fuelled = station.m_useFuel && station.GetFuel() > 0f;
            if (!(lit || fuelled))
                return false;
            for (var i = 0; i < station.m_slots.Length; i++)
            {
                // The out values are discarded here; only whether any slot has open work matters.
                if (Raw(station, i, out _, out _, out _)) return true;
            }
            return false;
        }

        // Each cooking slot's time is pushed forward, up to its cook time.
        internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
        {
            var station = view.GetComponent<CookingStation>();
            if (station == null || !station)
                return;
            for (var i = 0; i < station.m_slots.Length; i++)
            {
                // Slots with no open work are skipped, so finished and empty slots keep their
                // values.
                if (!Raw(station, i, out var item, out var cooked, out var takes)) continue;
                // The slot is read again for its status and hasPost, so that SetSlot writes them
                // back unchanged and only the cooked time moves.
                station.GetSlot(i, out _, out _, out var status, out var hasPost);
                // Cooked time is capped at the cook time; e.g. 25 cooked plus 10 pushed with a
                // 30-second cook time stores 30.
                station.SetSlot(i, item,
                    Mathf.Min(cooked + (float)seconds, takes), status, hasPost, 0L);
            }
        }

        // The slot's open work: a real item, not yet done, and within its
        // conversion's cook time.
        private static bool Raw(CookingStation station, int slot, out string item,
            out float cooked, out float takes)
        {
            station.GetSlot(slot, out item, out cooked, out var status, out _);
            takes = 0f;
            // An empty item, or any status but NotDone, leaves takes at 0 and reports no open
            // work.
            if (string.IsNullOrEmpty(item) || status != CookingStation.Status.NotDone)
                return false;
            var conversion = station.GetItemConversion(item);
            // The item must have a conversion whose source prefab exists and whose name matches
            // the item exactly.
            if (conversion == null || !conversion.m_from
                || item != conversion.m_from.name)
                return false;
            takes = conversion.m_cookTime;
            // An item already at or past its cook time is not open work.
            return cooked < takes;
        }

        internal override Vector3 MotesAt(ZNetView view, Vector3 position) =>
            Above(view, position);
    }

    private sealed class SmelterWork : SpedWork
    {
        /// <summary>
        /// Smelters use the pitch-bellows rite, multiplier and motes switch.
        /// </summary>
        public SmelterWork() : base(WeatherKind.PitchBellows) { }
        internal override float Speed => PluginConfig.PitchBellowsSpeedMultiplier.Value;
        internal override bool ShowMotes => PluginConfig.ShowPitchBellowsMotes.IsOn();

        internal override float? Takes(GameObject prefab)
        {
            var smelter = prefab.GetComponent<Smelter>();
            // The Eitr refinery is left to Taproot, so the two do not both claim it.
            if (smelter == null || !smelter || smelter.m_windmill || TaprootFlow.IsRefinery(prefab))
                return null;
            // A smelter with a fuel item counts at once. Without one, it counts only if some
            // conversion produces an item named Coal; otherwise null is returned.
            if (smelter.m_fuelItem) return 1f;
            foreach (var conversion in smelter.m_conversion)
            {
                if (conversion.m_to && conversion.m_to.name == "Coal") return 1f;
            }
            return null;
        }

        /// <summary>
        /// Shared with TaprootFlow's refinery, so changing SmelterBusy or SmelterHurry changes
        /// both.
        /// </summary>
        internal override bool Busy(ZDO zdo, ZNetView view) => StationWork.SmelterBusy(view);

        internal override void Hurry(ZDO zdo, ZNetView view, double seconds) =>
            StationWork.SmelterHurry(zdo, seconds);

        internal override Vector3 MotesAt(ZNetView view, Vector3 position) =>
            Above(view, position);
    }
}
