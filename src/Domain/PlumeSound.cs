/*
 * Makes the landing sound's stereo samples, which PlumeFall.LandSound turns into a clip once.
 * Seeded noise runs through a one-pole low-pass whose cutoff decays from 1100 Hz toward 400 Hz. A
 * linear rise and an exponential decay shape it. It is scaled to a 0.7 peak and faded to zero at
 * the end, with both channels identical.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>The landing's own sound: seeded noise through a low-pass that sweeps down from
/// 1100 Hz toward 400 Hz, with a fast rise and a quick decay.</summary>
internal static class PlumeSound
{
    internal const int SampleRate = 44100;
    private const double Length = 0.16;
    private const double Rise = 0.025;
    private const double Fall = 0.035;
    private const uint Seed = 7u;
    private const double StartHz = 400.0;
    private const double Sweep = 700.0;
    private const int Tail = 1764;

    internal static void Samples(out float[] left, out float[] right)
    {
        // 44100 * 0.16 gives 7056 samples.
        int count = (int)(SampleRate * Length);
        double[] mono = new double[count];
        uint state = Seed;
        double low = 0.0;
        for (int i = 0; i < count; i++)
        {
            double seconds = i / (double)SampleRate;
            state = state * 1664525u + 1013904223u;
            // The top 24 bits of the state, mapped to the range -1 to 1.
            double noise = (state >> 8) / (double)(1 << 24) * 2.0 - 1.0;
            // The cutoff starts at 400 + 700 = 1100 Hz and decays with a 0.04 s time constant.
            double hz = StartHz + Sweep * Math.Exp(-seconds / 0.04);
            double weight = 1.0 - Math.Exp(-2.0 * Math.PI * hz / SampleRate);
            low += weight * (noise - low);
            mono[i] = low * Math.Min(1.0, seconds / Rise) * Math.Exp(-seconds / Fall);
        }
        // The floor keeps the scale finite on all-zero audio.
        double peak = 1e-6;
        foreach (double v in mono) peak = Math.Max(peak, Math.Abs(v));
        double scale = 0.7 / peak;
        int fade = Tail;
        left = new float[count];
        right = new float[count];
        for (int i = 0; i < count; i++)
        {
            // 1764 samples is 0.04 s, so the last sample is exactly zero.
            double tail = Math.Min(1.0, (count - 1 - i) / (double)fade);
            left[i] = right[i] = (float)(mono[i] * scale * tail);
        }
    }
}
