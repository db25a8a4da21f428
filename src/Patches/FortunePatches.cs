/*
 * While the Fortune's Boon blessing is up for the local player, keeps one failing forge upgrade
 * from breaking its item and raises the bonus chance when picking. DoCrafting's Prefix stores the
 * pending upgrade in _upgrade. GetItemUpgradeChance's Postfix may then stash and disable the
 * material's break chance, and the AddItem Prefix lowers the level of the item handed back.
 * DoCrafting's Finalizer restores the break chance, reports the save and ends the blessing.
 * Because ForgeRoll, ForgeReturn and the Finalizer share _upgrade, they act only inside a
 * DoCrafting call whose Prefix set it.
 */
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class FortunePatches
    {
        private const string Feature = "Fortune's Boon Rite";

        /// <summary>
        /// Only the local player can be blessed here; a null or any other character gives false.
        /// </summary>
        private static bool Blessed(Character who)
            => !PatchGuard.IsDisabled(Feature)
                && who && who == Player.m_localPlayer
                && Blessings.IsActive(WeatherKind.FortunesBoon);

        private sealed class Upgrade
        {
            public Upgrade(ItemDrop.ItemData.SharedData material, string prefab, string name, int level)
            {
                Material = material;
                Prefab = prefab;
                Name = name;
                Level = level;
                // A value of -1 in BreakChance or SavedLevel means not yet recorded; the patches
                // check these to see which step has already run.
                BreakChance = -1f;
                SavedLevel = -1;
            }

            internal ItemDrop.ItemData.SharedData Material { get; }
            /// <summary>What the forge gives back if it saves the item.</summary>
            internal string Prefab { get; }
            internal string Name { get; }
            internal int Level { get; }
            internal float BreakChance { get; set; }
            internal int SavedLevel { get; set; }
        }

        private static Upgrade _upgrade;

        /// <summary>The material a forge is about to consume for an upgrade, if that is what it is doing.</summary>
        private static Upgrade AtForge(InventoryGui gui, Player player)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            ItemDrop.ItemData upgrading = gui.m_craftUpgradeItem;
            Recipe recipe = gui.m_craftRecipe;
            // Returns null unless the current station is an upgrader, an item to upgrade is
            // selected, and a recipe with a result item is selected.
            if (!station || !station.m_upgrader || upgrading == null || !recipe || !recipe.m_item) return null;

            foreach (Piece.Requirement rec in recipe.m_resources)
            {
                // The first requirement marked as the upgrader resource, and that has an item,
                // supplies the material whose break chance is at stake.
                if (rec.m_upgraderResource && rec.m_resItem)
                {
                    return new Upgrade(
                        rec.m_resItem.m_itemData.m_shared,
                        recipe.m_item.gameObject.name,
                        upgrading.m_shared.m_name,
                        upgrading.m_quality);
                }
            }
            return null;
        }

        private static void Saved(Upgrade upgrade)
        {
            try
            {
                string name = Localization.instance != null ? Localization.instance.Localize(upgrade.Name) : upgrade.Name;
                if (Player.m_localPlayer)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        string.Format(Constants.Messages.FortuneSavedItem, name));
                }
                // Saving an item uses up the blessing.
                Blessings.End(WeatherKind.FortunesBoon);
            }
            catch (System.Exception e) { PatchGuard.Fail(Feature, e); }
        }

        /// <summary>
        /// One forge transaction: remembers the upgrade while the blessing is up,
        /// and afterwards restores the material and reports a saved item.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Crafting
        {
            private static void Prefix(InventoryGui __instance, Player player)
            {
                // Cleared first so no earlier transaction's upgrade leaks into this one.
                _upgrade = null;
                if (!Blessed(player)) return;
                try
                {
                    _upgrade = AtForge(__instance, player);
                }
                catch (System.Exception e) { PatchGuard.Fail(Feature, e); }
            }

            private static System.Exception Finalizer(System.Exception __exception)
            {
                // Runs even when DoCrafting throws, so the shared item data never keeps the -1
                // break chance past this call.
                Upgrade upgrade = _upgrade;
                _upgrade = null;
                if (upgrade == null) return __exception;

                // The roll happened; the material is never left rated "sure".
                if (upgrade.BreakChance >= 0f) upgrade.Material.m_breakChance = upgrade.BreakChance;

                if (upgrade.SavedLevel >= 0) Saved(upgrade);
                return __exception;
            }
        }

        /// <summary>Keeps the material from breaking for the roll when the upgrade would fail.</summary>
        [HarmonyPatch(typeof(Player), "GetItemUpgradeChance")]
        private static class ForgeRoll
        {
            private static void Postfix(float __result)
            {
                Upgrade upgrade = _upgrade;
                // Acts only once per transaction: after the break chance is stashed, later calls
                // leave it alone.
                if (upgrade == null || upgrade.BreakChance >= 0f) return;

                try
                {
                    ItemDrop.ItemData.SharedData material = upgrade.Material;
                    // Applies only when the material's own upgrade chance is below the computed
                    // chance and its break chance covers the failure; for example, a computed
                    // chance of 0.7 with a break chance of 0.3 qualifies because 0.3 ≥ 1 − 0.7.
                    if (!(material.m_upgradeChance < __result && material.m_breakChance >= 1f - __result)) return;

                    upgrade.BreakChance = material.m_breakChance;
                    // The break chance stays at -1 for the rest of DoCrafting; the original value
                    // waits in BreakChance for the Finalizer.
                    material.m_breakChance = -1f;
                }
                catch (System.Exception e) { PatchGuard.Fail(Feature, e); }
            }
        }

        /// <summary>
        /// The saved item comes back some levels lower, but never below level 1
        /// (or its own level, if that is lower).
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new System.Type[]
        {
            typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string),
            typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)
        })]
        private static class ForgeReturn
        {
            private static void Prefix(string name, ref int quality)
            {
                Upgrade upgrade = _upgrade;
                // Runs only after ForgeRoll has disabled breaking, and only once per transaction.
                if (upgrade == null || upgrade.BreakChance < 0f || upgrade.SavedLevel >= 0) return;
                if (name != upgrade.Prefab) return;

                int drop = Mathf.Max(0, PluginConfig.ForgeBreakPenalty.Value);
                // A level 3 item comes back at level 2 with penalty 1 and at level 1 with penalty
                // 5; an item at level 0 stays at 0. A negative penalty counts as 0.
                quality = Mathf.Max(upgrade.Level - drop, Mathf.Min(upgrade.Level, 1));
                upgrade.SavedLevel = quality;
            }
        }

        /// <summary>Raises the chance of a bonus-level pick while the blessing is up.</summary>
        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class Picking
        {
            private static void Prefix(Pickable __instance, Humanoid character, out float __state)
            {
                __state = -1f;
                if (!Blessed(character)) return;
                // __state keeps the original chance, or -1 when nothing was changed, so the
                // Finalizer can restore it even if Interact throws.
                __state = __instance.m_maxLevelBonusChance;
                __instance.m_maxLevelBonusChance = FortuneLuck.Raised(__state);
            }

            private static System.Exception Finalizer(System.Exception __exception, Pickable __instance, float __state)
            {
                if (__state >= 0f && __instance) __instance.m_maxLevelBonusChance = __state;
                return __exception;
            }
        }
    }
}
