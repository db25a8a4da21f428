/*
 * Catches a local player's lethal hit while the SecondKindle blessing is active and consumes that
 * blessing. Health is restored to a configured share of max health, nearby hostile creatures are
 * knocked back, and a routed RPC asks other peers to play the same effect on that player. Saves
 * returns true only when it performed the rescue. Any exception is reported through PatchGuard and
 * the method returns false, so one failure never makes the player unkillable.
 */
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    internal static class KindleSave
    {
        private const string Feature = "Second-Kindle Rite";

        private const float PushForce = 150f;
        private const float PushRise = 0.25f;

        /// <summary>
        /// This is a scratch list reused between calls and cleared before and after each ThrowBack.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();

        /// <summary>
        /// The RPC name must match the string sent in Save, or peers never receive the burst.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZDOID>("TempestRite_SecondKindleBurst", RPC_Burst);
        }

        internal static bool Saves(Character character, HitData hit)
        {
            if (PatchGuard.IsDisabled(Feature)) return false;
            try
            {
                if (character != Player.m_localPlayer) return false;
                if (!(character is Player player)) return false;
                if (!Blessings.IsActive(WeatherKind.SecondKindle)) return false;
                if (player.IsDead() || player.IsTeleporting() ||
                    player.InGodMode() || player.InGhostMode() || player.IsDebugFlying())
                    return false;

                // The damage is scaled by the local damage-taken rate first. For example, 40 raw
                // damage at rate 1 against 30 health gives 30 - 40 < 0, so the player is saved.
                // Hits of 0.1 or less are ignored.
                var damage = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
                if (damage <= 0.1f) return false;
                if (player.GetHealth() - damage > 0f) return false;

                Save(player);
                return true;
            }
            catch (System.Exception ex)
            {
                PatchGuard.Fail(Feature, ex);
                return false;
            }
        }

        private static void Save(Player player)
        {
            // The share is clamped to 0.05 to 1, and the result is at least 1 HP. With 100 max
            // health, a share of 0.3 gives 30, and a share of 0 clamps to 0.05 and gives 5.
            var share = Mathf.Clamp(PluginConfig.KindleHealthShare.Value, 0.05f, 1f);
            player.SetHealth(Mathf.Max(1f, player.GetMaxHealth() * share));
            // Ending the blessing removes the condition that Saves checks as active, so the rescue
            // is consumed by this use.
            Blessings.End(WeatherKind.SecondKindle);

            PlayerMessages.Center(Messages.SecondKindleSaved);
            ThrowBack(player);
            KinshipFx.Kindle(player);

            // The local player already got the effect above. RPC_Burst skips the local player on
            // receipt, so the effect is not doubled.
            if (player.m_nview != null && player.m_nview.IsValid())
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TempestRite_SecondKindleBurst",
                    player.GetZDOID());
        }

        private static void ThrowBack(Player player)
        {
            var radius = Mathf.Max(0f, PluginConfig.KindleKnockbackRadius.Value);
            // A radius of zero or below turns the knockback off entirely.
            if (radius <= 0f) return;

            var origin = player.transform.position;
            Near.Clear();
            // Targets are collected first and hit in a second loop, so Damage is never called
            // while GetAllCharacters is being enumerated.
            foreach (var candidate in Character.GetAllCharacters())
            {
                if (!candidate || candidate == player) continue;
                if (candidate.IsPlayer() || candidate.IsDead() || candidate.IsTamed()) continue;
                if (Vector3.Distance(candidate.transform.position, origin) > radius) continue;
                if (!BaseAI.IsEnemy(player, candidate)) continue;

                Near.Add(candidate);
            }

            foreach (var candidate in Near)
            {
                var push = candidate.transform.position - origin;
                push.y = 0f;
                // The push is horizontal, away from the player. Within 0.1 m (a squared length of
                // 0.01) the creature's own forward is used instead. A 0.25 upward part is then
                // added, so (3,0,4) becomes (0.6,0.25,0.8) before it is normalized.
                var dir = (push.sqrMagnitude > 0.01f ? push.normalized : candidate.transform.forward) +
                          Vector3.up * PushRise;

                // No damage amounts are set, so the hit only pushes and staggers. It cannot be
                // dodged or blocked, and it ignores PvP.
                var hit = new HitData
                {
                    m_point = candidate.GetCenterPoint(),
                    m_dir = dir.normalized,
                    m_pushForce = PushForce,
                    m_staggerMultiplier = 100f,
                    m_dodgeable = false,
                    m_blockable = false,
                    m_ignorePVP = true
                };
                candidate.Damage(hit);
            }

            Near.Clear();
        }

        private static void RPC_Burst(long sender, ZDOID id)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            if (!ZNetScene.instance || !ZNet.instance || ZNet.instance.IsDedicated()) return;
            try
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                // Only the peer that owns the player's ZDO may trigger a burst for that player.
                if (zdo == null || zdo.GetOwner() != sender) return;

                var instance = ZNetScene.instance.FindInstance(id);
                var player = instance ? instance.GetComponent<Player>() : null;
                if (!player || player == Player.m_localPlayer) return;

                KinshipFx.Kindle(player);
            }
            catch (System.Exception ex)
            {
                PatchGuard.Fail(Feature, ex);
            }
        }
    }
}
