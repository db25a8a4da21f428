using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;

namespace LanleRel.TempestRite.Patches
{
    internal static class HearthHaulPatches
    {
        /// <summary>
        /// The carry limit under the rite. It is raised by the bonus, scaled
        /// by the game's carry weight rate. Whether carrying too much costs
        /// stamina is decided by a transpile further down.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static class CarryWeightPatch
        {
            private const string Feature = "Hearth-Haul carry weight";

            private static void Postfix(Player __instance, ref float __result)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    // The bonus is scaled by the game's rate, so a bonus of 100 at a rate of 1.5
                    // adds 150.
                    if (HaulEase.Reaches(__instance))
                        __result += HaulEase.Bonus * Game.m_carryWeightRate;
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }
        }

        /// <summary>
        /// The cost of carrying too much. The rite has a say in both the
        /// game's encumbrance test and its stamina drain. Both spots are found
        /// by the instructions around them rather than by index.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), typeof(float))]
        private static class StaminaPatch
        {
            private static readonly FieldInfo DrainField = AccessTools.Field(typeof(Player), "m_encumberedStaminaDrain");
            private static readonly MethodInfo IsEncumbered = AccessTools.Method(typeof(Character), nameof(Character.IsEncumbered));
            private static readonly MethodInfo Strains = AccessTools.Method(typeof(HaulEase), nameof(HaulEase.Strains));
            private static readonly MethodInfo Drain = AccessTools.Method(typeof(HaulEase), nameof(HaulEase.Drain));

            /// <summary>
            /// If either anchor is missing, the method is returned untouched rather than patched at
            /// a guess.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = instructions.ToList();

                int store = -1;
                // The encumbrance result is stored right after the IsEncumbered call, and that
                // store marks the local to follow.
                for (int i = 0; i + 1 < code.Count; i++)
                    if (code[i].Calls(IsEncumbered) && code[i + 1].IsStloc())
                    { store = i + 1; break; }

                int read = -1;
                // The first later load of that local followed by Or is where it joins the other
                // conditions. Strains is inserted there so it can act on the value.
                if (store >= 0)
                    for (int i = store + 1; i + 1 < code.Count; i++)
                        if (SameLocal(code[i], code[store]) && code[i + 1].opcode == OpCodes.Or)
                        { read = i + 1; break; }

                // The value read must be the same local that the test was
                // stored in, at the point where it meets the other conditions.
                int charge = code.FindIndex(instruction => instruction.LoadsField(DrainField));

                // Both anchors must be found. Patching only one would change the test without the
                // drain, or the drain without the test.
                if (read < 0 || charge < 0)
                {
                    Plugin.ModLogger.LogWarning("Hearth-Haul Rite: the game's stamina update has changed; carrying too much under it costs stamina as usual.");
                    return code;
                }

                // Drain is inserted after the field load so it receives the player and the loaded
                // drain value and leaves its result on the stack. This insertion goes first
                // because it lies after read, so read's index stays valid.
                code.InsertRange(charge + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, Drain) });
                // Strains sees the player and the stored encumbrance flag, and its result is what
                // reaches the Or.
                code.InsertRange(read, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, Strains) });

                return code;
            }

            /// <summary>
            /// A load without a resolvable index never matches, even against a store that also has
            /// none.
            /// </summary>
            private static bool SameLocal(CodeInstruction load, CodeInstruction store)
            {
                if (!load.IsLdloc()) return false;
                int? loaded = Index(load), stored = Index(store);
                return loaded == stored && loaded != null;
            }

            /// <summary>
            /// The short forms carry their index in the opcode. The long and short forms carry it
            /// as an operand of one of these types.
            /// </summary>
            private static int? Index(CodeInstruction code)
            {
                if (code.opcode == OpCodes.Ldloc_0 || code.opcode == OpCodes.Stloc_0) return 0;
                if (code.opcode == OpCodes.Ldloc_1 || code.opcode == OpCodes.Stloc_1) return 1;
                if (code.opcode == OpCodes.Ldloc_2 || code.opcode == OpCodes.Stloc_2) return 2;
                if (code.opcode == OpCodes.Ldloc_3 || code.opcode == OpCodes.Stloc_3) return 3;

                switch (code.operand)
                {
                    case LocalBuilder local: return local.LocalIndex;
                    case int n: return n;
                    case byte b: return b;
                }
                return null;
            }
        }
    }
}
