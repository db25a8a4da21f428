using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// Perks granted by the blessings.
internal static class BlessingPerks
{
    // The Scald-Drift blessing, on the local player: scalding and lava hurt
    // less and tick slower, by the configured factors.
    internal static bool Scalded(Character character) =>
        character && character == Player.m_localPlayer
                  && Blessings.IsActive(WeatherKind.ScaldDrift);

    /// <summary>
    /// A damage factor clamped to between 0 and 1, so the blessing can only reduce damage, never
    /// add to it.
    /// </summary>
    internal static float ScaldDamage
        => Mathf.Clamp01(Settings.PluginConfig.ScaldDamageMultiplier.Value);

    /// <summary>
    /// At least 1, so the ticks can only get slower, never faster.
    /// </summary>
    internal static float ScaldTickSlowdown
        => Mathf.Max(1f, Settings.PluginConfig.ScaldTickSlowdown.Value);

    internal static float LavaDamage
        => Mathf.Clamp01(Settings.PluginConfig.ScaldLavaDamageMultiplier.Value);

    internal static float LavaTickSlowdown
        => Mathf.Max(1f, Settings.PluginConfig.ScaldLavaTickSlowdown.Value);

    // The Tether-Lock: the bearer's hooks pull stronger and the drag costs
    // less stamina.
    internal static bool Tethered(Character attacker) =>
        attacker && Blessings.Has(attacker, WeatherKind.TetherLock);

    /// <summary>
    /// At least 1, so the blessing never weakens the pull.
    /// </summary>
    internal static float TetherStrength
        => Mathf.Max(1f, Settings.PluginConfig.TetherStrengthMultiplier.Value);

    /// <summary>
    /// Clamped to between 0 and 1, so the drag never costs more stamina than it does without the
    /// blessing.
    /// </summary>
    internal static float TetherStamina
        => Mathf.Clamp01(Settings.PluginConfig.TetherStaminaMultiplier.Value);

    // The hook's reel speed factor.
    internal static float TetherReel
        => Mathf.Max(1f, Settings.PluginConfig.TetherReelMultiplier.Value);

    // The Strider's Girth: a mount ridden by the local player regenerates
    // faster while the blessing is active.
    internal static bool Striding(Sadle saddle) =>
        saddle.IsLocalUser() && Blessings.IsActive(WeatherKind.StriderGirth);

    internal static float StriderRegen
        => Mathf.Max(1f, Settings.PluginConfig.StriderRegenMultiplier.Value);

    // The mount attacks on the rider's button, if its stamina allows: it
    // equips one of its weapons and starts an attack, paying the configured
    // stamina. For the prefabs listed as swapped, primary and secondary trade
    // weapons.
    internal static void MountAttack(Sadle saddle, bool secondary)
    {
        // Only the owner of the saddle acts, so one press starts one attack.
        if (!saddle.m_nview || !saddle.m_nview.IsValid() || !saddle.m_nview.IsOwner()) return;
        if (saddle.m_character is not Humanoid mount || !mount || mount.IsDead()
            || mount.InAttack() || mount.IsSwimming()) return;

        // A negative cost is treated as 0. A zero cost skips the stamina check altogether.
        var cost = Mathf.Max(0f, (secondary
            ? Settings.PluginConfig.StriderSecondaryStamina
            : Settings.PluginConfig.StriderAttackStamina).Value);
        if (cost > 0 && saddle.GetStamina() < cost) return;

        var weapons = MountAttacks(mount);
        if (weapons.Count == 0) return;

        // Swapped prefabs flip which attack is secondary. If there is only one weapon, both
        // buttons use it.
        var item = secondary != Settings.PluginConfig.StriderSwappedPrefabs()
                       .Contains(saddle.m_nview.GetZDO().GetPrefab()) && weapons.Count > 1
            ? weapons[1]
            : weapons[0];
        if (!mount.IsItemEquiped(item)) mount.EquipItem(item);
        // Stamina is paid only when the attack actually starts.
        if (mount.StartAttack(null, false)) saddle.UseStamina(cost);
    }

    // The mount's weapons that attack enemies, area attacks last, then by
    // their attack interval.
    private static List<ItemDrop.ItemData> MountAttacks(Humanoid mount) =>
        mount.GetInventory().GetAllItems()
            .Where(item => item.IsWeapon() && item.HavePrimaryAttack()
                           && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy)
            .OrderBy(item => item.m_shared.m_attack.m_attackType == Attack.AttackType.Area ? 1 : 0)
            .ThenBy(item => item.m_shared.m_aiAttackInterval)
            .ToList();
}
