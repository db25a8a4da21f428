/*
 * Saves the running rites and the rite history to one text file per world, and loads them back.
 * Update works only on the server: once the world name is known, it loads the file and then saves
 * every 30 seconds. Save is also internal and can be called on its own. Format and Parse convert
 * between WeatherState entries and one semicolon-separated line per rite, and the history text
 * follows those lines in the same file. ClearSession resets the shared world, timer and last-saved
 * text, so the next session loads again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Rides a rite out a restart. Written per world in BepInEx's config folder;
    /// only the host ever writes it.
    /// </summary>
    internal static class WeatherStore
    {
        private const float SaveInterval = 30f;

        /// <summary>
        /// Null until the world name is known. While it is null, Update keeps retrying and Save
        /// does nothing.
        /// </summary>
        private static string _world;
        /// <summary>
        /// Text last written or read. Save compares against it to avoid writing an unchanged file.
        /// </summary>
        private static string _lastSaved = string.Empty;
        /// <summary>
        /// Game time of the next periodic save.
        /// </summary>
        private static float _nextSave;

        /// <summary>
        /// Forgets the current world, so the next server Update reads the file for whichever world
        /// is running then.
        /// </summary>
        internal static void ClearSession()
        {
            _world = null;
            _nextSave = 0f;
            _lastSaved = string.Empty;
        }

        internal static void Update()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                return;
            }

            if (_world == null)
            {
                var world = ZNet.instance.GetWorldName();
                if (string.IsNullOrEmpty(world))
                {
                    // The network object comes up a moment before the world name is known
                    return;
                }

                // Load runs once per world, before any save, so a save can't overwrite the file
                // before its rites have been read back.
                _world = world;
                Load();
                // The first save waits a full interval after loading.
                _nextSave = Time.time + SaveInterval;
                return;
            }

            if (Time.time < _nextSave)
            {
                return;
            }

            // The next save is scheduled before saving, so a failing save is only tried again
            // after another interval.
            _nextSave = Time.time + SaveInterval;
            Save();
        }

        internal static void Save()
        {
            if (_world == null || !ZNet.instance || !ZNet.instance.IsServer())
            {
                return;
            }

            // The history rides along at the end of the rites file
            var text = Format(WeatherState.Entries());
            var history = RiteHistory.Format(RiteHistory.All);
            if (history.Length > 0)
            {
                // The newline is added only when both parts exist, so the file never starts with
                // an empty line.
                text = text.Length > 0 ? text + "\n" + history : history;
            }

            // Text that matches what was last written or read is not written again.
            if (text == _lastSaved)
            {
                return;
            }

            try
            {
                var path = PathFor(_world);
                // With no rites and no history, the file is removed instead of being left empty.
                if (text.Length == 0)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, text);
                }

                // Set only after the disk step succeeds, so the same text is written again at the
                // next save if this one failed.
                _lastSaved = text;
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and not rethrown.
                Plugin.ModLogger.LogWarning("Couldn't save rites for " + _world + ": " + e.Message);
            }
        }

        private static void Load()
        {
            try
            {
                var path = PathFor(_world);
                if (!File.Exists(path))
                {
                    return;
                }

                var text = File.ReadAllText(path);
                // Entries are applied one by one through WeatherState.Set. Lines that Parse can't
                // read are dropped.
                var entries = Parse(text);
                foreach (var entry in entries)
                {
                    WeatherState.Set(entry);
                }

                // The same file text is parsed again for the history part, and the server's
                // current time is passed along.
                RiteHistory.Load(RiteHistory.Parse(text), ZNet.instance.GetTimeSeconds());

                // Remembering the text just read lets Save skip writing while nothing has changed
                // since loading.
                _lastSaved = text;

                if (entries.Count > 0)
                {
                    Plugin.ModLogger.LogInfo("Rites go on: "
                        + string.Join(", ", entries.Select(e => $"{e.Kind} ({TimeText.Duration(e.Remaining)} left)"))
                        + ".");
                }
            }
            catch (Exception e)
            {
                // A read failure is logged, and any entries already applied before it stay
                // applied.
                Plugin.ModLogger.LogWarning("Couldn't read rites for " + _world + ": " + e.Message);
            }
        }

        /// <summary>
        /// Replaces each character not allowed in file names with an underscore. Example: a world
        /// named "a/b" maps to a_b.txt in the LanleRel.TempestRite config folder.
        /// </summary>
        private static string PathFor(string world)
        {
            foreach (var character in Path.GetInvalidFileNameChars())
            {
                world = world.Replace(character, '_');
            }

            return Path.Combine(Paths.ConfigPath, "LanleRel.TempestRite", world + ".txt");
        }

        /// <summary>
        /// Writes one line per entry: kind number, remaining and duration to one decimal, position
        /// x, y and z to two decimals, then the caller. The invariant culture keeps the decimal
        /// point a period. Example: kind 3, remaining 120.46, duration 600 and position (10.5, 32,
        /// -4.2) give 3;120.5;600;10.5;32;-4.2;name.
        /// </summary>
        internal static string Format(List<WeatherState.Entry> entries)
        {
            // Newlines in the caller become spaces, so each entry stays on a single line.
            return string.Join("\n", entries.Select(e =>
                string.Join(";",
                    ((int)e.Kind).ToString(CultureInfo.InvariantCulture),
                    e.Remaining.ToString("0.#", CultureInfo.InvariantCulture),
                    e.Duration.ToString("0.#", CultureInfo.InvariantCulture),
                    e.Position.x.ToString("0.##", CultureInfo.InvariantCulture),
                    e.Position.y.ToString("0.##", CultureInfo.InvariantCulture),
                    e.Position.z.ToString("0.##", CultureInfo.InvariantCulture),
                    e.CalledBy.Replace("\n", " "))));
        }

        /// <summary>
        /// Reads the lines Format writes. A line that fails any check is skipped instead of failing
        /// the whole text, and an empty text gives an empty list.
        /// </summary>
        internal static List<WeatherState.Entry> Parse(string text)
        {
            var entries = new List<WeatherState.Entry>();
            foreach (var line in text.Split('\n'))
            {
                // Trim drops a trailing carriage return and spaces. The limit of seven parts keeps
                // any semicolons in the caller inside the last part.
                var parts = line.Trim().Split(new[] { ';' }, 7);
                if (parts.Length < 3 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var idValue))
                {
                    continue;
                }

                // Kinds with no slot and rites with no time left are dropped here.
                if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var remaining)
                    || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var duration)
                    || !WeatherKinds.HasSlot((WeatherKind)idValue)
                    || remaining <= 0f)
                {
                    continue;
                }

                // A line with fewer than seven parts, or with a position that doesn't parse, keeps
                // position zero. It then takes everything after the duration, joined back with
                // semicolons, as the caller. Example: 3;50;600;name gives caller "name" at
                // position zero.
                var position = Vector3.zero;
                string caller;
                if (parts.Length == 7
                    && Float(parts[3], out var x) && Float(parts[4], out var y) && Float(parts[5], out var z))
                {
                    position = new Vector3(x, y, z);
                    caller = parts[6];
                }
                else
                {
                    caller = string.Join(";", parts, 3, parts.Length - 3);
                }

                entries.Add(new WeatherState.Entry((WeatherKind)idValue, remaining, duration, caller, position));
            }

            return entries;
        }

        /// <summary>
        /// Parses with the invariant culture, matching how Format writes the numbers.
        /// </summary>
        private static bool Float(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
