// Stand-in for the game's session objects (ZNet, ZNetView, ZNetScene): the server or client side of one world, in one process.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The session's net time is counted here from each instance's own frame time. In the game, the
/// server sends its net time to the clients.
/// </summary>
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull
    }

    public static ZNet instance;
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    // Set before the ZNet component is added: what the next Awake starts.
    private static bool s_isServer = true;
    private static bool s_isDedicated;
    private static string s_worldName = "World";

    public List<string> m_adminList = new();
    public double m_netTime;
    public Vector3 m_referencePosition;

    private readonly List<ZNetPeer> m_peers = new();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private bool m_isServer;
    private string m_worldName;

    // Chooses how the next ZNet starts: as the world's server (a hosting player unless dedicated) or as a client.
    public static void SetServer(bool server, string worldName, bool dedicated = false)
    {
        s_isServer = server;
        s_worldName = worldName;
        s_isDedicated = dedicated;
    }

    public void Awake()
    {
        instance = this;
        m_isServer = s_isServer;
        m_worldName = s_worldName;
        m_connectionStatus = m_isServer ? ConnectionStatus.Connected : ConnectionStatus.Connecting;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        if (Player.m_localPlayer) m_referencePosition = Player.m_localPlayer.transform.position;
        if (!m_isServer) return;
        if (!s_isDedicated) m_zdoMan.ReleaseNearbyZDOS(m_referencePosition, ZDOMan.GetSessionID());
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.IsReady()) m_zdoMan.ReleaseNearbyZDOS(peer.m_refPos, peer.m_uid);
    }

    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            Disconnect(peer);
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isServer && s_isDedicated;
    public long GetUID() => ZDOMan.GetSessionID();
    public string GetWorldName() => m_worldName;
    /// <summary>
    /// The world uid is derived here from the world's name. In the game it is a number stored with
    /// the world itself.
    /// </summary>
    public long GetWorldUID() => m_worldName.GetStableHashCode();

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;

    public bool LocalPlayerIsAdminOrHost() => m_isServer || ListContainsId(m_adminList, GetUID().ToString());

    public bool ListContainsId(List<string> list, string id) => list != null && list.Contains(id);

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);

    public List<ZDO> GetAllCharacterZDOS()
    {
        var result = new List<ZDO>();
        ZNetView own = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        if (own && own.GetZDO() != null) result.Add(own.GetZDO());
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO zdo = m_zdoMan.GetZDO(peer.m_characterID);
            if (zdo != null) result.Add(zdo);
        }
        return result;
    }

    // A connection has opened: the peer's RPCs are registered and a client introduces itself to the server.
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        if (!m_isServer) SendPeerInfo(peer.m_rpc);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "");
        pkg.Write(m_referencePosition);
        rpc.Invoke("PeerInfo", pkg);
    }

    // The other side's uid, name and position; after it the peer is admitted and routed RPCs reach it.
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        m_routedRpc.AddPeer(peer);
        if (m_isServer) SendPeerInfo(rpc);
        else m_connectionStatus = ConnectionStatus.Connected;
    }

    // A client tells the server its character when its player spawns; the server's peer records it.
    private void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        peer.m_socket.Close();
        if (!m_isServer && peer.m_server && m_connectionStatus == ConnectionStatus.Connected)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    // The ZDO the next Awake takes over (set by ZNetScene.CreateObject).
    private static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    internal static void SetInitZDO(ZDO zdo) => s_initZDO = zdo;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public string GetPrefabName()
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public void Register(string name, Action<long> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, ZRpc.Read<T>(pkg));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T t = ZRpc.Read<T>(pkg);
            U u = ZRpc.Read<U>(pkg);
            f(sender, t, u, ZRpc.Read<V>(pkg));
        };

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage args)
    {
        if (m_functions.TryGetValue(methodHash, out var f))
            f(sender, args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new();

    // Zones around a reference zone that are simulated.
    public static int m_activeArea = 2;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab && prefab.name == name) return prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab && prefab.name == name) return prefab;
        return null;
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab && prefab.name.GetStableHashCode() == hash) return prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab && prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    // Builds the object a ZDO describes from its prefab.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.SetInitZDO(zdo);
        try
        {
            return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.SetInitZDO(null);
        }
    }

    // Removes a networked object: its ZDO goes too.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // Everything is loaded in one process, so an area is ready once the scene runs.
    public bool IsAreaReady(Vector3 point) => ZNet.instance && ZDOMan.instance != null;

    public bool OutsideActiveArea(Vector3 point) =>
        !InActiveArea(point, ZoneSystem.GetZone(ZNet.instance ? ZNet.instance.m_referencePosition : Vector3.zero));

    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        return Math.Abs(zone.x - refCenterZone.x) <= m_activeArea && Math.Abs(zone.y - refCenterZone.y) <= m_activeArea;
    }
}

// Keeps an object's transform and its ZDO's position and rotation the same: the owner writes, the others read.
public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            zdo.SetPosition(transform.position);
            zdo.SetRotation(transform.rotation);
        }
        else
        {
            transform.position = zdo.GetPosition();
            transform.rotation = zdo.GetRotation();
        }
    }
}
