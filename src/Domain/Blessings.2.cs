using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using static LanleRel.TempestRite.Settings.Constants;

namespace LanleRel.TempestRite.Domain;

/// Weather blessings the local player is carrying, and how long each has left.
///
/// Which ones are held is written to the player's character as a synced bit field, so every other client can
/// read it (`Has`). How long each has left is kept locally and saved to the player's custom data.
///
/// Each storm's clock is its own: one entry per storm, one saved line per storm.
internal static class Blessings
{
    /// The name the guard knows this feature by.
    private const String Feature = "Blessings";

    /// `int` (a bit field, one bit per storm) and `bool` (the inventory is full) on the character.
    private static readonly Int32 BlessedKey = "TempestRite_Blessed".GetStableHashCode();
    /// <summary>
    /// The full flag is written on the character so other clients can tell whether this player
    /// could take an item (see `IsFull`).
    /// </summary>
    private static readonly Int32 FullKey    = "TempestRite_Full".GetStableHashCode();

    private const String SaveKey = "TempestRite_Blessings";

    /// <summary>
    /// Seconds between saves when nothing has changed; a change saves on the next frame instead.
    /// </summary>
    private const Single SaveInterval = 5f;

    /// One flag per storm that carries one. The bit field covers 31.
    private static Dictionary<WeatherKind, Int32>? _bits;

    /// <summary>
    /// One running blessing: when it ends in `Time.time` seconds, its full length, and who called
    /// it.
    /// </summary>
    private sealed class Held
    {
        internal Single EndTime;
        internal Single Duration;
        internal String CalledBy = String.Empty;
    }

    private static readonly Dictionary<WeatherKind, Held> Kept = [];
    /// <summary>
    /// Filled while scanning `Kept`, so entries are removed only after the loop; removing during
    /// enumeration would throw.
    /// </summary>
    private static readonly List<WeatherKind>             Ended = [];
    /// <summary>
    /// Reused on every rite so the range query does not allocate a new list.
    /// </summary>
    private static readonly List<Player>                  Nearby = [];

    private static Player? _owner;
    private static Single  _nextSave;
    private static Boolean _changed;

    /// Start from empty.
    internal static void ClearSession()
    {
        Kept.Clear();

        _owner    = null;
        _nextSave = 0f;
        _changed  = false;
    }

    /// Whether the local player holds it, it has not run out, and the player is alive.
    internal static Boolean IsActive(WeatherKind kind)
    {
        // A held entry past its end counts as inactive until `Update` removes it, so the getters
        // below never report negative time.
        return Kept.TryGetValue(kind, out Held? held)
            && Time.time < held.EndTime
            && Player.m_localPlayer
            && !Player.m_localPlayer.IsDead();
    }

    /// How long the local player has of it left.
    internal static Single Remaining(WeatherKind kind)
    {
        return IsActive(kind)
            ? Kept[kind].EndTime - Time.time
            : 0f;
    }

    /// How long it lasts in total. Zero when it is not held.
    internal static Single Duration(WeatherKind kind)
    {
        return IsActive(kind)
            ? Kept[kind].Duration
            : 0f;
    }

    /// Who called it. Empty when it is not held.
    internal static String CalledBy(WeatherKind kind)
    {
        return IsActive(kind)
            ? Kept[kind].CalledBy
            : String.Empty;
    }

    /// Whether the character holds it — the local player from the local clocks, anyone else from the bit on
    /// their character.
    internal static Boolean Has(Character? character, WeatherKind kind)
    {
        // Unity's overloaded bool check also rejects a destroyed character, not only null.
        if (!character || character is not Player other)
            return false;

        // The local player's own bit can lag a frame behind its clocks, so the clocks are read
        // directly.
        if (other == Player.m_localPlayer)
            return IsActive(kind);

        ZDO? zdo = other.m_nview ? other.m_nview.GetZDO() : null;
        return zdo is not null && (zdo.GetInt(BlessedKey) & Bit(kind)) != 0;
    }

    /// One bit per storm, by value.
    private static Int32 Bit(WeatherKind kind)
    {
        // Built once: storms sorted by numeric value get bits 1, 2, 4, … in that order, so every
        // client assigns the same bit as long as they share the same set of storms. A storm past
        // the 31st gets 0 and never shows on other clients.
        if (_bits is null)
        {
            List<WeatherKind> all = WeatherKinds.All.Where(WeatherKinds.Personal).ToList();
            all.Sort((a, b) => ((Int32)a).CompareTo((Int32)b));

            _bits = [];
            // Stopping at 31 keeps `1 << i` off the sign bit; at most 31 storms get bits.
            for (Int32 i = 0; i < all.Count && i < 31; i++)
                _bits[all[i]] = 1 << i;
        }

        return _bits.TryGetValue(kind, out Int32 bit)
            ? bit
            : 0;
    }

    /// Whether a player's inventory has no empty slot — read live for the local player, and from the flag on
    /// the character for anyone else.
    internal static Boolean IsFull(Player player)
    {
        if (player == Player.m_localPlayer)
            return !player.GetInventory().HaveEmptySlot();

        ZDO? zdo = player.m_nview ? player.m_nview.GetZDO() : null;
        return zdo is not null && zdo.GetBool(FullKey);
    }

    /// What a rite did — every player in range is blessed, and the local player is told about it.
    internal static void Performed(IReadOnlyList<WeatherKind> kinds, Vector3 position, Boolean byLocalPlayer, String calledBy)
    {
        if (kinds.Count == 0)
            return;

        Single radius = PluginConfig.BlessingRange.Value;
        Nearby.Clear();
        Player.GetPlayersInRange(position, radius, Nearby);

        // One bolt for everybody caught in it.
        if (PluginConfig.ShowBlessingLightning.IsOn())
            foreach (Player player in Nearby)
                if (player && !player.IsDead())
                    BlessingLightning.Strike(player.transform.position);

        Player? local = Player.m_localPlayer;
        // Only a live local player inside the radius receives anything; others are blessed by
        // their own clients.
        Boolean caught = local && !local.IsDead() && Nearby.Contains(local);

        // Each storm is granted independently; a rite naming the same storm twice restarts its
        // clock.
        foreach (WeatherKind kind in kinds)
        {
            // Only the storms that carry a blessing.
            if (!WeatherKinds.Personal(kind))
                continue;

            if (caught)
            {
                // An instant blessing is received on the spot rather than kept on a clock.
                if (WeatherKinds.InstantBlessing(kind))
                    SoulTether.Received(position);
                else
                    Grant(kind, calledBy);

                RiteNews.Add(RiteNews.Told(kind, byLocalPlayer, calledBy, WeatherKinds.Performed(kind)));
            }
            else if (byLocalPlayer)
                RiteNews.Add(RiteNews.Told(kind, byLocalPlayer: true, calledBy, Messages.BlessingMissed));
        }
    }

    private static void Grant(WeatherKind kind, String calledBy)
    {
        // A storm with no config or a non-positive length is never kept, so it can't end at once
        // or last forever.
        WeatherConfig config = PluginConfig.For(kind);
        if (config is null || config.Seconds <= 0f)
            return;

        // Granting again replaces the old entry, resetting the clock to the full length rather
        // than adding to it.
        Kept[kind] = new Held { EndTime = Time.time + config.Seconds, Duration = config.Seconds, CalledBy = calledBy };
        _changed   = true;
    }

    /// Set by hand — grants it and writes the character's bit at once.
    internal static void Give(WeatherKind kind, String calledBy)
    {
        Grant(kind, calledBy);
        if (Player.m_localPlayer)
            WriteOnCharacter(Player.m_localPlayer);
    }

    /// Every frame — ages them out, and keeps the character's bit and the save in step. The write only
    /// happens on a change, and the save is on a timer.
    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
            return;
        try
        {
            Player? local = Player.m_localPlayer;

            // A new character — load its record, not the last one's.
            if (local != _owner)
            {
                _owner = local;
                // Clocks of the previous character are dropped before loading, so two characters
                // never share them.
                Kept.Clear();

                if (local)
                    Load(local);
            }

            // Nothing ages while there is no live local player; a death clears them through `Died`.
            if (!local || local.IsDead())
                return;

            Ended.Clear();
            foreach ((WeatherKind kind, Held held) in Kept)
                if (Time.time >= held.EndTime)
                    Ended.Add(kind);

            foreach (WeatherKind kind in Ended)
            {
                Kept.Remove(kind);
                _changed = true;

                PlayerMessages.TopLeft(String.Format(CultureInfo.CurrentCulture,
                    Messages.BlessingEnded, WeatherKinds.Colored(kind)));
            }

            // Runs every frame but only writes on a changed value, which also keeps the full flag
            // current as the inventory changes.
            WriteOnCharacter(local);

            if (_changed || Time.time >= _nextSave)
                Save(local);
        }
        catch (Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
        }
    }

    /// Ends it early for the local player.
    internal static void End(WeatherKind kind)
    {
        if (!Kept.Remove(kind))
            return;

        _changed = true;

        PlayerMessages.TopLeft(String.Format(CultureInfo.CurrentCulture,
            Messages.BlessingEnded, WeatherKinds.Colored(kind)));

        if (Player.m_localPlayer)
            WriteOnCharacter(Player.m_localPlayer);
    }

    /// A death takes them all — both the local clocks and the character's bit, and the save at once.
    internal static void Died(Player player)
    {
        // Nothing to clear means no message and no save.
        if (player != Player.m_localPlayer || Kept.Count == 0)
            return;

        Kept.Clear();
        _changed = true;

        PlayerMessages.TopLeft(Messages.BlessingsLostToDeath);

        WriteOnCharacter(player);
        Save(player);
    }

    /// Which the character carries, for every client to read — a bit per storm — and whether the inventory is
    /// full. Only the owner of the character writes.
    private static void WriteOnCharacter(Player player)
    {
        // Only the owner of the character's network view may set its values; other clients only
        // read them.
        if (!player.m_nview || !player.m_nview.IsValid() || !player.m_nview.IsOwner())
            return;

        Int32 bits = 0;
        foreach ((WeatherKind kind, Held held) in Kept)
            if (Time.time < held.EndTime)
                bits |= Bit(kind);

        ZDO zdo = player.m_nview.GetZDO();

        if (zdo.GetInt(BlessedKey) != bits)
            zdo.Set(BlessedKey, bits, false);

        Boolean full = !player.GetInventory().HaveEmptySlot();

        if (zdo.GetBool(FullKey) != full)
            zdo.Set(FullKey, full);
    }

    /// How long each has left, to the save. One line per storm (`kind,left,total,caller`); `\n` and `,` are
    /// kept out of the caller.
    private static void Save(Player player)
    {
        // The timer restarts on every save, including a save forced by a change.
        _changed  = false;
        _nextSave = Time.time + SaveInterval;

        if (Kept.Count == 0)
        {
            // With nothing held the key is removed, so an empty record never loads.
            player.m_customData.Remove(SaveKey);
            return;
        }

        StringBuilder builder = new();
        foreach ((WeatherKind kind, Held held) in Kept)
        {
            // Time left is saved rather than the end time, because `Time.time` restarts each
            // session. For example, an end time of 130 at time 100 saves as 30 and reloads as now
            // plus 30.
            Single left = held.EndTime - Time.time;
            if (left <= 0f)
                continue;

            // Newlines separate the records and commas separate the fields, so both would break
            // the parse; the caller field is last and may still hold further commas.
            String caller = held.CalledBy.Replace(",", " ").Replace("\n", " ");
            builder.Append((Int32)kind)                                   .Append(',')
                   .Append(left.ToString("0.#", CultureInfo.InvariantCulture))  .Append(',')
                   .Append(held.Duration.ToString("0.#", CultureInfo.InvariantCulture)).Append(',')
                   .Append(caller)                                        .Append('\n');
        }

        player.m_customData[SaveKey] = builder.ToString();
    }

    /// Reads the record — which of them are running on the player, and how long each has left.
    private static void Load(Player player)
    {
        if (!player.m_customData.TryGetValue(SaveKey, out String? saved))
            return;

        foreach (String line in saved.Split('\n'))
        {
            // At most four parts, so anything after the third comma stays in the caller.
            String[] parts = line.Split(new[] { ',' }, 4);
            if (parts.Length < 4 || !Int32.TryParse(parts[0], out Int32 given))
                continue;

            WeatherKind kind = (WeatherKind)given;
            // Storms that no longer carry a blessing, fields that don't parse, and records already
            // out of time are skipped.
            if (!WeatherKinds.Personal(kind)
                || !Single.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out Single left)
                || !Single.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out Single total)
                || left <= 0f)
                continue;

            // A total shorter than what is left is raised to it.
            Kept[kind] = new Held { EndTime = Time.time + left, Duration = Math.Max(total, left), CalledBy = parts[3] };
        }
    }
}
