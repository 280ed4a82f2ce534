using System;

namespace Belnozo.Audio;

public static partial class SoundSmith
{
    static SoundSmith()
    {
        // Whole, pairwise coprime cycle counts across each clip, so the slow movement meets
        // itself at the join and comes round only once a clip; the one-cycle part, the strongest
        // swell, keeps the level from matching itself anywhere inside the clip.
        RainSlowCycles = [1, 3, 5, 7];
        WindSlowCycles = [1, 2, 3, 5];

        // Each throat is a set of formants that move from shut to wide with the mouth, a chest
        // resonance under them, an optional nasal notch, and a last low-pass that is the body's
        // damping. The bigger the animal, the lower everything sits.
        MonkeyBigHowlerThroat = new MonkeyBigTract
        {
            Shut = [300, 800, 1600, 2600], Wide = [560, 1100, 2000, 3000],
            Width = [120, 160, 220, 300], Gain = [1, .7, .4, .2],
            Chest = .5, ChestHz = 180, NoseZero = .5, NoseZeroHz = 900, DampHz = 5000,
        };
        MonkeyBigHowlerScreamThroat = new MonkeyBigTract
        {
            Shut = [450, 1200, 2400, 3400], Wide = [800, 1500, 2800, 3800],
            Width = [160, 220, 300, 400], Gain = [1, .8, .5, .3],
            Chest = .2, ChestHz = 250, NoseZero = 0, NoseZeroHz = 0, DampHz = 7000,
        };
        MonkeyBigLongnoseThroat = new MonkeyBigTract
        {
            Shut = [400, 1000, 2200, 3200], Wide = [600, 1300, 2500, 3500],
            Width = [90, 120, 180, 260], Gain = [1, .8, .45, .25],
            Chest = .25, ChestHz = 220, NoseZero = .8, NoseZeroHz = 1400, DampHz = 6000,
        };
        MonkeyBigApeThroat = new MonkeyBigTract
        {
            Shut = [250, 700, 1500, 2400], Wide = [450, 950, 1800, 2700],
            Width = [110, 150, 210, 300], Gain = [1, .65, .35, .2],
            Chest = .7, ChestHz = 140, NoseZero = .3, NoseZeroHz = 750, DampHz = 4500,
        };
        MonkeyBigKingThroat = new MonkeyBigTract
        {
            Shut = [200, 550, 1250, 2100], Wide = [380, 800, 1550, 2400],
            Width = [100, 140, 200, 280], Gain = [1, .6, .3, .15],
            Chest = .9, ChestHz = 110, NoseZero = .3, NoseZeroHz = 650, DampHz = 4000,
        };

        // The gain that brings the A-weighting cascade to unity at 1 kHz: a second of 1 kHz sine
        // through the same stages, measured over its settled half.
        MonkeySmallANorm = new Lazy<double>(() =>
        {
            var y = new double[44100];
            for (int i = 0; i < y.Length; i++) y[i] = Math.Sin(Tau * 1000 * i / 44100.0);
            MonkeySmallFirstOrder(y, 20.6, highPass: true);
            MonkeySmallFirstOrder(y, 20.6, highPass: true);
            MonkeySmallFirstOrder(y, 107.7, highPass: true);
            MonkeySmallFirstOrder(y, 737.9, highPass: true);
            MonkeySmallFirstOrder(y, 12194, highPass: false);
            MonkeySmallFirstOrder(y, 12194, highPass: false);
            double sum = 0;
            for (int i = y.Length / 2; i < y.Length; i++) sum += y[i] * y[i];
            double rms = Math.Sqrt(sum / (y.Length - y.Length / 2));
            return Math.Sqrt(0.5) / rms;
        });
    }

    /// <summary>
    /// One big monkey's throat: formants (centre with the mouth shut and wide, bandwidth, gain),
    /// the chest resonance, the nasal notch and the body's damping.
    /// </summary>
    sealed class MonkeyBigTract
    {
        public double[] Shut = [];
        public double[] Wide = [];
        public double[] Width = [];
        public double[] Gain = [];
        public double Chest;
        public double ChestHz;
        public double NoseZero;
        public double NoseZeroHz;
        public double DampHz;
    }

    /// <summary>
    /// One call through a throat. Lanes are flat (time, value) pairs read by MonkeyBigLane; a lane
    /// left out holds its default all through.
    /// </summary>
    sealed class MonkeyBigCall
    {
        public double Seconds;
        public double[] Pitch = [0, 120];
        public double[] Loud = [0, 1];
        public double[] Open = [0, .5];
        public double[] Breath = [0, 0];
        public double[] Chaos = [0, 0];
        public double[] Sub = [0, 0];
        public double[] Flutter = [0, 0];
        public double[] FlutterHz = [0, 0];
        public double[] Voicing = [0, 1];
        public double Jitter = .01;
        public double Shimmer = .04;
        public double Tilt = 1.2;
        public double Bright = .3;
        public double VibratoHz;
        public double Vibrato;
        public double Third;
        public double MaxHz = 7500;
    }

    /// <summary>
    /// A state-variable filter whose corner may move every sample: band-pass, low-pass and notch
    /// from the same two integrators.
    /// </summary>
    sealed class MonkeyBigFilter
    {
        double _ic1, _ic2;

        (double Low, double Band) Step(double x, double hz, double q)
        {
            double g = Math.Tan(Math.PI * Math.Clamp(hz, 10, 44100 * 0.49) / 44100);
            double k = 1 / Math.Max(1e-3, q);
            double a1 = 1 / (1 + g * (g + k)), a2 = g * a1, a3 = g * a2;
            double v3 = x - _ic2;
            double v1 = a1 * _ic1 + a2 * v3;
            double v2 = _ic2 + a2 * _ic1 + a3 * v3;
            _ic1 = 2 * v1 - _ic1;
            _ic2 = 2 * v2 - _ic2;
            return (v2, v1 * k);
        }

        /// <summary>Band-pass with unit gain at its centre; width is the bandwidth in hertz.</summary>
        public double Band(double x, double hz, double width) => Step(x, hz, hz / Math.Max(1, width)).Band;

        public double Low(double x, double hz, double q) => Step(x, hz, q).Low;

        public double High(double x, double hz, double q)
        {
            var (low, band) = Step(x, hz, q);
            return x - low - band;
        }

        /// <summary>Takes depth (0 to 1) of the band round hz out of the signal.</summary>
        public double Notch(double x, double hz, double width, double depth) =>
            x - depth * Step(x, hz, hz / Math.Max(1, width)).Band;
    }

    /// <summary>
    /// One small monkey's syllable: when and how long, its pitch contour, the harmonic source and
    /// its breath, roughness and trill, up to three formants, and an onset click. A Noise syllable
    /// has no voice: it is band-passed noise sliding from BreathHz to BreathHzEnd.
    /// </summary>
    sealed class MonkeySmallSyl
    {
        public double At, Len, Gain = 1;
        public double Attack = 0.005, Release = 0.3, Decay;
        public double F0, F0End, F0Peak, PeakAt;
        public double Tilt = 1.2, Ceiling = 10000;
        public double Breath, BreathHz, BreathHzEnd;
        public double Rough, Grit, Jitter;
        public double F1, F1End, F2, F2End, F3, Bw = 1, Dry;
        public double Click, ClickHz, ClickLen = 0.005;
        public double TrillHz, TrillHzEnd, TrillFm, TrillAm;
        public bool Noise;
        public double NoiseBw = 1000;
    }

    /// <summary>Smoothstep over 0 to 1, clamped at both ends.</summary>
    static double MonkeySmallEase(double x)
    {
        x = Math.Clamp(x, 0, 1);
        return x * x * (3 - 2 * x);
    }

    /// <summary>
    /// Adds one syllable into y at its own time; samples past the end are dropped. Every random
    /// draw comes from rng, in sample order, so the same rng state gives the same syllable.
    /// </summary>
    static void MonkeySmallSing(float[] y, Random rng, MonkeySmallSyl s)
    {
        int start = (int)(44100 * s.At), n = (int)(44100 * s.Len);
        if (n <= 0) return;
        var formants = new[] { new MonkeyBigFilter(), new MonkeyBigFilter(), new MonkeyBigFilter() };
        var breathBand = new MonkeyBigFilter();
        var weights = new double[81];
        int harmonics = 1;
        double f0End = s.F0End > 0 ? s.F0End : s.F0;
        double breathHz = s.BreathHz > 0 ? s.BreathHz : 3000;
        double breathEnd = s.BreathHzEnd > 0 ? s.BreathHzEnd : breathHz;
        double trillEnd = s.TrillHzEnd > 0 ? s.TrillHzEnd : s.TrillHz;
        double f1End = s.F1End > 0 ? s.F1End : s.F1, f2End = s.F2End > 0 ? s.F2End : s.F2;
        double phase = rng.NextDouble(), trillPhase = 0, jitter = 0, rough = 1;
        double jitterT = 1 - Math.Exp(-Tau * 30 / 44100);
        double release = Math.Clamp(s.Release, 0.01, 1);
        for (int j = 0; j < n; j++)
        {
            int at = start + j;
            if (at >= y.Length) break;
            double t = j / 44100.0, u = j / (double)n;

            // Attack in seconds, release as the closing share of the syllable, and an optional
            // exponential decay over the whole of it.
            double env = Math.Min(1, t / Math.Max(1e-4, s.Attack));
            if (u > 1 - release) env *= MonkeySmallEase((1 - u) / release);
            if (s.Decay > 0) env *= Math.Exp(-s.Decay * t);

            double trillHz = s.TrillHz + (trillEnd - s.TrillHz) * u;
            trillPhase += trillHz / 44100;
            double trill = s.TrillHz > 0 ? Math.Sin(Tau * trillPhase) : 0;
            env *= 1 - s.TrillAm * (0.5 + 0.5 * trill);

            double white = rng.NextDouble() * 2 - 1;
            double bh = breathHz + (breathEnd - breathHz) * u;
            double src;
            if (s.Noise)
                src = breathBand.Band(white, bh, s.NoiseBw) * 3;
            else
            {
                // The pitch runs F0 to F0End, or up to F0Peak at PeakAt and down from there.
                double f0 = s.F0Peak > 0
                    ? u < s.PeakAt
                        ? s.F0 + (s.F0Peak - s.F0) * MonkeySmallEase(u / Math.Max(1e-6, s.PeakAt))
                        : s.F0Peak + (f0End - s.F0Peak) * MonkeySmallEase((u - s.PeakAt) / Math.Max(1e-6, 1 - s.PeakAt))
                    : s.F0 + (f0End - s.F0) * u;
                jitter += (rng.NextDouble() * 2 - 1 - jitter) * jitterT;
                f0 *= (1 + s.TrillFm * trill) * (1 + 3 * s.Jitter * jitter);
                f0 = Math.Max(20, f0);
                phase += f0 / 44100;
                // Each new glottal cycle draws its own strength, which is the roughness.
                if (phase >= 1) { phase -= 1; rough = 1 - s.Rough * rng.NextDouble(); }
                if ((j & 31) == 0)
                {
                    harmonics = Math.Clamp((int)(s.Ceiling / f0), 1, 80);
                    double energy = 0;
                    for (int k = 1; k <= harmonics; k++) { weights[k] = Math.Pow(k, -s.Tilt); energy += weights[k] * weights[k]; }
                    double norm = 1 / Math.Sqrt(energy);
                    for (int k = 1; k <= harmonics; k++) weights[k] *= norm;
                }
                double voice = 0;
                for (int k = 1; k <= harmonics; k++) voice += weights[k] * Math.Sin(Tau * k * phase);
                src = voice * rough * (1 + s.Grit * white);
                src += s.Breath * breathBand.Band(white, bh, bh * 0.8) * 2;
            }

            double sound = src;
            if (s.F1 > 0)
            {
                double f1 = s.F1 + (f1End - s.F1) * u, f2 = s.F2 + (f2End - s.F2) * u;
                double shaped = formants[0].Band(src, f1, s.Bw * (60 + 0.08 * f1));
                if (s.F2 > 0) shaped += 0.7 * formants[1].Band(src, f2, s.Bw * (60 + 0.08 * f2));
                if (s.F3 > 0) shaped += 0.4 * formants[2].Band(src, s.F3, s.Bw * (60 + 0.08 * s.F3));
                sound = s.Dry * src + (1 - s.Dry) * shaped * 2;
            }
            if (s.Click > 0 && t < s.ClickLen)
            {
                double hz = s.ClickHz > 0 ? s.ClickHz : 3000;
                sound += s.Click * Math.Sin(Tau * hz * t) * (1 - t / s.ClickLen) * (0.7 + 0.3 * white);
            }
            if (at >= 0) y[at] += (float)(sound * env * s.Gain);
        }
    }

    /// <summary>
    /// The forest round the call: a short run of early reflections and a tail that dies away over
    /// about seconds, dulled as the leaves dull it, mixed in at amount.
    /// </summary>
    static void MonkeySmallCanopy(float[] buffer, double amount, double seconds)
    {
        if (amount <= 0) return;
        var wet = new double[buffer.Length];
        ReadOnlySpan<double> delays = [0.0297, 0.0371, 0.0411, 0.0437];
        foreach (double delay in delays)
        {
            int d = Math.Max(1, (int)(44100 * delay));
            // Feedback set so each comb falls 60 dB in the given time.
            double feedback = Math.Pow(10, -3 * delay / Math.Max(0.05, seconds));
            double low = 0, dull = 1 - Math.Exp(-Tau * 3500 / 44100);
            var comb = new double[buffer.Length];
            for (int i = 0; i < buffer.Length; i++)
            {
                double back = i >= d ? comb[i - d] : 0;
                low += (back - low) * dull;
                comb[i] = buffer[i] + feedback * low;
                wet[i] += comb[i] - buffer[i];
            }
        }
        for (int i = 0; i < buffer.Length; i++) buffer[i] += (float)(wet[i] * amount / delays.Length);
    }

    /// <summary>
    /// Sets the A-weighted level of the whole sound to db (RMS against full scale), but never lets
    /// its peak pass maxPeak.
    /// </summary>
    static void MonkeySmallLoudness(float[] sound, double db, float maxPeak)
    {
        var y = new double[sound.Length];
        for (int i = 0; i < y.Length; i++) y[i] = sound[i];
        MonkeySmallAWeight(y);
        double sum = 0, peak = 0;
        foreach (double v in y) sum += v * v;
        foreach (float v in sound) peak = Math.Max(peak, Math.Abs(v));
        if (sum <= 0 || peak <= 0) return;
        double rms = Math.Sqrt(sum / y.Length);
        double gain = Math.Min(Math.Pow(10, db / 20) / rms, maxPeak / peak);
        for (int i = 0; i < sound.Length; i++) sound[i] = (float)(sound[i] * gain);
    }

    /// <summary>
    /// Shapes a mixed call: the high-pass and low-pass (a lowPassHz of 0 leaves the top at 14 kHz),
    /// the canopy, the fades, the knee, and last the loudness.
    /// </summary>
    static void MonkeySmallFinish(float[] y, double highPassHz, double lowPassHz, double canopy, float drive, double loudnessDb, float maxPeak)
    {
        var hp = new MonkeyBigFilter();
        var lp = new MonkeyBigFilter();
        double top = lowPassHz > 0 ? lowPassHz : 14000;
        for (int i = 0; i < y.Length; i++) y[i] = (float)lp.Low(hp.High(y[i], highPassHz, 0.7071), top, 0.7071);
        MonkeySmallCanopy(y, canopy, 1.2);
        Fade(y, 44, (int)(44100 * 0.03));
        Knee(y, drive);
        MonkeySmallLoudness(y, loudnessDb, maxPeak);
    }
}
