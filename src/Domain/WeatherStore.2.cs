/*
 * Saves and restores rite state per world, on the server only. Update binds to the world name on
 * the first frame one is known, loads that world's file, and after that saves every SaveInterval
 * seconds. Each line of the file is one WeatherState entry written by Format, and the rite history
 * text follows those lines. Load passes the same text to both Parse and RiteHistory.Parse. Save
 * writes only when the text differs from what was last loaded or written, and deletes the file
 * when there is nothing to save. ClearSession resets the binding, so the next world is loaded from
 * scratch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

internal static class WeatherStore
{
    private const float SaveInterval = 30f;

    /// <summary>
    /// Null until a world is bound. While null, Save does nothing.
    /// </summary>
    private static string _world;
    /// <summary>
    /// The text last read or written. It lets unchanged state skip disk writes, including right
    /// after a load.
    /// </summary>
    private static string _lastSaved = string.Empty;
    private static float _nextSave;

    internal static void ClearSession()
    {
        _world = null;
        _nextSave = 0f;
        _lastSaved = string.Empty;
    }

    internal static void Update()
    {
        // Clients neither load nor save rites.
        if (!ZNet.instance || !ZNet.instance.IsServer())
            return;

        if (_world == null)
        {
            string name = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(name))
                return;

            _world = name;
            Load();
            // The first save comes a full interval after loading, not on the next frame.
            _nextSave = Time.time + SaveInterval;
            return;
        }

        if (Time.time < _nextSave)
            return;

        _nextSave = Time.time + SaveInterval;
        Save();
    }

    internal static void Save()
    {
        if (_world == null || !ZNet.instance || !ZNet.instance.IsServer())
            return;

        // Empty when there's nothing to save — the file is then deleted, so a world that ended its
        // last rite doesn't restore one it's already spent.
        string text = Format(WeatherState.Entries());
        string rites = RiteHistory.Format(RiteHistory.All);
        if (rites.Length > 0)
            text = text.Length > 0 ? text + "\n" + rites : rites;
        if (text == _lastSaved)
            return;

        try
        {
            string path = PathFor(_world);
            // Empty text deletes the file, so an expired rite is not restored on the next start.
            if (text.Length == 0)
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
            // Updated only after a successful write or delete, so a failed write is retried at the
            // next interval.
            _lastSaved = text;
        }
        catch (Exception error)
        {
            Plugin.ModLogger.LogWarning($"Couldn't save rites for {_world}: {error.Message}");
        }
    }

    private static void Load()
    {
        try
        {
            string path = PathFor(_world);
            if (!File.Exists(path))
                return;

            string text = File.ReadAllText(path);
            List<WeatherState.Entry> entries = Parse(text);
            foreach (WeatherState.Entry entry in entries)
                WeatherState.Set(entry);
            // The history gets the current game time along with the parsed records.
            RiteHistory.Load(RiteHistory.Parse(text), ZNet.instance.GetTimeSeconds());
            _lastSaved = text;

            if (entries.Count > 0)
                Plugin.ModLogger.LogInfo("Rites go on: " + string.Join(", ", entries.Select(e => $"{e.Kind} ({TimeText.Duration(e.Remaining)} left)")) + ".");
        }
        catch (Exception error)
        {
            Plugin.ModLogger.LogWarning($"Couldn't read rites for {_world}: {error.Message}");
        }
    }

    private static string PathFor(string world)
    {
        // Characters that can't appear in a file name become underscores, so a world named "a/b"
        // is stored as "a_b.txt".
        foreach (char bad in Path.GetInvalidFileNameChars())
            world = world.Replace(bad, '_');
        return Path.Combine(Paths.ConfigPath, "LanleRel.TempestRite", world + ".txt");
    }

    /// <summary>Seven fields, the caller last because it's free text.</summary>
    internal static string Format(List<WeatherState.Entry> entries)
    {
        // Remaining time and duration keep one decimal, and positions keep two. The caller's
        // newlines become spaces so each entry stays on one line. For example:
        // "3;120;600;10.5;32;-4.25;caller".
        return string.Join("\n", entries.Select(e => string.Join(";",
            ((int)e.Kind).ToString(CultureInfo.InvariantCulture),
            e.Remaining.ToString("0.#", CultureInfo.InvariantCulture),
            e.Duration.ToString("0.#", CultureInfo.InvariantCulture),
            e.Position.x.ToString("0.##", CultureInfo.InvariantCulture),
            e.Position.y.ToString("0.##", CultureInfo.InvariantCulture),
            e.Position.z.ToString("0.##", CultureInfo.InvariantCulture),
            e.CalledBy.Replace("\n", " "))));
    }

    internal static List<WeatherState.Entry> Parse(string text)
    {
        var entries = new List<WeatherState.Entry>();
        foreach (string line in text.Split('\n'))
        {
            // Trim drops the '\r' of Windows line endings. Splitting into at most 7 parts keeps
            // any semicolons inside the caller in the last field.
            string[] fields = line.Trim().Split(new[] { ';' }, 7);
            // A line is skipped unless it has at least three fields, a numeric kind that has a
            // slot, and a positive remaining time. This drops expired rites and any line that
            // doesn't parse.
            if (fields.Length < 3 ||
                !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind) ||
                !float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float remaining) ||
                !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float duration) ||
                !WeatherKinds.HasSlot((WeatherKind)kind) || remaining <= 0f)
                continue;

            // Seven fields with a readable place carry that place; otherwise the line is the older
            // place-less format, its caller kept whole.
            Vector3 position = Vector3.zero;
            string calledBy;
            if (fields.Length == 7 && Float(fields[3], out float px) && Float(fields[4], out float py) && Float(fields[5], out float pz))
            {
                position = new Vector3(px, py, pz);
                calledBy = fields[6];
            }
            else
            {
                // With exactly three fields, this joins nothing and gives an empty caller.
                calledBy = string.Join(";", fields, 3, fields.Length - 3);
            }
            entries.Add(new WeatherState.Entry((WeatherKind)kind, remaining, duration, calledBy, position));
        }
        return entries;
    }

    private static bool Float(string text, out float value)
    {
        // Uses the invariant culture, so "10.5" parses the same whatever the system's decimal
        // separator is.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
