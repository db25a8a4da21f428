/*
 * Stops cooking stations from burning food while VatBoil speeds them. On the owning instance, a
 * prefix on UpdateCooking clamps the cooked time of finished slots to their conversion's cook
 * time. A prefix on SetSlot rewrites any Burnt write into a Done slot holding the converted item.
 * Both share Guards.
 */
using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;


namespace LanleRel.TempestRite.Patches;

internal static class VatBoilPatches
{
    private const string Feature = "Vat-Boil Rite (no burning)";
    /// <summary>
    /// Requires an enabled feature, a valid network view and RiteSpeedup confirming VatBoil for
    /// this station.
    /// </summary>
    private static bool Guards(CookingStation station) =>
        !PatchGuard.IsDisabled(Feature) && station
        && station.m_nview && station.m_nview.IsValid()
        && RiteSpeedup.Speeds(WeatherKind.VatBoil, station);

    //  Keeps done items from going on to burn on the owning instance.
    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    private static class KeepDone
    {
        private static void Prefix(CookingStation __instance)
        {
            try
            {
                // Only the owner writes slot data, so other instances leave slots alone.
                if (!Guards(__instance) || !__instance.m_nview.IsOwner()) return;
                for (int slot = 0; slot < __instance.m_slots.Length; slot++)
                {
                    __instance.GetSlot(slot, out string itemName, out float cookedTime,
                        out CookingStation.Status status, out bool everBurned);
                    // Example: a Done slot with cooked time 40 and a conversion cook time of 25 is
                    // rewritten to 25, keeping its item, status and everBurned flag.
                    if (status != CookingStation.Status.Done) continue;
                    CookingStation.ItemConversion conversion
                        = __instance.GetItemConversion(itemName);
                    //  Clamp the cooked time to the conversion's cook time.
                    if (conversion != null
                        && cookedTime > conversion.m_cookTime)
                        __instance.SetSlot(slot, itemName, conversion.m_cookTime, status,
                            everBurned, 0);
                }
            }
            catch (Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }

    //  Turns a Burnt write into the finished item.
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.SetSlot))]
    private static class NoBurnt
    {
        private static void Prefix(CookingStation __instance, int slot,
            ref string itemName, ref float cookedTime, ref CookingStation.Status status)
        {
            // Checked before the guards, so writes that are not Burnt return at once.
            if (status != CookingStation.Status.Burnt) return;
            try
            {
                if (!Guards(__instance)) return;
                // The conversion is looked up from the item currently in the slot, not from the
                // incoming itemName.
                __instance.GetSlot(slot, out string current, out float _,
                    out CookingStation.Status _, out bool _);
                CookingStation.ItemConversion conversion = __instance.GetItemConversion(current);
                // Without a conversion or its target item, the Burnt write goes through unchanged.
                if (conversion == null || !conversion.m_to) return;
                itemName = conversion.m_to.name;
                cookedTime = conversion.m_cookTime;
                status = CookingStation.Status.Done;
            }
            catch (Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }
}
