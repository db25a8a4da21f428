/*
 * Checks that starting the plugin applied every Harmony patch class it declares and left none of
 * its per-frame updates switched off. A patch class counts as applied when one of its methods is
 * registered as a prefix, postfix, transpiler or finalizer under the plugin's Harmony id.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LanleRel.TempestRite;
using LanleRel.TempestRite.Common;
using Xunit;

namespace TempestRite.Tests
{
    [Collection(nameof(Game))]
    public sealed class StartTests(Game game)
    {
        [Fact]
        public void EveryPatchClassIsAppliedAndNoFrameUpdateIsDisabled()
        {
            // Runs the game for 120 frames before inspecting the patches.
            game.Host.Run(120);

            var patched = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(patch => patch.owner == "LanleRel.TempestRite")
                .Select(patch => patch.PatchMethod.DeclaringType)
                .ToHashSet();
            // Classes whose Prepare returns false, or that hold a reverse patch, are left out of
            // the check.
            var missing = typeof(Plugin).Assembly.GetTypes()
                .Where(type => type.GetCustomAttributes<HarmonyPatch>().Any())
                .Where(type => !patched.Contains(type) && Prepared(type) && !ReversePatch(type))
                .Select(type => type.FullName)
                .ToList();
            Assert.Empty(missing);

            // Reads the private static FrameUpdates array of (name, action) pairs by reflection.
            // Renaming the field or changing its element type makes this cast or lookup fail.
            var updates = (System.ValueTuple<string, System.Action>[])typeof(Plugin)
                .GetField("FrameUpdates", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            Assert.Equal(32, updates.Length);
            Assert.DoesNotContain(updates, update => PatchGuard.IsDisabled(update.Item1));
        }

        private static bool ReversePatch(System.Type type) =>
            type.GetMethods(AccessTools.all).Any(method => method.GetCustomAttributes<HarmonyReversePatch>().Any());

        // A patch class whose Prepare answers false is skipped, as Harmony skips it.
        private static bool Prepared(System.Type type)
        {
            var prepare = type.GetMethod("Prepare", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            // A Prepare that takes parameters is not invoked here and counts as prepared.
            return prepare == null || prepare.GetParameters().Length > 0 || (bool)prepare.Invoke(null, null)!;
        }
    }
}
