using System;

namespace Belnozo.Audio;

public static partial class SoundSmith
{
    /// <summary>A fixed resonance: white or pulsed input rung at hz with the given bandwidth,
    /// unit gain at the centre.</summary>
    sealed class Formant(double hz, double bandwidth)
    {
        readonly MonkeyBigFilter _filter = new();

        public double Next(double x) => _filter.Band(x, hz, bandwidth);
    }

    /// <summary>Noise through a fixed band: hz is its centre, width its bandwidth in hertz.</summary>
    sealed class NoiseBand(double hz, double width)
    {
        readonly Formant _band = new(hz, width);

        public double Next(double white) => _band.Next(white);
    }

    /// <summary>
    /// The venom gurgle: a wet, bubbling throat over a low rumble, the bubbles coming faster in
    /// the middle, and a last swallow as it dies away.
    /// </summary>
    static float[] SnakeGurgle(int seed)
    {
        const double seconds = 1.5;
        int n = (int)(44100 * seconds);
        var sound = new float[n];
        var noise = new Random(seed);
        var throat = new NoiseBand(520, 380);
        var wet = new NoiseBand(1400, 900);
        double drawn = 0, bubble = 0, bubbleHz = 0, bubbleAge = 1;
        for (int i = 0; i < n; i++)
        {
            double t = i / 44100.0, prog = t / seconds;
            double white = noise.NextDouble() * 2 - 1;
            // Bubbles pop at 8 per second at the ends and 22 in the middle.
            double rate = 8 + 14 * Math.Sin(Math.PI * prog);
            if (noise.NextDouble() < rate / 44100)
            {
                bubbleHz = 300 + 700 * noise.NextDouble();
                bubbleAge = 0;
                bubble = 0;
            }
            double pop = 0;
            if (bubbleAge < 0.05)
            {
                // Each bubble rises in pitch as it rings out, the way a real one does.
                bubble += Tau * bubbleHz * (1 + 6 * bubbleAge) / 44100;
                pop = Math.Sin(bubble) * Math.Exp(-bubbleAge / 0.012);
                bubbleAge += 1 / 44100.0;
            }
            drawn += Tau * (70 - 20 * prog) / 44100;
            double rumble = Math.Sin(drawn) * 0.35 * (0.6 + 0.4 * Math.Sin(Tau * 9 * t));
            double env = Math.Min(1, t / 0.06) * (prog < 0.8 ? 1 : Math.Exp(-(prog - 0.8) / 0.08));
            double swallowAt = t - 1.2;
            double swallow = swallowAt is < 0 or > 0.12 ? 0 : Math.Sin(Tau * (180 - 300 * swallowAt) * swallowAt) * Math.Sin(Math.PI * swallowAt / 0.12) * 0.5;
            sound[i] = (float)((throat.Next(white) * 1.6 + wet.Next(white) * 0.6 * Math.Abs(pop) + pop * 0.8 + rumble) * env + swallow);
        }
        Fade(sound, 441, 4410);
        Knee(sound, 1.5f);
        Normalise(sound, 0.85f);
        return sound;
    }

    /// <summary>
    /// The spit: a sharp wet burst of noise sweeping down, a short hiss trailing it.
    /// </summary>
    static float[] SnakeSpit(int seed)
    {
        const double seconds = 0.3;
        int n = (int)(44100 * seconds);
        var sound = new float[n];
        var noise = new Random(seed);
        var spray = new MonkeyBigFilter();
        var hiss = new NoiseBand(4200, 2500);
        for (int i = 0; i < n; i++)
        {
            double t = i / 44100.0;
            double white = noise.NextDouble() * 2 - 1;
            // The burst sweeps from 3.5 kHz down to 900 Hz over its first 80 ms.
            double hz = 900 + 2600 * Math.Exp(-t / 0.03);
            double burst = spray.Band(white, hz, hz * 0.6) * 3 * Math.Min(1, t / 0.003) * Math.Exp(-t / 0.04);
            double tail = hiss.Next(white) * 0.8 * Math.Exp(-t / 0.09);
            sound[i] = (float)(burst + tail);
        }
        Fade(sound, 24, 2205);
        Knee(sound, 1.4f);
        Normalise(sound, 0.85f);
        return sound;
    }
}
