// Stand-in for the game's network objects (ZDOID, ZDO, ZDOVars, ZDOExtraData, ZDOMan): ZDOs are real key/value stores kept by ZDOMan.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every key in this file is a string passed through GetStableHashCode. A ZDO keeps one dictionary
/// per value type and raises its data revision only when a write changes a value. ZDOMan builds ids
/// from its random session id and a counter. It finds objects by scanning every ZDO, and
/// ReleaseNearbyZDOS hands persistent ZDOs to owners by distance.
/// </summary>
public static class StringExtensionMethods
{
    // A hash that is the same in every run (string.GetHashCode is randomised per process): FNV-1a.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own GetStableHashCode uses a different algorithm. A string therefore
            // hashes to another number here than in the game, and these keys match only other keys
            // made in this process.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_eventCreature = "eventCreature".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_growStart = "GrowStart".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inWater = "InWater".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        None = 0,
        Portal = 1,
        SyncTransform = 2,
        Spawned = 3,
        Target = 16
    }
}

public class ZDO
{
    public enum ObjectType : sbyte
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private bool m_valid = true;
    private uint m_dataRevision;
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, string> m_strings = new();
    private readonly Dictionary<int, Vector3> m_vecs = new();
    private readonly Dictionary<int, Quaternion> m_quats = new();
    private readonly Dictionary<int, byte[]> m_byteArrays = new();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new();

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        IncreaseDataRevision();
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public void IncreaseDataRevision() => m_dataRevision++;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);

    public void Set(int hash, float value) => Store(m_floats, hash, value);
    // okForNotOwner: the caller knows it may not own the object; in one process every write lands.
    public void Set(int hash, int value, bool okForNotOwner = false) => Store(m_ints, hash, value);
    public void Set(int hash, long value) => Store(m_longs, hash, value);
    public void Set(int hash, bool value) => Store(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Store(m_strings, hash, value);
    public void Set(int hash, Vector3 value) => Store(m_vecs, hash, value);
    public void Set(int hash, Quaternion value) => Store(m_quats, hash, value);
    public void Set(int hash, byte[] value) => Store(m_byteArrays, hash, value);
    public void Set(int hash, ZDOID id)
    {
        Store(m_longs, hash, id.UserID);
        Store(m_longs, hash + 1, (long)id.ID);
    }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) =>
        m_longs.TryGetValue(hash, out long user) && m_longs.TryGetValue(hash + 1, out long id) ? new ZDOID(user, (uint)id) : ZDOID.None;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    // Writes the object's data (not its id or owner), so another ZDO can take it over with Deserialize.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        pkg.Write(m_prefab);
        pkg.Write(m_rotation);
        pkg.Write(m_floats.Count);
        foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vecs.Count);
        foreach (var kv in m_vecs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count);
        foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadQuaternion();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_strings[pkg.ReadInt()] = pkg.ReadString();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_vecs[pkg.ReadInt()] = pkg.ReadVector3();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        IncreaseDataRevision();
    }

    private void Store<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        IncreaseDataRevision();
    }

    public override string ToString() => m_uid.ToString();
}

public class ZDOMan
{
    public static ZDOMan instance;

    // Each world's object manager has its own session id (a client's differs from its server's).
    private readonly long m_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public readonly List<ZDO> m_tempNearObjects = new();
    public readonly List<ZDOID> m_forceSent = new();
    private uint m_nextUid = 1;

    public ZDOMan()
    {
        instance = this;
        m_sessionID = new System.Random().NextInt64(1L, long.MaxValue);
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }

    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
            if (ZoneSystem.GetZone(zdo.GetPosition()) == sector)
                objects.Add(zdo);
    }

    // Marks the object to be sent to the peers first; in one process it is already everywhere.
    public void ForceSendZDO(ZDOID id)
    {
        if (GetZDO(id) != null) m_forceSent.Add(id);
    }

    // Fills m_tempNearObjects with the objects in the active area around refPosition, gives the
    // unowned (or orphaned) persistent ones among them to uid, and frees the persistent ones uid
    // owns outside that area; the others (a player's character) stay with whoever made them.
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        m_tempNearObjects.Clear();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            bool near = ZNetScene.InActiveArea(zdo.GetPosition(), zone);
            if (near) m_tempNearObjects.Add(zdo);
            if (!zdo.Persistent) continue;
            long owner = zdo.GetOwner();
            if (near && (owner == 0L || !IsConnected(owner)))
                zdo.SetOwner(uid);
            else if (!near && owner == uid)
                zdo.SetOwner(0L);
        }
    }

    private static bool IsConnected(long uid) =>
        uid == GetSessionID() || (ZNet.instance && ZNet.instance.GetPeer(uid) != null);
}

public static class CheatUtils
{
    public static readonly int s_cheated = "cheated".GetStableHashCode();

    // An object marked as made or touched with cheats.
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetBool(s_cheated);
}
