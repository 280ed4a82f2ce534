/*
 * Runs five self-tests of how game sound reaches recorded films, and returns how many of them
 * failed. The first two checks pull blocks through a MixTap with NAudio's SampleToWaveProvider, as
 * an output device would, while a hand-set wall clock moves along with them. The next two call
 * FilmSound.Placer and FilmSound.Crossfade directly on worked numbers. The last one reads three
 * source files and checks that each still holds the lines that connect the tap, the film's sound
 * and the encoder. Each check is a lambda passed to Check, which turns an exception into a
 * failure; Say prints the reason and returns false.
 */
using System;
using System.IO;
using System.Linq;
using Belnozo.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Belnozo.Core;

/// <summary>
/// A movie of the game has the game's sound with it: the mix's twenty-millisecond block is tapped
/// through a ring on its way to the device; the sound stage's clock stamps each sound asked for
/// with the wall-clock moment its first block will be played at; and each film keeps a sixtieth
/// of it for its frame of that moment — off an unbroken stretch of the mix while frames come a
/// sixtieth of a second apart, with a jump where the game has fallen behind or run ahead. Frames
/// taken while the mix has no clock are silence of a frame's length. A jump fades the sound it
/// leaves out under the sound it joins.
/// </summary>
public static class RecordingSoundSelfTest
{
    private static readonly int Rate = AudioEngine.Format.SampleRate;
    /// <summary>
    /// Sample frames in one 20 ms mix block; a 48000 Hz rate would give 960.
    /// </summary>
    private static readonly int BlockFrames = Rate * 20 / 1000;

    /// <summary>
    /// Every check runs, even after one fails, so the console shows the full list of results; the
    /// return value is the number of failed checks.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        failures += Check("the film's tap passes the mix to the device untouched, keeps exactly what passed once a film asks, and nothing from before or long gone", () =>
        {
            var now = 0.0;
            // The clock only moves when the test sets now, so the tap sees exactly the times the
            // test chooses.
            var tap = new MixTap(new Ramp()) { WallClock = () => now };

            var block = new float[BlockFrames * 2];
            var device = new SampleToWaveProvider(tap);
            var bytes = new byte[block.Length * 4];
            // Moves the clock on by one block's length, then pulls one block of float bytes
            // through the tap and turns it back into samples in block.
            void Mix()
            {
                now += BlockFrames / (double)Rate;
                device.Read(bytes, 0, bytes.Length);
                Buffer.BlockCopy(bytes, 0, block, 0, bytes.Length);
            }
            Mix();
            // Ramp writes each sample's running index over a million, so the first sample is 0 and
            // the last is its index over a million only if the tap passed the block through
            // unchanged.
            if (block[0] != 0 || block[^1] != (BlockFrames * 2 - 1) / 1_000_000f) return Say("    the tap changed the mix on its way to the device");

            var kept = new float[BlockFrames * 2];
            // Before Keep is called, even the block that was just mixed must report Gone.
            if (tap.Copy(0, kept, BlockFrames) != MixTap.Kept.Gone) return Say("    the tap kept the mix before any film asked for it");
            tap.Keep();
            // One block has already gone by, so the next block starts at frame BlockFrames.
            var mixed = (long)BlockFrames;
            Mix();
            if (tap.Copy(mixed, kept, BlockFrames) != MixTap.Kept.Copied) return Say("    the tap did not keep a block once a film asked");
            for (var i = 0; i < kept.Length; i++)
                if (kept[i] != block[i]) return Say($"    the kept mix differs from what reached the device at sample {i}");

            // A span that starts ten frames into the only kept block runs past the end of the mix,
            // so it must be NotYet.
            if (tap.Copy(mixed + 10, kept, BlockFrames) != MixTap.Kept.NotYet) return Say("    the tap gave frames that have not been mixed yet");
            // Blocks for four seconds plus two more; the first kept block must then have dropped
            // out of the ring.
            var past = 4 * Rate / BlockFrames + 2;
            for (var i = 0; i < past; i++) Mix();
            if (tap.Copy(mixed, kept, BlockFrames) != MixTap.Kept.Gone) return Say("    the tap gave frames its ring has long gone past");
            // By now past + 2 blocks have been mixed, so the last one starts at (past + 1) ×
            // BlockFrames.
            var latest = BlockFrames * (long)(past + 2) - BlockFrames;
            // The left sample of frame latest is interleaved sample latest × 2, and Ramp's value
            // there wraps every million samples.
            return tap.Copy(latest, kept, BlockFrames) == MixTap.Kept.Copied && kept[0] == latest * 2 % 1_000_000 / 1_000_000f
                || Say("    the tap's ring does not wrap to the right samples");
        });
        failures += Check("a sound asked for on a frame begins on the very sample the film takes for that frame: the tap keeps the sound stage's clock, the device asking late or on time", () =>
        {
            var now = 0.0;
            // A single full-scale first sample makes the click's start easy to find in the mix.
            var click = new float[48];
            click[0] = 1f;
            var sounds = new SoundStage(new SoundBank([("click", click)])) { WallClock = () => now };
            // ReadFully keeps the mixer returning silence while it has no inputs, so the device
            // gets whole blocks before the sound stage is added.
            var mix = new MixingSampleProvider(AudioEngine.Format) { ReadFully = true };
            var tap = new MixTap(mix) { WallClock = () => now };
            tap.Keep();

            const int frames = 30;
            long asked = 0;
            var device = new SampleToWaveProvider(tap);
            var bytes = new byte[BlockFrames * 2 * 4];
            void Mix(double late)
            {
                now = asked / (double)Rate + late;
                device.Read(bytes, 0, bytes.Length);
                asked += BlockFrames;
            }
            // Seven on-time blocks give the tap its clock before any sound can play.
            for (var i = 0; i < 7; i++) Mix(0);
            mix.AddMixerInput(sounds);
            // Every third block is asked for 10 ms late, so the stage's clock has to follow a
            // device that is sometimes late.
            for (var i = 0; i < 12; i++) Mix(i % 3 == 1 ? 0.010 : 0);

            var slipped = 0;
            for (var frame = 0; frame < frames; frame++)
            {
                var whenMixing = asked / (double)Rate;
                // Puts the frame's moment at a moving fraction of the gap between the last device
                // read and the next block: frame 1 sits at 0.37 of it, frame 2 at 0.74, frame 3 at
                // 0.11.
                var frameTime = now + frame * 0.37 % 1 * (whenMixing - now);
                now = frameTime;
                sounds.Update(0.05f);
                sounds.Play("click", 1f, 1f);
                // The sample frame that the tap's clock gives for the stage's play moment, rounded
                // to a whole frame; this is where the film will expect the click to start.
                var heard = (long)Math.Round(tap.FrameHeardAt(frameTime + SoundStage.Latency));
                var ran = asked;
                for (var i = 0; i < 8; i++) Mix(i % 2 == 1 ? 0.008 : 0);
                // Enough room for every stereo sample mixed since this frame, which is eight
                // blocks.
                var took = new float[(int)(asked - ran) * 2];
                if (tap.Copy(ran, took, (int)(asked - ran)) != MixTap.Kept.Copied) return Say("    the tap lost the mix it was keeping");
                var begins = -1;
                for (var i = 0; i < took.Length; i += 2)
                    if (MathF.Abs(took[i]) > 1e-4f) { begins = i / 2; break; }
                if (begins < 0) return Say($"    click {frame} was never heard");
                // Records the largest gap, in frames, between where a click actually started and
                // where the tap's clock placed it.
                slipped = Math.Max(slipped, (int)Math.Abs(ran + begins - heard));
            }
            return slipped <= 1 || Say($"    a click began up to {slipped} samples from where the film's clock puts its frame");
        });
        failures += Check("the film's sound runs on unbroken while the frames come a sixtieth apart, jumps to its frame when the game falls behind, and has silence before the mix has a clock", () =>
        {
            var placer = new FilmSound.Placer(Rate, 60);
            var frame = Rate / 60;

            // NaN stands for a frame taken before the mix had a clock; the placer must return
            // long.MinValue as its position and a full frame's length.
            var before = placer.Next(double.NaN);
            if (before.at != long.MinValue || before.length != frame) return Say("    a frame before the mix had a clock was not given silence of a frame's length");

            const double speck = 123456.0;
            const int filmed = 600;
            var taken = new Random(7);
            var next = long.MinValue;
            var wall = speck;
            for (var i = 0; i < filmed; i++)
            {
                // Frame moments are measured in sample frames and jittered by up to 2 ms each way;
                // at shows where this frame's sound starts, and jumped is long.MinValue unless the
                // sound jumped.
                var (at, length, jumped) = placer.Next(wall + (taken.NextDouble() - 0.5) * 0.004 * Rate);
                if (length != frame) return Say($"    frame {i} was given {length} frames of sound, not {frame}");
                if (next != long.MinValue)
                    if (at != next || jumped != long.MinValue) return Say($"    the sound broke at frame {i} with the game keeping time");
                next = at + length;
                wall += frame;
            }
            if (placer.Jumps != 0) return Say("    the sound jumped with the game keeping time");

            // The game falls behind by more than a sixtieth of a second, so its sound jumps to its frame.
            wall += 0.040 * Rate;
            var jump = placer.Next(wall);
            // After a jump, jumped holds the position the sound would have reached without it, and
            // the new position is within a frame of the moment.
            if (jump.jumped != next || Math.Abs(jump.at - wall) > 1) return Say("    a frame that ran long did not bring the sound to it");
            next = jump.at + jump.length;

            // The next frame comes late by less than the slack: the sound runs on unbroken.
            wall += frame;
            wall += 0.008 * Rate;
            var running = placer.Next(wall);
            if (running.at != next || running.jumped != long.MinValue) return Say("    the sound was cut for a lag within its slack");
            next = running.at + running.length;

            wall += frame;
            wall += 0.008 * Rate;
            var late = placer.Next(wall);
            // The second 8 ms lag adds to the first, and together they pass the slack that one lag
            // alone stayed within.
            if (late.jumped == long.MinValue) return Say("    lags that add up past the slack did not bring the sound back to its frame");
            next = late.at + late.length;

            // And when the game is ahead of itself its sound jumps back.
            wall += frame;
            wall -= 0.015 * Rate;
            var behind = placer.Next(wall);
            if (behind.jumped == long.MinValue || Math.Abs(behind.at - wall) > 1) return Say("    sound running ahead of its frame was not brought back");
            // Three jumps: the 40 ms fall, the lags that added up, and the jump back.
            if (placer.Jumps != 3) return Say($"    the sound jumped {placer.Jumps} times, not 3");

            var kept = new FilmSound.Placer(Rate, 60);
            long total = 0;
            // Whatever spacing the moments have, every frame must get exactly one frame's length,
            // so a thousand frames add up to a thousand lengths.
            for (var i = 0; i < 1000; i++) total += kept.Next(i * 800.0).length;
            return total == 1000L * frame || Say($"    a thousand frames were given {total} frames of sound, not {1000L * frame}");
        });
        failures += Check("a jump fades the sound it leaves out under the sound it joins, at an even loudness", () =>
        {
            const int half = 441;
            // Interleaved stereo buffers with half frames each, filled with +1 for the sound being
            // left and −1 for the sound being joined.
            var before = Enumerable.Repeat(1f, half * 2).ToArray();
            var after = Enumerable.Repeat(-1f, half * 2).ToArray();
            FilmSound.Crossfade(before, after, half, 2);
            if (after[0] < 0.99f) return Say("    the fade does not begin on the sound it leaves");
            if (after[^1] > -0.99f) return Say("    the fade does not end on the sound it joins");
            if (after[0] != after[1]) return Say("    the fade treats the two channels differently");
            var none = new float[half * 2];
            var heard = Enumerable.Repeat(1f, half * 2).ToArray();
            FilmSound.Crossfade(none, heard, half, 2);
            // Sample half − 1 is the left channel of the middle frame, where an equal-power fade
            // gives the joined sound a gain of √0.5.
            var middle = heard[half - 1];
            return !(MathF.Abs(middle - MathF.Sqrt(0.5f)) > 0.01f)
                || Say($"    halfway through, the sound joined is at {middle:0.000}, not an equal-power 0.707");
        });
        failures += Check("both kinds of film are made with the game's sound: the mix's tap, a sixtieth of it for each frame taken at the frame's moment, encoded beside the picture", () =>
        {
            var source = SourceRoot();
            // Windows line endings are converted to \n so the search does not depend on how the
            // files were saved.
            var game = File.ReadAllText(Path.Combine(source, "Core", "GameRecording.cs")).Replace("\r\n", "\n");
            var renderer = File.ReadAllText(Path.Combine(source, "Rendering", "FrameRecorder.cs")).Replace("\r\n", "\n");
            var engine = File.ReadAllText(Path.Combine(source, "Audio", "AudioEngine.cs")).Replace("\r\n", "\n");
            foreach (var (text, marker, why) in new[]
            {
                (engine, "_tap = new MixTap(new SoftLimiter(_master));", "the tap is not on the whole mix after the limiter"),
                (engine, "_output.Init(Feed(_tap, Muted));", "the tap does not stand before the device (and before the mute)"),
                (game, "var sound = _audio?.Tap is { } tap ? new Audio.FilmSound(tap, RecordFps) : null;", "a film is not given the game's sound"),
                (game, "_recordingFrameAt = _recordingDue / Stopwatch.Frequency;", "the frame's moment is not kept as it is paced"),
                (game, "film.Capture(_recordingFrameAt > 0 ? _recordingFrameAt :", "a frame is not taken with its moment"),
                (renderer, "_sound?.Frame(wallSeconds);", "a frame taken does not take its sound"),
                (renderer, "\"-map\", \"1:a:0\"", "the sound is not put in the file"),
                (renderer, "_sound?.Finish();", "a film that ends does not end its sound"),
            })
                if (!text.Contains(marker, StringComparison.Ordinal)) return Say("    " + why);
            return true;
        });
        return failures;
    }

    private static string SourceRoot()
    {
        // Walks up from the program's folder until it finds the solution file; if there is none,
        // it falls back to the current directory.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Because it returns false, a check can fail in one expression, either as return Say(...) or
    /// as condition || Say(...).
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // A test that throws counts as a failure, and the exception's type and message are printed
        // in place of a reason.
        try { pass = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); pass = false; }
        // Any reasons printed by Say appear before this line, which names the check and its
        // result.
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }

    /// <summary>
    /// A source of samples whose values show where each one came from in the stream, so a sample
    /// that was copied can be checked against its position.
    /// </summary>
    private sealed class Ramp : ISampleProvider
    {
        private long _at;
        public WaveFormat WaveFormat => AudioEngine.Format;
        public int Read(float[] buffer, int offset, int count)
        {
            // _at keeps counting across reads and across both channels, so values continue from
            // one block to the next and wrap back to 0 after a million samples.
            for (var i = 0; i < count; i++) buffer[offset + i] = _at++ % 1_000_000 / 1_000_000f;
            return count;
        }
    }
}
