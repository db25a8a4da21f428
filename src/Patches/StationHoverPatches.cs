/*
 * Appends a rite hint to the hover text of fermenters, cooking stations and smelters when
 * RiteSpeedup reports that a weather kind speeds that station. Fermenters also get a readiness
 * estimate unless AzuHoverStats is installed. Every postfix runs at last priority, so it appends
 * after other patches have changed the text.
 */
using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Patches;

internal static class StationHoverPatches
{
    private const string Feature = "Rite station hint";

    /// <summary>
    /// An empty result means no hover text is shown, so nothing is appended to it. The hint is a
    /// new line with the colored kind name followed by its explanation.
    /// </summary>
    private static void Add(WeatherKind kind, UnityEngine.Component station, ref string result)
    {
        if (PatchGuard.IsDisabled(Feature) || string.IsNullOrEmpty(result)) return;
        try
        {
            if (station && RiteSpeedup.Speeds(kind, station))
                result += "\n" + WeatherKinds.Colored(kind) + ObliteratorHints.Explain(kind);
        }
        catch (Exception e) { PatchGuard.Fail(Feature, e); }
    }

    /// <summary>
    /// Smelters can be sped by different kinds, chosen by the prefab hash in the station's ZDO;
    /// None is returned when the network view is missing or invalid.
    /// </summary>
    private static WeatherKind Kind(Smelter smelter) =>
        smelter && smelter.m_nview && smelter.m_nview.IsValid()
            ? RiteSpeedup.KindOf(smelter.m_nview.GetZDO().GetPrefab())
            : WeatherKind.None;

    [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
    private static class FermenterHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Fermenter __instance, ref string __result)
        {
            string before = __result;
            Add(WeatherKind.VatBoil, __instance, ref __result);
            // Comparing with the earlier text tells whether Add appended a hint; the timer is
            // added only after a hint.
            if (__result == before || AzuHoverStatsPatches.Installed) return;
            // AzuHoverStats shows its own timer; append only when absent.

            try
            {
                // FermentedIn is in seconds, so a negative result gives a negative minute count
                // and no line. Under 60 minutes shows the ready-soon text; otherwise whole hours
                // are rounded up, so 150 minutes gives 2.5 and shows 3.
                double minutes = StationWork.FermentedIn(__instance) / 60;
                if (minutes >= 0)
                    __result += minutes < 60
                        ? Constants.Messages.StationReadySoon
                        : string.Format(Constants.Messages.StationReadyIn, Math.Ceiling(minutes / 60));
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }
        }
    }

    /// <summary>
    /// Both cooking station hover texts use VatBoil.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "HoverText")]
    private static class CookingHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CookingStation __instance, ref string __result) =>
            Add(WeatherKind.VatBoil, __instance, ref __result);
    }

    [HarmonyPatch(typeof(CookingStation), "OnHoverFuelSwitch")]
    private static class CookingFuelHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CookingStation __instance, ref string __result) =>
            Add(WeatherKind.VatBoil, __instance, ref __result);
    }

    /// <summary>
    /// Ore and fuel hovers both look the kind up per smelter prefab.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
    private static class SmelterOreHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Smelter __instance, ref string __result) =>
            Add(Kind(__instance), __instance, ref __result);
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
    private static class SmelterFuelHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Smelter __instance, ref string __result) =>
            Add(Kind(__instance), __instance, ref __result);
    }
}
