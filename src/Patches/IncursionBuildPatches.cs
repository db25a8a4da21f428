/*
 * Refuses placing, repairing and removing pieces wherever IncursionArena.BuildRefused returns a
 * message. All three prefixes share Allowed, which shows that message to the local player and
 * makes the prefix skip the original method. When the feature is disabled or the check throws, the
 * action is allowed.
 */
using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class IncursionBuildPatches
    {
        private const string Feature = "Incursion building";

        private static bool Allowed(Player player, Vector3 at)
        {
            if (PatchGuard.IsDisabled(Feature)) return true;
            try
            {
                var message = Domain.IncursionArena.BuildRefused(at);
                if (message == null) return true;
                if (player == Player.m_localPlayer) player.Message(MessageHud.MessageType.Center, message, 0, null);
                return false;
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); return true; }
        }

        /// <summary>
        /// Uses the placement ghost or the hovered piece, falling back to the player's own position
        /// when there is none.
        /// </summary>
        private static Vector3 Target(Player player, GameObject at) => at ? at.transform.position : player.transform.position;

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class Place
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                if (Allowed(__instance, Target(__instance, __instance.m_placementGhost))) return true;
                // Makes TryPlacePiece report failure when it is skipped.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
        private static class Repair
        {
            private static bool Prefix(Player __instance)
            {
                var hover = __instance.GetHoveringPiece();
                // No __result is set here, so returning false alone skips Repair.
                return Allowed(__instance, Target(__instance, hover ? hover.gameObject : null));
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static class Remove
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                var hover = __instance.GetHoveringPiece();
                if (Allowed(__instance, Target(__instance, hover ? hover.gameObject : null))) return true;
                // Makes RemovePiece report failure when it is skipped.
                __result = false;
                return false;
            }
        }
    }
}
