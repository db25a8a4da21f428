using System.Collections.Generic;
using UnityEngine;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain
{
    // The server's eyes for everybody: who is inside the running rite's bubble, and whether a boss is being fought at all —
    // both of which only the server knows for certain.
    internal static class IncursionWatch
    {
        /// <summary>
        /// Reports go out at most once every 2 s.
        /// </summary>
        private const float TellInterval = 2f;
        /// <summary>
        /// Seconds into a rite after which no new player is added to the inside list.
        /// </summary>
        internal const float JoinWindow = 10f;

        // How close to a player a boss counts as being fought.
        private const float BossFightReach = 100f;

        /// <summary>
        /// On the server: everyone seen inside this rite; entries stay until the rite or its spot
        /// changes, so leaving the bubble does not remove anyone.
        /// </summary>
        private static readonly HashSet<long> Inside = new HashSet<long>();
        /// <summary>
        /// On each peer: the last list the server sent.
        /// </summary>
        private static readonly HashSet<long> Heard = new HashSet<long>();
        private static float _nextTell;
        private static WeatherKind _kind;
        private static Vector3 _at;
        private static bool _bossFight;
        private static bool _heard;
        private static WeatherKind _heardKind;
        private static Vector3 _heardAt;

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("TempestRite_IncursionWatch", RPC_Watch);
        }

        // The watch's reports, for the new session: a server that stays up between sessions would otherwise keep them.
        internal static void ClearSession()
        {
            _nextTell = 0f;
            _kind = WeatherKind.None;
            _at = Vector3.zero;
            Inside.Clear();
            _bossFight = false;
            _heard = false;
            _heardKind = WeatherKind.None;
            Heard.Clear();
        }

        // Whether the server last said a boss is being fought.
        internal static bool BossFight { get { return _bossFight; } }

        // Seconds into the rite.
        private static float Elapsed(WeatherKind kind)
        {
            return WeatherState.Duration(kind) - WeatherState.Remaining(kind);
        }

        // Past the join window.
        internal static bool Late(WeatherKind kind)
        {
            return Elapsed(kind) > JoinWindow;
        }

        // Whether the local player was in the bubble for this rite, as the server last said; null when the server has said
        // nothing about this rite.
        internal static bool? Participant(WeatherKind kind, Vector3 center)
        {
            // A report for another rite, or a spot more than 2 m away, says nothing of this one.
            if (!_heard || _heardKind != kind || Utils.DistanceXZ(_heardAt, center) > 2f) { return null; }

            Player local = Player.m_localPlayer;
            return local && Heard.Contains(local.GetPlayerID());
        }

        internal static void Update()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null) { return; }
            if (Time.time < _nextTell) { return; }
            _nextTell = Time.time + TellInterval;

            WeatherKind kind = IncursionArena.Kind;
            Vector3 center = kind == WeatherKind.None ? Vector3.zero : WeatherState.Position(kind);
            // A new rite, or one that has moved, starts its list empty.
            if (kind != _kind || Utils.DistanceXZ(center, _at) > 2f)
            {
                Inside.Clear();
                _kind = kind;
                _at = center;
            }

            List<ZDO> players = ZNet.instance.GetAllCharacterZDOS();

            // After the join window nobody new is added.
            if (kind != WeatherKind.None && !Late(kind))
            {
                float radius = PluginConfig.Radius(kind);
                foreach (ZDO zdo in players)
                {
                    // Dead players, players inside interiors, and ones without a player id are
                    // never added.
                    if (zdo.GetBool(ZDOVars.s_dead, false) || Character.InInterior(zdo.GetPosition()) || Utils.DistanceXZ(zdo.GetPosition(), center) > radius) { continue; }
                    long id = zdo.GetLong(ZDOVars.s_playerID, 0L);
                    if (id != 0) { Inside.Add(id); }
                }
            }

            // To everyone, the host included.
            var package = new ZPackage();
            package.Write(BossFightNow(players));
            package.Write((int)kind);
            package.Write(center);
            package.Write(Inside.Count);
            foreach (long id in Inside) { package.Write(id); }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_IncursionWatch", package);
        }

        private static void RPC_Watch(long sender, ZPackage package)
        {
            // From the server, and from the host as itself.
            if (ZRoutedRpc.instance == null) { return; }
            if (sender != ZRoutedRpc.instance.GetServerPeerID() && sender != ZRoutedRpc.instance.m_id) { return; }
            _bossFight = package.ReadBool();
            _heardKind = (WeatherKind)package.ReadInt();
            _heardAt = package.ReadVector3();
            Heard.Clear();
            int count = package.ReadInt();
            // Each report replaces the whole list.
            for (int i = 0; i < count; i++) { Heard.Add(package.ReadLong()); }
            _heard = true;
        }

        // Whether a boss is near any player, from the server's index.
        private static bool BossFightNow(List<ZDO> players)
        {
            if (!ZNetScene.instance) { return false; }

            var scanned = new List<ZDO>();
            // Players close together share objects; each is checked once only.
            var tested = new HashSet<ZDOID>();
            foreach (ZDO player in players)
            {
                scanned.Clear();
                IncursionArena.FindAround(player.GetPosition(), BossFightReach, scanned);
                foreach (ZDO zdo in scanned)
                {
                    // A boss a rite crewed does not count.
                    if (tested.Add(zdo.m_uid) && IncursionSite.IsBoss(zdo.GetPrefab()) && !zdo.GetBool(IncursionArena.BossMark, false) && zdo.GetInt(HoardBaneArena.Role, 0) == 0 && Vector3.Distance(zdo.GetPosition(), player.GetPosition()) <= BossFightReach) { return true; }
                }
            }
            return false;
        }
    }
}
