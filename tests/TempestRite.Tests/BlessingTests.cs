/*
 * Runs each rite blessing against one shared game host and checks the game state that blessing
 * changes. Every test blesses through BlessingWorld.Bless and drives time with Host.Run frames,
 * BlessingWorld.Pass seconds or FrameLoop.Step. It then asserts on components, ZDO entries, custom
 * data and the messages that Shown(mark) returns since Mark. All tests share one host player and
 * world. Each one ends in a finally block that calls RiteWorld.EndAll and removes what it spawned,
 * so no blessing or object carries into the next test.
 */
using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Domain;
using UnityEngine;
using Xunit;

namespace TempestRite.Tests
{
    /// <summary>
    /// xUnit runs the classes of this named collection one at a time against a single Game fixture,
    /// passed in through the primary constructor. The host, player and scene therefore persist from
    /// test to test.
    /// </summary>
    [Collection(nameof(Game))]
    public sealed class BlessingTests(Game game)
    {
        /// <summary>
        /// Integer key of the per-character ZDO entry the tests read to see whether a blessing is
        /// recorded: zero means none, anything else means one is held. The Luminary test writes the
        /// same entry by its string name and expects the same effect.
        /// </summary>
        private static readonly int BlessedKey = "TempestRite_Blessed".GetStableHashCode();
        /// <summary>
        /// ZDO bool that the first test expects to stay false after a single blessing.
        /// </summary>
        private static readonly int FullKey = "TempestRite_Full".GetStableHashCode();

        /// <summary>
        /// Shortens Glacial Satiety to half a minute so its end can be watched. A rite out of range
        /// gives nothing. A rite in range records the blessing in three places. Loading another
        /// character hides it and reloading brings it back. After 31 seconds every trace is gone
        /// and a message is shown.
        /// </summary>
        [Fact]
        public void ARiteBlessesThePlayerInRangeWhoKeepsItThroughALoadUntilItRunsOut()
        {
            Player player = game.Host.Player;
            ZDO zdo = player.m_nview.GetZDO();
            // This config entry is shared by every test, so its old value is kept and put back in
            // finally; otherwise later tests would inherit the 30-second blessing.
            var minutes = LanleRel.TempestRite.Settings.PluginConfig.For(WeatherKind.GlacialSatiety).Minutes;
            float was = minutes.Value;
            Player other = null;
            try
            {
                // 0.5 minutes is 30 seconds, so the 31-second Pass below runs one second past the
                // end.
                minutes.Value = 0.5f;
                // Only messages shown after this mark count, so messages left by earlier tests
                // cannot satisfy the checks.
                int mark = BlessingWorld.Mark();
                // Out of range: the thunder strikes 30 m away.
                RiteWorld.Perform(game, WeatherKind.GlacialSatiety, player.transform.position + new Vector3(30f, 0f, 0f));
                // A strike 30 m away must leave no trace: not active, the ZDO entry still 0, and
                // only a message about the distance.
                Assert.False(Blessings.IsActive(WeatherKind.GlacialSatiety));
                Assert.Equal(0, zdo.GetInt(BlessedKey));
                Assert.Contains(BlessingWorld.Shown(mark), text => text.Contains("too far from the obliterator"));

                // Once blessed, the state is kept both in the ZDO entry and in the player's custom
                // data, and the custom data is what survives the reload below.
                BlessingWorld.Bless(game, WeatherKind.GlacialSatiety);
                Assert.True(Blessings.IsActive(WeatherKind.GlacialSatiety));
                Assert.NotEqual(0, zdo.GetInt(BlessedKey));
                Assert.False(zdo.GetBool(FullKey));
                // The saved record starts with the kind's integer value and a comma; the rest of
                // the record is not checked here.
                Assert.StartsWith((int)WeatherKind.GlacialSatiety + ",", player.m_customData["TempestRite_Blessings"]);
                // The strike stays visible as a light whose object name starts with lightningAOE
                // but has no Aoe component, so the shown thunder carries no area damage component.
                Assert.Contains(Object.FindObjectsByType<Light>(FindObjectsSortMode.None), strike => strike.gameObject.name.StartsWith("lightningAOE") && !strike.GetComponent<Aoe>());

                // Another character is loaded, then this one again: the saved blessing comes back.
                other = BlessingWorld.Spawn(game, new Vector3(500f, 0f, 0f));
                Assert.False(Blessings.IsActive(WeatherKind.GlacialSatiety));
                BlessingWorld.Despawn(game, other);
                Assert.True(Blessings.IsActive(WeatherKind.GlacialSatiety));

                // 31 seconds outlasts the 30-second blessing, so it must have run out, clearing
                // the ZDO entry and the custom-data key and telling the player.
                BlessingWorld.Pass(31f);
                Assert.False(Blessings.IsActive(WeatherKind.GlacialSatiety));
                Assert.Equal(0, zdo.GetInt(BlessedKey));
                Assert.False(player.m_customData.ContainsKey("TempestRite_Blessings"));
                Assert.Contains(BlessingWorld.Shown(mark), text => text.Contains("no longer blesses you"));
            }
            finally
            {
                // The Unity truth test is false for null and for a destroyed object, so the second
                // despawn runs only if that character still exists.
                minutes.Value = was;
                if (other) BlessingWorld.Despawn(game, other);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Kills a separately spawned character under Grave-Bind. Death keeps its 20 woodcutting
        /// levels, ends its blessings and binds only its own tombstone. A new character made from
        /// the dead one's custom data loots the grave and gets its gear equipped again. Within six
        /// seconds the grave and its beam are gone.
        /// </summary>
        [Fact]
        public void GraveBindKeepsTheSkillsAndBindsTheGraveWhoseLootPutsTheGearBackAndDeathEndsTheBlessings()
        {
            Player dying = null, risen = null;
            try
            {
                dying = BlessingWorld.Spawn(game, new Vector3(600f, 0f, 0f));
                BlessingWorld.Bless(game, WeatherKind.GraveBind);
                Skills skills = dying.GetComponent<Skills>();
                // The level raised here must be unchanged after death, and the equipped bronze axe
                // is what the loot must put back on.
                skills.RaiseSkill(Skills.SkillType.WoodCutting, 20f);
                dying.GetInventory().AddItem(RiteWorld.Item(game, "AxeBronze"), 1);
                dying.EquipItem(dying.GetInventory().GetAllItems().Last());
                int mark = BlessingWorld.Mark();

                // 1000 blunt is far above a fresh character's health, so the hit is fatal; one
                // frame lets the death play out.
                dying.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
                game.Host.Run(1);
                Assert.True(dying.IsDead());
                Assert.Equal(20f, skills.GetSkill(Skills.SkillType.WoodCutting).m_level);
                Assert.False(Blessings.IsActive(WeatherKind.GraveBind));
                Assert.Equal(0, dying.m_nview.GetZDO().GetInt(BlessedKey));
                Assert.Contains("Your blessings ended with your death.", BlessingWorld.Shown(mark));
                // Single fails if no tombstone, or more than one, carries this character's ID as
                // owner, so this line also proves only one grave was made.
                TombStone grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                    .Single(stone => stone.m_nview.GetZDO().GetLong(ZDOVars.s_owner) == dying.GetPlayerID());
                Assert.Contains("Bound by the Grave-Bind Rite", grave.GetHoverText());
                Assert.True(GameObject.Find("TempestRite_GraveBeam"));

                // The game puts the character up again, and it loots its grave.
                ZNetScene.instance.Destroy(dying.gameObject);
                risen = BlessingWorld.Spawn(game, grave.transform.position, dying.m_customData);
                Assert.True(GameObject.Find("TempestRite_GraveBeam"));
                grave.Interact(risen, false, false);
                // After looting, the inventory holds exactly one item, the axe, and it must be
                // equipped, not merely carried.
                Assert.True(risen.IsItemEquiped(risen.GetInventory().GetAllItems().Single()));
                Assert.Contains("Your gear is back on.", BlessingWorld.Shown(mark));
                BlessingWorld.Pass(6f);
                // Six seconds after the loot, Unity's truth test reports the grave destroyed.
                Assert.False(grave);
                Assert.False(GameObject.Find("TempestRite_GraveBeam"));
            }
            finally
            {
                // On the normal path the body is already destroyed, so this line acts only when
                // the test failed before that step.
                if (dying) ZNetScene.instance.Destroy(dying.gameObject);
                BlessingWorld.Despawn(game, risen);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Gives the cooked meat known numbers. At 80 seconds into a 100-second burn the food gives
        /// 60 percent. Glacial Satiety raises both its health and stamina shares to 75 percent.
        /// </summary>
        [Fact]
        public void GlacialSatietyHoldsAFadingFoodAtTheFloor()
        {
            Player player = game.Host.Player;
            // These values sit on the prefab's shared data, so the copy added below carries 40
            // health, 20 stamina and a 100-second burn.
            ItemDrop.ItemData.SharedData meat = RiteWorld.Item(game, "SerpentMeatCooked").GetComponent<ItemDrop>().m_itemData.m_shared;
            meat.m_food = 40f;
            meat.m_foodStamina = 20f;
            meat.m_foodBurnTime = 100f;
            try
            {
                player.GetInventory().AddItem(RiteWorld.Item(game, "SerpentMeatCooked"), 1);
                Assert.True(player.ConsumeItem(player.GetInventory(), player.GetInventory().GetAllItems().Last()));
                BlessingWorld.Pass(80f);
                player.GetTotalFoodValue(out float hp, out float stamina, out _);
                // Unblessed: 25 base health plus 40 × 0.6 = 49, within half a point.
                Assert.Equal(25f + 40f * 0.6f, hp, 0.5f);

                BlessingWorld.Bless(game, WeatherKind.GlacialSatiety);
                player.GetTotalFoodValue(out hp, out stamina, out _);
                // Blessed at the same moment: 25 + 40 × 0.75 = 55 health, and 50 + 20 × 0.75 = 65
                // stamina below. Both are checked to a hundredth with no frame run, so the floor
                // applies at once.
                Assert.Equal(25f + 40f * 0.75f, hp, 0.01f);
                Assert.Equal(50f + 20f * 0.75f, stamina, 0.01f);
            }
            finally
            {
                // Empties the eaten foods so the meat's bonus does not shift later tests' health
                // and stamina numbers.
                player.m_foods.Clear();
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// A dungeon chest opened under Crypt Delver gains extra loot once: its 2 coins become 3 to
        /// 5 on the first open, and a second open leaves the count as it was.
        /// </summary>
        [Fact]
        public void CryptDelverFillsADungeonChestWithMoreTheFirstTimeItOpens()
        {
            GameObject coins = RiteWorld.Item(game, "Coins");
            GameObject prefab = ZNetScene.instance.GetPrefab("TreasureChest_forestcrypt");
            // When the scene has no such prefab, one is built whose loot is exactly 2 coins, since
            // its minimum and maximum drop counts are both 2, which the first check relies on.
            if (!prefab)
            {
                prefab = game.Host.Prefab("TreasureChest_forestcrypt", typeof(ZNetView), typeof(Container));
                DropTable loot = prefab.GetComponent<Container>().m_defaultItems;
                loot.m_drops.Add(new DropTable.DropData { m_item = coins });
                loot.m_dropMin = loot.m_dropMax = 2;
            }
            GameObject made = null;
            try
            {
                BlessingWorld.Bless(game, WeatherKind.CryptDelver);
                made = Object.Instantiate(prefab, new Vector3(0f, 3500f, 0f), Quaternion.identity);
                Container chest = made.GetComponent<Container>();
                // The chest holds its default loot as soon as it is made, before any open.
                Assert.Equal(2, chest.GetInventory().CountItems("$item_coins"));
                int mark = BlessingWorld.Mark();

                // Calls the open answer directly with a granted result, as if the owner had let
                // the player in; the extra fill happens here.
                chest.RPC_OpenResponse(0L, true);
                int delved = chest.GetInventory().CountItems("$item_coins");
                // Going from 2 to between 3 and 5 means the fill added at least one coin and at
                // most three.
                Assert.InRange(delved, 3, 5);
                Assert.Contains("The Crypt Delver Rite filled this chest with more.", BlessingWorld.Shown(mark));
                // Closes the chest view so the next answer is a fresh open.
                InventoryGui.instance.Hide();
                chest.RPC_OpenResponse(0L, true);
                // An unchanged count shows the extra fill is given only on the first open.
                Assert.Equal(delved, chest.GetInventory().CountItems("$item_coins"));
            }
            finally
            {
                InventoryGui.instance.Hide();
                if (made) ZNetScene.instance.Destroy(made);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Swings a knife that wears 10 per use. Carapace Temper returns part of that wear on the
        /// next frame and reports the longer life in the tooltip.
        /// </summary>
        [Fact]
        public void CarapaceTemperGivesBackPartOfTheWearOfWornGearAndTellsItInTheTooltip()
        {
            Player player = game.Host.Player;
            // The last argument is the wear one use takes, as the fall from 100 to 90 after one
            // swing shows.
            ItemDrop.ItemData knife = BlessingWorld.Wield(game, player, "KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 10f);
            try
            {
                BlessingWorld.Bless(game, WeatherKind.CarapaceTemper);
                // Presses attack once with no movement, so the knife takes its wear at once.
                player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
                // Right after the swing the full 10 is gone; the give-back only comes with the
                // next frame.
                Assert.Equal(90f, knife.m_durability);
                game.Host.Run(1);
                // The wear is divided by 1.75: 100 − 10 / 1.75 ≈ 94.29.
                Assert.Equal(100f - 10f / 1.75f, knife.m_durability, 0.01f);
                // The tooltip scales both values by 1.75: 94.29 × 1.75 = 165 out of 100 × 1.75 =
                // 175, shown as lasting 75 percent longer.
                Assert.Contains("\nTempered: lasts 75% longer (165/175)", knife.GetTooltip());
            }
            finally
            {
                BlessingWorld.Drop(player, knife);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Hits the middle part of a three-part tin vein under Vein Shatter. The hit spreads to
        /// both neighbours, and a second hit breaks the worn vein whole. The pickaxe pays 5 per
        /// piece, including pieces a server reports afterward.
        /// </summary>
        [Fact]
        public void VeinShatterSpreadsAPickaxeHitAndBreaksAWornDownVeinWhole()
        {
            Player player = game.Host.Player;
            ItemDrop.ItemData pickaxe = BlessingWorld.Wield(game, player, "PickaxeAntler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 5f);
            GameObject prefab = ZNetScene.instance.GetPrefab("MineRock_Tin");
            // When the scene has no vein prefab, one is built with 50 health per part and three
            // box-collider parts 1 m apart, so part 1 lies between two neighbours.
            if (!prefab)
            {
                prefab = game.Host.Prefab("MineRock_Tin", typeof(ZNetView), typeof(MineRock5));
                MineRock5 vein = prefab.GetComponent<MineRock5>();
                vein.m_health = 50f;
                vein.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = RiteWorld.Item(game, "TinOre") });
                for (int i = 0; i < 3; i++)
                {
                    var part = new GameObject("part" + i);
                    part.transform.SetParent(prefab.transform, false);
                    part.transform.localPosition = new Vector3(i, 0f, 0f);
                    part.AddComponent<BoxCollider>();
                }
            }
            // 12 m in front of the player; the hits are sent to the rock directly, so reach plays
            // no part.
            Vector3 at = player.transform.position + new Vector3(0f, 0f, 12f);
            GameObject made = Object.Instantiate(prefab, at, Quaternion.identity);
            MineRock5 rock = made.GetComponent<MineRock5>();
            try
            {
                BlessingWorld.Bless(game, WeatherKind.VeinShatter);
                // 40 damage leaves the struck part at 50 − 40 = 10 and each neighbour at 50 − 12 =
                // 38, a spread of 12 / 40 = 30 percent. The pickaxe keeps 100 because Strike calls
                // Damage directly and no swing happens.
                Strike(rock, player, 40f);
                Assert.Equal(new[] { 50f - 12f, 10f, 50f - 12f }, rock.m_hitAreas.Select(area => area.m_health));
                Assert.Equal(100f, pickaxe.m_durability);

                // The second 40 is more than the middle part's 10 left, and the whole rock is
                // destroyed at once although its neighbours still held 38.
                Strike(rock, player, 40f);
                Assert.False(rock);
                // 10 of wear is twice the 5 given to Wield.
                Assert.Equal(90f, pickaxe.m_durability);

                // A server that saw this player shatter a vein sends the pieces to charge.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, "TempestRite_VeinWear", 3);
                Assert.Equal(75f, pickaxe.m_durability);
            }
            finally
            {
                if (made) ZNetScene.instance.Destroy(made);
                // Sweeps up the ore dropped within 10 m of the vein.
                BlessingWorld.Sweep(at, 10f);
                BlessingWorld.Drop(player, pickaxe);
                RiteWorld.EndAll(game);
            }
        }

        // The player's pickaxe lands on the middle part of a rock.
        private static void Strike(MineRock5 rock, Player player, float damage)
        {
            // Aiming at part 1's collider and the centre of its bounds makes the rock take this as
            // a hit on the middle part.
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_pickaxe = damage }, m_hitCollider = rock.m_hitAreas[1].m_collider };
            hit.m_point = hit.m_hitCollider.bounds.center;
            // Setting the player as attacker makes the blow count as the player's pickaxe hit.
            hit.SetAttacker(player);
            rock.Damage(hit);
        }

        /// <summary>
        /// Fortune's Boon doubles the crafting bonus chance, and a bush with a 50 percent bonus
        /// chance gives a quality 2 berry. A forge upgrade with an 80 percent break chance keeps
        /// the sword. That spends the blessing, and the crafting chance returns one frame later.
        /// </summary>
        [Fact]
        public void FortunesBoonRaisesTheCraftingAndPickingLuckAndOnceSavesAForgeUpgradeFromBreaking()
        {
            Player player = game.Host.Player;
            InventoryGui gui = InventoryGui.instance;
            // Kept to check both the doubling and the return to this value at the end.
            float luck = gui.m_craftBonusChance;
            ItemDrop.ItemData sword = BlessingWorld.Wield(game, player, "SwordBlackmetal", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1f);
            sword.m_quality = 3;
            ItemDrop shard = RiteWorld.Item(game, "ShardOfPotential").GetComponent<ItemDrop>();
            // Shared data of the shard prefab that the recipe names as its upgrade resource: a 30
            // percent upgrade chance and an 80 percent break chance.
            shard.m_itemData.m_shared.m_upgradeChance = 0.3f;
            shard.m_itemData.m_shared.m_breakChance = 0.8f;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = RiteWorld.Item(game, "SwordBlackmetal").GetComponent<ItemDrop>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = shard, m_upgraderResource = true } };
            // A bare station marked as an upgrader, where the recipe is crafted.
            var forge = new GameObject("forge_potential").AddComponent<CraftingStation>();
            forge.m_upgrader = true;
            Vector3 bush = player.transform.position + new Vector3(0f, 0f, -6f);
            var pickable = new GameObject("RaspberryBush", typeof(ZNetView)).AddComponent<Pickable>();
            pickable.transform.position = bush;
            pickable.m_itemPrefab = RiteWorld.Item(game, "Raspberry");
            pickable.m_maxLevelBonusChance = 0.5f;
            try
            {
                BlessingWorld.Bless(game, WeatherKind.FortunesBoon);
                Assert.Equal(luck * 2f, gui.m_craftBonusChance, 0.0001f);
                Assert.True(pickable.Interact(player, false, false));
                // The bush's own field still reads 0.5 after picking, so the higher luck is
                // applied without writing it. Yet the one drop within 1 m of the bush comes out at
                // quality 2.
                Assert.Equal(0.5f, pickable.m_maxLevelBonusChance);
                Assert.Equal(2, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Single(drop => Vector3.Distance(drop.transform.position, bush) < 1f).m_itemData.m_quality);

                int mark = BlessingWorld.Mark();
                // Sets the GUI state that DoCrafting reads: the station, the recipe and the item
                // to upgrade.
                player.SetCraftingStation(forge);
                gui.m_craftRecipe = recipe;
                gui.m_craftUpgradeItem = sword;
                gui.DoCrafting(player);
                // Exactly one black-metal sword remains, at quality 2 where it was 3, so the item
                // was not lost.
                Assert.Equal(2, player.GetInventory().GetAllItems().Single(item => item.m_shared.m_name == "$item_swordblackmetal").m_quality);
                Assert.Equal(0.8f, shard.m_itemData.m_shared.m_breakChance);
                Assert.Contains(BlessingWorld.Shown(mark), text => text.StartsWith("Fortune's Boon saved your"));
                // One saved upgrade uses the blessing up, and the crafting chance only returns
                // after the next frame.
                Assert.False(Blessings.IsActive(WeatherKind.FortunesBoon));
                game.Host.Run(1);
                Assert.Equal(luck, gui.m_craftBonusChance);
            }
            finally
            {
                // Clears the GUI fields and the station so a later DoCrafting cannot reuse this
                // recipe and sword.
                gui.m_craftRecipe = null;
                gui.m_craftUpgradeItem = null;
                player.SetCraftingStation(null);
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(item => item.m_shared.m_name == "$item_swordblackmetal").ToList())
                    BlessingWorld.Drop(player, item);
                Object.Destroy(forge.gameObject);
                ZNetScene.instance.Destroy(pickable.gameObject);
                BlessingWorld.Sweep(bush, 2f);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Forces rain until the player is wet. Under Tundra Shroud the wet effect's time runs 11
        /// times as fast, and snow makes the world cold without giving the player the cold effect.
        /// </summary>
        [Fact]
        public void TundraShroudKeepsTheRainAndColdOffAndDriesFaster()
        {
            Player player = game.Host.Player;
            SEMan seman = player.GetSEMan();
            // Status effects are looked up by the stable hash of their names.
            int wet = "Wet".GetStableHashCode(), cold = "Cold".GetStableHashCode();
            try
            {
                EnvMan.instance.m_debugEnv = "Rain";
                // Two frames of forced rain give the player the wet effect before the blessing
                // starts.
                game.Host.Run(2);
                Assert.True(seman.HaveStatusEffect(wet));
                BlessingWorld.Bless(game, WeatherKind.TundraShroud);
                float before = seman.GetStatusEffect(wet).m_time;
                BlessingWorld.Pass(2f);
                // The wet effect's time grows by 2 × 11 = 22 in 2 seconds, within a tenth, so the
                // player dries 11 times as fast.
                Assert.Equal(before + 2f * 11f, seman.GetStatusEffect(wet).m_time, 0.1f);

                EnvMan.instance.m_debugEnv = "Snow";
                game.Host.Run(2);
                // The world must read cold for the absent cold effect to show anything.
                Assert.True(EnvMan.s_isCold);
                Assert.False(seman.HaveStatusEffect(cold));
            }
            finally
            {
                EnvMan.instance.m_debugEnv = "";
                game.Host.Run(1);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Luminary lights both the host and another player whose ZDO carries the same blessing
        /// value. The host's light goes out a second after the blessing ends.
        /// </summary>
        [Fact]
        public void LuminaryLightsEveryBlessedPlayerAndGoesOutWhenTheBlessingEnds()
        {
            Player player = game.Host.Player;
            // A bare second player 40 m away, with a network view so it has a ZDO to write to.
            var other = new GameObject("OtherPlayer");
            other.AddComponent<ZNetView>();
            Player them = other.AddComponent<Player>();
            them.transform.position = player.transform.position + new Vector3(40f, 0f, 0f);
            try
            {
                BlessingWorld.Bless(game, WeatherKind.Luminary);
                // The other player's own client writes their blessing on their character.
                them.m_nview.GetZDO().Set("TempestRite_Blessed", player.m_nview.GetZDO().GetInt(BlessedKey));
                BlessingWorld.Pass(1f);
                // The light hangs below a child named TempestRite_Luminary; for the other player
                // only that child is checked.
                Assert.True(player.transform.Find("TempestRite_Luminary").GetComponentInChildren<Light>());
                Assert.True(them.transform.Find("TempestRite_Luminary"));

                // Ending the blessing inside the test leaves nothing for the finally's EndAll; the
                // extra second lets the light be removed.
                RiteWorld.EndAll(game);
                BlessingWorld.Pass(1f);
                Assert.False(player.transform.Find("TempestRite_Luminary"));
            }
            finally
            {
                ZNetScene.instance.Destroy(other);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Places an item 6 m from the player, beyond pickup reach, and checks it lies still for 10
        /// frames. Under Abyssal Draw, 30 frames then bring it within pickup range of a point 1 m
        /// above the player's feet.
        /// </summary>
        [Fact]
        public void AbyssalDrawPullsAnItemBeyondThePickupReachToThePlayer()
        {
            Player player = game.Host.Player;
            // An item as it lies in the world: a body with a collider, on the item layer.
            GameObject prefab = RiteWorld.Item(game, "AmberPearl");
            // Body and collider are added only where absent, so a later run does not stack
            // components on the shared prefab.
            if (!prefab.GetComponent<Rigidbody>()) prefab.AddComponent<Rigidbody>();
            if (!prefab.GetComponent<BoxCollider>()) prefab.AddComponent<BoxCollider>();
            prefab.layer = LayerMask.NameToLayer("item");
            Vector3 at = player.transform.position + new Vector3(-6f, 1f, 0f);
            GameObject amber = Object.Instantiate(prefab, at, Quaternion.identity);
            try
            {
                game.Host.Run(10);
                // Exact equality: unblessed, nothing moves the item in 10 frames.
                Assert.Equal(at, amber.transform.position);
                BlessingWorld.Bless(game, WeatherKind.AbyssalDraw);
                game.Host.Run(30);
                // Within pickup range plus 0.3 m of slack, measured from 1 m above the player's
                // feet.
                Assert.InRange(Vector3.Distance(amber.transform.position, player.transform.position + Vector3.up), 0f, player.m_autoPickupRange + 0.3f);
            }
            finally
            {
                ZNetScene.instance.Destroy(amber);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Sets a ship bow-first into the wind with the blessed player on board. Within 3 seconds
        /// the wind must no longer blow straight onto the bow.
        /// </summary>
        [Fact]
        public void FairWindTurnsAHeadwindOffTheBowOfTheBlessedPlayersShip()
        {
            Player player = game.Host.Player;
            Vector3 wind = EnvMan.instance.GetWindDir();
            // Only the flat part of the wind counts; facing against the wind's direction points
            // the bow where the wind comes from.
            wind.y = 0f;
            var ship = new GameObject("Karve").AddComponent<Ship>();
            ship.transform.SetPositionAndRotation(player.transform.position, Quaternion.LookRotation(-wind.normalized));
            try
            {
                BlessingWorld.Bless(game, WeatherKind.FairWind);
                // Listing the player among the ship's players is what makes this the blessed
                // player's ship.
                ship.m_players.Add(player);
                BlessingWorld.Pass(3f);
                // The wind is read again, since either the wind or the ship may have turned. An
                // angle of at least 41.9 degrees between the bow and the wind's source means no
                // straight headwind.
                Vector3 from = -EnvMan.instance.GetWindDir();
                from.y = 0f;
                Assert.InRange(Vector3.Angle(ship.transform.forward, from), 41.9f, 180f);
            }
            finally
            {
                Object.Destroy(ship.gameObject);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Gives two meads known status effects. Draught Flush halves the recovery mead's 120
        /// seconds to 60. It lengthens the lingering mead by half, from 600 to 900 seconds and from
        /// 100 to 150 stamina over time.
        /// </summary>
        [Fact]
        public void DraughtFlushShortensARecoveryMeadsWaitAndLengthensOtherMeads()
        {
            Player player = game.Host.Player;
            SE_Stats healing = Mead(game, "MeadHealthMinor", "Potion_health_minor", 120f);
            healing.m_healthOverTime = 50f;
            healing.m_healthOverTimeDuration = 10f;
            SE_Stats lingering = Mead(game, "MeadStaminaLingering", "Potion_stamina_lingering", 600f);
            lingering.m_staminaOverTime = 100f;
            try
            {
                BlessingWorld.Bless(game, WeatherKind.DraughtFlush);
                Drink(game, player, "MeadHealthMinor");
                Drink(game, player, "MeadStaminaLingering");
                Assert.Equal(60f, player.GetSEMan().GetStatusEffect(healing.NameHash()).m_ttl);
                var drunk = (SE_Stats)player.GetSEMan().GetStatusEffect(lingering.NameHash());
                Assert.Equal(900f, drunk.m_ttl);
                Assert.Equal(150f, drunk.m_staminaOverTime);
                // The asset the item points to still reads 600, so the lengthening is made on the
                // copy that the player's status effects hold.
                Assert.Equal(600f, lingering.m_ttl);
            }
            finally
            {
                RiteWorld.EndAll(game);
            }
        }

        // A mead the game knows, whose drinking sets off a status effect of so many seconds.
        private static SE_Stats Mead(Game game, string item, string effect, float seconds)
        {
            // The effect is hung on the item prefab's shared data, so every copy added later
            // starts it when drunk.
            ItemDrop.ItemData.SharedData shared = RiteWorld.Item(game, item).GetComponent<ItemDrop>().m_itemData.m_shared;
            var stats = ScriptableObject.CreateInstance<SE_Stats>();
            // The name is what the test's later NameHash lookups are based on.
            stats.name = effect;
            stats.m_ttl = seconds;
            shared.m_consumeStatusEffect = stats;
            return stats;
        }

        private static void Drink(Game game, Player player, string item)
        {
            // Adds one copy, then consumes the last inventory item, the one just added; the assert
            // fails if the game refuses the drink.
            player.GetInventory().AddItem(RiteWorld.Item(game, item), 1);
            Assert.True(player.ConsumeItem(player.GetInventory(), player.GetInventory().GetAllItems().Last()));
        }

        /// <summary>
        /// Hush Felling silences a chopping tool's swing to a wolf 8 m off but not a sword's.
        /// Picking a plant then hides the player from a wolf 35 m away that could see them a moment
        /// before.
        /// </summary>
        [Fact]
        public void HushFellingSilencesAToolSwingAndHidesAGatheringPlayerFromWildEyesFartherOff()
        {
            Player player = game.Host.Player;
            ItemDrop.ItemData axe = BlessingWorld.Wield(game, player, "AxeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f);
            // The axe deals only chop damage and the sword below only slash, so the two swings
            // differ by kind of tool.
            axe.m_shared.m_damages.m_chop = 20f;
            ItemDrop.ItemData sword = null;
            Vector3 bush = player.transform.position + new Vector3(0f, 0f, -6f);
            var pickable = new GameObject("Pickable_Thistle", typeof(ZNetView)).AddComponent<Pickable>();
            pickable.transform.position = bush;
            pickable.m_itemPrefab = RiteWorld.Item(game, "Thistle");
            Character wolf = null;
            try
            {
                BlessingWorld.Bless(game, WeatherKind.HushFelling);
                // 8 m away, well inside the 40 m hearing range Hears uses, so distance cannot
                // explain a wolf that hears nothing.
                wolf = BlessingWorld.Creature("Wolf", player.transform.position + new Vector3(0f, 0f, 8f), player);
                player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
                Assert.False(Hears(wolf, player));
                BlessingWorld.Drop(player, axe);
                sword = BlessingWorld.Wield(game, player, "SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f);
                sword.m_shared.m_damages.m_slash = 10f;
                player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
                // The same attack press with a sword is heard, so the silence is tied to the tool.
                Assert.True(Hears(wolf, player));

                // Moved 35 m off and turned to face −z, back toward the player, so it can see
                // them.
                wolf.transform.SetPositionAndRotation(player.transform.position + new Vector3(0f, 0f, 35f), Quaternion.LookRotation(-Vector3.forward));
                Assert.True(wolf.GetComponent<MonsterAI>().CanSeeTarget(player));
                Assert.True(pickable.Interact(player, false, false));
                // Gathering the thistle makes the same wolf lose sight of the player.
                Assert.False(wolf.GetComponent<MonsterAI>().CanSeeTarget(player));
            }
            finally
            {
                BlessingWorld.Drop(player, axe);
                BlessingWorld.Drop(player, sword);
                if (wolf) ZNetScene.instance.Destroy(wolf.gameObject);
                ZNetScene.instance.Destroy(pickable.gameObject);
                BlessingWorld.Sweep(bush, 2f);
                RiteWorld.EndAll(game);
            }
        }

        // Whether the creature hears the player, with its eyes shut.
        private static bool Hears(Character creature, Player player) =>
            BaseAI.CanSenseTarget(creature.transform, creature.transform.position, 40f, 0f, 0f, false, false, player, false);

        /// <summary>
        /// In lava under Scald Drift, six seconds at full heat cost about 1 health, and a raw lava
        /// hit of 10 takes 5.
        /// </summary>
        [Fact]
        public void ScaldDriftBurnsLessAndMoreSeldomInLava()
        {
            Player player = game.Host.Player;
            try
            {
                BlessingWorld.Bless(game, WeatherKind.ScaldDrift);
                player.SetHealth(player.GetMaxHealth());
                // Heat is set to full before every step, so all six seconds count as standing in
                // lava.
                for (int second = 0; second < 6; second++)
                {
                    player.m_lavaHeatLevel = 1f;
                    FrameLoop.Step(1f);
                }
                // One tick in the six seconds, at half: a tenth of 25 health at about 0.9 heat, halved.
                Assert.InRange(player.GetMaxHealth() - player.GetHealth(), 0.9f, 1.3f);
                // A lava hit of raw damage is halved once.
                player.SetHealth(player.GetMaxHealth());
                // Typed as lava damage with 10 of generic raw damage, which the blessing halves
                // once to 5.
                var lava = new HitData { m_hitType = HitData.HitType.LavaDamage };
                lava.m_damage.m_damage = 10f;
                player.Damage(lava);
                Assert.Equal(5f, player.GetMaxHealth() - player.GetHealth(), 0.01f);
            }
            finally
            {
                // Clears the heat and runs a frame so the burning stops before health is refilled.
                player.m_lavaHeatLevel = 0f;
                game.Host.Run(1);
                player.SetHealth(player.GetMaxHealth());
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Under Tether Lock the harpoon in hand glows, and its line on a deer 30 m off holds. The
        /// line pulls 1.5 × 1.5 as far and costs half the stamina, and its break-distance field
        /// stays unchanged.
        /// </summary>
        [Fact]
        public void TetherLockMakesTheHarpoonGlowAndItsLineHoldAndReelFartherAndHarderForLessStamina()
        {
            // A fresh effect named Harpooned, hung on the spear below as its attack effect.
            var harpooned = ScriptableObject.CreateInstance<SE_Harpooned>();
            harpooned.name = "Harpooned";
            Player player = null;
            Character deer = null;
            try
            {
                player = BlessingWorld.Spawn(game, new Vector3(0f, 0f, 40f));
                ItemDrop.ItemData harpoon = BlessingWorld.Wield(game, player, "SpearChitin", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f);
                harpoon.m_shared.m_attackStatusEffect = harpooned;
                BlessingWorld.Bless(game, WeatherKind.TetherLock);
                // 20 frames let the glow be attached to the spear's visible instance in the right
                // hand.
                game.Host.Run(20);
                Assert.True(player.GetComponent<VisEquipment>().m_rightItemInstance.transform.Find("TempestRite_TetherGlow").GetComponent<Light>());

                deer = BlessingWorld.Creature("Deer", player.transform.position + new Vector3(30f, 0f, 0f), player);
                // With its AI off, only the line moves the deer.
                deer.GetComponent<MonsterAI>().enabled = false;
                // The harpoon strikes the deer 30 m off, past the line's usual 20 m.
                var line = (SE_Harpooned)deer.GetSEMan().AddStatusEffect(harpooned);
                line.m_attacker = player;
                player.SetStamina(player.GetMaxStamina());
                FrameLoop.Step(1f);
                Assert.Contains(line, deer.GetSEMan().GetStatusEffects());
                // After one second the deer is 30 − 5 × 1.5 × 1.5 = 18.75 m away, within 0.05 m.
                Assert.Equal(30f - 5f * 1.5f * 1.5f, Vector3.Distance(deer.transform.position, player.transform.position), 0.05f);
                // Full stamina minus 10 × 0.5 = 5.
                Assert.Equal(player.GetMaxStamina() - 10f * 0.5f, player.GetStamina(), 0.05f);
                // The field still reads 20, so holding at 30 m does not come from raising it.
                Assert.Equal(20f, line.m_breakDistance);
            }
            finally
            {
                if (deer) ZNetScene.instance.Destroy(deer.gameObject);
                BlessingWorld.Despawn(game, player);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Second-Kindle turns one fatal hit into 40 percent health, spends the blessing and shows
        /// its message. Within a second it throws a wolf standing 3 m away farther off, and a
        /// second fatal hit then kills.
        /// </summary>
        [Fact]
        public void SecondKindleSurvivesOneFatalHitHealingAndThrowingBackTheFoesAround()
        {
            Player player = null;
            Character wolf = null;
            try
            {
                player = BlessingWorld.Spawn(game, new Vector3(0f, 0f, 40f));
                BlessingWorld.Bless(game, WeatherKind.SecondKindle);
                wolf = BlessingWorld.Creature("Wolf", player.transform.position + new Vector3(3f, 0f, 0f), player);
                // With the wolf's AI off, any movement comes from the throw.
                wolf.GetComponent<MonsterAI>().enabled = false;
                int mark = BlessingWorld.Mark();

                player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
                Assert.False(player.IsDead());
                // Health is set to exactly 40 percent of the maximum rather than raised by it.
                Assert.Equal(player.GetMaxHealth() * 0.4f, player.GetHealth());
                Assert.False(Blessings.IsActive(WeatherKind.SecondKindle));
                Assert.Contains(BlessingWorld.Shown(mark), text => text.StartsWith("The Second-Kindle Rite saves you from death!"));
                BlessingWorld.Pass(1f);
                // More than 3.4 m from a start at 3 m means a push of at least 0.4 m.
                Assert.True(Vector3.Distance(wolf.transform.position, player.transform.position) > 3.4f);

                player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
                // The blessing is spent, so the same blow now kills.
                Assert.True(player.IsDead());
            }
            finally
            {
                if (wolf) ZNetScene.instance.Destroy(wolf.gameObject);
                BlessingWorld.Despawn(game, player);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Plume-Ward halves fall damage and, once, cancels a fall that would kill, spending
        /// itself.
        /// </summary>
        [Fact]
        public void PlumeWardSoftensAFallAndOnceBreaksOneThatWouldKill()
        {
            Player player = null;
            try
            {
                player = BlessingWorld.Spawn(game, new Vector3(0f, 0f, 40f));
                BlessingWorld.Bless(game, WeatherKind.PlumeWard);
                int mark = BlessingWorld.Mark();
                // An 8 m fall takes 25 health, halved.
                player.m_maxAirAltitude = player.transform.position.y + 8f;
                game.Host.Run(1);
                // From a fresh character's 25 health, 25 − 12.5 = 12.5 is left, and one halving
                // does not use the blessing up.
                Assert.Equal(25f - 12.5f, player.GetHealth(), 0.01f);
                Assert.True(Blessings.IsActive(WeatherKind.PlumeWard));

                // A 12 m fall would still take 25, more than is left.
                player.m_maxAirAltitude = player.transform.position.y + 12f;
                game.Host.Run(1);
                // Health stays at 12.5: even halved, the fall would take all 12.5 left, so it is
                // cancelled whole.
                Assert.Equal(12.5f, player.GetHealth(), 0.01f);
                Assert.False(Blessings.IsActive(WeatherKind.PlumeWard));
                Assert.Contains(BlessingWorld.Shown(mark), text => text.StartsWith("The Plume-Ward Rite breaks your fall!"));
            }
            finally
            {
                BlessingWorld.Despawn(game, player);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// With the ammo-saving chance at certain, a bow shot keeps all 10 arrows. A thrown spear
        /// leaves the inventory and is back in hand as the current weapon within 60 frames.
        /// </summary>
        [Fact]
        public void TendrilDrawSavesArrowsAndBringsAThrownSpearBackIntoTheHand()
        {
            Player player = game.Host.Player;
            // Shared config, kept in was and put back in finally.
            var chance = LanleRel.TempestRite.Settings.PluginConfig.TendrilAmmoChance;
            float was = chance.Value;
            ItemDrop.ItemData bow = BlessingWorld.Wield(game, player, "BowHuntsman", ItemDrop.ItemData.ItemType.Bow, 0f);
            bow.m_shared.m_skillType = Skills.SkillType.Bows;
            // A projectile attack using the bows skill, whose shot ends after the 0.3 seconds set
            // in Flight.
            bow.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = Flight(game, "bow_projectile") };
            GameObject arrows = RiteWorld.Item(game, "ArrowFlint");
            // Typed as ammo so the bow draws these arrows.
            arrows.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            player.GetInventory().AddItem(arrows, 10);
            ItemDrop.ItemData spear = null;
            try
            {
                chance.Value = 1f;
                BlessingWorld.Bless(game, WeatherKind.TendrilDraw);
                player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
                // With the chance at 1, the shot still leaves all 10.
                Assert.Equal(10, player.GetInventory().CountItems("$item_arrowflint"));

                BlessingWorld.Drop(player, bow);
                spear = BlessingWorld.Wield(game, player, "SpearFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f);
                // m_consumeItem makes the throw take the spear out of the inventory, as the next
                // check confirms.
                spear.m_shared.m_attack = new Attack
                {
                    m_attackType = Attack.AttackType.Projectile, m_consumeItem = true, m_attackProjectile = Flight(game, "spear_projectile"),
                };
                player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
                Assert.False(player.GetInventory().HaveItem("$item_spearflint"));
                // 60 frames outlast the 0.3-second flight, so the spear has landed and been
                // brought back.
                game.Host.Run(60);
                Assert.Equal("$item_spearflint", player.GetCurrentWeapon()?.m_shared.m_name);
            }
            finally
            {
                chance.Value = was;
                BlessingWorld.Drop(player, bow);
                // Every spear or arrow still held is dropped, then everything on the ground within
                // 10 m is swept up.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()
                    .Where(item => item.m_shared.m_name == "$item_spearflint" || item.m_shared.m_name == "$item_arrowflint").ToList())
                    BlessingWorld.Drop(player, item);
                BlessingWorld.Sweep(player.transform.position, 10f);
                RiteWorld.EndAll(game);
            }
        }

        // What an attack shoots: it flies a third of a second and lands.
        private static GameObject Flight(Game game, string name)
        {
            // Uses the scene's prefab when present, otherwise builds one with a network view and a
            // projectile. The 0.3-second life is set either way so shots end quickly.
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (!prefab) prefab = game.Host.Prefab(name, typeof(ZNetView), typeof(Projectile));
            prefab.GetComponent<Projectile>().m_ttl = 0.3f;
            return prefab;
        }

        /// <summary>
        /// Riding a saddled mount under Strider Girth turns the rider's attack into the mount's
        /// bite. The club is left unworn while the saddle pays stamina, and that stamina climbs
        /// past 97 soon after a two-second wait.
        /// </summary>
        [Fact]
        public void StriderGirthTurnsTheRidersAttackIntoTheMountsAndRefillsItsStaminaFaster()
        {
            Player player = game.Host.Player;
            ItemDrop.ItemData club = BlessingWorld.Wield(game, player, "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 5f);
            // A bare mount: a network view, a humanoid and a saddle, holding one bite item.
            var lox = new GameObject("Lox", typeof(ZNetView));
            lox.transform.position = player.transform.position;
            Humanoid mount = lox.AddComponent<Humanoid>();
            Sadle saddle = lox.AddComponent<Sadle>();
            mount.GetInventory().AddItem(RiteWorld.Item(game, "lox_bite"), 1);
            ItemDrop.ItemData bite = mount.GetInventory().GetAllItems().Single();
            // Typed as a one-handed weapon so the mount can hold it as its current weapon.
            bite.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            try
            {
                BlessingWorld.Bless(game, WeatherKind.StriderGirth);
                // Interacting with the saddle puts the player in control of the mount.
                Assert.True(saddle.Interact(player, false, false));
                player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
                Assert.Same(bite, mount.GetCurrentWeapon());
                // The bite reads 90 on the saddle's stamina, while the club keeps 100 durability.
                Assert.Equal(90f, saddle.GetStamina());
                Assert.Equal(100f, club.m_durability);

                // Two seconds before the stamina comes back, then a tenth of a second of it.
                FrameLoop.Step(1f);
                // 1 + 1.02 seconds carries the clock just past the two-second wait.
                FrameLoop.Step(1.02f);
                game.Host.Run(6);
                // Reaching above 97 from 90 that soon needs a fast refill; the stamina is printed
                // if the check fails.
                Assert.True(saddle.GetStamina() > 97f, saddle.GetStamina().ToString());
            }
            finally
            {
                // Releases control of the mount before the mount is destroyed.
                player.StopDoodadControl();
                ZNetScene.instance.Destroy(lox);
                BlessingWorld.Drop(player, club);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Places the player's tombstone about 85 m away with a death pin. Soul Tether moves it
        /// near the obliterator, syncs the move to its ZDO, crosses out the pin and tells the
        /// player.
        /// </summary>
        [Fact]
        public void SoulTetherPullsThePlayersTombstoneToTheObliteratorAndCrossesOutItsDeathPin()
        {
            Player player = game.Host.Player;
            Vector3 died = player.transform.position + new Vector3(60f, 0f, 60f);
            GameObject prefab = ZNetScene.instance.GetPrefab("Player_tombstone");
            if (!prefab) prefab = game.Host.Prefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
            GameObject grave = Object.Instantiate(prefab, died, Quaternion.identity);
            grave.GetComponent<Container>().GetInventory().AddItem(RiteWorld.Item(game, "Coins"), 5);
            // Setup ties the grave to this player's name and ID, which marks it as the player's
            // own.
            grave.GetComponent<TombStone>().Setup(player.GetPlayerName(), player.GetPlayerID());
            Minimap.PinData pin = Minimap.instance.AddPin(died, Minimap.PinType.Death, "$hud_mapday", true, false);
            try
            {
                int mark = BlessingWorld.Mark();
                // Distances are measured across the ground from 2 m east of the player; the grave
                // must end 2.5 to 16.2 m from there.
                Vector3 at = player.transform.position + new Vector3(2f, 0f, 0f);
                BlessingWorld.Bless(game, WeatherKind.SoulTether);
                Assert.InRange(Utils.DistanceXZ(grave.transform.position, at), 2.5f, 16.2f);
                // The ZDO position must match the transform, so other clients see the moved grave.
                Assert.Equal(grave.transform.position, grave.GetComponent<ZNetView>().GetZDO().GetPosition());
                // m_checked is the crossed-out state of a map pin.
                Assert.True(pin.m_checked);
                Assert.Contains(BlessingWorld.Shown(mark), text => text.Contains("pulled your tombstones to the obliterator"));
            }
            finally
            {
                Minimap.instance.RemovePin(pin);
                ZNetScene.instance.Destroy(grave);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Takes the Morgen Pouch through a full cycle. It starts with nothing to take, then marks
        /// and takes two petted wolves and waits 30 seconds. It lets them out with level and health
        /// kept, takes them again, and sets them down when the blessing ends.
        /// </summary>
        [Fact]
        public void MorgenPouchTakesTheFollowingCreaturesAndAfterTheCooldownSetsThemDownAsTheyWere()
        {
            var shortcut = LanleRel.TempestRite.Settings.PluginConfig.MorgenPouchShortcut.Value;
            // Ground height at (0, 60) puts the player and wolves on the surface, with Ground
            // adding a floor there.
            Vector3 at = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 60f), 60f);
            GameObject ground = BlessingWorld.Ground(at, 40f);
            Player player = null;
            var wolves = new List<Character>();
            try
            {
                player = BlessingWorld.Spawn(game, at);
                // Any wait the pouch kept from before has run out.
                BlessingWorld.Pass(61f);
                BlessingWorld.Bless(game, WeatherKind.MorgenPouch);
                int mark = BlessingWorld.Mark();
                // Pressing before any wolf is petted only gives a message.
                BlessingWorld.Press(game, shortcut);
                Assert.Contains("No tamed creature you petted is close enough to pocket.", BlessingWorld.Shown(mark));

                // Two tamed wolves come to heel, one of them a level higher.
                BlessingWorld.Pass(1f);
                for (int i = 0; i < 2; i++)
                {
                    // 3 m and 5 m east; Interact pets each wolf and makes it follow the player.
                    wolves.Add(BlessingWorld.Wolf(game, at + new Vector3(3f + 2f * i, 0f, 0f)));
                    Assert.True(wolves[i].GetComponent<Tameable>().Interact(player, false, false));
                }
                // Level 2 for the first and 4 damage for the second, which its later health of 6
                // reflects.
                wolves[0].SetLevel(2);
                wolves[1].Damage(DomainWorld.Blow(4f));
                // 40 frames let the marks show: an aura on each wolf, the hover text, and the slot
                // reading 2 of 3 with the shortcut.
                game.Host.Run(40);
                Assert.All(wolves, wolf => Assert.True(wolf.transform.Find("TempestRite_MorgenPouchAura")));
                Assert.Contains("your pouch would take it", wolves[1].GetComponent<Tameable>().GetHoverText());
                Assert.Equal(("Pocket 2/3", "LeftAlt + P"), BlessingWorld.Slot("TempestRite_MorgenPouch"));

                BlessingWorld.Press(game, shortcut);
                Assert.All(wolves, wolf => Assert.False(wolf));
                Assert.True(GameObject.Find("TempestRite_MorgenPouchFlight"));
                // Trimming the trailing newline before splitting keeps an empty last entry out of
                // the count; the record holds 3 lines for 2 wolves.
                Assert.Equal(3, player.m_customData["TempestRite_MorgenPouch"].TrimEnd('\n').Split('\n').Length);
                Assert.Contains("Pocketed: $enemy_wolf, $enemy_wolf.", BlessingWorld.Shown(mark));
                // Once the wolves are pocketed, the slot offers letting out and shows the
                // 30-second wait.
                Assert.Equal(("Let out 2/3", "30"), BlessingWorld.Slot("TempestRite_MorgenPouch"));

                // 31 seconds outlasts that wait.
                BlessingWorld.Pass(31f);
                BlessingWorld.Press(game, shortcut);
                Assert.Contains("Let out: $enemy_wolf, $enemy_wolf.", BlessingWorld.Shown(mark));
                // The wolves come back as new objects, so they are found again by name.
                wolves = Character.GetAllCharacters().Where(wolf => wolf && wolf.m_name == "$enemy_wolf").ToList();
                Assert.Equal(2, wolves.Count);
                Assert.All(wolves, wolf => Assert.True(wolf.IsTamed()));
                // Set down 2 to 3 m from the player.
                Assert.All(wolves, wolf => Assert.InRange(Vector3.Distance(wolf.transform.position, player.transform.position), 2f, 3f));
                Assert.Equal(new[] { 1, 2 }, wolves.Select(wolf => wolf.GetLevel()).OrderBy(level => level));
                // The hurt one keeps its wound, the other its full health.
                Assert.Equal(new[] { 6f, 20f }, wolves.OrderBy(wolf => wolf.GetLevel()).Select(wolf => wolf.GetHealth()));

                // Taken again after the wait, they are set down when the blessing ends.
                BlessingWorld.Pass(61f);
                // After 61 more seconds, a press takes both again.
                BlessingWorld.Press(game, shortcut);
                Assert.All(wolves, wolf => Assert.False(wolf));
                // The player clears their status effects, which ends the blessing.
                player.GetSEMan().RemoveAllStatusEffects();
                // Two frames let the end of the blessing be noticed and the pouch empty.
                game.Host.Run(2);
                Assert.Contains("Your pouch sets its creatures down: $enemy_wolf, $enemy_wolf.", BlessingWorld.Shown(mark));
                Assert.Equal(2, Character.GetAllCharacters().Count(wolf => wolf && wolf.m_name == "$enemy_wolf"));
            }
            finally
            {
                // Wolves are found by name, so ones the pouch set down are removed too.
                foreach (Character wolf in Character.GetAllCharacters().Where(wolf => wolf && wolf.m_name == "$enemy_wolf").ToList())
                    ZNetScene.instance.Destroy(wolf.gameObject);
                BlessingWorld.Despawn(game, player);
                Object.Destroy(ground);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Pocketed creatures count against the summon limit. With room for two, calling a third
        /// removes the eldest follower in the world rather than the pocketed one. Death then sets
        /// the pocketed wolf down.
        /// </summary>
        [Fact]
        public void MorgenPouchCountsItsCreaturesAgainstTheTameLimitAndSetsThemDownOnDeath()
        {
            var shortcut = LanleRel.TempestRite.Settings.PluginConfig.MorgenPouchShortcut.Value;
            Vector3 at = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 60f), 60f);
            GameObject ground = BlessingWorld.Ground(at, 60f);
            Player player = null;
            try
            {
                player = BlessingWorld.Spawn(game, at);
                // Any wait the pouch kept from before has run out.
                BlessingWorld.Pass(61f);
                BlessingWorld.Bless(game, WeatherKind.MorgenPouch);
                BlessingWorld.Pass(1f);
                // The eldest follower waits out of reach; the next one is taken.
                Character eldest = BlessingWorld.Wolf(game, at + new Vector3(20f, 0f, 0f));
                eldest.GetComponent<Tameable>().Interact(player, false, false);
                // A second between pets makes the first wolf clearly the eldest.
                BlessingWorld.Pass(1f);
                Character taken = BlessingWorld.Wolf(game, at + new Vector3(3f, 0f, 0f));
                taken.GetComponent<Tameable>().Interact(player, false, false);
                // Only the 3 m wolf is close enough, so it alone is pocketed.
                BlessingWorld.Press(game, shortcut);
                Assert.False(taken);
                int mark = BlessingWorld.Mark();

                // A third is called with room for two: the eldest, not the one in the pouch, goes.
                Character summoned = BlessingWorld.Wolf(game, at + new Vector3(-20f, 0f, 0f));
                summoned.GetComponent<Tameable>().Interact(player, false, false);
                // A limit of 2: the pocketed wolf and the new one fill it, so the eldest has to
                // go.
                summoned.GetComponent<Tameable>().UnsummonMaxInstances(2);
                game.Host.Run(1);
                Assert.False(eldest);
                Assert.True(summoned);
                Assert.Contains("$hud_maxsummonsreached", BlessingWorld.Shown(mark));

                // A fatal hit empties the pouch, leaving the summoned wolf and the one set down.
                player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
                Assert.Contains("Your pouch sets its creatures down: $enemy_wolf.", BlessingWorld.Shown(mark));
                Assert.Equal(2, Character.GetAllCharacters().Count(wolf => wolf && wolf.m_name == "$enemy_wolf"));
            }
            finally
            {
                foreach (Character wolf in Character.GetAllCharacters().Where(wolf => wolf && wolf.m_name == "$enemy_wolf").ToList())
                    ZNetScene.instance.Destroy(wolf.gameObject);
                BlessingWorld.Despawn(game, player);
                Object.Destroy(ground);
                RiteWorld.EndAll(game);
            }
        }
    }
}
