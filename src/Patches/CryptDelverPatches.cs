/*
 * Adds extra loot to a dungeon chest the first time a local player with the Crypt Delver blessing
 * opens it, then plays sparkles and sounds over it. While Container.AddDefaultItems runs, the
 * chest is held in _filling, so the GetDropListItems postfix can store in the chest's ZDO how many
 * items its default loot rolled. When an open is granted, Delve reads that count and asks
 * CryptLoot.Extra how many more items to add. It rolls them from a copy of the chest's table and
 * marks the chest so it is delved only once.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class CryptDelverPatches
    {
        private const string Feature = "Crypt Delver Rite";
        /// <summary>
        /// Chests at or below this y position are not treated as dungeon chests.
        /// </summary>
        private const float InteriorHeight = 3000f;

        /// <summary>
        /// ZDO keys: Delved marks a chest that already got its extra loot, and Rolled holds how
        /// many items its default loot produced.
        /// </summary>
        private static readonly int Delved = "TempestRite_Delved".GetStableHashCode();
        private static readonly int Rolled = "TempestRite_Rolled".GetStableHashCode();

        /// <summary>The chest whose contents are being rolled right now, if any.</summary>
        private static Container _filling;

        private const string SparklePrefab = "vfx_lootspawn";
        private const string CoinsPrefab = "sfx_coins_placed";
        private const string ChimePrefab = "sfx_secretfound";
        private const float SparkleHeight = 0.6f;       // just above the lid
        private const float SmallSparkle = 1.2f;
        private const float BigSparkle = 2.2f;
        private const int RingCount = 5;                // sparkles standing around the chest
        private const float RingSpread = 0.7f;
        private const float RingScale = 0.9f;
        private const float EffectSeconds = 6f;

        /// <summary>
        /// A container is a dungeon chest when it has default loot, sits above the
        /// interior height and was not placed by a player.
        /// </summary>
        private static bool IsDungeonChest(Container chest)
        {
            if (!chest.m_nview || chest.m_nview.GetZDO() == null) return false;
            if (chest.m_defaultItems?.m_drops == null || chest.m_defaultItems.m_drops.Count == 0) return false;
            if (chest.transform.position.y <= InteriorHeight) return false;
            // A chest with no Piece counts; one with a Piece counts only if a player did not place
            // it.
            return !chest.m_piece || !chest.m_piece.IsPlacedByPlayer();
        }

        /// <summary>Remembers which chest is rolling its default loot.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
        private static class Filling
        {
            private static void Prefix(Container __instance)
                => _filling = __instance;

            /// <summary>
            /// Clears the chest even when AddDefaultItems throws, so no later roll of another table
            /// is credited to this chest.
            /// </summary>
            private static System.Exception Finalizer(System.Exception __exception)
            {
                _filling = null;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropListItems))]
        private static class Rolling
        {
            private static void Postfix(DropTable __instance, List<ItemDrop.ItemData> __result)
            {
                Container chest = _filling;
                // Outside AddDefaultItems _filling is null, and any table other than the chest's
                // own default one, such as the copy Delve rolls, fails the reference check.
                if (chest == null || !ReferenceEquals(__instance, chest.m_defaultItems)) return;
                if (PatchGuard.IsDisabled(Feature)) return;

                try
                {
                    if (IsDungeonChest(chest)) chest.m_nview.GetZDO().Set(Rolled, __result.Count);
                }
                catch (System.Exception e) { PatchGuard.Fail(Feature, e); }
            }
        }

        /// <summary>Adds the extra loot when a chest is opened.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
        private static class Opening
        {
            private static void Prefix(Container __instance, bool granted)
            {
                if (!granted || PatchGuard.IsDisabled(Feature)) return;
                try { Delve(__instance); }
                catch (System.Exception e) { PatchGuard.Fail(Feature, e); }
            }
        }

        private static void Delve(Container chest)
        {
            // Only the client that owns the chest's network view adds loot.
            if (!Player.m_localPlayer || !Blessings.IsActive(WeatherKind.CryptDelver)) return;
            if (!IsDungeonChest(chest) || !chest.m_nview.IsOwner()) return;

            ZDO zdo = chest.m_nview.GetZDO();
            // The flag is set before any loot is added, so even if something later in this method
            // throws, the chest stays delved and never pays out twice.
            if (zdo.GetBool(Delved)) return; // already delved this chest
            zdo.Set(Delved, true);

            Inventory inventory = chest.GetInventory();
            int rolled = zdo.GetInt(Rolled, -1);
            // When no count was stored, the default of -1 falls back to the number of items now in
            // the chest.
            if (rolled < 0) rolled = inventory.NrOfItems(); // roll was not recorded

            int extra = CryptLoot.Extra(
                rolled,
                PluginConfig.LootMultiplier.Value,
                PluginConfig.OneExtraChance.Value,
                PluginConfig.TwoExtraChance.Value,
                Random.value);
            if (extra <= 0) return;

            // A copy of the chest's loot table rolls exactly the extra items.
            DropTable bonus = chest.m_defaultItems.Clone();
            // Setting min and max to extra, chance to 1 and oneOfEach to false makes the copy roll
            // exactly extra items, with repeats allowed.
            bonus.m_dropMin = bonus.m_dropMax = extra;
            bonus.m_dropChance = 1f;
            bonus.m_oneOfEach = false;

            // Loot from a chest whose ZDO is marked cheated is marked cheated too, unless cheat
            // checks are bypassed.
            bool cheated = CheatUtils.IsCheated(zdo) && !PlayerProfile.s_bypassCheatChecks;
            // Iterates a copy of the rolled list; any item that does not fit in the chest is
            // dropped one unit above it.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bonus.GetDropListItems()))
            {
                if (cheated) item.m_cheated = true;
                if (!inventory.AddItem(item))
                {
                    ItemDrop.DropItem(item, item.m_stack, chest.transform.position + Vector3.up, Quaternion.identity);
                }
            }

            PlayerMessages.TopLeft(Constants.Messages.CryptDelverFound);
            Celebrate(chest, extra);
        }

        /// <summary>
        /// Sparkles and sounds over the chest; when two or more items were added,
        /// a bigger sparkle, a ring of smaller ones around it and a chime.
        /// </summary>
        private static void Celebrate(Container chest, int extra)
        {
            if (!ZNetScene.instance) return;

            Vector3 at = chest.transform.position + Vector3.up * SparkleHeight;
            // Two or more extra items get the bigger show; a single item gets one small sparkle
            // and the coin sound.
            bool delve = extra >= 2;

            Show(SparklePrefab, at, Quaternion.identity, delve ? BigSparkle : SmallSparkle);
            if (delve)
            {
                for (int i = 0; i < RingCount; i++)
                {
                    // Five slots sit 72 degrees apart, each nudged by up to half a slot: slot 2
                    // with a random value of 0.4 lands at 2.2 × 72 = 158.4 degrees.
                    float angle = (i + Random.value * 0.5f) * Mathf.PI * 2f / RingCount;
                    Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Show(SparklePrefab, at + outward * RingSpread, Quaternion.LookRotation(outward), RingScale);
                }
            }

            Show(CoinsPrefab, at, Quaternion.identity, 1f);
            if (delve) Show(ChimePrefab, at, Quaternion.identity, 1f);
        }

        private static void Show(string name, Vector3 at, Quaternion rotation, float scale)
        {
            GameObject vanilla = ZNetScene.instance.GetPrefab(name);
            // A missing prefab, or one that carries a ZNetView, is skipped with a warning instead
            // of being instantiated.
            if (!vanilla || vanilla.GetComponent<ZNetView>())
            {
                Plugin.ModLogger.LogWarning(name + " not found: the Crypt Delver Rite plays without it.");
                return;
            }

            GameObject effect = Object.Instantiate(vanilla, at, rotation);
            if (!Mathf.Approximately(scale, 1f))
            {
                // particles follow the scaled transform hierarchy
                effect.transform.localScale = vanilla.transform.localScale * scale;
                // Hierarchy scaling mode makes every particle system under the effect follow the
                // scaled transform; the effect then destroys itself after six seconds.
                foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particles.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
            Object.Destroy(effect, EffectSeconds);
        }
    }
}
