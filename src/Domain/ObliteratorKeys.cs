/*
 * Maps configured key items to weather kinds and reads an inventory to find which rites its items
 * pay for. Refresh rebuilds the per-kind item lists and the item-to-kind Owners map whenever a
 * kind's enabled flag or key item string changes, and the lookups call it before reading them.
 * PickAll counts items per kind, keeps only kinds whose count reaches their required amount, and
 * lets KeyItemPicker choose among their items. Name, icon and known-item helpers resolve prefab
 * names through ObjectDB to shared item names, cached until ClearSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

internal static class ObliteratorKeys
{
    /// <summary>
    /// Prefab name to shared item name, empty results included, so the unknown-item warning in
    /// SharedName is logged once per prefab until ClearSession.
    /// </summary>
    private static readonly Dictionary<string, string> SharedNames = new();
    private static Dictionary<WeatherKind, List<string>> _lists = new();
    /// <summary>
    /// Prefab name to owning kind, filled by KeyItemLists.Resolve; an item listed by two kinds is
    /// owned by the one the conflict warning says keeps it.
    /// </summary>
    private static readonly Dictionary<string, WeatherKind> Owners = new();
    private static readonly List<KeyItemLists.Conflict> Conflicts = new();
    /// <summary>
    /// Last key item string and enabled flag read per kind; Refresh compares against these to skip
    /// rebuilding when nothing changed.
    /// </summary>
    private static readonly Dictionary<WeatherKind, (string Items, bool Enabled)> ReadSettings = new();
    private static readonly List<(WeatherKind Kind, string Items)> Ordered = new();

    private static readonly List<string> NoItems = new();

    /// <summary>
    /// Clearing ReadSettings makes the next Refresh treat every kind as changed and rebuild the
    /// lists and Owners from scratch.
    /// </summary>
    internal static void ClearSession()
    {
        SharedNames.Clear();
        ReadSettings.Clear();
        _lists = new Dictionary<WeatherKind, List<string>>();
        Owners.Clear();
    }

    /// <summary>
    /// True only when the container is the incinerator's own m_container, so other containers found
    /// under the same incinerator are not its hatch.
    /// </summary>
    internal static bool IsObliteratorHatch(Container container, out Incinerator incinerator)
    {
        incinerator = container ? container.GetComponentInParent<Incinerator>() : null;
        return incinerator && incinerator.m_container == container;
    }

    private static void Refresh()
    {
        var changed = false;
        foreach (var kind in WeatherKinds.All)
        {
            var config = PluginConfig.For(kind);
            if (config == null) continue;
            var items = config.KeyItem.Value;
            var enabled = PluginConfig.IsEnabled(kind);
            // The strings are compared by reference, so a new string instance from the setting
            // counts as a change even when its text is the same.
            if (ReadSettings.TryGetValue(kind, out var read) && read.Enabled == enabled && ReferenceEquals(read.Items, items)) continue;
            ReadSettings[kind] = (items, enabled);
            changed = true;
        }
        if (!changed) return;

        // Only enabled kinds with a config are passed to Resolve, in WeatherKinds.All order.
        Ordered.Clear();
        foreach (var kind in WeatherKinds.All)
        {
            var config = PluginConfig.For(kind);
            if (config != null && PluginConfig.IsEnabled(kind)) Ordered.Add((kind, config.KeyItem.Value));
        }
        _lists = KeyItemLists.Resolve(Ordered, Owners, Conflicts);

        foreach (var conflict in Conflicts)
            Plugin.ModLogger.LogWarning($"Key item \"{conflict.Item}\" is listed by both {WeatherKinds.Name(conflict.Kept)} and {WeatherKinds.Name(conflict.Dropped)}. An item performs one rite only, so only {WeatherKinds.Name(conflict.Kept)} keeps it. Check the Key Item settings.");
    }

    internal static IReadOnlyList<string> Items(WeatherKind kind)
    {
        Refresh();
        return _lists.TryGetValue(kind, out var items) ? items : NoItems;
    }

    internal static List<string> KnownItems(WeatherKind kind)
    {
        var known = new List<string>();
        foreach (var prefab in Items(kind))
            if (IsItemKnown(prefab)) known.Add(prefab);
        return known;
    }

    internal static WeatherKind KindOf(ItemDrop.ItemData item)
    {
        Refresh();
        // Items with a drop prefab are looked up by exact prefab name; items without one are
        // compared by shared name against each owned prefab, and the first match in dictionary
        // order wins.
        if (item.m_dropPrefab)
            return Owners.TryGetValue(item.m_dropPrefab.name, out var kind) ? kind : WeatherKind.None;
        foreach (var pair in Owners)
            if (Matches(item, pair.Key)) return pair.Value;
        return WeatherKind.None;
    }

    internal static bool IsItem(ItemDrop.ItemData item, string prefabName)
        => Matches(item, prefabName);

    internal readonly struct Picked
    {
        public Picked(WeatherKind kind, ItemDrop.ItemData item) { Kind = kind; Item = item; }

        internal WeatherKind Kind { get; }
        internal ItemDrop.ItemData Item { get; }
    }

    private static readonly List<Picked> PickedList = new();

    /// <summary>
    /// Returns the shared PickedList, which the next call clears and refills, so callers that keep
    /// it across another PickAll copy it first. An item is a candidate only when its kind's total
    /// over the whole inventory reaches Amount: with KeyAmount 3, stacks of 1 and 2 of a
    /// non-distinct kind both qualify. Indexes from KeyItemPicker line up with PickedItems because
    /// both lists are appended together.
    /// </summary>
    internal static IReadOnlyList<Picked> PickAll(Inventory inventory)
    {
        PickedList.Clear();
        Candidates.Clear();
        PickedItems.Clear();
        CountAll(inventory);
        foreach (var item in inventory.GetAllItems())
        {
            var kind = KindOf(item);
            if (kind == WeatherKind.None || Counted(kind) < Amount(kind)) continue;
            Candidates.Add((kind, item.m_gridPos.x, item.m_gridPos.y));
            PickedItems.Add(item);
        }
        foreach (var index in KeyItemPicker.PickAllIndexes(Candidates))
            PickedList.Add(new Picked(Candidates[index].Kind, PickedItems[index]));
        return PickedList;
    }

    internal static bool Contains(IReadOnlyList<Picked> picked, WeatherKind kind)
    {
        foreach (var given in picked)
            if (given.Kind == kind) return true;
        return false;
    }

    internal static WeatherKind ClashingWith(IReadOnlyList<Picked> picked, WeatherKind kind)
    {
        foreach (var given in picked)
            if (given.Kind != kind && WeatherKinds.Clashes(given.Kind, kind)) return given.Kind;
        return WeatherKind.None;
    }

    private static readonly Dictionary<WeatherKind, int> Counts = new();
    private static readonly HashSet<(WeatherKind Kind, string Item)> Seen = new();
    private static readonly List<(WeatherKind Kind, int GridX, int GridY)> Candidates = new();
    private static readonly List<ItemDrop.ItemData> PickedItems = new();

    /// <summary>
    /// Non-distinct kinds sum stack sizes while distinct kinds count each prefab once, so stacks of
    /// 3 and 2 of one prefab count 5 in the first case and 1 in the second.
    /// </summary>
    private static void CountAll(Inventory inventory)
    {
        Counts.Clear();
        Seen.Clear();
        foreach (var item in inventory.GetAllItems())
        {
            var kind = KindOf(item);
            if (kind == WeatherKind.None) continue;
            if (PluginConfig.For(kind)?.DistinctKeys != true)
            {
                Counts[kind] = Counted(kind) + item.m_stack;
                continue;
            }
            var prefab = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
            if (Seen.Add((kind, prefab))) Counts[kind] = Counted(kind) + 1;
        }
    }

    private static int Counted(WeatherKind kind) => Counts.TryGetValue(kind, out var count) ? count : 0;

    internal static int Count(Inventory inventory, WeatherKind kind)
    {
        CountAll(inventory);
        return Counted(kind);
    }

    internal static bool Distinct(WeatherKind kind) => PluginConfig.For(kind)?.DistinctKeys ?? false;

    /// <summary>
    /// Never below 1, and 1 when the kind has no config.
    /// </summary>
    internal static int Amount(WeatherKind kind)
        => Math.Max(1, PluginConfig.For(kind)?.KeyAmount.Value ?? 1);

    /// <summary>
    /// Distinct kinds needing more than one item use the ItemsDifferent message; otherwise an
    /// amount of 3 shows as a coloured "3x" before the name.
    /// </summary>
    internal static string ItemLabel(WeatherKind kind)
    {
        var amount = Amount(kind);
        var name = ItemName(kind);
        if (amount > 1 && PluginConfig.For(kind)?.DistinctKeys == true)
            return string.Format(Constants.Messages.ItemsDifferent, amount, name);
        return amount <= 1 ? name : $"<color=#f2f2f2>{amount}x</color> {name}";
    }

    internal static string ItemName(WeatherKind kind)
    {
        var known = KnownItems(kind);
        // When the player knows none of the kind's items, every configured item is named instead.
        if (known.Count == 0) known.AddRange(Items(kind));
        return string.Join(" / ", known.Select(p => ItemName(p)));
    }

    internal static string ItemName(string prefabName)
    {
        var shared = SharedName(prefabName);
        return string.IsNullOrEmpty(shared) ? prefabName : Localize(shared);
    }

    internal static Sprite ItemIcon(string prefabName)
    {
        if (!ObjectDB.instance) return null;
        var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData.GetIcon() : null;
    }

    internal static string ItemName(ItemDrop.ItemData item) => Localize(item.m_shared.m_name);

    private static string Localize(string token)
        => Localization.instance == null ? token : Localization.instance.Localize(token);

    private static bool Matches(ItemDrop.ItemData item, string prefabName)
    {
        // Same dispatch as KindOf: prefab name when the item has a drop prefab, otherwise shared
        // name, and a prefab with no shared name never matches.
        if (string.IsNullOrEmpty(prefabName)) return false;
        if (item.m_dropPrefab) return item.m_dropPrefab.name == prefabName;
        var shared = SharedName(prefabName);
        return !string.IsNullOrEmpty(shared) && item.m_shared.m_name == shared;
    }

    private static string SharedName(string prefabName)
    {
        if (SharedNames.TryGetValue(prefabName, out var cached)) return cached;
        // Without ObjectDB the result is empty but not cached or warned about, so the lookup runs
        // again later.
        if (!ObjectDB.instance) return string.Empty;
        var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        var name = drop ? drop.m_itemData.m_shared.m_name : string.Empty;
        if (string.IsNullOrEmpty(name))
            Plugin.ModLogger.LogWarning($"Key item \"{prefabName}\" is not an item the game knows. Check the Key Item settings.");
        SharedNames[prefabName] = name;
        return name;
    }

    internal static IEnumerable<WeatherKind> Enabled()
        => WeatherKinds.All.Where(PluginConfig.IsEnabled);

    internal static IEnumerable<WeatherKind> Known()
        => Enabled().Where(IsKnown);

    internal static bool IsKnown(WeatherKind kind)
    {
        // The survey kind counts as known only while one of the Surveyed kinds is enabled and
        // known.
        if (kind == WeatherKind.LeySurvey && !SurveyWanted()) return false;
        var items = Items(kind);
        // Distinct kinds need that many different known items, capped at the list size: amount 3
        // with two configured items needs 2. An empty list returns false because the loop never
        // runs.
        var required = Distinct(kind) ? Math.Min(Amount(kind), items.Count) : 1;
        var known = 0;
        foreach (var item in items)
            if (IsItemKnown(item) && ++known >= required) return true;
        return false;
    }

    internal static readonly WeatherKind[] Surveyed =
        { WeatherKind.Crimson, WeatherKind.Ragnarok, WeatherKind.HoardBane };

    private static bool SurveyWanted()
        => Surveyed.Any(kind => PluginConfig.IsEnabled(kind) && IsKnown(kind));

    internal static bool IsItemKnown(string prefabName)
    {
        var player = Player.m_localPlayer;
        if (!player) return false;
        var shared = SharedName(prefabName);
        return !string.IsNullOrEmpty(shared) && player.IsMaterialKnown(shared);
    }
}
