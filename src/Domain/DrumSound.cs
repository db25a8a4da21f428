using System;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// A fixed, deterministic stereo sample set of the rite's drum boom.
    /// </summary>
    internal static class DrumSound
    {
        // Output:
        // - 44100 Hz, two channels as separate arrays, float PCM in [-1,1]
        // - Length seconds in all, the last FadeOut seconds a linear fade-out
        // - peak is normalized to Peak over both channels
        internal const int SampleRate = 44100;
        internal const double Length = 3.4;
        const double FadeOut = 0.3;
        internal const float LastHit = 0.8f;
        const double PitchDrop = 1.8;
        const double DropTime = 0.035;
        const double Peak = 0.9;
        const uint Seed = 7;

        static readonly (double, double, double, double)[] Hits =
        {
            (0.000, 0.7, 0.28, 60), (0.400, 0.7, 0.28, 60), (LastHit, 1.0, 0.65, 50),
        };

        /// <summary>The two channels, one per ear.</summary>
        internal static void Samples(out float[] left, out float[] right)
        {
            int n = (int)(Length * SampleRate);
            var noise = new double[n];
            uint rng = Seed;
            foreach (var hit in Hits)
            {
                (double when, double gain, double decay, double body) = hit;
                // Each hit adds into the shared buffer from its start time until its envelope
                // falls below 1e-4, so hits overlap.
                int start = (int)(when * SampleRate);
                double phase = 0, smooth = 0;
                for (int i = start; i < n; i++)
                {
                    double t = (i - start) / (double)SampleRate;
                    double envelope = Math.Exp(-t / decay);
                    if (envelope < 1e-4) break;
                    // The drum's pitch starts high and falls quickly after the strike.
                    double frequency = body * (1 + 0.8 * Math.Exp(-t / DropTime));
                    phase += 2 * Math.PI * frequency / SampleRate;
                    double tone = Math.Sin(phase) * envelope;
                    // A struck membrane also carries faster-decaying overtones.
                    double overtone = Math.Sin(phase * 1.59 + 0.3) * 0.35 * Math.Exp(-t / (decay * 0.35))
                        + Math.Sin(phase * 2.14) * 0.15 * Math.Exp(-t / (decay * 0.2));
                    // A fixed linear congruential generator from a fixed seed makes the sample
                    // identical on every run.
                    rng = rng * 1664525 + 1013904223;
                    // The top 24 bits are mapped to [-1,1).
                    double grain = (rng >> 8) / 16777216.0 * 2 - 1;
                    smooth += (grain - smooth) * 0.25;
                    double stick = smooth * 1.2 * Math.Exp(-t / 0.015); // the stick's knock
                    noise[i] += gain * (tone + overtone + stick);
                }
            }
            // One gentle limit on the dry hits before they enter the room.
            for (int i = 0; i < n; i++) noise[i] = Math.Tanh(1.4 * noise[i]);

            // A vaulted slit chamber: reflections carry the voice, the left wall a breath sooner.
            double[] left_ = Room(noise, new[] { 0.029, 0.061, 0.097, 0.143 }, new[] { 0.32, 0.22, 0.15, 0.09 }, 0.083);
            // Different delays on each side give the stereo width from one mono source.
            double[] right_ = Room(noise, new[] { 0.037, 0.071, 0.109, 0.157 }, new[] { 0.30, 0.20, 0.14, 0.08 }, 0.091);
            // One shared normalization keeps the two voices in their true balance.
            double max = 1e-9;
            for (int i = 0; i < n; i++) max = Math.Max(max, Math.Max(Math.Abs(left_[i]), Math.Abs(right_[i])));
            double scale = Peak / max;
            int fadeStarts = n - (int)(FadeOut * SampleRate);
            left = new float[n]; right = new float[n];
            for (int i = 0; i < n; i++)
            {
                // The fade runs linearly from 1 to exactly 0 on the last sample over the final 0.3
                // s.
                double fade = i < fadeStarts ? 1 : (n - 1 - i) / (double)(n - 1 - fadeStarts);
                left[i] = (float)(left_[i] * scale * fade);
                right[i] = (float)(right_[i] * scale * fade);
            }
        }

        static double[] Room(double[] dry, double[] delays, double[] gains, double loop)
        {
            int n = dry.Length;
            double[] wet = (double[])dry.Clone();
            for (int k = 0; k < delays.Length; k++)
            {
                int offset = (int)(delays[k] * SampleRate);
                for (int i = offset; i < n; i++) wet[i] += dry[i - offset] * gains[k];
            }
            // A single lowpassed feedback loop carries the voice on at a dark, falling level.
            int delay = (int)(loop * SampleRate);
            var carry = new double[n];
            double smooth = 0;
            for (int i = 0; i < n; i++)
            {
                // Feedback gain 0.45 under a one-pole lowpass stays below 1, so the tail always
                // dies away.
                double x = dry[i] * 0.3 + (i >= delay ? carry[i - delay] * 0.45 : 0);
                smooth += (x - smooth) * 0.3;
                carry[i] = smooth;
                wet[i] += smooth * 0.6;
            }
            return wet;
        }
    }
}
