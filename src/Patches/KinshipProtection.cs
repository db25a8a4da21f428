using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches {
  // Kinship rites: a player shielded by the rite or held by the Rally Horn takes no damage.
  [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
  internal static class KinshipShieldPatch {
    private const string Feature = "Kinship rites shield";

    private static bool Prefix(Character __instance) {
      if (PatchGuard.IsDisabled(Feature)) return true;
      try {
        // Damage is applied on the owner's copy only.
        if (!(__instance is Player) || !__instance.m_nview || !__instance.m_nview.IsOwner()) return true;
        // Returning false skips the damage entirely while shielded or held by the horn.
        return !KinshipRites.Shielded(__instance) && !RallyHorn.Holds(__instance);
      } catch (System.Exception caught) {
        PatchGuard.Fail(Feature, caught);
        // On failure damage goes through rather than being dropped.
        return true;
      }
    }
  }

  // The Rally Horn's state, shown alongside the guardian power.
  [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateGuardianPower))]
  internal static class RallyHornHudPatch {
    private static void Postfix(Hud __instance) => RallyHorn.UpdateHud(__instance);
  }

  // The domain border display, updated alongside the guardian power.
  [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateGuardianPower))]
  internal static class DomainBorderHudPatch {
    private static void Postfix(Hud __instance) => DomainBorder.UpdateHud(__instance);
  }

  // A held player neither moves, attacks, blocks, jumps, crouches, runs nor dodges.
  [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
  internal static class KinshipHoldPatch {
    private const string Feature = "Kinship rites hold";

    private static void Prefix(Player __instance,
      ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
      ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge) {
      if (PatchGuard.IsDisabled(Feature)) return;
      try {
        // Either hold freezes controls; otherwise the inputs pass untouched.
        if (!KinshipRites.Holds(__instance) && !RallyHorn.Holds(__instance)) return;
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = crouch = run = autoRun = dodge = false;
        // Called after the inputs are cleared, on every update the player is held.
        KinshipRites.Settle(__instance);
      } catch (System.Exception caught) {
        PatchGuard.Fail(Feature, caught);
      }
    }
  }
}
