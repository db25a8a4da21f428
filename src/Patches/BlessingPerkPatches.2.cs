using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    // The blessings' perks. Each is a short postfix or prefix on a base-game
    // method, gated by a domain check on whether the blessing applies.
    internal static class BlessingPerkPatches
    {
        // Scald-Drift: heat and lava damage taken by the blessed character is
        // scaled by the perk's multipliers.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class ScaldDamagePatch
        {
            private const string Feature = "Scald-Drift damage";

            private static void Prefix(Character __instance, HitData hit)
            {
                // A null hit or an unrelated hit type is left untouched before the blessing lookup
                // runs.
                if (PatchGuard.IsDisabled(Feature) || hit == null) return;
                HitData.HitType type = hit.m_hitType;
                if (type != HitData.HitType.HeatDamage && type != HitData.HitType.LavaDamage) return;
                try
                {
                    if (!BlessingPerks.Scalded(__instance)) return;
                    float multiplier = type == HitData.HitType.LavaDamage
                        ? BlessingPerks.LavaDamage
                        : BlessingPerks.ScaldDamage;
                    // ApplyModifier scales the raw damage field and the hit's damage types once,
                    // so with a multiplier of 0.5 a 20-point lava hit lands as 10.
                    hit.ApplyModifier(multiplier);
                }
                catch (System.Exception e)
                {
                    PatchGuard.Fail(Feature, e);
                }
            }
        }

        // ...and slows the heat damage ticks, with a separate slowdown once
        // the lava heat has reached the first damage threshold.
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateHeatDamage))]
        private static class ScaldTickPatch
        {
            private const string Feature = "Scald-Drift burn interval";

            /// <summary>
            /// Dividing dt stretches the time between ticks: with a slowdown of 2, a 0.5 s frame
            /// advances the heat timers as if only 0.25 s had passed.
            /// </summary>
            private static void Prefix(Character __instance, ref float dt)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    if (BlessingPerks.Scalded(__instance))
                        dt /= __instance.m_lavaHeatLevel >= __instance.m_heatLevelFirstDamageThreshold
                            ? BlessingPerks.LavaTickSlowdown
                            : BlessingPerks.ScaldTickSlowdown;
                }
                catch (System.Exception e)
                {
                    PatchGuard.Fail(Feature, e);
                }
            }
        }

        // Tether-Lock: the line breaks further out, drains less stamina and
        // pulls harder while its carrier holds it. The base values are
        // restored after every update.
        [HarmonyPatch(typeof(SE_Harpooned), nameof(SE_Harpooned.UpdateStatusEffect))]
        private static class TetherPatch
        {
            private const string Feature = "Tether-Lock line";

            /// <summary>
            /// The state stays null unless the line was changed here, so the finalizer restores
            /// values only for lines this prefix actually changed.
            /// </summary>
            private static void Prefix(
                SE_Harpooned __instance,
                out Vector4? __state)
            {
                __state = null;
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    if (!BlessingPerks.Tethered(__instance.m_attacker)) return;
                    // Break distance, stamina drain, pull speed and pull force are packed into x,
                    // y, z and w in that order; the finalizer reads them back in the same order.
                    __state = new Vector4(
                        __instance.m_breakDistance,
                        __instance.m_staminaDrain,
                        __instance.m_pullSpeed,
                        __instance.m_pullForce);
                    __instance.m_breakDistance *= BlessingPerks.TetherStrength;
                    __instance.m_staminaDrain *= BlessingPerks.TetherStamina;
                    __instance.m_pullSpeed *= BlessingPerks.TetherReel;
                    // Pull speed and pull force share one reel multiplier.
                    __instance.m_pullForce *= BlessingPerks.TetherReel;
                }
                catch (System.Exception e)
                {
                    PatchGuard.Fail(Feature, e);
                }
            }

            // The stock line's tuning must never outlive one update even if
            // the game's own method throws mid-way.
            private static void Finalizer(SE_Harpooned __instance, Vector4? __state)
            {
                // A destroyed status effect compares false in Unity, so nothing is written back to
                // it.
                if (!__state.HasValue || !__instance) return;
                Vector4 d = __state.Value;
                __instance.m_breakDistance = d.x;
                __instance.m_staminaDrain = d.y;
                __instance.m_pullSpeed = d.z;
                __instance.m_pullForce = d.w;
            }
        }

        // The Tether-Lock glow follows the character's equipment after each
        // update.
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.CustomUpdate))]
        private static class TetherGlowPatch
        {
            private static void Postfix(VisEquipment __instance)
            {
                TetherGlow.Follow(__instance);
            }
        }

        // ...and the line's glow follows the line.
        [HarmonyPatch(typeof(LineConnect), nameof(LineConnect.LateUpdate))]
        private static class TetherLinePatch
        {
            private static void Postfix(LineConnect __instance)
            {
                TetherGlow.FollowLine(__instance);
            }
        }

        // Strider-Girth: the local rider's attacks on a blessed mount become
        // the mount's own attacks; the rider's attack input is consumed.
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class StriderAttackPatch
        {
            private const string Feature = "Strider-Girth mount attacks";

            private static void Prefix(
                Player __instance,
                ref bool attack,
                ref bool attackHold,
                ref bool secondaryAttack,
                ref bool secondaryAttackHold)
            {
                // Frames with no attack input return before any lookup is made.
                if (PatchGuard.IsDisabled(Feature) ||
                    !(attack | attackHold | secondaryAttack | secondaryAttackHold))
                    return;
                try
                {
                    // Only the local player's input is rewritten; other players' controls pass
                    // through unchanged.
                    if (__instance != Player.m_localPlayer) return;
                    Sadle saddle = __instance.GetDoodadController() as Sadle;
                    if (!saddle || !BlessingPerks.Striding(saddle)) return;
                    // A mount attack starts only on a fresh press, and the secondary attack is
                    // used only when the primary is not pressed; held buttons are still consumed.
                    if (attack | secondaryAttack)
                        BlessingPerks.MountAttack(saddle, !attack);
                    // All four flags are cleared, so the rider never swings their own weapon while
                    // on a blessed mount.
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                }
                catch (System.Exception e)
                {
                    PatchGuard.Fail(Feature, e);
                }
            }
        }

        // ...and the blessed mount regains stamina faster, on top of the
        // base game's own regeneration.
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
        private static class StriderRegenPatch
        {
            private const string Feature = "Strider-Girth stamina regen";

            private static void Postfix(Sadle __instance, float dt)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    Character mount = __instance.m_character;
                    // These checks mirror the conditions under which the base game regenerates,
                    // and only the owner of the mount's network view writes stamina.
                    if (!mount ||
                        __instance.m_staminaRegenTimer > 0f ||
                        mount.InAttack() ||
                        mount.IsSwimming() ||
                        !__instance.m_nview ||
                        !__instance.m_nview.IsOwner() ||
                        !BlessingPerks.Striding(__instance))
                        return;
                    float stamina = __instance.GetStamina();
                    float max = __instance.GetMaxStamina();
                    if (stamina >= max) return;
                    float regen = __instance.m_tambable && __instance.m_tambable.IsHungry()
                        ? __instance.m_staminaRegenHungry
                        : __instance.m_staminaRegen;
                    // The rate grows as stamina falls: with a regen of 2, stamina 25 and max 100,
                    // the rate is 2 + 0.75 × 2 = 3.5.
                    float rate = regen + (1f - stamina / max) * regen;
                    // Only the extra part of the multiplier is added because the base game has
                    // already applied 1×; with StriderRegen at 1.5 this adds half again, and the
                    // result is capped at max.
                    __instance.SetStamina(Mathf.Min(max, stamina + rate * dt * (BlessingPerks.StriderRegen - 1f)));
                }
                catch (System.Exception e)
                {
                    PatchGuard.Fail(Feature, e);
                }
            }
        }
    }
}
