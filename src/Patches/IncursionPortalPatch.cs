/*
 * Patches tie the incursion arenas into game systems: portal trips, creature deaths, reward RPCs
 * on incinerators, event music and map pins. The portal prefix finds the linked portal's position
 * through its ZDO connection and lets IncursionArena refuse the trip with a message. Each death is
 * reported to the Crimson, Ragnarök and Hoard-Bane arenas in turn. Incinerators register three RPC
 * handlers that pass incoming packages to the treasure and reward code. The music and pin patches
 * run after the game's own work.
 */
using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class IncursionPortalPatch
    {
        private const string Feature = "Incursion portals";
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            if (!player || PatchGuard.IsDisabled(Feature)) return true;
            try
            {
                Vector3? other = null;
                // A missing or invalid network view, or a portal with no link, leaves the other
                // end null, and PortalBlocked receives it as null.
                var zdo = __instance.m_nview && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                var link = zdo == null ? null
                    : ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                if (link != null) other = link.GetPosition();
                var blocked = Domain.IncursionArena.PortalBlocked(
                    __instance.transform.position, player.transform.position, other);
                // A null message allows the teleport. Otherwise the player sees the message and
                // Teleport is skipped.
                if (blocked == null) return true;
                player.Message(MessageHud.MessageType.Center, blocked, 0, null);
                return false;
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); return true; }
        }
    }

    /// <summary>Creature deaths are reported to the Crimson, Ragnarök and Hoard-Bane arenas.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class CrimsonKillPatch
    {
        private const string Feature = "Crimson and Ragnarök Rite kills";
        private static void Prefix(Character __instance)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                // Runs before OnDeath, in this order. An exception in one arena stops the later
                // ones for that death.
                CrimsonArena.CreatureDied(__instance);
                RagnarokArena.CreatureDied(__instance);
                HoardBaneArena.CreatureDied(__instance);
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }
        }
    }

    /// <summary>Registers the reward RPCs on every incinerator.</summary>
    [HarmonyPatch(typeof(Incinerator), nameof(Incinerator.Awake))]
    internal static class CrimsonRewardPatch
    {
        private static void Postfix(Incinerator __instance)
        {
            var nview = __instance.m_nview;
            // Handlers are registered only on incinerators whose network view has a ZDO.
            if (!nview || nview.GetZDO() == null) return;
            // Each handler closes over this incinerator and catches and logs its own exceptions,
            // so a failing reward does not escape the RPC call.
            nview.Register<ZPackage>("TempestRite_TreasureChests",
                (sender, treasure) =>
                {
                    try { Domain.TreasureChests.Give(__instance, sender, treasure); }
                    catch (Exception e) { Plugin.ModLogger.LogError($"Treasure chests failed: {e}"); }
                });
            nview.Register<ZPackage>("TempestRite_ObliteratorRefund",
                (sender, keys) =>
                {
                    try
                    {
                        RagnarokArena.Reward(__instance, sender, keys, "Refused rite");
                    }
                    catch (Exception e) { Plugin.ModLogger.LogError($"Refused rite's key items failed: {e}"); }
                });
            nview.Register<ZPackage>("TempestRite_HoardBaneReward",
                (sender, chest) =>
                {
                    try
                    {
                        // The refund and the Hoard-Bane chest both go through RagnarokArena.Reward
                        // and differ only in their label string.
                        RagnarokArena.Reward(__instance, sender, chest, Settings.Constants.Messages.HoardBaneName);
                    }
                    catch (Exception e) { Plugin.ModLogger.LogError($"Hoard-Bane Rite chest back failed: {e}"); }
                });
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.GetMusicOverride))]
    internal static class IncursionMusicPatch
    {
        private const string Feature = "Incursion music";
        private static void Postfix(ref string __result)
        {
            // Fills only an empty result, so music the game chose keeps precedence.
            if (!string.IsNullOrEmpty(__result) || PatchGuard.IsDisabled(Feature)) return;
            try { __result = Domain.ArenaMusic.Now(); }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    internal static class IncursionPinPatch
    {
        private const string Feature = "Incursion map marks";
        private static void Postfix()
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            // Runs after every pin update, so the arena tint is applied over the game's refreshed
            // pins.
            try { Domain.IncursionArena.TintPins(); }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }
        }
    }
}
