/*
 * Rewrites the hover text that the AzuHoverStats plugin builds for plants, pickable bushes,
 * fermenters, cooking stations and sap collectors, so the shown times reflect this plugin's
 * speedups. Each nested class is a Harmony patch whose Prepare looks up a method on the Utilities
 * type by name, and applies only when the plugin is loaded and that method exists. TargetMethod
 * returns the same method. Every postfix keeps the original string when the feature is disabled,
 * the string is empty or the speedup doesn't apply, and passes any exception to PatchGuard.Fail.
 * Plant, bush and fermenter text is replaced whole by one bracketed time, while cooking and sap
 * text is rebuilt line by line.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using BepInEx.Bootstrap;

using HarmonyLib;

using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;

using UnityEngine;

namespace LanleRel.TempestRite.Patches;

internal static class AzuHoverStatsPatches
{
    private const string Feature = "AzuHoverStats rite times";
    private const string Utilities = "AzuHoverStats.Utilities";

    internal const string Guid = "Azumatt.AzuHoverStats";

    /// <summary>
    /// True when the chainloader has a plugin registered under Guid; every Prepare checks it first,
    /// so no patch is attached without that plugin.
    /// </summary>
    internal static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

    /// <summary>
    /// A negative time leaves result untouched, so callers can return a negative value to mean
    /// "keep the original text". For example, 90 seconds becomes "(01m 30s)".
    /// </summary>
    private static void Replace(double seconds, ref string result)
    {
        if (seconds >= 0)
        {
            result = "(" + Format(seconds) + ")";
        }
    }

    private static string Format(double seconds)
    {
        // Negative input is clamped to zero and fractions are rounded up, so 0.2 seconds shows as
        // "01s" rather than "00s".
        TimeSpan time = TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, seconds)));
        // Picks one of three shapes: 3725 s gives "01h 02m 05s", 125 s gives "02m 05s" and 45 s
        // gives "45s". Hours come from TotalHours, so 90000 s shows as "25h 00m 00s" rather than
        // wrapping at a day.
        return time.TotalHours >= 1 ? $"{(int)time.TotalHours:D2}h {time.Minutes:D2}m {time.Seconds:D2}s" : time.Minutes > 0 ? $"{time.Minutes:D2}m {time.Seconds:D2}s" : $"{time.Seconds:D2}s";
    }

    [HarmonyPatch]
    private static class PlantTime
    {
        private static bool Prepare()
        {
            // When Prepare returns false, Harmony skips this patch class, so a missing target
            // method does not fail at patch time.
            return Installed && AccessTools.Method($"{Utilities}:GetPlantString") != null;
        }
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method($"{Utilities}:GetPlantString");
        }
        /// <summary>
        /// Harmony injects arguments by parameter name, so plantComp has to match the name used by
        /// the target method.
        /// </summary>
        private static void Postfix(Plant plantComp, ref string __result)
        {
            if (PatchGuard.IsDisabled(Feature) || string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                // The Unity bool test is false for destroyed objects, and plants that
                // VerdantGrowth doesn't speed keep AzuHoverStats' own text.
                if (plantComp && VerdantGrowth.Speeds(plantComp))
                {
                    Replace(VerdantGrowth.ReadyIn(plantComp), ref __result);
                }
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch]
    private static class BushTime
    {
        private static bool Prepare()
        {
            return Installed && AccessTools.Method($"{Utilities}:GetPickableString") != null;
        }
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method($"{Utilities}:GetPickableString");
        }
        private static void Postfix(Pickable pickableComp, ref string __result)
        {
            if (PatchGuard.IsDisabled(Feature) || string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                // There is no speed check here; the text changes only when RegrowsIn returns a
                // non-negative time.
                if (pickableComp)
                {
                    Replace(VerdantGrowth.RegrowsIn(pickableComp), ref __result);
                }
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch]
    private static class FermenterTime
    {
        private static bool Prepare()
        {
            return Installed && AccessTools.Method($"{Utilities}:GetFermenterString") != null;
        }
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method($"{Utilities}:GetFermenterString");
        }
        private static void Postfix(Fermenter fermenter, ref string __result)
        {
            if (PatchGuard.IsDisabled(Feature) || string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                // Fermenters are changed only while the VatBoil rite speeds this one.
                if (fermenter && RiteSpeedup.Speeds(WeatherKind.VatBoil, fermenter))
                {
                    Replace(StationWork.FermentedIn(fermenter), ref __result);
                }
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch]
    private static class CookingTimes
    {
        private static bool Prepare()
        {
            return Installed && AccessTools.Method($"{Utilities}:GetCookingStationString") != null;
        }
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method($"{Utilities}:GetCookingStationString");
        }
        private static void Postfix(CookingStation cookingStationComp, ref string __result)
        {
            if (PatchGuard.IsDisabled(Feature) || string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                CookingStation station = cookingStationComp;
                // Returning here keeps AzuHoverStats' text for stations the VatBoil rite doesn't
                // speed.
                if (!station || !RiteSpeedup.Speeds(WeatherKind.VatBoil, station))
                {
                    return;
                }
                // The replacement has one line for each occupied slot whose item has a conversion
                // with an output prefab. If no slot qualifies, the result becomes an empty string.
                StringBuilder text = new StringBuilder();
                for (int slot = 0; slot < station.m_slots.Length; slot++)
                {
                    station.GetSlot(slot, out string item, out float cookedTime, out _, out _);
                    if (string.IsNullOrEmpty(item))
                    {
                        continue;
                    }
                    CookingStation.ItemConversion conversion = station.GetItemConversion(item);
                    if (conversion == null || !conversion.m_to)
                    {
                        continue;
                    }
                    text.Append(Localization.instance.Localize(conversion.m_to.GetHoverName()));
                    // Finished items get no bracketed time. Otherwise the remaining raw time goes
                    // through ReadyIn with the VatBoil multiplier: for a cook time of 25 and 10
                    // seconds already cooked, 15 seconds are passed.
                    if (cookedTime < conversion.m_cookTime)
                    {
                        text.Append(" (" + Format(RiteSpeedup.ReadyIn(WeatherKind.VatBoil, PluginConfig.VatBoilSpeedMultiplier.Value, conversion.m_cookTime - cookedTime)) + ")");
                    }
                    text.Append("  " + Constants.Messages.WontBurn + "\n");
                }
                __result = text.ToString();
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch]
    private static class SapTimes
    {
        private static bool Prepare()
        {
            return Installed && AccessTools.Method($"{Utilities}:GetSapCollectorString") != null;
        }
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method($"{Utilities}:GetSapCollectorString");
        }
        private static void Postfix(SapCollector sapCollector, ref string __result)
        {
            if (PatchGuard.IsDisabled(Feature) || string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                SapCollector collector = sapCollector;
                // Keeps the original text when the network view is missing or invalid, the rite
                // doesn't speed this collector, the collector is already full, or its root can't
                // drain one unit.
                if (!collector || !collector.m_nview || !collector.m_nview.IsValid() || !RiteSpeedup.Speeds(WeatherKind.TaprootSurge, collector) || collector.GetLevel() >= collector.m_maxLevel || !collector.m_root || !collector.m_root.CanDrain(1f))
                {
                    return;
                }
                ZDO zdo = collector.m_nview.GetZDO();
                // If no last time is stored, the current time is used, so the elapsed gap counts
                // as zero.
                DateTime lastTime = new DateTime(zdo.GetLong(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks));
                // Stored progress is the saved product plus the seconds since the last update,
                // with a negative gap clamped to zero. For example, 40 saved plus 20 elapsed gives
                // 60.
                double stored = zdo.GetFloat(ZDOVars.s_product, 0f) + Math.Max(0, (ZNet.instance.GetTime() - lastTime).TotalSeconds);
                // Once a whole unit's worth has built up, the original text is kept.
                if (stored >= collector.m_secPerUnit)
                {
                    return;
                }
                float multiplier = PluginConfig.TaprootSpeedMultiplier.Value;
                // Time to the next unit: with 60 seconds per unit and 45 stored, 15 raw seconds go
                // through ReadyIn.
                double unit = RiteSpeedup.ReadyIn(WeatherKind.TaprootSurge, multiplier, collector.m_secPerUnit - stored);
                // Time until full is total capacity minus rounded progress and the units already
                // held. With max level 10, 60 s per unit, level 3 and 45 stored, that is 600 - (45
                // + 180) = 375 raw seconds before ReadyIn.
                double total = RiteSpeedup.ReadyIn(WeatherKind.TaprootSurge, multiplier, collector.m_maxLevel * collector.m_secPerUnit - (Math.Round(stored) + collector.GetLevel() * collector.m_secPerUnit));
                // The $ tokens are localization keys resolved by Localize. The elapsed line shows
                // the raw stored seconds, not a sped-up value.
                __result = Localization.instance.Localize("$azuhoverstats_approximatenext $item_sap: " + SapFormat(unit) + Environment.NewLine + "$azuhoverstats_timeelapsed: " + SapFormat(stored) + Environment.NewLine + "$azuhoverstats_timeuntilfinished: " + SapFormat(total));
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        private static string SapFormat(double seconds)
        {
            // Rounds to the nearest second and leaves out zero parts, so 3605 gives "01h 05s" and
            // zero gives an empty string.
            TimeSpan time = TimeSpan.FromSeconds(Math.Round(Math.Max(0, seconds)));
            List<string> parts = new List<string>();
            if ((int)time.TotalHours > 0)
            {
                parts.Add($"{(int)time.TotalHours:D2}h");
            }
            if (time.Minutes > 0)
            {
                parts.Add($"{time.Minutes:D2}m");
            }
            if (time.Seconds > 0)
            {
                parts.Add($"{time.Seconds:D2}s");
            }
            return string.Join(" ", parts);
        }
    }
}
