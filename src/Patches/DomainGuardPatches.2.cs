/*
 * Two last-priority guards. One softens fall damage after every other modifier has run. The other
 * skips ApplyDamage whenever KindleSave.Saves claims the hit.
 */
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class DomainGuardPatches
    {
        // Runs after every other patch on the fall damage modifier, so the
        // softening applies to the final value.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
        private static class FallPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(SEMan __instance, ref float damage)
            {
                PlumeFall.Soften(__instance.m_character, ref damage);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class KillingBlowPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                // Returning false skips ApplyDamage, so a saved hit deals none of its damage. A
                // null hit always reaches the base method.
                return hit == null || !KindleSave.Saves(__instance, hit);
            }
        }
    }
}
