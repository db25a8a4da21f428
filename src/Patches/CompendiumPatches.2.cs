/*
 * Adds a rite compendium entry to the texts dialog and keeps its icons current. One postfix
 * inserts the page each time the dialog rebuilds its list, and another refreshes the icons after
 * each dialog update. Both patches are checked and reported under one shared feature name.
 */
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    // The rite compendium page in the texts dialog. The page goes in after
    // the dialog's first entry whenever the list is rebuilt, and each update
    // refreshes its icons.
    internal static class CompendiumPatches
    {
        /// <summary>
        /// Both patches check and report failures under this one name, so disabling it turns off
        /// the page and its icons together.
        /// </summary>
        private const string Feature = "Compendium page";

        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
        private static class AddPage
        {
            private static void Postfix(TextsDialog __instance)
            {
                if (PatchGuard.IsDisabled(Feature) || !(bool)Player.m_localPlayer) return;
                try
                {
                    // Index 1 puts the page after the first entry, but with an empty list Min
                    // gives 0, so Insert never gets an index beyond Count.
                    int at = Mathf.Min(1, __instance.m_texts.Count);
                    __instance.m_texts.Insert(at,
                        new TextsDialog.TextInfo(RiteCompendium.Topic, RiteCompendium.BuildText()));
                }
                catch (System.Exception e)
                {
                    PatchGuard.Fail(Feature, e);
                }
            }
        }

        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.Update))]
        private static class RiteIcons
        {
            private static void Postfix(TextsDialog __instance)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    // This runs after every call of the dialog's Update, not only when the list is
                    // rebuilt.
                    RiteCompendium.UpdateIcons(__instance);
                }
                catch (System.Exception e)
                {
                    PatchGuard.Fail(Feature, e);
                }
            }
        }
    }
}
