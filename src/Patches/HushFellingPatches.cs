using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class HushFellingPatches
    {
        private const string Feature = "Hush-Felling Rite";

        /// <summary>
        /// The one noise funnel. Every noise a player makes lands here, so
        /// the hush is applied here rather than at each source.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.AddNoise))]
        private static class NoisePatch
        {
            private static bool Prefix(Character __instance)
            {
                if (PatchGuard.IsDisabled(Feature)) return true;

                try
                {
                    if (!(__instance is Player player)) return true;
                    // While toil is in progress, a hushed player makes no noise at all.
                    if (HushedToil.ToilDepth > 0 && HushedToil.Hushed(player)) return false;
                    // The local player is also silenced whenever Silent reports true. Other
                    // players fall through to the game.
                    return player != Player.m_localPlayer || !HushedToil.Silent();
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); return true; }
            }
        }

        /// <summary>
        /// Toil. While a destructible, tree, log or rock takes a blow or
        /// breaks, the toil depth is raised so that the noise made under it
        /// can be hushed. A destructible that holds a spawner is not toil.
        /// </summary>
        [HarmonyPatch]
        private static class ToilPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.RPC_Damage));
                yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Destroy));
                yield return AccessTools.Method(typeof(TreeBase), nameof(TreeBase.RPC_Damage));
                yield return AccessTools.Method(typeof(TreeLog), nameof(TreeLog.RPC_Damage));
                yield return AccessTools.Method(typeof(MineRock), nameof(MineRock.RPC_Hit));
                yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.RPC_Damage));
            }

            private static void Prefix(MonoBehaviour __instance, out bool __state)
            {
                __state = false;
                if (PatchGuard.IsDisabled(Feature)) return;

                try
                {
                    // Breaking a spawner-holding destructible stays loud, so it does not raise the
                    // depth.
                    if (__instance is Destructible && __instance.GetComponentInChildren<SpawnArea>(true)) return;
                    __state = true;
                    // This is a depth counter rather than a flag, because these calls can nest,
                    // such as a destroy inside a damage call.
                    HushedToil.ToilDepth++;
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }

            /// <summary>
            /// The state records whether this call raised the depth, so only those calls lower it.
            /// The result is clamped at zero.
            /// </summary>
            private static System.Exception Finalizer(System.Exception __exception, bool __state)
            {
                if (__state) HushedToil.ToilDepth = System.Math.Max(0, HushedToil.ToilDepth - 1);
                return __exception;
            }
        }

        /// <summary>
        /// A blow that the local player lands on a destructible, tree, log or
        /// rock counts as gathering. A destructible that holds a spawner does
        /// not.
        /// </summary>
        [HarmonyPatch]
        private static class GatherHitPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage));
                yield return AccessTools.Method(typeof(TreeBase), nameof(TreeBase.Damage));
                yield return AccessTools.Method(typeof(TreeLog), nameof(TreeLog.Damage));
                yield return AccessTools.Method(typeof(MineRock), nameof(MineRock.Damage));
                yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.Damage));
            }

            private static void Prefix(MonoBehaviour __instance, HitData hit)
            {
                if (PatchGuard.IsDisabled(Feature)) return;

                try
                {
                    // Only blows by the local player count as gathering.
                    if (hit == null || Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer) return;
                    if (__instance is Destructible && __instance.GetComponentInChildren<SpawnArea>(true)) return;
                    HushedToil.Gathered();
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static class PickPatch
        {
            private static void Postfix(Humanoid character, bool __result)
            {
                // Only a successful pick by the local player counts as gathering.
                if (__result && character && character == Player.m_localPlayer) HushedToil.Gathered();
            }
        }

        /// <summary>
        /// A blow that the local player deals to another character is a
        /// fight, and it marks the current swing as having hit a creature.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class HitCreaturePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (PatchGuard.IsDisabled(Feature)) return;

                try
                {
                    Player player = Player.m_localPlayer;
                    // Harming oneself is not a fight.
                    if (player == null || hit == null || __instance == player) return;

                    if (hit.GetAttacker() == player)
                    {
                        HushedToil.HitCreature = true;
                        HushedToil.Fought();
                    }
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }
        }

        /// <summary>
        /// Being hurt by another character is a fight as well.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class HurtPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == Player.m_localPlayer)
                {
                    Character attacker = hit?.GetAttacker();
                    // The cast to object compares the reference directly and skips Unity's
                    // overloaded null test.
                    if ((object)attacker != null && attacker != __instance) HushedToil.Fought();
                }
            }
        }

        /// <summary>
        /// The local player's attack is the one starting while it updates.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
        private static class SwingPatch
        {
            private static void Prefix(Attack __instance)
            {
                if (__instance.m_character == Player.m_localPlayer) HushedToil.Starting = __instance;
            }

            /// <summary>
            /// Starting is cleared even when Update throws, so it never points at a stale attack.
            /// </summary>
            private static System.Exception Finalizer(System.Exception __exception)
            {
                HushedToil.Starting = null;
                return __exception;
            }
        }

        /// <summary>
        /// The local player's melee and area hits mark the attack that is
        /// hitting, and whether it has hit a creature yet. The previous
        /// attack is restored afterwards.
        /// </summary>
        [HarmonyPatch]
        private static class HitsPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack));
                yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoAreaAttack));
            }

            private static void Prefix(Attack __instance, out Attack __state)
            {
                // The previous attack is always saved, even for other characters, so the
                // finalizer's restore is always correct.
                __state = HushedToil.Hitting;
                if (__instance.m_character != Player.m_localPlayer) return;

                HushedToil.Hitting = __instance;
                // A new hit pass starts with no creature hit. HitCreaturePatch sets this during
                // the pass.
                HushedToil.HitCreature = false;
            }

            private static System.Exception Finalizer(System.Exception __exception, Attack __state)
            {
                HushedToil.Hitting = __state;
                return __exception;
            }
        }

        /// <summary>
        /// Wild creatures see a player who is hushed by gathering only within
        /// a shortened view range.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character))]
        private static class SightPatch
        {
            private static void Prefix(Transform me, ref float viewRange, Character target)
            {
                if (PatchGuard.IsDisabled(Feature)) return;

                try
                {
                    if (!(target is Player player)) return;
                    if (!HushedToil.GatheringHushed(player) || !HushedToil.Wild(me)) return;
                    // Only the range used for this check is shortened. The creature's own setting
                    // stays unchanged.
                    viewRange = HushedToil.SightRange(viewRange);
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }
        }
    }
}
