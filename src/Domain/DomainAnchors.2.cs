using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// A domain rite ends when its obliterator is destroyed. The rite is
    /// anchored to the obliterator it was raised at. On the client the world
    /// is only loaded within a few zones of the player, so this runs on the
    /// server rather than the client: a client couldn't tell a destroyed
    /// obliterator from one it simply can't see.
    /// </summary>
    internal static class DomainAnchors
    {
        private const string Feature = "Domain rites' obliterators";
        private const string ObliteratorPrefab = "incinerator";
        private const string DomainBrokenRpc = "TempestRite_DomainBroken";

        private const float CheckInterval = 2f;
        private const float ObliteratorNearRadius = 2f;

        private static float _nextCheck;

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<int, Vector3>(DomainBrokenRpc, RPC_Broken);
        }

        internal static void ClearSession()
        {
            Anchors.Clear();
            _nextCheck = 0f;
        }

        internal static void Update()
        {
            // Only the server checks, and only when the feature is enabled and the ZDO manager
            // exists.
            if (PatchGuard.IsDisabled(Feature) || !ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckInterval;

            // One ZDO lookup and one prefab-hash lookup per obliterator found,
            // once every couple of seconds, rather than anything per frame.
            try
            {
                Check();
            }
            catch (Exception ex) { PatchGuard.Fail(Feature, ex); }
        }

        private static void Check()
        {
            bool changed = false;

            // Only domain slots are anchored; a slot with no active rite drops its anchor so a
            // later rite finds its own obliterator.
            foreach (var slot in WeatherKinds.Slots)
            {
                if (!WeatherKinds.IsDomainSlot(slot)) continue;

                var kind = WeatherState.Active(slot);
                if (kind == WeatherKind.None)
                {
                    Anchors.Remove(slot);
                    continue;
                }

                var position = WeatherState.Position(kind);

                Anchor anchor;
                // The anchor is rebuilt when the slot has no anchor, the rite changed kind, or it
                // was raised again more than ObliteratorNearRadius away; otherwise the same
                // obliterator id is kept, so a lookup that found nothing is not retried until one
                // of these changes.
                if (!Anchors.TryGetValue(slot, out anchor) || anchor.Kind != kind || Utils.DistanceXZ(anchor.At, position) > ObliteratorNearRadius)
                {
                    anchor = new Anchor { Kind = kind, At = position, Obliterator = Find(position) };
                    Anchors[slot] = anchor;

                    if (anchor.Obliterator.IsNone())
                        Plugin.ModLogger.LogWarning(
                            $"{WeatherKinds.Name(kind)}: found no obliterator at ({position.x:0}, {position.z:0}); it won't end if one is destroyed.");
                }

                // A lost obliterator is not the same as one we never found,
                // and is the case we are after: it is gone, so end the rite.
                if (!anchor.Obliterator.IsNone() && ZDOMan.instance.GetZDO(anchor.Obliterator) == null)
                {
                    Anchors.Remove(slot);
                    WeatherState.End(kind);
                    changed = true;

                    Plugin.ModLogger.LogInfo(
                        $"{WeatherKinds.Name(kind)} ended: its obliterator at ({position.x:0}, {position.z:0}) is destroyed.");

                    // Target 0 routes to everyone, so each client ends its own copy and can tell
                    // nearby players.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(0, DomainBrokenRpc, (int)kind, position);
                }
            }

            // Broadcast once after the loop, not once per ended rite.
            if (changed) Networking.WeatherSync.Broadcast();
        }

        // An incinerator close to where the rite was raised.
        private static ZDOID Find(Vector3 at)
        {
            var found = new List<ZDO>();
            // Only the zone containing the rite position is searched, so an incinerator across a
            // zone edge is not found.
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), found, new HashSet<ZoneSystem.SectorIndex>());

            int prefab = ObliteratorPrefab.GetStableHashCode();
            foreach (var zdo in found)
            {
                if (zdo.GetPrefab() != prefab) continue;
                // Distance is on the XZ plane only; height is ignored, so an incinerator directly
                // above or below still counts within 2 units.
                if (Utils.DistanceXZ(zdo.GetPosition(), at) < ObliteratorNearRadius) return zdo.m_uid;
            }
            return ZDOID.None;
        }

        private static void RPC_Broken(long sender, int kind, Vector3 at)
        {
            // Ignore this message unless IncursionArena.FromServer accepts the sender.
            if (!IncursionArena.FromServer(sender)) return;

            var k = (WeatherKind)kind;

            // On the server Check has already ended it.
            if (!ZNet.instance.IsServer()) WeatherState.End(k);

            var player = Player.m_localPlayer;
            // Only players within the rite's configured radius of where it stood get the warning;
            // the rite itself has already ended for everyone.
            if (!player || Utils.DistanceXZ(player.transform.position, at) > PluginConfig.Radius(k)) return;

            PlayerMessages.Warning(string.Format(Constants.Messages.DomainBroken, WeatherKinds.Name(k)));
        }

        private sealed class Anchor
        {
            internal WeatherKind Kind;
            internal Vector3 At;
            internal ZDOID Obliterator;
        }

        private static readonly Dictionary<EffectSlot, Anchor> Anchors = new Dictionary<EffectSlot, Anchor>();
    }
}
