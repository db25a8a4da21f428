using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    /// <summary>
    /// The Harrow-Spur Rite: a spawn area under this weather shows its
    /// quickened pace when hovered. For each spawn attempt, the creature caps
    /// are raised on the spawner's own instance.
    /// </summary>
    [HarmonyPatch(typeof(HoverText), "GetHoverText")]
    internal static class HarrowSpurHoverPatch
    {
        /// <summary>
        /// Feature names are the keys PatchGuard uses to switch off or report one patch on its own.
        /// </summary>
        private const string Feature = "Harrow-Spur spawner hint";

        /// <summary>
        /// Running last lets this hint append to text that other hover postfixes have already
        /// built.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HoverText __instance, ref string __result)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            if (!WeatherState.IsActive(WeatherKind.HarrowSpur)) return;

            try
            {
                SpawnArea spawner = __instance.GetComponentInChildren<SpawnArea>();
                if (spawner == null || !SpawnerSpur.Reaches(spawner)) return;

                (float interval, int cap) = SpawnerSpur.Pace(spawner);
                // When nothing earlier produced hover text, the object's own label is localized
                // first so the hint does not stand alone.
                if (string.IsNullOrEmpty(__result))
                    __result = Localization.instance.Localize(__instance.m_text);

                // The interval is rounded to whole seconds for display, so 7.6 shows as 8.
                __result += "\n" + WeatherKinds.Colored(WeatherKind.HarrowSpur) + ObliteratorHints.Explain(WeatherKind.HarrowSpur) + string.Format(Messages.HarrowSpurSpawns, Mathf.RoundToInt(interval), cap);
            }
            catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
    internal static class HarrowSpurCapPatch
    {
        private const string Feature = "Harrow-Spur creature cap";

        /// <summary>
        /// A null state means nothing was changed, and the finalizer then leaves the limits alone.
        /// </summary>
        private static void Prefix(SpawnArea __instance, out (int near, int total)? __state)
        {
            __state = null;
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                // The limits are swapped for this attempt only. The finalizer
                // puts them back, so the game's own values stay as they were.
                if (!SpawnerSpur.Reaches(__instance)) return;
                // The original limits are saved before they are overwritten, because the finalizer
                // needs them to undo the change.
                __state = (__instance.m_maxNear, __instance.m_maxTotal);
                __instance.m_maxNear = SpawnerSpur.Cap(__instance.m_maxNear);
                __instance.m_maxTotal = SpawnerSpur.Cap(__instance.m_maxTotal);
            }
            catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
        }

        /// <summary>
        /// A finalizer runs even when SpawnOne throws, so the raised caps never outlive the
        /// attempt. The exception is passed on unchanged.
        /// </summary>
        private static System.Exception Finalizer(SpawnArea __instance, System.Exception __exception, (int near, int total)? __state)
        {
            if (__state.HasValue)
            {
                (int near, int total) = __state.Value;
                __instance.m_maxNear = near;
                __instance.m_maxTotal = total;
            }
            return __exception;
        }
    }
}
