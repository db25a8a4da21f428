/*
 * Turns the SE_TempestRite_ status names into rite commands for the local player. Register adds
 * templates for the personal rites to the ObjectDB, so the names resolve. Adding returns true for
 * other statuses and false for rite names, starting the rite instead of keeping a status. Removed
 * and Clearing end rites or dismiss the rally call and arena preview. Names are matched by stable
 * hash through a table built on first lookup, and a removal made through RemoveQuietly is not
 * treated as the player ending a rite.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// `SE_TempestRite_<weather>` statuses: adding one to the local player
// starts that personal rite instead of adding the status; removing or
// clearing them ends the rites.
internal static class StatusCommands
{
    private const string Feature = "Status commands";
    private const string Prefix = "SE_TempestRite_";

    internal const string RallyCallName = "SE_TempestRite_RallyCall";
    internal const string ArenaPreviewStatus = "SE_TempestRite_ArenaPreview";

    /// <summary>
    /// These hashes are compared in Removed. They are computed from the same literal strings as
    /// RallyCallName and ArenaPreviewStatus.
    /// </summary>
    private static readonly int RallyCallHash = StringExtensionMethods.GetStableHashCode("SE_TempestRite_RallyCall");
    private static readonly int ArenaPreviewHash = StringExtensionMethods.GetStableHashCode("SE_TempestRite_ArenaPreview");

    /// <summary>
    /// The enum's own name is appended; e.g. WeatherKind.HarrowSpur gives
    /// SE_TempestRite_HarrowSpur.
    /// </summary>
    internal static string Name(WeatherKind kind) => Prefix + kind;

    // Built on first use from WeatherKinds.All's names.
    private static readonly Dictionary<int, WeatherKind> Kinds = new Dictionary<int, WeatherKind>();

    private static bool TryKind(int hash, out WeatherKind kind)
    {
        // The table is filled only while it is empty. Every kind is keyed, not only personal ones,
        // so Removed can also end rites for everyone.
        if (Kinds.Count == 0)
            foreach (var one in WeatherKinds.All) Kinds[StringExtensionMethods.GetStableHashCode(Name(one))] = one;
        return Kinds.TryGetValue(hash, out kind);
    }

    private static bool Addable(WeatherKind kind) => WeatherKinds.Personal(kind);

    /// <summary>
    /// Created once by SoulTetherTemplate and reused afterwards.
    /// </summary>
    private static StatusEffect _soulTether;
    /// <summary>
    /// True only while RemoveQuietly runs; the finally resets it even if the removal throws.
    /// </summary>
    private static bool _ours;

    internal static void RemoveQuietly(SEMan seMan, int hash)
    {
        _ours = true;
        try
        {
            seMan.RemoveStatusEffect(hash, true);
        }
        finally
        {
            _ours = false;
        }
    }

    // Adds a template for every personal rite to the ObjectDB, so the
    // status names can be used from the console.
    internal static void Register(ObjectDB db)
    {
        if (PatchGuard.IsDisabled(Feature) || !db) return;
        try
        {
            foreach (var kind in WeatherKinds.All)
            {
                if (!Addable(kind)) continue;
                // Every personal rite that does not last gets the same soul tether template, and
                // the hash check below keeps it from being added twice.
                var template = WeatherKinds.Lasts(kind) ? WeatherStatus.Template(kind) : SoulTetherTemplate();
                var hash = template.NameHash();
                // Templates already present by name hash are left in place, so a repeated Register
                // adds no duplicates.
                if (!db.m_StatusEffects.Exists(candidate =>
                        candidate && candidate.NameHash() == hash))
                    db.m_StatusEffects.Add(template);
            }
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    private static StatusEffect SoulTetherTemplate()
    {
        // Unity's bool test means a destroyed instance is built again.
        if (_soulTether) return _soulTether;
        _soulTether = ScriptableObject.CreateInstance<StatusEffect>();
        _soulTether.name = Name(WeatherKind.SoulTether);
        _soulTether.m_name = WeatherKinds.Name(WeatherKind.SoulTether);
        _soulTether.hideFlags = HideFlags.HideAndDontSave;
        return _soulTether;
    }

    // The local player, when the SEMan is theirs and they are alive.
    private static Player Me(SEMan seMan)
    {
        var player = Player.m_localPlayer;
        return player && seMan.m_character == player && !player.IsDead()
            ? player
            : null;
    }

    internal static bool Adding(SEMan seMan, int hash)
    {
        // Unknown hashes, or the feature being disabled, return true so the add goes ahead as
        // normal.
        if (PatchGuard.IsDisabled(Feature) || !TryKind(hash, out var kind)) return true;
        try
        {
            var me = Me(seMan);
            // Every path from here returns false, errors included, so a rite name is never added
            // as a real status. A status on another character or on a dead player does nothing.
            if (!me || !Addable(kind)) return false;
            // Instant blessings summon the soul tether; other personal rites are given in the
            // player's name.
            if (WeatherKinds.InstantBlessing(kind)) SoulTether.Summoned();
            else Blessings.Give(kind, me.GetPlayerName());
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
        return false;
    }

    internal static void Removed(SEMan seMan, int hash)
    {
        // Removals are ignored while RemoveQuietly runs, and for any character but the live local
        // player.
        if (_ours || PatchGuard.IsDisabled(Feature) || !Me(seMan)) return;
        try
        {
            // The rally call and arena preview are checked first; any other rite name ends that
            // rite.
            if (hash == RallyCallHash) RallyHorn.Dismiss();
            else if (hash == ArenaPreviewHash) LeySurvey.Dismiss();
            else if (TryKind(hash, out var kind)) End(kind);
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    internal static void Clearing(SEMan seMan)
    {
        if (PatchGuard.IsDisabled(Feature) || !Me(seMan)) return;
        try
        {
            // Every kind is ended, then both extra statuses are dismissed.
            foreach (var kind in WeatherKinds.All) End(kind);
            RallyHorn.Dismiss();
            LeySurvey.Dismiss();
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    private static void End(WeatherKind kind)
    {
        // A kind that is neither personal nor for everyone is left as it is.
        if (WeatherKinds.Personal(kind)) Blessings.End(kind);
        else if (WeatherKinds.ForEveryone(kind)) KinshipRites.EndWait(kind);
    }
}
