/*
 * Exercises the weather-rite feature from start to finish inside one shared running game. Tests
 * build, open or pull an obliterator and burn key items at it, then check the weather state, HUD
 * messages, panels, status effects and save file that result. Every test runs against the same
 * Game instance, so each one ends any rites it started with RiteWorld.EndAll in a finally block
 * and sets back any config entry it changed, because leftovers would change what later tests see.
 * Networked tests use RemoteGame peers that send a version and peer info before any routed call,
 * then read replies through Heard.
 */
using System.IO;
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
    /// The Collection attribute places the class in the collection named after Game, so xUnit gives
    /// every test the same fixture and does not run the tests of that collection in parallel. The
    /// primary constructor keeps that fixture for all the tests.
    /// </summary>
    [Collection(nameof(Game))]
    public sealed class RiteTests(Game game)
    {
        /// <summary>
        /// The spot where obliterators are placed and domain rites are performed. The second
        /// obliterator in the first test sits 4 units along x from here, at (7, 0, 3).
        /// </summary>
        private static readonly Vector3 Here = new Vector3(3f, 0f, 3f);

        /// <summary>
        /// This is read through the host on every access rather than cached once.
        /// </summary>
        private Player Player => game.Host.Player;

        /// <summary>
        /// Tests read this right after an action, so it is only the action's own message when
        /// nothing else was queued in between.
        /// </summary>
        private string LastMessage => MessageHud.instance.m_messages.Last().m_text;

        [Fact]
        public void BuildingOrUsingAnObliteratorRecordsItAndAnnouncesTheKnownRites()
        {
            // Player custom-data key that marks an obliterator as found. The test removes it
            // first, so it starts from the not-found state whatever earlier tests did.
            const string found = "TempestRite_ObliteratorFound";
            var unlocks = MessageHud.instance.m_unlockMsgQueue;
            // Two rites whose items the player has not learnt yet.
            var unknown = WeatherKinds.All.Where(kind => PluginConfig.IsEnabled(kind) && !ObliteratorKeys.IsKnown(kind)).Take(2).ToArray();
            try
            {
                Player.m_customData.Remove(found);
                // The unlock count is taken before learning the first item. It must stay the same,
                // because nothing is announced while no obliterator has been found.
                int before = unlocks.Count;
                Player.AddKnownItem(RiteWorld.Item(game, RiteWorld.Keys(unknown[0])[0]).GetComponent<ItemDrop>().m_itemData);
                Assert.Equal(before, unlocks.Count);

                // Building sets the found key. Skip(before) limits the search to unlocks queued
                // since the count, and one of them must be a NewRite naming the rite whose item
                // was learnt beforehand.
                RiteWorld.Build(game, Here);
                Assert.True(Player.m_customData.ContainsKey(found));
                Assert.Contains(unlocks.Skip(before), unlock => unlock.m_topic == Messages.NewRite && unlock.m_description == WeatherKinds.Name(unknown[0]));

                // Once found, each rite whose item is learnt is announced as it is learnt.
                Player.AddKnownItem(RiteWorld.Item(game, RiteWorld.Keys(unknown[1])[0]).GetComponent<ItemDrop>().m_itemData);
                // unknown[1] was not known when the obliterator was built, so its announcement can
                // only come from this AddKnownItem, which makes it the newest unlock.
                Assert.Equal(WeatherKinds.Name(unknown[1]), unlocks.Last().m_description);

                // Pulling the lever of an obliterator counts as finding it too.
                Player.m_customData.Remove(found);
                // The found key was cleared again just before this line, so finding it afterwards
                // can only come from the pull on this second obliterator at (7, 0, 3).
                RiteWorld.Pull(game, RiteWorld.Obliterator(game, Here + Vector3.right * 4f));
                Assert.True(Player.m_customData.ContainsKey(found));
            }
            finally
            {
                // This runs even when an assertion fails, so no rite from this test stays active
                // for the next one.
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void KeysBurntAtTheObliteratorPerformTheirRites()
        {
            try
            {
                // Perform returns the obliterator it used. The caller is stored as the host
                // player, and the announcement is the second-newest HUD message, so one more
                // message follows it.
                var obliterator = RiteWorld.Perform(game, WeatherKind.Clear, Here);
                Assert.True(WeatherState.IsActive(WeatherKind.Clear));
                Assert.Equal(TempestRite.Host.GameHost.PlayerName, WeatherState.CalledBy(WeatherKind.Clear));
                Assert.Equal(string.Format(Messages.RiteByYou, WeatherKinds.Colored(WeatherKind.Clear), WeatherKinds.Performed(WeatherKind.Clear)),
                    MessageHud.instance.m_messages[^2].m_text);
                // The keys are gone, and a rite leaves no coal.
                Assert.Empty(obliterator.m_container.GetInventory().GetAllItems());

                // Verdant keeps the position where it was performed, which here equals Here.
                RiteWorld.Perform(game, WeatherKind.Verdant, Here);
                Assert.True(WeatherState.IsActive(WeatherKind.Verdant));
                Assert.Equal(Here, WeatherState.Position(WeatherKind.Verdant));
                // Starting CryptDelver leaves Clear running, so one rite does not replace another
                // and several can be active at once.
                RiteWorld.Perform(game, WeatherKind.CryptDelver, Here);
                Assert.True(WeatherState.IsActive(WeatherKind.CryptDelver));
                Assert.True(WeatherState.IsActive(WeatherKind.Clear));
            }
            finally
            {
                RiteWorld.EndAll(game);
            }
            // These checks sit after the finally block, so they show that EndAll itself ends each
            // of the three rites.
            Assert.False(WeatherState.IsActive(WeatherKind.Clear));
            Assert.False(WeatherState.IsActive(WeatherKind.Verdant));
            Assert.False(WeatherState.IsActive(WeatherKind.CryptDelver));
        }

        [Fact]
        public void TheServerPerformsAValidatedClientsRequestForEveryoneAndRefusesWhatItMayNot()
        {
            // Two fake non-server peers: one with the mod, and one created with hasMod false.
            using var client = new RemoteGame("client-rites", remoteIsServer: false);
            using var vanilla = new RemoteGame("client-vanilla", remoteIsServer: false, hasMod: false);
            try
            {
                // A client the version check hasn't validated is not heard.
                PluginConfig.RequireModOnClients.Value = Toggle.Off;
                // The vanilla peer sends only peer info and no version. Even with the mod not
                // required, its Mist request neither starts Mist nor gets a refusal back, so
                // requests from peers without a version are dropped without a reply.
                vanilla.SendPeerInfo();
                vanilla.SendRouted("TempestRite_Request", RiteWorld.Request(Here, WeatherKind.Mist));
                Assert.False(WeatherState.IsActive(WeatherKind.Mist));
                Assert.Empty(vanilla.Heard("TempestRite_Refused"));

                // The modded client sends its version before its peer info. After that its Mist
                // request is performed on the server.
                client.SendVersion("1.0.2");
                client.SendPeerInfo();
                client.SendRouted("TempestRite_Request", RiteWorld.Request(Here, WeatherKind.Mist));
                Assert.True(WeatherState.IsActive(WeatherKind.Mist));
                // The client hears exactly one state package, read out of the routed parameters.
                // It begins with the int 1 followed by Mist's int value, the same layout the
                // request uses further down.
                ZPackage state = client.Heard("TempestRite_State").Single().ReadPackage();
                Assert.Equal(1, state.ReadInt());
                Assert.Equal((int)WeatherKind.Mist, state.ReadInt());
                // On the server's own HUD the caller is the remote player, so the message uses the
                // RiteBy form with "Remote" rather than RiteByYou.
                Assert.Equal(string.Format(Messages.RiteBy, "Remote", WeatherKinds.Colored(WeatherKind.Mist), WeatherKinds.Performed(WeatherKind.Mist)), LastMessage);

                // Two refusals follow. A disabled Rain is refused with code 2; Rain enabled again
                // but limited to admins is refused with code 1 to this non-admin client. The codes
                // arrive in that order, and Mist stays active, so refusals leave running rites
                // alone.
                PluginConfig.For(WeatherKind.Rain)!.Enabled.Value = Toggle.Off;
                client.SendRouted("TempestRite_Request", RiteWorld.Request(Here, WeatherKind.Rain));
                PluginConfig.For(WeatherKind.Rain)!.Enabled.Value = Toggle.On;
                PluginConfig.WhoCanChange.Value = WeatherPermission.AdminsOnly;
                client.SendRouted("TempestRite_Request", RiteWorld.Request(Here, WeatherKind.Rain));
                Assert.Equal(new[] { 2, 1 }, client.Heard("TempestRite_Refused").Select(refused => refused.ReadPackage().ReadInt()));
                Assert.True(WeatherState.IsActive(WeatherKind.Mist));
            }
            finally
            {
                // Sets the three shared settings back to Rain enabled, anyone may change and mod
                // required, whatever point the test reached.
                PluginConfig.For(WeatherKind.Rain)!.Enabled.Value = Toggle.On;
                PluginConfig.WhoCanChange.Value = WeatherPermission.Anyone;
                PluginConfig.RequireModOnClients.Value = Toggle.On;
                client.Dispose();
                vanilla.Dispose();
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void ARefusedRiteKeepsItsKeysInTheHatchAndIsRefusedToAClientWithItsReason()
        {
            // A Rally-Horn call holds while a player still owes an answer; another call is refused.
            using var client = new RemoteGame("client-rally", remoteIsServer: false);
            // The client is validated before the try block, so the request it sends later is
            // heard.
            client.SendVersion("1.0.2");
            client.SendPeerInfo();
            try
            {
                // The first RallyHorn call starts and holds. The second call at the same spot is
                // refused, and the refusal reason joined with the keys-kept note appears among the
                // last three messages.
                var obliterator = RiteWorld.Perform(game, WeatherKind.RallyHorn, Here);
                RiteWorld.Perform(game, WeatherKind.RallyHorn, Here);
                Assert.Contains(MessageHud.instance.m_messages.TakeLast(3), message => message.m_text == Messages.RallyPendingRefused + "\n" + Messages.IncursionKeysKept);
                // The refused call's keys stay in the hatch as one stack of the first RallyHorn
                // key item.
                Assert.Equal(RiteWorld.Keys(WeatherKind.RallyHorn)[0], obliterator.m_container.GetInventory().GetAllItems().Single().m_dropPrefab.name);

                // The same refusal sent to a remote client carries code 3 followed by the reason
                // text.
                client.SendRouted("TempestRite_Request", RiteWorld.Request(Here, WeatherKind.RallyHorn));
                ZPackage refused = client.Heard("TempestRite_Refused").Single().ReadPackage();
                // The tuple compare checks the code and the text together, read in the order they
                // were written.
                Assert.Equal((3, Messages.RallyPendingRefused), (refused.ReadInt(), refused.ReadString()));
            }
            finally
            {
                client.Dispose();
                // Advances the game before ending rites. The timing tests below show that Run(n)
                // moves the game on by about n/60 seconds, so this is about one second.
                game.Host.Run(60);
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void AClientsPullAsksTheServerWhichAnswersWithItsStateOrARefusal()
        {
            try
            {
                // ClientSession makes this game act as a client, and the RemoteGame plays the
                // server. Perform therefore sends a request and does not start Mist locally.
                using var session = new ClientSession();
                using var server = new RemoteGame("server-rites", remoteIsServer: true);
                server.SendVersion("1.0.2");
                server.SendPeerInfo();

                RiteWorld.Perform(game, WeatherKind.Mist, Here);
                ZPackage request = server.Heard("TempestRite_Request").Single().ReadPackage();
                Assert.Equal((1, (int)WeatherKind.Mist), (request.ReadInt(), request.ReadInt()));
                Assert.False(WeatherState.IsActive(WeatherKind.Mist));

                // The state names this session's uid as the caller, so the local HUD uses the
                // RiteByYou form. Mist is listed as running and paired with the value 600.
                server.SendRouted("TempestRite_State", RiteWorld.State(Here, session.Net.GetUID(), new[] { WeatherKind.Mist }, (WeatherKind.Mist, 600f)));
                Assert.True(WeatherState.IsActive(WeatherKind.Mist));
                Assert.Equal(string.Format(Messages.RiteByYou, WeatherKinds.Colored(WeatherKind.Mist), WeatherKinds.Performed(WeatherKind.Mist)), LastMessage);

                // A refusal with text shows that text as it is.
                server.SendRouted("TempestRite_Refused", Refusal(3, "Not here."));
                Assert.Equal("Not here.", LastMessage);
                // With an empty text, the client shows its own RefusedDisabled message for code 2
                // instead.
                server.SendRouted("TempestRite_Refused", Refusal(2, ""));
                Assert.Equal(Messages.RefusedDisabled, LastMessage);

                // A state with nothing running ends what ran.
                server.SendRouted("TempestRite_State", RiteWorld.State(Here, 0L, new WeatherKind[0]));
                // Mist was active only because of the earlier state, so a new state replaces what
                // ran rather than adding to it.
                Assert.False(WeatherState.IsActive(WeatherKind.Mist));
                RiteWorld.EndAll(game);
            }
            finally
            {
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void AClientAsksForTheStateUntilTheFirstArrives()
        {
            try
            {
                using var session = new ClientSession();
                using var server = new RemoteGame("server-state", remoteIsServer: true);
                server.SendVersion("1.0.2");
                server.SendPeerInfo();

                // About 25 seconds without any state produce exactly three state requests, so the
                // client keeps asking while no state has come.
                game.Host.Run(25 * 60);
                Assert.Equal(3, server.Heard("TempestRite_StateRequest").Count);
                // The first state starts Aurora. Thirty more seconds add no request, so the asking
                // stops once a state has arrived.
                server.SendRouted("TempestRite_State", RiteWorld.State(Here, 0L, new WeatherKind[0], (WeatherKind.Aurora, 600f)));
                Assert.True(WeatherState.IsActive(WeatherKind.Aurora));
                game.Host.Run(30 * 60);
                Assert.Equal(3, server.Heard("TempestRite_StateRequest").Count);
                // An empty state ends Aurora before EndAll runs.
                server.SendRouted("TempestRite_State", RiteWorld.State(Here, 0L, new WeatherKind[0]));
            }
            finally
            {
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void TheWorldsRitesAreSavedAsTheyRunAndOnQuitAndGoOnAtTheNextStart()
        {
            // The save file is named after the world with a .txt ending, inside a
            // LanleRel.TempestRite folder under the config folder. SavedRemaining reads its lines
            // as kind;remaining.
            string file = Path.Combine(game.ConfigFolder, "LanleRel.TempestRite", ZNet.instance.GetWorldName() + ".txt");
            try
            {
                RiteWorld.Perform(game, WeatherKind.Mist, Here);
                float full = WeatherState.Duration(WeatherKind.Mist);
                // After about 31 seconds the saved remaining time lies between full - 31 and full
                // - 1, so a save happened while the rite was running.
                game.Host.Run(31 * 60);
                Assert.InRange(SavedRemaining(file, WeatherKind.Mist), full - 31f, full - 1f);

                // Ten more seconds pass, then the restart saves on quit. About 41 seconds are now
                // gone, so the saved and resumed remaining times lie between full - 42 and full -
                // 40.
                game.Host.Run(10 * 60);
                RiteWorld.Restart(game);
                Assert.InRange(SavedRemaining(file, WeatherKind.Mist), full - 42f, full - 40f);
                Assert.True(WeatherState.IsActive(WeatherKind.Mist));
                Assert.InRange(WeatherState.Remaining(WeatherKind.Mist), full - 42f, full - 40f);
            }
            finally
            {
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void TheOpenObliteratorsFlapSwitchesItOnAndOpensTheRitesPanelWhoseSlotsPutTheKeysIn()
        {
            // Name of the first key item that performs Mist; the test uses it both to find the
            // item and for button names.
            string mist = RiteWorld.Keys(WeatherKind.Mist)[0];
            try
            {
                Player.AddKnownItem(RiteWorld.Item(game, mist).GetComponent<ItemDrop>().m_itemData);
                // The player carries exactly the key amount for Mist, so clicking its slot must
                // move all of them into the hatch and leave none behind.
                Player.GetInventory().AddItem(RiteWorld.Item(game, mist), ObliteratorKeys.Amount(WeatherKind.Mist));
                var obliterator = RiteWorld.Obliterator(game, Here);
                RiteWorld.Open(game, obliterator);
                // Switched off, the flap offers only its switch.
                Assert.NotNull(RiteWorld.Button("TempestRiteSwitch"));
                Assert.Null(RiteWorld.Button("TempestRiteRites"));

                // Only after switching on does the rites button appear on the flap.
                RiteWorld.Click(game, "TempestRiteSwitch");
                Assert.True(ObliteratorSwitch.IsOn(obliterator));
                RiteWorld.Click(game, "TempestRiteRites");
                Assert.True(RitesPanel.IsOpen);
                // A tab per group of rites; on the Atmospheric one a row per known rite, with its slots.
                Assert.Equal(WeatherKinds.Groups.Select(group => "Tab" + group), RiteWorld.Buttons().Where(name => name.StartsWith("Tab")));
                RiteWorld.Click(game, "Tab" + RiteGroup.Atmospheric);
                // Rows are named Rite_ plus the kind. There is no row for Thunderstorm, whose item
                // this test does not teach.
                var row = InventoryGui.instance.m_container.GetComponentsInChildren<Transform>().Single(part => part.name == "Rite_Mist");
                Assert.NotNull(row.Find("RiteIcon").GetComponent<UnityEngine.UI.Image>().sprite);
                Assert.Null(InventoryGui.instance.m_container.GetComponentsInChildren<Transform>().FirstOrDefault(part => part.name == "Rite_Thunderstorm"));

                RiteWorld.Click(game, "Item_" + mist);
                // CountItems matches the shared name, which is "$item_" followed by the lowercased
                // key name.
                Assert.Equal(ObliteratorKeys.Amount(WeatherKind.Mist), obliterator.m_container.GetInventory().CountItems("$item_" + mist.ToLowerInvariant()));
                Assert.Equal(0, Player.GetInventory().CountItems("$item_" + mist.ToLowerInvariant()));
                // Once its keys are in, the row's text contains PanelReady.
                Assert.Contains(Messages.PanelReady, row.Find("Text").GetComponent<TMPro.TMP_Text>().text);

                RiteWorld.Click(game, "Close");
                Assert.False(RitesPanel.IsOpen);
            }
            finally
            {
                // This runs in the finally block, so a failed assertion does not leave the
                // container open for the next test.
                RiteWorld.Close(game);
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void TheTextsDialogHasAKnownRitesPageWithEachKnownRiteItsItemDurationAndIcon()
        {
            string mist = RiteWorld.Keys(WeatherKind.Mist)[0];
            Player.AddKnownItem(RiteWorld.Item(game, mist).GetComponent<ItemDrop>().m_itemData);
            // The first enabled rite whose item is still unknown must not be named on the page.
            WeatherKind unknown = WeatherKinds.All.First(kind => PluginConfig.IsEnabled(kind) && !ObliteratorKeys.IsKnown(kind));
            TextsDialog texts = InventoryGui.instance.m_textsDialog;
            try
            {
                InventoryGui.instance.OnOpenTexts();
                // The compendium page is expected at index 1, or at the last index when there are
                // fewer than two texts. For example, with 5 texts it is 1, and with a single text
                // it is 0.
                int page = texts.m_texts.FindIndex(text => text.m_topic == Constants.CompendiumTexts.Topic);
                Assert.Equal(System.Math.Min(1, texts.m_texts.Count - 1), page);
                string text = texts.m_texts[page].m_text;
                Assert.Contains(WeatherKinds.Name(WeatherKind.Mist), text);
                Assert.Contains(ObliteratorKeys.ItemLabel(WeatherKind.Mist), text);
                Assert.Contains(TimeText.Duration(PluginConfig.For(WeatherKind.Mist)!.Seconds), text);
                // The angle brackets match the name as the whole content of a tag, so the name
                // inside a longer text does not count.
                Assert.DoesNotContain(">" + WeatherKinds.Name(unknown) + "<", text);

                texts.ShowText(page);
                // One step lets the shown page build its icons. There must be one icon per known
                // rite, including Mist's own sprite.
                game.Host.Run(1);
                var icons = texts.m_textArea.GetComponentsInChildren<UnityEngine.UI.Image>().Where(icon => icon.name == "TempestRite_CompendiumIcon").ToList();
                Assert.Equal(ObliteratorKeys.Known().Count(), icons.Count);
                Assert.Contains(icons, icon => icon.sprite == WeatherIcons.For(WeatherKind.Mist));
            }
            finally
            {
                // Hides the dialog again so it does not stay open for later tests.
                texts.gameObject.SetActive(false);
            }
        }

        [Fact]
        public void TheObliteratorsHintsMarksAndTooltipsTellWhatItsKeysPerform()
        {
            string mist = RiteWorld.Keys(WeatherKind.Mist)[0];
            Player.AddKnownItem(RiteWorld.Item(game, mist).GetComponent<ItemDrop>().m_itemData);
            try
            {
                // Turns the hatch hint on for this test only; the finally block sets it back to
                // Off.
                PluginConfig.ShowHatchHint.Value = Toggle.On;
                var obliterator = RiteWorld.Obliterator(game, Here);
                // The obliterator is still switched off. The lever hover ends with
                // LeverSwitchedOff, and the hatch hover has no title even with Mist's keys inside.
                RiteWorld.Put(game, WeatherKind.Mist, obliterator, ObliteratorKeys.Amount(WeatherKind.Mist));
                Assert.EndsWith(Messages.LeverSwitchedOff, obliterator.GetLeverHoverText());
                Assert.DoesNotContain(Messages.HatchTitle, obliterator.m_container.GetHoverText());

                // After switching on, the lever names Mist, and the hatch lists the item label in
                // orange, followed by the coloured rite.
                ObliteratorSwitch.Toggle(obliterator.m_container);
                Assert.Contains(WeatherKinds.Colored(WeatherKind.Mist), obliterator.GetLeverHoverText());
                string hatch = obliterator.m_container.GetHoverText();
                Assert.Contains(Messages.HatchTitle, hatch);
                Assert.Contains("<color=orange>" + ObliteratorKeys.ItemLabel(WeatherKind.Mist) + "</color>: " + WeatherKinds.Colored(WeatherKind.Mist), hatch);

                // The open hatch marks the slot whose keys perform the rite in the rite's colour, and says so in its tooltip.
                RiteWorld.Open(game, obliterator);
                // The single stack's grid position finds the matching grid element. The mark is a
                // sibling of that element's queued image, found by name under its parent.
                Vector2i at = obliterator.m_container.GetInventory().GetAllItems().Single().m_gridPos;
                InventoryElement slot = InventoryGui.instance.m_containerGrid.m_elements.Single(element => element.Position == at);
                var mark = slot.m_queued.transform.parent.Find("TempestRite_WeatherMark").GetComponent<UnityEngine.UI.Image>();
                Color colour = WeatherKinds.Color(WeatherKind.Mist);
                Assert.True(mark.enabled);
                // The mark takes the rite's colour with its alpha set to 0.85.
                Assert.Equal(new Color(colour.r, colour.g, colour.b, 0.85f), mark.color);
                Assert.Contains(string.Format(Messages.TooltipDecides, WeatherKinds.Colored(WeatherKind.Mist), ObliteratorHints.Explain(WeatherKind.Mist)), slot.m_tooltip.m_text);

                // A domain rite performed here is listed on the lever and in the flap's panel of rites in effect here.
                RiteWorld.Close(game);
                // The hatch is closed before the rite and opened again, so the flap is built after
                // Verdant is active.
                RiteWorld.Perform(game, WeatherKind.Verdant, Here);
                Assert.Contains(Messages.ActiveTitle, obliterator.GetLeverHoverText());
                RiteWorld.Open(game, obliterator);
                RiteWorld.Click(game, "TempestRiteActive");
                Assert.True(ActivePanel.IsOpen);
                var active = InventoryGui.instance.m_container.GetComponentsInChildren<Transform>().Single(part => part.name == "Active_Verdant");
                Assert.Contains(WeatherKinds.Colored(WeatherKind.Verdant), active.Find("Text").GetComponent<TMPro.TMP_Text>().text);
            }
            finally
            {
                // Sets the hint back to Off and closes the hatch even when an assertion failed.
                PluginConfig.ShowHatchHint.Value = Toggle.Off;
                RiteWorld.Close(game);
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void APlayerWhoDoesNotOwnTheHatchSwitchesTheObliteratorThroughItsOwner()
        {
            // A third peer that plays the hatch's owner; it is validated before the try block.
            using var owner = new RemoteGame("client-owner", remoteIsServer: false);
            owner.SendVersion("1.0.2");
            owner.SendPeerInfo();
            try
            {
                var obliterator = RiteWorld.Obliterator(game, Here);
                RiteWorld.Open(game, obliterator);
                ZDO hatch = obliterator.m_container.m_nview.GetZDO();
                // The hatch is handed to the other player while this one reaches for the switch.
                hatch.SetOwner(owner.Uid);
                // The button is invoked directly. Because another peer owns the hatch, the switch
                // stays off here, and a single routed write aimed at the hatch's ZDO goes to that
                // owner.
                RiteWorld.Button("TempestRiteSwitch").onClick.Invoke();
                Assert.False(ObliteratorSwitch.IsOn(obliterator));
                var write = owner.Routed.Single(data => data.m_targetZDO == hatch.m_uid);

                // Back with this game, the owner gets the write, as the other player sends it on.
                hatch.SetOwner(ZNet.instance.GetUID());
                // Once this game owns the hatch again, the owner sends the write back: its routed
                // parameters are wrapped in a package and the inner package is read out. Applying
                // it switches the obliterator on.
                owner.SendRouted(hatch.m_uid, "ChestKit_Write_LanleRel.TempestRite", new ZPackage(write.m_parameters.GetArray()).ReadPackage());
                Assert.True(ObliteratorSwitch.IsOn(obliterator));
            }
            finally
            {
                RiteWorld.Close(game);
                owner.Dispose();
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void EveryRiteHasAPictureOfItsOwn()
        {
            // Each rite's rendered picture must have at least one pixel with alpha above 0.5.
            var pictures = WeatherKinds.All.Select(kind => WeatherIcons.Render(kind)).ToList();
            Assert.All(pictures, picture => Assert.Contains(picture!, pixel => pixel.a > 0.5f));
            // Pictures are compared by a fingerprint: r + g + b + a per pixel, joined with commas.
            // The number of distinct fingerprints must equal the number of rites, so no two rites
            // share one.
            Assert.Equal(pictures.Count, pictures.Select(picture => string.Join(",", picture!.Select(pixel => pixel.r + pixel.g + pixel.b + pixel.a))).Distinct().Count());
            // Each rite's sprite is 64 wide.
            Assert.All(WeatherKinds.All, kind => Assert.Equal(64f, WeatherIcons.For(kind)!.rect.width));
        }

        /// <summary>
        /// Builds a refusal in the layout the client reads: the int code first, then the text.
        /// </summary>
        private static ZPackage Refusal(int why, string text)
        {
            var package = new ZPackage();
            package.Write(why);
            package.Write(text);
            return package;
        }

        /// <summary>
        /// Takes the first line that starts with the kind's int and a semicolon, so kind 1 does not
        /// match a line beginning "12;". It parses the second field with the invariant culture; for
        /// example, "3;598.5" read for kind 3 gives 598.5.
        /// </summary>
        private static float SavedRemaining(string file, WeatherKind kind) =>
            float.Parse(File.ReadAllLines(file).First(line => line.StartsWith((int)kind + ";")).Split(';')[1], System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void TooFewKeysADisabledRiteOrASwitchedOffObliteratorPerformNothingAndTheKeysBurn()
        {
            // Rain's config entry, changed and then set back in finally.
            var rain = PluginConfig.For(WeatherKind.Rain)!;
            try
            {
                // With KeyAmount at 3 and the obliterator switched on, two keys are too few. No
                // rite starts, and the keys burn into a single coal stack.
                rain.KeyAmount.Value = 3;
                var obliterator = RiteWorld.Obliterator(game, Here);
                ObliteratorSwitch.Toggle(obliterator.m_container);
                RiteWorld.Put(game, WeatherKind.Rain, obliterator, 2);
                RiteWorld.Pull(game, obliterator);
                Assert.False(WeatherState.IsActive(WeatherKind.Rain));
                Assert.Equal("$item_coal", obliterator.m_container.GetInventory().GetAllItems().Single().m_shared.m_name);

                // One key is now enough, but Rain is disabled, so the pull performs nothing.
                rain.KeyAmount.Value = 1;
                rain.Enabled.Value = Toggle.Off;
                obliterator.m_container.GetInventory().RemoveAll();
                RiteWorld.Put(game, WeatherKind.Rain, obliterator, 1);
                RiteWorld.Pull(game, obliterator);
                Assert.False(WeatherState.IsActive(WeatherKind.Rain));

                // Rain is enabled again, but the second toggle switched the obliterator off, so
                // nothing is performed.
                rain.Enabled.Value = Toggle.On;
                ObliteratorSwitch.Toggle(obliterator.m_container);
                RiteWorld.Put(game, WeatherKind.Rain, obliterator, 1);
                RiteWorld.Pull(game, obliterator);
                Assert.False(WeatherState.IsActive(WeatherKind.Rain));
            }
            finally
            {
                // DefaultValue is an object, so it is cast back to int.
                rain.KeyAmount.Value = (int)rain.KeyAmount.DefaultValue;
                rain.Enabled.Value = Toggle.On;
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void ARiteEndsWhenItsTimeRunsOut()
        {
            var minutes = PluginConfig.For(WeatherKind.Rain)!.Minutes;
            try
            {
                // Half a minute is 30 seconds. Running about 31 seconds ends the rite, and a
                // top-left EndedWeather message appears among the last five messages.
                minutes.Value = 0.5f;
                RiteWorld.Perform(game, WeatherKind.Rain, Here);
                Assert.True(WeatherState.IsActive(WeatherKind.Rain));
                game.Host.Run(31 * 60);
                Assert.False(WeatherState.IsActive(WeatherKind.Rain));
                Assert.Contains(MessageHud.instance.m_messages.TakeLast(5),
                    message => message.m_type == MessageHud.MessageType.TopLeft && message.m_text == Messages.EndedWeather);
            }
            finally
            {
                // Restores the configured length from its DefaultValue, even when an assertion
                // failed.
                minutes.Value = (float)minutes.DefaultValue;
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void EachActiveRiteShowsItsStatusWithCountdownAndTooltip()
        {
            // The status effect id is the stable hash of Clear's status name, the same key SEMan
            // uses to find it.
            int clear = StatusCommands.Name(WeatherKind.Clear).GetStableHashCode();
            try
            {
                RiteWorld.Perform(game, WeatherKind.Clear, Here);
                // After about one second, the status's ttl equals the configured seconds. Its
                // elapsed time equals duration minus remaining, to one decimal place, and lies
                // between 0.5 and 2.
                game.Host.Run(60);
                StatusEffect status = Player.GetSEMan().GetStatusEffect(clear);
                Assert.NotNull(status);
                Assert.Equal(WeatherKinds.Name(WeatherKind.Clear), status.m_name);
                Assert.Equal(PluginConfig.For(WeatherKind.Clear)!.Seconds, status.m_ttl, 1);
                Assert.Equal(WeatherState.Duration(WeatherKind.Clear) - WeatherState.Remaining(WeatherKind.Clear), status.m_time, 1);
                Assert.InRange(status.m_time, 0.5f, 2f);
                Assert.Contains("$se_ttl", status.m_tooltip);
                Assert.NotNull(status.m_icon);
            }
            finally
            {
                RiteWorld.EndAll(game);
            }
            // This check is outside the finally block. One step after EndAll, Clear's status must
            // be gone.
            game.Host.Run(1);
            Assert.Null(Player.GetSEMan().GetStatusEffect(clear));
        }

        [Fact]
        public void AddingARitesStatusGrantsItRemovingItEndsItAndClearingEndsAll()
        {
            // Adding a rite's status effect directly starts that rite after one step, without any
            // obliterator.
            SEMan effects = Player.GetSEMan();
            int delver = StatusCommands.Name(WeatherKind.CryptDelver).GetStableHashCode();
            int satiety = StatusCommands.Name(WeatherKind.GlacialSatiety).GetStableHashCode();
            try
            {
                effects.AddStatusEffect(delver, true);
                effects.AddStatusEffect(satiety, true);
                game.Host.Run(1);
                Assert.True(WeatherState.IsActive(WeatherKind.CryptDelver));
                Assert.True(WeatherState.IsActive(WeatherKind.GlacialSatiety));

                // Removing CryptDelver's status ends only that rite and shows the BlessingEnded
                // message. RemoveAllStatusEffects then ends GlacialSatiety too.
                effects.RemoveStatusEffect(delver, false);
                Assert.False(WeatherState.IsActive(WeatherKind.CryptDelver));
                Assert.Equal(string.Format(Messages.BlessingEnded, WeatherKinds.Colored(WeatherKind.CryptDelver)), LastMessage);

                effects.RemoveAllStatusEffects();
                Assert.False(WeatherState.IsActive(WeatherKind.GlacialSatiety));
            }
            finally
            {
                RiteWorld.EndAll(game);
            }
        }
    }
}
