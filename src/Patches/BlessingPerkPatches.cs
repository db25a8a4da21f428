/*
 * Harmony patches let blessing perks change combat and mounts: scald and lava damage and burn
 * ticks, harpoon tether strength and its glow, and mount attacks and stamina regeneration.
 * BlessingPerks decides whether a perk applies to a character, attacker or mount, and it supplies
 * the multipliers. Most patches first ask PatchGuard whether their feature is disabled. They hand
 * any exception to PatchGuard.Fail, so the error is reported and does not escape into the patched
 * game method.
 */
using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class BlessingPerkPatches
    {
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class ScaldDamagePatch
        {
            private const string Feature = "Scald-Drift damage";
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only ocean-heat and lava hits qualify. The && binds tighter than ||, so the
                // hit-type test is a single clause, and a null hit returns before its type is
                // read.
                if (PatchGuard.IsDisabled(Feature) || hit == null ||
                    hit.m_hitType != HitData.HitType.AshlandsOcean && hit.m_hitType != HitData.HitType.Lava) return;
                try
                {
                    if (!BlessingPerks.Scalded(__instance)) return;
                    // Lava hits take the LavaDamage factor and ocean hits take ScaldDamage.
                    // ApplyModifier scales the hit before Character.Damage handles it.
                    float f = hit.m_hitType == HitData.HitType.Lava
                        ? BlessingPerks.LavaDamage : BlessingPerks.ScaldDamage;
                    hit.ApplyModifier(f);
                }
                catch (Exception e) { PatchGuard.Fail(Feature, e); }
            }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateHeatDamage))]
        private static class ScaldTickPatch
        {
            private const string Feature = "Scald-Drift burn interval";
            private static void Prefix(Character __instance, ref float dt)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    // Dividing dt slows the heat timing this call sees. Once lava heat reaches the
                    // first damage threshold, the lava slowdown is used; below it, the scald
                    // slowdown. For example, a slowdown of 2 turns dt 0.02 into 0.01.
                    if (BlessingPerks.Scalded(__instance))
                        dt /= __instance.m_lavaHeatLevel >= __instance.m_heatLevelFirstDamageThreshold
                            ? BlessingPerks.LavaTickSlowdown
                            : BlessingPerks.ScaldTickSlowdown;
                }
                catch (Exception e) { PatchGuard.Fail(Feature, e); }
            }
        }

        [HarmonyPatch(typeof(SE_Harpooned), nameof(SE_Harpooned.UpdateStatusEffect))]
        private static class TetherPatch
        {
            private const string Feature = "Tether-Lock line";
            /// <summary>
            /// The prefix stores the four harpoon values in __state before scaling them, so the
            /// finalizer can restore them after UpdateStatusEffect has run with the boosted values.
            /// </summary>
            private static void Prefix(SE_Harpooned __instance, out Vector4? __state)
            {
                // Out parameters must be assigned on every path, including the early returns. Null
                // tells the finalizer that nothing was changed.
                __state = null;
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    if (!BlessingPerks.Tethered(__instance.m_attacker)) return;
                    // The values are packed as x = break distance, y = stamina drain, z = pull
                    // speed and w = pull force, and the finalizer unpacks them in that order.
                    __state = new Vector4(__instance.m_breakDistance, __instance.m_staminaDrain,
                        __instance.m_pullSpeed, __instance.m_pullForce);
                    __instance.m_breakDistance *= BlessingPerks.TetherStrength;
                    __instance.m_staminaDrain *= BlessingPerks.TetherStamina;
                    __instance.m_pullSpeed *= BlessingPerks.TetherReel;
                    __instance.m_pullForce *= BlessingPerks.TetherReel;
                }
                catch (Exception e) { PatchGuard.Fail(Feature, e); }
            }
            /// <summary>
            /// A finalizer runs even when UpdateStatusEffect throws. The scaled values therefore
            /// never outlive this call, and the multipliers are not compounded on the next update.
            /// </summary>
            private static void Finalizer(SE_Harpooned __instance, Vector4? __state)
            {
                // Skips when the prefix changed nothing or when the status effect object has been
                // destroyed.
                if (!__state.HasValue || !__instance) return;
                var s = __state.Value;
                __instance.m_breakDistance = s.x;
                __instance.m_staminaDrain = s.y;
                __instance.m_pullSpeed = s.z;
                __instance.m_pullForce = s.w;
            }
        }
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.CustomUpdate))]
        private static class TetherGlowPatch
        {
            private static void Postfix(VisEquipment __instance) => Domain.TetherGlow.Follow(__instance);
        }

        [HarmonyPatch(typeof(LineConnect), nameof(LineConnect.LateUpdate))]
        private static class TetherLinePatch
        {
            private static void Postfix(LineConnect __instance) => Domain.TetherGlow.FollowLine(__instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class StriderAttackPatch
        {
            private const string Feature = "Strider-Girth mount attacks";
            private static void Prefix(Player __instance,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
            {
                // The non-short-circuit | tests all four inputs. Frames with no attack input leave
                // before any mount lookup.
                if (PatchGuard.IsDisabled(Feature) || !(attack | attackHold | secondaryAttack | secondaryAttackHold)) return;
                try
                {
                    // Only the local player's input is redirected, and only while riding a saddle
                    // whose mount has the perk. The pattern match rejects a null or non-saddle
                    // controller, and !mount rejects a destroyed one.
                    if (__instance != Player.m_localPlayer ||
                        !(__instance.GetDoodadController() is Sadle mount) || !mount || !BlessingPerks.Striding(mount)) return;
                    // A fresh press triggers one mount attack. The flag is true only when
                    // secondary was pressed without primary, so primary wins when both are down. A
                    // hold alone triggers nothing.
                    if (attack | secondaryAttack) BlessingPerks.MountAttack(mount, !attack);
                    // All four inputs are cleared, so the rider's own weapon does not swing while
                    // perk mount attacks are active.
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                }
                catch (Exception e) { PatchGuard.Fail(Feature, e); }
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
        private static class StriderRegenPatch
        {
            private const string Feature = "Strider-Girth stamina regen";
            private static void Postfix(Sadle __instance, float dt)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    var mount = __instance;
                    var mounted = mount.m_character;
                    // Returns early while the regen timer is positive, while the rider attacks or
                    // swims, and on peers that do not own the mount's network object. This way
                    // only the owner writes the stamina.
                    if (!mounted || mount.m_staminaRegenTimer > 0 || mounted.InAttack() || mounted.IsSwimming() ||
                        !mount.m_nview || !mount.m_nview.IsOwner() || !BlessingPerks.Striding(mount)) return;
                    float cur = mount.GetStamina(), max = mount.GetMaxStamina();
                    if (cur >= max) return;
                    float rate = mount.m_tambable && mount.m_tambable.IsHungry()
                        ? mount.m_staminaRegenHungry : mount.m_staminaRegen;
                    // Regeneration grows as stamina drops. At half stamina the gain is rate × 1.5,
                    // and when empty it is rate × 2.
                    float gain = rate + (1 - cur / max) * rate;
                    // Only the surplus (StriderRegen − 1) is added on top of the original update.
                    // With StriderRegen 1.5, a gain of 2 and dt 0.1, this adds 0.1 stamina. The
                    // result is capped at max.
                    mount.SetStamina(Mathf.Min(max, cur + gain * dt * (BlessingPerks.StriderRegen - 1)));
                }
                catch (Exception e) { PatchGuard.Fail(Feature, e); }
            }
        }
    }
}
