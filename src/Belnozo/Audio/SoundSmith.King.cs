/*
 * Builds the king's calls as sample buffers and registers the small monkeys' sounds. Each king
 * method sizes a buffer at 44100 samples a second and makes voices or drum runs with
 * MonkeyBigVoice and MonkeyBigDrum, drawing on one Random seeded from its argument. It mixes them
 * into the buffer at a level and a start time and hands the result to MonkeyBigFinish. The seed,
 * together with the order of those calls, decides every random draw. PutMonkeySmallSounds names
 * and seeds each small-monkey variant and gives it to the caller's put.
 */
using System;

namespace Belnozo.Audio;

public static partial class SoundSmith
{
    /// <summary>King growl: a long, low, closed-mouth rumble that swells and sinks, flutter
    /// rattling through it.</summary>
    static float[] MonkeyBigKingGrowl(int seed)
    {
        var rng = new Random(seed);
        // The buffer is 1.15 seconds, or 50715 samples: the 1.05 second growl plus room for its
        // tail.
        var buffer = new float[(int)(44100 * 1.15)];
        // Each envelope reads as time and value pairs with times from 0 to Seconds. Here the pitch
        // rises from 62 to 74 by 0.4 s, then sinks to 58 at 1.05 s.
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigKingThroat, new MonkeyBigCall
        {
            Seconds = 1.05,
            Pitch = new[] { 0.0, 62.0, 0.4, 74, 1.05, 58 },
            Loud = new[] { 0.0, 0, 0.12, 0.7, 0.5, 1.0, 0.85, 0.6, 1.05, 0.0 },
            Open = new[] { 0.0, 0.05, 0.5, 0.3, 1.05, 0.1 },
            Chaos = new[] { 0.0, 0.45, 0.5, 0.55, 1.05, 0.5 },
            Sub = new[] { 0.0, 0.55 },
            Third = 0.15,
            Breath = new[] { 0.0, 0.45 },
            Flutter = new[] { 0.0, 0.45, 0.5, 0.6, 1.05, 0.4 },
            FlutterHz = new[] { 0.0, 16, 1.05, 12 },
            Tilt = 1.2,
            Jitter = 0.012,
        }), 1.0, 0.0);
        return MonkeyBigFinish(buffer, 0.16, 0.055, 2.0f, MonkeySmallMaxPeak, 0.1);
    }

    /// <summary>King roar: chest calls stepping up into a long open roar; kind 2 is rougher and
    /// longer, and kind 3 (the boss's own) ends on a chest beat.</summary>
    static float[] MonkeyBigKingRoar(int seed, int kind)
    {
        var rng = new Random(seed);
        // Kind 2 lengthens the open roar from 1.3 to 1.6 s, and only kind 3 adds 0.9 s for the
        // chest beat that follows it.
        double roar = kind == 2 ? 1.6 : 1.3;
        double beat = kind == 3 ? 0.9 : 0;
        // The chest calls take 0.45 s, followed by the roar, the beat and a 0.15 s tail. Kind 3
        // comes to 0.45 + 1.3 + 0.9 + 0.15 = 2.8 s, or 123480 samples, and kind 2 to 2.2 s.
        var buffer = new float[(int)(44100 * (0.45 + roar + beat + 0.15))];
        // Three 0.12 s calls start 0.14 to 0.16 s apart, each higher and louder than the last. The
        // third ends at 0.42 s, just before the roar starts at 0.45.
        var chestAt = new[] { 0.0, 0.16, 0.3 };
        var chestPitch = new[] { 82.0, 92, 102 };
        var chestLevel = new[] { 0.35, 0.5, 0.65 };
        for (int i = 0; i < 3; i++)
        {
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigKingThroat, new MonkeyBigCall
            {
                Seconds = 0.12,
                Pitch = new[] { 0.0, chestPitch[i], 0.12, chestPitch[i] * 0.9 },
                Loud = new[] { 0.0, 0, 0.015, 1.0, 0.12, 0.0 },
                Open = new[] { 0.0, 0.1 },
                Chaos = new[] { 0.0, 0.3 },
                Sub = new[] { 0.0, 0.5 },
                Breath = new[] { 0.0, 0.4 },
            }), chestLevel[i], chestAt[i]);
        }
        // Kind 2 is rougher: chaos starts at 0.7 instead of 0.55 and climbs by 0.1 across the
        // roar.
        double chaos = kind == 2 ? 0.7 : 0.55;
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigKingThroat, new MonkeyBigCall
        {
            Seconds = roar,
            Pitch = new[] { 0.0, 110.0, 0.15, 150, roar * 0.6, 135, roar, 80 },
            Loud = new[] { 0.0, 0, 0.04, 1.0, roar * 0.7, 0.85, roar, 0.0 },
            Open = new[] { 0.0, 0.2, 0.12, 1.0, roar, 0.4 },
            Chaos = new[] { 0.0, chaos, roar, chaos + 0.1 },
            Sub = new[] { 0.0, 0.5, roar, 0.6 },
            Third = 0.15,
            Breath = new[] { 0.0, 0.35, roar, 0.5 },
            Flutter = new[] { 0.0, 0.15, roar, 0.4 },
            FlutterHz = new[] { 0.0, 20, roar, 12 },
            Tilt = 1.05,
            Bright = 0.5,
            Jitter = 0.014,
        }), 1.0, 0.45);
        // The beat starts where the roar ends, at 0.45 + roar, with six hits 0.11 s apart, each
        // louder than the one before.
        if (kind == 3)
            MonkeyBigMix(buffer, MonkeyBigDrum(rng, beat, new[] { 0.0, 0.11, 0.22, 0.33, 0.44, 0.55 },
                new[] { 0.8, 0.8, 0.85, 0.9, 0.95, 1.0 }, 95, 420, 0.5), 0.9, 0.45 + roar);
        return MonkeyBigFinish(buffer, 0.2, 0.06, 2.0f, MonkeySmallMaxPeak, 0.15);
    }

    /// <summary>King hurt: a short barked grunt (kind 1), a higher pained cry (kind 2), or two
    /// grunts in a row (any other kind).</summary>
    static float[] MonkeyBigKingHurt(int seed, int kind)
    {
        var rng = new Random(seed);
        // Kind 1 lasts 0.34 s, kind 2 lasts 0.46 s and any other kind 0.55 s, with 0.06 s more in
        // the buffer for the tail.
        double seconds = kind == 1 ? 0.34 : kind == 2 ? 0.46 : 0.55;
        var buffer = new float[(int)(44100 * (seconds + 0.06))];
        if (kind == 2)
        {
            MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigKingThroat, new MonkeyBigCall
            {
                Seconds = seconds,
                Pitch = new[] { 0.0, 170.0, 0.05, 200, seconds, 130 },
                Loud = new[] { 0.0, 0, 0.01, 1.0, seconds * 0.5, 0.75, seconds, 0.0 },
                Open = new[] { 0.0, 0.5, 0.04, 1.0, seconds, 0.6 },
                Chaos = new[] { 0.0, 0.4, seconds, 0.55 },
                Sub = new[] { 0.0, 0.35 },
                Breath = new[] { 0.0, 0.3 },
                Tilt = 1.05,
                Bright = 0.5,
            }), 1.0, 0.0);
        }
        else
        {
            // Two grunts share the length. At 0.55 s each slot is 0.275 s, each grunt fills 0.9 of
            // its slot, and the second starts at 0.275 s, 10 Hz lower and at level 0.85.
            int grunts = kind == 1 ? 1 : 2;
            double each = seconds / grunts;
            for (int i = 0; i < grunts; i++)
            {
                MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigKingThroat, new MonkeyBigCall
                {
                    Seconds = each * 0.9,
                    Pitch = new[] { 0.0, 120.0 - 10 * i, each * 0.9, 78 },
                    Loud = new[] { 0.0, 0, 0.008, 1.0, 0.08, 0.8, each * 0.9, 0.0 },
                    Open = new[] { 0.0, 0.3, 0.05, 0.7, each * 0.9, 0.3 },
                    Chaos = new[] { 0.0, 0.45 },
                    Sub = new[] { 0.0, 0.5 },
                    Breath = new[] { 0.0, 0.5, 0.04, 0.25 },
                    Flutter = new[] { 0.0, 0.2 },
                    FlutterHz = new[] { 0.0, 22 },
                }), 1.0 - 0.15 * i, i * each);
            }
        }
        return MonkeyBigFinish(buffer, 0.12, 0.05, 1.9f, 0.88f, 0.06);
    }

    /// <summary>King die: a long falling roar that sinks into a rattling sub; kind 1 peaks early
    /// and runs longer.</summary>
    static float[] MonkeyBigKingDie(int seed, int kind)
    {
        var rng = new Random(seed);
        // Kind 1 lasts 2.1 s and its pitch peaks at 170 by 0.15 s before it falls. Other kinds
        // fall straight from 160 over 1.8 s. 0.12 s more is left for the tail.
        double seconds = kind == 1 ? 2.1 : 1.8;
        var buffer = new float[(int)(44100 * (seconds + 0.12))];
        MonkeyBigMix(buffer, MonkeyBigVoice(rng, MonkeyBigKingThroat, new MonkeyBigCall
        {
            Seconds = seconds,
            Pitch = kind == 1
                ? new[] { 0.0, 150.0, 0.15, 170, 0.7, 110, 1.4, 65, seconds, 50 }
                : new[] { 0.0, 160.0, 1.0, 90, 1.4, 62, seconds, 52 },
            Loud = new[] { 0.0, 0, 0.04, 1.0, 0.6, 0.8, 1.2, 0.45, seconds, 0.0 },
            Open = new[] { 0.0, 0.6, 0.12, 1.0, seconds, 0.1 },
            Chaos = new[] { 0.0, 0.4, seconds, 0.8 },
            Sub = new[] { 0.0, 0.4, seconds, 0.7 },
            Third = 0.12,
            Breath = new[] { 0.0, 0.3, seconds, 0.55 },
            Flutter = new[] { 0.0, 0.05, 1.0, 0.35, seconds, 0.8 },
            FlutterHz = new[] { 0.0, 18, seconds, 6 },
            Tilt = 1.15,
            Bright = 0.4,
            Jitter = 0.012,
        }), 1.0, 0.0);
        return MonkeyBigFinish(buffer, 0.18, 0.06, 1.9f, 0.9f, 0.18);
    }

    /// <summary>Chest beat: a run of cupped-hand slaps on a big chest, quickening toward the end;
    /// kind 2 is longer and harder.</summary>
    static float[] MonkeyBigChestbeat(int seed, int kind)
    {
        var rng = new Random(seed);
        // Seven hits, or ten for kind 2.
        int count = kind == 2 ? 10 : 7;
        var hits = new double[count];
        var levels = new double[count];
        double at = 0;
        for (int k = 0; k < count; k++)
        {
            hits[k] = at;
            // Levels climb evenly from 0.7 on the first hit to 1.0 on the last.
            levels[k] = 0.7 + 0.3 * k / (count - 1.0);
            // Gaps shrink from 0.13 to 0.09 s, each scaled at random by 0.95 to 1.05. Seven hits
            // give about 0.77 s of gaps, and the last gap falls after the final hit.
            at += (0.13 - 0.04 * k / (count - 1.0)) * (0.95 + 0.1 * rng.NextDouble());
        }
        // at already includes the gap after the last hit, and 0.35 s more is added, so seven hits
        // make a buffer of about 1.12 s.
        var buffer = MonkeyBigDrum(rng, at + 0.35, hits, levels, kind == 2 ? 88 : 96, 430, kind == 2 ? 0.7 : 0.5);
        return MonkeyBigFinish(buffer, 0.14, 0.05, 1.6f, 0.9f, 0.12);
    }
}

public static partial class SoundSmith
{
    /// <summary>
    /// The small monkeys of the troop, each in the bank's four families (3 cries, 2 big cries, 3
    /// hurt, 2 deaths), and the troop's looping chitter. Variants count from zero.
    /// </summary>
    static void PutMonkeySmallSounds(Action<string, float[]> put)
    {
        // Each family takes ten seeds in a row: cries from seed to seed+2, big cries +3 and +4,
        // hurts +5 to +7, deaths +8 and +9. Names count from 1, while the variant passed counts
        // from 0.
        void Family(string id, int seed, Func<int, int, float[]> cry, Func<int, int, float[]> big,
            Func<int, int, float[]> hurt, Func<int, int, float[]> die)
        {
            for (int v = 0; v < 3; v++) put($"{id}_{v + 1}", cry(seed + v, v));
            for (int v = 0; v < 2; v++) put($"{id}_big_{v + 1}", big(seed + 3 + v, v));
            for (int v = 0; v < 3; v++) put($"{id}_hurt_{v + 1}", hurt(seed + 5 + v, v));
            for (int v = 0; v < 2; v++) put($"{id}_die_{v + 1}", die(seed + 8 + v, v));
        }
        // Families are 16 seeds apart, so their ten-seed runs never overlap, and the chitter takes
        // the next step, 31105.
        Family("monkey_scamp", 31009, MonkeySmallTamarinCry, MonkeySmallTamarinLeap, MonkeySmallTamarinHurt, MonkeySmallTamarinDie);
        Family("monkey_scamp_masked", 31025, MonkeySmallSquirrelCry, MonkeySmallSquirrelLeap, MonkeySmallSquirrelHurt, MonkeySmallSquirrelDie);
        Family("monkey_scamp_tufted", 31041, MonkeySmallMarmosetCry, MonkeySmallMarmosetLeap, MonkeySmallMarmosetHurt, MonkeySmallMarmosetDie);
        Family("monkey_bough", 31057, MonkeySmallCapuchinCry, MonkeySmallCapuchinBig, MonkeySmallCapuchinHurt, MonkeySmallCapuchinDie);
        Family("monkey_bough_langur", 31073, MonkeySmallLangurCry, MonkeySmallLangurBig, MonkeySmallLangurHurt, MonkeySmallLangurDie);
        Family("monkey_bough_colobus", 31089, MonkeySmallColobusCry, MonkeySmallColobusBig, MonkeySmallColobusHurt, MonkeySmallColobusDie);
        put("monkey_chitter", MonkeySmallChitter(31105));
    }
}
