/*
 * Builds sound effects in code as float sample arrays at the class-wide Rate, and writes some of
 * them to disk as WAV files. Each generator walks a buffer one sample at a time. It turns the
 * index into a time, mixes sine partials, exponential envelopes and noise from a fixed-seed
 * Random, so every run gives the same samples. The noise is smoothed by one-pole filters. The
 * result then passes through Fade, sometimes Knee, and last Normalise, which sets the final peak.
 * Looping sounds render an overhang past their length, and Loopify folds it back into the start.
 * WriteFurnaceSounds runs its generators and hands each buffer to Write.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Belnozo.Audio;

public static partial class SoundSmith
{
    // ══════════════════════ shop ══════════════════════

    private static float[] Purchase()
    {
        // The count matches the 0.85s comment at 44100 samples a second. Every time below is i /
        // Rate, so it is counted in seconds.
        const int n = 37485; // 0.85s
        var buf = new float[n];
        var rng = new Random(28945);
        // Each tuple is (start time, frequency, gain). A note adds nothing until its start time,
        // so the second ring enters 85ms after the first.
        var notes = new[] { (0.045, 1568.0, 1.0), (0.13, 2350.0, 0.7) };
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            float s = 0;
            // The opening thump only sounds for the first 0.09s. Its two low sines and white noise
            // decay together at exp(-42t), which falls to about 2% by the time the gate closes.
            if (t < 0.09)
            {
                float thump = (float)(Math.Sin(Tau * 140 * t) * 0.6 + Math.Sin(Tau * 95 * t) * 0.4);
                float w = ((float)rng.NextDouble() * 2 - 1) * 0.5f;
                s += (thump + w) * (float)Math.Exp(-t * 42) * 0.5f;
            }
            foreach (var (start, f, amp) in notes)
            {
                if (t < start) continue;
                double d = t - start;
                // Each note is a fundamental plus a partial at 2.76 times its frequency. That
                // partial decays twice as fast (11 against 5.5), so the tone gets purer as it
                // rings.
                float ring = (float)(Math.Sin(Tau * f * d) * Math.Exp(-d * 5.5)
                    + Math.Sin(Tau * f * 2.76 * d) * 0.4 * Math.Exp(-d * 11));
                s += ring * (float)amp * 0.5f;
            }
            buf[i] = s;
        }
        // The 6-sample fade-in takes the edge off the noisy first sample. The 3528-sample fade-out
        // makes sure the still-ringing notes end at zero.
        Fade(buf, 6, 3528);
        Normalise(buf, 0.7f);
        return buf;
    }

    // ══════════════════════ car ══════════════════════

    private static float[] CarIdle()
    {
        const int n = Rate;
        const int fade = 882;
        // The buffer runs fade samples past the one-second loop length so that Loopify has an
        // overhang to blend into the start.
        var buf = new float[n + fade];
        var rng = new Random(3233);
        for (int i = 0; i < buf.Length; i++)
        {
            double t = i / (double)Rate;
            // t*9 % 1 restarts nine times a second, and each restart kicks the envelope back to 1.
            // Near the end of a cycle it has fallen to exp(-7) ≈ 0.0009. A one-second loop holds
            // exactly nine cycles, so the wrap lands on a pulse start.
            float pulse = (float)Math.Exp(-(t * 9 % 1) * 7);
            float tone = (float)(Math.Sin(Tau * 54 * t) * 0.6 + Math.Sin(Tau * 108 * t) * 0.25 + Math.Sin(Tau * 162 * t) * 0.12);
            float w = ((float)rng.NextDouble() * 2 - 1) * 0.06f * pulse;
            buf[i] = (tone * pulse + w) * 0.5f;
        }
        // All three tone frequencies (54, 108, 162) are whole numbers of hertz, and so are the
        // pulses. The first Rate samples therefore end in phase with where they began, and the
        // crossfade only has to hide the noise.
        var output = Loopify(buf, n, fade);
        Normalise(output, 0.55f);
        return output;
    }

    private static float[] CarStart()
    {
        const int n = 74970; // 1.7s
        var buf = new float[n];
        var rng = new Random(3234);
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            float s;
            if (t < 0.95)
            {
                // During cranking, crank repeats 4.2 times a second. sin(π·crank) makes one hump
                // per cycle that is zero at both ends, and exp(-1.4·crank) leans each hump toward
                // its start.
                double crank = t * 4.2 % 1;
                float stroke = (float)(Math.Sin(Math.PI * crank) * Math.Exp(-crank * 1.4));
                float tone = (float)(Math.Sin(Tau * 38 * t) * 0.5 + Math.Sin(Tau * 61 * t) * 0.3);
                float w = ((float)rng.NextDouble() * 2 - 1) * 0.35f;
                s = (tone + w) * stroke * 0.5f;
            }
            else
            {
                // From 0.95s the engine runs, and run counts seconds since it caught.
                double run = t - 0.95;
                // revs climbs linearly from 5 at run = 0 to 9 at run = 0.55s, then holds. 9 is the
                // pulse rate of CarIdle.
                double revs = 5 + 4 * Math.Min(1, run / 0.55);
                float pulse = (float)Math.Exp(-(run * revs % 1) * 7);
                float tone = (float)(Math.Sin(Tau * 54 * t) * 0.6 + Math.Sin(Tau * 108 * t) * 0.25 + Math.Sin(Tau * 162 * t) * 0.12);
                // surge starts the running engine 35% louder and settles to 1.0 after 0.6s. At run
                // = 0.3 it is 1.35 − 0.35·0.5 = 1.175.
                float surge = (float)(1.35 - 0.35 * Math.Min(1, run / 0.6));
                s = tone * pulse * 0.5f * surge;
            }
            buf[i] = s;
        }
        Fade(buf, 441, 1764);
        Normalise(buf, 0.8f);
        return buf;
    }

    private static float[] CarStop()
    {
        const int n = 66150; // 1.5s
        var buf = new float[n];
        var rng = new Random(3235);
        // Pulse timing comes from a running phase. When revs changes from sample to sample, the
        // pulse train slows down smoothly instead of jumping.
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            // left falls linearly from 1 to 0 at 1.15s and is clamped there. From then on the
            // output is zero, and the remaining 0.35s is silence.
            double left = Math.Max(0, 1 - t / 1.15);
            double revs = 9 * left;
            phase += revs / Rate;
            float pulse = (float)Math.Exp(-(phase % 1) * 7);
            // The tone frequency drops together with left, from 54 Hz to 54·0.55 = 29.7 Hz when
            // left reaches 0.
            double f = 54 * (0.55 + 0.45 * left);
            float tone = (float)(Math.Sin(Tau * f * t) * 0.6 + Math.Sin(Tau * f * 2 * t) * 0.25);
            float w = ((float)rng.NextDouble() * 2 - 1) * 0.05f * pulse * (float)left;
            // The final Math.Max(0, left) multiplier fades the whole mix to silence along with the
            // engine speed.
            buf[i] = (tone * pulse + w) * 0.5f * (float)Math.Max(0, left);
        }
        Fade(buf, 220, 5292);
        Normalise(buf, 0.7f);
        return buf;
    }

    private static float[] CarSkid()
    {
        const int n = 70560; // 1.6s
        var buf = new float[n];
        var rng = new Random(23581);
        // Both filters and the squeal phase carry over from sample to sample, so they must start
        // at zero before the loop.
        float hiss = 0, scrub = 0;
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            double left = Math.Max(0, 1 - t / 1.45);
            float w = (float)rng.NextDouble() * 2 - 1;
            // Two cascaded one-pole smoothers (0.16, then 0.22) turn white noise into darker scrub
            // noise. Each step moves the state a fixed fraction of the way toward its input.
            hiss += (w - hiss) * 0.16f;
            scrub += (hiss - scrub) * 0.22f;
            // judder swings between 0.5 and 1.0 at 11 Hz. Its phase is bent by a slower 3.1 Hz
            // sine, so the flutter is irregular.
            float judder = 0.75f + 0.25f * (float)Math.Sin(Tau * 11 * t + 1.3 * Math.Sin(Tau * 3.1 * t));
            float rubber = scrub * 3.2f * judder;
            // The squeal frequency starts at 1050 + 380 = 1430 Hz and falls to 1050 Hz as left
            // reaches 0 at 1.45s, with an 18 Hz wobble at 7 Hz. Accumulating phase keeps this
            // moving pitch free of clicks.
            double f = 1050 + 380 * left + 18 * Math.Sin(Tau * 7 * t);
            phase += f / Rate;
            float squeal = (float)(Math.Sin(Tau * phase) * 0.16 + Math.Sin(Tau * phase * 2) * 0.05);
            // attack ramps from 0 to 1 over the first 0.04s.
            float attack = (float)Math.Min(1, t / 0.04);
            // The squeal is scaled by left, so it dies out. The overall level goes from 1 down to
            // 0.25, so the rubber noise still sounds softly at the end.
            buf[i] = (rubber * 0.8f + squeal * (float)left) * attack * (float)(0.25 + 0.75 * left);
        }
        Fade(buf, 176, 11025);
        // Knee normalises to full scale and soft-clips. The Normalise that follows then sets the
        // final 0.8 peak, so the order of these two calls matters.
        Knee(buf, 1.4f);
        Normalise(buf, 0.8f);
        return buf;
    }

    // ══════════════════════ balloon ══════════════════════

    private static float[] BalloonBurn()
    {
        const int n = Rate;
        const int fade = 3528;
        // There is a 3528-sample overhang past the one-second loop, which Loopify crossfades back
        // into the start.
        var buf = new float[n + fade];
        var rng = new Random(35345);
        float smooth = 0, roar = 0;
        for (int i = 0; i < buf.Length; i++)
        {
            double t = i / (double)Rate;
            float w = (float)rng.NextDouble() * 2 - 1;
            // As in the other burner sounds, the two smoothers (0.1, then 0.28) low-pass white
            // noise into a roar.
            smooth += (w - smooth) * 0.1f;
            roar += (smooth - roar) * 0.28f;
            // flicker ranges from 1 − 0.33 to 1 + 0.33. Its 3 Hz and 7 Hz components complete
            // whole cycles in the one-second loop.
            float flicker = (float)(1 + 0.22 * Math.Sin(Tau * 3 * t) + 0.11 * Math.Sin(Tau * 7 * t));
            buf[i] = roar * flicker * 3.2f;
        }
        var output = Loopify(buf, n, fade);
        Normalise(output, 0.5f);
        return output;
    }

    private static float[] BalloonIgnite()
    {
        // A 1.1s buffer holds two clicks followed by the roar coming in.
        const int n = 48510; // 1.1s
        var buf = new float[n];
        var rng = new Random(35346);
        float smooth = 0, roar = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            float w = (float)rng.NextDouble() * 2 - 1;
            smooth += (w - smooth) * 0.1f;
            roar += (smooth - roar) * 0.28f;
            // The clicks are short decaying sines: one at 2400 Hz in the first 20ms, and one at
            // 2100 Hz between 0.11s and 0.14s. Each is timed from its own start.
            float click = 0;
            if (t < 0.02)
                click = (float)(Math.Sin(Tau * 2400 * t) * Math.Exp(-t * 220)) * 0.5f;
            else if (t > 0.11 && t < 0.14)
                click = (float)(Math.Sin(Tau * 2100 * (t - 0.11)) * Math.Exp(-(t - 0.11) * 200)) * 0.45f;
            double lit = Math.Max(0, t - 0.15);
            // The roar begins at 0.15s and rises as 1 − exp(-9·lit). That reaches about 63% after
            // 0.11s and about 96% after 0.35s.
            float swell = (float)(1 - Math.Exp(-lit * 9));
            buf[i] = click + roar * swell * 3.2f;
        }
        Fade(buf, 8, 2205);
        Normalise(buf, 0.75f);
        return buf;
    }

    private static float[] BalloonOut()
    {
        const int n = 52920; // 1.2s
        var buf = new float[n];
        var rng = new Random(35347);
        float smooth = 0, roar = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            float w = (float)rng.NextDouble() * 2 - 1;
            smooth += (w - smooth) * 0.1f;
            roar += (smooth - roar) * 0.28f;
            // The filtered roar fades quickly (exp(-6.5t)). Mixed under it, the less-smoothed
            // noise in smooth fades more slowly (exp(-2.2t)) at a quarter level, which leaves a
            // breathy tail.
            float dying = (float)Math.Exp(-t * 6.5);
            float breath = (float)Math.Exp(-t * 2.2) * 0.25f;
            buf[i] = roar * dying * 3.2f + smooth * breath;
        }
        Fade(buf, 8, 6615);
        Normalise(buf, 0.6f);
        return buf;
    }

    // ══════════════════════ plane ══════════════════════

    private static float[] PlaneIdle()
    {
        const int n = Rate;
        const int fade = 882;
        var buf = new float[n + fade];
        var rng = new Random(37281);
        float chop = 0;
        for (int i = 0; i < buf.Length; i++)
        {
            double t = i / (double)Rate;
            // blade repeats 24 times a second. The loop is one second long, so it holds exactly 24
            // blade passes.
            double blade = t * 24 % 1;
            // The sine hump is clamped at zero and raised to the power 2.2, which narrows each
            // blade pulse. pulse lies between 0 and 1.
            float pulse = (float)Math.Pow(Math.Max(0, Math.Sin(Math.PI * blade)), 2.2);
            float tone = (float)(Math.Sin(Tau * 72 * t) * 0.5 + Math.Sin(Tau * 144 * t) * 0.28
                + Math.Sin(Tau * 216 * t) * 0.16 + Math.Sin(Tau * 360 * t) * 0.08);
            float w = (float)rng.NextDouble() * 2 - 1;
            chop += (w - chop) * 0.16f;
            // The tone never drops below 45% between pulses. The smoothed noise in chop only comes
            // through on the pulse peaks.
            buf[i] = tone * (0.45f + 0.55f * pulse) * 0.55f + chop * pulse * 0.9f;
        }
        var output = Loopify(buf, n, fade);
        Normalise(output, 0.55f);
        return output;
    }

    private static float[] PlaneStart()
    {
        const int n = 88200; // 2s
        var buf = new float[n];
        var rng = new Random(37282);
        double phase = 0;
        float chop = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            // spin goes from 0 to 1 over the first 1.5s and then holds at 1.
            double spin = Math.Min(1, t / 1.5);
            // revs grows with spin squared, from 3 to 24, which is the blade rate of PlaneIdle. At
            // t = 0.75s, spin = 0.5 and revs = 3 + 21·0.25 = 8.25.
            double revs = 3 + 21 * spin * spin;
            phase += revs / Rate;
            double blade = phase % 1;
            float pulse = (float)Math.Pow(Math.Max(0, Math.Sin(Math.PI * blade)), 2.2);
            // The tone frequency rises from 30 Hz to 72 Hz, which is PlaneIdle's fundamental. That
            // lets the start sound hand over to the idle loop.
            double f = 30 + 42 * spin;
            float tone = (float)(Math.Sin(Tau * f * t) * 0.5 + Math.Sin(Tau * f * 2 * t) * 0.28 + Math.Sin(Tau * f * 3 * t) * 0.16);
            float w = (float)rng.NextDouble() * 2 - 1;
            chop += (w - chop) * 0.16f;
            // level rises from 0.35 to 1 along with spin.
            float level = (float)(0.35 + 0.65 * spin);
            buf[i] = (tone * (0.45f + 0.55f * pulse) * 0.55f + chop * pulse * 0.9f) * level;
        }
        Fade(buf, 441, 2205);
        Normalise(buf, 0.8f);
        return buf;
    }

    private static float[] PlaneStop()
    {
        const int n = 97020; // 2.2s
        var buf = new float[n];
        var rng = new Random(37283);
        double phase = 0;
        float chop = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            double spin = Math.Max(0, 1 - t / 2);
            // Squaring spin makes it fall from 1 to 0 at t = 2s, dropping fastest at first. At t =
            // 1s it is 0.25.
            spin *= spin;
            // The blade rate falls from 24 to a floor of 1.5 pulses a second, and accumulating
            // phase keeps the pulses continuous while the rate changes.
            double revs = 1.5 + 22.5 * spin;
            phase += revs / Rate;
            double blade = phase % 1;
            float pulse = (float)Math.Pow(Math.Max(0, Math.Sin(Math.PI * blade)), 2.2);
            double f = 30 + 42 * spin;
            float tone = (float)(Math.Sin(Tau * f * t) * 0.5 + Math.Sin(Tau * f * 2 * t) * 0.28);
            float w = (float)rng.NextDouble() * 2 - 1;
            chop += (w - chop) * 0.16f;
            // The tonal part is gone by 1.1s. After that only the noise chop is left, scaled by
            // spin, and it reaches zero at 2s.
            float toneLevel = (float)Math.Max(0, 1 - t / 1.1);
            buf[i] = tone * (0.45f + 0.55f * pulse) * 0.55f * toneLevel + chop * pulse * 0.9f * (float)spin;
        }
        Fade(buf, 220, 11025);
        Normalise(buf, 0.65f);
        return buf;
    }

    // ══════════════════════ helpers ══════════════════════

    // Cuts the first n samples out and crossfades the overhang past n into the start,
    // so the clip loops without a seam.
    private static float[] Loopify(float[] raw, int n, int fade)
    {
        // The fade is limited to a quarter of the loop and to the overhang actually present. The
        // raw[n + i] reads therefore stay inside raw, and the blend cannot cover too much of the
        // loop. A fade of 0 gives a plain cut.
        fade = Math.Clamp(fade, 0, Math.Min(n / 4, raw.Length - n));
        var output = new float[n];
        Array.Copy(raw, output, n);
        for (int i = 0; i < fade; i++)
        {
            float x = (float)i / fade;
            float fadeIn = MathF.Sin(x * MathF.PI * 0.5f);
            float fadeOut = MathF.Cos(x * MathF.PI * 0.5f);
            // This is an equal-power crossfade, since sin² + cos² = 1. At i = 0, output[0] equals
            // raw[n], which is the sample that follows output[n − 1] = raw[n − 1], so the wrap
            // from end to start continues the original signal.
            output[i] = raw[i] * fadeIn + raw[n + i] * fadeOut;
        }
        return output;
    }

    private static void Fade(float[] buffer, int inSamples, int outSamples)
    {
        int len = buffer.Length;
        // Each ramp is limited to half the buffer so the fade-in and fade-out cannot overlap.
        inSamples = Math.Clamp(inSamples, 0, len / 2);
        outSamples = Math.Clamp(outSamples, 0, len / 2);
        // These are linear ramps whose first factor is 0. With inSamples = 4 the gains are 0,
        // 0.25, 0.5 and 0.75. The fade-out applies the same ramp backwards, so the last sample
        // becomes exactly 0.
        for (int i = 0; i < inSamples; i++)
            buffer[i] *= (float)i / inSamples;
        for (int i = 0; i < outSamples; i++)
            buffer[len - 1 - i] *= (float)i / outSamples;
    }

    private static void Normalise(float[] buffer, float peak)
    {
        float max = 0;
        foreach (float s in buffer)
            max = MathF.Max(max, MathF.Abs(s));
        // A buffer that is silent or nearly silent is left as it is, instead of being divided by a
        // tiny peak.
        if (max < 1e-6f) return;
        // The gain maps the loudest sample to peak. With a maximum of 0.2 and a peak of 0.7, every
        // sample is multiplied by 3.5.
        float gain = peak / max;
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] *= gain;
    }

    // Soft saturation: tanh with the full-scale peak kept at 1.
    private static void Knee(float[] buffer, float drive)
    {
        // Scaling to a peak of 1 first means drive always meets the same input level, whatever the
        // generator produced.
        Normalise(buffer, 1f);
        // Dividing by tanh(drive) brings a full-scale sample back to ±1. With drive 1.4, tanh(1.4)
        // ≈ 0.885, so a sample at 0.5 becomes tanh(0.7)/0.885 ≈ 0.683.
        float top = MathF.Tanh(drive);
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = MathF.Tanh(buffer[i] * drive) / top;
    }

    // 16-bit mono PCM WAV.
    private static void Write(string path, float[] samples)
    {
        // File.Create overwrites any existing file at path. Both using declarations flush and
        // close the file when the method returns.
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        // Each sample takes two bytes.
        int dataBytes = samples.Length * 2;
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: the 4-byte "WAVE" tag, the 24-byte fmt
        // chunk and the 8-byte data header (36 bytes in all), plus the samples.
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        // These are the fmt chunk fields in standard WAV order: chunk size 16, format 1 (integer
        // PCM) and 1 channel.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        // Next come the sample rate, the bytes per second (Rate × 2 bytes for mono 16-bit), the
        // block align of 2 bytes, and 16 bits per sample.
        writer.Write(Rate);
        writer.Write(Rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataBytes);
        // Samples are clamped to ±1 and scaled by 32767, so -1 maps to -32767. BinaryWriter writes
        // the values little-endian, as WAV requires.
        foreach (float s in samples)
            writer.Write((short)(Math.Clamp(s, -1f, 1f) * 32767f));
    }

    // One-pole low-pass coefficient for a cutoff in Hz.
    private static double Alpha(double hz) => 1 - Math.Exp(-Tau * hz / Rate);

    // ══════════════════════ fishing ══════════════════════

    private static float[] LineCast(int seed)
    {
        const int n = 24255; // 0.55s
        var buf = new float[n];
        var rng = new Random(seed);
        double x1 = 0, x2 = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate, w = rng.NextDouble() * 2 - 1;
            // The filter centre sweeps from 500 Hz up to 2700 Hz over the first 0.22s. Alpha is
            // recomputed every sample because the cutoff moves.
            double fc = 500 + 2200 * Math.Min(1, t / 0.22);
            // x1 is smoothed at 1.6·fc and x2 smooths x1 at 0.55·fc. Taking the difference keeps a
            // band of noise between the two cutoffs.
            x1 += (w - x1) * Alpha(fc * 1.6); x2 += (x1 - x2) * Alpha(fc * 0.55);
            // The envelope sin(π·min(1, t/0.32)) peaks at 0.16s and returns to zero at 0.32s,
            // where it stays. It decays as well from 0.2s on.
            double body = (x1 - x2) * Math.Sin(Math.PI * Math.Min(1, t / 0.32)) * Math.Exp(-Math.Max(0, t - 0.2) * 9);
            double vib = 23.333333333333332 * (1 - Math.Exp(-t * 3));
            // heat is zero before 0.12s and then decays at exp(-5·(t − 0.12)).
            double heat = Math.Pow(Math.Max(0, Math.Sin(Tau * vib * 2)), 24) * (t > 0.12 ? Math.Exp(-(t - 0.12) * 5) : 0);
            buf[i] = (float)(body * 2.4 + heat * w * 0.35);
        }
        Fade(buf, 40, 2646);
        Normalise(buf, 0.6f);
        return buf;
    }

    // A pitch glide from `fromHz` settling on `toHz`, with an exponential decay.
    private static double Bloop(double t, double fromHz, double toHz, double decay)
    {
        // A negative t returns silence. That lets callers delay a bloop by passing t minus its
        // start time.
        if (t < 0) return 0;
        const double DropRate = 18;
        // The sine's argument is the running integral of a frequency that starts at fromHz and
        // decays toward toHz at rate DropRate. Differentiating toHz·t + (fromHz − toHz)/18·(1 −
        // e^(−18t)) gives toHz + (fromHz − toHz)·e^(−18t). The glide is mostly done after about
        // 0.1s.
        double phase = Math.Sin(Tau * (toHz * t + (fromHz - toHz) / DropRate * (1 - Math.Exp(-DropRate * t))));
        return phase * Math.Exp(-t * decay);
    }

    /// <summary>
    /// The plop combines a noise tap, a main downward glide from 1100 Hz to 380 Hz, and two
    /// fainter, higher glides that start at 0.11s and 0.19s.
    /// </summary>
    private static float[] LurePlop(int seed)
    {
        const int n = 19845; // 0.45s
        var buf = new float[n];
        var rng = new Random(seed);
        double tap = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate, w = rng.NextDouble() * 2 - 1;
            // A one-pole filter at 2400 Hz softens the white noise. In the next line, exp(-38t)
            // makes it a brief tap at the start.
            tap += (w - tap) * Alpha(2400);
            double resonance = tap * Math.Exp(-t * 38) * 0.6;
            double fall = Bloop(t, 1100, 380, 22);
            double swell = Bloop(t - 0.11, 1500, 900, 45) * 0.35 + Bloop(t - 0.19, 1800, 1100, 55) * 0.25;
            buf[i] = (float)(resonance + fall + swell);
        }
        Fade(buf, 8, 2205);
        Normalise(buf, 0.55f);
        return buf;
    }

    /// <summary>
    /// This is a short nibble: one bloop from 1500 Hz to 700 Hz, plus a low-passed noise tick that
    /// dies quickly at exp(-60t).
    /// </summary>
    private static float[] LureNibble(int seed)
    {
        const int n = 11025; // 0.25s
        var buf = new float[n];
        var rng = new Random(seed);
        double tap = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            tap += (rng.NextDouble() * 2 - 1 - tap) * Alpha(1800);
            buf[i] = (float)(Bloop(t, 1500, 700, 40) + tap * Math.Exp(-t * 60) * 0.3);
        }
        Fade(buf, 8, 1764);
        Normalise(buf, 0.4f);
        return buf;
    }

    /// <summary>
    /// The sound builds in three layers: a noisy onset, a pitch drop from 420 Hz to 110 Hz, and a
    /// harmonic ring starting 60ms later. Knee then saturates the mix.
    /// </summary>
    private static float[] FishStrike(int seed)
    {
        const int n = 41895; // 0.95s
        var buf = new float[n];
        var rng = new Random(seed);
        double pop = 0, rumble = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate, w = rng.NextDouble() * 2 - 1;
            // pop is noise low-passed at 1600 Hz, and rumble low-passes pop again at 500 Hz. This
            // gives a brighter layer and a darker one that fade at different rates.
            pop += (w - pop) * Alpha(1600); rumble += (pop - rumble) * Alpha(500);
            // The onset ramps in over 4ms so the first sample does not jump.
            double onset = (pop * Math.Exp(-t * 14) * 0.9 + rumble * Math.Exp(-t * 6) * 1.4) * Math.Min(1, t / 0.004);
            double pitch = Bloop(t, 420, 110, 9) * 0.8;
            double healing = t - 0.06;
            // The ring sits on 196 Hz with partials at 392 Hz and 588 Hz. The higher partials get
            // extra decay (9 and 14) on top of the shared exp(-5·healing).
            double light = healing < 0 ? 0 : (Math.Sin(Tau * 196 * healing) + 0.5 * Math.Sin(Tau * 392 * healing) * Math.Exp(-healing * 9) + 0.25 * Math.Sin(Tau * 588 * healing) * Math.Exp(-healing * 14)) * Math.Exp(-healing * 5) * 0.45;
            buf[i] = (float)(onset + pitch + light);
        }
        Fade(buf, 6, 5292);
        Knee(buf, 1.6f);
        Normalise(buf, 0.75f);
        return buf;
    }

    // A damped resonator struck by three short noise bursts.
    private static float[] ReelClick(int seed, double pitch)
    {
        const int n = 4410; // 0.1s
        var buf = new float[n];
        var rng = new Random(seed);
        double position = 0, speed = 0;
        // The pitch argument scales the 3100 Hz base, so 1.2 gives 3720 Hz. The per-sample step in
        // stiffness grows in proportion.
        double frequency = 3100 * pitch;
        // pull removes a small fraction of speed each sample. This damping is what makes the ring
        // die away.
        double pull = 0.004;
        double stiffness = Tau * frequency / Rate;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            double force = 0;
            // Three hits at 4ms, 26ms and 47ms each inject 1.8ms of noise that fades linearly to
            // zero.
            foreach (double hitTime in new[] { 0.004, 0.026, 0.047 })
            {
                double d = t - hitTime;
                if (d >= 0 && d < 0.0018) force += (rng.NextDouble() * 2 - 1) * (1 - d / 0.0018);
            }
            // speed is updated first, and the new speed then moves position. In this update order
            // the oscillation stays stable for small stiffness values.
            speed += -stiffness * stiffness * position - pull * speed + force * 0.3;
            position += speed;
            // Part of the raw strike force is added straight to the output, so each hit has a
            // noise edge before the ring builds.
            buf[i] = (float)(position + force * 0.25);
        }
        Fade(buf, 4, 882);
        Normalise(buf, 0.5f);
        return buf;
    }

    /// <summary>
    /// The snap is a fast burst of high-passed noise, plus a tone that falls from 760 Hz to 180 Hz.
    /// </summary>
    private static float[] LineSnap(int seed)
    {
        const int n = 24255; // 0.55s
        var buf = new float[n];
        var rng = new Random(seed);
        double tension = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate, w = rng.NextDouble() * 2 - 1;
            tension += (w - tension) * Alpha(900);
            // w − tension removes the part of the noise below about 900 Hz, and exp(-90t) keeps it
            // to a crack of a few milliseconds.
            double snap = (w - tension) * Math.Exp(-t * 90);
            // The instantaneous frequency is 180 + 580·e^(−6t): 760 Hz at t = 0, settling toward
            // 180 Hz.
            double pitch = Math.Sin(Tau * (180 * t + 580 / 6.0 * (1 - Math.Exp(-6 * t)))) * Math.Exp(-t * 7) * 0.5;
            buf[i] = (float)(snap + pitch);
        }
        Fade(buf, 4, 3528);
        Normalise(buf, 0.6f);
        return buf;
    }

    // ════════════════════ landed ════════════════════

    private static float[] FishLanded(int seed)
    {
        const int n = 57329; // 1.3s
        var buf = new float[n];
        var rng = new Random(seed);
        double random = 0, rumble = 0;
        // The 26 events are drawn from rng before the sample loop, so the same seed fixes both the
        // event schedule and the noise that follows.
        var decorraissannts = new List<(double t, double f0, double amp)>();
        for (int i = 0; i < 26; i++)
            decorraissannts.Add((0.18 + rng.NextDouble() * 0.95,
                700 + rng.NextDouble() * 1400, 0.15 + rng.NextDouble() * 0.35));
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate, w = rng.NextDouble() * 2 - 1;
            random += (w - random) * Alpha(2600); rumble += (random - rumble) * Alpha(700);
            // The splash onset rises over 30ms and decays at exp(-4.5t). It mixes the brighter
            // noise (random) with the darker noise (rumble).
            double onset = (random * 0.7 + rumble * 1.5) * Math.Min(1, t / 0.03) * Math.Exp(-t * 4.5);
            double bubbles = 0;
            foreach (var (t0, f0, amp) in decorraissannts)
                bubbles += Bloop(t - t0, f0 * 1.4, f0, 60) * amp;
            buf[i] = (float)(onset + bubbles * 0.4);
        }
        Fade(buf, 8, 6615);
        Knee(buf, 1.4f);
        Normalise(buf, 0.7f);
        return buf;
    }

    // Four notes up, then the full chord held under with a light warble.
    private static float[] CatchChime(int seed)
    {
        const int n = 74970; // 1.7s
        var buf = new float[n];
        var rng = new Random(seed);
        // Each tuple is (start time, frequency, gain). The last four all start at 0.46s and sound
        // together.
        var notes = new[]
        {
            (0.0, 1046.5, 0.8), (0.10, 1318.5, 0.8), (0.20, 1568.0, 0.85), (0.30, 2093.0, 0.95),
            (0.46, 1046.5, 0.5), (0.46, 1318.5, 0.5), (0.46, 1568.0, 0.5), (0.46, 2093.0, 0.6),
        };
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            double s = 0;
            foreach (var (nt, f, amp) in notes)
            {
                double d = t - nt;
                if (d < 0) continue;
                // Start time alone decides how a note is treated. Any note starting after 0.4s
                // gets the 6 Hz ±12% warble and the slower 2.4 decay. Earlier notes decay at 6.
                double warble = nt > 0.4 ? 1 + 0.12 * Math.Sin(Tau * 6 * d) : 1;
                s += (Math.Sin(Tau * f * d) * Math.Exp(-d * (nt > 0.4 ? 2.4 : 6.0))
                    + Math.Sin(Tau * f * 2.76 * d) * 0.3 * Math.Exp(-d * 14)) * amp * warble;
            }
            // A faint noise bed (gain 0.02, decaying at exp(-3t)) is the only thing rng is used
            // for here.
            s += (rng.NextDouble() * 2 - 1) * 0.02 * Math.Exp(-t * 3);
            buf[i] = (float)s;
        }
        Fade(buf, 6, 8820);
        Normalise(buf, 0.72f);
        return buf;
    }

    // ═════════════════════ furnace ═════════════════════

    /// <summary>Synthesise the furnace family and write furnace_smelt, furnace_light,
    /// furnace_done, furnace_log and ingot_clink as 44.1kHz/16-bit mono WAVs.</summary>
    public static List<string> WriteFurnaceSounds(string directory)
    {
        // CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(directory);
        var written = new List<string>();
        // Put writes name.wav into directory and records the bare name. The returned list
        // therefore holds the names without extension, in the order they were written. If a write
        // throws, the files written before it stay on disk.
        void Put(string name, float[] samples)
        {
            Write(Path.Combine(directory, name + ".wav"), samples);
            written.Add(name);
        }
        Put("furnace_smelt", FurnaceSmelt());
        Put("furnace_light", FurnaceLight());
        Put("furnace_done", FurnaceDone());
        Put("furnace_log", FurnaceLog());
        Put("ingot_clink", IngotClink());
        return written;
    }

    // 8s loop: a low rumble and a fizz swelling with a slow draft, random low thumps
    // and sparse high pings on top.
    private static float[] FurnaceSmelt()
    {
        const int n = 8 * Rate;
        // The overhang is two-fifths of a second of samples, which Loopify blends into the start
        // of the 8-second loop.
        const int fade = Rate * 2 / 5;
        var buf = new float[n + fade];
        var rng = new Random(24087);
        var tankings = new List<(int start, float level, float f0)>();
        // The first event is placed at least 0.3s after the overhang length, and events follow
        // every 0.3 to 1.4 seconds. Events are kept clear of the blended region at the start and
        // of the last 0.4s. Each lasts a quarter second, so every one finishes before the loop
        // point n.
        for (int t = fade; ;)
        {
            t += (int)(Rate * (0.3 + rng.NextDouble() * 1.1));
            if (t >= n - fade) break;
            // The level ranges from 0.4 to 1.0. Raising the random value to the power 1.4 makes
            // quiet events more common. f0 ranges from 70 Hz to 140 Hz.
            tankings.Add((t, (float)(0.4 + Math.Pow(rng.NextDouble(), 1.4) * 0.6),
                (float)(70 + rng.NextDouble() * 70)));
        }
        var mites = new List<(int start, float amp, double f)>();
        // The high pings start at least half a second in and are spaced 0.7 to 2.1 seconds apart.
        // They stop early enough that each one-sixth-second ping ends before the last 0.4s.
        for (int t = fade + Rate / 2; ;)
        {
            t += (int)(Rate * (0.7 + rng.NextDouble() * 1.4));
            if (t >= n - fade - Rate / 4) break;
            mites.Add((t, (float)(0.18 + rng.NextDouble() * 0.22), 1700 + rng.NextDouble() * 1900));
        }
        // The values returned by Corner serve as the one-pole step sizes in the filters below.
        var loA = Corner(260); var hiA = Corner(1500);
        var lo = Corner(520);
        float smooth = 0; float rumble = 0;
        float fizzLo = 0, fizzHi = 0, fizzFloor = 0;
        for (int i = 0; i < buf.Length; i++)
        {
            // Here t is the fraction of the loop, not seconds. The draft sines therefore make
            // whole cycles (2, 5 and 11) per loop and meet themselves at the seam.
            double t = i / (double)n;
            float w = (float)rng.NextDouble() * 2 - 1;
            smooth += (w - smooth) * loA; rumble += (smooth - rumble) * loA;
            float drafts = (float)(1 + 0.3 * Math.Sin(Tau * 2 * t) + 0.14 * Math.Sin(Tau * 5 * t + 0.7)
                + 0.08 * Math.Sin(Tau * 11 * t + 2.4));
            fizzLo += (w - fizzLo) * hiA; fizzHi += (w - fizzHi) * lo;
            // The difference between two noise smoothers with different step sizes leaves a band
            // of fizz noise.
            float fizz = (fizzLo - fizzHi) * 0.9f;
            fizzFloor += (w - fizzFloor) * 0.35f;
            // Subtracting a fast-smoothed copy from the noise keeps only its sharpest part. This
            // crackle is what the events are made of.
            float fizzCrown = w - fizzFloor;
            float mites_ = 0;
            foreach (var (start, level, f0) in tankings)
            {
                int d = i - start;
                if (d < 0 || d > Rate / 4) continue;
                double e = d / (double)Rate;
                // Each event is a very short burst of the crackle, decaying at 170, plus a low
                // sine at its f0 decaying at 16. Both are scaled by the event's level.
                mites_ += fizzCrown * (float)Math.Exp(-e * 170) * level * 0.8f
                        + MathF.Sin((float)(Tau * f0 * e)) * (float)Math.Exp(-e * 16) * level * 0.9f;
            }
            float mote = 0;
            foreach (var (start, amp, f) in mites)
            {
                int d = i - start;
                if (d < 0 || d > Rate / 6) continue;
                double e = d / (double)Rate;
                // Each ping is a sine at f plus a partial at 2.76·f, which decays faster.
                mote += (float)((Math.Sin(Tau * f * e) * Math.Exp(-e * 55)
                          + Math.Sin(Tau * f * 2.76 * e) * Math.Exp(-e * 80) * 0.45) * amp);
            }
            buf[i] = rumble*drafts*3.2f + fizz*drafts*0.55f + mites_ + mote*0.6f;
        }
        var output = Loopify(buf, n, fade);
        // Knee runs only after Loopify, so the soft clipping also covers the blended start and the
        // loop stays continuous.
        Knee(output, 2);
        Normalise(output, 0.5f);
        return output;
    }

    private static float[] FurnaceLight()
    {
        const int n = (int)(Rate * 1.5);
        var buf = new float[n];
        var rng = new Random(24088);
        // bash is the step size for both low-pass stages of the rumble.
        float bash = Corner(210);
        float smooth = 0, rumble = 0, spit = 0;
        double flecks = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            float w = (float)rng.NextDouble() * 2 - 1;
            smooth += (w - smooth) * bash; rumble += (smooth - rumble) * bash;
            // thud rises over 0.09s and then decays slowly at 2.6.
            double thud = Math.Min(1, t / 0.09) * Math.Exp(-Math.Max(0, t - 0.09) * 2.6);
            // The low sine glides from 90 Hz down to 48 Hz, using the same integral form as Bloop.
            double git = Math.Sin(Tau * (48 * t + 42.0 / 18.0 * (1 - Math.Exp(-18 * t)))) * Math.Exp(-t * 7);
            // random crackles during the first 0.8s
            if (t < 0.8 && rng.NextDouble() < 0.0045) flecks = 0.5 + rng.NextDouble() * 0.5;
            // Each new crackle replaces the current level, which then decays by 0.9983 per sample,
            // halving about every 407 samples. Because of the short-circuit, the random trigger is
            // only drawn while t < 0.8.
            flecks *= 0.9983;
            spit += (w - spit) * 0.3f;
            float fleck = w - spit;
            buf[i] = (float)(rumble * thud * 7 + git * 0.9 + fleck * flecks * 0.6);
        }
        Fade(buf, 176, 3528);
        Normalise(buf, 0.6f);
        return buf;
    }

    // A noise strike, a 410 Hz inharmonic ring and a tail of settling noise.
    private static float[] FurnaceDone()
    {
        const int n = (int)(Rate * 1.8);
        var buf = new float[n];
        var rng = new Random(24089);
        // The partial ratios multiply burrHz: 410, 951.2, 1681 and 2419 Hz. Each has its own gain
        // and its own decay, and higher partials fade faster.
        double[] hz = { 1.0, 2.32, 4.1, 5.9 };
        double[] amps = { 0.6, 0.35, 0.2, 0.12 };
        double[] decay = { 3.0, 4.2, 6.0, 8.0 };
        float movingAvg = 0; const double burrHz = 410;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            float w = (float)rng.NextDouble() * 2 - 1;
            double attack = w * Math.Exp(-t * 520) * 0.8;        // the strike
            double body = 0;
            for (int b = 0; b < hz.Length; b++)
                body += Math.Sin(Tau * burrHz * hz[b] * t) * Math.Exp(-t * decay[b]) * amps[b];
            movingAvg += (w - movingAvg) * 0.45f;
            // The high-passed noise fades in between 0.05s and 0.13s, then decays at 2.4.
            double chips = (w - movingAvg) * Math.Min(1, Math.Max(0, t - 0.05) / 0.08)
                         * Math.Exp(-Math.Max(0, t - 0.13) * 2.4) * 0.22;
            buf[i] = (float)(attack + body * 0.8 + chips);
        }
        Fade(buf, 88, 5292);
        Normalise(buf, 0.6f);
        return buf;
    }

    private static float[] FurnaceLog()
    {
        const int n = (int)(Rate * 0.55);
        var buf = new float[n];
        var rng = new Random(24090);
        float blaze = 0, movingAvg = 0;
        double burr = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            float w = (float)rng.NextDouble() * 2 - 1;
            blaze += (w - blaze) * 0.06f;
            // A tone that glides from 90 Hz down to 60 Hz and decays at exp(-15t).
            double jet = Math.Sin(Tau * (60 * t + 30.0 / 22.0 * (1 - Math.Exp(-22 * t)))) * Math.Exp(-t * 15);
            double vent = blaze * Math.Exp(-t * 26) * 5;
            // Between 0.04s and 0.4s, a random draw can set a new burr level of 0.4 to 0.9. The
            // level decays by 0.9985 per sample, halving about every 462 samples, and gates
            // high-passed noise.
            if (t > 0.04 && t < 0.4 && rng.NextDouble() < 0.0014)
                burr = 0.4 + rng.NextDouble() * 0.5;
            burr *= 0.9985;
            movingAvg += (w - movingAvg) * 0.3f;
            buf[i] = (float)(jet * 0.9 + vent * 0.5 + (w - movingAvg) * burr * 0.5);
        }
        Fade(buf, 88, 2646);
        Normalise(buf, 0.55f);
        return buf;
    }

    private static float[] IngotClink()
    {
        const int n = (int)(Rate * 0.45);
        var buf = new float[n];
        var rng = new Random(24091);
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            float w = (float)rng.NextDouble() * 2 - 1;
            // two taps, the second 110ms after the first
            double late = t - 0.11;
            // The first tap rings at 2100 Hz and 5700 Hz and decays at 38. The second rings at
            // 2760 Hz and 7400 Hz, at 0.8 gain, and decays at 30.
            double tap = (Math.Sin(Tau * 2100 * t) + 0.35 * Math.Sin(Tau * 5700 * t))
                       * Math.Exp(-t * 38)
                       + (late > 0 ? (Math.Sin(Tau * 2760 * late) + 0.3 * Math.Sin(Tau * 7400 * late))
                       * Math.Exp(-late * 30) * 0.8 : 0);
            // Each tap opens with a noise click that decays at 700, falling to 1/e in about 1.4ms.
            // The second click is 0.7 times as loud.
            double click = w * (Math.Exp(-t * 700) + (late > 0 ? Math.Exp(-late * 700) * 0.7 : 0)) * 0.35;
            buf[i] = (float)(tap * 0.7 + click);
        }
        // The short 44-sample fade-in still lets the opening click through.
        Fade(buf, 44, 2205);
        Normalise(buf, 0.4f);
        return buf;
    }
}
