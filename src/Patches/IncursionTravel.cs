using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches {
  // Teleports the incursion refuses do not happen, and the local player is told why.
  [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
  internal static class IncursionTeleportPatch {
    private const string Feature = "Incursion teleports";

    private static bool Prefix(Player __instance, Vector3 pos, ref bool __result) {
      // Only the local player's own owned copy is checked; every other teleport runs untouched.
      if (__instance != Player.m_localPlayer || !__instance.m_nview || !__instance.m_nview.IsOwner() || PatchGuard.IsDisabled(Feature)) return true;
      try {
        string refusal = IncursionArena.TeleportBlocked(__instance.transform.position, pos);
        if (refusal == null) return true;
        __instance.Message(MessageHud.MessageType.Center, refusal);
        __result = false;
        return false;
      } catch (System.Exception caught) {
        PatchGuard.Fail(Feature, caught);
        // On failure the teleport goes ahead rather than being lost.
        return true;
      }
    }
  }

  // Every character's motion is checked against the incursion wall each update.
  [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
  internal static class IncursionWallPatch {
    /// <summary>
    /// Runs after the game's own motion so the wall check sees this update's movement.
    /// </summary>
    private static void Postfix(Character __instance, float dt) => IncursionArena.AtWall(__instance, dt);
  }
}
