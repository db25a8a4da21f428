using UnityEngine;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain
{
    // The dark rite at the obliterator, between "the lever is down" and "it is done". It dies after 20 s, or the moment the keys are taken or put back, so a lever nobody pulls unblocks its own bubble.
    internal static class IncursionPending
    {
        /// <summary>
        /// How long a pull keeps the spot sealed; past it Now reports nothing and a lever nobody
        /// pulled unblocks its own bubble.
        /// </summary>
        private const float Seconds = 20f;

        /// <summary>
        /// The keys of the pending rite, on the server only, as name and count pairs, each count
        /// already capped at one stack.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.ValueTuple<string, int>> Keys = new System.Collections.Generic.List<System.ValueTuple<string, int>>();

        // The keys of a performed rite, so that they can be given back to whoever asks at the same obliterator.
        private static readonly System.Collections.Generic.List<System.ValueTuple<string, int>> Burnt = new System.Collections.Generic.List<System.ValueTuple<string, int>>();

        /// <summary>
        /// What the server last said is pending, on every peer; only counts while Time.time is
        /// before _until.
        /// </summary>
        private static WeatherKind _kind;
        private static WeatherKind _burntKind;
        private static UnityEngine.Vector3 _at;
        private static float _until;
        private static UnityEngine.Vector3 _burntAt;

        private const string ObliteratorPrefab = "incinerator";

        /// <summary>
        /// Both handlers go on every peer: the pull is acted on by the server alone, and the
        /// pending news is taken only from the server or from the host itself.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("TempestRite_IncursionPull", RPC_Pull);
            rpc.Register<int, Vector3, float>("TempestRite_IncursionPending", RPC_Pending);
        }

        // The pending-dispatch state, for the new session. It lives in statics that nothing else clears.
        internal static void ClearSession()
        {
            _kind = WeatherKind.None;
            _at = Vector3.zero;
            _until = 0f;
            Keys.Clear();
            _burntKind = WeatherKind.None;
            Burnt.Clear();
        }

        // What is dispatched, as the server last said.
        internal static bool Now(out WeatherKind kind, out Vector3 at)
        {
            // Time.time is per machine, so each peer times out on its own clock from the moment it
            // heard; a stale kind is read as None without being cleared.
            kind = Time.time < _until ? _kind : WeatherKind.None;
            at = _at;
            return kind != WeatherKind.None;
        }

        internal static bool Is(WeatherKind kind, Vector3 at)
        {
            // Two metres on the ground plane is the tolerance for "the same obliterator"
            // throughout this class.
            return Now(out WeatherKind k, out Vector3 pos) && k == kind && Utils.DistanceXZ(pos, at) <= 2f;
        }

        // The keys for that rite, counted from the player's own inventory: for the warning list before the click, and for what the lever takes.
        internal static System.Collections.Generic.List<System.ValueTuple<string, int>> KeysIn(WeatherKind kind, Inventory inventory)
        {
            System.Collections.Generic.List<System.ValueTuple<string, int>> keys = new System.Collections.Generic.List<System.ValueTuple<string, int>>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Items without a drop prefab are skipped, as there is no name to send or refund
                // them by.
                if (ObliteratorKeys.KindOf(item) != kind || !item.m_dropPrefab) { continue; }

                string name = item.m_dropPrefab.name;
                // Stacks of the same item are summed, so three stacks of 10 become one entry of
                // 30; the server still caps that at one stack.
                int i = keys.FindIndex(k => k.Item1 == name);
                if (i < 0) { keys.Add(new System.ValueTuple<string, int>(name, item.m_stack)); }
                else { keys[i] = new System.ValueTuple<string, int>(keys[i].Item1, keys[i].Item2 + item.m_stack); }
            }
            return keys;
        }

        // The lever goes down: the keys (named) and the spot. The server checks the rite is enabled and nothing else runs, checks the client's keys against its own lists and its own stack sizes, and tells everybody.
        internal static void Pull(WeatherKind kind, Vector3 at, System.Collections.Generic.List<System.ValueTuple<string, int>> keys)
        {
            if (ZRoutedRpc.instance == null) { return; }

            var package = new ZPackage();
            package.Write((int)kind);
            package.Write(at);
            package.Write(keys.Count);
            foreach (System.ValueTuple<string, int> key in keys)
            {
                string item = key.Item1;
                int count = key.Item2;
                package.Write(item);
                package.Write(count);
            }
            // The host is the server itself and calls the handler directly, with its own id as
            // sender, reading the package from its start.
            if (ZNet.instance && ZNet.instance.IsServer()) { package.SetPos(0); RPC_Pull(ZRoutedRpc.instance.m_id, package); }
            else { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TempestRite_IncursionPull", package); }
        }

        // The lever called off. The server checks the dispatch at that spot is still pending.
        internal static void Cancel(Vector3 at)
        {
            if (ZRoutedRpc.instance == null) { return; }

            // A cancel is a pull of kind 0 (None) with zero keys, so it goes through the same
            // handler; the key count is never read for it.
            var package = new ZPackage();
            package.Write(0);
            package.Write(at);
            package.Write(0);
            if (ZNet.instance && ZNet.instance.IsServer()) { package.SetPos(0); RPC_Pull(ZRoutedRpc.instance.m_id, package); }
            else { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TempestRite_IncursionPull", package); }
        }

        private static void RPC_Pull(long sender, ZPackage package)
        {
            // Only the server acts; a client receiving this by mistake does nothing.
            if (!ZNet.instance || !ZNet.instance.IsServer()) { return; }

            var kind = (WeatherKind)package.ReadInt();
            var at = package.ReadVector3();

            if (kind == WeatherKind.None)
            {
                // A cancel only lifts a pending dispatch within 2 m of where it was pulled;
                // anything else is ignored.
                if (!Now(out WeatherKind running, out Vector3 pos) || Utils.DistanceXZ(pos, at) > 2f) { return; }

                Keys.Clear();
                Plugin.ModLogger.LogInfo($"{WeatherKinds.Name(running)}: not performed after all; its bubble's seal lifts.");
                Tell(WeatherKind.None, at, 0f);
                return;
            }

            var keys = new System.Collections.Generic.List<System.ValueTuple<string, int>>();
            int count = package.ReadInt();
            // The keys are read before any check returns, so the package is read fully in every
            // case.
            for (int i = 0; i < count; i++) { keys.Add(new System.ValueTuple<string, int>(package.ReadString(), package.ReadInt())); }

            // Refused when the kind is not an incursion, is switched off, or an arena rite is
            // already running.
            if (!WeatherKinds.IsIncursion(kind) || !PluginConfig.IsEnabled(kind) || IncursionArena.Kind != WeatherKind.None) { return; }

            // Only one dispatch at a time: a pull elsewhere while one is pending is ignored.
            if (Now(out WeatherKind _, out Vector3 _) && Utils.DistanceXZ(_at, at) > 2f) { return; }

            Keys.Clear();
            foreach (System.ValueTuple<string, int> key in keys)
            {
                string item = key.Item1;
                int amount = key.Item2;
                // Names not in this rite's key list, and zero or negative counts, are dropped, so
                // the client cannot name just any item.
                if (!IsKey(kind, item) || amount <= 0) { continue; }

                // No more of an item than one stack of it.
                Keys.Add(new System.ValueTuple<string, int>(item, System.Math.Min(amount, MaxStack(item))));
            }

            Plugin.ModLogger.LogInfo(string.Format("{0}: lever pulled at ({1:0}, {2:0}); its bubble is sealed until it is performed.", WeatherKinds.Name(kind), at.x, at.z));
            Tell(kind, at, Seconds);
        }

        /// <summary>
        /// Names compare without regard to case, the same as the configured lists.
        /// </summary>
        private static bool IsKey(WeatherKind kind, string item)
        {
            foreach (string key in ObliteratorKeys.Items(kind))
            {
                if (string.Equals(key, item, System.StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Unknown items, or no item database yet, count as a stack of 1, and a stack size below 1
        /// is raised to 1.
        /// </summary>
        private static int MaxStack(string item)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop ? System.Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
        }

        private static void Tell(WeatherKind kind, Vector3 at, float seconds)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_IncursionPending", (int)kind, at, seconds);
        }

        private static void RPC_Pending(long sender, int kind, Vector3 at, float seconds)
        {
            // Server to everybody, and to the host as itself. Nobody else says this.
            if (ZRoutedRpc.instance == null) { return; }
            // The host's own sends come through with its own id, so both are accepted; any other
            // peer is ignored.
            if (sender != ZRoutedRpc.instance.GetServerPeerID() && sender != ZRoutedRpc.instance.m_id) { return; }
            _kind = (WeatherKind)kind;
            _at = at;
            // A None message clears at once, whatever seconds it carries.
            _until = (WeatherKind)kind == WeatherKind.None ? 0f : Time.time + seconds;
        }

        // The obliterator reports, once, when the rite is performed or refused.
        internal static void Done(WeatherKind kind, Vector3 at, bool refused)
        {
            // A report for a rite that is not pending here, or has timed out, is ignored, so a
            // late or repeated report changes nothing.
            if (!Is(kind, at)) { return; }

            if (refused && Keys.Count > 0)
            {
                // The rite was turned away: those keys go back into the obliterator.
                Refund(kind, at, Keys);
            }

            // A performed rite's keys are kept, so that they can still be given back at this obliterator.
            _burntKind = refused ? WeatherKind.None : kind;
            _burntAt = at;
            Burnt.Clear();
            if (!refused) { Burnt.AddRange(Keys); }

            Keys.Clear();
            Tell(WeatherKind.None, at, 0f);
        }

        // The performed rite's keys back into the obliterator at that spot, once; false when there are none for it.
        internal static bool GiveBack(WeatherKind kind, Vector3 at)
        {
            // Only the last performed rite, at the same kind and spot, can be given back; the list
            // is cleared afterwards so it happens once.
            if (_burntKind != kind || Utils.DistanceXZ(_burntAt, at) > 2f || Burnt.Count == 0) { return false; }

            Refund(kind, at, Burnt);
            _burntKind = WeatherKind.None;
            Burnt.Clear();
            return true;
        }

        // The keys back into the obliterator, sent to the client that owns it.
        private static void Refund(WeatherKind kind, Vector3 at, System.Collections.Generic.List<System.ValueTuple<string, int>> keys)
        {
            ZDOID id = Obliterator(at);
            // The refund goes to whichever peer owns the obliterator, since that owner is the one
            // able to put items into it.
            long owner = id.IsNone() ? 0 : ZDOMan.instance.GetZDO(id)?.GetOwner() ?? 0;
            if (owner == 0)
            {
                // No obliterator found or no owner for it: the keys are gone for good, and the log is all that says so.
                Plugin.ModLogger.LogWarning($"{WeatherKinds.Name(kind)}: no obliterator to give its key items back to.");
                return;
            }

            var package = new ZPackage();
            package.Write(keys.Count);
            foreach (System.ValueTuple<string, int> key in keys)
            {
                string item = key.Item1;
                int count = key.Item2;
                package.Write(item);
                package.Write(count);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, id, "TempestRite_ObliteratorRefund", package);
            Plugin.ModLogger.LogInfo($"{WeatherKinds.Name(kind)}: its key items go back into the obliterator.");
        }

        // The obliterator at this spot, within 2 m.
        private static ZDOID Obliterator(Vector3 at)
        {
            var found = new System.Collections.Generic.List<ZDO>();
            // Only the zone holding the spot is searched, so an obliterator across a zone border
            // from the spot would not be found.
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), found, new System.Collections.Generic.HashSet<ZoneSystem.SectorIndex>());
            int prefab = ObliteratorPrefab.GetStableHashCode();
            foreach (ZDO zdo in found)
            {
                if (zdo.GetPrefab() == prefab && Utils.DistanceXZ(zdo.GetPosition(), at) < 2f) { return zdo.m_uid; }
            }
            return ZDOID.None;
        }
    }
}
