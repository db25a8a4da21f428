using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The Hush-Felling Rite: the weather covers the wielder's steps.
/// </summary>
internal static class HushedToil
{
    /// <summary>
    /// A stable hash so every client derives the same ZDO key from the name.
    /// </summary>
    private static readonly int GatheringKey = "TempestRite_Gathering".GetStableHashCode();
    internal static int ToilDepth;

    internal static void ClearSession()
    {
        // Negative infinity makes both timers read as long expired after a session reset.
        _lastGather = float.NegativeInfinity;
        _lastFight = float.NegativeInfinity;
        ToilDepth = 0;
        Starting = null;
        Hitting = null;
        HitCreature = false;
    }

    private const string Feature = "Hush-Felling Rite";
    private const float GatherSeconds = 8f;
    private const float FightSeconds = 6f;

    internal static bool Active => Blessings.IsActive(WeatherKind.HushFelling);

    internal static bool Hushed(Character character) =>
        Blessings.Has(character, WeatherKind.HushFelling);

    internal static void Gathered() => _lastGather = Time.time;

    internal static void Fought() => _lastFight = Time.time;

    private static bool Gathering =>
        (Time.time - _lastGather) < GatherSeconds && _lastGather > _lastFight;

    private static bool RecentlyFought => (Time.time - _lastFight) < FightSeconds;

    // The local flag says whether *we* are hushed and gathering — and says it
    // immediately. Other players answer from the mark replicated on their ZDO
    // (Update below), which is the only way we can know someone else's state.
    internal static bool GatheringHushed(Player player)
    {
        if (player == Player.m_localPlayer) return Active && Gathering;
        if (!Hushed(player)) return false;
        ZDO zdo = player.m_nview ? player.m_nview.GetZDO() : null;
        return zdo != null && zdo.GetBool(GatheringKey, false);
    }

    /// <summary>A wild creature: neither a player nor a tamed or boss enemy.</summary>
    internal static bool Wild(Transform creature)
    {
        if (!creature) return false;
        Character character = creature.GetComponent<Character>();
        return character && !character.IsPlayer() && !character.IsBoss() && !character.IsTamed();
    }

    /// <summary>
    /// Multipliers below 1 are treated as 1, so the range can only shrink, never grow.
    /// </summary>
    internal static float SightRange(float range) =>
        range / Mathf.Max(1f, PluginConfig.HushNoticeMultiplier.Value);

    /// <summary>True while the silence holds: a felling, mining or harvesting tool in hand and no fight to answer.</summary>
    internal static bool Silent()
    {
        if (!Active) return false;
        // During a hit, striking a creature ends the silence even with a tool in hand.
        if (Hitting != null) return !HitCreature && IsTool(Hitting);
        return Starting != null && IsTool(Starting) && !RecentlyFought;
    }

    private static bool IsTool(Attack attack)
    {
        if (attack.m_harvest) return true;
        var weapon = attack.m_weapon;
        if (weapon == null) return false;
        var source = weapon.m_shared;
        // Harvest attacks count without a weapon; otherwise chop or pickaxe damage or the matching
        // skill qualifies.
        return source.m_damages.m_chop > 0f || source.m_damages.m_pickaxe > 0f ||
               source.m_skillType is Skills.SkillType.Pickaxes or Skills.SkillType.WoodCutting;
    }

    internal static Attack Starting;
    internal static Attack Hitting;
    internal static bool HitCreature;

    // The mark rides the player's ZDO and is replicated, so nearby creatures read
    // the same truth the wielder lives through. Only the owner writes it, and only
    // on a change, so the steady state costs nothing.
    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature)) return;
        try
        {
            Player player = Player.m_localPlayer;
            // Only the owner may write the ZDO; other clients would create conflicting writes.
            if (!player || !player.m_nview || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
            // A dead player always clears the mark.
            bool gathering = !player.IsDead() && Active && Gathering;
            ZDO zdo = player.m_nview.GetZDO();
            if (zdo.GetBool(GatheringKey, false) != gathering) zdo.Set(GatheringKey, gathering);
        }
        catch (System.Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
        }
    }

    private static float _lastGather = float.NegativeInfinity;
    private static float _lastFight = float.NegativeInfinity;
}
