using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// The music inside an arena's bubble: for a raid the running event's theme,
// for Ragnarok the nearest boss's event theme, otherwise a random event's
// theme for the arena's biome. Somebody who walks out of the bubble gets
// nothing from here and goes back to the game's own music.
internal static class ArenaMusic
{
    /// <summary>
    /// Seconds between asks for the theme.
    /// </summary>
    private const float PickInterval = 2f; // how often the arena's theme is asked for
    private static WeatherKind _kind;
    private static Vector3 _at;
    private static string _music;
    private static float _nextPick;

    internal static string Now()
    {
        var player = Player.m_localPlayer;
        var kind = IncursionArena.Kind;
        if (!player || player.IsDead() || kind == WeatherKind.None
            || !IncursionArena.InBubble(player.transform.position)) return null;

        var at = WeatherState.Position(kind);
        // A different rite, or the arena moving more than 2 m, counts as a new arena: the old
        // theme is dropped and a new pick happens at once.
        if (kind != _kind || Utils.DistanceXZ(at, _at) > 2f)
        {
            _kind = kind;
            _at = at;
            _music = null;
            _nextPick = 0f;
        }

        // A theme change restarts the song, so the arena keeps the last theme
        // it found until a new one turns up.
        if (Time.time >= _nextPick)
        {
            _nextPick = Time.time + PickInterval;
            var theme = kind switch
            {
                WeatherKind.Crimson => RaidMusic(),
                WeatherKind.Ragnarok => BossMusic(player.transform.position),
                _ => null
            };
            // When no raid or boss theme is found, the last one found is kept, so the song is not
            // restarted. The biome theme fills in only when nothing has been found yet.
            if (theme != null) _music = theme;
            if (_music == null) _music = BiomeMusic(at);
        }
        return _music;
    }

    // The nearest Ragnarok boss's own event theme.
    private static string BossMusic(Vector3 from)
    {
        Character boss = null;
        var nearest = float.MaxValue;
        foreach (var character in Character.GetAllCharacters())
        {
            if (!character || character.IsDead() || string.IsNullOrEmpty(character.m_bossEvent)
                || !IncursionArena.IsRagnarokBoss(character)) continue;
            var distance = Vector3.Distance(from, character.transform.position);
            // Strict "less than" comparison: when two bosses are at equal distance, the first one
            // in the list wins.
            if (distance >= nearest) continue;
            nearest = distance;
            boss = character;
        }
        return boss ? EventMusic(boss.m_bossEvent) : null;
    }

    // The running random event's own theme, if it has one.
    private static string RaidMusic()
    {
        var rand = RandEventSystem.instance;
        var current = rand ? rand.m_randomEvent : null;
        return current != null && Exists(current.m_forceMusic) ? current.m_forceMusic : null;
    }

    private static string BiomeMusic(Vector3 at)
    {
        var rand = RandEventSystem.instance;
        if (!rand) return null;

        var biome = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetBiome(at)
            : Heightmap.Biome.None;
        string fallback = null;
        foreach (var randomEvent in rand.m_events)
        {
            if (randomEvent == null || !randomEvent.m_random || !Exists(randomEvent.m_forceMusic)) continue;
            // A biome flag match wins at once. If the world generator is missing, the biome is
            // None and nothing matches, so the fallback is used.
            if ((randomEvent.m_biome & biome) != 0) return randomEvent.m_forceMusic;
            fallback ??= randomEvent.m_forceMusic;
        }
        return fallback; // no event for this biome: the first one with music
    }

    private static string EventMusic(string name)
    {
        var rand = RandEventSystem.instance;
        if (!rand) return null;
        foreach (var randomEvent in rand.m_events)
        {
            if (randomEvent != null && randomEvent.m_name == name)
                return Exists(randomEvent.m_forceMusic) ? randomEvent.m_forceMusic : null;
        }
        return null;
    }

    /// <summary>
    /// Only a theme that MusicMan can actually find counts; any other name is treated as having no
    /// theme.
    /// </summary>
    private static bool Exists(string name) =>
        !string.IsNullOrEmpty(name) && MusicMan.instance && MusicMan.instance.FindMusic(name) != null;
}
