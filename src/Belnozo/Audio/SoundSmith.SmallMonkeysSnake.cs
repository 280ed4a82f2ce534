using System;
using System.Collections.Generic;
using System.IO;

namespace Belnozo.Audio
{
    /// <summary>
    /// Procedural game-sound synthesis. Every SFX is assembled from oscillators and
    /// filtered noise.
    /// </summary>
    public static partial class SoundSmith
    {
        #region Monkey small

        static MonkeySmallSyl MonkeySmallHiccup(double at, double gain) => new MonkeySmallSyl
        {
            At = at, Len = 0.045, Noise = true, NoiseBw = 1300,
            BreathHz = 2300, BreathHzEnd = 2900,
            Gain = gain, Attack = 0.006, Release = 0.5,
        };

        static MonkeySmallSyl MonkeySmallGrunt(double at, double len, double hz, double gain) => new MonkeySmallSyl
        {
            At = at, Len = len, F0 = hz, F0End = hz * 0.8,
            Gain = gain, Tilt = 1.1, Ceiling = 5000,
            Breath = 0.5, BreathHz = 1100, Rough = 0.55, Grit = 0.35,
            Attack = 0.012, Release = 0.55,
            F1 = 560, F2 = 1050, F3 = 2400, Dry = 0.1,
        };

        /// <summary>One to three short cries with a pitch arc; the single-cry variant ends on a hiccup.</summary>
        static float[] MonkeySmallLangurCry(int seed, int variant)
        {
            // The same seed drives the timing here and MonkeySmallCall, so a seed/variant pair
            // always renders the same call.
            var rng = new Random(seed);
            var syls = new List<MonkeySmallSyl>();
            double at = 0.004;
            // Any variant other than 1 or 2 gives two cries.
            int n = variant == 1 ? 1 : variant == 2 ? 3 : 2;
            for (int i = 0; i < n; i++)
            {
                double len = variant == 1 ? 0.3 : variant == 2 ? 0.11 : (i == 0 ? 0.19 : 0.14);
                syls.Add(new MonkeySmallSyl
                {
                    At = at, Len = len, F0 = 340, F0Peak = 360, F0End = 270, PeakAt = 0.15,
                    Gain = i == 0 ? 1.0 : 0.75, Tilt = 1,
                    Ceiling = 7000, Breath = 0.42, BreathHz = 1500,
                    Rough = 0.6, Grit = 0.45,
                    Jitter = 0.03,
                    Attack = 0.005, Release = 0.5,
                    Click = 0.55, ClickHz = 1600, ClickLen = 0.012,
                    F1 = 820, F1End = 700, F2 = 1400, F3 = 2600,
                    Dry = 0.12,
                });
                // Each gap is random. Variant 2's three short cries are packed tighter, with gaps
                // of 50–70 ms instead of 60–80 ms.
                at += len + (variant == 2 ? MonkeySmallSpread(rng, 0.05, 0.07) : MonkeySmallSpread(rng, 0.06, 0.08));
            }
            if (variant == 1) syls.Add(MonkeySmallHiccup(at, 0.3));
            return MonkeySmallCall(seed, syls, highPassHz: 90, canopy: 0.2, drive: 1.7f, loudnessDb: -11.5, lowPassHz: 7000);
        }

        /// <summary>Two or three rising wail arcs, each led by a hiccup, closed by a grunt.</summary>
        static float[] MonkeySmallLangurBig(int seed, int variant)
        {
            var rng = new Random(seed);
            var syls = new List<MonkeySmallSyl>();
            double at = 0.004;
            int arcs = variant == 0 ? 2 : 3;
            for (int i = 0; i < arcs; i++)
            {
                // The hiccup lasts 0.045 s, so the wail starts just as it ends.
                syls.Add(MonkeySmallHiccup(at, 0.22)); at += 0.045;
                // In variant 0 each arc is 50 ms longer than the one before: 0.4 s, then 0.45 s.
                double len = variant == 0 ? 0.4 + 0.05 * i : 0.24;
                // Each later arc is pitched higher. For example, variant 0's second arc uses lift
                // 1.1, giving F0 352 → 660 → 418 Hz.
                double lift = 1 + (variant == 0 ? 0.1 : 0.06) * i;
                syls.Add(new MonkeySmallSyl
                {
                    At = at, Len = len,
                    F0 = 320 * lift, F0Peak = 600 * lift, F0End = 380 * lift, PeakAt = 0.45,
                    Gain = 0.78 + 0.22 * i / Math.Max(1, arcs - 1), Tilt = 1.35,
                    Ceiling = 7000, Breath = 0.15, Rough = 0.12, Jitter = 0.012,
                    Attack = 0.03, Release = 0.35,
                    F1 = 380, F1End = 700, F2 = 850, F2End = 1200, F3 = 2500, Dry = 0.15,
                });
                at += len + MonkeySmallSpread(rng, 0.025, 0.04);
            }
            syls.Add(MonkeySmallGrunt(at, 0.12, 260, 0.45));
            return MonkeySmallCall(seed, syls, highPassHz: 90, canopy: 0.25, drive: 1.5f, loudnessDb: MonkeySmallBigDb, lowPassHz: 7000);
        }

        /// <summary>The hurt yelp: a rough lower cry, or a sharp high yelp that may be followed by a quick grunt.</summary>
        static float[] MonkeySmallLangurHurt(int seed, int variant)
        {
            var syls = new List<MonkeySmallSyl>();
            if (variant == 2)
            {
                syls.Add(new MonkeySmallSyl
                {
                    At = 0.004, Len = 0.2, F0 = 560, F0Peak = 640, F0End = 420, PeakAt = 0.15,
                    Gain = 1.0, Tilt = 1, Ceiling = 7000, Breath = 0.5, BreathHz = 1700,
                    Rough = 0.6, Grit = 0.45, Jitter = 0.035, Attack = 0.004, Release = 0.5,
                    Click = 0.6, ClickHz = 1700,
                    F1 = 900, F2 = 1600, F3 = 2700, Dry = 0.12,
                });
            }
            else
            {
                syls.Add(new MonkeySmallSyl
                {
                    At = 0.004, Len = variant == 1 ? 0.2 : 0.28, F0 = 800, F0Peak = 1050, F0End = 650, PeakAt = 0.2,
                    Gain = 1.0, Tilt = 1.1, Ceiling = 8000, Breath = 0.3, Rough = 0.5, Grit = 0.4,
                    Jitter = 0.03, Attack = 0.008, Release = 0.45,
                    Click = 0.35, ClickHz = 2000,
                    F1 = 900, F2 = 1900, F3 = 3000, Dry = 0.2,
                });
                // The grunt starts at 0.235 s, about 31 ms after the 0.2 s yelp that began at
                // 0.004 s ends.
                if (variant == 1) syls.Add(MonkeySmallGrunt(0.235, 0.1, 250, 0.5));
            }
            return MonkeySmallCall(seed, syls, highPassHz: 90, canopy: 0.18, drive: 1.6f, loudnessDb: -11.5, lowPassHz: 7000);
        }

        /// <summary>The death cry: downward squeal, a dirty grunt, a breathy noise tail, done.</summary>
        static float[] MonkeySmallLangurDie(int seed, int variant)
        {
            var rng = new Random(seed);
            var syls = new List<MonkeySmallSyl>
            {
                new MonkeySmallSyl
                {
                    At = 0.004, Len = variant == 0 ? 0.6 : 0.42,
                    F0 = 520, F0Peak = 560, F0End = 260, PeakAt = 0.12,
                    Gain = 1.0, Tilt = 1.3, Ceiling = 7000,
                    Breath = 0.2, Rough = 0.25, Grit = 0.2, Jitter = 0.018,
                    Attack = 0.02, Release = 0.4,
                    F1 = 700, F1End = 420, F2 = 1200, F2End = 850, F3 = 2500, Dry = 0.15,
                },
            };
            // The next sound starts 40 ms after the squeal ends, for example 0.004 + 0.6 + 0.04 =
            // 0.644 s in variant 0.
            double at = syls[0].At + syls[0].Len + 0.04;
            if (variant == 1)
            {
                syls.Add(new MonkeySmallSyl
                {
                    At = at, Len = 0.26,
                    F0 = 420, F0Peak = 440, F0End = 240, PeakAt = 0.15,
                    Gain = 0.6, Tilt = 1.3, Ceiling = 6000,
                    Breath = 0.3, Rough = 0.35, Grit = 0.25,
                    Attack = 0.02, Release = 0.5,
                    F1 = 600, F1End = 400, F2 = 1100, F2End = 800, F3 = 2400, Dry = 0.15,
                });
                // The 0.26 s second cry plus a 30 ms gap.
                at += 0.29;
            }
            // The grunt's Rough, Grit and Release are changed after it is built, so
            // MonkeySmallGrunt's other callers keep their defaults.
            var snarl = MonkeySmallGrunt(at, 0.2, 200, 0.45);
            snarl.Rough = 0.6; snarl.Grit = 0.4; snarl.Release = 0.6;
            syls.Add(snarl);
            // The tail starts 0.15 s into the 0.2 s snarl, so the two overlap.
            syls.Add(new MonkeySmallSyl
            {
                At = at + 0.15, Len = 0.18, Noise = true, NoiseBw = 1200,
                BreathHz = 1300, BreathHzEnd = 900,
                Gain = 0.14 * MonkeySmallSpread(rng, 0.9, 1.1), Attack = 0.03, Release = 0.7,
            });
            return MonkeySmallCall(seed, syls, highPassHz: 90, canopy: 0.22, drive: 1.4f, loudnessDb: MonkeySmallDieDb, lowPassHz: 7000);
        }

        /// <summary>
        /// One short, rough, breathy croak with a falling pitch. Odd-indexed croaks are
        /// quieter and have slightly lower formants.
        /// </summary>
        /// <param name="at">Onset in seconds.</param>
        /// <param name="gain">Croak level (per-croak scatter applied).</param>
        /// <param name="hz">Croak pitch.</param>
        /// <param name="index">Croak position in the burst.</param>
        /// <param name="f1">First formant.</param>
        /// <param name="f2">Second formant.</param>
        /// <param name="len">Croak length before scatter.</param>
        static MonkeySmallSyl MonkeySmallCroak(System.Random rng, double at, double gain,
            double hz, int index, double f1 = 610, double f2 = 1320, double len = 0.058)
        {
            // Odd indexes get 0.8 of the gain and lowered F1/F2, so back-to-back croaks alternate
            // instead of sounding identical.
            bool up = (index & 1) == 1;
            return new MonkeySmallSyl
            {
                At = at, Len = len * MonkeySmallSpread(rng, 0.92, 1.08),
                F0 = hz * MonkeySmallSpread(rng, 1.03, 1.1),
                F0End = hz * MonkeySmallSpread(rng, 0.88, 0.95),
                Gain = gain * (up ? 0.8 : 1) * MonkeySmallSpread(rng, 0.9, 1.05),
                Tilt = 1, Ceiling = 4200,
                Breath = 0.8, BreathHz = 750, Rough = 0.8, Grit = 0.4, Jitter = 0.05,
                Attack = 0.007, Release = 0.6, Decay = 10,
                F1 = f1 * (up ? 0.93 : 1), F2 = f2 * (up ? 0.95 : 1), F3 = 2400, Bw = 0.85, Dry = 0.03,
            };
        }

        /// <summary>A short snort: a noise burst voiced with sliding formants under a
        /// fast-decaying envelope.</summary>
        static MonkeySmallSyl MonkeySmallSnort(double at, double gain) => new MonkeySmallSyl
        {
            At = at, Len = 0.06, Noise = true, NoiseBw = 2000,
            BreathHz = 1050, BreathHzEnd = 850,
            Gain = gain, Attack = 0.003, Release = 0.75, Decay = 25,
            F1 = 1000, F2 = 2300, Dry = 0.5, Bw = 2.5,
        };

        /// <summary>
        /// The colobus call: an optional snort, then a run of croaks whose pitch and
        /// level arc up and down; one variant closes on a grunt.
        /// </summary>
        static float[] MonkeySmallColobusCry(int seed, int variant)
        {
            var rng = new Random(seed);
            var syls = new List<MonkeySmallSyl>();
            double at = 0.004;
            if (variant != 1)
            {
                syls.Add(MonkeySmallSnort(at, 0.5));
                // The next sound starts 80 ms in, 20 ms after the 60 ms snort ends.
                at += 0.08;
            }
            int peak = variant == 1 ? 7 : variant == 2 ? 4 : 6;
            double cadence = variant == 1 ? 18 : 16;   // croaks per second
            for (int i = 0; i < peak; i++)
            {
                // Math.Max keeps the divisor at least 1 if peak is ever 1. For peak = 6, p runs 0,
                // 0.2 … 1, and pitch goes 135 → 150 → 135 Hz, highest in the middle.
                double p = i / (double)Math.Max(1, peak - 1);
                double hz = 135 + 15 * Math.Sin(Math.PI * p);
                // Because of the 1.4 factor, the gain reaches 1 at p ≈ 0.36 and is back to 0.75
                // from p ≈ 0.71 on. Later croaks stay at 0.75 instead of rising again.
                double gain = 0.75 + 0.25 * Math.Sin(Math.PI * Math.Min(1, p * 1.4));
                syls.Add(MonkeySmallCroak(rng, at, gain, hz, i));
                at += 1 / cadence * MonkeySmallSpread(rng, 0.94, 1.06);
            }
            if (variant == 2)
            {
                // F1/F2 are lowered after construction to give a darker close than the shared
                // grunt.
                var closing = MonkeySmallGrunt(at + 0.02, 0.13, 150, 0.6);
                closing.F1 = 520; closing.F2 = 1150;
                syls.Add(closing);
            }
            return MonkeySmallCall(seed, syls, highPassHz: 80, canopy: 0.22, drive: 2.0f, loudnessDb: -11.5, lowPassHz: 3800);
        }

        static float[] MonkeySmallColobusBig(int seed, int variant)
        {
            var rng = new Random(seed);
            var syls = new List<MonkeySmallSyl>();
            double at = 0.004;
            if (variant == 1)
            {
                syls.Add(MonkeySmallSnort(at, 0.5));
                at += 0.09;
            }
            int eses = variant == 0 ? 17 : 14;
            for (int i = 0; i < eses; i++)
            {
                // The croaks speed up and rise in pitch across the bellow; the level builds, then eases off.
                double p = i / (eses - 1.0);
                // Here eses is 14 or 17, so eses − 1 is never zero. The rate goes 13 → 18 croaks
                // per second, and pitch goes 115 → 150 Hz.
                double cadence = 13 + 5 * p;
                // After p = 0.7 the gain falls in a straight line from 1 to 0.7 at the last croak.
                double gain = p < 0.7 ? 0.55 + 0.45 * MonkeySmallEase(p / 0.7) : 1 - 0.3 * (p - 0.7) / 0.3;
                syls.Add(MonkeySmallCroak(rng, at, gain, 115 + 35 * p, i,
                    f1: 600 + 40 * Math.Sin(Math.PI * p), f2: 1300 + 60 * p, len: 0.064 - 0.01 * p));
                at += 1 / cadence * MonkeySmallSpread(rng, 0.95, 1.05);
            }
            return MonkeySmallCall(seed, syls, highPassHz: 70, canopy: 0.26, drive: 2.0f, loudnessDb: MonkeySmallBigDb, lowPassHz: 3800);
        }

        /// <summary>The hurt call: a snort and three quick croaks, or a single yelp; the
        /// variants swap whether the snort opens it and whether croaks follow the yelp.</summary>
        static float[] MonkeySmallColobusHurt(int seed, int variant)
        {
            var rng = new Random(seed);
            var syls = new List<MonkeySmallSyl>();
            double at = 0.004;
            if (variant != 1)            // open with the snort
            {
                syls.Add(MonkeySmallSnort(at, 0.55));
                at += 0.055;
            }
            if (variant == 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    syls.Add(MonkeySmallCroak(rng, at, 1 - 0.15 * i, 230 - 20 * i, i, 700, 1450, 0.05));
                    at += 0.05;
                }
            }
            else
            {
                // variant 2 is a single yelp
                syls.Add(new MonkeySmallSyl
                {
                    At = at, Len = variant == 1 ? 0.2 : 0.16,
                    F0 = variant == 1 ? 420 : 260, F0Peak = variant == 1 ? 470 : 280,
                    F0End = variant == 1 ? 300 : 190, PeakAt = 0.2,
                    Gain = 1.0, Tilt = 1, Ceiling = 5500, Breath = 0.55, BreathHz = 1100,
                    Rough = 0.7, Grit = 0.45, Jitter = 0.04, Attack = 0.005, Release = 0.5,
                    F1 = 680, F2 = 1400, F3 = 2500, Dry = 0.1,
                });
                // The croaks start just as the 0.2 s yelp ends. They are 0.058 s apart, which is
                // the croak's default length, so they run back to back.
                if (variant == 1) { syls.Add(MonkeySmallCroak(rng, at + 0.2, 0.7, 170, 0)); syls.Add(MonkeySmallCroak(rng, at + 0.258, 0.55, 160, 1)); }
            }
            return MonkeySmallCall(seed, syls, highPassHz: 80, canopy: 0.2, drive: 2.0f, loudnessDb: -11.5, lowPassHz: 4200);
        }

        /// <summary>The colobus death call: croaks slowing, falling and thinning as they
        /// get breathier, an optional low grunt, then a breathy noise tail.</summary>
        static float[] MonkeySmallColobusDie(int seed, int variant)
        {
            var rng = new Random(seed);
            var syls = new List<MonkeySmallSyl>();
            double at = 0.004;
            int barks = variant == 0 ? 9 : 7;
            for (int i = 0; i < barks; i++)
            {
                // barks is 7 or 9, so the divisor is never zero. From first to last croak, the
                // rate falls 16 → 7 per second, gain 1 → 0.35, pitch 135 → 90 Hz, and Breath 0.8 →
                // 1.6.
                double p = i / (double)(barks - 1);
                double cadence = 16 - 9 * p;
                var bark = MonkeySmallCroak(rng, at, 1 - 0.65 * p, 135 - 45 * p, i,
                    610 - 160 * p, 1320 - 200 * p, 0.058 + 0.025 * p);
                // Breath is set after MonkeySmallCroak returns, which overrides its fixed 0.8.
                bark.Breath = 0.8 + 0.8 * p;
                syls.Add(bark);
                at += 1 / cadence * MonkeySmallSpread(rng, 0.95, 1.05);
            }
            if (variant == 1)            // sting close: a low death grunt to seal it
            {
                var grunt = MonkeySmallGrunt(at, 0.16, 120, 0.4);
                grunt.F1 = 480; grunt.F2 = 1050; grunt.Breath = 0.7;
                syls.Add(grunt);
                at += 0.12;
            }
            syls.Add(new MonkeySmallSyl { At = at, Len = 0.2,
                Noise = true, NoiseBw = 1100, BreathHz = 1000, BreathHzEnd = 700,
                Gain = 0.14, Attack = 0.03, Release = 0.7 });
            return MonkeySmallCall(seed, syls, highPassHz: 70, canopy: 0.24, drive: 1.9f, loudnessDb: MonkeySmallDieDb, lowPassHz: 3800);
        }

        /// <summary>
        /// A looping background chitter: high buzzing chirps, rising sub-buzz runs, a
        /// trilled whistle, chucks, a few soft "huh"s and a grunt, and a short run of
        /// croaks. The mix is rendered, high-passed and folded into a seamless loop.
        /// </summary>
        static float[] MonkeySmallChitter(int seed)
        {
            var rng = new Random(seed);
            var e = new List<MonkeySmallSyl>();

            // 1. Nine high buzzing chirps spread across the loop, plus two rising runs of sub-buzzes.
            for (int i = 0; i < 9; i++)
            {
                // Chirp i falls in slot i of nine equal slots across 2.6 s, pushed up to 0.85 of a
                // slot later. For example, i = 4 lands between 1.156 s and 1.41 s, so chirps never
                // swap order.
                double at = (i + MonkeySmallSpread(rng, 0, .85)) * 2.6 / 9d;
                double hz = MonkeySmallSpread(rng, 1900, 3300);
                e.Add(new MonkeySmallSyl
                {
                    At = at, Len = MonkeySmallSpread(rng, .04, .07),
                    F0 = hz * .85, F0Peak = hz * 1.15, F0End = hz * .8, PeakAt = .3,    // "ih" up, "uh" off
                    Gain = MonkeySmallSpread(rng, .15, .4), Tilt = 1.7,
                    Ceiling = 11000, Breath = .15, Release = .45, Click = .3, ClickHz = 6000,
                });
            }
            for (int i = 0; i < 2; i++)
            {
                // Run i starts within the first 0.9 s of its half of the 2.6 s span. Its four
                // sub-buzzes are 0.09 s apart and step pitch up by 15% each: 2000, 2300, 2645 and
                // about 3042 Hz.
                double at = i * 2.6 / 2d + MonkeySmallSpread(rng, .05, .9);
                for (int j = 0; j < 4; j++)
                {
                    double hz = 2000 * Math.Pow(1.15, j);                                // arching sub-buzz
                    e.Add(new MonkeySmallSyl
                    {
                        At = at + j * .09, Len = .05, F0 = hz * .88, F0End = hz * 1.2,
                        Gain = .22 + .04 * j, Tilt = 1.6,
                        Ceiling = 11000, Breath = .1, Release = .4, Click = .25, ClickHz = 6000,
                    });
                }
            }
            // 2. A longer, warbled whistle on another pitch.
            e.Add(new MonkeySmallSyl
            {
                At = MonkeySmallSpread(rng, .2, 2), Len = .42, F0 = 3200, F0End = 3400,
                Gain = .22, Tilt = 2, Ceiling = 13000, Breath = .1,
                TrillHz = 30, TrillFm = .07, TrillAm = .2, Attack = .04, Release = .3,
            });
            // 3. Two pairs of chucks under the chitter.
            foreach (double at in new[] { MonkeySmallSpread(rng, 0, 1.1), 1.3 + MonkeySmallSpread(rng, 0, 1.1) })
                for (int i = 0; i < 2; i++)
                    e.Add(MonkeySmallChuck(rng, at + i * .09, .3));
            // 4. A few round "huh"s, a grunt, and a short run of croaks.
            for (int i = 0; i < 2; i++)
                e.Add(MonkeySmallHuh((i * 2 + MonkeySmallSpread(rng, 0, .8)) * 2.6 / 4d, .07, 430, .3));
            e.Add(MonkeySmallGrunt(((1 + MonkeySmallSpread(rng, 0, .8))) * 2.6 / 4, .12, 260, .28));
            double bark = (3 + MonkeySmallSpread(rng, 0, .5)) * 2.6 / 4d;
            for (int i = 0; i < 5; i++)
                e.Add(MonkeySmallCroak(rng, bark + i / 15d, .2, 125, i));

            // Render with its own rng, then high-pass and fold the tail back into a loop.
            int first = 114660, second = 13230;
            // The buffer holds the loop body (first), the stretch Loopify blends (second), and
            // 8820 more samples of room for tails that spill past them. Those tails are folded
            // back at the fold step.
            var buffer = new float[first + second + 8820];
            // Rendering draws from its own Random, so noise and jitter used while singing never
            // use up values from rng. Every placement is drawn from rng above before any rendering
            // starts, so adding an event changes only the later placements, not the rendered
            // noise.
            var work = new Random(seed ^ 0x3C1);
            foreach (var syl in e) MonkeySmallSing(buffer, work, syl);
            MonkeySmallCanopy(buffer, 0.4, 1.5);
            // 120 Hz one-pole high-pass over the whole buffer.
            double rc = 1 / (Tau * 120), dt = 1.0 / 44100;
            double alpha = rc / (rc + dt), act = 0, decay = 0;
            // One-pole high-pass, y[i] = alpha·(y[i−1] + x[i] − x[i−1]). decay holds the last
            // output and act holds the last input. It runs over the whole buffer before the fold,
            // so the folded tail is filtered too.
            for (int i = 0; i < buffer.Length; i++)
            {
                double step = buffer[i];
                decay = alpha * (decay + step - act);
                act = step;
                buffer[i] = (float)decay;
            }
            // Samples past first + second are added back at index − first, so sound that rings
            // past the loop's end lands near its start instead of being cut off. This has to
            // happen before Loopify.
            for (int i = first + second; i < buffer.Length; i++) buffer[i - first] += buffer[i];
            var sound = Loopify(buffer, first, second);
            Knee(sound, 1.2f);
            MonkeySmallLoudness(sound, -22.5, 0.45f);
            return sound;
        }

        /// <summary>Writes the official sounds into the directory, replacing any that
        /// are there. Returns the sounds that were written.</summary>
        public static List<string> WriteOfficialSounds(string directory)
        {
            // Safe to call when the directory already exists. The file is then overwritten.
            Directory.CreateDirectory(directory);
            Write(Path.Combine(directory, "official_saved.wav"), OfficialSaved());
            return ["official_saved"];
        }

        /// <summary>
        /// A victory sting: a rising swell (filtered noise sweeping up), then a bright
        /// arpeggio of sine bells with long decay tails.
        /// </summary>
        static float[] OfficialSaved()
        {
            // The length in samples, 41895 for 0.95 s at 44100.
            int seconds = (int)(44100 * 0.95);
            var sound = new float[seconds];
            var noise = new Random(4081);
            // Swell: 0-320ms, band-passed noise whose band rises in pitch
            double lp = 0, lp2 = 0;
            for (int i = 0, swell = (int)(44100 * 0.32); i < swell; i++)
            {
                double t = i / 44100.0;
                // The band centre sweeps from 500 Hz up by a factor of 8 to 4000 Hz over 280 ms,
                // then holds for the last 40 ms of the swell.
                double hz = 500 * Math.Pow(8, Math.Min(1, t / 0.28));
                double n = noise.NextDouble() * 2 - 1;
                // Two one-pole low-passes with cutoffs at 1.6× and 0.6× the sweep. Their
                // difference is a band that follows hz.
                double a = 1 - Math.Exp(-Tau * hz * 1.6 / 44100), b = 1 - Math.Exp(-Tau * hz * 0.6 / 44100);
                lp += (n - lp) * a; lp2 += (n - lp2) * b;
                // A half-sine over 0.32 s, squared, so the swell fades in and reaches zero exactly
                // when the loop stops.
                double env = Math.Sin(Math.PI * Math.Min(1, t / 0.32));
                sound[i] += (float)((lp - lp2) * env * env * 1.4);
            }
            // Bells at the top of the swell
            foreach (var (start, hz, gain) in new[] { (0.16, 783.99, 0.75), (0.25, 1046.50, 0.85), (0.34, 1318.51, 1.0) })
            {
                // Every bell rings to the end of the buffer, so all three overlap. The first two
                // start inside the swell, at 0.16 s and 0.25 s.
                for (int i = (int)(start * 44100); i < seconds; i++)
                {
                    double t = i / 44100.0 - start;
                    // The 4 ms linear attack stops each bell from starting with a click.
                    double attack = Math.Min(1, t / 0.004);
                    // The second partial, at twice the pitch, decays almost twice as fast, so the
                    // bell grows purer as it rings.
                    double tone = Math.Sin(Tau * hz * t) * Math.Exp(-t * 6)
                                + Math.Sin(Tau * hz * 2 * t) * 0.25 * Math.Exp(-t * 11);
                    sound[i] += (float)(tone * attack * gain * 0.45);
                }
            }
            Fade(sound, 6, 4410);
            // Normalise runs after all layers are summed, because the overlapping bells set the
            // peak.
            Normalise(sound, 0.7f);
            return sound;
        }

        static void PutSnakeSounds(Action<string, float[]> put)
        {
            // Fixed seeds mean every render of a sound comes out identical between runs.
            put("snake_hiss_1", SnakeHiss(23057, 0.62, 5200));
            put("snake_hiss_2", SnakeHiss(23058, 0.54, 6100));
            put("snake_hiss_3", SnakeHiss(23059, 0.70, 4700));
            put("snake_hiss_big_1", SnakeBigHiss(23153, 1.25, 4300));
            put("snake_hiss_big_2", SnakeBigHiss(23154, 1.40, 3900));
            put("snake_strike", SnakeStrike(23073));
            put("snake_coil", SnakeCoil(23089));
            put("snake_lash", SnakeLash(23105));
            put("snake_gurgle", SnakeGurgle(23121));
            put("snake_spit", SnakeSpit(23137));
        }

        /// <summary>
        /// A snake hiss with shape: a quick onset, a wavering exhalation that fades out
        /// towards the end. Band-passed noise with a sibilant layer, not white noise.
        /// </summary>
        static float[] SnakeHiss(int seed, double seconds, double hz)
        {
            int n = (int)(44100 * seconds);
            var sound = new float[n];
            var noise = new Random(seed);
            var band = new NoiseBand(hz, 1500);
            var band2 = new NoiseBand(hz * 0.55, 2200);
            var sibilance = new NoiseBand(1900, 900);           // the shhhh of the fricative itself
            // One-pole low-pass coefficient for the smoothed-noise layer.
            double smooth = 0, smoothA = 1 - Math.Exp(-Tau * 380 / 44100);
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0, prog = t / seconds;
                double white = noise.NextDouble() * 2 - 1;
                // Reaches full level after 30 ms, then sinks toward 0.55 as the early burst
                // decays.
                double inhale = Math.Min(1, t / 0.030) * (0.55 + 0.45 * Math.Exp(-t / 0.08));
                // Full level until 62% of the length, then decays with a time constant of 12% of
                // the length.
                double exhale = prog < 0.62 ? 1 : Math.Exp(-(prog - 0.62) / 0.12);
                double breath = 0.82 + 0.18 * Math.Sin(144.51326206513048 * t + 1.3 * Math.Sin(31.41592653589793 * t));
                double env = inhale * exhale * breath;
                smooth += (white - smooth) * smoothA;
                double f = band.Next(white) * 2.6 + band2.Next(white) * 1.3
                         + sibilance.Next(white) * (0.5 + 0.5 * Math.Sin(232.4778563656447 * t)) * 0.9
                         + smooth * 0.5;
                sound[i] = (float)(f * env);
            }
            Fade(sound, 48, 3528);
            Normalise(sound, 0.85f);
            return sound;
        }

        /// <summary>
        /// The big hiss: a soft shushing inhale, then the body of the hiss with a low
        /// rasp and a faint growl underneath it, pulsing quieter and stuttering as the
        /// breath runs out.
        /// </summary>
        static float[] SnakeBigHiss(int seed, double seconds, double hz)
        {
            int n = (int)(44100 * seconds);
            var sound = new float[n];
            var noise = new Random(seed);
            var band = new NoiseBand(hz, 1700);
            var band2 = new NoiseBand(hz * 0.5, 2600);
            var shush = new NoiseBand(1700, 800);               // the inhale's soft shhhh
            double drawn = 0, grit = 0;
            double rasp = 1 - Math.Exp(-Tau * 300 / 44100);
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0, prog = t / seconds;
                double white = noise.NextDouble() * 2 - 1;
                // The shush is only a half-sine over the first 16%. The body ramps in from 12% to
                // 42%, so the two cross over.
                double shushEnv = prog < 0.16 ? 0.25 * Math.Sin(Math.PI * prog / 0.16) : 0;
                double body = Math.Clamp((prog - 0.12) / 0.30, 0, 1);   // the hiss comes in under the breath
                double exhale = prog < 0.7 ? 1 : Math.Exp(-(prog - 0.7) / 0.1);
                double breath = 0.78 + 0.22 * Math.Sin(106.81415022205297 * t + 1.7 * Math.Sin(25.132741228718345 * t))
                              * (0.6 + 0.4 * Math.Sin(18.84955592153876 * t));   // slow pant-rate beat
                // After 75%, Math.Sign turns the sine into on/off gating between 1.0 and 0.2,
                // which gives the stutter.
                double pant = prog > 0.75 ? 0.6 + 0.4 * Math.Sign(Math.Sin(194.77874452256717 * t)) : 1;
                grit += (white - grit) * rasp;
                // Pitch is built by summing phase, not as sin(f·t), so the wobbling frequency
                // never makes the phase jump.
                drawn += 2 * Math.PI * (74.0 + 8.0 * Math.Sin(10.681415022205297 * t)) / 44100;
                double pitch = (Math.Sin(drawn) + 0.45 * Math.Sin(drawn * 2 + 0.5)) * body * exhale * 0.22;
                double f = band.Next(white) * 2.5 + band2.Next(white) * 1.4;
                double fric = f * body * exhale * breath * pant;
                double sh = shush.Next(white) * (shushEnv * 2 + body * exhale * 0.5 * (0.5 + 0.5 * Math.Sin(182.212373908208 * t)));
                sound[i] = (float)(fric + sh + grit * (0.15 + 0.35 * body * exhale) + pitch);
            }
            Fade(sound, 882, 4410);
            Normalise(sound, 0.88f);
            return sound;
        }

        /// <summary>
        /// The strike: a noise rasp sweeping up over 90ms, a sharp click at 100ms, and a
        /// body thump under it.
        /// </summary>
        static float[] SnakeStrike(int seed)
        {
            int n = 13230;
            var sound = new float[n];
            var noise = new Random(seed);
            double drawn = 0, buzz = 0, rasp = 1 - Math.Exp(-Tau * 260 / 44100.0);
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                double white = noise.NextDouble() * 2 - 1;
                // Rises linearly from 1400 to 7000 Hz over the first 90 ms, then holds.
                double hz = 1400 + 5600 * Math.Min(1, t / 0.09);
                // The sweep accumulates phase for the same reason, so raising hz does not make the
                // waveform jump.
                drawn += Tau * hz / 44100;
                double env = Math.Min(1, t / 0.008) * Math.Exp(-t / 0.075);
                double tone = white * (0.5 + 0.5 * Math.Sin(drawn)) * env;
                // The click is silent until 100 ms.
                double hit = t - 0.1;
                double click = hit < 0 ? 0 : white * Math.Exp(-hit / 0.006) + Math.Sin(14451.326206513048 * hit) * Math.Exp(-hit / 0.012) * 0.5;
                buzz += (white - buzz) * rasp;
                double body = Math.Sin(490.0884539600077 * t) * Math.Exp(-t / 0.05) * 0.8 + buzz * Math.Exp(-t / 0.04) * 0.6;
                sound[i] = (float)(tone * 1.5 + click * 0.9 + body);
            }
            Fade(sound, 16, 2205);
            Knee(sound, 1.6f);
            Normalise(sound, 0.9f);
            return sound;
        }

        /// <summary>
        /// Coiling: a pulsing, quiet creaking that speeds up and grows louder over a
        /// rising low tone, ending at the 830ms mark with a small chirp.
        /// </summary>
        static float[] SnakeCoil(int seed)
        {
            const double seconds = 0.95;
            int n = (int)(44100 * seconds);
            var sound = new float[n];
            var noise = new Random(seed);
            var creak = new NoiseBand(2600, 1800);
            var cloth = new NoiseBand(420, 380);                // the body's slack rubbing past itself
            double drawn = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0, prog = t / seconds;
                double white = noise.NextDouble() * 2 - 1;
                double wave = 5.5 + 5.5 * prog;
                // The creak pulse rate rises from 5.5 to 11 per second across the sound.
                double burst = Math.Pow(0.5 + 0.5 * Math.Sin(Tau * wave * t - 1), 1.6);
                double env = 0.25 + 0.75 * prog;
                double buzz = 0.55 + 0.45 * Math.Sin(383.27430373795477 * t) * Math.Sin(106.81415022205297 * t);
                double creakx = creak.Next(white) * 2.2 * burst * env * buzz
                              + cloth.Next(white) * 1.2 * burst * env;
                drawn += Tau * (310 + 260 * prog) / 44100;
                double rumble = Math.Sin(drawn) * 0.06 * Math.Sin(Math.PI * Math.Clamp((prog - 0.25) / 0.6, 0, 1))
                              * (0.7 + 0.3 * Math.Sin(56.548667764616276 * t));
                double mark = t - 0.83;
                // The chirp lives in a 100 ms window from 830 to 930 ms, inside the 950 ms buffer,
                // and sweeps 1500 → 2400 Hz.
                double settle = mark is < 0 or > 0.10 ? 0 : Math.Sin(Tau * (1500 + 900 * mark / 0.10) * mark) * Math.Sin(Math.PI * mark / 0.10) * 0.22;
                sound[i] = (float)(creakx + rumble + settle);
            }
            Fade(sound, 1323, 3087);
            Knee(sound, 1.3f);
            Normalise(sound, 0.8f);
            return sound;
        }

        /// <summary>
        /// The lash: one loud, sharp whip — a crack at the start, a swell of pitched noise
        /// peaking around 240ms, then a low falling tone with a rasp that dies away.
        /// </summary>
        static float[] SnakeLash(int seed)
        {
            const double seconds = 0.75;
            int n = (int)(44100 * seconds);
            var sound = new float[n];
            var noise = new Random(seed);
            double drawn = 0, buzz = 0, lag = 0;
            double hiss = 1 - Math.Exp(-Tau * 180 / 44100);
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                double white = noise.NextDouble() * 2 - 1;
                // A Gaussian swell centred at 240 ms with a width of 0.15 s.
                double swell = Math.Exp(-Math.Pow((t - 0.24) / 0.15, 2));
                double hz = 900 + 3200 * swell;
                drawn += Tau * hz / 44100;
                double front = white * (0.6 + 0.4 * Math.Sin(drawn)) * swell * 1.6;
                double crack = white * Math.Exp(-t / 0.012) * 1.1;
                double body = t - 0.52;
                double tail = 0;
                // The tail starts at 520 ms. Its phase and rasp filter only advance from then on,
                // so the tone starts at phase zero.
                if (body >= 0)
                {
                    // The tail tone falls from 95 to 55 Hz over 200 ms.
                    lag += Tau * (95 - 40 * Math.Min(1, body / 0.2)) / 44100;
                    buzz += (white - buzz) * hiss;
                    tail = (Math.Sin(lag) * 1.1 + buzz * 1.3) * Math.Exp(-body / 0.09);
                }
                sound[i] = (float)(front + crack + tail);
            }
            Fade(sound, 24, 5292);
            Knee(sound, 1.7f);
            Normalise(sound, MonkeySmallMaxPeak);
            return sound;
        }
        #endregion
    }
}
