/*
 * Integration tests, run in the shared Game collection, for the kinship rites and the rally call.
 * The first performs every kinship rite at one obliterator position. It then checks what happens
 * to the host player, what a second connected game hears, the waits kept in custom data, the toast
 * guard and the refused repeat Skål. The second drives a remote caller's rally call through a
 * refusal and then an answer. Both undo their world changes in finally, since later tests share
 * the same game.
 */
using System.Globalization;
using System.Linq;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using Xunit;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;

namespace TempestRite.Tests
{
    [Collection(nameof(Game))]
    public sealed class KinshipTests(Game game)
    {
        /// <summary>
        /// The first test iterates this array for its rites, its broadcast count and its
        /// custom-data checks, so adding a kind here extends all three.
        /// </summary>
        private static readonly WeatherKind[] Kinship = { WeatherKind.Skal, WeatherKind.SkyCall, WeatherKind.AnvilSpark, WeatherKind.Eldhrimnir };

        [Fact]
        public void KinshipRitesRestRenewRepairAndFeedThePlayerWhoIsHeldUnhurtWhileSigningThem()
        {
            Player me = game.Host.Player;
            Vector3 home = me.transform.position;
            var obliterator = new Vector3(3f, 0f, 3f);
            // Declared outside the try so the finally block can pass whatever was readied to
            // Restore.
            ItemDrop.ItemData sword = null;
            using RemoteGame other = KinshipWorld.OtherPlayer();
            try
            {
                sword = KinshipWorld.Ready(game);
                Player.Food meat = me.GetFoods().Last();
                // The last food's timer must start below 16, so the later check above 19.5 shows a
                // rite renewed it.
                Assert.True(meat.m_time < 16f);

                foreach (WeatherKind kind in Kinship) RiteWorld.Perform(game, kind, obliterator);

                StatusEffect rested = me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
                float restedFor = PluginConfig.For(WeatherKind.Skal)!.Seconds;
                // Remaining rested time is m_ttl minus m_time and must lie at most five seconds
                // below the configured length; with Seconds at 600, anything from 595 to 600
                // passes.
                Assert.InRange(rested.m_ttl - rested.m_time, restedFor - 5f, restedFor);
                Assert.Equal(0f, me.m_guardianPowerCooldown);
                Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
                Assert.True(meat.m_time > 19.5f);
                // The other player's game hears of each rite, and this player's waits are kept in their custom data.
                Assert.Equal(Kinship.Length, other.Heard("TempestRite_State").Count);
                // Skål's wait comes from SkalCooldown in minutes, so a value of 30 expects 1800;
                // the other kinds expect their Seconds. Each entry's second comma-separated field
                // is parsed with the invariant culture.
                Assert.All(Kinship, kind => Assert.Equal(
                    kind == WeatherKind.Skal ? PluginConfig.SkalCooldown.Value * 60f : PluginConfig.For(kind)!.Seconds,
                    float.Parse(me.m_customData["TempestRite_" + kind].Split(',')[1], CultureInfo.InvariantCulture)));

                // The player toasts, the sign shows a light on them, and meanwhile they are neither hurt nor moved.
                Assert.True(me.InEmote());
                Assert.NotNull(me.transform.Find("TempestRite_KinshipLight"));
                float health = me.GetHealth();
                me.Damage(new HitData { m_damage = { m_blunt = 5f } });
                Assert.Equal(health, me.GetHealth());
                // Movement input while toasting; m_autoRun must stay false, so the input does not
                // set the player moving.
                me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, true, false);
                Assert.False(me.m_autoRun);

                // A second Skål while the wait lasts passes the player by.
                rested.m_time = 100f;
                // m_time was pushed to 100 just before, and a renewed effect would restart it.
                // Together with the SkalWaiting message, m_time staying at or above 100 shows the
                // rite was not applied.
                RiteWorld.Perform(game, WeatherKind.Skal, obliterator);
                Assert.Contains(MessageHud.instance.m_messages, message => message.m_text.Contains(Messages.SkalWaiting));
                Assert.True(rested.m_time >= 100f);
            }
            finally
            {
                // After Restore and EndAll the Skål wait must be gone from custom data, so later
                // tests can perform it again.
                KinshipWorld.Restore(game, sword, home);
                RiteWorld.EndAll(game);
            }
            Assert.DoesNotContain("TempestRite_Skal", me.m_customData.Keys);
        }

        [Fact]
        public void ARallyCallIsRefusedOrAnsweredAndASecondCallWaitsWhileOneIsPending()
        {
            Player me = game.Host.Player;
            Vector3 home = me.transform.position;
            var obliterator = new Vector3(40f, 0f, 0f);
            // The rally status effect is looked up by the stable hash of its name.
            int rallyCall = "SE_TempestRite_RallyCall".GetStableHashCode();
            using RemoteGame caller = KinshipWorld.OtherPlayer();
            // Not in a fight for a while.
            me.m_lastCombatTimer = 60f;
            try
            {
                KinshipWorld.Call(game, caller, obliterator);
                Assert.True(me.GetSEMan().HaveStatusEffect(rallyCall));
                Assert.True(Slot("TempestRite_RallyCall").activeSelf);
                Assert.True(Slot("TempestRite_RallyRefuse").activeSelf);
                Assert.Contains(Minimap.instance.m_pins, pin => pin.m_pos == obliterator);
                Assert.True(GameObject.Find("TempestRite_RallyHorn").GetComponent<AudioSource>().isPlaying);

                // A second call while this one is pending is held, and its key stays in the obliterator.
                Incinerator mine = RiteWorld.Perform(game, WeatherKind.RallyHorn, new Vector3(3f, 0f, 3f));
                Assert.Contains(MessageHud.instance.m_messages, message => message.m_text.StartsWith(Messages.RallyPendingRefused));
                // Perform returns the obliterator it used; one item left in it shows the held call
                // kept its key.
                Assert.Equal(1, mine.m_container.GetInventory().NrOfItems());

                // Refusing closes the call here, and with everyone answered the server lets calls go out again.
                KinshipWorld.Press(game, PluginConfig.RallyRefuseShortcut.Value);
                Assert.False(me.GetSEMan().HaveStatusEffect(rallyCall));
                Assert.False(Slot("TempestRite_RallyCall").activeSelf);
                Assert.DoesNotContain(Minimap.instance.m_pins, pin => pin.m_pos == obliterator);
                // The last pending flag the caller heard must be false, so no call is outstanding
                // after the only recipient refused.
                Assert.False(caller.Heard("TempestRite_RallyPending").Last().ReadBool());

                // Answering the next call brings the player to the obliterator.
                KinshipWorld.Call(game, caller, obliterator);
                KinshipWorld.Press(game, PluginConfig.RallyCallShortcut.Value);
                // Sixty steps into the trip, a five-point hit must already do nothing; 600 more
                // steps must bring the player within five units.
                game.Host.Run(60);
                float health = me.GetHealth();
                me.Damage(new HitData { m_damage = { m_blunt = 5f } });
                Assert.Equal(health, me.GetHealth());
                game.Host.Run(600);
                Assert.True(Vector3.Distance(me.transform.position, obliterator) < 5f);
                Assert.Equal(2, caller.Heard("TempestRite_RallyArrived").Count);
                Assert.True(me.m_customData.ContainsKey("TempestRite_RallyHorn"));
                Assert.False(caller.Heard("TempestRite_RallyPending").Last().ReadBool());
            }
            finally
            {
                // No sword was readied here, so Restore gets null.
                KinshipWorld.Restore(game, null, home);
                RiteWorld.EndAll(game);
            }
        }

        /// <summary>
        /// Searches the siblings of the guardian power root for a name ending in a bar and the id.
        /// First throws when none matches, which fails the test.
        /// </summary>
        private static GameObject Slot(string id) =>
            Hud.instance.m_gpRoot.parent.Cast<Transform>().First(slot => slot.name.EndsWith("|" + id)).gameObject;
    }
}
