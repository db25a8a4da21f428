/*
 * Two last-priority patches guard characters. Fall damage is passed through PlumeFall.Soften after
 * other patches have modified it. ApplyDamage is skipped whenever KindleSave.Saves claims a
 * non-null hit.
 */
using HarmonyLib;
using LanleRel.TempestRite.Common;

namespace LanleRel.TempestRite.Patches
{
    internal static class DomainGuardPatches
    {
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
        private static class FallPatch
        {
            [HarmonyPriority(HarmonyLib.Priority.Last)]
            private static void Postfix(SEMan __instance, ref float damage) =>
                Domain.PlumeFall.Soften(__instance.m_character, ref damage);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class KillingBlowPatch
        {
            /// <summary>
            /// Returning false cancels the damage entirely, while a null hit always proceeds.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.Last)]
            private static bool Prefix(Character __instance, HitData hit) =>
                hit == null || !Domain.KindleSave.Saves(__instance, hit);
        }
    }
}
