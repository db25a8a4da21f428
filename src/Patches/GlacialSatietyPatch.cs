/*
 * While Glacial Satiety is active, raises the food totals reported for the local player so that
 * each eaten food counts for at least a set fraction of its full health, stamina and eitr.
 */
using System;

using HarmonyLib;

using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;

using UnityEngine;

namespace LanleRel.TempestRite.Patches;

[HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
internal static class GlacialSatietyPatch
{
    private const string Feature = "Glacial Satiety Rite";

    private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        if (PatchGuard.IsDisabled(Feature) || __instance != Player.m_localPlayer || !Blessings.IsActive(WeatherKind.GlacialSatiety))
        {
            return;
        }
        try
        {
            // The fraction is clamped to the range 0 to 1.
            float fraction = Mathf.Clamp01(PluginConfig.FoodFloor.Value);
            foreach (Player.Food food in __instance.m_foods)
            {
                ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
                // Only the shortfall is added. Food worth 50 health with a fraction of 0.4 and 12
                // left adds 8, so it counts as 20. Food already above that floor adds nothing.
                hp += Mathf.Max(0, shared.m_food * fraction - food.m_health);
                stamina += Mathf.Max(0, shared.m_foodStamina * fraction - food.m_stamina);
                eitr += Mathf.Max(0, shared.m_foodEitr * fraction - food.m_eitr);
            }
        }
        catch (Exception error)
        {
            PatchGuard.Fail(Feature, error);
        }
    }
}
