/*
 * Holds the switches and clamped tuning values that other code reads when a held blessing should
 * change scald, lava, tether or mount behaviour, plus the routine that fires a ridden mount's
 * attack. Scalded and Striding ask Blessings.IsActive about the local player only, while Tethered
 * asks Blessings.Has, so it also answers for other players. Damage and stamina multipliers are
 * clamped to 0..1 and slowdown, strength, reel and regen values to at least 1. MountAttack runs
 * only on the saddle's owning machine, picks one of the mount's weapons and charges saddle stamina
 * only when the attack starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// What each held blessing does: reduced and slowed scalding and lava damage,
    /// stronger and cheaper tethers, and faster stamina regeneration and attacks for
    /// a ridden mount.
    /// </summary>
    internal static class BlessingPerks
    {
        // Surfaces, not tuning: the numbers live in the config
        internal static bool Scalded(Character character) => character && character == Player.m_localPlayer
            && Blessings.IsActive(WeatherKind.ScaldDrift);

        /// <summary>
        /// Clamped to 0..1, so a configured 1.4 acts as 1 and -0.2 acts as 0.
        /// </summary>
        internal static float ScaldDamage => Mathf.Clamp01(PluginConfig.ScaldDamageMultiplier.Value);

        /// <summary>
        /// Never below 1, so a configured 0.5 acts as 1.
        /// </summary>
        internal static float ScaldTickSlowdown => Mathf.Max(1f, PluginConfig.ScaldTickSlowdown.Value);
        internal static float LavaDamage => Mathf.Clamp01(PluginConfig.ScaldLavaDamageMultiplier.Value);
        internal static float LavaTickSlowdown => Mathf.Max(1f, PluginConfig.ScaldLavaTickSlowdown.Value);

        /// <summary>
        /// Goes through Blessings.Has, so an attacker on another machine counts as tethered when
        /// its ZDO bit for TetherLock is set.
        /// </summary>
        internal static bool Tethered(Character attacker) => attacker
            && Blessings.Has(attacker, WeatherKind.TetherLock);
        internal static float TetherStrength => Mathf.Max(1f, PluginConfig.TetherStrengthMultiplier.Value);
        internal static float TetherStamina => Mathf.Clamp01(PluginConfig.TetherStaminaMultiplier.Value);
        internal static float TetherReel => Mathf.Max(1f, PluginConfig.TetherReelMultiplier.Value);

        internal static bool Striding(Sadle saddle) => saddle.IsLocalUser() && Blessings.IsActive(WeatherKind.StriderGirth);
        internal static float StriderRegen => Mathf.Max(1f, PluginConfig.StriderRegenMultiplier.Value);
        /// <summary>
        /// Returns silently on every failed check, so a press that cannot attack costs no stamina.
        /// </summary>
        internal static void MountAttack(Sadle saddle, bool secondary)
        {
            // Only the machine owning the saddle's network view drives the mount.
            if (!saddle.m_nview || !saddle.m_nview.IsValid() || !saddle.m_nview.IsOwner()) return;
            Humanoid mount = saddle.m_character as Humanoid;
            if (mount == null || !mount || mount.IsDead() || mount.InAttack() || mount.IsSwimming()) return;
            // A negative configured cost becomes 0, and a cost of 0 skips the stamina check below.
            float cost = Mathf.Max(0f, (secondary ? PluginConfig.StriderSecondaryStamina : PluginConfig.StriderAttackStamina).Value);
            if (cost > 0f && saddle.GetStamina() < cost) return;
            List<ItemDrop.ItemData> attacks = MountAttacks(mount);
            if (attacks.Count == 0) return;
            string prefab = saddle.m_nview.GetZDO().GetPrefab();
            // Reads as (secondary differs from being a swapped prefab) and at least two attacks.
            // For a swapped prefab a primary press gives false != true, so attacks[1] is used;
            // with only one weapon attacks[0] is always used.
            ItemDrop.ItemData item = secondary != PluginConfig.StriderSwappedPrefabs().Contains(prefab) && attacks.Count > 1 ? attacks[1] : attacks[0];
            if (!mount.IsItemEquiped(item)) mount.EquipItem(item);
            // Stamina is spent only when StartAttack reports that an attack began.
            if (mount.StartAttack(null, false)) saddle.UseStamina(cost);
        }

        /// <summary>The mount's enemy-targeted weapons with a primary attack, area attacks
        /// last, then by attack interval.</summary>
        private static List<ItemDrop.ItemData> MountAttacks(Humanoid mount) => mount.GetInventory().GetAllItems()
            .Where(item => item.IsWeapon() && item.HavePrimaryAttack() && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy)
            .OrderBy(item => item.m_shared.m_attack.m_attackType == Attack.AttackType.Area ? 1 : 0)
            .ThenBy(item => item.m_shared.m_aiAttackInterval)
            .ToList();
    }
}
