/*
 * Builds each sound effect as a float buffer computed sample by sample from seeded pseudo-random
 * noise, sine partials and decay envelopes. Every generator creates its own Random from a seed, so
 * the same seed always yields the same samples, and the order of random draws is part of the
 * result. Noise is shaped by one-pole filters of the form `y += (x - y) * c`; the difference of
 * two such filters gives a band. One-shot sounds end with some mix of Fade, Knee and Normalise.
 * Looping sounds first render `overlap` extra samples past `loopLength` and hand both counts to
 * Loopify.
 */
using System;
using System.Collections.Generic;

namespace Belnozo.Audio;

// Synthesises the game's sounds from nothing but maths. No recordings, no stock files.
public static partial class SoundSmith
{
    /// <summary>
    /// Layers a filtered noise crack, two falling tones, noise bands and a slow rumble over 1.2
    /// seconds, then scatters debris chips. The chip pass keeps drawing from the same Random after
    /// the main loop, so any change to the main loop's draws or length also moves the chips.
    /// </summary>
    private static float[] SmashThud(int seed, double punchHz, double boomHz)
    {
        // One-pole low-pass coefficient. It rises toward 1 as hz grows, so higher corners let the
        // filtered value follow the input more closely.
        double Alpha(double hz) => 1d - Math.Exp(-Tau * hz / Rate);

        // Rate is multiplied before the integer division so a fraction of a second is not
        // truncated to zero. With t = n / Rate, this is 1.2 seconds of samples.
        int length = Rate * 6 / 5;
        float[] buffer = new float[length];
        var random = new Random(seed);
        // Each cutoff drives its own running filter state below. All five read the same white
        // sample, so they are differently coloured views of one noise stream.
        double crackCut = Alpha(1500d);
        double bodyLowCut = Alpha(450d);
        double bodyHighCut = Alpha(1600d);
        double thumpCut = Alpha(520d);
        double rumbleCut = Alpha(200d);
        double crackLow = 0d;
        double bodyLow = 0d;
        double bodyHigh = 0d;
        double thump = 0d;
        double rumble = 0d;
        double punchPhase = 0d;
        double boomPhase = 0d;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            double white = random.NextDouble() * 2d - 1d;
            // The crack is the noise minus its 1500-corner low-pass, which leaves only the bright
            // residue.
            crackLow += (white - crackLow) * crackCut;
            bodyLow += (white - bodyLow) * bodyLowCut;
            bodyHigh += (white - bodyHigh) * bodyHighCut;
            thump += (white - thump) * thumpCut;
            rumble += (white - rumble) * rumbleCut;

            // The noise part decays at 60 per second. The 3100 tone decays at 420 per second, so
            // it is gone within a few milliseconds.
            double crack = (white - crackLow) * Math.Exp(-t * 60d) * 1.2 + Math.Sin(Tau * 3100 * t) * Math.Exp(-t * 420d) * 0.5;
            // The phase is accumulated rather than computed as sin(f·t) because the frequency
            // changes over time. It glides from punchHz down to 0.55·punchHz over the first 0.06 s
            // and then holds. For example, punchHz 100 settles at 55.
            punchPhase += Tau * punchHz * Math.Pow(0.55, Math.Min(1d, t / 0.06)) / Rate;
            // The same glide, slower and shallower: boomHz falls to 0.66 of itself over 0.15 s.
            boomPhase += Tau * boomHz * Math.Pow(0.66, Math.Min(1d, t / 0.15)) / Rate;
            double punch = (Math.Sin(punchPhase) + 0.35 * Math.Sin(2d * punchPhase)) * Math.Exp(-t * 13d) * 1.25;
            // Min(1, t / 0.005) ramps the boom in over 5 ms, so it cannot start with a click.
            double boom = Math.Sin(boomPhase) * Math.Exp(-t * 6d) * Math.Min(1d, t / 0.005) * 0.5;
            // Subtracting the 450-corner low-pass from the 1600-corner low-pass leaves a band of
            // noise between the two corners.
            double body = (bodyHigh - bodyLow) * Math.Exp(-t * 11d) * 3.2;
            double thud = thump * Math.Exp(-t * 7.5) * 1.1;
            // The tail fades in over 30 ms and decays at only 3 per second, so it outlasts every
            // other layer.
            double tail = rumble * Math.Exp(-t * 3d) * Math.Min(1d, t / 0.03) * 2.2;
            buffer[n] = (float)(crack + punch + boom + body + thud + tail);
        }

        // Fourteen short chips of debris scattered over the first half second.
        int chipLength = 264;
        for (int chip = 0; chip < 14; chip++)
        {
            // Raising the draw to the 1.6 power biases chips toward the start. Start times range
            // from 0.03 to 0.53 seconds.
            double at = 0.03 + Math.Pow(random.NextDouble(), 1.6) * 0.5;
            // Later chips are quieter: 0.7·exp(-3.5·at) scaled by a random 0.6–1.4. A chip at 0.03
            // s peaks near 0.63 before that scaling.
            double level = 0.7 * Math.Exp(-at * 3.5) * (0.6 + random.NextDouble() * 0.8);
            double cut = Alpha(900d + random.NextDouble() * 1700d);
            int start = (int)(at * Rate);
            double low = 0d;
            // The `<=` gives each chip 265 samples. The second condition stops a late chip from
            // writing past the buffer end.
            for (int s = 0; s <= chipLength && start + s < length; s++)
            {
                double white = random.NextDouble() * 2d - 1d;
                low += (white - low) * cut;
                // Chips are added onto the existing samples, and their decay is counted in samples
                // rather than seconds.
                buffer[start + s] += (float)((white - low) * level * Math.Exp(-s / 79.38));
            }
        }

        Fade(buffer, 4, 6615);
        Knee(buffer, 2.4f);
        Normalise(buffer, 0.97f);
        return buffer;
    }

    /// <summary>
    /// Produces a 0.35-second metallic knock: two low partials, three inharmonic brass partials at
    /// 1, 1.52 and 2.37 times brassHz, a few high pings and an opening noise click, all under a 1.5
    /// ms attack ramp.
    /// </summary>
    private static float[] LanternKnock(int seed, double brassHz)
    {
        int length = Rate * 7 / 20;
        float[] buffer = new float[length];
        var random = new Random(seed);
        var pings = new List<(int Start, double Hz)>();
        // Next(2) returns 0 or 1, so there are two or three pings.
        int pingCount = 2 + random.Next(2);
        for (int ping = 0; ping < pingCount; ping++)
        {
            // Each ping starts 12–62 ms in and rings at 5200–7000.
            pings.Add(((int)(Rate * (0.012 + random.NextDouble() * 0.05)), 5200d + random.NextDouble() * 1800d));
        }

        int clickLength = 88;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float attack = (float)Math.Min(1d, t / 0.0015);
            float knock = (float)((Math.Sin(Tau * 410 * t) + 0.5 * Math.Sin(Tau * 690 * t)) * Math.Exp(-t * 90d));
            float brass = (float)((Math.Sin(Tau * brassHz * t) * 0.6 + Math.Sin(Tau * brassHz * 1.52 * t) * 0.4 + Math.Sin(Tau * brassHz * 2.37 * t) * 0.25) * Math.Exp(-t * 22d));
            float ring = 0f;
            foreach (var (start, hz) in pings)
            {
                if (n >= start)
                {
                    double since = (n - start) / (double)Rate;
                    // A ping contributes nothing before its start sample. After that it decays at
                    // 160 per second.
                    ring += (float)(Math.Sin(Tau * hz * since) * Math.Exp(-since * 160d)) * 0.35f;
                }
            }
            // Only the first 88 samples carry click noise, and it ramps linearly from full down to
            // zero.
            float click = n < clickLength ? ((float)random.NextDouble() * 2f - 1f) * (1f - (float)n / clickLength) : 0f;
            buffer[n] = (knock * 0.9f + brass * 0.45f + ring + click * 0.5f) * attack;
        }

        Fade(buffer, 2, 2646);
        Normalise(buffer, 0.5f);
        return buffer;
    }

    /// <summary>
    /// Sounds a chain of clicks whose rate glides from fromHz to toHz across the buffer. Each click
    /// kicks two damped mass-spring resonators. The resonators are stepped by explicit velocity and
    /// position updates, and their squared step sizes act as spring stiffness.
    /// </summary>
    private static float[] ChainCreak(int seed, double fromHz, double toHz)
    {
        int length = Rate * 21 / 50;
        float[] buffer = new float[length];
        var random = new Random(seed);
        double phase = 0d;
        float lowPos = 0f;
        float highPos = 0f;
        float lowVel = 0f;
        float highVel = 0f;
        // The resonant frequencies are randomised per seed: 1850–2100 for the low resonator and
        // 3050–3350 for the high one.
        double lowStep = Tau * (1850d + random.NextDouble() * 250d) / Rate;
        double highStep = Tau * (3050d + random.NextDouble() * 300d) / Rate;
        for (int n = 0; n < length; n++)
        {
            double through = (double)n / length;
            double hz = fromHz + (toHz - fromHz) * through;
            double before = phase;
            phase += hz / Rate;
            float kick = 0f;
            // A kick fires only on the sample where phase crosses a whole number, which happens
            // once per cycle of the gliding rate.
            if (Math.Floor(phase) > Math.Floor(before))
            {
                kick = 0.5f + (float)random.NextDouble() * 0.5f;
            }
            // The envelope reaches its peak at through 0.4, where the sine argument is π/2. It is
            // clamped to sin(π), effectively zero, from through 0.8 onward, so the last fifth of
            // the buffer is near silent.
            float swell = (float)Math.Pow(Math.Sin(Math.PI * Math.Min(1d, through * 1.25)), 1.6);
            // The velocity gains the kick, is pulled back by stiffness times position, and loses
            // 0.25% of itself each sample as damping.
            lowVel += kick - (float)(lowStep * lowStep) * lowPos - 0.0025f * lowVel;
            lowPos += lowVel;
            highVel += kick * 0.5f - (float)(highStep * highStep) * highPos - 0.004f * highVel;
            highPos += highVel;
            buffer[n] = (lowPos * 0.7f + highPos * 0.45f) * swell;
        }

        Fade(buffer, 8, 2205);
        Normalise(buffer, 0.45f);
        return buffer;
    }

    /// <summary>
    /// Builds a nine-second water loop from slowly swelling low noise, a faint hiss and occasional
    /// decaying slaps. The loop is rendered 0.08 s longer than loopLength so Loopify receives
    /// material beyond the seam.
    /// </summary>
    private static float[] BoatWater()
    {
        int loopLength = Rate * 9;
        int overlap = Rate * 2 / 25;
        float[] raw = new float[loopLength + overlap];
        var random = new Random(45223);
        float swellLow = 0f;
        float swell = 0f;
        float hissLow = 0f;
        float slap = 0f;
        float slapHz = 0f;
        float slapPhase = 0f;
        for (int n = 0; n < raw.Length; n++)
        {
            // through runs from 0 at the start to 1 at loopLength. It goes slightly past 1 in the
            // overlap.
            double through = (double)n / loopLength;
            float white = (float)random.NextDouble() * 2f - 1f;
            // Two cascaded low-passes give a much smoother swell than either stage alone.
            swellLow += (white - swellLow) * 0.09f;
            swell += (swellLow - swell) * 0.16f;
            // The modulation depths sum to 0.54, so surge stays between 0.46 and 1.54 and never
            // flips the sign of the swell.
            float surge = (float)(1d + 0.28 * Math.Sin(Tau * 5 * through) + 0.16 * Math.Sin(Tau * 7 * through + 1.3) + 0.1 * Math.Sin(Tau * 11 * through + 0.4));
            hissLow += (white - hissLow) * 0.55f;
            float hiss = (white - hissLow) * (float)(0.5 + 0.2 * Math.Sin(Tau * 13 * through + 2.2));
            // The per-sample chance is 1.4 / Rate, which averages about 1.4 new slaps per second.
            // A new slap overwrites the old one rather than adding to it.
            if (random.NextDouble() < 1.4 / Rate)
            {
                slap = 0.55f + (float)random.NextDouble() * 0.45f;
                slapHz = 150f + (float)random.NextDouble() * 170f;
            }
            slap *= 0.9994f;
            slapPhase += (float)(Tau * slapHz / Rate);
            // slap is squared, so each slap fades faster than its 0.9994-per-sample decay alone
            // would give.
            float lap = (MathF.Sin(slapPhase) * 0.7f + swellLow * 2.4f) * slap * slap;
            raw[n] = swell * surge * 3.4f + hiss * 0.16f + lap * 0.55f;
        }

        float[] loop = Loopify(raw, loopLength, overlap);
        Knee(loop, 1.6f);
        Normalise(loop, 0.5f);
        return loop;
    }

    /// <summary>
    /// Scripts a 1.9-second hoist on a fixed timeline: a knock in the first 0.25 s, four squeaks, a
    /// rising rasp from 0.2 to 1.3 s and a closing clunk after 1.3 s.
    /// </summary>
    private static float[] BoatHoist()
    {
        int length = Rate * 19 / 10;
        float[] buffer = new float[length];
        var random = new Random(45219);
        float raspHigh = 0f;
        float raspLow = 0f;
        float knockNoise = 0f;
        double[] squeaks = { 0.28, 0.55, 0.82, 1.08 };
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            knockNoise += (white - knockNoise) * 0.2f;
            raspHigh += (white - raspHigh) * 0.5f;
            // raspLow filters raspHigh rather than the white noise, and the band is their
            // difference.
            raspLow += (raspHigh - raspLow) * 0.25f;
            float rasp = raspHigh - raspLow;
            float sound = 0f;
            if (t < 0.25)
            {
                sound += (float)(Math.Sin(Tau * 118 * t) * 0.7 + Math.Sin(Tau * 173 * t) * 0.3) * (float)Math.Exp(-t * 26d) * 0.8f + knockNoise * (float)Math.Exp(-t * 40d) * 0.4f;
            }
            foreach (double start in squeaks)
            {
                double since = t - start;
                if (since >= 0d && since <= 0.16)
                {
                    // Over a squeak's 0.16 s the pitch rises from 880 to 1300, with a wobble of
                    // ±30 at 23 per second.
                    double hz = 880d + 420d * (since / 0.16) + 30d * Math.Sin(Tau * 23 * since);
                    float squeal = (float)(Math.Sin(Tau * hz * since) + 0.3 * Math.Sin(Tau * 2 * hz * since));
                    float shape = (float)Math.Sin(Math.PI * since / 0.16);
                    sound += squeal * shape * 0.22f;
                }
            }
            if (t > 0.2 && t < 1.3)
            {
                // The rasp level grows linearly from 0.2 to 0.8 across its window, with a tremolo
                // between 0.2 and 1.0 times that level at 7 per second.
                sound += rasp * (float)(0.2 + 0.6 * ((t - 0.2) / 1.1)) * (float)(0.6 + 0.4 * Math.Sin(Tau * 7 * t));
            }
            if (t > 1.3)
            {
                double since = t - 1.3;
                // Min(since / 0.01) fades the clunk in over 10 ms so it does not click at 1.3 s.
                sound += (float)(Math.Sin(Tau * 68 * since) * 0.8 + knockNoise * 0.9) * (float)Math.Exp(-since * 9d) * (float)Math.Min(1d, since / 0.01) * 0.9f;
            }
            buffer[n] = sound;
        }

        Fade(buffer, 8, 6615);
        Normalise(buffer, 0.7f);
        return buffer;
    }

    /// <summary>
    /// Scripts a 1.5-second lowering sound: a falling tone with rasp over the first 0.45 s, three
    /// knocks, and a closing ring from 1.1 s.
    /// </summary>
    private static float[] BoatLower()
    {
        int length = Rate * 3 / 2;
        float[] buffer = new float[length];
        var random = new Random(45220);
        float raspHigh = 0f;
        float raspLow = 0f;
        float knockNoise = 0f;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            knockNoise += (white - knockNoise) * 0.18f;
            raspHigh += (white - raspHigh) * 0.5f;
            raspLow += (raspHigh - raspLow) * 0.25f;
            float rasp = raspHigh - raspLow;
            float sound = 0f;
            if (t < 0.45)
            {
                // The pitch falls linearly from 1250 at t = 0 to 550 at t = 0.45, while the level
                // falls to zero.
                double hz = 1250d - 700d * (t / 0.45);
                sound += (float)Math.Sin(Tau * hz * t) * (float)(1d - t / 0.45) * 0.18f;
                sound += rasp * 0.35f * (float)(1d - t / 0.45);
            }
            // Each knock lasts 0.3 s, so the windows starting at 0.35 and 0.62 overlap between
            // 0.62 and 0.65 s and their samples add.
            foreach (double start in new[] { 0.35, 0.62, 0.86 })
            {
                double since = t - start;
                if (since >= 0d && since <= 0.3)
                {
                    sound += (float)(Math.Sin(Tau * 74 * since) * 0.5 + knockNoise * 1.1 + rasp * 0.4) * (float)Math.Exp(-since * 14d) * (float)Math.Min(1d, since / 0.006) * 0.8f;
                }
            }
            if (t > 1.1)
            {
                double since = t - 1.1;
                sound += (float)(Math.Sin(Tau * 132 * since) * 0.7 + Math.Sin(Tau * 205 * since) * 0.3) * (float)Math.Exp(-since * 24d) * 0.7f;
            }
            buffer[n] = sound;
        }

        Fade(buffer, 8, 5292);
        Normalise(buffer, 0.65f);
        return buffer;
    }

    /// <summary>
    /// Creates a three-second flapping-sail loop plus 0.06 s of overlap. A new snap is triggered
    /// every 0.09–0.19 s. Each snap resets both a fast-decaying bright flap level and a
    /// slower-decaying low billow level.
    /// </summary>
    private static float[] SailLuff()
    {
        int loopLength = Rate * 3;
        int overlap = Rate * 3 / 50;
        float[] raw = new float[loopLength + overlap];
        var random = new Random(45221);
        float flapHigh = 0f;
        float flapLow = 0f;
        float rumble = 0f;
        float snap = 0f;
        float billow = 0f;
        double nextSnap = 0d;
        for (int n = 0; n < raw.Length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            flapHigh += (white - flapHigh) * 0.6f;
            flapLow += (flapHigh - flapLow) * 0.12f;
            rumble += (white - rumble) * 0.1f;
            // The next snap time is scheduled forward from the current t, so snap times depend on
            // every earlier random draw.
            if (t >= nextSnap)
            {
                snap = 0.5f + (float)random.NextDouble() * 0.5f;
                billow = snap;
                nextSnap = t + 0.09 + random.NextDouble() * 0.1;
            }
            // The snap decays 0.35% per sample and is squared in the mix. The billow decays only
            // 0.1% per sample.
            snap *= 0.9965f;
            billow *= 0.999f;
            // One breath cycle takes 3 seconds, which matches the loop length, and its level stays
            // between 0.5 and 1.0.
            float breath = (float)(0.75 + 0.25 * Math.Sin(Tau / 3 * t));
            raw[n] = ((flapHigh - flapLow) * snap * snap * 1.2f + rumble * billow * 2.2f) * breath;
        }

        float[] loop = Loopify(raw, loopLength, overlap);
        Knee(loop, 2.2f);
        Normalise(loop, 0.55f);
        return loop;
    }

    /// <summary>
    /// Shapes a gust of fixed sample count whose level and brightness rise together to a peak at
    /// 0.5 s and then decay. A thump scaled by pitch starts at 0.46 s.
    /// </summary>
    private static float[] Gust(int seed, double pitch)
    {
        int length = 114659;
        float[] buffer = new float[length];
        var random = new Random(seed);
        float bodyHigh = 0f;
        float bodyLow = 0f;
        float grit = 0f;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            // The rise is (t / 0.5)^1.6, which reaches 1 at 0.5 s and meets the exponential fall
            // at the same value, so the envelope has no jump.
            double swell = t < 0.5 ? Math.Pow(t / 0.5, 1.6) : Math.Exp(-(t - 0.5) * 1.5);
            // The filter corner follows the swell, from 0.03 at the start up to 0.13 at the peak,
            // so the gust brightens as it grows.
            float cut = (float)(0.03 + 0.1 * swell);
            bodyHigh += (white - bodyHigh) * cut;
            bodyLow += (bodyHigh - bodyLow) * (cut * 2f);
            grit += (white - grit) * 0.45f;
            float hiss = (white - grit) * (float)(swell * swell) * 0.12f;
            float sound = (bodyLow * 7f + hiss) * (float)swell;
            double since = t - 0.46;
            if (since >= 0d && since < 0.35)
            {
                // The thump lasts 0.35 s, with a 4 ms attack and a base tone of 64 × pitch.
                sound += (float)(Math.Sin(Tau * 64 * pitch * since) * 0.6 + grit * 0.9) * (float)Math.Exp(-since * 18d) * (float)Math.Min(1d, since / 0.004) * 0.9f;
            }
            buffer[n] = sound;
        }

        Fade(buffer, 882, 13230);
        Knee(buffer, 2.4f);
        Normalise(buffer, 0.62f);
        return buffer;
    }

    /// <summary>
    /// Works like ChainCreak but with lower resonators, less damping and a 0.8-second span. Its
    /// envelope rises and falls across the whole buffer.
    /// </summary>
    private static float[] Creak(int seed, double fromHz, double toHz)
    {
        int length = Rate * 4 / 5;
        float[] buffer = new float[length];
        var random = new Random(seed);
        double phase = 0d;
        float lowPos = 0f;
        float highPos = 0f;
        float lowVel = 0f;
        float highVel = 0f;
        double lowStep = Tau * (640d + random.NextDouble() * 120d) / Rate;
        double highStep = Tau * (1080d + random.NextDouble() * 200d) / Rate;
        for (int n = 0; n < length; n++)
        {
            // Dividing by 0.8 maps the 0.8-second buffer onto through values from 0 to just under
            // 1.
            double through = n / (double)Rate / 0.8;
            double hz = fromHz + (toHz - fromHz) * through;
            double before = phase;
            phase += hz / Rate;
            float kick = 0f;
            if (Math.Floor(phase) > Math.Floor(before))
            {
                kick = 0.6f + (float)random.NextDouble() * 0.4f;
            }
            float swell = (float)Math.Pow(Math.Sin(Math.PI * through), 1.3);
            lowVel += kick - (float)(lowStep * lowStep) * lowPos - 0.005f * lowVel;
            lowPos += lowVel;
            highVel += kick * 0.6f - (float)(highStep * highStep) * highPos - 0.008f * highVel;
            highPos += highVel;
            buffer[n] = (lowPos * 0.8f + highPos * 0.5f) * swell;
        }

        Fade(buffer, 8, 2646);
        Normalise(buffer, 0.55f);
        return buffer;
    }

    /// <summary>
    /// Gives a half-second mechanical clunk. The thud has a partial at 1.93× thud, and the shorter
    /// knock has a partial at 2.4× knock. Filtered rattle noise sits on top, all behind a 2 ms
    /// attack.
    /// </summary>
    private static float[] MillClunk(int seed, double thud, double knock)
    {
        int length = Rate / 2;
        float[] buffer = new float[length];
        var random = new Random(seed);
        float grit = 0f;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            grit += (white - grit) * 0.3f;
            float attack = (float)Math.Min(1d, t / 0.002);
            float thudSound = (float)(Math.Sin(Tau * thud * t) * 0.9 + Math.Sin(Tau * thud * 1.93 * t) * 0.35) * (float)Math.Exp(-t * 13d);
            float knockSound = (float)(Math.Sin(Tau * knock * t) * 0.5 + Math.Sin(Tau * knock * 2.4 * t) * 0.2) * (float)Math.Exp(-t * 55d);
            float rattle = grit * (float)Math.Exp(-t * 30d) * 0.6f;
            buffer[n] = (thudSound + knockSound + rattle) * attack;
        }

        Fade(buffer, 4, 3528);
        Knee(buffer, 1.6f);
        Normalise(buffer, 0.7f);
        return buffer;
    }

    /// <summary>
    /// Combines an 82/151 knock with a 3 ms attack, a scrape that rises and falls between 0.03 and
    /// 0.5 s, and a low wash that peaks at 0.25 s.
    /// </summary>
    private static float[] HullBump()
    {
        int length = Rate * 4 / 5;
        float[] buffer = new float[length];
        var random = new Random(45233);
        float scrapeHigh = 0f;
        float scrapeLow = 0f;
        float washNoise = 0f;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            scrapeHigh += (white - scrapeHigh) * 0.4f;
            scrapeLow += (scrapeHigh - scrapeLow) * 0.15f;
            washNoise += (white - washNoise) * 0.08f;
            float knock = (float)(Math.Sin(Tau * 82 * t) * 0.8 + Math.Sin(Tau * 151 * t) * 0.4) * (float)Math.Exp(-t * 11d) * (float)Math.Min(1d, t / 0.003);
            // Outside 0.03–0.5 s the window is zero. Inside it, a half sine peaks near 0.265 s.
            float scrape = (scrapeHigh - scrapeLow) * (float)(t > 0.03 && t < 0.5 ? Math.Sin(Math.PI * (t - 0.03) / 0.47) : 0d) * 0.5f;
            // exp(-6·|t − 0.25|) peaks at 1 at 0.25 s and falls away on both sides.
            float wash = washNoise * (float)Math.Exp(-Math.Abs(t - 0.25) * 6d) * 2.2f;
            buffer[n] = knock + scrape + wash;
        }

        Fade(buffer, 4, 4410);
        Knee(buffer, 1.8f);
        Normalise(buffer, 0.75f);
        return buffer;
    }

    /// <summary>
    /// Layers a noise hit, a wash that begins at 0.1 s, and 22 bubbling drops. Each drop starts
    /// 0.08–0.98 s in and has its own base rate of 300–950 and level of 0.2–0.7.
    /// </summary>
    private static float[] Splash()
    {
        int length = 57329;
        float[] buffer = new float[length];
        var random = new Random(45234);
        float washHigh = 0f;
        float washLow = 0f;
        // All drop parameters are drawn before any noise, so the drop schedule depends only on the
        // seed.
        var drops = new List<(int Start, float Hz, float Level)>();
        for (int drop = 0; drop < 22; drop++)
        {
            drops.Add(((int)(Rate * (0.08 + random.NextDouble() * 0.9)), 300f + (float)random.NextDouble() * 650f, 0.2f + (float)random.NextDouble() * 0.5f));
        }

        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            washHigh += (white - washHigh) * 0.3f;
            washLow += (washHigh - washLow) * 0.2f;
            float hit = white * (float)Math.Exp(-t * 30d) * 0.9f;
            float wash = washLow * (float)(t > 0.1 ? Math.Exp(-(t - 0.1) * 3.2) * Math.Min(1d, (t - 0.1) / 0.1) : 0d) * 2.5f;
            float bloops = 0f;
            foreach (var (start, hz, level) in drops)
            {
                int since = n - start;
                // Each drop sounds for 4410 samples after its start. Drops whose windows run past
                // the buffer are simply cut off at the end.
                if (since >= 0 && since <= 4410)
                {
                    double s = since / (double)Rate;
                    // The phase is the integral of a falling rate, hz·(1 + 3·exp(-25s)). Each drop
                    // starts at four times hz and glides down toward hz. A drop with hz 400 begins
                    // at a rate of 1600.
                    double phase = Tau * (hz * s + hz * 3d / 25d * (1d - Math.Exp(-25d * s)));
                    bloops += (float)(Math.Sin(phase) * Math.Exp(-s * 32d)) * level;
                }
            }
            buffer[n] = hit + wash + bloops * 0.35f;
        }

        Fade(buffer, 4, 8820);
        Knee(buffer, 1.6f);
        Normalise(buffer, 0.7f);
        return buffer;
    }

    /// <summary>
    /// Returns the sine of cycles whole turns of Tau scaled by through, where through is the
    /// position across a loop from 0 to 1.
    /// </summary>
    public static double SlowPart(int cycles, double through)
    {
        return Math.Sin(Tau * cycles * through);
    }

    /// <summary>
    /// Renders an eleven-second rain loop. Filtered patter has a slowly wandering corner, and
    /// random drops have size-linked loudness, length and tone. Four slow modulations come from
    /// RainSlowCycles indices 0 to 3.
    /// </summary>
    private static float[] RainLoop()
    {
        int loopLength = Rate * 11;
        int overlap = Rate * 2 / 25;
        float[] raw = new float[loopLength + overlap];
        var random = new Random(23069);
        float patter = 0f;
        float patterLow = 0f;
        float drop = 0f;
        float dropDecay = 0.982f;
        float brightness = 0.5f;
        for (int n = 0; n < raw.Length; n++)
        {
            double through = (double)n / loopLength;
            float white = (float)random.NextDouble() * 2f - 1f;
            float cut = 0.3f + 0.06f * (float)SlowPart(RainSlowCycles[2], through);
            patter += (white - patter) * cut;
            patterLow += (patter - patterLow) * 0.45f;
            // The drop rate wanders between 18 and 42 per second, and the per-sample chance is
            // that rate divided by Rate.
            double dropsPerSecond = 30d + 12d * SlowPart(RainSlowCycles[3], through);
            if (random.NextDouble() < dropsPerSecond / Rate)
            {
                // One size draw sets three properties together. Size 0 gives level 0.35, decay
                // 0.975 and brightness 0.8. Size 1 gives level 1.0, decay 0.987 and brightness
                // 0.3, so larger drops are louder, longer and darker.
                float size = (float)random.NextDouble();
                drop = 0.35f + 0.65f * size;
                dropDecay = 0.975f + 0.012f * size;
                brightness = 0.8f - 0.5f * size;
            }
            drop *= dropDecay;
            float dropSound = (white * brightness + patter * (1f - brightness)) * drop;
            // The swell stays within 0.83–1.17.
            float swell = (float)(1d + 0.1 * SlowPart(RainSlowCycles[0], through) + 0.07 * SlowPart(RainSlowCycles[1], through));
            raw[n] = (patterLow * 1.15f + dropSound * 0.7f) * swell;
        }

        float[] loop = Loopify(raw, loopLength, overlap);
        Normalise(loop, 0.5f);
        return loop;
    }

    /// <summary>
    /// Produces a thirteen-second wind loop of twice-low-passed noise under a swell built from four
    /// WindSlowCycles terms.
    /// </summary>
    private static float[] WindLoop()
    {
        int loopLength = Rate * 13;
        int overlap = Rate * 2 / 25;
        float[] raw = new float[loopLength + overlap];
        var random = new Random(23070);
        float high = 0f;
        float low = 0f;
        for (int n = 0; n < raw.Length; n++)
        {
            double through = (double)n / loopLength;
            float white = (float)random.NextDouble() * 2f - 1f;
            high += (white - high) * 0.05f;
            low += (high - low) * 0.12f;
            // The swell weights sum to 0.57, so the multiplier stays between 0.43 and 1.57 and
            // stays positive.
            float swell = (float)(1d + 0.25 * SlowPart(WindSlowCycles[0], through) + 0.16 * SlowPart(WindSlowCycles[1], through) + 0.1 * SlowPart(WindSlowCycles[2], through) + 0.06 * SlowPart(WindSlowCycles[3], through));
            raw[n] = low * swell * 6f;
        }

        float[] loop = Loopify(raw, loopLength, overlap);
        Normalise(loop, 0.5f);
        return loop;
    }

    /// <summary>
    /// Makes a one-second roar loop of low noise plus 40/55/70 tones, modulated once and three
    /// times per second.
    /// </summary>
    private static float[] TornadoLoop()
    {
        int loopLength = Rate;
        int overlap = Rate * 2 / 25;
        float[] raw = new float[loopLength + overlap];
        var random = new Random(23071);
        float high = 0f;
        float low = 0f;
        for (int n = 0; n < raw.Length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            high += (white - high) * 0.05f;
            low += (high - low) * 0.12f;
            // The weights 0.35 and 0.2 keep the swell at or above 0.45.
            float swell = (float)(1d + 0.35 * Math.Sin(Tau * t) + 0.2 * Math.Sin(Tau * 3 * t));
            float roar = (float)(Math.Sin(Tau * 40 * t) * 0.5 + Math.Sin(Tau * 55 * t) * 0.32 + Math.Sin(Tau * 70 * t) * 0.2);
            raw[n] = (low * 6f + roar * 0.45f) * swell;
        }

        float[] loop = Loopify(raw, loopLength, overlap);
        Normalise(loop, 0.55f);
        return loop;
    }

    /// <summary>
    /// A 1.6-second thunder crack: a fast-decaying noise crack over a slower rumble of three tones.
    /// The tones are shifted together by a per-seed scale of 0.92–1.08.
    /// </summary>
    private static float[] ThunderCrack(int seed)
    {
        int length = Rate * 8 / 5;
        float[] buffer = new float[length];
        var random = new Random(seed);
        double scale = 0.92 + 0.16 * random.NextDouble();
        float crackNoise = 0f;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            crackNoise += (white - crackNoise) * 0.45f;
            float crack = crackNoise * (float)Math.Exp(-t * 9d) * 1.6f;
            // The rumble fades in over 80 ms and decays at 1.4 per second, so it carries the sound
            // after the crack has died away.
            float rumble = (float)((Math.Sin(Tau * 28 * scale * t) * 0.6 + Math.Sin(Tau * 41 * scale * t) * 0.35 + Math.Sin(Tau * 63 * scale * t) * 0.2) * Math.Exp(-t * 1.4) * Math.Min(1d, t / 0.08));
            buffer[n] = crack + rumble * 0.6f;
        }

        Fade(buffer, 8, 5292);
        Normalise(buffer, 0.8f);
        return buffer;
    }

    /// <summary>
    /// Rolls thunder for three seconds from four scaled tones and low noise. A 0.35-second rise, a
    /// slow fall and a per-seed tremolo are applied.
    /// </summary>
    private static float[] ThunderRoll(int seed)
    {
        int length = Rate * 3;
        float[] buffer = new float[length];
        var random = new Random(seed);
        double scale = 0.94 + 0.12 * random.NextDouble();
        double rollHz = 1.8 + 1.2 * random.NextDouble();
        float high = 0f;
        float low = 0f;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            high += (white - high) * 0.08f;
            low += (high - low) * 0.15f;
            float tones = (float)(Math.Sin(Tau * 28 * scale * t) * 0.5 + Math.Sin(Tau * 33 * scale * t) * 0.4 + Math.Sin(Tau * 39 * scale * t) * 0.3 + Math.Sin(Tau * 45 * scale * t) * 0.22);
            float rise = (float)Math.Min(1d, t / 0.35);
            float fall = (float)Math.Exp(-t * 0.9);
            // rollHz is 1.8–3.0 per second and the tremolo ranges from 0.4 to 1.0.
            float roll = (float)(0.7 + 0.3 * Math.Sin(Tau * rollHz * t));
            buffer[n] = (tones * 0.5f + low * 3.5f) * rise * fall * roll;
        }

        Fade(buffer, 882, 17640);
        Normalise(buffer, 0.75f);
        return buffer;
    }

    /// <summary>
    /// Gives a half-second burst of lightly filtered noise that decays at 6 per second.
    /// </summary>
    private static float[] AcidHiss(int seed)
    {
        int length = Rate / 2;
        float[] buffer = new float[length];
        var random = new Random(seed);
        float hiss = 0f;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float white = (float)random.NextDouble() * 2f - 1f;
            hiss += (white - hiss) * 0.6f;
            buffer[n] = hiss * (float)Math.Exp(-t * 6d);
        }

        Fade(buffer, 8, 2646);
        Normalise(buffer, 0.6f);
        return buffer;
    }

    /// <summary>
    /// Places two chomps in a one-second buffer: a low-pitched one at the start and a high-pitched
    /// one from 0.52 s, each lasting 0.48 s. Both share one Random, so the second chomp's noise
    /// continues from where the first left off.
    /// </summary>
    private static float[] ChompCombo(int seed, float lowPitch, float highPitch)
    {
        float[] buffer = new float[Rate];
        var random = new Random(seed);
        RenderChomp(buffer, random, 0d, 0.48, lowPitch);
        RenderChomp(buffer, random, 0.52, 0.48, highPitch);
        Fade(buffer, 8, 2205);
        Knee(buffer, 2.5f);
        Normalise(buffer, 0.55f);
        return buffer;
    }

    /// <summary>
    /// Adds one chomp into buffer starting at startAt seconds. It sums into the existing samples
    /// rather than overwriting them. count is clamped so writes never pass the buffer end, and if
    /// start lies past the end, count is negative and nothing is written.
    /// </summary>
    private static void RenderChomp(float[] buffer, Random noise, double startAt, double length, float pitch)
    {
        int start = (int)(startAt * Rate);
        int count = Math.Min((int)(length * Rate), buffer.Length - start);
        float crunchCut = Corner(720f * pitch);
        float crunchHigh = 0f;
        float crunchLow = 0f;
        double phase = 0d;
        float snapHighCut = Corner(3200f);
        float snapLowCut = Corner(1100f);
        float snapHigh = 0f;
        float snapLow = 0f;
        float crackle = 0f;
        // The second and third bites are jittered by ±10 ms and ±15 ms around 0.11 s and 0.21 s.
        double secondBite = 0.11 + (noise.NextDouble() - 0.5) * 0.02;
        double thirdBite = 0.21 + (noise.NextDouble() - 0.5) * 0.03;
        for (int n = 0; n < count; n++)
        {
            double t = n / (double)Rate;
            float white = (float)noise.NextDouble() * 2f - 1f;
            // The thump pitch starts at 130·pitch and falls toward 58·pitch at a rate of 35 per
            // second.
            double hz = (58d + 72d * Math.Exp(-t * 35d)) * pitch;
            phase += Tau * hz / Rate;
            float thump = (float)(Math.Sin(phase) * Math.Exp(-t * 22d));
            // Three raised-cosine bites at relative strengths 1, 0.55 and 0.3 form the crunch
            // envelope. It also scales the chance of crackle events below.
            double bite = Pulse(t, 0.035, 0.09) + 0.55 * Pulse(t, secondBite, 0.1) + 0.3 * Pulse(t, thirdBite, 0.12);
            crunchHigh += (white - crunchHigh) * crunchCut;
            crunchLow += (crunchHigh - crunchLow) * crunchCut;
            float crunch = crunchLow * (float)bite;
            // At the full bite of 1 there is a 0.9% chance per sample of adding a crackle of
            // random sign and size 0.4–1.0. Crackle then decays 1.5% per sample.
            if (noise.NextDouble() < bite * 0.009)
            {
                crackle += (float)(0.4 + noise.NextDouble() * 0.6) * (noise.Next(2) == 0 ? 1f : -1f);
            }
            crackle *= 0.985f;
            float sparks = crackle * white;
            snapHigh += (sparks - snapHigh) * snapHighCut;
            snapLow += (sparks - snapLow) * snapLowCut;
            // The difference of the 3200 and 1100 low-passes keeps the crackle noise in the band
            // between them.
            float snap = snapHigh - snapLow;
            // A 2 ms noise tick sits between 12 and 14 ms after the chomp starts.
            float tick = t > 0.012 && t < 0.014 ? white * 0.25f : 0f;
            buffer[start + n] += thump * 0.9f + crunch * 6.5f + snap * 2.2f + tick;
        }
    }

    /// <summary>
    /// Returns a raised-cosine bump centred on at, which equals 1 at x = 0 and 0 wherever |x| ≥
    /// 0.5. For at 0.035 and width 0.09 it is nonzero from t = −0.01 to 0.08 s, so it is already
    /// partly risen at t = 0.
    /// </summary>
    private static double Pulse(double t, double at, double width)
    {
        double x = (t - at) / width;
        if (x > -0.5 && x < 0.5)
        {
            return 0.5 + 0.5 * Math.Cos(Tau * x);
        }
        return 0d;
    }

    /// <summary>
    /// Single-precision counterpart of the one-pole coefficient in SmashThud. It gives the same 1 −
    /// exp(−Tau·hz / Rate) as a float.
    /// </summary>
    private static float Corner(float hz)
    {
        return 1f - MathF.Exp(-(float)Tau * hz / Rate);
    }

    /// <summary>
    /// Renders a six-second oven loop of swelling low hum plus scheduled events, with 0.35 s of
    /// overlap. About a quarter of the events are rising bubbles. The rest are crackle bursts with
    /// a short tone.
    /// </summary>
    private static float[] OvenCook()
    {
        int loopLength = Rate * 6;
        int overlap = Rate * 7 / 20;
        float[] raw = new float[loopLength + overlap];
        var random = new Random(4071);
        var events = new List<(int Start, float Level, float Hz, bool Bubble)>();
        // Events are scheduled from overlap onward and stop before loopLength − overlap, so none
        // starts in the first or last overlap-length stretch of the loop. Gaps between events are
        // 0.12–0.72 s.
        int at = overlap;
        while (true)
        {
            at += (int)(Rate * (0.12 + random.NextDouble() * 0.6));
            if (at >= loopLength - overlap)
            {
                break;
            }
            // The level is biased low by the 1.5 power and ranges from 0.35 to 1.0. The tone is
            // 130–270, and a draw below 0.25 marks the event as a bubble.
            events.Add((at, (float)(0.35 + Math.Pow(random.NextDouble(), 1.5) * 0.65), (float)(130d + random.NextDouble() * 140d), random.NextDouble() < 0.25));
        }

        float humCut = Corner(180f);
        float humHigh = 0f;
        float hum = 0f;
        float crackleLow = 0f;
        for (int n = 0; n < raw.Length; n++)
        {
            double through = (double)n / loopLength;
            float white = (float)random.NextDouble() * 2f - 1f;
            humHigh += (white - humHigh) * humCut;
            hum += (humHigh - hum) * humCut;
            float swell = (float)(1d + 0.22 * Math.Sin(Tau * 3 * through) + 0.12 * Math.Sin(Tau * 7 * through + 0.9) + 0.1 * Math.Sin(Tau * through + 2.1));
            crackleLow += (white - crackleLow) * 0.35f;
            float crackle = white - crackleLow;
            float pops = 0f;
            foreach (var (start, level, hz, bubble) in events)
            {
                int since = n - start;
                if (since >= 0 && since <= 5512)
                {
                    double s = since / (double)Rate;
                    if (bubble)
                    {
                        // Like the splash drops, but the rate starts at five times hz and settles
                        // toward hz at 30 per second.
                        double phase = Tau * (hz * s + hz * 4d / 30d * (1d - Math.Exp(-30d * s)));
                        pops += (float)(Math.Sin(phase) * Math.Exp(-s * 28d)) * level * 0.9f;
                    }
                    else
                    {
                        // A non-bubble event is a crackle burst that vanishes within a few
                        // milliseconds, plus a tone at half level that decays at 60 per second.
                        pops += crackle * (float)Math.Exp(-s * 220d) * level + MathF.Sin((float)(Tau * hz * s)) * (float)Math.Exp(-s * 60d) * level * 0.5f;
                    }
                }
            }
            raw[n] = hum * swell * 2.5f + pops;
        }

        float[] loop = Loopify(raw, loopLength, overlap);
        Knee(loop, 2f);
        Normalise(loop, 0.5f);
        return loop;
    }

    /// <summary>
    /// Produces a 90 ms tick of two partials, at hz and 2.7×hz, mixed with noise. It decays at 145
    /// per second and has a fixed 0.55 gain, with no fade or normalising pass.
    /// </summary>
    private static float[] ClockBeat(double hz, int seed)
    {
        int length = Rate * 9 / 100;
        float[] buffer = new float[length];
        var random = new Random(seed);
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            float tone = (float)(Math.Sin(Tau * hz * t) * 0.6 + Math.Sin(Tau * hz * 2.7 * t) * 0.3);
            float tick = ((float)random.NextDouble() * 2f - 1f) * 0.45f;
            buffer[n] = (tone + tick) * (float)Math.Exp(-t * 145d) * 0.55f;
        }
        return buffer;
    }

    /// <summary>
    /// Renders a 0.3-second saw stroke. Noise is gated by a teethHz tone, passed through three
    /// cascaded low-passes, and mixed with a faint 165/330 ring under a sine-shaped swell.
    /// </summary>
    private static float[] SawStroke(double teethHz, int seed)
    {
        int length = Rate * 3 / 10;
        float[] buffer = new float[length];
        var random = new Random(seed);
        float first = 0f;
        float second = 0f;
        float third = 0f;
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            double through = t / 0.3;
            float swell = (float)Math.Pow(Math.Sin(Math.PI * through), 0.8);
            double teeth = Math.Sin(Tau * teethHz * t);
            // The bite ranges from 0.55 between teeth to 1.0 at each peak of the tooth tone, so
            // the noise pulses at twice teethHz.
            float bite = 0.55f + 0.45f * (float)Math.Pow(Math.Abs(teeth), 0.5);
            float rasp = ((float)random.NextDouble() * 2f - 1f) * bite;
            first += (rasp - first) * 0.32f;
            second += (first - second) * 0.32f;
            third += (second - third) * 0.4f;
            float ring = (float)(Math.Sin(Tau * 165 * t) * 0.1 + Math.Sin(Tau * 330 * t) * 0.04);
            buffer[n] = (third * 0.95f + ring) * swell;
        }

        Normalise(buffer, 0.6f);
        return buffer;
    }

    /// <summary>
    /// Sweeps a noise band exponentially from fromHz to toHz over a quarter second, with flutter, a
    /// 12 ms attack and a cosine release. fromHz must be nonzero because it divides toHz.
    /// </summary>
    private static float[] DraftStroke(double fromHz, double toHz, int seed)
    {
        int length = Rate / 4;
        float[] buffer = new float[length];
        var random = new Random(seed);
        double high = 0d;
        double low = 0d;
        double band = 0d;
        double smooth = Alpha(5200d);
        for (int n = 0; n < length; n++)
        {
            double t = n / (double)Rate;
            double through = t / 0.25;
            // The sweep is geometric, so the halfway point is the geometric mean. A sweep from 400
            // to 1600 passes 800 at through 0.5.
            double hz = fromHz * Math.Pow(toHz / fromHz, through);
            double white = random.NextDouble() * 2d - 1d;
            // The coefficients are recomputed every sample because the band centre keeps moving.
            // The band sits between hz/1.6 and hz·1.6.
            high += (white - high) * Alpha(hz * 1.6);
            low += (white - low) * Alpha(hz / 1.6);
            band += (high - low - band) * smooth;
            double flutter = 0.6 + 0.4 * Math.Abs(Math.Sin(Tau * 58 * t + 1.7 * Math.Sin(Tau * 9 * t)));
            double attack = Math.Min(1d, t / 0.012);
            // Full level until through 0.68, then a quarter-cosine fall that reaches 0 at through
            // 1.
            double release = through < 0.68 ? 1d : Math.Cos((through - 0.68) / 0.32 * Math.PI * 0.5);
            double body = 0.75 + 0.25 * Math.Sin(Math.PI * through);
            buffer[n] = (float)(band * flutter * attack * release * body);
        }

        Fade(buffer, 24, 1323);
        Normalise(buffer, 0.5f);
        return buffer;
    }
}
