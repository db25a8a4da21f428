// Stand-in for the game's effect and sound parts (ZSFX, TimedDestruction, MusicMan, MaterialMan) and
// its console window: plain state that lets the plug-in's code run and be observed.
using System.Collections.Generic;
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public int m_maxConcurrentSources;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_pitchModifier = 1f;

    public void SetPitchModifier(float pitch) => m_pitchModifier = pitch;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
}

public class MusicMan : MonoBehaviour
{
    public class NamedMusic
    {
        public string m_name = "";
    }

    public static MusicMan instance;
    public List<NamedMusic> m_music = new();

    public void Awake() => instance = this;

    public NamedMusic FindMusic(string name) => m_music.Find(music => music.m_name == name);
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;
}

public static class ShaderProps
{
    public static readonly int _Color = Shader.PropertyToID("_Color");
    public static readonly int _EmissionColor = Shader.PropertyToID("_EmissionColor");
}

// Keeps the colour overrides set on each object, so a run or a test can read them.
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    public readonly Dictionary<(GameObject, int), Color> m_values = new();

    public void Awake() => instance = this;

    public void SetValue(GameObject go, int nameId, Color value, bool instant) => m_values[(go, nameId)] = value;

    public void ResetValue(GameObject go, int nameId) => m_values.Remove((go, nameId));
}
