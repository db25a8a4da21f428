using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;

namespace LanleRel.TempestRite.Patches {
  // Kindred: creatures it reaches breed under a widened crowd limit, with extra procreation checks after
  // the game's own one.
  [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
  internal static class KindredProcreatePatch {
    private const string Feature = "Kindred breeding";
    /// <summary>
    /// Set while the extra checks run, so their nested Procreate calls do not start further extra
    /// rounds.
    /// </summary>
    private static bool _again;

    // __state is the original crowd limit, or -1 for untouched calls.
    private static void Prefix(Procreation __instance, out int __state) {
      __state = -1;
      if (PatchGuard.IsDisabled(Feature)) return;
      try {
        if (!KindredBreeding.Reaches(__instance)) return;
        // The original limit is saved in __state before it is widened, so the finalizer can put it
        // back.
        __state = __instance.m_maxCreatures;
        __instance.m_maxCreatures = KindredBreeding.Crowd(__state);
      } catch (System.Exception caught) {
        PatchGuard.Fail(Feature, caught);
      }
    }

    private static System.Exception Finalizer(Procreation __instance, System.Exception __exception, int __state) {
      if (__state < 0) return __exception;
      // Restored before anything else so the widened limit never outlives the call, even when it
      // threw.
      __instance.m_maxCreatures = __state;
      if (__exception != null || _again) return __exception;
      try {
        _again = true;
        // Each extra call runs through the prefix again and so uses the widened limit too.
        for (int tries = KindredBreeding.ExtraChecks(); tries > 0; tries--) __instance.Procreate();
      } catch (System.Exception caught) {
        PatchGuard.Fail(Feature, caught);
      } finally {
        _again = false;
      }
      // The original call finished without an exception, so none is passed on; a failing extra
      // check is reported but never thrown.
      return null;
    }
  }
}
