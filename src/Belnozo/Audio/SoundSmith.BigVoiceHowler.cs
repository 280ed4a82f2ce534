/*
 * Builds mono float sample buffers at 44100 samples per second for creature voices. The two Brute
 * grunts run a harmonic pulse train through fixed Formant resonators. The MonkeyBig calls work
 * differently: each one describes its call as breakpoint lanes in a MonkeyBigCall, renders it
 * through a MonkeyBigTract in MonkeyBigVoice, places parts on a timeline with MonkeyBigMix, and
 * passes the result through MonkeyBigFinish. PutMonkeyBigSounds hands every named buffer to a
 * caller-supplied callback. Within one call, a single seeded Random feeds every part in order, so
 * reordering or inserting parts changes the samples that follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Audio;

public static partial class SoundSmith
{
    /// <summary>
    /// Length is 44100·seconds samples, so 0.5 s gives 22050. The output passes through Fade, Knee
    /// and Normalise in that order.
    /// </summary>
    static float[] BruteGrunt(int seed, double hz, double seconds)
    {
        // A short voiced grunt: a glottal pulse train through three formants, with a breathy
        // attack before the voice comes in and a slow decay after it.
        int n = (int)(44100 * seconds);
        var g = new float[n];
        var rng = new Random(seed);
        // The three resonators run in parallel on the same source and are weighted 1.0, 0.55 and
        // 0.16 where they are summed.
        var resF1 = new Formant(540, 110); var resF2 = new Formant(980, 140); var resF3 = new Formant(2450, 260);
        double vowPhase = 0, glotPhase = 0;
        double lp = 0;
        // One-pole smoothing coefficient for lp. lp tracks only the voiced pulse train, without
        // aspiration, and is added at 0.3 beneath the formant output.
        double lpT = 1 - Math.Exp(-Tau * 320 / 44100);
        for (int k = 0; k < n; k++)
        {
            double t = k / 44100.0;
            double u = t / seconds;
            // Pitch falls linearly from 1.07·hz to 0.82·hz across the grunt (for hz=100, from 107
            // Hz to 82 Hz), with a ±1.2% wobble at 7 Hz and ±0.5% per-sample random jitter.
            double f = hz * (1.07 - 0.25 * u) * (1 + 0.012 * Math.Sin(7 * Tau * t) + 0.01 * (rng.NextDouble() - 0.5));
            vowPhase += Tau * f / 44100;
            // glotPhase runs at half the pitch, so the modulation at the end of the harmonic block
            // swings between 0.44 and 1.0 over every two periods.
            glotPhase += Tau * (f * 0.5) / 44100;

            double raw = 0;
            // Harmonics stop once h·f passes 4800 Hz, so the cap of 26 only binds below about 185
            // Hz. At f=200 the sum stops after h=24.
            for (int h = 1; h <= 26; h++)
            {
                if (h * f > 4800) break;
                raw += Math.Sin(vowPhase * h + h * 0.4) / Math.Pow(h, 1.15);
            }
            raw *= 0.72 + 0.28 * Math.Sin(glotPhase);

            // voicing starts after a short breathy onset
            double tv = t - 0.035;
            // The voicing gate is zero for the first 35 ms, reaches full level over the next 12
            // ms, then decays with a time constant of 0.42·seconds.
            double voiced = tv < 0 ? 0 : Math.Min(1, tv / 0.012) * Math.Exp(-tv / (seconds * 0.42));
            // Noise sits at 0.55 (ramped in over 10 ms) for the first 55 ms, overlapping the voice
            // onset by 20 ms. After that it follows the voicing gate at 0.12.
            double asp = (rng.NextDouble() * 2 - 1) * (t < 0.035 + 0.02 ? 0.55 * Math.Min(1, t / 0.01) : 0.12 * voiced);
            double src = raw * voiced + asp;
            lp += (raw * voiced - lp) * lpT;

            double voice = resF1.Next(src) * 1.0 + resF2.Next(src) * 0.55 + resF3.Next(src) * 0.16;
            g[k] = (float)(voice * 3.6 + lp * 0.3);
        }
        // 2646 samples is 60 ms at this rate.
        Fade(g, 24, 2646);
        Knee(g, 1.8f);
        Normalise(g, 0.9f);
        return g;
    }

    /// <summary>
    /// The call is split at t=build: a build phase, then a push phase lasting push seconds. Every
    /// per-sample choice below branches on ta, which is negative during the build.
    /// </summary>
    static float[] BruteChargeGrunt(int seed, double hz, double build, double push)
    {
        // A charging brute: a strained build-up, then the loud push of the charge, which
        // crossfades from a closed vowel to an open one.
        double seconds = build + push;
        int n = (int)(44100 * seconds);
        var g = new float[n];
        var rng = new Random(seed);
        // The first set shapes the build and the second shapes the push. lidA crossfades between
        // the two sets.
        var resF1 = new Formant(280, 90); var resF2 = new Formant(1050, 160); var resF3 = new Formant(2300, 280);
        var resD1 = new Formant(690, 120); var resD2 = new Formant(1130, 150); var resD3 = new Formant(2500, 260);
        double vowPhase = 0, glotPhase = 0;
        double lp = 0;
        double lpT = 1 - Math.Exp(-Tau * 300 / 44100);
        for (int k = 0; k < n; k++)
        {
            double t = k / 44100.0;
            double ta = t - build;
            // u stays 0 through the whole build.
            double u = Math.Max(0, ta) / push;          // 0..1 through the loud push
            // The pitch factor rises from 0.95 to 1.05 over the build, jumps to 1.22 when the push
            // starts, then falls to 0.82. For hz=100 that is 95→105 Hz, then 122→82 Hz.
            double sw = ta < 0 ? 0.95 + 0.1 * (t / build) : 1.22 - 0.4 * u;
            double f = hz * sw * (1 + 0.02 * Math.Sin(6 * Tau * t) + 0.012 * (rng.NextDouble() - 0.5));
            vowPhase += Tau * f / 44100;
            glotPhase += Tau * (f * 0.5) / 44100;

            // glottal pulse train + aspiration
            double raw = 0;
            for (int h = 1; h <= 30; h++)
            {
                if (h * f > 5200) break;
                raw += Math.Sin(vowPhase * h + h * 0.4) / Math.Pow(h, 1.1);
            }
            // The modulation depth sets the range: 0.5 to 1.0 during the build, and a deeper 0.1
            // to 1.0 during the push.
            double shut = ta < 0 ? 0.25 : 0.45;
            raw *= (1 - shut) + shut * Math.Sin(glotPhase);

            // voicing gate: late onset in the build, open early in the push
            double voiced = ta < 0
                ? 0.12 + 0.30 * (t / build) * (t / build)
                : Math.Min(1, ta / 0.015) * (u < 0.5 ? 1 : Math.Exp(-(u - 0.5) / 0.18));
            // The gate above rises quadratically from 0.12 to 0.42 in the build. In the push it
            // reaches 1 within 15 ms, holds until halfway, then decays with a time constant of
            // 0.18 of the push. Noise is 0.08 in the build, a 0.5 burst for the first 30 ms of the
            // push, then 0.10 times voicing.
            double aspW = ta < 0 ? 0.08 : (ta < 0.03 ? 0.5 : 0.10 * voiced);
            double src = raw * voiced + (rng.NextDouble() * 2 - 1) * aspW;
            lp += (raw * voiced - lp) * lpT;

            // The build uses only the first resonator set; 40 ms into the push the output comes
            // entirely from the second set.
            double lidA = ta < 0 ? 0 : Math.Min(1, ta / 0.04);
            double voice = resF1.Next(src) * 1.0 + resF2.Next(src) * 0.30 + resF3.Next(src) * 0.08;
            double head = resD1.Next(src) * 1.0 + resD2.Next(src) * 0.6 + resD3.Next(src) * 0.2;
            g[k] = (float)((voice * (1 - lidA) + head * lidA) * 3.6 + lp * 0.35);
        }

        // 3528 samples is 80 ms.
        Fade(g, 48, 3528);
        Knee(g, 1.9f);
        Normalise(g, 0.95f);
        return g;
    }

    /// <summary>
    /// Every buffer is synthesised when its put line runs, in listed order. Each entry has its own
    /// fixed seed, so every variant is repeatable and distinct from the others.
    /// </summary>
    static void PutMonkeyBigSounds(Action<string, float[]> put)
    {
        // Howler: calls, alarms, hurt and death cries.
        put("monkey_howler_1", MonkeyBigHowlerCry(31489, 122, 0.62, false));
        // Only this variant passes chatter=true. It appends three huffs after the cry and gets a
        // 0.3 s tail instead of 0.08 s.
        put("monkey_howler_2", MonkeyBigHowlerCry(31490, 108, 0.68, true));
        put("monkey_howler_3", MonkeyBigHowlerCry(31491, 136, 0.52, false));
        // Any surge count other than 1 takes the two-surge contour.
        put("monkey_howler_big_1", MonkeyBigHowlerShriek(31492, 1.35, 1));
        put("monkey_howler_big_2", MonkeyBigHowlerShriek(31493, 1.65, 2));
        // The last argument picks one bark (1) or two barks (any other value).
        put("monkey_howler_hurt_1", MonkeyBigHowlerHurt(31494, 150, 0.32, 1));
        put("monkey_howler_hurt_2", MonkeyBigHowlerHurt(31495, 132, 0.38, 1));
        put("monkey_howler_hurt_3", MonkeyBigHowlerHurt(31496, 162, 0.46, 2));
        put("monkey_howler_die_1", MonkeyBigHowlerDie(31497, 140, 1.45));
        put("monkey_howler_die_2", MonkeyBigHowlerDie(31498, 124, 1.75));

        // Longnose.
        put("monkey_howler_longnose_1", MonkeyBigLongnoseCry(31505, 236, 2));
        put("monkey_howler_longnose_2", MonkeyBigLongnoseCry(31506, 252, 3));
        put("monkey_howler_longnose_3", MonkeyBigLongnoseCry(31507, 218, 1));
        put("monkey_howler_longnose_big_1", MonkeyBigLongnoseAlarm(31508, 1.3, 1));
        put("monkey_howler_longnose_big_2", MonkeyBigLongnoseAlarm(31509, 1.25, 3));
        put("monkey_howler_longnose_hurt_1", MonkeyBigLongnoseHurt(31510, 250, 0.28, 1));
        put("monkey_howler_longnose_hurt_2", MonkeyBigLongnoseHurt(31511, 232, 0.34, 1));
        put("monkey_howler_longnose_hurt_3", MonkeyBigLongnoseHurt(31512, 262, 0.40, 2));
        put("monkey_howler_longnose_die_1", MonkeyBigLongnoseDie(31513, 250, 1.20));
        put("monkey_howler_longnose_die_2", MonkeyBigLongnoseDie(31514, 230, 1.50));

        // Ape.
        put("monkey_ape_1", MonkeyBigApeBark(31521, 150, 0.56));
        put("monkey_ape_2", MonkeyBigApeBelch(31522, 118));
        put("monkey_ape_3", MonkeyBigApePulse(31523, 150));
        put("monkey_ape_big_1", MonkeyBigApeRoar(31524));
        put("monkey_ape_big_2", MonkeyBigApeLongCall(31525));
        put("monkey_ape_hurt_1", MonkeyBigApeHurt(31526, 1));
        put("monkey_ape_hurt_2", MonkeyBigApeHurt(31527, 2));
        put("monkey_ape_hurt_3", MonkeyBigApeHurt(31528, 3));
        put("monkey_ape_die_1", MonkeyBigApeDie(31529, 1));
        put("monkey_ape_die_2", MonkeyBigApeDie(31530, 2));

        // King.
        put("monkey_king_1", MonkeyBigKingBark(31537, 74, 0.86));
        put("monkey_king_2", MonkeyBigKingTwoPhase(31538));
        put("monkey_king_3", MonkeyBigKingGrowl(31539));
        put("monkey_king_big_1", MonkeyBigKingRoar(31540, 1));
        put("monkey_king_big_2", MonkeyBigKingRoar(31541, 2));
        put("monkey_king_hurt_1", MonkeyBigKingHurt(31542, 1));
        put("monkey_king_hurt_2", MonkeyBigKingHurt(31543, 2));
        put("monkey_king_hurt_3", MonkeyBigKingHurt(31544, 3));
        put("monkey_king_die_1", MonkeyBigKingDie(31545, 1));
        put("monkey_king_die_2", MonkeyBigKingDie(31546, 2));
        put("monkey_king_roar", MonkeyBigKingRoar(31547, 3));
        put("monkey_chestbeat_1", MonkeyBigChestbeat(31553, 1));
        put("monkey_chestbeat_2", MonkeyBigChestbeat(31554, 2));
    }

    /// <summary>
    /// A lane is a flat array of (time, value) pairs with ascending times and at least two entries.
    /// Before the first time, or with a single pair, it returns the first value; after the last
    /// time it returns the last value. In between it uses smoothstep: for [0,100,0.5,200] at
    /// t=0.125, u=0.25 becomes 0.156, giving 115.6.
    /// </summary>
    static double MonkeyBigLane(double[] lane, double t)
    {
        if (lane.Length <= 2 || t <= lane[0]) return lane[1];
        for (int i = 2; i < lane.Length; i += 2)
        {
            if (t < lane[i])
            {
                // The Max keeps a zero-length segment from dividing by zero.
                double u = (t - lane[i - 2]) / Math.Max(1e-9, lane[i] - lane[i - 2]);
                u = u * u * (3 - 2 * u);   // smoothstep between breakpoints
                return lane[i - 1] + (lane[i + 1] - lane[i - 1]) * u;
            }
        }
        return lane[^1];
    }

    /// <summary>
    /// Each sample evaluates the call's lanes, advances a glottal cycle counter, and builds a
    /// bandlimited harmonic source mixed with pulsed noise. This excitation passes through one Band
    /// filter per tract formant, then the chest, nose and damping stages. The output length is
    /// 44100·call.Seconds samples.
    /// </summary>
    static float[] MonkeyBigVoice(Random rng, MonkeyBigTract tract, MonkeyBigCall call)
    {
        int n = (int)(44100 * call.Seconds);
        var o = new float[n];
        // m comes from tract.Shut, so Wide, Width and Gain must be at least that long.
        int m = tract.Shut.Length;
        var fm = new MonkeyBigFilter[m];
        for (int k = 0; k < m; k++) fm[k] = new MonkeyBigFilter();
        var ffZero = new MonkeyBigFilter();
        var ffZeroD = new MonkeyBigFilter();
        var ffDrop = new MonkeyBigFilter();
        // Harmonic weights indexed 1..160; index 0 is unused. K says how many are active.
        var sin = new double[161];
        int K = 1;
        // ga counts glottal cycles from a random fraction, so each call starts at a different
        // phase. gp holds the current whole-cycle index.
        double ga = rng.NextDouble();
        long gp = (long)Math.Floor(ga);
        // m1 is logistic-map state, stepped once per glottal cycle at r=3.93 and started between
        // 0.31 and 0.61.
        double m1 = 0.31 + 0.3 * rng.NextDouble();
        double mj = 1, mo = 1, amp = 1;
        double ampT = 1 - Math.Exp(-Tau * 400 / 44100);
        // jit1 and jit2 are one-pole filtered uniform noise. Uniform [-1,1] has variance 1/3 and
        // this filter passes a/(2-a) of it, so multiplying by jitRms or jit2Rms brings each to
        // unit RMS.
        double jit1T = 1 - Math.Exp(-Tau * 28 / 44100), jitRms = 1 / Math.Sqrt((jit1T / (2 - jit1T)) / 3);
        double jit1 = 0, jit2T = 1 - Math.Exp(-Tau * 6 / 44100), jit2Rms = 1 / Math.Sqrt((jit2T / (2 - jit2T)) / 3);
        double jit2 = 0, breathT = 1 - Math.Exp(-Tau * 1600 / 44100);
        double br = 0, fb = rng.NextDouble() * Tau, vb = rng.NextDouble() * Tau;
        for (int j = 0; j < n; j++)
        {
            double t = j / 44100.0;
            double pitch = MonkeyBigLane(call.Pitch, t);
            double loud = MonkeyBigLane(call.Loud, t); double voicing = MonkeyBigLane(call.Voicing, t);
            double open = MonkeyBigLane(call.Open, t); double sub = MonkeyBigLane(call.Sub, t);
            double chaos = MonkeyBigLane(call.Chaos, t); double breathLvl = MonkeyBigLane(call.Breath, t);
            double flutterLvl = MonkeyBigLane(call.Flutter, t); double flutterHz = MonkeyBigLane(call.FlutterHz, t);
            double sq = rng.NextDouble() * 2 - 1;
            jit1 += (rng.NextDouble() * 2 - 1 - jit1) * jit1T; jit2 += (rng.NextDouble() * 2 - 1 - jit2) * jit2T;
            br += (sq - br) * breathT;
            vb += Tau * call.VibratoHz / 44100;
            // Jitter depth grows with chaos, up to seven times at chaos 1. With Jitter .012 and
            // chaos .5 it is .048 per unit RMS.
            double di = pitch * mj * (1 + call.Vibrato * Math.Sin(vb)) * (1 + call.Jitter * (1 + 6 * chaos) * jit1 * jitRms);
            // The 20 Hz floor keeps ga advancing and bounds K at MaxHz/20.
            di = Math.Max(20, di);
            ga += di / 44100;
            long gb = (long)Math.Floor(ga);
            // On each new cycle, mj moves pitch within ±0.2·chaos, and mo picks a random amplitude
            // target within ±(Shimmer+0.45·chaos).
            if (gb != gp) { gp = gb; m1 = 3.93 * m1 * (1 - m1); mj = 1 + (m1 - 0.5) * 0.4 * chaos; mo = 1 + (rng.NextDouble() * 2 - 1) * (call.Shimmer + 0.45 * chaos); }
            // amp glides toward mo, so per-cycle amplitude steps don't jump sample to sample.
            amp += (mo - amp) * ampT;

            // Bandlimited additive source; the harmonic weights are recomputed every 32 samples.
            if ((j & 31) == 0)
            {
                // Louder samples get a flatter slope, floored at 0.5. Tilt 1.1 with Bright .45 at
                // loud 1 gives 0.65.
                double tl = Math.Max(0.5, call.Tilt - call.Bright * loud);
                // K counts the harmonics below MaxHz. For MaxHz 7500 and di 450 that is 16.
                K = Math.Clamp((int)(call.MaxHz / di), 1, 160);
                double sq2 = 0;
                for (int k = 1; k <= K; k++)
                { double a = Math.Pow(k, -tl); sin[k] = a; sq2 += a * a; }
                double nm = 1 / Math.Sqrt(sq2);
                // Weights are first scaled to unit total energy, then tapered linearly over the
                // top 20% below MaxHz. A harmonic at 0.9·MaxHz keeps half its weight.
                for (int k = 1; k <= K; k++) sin[k] *= nm * Math.Min(1, (call.MaxHz - k * di) / (call.MaxHz * 0.2));
            }
            // ang is the phase within the current cycle. The fixed per-harmonic offsets
            // 0.45k+0.07k² set the waveform shape.
            double ang = Tau * (ga - gp), srcZero = 0;
            for (int k = 1; k <= K; k++)
                srcZero += sin[k] * Math.Sin(k * ang + 0.45 * k + 0.07 * k * k);
            // cos(π·ga) repeats every two cycles and cos(τ·ga/3) every three, so sub and Third add
            // half- and third-rate amplitude patterns.
            double fold = 1 + sub * Math.Cos(Math.PI * ga) + call.Third * sub * Math.Cos(Tau * ga / 3);
            // This 0..1 pulse peaks at each cycle start and gates the noise in step with the
            // pitch.
            double raw2 = Math.Pow(0.5 + 0.5 * Math.Cos(ang), 3);
            double asp = (br * 2.6 + sq * 0.3) * (0.3 + 1.4 * raw2) * fold * amp;
            // Rising chaos trades harmonics for pulsed noise. At chaos 1 the harmonic part keeps
            // 0.28 and the noise is scaled by 1.3.
            double srcq = srcZero * fold * amp * (1 - 0.72 * chaos) + asp * chaos * 1.3;
            double breath = (br * 1.8 + sq * 0.6) * (0.6 + 0.8 * raw2 * voicing);
            fb += Tau * flutterHz / 44100;
            // The gain dips between 1 and 1-flutterLvl at flutterHz; a level of .35 dips to .65.
            double flutter = 1 - flutterLvl * (0.5 - 0.5 * Math.Sin(fb + 0.5 * jit1));
            double exc = (srcq * voicing + breath * breathLvl) * loud * flutter;

            // chordB shifts every formant centre together by a slow random ~1.2% RMS.
            double chordB = 1 + 0.012 * jit2 * jit2Rms, zero = 0;
            // Each formant keeps its own filter state in fm across samples. Its centre moves from
            // Shut toward Wide as open rises, and its width grows up to 60% with chaos.
            for (int i = 0; i < m; i++)
                zero += tract.Gain[i] * fm[i].Band(exc,
                    (tract.Shut[i] + (tract.Wide[i] - tract.Shut[i]) * open) * chordB,
                    tract.Width[i] * (1 + 0.6 * chaos));
            zero += tract.Chest * ffZero.Low(exc, tract.ChestHz, 0.9);
            // Notch depth is NoseZero·(1-open), so a fully open call has none.
            if (tract.NoseZero > 0) zero = ffZeroD.Notch(zero, tract.NoseZeroHz, 300, tract.NoseZero * (1 - open));
            o[j] = (float)ffDrop.Low(zero, tract.DampHz, 0.7071);
        }
        return o;
    }
    /// <summary>
    /// Adds part, scaled by gain, starting at atSeconds (0.1 s is offset 4410). Samples past the
    /// end of into are dropped, and negative positions are skipped.
    /// </summary>
    static void MonkeyBigMix(float[] into, float[] part, double gain, double atSeconds)
    {
        int off = (int)(44100 * atSeconds);
        for (int i = 0; i < part.Length; i++)
        {
            int j = off + i;
            if (j >= into.Length) break;
            if (j >= 0) into[j] += (float)(part[i] * gain);
        }
    }
    static void MonkeyBigSpace(float[] buffer, double amount, double size)
    {
        // Six-tap echo, low-passed and mixed back into the buffer.
        var wet = new float[buffer.Length];
        ReadOnlySpan<double> taps = [1, .62, .42, .28, .19, .12];
        for (int p = 0; p < taps.Length; p++)
        {
            // Tap p sits at size·(p+1)·(1+0.29p) seconds. With size .045 the first two are 1984
            // and 5120 samples. Taps read only the dry buffer, never earlier echoes, and a tap
            // longer than the buffer adds nothing.
            int d = (int)(44100 * size * (p + 1) * (1 + p * .29));
            for (int i = d; i < buffer.Length; i++) wet[i] += (float)(buffer[i - d] * taps[p]);
        }
        double y = 0, a = 1 - Math.Exp(-Tau * 2400 / 44100);
        for (int i = 0; i < buffer.Length; i++) { y += (wet[i] - y) * a; buffer[i] += (float)(y * amount); }
    }

    /// <summary>
    /// Works in place and returns the same array. The order is: first high-pass, optional space,
    /// Fade, Knee, second high-pass, short Fade, Normalise. fadeOut is in seconds, so .07 becomes
    /// 3087 samples.
    /// </summary>
    static float[] MonkeyBigFinish(float[] buffer, double space, double size, float drive, float peak, double fadeOut)
    {
        var hp = new MonkeyBigFilter();
        for (int i = 0; i < buffer.Length; i++) buffer[i] = (float)hp.High(buffer[i], 38, 0.7071);
        if (space > 0) MonkeyBigSpace(buffer, space, size);
        Fade(buffer, 176, (int)(44100 * fadeOut));
        Knee(buffer, drive);
        var rt = new MonkeyBigFilter();
        for (int i = 0; i < buffer.Length; i++) buffer[i] = (float)rt.High(buffer[i], 30, 0.7071);
        Fade(buffer, 0, 441);
        Normalise(buffer, peak);
        return buffer;
    }

    /// <summary>
    /// Length is count·every plus 80 ms, and pitch falls 12% across the run.
    /// </summary>
    static float[] MonkeyBigHuffs(Random rng, MonkeyBigTract tract, double hz, int count, double every, double level)
    {
        // A run of short breathy huffs, each a little quieter than the one before.
        double seconds = count * every + 0.08;
        var lane = new List<double>();
        for (int i = 0; i < count; i++)
        {
            double at = i * every;
            // Each huff adds three lane points: it rises within 12 ms to level·0.7^i and falls to
            // silence by 72% of the spacing. Level .4 gives peaks .4, .28 and .196.
            lane.AddRange([at, 0, at + 0.012, level * Math.Pow(0.7, i), at + every * 0.72, 0]);
        }
        return MonkeyBigVoice(rng, tract, new MonkeyBigCall
        {
            Seconds = seconds,
            Pitch = [0, hz, seconds, hz * 0.88],
            Loud = [.. lane],
            Voicing = [0, 0.4],
            Breath = [0, 1],
            Open = [0, 0.55],
            Chaos = [0, 0.2],
        });
    }

    /// <summary>
    /// hits holds start times in seconds, and levels must have at least as many entries. Each hit
    /// lasts up to 0.32 s, is clipped at the buffer end, and is added into o, so overlapping hits
    /// sum.
    /// </summary>
    static float[] MonkeyBigDrum(Random rng, double seconds, double[] hits, double[] levels,
        double bodyHz, double popHz, double rattle)
    {
        int n = (int)(44100 * seconds);
        var o = new float[n];
        double hh = 1 - Math.Exp(-Tau * 320 / 44100);
        for (int k = 0; k < hits.Length; k++)
        {
            // Alternate hands: every other hit is slightly quieter and higher.
            bool right = (k & 1) == 0;
            // Odd-numbered hits play at 0.90–0.95 of their level, with body 6% and pop 9% higher.
            double lv = levels[k] * (right ? 1 : 0.9 + 0.05 * rng.NextDouble());
            double body = bodyHz * (right ? 1 : 1.06) * (0.97 + 0.06 * rng.NextDouble());
            double pop = popHz * (right ? 1 : 1.09) * (0.95 + 0.1 * rng.NextDouble());

            int off = (int)(44100 * hits[k]);
            int hitLen = Math.Min(n - off, (int)(0.32 * 44100));
            var flat = new MonkeyBigFilter();
            var filtFlat = new MonkeyBigFilter();
            var repose = new MonkeyBigFilter();
            double phn = 0, ph = 0, pFlat = 0, nh = 0;
            var gapFlat = new double[3];
            // Three rattle times, each between 8 and 70 ms after the hit. Each sounds for 10 ms.
            for (int g = 0; g < gapFlat.Length; g++) gapFlat[g] = 0.008 + rng.NextDouble() * 0.062;
            for (int m = 0; m < hitLen; m++)
            {
                double t = m / 44100.0;
                double whi = rng.NextDouble() * 2 - 1;
                double asp = whi * Math.Exp(-t / 0.0022);
                // the slap: a burst of band-passed noise
                double white = flat.Band(asp, pop * 1.7, 1100) * 3.5 + asp * 0.25;

                // The pop starts 12% sharp, settles within a few milliseconds and dies away in
                // about 8 ms.
                pFlat += Tau * pop * (1 + 0.12 * Math.Exp(-t / 0.006)) / 44100;
                double p = Math.Sin(pFlat) * Math.Min(1, t / 0.0006) * Math.Exp(-t / 0.008);

                double glide = filtFlat.Band(whi * Math.Exp(-t / 0.008), pop, 220) * 12;

                // body: a falling pitch over a slow decay
                ph += Tau * body * (1 + 0.5 * Math.Exp(-t / 0.012)) / 44100;
                // The body starts 50% sharp and drops to bodyHz with a 12 ms time constant,
                // decaying over 40 ms.
                double tone = Math.Sin(ph) * Math.Min(1, t / 0.0015) * Math.Exp(-t / 0.04);

                // This fixed partial sits at 2.6 times the body frequency.
                phn += Tau * body * 2.6 / 44100;
                double overshoot = Math.Sin(phn) * Math.Min(1, t / 0.001) * Math.Exp(-t / 0.03);

                nh += (whi - nh) * hh;
                double hat = nh * Math.Exp(-t / 0.025) * 3;
                // a few short rattles just after the hit
                double clink = 0;
                foreach (var gap in gapFlat)
                {
                    double ra = t - gap;
                    if (ra >= 0 && ra < 0.010) clink += whi * Math.Exp(-ra / 0.0015);
                }
                clink = repose.Band(clink, 2600, 1400) * rattle;
                double v = white * 0.7 + p * 1.4 + glide * 1.0 + tone * 0.5 + overshoot * 0.35 + hat * 0.35 + clink * 0.5;
                o[off + m] += (float)(v * lv);
            }
        }
        return o;
    }

    static float[] MonkeyBigThud(Random rng, double seconds, double hz)
    {
        int n = (int)(44100 * seconds);
        var o = new float[n];
        var flat = new MonkeyBigFilter();
        double ph = 0, pFlat = 0;
        double hh = 1 - Math.Exp(-Tau * 240 / 44100);
        for (int k = 0; k < n; k++)
        {
            double t = k / 44100.0;
            double whi = rng.NextDouble() * 2 - 1;
            // Pitch starts at 1.7·hz and settles with a 50 ms time constant, so hz=60 starts near
            // 102 Hz.
            ph += Tau * hz * (1 + 0.7 * Math.Exp(-t / 0.05)) / 44100;     // a fast step down
            pFlat += (whi - pFlat) * hh;
            double tone = Math.Sin(ph) * Math.Min(1, t / 0.003) * Math.Exp(-t / 0.15);
            double hat = pFlat * 4 * Math.Exp(-t / 0.04);
            double hit = flat.Band(whi, 320, 260) * 4.5 * Math.Exp(-t / 0.035);
            o[k] = (float)(tone + hat * 0.6 + hit * 0.5);
        }
        return o;
    }

    static float[] MonkeyBigKissSqueak(Random rng, double seconds, double fromHz, double toHz)
    {
        // A squeak gliding between two pitches: a whistle plus band-passed noise that follows
        // it, and a short snap at the start.
        int n = (int)(44100 * seconds);
        var o = new float[n];
        var kiss = new MonkeyBigFilter();
        double ph = 0;
        for (int k = 0; k < n; k++)
        {
            double t = k / 44100.0;
            double u = t / seconds;
            double whi = rng.NextDouble() * 2 - 1;
            // The square-root glide moves fastest early: a quarter of the way through, pitch is
            // already halfway between the two values.
            double hz = fromHz + (toHz - fromHz) * Math.Sqrt(u);
            ph += Tau * hz / 44100;
            // The envelope attacks over 8 ms, holds until 70% of the length, then falls linearly
            // to zero at the end.
            double env = Math.Min(1, t / 0.008) * (u < 0.7 ? 1 : Math.Max(0, (1 - u) / 0.3));
            // A 38 Hz tremolo of ±20% on the whistle.
            double whistle = Math.Sin(ph) * (0.8 + 0.2 * Math.Sin(38 * Tau * t));
            double stone = kiss.Band(whi, hz, 260) * 2.5;
            double pop = whi * Math.Exp(-t / 0.0015) * 0.8;
            o[k] = (float)((whistle * 0.55 + stone * 0.6) * env + pop);
        }
        return o;
    }

    /// <summary>
    /// Buffer length is seconds plus a tail. The 0.12 s lead-in starts at 0, and the cry, noteEnd =
    /// seconds−0.1 long, starts at 0.1 s and ends at seconds. The two parts overlap by 20 ms, and
    /// the lead-in draws from rng first.
    /// </summary>
    static float[] MonkeyBigHowlerCry(int seed, double hz, double seconds, bool chatter)
    {
        var rng = new Random(seed);
        double noteEnd = seconds - 0.1;
        var o = new float[(int)(44100 * (seconds + (chatter ? 0.3 : 0.08)))];
        // a short breathy lead-in
        MonkeyBigMix(o, MonkeyBigVoice(rng, MonkeyBigHowlerThroat, new MonkeyBigCall
        {
            Seconds = .12,
            Pitch = [0, hz * 0.72, .1, hz * 0.6],
            Loud = [0, 0, .025, .32, .1, 0],
            Open = [0, .15],
            Chaos = [0, .85],
            Breath = [0, .6],
        }), 1, 0);
        // the cry itself
        MonkeyBigMix(o, MonkeyBigVoice(rng, MonkeyBigHowlerThroat, new MonkeyBigCall
        {
            Seconds = noteEnd,
            Pitch = [0, hz * .9, .07, hz * 1.28, noteEnd * .45, hz * 1.12, noteEnd, hz * .72],
            Loud = [0, 0, .03, 1, noteEnd * .55, .82, noteEnd, 0],
            Open = [0, .05, .12, .9, noteEnd, .45],
            Sub = [0, .35, noteEnd, .45],
            Chaos = [0, .5, .1, .58, noteEnd, .5],
            Breath = [0, .3, noteEnd, .2],
            Flutter = [0, .35, noteEnd, .55],
            FlutterHz = [0, 31, noteEnd, 24],
            Jitter = .012,
        }), 1, .1);
        // Three huffs at 1.1·hz, 85 ms apart, mixed at 0.8 from seconds−0.02. They run 0.335 s, so
        // their last 15 ms fall past the buffer and MonkeyBigMix drops them.
        if (chatter) MonkeyBigMix(o, MonkeyBigHuffs(rng, MonkeyBigHowlerThroat,
            hz * 1.1, 3, .085, .4), .8, seconds - .02);
        return MonkeyBigFinish(o, .14, .045, 2.3f, .9f, .07);
    }
    /// <summary>
    /// The scream lasts cut = seconds−0.13 and is placed at 0.13 s, overlapping the 0.16 s lead-in
    /// by 30 ms. split is the first pitch peak: 45% of cut for one surge, 30% for two. With seconds
    /// 1.65 and two surges, the contour peaks at 450 Hz at 0.456 s, dips to 330, then peaks at 500
    /// around 0.85 s.
    /// </summary>
    static float[] MonkeyBigHowlerShriek(int seed, double seconds, int surges)
    {
        var rng = new Random(seed);
        double cut = seconds - 0.13;
        double split = surges == 1 ? cut * 0.45 : cut * 0.3;
        var o = new float[(int)(44100 * (seconds + 0.1))];
        MonkeyBigMix(o, MonkeyBigVoice(rng, MonkeyBigHowlerThroat, new MonkeyBigCall
        {
            Seconds = .16,
            Pitch = [0, 95, .13, 80],
            Loud = [0, 0, .03, .3, .13, .05, .16, 0],
            Open = [0, .1],
            Chaos = [0, .9],
            Breath = [0, .7],
        }), 1, 0);
        MonkeyBigMix(o, MonkeyBigVoice(rng, MonkeyBigHowlerScreamThroat, new MonkeyBigCall
        {
            Seconds = cut,
            Pitch = surges == 1
                ? [0, 130, .12, 190, split, 470, split + .22, 445, cut * .82, 210, cut, 120]
                : [0, 125, .1, 200, split, 450, split + .1, 330, cut * .56, 500,
                   cut * .7, 470, cut * .88, 200, cut, 115],
            Loud = [0, 0, .04, .75, split, 1, cut * .8, .9, cut, 0],
            Open = surges == 1
                ? [0, .1, .15, .35, split, 1, cut * .8, .6, cut, .2]
                : [0, .1, .12, .4, split, .95, split + .1, .7, cut * .56, 1, cut * .82, .6, cut, .2],
            Chaos = [0, .7, split - .08, .3, split + .2, .25, cut * .84, .7, cut, .8],
            Sub = [0, .35, split, .15, cut, .45],
            Breath = [0, .3, split, .15, cut, .35],
            Flutter = [0, .45, split, .08, cut * .85, .5],
            FlutterHz = [0, 30, cut, 26],
            VibratoHz = 6.5,
            Vibrato = .025,
            Tilt = 1.1,
            Bright = .45,
            MaxHz = 7500,
            Jitter = .012,
        }), 1, .13);
        return MonkeyBigFinish(o, .18, .05, 2.2f, .93f, .1);
    }

    /// <summary>
    /// With two barks, the lane breakpoints run up to 0.22 s, so seconds must exceed that to keep
    /// lane times ascending. The first bark fades out by 0.145 s and the second starts at full
    /// level at 0.153 s, while pitch jumps to 1.55·hz.
    /// </summary>
    static float[] MonkeyBigHowlerHurt(int seed, double hz, double seconds, int barks)
    {
        var rng = new Random(seed);
        var o = new float[(int)(44100 * (seconds + 0.05))];
        MonkeyBigMix(o, MonkeyBigVoice(rng, MonkeyBigHowlerThroat, new MonkeyBigCall
        {
            Seconds = seconds,
            Pitch = barks == 1
                ? [0, hz * 1.5, .04, hz * 1.35, seconds, hz * .8]
                : [0, hz * 1.2, .1, hz, .15, hz * 1.55, .2, hz * 1.4, seconds, hz * .8],
            Loud = barks == 1
                ? [0, 0, .008, 1, .07, .85, seconds, 0]
                : [0, 0, .008, .6, .1, .1, .145, 0, .153, 1, .22, .85, seconds, 0],
            Open = [0, .3, .05, .9, seconds, .4],
            Chaos = [0, .6, seconds, .45],
            Sub = [0, .35],
            Breath = [0, .45, .05, .25, seconds, .35],
            Flutter = [0, .3],
            FlutterHz = [0, 33],
            Jitter = .015,
        }), 1, 0);
        // Short room (.1 at .04 size) and peak .86.
        return MonkeyBigFinish(o, .1, .04, 2.2f, .86f, .06);
    }
}
