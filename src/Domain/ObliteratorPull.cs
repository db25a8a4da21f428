/*
 * Handles the rite side of pulling an incinerator lever in three steps. Pulled, on the puller,
 * records the incinerator and time, warns about refused kinds and opens an incursion for incursion
 * kinds. Report, on the incinerator's owner, packs the picked kinds, their incursion keys and any
 * HoardBane chest and sends them to the puller by RPC. Burning stores that package as _burnt, and
 * Answered uses it once the switch responds, re-checking each kind before requesting the weather
 * change.
 */
using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

internal static class ObliteratorPull
{
    /// <summary>
    /// Seconds after the pull within which an answer is still accepted.
    /// </summary>
    private const float AnswerTimeout = 30f;

    private static Incinerator _incinerator;
    private static float _pulledAt;
    /// <summary>
    /// Set when Pulled opened an incursion, so Answered can cancel it if no incursion passes its
    /// checks.
    /// </summary>
    private static bool _sealed;

    internal static void ClearSession()
    {
        _incinerator = null;
        _sealed = false;
        _burnt = null;
    }

    private static string Refused(WeatherKind kind, Vector3 at) => IncursionArena.RiteRefusedHere(kind, at);

    /// <summary>
    /// Kinds whose keys stay in the incinerator because the arena or a pending rally refuses the
    /// rite; the picked list is copied because PickAll reuses its buffer.
    /// </summary>
    internal static HashSet<WeatherKind> KeptKinds(Incinerator incinerator)
    {
        var kept = new HashSet<WeatherKind>();
        var at = incinerator.transform.position;
        foreach (var picked in new List<ObliteratorKeys.Picked>(ObliteratorKeys.PickAll(incinerator.m_container.GetInventory())))
        {
            if (PluginConfig.IsEnabled(picked.Kind) && Refused(picked.Kind, at) != null)
                kept.Add(picked.Kind);
            else if (PluginConfig.IsEnabled(picked.Kind) && RallyPending.Refused(picked.Kind) != null)
                kept.Add(picked.Kind);
        }
        return kept;
    }

    private static void TellKept(string why)
    {
        PlayerMessages.Warning($"{why}\n{Constants.Messages.IncursionKeysKept}");
    }

    internal static void Pulled(Incinerator incinerator)
    {
        // Drops state left from an earlier pull before handling this one.
        ClearSession();
        if (!ObliteratorSwitch.IsOn(incinerator)) return;
        var picked = ObliteratorKeys.PickAll(incinerator.m_container.GetInventory());
        if (!WeatherSync.LocalPlayerMayChange())
        {
            // Players not allowed to change weather are warned only when there were keys to burn.
            if (picked.Count > 0) PlayerMessages.Warning(Constants.Messages.RefusedAdminsOnly);
            return;
        }
        _incinerator = incinerator;
        _pulledAt = Time.time;

        var at = incinerator.transform.position;
        var inventory = incinerator.m_container.GetInventory();
        foreach (var picked1 in new List<ObliteratorKeys.Picked>(picked))
        {
            var kind = picked1.Kind;
            if (!PluginConfig.IsEnabled(kind)) continue;
            // A pending rally is checked before the arena, and only an arena refusal shows a
            // survey glimpse.
            var blockedByRally = RallyPending.Refused(kind);
            if (blockedByRally != null)
            {
                TellKept(blockedByRally);
                continue;
            }
            var blocked = Refused(kind, at);
            if (blocked != null)
            {
                TellKept(blocked);
                LeySurvey.Glimpse(kind, at);
                continue;
            }
            if (!WeatherKinds.IsIncursion(kind)) continue;
            IncursionPending.Pull(kind, at, IncursionPending.KeysIn(kind, inventory));
            _sealed = true;
        }
    }

    internal static void Report(Incinerator incinerator, long puller)
    {
        // Only the owner of a valid incinerator reports, and not while the container is in use.
        if (!incinerator.m_nview.IsValid() || !incinerator.m_nview.IsOwner() || incinerator.m_container.IsInUse()) return;
        if (!ObliteratorSwitch.IsOn(incinerator)) return;
        var inventory = incinerator.m_container.GetInventory();
        var picked = ObliteratorKeys.PickAll(inventory).ToList();

        // Layout is the kind count, then per kind its id, key count and prefab/have pairs, then
        // the chest name, empty for none; Burning reads it back in this order.
        var ordered = new ZPackage();
        ordered.Write(picked.Count);
        var chest = string.Empty;
        foreach (var given in picked)
        {
            ordered.Write((int)given.Kind);
            var keys = WeatherKinds.IsIncursion(given.Kind)
                ? IncursionPending.KeysIn(given.Kind, inventory)
                : new List<(string Prefab, int Have)>();
            ordered.Write(keys.Count);
            foreach (var (prefab, have) in keys)
            {
                ordered.Write(prefab);
                ordered.Write(have);
            }
            if (given.Kind != WeatherKind.HoardBane) continue;
            // With several HoardBane picks the last one's chest is sent.
            chest = given.Item.m_dropPrefab ? given.Item.m_dropPrefab.name : ChestOf(given.Item) ?? string.Empty;
        }
        ordered.Write(chest);
        incinerator.m_nview.InvokeRPC(puller, "TempestRite_ObliteratorBurnt", ordered);
    }

    internal static void Burning(Incinerator incinerator, long sender, ZPackage package)
    {
        // Ignores packages for another incinerator and packages not sent by the incinerator's
        // owner.
        if (_incinerator != incinerator || !incinerator.m_nview.IsValid()) return;
        if (incinerator.m_nview.GetZDO().GetOwner() != sender) return;

        var burnt = new Burnt();
        var count = package.ReadInt();
        for (var index = 0; index < count; index++)
        {
            var kind = (WeatherKind)package.ReadInt();
            var keys = new List<(string Prefab, int Have)>();
            var keyCount = package.ReadInt();
            for (var wanted = 0; wanted < keyCount; wanted++)
                keys.Add((package.ReadString(), package.ReadInt()));
            // A repeated kind is listed once, with the keys from its last entry.
            if (!burnt.Kinds.Contains(kind)) burnt.Kinds.Add(kind);
            burnt.Keys[kind] = keys;
        }
        var hoard = package.ReadString();
        burnt.Chest = hoard.Length > 0 ? hoard : null;
        _burnt = burnt;
    }

    internal static void Answered(Incinerator incinerator, int response)
    {
        if (_incinerator != incinerator) return;
        var burnt = _burnt;
        var floundered = _sealed;
        var waited = Time.time - _pulledAt;
        ClearSession();
        var at = incinerator.transform.position;
        // An answer after AnswerTimeout, or any response other than Changed or NoChange, requests
        // nothing.
        var accepted = waited <= AnswerTimeout && response is (int)SwitchAnswer.Changed or (int)SwitchAnswer.NoChange;
        var requested = new List<WeatherKind>();
        WeatherKind incursion = WeatherKind.None;
        if (accepted && burnt != null && WeatherSync.LocalPlayerMayChange())
        {
            foreach (var kind in burnt.Kinds)
            {
                if (!PluginConfig.IsEnabled(kind)) continue;
                var blockedByRally = RallyPending.Refused(kind);
                if (blockedByRally != null)
                {
                    TellKept(blockedByRally);
                    continue;
                }
                if (WeatherKinds.IsIncursion(kind))
                {
                    var blocked = Refused(kind, at);
                    if (blocked != null) { TellKept(blocked); LeySurvey.Glimpse(kind, at); continue; }
                    // If several incursion kinds pass, the last one is pulled.
                    incursion = kind;
                }
                requested.Add(kind);
            }
        }
        // An incursion opened by Pulled is cancelled when none passed these checks.
        if (incursion != WeatherKind.None)
            IncursionPending.Pull(incursion, at, burnt.Keys[incursion]);
        else if (floundered)
            IncursionPending.Cancel(at);
        if (requested.Count == 0) return;
        if (burnt.Chest != null && requested.Contains(WeatherKind.HoardBane))
            HoardBaneRush.SendChest(burnt.Chest, at);
        WeatherSync.RequestChange(requested, at);
    }

    private sealed class Burnt
    {
        internal readonly List<WeatherKind> Kinds = new();
        internal readonly Dictionary<WeatherKind, List<(string Prefab, int Have)>> Keys = new();
        internal string Chest;
    }

    private static Burnt _burnt;

    /// <summary>
    /// First configured HoardBane prefab that matches the item, or null.
    /// </summary>
    private static string ChestOf(ItemDrop.ItemData item)
    {
        foreach (var prefab in ObliteratorKeys.Items(WeatherKind.HoardBane))
            if (ObliteratorKeys.IsItem(item, prefab)) return prefab;
        return null;
    }
}
