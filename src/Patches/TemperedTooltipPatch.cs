/*
 * Adds a line from GearWear.AddTooltipLine to item tooltips by patching the static GetTooltip
 * overload that has exactly the listed parameter types; crafting tooltips are left unchanged.
 */
using System;

using HarmonyLib;

using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;

namespace LanleRel.TempestRite.Patches;

[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class TemperedTooltipPatch
{
    private const string Feature = "Carapace Temper tooltip";

    private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting, ref string __result)
    {
        // Returns early for crafting tooltips and null items, so only those can't get the extra
        // line.
        if (crafting || item == null || PatchGuard.IsDisabled(Feature))
        {
            return;
        }
        try
        {
            __result = GearWear.AddTooltipLine(item, qualityLevel, __result);
        }
        catch (Exception error)
        {
            PatchGuard.Fail(Feature, error);
        }
    }
}
