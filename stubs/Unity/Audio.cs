// Stand-in for the Unity engine's audio: clips that hold their samples, sources that keep their settings and whether they play, and mixer groups as plain objects.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    public sealed class AudioClip : Object
    {
        private float[] m_data = Array.Empty<float>();

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_data = new float[lengthSamples * channels],
            };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data is null || start < 0 || start > m_data.Length) return false;
            Array.Copy(data, 0, m_data, start, Math.Min(data.Length, m_data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float m_playStarted = -1f;

        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassReverbZones { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }

        // Stand-in only: the clips passed to PlayOneShot, in order.
        public System.Collections.Generic.List<AudioClip> OneShots { get; } = new System.Collections.Generic.List<AudioClip>();

        public float time
        {
            get => isPlaying ? (Time.time - m_playStarted) * pitch : 0f;
            set { if (m_playStarted >= 0f) m_playStarted = Time.time - value / (pitch == 0f ? 1f : pitch); }
        }

        // Playing until the clip's length has passed (forever when looping).
        public bool isPlaying
        {
            get
            {
                if (m_playStarted < 0f || clip is null) return false;
                if (loop) return true;
                return (Time.time - m_playStarted) * MathF.Abs(pitch) < clip.length;
            }
        }

        public void Play() => m_playStarted = Time.time;
        public void Stop() => m_playStarted = -1f;
        public void Pause() => m_playStarted = -1f;
        public void PlayOneShot(AudioClip clip) => OneShots.Add(clip);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
