using System;
using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The lever: reads the keys in the hatch, reports them to the puller and
    /// applies the answer. A rite refused here keeps its keys in the hatch and
    /// says why; an accepted incursion is pulled at the incinerator's location.
    /// </summary>
    internal static class ObliteratorPull
    {
        /// <summary>How long after the pull an answer is still accepted, in seconds.</summary>
        private const float AnswerTimeout = 30f;

        /// <summary>The incinerator whose lever this client pulled.</summary>
        private static Incinerator? _incinerator;

        /// <summary>When this client's pull resolved, so a late answer is refused.</summary>
        private static float _pulledAt;

        /// <summary>
        /// Whether an incursion was pulled locally, so an answer that does not
        /// go ahead cancels it.
        /// </summary>
        private static bool _sealed;

        /// <summary>The report read back on the pull's own client.</summary>
        private static Burnt? _burnt;

        /// <summary>Session state ends with the session.</summary>
        internal static void ClearSession()
        {
            _incinerator = null;
            _sealed = false;
            _burnt = null;
        }

        /// <summary>Why a rite's keys stay placed at this location, or null.</summary>
        private static string? Refused(WeatherKind kind, Vector3 at) => IncursionArena.RiteRefusedHere(kind, at);

        /// <summary>Tells a kept key its reason — there is no dialogue for this.</summary>
        private static void TellKept(string why)
        {
            PlayerMessages.Warning(why + "\n" + Messages.IncursionKeysKept);
        }

        /// <summary>
        /// The pile's enabled rites that are refused here or whose rally is
        /// still pending — they stay in the fire.
        /// </summary>
        internal static HashSet<WeatherKind> KeptKinds(Incinerator incinerator)
        {
            HashSet<WeatherKind> kept = new HashSet<WeatherKind>();
            Vector3 at = incinerator.transform.position;

            // Copied because PickAll reuses its result list.
            foreach (ObliteratorKeys.Picked item in new List<ObliteratorKeys.Picked>(ObliteratorKeys.PickAll(incinerator.m_container.GetInventory())))
            {
                // A kind kept for any reason is kept, and both checks apply only to enabled rites.
                if (PluginConfig.IsEnabled(item.Kind) && Refused(item.Kind, at) != null)
                    kept.Add(item.Kind);
                else if (PluginConfig.IsEnabled(item.Kind) && RallyPending.Refused(item.Kind) != null)
                    kept.Add(item.Kind);
            }

            return kept;
        }

        /// <summary>
        /// The lever was pulled. Only a player allowed to change the weather
        /// may pull it; each enabled rite is checked for refusals, and an
        /// incursion that passes is pulled at once.
        /// </summary>
        internal static void Pulled(Incinerator incinerator)
        {
            // Clears the previous pull first, so an answer meant for an older pull can no longer
            // match.
            ClearSession();

            if (!ObliteratorSwitch.IsOn(incinerator))
                return;

            IReadOnlyList<ObliteratorKeys.Picked> picked = ObliteratorKeys.PickAll(incinerator.m_container.GetInventory());

            // The pile is only scanned to decide whether to warn. An empty hatch refuses silently.
            if (!WeatherSync.LocalPlayerMayChange())
            {
                if (picked.Count > 0)
                    PlayerMessages.Warning(Messages.RefusedAdminsOnly);
                return;
            }

            _incinerator = incinerator;
            // Starts the window within which Answered still accepts a response.
            _pulledAt = Time.time;

            Vector3 at = incinerator.transform.position;
            Inventory inventory = incinerator.m_container.GetInventory();
            // Copied because the pulls below run PickAll-backed scans that reuse the shared list.
            foreach (ObliteratorKeys.Picked item in new List<ObliteratorKeys.Picked>(picked))
            {
                if (!PluginConfig.IsEnabled(item.Kind))
                    continue;

                string? rally = RallyPending.Refused(item.Kind);
                if (rally != null)
                {
                    TellKept(rally);
                    continue;
                }

                string? refusal = Refused(item.Kind, at);
                if (refusal != null)
                {
                    TellKept(refusal);
                    continue;
                }
                // Weather rites stop here. Only incursions are pulled at lever time; the rest wait
                // for the answer.
                if (!WeatherKinds.IsIncursion(item.Kind))
                    continue;

                // Every passing incursion is pulled in turn, and _sealed records that one was
                // started so a failed answer cancels it.
                IncursionPending.Pull(item.Kind, at, IncursionPending.KeysIn(item.Kind, inventory));
                _sealed = true;
            }
        }

        /// <summary>
        /// What the owner of the incinerator reports to the puller — which kind
        /// each picked key wanted, the incursion keys with their indexes, and
        /// the bane key's chest.
        /// </summary>
        internal static void Report(Incinerator incinerator, long puller)
        {
            // Only the owner reports, and not while someone has the hatch open, because its
            // contents could still change.
            if (!incinerator.m_nview.IsValid() || !incinerator.m_nview.IsOwner() || incinerator.m_container.IsInUse())
                return;

            // Owner-side too: a switched-off incinerator is not a hex device.
            if (!ObliteratorSwitch.IsOn(incinerator))
                return;

            Inventory inventory = incinerator.m_container.GetInventory();
            List<ObliteratorKeys.Picked> fed = ObliteratorKeys.PickAll(inventory).ToList();

            // Layout: count, then per pick its kind, key count and (item, index) pairs, then one
            // chest string. Burning reads it back in exactly this order.
            ZPackage package = new ZPackage();
            package.Write(fed.Count);

            string chest = string.Empty;
            foreach (ObliteratorKeys.Picked item in fed)
            {
                package.Write((int)item.Kind);
                List<(string Item, int Index)> keys = WeatherKinds.IsIncursion(item.Kind)
                    ? IncursionPending.KeysIn(item.Kind, inventory)
                    : new List<(string Item, int Index)>();
                package.Write(keys.Count);
                foreach ((string Item, int Index) key in keys)
                {
                    package.Write(key.Item);
                    package.Write(key.Index);
                }

                // If several bane picks exist, the last one written sets the chest.
                if (item.Kind == WeatherKind.HoardBane)
                    chest = item.Item.m_dropPrefab ? item.Item.m_dropPrefab.name : ChestOf(item.Item) ?? string.Empty;
            }

            package.Write(chest);

            incinerator.m_nview.InvokeRPC(puller, "TempestRite_ObliteratorBurnt", package);
        }

        /// <summary>
        /// Reads the owner's report back on the puller's client. Only the
        /// incinerator being waited for, reported by its owner, is read.
        /// </summary>
        internal static void Burning(Incinerator incinerator, long sender, ZPackage package)
        {
            // Accepted only for the incinerator this client pulled, and only from the current
            // owner of its ZDO.
            if (_incinerator != incinerator || !incinerator.m_nview.IsValid() || incinerator.m_nview.GetZDO().GetOwner() != sender)
                return;

            Burnt read = new Burnt();
            int keys = package.ReadInt();
            for (int index = 0; index < keys; index++)
            {
                WeatherKind kind = (WeatherKind)package.ReadInt();
                List<(string Item, int Index)> indexes = new List<(string Item, int Index)>();
                for (int amount = package.ReadInt(), ordinal = 0; ordinal < amount; ordinal++)
                    indexes.Add((package.ReadString(), package.ReadInt()));

                // A kind picked twice appears once in Kinds, and its keys come from the last entry
                // read.
                if (!read.Kinds.Contains(kind))
                    read.Kinds.Add(kind);

                read.Keys[kind] = indexes;
            }

            string chest = package.ReadString();
            // An empty string on the wire means no chest.
            read.Chest = chest.Length > 0 ? chest : null;
            _burnt = read;
        }

        /// <summary>
        /// The dialogue's answer, read on the puller's own client. A late or
        /// declined answer changes nothing and cancels a pulled incursion.
        /// </summary>
        internal static void Answered(Incinerator incinerator, int response)
        {
            if (_incinerator != incinerator)
                return;

            Burnt? read = _burnt;
            bool lit = _sealed;
            bool fresh = Time.time - _pulledAt <= AnswerTimeout;
            // Consumed once: state is cleared before acting, so a repeated answer finds no
            // matching incinerator.
            ClearSession();

            Vector3 at = incinerator.transform.position;
            // Responses 1 and 2 both accept. Anything else, or a response after 30 seconds,
            // declines.
            bool accepted = fresh && (response == 1 || response == 2);
            List<WeatherKind> fed = new List<WeatherKind>();
            // Selects the incursion branch: the disaster is pulled at the incinerator.
            WeatherKind disaster = WeatherKind.None;

            // Permissions are verified again where the answer is applied; each
            // rite passes the gate that would bar it.
            if (accepted && read != null && WeatherSync.LocalPlayerMayChange())
            {
                foreach (WeatherKind kind in read.Kinds)
                {
                    if (!PluginConfig.IsEnabled(kind))
                        continue;

                    string? rally = RallyPending.Refused(kind);
                    if (rally != null)
                    {
                        TellKept(rally);
                        continue;
                    }

                    // Only incursions are re-checked against the location here. Weather rites skip
                    // the arena refusal.
                    if (WeatherKinds.IsIncursion(kind))
                    {
                        string? refusal = Refused(kind, at);
                        if (refusal != null)
                        {
                            TellKept(refusal);
                            continue;
                        }

                        // With several incursions, the last accepted one is the disaster that gets
                        // pulled.
                        disaster = kind;
                    }

                    fed.Add(kind);
                }
            }

            // An accepted incursion re-pulls with the owner's reported keys. Otherwise a locally
            // sealed incursion is cancelled.
            if (disaster != WeatherKind.None)
                IncursionPending.Pull(disaster, at, read!.Keys[disaster]);
            else if (lit)
                IncursionPending.Cancel(at);

            if (fed.Count == 0)
                return;

            // The chest only travels when the bane rite itself was accepted.
            if (read!.Chest != null && fed.Contains(WeatherKind.HoardBane))
                HoardBaneRush.SendChest(read.Chest, at);
            WeatherSync.RequestChange(fed, at);
        }

        /// <summary>The configured bane key an item matches, or null.</summary>
        private static string? ChestOf(ItemDrop.ItemData item)
        {
            foreach (string prefab in ObliteratorKeys.Items(WeatherKind.HoardBane))
            {
                if (ObliteratorKeys.IsItem(item, prefab))
                    return prefab;
            }

            return null;
        }

        /// <summary>What the keys said, read back on the pull's own client.</summary>
        private sealed class Burnt
        {
            internal readonly List<WeatherKind> Kinds = new List<WeatherKind>();
            internal readonly Dictionary<WeatherKind, List<(string Item, int Index)>> Keys = new Dictionary<WeatherKind, List<(string Item, int Index)>>();
            internal string? Chest;
        }
    }
}
