/*
 * Drives the plug-in's area rites end to end against a shared running game: each test performs a
 * rite at a fixed centre, places or spawns objects inside and outside its 100 m circle, advances
 * the game, and compares the two sides. The tests share one game instance through the collection
 * fixture, so each one undoes what it changed (custom data, status effects, spawned creatures,
 * patches) and ends with DomainWorld.Clear before the next test starts. Positions are chosen
 * relative to Centre so "inside" lies 5 to 30 m from it and "outside" lies 105 to 120 m away.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AzuHoverStats;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanleRel.TempestRite;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Patches;
using UnityEngine;
using Xunit;

namespace TempestRite.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another and receive the same Game fixture
    /// through the primary constructor, which is why every test restores the state it altered.
    /// </summary>
    [Collection(nameof(Game))]
    public sealed class DomainTests(Game game)
    {
        // Where the rites are performed: the player starts 10 m away, inside the 100 m circle.
        private static readonly Vector3 Centre = new Vector3(10f, 0f, 0f);
        /// <summary>
        /// Key in the player's custom data whose presence means the domain border is switched off;
        /// removing it switches the border back on.
        /// </summary>
        private const string BorderOff = "TempestRite_DomainBorderOff";

        /// <summary>
        /// Centre is 10 m from the player's start, so the player begins inside the circle. Walking
        /// to x = -100 puts them 110 m out, past the 100 m radius; walking to x = -200 puts them
        /// 210 m out, past radius plus 100 m, where the circle's light is removed.
        /// </summary>
        [Fact]
        public void TheCircleShowsNearItsObliteratorAndItsBorderSwitchesOnTheShortcutInsideAndShortlyAfter()
        {
            try
            {
                RiteWorld.Perform(game, WeatherKind.VatBoil, Centre);
                Assert.NotNull(GameObject.Find("TempestRite_Domain_VatBoil").GetComponentInChildren<Light>());
                Assert.NotNull(GameObject.Find("TempestRite_DomainEdge"));
                Assert.Equal("On", DomainWorld.SlotText("TempestRite_DomainBorder"));

                DomainWorld.PressBorderShortcut(game);
                // The first press inside the circle switches the border off by adding the key,
                // which also turns the slot label to "Off" and removes the edge object.
                Assert.True(game.Host.Player.m_customData.ContainsKey(BorderOff));
                Assert.Equal("Off", DomainWorld.SlotText("TempestRite_DomainBorder"));
                Assert.Null(GameObject.Find("TempestRite_DomainEdge"));

                // Out of the circle the shortcut still works for 5 s, then the slot goes.
                DomainWorld.Walk(game, new Vector3(-100f, 0f, 0f));
                // Still within the grace period after leaving, so this press toggles back and
                // removes the key.
                DomainWorld.PressBorderShortcut(game);
                Assert.False(game.Host.Player.m_customData.ContainsKey(BorderOff));
                // Runs past the 5 s grace; the next press must do nothing, so the key stays absent
                // and the slot has no text.
                game.Host.Run(330);
                DomainWorld.PressBorderShortcut(game);
                Assert.False(game.Host.Player.m_customData.ContainsKey(BorderOff));
                Assert.Null(DomainWorld.SlotText("TempestRite_DomainBorder"));

                // Beyond the radius and 100 m more, the light goes too.
                DomainWorld.Walk(game, new Vector3(-200f, 0f, 0f));
                Assert.Null(GameObject.Find("TempestRite_Domain_VatBoil"));
            }
            finally
            {
                // Removes the key even when an assertion failed midway, so later tests start with
                // the border on.
                game.Host.Player.m_customData.Remove(BorderOff);
                DomainWorld.Clear(game);
            }
        }

        /// <summary>
        /// The first run lets the rite settle before its obliterator is destroyed; the second gives
        /// the end of the rite and its message time to arrive.
        /// </summary>
        [Fact]
        public void DestroyingTheObliteratorEndsItsRiteWithAWarningToThePlayersInside()
        {
            try
            {
                Incinerator obliterator = RiteWorld.Perform(game, WeatherKind.VatBoil, Centre);
                game.Host.Run(150);
                obliterator.GetComponent<WearNTear>().Destroy();
                game.Host.Run(150);

                Assert.False(WeatherState.IsActive(WeatherKind.VatBoil));
                Assert.Equal("The Vat-Boil Rite has ended: its obliterator was destroyed.", DomainWorld.LastMessage());
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        /// <summary>
        /// The Crimson rite is performed 30 m from the Vat-Boil obliterator, so that obliterator
        /// falls inside the Crimson bubble and its rite is cancelled; the message text is checked
        /// among all queued HUD messages, not only the last.
        /// </summary>
        [Fact]
        public void AnIncursionCancelsTheDomainRitesItCovers()
        {
            try
            {
                RiteWorld.Perform(game, WeatherKind.VatBoil, Centre);
                RiteWorld.Perform(game, WeatherKind.Crimson, Centre + new Vector3(0f, 0f, 30f));

                Assert.False(WeatherState.IsActive(WeatherKind.VatBoil));
                Assert.Contains("The Vat-Boil Rite is cancelled: its obliterator lies within the Crimson Rite's bubble.",
                    MessageHud.instance.m_messages.ConvertAll(message => message.m_text));
            }
            finally
            {
                // The Sanctuary Rite, performed outside the bubble, ends the incursion.
                WeatherSync.RequestChange(new List<WeatherKind> { WeatherKind.Sanctuary }, new Vector3(-400f, 0f, 0f));
                DomainWorld.Clear(game);
            }
            // Sits after the finally block, so it runs only when the test body passed, and checks
            // that the Sanctuary rite really ended the incursion.
            Assert.False(WeatherState.IsActive(WeatherKind.Crimson));
        }

        /// <summary>
        /// Both fermenters get the same base at the same time, so any gap in fermentation time
        /// comes from the circle's faster pace alone.
        /// </summary>
        [Fact]
        public void VatBoilSpeedsFermentersInItsCircleAndTheirHoverTellsWhenTheyAreReady()
        {
            try
            {
                // The world has run a while, so the fermenters' hurried start stays after its beginning.
                game.Host.Run(300);
                RiteWorld.Perform(game, WeatherKind.VatBoil, Centre);
                Fermenter inside = DomainWorld.Place<Fermenter>("fermenter", Centre + new Vector3(0f, 0f, 20f));
                Fermenter outside = DomainWorld.Place<Fermenter>("fermenter", Centre + new Vector3(-120f, 0f, 0f));
                DomainWorld.Fill(game, inside, "MeadBaseTasty");
                DomainWorld.Fill(game, outside, "MeadBaseTasty");
                game.Host.Run(240);

                // The inside fermenter must be ahead of the outside one by more than 2.5 after the
                // same run.
                Assert.True(inside.GetFermentationTime() > outside.GetFermentationTime() + 2.5);
                // 40 minutes of fermenting at twice the pace while the 20-minute rite lasts: ready within the hour.
                Assert.EndsWith("Vat-Boil Rite</color> <color=#c9c9c9>(fermenting and cooking go faster)</color>\n<color=#c9c9c9>Ready within the hour</color>",
                    inside.GetHoverText());
                // Outside the circle the hover is the game's unchanged text, with no rite line
                // appended.
                Assert.Equal("Fermenter ( $piece_fermenter_fermenting )", outside.GetHoverText());
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void VatBoilKeepsFoodCookedInItsCircleFromBurning()
        {
            try
            {
                DomainWorld.Oven(game);
                RiteWorld.Perform(game, WeatherKind.VatBoil, Centre);
                CookingStation inside = DomainWorld.Place<CookingStation>("piece_oven", Centre + new Vector3(0f, 0f, 20f));
                CookingStation outside = DomainWorld.Place<CookingStation>("piece_oven", Centre + new Vector3(-120f, 0f, 0f));
                DomainWorld.Cook(game, inside, "RawMeat");
                DomainWorld.Cook(game, outside, "RawMeat");
                // Cooked after 3 s, burnt after 6 s.
                game.Host.Run(480);

                // GetSlot reports the item name and status of slot 0; the other outputs are
                // discarded.
                inside.GetSlot(0, out string cooked, out _, out CookingStation.Status done, out _);
                outside.GetSlot(0, out string burnt, out _, out CookingStation.Status status, out _);
                Assert.Equal(("CookedMeat", CookingStation.Status.Done), (cooked, done));
                Assert.Equal(("Coal", CookingStation.Status.Burnt), (burnt, status));
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void KindredLetsTamedAnimalsInItsCircleBreedPastTheirCrowdLimit()
        {
            try
            {
                // A pregnancy chance of 1 makes every mating attempt succeed, and a crowd limit of
                // 2 means a herd of 3 is already over the limit, so only the rite's lifted limit
                // lets the inside herd breed.
                GameObject lox = DomainWorld.Prefab(game, "Lox", typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Procreation));
                lox.GetComponent<Procreation>().m_pregnancyChance = 1f;
                lox.GetComponent<Procreation>().m_maxCreatures = 2;
                RiteWorld.Perform(game, WeatherKind.Kindred, Centre);
                List<Character> herd = DomainWorld.Herd("Lox", Centre + new Vector3(0f, 0f, 20f), 3);
                // This herd stands 110 m from Centre, outside the circle, and serves as the
                // control.
                List<Character> other = DomainWorld.Herd("Lox", Centre + new Vector3(-110f, 0f, 0f), 3);
                // The animals look for a mate every 10 to 20 s.
                game.Host.Run(1300);

                // A non-zero pregnant value in the ZDO marks an animal as pregnant.
                Assert.All(herd, animal => Assert.NotEqual(0L, animal.m_nview.GetZDO().GetLong(ZDOVars.s_pregnant)));
                Assert.All(other, animal => Assert.Equal(0L, animal.m_nview.GetZDO().GetLong(ZDOVars.s_pregnant)));
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void PrimalHearthLetsWispLuresInItsCircleDrawMoreWisps()
        {
            try
            {
                GameObject lure = DomainWorld.Prefab(game, "piece_wisplure", typeof(ZNetView), typeof(WispSpawner));
                lure.GetComponent<WispSpawner>().m_wispPrefab = DomainWorld.Prefab(game, "LuredWisp", typeof(LuredWisp));
                // Switching off night-only spawning keeps the result independent of the time of
                // day.
                lure.GetComponent<WispSpawner>().m_onlySpawnAtNight = false;
                RiteWorld.Perform(game, WeatherKind.PrimalHearth, Centre);
                WispSpawner inside = DomainWorld.Place<WispSpawner>("piece_wisplure", Centre + new Vector3(0f, 0f, 20f));
                WispSpawner outside = DomainWorld.Place<WispSpawner>("piece_wisplure", Centre + new Vector3(-110f, 0f, 0f));
                // One wisp every 5 s while there is room: 3 around a lure, twice that in the circle.
                game.Host.Run(2400);

                // Each lure counts wisps in its own spawn area; the inside lure reaches 6, double
                // the usual 3.
                Assert.Equal(6, LuredWisp.GetWispsInArea(inside.transform.position, inside.m_maxSpawnedArea));
                Assert.Equal(3, LuredWisp.GetWispsInArea(outside.transform.position, outside.m_maxSpawnedArea));
            }
            finally
            {
                // Iterates a copy of the static wisp list, so the list may change while its wisps
                // are destroyed.
                foreach (LuredWisp wisp in LuredWisp.m_wisps.ToList()) Object.Destroy(wisp.gameObject);
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void TheVerdantHoverCountsTheHoursLeftOnCropsAndPickedBushes()
        {
            try
            {
                Plant sapling = DomainWorld.Prefab(game, "sapling_turnip", typeof(ZNetView), typeof(Plant)).GetComponent<Plant>();
                // Setting both the minimum and maximum grow time to 10000 s removes the random
                // range, so the remaining time is fixed.
                sapling.m_growTime = sapling.m_growTimeMax = 10000f;
                RiteWorld.Perform(game, WeatherKind.Verdant, Centre);
                Plant crop = DomainWorld.Place<Plant>("sapling_turnip", Centre + new Vector3(0f, 0f, 5f));
                Pickable bush = DomainWorld.Place<Pickable>("RaspberryBush", Centre + new Vector3(0f, 0f, -5f));
                // Picking the bush starts its regrowth timer, which the hover then reports.
                Assert.True(bush.Interact(game.Host.Player, false, false));

                // 10000 s to grow, twice as fast for the rite's 45 minutes: 7300 s left.
                Assert.EndsWith("<color=#c9c9c9>Ready within 3 h</color>", crop.GetHoverText());
                // Five hours to bear again: 15300 s left.
                Assert.EndsWith("<color=#c9c9c9>Ready within 5 h</color>", bush.GetHoverText());
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void AmberMendRepairsWornPiecesInItsCircle()
        {
            try
            {
                RiteWorld.Perform(game, WeatherKind.AmberMend, Centre);
                WearNTear inside = DomainWorld.Place<WearNTear>("wood_wall", Centre + new Vector3(0f, 0f, 20f));
                WearNTear outside = DomainWorld.Place<WearNTear>("wood_wall", Centre + new Vector3(-105f, 0f, 0f));
                // Both walls take 30 damage from 100 health; only the inside wall is brought back
                // to 100 during the run, while the outside wall stays at 70.
                inside.Damage(DomainWorld.Blow(30f));
                outside.Damage(DomainWorld.Blow(30f));
                game.Host.Run(60);

                Assert.Equal(100f, inside.GetHealth());
                Assert.Equal(70f, outside.GetHealth());
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void SovereignWardKeepsPlayerBuiltPiecesInItsCircleUnharmed()
        {
            try
            {
                RiteWorld.Perform(game, WeatherKind.SovereignWard, Centre);
                WearNTear inside = DomainWorld.Place<WearNTear>("wood_wall", Centre + new Vector3(0f, 0f, 20f));
                WearNTear outside = DomainWorld.Place<WearNTear>("wood_wall", Centre + new Vector3(-105f, 0f, 0f));
                // The ward protects only pieces with a player as creator, so both walls are given
                // the host player as creator before they are hit.
                inside.GetComponent<Piece>().SetCreator(game.Host.Player.GetPlayerID());
                outside.GetComponent<Piece>().SetCreator(game.Host.Player.GetPlayerID());
                inside.Damage(DomainWorld.Blow(30f));
                outside.Damage(DomainWorld.Blow(30f));

                // No run is needed here: the inside wall refuses the damage at once, while the
                // outside wall drops to 70.
                Assert.Equal(100f, inside.GetHealth());
                Assert.Equal(70f, outside.GetHealth());
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void HearthHaulLetsThePlayerInItsCircleCarryMoreAndNotTireWhenOverloaded()
        {
            // Held outside the try block so the finally block can empty the inventory and restore
            // stamina.
            Player player = game.Host.Player;
            try
            {
                RiteWorld.Perform(game, WeatherKind.HearthHaul, Centre);
                player.SetStamina(player.GetMaxStamina());
                // 700 stones weigh 700, more than even the rite's 600.
                Assert.True(player.GetInventory().AddItem(RiteWorld.Item(game, "Stone"), 700));
                // The carry limit is 600 inside the circle and 300 after walking out.
                Assert.Equal(600f, player.GetMaxCarryWeight());
                float rested = player.GetStamina();
                game.Host.Run(60);
                Assert.Equal(rested, player.GetStamina());

                DomainWorld.Walk(game, new Vector3(-100f, 0f, 0f));
                game.Host.Run(60);
                Assert.Equal(300f, player.GetMaxCarryWeight());
                // Once outside, the overloaded player loses stamina over the same run.
                Assert.True(player.GetStamina() < rested);
            }
            finally
            {
                player.GetInventory().RemoveAll();
                player.SetStamina(player.GetMaxStamina());
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void HearthKindleRestsThePlayerInItsCircleSoonerAndLonger()
        {
            SEMan effects = game.Host.Player.GetSEMan();
            // The comfort level is saved so the finally block can put back the value the shared
            // player had.
            int comfort = game.Host.Player.m_comfortLevel;
            try
            {
                RiteWorld.Perform(game, WeatherKind.HearthKindle, Centre);
                // Comfort 1 gives a known rest length, 300 s, which the rite stretches to 450 s.
                game.Host.Player.m_comfortLevel = 1;
                effects.AddStatusEffect(DomainWorld.Resting());
                // The game's 10 s of resting before the player is rested, at twice the pace.
                game.Host.Run(330);

                StatusEffect rested = effects.GetStatusEffect(SEMan.s_statusEffectRested);
                Assert.NotNull(rested);
                // The game's 300 s of rest at comfort 1, half as long again.
                Assert.Equal(450f, rested.m_ttl);
                Assert.Equal("The kindled hearth rests you. $se_rested_comfort:1", DomainWorld.LastMessage());
            }
            finally
            {
                game.Host.Player.m_comfortLevel = comfort;
                effects.RemoveAllStatusEffects();
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void MantleAnchorKeepsItemsDroppedInItsCircle()
        {
            try
            {
                RiteWorld.Perform(game, WeatherKind.MantleAnchor, Centre);
                // The inside drop is 20 m from Centre and the outside drop 105 m away; only the
                // inside hover names the rite.
                ItemDrop inside = DomainWorld.Drop(game, "Coal", Centre + new Vector3(0f, 0f, 20f));
                ItemDrop outside = DomainWorld.Drop(game, "Coal", Centre + new Vector3(-105f, 0f, 0f));
                // The spawn time stored in the ZDO is the clock the game uses to decide when an
                // item on the ground despawns.
                long dropped = inside.m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime);
                Assert.Contains("Pitch-Seal Rite", inside.GetHoverText());
                Assert.DoesNotContain("Pitch-Seal Rite", outside.GetHoverText());

                // Past a minute, the anchor moves the item's despawn clock on; the other one ages.
                game.Host.Run(4300);
                // Inside, the stored spawn time has moved forward, so the item ages from a later
                // start; outside it is unchanged.
                Assert.True(inside.m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) > dropped);
                Assert.Equal(dropped, outside.m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime));
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void ElderSproutTurnsStumpsInItsCircleIntoSaplings()
        {
            // Declared before the try block so the finally block can remove the sapling even when
            // an assertion fails after it was found.
            ZDO sprouted = null;
            try
            {
                RiteWorld.Perform(game, WeatherKind.ElderSprout, Centre);
                ZDO inside = DomainWorld.Place<ZNetView>("Beech_Stub", Centre + new Vector3(0f, 0f, 20f)).GetZDO();
                ZDO outside = DomainWorld.Place<ZNetView>("Beech_Stub", Centre + new Vector3(-105f, 0f, 0f)).GetZDO();
                // The rite looks for stumps every 10 s.
                game.Host.Run(660);

                Assert.Null(ZDOMan.instance.GetZDO(inside.m_uid));
                Assert.NotNull(ZDOMan.instance.GetZDO(outside.m_uid));
                // Single throws unless exactly one object in the world has the sapling prefab
                // hash, which proves a single stump was turned and no sapling is left over.
                sprouted = System.Linq.Enumerable.Single(ZDOMan.instance.m_objectsByID.Values,
                    zdo => zdo.GetPrefab() == "Beech_Sapling".GetStableHashCode());
                Assert.Equal(inside.GetPosition(), sprouted.GetPosition());
            }
            finally
            {
                // Removes the sapling so the world holds none when a later test counts them.
                if (sprouted != null) ZDOMan.instance.DestroyZDO(sprouted);
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void AetherClearStandsADemisterOverItsObliteratorWhileItLasts()
        {
            try
            {
                RiteWorld.Perform(game, WeatherKind.AetherClear, Centre);
                GameObject ball = GameObject.Find("TempestRite_AetherClear");
                Assert.NotNull(ball.GetComponent<Demister>());
                // The demister's force field reaches 100 m, the same as the circle's radius, and
                // is centred over the obliterator on the x axis.
                Assert.Equal(100f, ball.GetComponent<ParticleSystemForceField>().endRange);
                Assert.Equal(Centre.x, ball.transform.position.x);
            }
            finally
            {
                DomainWorld.Clear(game);
            }
            // Runs after Clear, and only when the body passed, to check that the demister goes
            // when the rite ends.
            Assert.Null(GameObject.Find("TempestRite_AetherClear"));
        }

        [Fact]
        public void SentrySightTurretsInItsCircleSeeTwiceAsFar()
        {
            try
            {
                DomainWorld.Creature(game);
                DomainWorld.Prefab(game, "piece_turret", typeof(ZNetView), typeof(Piece), typeof(Turret));
                RiteWorld.Perform(game, WeatherKind.SentrySight, Centre);
                Turret inside = DomainWorld.Place<Turret>("piece_turret", Centre);
                Turret outside = DomainWorld.Place<Turret>("piece_turret", Centre + new Vector3(-110f, 0f, 0f));
                // Boars 45 m ahead of each, beyond a turret's own 30 m.
                Character seen = DomainWorld.Place<Character>("Boar", inside.transform.position + new Vector3(0f, 0f, 45f));
                DomainWorld.Place<Character>("Boar", outside.transform.position + new Vector3(0f, 0f, 45f));
                game.Host.Run(60);

                Assert.Equal(seen, inside.m_target);
                Assert.Null(outside.m_target);
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void HarrowSpurSpeedsSpawnersInItsCircleAndTheirHoverSaysHowMuch()
        {
            try
            {
                DomainWorld.Creature(game);
                GameObject nest = DomainWorld.Prefab(game, "Spawner_GreydwarfNest", typeof(ZNetView), typeof(SpawnArea), typeof(HoverText));
                // The nest's only spawn entry is the boar prefab, and its hover text is the nest's
                // name token.
                nest.GetComponent<SpawnArea>().m_prefabs = new List<SpawnArea.SpawnData> { new SpawnArea.SpawnData { m_prefab = DomainWorld.Prefab(game, "Boar") } };
                nest.GetComponent<HoverText>().m_text = "$enemy_greydwarfnest";
                RiteWorld.Perform(game, WeatherKind.HarrowSpur, Centre);
                SpawnArea inside = DomainWorld.Place<SpawnArea>("Spawner_GreydwarfNest", Centre + new Vector3(0f, 0f, 20f));
                SpawnArea outside = DomainWorld.Place<SpawnArea>("Spawner_GreydwarfNest", Centre + new Vector3(-110f, 0f, 0f));
                // Worked example: 30 s between spawns at three times the pace is 10 s; the run
                // lasts just past that, so the inside nest has spawned and reset its timer to 0,
                // while the outside nest's timer has reached only 10 of its 30 s.
                game.Host.Run(660);

                // 30 s between spawns, three times as fast: a spawn after 10 s, none yet outside.
                Assert.Equal(0f, inside.m_spawnTimer);
                Assert.Equal(10f, outside.m_spawnTimer);
                Assert.EndsWith("<color=#c9c9c9>Spawns every 10 s, up to 6 around it</color>", inside.GetComponent<HoverText>().GetHoverText());

                // Inside, the nest spawns past its usual three around it; outside it stops at three.
                Assert.All(Enumerable.Range(0, 3), _ => Assert.True(inside.SpawnOne()));
                Assert.Equal(4, Character.GetAllCharacters().Count(boar => !boar.IsPlayer() && Vector3.Distance(boar.transform.position, inside.transform.position) <= inside.m_nearRadius));
                // Select is lazy, so Assert.Equal calls SpawnOne four times in order; the outside
                // nest has no boars yet, so the first three succeed and the fourth is refused at
                // the cap of 3.
                Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(_ => outside.SpawnOne()));
            }
            finally
            {
                // Destroys every non-player character through the network scene, including those
                // the nests spawned, using a copied list because the character list changes as
                // they are destroyed.
                foreach (Character spawned in Character.GetAllCharacters().Where(creature => !creature.IsPlayer()).ToList())
                    ZNetScene.instance.Destroy(spawned.gameObject);
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void PackwardSendsCreaturesOutOfItsCircleWithTheScaredIconOnTheirPlates()
        {
            try
            {
                DomainWorld.Creature(game);
                RiteWorld.Perform(game, WeatherKind.Packward, Centre);
                // This boar stands 5 m from Centre; it must end further than 5 m out, flagged as
                // fleeing, with the scared icon on its plate.
                Character inside = DomainWorld.Place<Character>("Boar", new Vector3(5f, 0f, 0f));
                Character outside = DomainWorld.Place<Character>("Boar", Centre + new Vector3(-110f, 0f, 0f));
                game.Host.Run(60);

                // The mood is read from the creature's ZDO, the same data the plate icon is
                // checked against.
                Assert.Equal(CreatureRites.Mood.Fleeing, CreatureRites.MoodOf(inside.m_nview.GetZDO()));
                Assert.True(Utils.DistanceXZ(inside.transform.position, Centre) > 5f);
                Assert.True(DomainWorld.Icon(inside, "TempestRite_Scared"));
                Assert.Equal(CreatureRites.Mood.None, CreatureRites.MoodOf(outside.m_nview.GetZDO()));
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void CarrionDrawsCreaturesInItsCircleToItsCentreWithTheDrawnIconOnTheirPlates()
        {
            try
            {
                DomainWorld.Creature(game);
                RiteWorld.Perform(game, WeatherKind.Carrion, Centre);
                // This point is about 28.3 m from Centre, the square root of 20 squared plus 20
                // squared; after the run the boar must be more than 5 m closer, under about 23.3
                // m.
                Vector3 at = new Vector3(-10f, 0f, 20f);
                Character inside = DomainWorld.Place<Character>("Boar", at);
                game.Host.Run(120);

                Assert.True(Utils.DistanceXZ(inside.transform.position, Centre) < Utils.DistanceXZ(at, Centre) - 5f);
                Assert.True(DomainWorld.Icon(inside, "TempestRite_Drawn"));
            }
            finally
            {
                DomainWorld.Clear(game);
            }
        }

        [Fact]
        public void WithAzuHoverStatsInstalledItsFermenterTimerShowsTheRiteSpedTime()
        {
            // BepInEx loads the add-on before the plug-in that names it as a soft dependency, and
            // the plug-in's start then applies the patches on it, as here.
            AzuHoverStatsPlugin addOn = new GameObject("AzuHoverStats").AddComponent<AzuHoverStatsPlugin>();
            // Uses the plug-in's own Harmony id, so the finally block removes, by that id, the
            // patches on the add-on's Utilities methods.
            var harmony = new Harmony("LanleRel.TempestRite");
            try
            {
                // Fails unless the plug-in declares a BepInDependency on the add-on's GUID, which
                // is the ordering the comment above relies on.
                Assert.Contains(typeof(Plugin).GetCustomAttributes<BepInDependency>(), dependency => dependency.DependencyGUID == addOn.Info.Metadata.GUID);
                // Applies every non-public nested patch class of AzuHoverStatsPatches, as the
                // plug-in's start would.
                foreach (System.Type patch in typeof(AzuHoverStatsPatches).GetNestedTypes(BindingFlags.NonPublic))
                    harmony.CreateClassProcessor(patch).Patch();

                RiteWorld.Perform(game, WeatherKind.VatBoil, Centre);
                Fermenter inside = DomainWorld.Place<Fermenter>("fermenter", Centre + new Vector3(0f, 0f, 20f));
                Fermenter outside = DomainWorld.Place<Fermenter>("fermenter", Centre + new Vector3(-120f, 0f, 0f));
                DomainWorld.Fill(game, inside, "MeadBaseTasty");
                DomainWorld.Fill(game, outside, "MeadBaseTasty");

                // 40 minutes of fermenting, at twice the pace in the rite's circle.
                Assert.StartsWith("(20m ", Utilities.GetFermenterString(inside));
                Assert.Equal("(40m 0s)", Utilities.GetFermenterString(outside));
                // The station's own hover leaves the time to the add-on.
                Assert.DoesNotContain("Ready within", inside.GetHoverText());
            }
            finally
            {
                // Materialises the list before unpatching, since unpatching changes the set that
                // GetPatchedMethods reports.
                foreach (MethodBase method in harmony.GetPatchedMethods().Where(method => method.DeclaringType == typeof(Utilities)).ToList())
                    harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
                // Removes the add-on from the chainloader's plugin list so later tests in the
                // shared game run as if it were not installed.
                Chainloader.PluginInfos.Remove(addOn.Info.Metadata.GUID);
                Object.Destroy(addOn.gameObject);
                DomainWorld.Clear(game);
            }
        }
    }
}
