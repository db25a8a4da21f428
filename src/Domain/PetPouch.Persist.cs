using System;
using System.Globalization;
using System.Text;
using LanleRel.TempestRite.Common;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// The pouch survives a log-out in the character's data and is read on a log-in.
internal static partial class PetPouch
{
    // Writes the pouch now; the character itself is saved on the next Update.
    private static void Saved(Player me)
    {
        // The custom data is updated at once. The profile write waits for Update.
        Save(me);
        _savePending = true;
    }

    private static void SaveCharacter(Player me)
    {
        // Cleared first, so a skipped or failed write is not retried every frame.
        _savePending = false;
        // The game has asked that nothing be saved right now.
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.NoSaveNow))
        {
            return;
        }

        if (!Game.instance || Game.instance.GetPlayerProfile() is not { } profile)
        {
            return;
        }

        profile.SavePlayerData(me);
        profile.Save();
    }

    // Format: world uid and ready time on the first line, then one held
    // creature per line: mount flag, prefab, follow stamp, data (base64), name.
    private static void Save(Player player)
    {
        // The key is removed only when nothing is held and no wait remains. Otherwise a wait alone
        // is still saved.
        if (Held.Count == 0 && Wait() <= 0f)
        {
            player.m_customData.Remove(SaveKey);
        }
        else
        {
            var text = new StringBuilder();
            text.Append(_world).Append(',')
                .Append(_readyAt.ToString("0.#", CultureInfo.InvariantCulture)).Append('\n');
            foreach (var creature in Held)
            {
                // The field order must match the indices Load reads: 0 mount, 1 prefab, 2 stamp, 3
                // data, 4 name.
                text.Append(creature.Mount ? '1' : '0').Append(',')
                    .Append(creature.Prefab).Append(',')
                    .Append(creature.Followed).Append(',')
                    .Append(Convert.ToBase64String(creature.Data)).Append(',')
                    .Append(creature.Name).Append('\n');
            }

            player.m_customData[SaveKey] = text.ToString();
        }
    }

    private static void Load(Player player)
    {
        if (!player.m_customData.TryGetValue(SaveKey, out var stored))
        {
            return;
        }

        // A trailing newline leaves an empty last line. It has too few fields and is skipped.
        var lines = stored.Split('\n');
        var head = lines[0].Split(',');
        // An unreadable header loads nothing. Held stays as cleared by Update.
        if (!long.TryParse(head[0], out _world))
        {
            return;
        }

        if (head.Length > 1)
        {
            // A failed parse leaves the ready time at 0, meaning no wait.
            double.TryParse(head[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _readyAt);
        }

        for (var i = 1; i < lines.Length; i++)
        {
            var fields = lines[i].Split(new[] { ',' }, 5); // Name may contain commas.
            if (fields.Length < 5 || !int.TryParse(fields[1], out var prefab) ||
                !long.TryParse(fields[2], out var followed))
            {
                continue;
            }

            byte[] data;
            try
            {
                data = Convert.FromBase64String(fields[3]);
            }
            catch (FormatException)
            {
                continue;
            }

            // Petting times are not saved. Line i gets Time.time - i, so line 1 ranks above line
            // 2.
            Held.Add(new Pocketed
            {
                Mount = fields[0] == "1",
                Prefab = prefab,
                Followed = followed,
                Petted = Time.time - i, // Earlier lines count as more recently petted.
                Data = data,
                Name = fields[4],
            });
        }
    }
}
