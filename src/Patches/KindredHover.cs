using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Patches {
  // A creature kindred reaches shows how long until it is grown or, failing that, until it is due to breed.
  [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
  internal static class KindredHoverPatch {
    private const string Feature = "Kindred animal hint";

    // Runs last so the hint follows whatever other hover text was added.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Character __instance, ref string __result) {
      if (PatchGuard.IsDisabled(Feature) || __instance is Player) return;
      try {
        if (!KindredBreeding.Reaches(__instance)) return;
        string until;
        // A growing creature shows its grow time and never its breeding time.
        if (__instance.GetComponent<Growup>() is Growup youth && youth) until = Time(KindredBreeding.GrownIn(youth), Constants.Messages.KindredGrownSoon, Constants.Messages.KindredGrownIn);
        else if (__instance.GetComponent<Procreation>() is Procreation procreation && procreation &&
                 KindredBreeding.DueIn(procreation) is double due && due >= 0) until = Time(due, Constants.Messages.KindredDueSoon, Constants.Messages.KindredDueIn);
        else return; // nothing to count down
        // An empty hover text gets the creature's name first so the hint is not left without a
        // subject.
        if (string.IsNullOrEmpty(__result)) __result = Localization.instance.Localize(__instance.GetHoverName());
        __result += "\n" + WeatherKinds.Colored(WeatherKind.Kindred) + ObliteratorHints.Explain(WeatherKind.Kindred) + until;
      } catch (System.Exception caught) {
        PatchGuard.Fail(Feature, caught);
      }
    }

    /// <summary>
    /// A negative time gives no text; under a minute shows the soon message; otherwise minutes
    /// round up, e.g. 61 seconds shows 2.
    /// </summary>
    internal static string Time(double seconds, string soon, string inMinutes) =>
      seconds < 0 ? string.Empty : seconds < 60 ? soon : string.Format(inMinutes, System.Math.Ceiling(seconds / 60));
  }

  // An egg kindred speeds shows how long until it hatches.
  [HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GetHoverText))]
  internal static class KindredEggHoverPatch {
    private const string Feature = "Kindred egg hint";

    // Last again, for the same reason as the animal hint.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(EggGrow __instance, ref string __result) {
      // An egg with no hover text of its own gets no hint.
      if (PatchGuard.IsDisabled(Feature) || string.IsNullOrEmpty(__result)) return;
      try {
        if (!RiteSpeedup.Speeds(WeatherKind.Kindred, __instance)) return;
        double hatch = KindredBreeding.HatchesIn(__instance);
        // A negative time means there is nothing to count down.
        if (hatch < 0) return;
        __result += "\n" + WeatherKinds.Colored(WeatherKind.Kindred) + ObliteratorHints.Explain(WeatherKind.Kindred)
          + KindredHoverPatch.Time(hatch, Constants.Messages.KindredHatchesSoon, Constants.Messages.KindredHatchesIn);
      } catch (System.Exception caught) {
        PatchGuard.Fail(Feature, caught);
      }
    }
  }
}
