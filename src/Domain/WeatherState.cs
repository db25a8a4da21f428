/*
 * Keeps one record per effect slot, sized from WeatherKinds.Slots, holding the kind, an absolute
 * end time on Time.time, the duration, the caller and a position. Start, Set, SetAll and Resync
 * write the records, and Update expires them each frame and posts end messages to nearby players.
 * Queries such as IsActive and Remaining route personal kinds to Blessings and kinds for everyone
 * to KinshipRites, and read slot kinds from the table. A slot counts as active only while its kind
 * is not None and Time.time is before EndTime, so an expired slot reads as None even before Update
 * resets it. Starting an incursion ends any domain whose position lies inside the incursion's
 * radius.
 */
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using C = LanleRel.TempestRite.Settings.Constants;

namespace LanleRel.TempestRite.Domain
{
    internal static class WeatherState
    {
        /// <summary>
        /// Snapshot of one effect. Remaining is counted in seconds from now rather than as an end
        /// time, and Set turns it back into Time.time + Remaining on the receiving side.
        /// </summary>
        internal readonly struct Entry
        {
            public Entry(WeatherKind kind, float remaining, float duration, string calledBy,
                         Vector3 position = default)
            {
                Kind = kind;
                Remaining = remaining;
                Duration = duration;
                CalledBy = calledBy;
                Position = position;
            }

            internal WeatherKind Kind { get; }
            internal float Remaining { get; }
            internal float Duration { get; }
            internal string CalledBy { get; }
            internal Vector3 Position { get; }
        }

        // One record per effect slot.
        private sealed class Slot
        {
            internal WeatherKind Kind;
            /// <summary>
            /// Absolute Time.time at which the effect ends; Reset sets it to 0.
            /// </summary>
            internal float EndTime;
            internal float Duration;
            internal string CalledBy = string.Empty;
            internal Vector3 Position;
        }

        /// <summary>
        /// Of indexes this array by the EffectSlot's integer value, so every slot value used must
        /// be below WeatherKinds.Slots.Length.
        /// </summary>
        private static readonly Slot[] Slots = MakeSlots();
        /// <summary>
        /// In Resync, an effect that is not already running here is started only if more than this
        /// many seconds remain.
        /// </summary>
        private const float ResyncSlack = 5f;

        private static Slot[] MakeSlots()
        {
            Slot[] slots = new Slot[WeatherKinds.Slots.Length];
            for (int i = 0; i < slots.Length; i++) slots[i] = new Slot();
            return slots;
        }

        private static Slot Of(EffectSlot slot)
        {
            return Slots[(int)slot];
        }

        internal static WeatherKind Active(EffectSlot slot)
        {
            Slot s = Of(slot);
            // A slot that has run out but has not yet been reset by Update reports None.
            return s.Kind != WeatherKind.None && Time.time < s.EndTime ? s.Kind : WeatherKind.None;
        }

        internal static bool IsActive(WeatherKind kind)
        {
            // Personal kinds and kinds for everyone are kept outside the slot table, and only
            // kinds that have a slot are checked here.
            if (WeatherKinds.Personal(kind)) return Blessings.IsActive(kind);
            if (WeatherKinds.ForEveryone(kind)) return KinshipRites.IsActive(kind);
            return WeatherKinds.HasSlot(kind) && Active(WeatherKinds.Slot(kind)) == kind;
        }

        internal static float Remaining(WeatherKind kind)
        {
            if (WeatherKinds.Personal(kind)) return Blessings.Remaining(kind);
            if (WeatherKinds.ForEveryone(kind)) return KinshipRites.Remaining(kind);
            // Example: with EndTime 130 and Time.time 100, this returns 30; it returns 0 when the
            // kind is not active.
            return IsActive(kind) ? Of(WeatherKinds.Slot(kind)).EndTime - Time.time : 0f;
        }

        internal static float Duration(WeatherKind kind)
        {
            if (WeatherKinds.Personal(kind)) return Blessings.Duration(kind);
            if (WeatherKinds.ForEveryone(kind)) return KinshipRites.Duration(kind);
            return IsActive(kind) ? Of(WeatherKinds.Slot(kind)).Duration : 0f;
        }

        internal static string CalledBy(WeatherKind kind)
        {
            if (WeatherKinds.Personal(kind)) return Blessings.CalledBy(kind);
            if (WeatherKinds.ForEveryone(kind)) return KinshipRites.CalledBy(kind);
            return IsActive(kind) ? Of(WeatherKinds.Slot(kind)).CalledBy : string.Empty;
        }

        internal static Vector3 Position(WeatherKind kind)
        {
            // Kinds without a slot, and inactive kinds, report Vector3.zero.
            return IsActive(kind) && WeatherKinds.HasSlot(kind) ? Of(WeatherKinds.Slot(kind)).Position : Vector3.zero;
        }

        internal static bool Reaches(WeatherKind kind, Vector3 point, float extra = 0f)
        {
            if (!IsActive(kind)) return false;
            // Kinds that are not located reach every point while they are active.
            if (!WeatherKinds.Located(kind)) return true;
            float radius = PluginConfig.Radius(kind) + extra;
            // Distance is taken on the XZ plane, so height is ignored. With radius 40 and extra
            // 10, any point within 50 qualifies, unless a raid or an incursion suspends the domain
            // there.
            return Utils.DistanceXZ(point, Position(kind)) <= radius && !Suspended(kind, point);
        }

        internal static bool Suspended(WeatherKind kind, Vector3 point)
        {
            // Only domain slots can be suspended, either by a raid pause or because the point lies
            // inside an active incursion's radius.
            if (!IsDomain(kind)) return false;
            if (RaidPaused(kind)) return true;
            WeatherKind incursion = Active(EffectSlot.Incursion);
            return incursion != WeatherKind.None &&
                Utils.DistanceXZ(point, Of(EffectSlot.Incursion).Position) <= PluginConfig.Radius(incursion);
        }

        internal static bool RaidPaused(WeatherKind kind)
        {
            switch (kind)
            {
                case WeatherKind.Carrion:
                case WeatherKind.Packward:
                    // Only Carrion and Packward pause for raids, and only while they are active
                    // and the current random event overlaps their area.
                    return IsActive(kind) && RaidOverlaps(Of(WeatherKinds.Slot(kind)));
                default:
                    return false;
            }
        }

        private static bool RaidOverlaps(Slot s)
        {
            RandomEvent raid = RandEventSystem.instance ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            // Example: a raid range of 50 and a configured radius of 30 overlap when the two
            // centres are within 80 on XZ. With no event system or no current event, this returns
            // false.
            return raid != null && Utils.DistanceXZ(raid.m_pos, s.Position) <= raid.m_eventRange + PluginConfig.Radius(s.Kind);
        }

        private static bool IsDomain(WeatherKind kind)
        {
            return WeatherKinds.HasSlot(kind) && WeatherKinds.IsDomainSlot(WeatherKinds.Slot(kind));
        }

        internal static bool ShowsHere(WeatherKind kind)
        {
            // Without a local player, a located kind never shows.
            if (!WeatherKinds.Located(kind)) return true;
            Player player = Player.m_localPlayer;
            return player && Utils.DistanceXZ(player.transform.position, Position(kind)) <= PluginConfig.Radius(kind);
        }

        internal static Entry EntryFor(WeatherKind kind)
        {
            // For personal kinds and kinds for everyone, the values come from Blessings or
            // KinshipRites and the position is zero.
            return new Entry(kind, Remaining(kind), Duration(kind), CalledBy(kind), Position(kind));
        }

        internal static List<Entry> Entries()
        {
            List<Entry> entries = new List<Entry>();
            // Lists only effects held in slots; personal kinds and kinds for everyone are never
            // included.
            foreach (EffectSlot slot in WeatherKinds.Slots)
            {
                WeatherKind kind = Active(slot);
                if (kind != WeatherKind.None) entries.Add(EntryFor(kind));
            }
            return entries;
        }

        internal static void Set(Entry entry)
        {
            // Kinds without a slot, and entries with no time left, are ignored and leave the slot
            // unchanged.
            if (!WeatherKinds.HasSlot(entry.Kind) || entry.Remaining <= 0f) return;
            Slot s = Of(WeatherKinds.Slot(entry.Kind));
            s.Kind = entry.Kind;
            // Duration is never allowed to be shorter than the time remaining.
            s.Duration = Mathf.Max(entry.Duration, entry.Remaining);
            s.CalledBy = entry.CalledBy;
            s.Position = entry.Position;
            s.EndTime = Time.time + entry.Remaining;
        }

        internal static void SetAll(List<Entry> entries)
        {
            // Domains active before the replace are recorded so that any the new list drops can be
            // reported below.
            List<KeyValuePair<WeatherKind, Vector3>> domains = new List<KeyValuePair<WeatherKind, Vector3>>();
            foreach (Slot current in Slots)
            {
                if (current.Kind != WeatherKind.None && Time.time < current.EndTime && IsDomain(current.Kind))
                    domains.Add(new KeyValuePair<WeatherKind, Vector3>(current.Kind, current.Position));
            }

            // This is a full replacement: every slot is cleared first, so slots missing from the
            // list end without an end message.
            foreach (Slot s in Slots) Reset(s);
            foreach (Entry entry in entries) Set(entry);

            foreach (KeyValuePair<WeatherKind, Vector3> domain in domains)
            {
                // A vanished domain is reported only if its old position is inside the incursion
                // bubble as it stands after the replace; TellCancelled further limits this to
                // players near that position.
                if (!IsActive(domain.Key) && InBubble(domain.Value))
                    TellCancelled(domain.Key, domain.Value);
            }
        }

        internal static void Resync(List<Entry> entries)
        {
            // A slot whose kind is absent from the incoming list is expired by clamping EndTime to
            // now. An end time already in the past is kept, and Update later resets the slot and
            // may announce the end.
            foreach (Slot s in Slots)
            {
                if (s.Kind != WeatherKind.None && entries.Exists(e => e.Kind == s.Kind) == false)
                    s.EndTime = Mathf.Min(s.EndTime, Time.time);
            }

            foreach (Entry entry in entries)
            {
                if (!WeatherKinds.HasSlot(entry.Kind)) continue;
                Slot s = Of(WeatherKinds.Slot(entry.Kind));
                // The slot counts as active only if it holds the same kind and has not run out.
                bool active = s.Kind == entry.Kind && Time.time < s.EndTime;
                // An entry with zero or less time remaining ends a running effect at once.
                // Otherwise a running effect is refreshed, while one not running here is started
                // only above ResyncSlack. For example, an entry with 3 s left is skipped and one
                // with 6 s left is set.
                if (active && entry.Remaining <= 0f)
                    s.EndTime = Time.time;
                else if (active || entry.Remaining > ResyncSlack)
                    Set(entry);
            }
        }

        // An incursion smothers domains from above: any domain abiding inside its bubble ends at once
        private static void CancelDomains()
        {
            foreach (Slot current in Slots)
            {
                // Skips empty slots, slots that are not domains, and domains outside the active
                // incursion's radius.
                if (current.Kind == WeatherKind.None || !IsDomain(current.Kind) || !InBubble(current.Position))
                    continue;
                // Kind and position are copied before Reset clears them, because the log line and
                // the player message still need them.
                WeatherKind kind = current.Kind;
                Vector3 at = current.Position;
                Reset(current);
                Plugin.ModLogger.LogInfo("The " + WeatherKinds.Name(kind) + " is cancelled: its obliterator is within the "
                    + WeatherKinds.Name(Active(EffectSlot.Incursion)) + "'s bubble.");
                TellCancelled(kind, at);
            }
        }

        private static bool InBubble(Vector3 point)
        {
            WeatherKind incursion = Active(EffectSlot.Incursion);
            // Uses the radius configured for the incursion's own kind, measured on XZ.
            return incursion != WeatherKind.None &&
                Utils.DistanceXZ(point, Of(EffectSlot.Incursion).Position) <= PluginConfig.Radius(incursion);
        }

        private static void TellCancelled(WeatherKind kind, Vector3 position)
        {
            Player player = Player.m_localPlayer;
            // Only a local player within the cancelled domain's own radius of its position sees
            // the message.
            if (!player || Utils.DistanceXZ(player.transform.position, position) > PluginConfig.Radius(kind)) return;
            PlayerMessages.TopLeft(string.Format(C.Messages.DomainCancelled, WeatherKinds.Name(kind),
                WeatherKinds.Name(Active(EffectSlot.Incursion))));
        }

        internal static void Clear()
        {
            foreach (Slot s in Slots) Reset(s);
        }

        internal static void Start(WeatherKind kind, string calledBy, Vector3 position)
        {
            switch (kind)
            {
                // These kinds hold no slot. They only reset the slots that WeatherKinds.Ends says
                // they end, and they return before any config lookup.
                case WeatherKind.Reset:
                case WeatherKind.Sanctuary:
                case WeatherKind.Grounding:
                case WeatherKind.SunFall:
                case WeatherKind.NaturesRebound:
                    foreach (Slot s in Slots)
                    {
                        if (s.Kind != WeatherKind.None && WeatherKinds.Ends(kind, s.Kind)) Reset(s);
                    }
                    return;
            }

            WeatherConfig config = PluginConfig.For(kind);
            // Kinds without config or without a slot do nothing.
            if (config == null || !WeatherKinds.HasSlot(kind)) return;
            // Untimed kinds get a fixed 604800 seconds instead of the configured length.
            float duration = WeatherKinds.Untimed(kind) ? 604800f : config.Seconds;
            // Starting a kind overwrites whatever kind held the same slot.
            Set(new Entry(kind, duration, duration, calledBy, position));

            // An incursion smothers domains from above: any domain abiding inside its bubble ends at once
            if (WeatherKinds.IsIncursion(kind)) CancelDomains();
        }

        internal static void End(WeatherKind kind)
        {
            if (!WeatherKinds.HasSlot(kind)) return;
            Slot s = Of(WeatherKinds.Slot(kind));
            // The slot is cleared only while it holds this kind, so another kind sharing the slot
            // is left alone.
            if (s.Kind == kind) Reset(s);
        }

        internal static void Update()
        {
            // Adding Time.deltaTime to the Creatures slot below relies on this running once per
            // frame, which freezes its remaining time while a raid overlaps it.
            foreach (EffectSlot slot in WeatherKinds.Slots)
            {
                Slot s = Of(slot);
                if (s.Kind == WeatherKind.None) continue;

                // A descent holds over the raid for as long as it reaches: the enemies keep their timer
                if (slot == EffectSlot.Creatures && Time.time < s.EndTime && RaidOverlaps(s))
                    s.EndTime += Time.deltaTime;

                // Slots that are still running, including any just extended, are kept.
                if (Time.time < s.EndTime) continue;
                // The rite passes, but the player is told only while near it
                bool felt = !WeatherKinds.Located(s.Kind) || NearPlayer(s);
                // The message is chosen before Reset, because Reset sets Kind to None and the
                // Creatures text depends on the kind.
                string message = EndedMessage(slot, s.Kind);
                Reset(s);
                // The Incursion slot yields an empty message, so its end passes silently.
                if (felt && message.Length > 0) PlayerMessages.TopLeft(message);
            }
        }

        private static bool NearPlayer(Slot s)
        {
            Player player = Player.m_localPlayer;
            return player && Utils.DistanceXZ(player.transform.position, s.Position) <= PluginConfig.Radius(s.Kind);
        }

        private static string EndedMessage(EffectSlot slot, WeatherKind kind)
        {
            switch (slot)
            {
                case EffectSlot.Daylight: return C.Messages.EndedDaylight;
                case EffectSlot.Wind: return C.Messages.EndedGaleBreath;
                case EffectSlot.Mistlands: return C.Messages.EndedMistlands;
                case EffectSlot.Ashlands: return C.Messages.EndedAshlands;
                case EffectSlot.Fermenting: return C.Messages.EndedVatBoil;
                case EffectSlot.Smelting: return C.Messages.EndedPitchBellows;
                case EffectSlot.Breeding: return C.Messages.EndedKindred;
                case EffectSlot.Spawners: return C.Messages.EndedHarrowSpur;
                case EffectSlot.Mending: return C.Messages.EndedAmberMend;
                case EffectSlot.Ocean: return C.Messages.EndedAbyssalSurge;
                case EffectSlot.Ward: return C.Messages.EndedSovereignWard;
                case EffectSlot.Carrying: return C.Messages.EndedHearthHaul;
                case EffectSlot.Clearing: return C.Messages.EndedAetherClear;
                case EffectSlot.Sprouting: return C.Messages.EndedElderSprout;
                case EffectSlot.Sentries: return C.Messages.EndedSentrySight;
                case EffectSlot.Sap: return C.Messages.EndedTaprootSurge;
                case EffectSlot.Anchoring: return C.Messages.EndedMantleAnchor;
                case EffectSlot.Lures: return C.Messages.EndedPrimalHearth;
                case EffectSlot.Resting: return C.Messages.EndedHearthKindle;
                case EffectSlot.Incursion: return string.Empty;
                case EffectSlot.Verdant: return C.Messages.EndedVerdant;
                // Any Creatures kind other than Carrion gets the Packward text.
                case EffectSlot.Creatures: return kind == WeatherKind.Carrion ? C.Messages.EndedCarrion : C.Messages.EndedPackward;
                // Slots not listed above get the generic weather message.
                default: return C.Messages.EndedWeather;
            }
        }

        internal static void Announce(WeatherKind kind, Vector3 position, bool byLocalPlayer, string calledBy)
        {
            // Lasting kinds are announced only while the state holds them as active.
            if (WeatherKinds.Lasts(kind) && !IsActive(kind)) return;
            if (WeatherKinds.IsIncursion(kind))
            {
                // An incursion is always added to the news. The caller and players in range get
                // the performed text, and everyone else gets the far message.
                string told = byLocalPlayer || ShowsHere(kind) ? WeatherKinds.Performed(kind) : C.Messages.IncursionBegunFar;
                RiteNews.Add(RiteNews.Told(kind, byLocalPlayer, calledBy, told), RiteNews.Weight.Incursion, true);
                return;
            }
            // Rites called by other players are reported only if Hears allows it.
            if (!byLocalPlayer && !Hears(kind, position)) return;
            RiteNews.Add(RiteNews.Told(kind, byLocalPlayer, calledBy, WeatherKinds.Performed(kind)),
                RiteNews.Weight.Plain, false);
        }

        private static bool Hears(WeatherKind kind, Vector3 position)
        {
            // Unmaking is never reported from others. Grounding is measured from the position
            // passed in, because Start keeps no slot for it and Position would return zero.
            if (kind == WeatherKind.Unmaking) return false;
            if (kind == WeatherKind.Grounding)
            {
                Player player = Player.m_localPlayer;
                return player && Utils.DistanceXZ(player.transform.position, position) <= PluginConfig.Radius(kind);
            }
            return ShowsHere(kind);
        }

        private static void Reset(Slot s)
        {
            // Leaves the slot in the state that Active reads as None.
            s.Kind = WeatherKind.None;
            s.EndTime = 0f;
            s.Duration = 0f;
            s.CalledBy = string.Empty;
            s.Position = Vector3.zero;
        }
    }
}
