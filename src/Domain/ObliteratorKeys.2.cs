using System;
using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The Hex Burner's fixed treats.
    ///
    /// Each rite has its own item — its own key. Throw the right item in, pull
    /// the lever. Which rite you get is decided outright by which item is at
    /// the hatch.
    /// </summary>
    internal static class ObliteratorKeys
    {
        /// <summary>
        /// Remembers each item's name, read from its prefab. A prefab's shared
        /// data is fixed after load, so this never holds stale text; the per
        /// frame scan reads the cache instead of looking the prefab up again.
        /// </summary>
        private static readonly Dictionary<string, string> SharedNames = new Dictionary<string, string>();

        /// <summary>
        /// The key items configured for each enabled rite. Items may be listed
        /// for several rites; the first enabled rite wins and the conflict is
        /// reported during resolution.
        /// </summary>
        private static Dictionary<WeatherKind, List<string>> _lists = new Dictionary<WeatherKind, List<string>>();
        /// <summary>
        /// Maps each configured prefab name to the one enabled rite that owns it. Lookups by item
        /// go through this, so an item listed twice resolves to a single rite.
        /// </summary>
        private static readonly Dictionary<string, WeatherKind> Owners = new Dictionary<string, WeatherKind>();
        /// <summary>
        /// Filled during resolution with the duplicates that were dropped, so they can be logged
        /// after each rebuild.
        /// </summary>
        private static readonly List<KeyItemLists.Conflict> Conflicts = new List<KeyItemLists.Conflict>();
        /// <summary>
        /// The last item text and enabled flag read per rite. Item text is compared by reference,
        /// so a config that hands back the same string instance costs no rebuild.
        /// </summary>
        private static readonly Dictionary<WeatherKind, (string Items, bool Enabled)> ReadSettings = new Dictionary<WeatherKind, (string Items, bool Enabled)>();
        /// <summary>
        /// Enabled rites in WeatherKinds.All order. That order decides which rite keeps an item
        /// listed more than once.
        /// </summary>
        private static readonly List<(WeatherKind Kind, string Items)> Ordered = new List<(WeatherKind Kind, string Items)>();
        /// <summary>
        /// Shared empty answer for a rite with no list. Callers must not add to it.
        /// </summary>
        private static readonly List<string> NoItems = new List<string>();
        /// <summary>
        /// These buffers are reused on every call, so a returned pick list is only valid until the
        /// next PickAll. Callers that keep it across another scan copy it first.
        /// </summary>
        private static readonly List<Picked> PickedList = new List<Picked>();
        private static readonly Dictionary<WeatherKind, int> Counts = new Dictionary<WeatherKind, int>();
        private static readonly HashSet<(WeatherKind Kind, string Name)> Seen = new HashSet<(WeatherKind Kind, string Name)>();
        /// <summary>
        /// Candidates and PickedItems run in parallel: an index chosen from Candidates names the
        /// item at the same index in PickedItems.
        /// </summary>
        private static readonly List<(WeatherKind Kind, int X, int Y)> Candidates = new List<(WeatherKind Kind, int X, int Y)>();
        private static readonly List<ItemDrop.ItemData> PickedItems = new List<ItemDrop.ItemData>();

        /// <summary>A key's maker, as the scan left it.</summary>
        internal readonly struct Picked
        {
            public Picked(WeatherKind kind, ItemDrop.ItemData item)
            {
                Kind = kind;
                Item = item;
            }

            internal WeatherKind Kind { get; }
            internal ItemDrop.ItemData Item { get; }
        }

        /// <summary>
        /// Resets per session state. The cached shared names hold nothing from a
        /// play session, but they are dropped anyway: the world reloads while the
        /// game-data caches do not, and a play session should rebuild from the
        /// data in hand rather than carry answers across one.
        /// </summary>
        internal static void ClearSession()
        {
            // The empty answers cached before the world's items were known are dropped as well, so
            // a key that did not resolve then is looked up again.
            SharedNames.Clear();
            ReadSettings.Clear();
            // A fresh dictionary rather than Clear, because the lists handed out by Items may
            // still be held by a caller.
            _lists = new Dictionary<WeatherKind, List<string>>();
            Owners.Clear();
        }

        /// <summary>Whether a container is an incinerator's own hatch, and which incinerator that is.</summary>
        internal static bool IsObliteratorHatch(Container container, out Incinerator? incinerator)
        {
            // The incinerator is looked up from the parent, but the container only counts if it is
            // that incinerator's own container. A chest that merely sits under one is not a hatch.
            incinerator = container ? container.GetComponentInParent<Incinerator>() : null;
            return incinerator && incinerator!.m_container == container;
        }

        /// <summary>
        /// Refreshes the configured lists only when a rite's item-list setting
        /// changes, then warns about duplicates it had to resolve centrally.
        /// </summary>
        private static void Refresh()
        {
            // Checked every call, because Items, KindOf and PickAll all call Refresh; the rebuild
            // below only runs when a setting actually moved.
            bool changed = false;
            foreach (WeatherKind kind in WeatherKinds.All)
            {
                WeatherConfig? config = PluginConfig.For(kind);
                if (config == null)
                    continue;

                string items = config.KeyItem.Value;
                bool enabled = config.Enabled.IsOn();
                if (!ReadSettings.TryGetValue(kind, out (string Items, bool Enabled) read)
                    || read.Enabled != enabled
                    || !ReferenceEquals(read.Items, items))
                {
                    ReadSettings[kind] = (items, enabled);
                    changed = true;
                }
            }

            if (!changed)
                return;

            Ordered.Clear();
            foreach (WeatherKind kind in WeatherKinds.All)
            {
                WeatherConfig? config = PluginConfig.For(kind);
                if (config != null && config.Enabled.IsOn())
                    Ordered.Add((kind, config.KeyItem.Value));
            }

            // Owners and Conflicts are refilled by Resolve. Warnings therefore repeat only when
            // settings change, not on every frame.
            _lists = KeyItemLists.Resolve(Ordered, Owners, Conflicts);
            foreach (KeyItemLists.Conflict conflict in Conflicts)
            {
                Plugin.ModLogger.LogWarning($"Key item \"{conflict.Item}\" is listed by both {WeatherKinds.Name(conflict.Kept)} and {WeatherKinds.Name(conflict.Dropped)}. An item performs one rite only, so only {WeatherKinds.Name(conflict.Kept)} keeps it. Check the Key Item settings.");
            }
        }

        /// <summary>The item prefab names that serve a rite, in configured order.</summary>
        internal static IReadOnlyList<string> Items(WeatherKind kind)
        {
            Refresh();
            return _lists.TryGetValue(kind, out List<string>? items) ? items : NoItems;
        }

        /// <summary>Items configured for a rite that the local player already knows.</summary>
        internal static List<string> KnownItems(WeatherKind kind)
        {
            List<string> known = new List<string>();
            foreach (string item in Items(kind))
            {
                if (IsItemKnown(item))
                    known.Add(item);
            }

            return known;
        }

        /// <summary>
        /// Which rite's item this is, or <see cref="WeatherKind.None"/>.
        /// Decided by prefab first — the item's true identity — falling back to
        /// the shared item name only when the item has no prefab link.
        /// </summary>
        internal static WeatherKind KindOf(ItemDrop.ItemData item)
        {
            Refresh();
            // With a prefab link the answer comes from Owners alone, and there is no name
            // fallback. A prefab that is not configured yields None even if its shared name
            // matches a configured one.
            if (item.m_dropPrefab)
                return Owners.TryGetValue(item.m_dropPrefab.name, out WeatherKind owned) ? owned : WeatherKind.None;

            // Linear scan over every owner. This is only reached for items without a prefab link.
            foreach (KeyValuePair<string, WeatherKind> owner in Owners)
            {
                if (Matches(item, owner.Key))
                    return owner.Value;
            }

            return WeatherKind.None;
        }

        /// <summary>
        /// Whether an item is the one a given rite is configured with — by
        /// prefab first, by shared item name only when the prefab link is missing.
        /// </summary>
        internal static bool IsItem(ItemDrop.ItemData item, string prefabName) => Matches(item, prefabName);

        /// <summary>
        /// Finds the hexed treats in an inventory: every slot holding a rite's
        /// item whose required amount is met becomes a candidate, and the picker
        /// chooses among the candidates.
        /// </summary>
        internal static IReadOnlyList<Picked> PickAll(Inventory inventory)
        {
            PickedList.Clear();
            Candidates.Clear();
            PickedItems.Clear();
            CountAll(inventory);

            // Slot order, because the choice is first-wins and must not depend on hash order.
            List<ItemDrop.ItemData> slots = inventory.GetAllItems();
            foreach (ItemDrop.ItemData item in slots)
            {
                WeatherKind kind = KindOf(item);
                // The whole inventory must hold the rite's amount before any of its slots becomes
                // a candidate. For example, with Amount 3, two stacks of 2 qualify because the
                // count reaches 4.
                if (kind != WeatherKind.None && Counted(kind) >= Amount(kind))
                {
                    Candidates.Add((kind, item.m_gridPos.x, item.m_gridPos.y));
                    PickedItems.Add(item);
                }
            }

            foreach (int index in KeyItemPicker.PickAllIndexes(Candidates))
                PickedList.Add(new Picked(Candidates[index].Kind, PickedItems[index]));

            return PickedList;
        }

        /// <summary>Whether a pick list contains a rite.</summary>
        internal static bool Contains(IReadOnlyList<Picked> picked, WeatherKind kind)
        {
            foreach (Picked pick in picked)
            {
                if (pick.Kind == kind)
                    return true;
            }

            return false;
        }

        /// <summary>The picked rite a kind cannot burn alongside, or none.</summary>
        internal static WeatherKind ClashingWith(IReadOnlyList<Picked> picked, WeatherKind kind)
        {
            foreach (Picked pick in picked)
            {
                if (pick.Kind != kind && WeatherKinds.Clashes(pick.Kind, kind))
                    return pick.Kind;
            }

            return WeatherKind.None;
        }

        /// <summary>How many of each rite's items are in the inventory, for its required amount.</summary>
        private static void CountAll(Inventory inventory)
        {
            Counts.Clear();
            Seen.Clear();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                WeatherKind kind = KindOf(item);
                if (kind == WeatherKind.None)
                    continue;

                // Plain counting sums stack sizes. For example, stacks of 2 and 3 give 5.
                if (!(PluginConfig.For(kind)?.DistinctKeys ?? false))
                {
                    Counts[kind] = Counted(kind) + item.m_stack;
                    continue;
                }

                // Distinct counting adds one per different item, whatever the stack size. Five of
                // one prefab count as 1.
                string identifier = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
                if (Seen.Add((kind, identifier)))
                    Counts[kind] = Counted(kind) + 1;
            }
        }

        private static int Counted(WeatherKind kind) => Counts.TryGetValue(kind, out int count) ? count : 0;

        /// <summary>How many a rite's items are in the stack, for its required amount.</summary>
        internal static int Count(Inventory inventory, WeatherKind kind)
        {
            // Recounts the whole inventory, and it overwrites the shared Counts that PickAll
            // relies on.
            CountAll(inventory);
            return Counted(kind);
        }

        /// <summary>Whether a rite asks for a number of different items rather than several of one.</summary>
        internal static bool Distinct(WeatherKind kind) => PluginConfig.For(kind)?.DistinctKeys ?? false;

        /// <summary>
        /// How many items a rite asks for. Never below one, so the Burner can
        /// never be rigged to take nothing and fire on an empty chamber.
        /// </summary>
        internal static int Amount(WeatherKind kind) => Math.Max(1, PluginConfig.For(kind)?.KeyAmount.Value ?? 1);

        /// <summary>
        /// How a rite's requirement reads: its amount and its item's name. A
        /// count of one is not written out; a rite asking for different items
        /// says so.
        /// </summary>
        internal static string ItemLabel(WeatherKind kind)
        {
            int amount = Amount(kind);
            string name = ItemName(kind);
            if (amount > 1 && (PluginConfig.For(kind)?.DistinctKeys ?? false))
                return string.Format(Messages.ItemsDifferent, amount, name);

            // The amount is shown in a light colour tag and omitted entirely when it is one.
            string amountText = amount <= 1 ? null : $"<color=#f2f2f2>{amount}x</color>";
            return amount <= 1 ? name : $"{amountText} {name}";
        }

        /// <summary>The configured rite's item names joined, resolved the same way the game reads them.</summary>
        internal static string ItemName(WeatherKind kind)
        {
            List<string> items = KnownItems(kind);
            // The known list is a new list, so adding the configured names here does not touch the
            // shared list.
            if (items.Count == 0) // No known key is available to name, so fall back to the configuration text.
                items.AddRange(Items(kind));
            // Each name resolves through ItemName(string), falling back to the raw prefab name
            // when the game does not know it.
            return string.Join(" / ", items.Select(ItemName));
        }

        /// <summary>The localised name of one configured item prefab.</summary>
        internal static string ItemName(string prefabName)
        {
            string shared = SharedName(prefabName);
            if (!string.IsNullOrEmpty(shared))
                return Localize(shared);

            return prefabName;
        }

        /// <summary>The configured item's own icon, for the cost line of its rite's prompt.</summary>
        internal static Sprite? ItemIcon(string prefabName)
        {
            // Before the item database exists there is no icon, and nothing is cached, so a later
            // call can succeed.
            if (!ObjectDB.instance)
                return null;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop? drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop ? drop!.m_itemData.GetIcon() : null;
        }

        /// <summary>The localised name of an item.</summary>
        internal static string ItemName(ItemDrop.ItemData item) => Localize(item.m_shared.m_name);

        private static string Localize(string token) =>
            Localization.instance == null ? token : Localization.instance.Localize(token);

        private static bool Matches(ItemDrop.ItemData item, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return false;

            // Prefab first: it is what the item entity reports and is unique
            // across clones. Shared data is only a fallback for entities whose
            // prefab link is missing.
            if (item.m_dropPrefab)
                return item.m_dropPrefab.name == prefabName;

            string shared = SharedName(prefabName);
            return !string.IsNullOrEmpty(shared) && item.m_shared.m_name == shared;
        }

        /// <summary>
        /// An item's shared data name, resolved from its prefab once.
        ///
        /// An empty result means the prefab does not exist, and is cached like any
        /// other answer — the condition is reported rather than swallowed, because
        /// a key that can never be satisfied is otherwise indistinguishable from
        /// one that simply has not been found yet. Before the item database is
        /// loaded nothing is cached.
        /// </summary>
        private static string SharedName(string prefabName)
        {
            // The cache can hold empty strings, so a missing prefab is warned about once per
            // session rather than every frame.
            if (SharedNames.TryGetValue(prefabName, out string? cached))
                return cached;

            // Returning without caching lets the lookup run again once the item database is
            // loaded.
            if (!ObjectDB.instance)
                return string.Empty;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop? drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            string name = drop ? drop!.m_itemData.m_shared.m_name : string.Empty;

            if (string.IsNullOrEmpty(name))
                Plugin.ModLogger.LogWarning($"Key item \"{prefabName}\" is not an item the game knows. Check the Key Item settings.");

            SharedNames[prefabName] = name;
            return name;
        }

        /// <summary>Rites switched on.</summary>
        internal static IEnumerable<WeatherKind> Enabled() => WeatherKinds.All.Where(PluginConfig.IsEnabled);

        /// <summary>
        /// Enabled rites with an item whose name the local player already knows,
        /// which Valheim tracks by item name in known materials.
        /// </summary>
        internal static IEnumerable<WeatherKind> Known() => Enabled().Where(IsKnown);

        internal static bool IsKnown(WeatherKind kind)
        {
            foreach (string item in Items(kind))
            {
                if (IsItemKnown(item))
                    return true;
            }

            return false;
        }

        internal static bool IsItemKnown(string prefabName)
        {
            Player player = Player.m_localPlayer;
            // With no local player, for example on a dedicated server, nothing counts as known.
            if (!player)
                return false;

            string token = SharedName(prefabName);
            return !string.IsNullOrEmpty(token) && player.IsMaterialKnown(token);
        }

    }
}
