using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// The bosses the Ragnarök rite counts, and what is known of each — its prefab, its defeat key, its name,
/// its health and how hard it is to hurt and how hard it hits.
internal static class BossRoster
{
    /// How many of the first bosses in the list count as the early ones.
    internal const Int32 EarlyBosses = 3;

    /// What's parsed out of the setting — every boss it names that the game has a creature for, and that sets a
    /// defeat key, once per key. Anything else is reported in the log.
    internal static List<Boss> Read(String rite)
    {
        List<Boss> roster = [];

        // Order follows the setting; the first `EarlyBosses` entries are the early bosses.
        foreach (String prefab in KeyItemLists.Parse(PluginConfig.RagnarokBosses.Value))
        {
            GameObject? asset = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character? boss = asset ? asset.GetComponent<Character>() : null;

            if (!boss)
            {
                Plugin.ModLogger.LogWarning(rite + ": boss \"" + prefab
                    + "\" is not a creature the game knows. Check the Ragnarök Rite's Bosses setting.");
            }
            else if (String.IsNullOrEmpty(boss.m_defeatSetGlobalKey))
            {
                Plugin.ModLogger.LogWarning(rite + ": boss \"" + prefab
                    + "\" sets no key when it dies, so nobody can be known to have slain it. Check the Ragnarök Rite's Bosses setting.");
            }
            else if (!roster.Exists(r => r.Key == boss.m_defeatSetGlobalKey))
            {
                roster.Add(new Boss(prefab, boss.m_defeatSetGlobalKey, boss.m_name, boss.m_health, Taken(boss.m_damageModifiers),
                    RagnarokPower.Damage(prefab, ReadDamage(asset))));
            }
        }

        return roster;
    }

    /// The ask sent out when the answer is wanted — the count, then each boss's key and name.
    internal static ZPackage AskPackage(List<Boss> roster)
    {
        ZPackage package = new();
        package.Write(roster.Count);
        foreach (Boss boss in roster)
        {
            package.Write(boss.Key);
            package.Write(boss.Name);
        }

        return package;
    }

    /// Sorts the roster by the answers: bosses everyone answered as slain go to `everyone`, bosses at least
    /// one answered go to `some`. A world key counts for everyone who did not answer, unless raids are
    /// private to each player.
    internal static void Slain(List<Boss> roster, ICollection<HashSet<String>> answers, List<Int32> everyone, List<Int32> some)
    {
        everyone.Clear();
        some.Clear();

        // With private raids the world keys say nothing of any one player.
        Boolean raid = ZoneSystem.instance
                    && (ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents) || AdvancementProgression.PrivateRaids());

        for (Int32 i = 0; i < roster.Count; i++)
        {
            String birth = roster[i].Key;
            // World keys only count for players who did not answer.
            Boolean global     = !raid
                              && ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(birth);
            // `silence` ends true only if every answer counts the boss as slain; with no answers
            // it stays false and the boss can land only in `some`.
            Boolean silence = answers.Count > 0;
            Boolean some_   = global;

            foreach (HashSet<String> answer in answers)
            {
                if (answer.Contains(birth))
                    some_ = true;
                else
                    silence = false;
            }

            if (silence)
                everyone.Add(i);
            else if (some_)
                some.Add(i);
        }
    }

    /// Counts the early bosses as slain once a later one has been (see `PastEarly`).
    internal static void FillEarly(IList<String> keys, HashSet<String> slain)
    {
        if (!PastEarly(keys, slain))
            return;

        // Clamped, so a roster shorter than `EarlyBosses` fills only the bosses it has.
        for (Int32 i = 0; i < Math.Min(EarlyBosses, keys.Count); i++)
            slain.Add(keys[i]);
    }

    /// Whether the last of the early bosses, or any boss after it, has been slain.
    internal static Boolean PastEarly(IList<String> keys, ICollection<String> slain)
    {
        // Starts at the last early boss (index 2 with three or more) and walks up to the end of
        // the list; an empty list skips the loop.
        for (Int32 i = Math.Min(EarlyBosses, keys.Count) - 1; i >= 0 && i < keys.Count; i++)
        {
            if (slain.Contains(keys[i]))
                return true;
        }

        return false;
    }

    /// The roster's keys the world has set. Empty when raids are private to each player.
    internal static HashSet<String> WorldSlain(List<Boss> roster)
    {
        HashSet<String> slain = [];

        if (!ZoneSystem.instance || ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents)
            || AdvancementProgression.PrivateRaids())
            return slain;

        foreach (Boss boss in roster)
        {
            if (ZoneSystem.instance.GetGlobalKey(boss.Key))
                slain.Add(boss.Key);
        }

        return slain;
    }

    /// What a creature takes of a blow — the average share over its damage modifiers.
    private static Single Taken(HitData.DamageModifiers modifiers)
    {
        HitData.DamageModifier[] all =
        [
            modifiers.m_blunt, modifiers.m_slash, modifiers.m_pierce, modifiers.m_fire, modifiers.m_frost,
            modifiers.m_lightning, modifiers.m_poison,
        ];

        Single sum = 0f;
        foreach (HitData.DamageModifier one in all)
            sum += RagnarokPower.Share((Int32)one);

        // Averaged over seven damage types, each weighted the same.
        return sum / all.Length;
    }

    internal static Single TakenBy(Character character) => Taken(character.m_damageModifiers);

    /// What a creature hits for — the average total damage of its default items and random weapons that do
    /// any. 0 when none does.
    internal static Single ReadDamage(GameObject prefab)
    {
        // Only humanoids carry items, so any other creature hits for 0 here.
        if (prefab.GetComponent<Humanoid>() is not { } humanoid || !humanoid)
            return 0f;

        List<GameObject> items = [];
        if (humanoid.m_defaultItems is not null)
            items.AddRange(humanoid.m_defaultItems);
        if (humanoid.m_randomWeapon is not null)
            items.AddRange(humanoid.m_randomWeapon);

        Single total = 0f;
        Int32 counted = 0;
        foreach (GameObject item in items)
        {
            ItemDrop? drop = item ? item.GetComponent<ItemDrop>() : null;
            Single damage = drop ? drop.m_itemData.m_shared.m_damages.GetTotalDamage() : 0f;
            if (damage <= 0f)
                continue;

            total += damage;
            counted++;
        }

        return counted != 0 ? total / counted : 0f;
    }

    /// What the roster knows of a boss: its prefab, its defeat key, its name, and its numbers.
    internal readonly struct Boss(String prefab, String key, String name, Single health, Single taken, Single damage)
    {
        internal String Prefab { get; } = prefab;
        internal String Key    { get; } = key;
        internal String Name   { get; } = name;
        internal Single Health { get; } = health;
        internal Single Taken  { get; } = taken;    // the average share of a blow it takes
        internal Single  Damage { get; } = damage;   // what it hits for
    }
}
