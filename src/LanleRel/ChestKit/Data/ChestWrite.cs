using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanleRel.ChestKit.Data
{
    /// <summary>
    /// Records one chest setting change, which the owner will save.
    /// </summary>
    /// <remarks>
    /// Put the <see cref="Set(int, bool)"/> calls in a using statement. While it is open
    /// <see cref="GetBool(int)"/> returns what we will set, whoever owns the chest.
    /// <code>
    /// using (var write = ChestWrite.Begin(container))
    /// {
    ///     write.Set(Key, true);
    /// }
    /// </code>
    /// The owner writes straight to the chest's data. Anyone else sends the changes to the
    /// chest when the write is disposed. A player who receives them without owning the chest
    /// passes them on, at most twice.
    /// Only keys the source lists are accepted from another player.
    /// </remarks>
    internal sealed class ChestWrite : IDisposable
    {
        /// <summary>
        /// Wire tag written before each value. Received reads it to pick the type, so changing
        /// either value breaks updates between players running different builds.
        /// </summary>
        private const byte IntValue = 0;
        private const byte StringValue = 1;

        // Far enough to reach players they aren't connected to, not long enough to loop.
        private const int MaxForwards = 2;

        /// <summary>
        /// Null until Setup runs. Send and AwakePostfix do nothing while it is null, so a container
        /// that awoke before Setup never gets the handler.
        /// </summary>
        private static string _rpc;
        private static Func<Container, bool> _applies;

        // Looked up when an update arrives, so the source can be set up before its keys load.
        private static Func<IEnumerable<int>> _keySource;
        /// <summary>
        /// Filled on the first received update and kept. Setup clears it so a new key source is
        /// read.
        /// </summary>
        private static HashSet<int> _keys;

        private readonly Container _container;
        private readonly ZDO _zdo;
        private readonly bool _owner;
        private readonly List<(int Key, object Value)> _pending = new List<(int Key, object Value)>();
        /// <summary>
        /// _latest keeps only the last value per key for reading back. _pending keeps every Set in
        /// order, and they are applied in that order, so the last one wins.
        /// </summary>
        private readonly Dictionary<int, object> _latest = new Dictionary<int, object>();

        private ChestWrite(Container container, ZDO zdo, bool owner)
        {
            _container = container;
            _zdo = zdo;
            _owner = owner;
        }

        /// <summary>
        /// Lets another player's update be accepted.
        /// </summary>
        /// <remarks>
        /// <paramref name="keys"/> is every key the chest can hold, and is read when an update
        /// arrives. An update with a key not in it is ignored.
        /// </remarks>
        public static void Setup(string modId, Func<Container, bool> applies, Func<IEnumerable<int>> keys)
        {
            _rpc = "ChestKit_Write_" + modId;
            _applies = applies;
            _keySource = keys;
            _keys = null;
        }

        public static ChestWrite Begin(Container container)
        {
            // Null when the chest has no network data. A using statement with a null resource
            // simply skips Dispose.
            if (!container || !container.m_nview || !container.m_nview.IsValid()) return null;

            ZDO zdo = container.m_nview.GetZDO();
            return zdo == null ? null : new ChestWrite(container, zdo, container.m_nview.IsOwner());
        }

        /// <summary>
        /// The value, even if it has been recorded and not sent yet.
        /// </summary>
        public bool GetBool(int key)
        {
            return GetInt(key) != 0;
        }

        public int GetInt(int key, int defaultValue = 0)
        {
            // A recorded value only answers a getter of the same type. The owner never fills
            // _latest and reads the chest's data directly.
            return _latest.TryGetValue(key, out object v) && v is int i ? i : _zdo.GetInt(key, defaultValue);
        }

        public string GetString(int key)
        {
            return _latest.TryGetValue(key, out object v) && v is string s ? s : _zdo.GetString(key, "");
        }

        public void Set(int key, bool value)
        {
            Set(key, value ? 1 : 0);
        }

        public void Set(int key, int value)
        {
            Remember(key, value);
        }

        public void Set(int key, string value)
        {
            // Stored as "" so Send's string write always has a value.
            Remember(key, value ?? "");
        }

        private void Remember(int key, object value)
        {
            if (_owner)
            {
                if (value is int i) _zdo.Set(key, i);
                else _zdo.Set(key, (string)value);
                return;
            }

            _latest[key] = value;
            _pending.Add((key, value));
        }

        public void Dispose()
        {
            // The owner has already written everything, so only a non-owner with recorded changes
            // sends.
            if (_owner || _pending.Count == 0) return;

            Send(_container, 0, _pending);
            // Cleared so a second Dispose sends nothing.
            _pending.Clear();
        }

        private static void Send(Container container, int forwards, List<(int Key, object Value)> values)
        {
            if (_rpc == null || !container || !container.m_nview || !container.m_nview.IsValid()) return;

            // Layout is forwards, count, then key, kind byte and value for each entry. Received
            // reads it in exactly this order.
            var package = new ZPackage();
            package.Write(forwards);
            package.Write(values.Count);

            foreach ((int key, object value) in values)
            {
                package.Write(key);
                if (value is int i)
                {
                    package.Write(IntValue);
                    package.Write(i);
                }
                else
                {
                    package.Write(StringValue);
                    package.Write((string)value);
                }
            }

            container.m_nview.InvokeRPC(_rpc, package);
        }

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Container), "Awake"),
                postfix: new HarmonyMethod(typeof(ChestWrite), nameof(AwakePostfix)));
        }

        private static void AwakePostfix(Container __instance)
        {
            if (_rpc == null || !__instance.m_nview || __instance.m_nview.GetZDO() == null) return;

            Container container = __instance;
            // The container is captured so the handler knows which chest the package is for.
            __instance.m_nview.Register<ZPackage>(_rpc, (_, package) => Received(container, package));
        }

        private static void Received(Container container, ZPackage package)
        {
            try
            {
                if (!container || !container.m_nview || !container.m_nview.IsValid()) return;
                // The receiving side applies the mod's own rules too, so a sender can't write to a
                // chest the mod doesn't cover.
                if (_applies == null || !_applies(container)) return;

                int forwards = package.ReadInt();
                int count = package.ReadInt();
                HashSet<int> keys = Keys();

                // Read all of them, or none are applied.
                var values = new List<(int Key, object Value)>(count);
                for (int i = 0; i < count; i++)
                {
                    int key = package.ReadInt();
                    byte kind = package.ReadByte();
                    object value;
                    switch (kind)
                    {
                        case IntValue:
                            value = package.ReadInt();
                            break;
                        case StringValue:
                            // Read in order regardless, so a key we have never heard of
                            // doesn't break the rest of the package.
                            value = package.ReadString();
                            break;
                        default:
                            // The rest can't be read after an unknown kind. The catch below drops
                            // the whole package.
                            throw new FormatException("unknown value kind " + kind);
                    }

                    // Unlisted keys are dropped only after their value is read, keeping the reader
                    // in step.
                    if (keys.Contains(key)) values.Add((key, value));
                }

                // Nothing accepted means nothing to apply or forward.
                if (values.Count == 0) return;

                if (!container.m_nview.IsOwner())
                {
                    // Dispose sends with 0. Relays carry 1 and then 2, and a package arriving with
                    // 2 at a non-owner is dropped.
                    if (forwards < MaxForwards) Send(container, forwards + 1, values);
                    return;
                }

                // Only the owner writes the chest's data.
                ZDO zdo = container.m_nview.GetZDO();
                foreach ((int key, object value) in values)
                {
                    if (value is int i) zdo.Set(key, i);
                    else zdo.Set(key, (string)value);
                }
            }
            catch (Exception ex)
            {
                ChestKitCore.Logger?.LogWarning("Ignored another player's chest settings that couldn't be read: " + ex.Message);
            }
        }

        private static HashSet<int> Keys()
        {
            // The set is fixed at the first call, so later changes to the source aren't seen until
            // Setup runs again. With no source every update is ignored.
            return _keys ?? (_keys = _keySource == null ? new HashSet<int>() : new HashSet<int>(_keySource()));
        }
    }
}
