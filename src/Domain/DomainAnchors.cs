/*
 * Runs on the server as a polling loop. Update throttles to one Check every CheckInterval seconds,
 * and Check walks the slots whose rites end with an obliterator, caching per slot the ZDOID found
 * near the rite's position. That lookup is redone only when the slot's kind changes or its
 * position moves more than 2 units horizontally. When the cached ZDO no longer resolves, the rite
 * ends on the server and a routed RPC goes to everybody. One weather broadcast follows once all
 * slots have been checked. Register must run for peers to receive that RPC, and ClearSession drops
 * every cached anchor.
 */
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // A Domain rite runs until the obliterator at its position is destroyed.
    //
    // The server checks every few seconds whether the obliterator found at each active Domain still exists. When it
    // is gone, the rite is ended, everyone is told straight away, and the weather state is broadcast.
    internal static class DomainAnchors
    {
        private const string Feature = "Domain rites' obliterators";
        private const string ObliteratorPrefab = "incinerator";
        private const float CheckInterval = 2f;

        // The obliterator found for a Domain. A Domain found to have moved or changed is looked up again.
        private sealed class Anchor
        {
            internal WeatherKind Kind;
            internal Vector3 At;
            internal ZDOID Obliterator;
        }

        /// <summary>
        /// Holds one anchor per slot; Check removes the entry when the slot has no active rite.
        /// </summary>
        private static readonly Dictionary<EffectSlot, Anchor> Anchors = new Dictionary<EffectSlot, Anchor>();
        /// <summary>
        /// A value of zero lets the first Update after a session reset check at once.
        /// </summary>
        private static float _nextCheck;

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<int, Vector3>("TempestRite_DomainBroken", RPC_Broken);
        }

        internal static void ClearSession()
        {
            Anchors.Clear();
            _nextCheck = 0f;
        }

        internal static void Update()
        {
            // Only the server checks; clients learn of endings through the RPC and the weather
            // broadcast.
            if (PatchGuard.IsDisabled(Feature) || !ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            if (Time.time < _nextCheck) return;
            // The next check time is set before Check runs, so after an exception the loop still
            // waits the full 2 seconds before trying again.
            _nextCheck = Time.time + CheckInterval;

            try { Check(); }
            catch (Exception ex) { PatchGuard.Fail(Feature, ex); }
        }

        private static void Check()
        {
            bool ended = false;

            foreach (EffectSlot slot in WeatherKinds.Slots)
            {
                if (!WeatherKinds.EndsWithObliterator(slot)) continue;

                WeatherKind kind = WeatherState.Active(slot);
                if (kind == WeatherKind.None) { Anchors.Remove(slot); continue; }

                Vector3 at = WeatherState.Position(kind);
                // Example: with the same kind, a stored position 3 units from the current one
                // forces a fresh lookup, while 1.5 units reuses the cached anchor.
                if (!Anchors.TryGetValue(slot, out Anchor anchor) || anchor.Kind != kind || Utils.DistanceXZ(anchor.At, at) > 2f)
                {
                    anchor = new Anchor { Kind = kind, At = at, Obliterator = FindObliterator(at) };
                    Anchors[slot] = anchor;
                    // An anchor with no obliterator is still stored, so the search is not repeated
                    // every 2 seconds; it runs again only when the kind or position changes.
                    if (anchor.Obliterator.IsNone()) Plugin.ModLogger.LogWarning($"{WeatherKinds.Name(kind)}: found no obliterator at ({at.x:0}, {at.z:0}); it won't end if one is destroyed.");
                }

                if (anchor.Obliterator.IsNone()) continue;
                // If the ZDO still resolves, the obliterator exists and the rite continues.
                if (ZDOMan.instance.GetZDO(anchor.Obliterator) != null) continue;

                Anchors.Remove(slot);
                WeatherState.End(kind);
                ended = true;
                Plugin.ModLogger.LogInfo($"{WeatherKinds.Name(kind)} ended: its obliterator at ({at.x:0}, {at.z:0}) is destroyed.");

                ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_DomainBroken", (int)kind, at);
            }

            // One broadcast covers every rite ended in this pass.
            if (ended) Networking.WeatherSync.Broadcast();
        }

        internal static ZDOID FindObliterator(Vector3 at)
        {
            List<ZDO> found = new List<ZDO>();
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), found, new HashSet<ZoneSystem.SectorIndex>());

            int prefab = ObliteratorPrefab.GetStableHashCode();
            foreach (ZDO zdo in found)
            {
                if (zdo.GetPrefab() != prefab) continue;
                // The obliterator must be strictly under 2 units away horizontally; the first
                // match in the zone's list is taken.
                if (Utils.DistanceXZ(zdo.GetPosition(), at) >= 2f) continue;
                return zdo.m_uid;
            }
            return ZDOID.None;
        }

        // Ends the rite on clients at once and warns players within its radius.
        private static void RPC_Broken(long sender, int kind, Vector3 at)
        {
            if (!IncursionArena.FromServer(sender)) return;

            WeatherKind weather = (WeatherKind)kind;
            // On the server, Check has already ended the rite, so only clients end it here.
            if (!ZNet.instance.IsServer()) WeatherState.End(weather);

            Player player = Player.m_localPlayer;
            // Only a local player within the rite's configured radius, measured horizontally, gets
            // the warning.
            if (!player || Utils.DistanceXZ(player.transform.position, at) > PluginConfig.Radius(weather)) return;

            PlayerMessages.Warning(string.Format(Constants.Messages.DomainBroken, WeatherKinds.Name(weather)));
        }
    }
}
