/*
 * Uses two one-shot flags, each set in a prefix and used by the next matching call. The UseAmmo
 * prefix sets _keepAmmo when TendrilReturn says the shot saves ammo; the next ammo RemoveItem then
 * reports success and leaves the stack as it is. The SpawnOnHit prefix sets _returning; the next
 * DropItem hands the dropped item to TendrilReturn.Dropped. While TendrilReturn marks an item as
 * returning, its ownership requests are refused. Finalizers clear each flag when the original
 * method ends.
 */
using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;


namespace LanleRel.TempestRite.Patches;

internal static class TendrilDrawPatches
{
    private const string AmmoFeature = "Tendril-Draw arrows";
    private const string SpearFeature = "Tendril-Draw spears";

    // UseAmmo-to-RemoveItem markers. The finalizers must cover exceptions, else
    // an unwind before the consuming RemoveItem leaves the marker set.
    private static bool _keepAmmo;
    /// <summary>
    /// Set only during SpawnOnHit and consumed by the first DropItem inside it.
    /// </summary>
    private static bool _returning;


    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    private static class UseAmmoPatch
    {
        private static void Prefix(Attack __instance)
        {
            // Cleared before the disable check, so a value from an earlier shot is never carried
            // over.
            _keepAmmo = false;
            if (PatchGuard.IsDisabled(AmmoFeature)) return;
            try
            {
                _keepAmmo = TendrilReturn.SavesAmmo(__instance.m_character, __instance.m_weapon);
            }
            catch (System.Exception ex) { PatchGuard.Fail(AmmoFeature, ex); }
        }

        private static void Finalizer() { _keepAmmo = false; }
    }

    // Only a save inside UseAmmo is affected.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
        typeof(ItemDrop.ItemData), typeof(int))]
    private static class RemoveAmmoPatch
    {
        /// <summary>
        /// Example: with the flag set and a stack of 20 arrows, RemoveItem(arrows, 1) returns true
        /// and the stack stays at 20; the flag is cleared, so a second call in the same UseAmmo
        /// removes normally. Items that are not ammo always pass through.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            if (!_keepAmmo || item is null
                || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) return true;
            _keepAmmo = false;
            __result = true;   //  report success, stack untouched
            return false;
        }
    }


    [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
    private static class SpawnOnHitPatch
    {
        private static void Prefix(Projectile __instance)
        {
            // Cleared first for the same reason as _keepAmmo.
            _returning = false;
            if (PatchGuard.IsDisabled(SpearFeature)) return;
            try
            {
                _returning = TendrilReturn.Returns(__instance.m_owner, __instance.m_spawnItem);
            }
            catch (System.Exception ex) { PatchGuard.Fail(SpearFeature, ex); }
        }

        private static void Finalizer() { _returning = false; }
    }

    //  Claims only the rite spear dropped by that hit.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
    private static class DropItemPatch
    {
        private static void Postfix(ItemDrop __result)
        {
            if (!_returning) return;
            // Cleared before Dropped is called, so an exception there cannot leave the flag set
            // for a later drop.
            _returning = false;
            try { TendrilReturn.Dropped(__result); }
            catch (System.Exception ex) { PatchGuard.Fail(SpearFeature, ex); }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "RPC_RequestOwn")]
    private static class RequestOwnPatch
    {
        private static bool Prefix(ItemDrop __instance)
        {
            if (PatchGuard.IsDisabled(SpearFeature)) return true;
            // Returning false skips vanilla's ownership handling while the item is returning; on
            // an exception it falls back to vanilla.
            try { return !TendrilReturn.IsReturning(__instance); }
            catch (System.Exception ex) { PatchGuard.Fail(SpearFeature, ex); return true; }
        }
    }
}
