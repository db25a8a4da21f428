/*
 * Keeps a short seal on a pulled expedition and the key items spent on it. A client sums its key
 * items with KeysIn and sends them through Pull, or calls off with Cancel; on the server, RPC_Pull
 * checks the request, caps the stacks and broadcasts the seal through Tell so that RPC_Pending
 * sets the same kind, place and expiry on every peer. Now and Is read that state against
 * Time.time. When the expedition ends, Done either refunds the keys at once or keeps them in
 * Burnt, and GiveBack later hands that reserve back. Refund routes the items to the owner of the
 * obliterator found at the place.
 */
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // An expedition pulled but not performed sits with its Blood Grounds sealed for a short while, and the seal keeps
    // what was struck for it so that it can be handed back if the expedition does not go ahead.
    internal static class IncursionPending
    {
        /// <summary>
        /// Length of a seal once the server accepts a pull; each peer adds it to its own Time.time
        /// when the broadcast arrives.
        /// </summary>
        private const float Seconds = 20f;
        /// <summary>
        /// Items accepted for the current seal; only RPC_Pull fills it, and a cancel, Done and
        /// ClearSession empty it.
        /// </summary>
        private static readonly List<(string Item, int Stack)> Keys = new List<(string, int)>();
        private static WeatherKind _kind = WeatherKind.None;
        private static Vector3 _at;
        /// <summary>
        /// Local time at which the seal expires; 0 means no seal, because Time.time is never below
        /// 0.
        /// </summary>
        private static float _until;

        // What the last obliterator burned, waiting on its owner's say-so: what was burned is what gets handed back.
        private static readonly List<(string Item, int Stack)> Burnt = new List<(string, int)>();
        /// <summary>
        /// None means nothing is held for a give-back, whatever Burnt contains.
        /// </summary>
        private static WeatherKind _burntKind = WeatherKind.None;
        private static Vector3 _burntAt;
        private const string ObliteratorPrefab = "incinerator";

        /// <summary>
        /// Both handlers are registered on every peer: RPC_Pull acts only on the server, while
        /// RPC_Pending updates each peer's own copy of the seal.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("TempestRite_IncursionPull", RPC_Pull);
            rpc.Register<int, Vector3, float>("TempestRite_IncursionPending", RPC_Pending);
        }

        /// <summary>
        /// Drops the seal and the burned reserve without refunding either.
        /// </summary>
        internal static void ClearSession()
        {
            _kind = WeatherKind.None;
            _at = Vector3.zero;
            _until = 0;
            Keys.Clear();
            _burntKind = WeatherKind.None;
            Burnt.Clear();
        }

        internal static bool Now(out WeatherKind kind, out Vector3 at)
        {
            // The stored kind counts only until _until; after that Now reports None, though _kind
            // and _at are kept. With Seconds at 20, a seal received at time 100 is live until just
            // before 120.
            kind = Time.time < _until ? _kind : WeatherKind.None;
            at = _at;
            return kind != WeatherKind.None;
        }

        internal static bool Is(WeatherKind kind, Vector3 at)
        {
            // Places match within 2 units on the horizontal plane, with height ignored; RPC_Pull,
            // GiveBack and Obliterator use the same 2-unit tolerance.
            return Now(out var k, out var p) && k == kind && Utils.DistanceXZ(p, at) <= 2f;
        }

        // The kind's key items the inventory holds, summed by prefab: this is what the server is handed with a pull.
        internal static List<(string Item, int Stack)> KeysIn(WeatherKind kind, Inventory inventory)
        {
            var found = new List<(string Item, int Stack)>();
            foreach (var item in inventory.GetAllItems())
            {
                // Items with no drop prefab are skipped, because the server knows keys only by
                // prefab name.
                if (ObliteratorKeys.KindOf(item) != kind || !item.m_dropPrefab)
                {
                    continue;
                }

                // Stacks of one prefab merge into one entry, so stacks of 5 and 3 give a single
                // entry of 8.
                var at = found.FindIndex(k => k.Item == item.m_dropPrefab.name);
                if (at < 0)
                {
                    found.Add((item.m_dropPrefab.name, item.m_stack));
                }
                else
                {
                    found[at] = (found[at].Item, found[at].Stack + item.m_stack);
                }
            }

            return found;
        }

        // Asks the server to seal the kind's Blood Grounds for a pull at this place, with the key items spent on it.
        internal static void Pull(WeatherKind kind, Vector3 at, List<(string Item, int Stack)> keys)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // Layout read back by RPC_Pull in this order: kind as an int, position, entry count,
            // then a name and a stack for each entry.
            var package = new ZPackage();
            package.Write((int)kind);
            package.Write(at);
            package.Write(keys.Count);
            foreach (var (item, stack) in keys)
            {
                package.Write(item);
                package.Write(stack);
            }
            // On the server the package is handled in place; SetPos(0) rewinds it, because the
            // writes moved the read position to its end.
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                RPC_Pull(ZRoutedRpc.instance.m_id, package);
                return;
            }

            // Otherwise the request goes only to the server peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TempestRite_IncursionPull", package);
        }

        internal static void Cancel(Vector3 at)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // A cancel is a pull of kind 0 with no entries; RPC_Pull reads it as calling off the
            // seal at that place.
            var package = new ZPackage();
            package.Write(0);
            package.Write(at);
            package.Write(0);
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                RPC_Pull(ZRoutedRpc.instance.m_id, package);
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TempestRite_IncursionPull", package);
        }

        private static void RPC_Pull(long sender, ZPackage package)
        {
            // Clients ignore the call, so only the server sets or lifts a seal.
            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                return;
            }

            var kind = (WeatherKind)package.ReadInt();
            var at = package.ReadVector3();
            if (kind == WeatherKind.None)
            {
                // A cancel lifts only a live seal within 2 units of the given place; an expired or
                // distant seal is left alone.
                if (!Now(out var was, out var pending) || Utils.DistanceXZ(pending, at) > 2f)
                {
                    return;
                }

                // The pull is called off; the seal lifts.
                Keys.Clear();
                Plugin.ModLogger.LogInfo(WeatherKinds.Name(was) + ": not performed after all; its Blood Grounds' seal lifts.");
                Tell(WeatherKind.None, at, 0);
                return;
            }

            // The entries are read in full before the checks below, so a rejected pull still
            // consumes its whole package.
            var accepted = new List<(string, int)>();
            var count = package.ReadInt();
            for (var i = 0; i < count; i++)
            {
                accepted.Add((package.ReadString(), package.ReadInt()));
            }
            // A kind that is not an incursion, a disabled kind or a running arena rejects the pull
            // without a broadcast, so peers keep their current state.
            if (!WeatherKinds.IsIncursion(kind) || !PluginConfig.IsEnabled(kind) || IncursionArena.Kind != WeatherKind.None)
            {
                return;
            }

            // A live seal at another place blocks a new pull. A seal at the same place is
            // replaced, along with its keys and its 20 seconds, even when the new pull is of a
            // different kind.
            if (Now(out var already, out var pulled) && Utils.DistanceXZ(pulled, at) > 2f)
            {
                return;
            }

            // The client's list is filtered: names that are not among the kind's keys
            // (case-insensitive) and stacks of 0 or less are dropped. Each remaining stack is
            // capped at its prefab's maximum, so 250 of an item that stacks to 100 is kept as 100.
            Keys.Clear();
            foreach (var (item, stack) in accepted)
            {
                if (IsKey(kind, item) && stack > 0)
                {
                    Keys.Add((item, Math.Min(stack, MaxStack(item))));
                }
            }

            Plugin.ModLogger.LogInfo(string.Format("{0}: lever pulled at ({1:0}, {2:0}); its Blood Grounds are sealed until it is performed.", WeatherKinds.Name(kind), at.x, at.z));
            Tell(kind, at, Seconds);
        }

        private static bool IsKey(WeatherKind kind, string item)
        {
            foreach (var key in ObliteratorKeys.Items(kind))
            {
                if (string.Equals(key, item, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static int MaxStack(string item)
        {
            // With no ObjectDB, no such prefab or no ItemDrop the cap is 1, and a maximum below 1
            // is also raised to 1.
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop ? Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
        }

        private static void Tell(WeatherKind kind, Vector3 at, float seconds)
        {
            // Peer id 0 addresses every peer, and RPC_Pending accepts the message only from the
            // server or from the peer itself.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "TempestRite_IncursionPending", (int)kind, at, seconds);
        }

        private static void RPC_Pending(long sender, int kind, Vector3 at, float seconds)
        {
            // Messages from any other sender are ignored, so only the server's broadcast, or this
            // peer's own, changes the seal.
            if (ZRoutedRpc.instance == null || (sender != ZRoutedRpc.instance.GetServerPeerID() && sender != ZRoutedRpc.instance.m_id))
            {
                return;
            }

            _kind = (WeatherKind)kind;
            _at = at;
            // None resets the expiry to 0; otherwise the seal runs from the moment this peer
            // receives it.
            _until = _kind == WeatherKind.None ? 0 : Time.time + seconds;
        }

        // The expedition has ended: a refused pull goes back, an accepted one keeps what it struck in reserve while
        // the obliterator is asked about it.
        internal static void Done(WeatherKind kind, Vector3 at, bool refused)
        {
            // Acts only on a live seal of this kind within 2 units; otherwise Keys and Burnt are
            // left as they are.
            if (!Is(kind, at))
            {
                return;
            }

            // A refused expedition gets its keys back at once. An accepted one moves them into
            // Burnt, replacing whatever was held there, so only the last accepted expedition can
            // be given back.
            if (refused && Keys.Count > 0)
            {
                Refund(kind, at, Keys);
            }

            _burntKind = refused ? WeatherKind.None : kind;
            _burntAt = at;
            Burnt.Clear();
            if (!refused)
            {
                Burnt.AddRange(Keys);
            }

            Keys.Clear();
            // Lifts the seal on every peer.
            Tell(WeatherKind.None, at, 0);
        }

        // True when somebody asked for the burned items back by way of the obliterator that burned them.
        internal static bool GiveBack(WeatherKind kind, Vector3 at)
        {
            // Needs the same kind, the stored place within 2 units and a non-empty reserve; the
            // reserve is emptied after one give-back, so a second call returns false.
            if (_burntKind != kind || Utils.DistanceXZ(_burntAt, at) > 2f || Burnt.Count == 0)
            {
                return false;
            }

            Refund(kind, at, Burnt);
            _burntKind = WeatherKind.None;
            Burnt.Clear();
            return true;
        }

        // Back to the obliterator that struck them, by way of its owner.
        private static void Refund(WeatherKind kind, Vector3 at, List<(string Item, int Stack)> keys)
        {
            // With no obliterator found, or one whose ZDO has no owner, a warning is logged and
            // nothing is sent; the caller still clears its list.
            var id = Obliterator(at);
            var obliterator = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
            if (obliterator == null || obliterator.GetOwner() == 0L)
            {
                Plugin.ModLogger.LogWarning(WeatherKinds.Name(kind) + ": no obliterator to give its key items back to.");
                return;
            }

            var package = new ZPackage();
            package.Write(keys.Count);
            foreach (var (item, stack) in keys)
            {
                package.Write(item);
                package.Write(stack);
            }

            // Sent to the peer that owns the obliterator's ZDO, with its id, as a count followed
            // by name and stack pairs.
            ZRoutedRpc.instance.InvokeRoutedRPC(obliterator.GetOwner(), id, "TempestRite_ObliteratorRefund", package);
            Plugin.ModLogger.LogInfo(WeatherKinds.Name(kind) + ": its key items go back into the obliterator.");
        }

        private static ZDOID Obliterator(Vector3 at)
        {
            var zdos = new List<ZDO>();
            // Only ZDOs in the zone that contains the place are searched.
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), zdos, new HashSet<ZoneSystem.SectorIndex>());
            // Matches by the stable hash of the prefab name, strictly under 2 units away, and the
            // first match wins.
            var hash = ObliteratorPrefab.GetStableHashCode();
            foreach (var zdo in zdos)
            {
                if (zdo.GetPrefab() == hash && Utils.DistanceXZ(zdo.GetPosition(), at) < 2f)
                {
                    return zdo.m_uid;
                }
            }

            return ZDOID.None;
        }
    }
}
