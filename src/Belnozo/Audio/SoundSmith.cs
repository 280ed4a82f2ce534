/*
 * Synthesises sound effects as float sample arrays at 44.1 kHz and writes them out as .wav files,
 * with WriteVehicleSounds as the single driver that calls every generator in a fixed order. Each
 * generator seeds its own System.Random, so the same seed gives the same noise from run to run on
 * the same runtime. Most generators run one per-sample loop that mixes filtered noise with
 * oscillators, then pass the array through Fade, Knee and Normalise, in that order. Filtering is
 * done with one-pole lowpasses, where y += (x - y) * alpha, and subtracting two of them leaves a
 * band between their cutoffs. Pitch glides use running phase accumulators rather than sin(2πft),
 * so a changing frequency never makes the phase jump.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belnozo.Audio;

/// SoundSmith: synthesises the game's sound effects as 44.1 kHz mono
/// waves. Each sound is built from noise and oscillators shaped by one-pole
/// filters and envelopes, then faded, knee-limited and normalised.
public static partial class SoundSmith
{
    /// <summary>
    /// Sample rate in Hz. Every t = i / Rate and every filter coefficient depends on it, so
    /// changing it changes the durations and cutoffs together.
    /// </summary>
    const int Rate = 44100;
    public const int BoatWaterSeconds = 9;
    public const int RainSeconds = 11;
    public const int WindSeconds = 13;
    public static readonly int[] RainSlowCycles;
    public static readonly int[] WindSlowCycles;
    const double Tau = 2 * Math.PI;

    static readonly MonkeyBigTract MonkeyBigHowlerThroat;
    static readonly MonkeyBigTract MonkeyBigHowlerScreamThroat;
    static readonly MonkeyBigTract MonkeyBigLongnoseThroat;
    static readonly MonkeyBigTract MonkeyBigApeThroat;
    static readonly MonkeyBigTract MonkeyBigKingThroat;

    const double MonkeySmallCryDb = -11.5;
    const double MonkeySmallBigDb = -10.5;
    const double MonkeySmallHurtDb = -11.5;
    const double MonkeySmallDieDb = -12;
    /// <summary>
    /// Also passed as the final Normalise argument by RingRoll and RoundStrike, so changing it
    /// changes those two sounds as well as the small-monkey ones.
    /// </summary>
    const float MonkeySmallMaxPeak = 0.92f;
    static readonly Lazy<double> MonkeySmallANorm;

    /// <summary>Synthesises the vehicle, weather, boss, weapon and fishing
    /// sounds and writes each into <paramref name="directory"/> as a .wav
    /// file; returns the names written, without folder or extension.</summary>
    public static List<string> WriteVehicleSounds(string directory)
    {
        // Does nothing if the folder already exists, so re-running overwrites files of the same
        // name.
        Directory.CreateDirectory(directory);
        var written = new List<string>();
        // Put captures directory and written. It is handed as a delegate to PutSnakeSounds,
        // PutMonkeySmallSounds, PutMonkeyBigSounds and PutBabbleSounds further down, so their
        // names land in the same list in call order.
        void Put(string name, float[] samples)
        {
            string path = Path.Combine(directory, name + ".wav");
            Write(path, samples);
            // The name is added only after Write returns. If a write throws, the whole method
            // stops and the list is not returned.
            written.Add(name);
        }

        Put("car_start", CarStart());
        Put("car_idle", CarIdle());
        Put("car_stop", CarStop());
        Put("car_skid", CarSkid());
        Put("balloon_ignite", BalloonIgnite());
        Put("balloon_burn", BalloonBurn());
        Put("balloon_out", BalloonOut());
        Put("plane_start", PlaneStart());
        Put("plane_idle", PlaneIdle());
        Put("plane_stop", PlaneStop());
        Put("purchase", Purchase());
        Put("chew_a", ChompCombo(3697, 0.82f, 1.12f));
        Put("chew_b", ChompCombo(3698, 0.9f, 1.22f));
        Put("chew_c", ChompCombo(3699, 0.86f, 1.05f));
        Put("oven_cook", OvenCook());
        // WriteFurnaceSounds and WriteOfficialSounds are given the folder and do their own
        // writing; only the names they return are appended here, between oven_cook and clock_tick
        // in the list order.
        foreach (string file in WriteFurnaceSounds(directory))
            written.Add(file);
        foreach (string file in WriteOfficialSounds(directory))
            written.Add(file);
        Put("clock_tick", ClockBeat(1180, 20929));
        Put("clock_tock", ClockBeat(880, 20930));
        Put("saw_stroke_1", SawStroke(41, 23041));
        Put("saw_stroke_2", SawStroke(46, 23042));
        Put("rain_loop", RainLoop());
        Put("wind_loop", WindLoop());
        Put("tornado_loop", TornadoLoop());
        // Most numbered pairs differ only by a consecutive first argument, such as 31745 and
        // 31746. Each generator shown below uses that value as its Random seed, so the two
        // variants get different noise with the same shape.
        Put("thunder_crack_1", ThunderCrack(31745));
        Put("thunder_crack_2", ThunderCrack(31746));
        Put("thunder_roll_1", ThunderRoll(31761));
        Put("thunder_roll_2", ThunderRoll(31762));
        Put("acid_hiss_1", AcidHiss(44061));
        Put("acid_hiss_2", AcidHiss(44062));
        Put("boat_start", BoatHoist());
        Put("boat_sail", BoatWater());
        Put("boat_stop", BoatLower());
        Put("boat_luff", SailLuff());
        Put("boat_gust_1", Gust(45217, 1));
        Put("boat_gust_2", Gust(45218, 0.86));
        Put("boat_creak_1", Creak(45249, 48, 71));
        Put("boat_creak_2", Creak(45250, 66, 44));
        Put("boat_bump", HullBump());
        Put("boat_splash", Splash());
        Put("mill_clunk_1", MillClunk(12561, 96, 520));
        Put("mill_clunk_2", MillClunk(12562, 84, 610));
        Put("mill_creak_1", Creak(12577, 58, 39));
        Put("mill_creak_2", Creak(12578, 44, 62));
        Put("lantern_creak_1", ChainCreak(45265, 210, 150));
        Put("lantern_creak_2", ChainCreak(45266, 170, 240));
        Put("lantern_knock_1", LanternKnock(45281, 1780));
        Put("lantern_knock_2", LanternKnock(45282, 2040));
        Put("smash_thud_1", SmashThud(23825, 280, 62));
        Put("smash_thud_2", SmashThud(23826, 250, 56));
        Put("boss_roar", BossRoar(45141));
        Put("beam_charge", BeamCharge(48801));
        Put("beam_fire", BeamFire(48802));
        Put("shard_screech", ShardScreech(23598));
        // For these the second argument is the starting thump frequency: 118 Hz on the left gun
        // and 106 Hz on the right.
        Put("gatling_left", GatlingRound(27250, 118));
        Put("gatling_right", GatlingRound(27251, 106));
        Put("plane_hit_1", PlaneHit(37281, 430));
        Put("plane_hit_2", PlaneHit(37282, 372));
        Put("plane_scorch", PlaneScorch(37283));
        Put("round_strike", RoundStrike(22433));
        Put("face_strike", FaceStrike(22434));
        Put("boss_spit", BossSpit(23319));
        Put("hound_land", HoundLand(16593));
        Put("beam_hum", BeamHum(48803));
        Put("ring_roll", RingRoll(8513));
        Put("stone_whistle", StoneWhistle(22273));
        Put("ground_rumble", GroundRumble(25089));
        Put("line_cast", LineCast(61786));
        Put("lure_plop", LurePlop(61787));
        Put("lure_nibble", LureNibble(61788));
        Put("fish_strike", FishStrike(61789));
        Put("reel_click_1", ReelClick(61790, 1));
        Put("reel_click_2", ReelClick(61791, 1.18));
        Put("line_snap", LineSnap(61792));
        Put("fish_landed", FishLanded(61793));
        Put("catch_chime", CatchChime(61794));
        Put("brute_grunt_1", BruteGrunt(27137, 82, 0.36));
        Put("brute_grunt_2", BruteGrunt(27138, 72, 0.42));
        Put("brute_grunt_3", BruteGrunt(27139, 92, 0.32));
        Put("draft_stroke_1", DraftStroke(1700, 3300, 57089));
        Put("draft_stroke_2", DraftStroke(1950, 3800, 57090));
        Put("brute_grunt_big_1", BruteChargeGrunt(27140, 70, 0.26, 0.62));
        Put("brute_grunt_big_2", BruteChargeGrunt(27141, 64, 0.26, 0.68));
        PutSnakeSounds(Put);
        PutMonkeySmallSounds(Put);
        PutMonkeyBigSounds(Put);
        PutBabbleSounds(Put);
        return written;
    }

    /// <summary>A boss's acid spit: a fluttering noise streak, a wet thump
    /// where it lands at ~0.12 s, a noise band sweeping down after it and a
    /// low grunting jaw voice under all of it.</summary>
    static float[] BossSpit(int seed)
    {
        // One-pole lowpass coefficient for a cutoff in Hz. For example, Alpha(900) = 1 -
        // exp(-2π·900/44100) ≈ 1 - 0.880 ≈ 0.120, so each sample moves the filter state 12% of the
        // way toward the input.
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(0.75 * Rate);
        var w = new float[n];
        var noise = new Random(seed);
        double lp = 0, lo = 0, hpA = 0, hpB = 0;
        double jaw = 0;
        // Every filter reads the same white-noise sample ws. Subtracting one lowpass from another,
        // as in lp - lo, leaves roughly the 250–900 Hz band.
        double aS = Alpha(900), aO = Alpha(250), aM = Alpha(600);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            // All randomness comes from this one Random. Adding or removing a NextDouble call
            // anywhere shifts every later value and changes the sound.
            double ws = noise.NextDouble() * 2 - 1;
            lp += (ws - lp) * aS;
            lo += (ws - lo) * aO;
            hpA += (ws - hpA) * aM;
            // the falling streak: band-limited noise with a flutter
            double env = Math.Min(1, t / 0.06) * Math.Exp(-t * 7) * 2.4;
            // The streak band is amplitude-fluttered at 28 Hz, swinging between 0.4 and 1.6 of its
            // level.
            double streak = (lp - lo) * (1 + 0.6 * Math.Sin(Tau * 28 * t));
            // the floor hit at ~0.12 s: one damped wet thump
            double dt = t - 0.12;
            // ws - hpA subtracts a 600 Hz lowpass from the noise, which keeps the part above it.
            // exp(-300·dt) dies within a few milliseconds, while the 220 Hz sine under it lasts
            // about 25 ms per e-fold.
            double thump = dt < 0 ? 0
                         : (ws - hpA) * Math.Exp(-dt * 300) * 1.4
                         + Math.Sin(Tau * 220 * dt) * Math.Exp(-dt * 40) * 0.7;
            // a noise band sweeping down after the hit
            double jp = (t - 0.14) / 0.58;
            // The cutoff is recomputed each sample because it moves: 3000 Hz at jp = 0 down to
            // 3000 × 7/30 = 700 Hz at jp = 1. Before 0.14 s the clamp holds it at 3000 Hz, so hpB
            // is already settled when the band starts.
            hpB += (ws - hpB) * Alpha(3000 * Math.Pow(7.0 / 30, Math.Clamp(jp, 0, 1)));
            // sin(π·jp) rises from 0 and returns to 0 at 0.72 s, so the sweep fades in and out on
            // its own. Here hpB is used as a lowpassed noise signal.
            double jawEnv = t < 0.14 ? 0
                          : hpB * Math.Sin(Math.PI * Math.Clamp(jp, 0, 1)) * 1.1;
            // the jaw's deep low note, a grunt that decays
            jaw += Tau * (72 + 8 * Math.Sin(Tau * 6 * t)) / Rate;
            // Harmonics at 1, 1/2 and 1/3 of a 72 Hz ±8 Hz fundamental, with a 31 Hz roughness
            // tremolo. The voice ramps up over 50 ms and then decays as exp(-5t).
            double jawVoice = (Math.Sin(jaw)
                            + 0.5 * Math.Sin(2 * jaw)
                            + 0.33 * Math.Sin(3 * jaw))
                            * (1 + 0.4 * Math.Sin(Tau * 31 * t))
                            * Math.Min(1, t / 0.05) * Math.Exp(-t * 5) * 0.45;
            w[i] = (float)(streak * env + thump + jawEnv + jawVoice);
        }
        // The post chain runs in this order, so Knee works on the raw mix and Normalise sees the
        // knee-limited result.
        Fade(w, 20, 3528);
        Knee(w, 2.0f);
        Normalise(w, 0.95f);
        return w;
    }

    /// <summary>A hound's landing: a falling thump over a low noise slam,
    /// then a shaking low tone with dust that swells from 0.12 s and cuts
    /// off, and a scatter of grit clicks.</summary>
    static float[] HoundLand(int seed)
    {
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(0.7f * Rate);
        var w = new float[n];
        var noise = new Random(seed);
        double lo = 0, hp = 0, low = 0, pitch = 0;
        double aO = Alpha(320), aH = Alpha(1800);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double ws = noise.NextDouble() * 2 - 1;
            lo += (ws - lo) * aO;
            hp += (ws - hp) * aH;
            // The pitch halves from 92 Hz to 46 Hz over the first 70 ms and then holds; the Min
            // clamps the exponent at 1.
            pitch += Tau * 92 * Math.Pow(0.5, Math.Min(1, t / 0.07)) / Rate;
            // A 1.5 ms attack keeps the slam from starting on a step.
            double attack = Math.Min(1, t / 0.0015);
            double slam = Math.Sin(pitch) * Math.Exp(-t * 11) * attack * 1.5
                        + lo * Math.Exp(-t * 26) * attack * 3.0;
            double d = t - 0.12;
            // The second wave starts at 0.12 s, ramps over 80 ms and decays as exp(-3.2d). From d
            // = 0.5 (t = 0.62 s) a linear cut takes it to zero over 80 ms, reaching 0 at 0.70 s,
            // the end of the buffer.
            double wave = d < 0 ? 0
                        : Math.Min(1, d / 0.08) * Math.Exp(-d * 3.2)
                          * (d < 0.5 ? 1 : Math.Max(0, 1 - (d - 0.5) / 0.08));
            low += Tau * (150 + 30 * Math.Sin(Tau * 4 * t)) / Rate;
            // Harmonics 1, 2, 3 and 5 of a tone wobbling between 120 and 180 Hz at 4 Hz.
            double tone = (Math.Sin(low)
                        + 0.6 * Math.Sin(2 * low)
                        + 0.4 * Math.Sin(3 * low)
                        + 0.25 * Math.Sin(5 * low)) * 0.55;
            // hp - lo leaves roughly the 320–1800 Hz band of the noise.
            double rumbleDust = (hp - lo) * 1.4;
            // The 33 Hz tremolo swings between 0.2 and 1.0, giving the shaking quality.
            double momentary = (tone + rumbleDust)
                             * (0.6 + 0.4 * Math.Sin(Tau * 33 * t)) * wave;
            w[i] = (float)(slam + momentary);
        }
        // The grit clicks draw from the same Random after the main loop, so any change to the
        // loop's draw count moves every click.
        for (int d = 0; d < 14; d++)
        {
            // Raising the uniform value to the power 1.6 pushes click times toward the start,
            // within 0.008–0.228 s. Each click is at most 140 samples long, decaying with a
            // 30-sample time constant, and the at + x < n test keeps the writes inside the array.
            int at = (int)((0.008 + Math.Pow(noise.NextDouble(), 1.6) * 0.22) * Rate);
            double v = 0.3 + noise.NextDouble() * 0.4;
            for (int x = 0; x < 140 && at + x < n; x++)
                w[at + x] += (float)((noise.NextDouble() * 2 - 1) * v * Math.Exp(-x / 30.0));
        }
        Fade(w, 2, 2646);
        Knee(w, 2.2f);
        Normalise(w, 0.95f);
        return w;
    }

    /// <summary>A one-second beam hum: a 55 Hz harmonic stack with a
    /// tanh-shaped 110 Hz ring and a faint 880 Hz overtone, breathing at
    /// 3 Hz, with short coloured clicks scattered through it.</summary>
    static float[] BeamHum(int seed)
    {
        int n = Rate; // one second
        var w = new float[n];
        var noise = new Random(seed);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            // Every frequency here, including the 3 Hz breath, is a whole number of Hz. Over
            // exactly one second each sine completes whole cycles, so the waveform at the end
            // continues into its value at sample 0.
            double voice = Math.Sin(Tau * 55 * t) * 0.8
                         + Math.Sin(Tau * 110 * t) * 0.55
                         + Math.Sin(Tau * 165 * t) * 0.35
                         + Math.Sin(Tau * 220 * t) * 0.25
                         + Math.Sin(Tau * 330 * t) * 0.12;
            // tanh(4·sin) flattens the 110 Hz sine toward a square shape, which adds odd harmonics
            // that the plain stack lacks.
            double ring = Math.Tanh(Math.Sin(Tau * 110 * t) * 4.0) * 0.18
                        + Math.Sin(Tau * 880 * t) * 0.05;
            double breath = 0.8 + 0.2 * Math.Sin(Tau * 3 * t);
            w[i] = (float)((voice + ring) * breath);
        }
        // The clicks start no earlier than 0.04 s, and the n - 882 bound keeps them out of the
        // last 20 ms. Together with the missing Fade, this leaves both ends of the buffer holding
        // only the steady tone.
        for (int s = 0; s < 40; s++) // short coloured clicks
        {
            int at = (int)((0.04 + noise.NextDouble() * 0.9) * Rate);
            double v = 0.15 + noise.NextDouble() * 0.35;
            // Clicks are 60–259 samples long. The decay time constant is 30% of the length, so
            // longer clicks also ring longer.
            int len = 60 + noise.Next(200);
            for (int x = 0; x < len && at + x < n - 882; x++)
                w[at + x] += (float)((noise.NextDouble() * 2 - 1) * v * Math.Exp(-x / (len * 0.3)));
        }
        Knee(w, 1.6f);
        Normalise(w, 0.8f);
        return w;
    }

    /// <summary>A rolling ring: a low rumble pulsing at 7 Hz, a falling
    /// 44→30 Hz tone and a band of noise that swells and fades over
    /// 1.1 s.</summary>
    static float[] RingRoll(int seed)
    {
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(1.3f * Rate);
        var w = new float[n];
        var noise = new Random(seed);
        double lp1 = 0, lp2 = 0, hp = 0;
        double aR = Alpha(160), aT = Alpha(1400), aC = Alpha(300);
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double ws = noise.NextDouble() * 2 - 1;
            lp1 += (ws - lp1) * aR;
            lp2 += (ws - lp2) * aT;
            hp += (ws - hp) * aC;
            // Noise lowpassed at 160 Hz is quiet, hence the ×5. It pulses at 7 Hz between 0.2 and
            // 1.0, holds until 0.7 s, then decays as exp(-5(t - 0.7)).
            double roll = lp1 * (0.6 + 0.4 * Math.Sin(Tau * 7 * t))
                        * Math.Min(1, t / 0.05) * (t < 0.7 ? 1 : Math.Exp(-(t - 0.7) * 5)) * 5;
            // The tone glides linearly from 44 Hz to 30 Hz over the first second, then holds at 30
            // Hz for the last 0.3 s.
            phase += Tau * (44 - 14 * Math.Min(1, t / 1.0)) / Rate;
            double tapA = Math.Sin(phase) * Math.Exp(-t * 2.6) * 0.9;
            // env² is a sin² bump that peaks at 0.55 s and is near zero from 1.1 s on. It shapes
            // the 300–1400 Hz noise band made by lp2 - hp.
            double env = Math.Sin(Math.PI * Math.Clamp(t / 1.1, 0, 1));
            double bell = (lp2 - hp) * env * env * 1.6;
            w[i] = (float)(roll + tapA + bell);
        }
        Fade(w, 20, 6615);
        Knee(w, 1.8f);
        Normalise(w, MonkeySmallMaxPeak);
        return w;
    }

    /// <summary>A stone whistle: a slightly wavering tone falling from
    /// 1800 Hz over a band of noise, both growing louder to the end.</summary>
    static float[] StoneWhistle(int seed)
    {
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(0.7f * Rate);
        var w = new float[n];
        var noise = new Random(seed);
        double lp1 = 0, lp2 = 0;
        double a1 = Alpha(2500), a2 = Alpha(500);
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            // p is the progress through the 0.7 s buffer, 0→1. It drives both the pitch fall and
            // the loudness rise.
            double p = t / 0.7;
            double ws = noise.NextDouble() * 2 - 1;
            lp1 += (ws - lp1) * a1;
            lp2 += (ws - lp2) * a2;
            // Exponential fall: 1800 Hz at p = 0 to 1800 × 14/45 = 560 Hz at the end, with ±1%
            // vibrato at 9 Hz.
            phase += Tau * (1800 * Math.Pow(14.0 / 45, p) * (1 + 0.01 * Math.Sin(Tau * 9 * t))) / Rate;
            // A quadratic swell from 0.15 to 1.0, so most of the loudness comes in the last third.
            double env = 0.15 + 0.85 * p * p;
            w[i] = (float)((Math.Sin(phase) * 0.6 + (lp1 - lp2) * 0.9) * env);
        }
        Fade(w, 400, 882);
        Knee(w, 1.4f);
        Normalise(w, 0.85f);
        return w;
    }

    /// <summary>A low earth rumble over 1.5 s with five scattered bursts of
    /// grit clicks.</summary>
    static float[] GroundRumble(int seed)
    {
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(1.5 * Rate);
        var w = new float[n];
        var rnd = new Random(seed);
        var lpF = 0.0; var lpB = 0.0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            // Ramps over 0.15 s, holds until 1.0 s, then decays as exp(-4(t - 1.0)) through the
            // last half second.
            double env = Math.Min(1, t / 0.15) * (t < 1.0 ? 1 : Math.Exp(-(t - 1.0) * 4));
            double ws = rnd.NextDouble() * 2 - 1;
            lpF += (ws - lpF) * Alpha(90);
            lpB += (ws - lpB) * Alpha(260);
            // Two slow sines at unrelated rates make an uneven flutter between 0.1 and 1.0.
            double dust = 0.55 + 0.25 * Math.Sin(Tau * 4.3 * t) + 0.2 * Math.Sin(Tau * 6.7 * t + 1.1);
            // Noise lowpassed at 90 Hz and at 260 Hz is small, hence the gains of 9 and 2.
            w[i] = (float)((lpF * 9 + lpB * 2) * dust * env);
        }
        for (int h = 0; h < 5; h++)
        {
            // Five bursts start between 0.05 and 1.05 s, each with six clicks.
            double bt = 0.05 + rnd.NextDouble() * 1.0;
            for (int j = 0; j < 6; j++)
            {
                // Click j sits at j times a freshly drawn gap of 12–32 ms. The gaps are not
                // cumulative, so neighbouring clicks can overlap or swap order. The largest offset
                // is 5 × 0.032 = 0.16 s, which keeps every click before 1.21 s.
                int at = (int)((bt + j * (0.012 + rnd.NextDouble() * 0.02)) * Rate);
                double v = 0.35 + rnd.NextDouble() * 0.4;
                for (int x = 0; x < 200 && at + x < n; x++)
                    w[at + x] += (float)((rnd.NextDouble() * 2 - 1) * v * Math.Exp(-x / 45.0));
            }
        }
        Fade(w, 40, 8820);
        Knee(w, 1.9f);
        Normalise(w, 0.95f);
        return w;
    }

    /// <summary>The gatling's report: a sub thump at <paramref name="thumpHz"/>
    /// bending down, a low noise body, a sharp noise tick and a faint high
    /// ping around 0.1 s.</summary>
    static float[] GatlingRound(int seed, double thumpHz)
    {
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(0.2 * Rate);
        var w = new float[n];
        var noise = new Random(seed);
        double a = Alpha(2400), b = Alpha(380);
        double lp1 = 0, lp2 = 0, low = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double ws = noise.NextDouble() * 2 - 1;
            lp1 += (ws - lp1) * a;
            lp2 += (ws - lp2) * b;
            // The frequency falls to 0.42 of thumpHz over 40 ms and then holds. For 118 Hz, that
            // is about 49.6 Hz.
            low += Tau * thumpHz * Math.Pow(0.42, Math.Min(1, t / 0.04)) / Rate;
            // A 1.2 ms attack, shared by the thump and the 380 Hz noise body, avoids a step at
            // sample 0.
            double thumpEnv = Math.Min(1, t / 0.0012);
            double thump = (Math.Sin(low) + 0.3 * Math.Sin(2 * low))
                    * Math.Exp(-t * 17) * thumpEnv * 1.6;
            double bodyV = lp2 * Math.Exp(-t * 32) * thumpEnv * 3.4;
            double tickEnv = Math.Exp(-t * 105);
            // Subtracting 70% of the 2400 Hz lowpass tilts the noise bright without removing all
            // of the low end.
            double tick = (ws - lp1 * 0.7) * tickEnv * 1.1;
            // A Gaussian window centred at 0.105 s: the exponent -(dt²)/6e-6 gives a standard
            // deviation of about 1.7 ms, so the ping is a brief blip in the middle of the 0.2 s
            // buffer.
            double ping = (Math.Sin(Tau * 1850 * t) + 0.6 * Math.Sin(Tau * 3100 * t))
                        * Math.Exp(-(t - 0.105) * (t - 0.105) / 6.0e-6) * 0.18;
            w[i] = (float)(thump + bodyV + tick + ping);
        }
        Fade(w, 2, 1764);
        Knee(w, 2.8f);
        Normalise(w, 0.98f);
        return w;
    }

    /// <summary>A plane's armour meeting a round: a falling clink, a set of
    /// slightly detuned metal modes over <paramref name="metalHz"/>, a band
    /// of hiss and a soft high ping, with short noise stitches scattered
    /// over the first 0.4 s.</summary>
    static float[] PlaneHit(int seed, double metalHz)
    {
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(0.7f * Rate);
        var w = new float[n];
        var noise = new Random(seed);
        double a = Alpha(900), b = Alpha(3600), d = Alpha(1400);
        double lp1 = 0, lp2 = 0, hp = 0;
        // Mode ratios to metalHz. The close pair 1.0 and 1.016 beats: at 430 Hz that is about 6.9
        // Hz.
        double[] modes = { 1.0, 1.016, 2.72, 4.39, 6.31, 8.1 };
        double[] ringA = { 0.55, 0.45, 0.40, 0.30, 0.20, 0.12 };
        double[] ringB = { 7.0, 7.5, 10.0, 13.0, 17.0, 22.0 };
        // ToArray draws the six ±1% detune factors once, here, before any per-sample noise. Left
        // lazy, Select would draw again on each access inside the loop.
        double[] mRatios = modes.Select(_ => 1 + (noise.NextDouble() - 0.5) * 0.02).ToArray();
        double clink = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double ws = noise.NextDouble() * 2 - 1;
            lp1 += (ws - lp1) * a;
            lp2 += (ws - lp2) * b;
            hp += (ws - hp) * d;
            // The clink falls from 130 Hz to 130 × 0.45 = 58.5 Hz over 80 ms.
            clink += Tau * 130 * Math.Pow(0.45, Math.Min(1, t / 0.08)) / Rate;
            double clinkEnv = Math.Min(1, t / 0.0015);
            double tick = Math.Sin(clink) * Math.Exp(-t * 11) * clinkEnv * 1.3;
            double ring = 0;
            for (int r = 0; r < modes.Length; r++)
                ring += Math.Sin(Tau * metalHz * modes[r] * mRatios[r] * t)
                      * ringA[r] * Math.Exp(-t * ringB[r]);
            // lp2 - lp1 leaves roughly the 900–3600 Hz band; ws - hp on the next line keeps the
            // noise above about 1400 Hz.
            double hiss = (lp2 - lp1) * Math.Exp(-t * 14) * clinkEnv * 2.6;
            double ping = (ws - hp) * Math.Exp(-t * 6) * Math.Min(1, t / 0.05) * 0.25;
            w[i] = (float)(tick + ring * clinkEnv + hiss + ping);
        }
        int hInterval = 220; // stitch length in samples
        for (int h = 0; h < 22; h++)
        {
            // Stitch start times run from 0.008 to 0.408 s, skewed early by the 1.8 exponent.
            // Later stitches are quieter through exp(-5·bt).
            double bt = 0.008 + Math.Pow(noise.NextDouble(), 1.8) * 0.4;
            double hv = 0.8 * Math.Exp(-bt * 5) * (0.5 + noise.NextDouble());
            // Each stitch gets its own highpass cutoff, 1200–3600 Hz, and hp2 starts from zero for
            // each one.
            double hd = Alpha(1200 + noise.NextDouble() * 2400);
            int at = (int)(bt * Rate);
            double hp2 = 0;
            // The <= bound makes each stitch 221 samples long. Its 66.15-sample decay constant is
            // 1.5 ms at 44.1 kHz.
            for (int x = 0; x <= hInterval && at + x < n; x++)
            {
                double ws = noise.NextDouble() * 2 - 1;
                hp2 += (ws - hp2) * hd;
                w[at + x] += (float)((ws - hp2) * hv * Math.Exp(-x / 66.15));
            }
        }
        Fade(w, 2, 5292);
        Knee(w, 2.3f);
        Normalise(w, 0.97f);
        return w;
    }

    /// <summary>A scorch on a plane: a low warm thud with a wavering body
    /// that swells and fades over 0.4 s, with smoky crackles.</summary>
    static float[] PlaneScorch(int seed)
    {
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(0.4 * Rate);
        var w = new float[n];
        var noise = new Random(seed);
        double lp = 0;
        double low = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double ws = noise.NextDouble() * 2 - 1;
            lp += (ws - lp) * Alpha(2200);
            // A half-sine over exactly the 0.4 s buffer, so it is zero at both ends and peaks at
            // 0.2 s.
            double thudEnv = Math.Sin(Math.PI * t / 0.4);
            // ws - lp keeps the noise above about 2200 Hz.
            double thud = (ws - lp) * thudEnv * 0.55;
            // The body falls linearly from 95 Hz to 70 Hz across the buffer, wobbling ±6 Hz at 7
            // Hz, and uses the first and third harmonics.
            low += Tau * (95 - 25 * t / 0.4 + 6 * Math.Sin(Tau * 7 * t)) / Rate;
            double body = (Math.Sin(low) + 0.5 * Math.Sin(3 * low)) * thudEnv * 0.35;
            w[i] = (float)(thud + body);
        }
        for (int s = 0; s < 16; s++)
        {
            // The start is kept below n - 200, so every 120-sample crackle fits inside the buffer.
            int at = (int)(noise.NextDouble() * (n - 200));
            double v = 0.5 + noise.NextDouble() * 0.7;
            for (int x = 0; x < 120 && at + x < n; x++)
                w[at + x] += (float)((noise.NextDouble() * 2 - 1) * v * Math.Exp(-x / 25.0));
        }
        Fade(w, 40, 3528);
        Knee(w, 1.8f);
        Normalise(w, 0.85f);
        return w;
    }

    /// <summary>A round striking: a bright noise tick, a falling 240 Hz
    /// ping over a low noise body, and a few grit clicks.</summary>
    static float[] RoundStrike(int seed)
    {
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(0.18 * Rate);
        var w = new float[n];
        var noise = new Random(seed);
        double a = Alpha(3000), b = Alpha(700);
        double lp1 = 0, lp2 = 0, ping = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double ws = noise.NextDouble() * 2 - 1;
            lp1 += (ws - lp1) * a;
            lp2 += (ws - lp2) * b;
            // The ping falls from 240 Hz to 120 Hz within 20 ms.
            ping += Tau * 240 * Math.Pow(0.5, Math.Min(1, t / 0.02)) / Rate;
            // exp(-140t) decays with a time constant of about 7 ms, so the tick is gone well
            // before the 0.18 s end.
            double tick = (ws - lp1 * 0.5) * Math.Exp(-t * 140) * 1.2;
            double body = Math.Sin(ping) * Math.Exp(-t * 45) * 0.9 + lp2 * Math.Exp(-t * 50) * 1.6;
            w[i] = (float)(tick + body);
        }
        for (int h = 0; h < 5; h++)
        {
            // Five clicks between 0.02 and 0.11 s, each up to 160 samples long.
            int at = (int)((0.02 + noise.NextDouble() * 0.09) * Rate);
            double v = 0.25 + noise.NextDouble() * 0.3;
            for (int x = 0; x < 160 && at + x < n; x++)
                w[at + x] += (float)((noise.NextDouble() * 2 - 1) * v * Math.Exp(-x / 40.0));
        }
        Fade(w, 2, 1764);
        Knee(w, 2f);
        Normalise(w, MonkeySmallMaxPeak);
        return w;
    }

    /// <summary>A strike on a face: four bright decaying partials, a short
    /// noise knock and a falling 160 Hz ping.</summary>
    static float[] FaceStrike(int seed)
    {
        double Alpha(double hz) { return 1 - Math.Exp(-Tau * hz / Rate); }
        int n = (int)(0.25 * Rate);
        var w = new float[n];
        var noise = new Random(seed);
        double a = Alpha(4000);
        double lp = 0, ping = 0;
        double[] parts = { 2350, 3720, 5180, 6890 };
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double ws = noise.NextDouble() * 2 - 1;
            lp += (ws - lp) * a;
            // The ping falls from 160 Hz to 96 Hz over 30 ms.
            ping += Tau * 160 * Math.Pow(0.6, Math.Min(1, t / 0.03)) / Rate;
            double body = 0;
            for (int p = 0; p < parts.Length; p++)
                body += Math.Sin(Tau * parts[p] * t)
                      * Math.Exp(-t * (22 + 9 * p)) * (0.5 - 0.09 * p);
            double knock = (ws - lp * 0.4) * Math.Exp(-t * 160) * 1.0;
            double pingS = Math.Sin(ping) * Math.Exp(-t * 30) * 0.8;
            w[i] = (float)(body + knock + pingS);
        }
        Fade(w, 2, 2205);
        Knee(w, 1.6f);
        Normalise(w, 0.9f);
        return w;
    }

    /// <summary>The boss's roar: a buzzy nine-harmonic voice that rises
    /// for half a second and then sags, throbbing roughly, over a growl an
    /// octave down and low noise, all smoothed by a one-pole lowpass.</summary>
    static float[] BossRoar(int seed)
    {
        int n = (int)(2.6f * Rate);
        var w = new float[n];
        var rnd = new Random(seed);
        double phase = 0, subPhase = 0, throbPhase = 0, lp = 0;
        double a = 1 - Math.Exp(-Tau * 900 / Rate);
        double smooth = 0;
        double b = 1 - Math.Exp(-Tau * 2600 / Rate);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            // The pitch rises linearly from 46 Hz to 70 Hz over 0.5 s, then sags to 38 Hz by 2.6
            // s, the end of the buffer.
            double f = t < 0.5 ? 46 + 24 * (t / 0.5) : 70 - 32 * Math.Min(1, (t - 0.5) / 2.1);
            f *= 1 + 0.015 * Math.Sin(Tau * 5.5 * t);
            phase += Tau * f / Rate;
            // The sub-oscillator runs at half the main frequency, an octave down, and decays as
            // exp(-1.6t).
            subPhase += Tau * (f * 0.5) / Rate;
            throbPhase += Tau * (28 + 6 * Math.Sin(Tau * 0.7 * t)) / Rate;
            double buzz = 0;
            for (int h = 1; h <= 9; h++)
                buzz += Math.Sin(phase * h + h * 0.7) / h;
            // The throb rate wanders between 22 and 34 Hz, and its depth is redrawn every sample
            // within 0.2–1.0, which roughens it. This draw comes before ws, so reordering the two
            // changes the noise.
            double throb = 0.55 + 0.45 * Math.Sin(throbPhase) * (0.6 + 0.4 * (rnd.NextDouble() * 2 - 1));
            double ws = rnd.NextDouble() * 2 - 1;
            lp += (ws - lp) * a;
            double env = Math.Min(1, t / 0.22) * (t < 1.6 ? 1 : Math.Exp(-(t - 1.6) * 2.6));
            double sub = Math.Sin(subPhase) * Math.Exp(-t * 1.6) * 0.9;
            double mix = (buzz * throb * 0.9 + lp * 1.6 + sub) * env;
            // A final 2600 Hz one-pole lowpass over the whole mix softens the upper buzz harmonics
            // and the noise.
            smooth += (mix - smooth) * b;
            w[i] = (float)smooth;
        }
        Fade(w, 8, 13230);
        Knee(w, 2.6f);
        Normalise(w, 0.97f);
        return w;
    }

    /// <summary>A beam charging up: two tones a fifth apart sweeping up from
    /// 160 Hz with a quickening wobble and rising hiss, growing louder over
    /// 1.35 s.</summary>
    static float[] BeamCharge(int seed)
    {
        int n = (int)(1.35 * Rate);
        var w = new float[n];
        var rnd = new Random(seed);
        double phase1 = 0, phase2 = 0, wobble = 0, lp = 0;
        double a = 1 - Math.Exp(-Tau * 5000 / Rate);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double p = t / 1.35;
            // Because of the p² exponent, the sweep starts slowly and speeds up, ending at 160 ×
            // 8.75 = 1400 Hz.
            double f = 160 * Math.Pow(8.75, p * p);
            phase1 += Tau * f / Rate;
            // 1.503 is a fifth (3:2) made slightly sharp, so the two tones beat gently.
            phase2 += Tau * f * 1.503 / Rate;
            // The wobble quickens from 6 Hz to 40 Hz as the charge builds.
            wobble += Tau * (6 + 34 * p) / Rate;
            double ws = rnd.NextDouble() * 2 - 1;
            lp += (ws - lp) * a;
            double tone = (Math.Sin(phase1) + 0.45 * Math.Sin(phase2)) * (0.7 + 0.3 * Math.Sin(wobble));
            // ws - lp keeps the noise above about 5000 Hz, and it grows linearly with progress.
            double hiss = (ws - lp) * 0.5 * p;
            w[i] = (float)((tone * 0.8 + hiss) * Math.Min(1, t / 0.08) * (0.35 + 0.65 * p));
        }
        Fade(w, 8, 1323);
        Normalise(w, 0.85f);
        return w;
    }

    /// <summary>A beam firing: three detuned saw voices around 108 Hz with a
    /// crackling hiss, an opening noise blast, held for 1.4 s and then
    /// fading, smoothed by a one-pole lowpass.</summary>
    static float[] BeamFire(int seed)
    {
        // Maps any phase to a −1..1 sawtooth: x = phase/2π, then 2(x - round(x)). For example,
        // phase = π/2 gives x = 0.25 and floor(0.75) = 0, so 0.5. Floor handles the phase growing
        // without wrapping.
        double Saw(double phase) { return 2 * (phase / Tau - Math.Floor(phase / Tau + 0.5)); }
        int n = (int)(2.2 * Rate);
        var w = new float[n];
        var rnd = new Random(seed);
        double phase1 = 0, phase2 = 0, phase3 = 0, vibrato = 0, lp = 0;
        double a = 1 - Math.Exp(-Tau * 3000 / Rate);
        double smooth = 0;
        double b = 1 - Math.Exp(-Tau * 5200 / Rate);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            vibrato += Tau * 7 / Rate;
            phase1 += Tau * (108 + 3 * Math.Sin(vibrato)) / Rate;
            // 111.5 Hz against the 108 Hz voice beats at about 3.5 Hz. The 219 Hz voice sits just
            // above twice 108.
            phase2 += Tau * 111.5 / Rate;
            phase3 += Tau * 219 / Rate;
            double saws = Saw(phase1) + Saw(phase2) * 0.8 + Saw(phase3) * 0.45;
            double ws = rnd.NextDouble() * 2 - 1;
            lp += (ws - lp) * a;
            // About 2% of samples, chosen by a separate draw after ws, get a ×3 spike, which makes
            // the crackle.
            double crackle = (ws - lp) * (rnd.NextDouble() < 0.02 ? 3 : 0.35);
            // The opening blast sits outside env, so it is at full level from sample 0 and decays
            // as exp(-40t).
            double blast = (ws - lp) * Math.Exp(-t * 40) * 2;
            // Ramps over 20 ms, holds until 1.4 s, then decays as exp(-4(t - 1.4)) through the
            // last 0.8 s.
            double env = Math.Min(1, t / 0.02) * (t < 1.4 ? 1 : Math.Exp(-(t - 1.4) * 4));
            double mix = (saws * 0.45 + crackle * 0.5) * env + blast;
            smooth += (mix - smooth) * b;
            w[i] = (float)smooth;
        }
        Fade(w, 4, 8820);
        Knee(w, 1.8f);
        Normalise(w, 0.9f);
        return w;
    }

    /// <summary>A shard's screech: a warbling tone falling from 2600 Hz with
    /// a bright noise edge, decaying over 0.55 s.</summary>
    static float[] ShardScreech(int seed)
    {
        int n = (int)(0.55 * Rate);
        var w = new float[n];
        var rnd = new Random(seed);
        double phase = 0, warble = 0, lp = 0;
        double a = 1 - Math.Exp(-Tau * 3500 / Rate);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            warble += Tau * 85 / Rate;
            // The pitch falls exponentially from 2600 Hz to 2600 × 0.55 = 1430 Hz at the end of
            // the buffer, with a ±6% warble at 85 Hz.
            double f = 2600 * Math.Pow(0.55, t / 0.55) * (1 + 0.06 * Math.Sin(warble));
            phase += Tau * f / Rate;
            double ws = rnd.NextDouble() * 2 - 1;
            lp += (ws - lp) * a;
            // The 2.01 ratio puts the upper partial just off the octave, so it beats against the
            // fundamental.
            double tone = Math.Sin(phase) + 0.3 * Math.Sin(phase * 2.01);
            double hiss = (ws - lp) * 0.6;
            // Ramps over 30 ms, then decays as exp(-4.5t). By 0.55 s the level is down to about
            // 8%.
            double env = Math.Min(1, t / 0.03) * Math.Exp(-t * 4.5);
            w[i] = (float)((tone * 0.8 + hiss) * env);
        }
        Fade(w, 4, 2205);
        Normalise(w, 0.8f);
        return w;
    }
}
