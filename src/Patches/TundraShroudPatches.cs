/*
 * Changes the local player's environment effects during the Tundra Shroud Rite. TundraShroud.Hide
 * runs before the vanilla environment status update and TundraShroud.Restore runs in a finalizer
 * after it. The wet status effect gets extra drying time from TundraShroud each update.
 */
using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using LanleRel.TempestRite.Domain;

namespace LanleRel.TempestRite.Patches;

internal static class TundraShroudPatches
{
    private const string Feature = "Tundra Shroud Rite";

    //  Vanilla stays unchanged outside the Rite.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
    private static class EnvironmentPatch
    {
        private static void Prefix(Player __instance)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                // Hide runs only for the local player and only while the Rite is active.
                if (__instance == Player.m_localPlayer && TundraShroud.Active)
                    TundraShroud.Hide();
            }
            catch (Exception ex) { PatchGuard.Fail(Feature, ex); }
        }

        //  Raw exception for Harmony; preserves unrelated original faults.
        private static Exception Finalizer(Exception __exception)
        {
            // Runs after every call, even when the Prefix returned early or the feature is
            // disabled, so Restore is called when Hide was not.
            TundraShroud.Restore();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SE_Wet), nameof(SE_Wet.UpdateStatusEffect))]
    private static class DryingPatch
    {
        private static void Postfix(SE_Wet __instance, float dt)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                // Adds whatever ExtraDrying returns for this character and frame time to the
                // effect's m_time.
                __instance.m_time += TundraShroud.ExtraDrying(__instance.m_character, dt);
            }
            catch (Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }
}
