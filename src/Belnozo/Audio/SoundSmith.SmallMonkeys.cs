/*
 * Builds short monkey cries for four species as float sample buffers, counted at 44100 samples per
 * second. Each species method fills a list of MonkeySmallSyl syllables, each with an onset, a
 * length, a pitch contour, gains, and noise, click, trill and formant settings. Timing and level
 * jitter come from a Random(seed), so the same seed and variant rebuild the same call, and variant
 * picks among a few fixed shapes. MonkeySmallCall sizes the buffer and passes each syllable to
 * MonkeySmallSing in list order, then hands the buffer to MonkeySmallFinish. MonkeySmallAWeight
 * and MonkeySmallFirstOrder form a separate filter chain that works in place on double arrays.
 */
using System;
using System.Collections.Generic;

namespace Belnozo.Audio;

public static partial class SoundSmith
{
    /// <summary>
    /// Filters y in place; the caller's array is overwritten and nothing is returned.
    /// </summary>
    private static void MonkeySmallAWeight(double[] y)
    {
        // A-weighting approximated by cascaded first-order high and low passes, then normalised.
        MonkeySmallFirstOrder(y, 20.6, highPass: true);
        MonkeySmallFirstOrder(y, 20.6, highPass: true);
        MonkeySmallFirstOrder(y, 107.7, highPass: true);
        MonkeySmallFirstOrder(y, 737.9, highPass: true);
        MonkeySmallFirstOrder(y, 12194, highPass: false);
        MonkeySmallFirstOrder(y, 12194, highPass: false);
        // The chain is linear, so scaling by MonkeySmallANorm.Value after all six stages gives the
        // same result as scaling before them.
        double k = MonkeySmallANorm.Value;
        for (int i = 0; i < y.Length; i++) y[i] *= k;
    }
    /// <summary>
    /// First-order low- or high-pass made by the bilinear transform with a prewarped cutoff. It
    /// works in place, so the samples in y are taken to be at 44100 Hz whatever rate the caller
    /// actually used.
    /// </summary>
    private static void MonkeySmallFirstOrder(double[] y, double hz, bool highPass)
    {
        const double fs = 44100.0;
        double k = 2.0 * fs;
        // Prewarping places the digital -3 dB point at hz. For hz = 1000: tan(pi·1000/44100) ≈
        // 0.0714, so w ≈ 88200 × 0.0714 ≈ 6294.
        double w = k * System.Math.Tan(System.Math.PI * hz / fs);
        // For the analog forms H(s) = s/(s+w) and w/(s+w) with s = k(1−z⁻¹)/(1+z⁻¹), the
        // denominator becomes a + b·z⁻¹. The output is divided by a, and b feeds back the previous
        // output.
        double a = k + w, b = w - k;
        // The filter state starts at zero on every call, so each pass treats the signal as silent
        // before sample 0. An empty array skips the loop and stays unchanged.
        double pIn = 0, pOut = 0;
        for (int n = 0; n < y.Length; n++)
        {
            // High-pass: v = (k(x − x₋₁) − b·v₋₁)/a. Low-pass: v = (w(x + x₋₁) − b·v₋₁)/a. Both
            // read pIn and pOut before they are updated.
            double x = y[n], v = highPass ? (k * (x - pIn) - b * pOut) / a : (w * (x + pIn) - b * pOut) / a;
            // The raw input x is kept in pIn before y[n] is overwritten; storing the filtered
            // value there would feed output back in as input.
            pIn = x; pOut = v; y[n] = v;
        }
    }
    /// <summary>
    /// Assembles one call from a syllable list. The other parameters are passed straight through to
    /// MonkeySmallFinish, together with MonkeySmallMaxPeak.
    /// </summary>
    private static float[] MonkeySmallCall(int seed, List<MonkeySmallSyl> syllables, double highPassHz, double canopy, float drive, double loudnessDb, double lowPassHz = 0)
    {
        double span = 0;
        // span is the latest syllable end. It starts at 0, so an empty list, or syllables that end
        // before time 0, still give a 0.09 s buffer.
        foreach (MonkeySmallSyl n in syllables) span = Math.Max(span, n.At + n.Len);
        // Adds 90 ms after the last syllable end and truncates. For span 0.5 s: 44100 × 0.59 =
        // 26019 samples.
        float[] y = new float[(int)(44100.0 * (span + 0.09))];
        // Seeded from seed XOR a nonzero constant, so this stream never uses the same seed as the
        // Random(seed) the species methods create.
        var rng = new Random(seed ^ 0x3C1);
        // All syllables share this rng and are sung in list order. Reordering the list changes
        // which random draws each syllable gets.
        foreach (MonkeySmallSyl syl in syllables) MonkeySmallSing(y, rng, syl);
        MonkeySmallFinish(y, highPassHz, lowPassHz, canopy, drive, loudnessDb, MonkeySmallMaxPeak);
        return y;
    }
    /// <summary>
    /// Uniform value in [lo, hi), using one draw from rng. For example, (0.92, 1.08) scales a
    /// spacing by up to ±8%.
    /// </summary>
    private static double MonkeySmallSpread(Random rng, double lo, double hi) => lo + (hi - lo) * rng.NextDouble();

    // --- Tamarin (Saguinus) ---

    // The fear scream: a run of short chirps, then a longer rough trilled cry
    private static float[] MonkeySmallTamarinCry(int seed, int variant)
    {
        // Draws happen in a fixed order: each chirp's Len, then its spacing. The same seed and
        // variant therefore give the same timing.
        var rng = new Random(seed);
        // Variant 1 gives three higher chirps with tighter spacing and a short final cry. Variant
        // 2 gives one lower chirp and a long cry. Any other value gives two chirps at base pitch.
        double shift = variant == 1 ? 1.08 : variant == 2 ? 0.94 : 1.0;
        int reps = variant == 1 ? 3 : variant == 2 ? 1 : 2;
        double gap = variant == 1 ? 0.085 : 0.105;      
        double triumphLen = variant == 1 ? 0.2 : variant == 2 ? 0.32 : 0.27;
        var syls = new List<MonkeySmallSyl>();
        double at = 0.004;
        // Chirp gains rise 0.62, 0.72, 0.82. The shortest spacing is 0.085 × 0.92 ≈ 78 ms, longer
        // than the longest chirp (66 ms), so chirps never overlap.
        for (int i = 0; i < reps; i++)
        {
            syls.Add(new MonkeySmallSyl { At = at, Len = MonkeySmallSpread(rng, 0.055, 0.066),
                F0 = 2500 * shift, F0Peak = 3400 * shift, F0End = 1900 * shift, PeakAt = 0.22, Gain = 0.62 + 0.1 * i, Tilt = 1.7, Ceiling = 11000,
                Breath = 0.12, Release = 0.45, Click = 0.5,
                ClickHz = 6500, ClickLen = 0.008 });
            // After the loop, at sits one spacing past the last chirp's onset, and that is where
            // the trilled cry starts. In the default variant that is about 0.004 + 2 × 0.105 ≈
            // 0.214 s.
            at += gap * MonkeySmallSpread(rng, 0.92, 1.08);
        }
        syls.Add(new MonkeySmallSyl { At = at, Len = triumphLen,
            F0 = 1450 * shift, F0Peak = 1750 * shift, F0End = 1250 * shift, PeakAt = 0.30, Gain = 1.0, Tilt = 1.1, Ceiling = 10000,
            Breath = 0.55, BreathHz = 3600, Rough = 0.8, Grit = 0.55, Jitter = 0.030, TrillHz = 38, TrillAm = 0.45,
            Attack = 0.012, Release = 0.40, Click = 0.35, ClickHz = 4200 });
        // Arguments: high-pass 300 Hz, canopy 0.18, drive 1.5, loudness −11.5 dB.
        return MonkeySmallCall(seed, syls, 300, 0.18, 1.5f, -11.5);
    }

    // A rising run of short notes ending in a longer smooth call
    private static float[] MonkeySmallTamarinLeap(int seed, int variant)
    {
        var rng = new Random(seed);
        // Variant 0 gives 7 notes at base pitch; any other value gives 5 notes raised by 7%.
        double shift = variant == 0 ? 1.0 : 1.07;
        int notes = variant == 0 ? 7 : 5;
        var syls = new List<MonkeySmallSyl>();
        double at = 0.004;
        for (int n = 0; n < notes; n++)
        {
            // t runs from 0 on the first note to 1 on the last. notes is at least 5, so notes − 1
            // is never zero.
            double t = n / (double)(notes - 1);
            // Pitch grows geometrically from 1900 Hz to 1900 × 1.8421 ≈ 3500 Hz (times shift).
            // Each note sweeps from 0.86 to 1.22 of its pitch, so the first note goes from 1634 to
            // 2318 Hz.
            double pitch = 1900 * shift * Math.Pow(1.8421052631578947, t);
            // Length shrinks from 70 to 50 ms and gain grows from 0.42 to 0.80 across the run.
            syls.Add(new MonkeySmallSyl { At = at, Len = 0.05 + 0.02 * (1 - t),
                F0 = pitch * 0.86, F0End = pitch * 1.22,
                Gain = 0.42 + 0.38 * t, Tilt = 1.6, Ceiling = 11000,
                Breath = 0.10, Release = 0.40, Click = 0.30, ClickHz = 6000, ClickLen = 0.006 });
            // Spacing tightens from 110 ms to 62 ms. On the last note the smallest spacing, 0.062
            // × 0.93 ≈ 58 ms, still exceeds its 50 ms length.
            at += (0.110 - 0.048 * t) * MonkeySmallSpread(rng, 0.93, 1.07);
        }
        // The closing call starts one spacing after the last note, rising 3200→4300 Hz and
        // settling at 2900 Hz (times shift).
        syls.Add(new MonkeySmallSyl { At = at, Len = variant == 0 ? 0.20 : 0.24,
            F0 = 3200 * shift, F0Peak = 4300 * shift, F0End = 2900 * shift, PeakAt = 0.35, Gain = 1.0, Tilt = 1.4, Ceiling = 11000,
            Breath = 0.18, Rough = 0.20, Jitter = 0.016, Attack = 0.010, Release = 0.5 });
        return MonkeySmallCall(seed, syls, 300, 0.20, 1.4f, MonkeySmallBigDb);
    }

    // The 'ow!' chirp: one clean hit (no trill), higher than the cry
    private static float[] MonkeySmallTamarinHurt(int seed, int variant)
    {
        var rng = new Random(seed);
        // Variant 1 gives a pair of short 0.10 s hits raised 6%. Variant 2 gives one 0.26 s hit
        // lowered 5% that ends lower, at 2000 Hz. Anything else gives one 0.21 s hit.
        double shift = variant == 1 ? 1.06 : variant == 2 ? 0.95 : 1.0;
        double len = variant == 1 ? 0.10 : variant == 2 ? 0.26 : 0.21;
        var syls = new List<MonkeySmallSyl>();
        double at = 0.004;
        int reps = variant == 1 ? 2 : 1; // pain can come as a pair
        for (int r = 0; r < reps; r++)
        {
            syls.Add(new MonkeySmallSyl { At = at, Len = len, F0 = 3500 * shift, F0Peak = 4200 * shift,
                F0End = (variant == 2 ? 2000 : 2500) * shift, PeakAt = 0.16, Gain = r == 0 ? 1.0 : 0.85, Tilt = 1.4, Ceiling = 11500,
                Breath = 0.20, Rough = 0.25, Grit = 0.20, Jitter = 0.025, Click = 0.55, ClickHz = 6800, ClickLen = 0.007, Release = 0.5 });
            // The next hit starts after this one ends plus a 25–35 ms gap. On the last pass the
            // draw still happens, but the new at is not used.
            at += len + MonkeySmallSpread(rng, 0.025, 0.035);
        }
        return MonkeySmallCall(seed, syls, 300, 0.16, 1.5f, -11.5);
    }

    // A dying tamarin: a weakening cry, fading chucks, then a soft exhalation
    private static float[] MonkeySmallTamarinDie(int seed, int variant)
    {
        var rng = new Random(seed);
        var syls = new List<MonkeySmallSyl>();
        // Variant 0 gives a long 0.52 s cry falling to 1500 Hz with light trill. Other variants
        // give a shorter 0.30 s cry ending at 2200 Hz with no amplitude trill and a quick release.
        syls.Add(new MonkeySmallSyl { At = 0.004, Len = variant == 0 ? 0.52 : 0.30,
            F0 = 2600, F0Peak = 2800, F0End = variant == 0 ? 1500 : 2200, PeakAt = 0.15, Gain = 1.0, Tilt = 1.5, Ceiling = 10000,
            Breath = 0.20, Rough = 0.25, Grit = 0.15, Jitter = 0.020, TrillHz = 9, TrillFm = 0.035, TrillAm = variant == 0 ? 0.15 : 0.0,
            Attack = 0.02, Release = variant == 0 ? 0.45 : 0.10 });
        // Only variant 1 adds a second trilled cry. It starts at 0.294 s, 10 ms before the first
        // cry ends at 0.304 s, so the two overlap.
        if (variant == 1)
        {
            syls.Add(new MonkeySmallSyl { At = 0.294, Len = 0.34, F0 = 2250, F0End = 1600, Gain = 0.8, Tilt = 1.5, Ceiling = 10000,
                Breath = 0.22, Rough = 0.20, Grit = 0.15, Jitter = 0.020, TrillHz = 26, TrillHzEnd = 12, TrillFm = 0.08, TrillAm = 0.35,
                Attack = 0.012, Release = 0.5 });
        }
        // Chucks start 60 ms after the last syllable so far ends: 0.584 s for variant 0, 0.694 s
        // for variant 1.
        double t1 = syls[syls.Count - 1].At + syls[syls.Count - 1].Len + 0.06;
        int chuck = variant == 0 ? 3 : 1;
        double end = t1;
        for (int h = 0; h < chuck; h++)
        {
            // For h = 0, 1, 2: pitch scales 1, 0.88, 0.7744; length is 70, 62, 54 ms; gain is 0.5,
            // 0.325, 0.211.
            double pitchScale = Math.Pow(0.88, h);
            double chLen = 0.07 - 0.008 * h;
            syls.Add(new MonkeySmallSyl { At = t1, Len = chLen,
                F0 = 1900 * pitchScale, F0End = 1350 * pitchScale, Gain = 0.5 * Math.Pow(0.65, h), Tilt = 1.6, Ceiling = 9000,
                Breath = 0.30, Rough = 0.3, Release = 0.5 });
            // end records where the latest chuck finishes. It is set before t1 advances, so after
            // the loop it marks the last chuck's end.
            end = t1 + chLen;
            // Spacing is 110–150 ms plus 25 ms per step. That always exceeds the chuck lengths, so
            // chucks never overlap.
            t1 += MonkeySmallSpread(rng, 0.110, 0.150) + 0.025 * h;
        }
        // The noise exhalation starts 20 ms before the last chuck ends and overlaps it. Its band
        // centre slides from 1700 to 1100 Hz.
        syls.Add(new MonkeySmallSyl { At = end - 0.02, Len = 0.16, Noise = true, BreathHz = 1700, BreathHzEnd = 1100, NoiseBw = 1600, Gain = 0.12, Attack = 0.03, Release = 0.7 });
        return MonkeySmallCall(seed, syls, 300, 0.20, 1.3f, MonkeySmallDieDb);
    }

    // --- Squirrel Monkey (Saimiri): chucks and nasal peeps ---

    private static float[] MonkeySmallSquirrelCry(int seed, int variant)
    {
        var rng = new Random(seed);
        // Variant 1 gives 1 chuck and 8 peeps, 5% lower. Variant 2 gives 3 chucks and 4 peeps, 6%
        // higher. Any other value gives 2 chucks and 6 peeps.
        int chucks = variant == 1 ? 1 : variant == 2 ? 3 : 2;
        int peeps = variant == 1 ? 8 : variant == 2 ? 4 : 6;
        double pitch = variant == 1 ? 0.95 : variant == 2 ? 1.06 : 1.0;
        var syls = new List<MonkeySmallSyl>();
        double at = 0.004;
        for (int i = 0; i < chucks; i++)
        {
            syls.Add(MonkeySmallChuck(rng, at, 0.62, pitch));
            at += MonkeySmallSpread(rng, 0.085, 0.095);
        }
        // An extra 20 ms separates the last chuck slot from the first peep.
        at += 0.02;
        for (int k = 0; k < peeps; k++) // nasal peeps
        {
            // Variant 2 peeps rise from 1000 to 1300 Hz; the others fall from 1150 to 950 Hz.
            // Dividing by the double from Math.Max avoids integer truncation and division by zero
            // with one peep. For 6 peeps at k = 2: 1150 − 400/5 = 1070 Hz.
            double mean = variant == 2
                ? 1000 + 300 * k / Math.Max(1.0, peeps - 1)
                : 1150 - 200 * k / Math.Max(1.0, peeps - 1);
            // Two draws per peep, first Len and then the Gain jitter, because initializers run in
            // written order. After the first peep, gain is scaled by 0.95.
            syls.Add(new MonkeySmallSyl { At = at, Len = MonkeySmallSpread(rng, 0.040, 0.050),
                F0 = mean * pitch * 1.06, F0End = mean * pitch * 0.92, Gain = MonkeySmallSpread(rng, 0.78, 1.0) * (k == 0 ? 1.0 : 0.95), Tilt = 1.0, Ceiling = 9000,
                Breath = 0.45, BreathHz = 2800, Rough = 0.7, Grit = 0.5, Jitter = 0.030, Attack = 0.004, Release = 0.5,
                Click = 0.35, ClickHz = 3000, ClickLen = 0.005,
                F1 = 1700, F2 = 3000, F3 = 4500, Dry = 0.35, Bw = 1.6 });
            // Peep spacing is 62.5 ms ±10%. The minimum, 56 ms, is longer than the longest peep
            // (50 ms).
            at += 0.0625 * MonkeySmallSpread(rng, 0.90, 1.10);
        }
        return MonkeySmallCall(seed, syls, 300, 0.18, 1.6f, -11.5);
    }

    // A single short squirrel chuck with a click onset
    private static MonkeySmallSyl MonkeySmallChuck(Random rng, double at, double gain, double pitch = 1)
    {
        // Uses one rng draw, for its length (42–52 ms). It sweeps from 2050 to 1500 Hz, both
        // scaled by pitch, so pitch 0.82 gives 1681→1230 Hz.
        return new MonkeySmallSyl { At=at, Len=MonkeySmallSpread(rng,0.042,0.052),
            F0=2050*pitch, F0End=1500*pitch, Gain=gain, Tilt=1.2, Ceiling=10000,
            Breath=0.2, Rough=0.15, Release=0.55, Click=0.7, ClickHz=3600, ClickLen=0.006,
            F1=2200, F2=3600, Dry=0.6, Bw=2.0 };
    }
    private static float[] MonkeySmallSquirrelLeap(int seed, int variant)
    {
        var rng = new Random(seed);
        // Variant 0 gives 6 chucks; other variants give 5.
        int chucks = variant == 0 ? 6 : 5;
        var syls = new List<MonkeySmallSyl>();
        double at = 0.004;
        for (int i = 0; i < chucks; i++) // chucks speed up, grow louder and rise in pitch
        {
            // end goes from 0 to 1 across the run. Gain climbs 0.45→0.80 and the pitch factor
            // 0.92→1.12.
            double end = i / (double)(chucks - 1);
            syls.Add(MonkeySmallChuck(rng, at, 0.45 + 0.35 * end, 0.92 + 0.2 * end));
            // Spacing shrinks from 100 to 55 ms. The smallest, 0.055 × 0.92 ≈ 50.6 ms, can be
            // shorter than a 52 ms chuck, so the last chucks may overlap by about a millisecond.
            at += (0.100 - 0.045 * end) * MonkeySmallSpread(rng, 0.92, 1.08);
        }
        // The final call starts 10 ms after the slot where another chuck would have gone.
        syls.Add(new MonkeySmallSyl { At = at + 0.010, Len = variant == 0 ? 0.34 : 0.28,
            F0 = 2350, F0Peak = 2850, F0End = variant == 0 ? 2000 : 2500, PeakAt = 0.30, Gain = 1.0, Tilt = 1.05, Ceiling = 11000,
            Breath = 0.42, BreathHz = 4200, Rough = 0.55, Grit = 0.45, Jitter = 0.030, Attack = 0.010, Release = 0.4,
            Click = 0.40, ClickHz = 4000, F1 = 2700, F2 = 4300, Dry = 0.55, Bw = 2.2 });
        return MonkeySmallCall(seed, syls, 300, 0.20, 1.5f, MonkeySmallBigDb);
    }
    // The squirrel 'huh!': a short breath, then a rough guttural
    private static float[] MonkeySmallSquirrelHurt(int seed, int variant)
    {
        var rng = new Random(seed);
        var syls = new List<MonkeySmallSyl>();
        // The breath covers 0.004–0.039 s, so the first huh at 0.022 s starts under it.
        syls.Add(new MonkeySmallSyl { At = 0.004, Len = 0.035, Noise = true, BreathHz = 4200, NoiseBw = 5000, Gain = 0.5, Attack = 0.002, Release = 0.7 }); // pre-breath before the guttural
        int huhs = variant == 1 ? 2 : 1;
        double at = 0.022;
        for (int i = 0; i < huhs; i++)
        {
            // Length and pitch depend only on variant, so each huh in a run is identical except
            // for gain. Variant 1 gives two 0.10 s huhs, variant 2 one 0.28 s huh at 0.9 pitch,
            // and any other value one 0.20 s huh.
            double len = variant == 1 ? 0.10 : variant == 2 ? 0.28 : 0.20;
            double pit = variant == 2 ? 0.9 : 1.0;
            syls.Add(new MonkeySmallSyl { At = at, Len = len, F0 = 2200 * pit, F0Peak = 2600 * pit, F0End = 1600 * pit, PeakAt = 0.2, Gain = i == 0 ? 1.0 : 0.85, Tilt = 1.05, Ceiling = 11000,
                Breath = 0.45, BreathHz = 4000, Rough = 0.65, Grit = 0.55, Jitter = 0.035, Release = 0.45,
                F1 = 2600, F2 = 4200, Dry = 0.6, Bw = 2.2 });
            // The next huh starts after this one ends plus a 20–30 ms gap.
            at += len + MonkeySmallSpread(rng, 0.020, 0.030);
        }
        return MonkeySmallCall(seed, syls, 300, 0.16, 1.6f, -11.5);
    }
    // The dying squirrel monkey: a held high cry, an optional chuck, a falling cry, then a low trilled whisper
    private static float[] MonkeySmallSquirrelDie(int seed, int variant)
    {
        var rng = new Random(seed);
        var syls = new List<MonkeySmallSyl>();
        // The held cry spans 0.004–0.404 s and only peaks briefly, at 12% of its length.
        syls.Add(new MonkeySmallSyl { At = 0.004, Len = 0.40,
            F0 = 3000, F0Peak = 3150, F0End = 2100, PeakAt = 0.12, Gain = 1.0, Tilt = 1.6, Ceiling = 10000,
            Breath = 0.15, Rough = 0.1, Jitter = 0.015, TrillHz = 8, TrillFm = 0.02, Attack = 0.020, Release = 0.4 });
        // Starting at 0.46 s leaves about 56 ms of quiet after the held cry. rng is drawn from
        // only when variant 1 adds a chuck.
        double at = 0.46;
        if (variant == 1)
        {
            syls.Add(MonkeySmallChuck(rng, at, 0.45, 0.82));
            // The chuck pushes the falling cry 90 ms later.
            at += 0.09;
        }
        syls.Add(new MonkeySmallSyl { At = at, Len = 0.22, F0 = 2400, F0End = 1700,
            Gain = 0.55, Tilt = 1.5, Ceiling = 9000,
            Breath = 0.30, Rough = 0.3, Grit = 0.2, Jitter = 0.025, TrillHz = 7, TrillFm = 0.03,
            Attack = 0.015, Release = 0.5 });
        // The low whisper starts 40 ms after the 0.22 s falling cry ends.
        at += 0.26;
        // The note runs from 480 down to 380 Hz with deep amplitude trill (0.85). This call's
        // high-pass is 200 Hz, lower than the 300 Hz used by the other tamarin, squirrel and
        // marmoset calls.
        syls.Add(new MonkeySmallSyl { At = at, Len = variant == 0 ? 0.30 : 0.24,
            F0 = 480, F0End = 380, Gain = 0.38, Tilt = 1.1, Ceiling = 6000,
            Breath = 0.5, BreathHz = 1800, Rough = 0.40, TrillHz = 19, TrillAm = 0.85,
            Attack = 0.020, Release = 0.6, F1 = 900, F2 = 2200, Dry = 0.3, Bw = 1.5 });
        return MonkeySmallCall(seed, syls, 200, 0.20, 1.3f, MonkeySmallDieDb);
    }

    // --- Marmoset (Callithrix jacchus): high tonal pulses and trilled calls ---

    // Tonal pulses with a falling sweep, optionally closed by a low rough note
    private static float[] MonkeySmallMarmosetCry(int seed, int variant)
    {
        var rng = new Random(seed);
        // Variant 1 gives 3 pulses, variant 2 gives 5 with 70 ms spacing, and any other value
        // gives 4 with 90 ms spacing.
        int pulses = variant == 1 ? 3 : variant == 2 ? 5 : 4;
        double gap = variant == 2 ? 0.07 : 0.09;
        var syls = new List<MonkeySmallSyl>();
        double at = 0.004;
        for (int i = 0; i < pulses; i++)
        {
            // Three draws per pulse, in this order: pitch shift (±4%), Len, spacing.
            double shift = MonkeySmallSpread(rng, 0.96, 1.04);
            // Each pulse sweeps 5200→6400→2600 Hz, peaking early at 15% of its length. Gain rises
            // 0.70, 0.76, 0.82, …
            syls.Add(new MonkeySmallSyl { At = at, Len = MonkeySmallSpread(rng, 0.042, 0.050),
                F0 = 5200 * shift, F0Peak = 6400 * shift, F0End = 2600 * shift, PeakAt = 0.15, Gain = 0.7 + 0.06 * i, Tilt = 2.0, Ceiling = 14000,
                Breath = 0.08, Jitter = 0.010, Attack = 0.003, Release = 0.3,
                Click = 0.30, ClickHz = 7500, ClickLen = 0.004 });
            // The shortest spacing, 0.07 × 0.9 = 63 ms, exceeds the longest pulse (50 ms).
            at += gap * MonkeySmallSpread(rng, 0.90, 1.10);
        }
        // Every variant except 2 closes with a low rough note 10 ms after the next pulse slot. It
        // is 75 ms long in variant 1 and 60 ms otherwise.
        if (variant != 2)
        {
            syls.Add(new MonkeySmallSyl { At = at + 0.010, Len = variant == 1 ? 0.075 : 0.060,
                F0 = 1100, F0End = 850, Gain = 0.85, Tilt = 1.0, Ceiling = 9000,
                Breath = 0.30, Rough = 0.4, Grit = 0.3, Attack = 0.004, Release = 0.5,
                F1 = 1800, F2 = 3200, F3 = 4800, Dry = 0.4, Bw = 1.4 });
        }
        return MonkeySmallCall(seed, syls, 300, 0.16, 1.4f, -11.5);
    }

    // A trilled flat start followed by a swelling hump
    private static float[] MonkeySmallMarmosetLeap(int seed, int variant)
    {
        // Uses no randomness, so seed only affects the rng inside MonkeySmallCall.
        double dur = variant == 0 ? 0.86 : 0.74;
        double mid = variant == 0 ? 0.36 : 0.28;
        double shift = variant == 0 ? 1.0 : 1.06;
        var syls = new List<MonkeySmallSyl>();
        // The trilled start runs 30 ms past mid and overlaps the hump. For variant 0 it spans
        // 0.004–0.394 s.
        syls.Add(new MonkeySmallSyl { At = 0.004, Len = mid + 0.03, F0 = 3150 * shift, F0End = 3300 * shift, Gain = 0.62, Tilt = 2.0, Ceiling = 13000,
            Breath = 0.10, Jitter = 0.008, TrillHz = variant == 0 ? 30 : 33, TrillFm = 0.075, TrillAm = 0.25,
            Attack = 0.04, Release = 0.12 });
        // The hump starts at 0.004 + mid and lasts dur − mid, so the call ends at 0.004 + dur
        // (0.864 or 0.744 s). It peaks at 3900 Hz, three quarters of the way through.
        syls.Add(new MonkeySmallSyl { At = 0.004 + mid, Len = dur - mid, F0 = 3350 * shift, F0Peak = 3900 * shift, F0End = 3500 * shift, PeakAt = 0.75,
            Gain = 1.0, Tilt = 1.9, Ceiling = 13000, Breath = 0.16, Jitter = 0.010, Attack = 0.03, Release = 0.3 });
        return MonkeySmallCall(seed, syls, 300, 0.22, 1.25f, MonkeySmallBigDb);
    }

    // Marmoset hurt: one high pulse, then either a low rough note or a trilled cry
    private static float[] MonkeySmallMarmosetHurt(int seed, int variant)
    {
        var rng = new Random(seed);
        var syls = new List<MonkeySmallSyl>();
        // The high pulse spans 0.004–0.044 s.
        syls.Add(new MonkeySmallSyl { At = 0.004, Len = 0.04, F0 = 5400, F0Peak = 6600, F0End = 2900, PeakAt = 0.15,
            Gain = 0.75, Tilt = 2.0, Ceiling = 14000, Breath = 0.08, Attack = 0.003, Release = 0.3, Click = 0.30, ClickHz = 7500, ClickLen = 0.004 });
        // Variant 1 follows with a low rough note 6 ms after the pulse. Any other variant gets a
        // trilled cry at 0.040 s that overlaps the pulse's last 4 ms.
        if (variant == 1)
        {
            syls.Add(new MonkeySmallSyl { At = 0.050, Len = 0.09, F0 = 1250, F0End = 900, Gain = 1.0, Tilt = 1.0, Ceiling = 9000,
                Breath = 0.35, Rough = 0.55, Grit = 0.40, Release = 0.5, F1 = 1900, F2 = 3300, F3 = 4800, Dry = 0.4, Bw = 1.4 });
        }
        else
        {
            // The trill rate is the only rng draw in this method, 17–23 Hz. It happens only
            // outside variant 1.
            syls.Add(new MonkeySmallSyl { At = 0.040, Len = variant == 2 ? 0.28 : 0.20,
                F0 = 2900, F0Peak = 3450, F0End = 2300, PeakAt = 0.25, Gain = 1.0, Tilt = 1.5, Ceiling = 12000,
                Breath = 0.20, Rough = 0.45, Grit = 0.40, Jitter = 0.030, TrillHz = MonkeySmallSpread(rng, 17, 23),
                TrillFm = 0.06, Release = 0.45 });
        }
        return MonkeySmallCall(seed, syls, 300, 0.16, 1.4f, -11.5);
    }
    // The dying marmoset: a loud high cry, then the trilled moan
    private static float[] MonkeySmallMarmosetDie(int seed, int variant)
    {
        var rng = new Random(seed);
        var syls = new List<MonkeySmallSyl>
        {
            new() { At = 0.004, Len = variant == 0 ? 0.46 : 0.40, F0 = 3500, F0Peak = 3600, F0End = 3100, PeakAt = 0.15,
            Gain = 1.0, Tilt = 1.9, Ceiling = 12000, Breath = 0.15, Rough = 0.15, Jitter = 0.015, Attack = 0.03, Release = 0.3 },
        };
        // Moans start 70 ms after the first cry ends: 0.534 s for variant 0, 0.474 s otherwise.
        double at = syls[0].At + syls[0].Len + 0.07;
        int moans = variant == 0 ? 1 : 3;
        for (int m = 0; m < moans; m++)
        {
            // Variant 0 gives one long 0.36 s moan falling 3000→2350 Hz. Other variants give three
            // 0.11 s moans starting at 3000, 2770 and 2540 Hz, each ending at 90% of its start.
            double len = variant == 0 ? 0.36 : 0.11;
            double f0 = variant == 0 ? 3000 : 3000 - 230 * m;
            // Gain decays by 0.72 per moan: 0.55, 0.396, 0.285.
            syls.Add(new MonkeySmallSyl { At = at, Len = len, F0 = f0, F0End = variant == 0 ? 2350 : f0 * 0.9,
                Gain = 0.55 * Math.Pow(0.72, m), Tilt = 1.8, Ceiling = 11000, Breath = 0.30, Rough = 0.3, Grit = 0.2, Jitter = 0.025,
                TrillHz = 7, TrillFm = 0.025, Attack = 0.02, Release = 0.5 });
            // Gaps between moans are 60–90 ms.
            at += len + MonkeySmallSpread(rng, 0.06, 0.09);
        }
        return MonkeySmallCall(seed, syls, 300, 0.20, 1.25f, MonkeySmallDieDb);
    }

    // --- Capuchin (Cebus/Sapajus): the loud one, with low barks and huhs ---

    // A single low huh with a breathy, clicked onset
    private static MonkeySmallSyl MonkeySmallHuh(double at, double len, double hz, double gain, double breath = 0.45)
        => new() { At = at, Len = len, F0 = hz, F0End = hz * 0.84, Gain = gain, Tilt = 1.2, Ceiling = 6000,
            Breath = breath, BreathHz = 1600, Rough = 0.30, Attack = 0.006, Release = 0.55,
            Click = 0.40, ClickHz = 1500, ClickLen = 0.010, F1 = 700, F2 = 1300, F3 = 2600, Dry = 0.15 };
    // A short rough bark
    private static MonkeySmallSyl MonkeySmallBark(Random rng, double at, double gain)
        => new() { At = at, Len = MonkeySmallSpread(rng, 0.075, 0.090), F0 = 900, F0Peak = 980, F0End = 700, PeakAt = 0.20,
            Gain = gain, Tilt = 1.1, Ceiling = 8000, Breath = 0.5, BreathHz = 2200, Rough = 0.60, Grit = 0.45, Jitter = 0.030,
            Attack = 0.004, Release = 0.5, Click = 0.50, ClickHz = 2200, ClickLen = 0.008,
            F1 = 950, F2 = 1900, F3 = 3100, Dry = 0.15 };
    private static float[] MonkeySmallCapuchinCry(int seed, int variant)
    {
        var rng = new Random(seed);
        var syls = new List<MonkeySmallSyl>();
        double at = 0.004;
        // Variant 2 returns early with three barks of gain 0.85, 0.92 and 0.99, so no huhs or wail
        // are built. Spacing is about 143 ms ±10%, always longer than a bark.
        if (variant == 2) // three barks in a row
        {
            for (int i = 0; i < 3; i++)
            {
                syls.Add(MonkeySmallBark(rng, at, 0.85 + 0.07 * i));
                at += 0.14285714285714285 * MonkeySmallSpread(rng, 0.90, 1.10);
            }
            // Capuchin calls use a 120 Hz high-pass, below the 440 Hz huhs. The bark-only form
            // uses drive 1.7, against 1.6 below.
            return MonkeySmallCall(seed, syls, 120, 0.20, 1.7f, -11.5);
        }
        // Variant 1 gives one huh, other variants two. Each huh draws a length (60–70 ms), then a
        // spacing (100–120 ms).
        int throats = variant == 1 ? 1 : 2;
        for (int i = 0; i < throats; i++)
        {
            syls.Add(MonkeySmallHuh(at, MonkeySmallSpread(rng, 0.06, 0.07), 440, 0.55));
            at += MonkeySmallSpread(rng, 0.10, 0.12);
        }
        // The wail starts 10 ms after the next huh slot. It lasts 0.34 s in variant 1 and 0.26 s
        // otherwise.
        double laLen = variant == 1 ? 0.34 : 0.26; // a rough wail after the huhs
        syls.Add(new MonkeySmallSyl { At = at + 0.010, Len = laLen, F0 = 1100, F0Peak = 1450, F0End = 1000, PeakAt = 0.30, Gain = 1.0, Tilt = 1.0, Ceiling = 9000,
            Breath = 0.25, Rough = 0.60, Grit = 0.40, Jitter = 0.025, Attack = 0.012, Release = 0.4,
            F1 = 1000, F1End = 900, F2 = 2200, F3 = 3300, Dry = 0.20 });
        return MonkeySmallCall(seed, syls, 120, 0.20, 1.6f, -11.5);
    }
    // The big call: an opening (barks or a low rising 'woo'), a long rising whoop, then a closing huh
    private static float[] MonkeySmallCapuchinBig(int seed, int variant)
    {
        var rng = new Random(seed);
        var syls = new List<MonkeySmallSyl>();
        double at = 0.004;
        // The barks start at 0.004 and 0.134 s, and the whoop follows at 0.264 s. Every variant
        // other than 1 takes the 'woo' branch instead.
        if (variant == 1) // two barks before the whoop
        {
            for (int i = 0; i < 2; i++)
            {
                syls.Add(MonkeySmallBark(rng, at, 0.60));
                at += 0.13;
            }
        }
        else // a low rising 'woo' before the whoop
        {
            syls.Add(new MonkeySmallSyl { At = at, Len = 0.30, F0 = 480, F0End = 700, Gain = 0.50, Tilt = 1.1, Ceiling = 6000,
                Breath = 0.30, Rough = 0.80, Grit = 0.40, Jitter = 0.030, Attack = 0.05, Release = 0.1,
                F1 = 480, F1End = 650, F2 = 1100, F3 = 2500, Dry = 0.10 });
            // Advancing only 0.27 s after a 0.30 s 'woo' makes the whoop start 30 ms before the
            // 'woo' ends.
            at += 0.27;
        }
        // The whoop is 0.72 s in variant 0 and 0.66 s otherwise. Its pitch, F1 and F2 all rise
        // together toward the peak at 55% of its length.
        double whoopLen = variant == 0 ? 0.72 : 0.66;
        syls.Add(new MonkeySmallSyl { At = at, Len = whoopLen, F0 = 1000, F0Peak = 1500, F0End = 1150, PeakAt = 0.55, Gain = 1.0, Tilt = 1.0, Ceiling = 9000,
            Breath = 0.25, Rough = 0.50, Grit = 0.35, Jitter = 0.020, TrillHz = 7, TrillFm = 0.03, TrillAm = 0.20,
            Attack = 0.03, Release = 0.3,
            F1 = 750, F1End = 1100, F2 = 1500, F2End = 2400, F3 = 3300, Dry = 0.20 });
        at += whoopLen + 0.03;
        // The closing huh starts 30 ms after the whoop. It falls 420→353 Hz with heavier breath
        // (0.7).
        syls.Add(MonkeySmallHuh(at, 0.09, 420, 0.40, 0.7));
        return MonkeySmallCall(seed, syls, 120, 0.22, 1.7f, MonkeySmallBigDb);
    }
    private static float[] MonkeySmallCapuchinHurt(int seed, int variant)
    {
        var rng = new Random(seed);
        var syls = new List<MonkeySmallSyl>();
        // Variant 1 gives two short 0.12 s barks. Variant 2 gives one 0.20 s bark at 0.85 pitch
        // followed by a huh. Any other value gives one 0.24 s bark.
        int barks = variant == 1 ? 2 : 1;
        double at = 0.004;
        double shift = variant == 2 ? 0.85 : 1.0;
        for (int i = 0; i < barks; i++)
        {
            double len = variant == 1 ? 0.12 : variant == 2 ? 0.20 : 0.24;
            syls.Add(new MonkeySmallSyl { At = at, Len = len, F0 = 1400 * shift, F0Peak = 1900 * shift, F0End = 1100 * shift, PeakAt = 0.20, Gain = i == 0 ? 1.0 : 0.85, Tilt = 1.0, Ceiling = 9500,
            Breath = 0.30, Rough = 0.4, Grit = 0.35, Jitter = 0.03, Attack = 0.006, Release = 0.45,
            Click = 0.40, ClickHz = 2600, ClickLen = 0.006, F1 = 1200, F2 = 2600, F3 = 3600, Dry = 0.25 });
            // Each bark draws a 25–35 ms gap. After the last bark, at marks where variant 2's huh
            // begins.
            at += len + MonkeySmallSpread(rng, 0.025, 0.035);
        }
        if (variant == 2)
        {
            // The huh falls 400→336 Hz.
            syls.Add(MonkeySmallHuh(at, 0.08, 400, 0.45, 0.6));
        }
        return MonkeySmallCall(seed, syls, 120, 0.18, 1.6f, -11.5);
    }
    // The dying capuchin: a descending wail, then fading gurgles
    private static float[] MonkeySmallCapuchinDie(int seed, int variant)
    {
        var rng = new Random(seed);
        var syls = new List<MonkeySmallSyl>
        {
            new() { At = 0.004, Len = variant == 0 ? 0.56 : 0.48, F0 = 1700, F0Peak = 1900, F0End = 900, PeakAt = 0.12,
            Gain = 1.0, Tilt = 1.3, Ceiling = 9000, Breath = 0.20, Rough = 0.30, Grit = 0.25, Jitter = 0.02, TrillHz = 6, TrillFm = 0.02,
            Attack = 0.012, Release = 0.45, F1 = 1300, F1End = 900, F2 = 2500, F2End = 1900, F3 = 3400, Dry = 0.45 },
        };
        // Gurgles start 50 ms after the wail ends: 0.614 s for variant 0, 0.534 s otherwise.
        double at = syls[0].At + syls[0].Len + 0.05;
        // Variant 0 gives 2 gurgles; other variants give 3.
        int gurgles = variant == 0 ? 2 : 3;
        for (int g = 0; g < gurgles; g++)
        {
            // For g = 0, 1, 2: length 0.09, 0.11, 0.13 s; pitch 380, 350, 320 Hz; gain 0.45,
            // 0.315, 0.22.
            var s = MonkeySmallHuh(at, 0.09 + 0.02 * g, 380 - 30 * g, 0.45 * Math.Pow(0.7, g), 0.8);
            // Grit, Release and Click are changed after MonkeySmallHuh builds the syllable and
            // before it is added, overriding the huh's own settings for these gurgles only.
            s.Grit = 0.2;
            s.Release = 0.6;
            s.Click = 0.2;
            syls.Add(s);
            // Spacing is 150–180 ms plus 35 ms per step, always longer than the gurgle just
            // placed.
            at += MonkeySmallSpread(rng, 0.15, 0.18) + 0.035 * g;
        }
        return MonkeySmallCall(seed, syls, 120, 0.22, 1.5f, MonkeySmallDieDb);
    }
}
