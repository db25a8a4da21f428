/*
 * Tracks timed blessings for whoever is the local player, keyed by weather kind, and keeps them in
 * step with two places. The player's custom data gets a text copy so timers survive a save and
 * load, and the character's ZDO gets an int bit field plus an inventory-full flag that other
 * machines read through Has and IsFull. Performed and Give grant timers, Update expires them,
 * republishes the ZDO values and saves, and End and Died remove them early. When the local player
 * object changes, Update drops the held timers and loads the new player's saved ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Timed blessings held by the local player. They are saved in the player's
    /// custom data and mirrored into the character's ZDO, so other machines can
    /// ask whether a player is blessed.
    /// </summary>
    internal static class Blessings
    {
        private const string Feature = "Blessings";
        /// <summary>
        /// Hashed ZDO key for the bit field of live blessings; which bit a kind uses comes from
        /// Bit.
        /// </summary>
        private static readonly int BlessedKey = "TempestRite_Blessed".GetStableHashCode();
        private static readonly int FullKey = "TempestRite_Full".GetStableHashCode();
        private const string SaveKey = "TempestRite_Blessings";
        private const float SaveInterval = 5f;
        /// <summary>
        /// One entry per kind, so granting a kind again replaces its timer rather than adding time.
        /// </summary>
        private static readonly Dictionary<WeatherKind, Held> Kept = new Dictionary<WeatherKind, Held>();
        /// <summary>
        /// Scratch lists reused on each call; Ended collects expired kinds so Kept is not changed
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<WeatherKind> Ended = new List<WeatherKind>();
        private static readonly List<Player> Nearby = new List<Player>();
        /// <summary>
        /// The player object Kept belongs to; a different local player makes Update reload from
        /// that player's save.
        /// </summary>
        private static Player _owner;
        private static float _nextSave;
        private static bool _changed;

        /// <summary>
        /// The bit assignment in _bits is kept, since it depends only on the kinds.
        /// </summary>
        internal static void ClearSession()
        {
            Kept.Clear();
            _owner = null;
            _nextSave = 0f;
            _changed = false;
        }

        internal static bool IsActive(WeatherKind kind)
        {
            // False while the local player is dead or absent, even though EndTime keeps its value.
            return Kept.TryGetValue(kind, out Held held) && Time.time < held.EndTime && Player.m_localPlayer && !Player.m_localPlayer.IsDead();
        }

        internal static float Remaining(WeatherKind kind) => IsActive(kind) ? Kept[kind].EndTime - Time.time : 0f;
        internal static float Duration(WeatherKind kind) => IsActive(kind) ? Kept[kind].Duration : 0f;
        internal static string CalledBy(WeatherKind kind) => IsActive(kind) ? Kept[kind].CalledBy : string.Empty;

        /// <summary>Whether a character holds a blessing: the local player from its own
        /// timers, anyone else from the bit field on their ZDO.</summary>
        internal static bool Has(Character character, WeatherKind kind)
        {
            // Anyone who is not a Player never holds a blessing.
            if (!character || !(character is Player player)) return false;
            if (player == Player.m_localPlayer) return IsActive(kind);
            ZDO zdo = player.m_nview ? player.m_nview.GetZDO() : null;
            return zdo != null && (zdo.GetInt(BlessedKey, 0) & Bit(kind)) != 0;
        }

        private static Dictionary<WeatherKind, int> _bits;

        /// <summary>
        /// Personal kinds sorted by enum value get 1, 2, 4 and so on; the third one gets 4. At most
        /// 31 kinds get a bit, keeping the sign bit clear, and a kind without a bit returns 0, so
        /// Has is false for it.
        /// </summary>
        private static int Bit(WeatherKind kind)
        {
            // Bits are allocated once per session from the personal kinds, in kind order
            if (_bits == null)
            {
                List<WeatherKind> bitKinds = Array.FindAll(WeatherKinds.All, WeatherKinds.Personal).ToList();
                bitKinds.Sort((a, b) => a.CompareTo(b));
                _bits = new Dictionary<WeatherKind, int>();
                for (int i = 0; i < bitKinds.Count && i < 31; i++)
                    _bits[bitKinds[i]] = 1 << i;
            }
            return _bits.TryGetValue(kind, out int bit) ? bit : 0;
        }

        /// <summary>Whether the player's inventory has no empty slot.</summary>
        internal static bool IsFull(Player player)
        {
            if (player == Player.m_localPlayer)
                return player.GetInventory().HaveEmptySlot() == false;
            ZDO zdo = player.m_nview ? player.m_nview.GetZDO() : null;
            return zdo != null && zdo.GetBool(FullKey, false);
        }

        /// <summary>A rite was performed: the local player, if alive and within blessing range, gets every personal kind.</summary>
        internal static void Performed(IReadOnlyList<WeatherKind> kinds, Vector3 position, bool byLocalPlayer, string calledBy)
        {
            // Lightning is shown for every living player in range, but only the local player
            // receives blessings here.
            if (kinds.Count == 0) return;
            float range = PluginConfig.BlessingRange.Value;
            Nearby.Clear();
            Player.GetPlayersInRange(position, range, Nearby);
            if (PluginConfig.ShowBlessingLightning.IsOn())
                foreach (Player player in Nearby)
                    if (player && !player.IsDead()) BlessingLightning.Strike(player.transform.position);
            Player local = Player.m_localPlayer;
            bool onLocal = local && !local.IsDead() && Nearby.Contains(local);
            foreach (WeatherKind kind in kinds)
            {
                if (!WeatherKinds.Personal(kind)) continue;
                if (onLocal)
                {
                    // Instant blessings act once through SoulTether and get no timer.
                    if (WeatherKinds.InstantBlessing(kind)) SoulTether.Received(position);
                    else Grant(kind, calledBy);
                    RiteNews.Add(RiteNews.Told(kind, byLocalPlayer, calledBy, WeatherKinds.Performed(kind)));
                }
                else if (byLocalPlayer)
                    RiteNews.Add(RiteNews.Told(kind, true, calledBy, Constants.Messages.BlessingMissed));
            }
        }

        private sealed class Held
        {
            internal float EndTime;
            internal float Duration;
            internal string CalledBy = string.Empty;
        }

        private static void Grant(WeatherKind kind, string calledBy)
        {
            WeatherConfig config = PluginConfig.For(kind);
            // A missing config or a duration of 0 or less grants nothing and leaves any existing
            // timer in place.
            if (config == null || config.Seconds <= 0f) return;
            Kept[kind] = new Held { EndTime = Time.time + config.Seconds, Duration = config.Seconds, CalledBy = calledBy };
            _changed = true;
        }

        /// <summary>Grants a blessing directly and publishes it on the character.</summary>
        internal static void Give(WeatherKind kind, string calledBy)
        {
            // Publishes at once instead of waiting for the next Update.
            Grant(kind, calledBy);
            if (Player.m_localPlayer)
                WriteOnCharacter(Player.m_localPlayer);
        }

        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                Player current = Player.m_localPlayer;
                // On a change of local player, the old timers are dropped before the new player's
                // saved ones load.
                if (current != _owner)
                {
                    _owner = current;
                    Kept.Clear();
                    if (current) Load(current);
                }
                // Nothing expires or saves while dead; Died clears the timers when the player
                // dies.
                if (!current || current.IsDead()) return;
                Ended.Clear();
                foreach (KeyValuePair<WeatherKind, Held> kept in Kept)
                    if (Time.time >= kept.Value.EndTime) Ended.Add(kept.Key);
                foreach (WeatherKind kind in Ended)
                {
                    Kept.Remove(kind);
                    _changed = true;
                    PlayerMessages.TopLeft(string.Format(Constants.Messages.BlessingEnded, WeatherKinds.Colored(kind)));
                }
                // Every time, not only when something changed: the write skips values that are already set.
                WriteOnCharacter(current);
                // Saves at once after a change, otherwise every SaveInterval seconds to refresh
                // the stored remaining times.
                if (_changed || Time.time >= _nextSave) Save(current);
            }
            catch (Exception exception) { PatchGuard.Fail(Feature, exception); }
        }

        /// <summary>Ended by hand: the perk stops at the next check instead of at the timer.</summary>
        internal static void End(WeatherKind kind)
        {
            // Unknown or already removed kinds do nothing and show no message.
            if (!Kept.Remove(kind)) return;
            _changed = true;
            PlayerMessages.TopLeft(string.Format(Constants.Messages.BlessingEnded, WeatherKinds.Colored(kind)));
            if (Player.m_localPlayer)
                WriteOnCharacter(Player.m_localPlayer);
        }

        internal static void Died(Player player)
        {
            // Other players' deaths and an empty set are ignored; the cleared state is written and
            // saved straight away.
            if (player != Player.m_localPlayer || Kept.Count == 0) return;
            Kept.Clear();
            _changed = true;
            PlayerMessages.TopLeft(Constants.Messages.BlessingsLostToDeath);
            WriteOnCharacter(player);
            Save(player);
        }

        /// <summary>Which blessings are live, as one bit field on the character, and whether
        /// the inventory is full. Written only by the character's owner.</summary>
        private static void WriteOnCharacter(Player player)
        {
            // Only the owner writes, so other machines just read these values.
            if (!player.m_nview || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
            int bits = 0;
            foreach (KeyValuePair<WeatherKind, Held> kept in Kept)
                if (Time.time < kept.Value.EndTime) bits |= Bit(kind: kept.Key);
            ZDO zdo = player.m_nview.GetZDO();
            // Each value is written only when it differs, so calling this every frame does not
            // resend unchanged data.
            if (zdo.GetInt(BlessedKey, 0) != bits) zdo.Set(BlessedKey, bits, false);
            bool full = !player.GetInventory().HaveEmptySlot();
            if (zdo.GetBool(FullKey, false) != full) zdo.Set(FullKey, full);
        }

        private static void Save(Player player)
        {
            // Resetting the flag and the timer first means an empty save also counts as the latest
            // save.
            _changed = false;
            _nextSave = Time.time + SaveInterval;
            // With nothing held, the key is removed instead of storing an empty string.
            if (Kept.Count == 0) { player.m_customData.Remove(SaveKey); return; }
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<WeatherKind, Held> kept in Kept)
            {
                float remaining = kept.Value.EndTime - Time.time;
                if (remaining <= 0f) continue;
                // Commas and newlines separate fields and records, so they are replaced by spaces
                // in the caller's name.
                string called = kept.Value.CalledBy.Replace(",", " ").Replace("\n", " ");
                // The original duration is saved alongside the remaining time.
                builder.Append((int)kept.Key).Append(',').Append(remaining.ToString("0.#", CultureInfo.InvariantCulture))
                    .Append(',').Append(kept.Value.Duration.ToString("0.#", CultureInfo.InvariantCulture))
                    .Append(',').Append(called).Append('\n');
            }
            player.m_customData[SaveKey] = builder.ToString();
        }

        private static void Load(Player player)
        {
            if (!player.m_customData.TryGetValue(SaveKey, out string value)) return;
            foreach (string line in value.Split(new[] { '\n' }))
            {
                // At most four parts, so anything after the third comma stays in the caller's
                // name.
                string[] part = line.Split(new[] { ',' }, 4);
                // The empty string after the final newline and any malformed line fail this check
                // and are skipped.
                if (part.Length < 4 || !int.TryParse(part[0], out int raw)) continue;
                WeatherKind kind = (WeatherKind)raw;
                if (!WeatherKinds.Personal(kind)) continue;
                if (!float.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) continue;
                if (!float.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float duration)) continue;
                if (seconds <= 0f) continue;
                // Remaining time restarts from the current Time.time, and Duration is never less
                // than the remaining time.
                Kept[kind] = new Held { EndTime = Time.time + seconds, Duration = Mathf.Max(duration, seconds), CalledBy = part[3] };
            }
        }
    }
}
