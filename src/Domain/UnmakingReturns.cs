using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// What unmaking a piece of gear gives back: a share of the materials its recipe calls for.
/// </summary>
internal static class UnmakingReturns
{
    private const int MaxLevel = 4;

    /// <summary>One material and how many of it come back.</summary>
    internal readonly struct Return(ItemDrop item, int amount)
    {
        internal ItemDrop Item { get; } = item;
        internal int Amount { get; } = amount;
    }

    /// <summary>The kinds of item that count as gear.</summary>
    private static readonly HashSet<ItemDrop.ItemData.ItemType> Gear =
    [
        ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
        ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Bow,
        ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Hands, ItemDrop.ItemData.ItemType.Shoulder,
        ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch,
        ItemDrop.ItemData.ItemType.Trinket, ItemDrop.ItemData.ItemType.AttachOnly,
    ];

    /// <summary>Whether the item is gear with a recipe that has materials.</summary>
    internal static bool Unmakes(ItemDrop.ItemData item) => RecipeOf(item) != null;

    /// <summary>Fills <paramref name="into"/> (cleared first) with what <paramref name="item"/> gives back at the
    /// configured share. False when the item can't be unmade.</summary>
    internal static bool Returns(ItemDrop.ItemData item, List<Return> into)
    {
        into.Clear();
        var recipe = RecipeOf(item);
        if (!recipe) return false;
        var share = UnityEngine.Mathf.Clamp01(PluginConfig.UnmakingReturn.Value);
        // Quality below one is treated as one.
        var quality = UnityEngine.Mathf.Max(item.m_quality, 1);
        var upgrades = PluginConfig.UnmakingUpgradeMaterials.IsOn();
        foreach (var requirement in recipe.m_resources)
        {
            if (!requirement.m_resItem) continue;
            // Upgrade-only materials come back only when the config asks for them.
            if (requirement.m_upgraderResource && !upgrades) continue;
            // Base materials count every level up to the item's quality (at most MaxLevel); upgrade-only ones from
            // level 5 on.
            var first = requirement.m_upgraderResource ? 5 : 1;
            // E.g. at quality 6, base materials count levels 1 to 4 and upgrade-only ones levels 5
            // and 6.
            var last = requirement.m_upgraderResource ? quality : UnityEngine.Mathf.Min(quality, MaxLevel);
            var called = 0;
            for (var level = first; level <= last; level++) called += requirement.GetAmount(level);
            if (called <= 0) continue;
            // Scaled by the share and the stack, never less than one.
            var amount = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.FloorToInt(called * share * item.m_stack));
            var already = into.FindIndex(r => r.Item == requirement.m_resItem);
            // A material listed more than once in the recipe is merged into one entry.
            if (already >= 0) into[already] = new Return(requirement.m_resItem, into[already].Amount + amount);
            else into.Add(new Return(requirement.m_resItem, amount));
        }
        return true;
    }

    private static int _recipeCount = -1;
    private static readonly Dictionary<string, Recipe> Recipes = [];

    /// <summary>The recipe the gear is crafted by, asked of <c>ObjectDB</c> and cached by item name. A different
    /// ObjectDB or a changed recipe count starts the cache afresh.</summary>
    private static Recipe RecipeOf(ItemDrop.ItemData item)
    {
        // Only single-stack gear is considered, so m_stack is normally 1 in Returns.
        if (!Gear.Contains(item.m_shared.m_itemType) || item.m_shared.m_maxStackSize != 1) return null;
        var db = ObjectDB.instance;
        if (!db) return null;
        // A new ObjectDB instance or a different recipe count clears the cache, so entries from an
        // earlier world or mod load aren't reused.
        if (db != _db || db.m_recipes.Count != _recipeCount)
        {
            _db = db;
            _recipeCount = db.m_recipes.Count;
            Recipes.Clear();
        }
        if (Recipes.TryGetValue(item.m_shared.m_name, out var cached)) return cached;
        var recipe = db.GetRecipe(item);
        // A recipe without materials is cached as null, so the item reads as not unmakeable.
        if (!recipe || !(recipe.m_resources?.Length > 0)) recipe = null;
        Recipes[item.m_shared.m_name] = recipe;
        return recipe;
    }

    private static ObjectDB _db;
}
