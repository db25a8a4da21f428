using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using LanleRel.TempestRite;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TempestRite.Tests
{
    /// <summary>The plug-in's log lines written while a test runs.</summary>
    public sealed class LogLines : ILogListener
    {
        private readonly List<string> _lines = new();

        public LogLines() => BepInEx.Logging.Logger.Listeners.Add(this);

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Source.SourceName != "TempestRite") return;
            lock (_lines) _lines.Add(eventArgs.Level + ": " + eventArgs.Data);
        }

        public int Count(string text)
        {
            lock (_lines) return _lines.Count(line => line.Contains(text));
        }

        public void Dispose() => BepInEx.Logging.Logger.Listeners.Remove(this);
    }

    /// <summary>
    /// The other game at the far end of an in-process connection, played by the test as that game
    /// plays it: it hears what this game sends and answers with the game's own RPCs.
    /// </summary>
    public sealed class RemoteGame : IDisposable
    {
        public const string ConfigRpc = "LanleRel.TempestRite ConfigSync";

        private readonly ZRpc _rpc;
        private readonly List<ZPackage> _configs = new();

        /// <summary>This game's peer for the remote one.</summary>
        public ZNetPeer Peer { get; }
        public long Uid { get; } = new System.Random().NextInt64(1L, long.MaxValue);
        /// <summary>The version this game sent in its version check, null if none came.</summary>
        public string VersionHeard { get; private set; }
        /// <summary>This game's peer info: the remote one was let in (or, as a server, is being joined).</summary>
        public long PeerInfoUid { get; private set; }
        public List<int> Errors { get; } = new();

        /// <summary>A connection opens between this game and a remote one (a server or a client, with the mod or without).</summary>
        public RemoteGame(string hostName, bool remoteIsServer, bool hasMod = true)
        {
            var (local, remote) = ZPipeSocket.CreatePair(hostName, "this-game");
            _rpc = new ZRpc(remote);
            if (hasMod) _rpc.Register<ZPackage>("TempestRite_VersionCheck", (_, package) => VersionHeard = package.ReadString());
            _rpc.Register<ZPackage>("PeerInfo", (_, package) => PeerInfoUid = package.ReadLong());
            _rpc.Register<int>("Error", (_, error) => Errors.Add(error));
            _rpc.Register<ZPackage>("RoutedRPC", (_, package) =>
            {
                var data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(package);
                if (data.m_methodHash == ConfigRpc.GetStableHashCode()) _configs.Add(data.m_parameters.ReadPackage());
                Routed.Add(data);
            });
            Peer = new ZNetPeer(local, remoteIsServer);
            ZNet.instance.OnNewConnection(Peer);
        }

        /// <summary>Every routed RPC this game sent to the remote one.</summary>
        public List<ZRoutedRpc.RoutedRPCData> Routed { get; } = new();

        /// <summary>The arguments of each routed RPC of that name this game sent to the remote one.</summary>
        public List<ZPackage> Heard(string method) => Routed
            .Where(data => data.m_methodHash == method.GetStableHashCode())
            .Select(data => new ZPackage(data.m_parameters.GetArray()))
            .ToList();

        /// <summary>The remote game invokes one of its routed RPCs on this game.</summary>
        public void SendRouted(string method, params object[] parameters) => SendRouted(ZDOID.None, method, parameters);

        /// <summary>The remote game invokes a routed RPC on one of this game's objects (none: on the game).</summary>
        public void SendRouted(ZDOID target, string method, params object[] parameters)
        {
            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = Uid + Routed.Count + 100,
                m_senderPeerID = Uid,
                m_targetPeerID = PeerInfoUid,
                m_targetZDO = target,
                m_methodHash = method.GetStableHashCode(),
            };
            ZPackage arguments = data.m_parameters;
            ZRpc.Serialize(parameters, ref arguments);
            var package = new ZPackage();
            data.Serialize(package);
            _rpc.Invoke("RoutedRPC", package);
        }

        public void SendVersion(string version)
        {
            var package = new ZPackage();
            package.Write(version);
            _rpc.Invoke("TempestRite_VersionCheck", package);
        }

        public void SendPeerInfo()
        {
            var package = new ZPackage();
            package.Write(Uid);
            package.Write("Remote");
            package.Write(Vector3.zero);
            _rpc.Invoke("PeerInfo", package);
        }

        /// <summary>
        /// The remote player spawns at a place: its character's ZDO reaches this game, owned by the
        /// remote one, which then tells this game its character's id.
        /// </summary>
        public ZDO SendCharacter(Vector3 at)
        {
            ZDO character = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
            character.SetOwner(Uid);
            _rpc.Invoke("CharacterID", character.m_uid);
            return character;
        }

        /// <summary>Synced settings, section/key/value, sent through ServerSync's routed RPC to this game.</summary>
        public void SendConfig(params (string Section, string Key, string Value)[] entries)
        {
            var config = new ZPackage();
            config.Write(entries.Length);
            foreach (var (section, key, value) in entries)
            {
                config.Write(section);
                config.Write(key);
                config.Write(value);
            }
            config.Write(0);
            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = Uid + 1,
                m_senderPeerID = Uid,
                m_targetPeerID = PeerInfoUid,
                m_methodHash = ConfigRpc.GetStableHashCode(),
            };
            data.m_parameters.Write(config);
            var package = new ZPackage();
            data.Serialize(package);
            _rpc.Invoke("RoutedRPC", package);
        }

        /// <summary>The last value of a setting in the ServerSync messages this game sent, null if none.</summary>
        public string ConfigHeard(string section, string key)
        {
            string found = null;
            foreach (ZPackage sent in _configs)
            {
                var config = new ZPackage(sent.GetArray());
                int count = config.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string s = config.ReadString(), k = config.ReadString(), v = config.ReadString();
                    if (s == section && k == key) found = v;
                }
            }
            return found;
        }

        /// <summary>The connection ends, and this game notices.</summary>
        public void Dispose()
        {
            if (ZNet.instance && ZNet.instance.GetPeers().Contains(Peer)) ZNet.instance.Disconnect(Peer);
        }
    }

    /// <summary>
    /// For a using block this game plays a client: the hosting world's network is set aside, a ZNet
    /// starts as a client (connections are made with <see cref="RemoteGame"/>), and on leaving, the
    /// client quits to the main menu and the hosting world's network is put back.
    /// </summary>
    public sealed class ClientSession : IDisposable
    {
        private readonly ZNet _server = ZNet.instance;
        private readonly ZRoutedRpc _routed = ZRoutedRpc.instance;
        private readonly ZDOMan _objects = ZDOMan.instance;
        private readonly GameObject _client;

        public ClientSession()
        {
            ZNet.SetServer(false, _server.GetWorldName());
            _client = new GameObject("_ClientNetworkManager");
            Net = _client.AddComponent<ZNet>();
        }

        public ZNet Net { get; }

        /// <summary>The client quits to the main menu, which shows why the connection failed.</summary>
        public string QuitToMenu()
        {
            Object.DestroyImmediate(_client);
            var menu = new GameObject("_StartMenu").AddComponent<FejdStartup>();
            try
            {
                menu.ShowConnectError();
                return menu.m_connectionFailedError.text;
            }
            finally
            {
                Object.DestroyImmediate(menu.gameObject);
            }
        }

        public void Dispose()
        {
            if (_client) Object.DestroyImmediate(_client);
            ZNet.SetServer(true, _server.GetWorldName());
            ZNet.instance = _server;
            ZRoutedRpc.instance = _routed;
            ZDOMan.instance = _objects;
            ZNet.m_connectionStatus = ZNet.ConnectionStatus.Connected;
            Plugin.ConnectionError = string.Empty;
        }
    }
}
