/*
 * Ties the mod's networked features to the game session. After ZNet.Awake, the RPC handlers of
 * each networked feature are registered on the routed-RPC instance. Around ZNet.OnDestroy, weather
 * data is saved before teardown and session state is cleared after it. After
 * ZDOMan.ReleaseNearbyZDOS, the released position and uid are handed to WeatherOwnership. Each
 * step runs under its own PatchGuard feature name, so one failing group does not disable the
 * others.
 */
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Domain.Networking;

namespace LanleRel.TempestRite.Patches;

internal static class SessionPatches
{
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class RegisterRpcs
    {
        private const string Feature = "Weather sync";
        private static void Postfix()
        {
            // Without a routed-RPC instance, no feature is registered for this session.
            if (PatchGuard.IsDisabled(Feature) || ZRoutedRpc.instance is null) return;
            try
            {
                // All registrations share one try block, so an exception from any Register skips
                // every call listed after it.
                WeatherSync.Register(ZRoutedRpc.instance);
                VeinShatterPatch.Register(ZRoutedRpc.instance);
                KinshipRites.Register(ZRoutedRpc.instance);
                RallyHorn.Register(ZRoutedRpc.instance);
                RallyPending.Register(ZRoutedRpc.instance);
                DomainAnchors.Register(ZRoutedRpc.instance);
                CrimsonRaids.Register(ZRoutedRpc.instance);
                CrimsonArena.Register(ZRoutedRpc.instance);
                RagnarokRush.Register(ZRoutedRpc.instance);
                RagnarokArena.Register(ZRoutedRpc.instance);
                HoardBaneRush.Register(ZRoutedRpc.instance);
                HoardBaneArena.Register(ZRoutedRpc.instance);
                IncursionWatch.Register(ZRoutedRpc.instance);
                IncursionPending.Register(ZRoutedRpc.instance);
                WardPatches.Register(ZRoutedRpc.instance);
                SoulTether.Register(ZRoutedRpc.instance);
                ElderSprout.Register(ZRoutedRpc.instance);
                PlumeFall.Register(ZRoutedRpc.instance);
                KindleSave.Register(ZRoutedRpc.instance);
                PetPouch.Register(ZRoutedRpc.instance);
            }
            catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }

    /// <summary>
    /// Prefix and Postfix catch their own exceptions, so a failed save does not stop the Postfix
    /// from being attempted.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    private static class ResetSession
    {
        private const string Feature = "Session reset";

        // Flush before the session is cleared (leaving world / returning to menu).
        private static void Prefix()
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            // Runs in the Prefix so the save happens while the session's data still exists.
            try { WeatherStore.Save(); }
            catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
        }

        // A new world in the same game session must not inherit an old one.
        private static void Postfix()
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            // Runs in the Postfix, after vanilla teardown has finished.
            try { SessionState.Clear(); }
            catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }

    //  Reclaim weather object ZDOs after Valheim releases the nearby ones.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
    private static class WeatherOwners
    {
        private const string Feature = "Weather object owners";

        /// <summary>
        /// refPosition and uid are passed through unchanged from the vanilla call.
        /// </summary>
        private static void Postfix(ZDOMan __instance, UnityEngine.Vector3 refPosition, long uid)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try { WeatherOwnership.AfterServerRelease(__instance, refPosition, uid); }
            catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }
}
