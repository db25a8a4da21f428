/*
 * Raises the target wind intensity to full strength while the Gale-Breath weather holds the wind
 * effect slot.
 */
using HarmonyLib;
using LanleRel.TempestRite.Domain;
using System;
using static LanleRel.TempestRite.Common.PatchGuard;

namespace LanleRel.TempestRite.Patches
{
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetTargetWind))]
    internal static class GaleBreathPatch
    {
        private const string Feature = "Gale-Breath Rite";

        private static void Prefix(ref float intensity)
        {
            if (IsDisabled(Feature)) return;
            try
            {
                // The ref argument is overwritten before the original runs, so the game itself
                // eases toward intensity 1, while other weather kinds keep the requested value.
                if (WeatherState.Active(EffectSlot.Wind) == WeatherKind.GaleBreath)
                    intensity = 1f;
            }
            catch (Exception error) { Fail(Feature, error); }
        }
    }
}
