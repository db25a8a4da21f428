// Stand-in for the missing part of the ServerSync library (ConfigSync, CustomSyncedValueBase): the server's synced settings sent to clients through the game's routed RPCs.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSync
{
    public class ConfigSync
    {
        internal static readonly List<ConfigSync> configSyncs = new();

        public readonly string Name;
        public string DisplayName;
        /// <summary>
        /// Neither version is read anywhere in this stub, so a peer of any version joins and syncs;
        /// the ServerSync library compares them when a peer connects and disconnects one whose
        /// version does not match.
        /// </summary>
        public string CurrentVersion;
        public string MinimumRequiredVersion;

        private readonly List<OwnConfigEntryBase> allConfigs = new();
        private readonly List<CustomSyncedValueBase> allCustomValues = new();
        // The server's value of each synced entry, kept on a client to put back a refused local change.
        private readonly Dictionary<OwnConfigEntryBase, object> serverValues = new();
        private OwnConfigEntryBase lockingEntry;
        private bool? forceLocked;
        private bool applying;
        private ZRoutedRpc registeredOn;

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        // Locked: a client that is not an admin can't change the synced settings. An admin's
        // client is exempt from the lock.
        public bool IsLocked
        {
            get => (forceLocked ?? (lockingEntry != null && Convert.ToInt32(lockingEntry.BaseConfig.BoxedValue) != 0)) && !LockExempt;
            set => forceLocked = value;
        }

        private bool LockExempt => !IsSourceOfTruth && ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost();

        // True on the server, and on a client until the server's values arrive.
        public bool IsSourceOfTruth { get; private set; } = true;

        public event Action<bool> SourceOfTruthChanged;

        private string RpcName => Name + " ConfigSync";

        internal SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var entry = new SyncedConfigEntry<T>(configEntry);
            allConfigs.Add(entry);
            configEntry.SettingChanged += (_, _) => OnLocalChange(entry);
            EnsureRegistered();
            return entry;
        }

        internal SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            SyncedConfigEntry<T> entry = FindEntry(lockingConfig.Definition) as SyncedConfigEntry<T> ?? AddConfigEntry(lockingConfig);
            lockingEntry = entry;
            return entry;
        }

        internal void AddCustomValue(CustomSyncedValueBase customValue)
        {
            allCustomValues.Add(customValue);
            allCustomValues.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            customValue.ValueChanged += () => OnCustomValueChanged(customValue);
            EnsureRegistered();
        }

        // Registers this sync's RPC once on the current routed RPC instance.
        internal void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == registeredOn) return;
            rpc.Register<ZPackage>(RpcName, RPC_ConfigSync);
            registeredOn = rpc;
        }

        private void RPC_ConfigSync(long sender, ZPackage package)
        {
            if (ZNet.instance && ZNet.instance.IsServer()) RPC_FromOtherClientConfigSync(sender, package);
            else RPC_FromServerConfigSync(sender, package);
        }

        // A client's changed values; the server takes them unless the settings are locked and the
        // sender is no admin, then sends them on to every client.
        internal void RPC_FromOtherClientConfigSync(long sender, ZPackage package)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            if (IsLocked && !IsAdmin(sender)) return;
            Apply(package, false);
            SendToPeers(Everything());
        }

        // The server's values: applied here, with the local values kept aside.
        internal void RPC_FromServerConfigSync(long sender, ZPackage package)
        {
            if (ZNet.instance && ZNet.instance.IsServer()) return;
            Apply(package, true);
            SetSourceOfTruth(false);
        }

        // The whole state to a peer that has just joined.
        internal void SendTo(long peer)
        {
            EnsureRegistered();
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RpcName, Everything());
        }

        // Puts back the local values when the session ends.
        internal void ResetToLocal()
        {
            applying = true;
            try
            {
                foreach (OwnConfigEntryBase entry in allConfigs)
                {
                    if (entry.LocalBaseValue == null) continue;
                    entry.BaseConfig.BoxedValue = entry.LocalBaseValue;
                    entry.LocalBaseValue = null;
                }
                foreach (CustomSyncedValueBase value in allCustomValues)
                {
                    if (value.LocalBaseValue == null) continue;
                    value.BoxedValue = value.LocalBaseValue;
                    value.LocalBaseValue = null;
                }
            }
            finally
            {
                applying = false;
            }
            serverValues.Clear();
            registeredOn = null;
            SetSourceOfTruth(true);
        }

        private void OnLocalChange(OwnConfigEntryBase entry)
        {
            if (applying || !entry.SynchronizedConfig) return;
            if (IsSourceOfTruth)
            {
                if (ZNet.instance && ZNet.instance.IsServer()) SendToPeers(Package(new[] { entry }, Array.Empty<CustomSyncedValueBase>()));
                return;
            }

            if (IsLocked)
            {
                // Refused: the change is kept as the local value and the server's value stays in force.
                entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
                if (serverValues.TryGetValue(entry, out object serverValue)) SetQuietly(entry, serverValue);
                return;
            }

            EnsureRegistered();
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcName,
                Package(new[] { entry }, Array.Empty<CustomSyncedValueBase>()));
        }

        private void OnCustomValueChanged(CustomSyncedValueBase value)
        {
            if (applying || !IsSourceOfTruth || !ZNet.instance || !ZNet.instance.IsServer()) return;
            SendToPeers(Package(Array.Empty<OwnConfigEntryBase>(), new[] { value }));
        }

        private void SendToPeers(ZPackage package)
        {
            if (!ZNet.instance || ZRoutedRpc.instance == null) return;
            EnsureRegistered();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady())
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcName, package);
        }

        private ZPackage Everything() => Package(allConfigs, allCustomValues);

        /// <summary>
        /// The package goes out whole and uncompressed in a single routed RPC; the ServerSync
        /// library compresses large packages and splits them into fragments before sending.
        /// </summary>
        private static ZPackage Package(IReadOnlyCollection<OwnConfigEntryBase> entries, IReadOnlyCollection<CustomSyncedValueBase> values)
        {
            var package = new ZPackage();
            var synced = entries is List<OwnConfigEntryBase> list ? list.FindAll(e => e.SynchronizedConfig) : new List<OwnConfigEntryBase>(entries);
            package.Write(synced.Count);
            foreach (OwnConfigEntryBase entry in synced)
            {
                package.Write(entry.BaseConfig.Definition.Section);
                package.Write(entry.BaseConfig.Definition.Key);
                package.Write(entry.BaseConfig.GetSerializedValue());
            }
            package.Write(values.Count);
            foreach (CustomSyncedValueBase value in values)
            {
                package.Write(value.Identifier);
                package.Write(TomlTypeConverter.ConvertToString(value.BoxedValue, value.Type));
            }
            return package;
        }

        private void Apply(ZPackage package, bool fromServer)
        {
            applying = true;
            // The server's values hold for the session only: the client's own file keeps its values.
            var files = new List<ConfigFile>();
            foreach (OwnConfigEntryBase entry in allConfigs)
                if (fromServer && entry.BaseConfig.ConfigFile.SaveOnConfigSet && !files.Contains(entry.BaseConfig.ConfigFile))
                    files.Add(entry.BaseConfig.ConfigFile);
            files.ForEach(f => f.SaveOnConfigSet = false);
            try
            {
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    var definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                    string serialized = package.ReadString();
                    OwnConfigEntryBase entry = FindEntry(definition);
                    if (entry == null || !entry.SynchronizedConfig) continue;
                    object value = TomlTypeConverter.ConvertToValue(serialized, entry.BaseConfig.SettingType);
                    if (fromServer)
                    {
                        entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
                        serverValues[entry] = value;
                    }
                    entry.BaseConfig.BoxedValue = value;
                }
                count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string identifier = package.ReadString();
                    string serialized = package.ReadString();
                    CustomSyncedValueBase custom = allCustomValues.Find(v => v.Identifier == identifier);
                    if (custom == null) continue;
                    if (fromServer) custom.LocalBaseValue ??= custom.BoxedValue;
                    custom.BoxedValue = TomlTypeConverter.ConvertToValue(serialized, custom.Type);
                }
            }
            finally
            {
                applying = false;
                files.ForEach(f => f.SaveOnConfigSet = true);
            }
        }

        private void SetQuietly(OwnConfigEntryBase entry, object value)
        {
            applying = true;
            try { entry.BaseConfig.BoxedValue = value; }
            finally { applying = false; }
        }

        private OwnConfigEntryBase FindEntry(ConfigDefinition definition) =>
            allConfigs.Find(e => e.BaseConfig.Definition.Equals(definition));

        private void SetSourceOfTruth(bool value)
        {
            if (IsSourceOfTruth == value) return;
            IsSourceOfTruth = value;
            SourceOfTruthChanged?.Invoke(value);
        }

        private static bool IsAdmin(long sender)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetSocket().GetHostName());
        }
    }

    internal abstract class CustomSyncedValueBase
    {
        public object? LocalBaseValue;
        public readonly string Identifier;
        public readonly Type Type;
        public readonly int Priority;
        protected bool localIsOwner;
        private object? boxedValue;

        public event Action? ValueChanged;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
            Identifier = identifier;
            Type = type;
            Priority = priority;
            localIsOwner = configSync.IsSourceOfTruth;
            configSync.SourceOfTruthChanged += truth => localIsOwner = truth;
            configSync.AddCustomValue(this);
        }

        public object? BoxedValue
        {
            get => boxedValue;
            set
            {
                boxedValue = value;
                ValueChanged?.Invoke();
            }
        }
    }

    // Hooks the syncs into the game's session: RPCs registered when the world starts, the state
    // sent to each client that joins, local values back when the session ends.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    internal static class RegisterConfigSyncRpcs
    {
        private static void Postfix()
        {
            foreach (ConfigSync sync in ConfigSync.configSyncs) sync.EnsureRegistered();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    internal static class SendConfigToNewPeer
    {
        private static void Postfix(ZRpc rpc, ZNet __instance)
        {
            if (!__instance.IsServer()) return;
            ZNetPeer peer = __instance.GetPeer(rpc);
            if (peer == null || !peer.IsReady()) return;
            foreach (ConfigSync sync in ConfigSync.configSyncs) sync.SendTo(peer.m_uid);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    internal static class ResetConfigSyncs
    {
        private static void Postfix()
        {
            foreach (ConfigSync sync in ConfigSync.configSyncs) sync.ResetToLocal();
        }
    }
}
