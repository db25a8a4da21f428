// Stand-in for the game's packages and RPCs (ZPackage, ISocket, ZRpc, ZNetPeer, ZRoutedRpc): real serialization, delivered in process.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// A call travels as a ZPackage: the method hash, then each argument written by type in
/// WriteParameter and read back in the same order by ReadParameter. ZPipeSocket passes those bytes
/// straight to the other end's ZRpc. ZRoutedRpc wraps a call with its sender, target peer and
/// target ZDO, relays it through the server, and runs either the registered handler or the matching
/// ZNetView's.
/// </summary>
public class ZPackage
{
    private MemoryStream m_stream = new();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public short ReadShort() => m_reader.ReadInt16();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());

    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    string GetHostName();
    void Close();
}

// One end of an in-process connection: what one end sends, the other end's ZRpc receives at once.
public sealed class ZPipeSocket : ISocket
{
    private readonly string m_hostName;
    private ZPipeSocket m_other;
    private ZRpc m_rpc;
    private bool m_connected = true;

    private ZPipeSocket(string hostName)
    {
        m_hostName = hostName;
    }

    // Two connected ends; each end's GetHostName names the host at the other end.
    public static (ZPipeSocket local, ZPipeSocket remote) CreatePair(string remoteHost, string localHost)
    {
        var local = new ZPipeSocket(remoteHost);
        var remote = new ZPipeSocket(localHost);
        local.m_other = remote;
        remote.m_other = local;
        return (local, remote);
    }

    internal void Attach(ZRpc rpc) => m_rpc = rpc;

    public bool IsConnected() => m_connected && m_other != null && m_other.m_connected;

    public void Send(ZPackage pkg)
    {
        if (!IsConnected()) return;
        m_other.m_rpc?.Receive(new ZPackage(pkg.GetArray()));
    }

    public string GetHostName() => m_hostName;

    public void Close() => m_connected = false;
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
        (socket as ZPipeSocket)?.Attach(this);
    }

    public ISocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc);

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, Read<T>(pkg));

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) =>
        {
            T t = Read<T>(pkg);
            U u = Read<U>(pkg);
            f(rpc, t, u, Read<V>(pkg));
        };

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        m_socket.Send(pkg);
    }

    // A package that arrived from the other end: the method hash, then the arguments.
    public void Receive(ZPackage package)
    {
        int hash = package.ReadInt();
        if (m_functions.TryGetValue(hash, out var f))
            f(this, package);
    }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object p in parameters)
            WriteParameter(pkg, p);
    }

    public static void WriteParameter(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case short v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case Vector2i v: pkg.Write(v); break;
            case Enum v: pkg.Write(Convert.ToInt32(v)); break;
            case string[] v:
                pkg.Write(v.Length);
                foreach (string s in v) pkg.Write(s);
                break;
            case List<string> v:
                pkg.Write(v.Count);
                foreach (string s in v) pkg.Write(s);
                break;
            default:
                throw new ArgumentException("Can't send a parameter of type " + (p?.GetType().Name ?? "null"));
        }
    }

    public static T Read<T>(ZPackage pkg) => (T)ReadParameter(typeof(T), pkg);

    public static object ReadParameter(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(Vector2i)) return pkg.ReadVector2i();
        if (type.IsEnum) return Enum.ToObject(type, pkg.ReadInt());
        if (type == typeof(string[]) || type == typeof(List<string>))
        {
            var list = new List<string>();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
            return type == typeof(string[]) ? list.ToArray() : list;
        }
        throw new ArgumentException("Can't read a parameter of type " + type.Name);
    }
}

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    // Ready once its peer info has arrived.
    public bool IsReady() => m_uid != 0L;

    public Vector3 GetRefPos() => m_refPos;
}

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    public long m_id;
    private readonly bool m_server;
    private long m_rpcMsgID = 1L;
    private readonly List<ZNetPeer> m_peers = new();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        if (m_peers.Contains(peer)) return;
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server) return peer.m_uid;
        return 0L;
    }

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, ZRpc.Read<T>(pkg));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T t = ZRpc.Read<T>(pkg);
            f(sender, t, ZRpc.Read<U>(pkg));
        };

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T t = ZRpc.Read<T>(pkg);
            U u = ZRpc.Read<U>(pkg);
            f(sender, t, u, ZRpc.Read<V>(pkg));
        };

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T t = ZRpc.Read<T>(pkg);
            U u = ZRpc.Read<U>(pkg);
            V v = ZRpc.Read<V>(pkg);
            f(sender, t, u, v, ZRpc.Read<B>(pkg));
        };

    // To the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZPackage pkg = data.m_parameters;
        ZRpc.Serialize(parameters, ref pkg);

        if (targetPeerID != m_id)
            RouteRPC(data, null);
        if (targetPeerID == m_id || targetPeerID == Everybody)
            HandleRoutedRPC(data);
    }

    // Sends to the peers that should get it: the server relays to its clients, a client sends to the server.
    private void RouteRPC(RoutedRPCData data, ZNetPeer from)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer == from || !peer.IsReady()) continue;
            if (m_server && data.m_targetPeerID != Everybody && peer.m_uid != data.m_targetPeerID) continue;
            if (m_server && peer.m_uid == data.m_senderPeerID) continue;
            peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    // The game's receiving end for a routed RPC that came over a connection.
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
            HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id)
            RouteRPC(data, m_peers.Find(p => p.m_rpc == rpc));
    }

    // Runs the handler on this side, handing it the sender's peer id.
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        var args = new ZPackage(data.m_parameters.GetArray());
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out var f))
                f(data.m_senderPeerID, args);
            return;
        }

        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        if (zdo == null || !ZNetScene.instance) return;
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        if (view) view.HandleRoutedRPC(data.m_senderPeerID, data.m_methodHash, args);
    }
}
