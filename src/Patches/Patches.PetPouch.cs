/*
 * Connects tameable creatures and the guardian power HUD to PetPouch. The HUD refresh lets
 * PetPouch draw its slot, and follow commands and successful pets are reported to it. Picked
 * creatures get an extra rite line on hover, and PetPouch may take over the unsummoning of excess
 * summons.
 */
using HarmonyLib;
using LanleRel.TempestRite.Domain;
using UnityEngine;
using static LanleRel.TempestRite.Common.PatchGuard;
using static LanleRel.TempestRite.Settings.Constants.Messages;

namespace LanleRel.TempestRite.Patches
{
    internal static class PetPouchPatches
    {
        private const string Feature = "Morgen-Pouch Rite";

        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateGuardianPower))]
        private static class Slot
        {
            /// <summary>
            /// Calls UpdateHud on every guardian power refresh, without the feature switch or error
            /// guard that the other hooks use.
            /// </summary>
            private static void Postfix(Hud __instance)
            {
                PetPouch.UpdateHud(__instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.RPC_Command))]
        private static class Follow
        {
            private static void Postfix(Tameable __instance)
            {
                if (IsDisabled(Feature)) return;
                try { PetPouch.Commanded(__instance); }
                catch (System.Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static class Pet
        {
            private static void Postfix(Tameable __instance, Humanoid user, float __state)
            {
                // A changed m_lastPetTime is taken as the sign that this interaction petted the
                // creature; an unchanged one means PetPouch is not told.
                if (IsDisabled(Feature) || __instance.m_lastPetTime == __state) return;
                try { PetPouch.Petted(__instance, user); }
                catch (System.Exception error) { Fail(Feature, error); }
            }

            private static void Prefix(Tameable __instance, out float __state)
            {
                // Records the pet time before Interact runs so the postfix can compare it.
                __state = __instance.m_lastPetTime;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class Hover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                if (IsDisabled(Feature)) return;
                try
                {
                    // Only creatures that PetPouch reports as picked get the colored rite name and
                    // hover message.
                    if (__instance.m_character && PetPouch.Picked(__instance.m_character))
                        __result += "\n" + WeatherKinds.Colored(WeatherKind.MorgenPouch)
                            + ": " + MorgenPouchHover;
                }
                catch (System.Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.UnsummonMaxInstances))]
        private static class SummonLimit
        {
            private static bool Prefix(Tameable __instance, int maxInstances)
            {
                // When Unsummons returns true, PetPouch has dealt with the limit and the original
                // is skipped; false lets the game unsummon excess instances itself.
                return !PetPouch.Unsummons(__instance, maxInstances);
            }
        }
    }
}
