/*
 * Adds Verdant weather hints to hover text. For plants the rite speeds, the hint and a readiness
 * estimate are appended to existing text. For picked bushes whose hover text is empty, a full text
 * is built from the name, the hint and a regrowth estimate. Both leave the timer to AzuHoverStats
 * when it is installed.
 */
using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;


namespace LanleRel.TempestRite.Patches;

[HarmonyPatch(typeof(Plant), "GetHoverText")]
internal static class VerdantHoverPatch
{
    private const string Feature = "Verdant plant hint";

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Plant __instance, ref string __result)
    {
        // Empty text means nothing is shown, so nothing is appended.
        if (PatchGuard.IsDisabled(Feature) || string.IsNullOrEmpty(__result)) return;
        try
        {
            if (!VerdantGrowth.Speeds(__instance)) return;
            __result += "\n" + WeatherKinds.Colored(WeatherKind.Verdant)
                             + ObliteratorHints.Explain(WeatherKind.Verdant);

            //  AzuHoverStats shows its own timer.
            double minutes = AzuHoverStatsPatches.Installed
                ? -1 : VerdantGrowth.ReadyIn(__instance) / 60;
            if (minutes >= 0)
                __result += minutes < 60
                    ? Constants.Messages.VerdantReadySoon
                    : string.Format(Constants.Messages.VerdantReadyIn, Math.Ceiling(minutes / 60));
        }
        catch (Exception e) { PatchGuard.Fail(Feature, e); }
    }
}

[HarmonyPatch(typeof(Pickable), "GetHoverText")]
internal static class VerdantBushHoverPatch
{
    private const string Feature = "Verdant bush hint";
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Pickable __instance, ref string __result)
    {
        // Unlike the plant patch, this one acts only when the text is empty and the bush is
        // picked, replacing the empty text.
        if (PatchGuard.IsDisabled(Feature) || !string.IsNullOrEmpty(__result)
            || !__instance.m_picked) return;
        try
        {
            double minutes = VerdantGrowth.RegrowsIn(__instance) / 60;
            // A negative regrowth time leaves the hover text empty.
            if (minutes < 0) return;
            __result = Localization.instance.Localize(__instance.GetHoverName()) + "\n"
                + WeatherKinds.Colored(WeatherKind.Verdant)
                + ObliteratorHints.Explain(WeatherKind.Verdant);
            //  AzuHoverStats shows its own timer.
            if (!AzuHoverStatsPatches.Installed)
                __result += minutes < 60
                    ? Constants.Messages.VerdantReadySoon
                    : string.Format(Constants.Messages.VerdantReadyIn, Math.Ceiling(minutes / 60));
        }
        catch (Exception e) { PatchGuard.Fail(Feature, e); }
    }
}
