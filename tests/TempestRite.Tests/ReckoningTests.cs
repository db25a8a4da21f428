/*
 * Tests of the reckoning rites (Crimson, Ragnarok, HoardBane, Sanctuary and Unmaking), each run
 * against the one host started for the Game collection, so every test shares the same player,
 * world and config. A test puts the player at the site with ReckoningWorld.Arrive or Place and
 * performs a rite at an obliterator with RiteWorld.Perform. It then advances the host by frames
 * with game.Host.Run and checks the weather state, the HUD messages, the creatures raised or
 * cleared and what the obliterator holds. Every test ends in a finally block that calls
 * ReckoningWorld.Leave and puts back any config value it changed, so the next test starts from the
 * same state.
 */
using System.Linq;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using Xunit;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;

namespace TempestRite.Tests
{
    /// <summary>
    /// Being in the Game collection gives the class the shared Game fixture through its primary
    /// constructor, and xUnit does not run it in parallel with the collection's other classes,
    /// which matters because all of them drive the same host.
    /// </summary>
    [Collection(nameof(Game))]
    public sealed class ReckoningTests(Game game)
    {
        /// <summary>
        /// The one point every test performs its rite at; beds, creatures, obliterators and the
        /// player are placed at offsets from it so they land inside or outside the circle.
        /// </summary>
        private static Vector3 Site => ReckoningWorld.Site;
        /// <summary>
        /// Crimson's display name, used to format the expected messages the same way the plug-in
        /// does.
        /// </summary>
        private static string Crimson => WeatherKinds.Name(WeatherKind.Crimson);
        /// <summary>
        /// A new snapshot of the HUD's message texts on each read. Last() checks the newest
        /// message, and TakeLast(2) is used where a second message may follow the one checked.
        /// </summary>
        private static string[] Shown => MessageHud.instance.m_messages.Select(message => message.m_text).ToArray();

        /// <summary>
        /// Sums the stack sizes of the obliterator's items whose key kind matches. For example,
        /// stacks of 3 and 2 give 5, which is compared with ObliteratorKeys.Amount to show that the
        /// keys stayed or came back.
        /// </summary>
        private static int Held(Incinerator obliterator, WeatherKind kind) =>
            obliterator.m_container.GetInventory().GetAllItems().Where(item => ObliteratorKeys.KindOf(item) == kind).Sum(item => item.m_stack);

        /// <summary>
        /// A Crimson reckoning is refused by a nearby occupied bed, then seals its circle: other
        /// obliterators are refused, the player is held at the wall, sleeping, building,
        /// teleporting and other rites are refused, and ending it clears the hostiles inside.
        /// </summary>
        [Fact]
        public void AReckoningSealsItsSiteHoldsItsSideAndRefusesWhatWouldCrossIt()
        {
            // Read before the test starts so the edge creature, the wall check and the dome check
            // use the configured Crimson radius.
            float radius = PluginConfig.Radius(WeatherKind.Crimson);
            try
            {
                Player player = ReckoningWorld.Arrive(game);
                // A bed someone sleeps in inside the circle refuses the site; its key items stay.
                Bed bed = ReckoningWorld.Bed(game, Site + new Vector3(20f, 0f, 0f));
                // The player must be in the bed before the rite is performed, so the site check
                // finds it occupied.
                Assert.True(bed.Interact(player, false, false));
                Incinerator obliterator = RiteWorld.Perform(game, WeatherKind.Crimson, Site);
                Assert.False(WeatherState.IsActive(WeatherKind.Crimson));
                Assert.Contains(string.Format(Messages.IncursionSiteRefused, Crimson, Messages.IncursionSiteBed) + "\n" + Messages.IncursionKeysKept, Shown);
                // The refused rite leaves the full key amount in the obliterator.
                Assert.Equal(ObliteratorKeys.Amount(WeatherKind.Crimson), Held(obliterator, WeatherKind.Crimson));

                // Without it the lever seals the circle at once: another obliterator in it is refused.
                ZNetScene.instance.Destroy(bed.gameObject);
                // Placed one unit past the radius and asserted dead once the rite runs, so the
                // clearing reaches at least that far.
                Character edge = ReckoningWorld.Creature(game, "Greyling", Site + new Vector3(0f, 0f, radius + 1f));
                // The lever is pulled again on the same obliterator now that the bed is gone.
                obliterator.OnIncinerate(null, player, null);
                // A second obliterator ten units from the site is inside the sealed circle, so its
                // incinerate returns false.
                Assert.False(RiteWorld.Obliterator(game, Site + new Vector3(-10f, 0f, 0f)).OnIncinerate(null, player, null));
                Assert.Equal(string.Format(Messages.IncursionOtherObliterator, Crimson), Shown.Last());

                // It runs: the creature at the edge is cleared, the dome and the pins are up.
                game.Host.Run(60);
                Assert.True(WeatherState.IsActive(WeatherKind.Crimson));
                Assert.True(edge.IsDead());
                // The dome is matched by its exact position and radius, so it has to sit on the
                // site at the configured size.
                Assert.Contains(Camera.main.GetComponent<ShieldDomeImageEffect>().m_shields.Values, dome => dome.m_position == Site && dome.m_radius == radius);
                Assert.Contains(Minimap.instance.m_pins, pin => pin.m_type == Minimap.PinType.EventArea && pin.m_pos == Site);

                // The player walking out is held at the wall.
                player.SetControls(Vector3.right, false, false, false, false, false, false, false, false, false, false, false);
                // The player walks right for fifteen seconds' worth of frames, which is far enough
                // to reach the wall.
                game.Host.Run(15 * 60);
                // Controls are zeroed so the player stands still before the distance is measured.
                player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                // Being held means ending up within three units inside the radius and never beyond
                // it.
                Assert.InRange(Utils.DistanceXZ(player.transform.position, Site), radius - 3f, radius);

                // Sleeping, building, teleporting and other rites are refused inside.
                bed = ReckoningWorld.Bed(game, Site + new Vector3(5f, 0f, 5f));
                Assert.False(bed.Interact(player, false, false));
                Assert.Equal(string.Format(Messages.IncursionNoBed, Crimson), Shown.Last());
                // TryPlacePiece places the player's placement ghost, so the bed serves as the
                // piece being built. It is cleared again in finally.
                player.m_placementGhost = bed.gameObject;
                Assert.False(player.TryPlacePiece(bed.GetComponent<Piece>()));
                Assert.Equal(string.Format(Messages.IncursionNoBuild, Crimson), Shown.Last());
                Assert.False(player.TeleportTo(Vector3.zero, Quaternion.identity, true));
                Assert.Equal(string.Format(Messages.IncursionNoTeleport, Crimson), Shown.Last());
                // A wooden portal is made at the site and asked to teleport the player; only the
                // refusal message is checked.
                ReckoningWorld.Keep(Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), Site, Quaternion.identity)).GetComponent<TeleportWorld>().Teleport(player);
                Assert.Equal(string.Format(Messages.IncursionNoPortal, Crimson), Shown.Last());
                RiteWorld.Perform(game, WeatherKind.Clear, Site);
                Assert.False(WeatherState.IsActive(WeatherKind.Clear));
                // A Clear rite performed inside is refused, and its keys are kept.
                Assert.Contains(string.Format(Messages.IncursionOnlySanctuary, Crimson) + "\n" + Messages.IncursionKeysKept, Shown.TakeLast(2));

                // The hostiles inside are cleared as it ends.
                Character inside = ReckoningWorld.Creature(game, "Greyling", Site + new Vector3(10f, 0f, 0f));
                // Ending the reckoning with a Sanctuary at the site kills the creature placed
                // inside just before it and removes every shield dome.
                ReckoningWorld.Sanctuary(game, Site);
                Assert.False(WeatherState.IsActive(WeatherKind.Crimson));
                Assert.True(inside.IsDead());
                Assert.Empty(Camera.main.GetComponent<ShieldDomeImageEffect>().m_shields);
            }
            finally
            {
                // Cleared so the player does not keep the bed, which later tests may remove, as
                // its placement ghost.
                game.Host.Player.m_placementGhost = null;
                ReckoningWorld.Leave(game);
            }
        }

        /// <summary>
        /// Crimson runs the configured raids in order, levels the creatures up by the catch-up
        /// setting, counts kills in the ring and pays them into the obliterator once per player
        /// inside.
        /// </summary>
        [Fact]
        public void CrimsonRaidsTheRingCaughtUpCountsItsKillsAndPaysThemIntoTheObliterator()
        {
            // The three settings are captured so finally can restore them. The minutes entry is
            // put back to its default value, not to what it was before.
            var minutes = PluginConfig.For(WeatherKind.Crimson)!.Minutes;
            float catchUp = PluginConfig.CrimsonCatchUp.Value;
            float perPlayer = PluginConfig.CrimsonRewardPerPlayer.Value;
            using RemoteGame other = KinshipWorld.OtherPlayer();
            ZDO character = null;
            try
            {
                // Another player's character stands in the ring too.
                character = other.SendCharacter(Site + new Vector3(-3f, 0f, 0f));
                // One reward item per kill per player, which makes the payout easy to count.
                PluginConfig.CrimsonRewardPerPlayer.Value = 1f;
                // The world has slain two bosses; one raid is of the Meadows and older than both, one asks for the second.
                ReckoningWorld.Bosses(game, 2);
                // The Meadows raid needs no boss key; the Swamp troll raid requires the
                // defeated_gdking key.
                ReckoningWorld.Raid(game, "army_eikthyr", "Neck", Heightmap.Biome.Meadows);
                ReckoningWorld.Raid(game, "foresttrolls", "Troll", Heightmap.Biome.Swamp, "defeated_gdking");
                // Called only for its effect on the reward item before the rite starts; the
                // returned object is not kept.
                RiteWorld.Item(game, PluginConfig.CrimsonRewardItem.Value);
                // A half-minute reckoning, so the whole run fits in the frames advanced below.
                minutes.Value = 0.5f;
                // With a catch-up of 3, every Neck is asserted to be level 2 or 3.
                PluginConfig.CrimsonCatchUp.Value = 3f;
                ReckoningWorld.Arrive(game);
                Incinerator obliterator = RiteWorld.Perform(game, WeatherKind.Crimson, Site);

                // The Meadows raid comes first, its creatures caught up to the players and its theme played.
                game.Host.Run(3 * 60);
                Assert.Equal("army_eikthyr", RandEventSystem.instance.GetCurrentRandomEvent().m_name);
                Assert.Equal("music_army_eikthyr", RandEventSystem.instance.GetMusicOverride());
                var necks = ReckoningWorld.Living("Neck");
                Assert.NotEmpty(necks);
                Assert.All(necks, neck => Assert.InRange(neck.GetLevel(), 2, 3));

                // Kills in the ring are counted and shown.
                foreach (Character neck in necks) ReckoningWorld.Slay(game, neck);
                // The kill count shown equals the number of Necks slain.
                Assert.Equal(string.Format(Messages.CrimsonKillCount, necks.Count), Shown.Last());

                // The next raid clears the ring of what the last one left, without counting it.
                game.Host.Run(3 * 60);
                // A Neck still alive after the first three seconds' worth of frames was not slain
                // by the player; its death once the troll raid takes over is not counted.
                Character left = ReckoningWorld.Living("Neck").First();
                game.Host.Run(20 * 60);
                Assert.Equal("foresttrolls", RandEventSystem.instance.GetCurrentRandomEvent().m_name);
                Assert.True(left.IsDead());

                // At the end the kills are paid: one coin each, twice over for the two players.
                game.Host.Run(8 * 60);
                Assert.False(WeatherState.IsActive(WeatherKind.Crimson));
                Assert.Contains(Messages.CrimsonSurvived, Shown);
                // The reward name is "$item_" plus the lowercased prefab name, so "Coins" gives
                // "$item_coins". With 4 Necks slain and two players in the ring, 8 are paid. The
                // Neck cleared by the next raid adds nothing.
                Assert.Equal(2 * necks.Count, obliterator.m_container.GetInventory().CountItems("$item_" + PluginConfig.CrimsonRewardItem.Value.ToLowerInvariant()));
            }
            finally
            {
                minutes.Value = (float)minutes.DefaultValue;
                PluginConfig.CrimsonCatchUp.Value = catchUp;
                PluginConfig.CrimsonRewardPerPlayer.Value = perPlayer;
                // The other player's character is removed so it does not stand in the ring for
                // later tests.
                ZDOMan.instance.DestroyZDO(character);
                ReckoningWorld.Leave(game);
            }
        }

        /// <summary>
        /// With SanctuaryOnlyInside on, a Sanctuary performed outside is refused and one at the
        /// obliterator ends Crimson. Unmaking then burns a sword and returns part of its recipe,
        /// and the hatch tooltip shows the same amounts first.
        /// </summary>
        [Fact]
        public void SanctuaryEndsTheReckoningFromInsideAndUnmakingGivesBackMaterialsOfBurntGear()
        {
            // The config entry itself is held so finally can put it back to its default.
            var onlyInside = PluginConfig.SanctuaryOnlyInside;
            try
            {
                ReckoningWorld.Arrive(game);
                RiteWorld.Perform(game, WeatherKind.Crimson, Site);
                Assert.True(WeatherState.IsActive(WeatherKind.Crimson));

                // Set so, a Sanctuary performed outside the circle is refused; one at its obliterator ends the fight.
                onlyInside.Value = Toggle.On;
                // Seventy units west of the site is taken to be outside the Crimson circle, so
                // this Sanctuary is refused.
                RiteWorld.Perform(game, WeatherKind.Sanctuary, Site + new Vector3(-70f, 0f, 0f));
                Assert.True(WeatherState.IsActive(WeatherKind.Crimson));
                Assert.Contains(string.Format(Messages.SanctuaryOnlyInside, Crimson) + "\n" + Messages.IncursionKeysKept, Shown);
                ReckoningWorld.Sanctuary(game, Site);
                Assert.False(WeatherState.IsActive(WeatherKind.Crimson));
                Assert.Contains(Messages.CrimsonFailedEnded, Shown);

                // Unmaking burns a sword and gives back most of what its recipe took; hovering the
                // sword in the open hatch shows what will come back.
                Incinerator obliterator = RiteWorld.Obliterator(game, Site + new Vector3(-10f, 0f, 0f));
                // Opens the obliterator's hatch so its container can be shown and filled.
                ObliteratorSwitch.Toggle(obliterator.m_container);
                // Sets the sword's recipe to 20 Iron and 2 Wood. The tooltip and the hatch are
                // then expected to hold 16 and 1.
                ReckoningWorld.Gear(game, "SwordIron", ("Iron", 20), ("Wood", 2));
                Player player = game.Host.Player;
                Inventory bag = player.GetInventory();
                bag.AddItem(RiteWorld.Item(game, "SwordIron"), 1);
                Inventory hatch = obliterator.m_container.GetInventory();
                // The sword is moved into hatch slot (4, 2), the slot whose tooltip is hovered
                // below.
                hatch.MoveItemToThis(bag, bag.GetAllItems().Last(), 1, 4, 2);
                RiteWorld.Put(game, WeatherKind.Unmaking, obliterator, ObliteratorKeys.Amount(WeatherKind.Unmaking));
                player.AddKnownItem(hatch.GetAllItems().First(item => ObliteratorKeys.KindOf(item) == WeatherKind.Unmaking));
                InventoryGui.instance.Show(obliterator.m_container);
                // One frame lets the container grid build its slot elements before they are
                // searched.
                game.Host.Run(1);
                UITooltip sword = InventoryGui.instance.m_containerGrid.m_elements.First(slot => slot.Position == new Vector2i(4, 2)).m_tooltip;
                sword.OnHoverStart(sword.gameObject);
                game.Host.Run(1);
                // The amounts are read from the row's res_amount texts in child order, Iron before
                // Wood.
                Assert.Equal(new[] { "16", "1" }, GameObject.Find("TempestRite_UnmakingRow").GetComponentsInChildren<TMPro.TMP_Text>()
                    .Where(text => text.name == "res_amount").Select(text => text.text));
                // The tooltip and the container view are closed before the rite is pulled.
                UITooltip.HideTooltip();
                InventoryGui.instance.Hide();
                RiteWorld.Pull(game, obliterator);
                // Comparing the whole sorted sequence shows that the hatch holds only the returned
                // materials: the sword and the Unmaking keys are gone.
                Assert.Equal(new[] { ("$item_iron", 16), ("$item_wood", 1) },
                    hatch.GetAllItems().Select(item => (item.m_shared.m_name, item.m_stack)).OrderBy(item => item.Item1));
            }
            finally
            {
                onlyInside.Value = (Toggle)onlyInside.DefaultValue;
                ReckoningWorld.Leave(game);
            }
        }

        /// <summary>
        /// While a reckoning runs, its obliterator ignores damage and destruction, shows a beam and
        /// keeps the rite's raid at the site; afterwards it is damaged like any piece and the raid
        /// can move.
        /// </summary>
        [Fact]
        public void DuringAReckoningItsObliteratorTakesNoHarmShowsItsBeamAndNoOtherRaidTakesOver()
        {
            try
            {
                ReckoningWorld.Arrive(game);
                // A Swamp raid unrelated to the rite, used to try to replace the running event.
                RandomEvent other = ReckoningWorld.Raid(game, "army_eikthyr", "Neck", Heightmap.Biome.Swamp);
                Incinerator obliterator = RiteWorld.Perform(game, WeatherKind.Crimson, Site);
                WearNTear wear = obliterator.GetComponent<WearNTear>();
                game.Host.Run(2);

                // The raid running stays the rite's own, at the obliterator.
                RandEventSystem.instance.SetRandomEvent(other, Vector3.zero);
                // The swap to a raid at the origin is refused, so the current event stays at the
                // site.
                Assert.Equal(Site, RandEventSystem.instance.GetCurrentRandomEvent().m_pos);
                Strike(wear);
                wear.Destroy();
                game.Host.Run(1);
                // Unity's bool conversion shows the obliterator was not destroyed.
                Assert.True(obliterator);
                // Health is still at its maximum after the strike.
                Assert.Equal(wear.m_health, wear.GetHealth());
                Assert.NotNull(GameObject.Find("TempestRite_ObliteratorBeam"));

                // Once it is over the obliterator is a piece like any other again.
                ReckoningWorld.Sanctuary(game, Site);
                RandEventSystem.instance.SetRandomEvent(other, Vector3.zero);
                // With the reckoning over, the raid at the origin replaces the rite's event.
                Assert.Equal(Vector3.zero, RandEventSystem.instance.GetCurrentRandomEvent().m_pos);
                Strike(wear);
                game.Host.Run(1);
                // The same strike now lowers the obliterator's health.
                Assert.True(wear.GetHealth() < wear.m_health);
                Assert.Null(GameObject.Find("TempestRite_ObliteratorBeam"));
            }
            finally
            {
                ReckoningWorld.Leave(game);
            }
        }

        /// <summary>
        /// One hit of 40 blunt damage at the piece's own position, enough to show any drop below
        /// full health.
        /// </summary>
        private static void Strike(WearNTear wear)
        {
            var hit = new HitData { m_point = wear.transform.position };
            hit.m_damage.m_blunt = 40f;
            wear.Damage(hit);
        }

        /// <summary>
        /// Ragnarok is refused too early and gives the keys back; with three bosses slain it raises
        /// them one at a time, buffed and marked, brings one back if it vanishes, and pays treasure
        /// when all have fallen.
        /// </summary>
        [Fact]
        public void RagnarokRaisesTheSlainBossesOneByOneBuffedAndMarkedAndPaysTreasureOrGivesTheKeysBackTooEarly()
        {
            try
            {
                // The treasure prefabs are made before the rite so the payout has items to draw
                // from.
                foreach (var treasure in new[] { "Amber", "AmberPearl", "Ruby", "SilverNecklace" }) RiteWorld.Item(game, treasure);
                ReckoningWorld.Arrive(game);

                // With only the first boss slain it is too early: the trophies go back into the obliterator.
                ReckoningWorld.Bosses(game, 1);
                Incinerator obliterator = RiteWorld.Perform(game, WeatherKind.Ragnarok, Site);
                game.Host.Run(60);
                Assert.False(WeatherState.IsActive(WeatherKind.Ragnarok));
                Assert.Contains(Messages.RagnarokTooEarly, Shown);
                // The too-early rite leaves the full key amount in the obliterator.
                Assert.Equal(ObliteratorKeys.Amount(WeatherKind.Ragnarok), Held(obliterator, WeatherKind.Ragnarok));

                // With the three slain, they rise one at a time, the weaker raised to the strongest and starred.
                ReckoningWorld.Bosses(game, 3);
                // Emptied here so the final non-empty check can only be met by the treasure paid
                // at the end.
                obliterator.m_container.GetInventory().RemoveAll();
                RiteWorld.Perform(game, WeatherKind.Ragnarok, Site);
                Assert.Contains(Messages.RagnarokBegins, Shown);

                // A boss gone without falling while the player is a moment outside rises again once they are back.
                game.Host.Run(6 * 60);
                // The one risen boss is destroyed rather than slain, which is the case where it
                // has to rise again.
                ZNetScene.instance.Destroy(Assert.Single(ReckoningWorld.Risen()).gameObject);
                game.Host.Run(4 * 60);
                // The player stands ten units beyond the Ragnarok radius and then comes back.
                ReckoningWorld.Place(game, Site + new Vector3(PluginConfig.Radius(WeatherKind.Ragnarok) + 10f, 0f, 0f));
                game.Host.Run(2 * 60);
                ReckoningWorld.Arrive(game);
                game.Host.Run(4 * 60);
                // Runs once for each configured boss. Every pass waits six seconds' worth of
                // frames and expects exactly one boss risen.
                for (int fallen = 0; fallen < PluginConfig.RagnarokBossCount.Value; fallen++)
                {
                    game.Host.Run(6 * 60);
                    Character boss = Assert.Single(ReckoningWorld.Risen());
                    Assert.Equal(string.Format(Messages.RagnarokRises, boss.m_name), Shown.Last());
                    int stars = RagnarokLook.StarsOf(boss);
                    // Each boss has 3000 maximum health, to within 1, whatever its stars.
                    Assert.Equal(3000f, boss.GetMaxHealth(), 1f);
                    // The glow child is present exactly when the boss has stars.
                    Assert.Equal(stars > 0, boss.transform.Find("TempestRite_RagnarokGlow") != null);
                    ReckoningWorld.Slay(game, boss);
                    Assert.Contains(string.Format(Messages.RagnarokFalls, boss.m_name), Shown.TakeLast(2));
                }
                game.Host.Run(60);
                Assert.False(WeatherState.IsActive(WeatherKind.Ragnarok));
                Assert.Contains(Messages.RagnarokSurvived, Shown);
                Assert.NotEmpty(obliterator.m_container.GetInventory().GetAllItems());
            }
            finally
            {
                ReckoningWorld.Leave(game);
            }
        }

        /// <summary>
        /// HoardBane raises three sleeping elites under domes, guards and a shielded boss. Waking
        /// and slaying each elite breaks the shield, a win pays coins, and ending it any other way
        /// returns the chest.
        /// </summary>
        [Fact]
        public void HoardBaneRaisesSleepingElitesAndAShieldedBossPaysTheHoardOnAWinAndGivesTheChestBackOtherwise()
        {
            try
            {
                // Every creature prefab the encounter may spawn is readied before the rite.
                foreach (string creature in new[] { "Skeleton_Hildir_nochest", "Skeleton", "Troll", "Abomination", "Wraith", "Greydwarf_Elite", "Greydwarf_Shaman", "Writhan", "BlobElite", "Ghost" })
                    ReckoningWorld.Prefab(game, creature);
                RiteWorld.Item(game, "Coins");
                ReckoningWorld.Arrive(game);

                // The chest's encounter rises: three elites asleep under their domes, with guards, and a shielded boss.
                // The world has slain the bosses, but the player answers that they have slain none, so the boss is not raised to them.
                ReckoningWorld.Bosses(game, 3);
                Incinerator obliterator = RiteWorld.Perform(game, WeatherKind.HoardBane, Site);
                game.Host.Run(60);
                var elites = ReckoningWorld.Risen().Where(one => HoardBaneArena.RoleOf(one) == HoardBaneArena.EliteRole).ToList();
                Character boss = Assert.Single(ReckoningWorld.Risen(), one => HoardBaneArena.RoleOf(one) == HoardBaneArena.BossRole);
                // The boss's ZDO carries 1.5 under IncursionArena.BossHealth.
                Assert.Equal(1.5f, boss.m_nview.GetZDO().GetFloat(IncursionArena.BossHealth));
                Assert.Equal(3, elites.Count);
                Assert.Contains(ReckoningWorld.Risen(), one => HoardBaneArena.RoleOf(one) == HoardBaneArena.GuardRole);
                var domes = Camera.main.GetComponent<ShieldDomeImageEffect>().m_shields.Values;
                Assert.All(elites, elite => Assert.True(HoardBaneArena.IsDormant(elite)));
                // Each elite has a dome centred within 0.1 units of it.
                Assert.All(elites, elite => Assert.Contains(domes, dome => Utils.DistanceXZ(dome.m_position, elite.transform.position) < 0.1f));
                ReckoningWorld.Slay(game, boss);
                // While shielded, the boss survives being slain.
                Assert.False(boss.IsDead());

                // Lost while the player is a moment outside, the boss rises again once they are back.
                ReckoningWorld.Place(game, Site + new Vector3(PluginConfig.Radius(WeatherKind.HoardBane) + 10f, 0f, 0f));
                // The lost notice is sent for the boss's ZDO while the player is outside the ring.
                ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_HoardBaneLost", boss.m_nview.GetZDO().m_uid);
                ReckoningWorld.Arrive(game);
                game.Host.Run(10 * 60);
                // Found again because the boss that rises again is a new character.
                boss = Assert.Single(ReckoningWorld.Risen(), one => HoardBaneArena.RoleOf(one) == HoardBaneArena.BossRole);
                Assert.True(HoardBaneArena.IsShielded(boss));

                // Entering a lair wakes its elite; each elite's fall is told, and the last breaks the boss's shield.
                foreach (Character elite in elites)
                {
                    // Standing two units from an elite, then half a second's worth of frames,
                    // wakes it.
                    ReckoningWorld.Place(game, elite.transform.position + new Vector3(2f, 0f, 0f));
                    game.Host.Run(30);
                    Assert.False(HoardBaneArena.IsDormant(elite));
                    // Taken before the kill so the expected fall message can be formatted.
                    string name = HoardBaneArena.NameOf(elite);
                    ReckoningWorld.Slay(game, elite);
                    Assert.Contains(string.Format(Messages.HoardBaneEliteFalls, name), Shown.TakeLast(2));
                }
                game.Host.Run(10);
                Assert.Equal(string.Format(Messages.HoardBaneShieldBreaks, boss.m_name), Shown.Last());
                Assert.False(HoardBaneArena.IsShielded(boss));
                ReckoningWorld.Slay(game, boss);
                game.Host.Run(60);
                Assert.False(WeatherState.IsActive(WeatherKind.HoardBane));
                Assert.Contains(Messages.HoardBaneSurvived, Shown);
                // The win pays between 300 and 800 coins into the obliterator.
                Assert.InRange(obliterator.m_container.GetInventory().CountItems("$item_coins"), 300, 800);

                // Ended any other way, the chest goes back into the obliterator.
                ReckoningWorld.Arrive(game);
                // Emptied so the chest counted afterwards can only be the one returned.
                obliterator.m_container.GetInventory().RemoveAll();
                RiteWorld.Perform(game, WeatherKind.HoardBane, Site);
                game.Host.Run(60);
                ReckoningWorld.Sanctuary(game, Site);
                game.Host.Run(60);
                Assert.Contains(Messages.HoardBaneFailedEnded + "\n" + Messages.HoardBaneChestReturned, Shown);
                // A single chest is returned.
                Assert.Equal(1, Held(obliterator, WeatherKind.HoardBane));
            }
            finally
            {
                ReckoningWorld.Leave(game);
            }
        }

        /// <summary>
        /// A player outside when Crimson begins is moved back out if they come in later. A ring
        /// left empty loses the reckoning and pays nothing.
        /// </summary>
        [Fact]
        public void APlayerOutsideWhenItBeginsIsMovedOutOfTheRingAndAnEmptyRingEndsCrimsonWithoutReward()
        {
            float radius = PluginConfig.Radius(WeatherKind.Crimson);
            try
            {
                // Ten units past the edge, so the player is outside when the rite begins.
                Player player = ReckoningWorld.Place(game, Site + new Vector3(radius + 10f, 0f, 0f));
                Incinerator obliterator = RiteWorld.Perform(game, WeatherKind.Crimson, Site);
                Assert.True(WeatherState.IsActive(WeatherKind.Crimson));

                // Coming in afterwards, the player is moved out past the edge.
                ReckoningWorld.Place(game, Site + new Vector3(10f, 0f, 0f));
                Assert.Equal(string.Format(Messages.IncursionMovedOut, Crimson), Shown.Last());
                // The player ends up between the radius and twenty units beyond it.
                Assert.InRange(Utils.DistanceXZ(player.transform.position, Site), radius, radius + 20f);

                // With nobody inside the ring, it is lost and pays nothing; the player outside hears so.
                game.Host.Run(7 * 60);
                Assert.False(WeatherState.IsActive(WeatherKind.Crimson));
                Assert.Equal(string.Format(Messages.IncursionLostFar, WeatherKinds.Colored(WeatherKind.Crimson)), Shown.Last());
                // Nothing is paid and no keys come back, so the obliterator is empty.
                Assert.Empty(obliterator.m_container.GetInventory().GetAllItems());
            }
            finally
            {
                ReckoningWorld.Leave(game);
            }
        }
    }
}
