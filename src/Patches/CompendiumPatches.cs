/*
 * Adds a rite compendium page to the texts dialog and refreshes its icons on every dialog update.
 * Both patches share one feature switch and report failures to PatchGuard.
 */
using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class CompendiumPatches
    {
        private const string Feature = "Compendium page";

        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
        private static class AddPage
        {
            private static void Postfix(TextsDialog __instance)
            {
                if (PatchGuard.IsDisabled(Feature) || !Player.m_localPlayer) return;
                try
                {
                    // The page goes in as the second entry, or as the first when the list is
                    // empty, so it sits right after the dialog's first text.
                    int at = Math.Min(1, __instance.m_texts.Count);
                    __instance.m_texts.Insert(at,
                        new TextsDialog.TextInfo(Domain.RiteCompendium.Topic, Domain.RiteCompendium.BuildText()));
                }
                catch (Exception e) { PatchGuard.Fail(Feature, e); }
            }
        }

        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.Update))]
        private static class RiteIcons
        {
            private static void Postfix(TextsDialog __instance)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                // UpdateIcons receives the dialog after each of its Update calls.
                try { Domain.RiteCompendium.UpdateIcons(__instance); }
                catch (Exception e) { PatchGuard.Fail(Feature, e); }
            }
        }    }
}
