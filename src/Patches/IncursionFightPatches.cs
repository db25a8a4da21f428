using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches {
  // An incursion splits the fighting at its bubble: the two sides ignore each other, missiles stop at the
  // wall and beds the incursion refuses say why.
  internal static class IncursionFightPatches {
    private const string SidesFeature = "Incursion sides";

    /// <summary>
    /// Two characters are apart only while an incursion is active and exactly one of them stands
    /// inside the bubble; a missing character or a failure counts as not apart, so fighting goes on
    /// as normal.
    /// </summary>
    private static bool Apart(Character a, Character b) {
      if (PatchGuard.IsDisabled(SidesFeature)) return false;
      try {
        return a && b && IncursionArena.Kind != WeatherKind.None && IncursionArena.InBubble(a.transform.position) != IncursionArena.InBubble(b.transform.position);
      } catch (System.Exception caught) {
        PatchGuard.Fail(SidesFeature, caught);
        return false;
      }
    }

    // Projectiles keep the side they were loosed from and burst where that changes; destroyed ones are
    // pruned from the record every few seconds.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
    private static class Projectiles {
      private const string Feature = "Incursion projectile wall";
      private const float PruneInterval = 10f;
      /// <summary>
      /// Keyed by projectile, value is whether it was inside the bubble when first seen; destroyed
      /// Unity objects stay as keys until pruned.
      /// </summary>
      private static readonly System.Collections.Generic.Dictionary<Projectile, bool> Sides = new System.Collections.Generic.Dictionary<Projectile, bool>();
      private static float _nextPrune;

      private static void Postfix(Projectile __instance) {
        if (PatchGuard.IsDisabled(Feature)) return;
        try {
          // With no incursion the record is emptied at once, so a later incursion never compares
          // against sides from an earlier one.
          if (IncursionArena.Kind == WeatherKind.None) {
            if (Sides.Count > 0) Sides.Clear();
            return;
          }
          ZNetView nview = __instance.m_nview;
          if (!nview || !nview.IsValid() || !nview.IsOwner()) return; // only the owner's copy decides
          Prune();
          bool inBubble = IncursionArena.InBubble(__instance.transform.position);
          // The first update only records the side; a missile is never stopped on the update it is
          // first seen.
          if (!Sides.TryGetValue(__instance, out bool side)) {
            Sides[__instance] = inBubble;
            return;
          }
          if (side == inBubble) return;
          // Removed before the hit so the record holds no entry for a missile about to be
          // destroyed.
          Sides.Remove(__instance);
          // The missile hits where it meets the wall.
          __instance.OnHit(null, __instance.transform.position, false, -__instance.transform.forward);
          // Re-checking the view skips destroying an object the hit already took down.
          if (nview.IsValid()) ZNetScene.instance.Destroy(__instance.gameObject); // in case the hit did not destroy it
        } catch (System.Exception caught) {
          PatchGuard.Fail(Feature, caught);
        }
      }

      /// <summary>
      /// Runs at most once per interval, e.g. with the interval at 10 seconds a check at 12 seconds
      /// defers the next to 22.
      /// </summary>
      private static void Prune() {
        if (Time.time < _nextPrune) return;
        _nextPrune = Time.time + PruneInterval;
        var dead = new System.Collections.Generic.List<Projectile>();
        // Unity's overloaded bool is false for destroyed objects, so this picks out shots gone
        // since they were recorded.
        foreach (var entry in Sides) if (!entry.Key) dead.Add(entry.Key);
        foreach (var shot in dead) Sides.Remove(shot);
      }
    }

    // Neither side counts the other as an enemy.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    private static class Enemies {
      private static void Postfix(Character a, Character b, ref bool __result) {
        // Only a true result is touched; this never makes two characters enemies.
        if (__result && Apart(a, b)) __result = false;
      }
    }

    // A creature whose found enemy is across the wall hunts the nearest living player on its own side within
    // range instead, or nobody.
    private const float HuntRange = 200f;

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
    private static class Hunted {
      private static void Postfix(BaseAI __instance, ref Character __result) {
        // A result on the same side is left as found, as is a creature with no character.
        if (!__result || !__instance.m_character || !Apart(__instance.m_character, __result)) return;
        Vector3 point = __instance.transform.position;
        bool inBubble = IncursionArena.InBubble(point);
        Player nearest = null;
        float range = HuntRange;
        foreach (Player candidate in Player.GetAllPlayers()) {
          if (!candidate || candidate.IsDead() || candidate.InGhostMode() || candidate.InDebugFlyMode()) continue;
          if (IncursionArena.InBubble(candidate.transform.position) != inBubble) continue;
          float far = Vector3.Distance(candidate.transform.position, point);
          // The range shrinks to each closer player, so the loop ends with the nearest one under
          // 200 units; a tie keeps the earlier player.
          if (far >= range) continue;
          range = far;
          nearest = candidate;
        }
        // Null when nobody qualifies, so the creature then has no enemy rather than one across the
        // wall.
        __result = nearest;
      }
    }

    // The native pass can still keep a remembered target split from its creature by the wall.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
    private static class Target {
      private static void Postfix(MonsterAI __instance) {
        Character target = __instance.m_targetCreature;
        if (target && Apart(__instance.m_character, target)) __instance.m_targetCreature = null;
      }
    }

    // A bed the incursion refuses gives no sleep and shows the reason.
    [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
    private static class Beds {
      private const string Feature = "Incursion beds";

      private static bool Prefix(Bed __instance, Humanoid human, ref bool __result) {
        if (PatchGuard.IsDisabled(Feature)) return true;
        try {
          // A null refusal means the bed is allowed and the game's own interaction runs.
          string refusal = IncursionArena.BedRefused(__instance.transform.position);
          if (refusal == null) return true;
          human.Message(MessageHud.MessageType.Center, refusal);
          __result = false;
          return false;
        } catch (System.Exception caught) {
          PatchGuard.Fail(Feature, caught);
          // On failure the bed behaves as normal rather than refusing sleep.
          return true;
        }
      }
    }
  }
}
