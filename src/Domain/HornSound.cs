/*
 * Synthesizes a stereo horn call once, in memory, and hands the float sample buffers to callers.
 * Prepare queues the render on a thread-pool thread. Samples renders under a lock and caches the
 * result, while TryGet returns the cache without waiting. Render chains these steps: Call builds a
 * mono voice from up to sixteen partials plus filtered noise, shaped by time-keyed breakpoint
 * curves. OpenAir then adds a delayed reverb and early reflections, and the result gets offset
 * removal and peak normalization. Phases, drift and noise come from a fixed-seed Mersenne Twister,
 * so the output is the same on every run.
 */
using System;
using System.Threading;

namespace LanleRel.TempestRite.Domain;

internal static class HornSound
{
    /// <summary>
    /// Every time-to-sample conversion uses this rate; Length of 4.4 s gives 194040 samples.
    /// </summary>
    internal const int SampleRate = 44100;

    private static float[] _left;
    private static float[] _right;
    /// <summary>
    /// Set only after _left and _right are assigned, so a reader that sees true also sees both
    /// arrays.
    /// </summary>
    private static volatile bool _ready;
    private static readonly object Lock = new();
    /// <summary>
    /// 0 until Prepare first runs, then 1; Interlocked keeps the background render queued at most
    /// once.
    /// </summary>
    private static int _started;

    /// <summary>
    /// Scales every PitchCurve value; the 360.7 Hz point at t = 1.0 becomes about 270 Hz.
    /// </summary>
    private const double Pitch = 0.7491535384383408;
    private const double Body = 4.0;
    private const double Low = 3.0;
    private const double Blare = 3.0;
    private const double Sheen = -4.0;
    private const double Move = 0.75;
    private const double AirScale = 0.7;
    private const uint Seed = 1;
    private const int Overtones = 16;
    /// <summary>
    /// Length sizes the buffer while SoundEnd caps the voice, so the last 2.2 s of the dry signal
    /// stay silent and only carry the reverb tail.
    /// </summary>
    private const double Length = 4.4;
    private const double SoundEnd = 2.2;
    private const double HoldFrom = 0.3;
    private const double HoldBlend = 0.1;

    /// <summary>
    /// Breakpoints of (seconds, Hz) read by Curve with linear interpolation; times must rise.
    /// </summary>
    private static readonly double[,] PitchCurve = {
        { 0.0, 208.0 },
        { 0.06, 222.0 }, { 0.10, 225.0 }, { 0.15, 226.0 }, { 0.20, 236.0 },
        { 0.235, 244.0 }, { 0.25, 275.0 }, { 0.27, 300.0 }, { 0.28, 336.0 },
        { 0.29, 362.0 }, { 0.30, 369.0 }, { 0.32, 365.5 }, { 0.36, 363.0 },
        { 0.40, 360.0 }, { 0.45, 362.5 }, { 0.60, 362.0 }, { 1.00, 360.7 },
        { 1.80, 359.5 }, { 1.98, 358.0 }, { 2.06, 354.0 }, { 2.20, 352.0 }
    };

    /// <summary>
    /// (seconds, gain) envelope; once it is back at 0 after the first second, Call stops
    /// generating.
    /// </summary>
    private static readonly double[,] LoudCurve = {
        { 0.0, 0.0 }, { 0.04, 0.05 }, { 0.08, 0.15 }, { 0.12, 0.21 },
        { 0.20, 0.26 }, { 0.23, 0.22 }, { 0.25, 0.11 }, { 0.27, 0.13 },
        { 0.28, 0.22 }, { 0.30, 0.48 }, { 0.34, 0.47 }, { 0.38, 0.33 },
        { 0.41, 0.36 }, { 0.46, 0.52 }, { 0.52, 0.70 }, { 0.62, 0.82 },
        { 0.72, 0.76 }, { 0.84, 0.90 }, { 0.96, 0.97 }, { 1.20, 1.00 },
        { 1.40, 0.87 }, { 1.60, 0.68 }, { 1.80, 0.57 }, { 1.95, 0.50 },
        { 2.03, 0.16 }, { 2.12, 0.00 }
    };

    private static readonly double[,] AirCurve = {
        { 0.0, -60.0 }, { 0.1, -50.0 }, { 0.2, -42.0 }, { 0.25, -30.0 },
        { 0.29, -40.0 }, { 0.4, -44.0 }, { 1.0, -50.0 }, { 1.9, -52.0 },
        { 2.03, -38.0 }, { 2.15, -40.0 }
    };

    /// <summary>
    /// Each row of Tones is the dB level of overtones 2 through 8 at the matching time; ToneAt
    /// blends neighbouring rows, so both arrays must keep the same length.
    /// </summary>
    private static readonly double[] ToneTimes =
        { 0.0, 0.1, 0.23, 0.26, 0.29, 0.32, 0.4, 0.7, 1.0, 1.4, 1.9 };

    private static readonly double[][] Tones = {
        new[] { -8.0, -22.0, -34.0, -42.0, -44.0, -44.0, -48.0 },
        new[] { -1.0, -8.0, -20.0, -22.0, -29.0, -37.0, -39.0 },
        new[] { -1.0, -14.0, -24.0, -24.0, -36.0, -38.0, -42.0 },
        new[] { -12.0, -28.0, -22.0, -32.0, -38.0, -42.0, -50.0 },
        new[] { -14.0, -22.0, -33.0, -38.0, -40.0, -44.0, -52.0 },
        new[] { -18.0, -19.0, -30.0, -33.0, -36.0, -40.0, -48.0 },
        new[] { -10.0, -17.0, -26.0, -26.0, -27.0, -31.0, -40.0 },
        new[] { -15.0, -19.0, -24.0, -24.0, -25.0, -28.0, -38.0 },
        new[] { -20.0, -21.0, -24.0, -24.0, -26.0, -28.0, -38.0 },
        new[] { -20.0, -27.0, -26.0, -32.0, -30.0, -34.0, -48.0 },
        new[] { -19.0, -24.0, -30.0, -36.0, -36.0, -44.0, -48.0 }
    };

    /// <summary>
    /// Steady dB levels for overtones 2 through 16, indexed by h - 2 in HoldTone together with
    /// Calibration.
    /// </summary>
    private static readonly double[] Hold =
    {
        -20.0, -23.0, -25.0, -28.0, -29.0, -31.0, -44.0, -43.0, -52.0,
        -55.0, -41.0, -48.0, -49.0, -50.0, -53.0
    };

    private static readonly double[] Calibration =
    {
        3.2, 8.8, 2.4, 12.8, 0.8, 2.4, -0.8, 8.8, -4.8, 15.2, 9.6, 8.8,
        10.4, 7.2, 12.0
    };

    internal static void Prepare()
    {
        // Only the first caller queues work; later calls return at once even if that render
        // failed, though a later Samples call can still retry it.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Samples takes the lock, so a caller asking for samples while this runs waits instead
            // of rendering twice.
            try { Samples(out var _, out var _); }
            catch (Exception exception)
            {
                Plugin.ModLogger.LogWarning("The Rally-Horn Rite's horn could not be made: " + exception.Message);
            }
        });
    }

    internal static bool TryGet(out float[] left, out float[] right)
    {
        // Outputs are never null: empty arrays come back while the render is pending.
        left = right = Array.Empty<float>();
        if (!_ready) return false;
        left = _left;
        right = _right;
        return true;
    }

    internal static void Samples(out float[] left, out float[] right)
    {
        lock (Lock)
        {
            // Checked under the lock so concurrent callers render once; _ready is set only if
            // Render returns without throwing.
            if (!_ready)
            {
                Render(out _left, out _right);
                _ready = true;
            }
            left = _left;
            right = _right;
        }
    }

    private static void Render(out float[] left, out float[] right)
    {
        double[] dryLeft, dryRight;
        OpenAir(Call(), out dryLeft, out dryRight);

        // Offset removal runs before the peak is measured so the gain matches the final signal.
        RemoveOffset(dryLeft);
        RemoveOffset(dryRight);
        // Starting above zero keeps a silent buffer from dividing by zero; the gain then scales
        // the loudest sample of either channel to 0.885.
        double peak = 1e-9;
        for (int i = 0; i < dryLeft.Length; i++)
            peak = Math.Max(peak, Math.Max(Math.Abs(dryLeft[i]), Math.Abs(dryRight[i])));
        double gain = 0.885 / peak;

        left = new float[dryLeft.Length];
        right = new float[dryRight.Length];
        for (int i = 0; i < dryLeft.Length; i++)
        {
            left[i] = (float)(dryLeft[i] * gain);
            right[i] = (float)(dryRight[i] * gain);
        }
    }

    private static double[] Call()
    {
        var rng = new PythonRandom(Seed);
        int n = (int)(Length * SampleRate);
        double[] dry = new double[n];

        double[] phase1 = new double[Overtones];
        // These draws come first, so changing their order shifts every later random value.
        for (int i = 0; i < Overtones; i++) phase1[i] = rng.NextDouble() * 2.0 * Math.PI;
        double[] drift = new double[Overtones];
        double[] driftTarget = new double[Overtones];
        double[] toneNow = new double[7];
        double[] toneMid = new double[7];
        double[] held = new double[15];
        // Reference tone at t = 1.0, from which HoldTone measures how far the current tone strays.
        ToneAt(1.0, toneMid);

        double phase = 0.0;
        double air = 0.0, airSmooth = 0.0, airSlow = 0.0;
        int last = (int)(SoundEnd * SampleRate);
        for (int k = 0; k < last; k++)
        {
            double t = k / (double)SampleRate;
            double loud = Curve(t, LoudCurve);
            // The t > 1.0 test keeps the envelope's zero at t = 0 from ending the loop at the
            // start.
            if (loud <= 0.0 && t > 1.0) break;
            double f = Curve(t, PitchCurve) * Pitch;
            // Slow 3.4 Hz vibrato of plus or minus 0.13 percent.
            f *= 1.0 + 0.0013 * Math.Sin(2 * Math.PI * 3.4 * t);
            // Phase is accumulated rather than computed from f times t, so pitch changes keep the
            // waveform continuous.
            phase += 2.0 * Math.PI * f / SampleRate;

            // Every 3528 samples (0.08 s) each overtone index draws a new dB drift target, wider
            // up to index 10: index 4 gets plus or minus (1.5 + 1.4) × 0.75 ≈ 2.2 dB; index 0, the
            // fundamental, never drifts.
            if (k % 3528 == 0)
                for (int i = 1; i < Overtones; i++)
                    driftTarget[i] = (rng.NextDouble() * 2.0 - 1.0) * (1.5 + 0.35 * Math.Min(i, 10)) * Move;

            ToneAt(t, toneNow);
            // keep ramps from 0 at 0.3 s to 1 at 0.4 s; at t = 0.35 it is 0.5, weighting
            // curve-driven and held levels equally.
            double keep = Math.Min(1.0, Math.Max(0.0, (t - HoldFrom) / HoldBlend));
            if (keep > 0.0) HoldTone(toneNow, toneMid, loud, held);

            double voice = Math.Sin(phase + phase1[0]);
            for (int h = 2; h <= Overtones; h++)
            {
                if (f * h > 12000.0) break;
                // Drift eases toward its target by 0.06 percent per sample, so target jumps don't
                // click.
                drift[h - 1] += (driftTarget[h - 1] - drift[h - 1]) * 0.0006;
                // Above overtone 8 the level falls 6 dB per step, e.g. overtone 11 is toneNow[6] −
                // 18.
                double db = h <= 8 ? toneNow[h - 2] : toneNow[6] - 6 * (h - 8);
                if (keep > 0.0) db = db * (1 - keep) + held[h - 2] * keep;
                // dB to amplitude: −20 dB adds the overtone at 0.1 of the fundamental's amplitude.
                voice += Math.Pow(10.0, (db + drift[h - 1]) / 20.0) * Math.Sin(h * phase + phase1[h - 1]);
            }

            // White noise through two one-pole low-passes; their difference keeps a middle band,
            // which is pulsed with the voice phase and set to the AirCurve level.
            air = rng.NextDouble() * 2.0 - 1.0;
            airSmooth += 0.45 * (air - airSmooth);
            airSlow += 0.12 * (airSmooth - airSlow);
            double breath = (airSmooth - airSlow) * (0.6 + 0.4 * Math.Sin(phase))
                          * Math.Pow(10.0, Curve(t, AirCurve) / 20.0) * 5.0 * AirScale;
            dry[k] = loud * (voice + breath);
        }

        // Dividing by tanh(1.1) keeps an input of 1 at 1 while larger peaks are rounded off.
        double dryness = Math.Tanh(1.1);
        for (int i = 0; i < dry.Length; i++)
            dry[i] = Math.Tanh(1.1 * dry[i]) / dryness;
        return dry;
    }

    /// <summary>
    /// Held level is Hold plus Calibration plus the live tone's deviation from the t = 1.0 tone,
    /// then fixed band boosts; overtone 2 at t = 1.0 gets −20 + 3.2 + 0 + 3 = −13.8 dB. Overtones
    /// above 8 reuse overtone 8's deviation, and Blare adds 0 at loudness 0.6 but 3 × 0.4 × 2.5 = 3
    /// dB for overtone 8 at full loudness.
    /// </summary>
    private static void HoldTone(double[] toneNow, double[] toneMid, double loud, double[] held)
    {
        for (int h = 2; h <= Overtones; h++)
        {
            double db = Hold[h - 2] + Calibration[h - 2] + (toneNow[Math.Min(h, 8) - 2] - toneMid[Math.Min(h, 8) - 2]);
            if (h >= 3 && h <= 7) db += Body;
            if (h >= 9) db += Sheen;
            if (h == 2) db += Low;
            if (h == 3) db += 1.5;
            if (h >= 3) db += Blare * (loud - 0.6) * 2.5 * Math.Min(1.0, h / 8.0);
            held[h - 2] = db;
        }
    }

    /// <summary>
    /// Blends the first segment ending at or after t: t = 1.2 uses 1.0–1.4 with blend 0.5, giving
    /// −24 dB for overtone 3. Times before 0 take the first row; times past 1.9 copy the last.
    /// </summary>
    private static void ToneAt(double t, double[] into)
    {
        for (int i = 0; i < ToneTimes.Length - 1; i++)
        {
            if (t > ToneTimes[i + 1]) continue;
            double blend = t >= ToneTimes[i]
                ? (t - ToneTimes[i]) / (ToneTimes[i + 1] - ToneTimes[i])
                : 0.0;
            for (int h = 0; h < into.Length; h++)
                into[h] = Tones[i][h] + (Tones[i + 1][h] - Tones[i][h]) * blend;
            return;
        }
        Array.Copy(Tones[Tones.Length - 1], into, into.Length);
    }

    /// <summary>
    /// Linear interpolation clamped at both ends: PitchCurve at t = 0.05 gives 208 + 14 × 0.05 /
    /// 0.06 ≈ 219.7 Hz.
    /// </summary>
    private static double Curve(double t, double[,] points)
    {
        int count = points.GetLength(0);
        if (t <= points[0, 0]) return points[0, 1];
        for (int i = 1; i < count; i++)
        {
            if (t > points[i, 0]) continue;
            double x0 = points[i - 1, 0], y0 = points[i - 1, 1];
            return y0 + (points[i, 1] - y0) * (t - x0) / (points[i, 0] - x0);
        }
        return points[count - 1, 1];
    }

    private static readonly int[] Combs = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };
    private static readonly int[] Allpasses = { 556, 441, 341, 225 };

    private static readonly double[,] EarlyLeft =
        { { 0.017, 0.55 }, { 0.031, 0.40 }, { 0.047, 0.32 }, { 0.071, 0.22 } };
    private static readonly double[,] EarlyRight =
        { { 0.023, 0.55 }, { 0.037, 0.40 }, { 0.056, 0.30 }, { 0.083, 0.20 } };

    private static void OpenAir(double[] dry, out double[] left, out double[] right)
    {
        int n = dry.Length;
        // Pre-delay of 1543 samples, about 35 ms, before the signal reaches the reverb.
        int delay = 1543;
        var wet = new double[n];
        Array.Copy(dry, 0, wet, delay, n - delay);

        var tailLeft = Reverb(wet, 0, 3.0, 0.35);
        // A spread of 23 lengthens every right-channel delay line so the two tails differ.
        var tailRight = Reverb(wet, 23, 3.0, 0.35);

        double dryPeak = 1e-9, tailPeak = 1e-9;
        for (int i = 0; i < n; i++)
        {
            dryPeak = Math.Max(dryPeak, Math.Abs(dry[i]));
            tailPeak = Math.Max(tailPeak, Math.Max(Math.Abs(tailLeft[i]), Math.Abs(tailRight[i])));
        }
        // Puts the tail's peak 8 dB below the dry peak.
        double reverb = Math.Pow(10.0, -0.4) * dryPeak / tailPeak;

        // Reflections are added before the tail is scaled by reverb, so 0.5 / reverb nets half the
        // listed strength: the first left tap adds the dry signal 749 samples later at 0.275.
        AddEarly(dry, tailLeft, EarlyLeft, 0.5 / reverb);
        AddEarly(dry, tailRight, EarlyRight, 0.5 / reverb);

        left = new double[n]; right = new double[n];
        for (int i = 0; i < n; i++)
        {
            left[i] = dry[i] + reverb * tailLeft[i];
            right[i] = dry[i] + reverb * tailRight[i];
        }
    }

    /// <summary>
    /// Parallel damped feedback delays summed, then allpass stages applied in series in place.
    /// </summary>
    private static double[] Reverb(double[] source, int spread, double rt60, double damp)
    {
        int n = source.Length;
        var wet = new double[n];
        foreach (int cl in Combs)
        {
            int length = (int)((cl + spread) * 1.15);
            // Feedback makes a signal fall 60 dB in rt60 seconds: the first comb at spread 0 is
            // 1283 samples long with feedback about 0.935.
            double feedback = Math.Pow(10.0, -3.0 * length / (rt60 * SampleRate));
            double[] line = new double[length];
            int at = 0;
            double store = 0.0;
            for (int i = 0; i < n; i++)
            {
                double output = line[at];
                // One-pole low-pass inside the loop; higher damp darkens each pass.
                store = output * (1.0 - damp) + store * damp;
                line[at] = source[i] + store * feedback;
                at = (at + 1) % length;
                wet[i] += output;
            }
        }
        foreach (int ap in Allpasses)
        {
            int length = ap + spread;
            double[] line = new double[length];
            int at = 0;
            for (int i = 0; i < n; i++)
            {
                double toLine = line[at];
                line[at] = wet[i] + toLine * 0.5;
                at = (at + 1) % length;
                wet[i] = toLine - wet[i];
            }
        }
        return wet;
    }

    private static void AddEarly(double[] dry, double[] side, double[,] taps, double scale)
    {
        for (int tap = 0; tap < taps.GetLength(0); tap++)
        {
            int offset = (int)(taps[tap, 0] * SampleRate);
            double strength = taps[tap, 1] * scale;
            for (int i = offset; i < dry.Length; i++)
                side[i] += dry[i - offset] * strength;
        }
    }

    /// <summary>
    /// High-pass y = x − previous x + 0.997 × previous y removes any constant offset before
    /// normalizing.
    /// </summary>
    private static void RemoveOffset(double[] buffer)
    {
        double previous = 0.0, filtered = 0.0, r = 0.997;
        for (int i = 0; i < buffer.Length; i++)
        {
            double x = buffer[i];
            filtered = x - previous + r * filtered;
            previous = x;
            buffer[i] = filtered;
        }
    }

    /// <summary>
    /// Mersenne Twister with a 624-word state, seeded through an array-key routine with a
    /// one-element key.
    /// </summary>
    private sealed class PythonRandom
    {
        private readonly uint[] _state = new uint[624];
        /// <summary>
        /// Init sets this to 624, so the first Next regenerates the whole state.
        /// </summary>
        private int _index = 624 + 1;

        internal PythonRandom(uint seed)
        {
            Init(19650218);
            var key = new[] { seed };
            int i = 1, j = 0;
            for (int k = Math.Max(624, key.Length); k > 0; k--)
            {
                _state[i] = (_state[i] ^ ((_state[i - 1] ^ (_state[i - 1] >> 30)) * 1664525u)) + key[j] + (uint)j;
                i++;
                j++;
                if (i >= 624) { _state[0] = _state[623]; i = 1; }
                if (j >= key.Length) j = 0;
            }
            for (int k = 623; k > 0; k--)
            {
                _state[i] = (_state[i] ^ ((_state[i - 1] ^ (_state[i - 1] >> 30)) * 1566083941u)) - (uint)i;
                i++;
                if (i >= 624) { _state[0] = _state[623]; i = 1; }
            }
            // Top bit set so the state cannot be all zero.
            _state[0] = 0x80000000;
        }

        private void Init(uint seed)
        {
            _state[0] = seed;
            for (int i = 1; i < 624; i++)
                _state[i] = 1812433253u * (_state[i - 1] ^ (_state[i - 1] >> 30)) + (uint)i;
            _index = 624;
        }

        private uint Next()
        {
            if (_index >= 624)
            {
                // Regenerates all 624 words in one pass once every stored word has been used.
                for (int i = 0; i < 624; i++)
                {
                    uint y = (_state[i] & 0x80000000u) | (_state[(i + 1) % 624] & 0x7fffffffu);
                    _state[i] = _state[(i + 397) % 624] ^ (y >> 1)
                        ^ ((y & 1u) != 0 ? 0x9908b0dfu : 0u);
                }
                _index = 0;
            }
            uint v = _state[_index++];
            v ^= v >> 11;
            v ^= (v << 7) & 0x9d2c5680u;
            v ^= (v << 15) & 0xefc60000u;
            v ^= v >> 18;
            return v;
        }

        internal double NextDouble()
        {
            // A 27-bit and a 26-bit draw form a 53-bit integer scaled into [0, 1), costing two
            // Next calls per double.
            uint a = Next() >> 5, b = Next() >> 6;
            return (a * 67108864.0 + b) * (1.0 / 9007199254740992.0);
        }
    }
}
