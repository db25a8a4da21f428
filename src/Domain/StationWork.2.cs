/*
 * Speeds vats, cooking stations and smelters by editing the clocks they keep in their ZDO, so the
 * stations see more elapsed work. Each station kind is a SpedWork subclass held in a shared static
 * instance. Takes picks the qualifying prefabs and their mote scale, Busy gates on the station
 * actually working, and Hurry applies the accrued seconds. FermentedIn reports a vat's remaining
 * time at the rite's pace. SmelterBusy and SmelterHurry are public so that the eitr refinery's
 * seat can reuse the same gate and capped clock edit.
 */
using System;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The Vat Boil and the Pitch Bellows: station clocks moved ahead in ZDO time --
    /// the vat's fermentation start, a cooking slot's cook time, a forge's accumulated
    /// time. From there the vanilla stations run themselves.
    /// </summary>
    internal static class StationWork
    {
        /// <summary>A smelter's accumulated time is never padded past an hour's worth.</summary>
        private const float MaxOwed = 3600f;

        // --- Vat Boil: vats -------------------------------------------------------------

        /// <summary>Seconds a fermenting vat has left at the rite's pace, or -1 when it is
        /// not fermenting.</summary>
        internal static double FermentedIn(Fermenter fermenter)
        {
            // Returns -1 rather than 0, so callers can tell a vat that is not fermenting from one
            // with no time left.
            if (!(fermenter.m_nview && fermenter.m_nview.IsValid())
                || fermenter.GetStatus() != Fermenter.Status.Fermenting) return -1;

            // The raw remainder goes to RiteSpeedup.ReadyIn with the Vat Boil kind and multiplier.
            // For example, a 2400-second vat that has fermented 600 seconds passes 1800.
            return RiteSpeedup.ReadyIn(WeatherKind.VatBoil, PluginConfig.VatBoilSpeedMultiplier.Value,
                fermenter.m_fermentationDuration - fermenter.GetFermentationTime());
        }

        /// <summary>The motes breathe over the top: the station's first renderer, else just
        /// above its pivot.</summary>
        private static Vector3 Above(ZNetView view, Vector3 position)
        {
            Renderer rend = view.GetComponentInChildren<Renderer>();
            // The null check and Unity's bool test together skip a destroyed renderer. The point
            // sits 60% of the half-height above the bounds center: half-height 1 puts it 0.6 above
            // center.
            if (rend != null && rend) return rend.bounds.center + Vector3.up * (rend.bounds.extents.y * 0.6f);

            // With no renderer, the motes sit a fixed 1.2 units above the pivot.
            return position + Vector3.up * 1.2f;
        }

        // --- Pitch Bellows: the forge's other seat --------------------------------------

        /// <summary>The smelter's work gate: something queued, fuel if it burns any, a roof
        /// if it needs one, and no blocked smoke.</summary>
        internal static bool SmelterBusy(ZNetView view)
        {
            Smelter smelter = view.GetComponent<Smelter>();
            // All conditions must hold. A smelter with m_maxFuel 0 needs no fuel, and the roof
            // matters only when it is required.
            return smelter != null && smelter && smelter.GetQueueSize() > 0
                   && (smelter.m_maxFuel == 0 || smelter.GetFuel() > 0)
                   && (!smelter.m_requiresRoof || smelter.m_haveRoof)
                   && !smelter.m_blockedSmoke;
        }

        /// <summary>The smelter's accumulated time padded by what it has earned, capped.</summary>
        internal static void SmelterHurry(ZDO zdo, double seconds) =>
            zdo.Set(ZDOVars.s_accTime,
                    Mathf.Min(zdo.GetFloat(ZDOVars.s_accTime) + (float)seconds, MaxOwed));

        /// <summary>
        /// Single stateless instances. Every Speed and ShowMotes read goes to the config each time,
        /// so changed settings apply on the next read.
        /// </summary>
        internal static readonly SpedWork Fermenting = new FermenterWork();
        internal static readonly SpedWork Cooking = new CookingWork();
        internal static readonly SpedWork Smelting = new SmelterWork();

        /// <summary>The Vat Boil's vats: fermentation start times edited into ZDO time.</summary>
        private sealed class FermenterWork : SpedWork
        {
            public FermenterWork() : base(WeatherKind.VatBoil) { }

            internal override float Speed => PluginConfig.VatBoilSpeedMultiplier.Value;
            internal override bool ShowMotes => PluginConfig.ShowVatBoilMotes.IsOn();

            /// <summary>
            /// Only a Fermenter on the prefab's root counts, not one on a child.
            /// </summary>
            internal override float? Takes(GameObject prefab) =>
                prefab.GetComponent<Fermenter>() ? 0.8f : (float?)null;

            internal override bool Busy(ZDO zdo, ZNetView view)
            {
                Fermenter fermenter = view.GetComponent<Fermenter>();
                // Only a vat that is fermenting, roofed and not exposed is hurried.
                return fermenter != null && fermenter && fermenter.GetStatus() == Fermenter.Status.Fermenting
                    && !fermenter.m_exposed && fermenter.m_hasRoof;
            }

            /// <summary>
            /// Gives the runner the stored fermentation start, converted from ticks by
            /// RiteSpeedup.FromTicks.
            /// </summary>
            internal override double? Since(ZDO zdo) => RiteSpeedup.FromTicks(zdo.GetLong(ZDOVars.s_startTime));

            /// <summary>One edit: the fermentation start earlier by what was accrued.</summary>
            internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
            {
                long startTicks = zdo.GetLong(ZDOVars.s_startTime);
                // A stamp of 0 or less means no fermentation start, so nothing is moved. Otherwise
                // 30 seconds moves it back 300,000,000 ticks, since a TimeSpan tick is 100 ns.
                if (startTicks > 0)
                    // Floored at 1, so the start stamp never reads as unset.
                    zdo.Set(ZDOVars.s_startTime, Math.Max(1L,
                        startTicks - TimeSpan.FromSeconds(seconds).Ticks));
            }

            // Low over the mouth: one paced stream bubbling out of the lid.
            internal override Vector3 MotesAt(ZNetView view, Vector3 position) => Above(view, position);
        }

        /// <summary>The Vat Boil's hearths and surfaces: raw items' cook-time clocks.</summary>
        private sealed class CookingWork : SpedWork
        {
            public CookingWork() : base(WeatherKind.VatBoil) { }

            internal override float Speed => PluginConfig.VatBoilSpeedMultiplier.Value;
            internal override bool ShowMotes => PluginConfig.ShowVatBoilMotes.IsOn();

            internal override float? Takes(GameObject prefab) =>
                prefab.GetComponent<CookingStation>() ? 0.6f : (float?)null;

            internal override bool Busy(ZDO zdo, ZNetView view)
            {
                CookingStation station = view.GetComponent<CookingStation>();
                if (station == null || !station) return false;

                // Lit means a required fire that is burning, or a fuel-using station with fuel. A
                // station with neither flag is never lit, so it is never busy.
                bool lit = (station.m_requireFire && station.IsFireLit())
                           || (station.m_useFuel && station.GetFuel() > 0);
                if (!lit) return false;

                // One raw, still-cooking slot is enough to make the station busy.
                for (int slot = 0; slot < station.m_slots.Length; slot++)
                    if (Raw(station, slot, out _, out _, out _)) return true;
                return false;
            }

            /// <summary>Every raw slot's cook time moved ahead by the accrued seconds, pinned
            /// to its own cook time.</summary>
            internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
            {
                CookingStation station = view.GetComponent<CookingStation>();
                if (station == null || !station) return;

                // Each raw slot advances on its own; empty, done and non-NotDone slots are
                // untouched.
                for (int slot = 0; slot < station.m_slots.Length; slot++)
                {
                    if (!Raw(station, slot, out string item, out float cooked, out float takes)) continue;

                    // Re-reads status and exposure so that SetSlot writes them back unchanged;
                    // only the cook time moves.
                    station.GetSlot(slot, out _, out _, out CookingStation.Status status, out bool exposed);
                    // Capped at the conversion's cook time: cooked 20 plus 15 seconds with takes
                    // 25 writes 25.
                    station.SetSlot(slot, item, Mathf.Min(cooked + (float)seconds, takes), status, exposed);
                }
            }

            /// <summary>A raw item still cooking in this slot: not done, and the slot's item
            /// is the conversion's source.</summary>
            private static bool Raw(CookingStation station, int slot,
                                    out string item, out float cooked, out float takes)
            {
                station.GetSlot(slot, out item, out cooked, out CookingStation.Status status, out bool exposed);
                // Set before any early return, because an out parameter must be assigned on every
                // path.
                takes = 0f;
                // Empty slots, and any status other than NotDone, are not raw.
                if (string.IsNullOrEmpty(item) || status != CookingStation.Status.NotDone) return false;

                CookingStation.ItemConversion conversion = station.GetItemConversion(item);
                // The slot's item must be the conversion's source by name; having a conversion is
                // not enough.
                if (conversion == null || !conversion.m_from || item != conversion.m_from.name) return false;

                takes = conversion.m_cookTime;
                // Strictly less, so a slot already at its cook time stops being raw and Hurry
                // leaves it alone.
                return cooked < takes;
            }

            // One paced bubble per wisp, over the whole pit.
            internal override Vector3 MotesAt(ZNetView view, Vector3 position) => Above(view, position);
        }

        /// <summary>The Pitch Bellows' work seat: smelters' accumulated time.</summary>
        private sealed class SmelterWork : SpedWork
        {
            public SmelterWork() : base(WeatherKind.PitchBellows) { }

            internal override float Speed => PluginConfig.PitchBellowsSpeedMultiplier.Value;
            internal override bool ShowMotes => PluginConfig.ShowPitchBellowsMotes.IsOn();

            internal override float? Takes(GameObject prefab)
            {
                // Unity's bool test rejects a destroyed component as well as a missing one.
                Smelter smelter = prefab.GetComponent<Smelter>();
                // Windmills and the refinery are left to other rites.
                if (smelter == null || !smelter || smelter.m_windmill || TaprootFlow.IsRefinery(prefab)) return null;

                // A fuel-burning smelter, or one whose conversion produces Coal.
                if (smelter.m_fuelItem) return 1f;
                // A smelter with no fuel item still qualifies when any of its conversions produces
                // Coal.
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                    if (conversion.m_to && conversion.m_to.name == "Coal") return 1f;
                // Every other fuel-less smelter is not taken.
                return null;
            }

            internal override bool Busy(ZDO zdo, ZNetView view) => StationWork.SmelterBusy(view);

            /// <summary>
            /// Adds the seconds to the accumulated time, capped at MaxOwed: 3500 plus 200 stores
            /// 3600.
            /// </summary>
            internal override void Hurry(ZDO zdo, ZNetView view, double seconds) =>
                StationWork.SmelterHurry(zdo, seconds);

            // Over the door: one paced trickle rising from the fire.
            internal override Vector3 MotesAt(ZNetView view, Vector3 position) => Above(view, position);
        }
    }
}
