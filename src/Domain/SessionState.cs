/*
 * Resets session state across the weather, raid and arena, rite, creature, patch and networking
 * code by calling each one's clear method once. Clear takes no input and does nothing else; its
 * only rule is the order of those calls, with the weather and its readers reset before everything
 * else.
 */
using LanleRel.TempestRite.Patches;
using LanleRel.TempestRite.Domain.Networking;

namespace LanleRel.TempestRite.Domain;

internal static class SessionState
{
    /// <summary>
    /// Every reset runs unconditionally, one after another, so an exception thrown by any of them
    /// stops all the calls after it.
    /// </summary>
    internal static void Clear()
    {
        // The weather and everything that reads it first.
        WeatherState.Clear();
        WeatherSync.ClearSession();
        WeatherEnvironment.ClearSession();
        WeatherOwnership.ClearSession();
        WeatherStore.ClearSession();

        CrimsonRaids.ClearSession();
        CrimsonArena.ClearSession();
        IncursionArena.ClearSession();
        IncursionWatch.ClearSession();
        IncursionPending.ClearSession();
        ObliteratorBastion.ClearSession();
        RagnarokRush.ClearSession();
        HoardBaneRush.ClearSession();
        HoardBaneArena.ClearSession();
        ArenaRescue.ClearSession();

        // The rites' speedup, and the visuals under it.
        RiteSpeedup.ClearSession();
        RiteEffects.ClearSession();
        DomainVisuals.ClearSession();
        AetherClearing.ClearSession();
        DomainAnchors.ClearSession();
        CreatureIcons.ClearSession();

        CreaturePatches.ClearSession();
        FairWindPatch.ClearSession();
        WardPatches.ClearSession();

        Blessings.ClearSession();
        FortuneLuck.ClearSession();
        KinshipRites.ClearSession();

        RallyHorn.ClearSession();
        PetPouch.ClearSession();
        RallyPending.ClearSession();

        DomainWork.ClearSession();
        ElderSprout.ClearSession();
        SpawnerSpur.ClearSession();
        HushedToil.ClearSession();
        GearWear.ClearSession();
        GraveBeacon.ClearSession();
        GraveGear.ClearSession();

        BlessingLights.ClearSession();
        SoulTether.ClearSession();

        ObliteratorPull.ClearSession();
        ObliteratorKeys.ClearSession();

        RitesFlap.ClearSession();
        LanleRel.TempestRite.Patches.DaylightPatch.ClearSession();
        LanleRel.TempestRite.Patches.SootfallPatch.ClearSession();
        // The server version check is the only reset here that is not a session clear, and it runs
        // last, after all the others.
        LanleRel.TempestRite.Common.Networking.RpcHandlers.ResetServerVersionCheck();
    }
}
