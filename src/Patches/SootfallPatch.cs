/*
 * While Sootfall holds the Ashlands weather slot and the camera is over Ashlands, turns off the
 * current environment particle systems and the local player's heat-distortion effect. _suppressed
 * remembers which particle array was turned off, so it can be turned back on once the weather ends
 * or the camera leaves Ashlands.
 */
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;

namespace LanleRel.TempestRite.Patches;

internal static class SootfallPatch
{
    private const string Feature = "Sootfall";

    //  Particle systems we turned off, so they can be turned back on.
    private static UnityEngine.GameObject[] _suppressed;
    // Forget the handle when the session ends.
    internal static void ClearSession() => _suppressed = null;

    /// <summary>
    /// Includes the disable check, so NoHeatShimmer needs no separate guard.
    /// </summary>
    private static bool Active =>
        !PatchGuard.IsDisabled(Feature)
        && WeatherState.Active(EffectSlot.Ashlands) == WeatherKind.Sootfall;

    /// <summary>
    /// Tests the camera position rather than the player's, and returns false when there is no main
    /// camera.
    /// </summary>
    private static bool InAshlands()
    {
        UnityEngine.Camera camera = Utils.GetMainCamera();
        if (!camera) return false;
        UnityEngine.Vector3 position = camera.transform.position;
        return WorldGenerator.IsAshlands(position.x, position.z);
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
    private static class NoAshlandsSmoke
    {
        private static void Postfix(EnvMan __instance)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                UnityEngine.GameObject[] current = __instance.m_currentPSystems;
                if (Active && InAshlands())
                {
                    // Skips a null array and an array already turned off, so each array is
                    // disabled at most once.
                    if (current is null || current == _suppressed) return;
                    __instance.SetParticleArrayEnabled(current, false);
                    _suppressed = current;
                }
                else if (_suppressed is not null)
                {
                    // Re-enables only when the remembered array is still the current one; if
                    // EnvMan has moved to another array, the old one is simply forgotten.
                    if (_suppressed == current)
                        __instance.SetParticleArrayEnabled(current, true);
                    _suppressed = null;
                }
            }
            catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateHeatEffects))]
    private static class NoHeatShimmer
    {
        private static void Postfix(Character __instance)
        {
            // Acts only for the local player. The effect is switched off again on each call while
            // Active, but nothing here switches it back on.
            if (!Active || __instance != Player.m_localPlayer) return;
            try
            {
                GameCamera gameCamera = GameCamera.instance;
                if (gameCamera && gameCamera.m_heatDistortImageEffect
                    && gameCamera.m_heatDistortImageEffect.enabled)
                    gameCamera.m_heatDistortImageEffect.enabled = false;
            }
            catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }
}
