/*
 * Harmony patches on the environment manager that put rite weather into the world. The override
 * patch picks between an incursion, another mod's override and the rite's replacement. The
 * temperature patches then add back freezing or cold from the natural environment while an
 * override is in effect. The daylight patches hold the sky at noon or midnight while the clock
 * keeps running. When the hold ends, the sky drifts back until it meets the clock. Further patches
 * clear Mistlands mist and add time to spawn-area timers under their rites.
 */
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches;

[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride))]
internal static class EnvironmentPatch
{
    private const string Feature = "Weather change";

    /// <summary>
    /// Order matters: an incursion wins unless a debug environment is set, then a non-empty
    /// override from elsewhere, then WeatherEnvironment.Current. The first two call NotOverriding.
    /// </summary>
    private static void Postfix(EnvMan __instance, ref string __result)
    {
        if (PatchGuard.IsDisabled(Feature)) return;

        try
        {
            if (string.IsNullOrEmpty(__instance.m_debugEnv))
            {
                string incursion = WeatherEnvironment.Incursion(__instance);
                if (incursion != null)
                {
                    WeatherEnvironment.NotOverriding();
                    __result = incursion;
                    return;
                }
            }

            /* What another mod named first is left to carry its own weather. */
            if (!string.IsNullOrEmpty(__result))
            {
                WeatherEnvironment.NotOverriding();
                return;
            }

            string replaced = WeatherEnvironment.Current(__instance);
            if (replaced != null) __result = replaced;
        }
        catch (System.Exception error)
        {
            PatchGuard.Fail(Feature, error);
        }
    }
}

internal static class TemperaturePatch
{
    private const string Feature = "Weather temperature";

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.CalculateFreezing))]
    private static class Freezing
    {
        private static void Postfix(EnvMan __instance, ref bool __result)
        {
            // Can only turn false into true. While overriding, the natural environment's flags are
            // used, so freezing still applies under replaced weather.
            if (__result || !WeatherEnvironment.Overriding || PatchGuard.IsDisabled(Feature)) return;

            try
            {
                EnvSetup setup = WeatherEnvironment.Natural(__instance);
                if (setup != null) __result = setup.m_isFreezing || (setup.m_isFreezingAtNight && !EnvMan.IsDay());
            }
            catch (System.Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.CalculateCold))]
    private static class Cold
    {
        private static void Postfix(EnvMan __instance, ref bool __result)
        {
            // Same rule as Freezing, using the natural environment's cold flags.
            if (__result || !WeatherEnvironment.Overriding || PatchGuard.IsDisabled(Feature)) return;

            try
            {
                EnvSetup setup = WeatherEnvironment.Natural(__instance);
                if (setup != null) __result = setup.m_isCold || (setup.m_isColdAtNight && !EnvMan.IsDay());
            }
            catch (System.Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }
}

internal static class DaylightPatch
{
    private const string Feature = "Polar day and night";

    /// <summary>
    /// Day fractions: 0.5 is noon and 0 is midnight.
    /// </summary>
    private const float Noon = 0.5f;
    private const float Midnight = 0f;
    /// <summary>
    /// A fraction of the whole cycle: 0.002 is 0.72° of the sun's circle, or 3.6 s of an
    /// 1800-second day.
    /// </summary>
    private const float CaughtUp = 0.002f;

    /// <summary>
    /// The sky fraction drawn while a hold lasts or while the sky catches up. _showing stays true
    /// until the two meet.
    /// </summary>
    private static float _shown;
    private static bool _showing;

    /// <summary>
    /// True only inside RealTimeOfDay, so HoldTheSun lets the true rescaled value through.
    /// </summary>
    private static bool _real;

    internal static void ClearSession()
    {
        _showing = false;
        _real = false;
    }

    private static float? Held() => WeatherState.Active(EffectSlot.Daylight) switch
    {
        WeatherKind.PolarDay => Noon,
        WeatherKind.PolarNight => Midnight,
        _ => null
    };

    /// <summary>
    /// Works in milliseconds before taking the remainder. With a 1200 s day at 3000 s, 3000000 %
    /// 1200000 = 600000, so 600 / 1200 = 0.5. The finally block clears _real even when rescaling
    /// throws.
    /// </summary>
    private static float RealTimeOfDay(EnvMan envMan)
    {
        double cycle = envMan.m_dayLengthSec * 1000.0;
        float raw = Mathf.Clamp01((float)(ZNet.instance.GetTimeSeconds() * 1000.0 % cycle / 1000.0)
            / envMan.m_dayLengthSec);

        _real = true;
        try { return envMan.RescaleDayFraction(raw); }
        finally { _real = false; }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.CalculateCanSleep))]
    private static class SleepByClock
    {
        private static void Postfix(EnvMan __instance, ref bool __result)
        {
            if (PatchGuard.IsDisabled(Feature) || Held() == null || !ZNet.instance) return;

            try
            {
                float clock = RealTimeOfDay(__instance);
                // Sleeping is allowed when the clock is at most 0.25 or at least 0.5; for example,
                // 0.3 gives false.
                bool day = clock >= 0.5f && clock <= 0.75f;
                bool night = clock <= 0.25f || clock >= 0.75f;

                Player body = Player.m_localPlayer;
                // The wake-up cooldown still applies. Without a local player, only the clock
                // decides.
                __result = (day || night)
                    && (!body || ZNet.instance.GetTimeSeconds()
                        > body.m_wakeupTime + __instance.m_sleepCooldownSeconds);
            }
            catch (System.Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.FixedUpdate))]
    private static class DrawHeldSun
    {
        /// <summary>
        /// The prefix puts the drawn fraction into the field so FixedUpdate smooths from it. The
        /// postfix saves the result and puts the real clock back for other readers.
        /// </summary>
        private static void Prefix(EnvMan __instance, out bool __state)
        {
            __state = false;
            if (PatchGuard.IsDisabled(Feature) || !ZNet.instance) return;

            try
            {
                // Nothing to do when no hold is active and the sky has already caught up.
                if (Held() == null && !_showing) return;

                if (!_showing)
                {
                    /*
                     * The sky's own fraction, not the clock's - the whole point of this
                     * patch is that the two part ways while the rite holds.
                     */
                    _shown = __instance.m_smoothDayFraction;
                    _showing = true;
                }

                __instance.m_smoothDayFraction = _shown;
                __state = true;
            }
            catch (System.Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        private static void Postfix(EnvMan __instance, bool __state)
        {
            if (!__state) return;

            try
            {
                _shown = __instance.m_smoothDayFraction;

                float clock = RealTimeOfDay(__instance);
                __instance.m_smoothDayFraction = clock;

                // The gap is measured around the circle, so 0.9995 and 0.0005 are 0.001 apart;
                // below CaughtUp, the hold is released.
                if (Held() == null && Mathf.Abs(Mathf.DeltaAngle(_shown * 360f, clock * 360f)) / 360f
                    < CaughtUp)
                    _showing = false;
            }
            catch (System.Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.RescaleDayFraction))]
    private static class HoldTheSun
    {
        /// <summary>
        /// Every rescaled day fraction becomes the held value, except the one RealTimeOfDay asks
        /// for.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            if (_real || PatchGuard.IsDisabled(Feature)) return;

            try
            {
                if (Held() is { } held) __result = held;
            }
            catch (System.Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

}

internal static class MistPatch
{
    private const string Feature = "Clear Mistlands";

    /// <summary>
    /// The mist patches act only while the Mistlands slot holds NoMist.
    /// </summary>
    private static bool Active => !PatchGuard.IsDisabled(Feature)
        && WeatherState.Active(EffectSlot.Mistlands) == WeatherKind.NoMist;

    [HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.Update))]
    private static class NoNewMist
    {
        /// <summary>
        /// Returning false skips ParticleMist.Update.
        /// </summary>
        private static bool Prefix() => !Active;
    }

    [HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.IsInMist))]
    private static class NotInMist
    {
        private static void Postfix(ref bool __result)
        {
            // Only flips true to false, leaving false results untouched.
            if (__result && Active) __result = false;
        }
    }

    [HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.IsMistBlocked))]
    private static class SightNotBlocked
    {
        private static void Postfix(ref bool __result)
        {
            if (__result && Active) __result = false;
        }
    }
}

[HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.UpdateSpawn))]
internal static class HarrowSpurTimerPatch
{
    private const string Feature = "Harrow-Spur spawn speed";

    private static void Prefix(SpawnArea __instance)
    {
        if (PatchGuard.IsDisabled(Feature)) return;

        try
        {
            // Only the owner of the network view changes the timer, so each spawner is sped up on
            // one machine.
            if (!__instance.m_nview || !__instance.m_nview.IsValid()
                || !__instance.m_nview.IsOwner())
                return;

            if (!SpawnerSpur.Reaches(__instance)) return;

            if (ZNetScene.instance.OutsideActiveArea(__instance.transform.position)
                || !Player.IsPlayerInRange(__instance.transform.position, __instance.m_triggerDistance))
                return;

            // ExtraTime is added on each UpdateSpawn call that passes the owner, reach,
            // active-area and player-range checks.
            __instance.m_spawnTimer += SpawnerSpur.ExtraTime;
        }
        catch (System.Exception error)
        {
            PatchGuard.Fail(Feature, error);
        }
    }
}
