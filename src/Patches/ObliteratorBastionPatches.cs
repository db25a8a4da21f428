using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches {
  // Obliterator: a guarded bastion takes no damage, cannot be destroyed and is no target for monsters.
  internal static class ObliteratorBastionPatches {
    // Damage against a guarded piece only shows its resistance text; the game's damage handling is skipped.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    private static class Hits {
      private static bool Prefix(WearNTear __instance, HitData hit) {
        ZNetView nview = __instance.m_nview;
        // Only the owner's copy of a valid view decides; other copies and unguarded pieces take
        // damage as normal.
        if (!nview || !nview.IsValid() || !nview.IsOwner() || !ObliteratorBastion.Guards(__instance)) return true;
        // Resistance is still worked out only to choose the damage text shown.
        hit.ApplyResistance(__instance.m_damages, out HitData.DamageModifier modifier);
        // Shows zero damage at the hit point.
        DamageText.instance.ShowText(modifier, hit.m_point, 0f, false);
        return false;
      }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
    private static class Health {
      private static bool Prefix(WearNTear __instance, ref bool __result) {
        if (!ObliteratorBastion.Guards(__instance)) return true;
        // Reports that no damage was applied, and the game's own method is skipped.
        __result = false;
        return false;
      }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy), new[] { typeof(HitData), typeof(bool) })]
    private static class Destroyed {
      // False skips destruction of a guarded piece regardless of what asked for it.
      private static bool Prefix(WearNTear __instance) => !ObliteratorBastion.Guards(__instance);
    }

    // Guarded pieces are neither priority nor random targets.
    [HarmonyPatch(typeof(Piece), nameof(Piece.IsPriorityTarget))]
    private static class PriorityTarget {
      private static void Postfix(Piece __instance, ref bool __result) {
        // Only a true result is touched; this never makes a piece a target.
        if (__result && ObliteratorBastion.Guards(__instance)) __result = false;
      }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.IsRandomTarget))]
    private static class RandomTarget {
      private static void Postfix(Piece __instance, ref bool __result) {
        if (__result && ObliteratorBastion.Guards(__instance)) __result = false;
      }
    }

    // A monster already aiming at a guarded piece lets it go.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class LetGo {
      private static void Prefix(MonsterAI __instance) {
        // Cleared before the AI update so this update never acts on a guarded piece.
        if (__instance.m_targetStatic && ObliteratorBastion.Guards(__instance.m_targetStatic)) __instance.m_targetStatic = null;
      }
    }
  }
}
