using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Patches {
  // While an incursion rages, nests, spawners and natural spawns within its reach stay quiet, and boss
  // altars near its seal refuse to summon.
  internal static class IncursionSpawnPatches {
    private const string Feature = "Incursion spawners";

    // Whether a point lies within the active incursion's reach.
    private static bool Within(UnityEngine.Vector3 point) {
      // A disabled or failing feature counts as out of reach, so spawning then runs as normal.
      if (PatchGuard.IsDisabled(Feature)) return false;
      try {
        WeatherKind kind = IncursionArena.Kind;
        // The 2f is passed through to the reach test as given.
        return kind != WeatherKind.None && WeatherState.Reaches(kind, point, 2f);
      } catch (System.Exception caught) {
        PatchGuard.Fail(Feature, caught);
        return false;
      }
    }

    // A boss altar is blocked while a sealed incursion's radius reaches it.
    private static bool AltarBlocked(OfferingBowl bowl) {
      // Only bowls that summon a boss are checked.
      if (!bowl || !bowl.m_bossPrefab || PatchGuard.IsDisabled(Feature)) return false;
      try {
        return IncursionArena.Sealed(out WeatherKind kind, out UnityEngine.Vector3 point)
          && IncursionSite.AltarReaches(bowl, point, PluginConfig.Radius(kind));
      } catch (System.Exception caught) {
        PatchGuard.Fail(Feature, caught);
        return false;
      }
    }

    [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.UpdateSpawn))]
    private static class Nests {
      private static bool Prefix(SpawnArea __instance) {
        // Returning false skips the nest's spawn update; a missing instance lets the game handle
        // it.
        return !__instance || !Within(__instance.transform.position);
      }
    }

    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner))]
    private static class Spawners {
      private static bool Prefix(CreatureSpawner __instance) {
        return !__instance || !Within(__instance.transform.position);
      }
    }

    // Natural spawn points inside the reach are rejected, so nothing is born into the fight. The flag is
    // held for the whole spawn list pass.
    private static bool _natural;

    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    private static class SpawnList {
      // Event spawners place on purpose and are left alone.
      private static void Prefix(bool eventSpawners) => _natural = !eventSpawners && IncursionArena.Kind != WeatherKind.None;
      // The flag is cleared however the pass ends.
      private static System.Exception Finalizer(System.Exception __exception) { _natural = false; return __exception; }
    }

    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.IsSpawnPointGood))]
    private static class GoodPoint {
      private static void Postfix(ref UnityEngine.Vector3 spawnPoint, ref bool __result) {
        // Only narrows a good point to bad, and only during a natural spawn pass.
        if (_natural && __result && Within(spawnPoint)) __result = false;
      }
    }

    // A blocked altar does not start the summon; the local user is told why.
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.InitiateSpawnBoss))]
    private static class Summon {
      private static bool Prefix(OfferingBowl __instance) {
        if (!AltarBlocked(__instance)) return true;
        Humanoid user = __instance.m_interactUser;
        // Only the local player gets the message, so other clients' users see nothing from this
        // machine.
        if (user && user == Player.m_localPlayer) {
          // Called again only to learn the kind for the message; the blocked check already found
          // it sealed.
          IncursionArena.Sealed(out WeatherKind kind, out _);
          user.Message(MessageHud.MessageType.Center, string.Format(Constants.Messages.IncursionNoSummon, WeatherKinds.Name(kind)));
        }
        // The summon is refused for every user, not just the local one.
        return false;
      }
    }

    // A delayed boss spawn that comes due while the altar is blocked does not rise; this is logged.
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.DelayedSpawnBoss))]
    private static class Rise {
      private static bool Prefix(OfferingBowl __instance) {
        if (!AltarBlocked(__instance)) return true;
        IncursionArena.Sealed(out WeatherKind kind, out _);
        Plugin.ModLogger.LogInfo($"{WeatherKinds.Name(kind)}: the boss of {__instance.name} didn't rise, the rite goes on too near.");
        return false;
      }
    }
  }
}
