/*
 * Network tests for the version handshake, for clients without the mod, and for settings sync
 * under Admin Locked. RemoteGame plays a connected peer, either client or server, and records what
 * it hears: the version, the peer-info reply's uid, errors and config entries. Tests that change
 * PluginConfig reset it in finally, because the Game collection shares one game.
 */
using LanleRel.TempestRite;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Common.Networking;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using Xunit;

namespace TempestRite.Tests
{
    [Collection(nameof(Game))]
    public sealed class NetTests(Game game)
    {
        [Fact]
        public void TheVersionCheckValidatesTheSameVersionUntilItLeavesAndRefusesAnother()
        {
            using (var client = new RemoteGame("client-same", remoteIsServer: false))
            {
                // Version first, then peer info: the peer joins ValidatedPeers once a matching
                // version is heard, and the reply must carry this game's uid.
                client.SendVersion("1.0.2");
                client.SendPeerInfo();
                Assert.Equal("1.0.2", client.VersionHeard);
                Assert.Contains(client.Peer.m_rpc, RpcHandlers.ValidatedPeers);
                Assert.Equal(ZNet.instance.GetUID(), client.PeerInfoUid);
                Assert.Empty(client.Errors);

                // Disposing inside the block lets the test see that a departing peer leaves
                // ValidatedPeers.
                client.Dispose();
                Assert.DoesNotContain(client.Peer.m_rpc, RpcHandlers.ValidatedPeers);
            }

            using (var client = new RemoteGame("client-old", remoteIsServer: false))
            {
                // 1.0.1 differs from 1.0.2, so the peer gets ErrorVersion and no peer-info reply,
                // and PeerInfoUid stays 0.
                client.SendVersion("1.0.1");
                client.SendPeerInfo();
                Assert.Contains((int)ZNet.ConnectionStatus.ErrorVersion, client.Errors);
                Assert.DoesNotContain(client.Peer.m_rpc, RpcHandlers.ValidatedPeers);
                Assert.Equal(0L, client.PeerInfoUid);
            }

            // This game joins a server with another version: it stops, and the menu says why.
            using var session = new ClientSession();
            using var server = new RemoteGame("server-new", remoteIsServer: true);
            // The joining game's own version reaches the server as soon as it connects.
            Assert.Equal("1.0.2", server.VersionHeard);
            server.SendVersion("1.0.3");
            server.SendPeerInfo();
            Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.m_connectionStatus);
            // The menu text must match exactly, including the newlines and the space before
            // Needed.
            Assert.Equal("ErrorVersion\nTempestRite Installed: 1.0.2\n Needed: 1.0.3", session.QuitToMenu());
        }

        [Fact]
        public void AClientWithoutTheModJoinsOnlyWhenTheModIsNotRequired()
        {
            try
            {
                // Each pass sets the requirement before creating a client that has no mod and
                // sends no version.
                foreach (var required in new[] { Toggle.On, Toggle.Off })
                {
                    PluginConfig.RequireModOnClients.Value = required;
                    using var client = new RemoteGame("client-vanilla-" + required, remoteIsServer: false, hasMod: false);
                    client.SendPeerInfo();
                    // On gives exactly one error and no reply; Off gives a reply with a uid and no
                    // error; neither validates the peer.
                    Assert.Equal(required == Toggle.On, client.Errors.Count == 1);
                    Assert.Equal(required == Toggle.Off, client.PeerInfoUid != 0L);
                    Assert.DoesNotContain(client.Peer.m_rpc, RpcHandlers.ValidatedPeers);
                }
            }
            finally
            {
                PluginConfig.RequireModOnClients.Value = Toggle.On;
            }
        }

        [Fact]
        public void AClientTakesTheServersValuesAndOnlyAnAdminMayChangeThemWhenAdminLockedIsOn()
        {
            var minutes = PluginConfig.For(WeatherKind.Clear)!.Minutes;
            try
            {
                using var session = new ClientSession();
                // This game's own uid goes on the admin list, so its local changes count as an
                // admin's.
                session.Net.m_adminList.Add(session.Net.GetUID().ToString());
                using var server = new RemoteGame("server-same", remoteIsServer: true);
                server.SendVersion("1.0.2");
                server.SendPeerInfo();
                Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.m_connectionStatus);

                // With Admin Locked Off, the server's 33 is taken; a local 50 reverts to 33 and is
                // never sent, so ConfigHeard stays null.
                server.SendConfig(("1 - Atmospheric - Clear Sky", "Duration Minutes", "33"), ("0 - General", "Admin Locked", "Off"));
                Assert.Equal(33f, minutes.Value);
                minutes.Value = 50f;
                Assert.Equal(33f, minutes.Value);
                Assert.Null(server.ConfigHeard("1 - Atmospheric - Clear Sky", "Duration Minutes"));

                // With Admin Locked On, the admin's 50 sticks and is sent as "50".
                server.SendConfig(("0 - General", "Admin Locked", "On"));
                minutes.Value = 50f;
                Assert.Equal(50f, minutes.Value);
                Assert.Equal("50", server.ConfigHeard("1 - Atmospheric - Clear Sky", "Duration Minutes"));
                // The server's echo of 50 keeps the value at 50 before admin rights are taken
                // away.
                server.SendConfig(("1 - Atmospheric - Clear Sky", "Duration Minutes", "50"));

                // Off the admin list, a change to 60 is undone back to 50.
                session.Net.m_adminList.Clear();
                minutes.Value = 60f;
                Assert.Equal(50f, minutes.Value);
            }
            finally
            {
                // 20 is the value the next test expects before its own change.
                minutes.Value = 20f;
            }
        }

        [Fact]
        public void TheServerDropsAClientsChangeUnlessAdminLockedIsOn()
        {
            var minutes = PluginConfig.For(WeatherKind.Clear)!.Minutes;
            // This admin entry uses the same name as the RemoteGame below.
            ZNet.instance.m_adminList.Add("client-admin");
            using var log = new LogLines();
            try
            {
                using var client = new RemoteGame("client-admin", remoteIsServer: false);
                client.SendVersion("1.0.2");
                client.SendPeerInfo();

                PluginConfig.AdminLocked.Value = Toggle.Off;
                // Off: the server drops 44, keeps 20 and logs one ignored change. On: 44 is
                // applied and relayed back to the client.
                client.SendConfig(("1 - Atmospheric - Clear Sky", "Duration Minutes", "44"));
                Assert.Equal(20f, minutes.Value);
                Assert.Equal(1, log.Count("Ignored a settings change"));

                PluginConfig.AdminLocked.Value = Toggle.On;
                client.SendConfig(("1 - Atmospheric - Clear Sky", "Duration Minutes", "44"));
                Assert.Equal(44f, minutes.Value);
                Assert.Equal("44", client.ConfigHeard("1 - Atmospheric - Clear Sky", "Duration Minutes"));
            }
            finally
            {
                ZNet.instance.m_adminList.Remove("client-admin");
                PluginConfig.AdminLocked.Value = Toggle.On;
                minutes.Value = 20f;
            }
        }
    }
}
