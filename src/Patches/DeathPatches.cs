/*
 * Carries the GraveBind blessing through the player's death using static flags that one patch sets
 * and later patches read. The Player.OnDeath prefix sets _graveBound for the local, owning player,
 * and its postfix clears it. While the flag is set, the Skills.OnDeath prefix skips skill loss,
 * and CreateTombStone records whether a bound tombstone with items is being made and where.
 * TombStone.Setup then binds the gear and places a beacon. The other patches add a hover line and
 * call Reequip once the grave is taken or emptied.
 */
using System;

using HarmonyLib;

using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;

using UnityEngine;

namespace LanleRel.TempestRite.Patches;

internal static class DeathPatches
{
    private const string Feature = "Blessings at death";

    private static bool _graveBound;
    private static bool _makesTombstone;
    private static Vector3 _tombstoneAt;

    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class Dying
    {
        private static void Prefix(Player __instance)
        {
            // The flag is cleared first, so a disabled feature or a failed check can't leave it
            // set from an earlier death.
            _graveBound = false;

            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                // Only the local player whose network view this client owns can be grave-bound.
                _graveBound = __instance == Player.m_localPlayer && __instance.m_nview.IsOwner()
                    && Blessings.IsActive(WeatherKind.GraveBind);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        private static void Postfix(Player __instance)
        {
            _graveBound = false;

            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                // These run on every death while the feature is enabled, whether or not the player
                // was grave-bound.
                PetPouch.Died(__instance);
                Blessings.Died(__instance);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(Skills), "OnDeath")]
    private static class KeepSkills
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips Skills.OnDeath, so the local player keeps
        /// their skills.
        /// </summary>
        private static bool Prefix(Skills __instance)
        {
            if (!_graveBound || __instance.m_player != Player.m_localPlayer)
            {
                return true;
            }

            PlayerMessages.TopLeft(Constants.Messages.GraveBindKept);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static class Tombstone
    {
        private static void Prefix(Player __instance)
        {
            // A tombstone counts as bound only when the player is grave-bound, carries items and
            // the NoDeathPenalty global key is off.
            _makesTombstone = _graveBound && __instance.m_inventory.NrOfItems() != 0
                && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoDeathPenalty);
            if (!_makesTombstone)
            {
                return;
            }
            // The position is taken before the original method runs; GraveMade later passes it to
            // the beacon.
            _tombstoneAt = __instance.GetCenterPoint();
            try
            {
                GraveGear.Remember(__instance);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        /// <summary>
        /// Clearing the flag afterwards stops later TombStone.Setup calls from being bound to this
        /// death.
        /// </summary>
        private static void Postfix() => _makesTombstone = false;
    }

    [HarmonyPatch(typeof(TombStone), "Setup")]
    private static class GraveMade
    {
        private static void Postfix(TombStone __instance)
        {
            if (!_makesTombstone || !Player.m_localPlayer)
            {
                return;
            }
            try
            {
                GraveGear.Bind(__instance);
                GraveBeacon.Mark(Player.m_localPlayer, _tombstoneAt, __instance.m_nview.GetZDO().m_uid);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(TombStone), "GetHoverText")]
    private static class GraveHover
    {
        private static void Postfix(TombStone __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || PatchGuard.IsDisabled(Feature))
            {
                return;
            }
            try
            {
                if (!GraveGear.IsBound(__instance))
                {
                    return;
                }
                string line = "<color=#8FD3FF>" + Constants.Messages.GraveBindHover + "</color>";
                // Puts the blessing line after the first hover line: "Grave\nOpen" becomes
                // "Grave\n<line>\nOpen". Text without a newline gets the line appended at the end.
                int break_ = __result.IndexOf('\n');
                __result = break_ < 0 ? __result + "\n" + line : __result.Substring(0, break_) + "\n" + line + __result.Substring(break_);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
    private static class GraveTakenAll
    {
        /// <summary>
        /// Unlike the other patches, this one runs without the PatchGuard check.
        /// </summary>
        private static void Postfix(TombStone __instance) => GraveGear.Reequip(__instance);
    }

    [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
    private static class GraveEmptied
    {
        private static void Prefix(TombStone __instance)
        {
            // Only the client that owns the tombstone acts, and only once its container is not in
            // use and holds no items.
            if (!__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
            {
                return;
            }
            if (__instance.m_container.IsInUse() || __instance.m_container.GetInventory().NrOfItems() > 0)
            {
                return;
            }
            GraveGear.Reequip(__instance);
        }
    }
}
