/*
 * Builds the big-monkey calls (howler, longnose, ape and king) as float sample buffers at 44100
 * samples per second. Each generator seeds one Random, allocates a buffer from its length, and
 * mixes one or more MonkeyBigVoice results into it at start offsets in seconds. Each voice is a
 * species throat plus a MonkeyBigCall whose contours are flat arrays of alternating time (seconds
 * from that voice's start) and value. The mixed buffer then goes through MonkeyBigFinish and is
 * returned. MonkeyBigHonk and MonkeyBigSnort return voiced samples instead of mixing, so the
 * longnose calls can place them at their own times.
 */
namespace Belnozo.Audio;

/// <summary>
/// The creature voices, built by a formant synthesizer rather than by hand:
/// each call is an authored contour (pitch, loudness, fold opening, chaos,
/// sub, breath, flutter) over seconds, voiced through a species throat and
/// mixed into one buffer.
/// </summary>
public static partial class SoundSmith
{
    // ----- the monkeybig house -----
    //
    // Howler, longnose, ape and king each voice their calls through their
    // own throat.

    /// <summary>Howler die: a falling howl that roughens and flutters
    /// slower as it goes, then a short breathy gag.</summary>
    static float[] MonkeyBigHowlerDie(int seed, double hz, double seconds)
    {
        // The same Random is handed to every voice in turn. A seed gives repeatable output only
        // while the order of the voice calls stays the same, because reordering them changes which
        // draws each voice gets.
        var rng = new Random(seed);
        // The howl ends at gagAt, and the gag starts 0.02 s earlier and runs 0.22 s, ending at
        // seconds - 0.04. For example, seconds = 1.5 gives gagAt 1.26, with the gag running from
        // 1.24 to 1.46.
        var gagAt = seconds - 0.24;
        // The buffer gets 0.1 s of tail past seconds, and the int cast truncates: 1.5 s gives
        // 44100 * 1.6 = 70560 samples.
        var buffer = new float[(int)(44100 * (seconds + 0.1))];
        // Most contour times scale with gagAt, but the 0.04 and 0.12 points are fixed. Pitch times
        // stay rising only while gagAt * 0.4 exceeds 0.12, that is, while seconds is above 0.54.
        // Flutter depth rises from 0.3 to 0.85 while its rate falls from 30 to 18 to 6, so the
        // wobble gets slower and deeper toward the end.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigHowlerThroat, new MonkeyBigCall
        {
            Seconds = gagAt,
            Pitch = new[] { 0.0, hz * 1.25, 0.12, hz * 1.35, gagAt * 0.4, hz * 0.95, gagAt * 0.75, hz * 0.6, gagAt, hz * 0.42 },
            Loud = new[] { 0.0, 0, 0.04, 1.0, 0.25, 0.9, gagAt * 0.5, 0.7, gagAt * 0.7, 0.45, gagAt, 0.0 },
            Open = new[] { 0.0, 0.2, 0.1, 0.9, gagAt * 0.55, 0.65, gagAt, 0.15 },
            Chaos = new[] { 0.0, 0.55, gagAt * 0.5, 0.7, gagAt, 0.95 },
            Sub = new[] { 0.0, 0.25, gagAt * 0.6, 0.6, gagAt, 0.5 },
            Breath = new[] { 0.0, 0.2, gagAt, 0.6 },
            Flutter = new[] { 0.0, 0.3, gagAt * 0.5, 0.6, gagAt, 0.85 },
            FlutterHz = new[] { 0.0, 30, gagAt * 0.5, 18, gagAt, 6 },
            Jitter = 0.014,
        }), 1.0, 0.0);
        // The gag is half-voiced, mostly breath and chaos, at about half the howl's pitch. It
        // starts 0.02 s before gagAt so that it overlaps the howl's last fade rather than
        // following a silent gap.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigHowlerThroat, new MonkeyBigCall
        {
            Seconds = 0.22,
            Pitch = new[] { 0.0, hz * 0.55, 0.22, hz * 0.45 },
            Loud = new[] { 0.0, 0, 0.05, 0.22, 0.22, 0.0 },
            Voicing = new[] { 0.0, 0.5 },
            Open = new[] { 0.0, 0.1 },
            Chaos = new[] { 0.0, 0.9 },
            Breath = new[] { 0.0, 0.8 },
        }), 1.0, gagAt - 0.02);
        return MonkeyBigFinish(buffer, 0.16, 0.05, 2.6f, 0.9f, 0.12);
    }

    /// <summary>Shared longnose honk, varied per call by pitch, length,
    /// level and opening; an optional bray sets the flutter depth and
    /// rate.</summary>
    static float[] MonkeyBigHonk(Random rng, double hz, double seconds, double level, double open, double bray, double brayHz) => MonkeyBigVoice(rng, MonkeyBigLongnoseThroat, new MonkeyBigCall
    {
        Seconds = seconds + 0.04,
        Pitch = new[] { 0.0, hz * 1.08, 0.025, hz * 1.14, seconds, hz * 0.86 },
        Loud = new[] { 0.0, 0, 0.008, level, seconds * 0.45, level * 0.85, seconds, 0.0 },
        Open = new[] { 0.0, open, seconds, open * 0.6 },
        Chaos = new[] { 0.0, 0.12 },
        Sub = new[] { 0.0, 0.18 },
        Breath = new[] { 0.0, 0.3, 0.03, 0.12, seconds, 0.2 },
        Flutter = bray > 0 ? new[] { 0.0, 0.2, 0.08, bray, seconds, bray } : new[] { 0.0, 0.22 },
        FlutterHz = bray > 0 ? new[] { 0.0, brayHz } : new[] { 0.0, 46 },
        Tilt = 1.0,
        Bright = 0.4,
        Jitter = 0.01,
    });

    /// <summary>The longnose's signature: a quick unvoiced snort — pure
    /// breath with a little flutter.</summary>
    static float[] MonkeyBigSnort(Random rng, double seconds, double level) => MonkeyBigVoice(rng, MonkeyBigLongnoseThroat, new MonkeyBigCall
    {
        Seconds = seconds,
        Pitch = new[] { 0.0, 200.0 },
        Loud = new[] { 0.0, 0, 0.01, level, seconds * 0.4, level * 0.6, seconds, 0.0 },
        Voicing = new double[2], Open = new double[2],
        Breath = new[] { 0.0, 1.0 },
        Flutter = new[] { 0.0, 0.35 }, FlutterHz = new[] { 0.0, 55.0 },
    });

    /// <summary>Longnose cries at 1/2/3 honks after a snort, each count
    /// with its own lengths and levels; a single honk trails off in
    /// huffs.</summary>
    static float[] MonkeyBigLongnoseCry(int seed, double hz, int honks)
    {
        var rng = new Random(seed);
        // Each entry is both a honk's length and the base of its spacing. Any count other than 1
        // or 2 takes the three-entry table, and the loop reads one entry per honk, so honks is
        // expected to be 1, 2 or 3.
        var gaps = honks == 1 ? new[] { 0.34 } : honks == 2 ? new[] { 0.17, 0.13 } : new[] { 0.12, 0.16, 0.11 };
        // The total length is a 0.06 s lead, the honk lengths, 0.075 s between honks, and then a
        // tail of 0.32 s for a single honk (room for the huffs) or 0.12 s otherwise. Two honks
        // give 0.06 + 0.30 + 0.075 + 0.12 = 0.555 s (24475 samples). One or three honks both come
        // to 0.72 s.
        var nudgeAfter = 0.06 + gaps.Sum() + 0.075 * (honks - 1) + (honks == 1 ? 0.32 : 0.12);
        var buffer = new float[(int)(44100 * nudgeAfter)];
        // The snort runs from 0 to 0.07 s, and the first honk starts at 0.05, so the two overlap
        // briefly.
        MonkeyBigMix(buffer, MonkeyBigSnort(rng, 0.07, 0.5), 1.0, 0.0);
        var at = 0.05;
        for (int i = 0; i < honks; i++)
        {
            // With three honks the middle one is the loudest (1.0, others 0.78). Otherwise the
            // first honk is at 1.0 and later ones at 0.75.
            var level = honks == 3 ? (i == 1 ? 1.0 : 0.78) : (i == 0 ? 1.0 : 0.75);
            // The middle of three honks is raised to 1.06 * hz. Otherwise each honk drops 4%: with
            // hz = 400, the second honk is 384 Hz.
            var pitch = hz * (honks == 3 && i == 1 ? 1.06 : 1 - 0.04 * i);
            // MonkeyBigHonk voices gaps[i] + 0.04 s, so each honk spills 0.04 s into the 0.075 s
            // pause after it.
            MonkeyBigMix(buffer, MonkeyBigHonk(rng, pitch, gaps[i], level, 0.12, 0, 0), 1.0, at);
            // After the loop, at = 0.05 + the sum of gaps + 0.075 * honks, which is one pause past
            // the last honk.
            at += gaps[i] + 0.075;
        }
        if (honks == 1)
            MonkeyBigMix(buffer, MonkeyBigHuffs(rng, MonkeyBigLongnoseThroat, hz * 1.2, 3, 0.08, 0.4), 0.8, at - 0.075 + 0.02);
        return MonkeyBigFinish(buffer, 0.12, 0.04, 1.7f, 0.88f, 0.06);
    }

    /// <summary>Longnose alarm: a high vibrato call, then either one long
    /// braying honk (1 honk) or three falling honks.</summary>
    static float[] MonkeyBigLongnoseAlarm(int seed, double seconds, int honks)
    {
        var rng = new Random(seed);
        var one = (honks == 1);
        // atoms is the length of the opening call: 0.48 s before the single bray, and 0.36 s
        // before the three honks.
        var atoms = one ? 0.48 : 0.36;
        var buffer = new float[(int)(44100 * (seconds + 0.1))];
        // The opening call uses fixed pitches from 430 to 650 Hz rather than a caller's hz. It
        // runs 0.1 s past atoms, where its pitch falls to 330, under the honks that start at atoms
        // - 0.02.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigLongnoseThroat, new MonkeyBigCall
        {
            Seconds = atoms + 0.1,
            Pitch = new[] { 0.0, 430, 0.06, 600, atoms * 0.7, 650, atoms, 560, atoms + 0.1, 330 },
            Loud = new[] { 0.0, 0, 0.02, 0.85, atoms * 0.75, 1.0, atoms + 0.08, 0.0 },
            Open = new[] { 0.0, 0.7, 0.05, 1.0, atoms, 0.95, atoms + 0.08, 0.1 },
            Chaos = new[] { 0.0, 0.3, atoms, 0.2 },
            Sub = new[] { 0.0, 0.15 },
            Breath = new[] { 0.0, 0.25 },
            Tilt = 1.0,
            Bright = 0.45,
            VibratoHz = 7,
            Vibrato = 0.02,
            MaxHz = 8000,
        }), 0.9, 0.0);
        if (one)
        {
            // The bray fills the rest of the call. With seconds = 1.2 and atoms = 0.48, gap is
            // 0.68; the honk starts at 0.46, voices 0.72 s, and ends at 1.18 = seconds - 0.02,
            // inside the seconds + 0.1 buffer.
            var gap = seconds - atoms - 0.04;
            // A positive bray (0.55) switches MonkeyBigHonk to a flutter ramp that reaches that
            // depth by 0.08 s at 10 Hz, in place of its default 0.22 at 46 Hz.
            MonkeyBigMix(buffer, MonkeyBigHonk(rng, 250, gap, 1.0, 0.2, 0.55, 10), 1.0, atoms - 0.02);
        }
        else
        {
            // In the three-honk branch, seconds only sizes the buffer. The honks start at 0.34,
            // 0.60 and 0.84 s with the 0.06 s pauses, and the last one voices 0.34 s, ending at
            // 1.18 s.
            var gaps = new[] { 0.2, 0.18, 0.3 };
            var at = atoms - 0.02;
            for (int i = 0; i < gaps.Length; i++)
            {
                // Each step lowers pitch by 14 Hz and level by 0.1: 262, 248, 234 Hz at 1.0, 0.9,
                // 0.8.
                MonkeyBigMix(buffer, MonkeyBigHonk(rng, 262 - 14 * i, gaps[i], 1.0 - 0.1 * i, 0.2, 0, 0), 1.0, at);
                at += gaps[i] + 0.06;
            }
        }
        return MonkeyBigFinish(buffer, 0.16, 0.045, 1.9f, 0.92f, 0.1);
    }

    /// <summary>Longnose hit: a snort, then a down-bent squeal or two
    /// short honks.</summary>
    static float[] MonkeyBigLongnoseHurt(int seed, double hz, double seconds, int honks)
    {
        var rng = new Random(seed);
        // The buffer adds only 0.06 s of tail, because every part here ends by seconds or by a
        // fixed time.
        var buffer = new float[(int)(44100 * (seconds + 0.06))];
        // The snort runs from 0 to 0.05 s, and everything after it starts at 0.03 s, overlapping
        // the snort.
        MonkeyBigMix(buffer, MonkeyBigSnort(rng, 0.05, 0.6), 1.0, 0.0);
        if (honks == 1)
        {
            // d makes the squeal that starts at 0.03 end exactly at seconds.
            var d = seconds - 0.03;
            // The pitch bends down from 1.6 * hz: with hz = 300 it goes 480 Hz, then 420 at 0.05
            // s, then 270 at the end.
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigLongnoseThroat, new MonkeyBigCall
            {
                Seconds = d,
                Pitch = new[] { 0.0, hz * 1.6, 0.05, hz * 1.4, d, hz * 0.9 },
                Loud = new[] { 0.0, 0, 0.008, 1.0, d * 0.4, 0.8, d, 0.0 },
                Open = new[] { 0.0, 0.45, d, 0.15 },
                Chaos = new[] { 0.0, 0.3, d, 0.2 },
                Sub = new[] { 0.0, 0.2 },
                Breath = new[] { 0.0, 0.3 },
                Flutter = new[] { 0.0, 0.25 },
                FlutterHz = new[] { 0.0, 46 },
                Tilt = 1.0, Bright = 0.45,
            }), 1.0, 0.03);
        }
        else
        {
            // The two honks start at 0.03 and 0.20 s and voice 0.15 and 0.17 s, so the second ends
            // at 0.37 s whatever seconds is; seconds only sizes the buffer in this branch.
            MonkeyBigMix(buffer, MonkeyBigHonk(rng, hz * 1.35, 0.11, 1.0, 0.3, 0, 0), 1.0, 0.03);
            MonkeyBigMix(buffer, MonkeyBigHonk(rng, hz * 1.2, 0.13, 0.85, 0.25, 0, 0), 1.0, 0.03 + 0.17);
        }
        return MonkeyBigFinish(buffer, 0.1, 0.04, 1.8f, 0.86f, 0.05);
    }

    /// <summary>Longnose die: a descending honk-gargle done as one call,
    /// then two snorts.</summary>
    static float[] MonkeyBigLongnoseDie(int seed, double hz, double seconds)
    {
        var rng = new Random(seed);
        // The gargle leaves the last 0.30 s for the snorts.
        var d = seconds - 0.30;
        var buffer = new float[(int)(44100 * (seconds + 0.1))];
        // Over the gargle, the opening closes to 0 while chaos, sub and flutter depth rise and the
        // flutter rate drops from 40 to 9.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigLongnoseThroat, new MonkeyBigCall
        {
            Seconds = d,
            Pitch = new[] { 0.0, hz * 1.15, 0.10, hz * 1.20, d * 0.5, hz * 0.8, d * 0.8, hz * 0.55, d, hz * 0.45 },
            Loud = new[] { 0.0, 0, 0.02, 1.0, d * 0.45, 0.75, d * 0.8, 0.35, d, 0.0 },
            Open = new[] { 0.0, 0.4, d, 0.0 },
            Chaos = new[] { 0.0, 0.15, d * 0.6, 0.45, d, 0.7 },
            Sub = new[] { 0.0, 0.2, d, 0.55 },
            Breath = new[] { 0.0, 0.2, d, 0.4 },
            Flutter = new[] { 0.0, 0.2, d * 0.5, 0.45, d, 0.8 },
            FlutterHz = new[] { 0.0, 40, d, 9 },
            Tilt = 1.0, Bright = 0.4,
        }), 1.0, 0.0);
        // The first snort spans d - 0.04 to d + 0.08, overlapping the gargle's fade.
        MonkeyBigMix(buffer, MonkeyBigSnort(rng, 0.12, 0.3), 1.0, d - 0.04);
        // The second snort spans d + 0.12 to d + 0.26, which is seconds - 0.04, so both snorts fit
        // inside the buffer's 0.1 s tail margin.
        MonkeyBigMix(buffer, MonkeyBigSnort(rng, 0.14, 0.18), 1.0, d + 0.12);
        return MonkeyBigFinish(buffer, 0.14, 0.045, 1.7f, 0.88f, 0.10);
    }

    /// <summary>Ape bark: chesty single — a steep up-sweep into a flat
    /// chest middle, fading.</summary>
    static float[] MonkeyBigApeBark(int seed, double hz, double seconds)
    {
        var rng = new Random(seed);
        var buffer = new float[(int)(44100 * (seconds + 0.08))];
        // With hz = 200 the pitch goes 184 Hz, then 280 at 0.05 s, 260 at 0.16 s, and 160 at the
        // end. The fixed 0.16 s point stays before the final point only while seconds exceeds
        // 0.16.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
        {
            Seconds = seconds,
            Pitch = new[] { 0.0, hz * 0.92, 0.05, hz * 1.4, 0.16, hz * 1.3, seconds, hz * 0.8 },
            Loud = new[] { 0.0, 0, 0.015, 1.0, seconds * 0.5, 0.8, seconds, 0.0 },
            Open = new[] { 0.0, 0.1, 0.09, 1.0, seconds, 0.55 },
            Chaos = new[] { 0.0, 0.3, 0.1, 0.5, seconds, 0.35 },
            Sub = new[] { 0.0, 0.4, seconds, 0.3 },
            Breath = new[] { 0.0, 0.5, 0.04, 0.18, seconds, 0.25 },
            Flutter = new[] { 0.0, 0.15 },
            FlutterHz = new[] { 0.0, 22 },
            Tilt = 1.15,
            Bright = 0.45,
            Jitter = 0.01,
        }), 1.0, 0.0);
        return MonkeyBigFinish(buffer, 0.14, 0.045, 1.9f, 0.9f, 0.07);
    }

    /// <summary>Ape belch: two short chest calls, the second lower and
    /// quieter.</summary>
    static float[] MonkeyBigApeBelch(int seed, double hz)
    {
        var rng = new Random(seed);
        // The buffer is a fixed 0.7 s. The two calls span 0 to 0.25 s and 0.33 to 0.55 s.
        var buffer = new float[(int)(44100 * 0.7)];
        var at = new[] { 0.0, 0.33 };
        var dur = new[] { 0.25, 0.22 };
        for (int i = 0; i < 2; i++)
        {
            // The second call is pitched at 0.9 * hz, and its loudness contour below peaks at 0.72
            // instead of 1.0.
            var h = hz * (i == 0 ? 1.0 : 0.9);
            var d = dur[i];
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
            {
                Seconds = d,
                Pitch = new[] { 0.0, h * 1.05, 0.04, h * 1.1, d, h * 0.85 },
                Loud = new[] { 0.0, 0, 0.015, i == 0 ? 1.0 : 0.72, d * 0.5, i == 0 ? 0.8 : 0.55, d, 0.0 },
                Open = new[] { 0.0, 0.15, 0.05, 0.45, d, 0.3 },
                Chaos = new[] { 0.0, 0.2 },
                Sub = new[] { 0.0, 0.45 },
                Breath = new[] { 0.0, 0.35, 0.03, 0.15 },
                Flutter = new[] { 0.0, 0.2 },
                FlutterHz = new[] { 0.0, 19 },
                Jitter = 0.01,
            }), 1.0, at[i]);
        }
        return MonkeyBigFinish(buffer, 0.12, 0.04, 1.8f, 0.9f, 0.06);
    }

    /// <summary>Ape pulse: a fluttering low start rising to an open top,
    /// followed by three huffs.</summary>
    static float[] MonkeyBigApePulse(int seed, double hz)
    {
        var rng = new Random(seed);
        // The buffer is a fixed 0.95 s, holding the 0.6 s call and the huffs that follow it.
        var buffer = new float[(int)(44100 * 0.95)];
        // The pitch climbs to 1.75 * hz at 0.30 s while flutter depth falls from 0.8 to 0.1 by
        // 0.20 s. The fluttering happens in the low start, and the open top is steady.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
        {
            Seconds = 0.6,
            Pitch = new[] { 0.0, hz * 0.85, 0.14, hz * 1.05, 0.30, hz * 1.75, 0.60, hz * 0.95 },
            Loud = new[] { 0.0, 0, 0.02, 0.5, 0.14, 0.6, 0.30, 1.0, 0.60, 0.0 },
            Open = new[] { 0.0, 0.05, 0.14, 0.15, 0.30, 1.0, 0.60, 0.5 },
            Chaos = new[] { 0.0, 0.15, 0.30, 0.45, 0.60, 0.30 },
            Sub = new[] { 0.0, 0.3 },
            Breath = new[] { 0.0, 0.3, 0.60, 0.20 },
            Flutter = new[] { 0.0, 0.8, 0.14, 0.7, 0.20, 0.1, 0.60, 0.1 },
            FlutterHz = new[] { 0.0, 14, 0.20, 18 },
            Tilt = 1.15,
            Bright = 0.45,
        }), 1.0, 0.0);
        // The huffs start at 0.57 s, 0.03 s before the call ends, at 0.8 gain and 1.1 * hz.
        MonkeyBigMix(buffer, MonkeyBigHuffs(rng, MonkeyBigApeThroat, hz * 1.1, 3, 0.085, 0.42), 0.8, 0.57);
        return MonkeyBigFinish(buffer, 0.14, 0.045, 1.9f, 0.9f, 0.07);
    }

    /// <summary>Ape roar: three closed chest calls stepping up in pitch
    /// and level, answered by a long, loud, rough open roar.</summary>
    static float[] MonkeyBigApeRoar(int seed)
    {
        var rng = new Random(seed);
        var buffer = new float[(int)(44100 * 1.9)];
        // These four arrays are parallel and indexed by i: the start, length, pitch and level of
        // each chest call.
        var chestAt = new[] { 0.0, 0.19, 0.35 };
        var chestDur = new[] { 0.12, 0.11, 0.1 };
        var chestPitch = new[] { 195.0, 215, 235 };
        var chestLevel = new[] { 0.35, 0.5, 0.65 };
        for (int i = 0; i < 3; i++)
        {
            var d = chestDur[i];
            // Each chest call voices 0.03 s past its length, with the opening starting at 0. The
            // pitch bends around its base: 195 Hz gives 179.4, then 195 at d * 0.4, then 175.5.
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
            {
                Seconds = d + 0.03,
                Pitch = new[] { 0.0, chestPitch[i] * 0.92, d * 0.4, chestPitch[i], d, chestPitch[i] * 0.9 },
                Loud = new[] { 0.0, 0, 0.02, chestLevel[i], d * 0.6, chestLevel[i] * 0.9, d, 0.0 },
                Open = new[] { 0.0, 0.0, d, 0.1 },
                Chaos = new[] { 0.0, 0.05 },
                Breath = new[] { 0.0, 0.25 },
                Tilt = 1.4,
            }), 1.0, chestAt[i]);
        }
        // The roar starts at 0.48 s, which is where the third chest call stops voicing (0.35 + 0.1
        // + 0.03). It runs to 1.78 s inside the 1.9 s buffer.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
        {
            Seconds = 1.3,
            Pitch = new[] { 0.0, 170.0, 0.08, 255, 0.45, 270, 0.9, 200, 1.3, 140 },
            Loud = new[] { 0.0, 0, 0.03, 1.0, 0.8, 0.85, 1.3, 0.0 },
            Open = new[] { 0.0, 0.05, 0.10, 1.0, 1.0, 0.8, 1.3, 0.4 },
            Chaos = new[] { 0.0, 0.40, 0.15, 0.62, 0.90, 0.55, 1.3, 0.7 },
            Sub = new[] { 0.0, 0.4, 0.6, 0.5, 1.3, 0.55 },
            Third = 0.1,
            Breath = new[] { 0.0, 0.3 },
            Flutter = new[] { 0.0, 0.22 },
            FlutterHz = new[] { 0.0, 23.0, 1.3, 17.0 },
            Tilt = 1.15,
            Bright = 0.45,
            Jitter = 0.012,
        }), 1.0, 0.48);
        return MonkeyBigFinish(buffer, 0.18, 0.05, 2.1f, 0.94f, 0.12);
    }

    /// <summary>Ape long call: a low fluttering lead-in into a tall, long
    /// rising and falling top.</summary>
    static float[] MonkeyBigApeLongCall(int seed)
    {
        var rng = new Random(seed);
        var buffer = new float[(int)(44100 * 1.75)];
        // The lead-in uses a fixed 105 to 122 Hz pitch with heavy flutter (0.85) whose rate rises
        // from 12 to 15.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
        {
            Seconds = 0.40,
            Pitch = new[] { 0.0, 105, 0.40, 122 },
            Loud = new[] { 0.0, 0, 0.04, 0.35, 0.32, 0.45, 0.40, 0.0 },
            Open = new[] { 0.0, 0.15 },
            Chaos = new[] { 0.0, 0.15 },
            Sub = new[] { 0.0, 0.3 },
            Breath = new[] { 0.0, 0.25 },
            Flutter = new[] { 0.0, 0.85 },
            FlutterHz = new[] { 0.0, 12, 0.34, 15 },
        }), 1.0, 0.0);
        // The top starts at 0.30 s, overlapping the lead-in's last 0.10 s, where the lead-in's
        // loudness falls from 0.45 to 0. It ends at 1.65 s inside the 1.75 s buffer.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
        {
            Seconds = 1.35,
            Pitch = new[] { 0.0, 150.0, 0.55, 360, 0.75, 340, 1.35, 140 },
            Loud = new[] { 0.0, 0, 0.05, 0.50, 0.20, 0.90, 0.60, 1.0, 1.0, 0.80, 1.35, 0.0 },
            Open = new[] { 0.0, 0.20, 0.30, 0.85, 1.0, 0.90, 1.35, 0.3 },
            Chaos = new[] { 0.0, 0.20, 0.55, 0.50, 1.35, 0.40 },
            Sub = new[] { 0.0, 0.30, 0.60, 0.45, 1.35, 0.30 },
            Breath = new[] { 0.0, 0.25 },
            Flutter = new[] { 0.0, 0.12 },
            FlutterHz = new[] { 0.0, 20 },
            Tilt = 1.15,
            Bright = 0.45,
            Jitter = 0.01,
        }), 1.0, 0.30);
        return MonkeyBigFinish(buffer, 0.18, 0.05, 2.0f, 0.93f, 0.12);
    }

    /// <summary>Ape hit: a low falling yelp (<c>kind</c> 1), a high bright
    /// vibrato scream (<c>kind</c> 2), or otherwise a kiss-squeak followed
    /// by a falling grunt.</summary>
    static float[] MonkeyBigApeHurt(int seed, int kind)
    {
        var rng = new Random(seed);
        // kind 1 gives 0.32 s and kind 2 gives 0.42 s. Any other value gives 0.46 s and takes the
        // squeak-and-grunt branch.
        var seconds = kind == 1 ? 0.32 : kind == 2 ? 0.42 : 0.46;
        var buffer = new float[(int)(44100 * (seconds + 0.06))];
        if (kind == 1)
        {
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
            {
                Seconds = seconds,
                Pitch = new[] { 0.0, 175, 0.04, 165, seconds, 115 },
                Loud = new[] { 0.0, 0, 0.008, 1.0, 0.08, 0.8, seconds, 0.0 },
                Open = new[] { 0.0, 0.3, 0.05, 0.75, seconds, 0.35 },
                Chaos = new[] { 0.0, 0.40 },
                Sub = new[] { 0.0, 0.4 },
                Breath = new[] { 0.0, 0.5, 0.04, 0.2 },
                Flutter = new[] { 0.0, 0.2 },
                FlutterHz = new[] { 0.0, 24 },
            }), 1.0, 0.0);
        }
        else if (kind == 2)
        {
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
            {
                Seconds = seconds,
                Pitch = new[] { 0.0, 300, 0.05, 345, seconds, 250 },
                Loud = new[] { 0.0, 0, 0.01, 1.0, seconds * 0.5, 0.75, seconds, 0.0 },
                Open = new[] { 0.0, 0.6, 0.04, 1.0, seconds, 0.7 },
                Chaos = new[] { 0.0, 0.35, seconds, 0.5 },
                Sub = new[] { 0.0, 0.25 },
                Breath = new[] { 0.0, 0.3 },
                Tilt = 1.05,
                Bright = 0.5,
                VibratoHz = 7,
                Vibrato = 0.02,
            }), 1.0, 0.0);
        }
        else
        {
            // The squeak starts at 0 at half gain.
            MonkeyBigMix(buffer, MonkeyBigKissSqueak(rng, 0.12, 1900, 1300), 0.5, 0.0);
            // The grunt starts at 0.17 s and ends at 0.44 s, inside the 0.52 s buffer. Its 0.108 s
            // loudness point is written as 0.10 * 1.08.
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
            {
                Seconds = 0.27,
                Pitch = new[] { 0.0, 160, 0.27, 112 },
                Loud = new[] { 0.0, 0, 0.010, 1.0, 0.10 * 1.08, 0.8, 0.27, 0.0 },
                Open = new[] { 0.0, 0.2, 0.05, 0.6, 0.27, 0.3 },
                Chaos = new[] { 0.0, 0.35 },
                Sub = new[] { 0.0, 0.4 },
                Breath = new[] { 0.0, 0.4, 0.04, 0.2 },
            }), 1.0, 0.17);
        }
        return MonkeyBigFinish(buffer, 0.1, 0.04, 1.8f, 0.86f, 0.06);
    }

    /// <summary>Ape die: a fading falling scream, or (<c>kind</c> 1) a
    /// longer, rougher death that peaks early and sinks to the sub
    /// bottom.</summary>
    static float[] MonkeyBigApeDie(int seed, int kind)
    {
        var rng = new Random(seed);
        // kind 1 runs 1.75 s and any other kind 1.5 s, plus 0.12 s of buffer tail.
        var seconds = kind == 1 ? 1.75 : 1.5;
        var buffer = new float[(int)(44100 * (seconds + 0.12))];
        if (kind == 1)
        {
            // The loudness dips to 0.55 at 0.7 s and swells back to 0.7 at 0.85 s before fading.
            // Meanwhile the pitch peaks at 250 Hz and sinks to 70.
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
            {
                Seconds = seconds,
                Pitch = new[] { 0.0, 230, 0.15, 250, 0.6, 160, 1.2, 95, seconds, 70 },
                Loud = new[] { 0.0, 0, 0.03, 1.0, 0.45, 0.85, 0.7, 0.55, 0.85, 0.7, 1.3, 0.35, seconds, 0.0 },
                Open = new[] { 0.0, 0.3, 0.10, 1.0, 0.90, 0.70, seconds, 0.10 },
                Chaos = new[] { 0.0, 0.45, 0.8, 0.6, seconds, 0.8 },
                Sub = new[] { 0.0, 0.35, 1.0, 0.65, seconds, 0.5 },
                Breath = new[] { 0.0, 0.25, seconds, 0.55 },
                Flutter = new[] { 0.0, 0.1, 1.0, 0.35, seconds, 0.6 },
                FlutterHz = new[] { 0.0, 20, seconds, 7 },
                Tilt = 1.15,
                Bright = 0.45,
                Jitter = 0.012,
            }), 1.0, 0.0);
        }
        else
        {
            // The flutter depth starts at 0 and only grows after 0.9 s, reaching 0.85 at the end
            // as its rate slows from 14 to 8.
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigApeThroat, new MonkeyBigCall
            {
                Seconds = seconds,
                Pitch = new[] { 0.0, 240, 0.9, 120, 1.25, 85, seconds, 75 },
                Loud = new[] { 0.0, 0, 0.05, 0.9, 0.6, 0.75, 1.1, 0.4, seconds, 0.0 },
                Open = new[] { 0.0, 0.7, seconds, 0.15 },
                Chaos = new[] { 0.0, 0.25, seconds, 0.55 },
                Sub = new[] { 0.0, 0.25, seconds, 0.6 },
                Breath = new[] { 0.0, 0.3, seconds, 0.5 },
                Flutter = new[] { 0.0, 0.0, 0.9, 0.2, seconds, 0.85 },
                FlutterHz = new[] { 0.0, 14, seconds, 8 },
                Jitter = 0.01,
            }), 1.0, 0.0);
        }
        return MonkeyBigFinish(buffer, 0.16, 0.05, 1.8f, 0.9f, 0.14);
    }

    /// <summary>King bark: chesty single, heavier than the ape's, with a
    /// steeper up-sweep.</summary>
    static float[] MonkeyBigKingBark(int seed, double hz, double seconds)
    {
        var rng = new Random(seed);
        var buffer = new float[(int)(44100 * (seconds + 0.1))];
        // With hz = 100 the pitch goes 100 Hz, then 160 at 0.08 s, 145 at 0.3 s, and 88 at the
        // end. The fixed 0.3 s point needs seconds above 0.3.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigKingThroat, new MonkeyBigCall
        {
            Seconds = seconds,
            Pitch = new[] { 0.0, hz, 0.08, hz * 1.6, 0.3, hz * 1.45, seconds, hz * 0.88 },
            Loud = new[] { 0.0, 0, 0.02, 1.0, seconds * 0.55, 0.85, seconds, 0.0 },
            Open = new[] { 0.0, 0.05, 0.12, 1.0, seconds, 0.5 },
            Chaos = new[] { 0.0, 0.5, 0.1, 0.45, seconds, 0.38 },
            Sub = new[] { 0.0, 0.5 },
            Third = 0.15,
            Breath = new[] { 0.0, 0.4, 0.05, 0.22 },
            Flutter = new[] { 0.0, 0.2 },
            FlutterHz = new[] { 0.0, 21 },
            Tilt = 1.1,
            Bright = 0.45,
            Jitter = 0.012,
        }), 1.0, 0.0);
        // The MonkeySmallMaxPeak constant fills the slot where the other calls here pass literals
        // from 0.86 to 0.94.
        return MonkeyBigFinish(buffer, 0.18, 0.055, 2.0f, MonkeySmallMaxPeak, 0.09);
    }

    /// <summary>King two-phase cry: belly grumble, then a chesty answer.</summary>
    static float[] MonkeyBigKingTwoPhase(int seed)
    {
        var rng = new Random(seed);
        // The buffer is a fixed 0.98 s. The grumble spans 0 to 0.30 s and the answer 0.30 to 0.92
        // s.
        var buffer = new float[(int)(44100 * 0.98)];
        // The grumble is low (70 to 64 Hz), only 0.6 voiced with 0.7 breath, and at most 0.38
        // loud, so it sits under the answer.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigKingThroat, new MonkeyBigCall
        {
            Seconds = 0.30,
            Pitch = new[] { 0.0, 70.0, 0.28, 64 },
            Loud = new[] { 0.0, 0, 0.06, 0.38, 0.26, 0.08, 0.30, 0.0 },
            Voicing = new[] { 0.0, 0.6 },
            Open = new[] { 0.0, 0.1 },
            Chaos = new[] { 0.0, 0.5 },
            Sub = new[] { 0.0, 0.3 },
            Breath = new[] { 0.0, 0.7 },
        }), 1.0, 0.0);
        // The answer starts exactly where the grumble ends, at 0.30 s. Its pitch goes 88, then
        // 100, then 78 Hz.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigKingThroat, new MonkeyBigCall
        {
            Seconds = 0.62,
            Pitch = new[] { 0.0, 88.0, 0.08, 100, 0.62, 78 },
            Loud = new[] { 0.0, 0, 0.025, 1.0, 0.4, 0.85, 0.62, 0.0 },
            Open = new[] { 0.0, 0.05, 0.14, 0.7, 0.62, 0.45 },
            Chaos = new[] { 0.0, 0.25, 0.62, 0.35 },
            Sub = new[] { 0.0, 0.45 },
            Third = 0.1,
            Breath = new[] { 0.0, 0.25 },
            Flutter = new[] { 0.0, 0.12 },
            FlutterHz = new[] { 0.0, 19 },
            Jitter = 0.01,
        }), 1.0, 0.30);
        // The shared MonkeySmallMaxPeak constant is used here as in the king bark, in place of a
        // literal.
        return MonkeyBigFinish(buffer, 0.16, 0.055, 1.9f, MonkeySmallMaxPeak, 0.08);
    }
}
