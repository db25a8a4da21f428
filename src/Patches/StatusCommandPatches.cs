/*
 * Forwards ObjectDB and SEMan events to StatusCommands. Registration runs after the catalog wakes
 * and after it is copied, a status effect add can be vetoed before it happens, removals are
 * reported only when they succeed, and a full clear is reported before it takes place.
 */
using HarmonyLib;
using LanleRel.TempestRite.Domain;

namespace LanleRel.TempestRite.Patches;

//  Registers on both paths: fresh catalog Awake and in-session CopyOtherDB.
internal static class StatusCommandPatches
{
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static class Listed
    {
        private static void Postfix(ObjectDB __instance) => StatusCommands.Register(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class ListedCopy
    {
        private static void Postfix(ObjectDB __instance) => StatusCommands.Register(__instance);
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.Internal_AddStatusEffect))]
    private static class Added
    {
        /// <summary>
        /// Returning false skips the vanilla add for this hash entirely.
        /// </summary>
        private static bool Prefix(SEMan __instance, int nameHash) =>
            StatusCommands.Adding(__instance, nameHash);
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect),
        typeof(int), typeof(bool))]
    private static class Removed
    {
        private static void Postfix(SEMan __instance, int nameHash, bool __result)
        {
            // A false __result means nothing was removed, so nothing is reported.
            if (__result) StatusCommands.Removed(__instance, nameHash);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveAllStatusEffects))]
    private static class Cleared
    {
        /// <summary>
        /// Runs as a Prefix, so StatusCommands sees the effects before vanilla removes them.
        /// </summary>
        private static void Prefix(SEMan __instance) => StatusCommands.Clearing(__instance);
    }
}
