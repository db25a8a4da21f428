/*
 * Harmony patches that let active rite weather change game objects within its reach. Turrets get a
 * search with doubled view range plus their own turning and firing. Held drops skip their despawn
 * timer. Wisp spawners get a rescaled spawn interval, capacity and lure kind. Resting is scaled,
 * and a consumed item's status effect is adjusted at setup. Most patches share one shape: return
 * early when PatchGuard reports the feature disabled, work inside try, and on an exception call
 * PatchGuard.Fail and fall back to the game's code. Paired patches pass state through static
 * fields that an outer method's prefix sets and a finalizer clears, so the inner patch acts only
 * during that outer call. The last class stops players from changing server-synced settings unless
 * the admin-lock option allows it.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using ServerSync;
using UnityEngine;

namespace LanleRel.TempestRite.Patches;

internal static class DomainObjectPatches
{
    /// <summary>
    /// Shared by Hover and by the extra hover checks in AnchorHover and FireHover, so one switch
    /// turns off every rite hover line.
    /// </summary>
    private const string HoverFeature = "Domain rite hover";

    /// <summary>
    /// Appends a new line with the kind's coloured name and its hint, but only when the rite
    /// reaches the object's position. An empty result is left alone, so objects without hover text
    /// stay blank. A destroyed component fails Unity's bool test and is skipped.
    /// </summary>
    private static void Hover(WeatherKind kind, Component thing, ref string result)
    {
        if (PatchGuard.IsDisabled(HoverFeature) || string.IsNullOrEmpty(result) || !thing) return;

        try
        {
            if (!WeatherState.Reaches(kind, thing.transform.position)) return;
            result = result + "\n" + WeatherKinds.Colored(kind) + ObliteratorHints.Explain(kind);
        }
        catch (Exception error)
        {
            PatchGuard.Fail(HoverFeature, error);
        }
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.UpdateTarget))]
    private static class SentryAimPatch
    {
        private const string Feature = "Sentry-Sight aim";

        private static void Prefix(Turret __instance)
        {
            // Cleared before the disabled check so that a turret from an earlier call can never
            // linger, even while the feature is off.
            SentryTargets.Aiming = null;
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                // Only enemy-targeting turrets that the rite reaches are marked; all others keep
                // the game's own search.
                if (!__instance.m_targetEnemies || !SentryTargets.Reaches(__instance)) return;

                SentryTargets.Aiming = __instance;

                // Caps the timer at the near interval, so a timer of 2 with a near interval of 0.5
                // becomes 0.5.
                if (__instance.m_updateTargetTimer > __instance.m_updateTargetIntervalNear)
                    __instance.m_updateTargetTimer = __instance.m_updateTargetIntervalNear;
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        /// <summary>
        /// Harmony runs a finalizer even when UpdateTarget throws, so Aiming is null outside every
        /// UpdateTarget call.
        /// </summary>
        private static void Finalizer() => SentryTargets.Aiming = null;
    }

    /// <summary>
    /// The search, widened - but only for the run of the turret's own aiming,
    /// so nothing else that asks what is closest feels the field move.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindClosestCreature))]
    private static class SentrySearchPatch
    {
        private const string Feature = "Sentry-Sight search";

        private static bool Prefix(Transform me, Vector3 eyePoint, float hearRange, float viewRange,
            float viewAngle, bool alerted, bool mistVision, bool passiveAggresive, ref Character __result)
        {
            Turret turret = SentryTargets.Aiming;
            // Acts only on the search started by the aiming turret for its own transform; other
            // callers of FindClosestCreature get the game's result.
            if (!turret || PatchGuard.IsDisabled(Feature) || me != turret.transform) return true;

            try
            {
                // Only the view range is doubled, so 30 becomes 60; hear range and view angle pass
                // through unchanged.
                __result = SentryTargets.Pick(me, eyePoint, hearRange, viewRange * 2f, viewAngle,
                    alerted, mistVision, passiveAggresive);
                // Returning false skips the game's search, and the creature from Pick, possibly
                // null, stands as the result.
                return false;
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.UpdateTurretRotation))]
    private static class SentryTurnPatch
    {
        private const string Feature = "Sentry-Sight turning";

        private static bool Prefix(Turret __instance)
        {
            if (PatchGuard.IsDisabled(Feature)) return true;

            try
            {
                // The game's rotation is skipped only when all three hold: the turret targets
                // enemies, the rite reaches it, and Turn returns true.
                return !(__instance.m_targetEnemies && SentryTargets.Reaches(__instance)
                    && SentryTargets.Turn(__instance));
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.ShootProjectile))]
    private static class SentryShotPatch
    {
        private const string Feature = "Sentry-Sight shot";

        /// <summary>
        /// __state carries the BeforeShot result to the finalizer. It stays null whenever the
        /// feature is off or the turret is not handled.
        /// </summary>
        private static bool Prefix(Turret __instance, out SentryTargets.Shot __state)
        {
            __state = null;
            if (PatchGuard.IsDisabled(Feature)) return true;

            try
            {
                if (!__instance.m_targetEnemies || !SentryTargets.Reaches(__instance)) return true;
                // BeforeShot decides whether the game's ShootProjectile still runs.
                return SentryTargets.BeforeShot(__instance, out __state);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
                return true;
            }
        }

        /// <summary>
        /// Runs after every ShootProjectile call, skipped or thrown, so AfterShot can also be
        /// handed a null Shot.
        /// </summary>
        private static void Finalizer(Turret __instance, SentryTargets.Shot __state)
            => SentryTargets.AfterShot(__instance, __state);
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
    private static class SentryHover
    {
        /// <summary>
        /// Priority.Last makes this postfix run after the others, so the rite line lands at the end
        /// of the text.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Turret __instance, ref string __result)
        {
            if (__instance.m_targetEnemies) Hover(WeatherKind.SentrySight, __instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.GetHoverText))]
    private static class SapHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(SapCollector __instance, ref string __result)
            => Hover(WeatherKind.TaprootSurge, __instance, ref __result);
    }

    [HarmonyPatch(typeof(ResourceRoot), nameof(ResourceRoot.GetHoverText))]
    private static class RootHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ResourceRoot __instance, ref string __result)
            => Hover(WeatherKind.TaprootSurge, __instance, ref __result);
    }

    /// <summary>
    /// The vanishing clock, skipped for what the Mantle holds.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))]
    private static class AnchorPatch
    {
        private const string Feature = "Pitch-Seal items";

        /// <summary>
        /// TimedDestruction is skipped for any drop that DropAnchor holds; on failure the game's
        /// despawn runs as usual.
        /// </summary>
        private static bool Prefix(ItemDrop __instance)
        {
            if (PatchGuard.IsDisabled(Feature)) return true;

            try { return !DropAnchor.Holds(__instance); }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    private static class AnchorHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            // Only auto-destroying drops with hover text, and only those DropAnchor reaches, get
            // the extra lines.
            if (!__instance.m_autoDestroy || string.IsNullOrEmpty(__result)) return;
            if (!DropAnchor.Reaches(__instance)) return;

            Hover(WeatherKind.MantleAnchor, __instance, ref __result);

            // The despawn line has its own disabled check because Hover returns without telling
            // the caller whether it ran.
            if (PatchGuard.IsDisabled(HoverFeature)) return;

            try { __result = __result + DropAnchor.DespawnLine(__instance); }
            catch (Exception error)
            {
                PatchGuard.Fail(HoverFeature, error);
            }
        }
    }

    [HarmonyPatch(typeof(WispSpawner), nameof(WispSpawner.TrySpawn))]
    private static class LureDrawPatch
    {
        private const string Feature = "Primal-Hearth draw";

        private static void Prefix(WispSpawner __instance, out float __state)
        {
            // -1 marks that the interval was not touched, so the finalizer knows not to restore
            // it.
            __state = -1f;
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                if (!LureSurge.Reaches(__instance)) return;

                __state = __instance.m_spawnInterval;
                // Affects only this TrySpawn call. An interval of 10 with Draw 2 becomes 5 and is
                // put back afterwards.
                __instance.m_spawnInterval /= LureSurge.Draw;
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        private static void Finalizer(WispSpawner __instance, float __state)
        {
            // Restores the saved interval, even if TrySpawn threw, unless the spawner was
            // destroyed.
            if (__state >= 0f && __instance) __instance.m_spawnInterval = __state;
        }
    }

    [HarmonyPatch(typeof(WispSpawner), nameof(WispSpawner.GetStatus))]
    private static class LureCapacityPatch
    {
        private const string Feature = "Primal-Hearth capacity";

        /// <summary>
        /// GetStatus is patched twice: this patch changes capacity, and LureCountPatch changes what
        /// is counted. Each keeps its own __state.
        /// </summary>
        private static void Prefix(WispSpawner __instance, out int __state)
        {
            __state = -1;
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                if (!LureSurge.Reaches(__instance)) return;

                __state = __instance.m_maxSpawned;
                // Rounded and never below 1. For example 3 × 1.4 = 4.2 becomes 4, and 1 × 0.3 =
                // 0.3 becomes 1.
                __instance.m_maxSpawned = Mathf.Max(1, Mathf.RoundToInt(__instance.m_maxSpawned * LureSurge.Capacity));
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        private static void Finalizer(WispSpawner __instance, int __state)
        {
            if (__state >= 0 && __instance) __instance.m_maxSpawned = __state;
        }
    }

    [HarmonyPatch(typeof(LuredWisp), nameof(LuredWisp.UpdateTarget))]
    private static class LureSeekPatch
    {
        private const string Feature = "Primal-Hearth lure kinds";

        private static void Prefix(LuredWisp __instance, out string __state)
        {
            // The previous Seeking value is saved whatever happens, so nested UpdateTarget calls
            // restore the outer value rather than null.
            __state = LureSurge.Seeking;
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                if (!WeatherState.IsActive(WeatherKind.PrimalHearth)) return;
                // Seeking is set only while PrimalHearth is active. Otherwise it keeps the saved
                // value, which is usually null.
                LureSurge.Seeking = LureSurge.KindOf(__instance);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        private static void Finalizer(string __state) => LureSurge.Seeking = __state;
    }

    [HarmonyPatch(typeof(WispSpawner), nameof(WispSpawner.GetBestSpawner))]
    private static class LureChoicePatch
    {
        private const string Feature = "Primal-Hearth lure kinds";

        /// <summary>
        /// Acts only while Seeking holds a kind, that is, inside a LuredWisp.UpdateTarget run, and
        /// lets BestFor pick the spawner for that kind.
        /// </summary>
        private static bool Prefix(Vector3 p, float maxRange, ref WispSpawner __result)
        {
            string kind = LureSurge.Seeking;
            if (kind == null || PatchGuard.IsDisabled(Feature)) return true;

            try
            {
                __result = LureSurge.BestFor(kind, p, maxRange);
                return false;
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(WispSpawner), nameof(WispSpawner.GetStatus))]
    private static class LureCountPatch
    {
        private const string Feature = "Primal-Hearth lure kinds";

        /// <summary>
        /// Set tells "saved a null" apart from "saved nothing", because Counting may itself be null
        /// when it is saved.
        /// </summary>
        private static void Prefix(WispSpawner __instance, out (bool Set, string Was) __state)
        {
            __state = (false, null);
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                if (!LureSurge.Reaches(__instance)) return;

                __state = (true, LureSurge.Counting);
                // Draws gives the kind this spawner's count is limited to; LureAroundPatch reads
                // it during this GetStatus call.
                LureSurge.Counting = LureSurge.Draws(__instance);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        private static void Finalizer((bool Set, string Was) __state)
        {
            if (__state.Set) LureSurge.Counting = __state.Was;
        }
    }

    [HarmonyPatch(typeof(LuredWisp), nameof(LuredWisp.GetWispsInArea))]
    private static class LureAroundPatch
    {
        private const string Feature = "Primal-Hearth lure kinds";

        /// <summary>
        /// Inside GetStatus on a reached spawner, the wisp count comes from LureSurge.Around for
        /// the counted kind instead of all wisps.
        /// </summary>
        private static bool Prefix(Vector3 p, float r, ref int __result)
        {
            string kind = LureSurge.Counting;
            if (kind == null || PatchGuard.IsDisabled(Feature)) return true;

            try
            {
                __result = LureSurge.Around(kind, p, r);
                return false;
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(WispSpawner), nameof(WispSpawner.GetHoverText))]
    private static class LureHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(WispSpawner __instance, ref string __result)
        {
            Hover(WeatherKind.PrimalHearth, __instance, ref __result);
        }
    }

    /// <summary>
    /// Faster resting while the hearth holds the air.
    /// </summary>
    [HarmonyPatch(typeof(SE_Cozy), nameof(SE_Cozy.UpdateStatusEffect))]
    private static class RestingPatch
    {
        private const string Feature = "Hearth-Kindle resting";

        private static void Prefix(SE_Cozy __instance, ref float dt)
        {
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                // Scaling dt moves the cozy effect along faster or slower. With Resting 2, a frame
                // of 0.02 s counts as 0.04 s.
                if (RestKindle.Reaches(__instance.m_character))
                    dt *= RestKindle.Resting;
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
    private static class RestedPatch
    {
        private const string Feature = "Hearth-Kindle rested";

        private static void Postfix(SE_Rested __instance)
        {
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                if (__instance.m_character is not Player player
                    || !RestKindle.Reaches(player)
                    || !player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting))
                    return;

                // Full rested length = (base + (comfort − 1) × per level) × Rested. With base 480,
                // comfort 5, 60 per level and Rested 1.5, that is (480 + 240) × 1.5 = 1080.
                float full = (__instance.m_baseTTL + (player.GetComfortLevel() - 1)
                    * __instance.m_TTLPerComfortLevel) * RestKindle.Rested;

                // Only extends: if the remaining time, m_ttl − m_time, already meets the scaled
                // length, nothing changes.
                if (full <= __instance.m_ttl - __instance.m_time) return;

                __instance.m_ttl = full;
                // Resetting m_time means the full length remains from now.
                __instance.m_time = 0f;
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
    private static class RestedStartPatch
    {
        private const string Feature = "Hearth-Kindle rested message";

        /// <summary>
        /// Set in the Setup prefix and read by RestedMessagePatch while Setup shows its message. It
        /// is cleared in the postfix and again in the finalizer.
        /// </summary>
        internal static bool Kindled;

        private static void Prefix(Character character)
        {
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                Kindled = character is Player player
                    && RestKindle.Reaches(player)
                    && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        private static void Postfix(Character character)
        {
            if (!Kindled) return;
            // Cleared before the puff, so a failing puff cannot leave it set.
            Kindled = false;

            try { DomainVisuals.RestedPuff(character); }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        /// <summary>
        /// Returning the exception makes Harmony rethrow it unchanged. Kindled is cleared here too
        /// in case Setup threw before the postfix ran.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            Kindled = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    private static class RestedMessagePatch
    {
        private const string RestedStart = "$se_rested_start";

        private static void Prefix(Player __instance, ref string msg)
        {
            // Only the rested-start message shown while Kindled is rewritten. Prefix matching lets
            // trailing text after the token still match.
            if (!RestedStartPatch.Kindled || msg == null
                || !msg.StartsWith(RestedStart, StringComparison.Ordinal))
                return;

            msg = string.Format(Constants.Messages.HearthKindleRested,
                "$se_rested_comfort:" + __instance.GetComfortLevel());
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
    private static class FireHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Fireplace __instance, ref string __result)
        {
            // Needs a valid network view because the prefab comes from its ZDO. The line appears
            // only for fire prefabs that RiteSpeedup takes for HearthKindle.
            if (PatchGuard.IsDisabled(HoverFeature) || !__instance.m_nview || !__instance.m_nview.IsValid()) return;

            if (RiteSpeedup.Takes(WeatherKind.HearthKindle, __instance.m_nview.GetZDO().GetPrefab()))
                Hover(WeatherKind.HearthKindle, __instance, ref __result);
        }
    }
}

/// <summary>
/// The ConsumeItem prefix records the name hash of the item's status effect. The first
/// StatusEffect.Setup on the local player with that hash is adjusted and the record cleared; 0
/// means nothing pending.
/// </summary>
internal static class DraughtFlushPatches
{
    private const string Feature = "Draught-Flush Rite";

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    private static class DrinkPatch
    {
        private static void Prefix(Player __instance, ItemDrop.ItemData item)
        {
            DraughtTimes.Drinking = 0;
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                if (DraughtTimes.Applies(__instance, item))
                    DraughtTimes.Drinking = item.m_shared.m_consumeStatusEffect.NameHash();
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        private static Exception Finalizer(Exception __exception)
        {
            DraughtTimes.Drinking = 0;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Setup))]
    private static class SetupPatch
    {
        private static void Prefix(StatusEffect __instance, Character character)
        {
            if (DraughtTimes.Drinking == 0 || PatchGuard.IsDisabled(Feature)) return;

            try
            {
                if (character != Player.m_localPlayer
                    || __instance.NameHash() != DraughtTimes.Drinking) return;

                // Cleared before Adjust, so only the first matching setup during a consume is
                // adjusted.
                DraughtTimes.Drinking = 0;
                DraughtTimes.Adjust(__instance);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }
}

internal static class EnforceServerConfigPatch
{
    /// <summary>
    /// True only when the setting exists and IsOn reports true; a missing setting counts as false.
    /// </summary>
    private static bool AdminsMayChange => PluginConfig.AdminLocked?.Value.IsOn() == true;

    [HarmonyPatch(typeof(ConfigSync), nameof(ConfigSync.IsLocked), MethodType.Getter)]
    private static class LockForAdmins
    {
        private static void Postfix(ConfigSync __instance, ref bool __result)
        {
            // Applies only to this mod's ConfigSync. On a copy that is not the source of truth,
            // settings read as locked unless admins may change them.
            if (ReferenceEquals(__instance, Plugin.ServerConfigSync) && !__instance.IsSourceOfTruth
                && !AdminsMayChange)
                __result = true;
        }
    }

    [HarmonyPatch(typeof(ConfigSync), nameof(ConfigSync.RPC_FromOtherClientConfigSync))]
    private static class IgnoreClientChanges
    {
        private static bool Prefix(ConfigSync __instance, long sender)
        {
            // Drops client-sent changes only on the server and only while admins may not change
            // settings. Returning false skips the game's handler.
            if (!ReferenceEquals(__instance, Plugin.ServerConfigSync)
                || !ZNet.instance || !ZNet.instance.IsServer() || AdminsMayChange)
                return true;

            Plugin.ModLogger.LogWarning(
                $"Ignored a settings change sent by a player ({sender}). "
                + "Change LanleRel.TempestRite.cfg on the server instead, "
                + "or turn on Admin Locked.");
            return false;
        }
    }
}
