using Belnozo.Audio;
using NAudio.Wave;

namespace Belnozo.Core;

/// <summary>
/// The game's self-test (--quiettest): the two halves of doing nothing when the
/// developer's machine is left alone.
/// </summary>
/// <remarks>
/// Muted, the output device is fed silence and keeps its clock; a background window
/// is a window that can never take the foreground and never appears in the taskbar
/// or the alt-tab list.
/// </remarks>
public static class QuietRunsSelfTest
{
    /// <summary>
    /// Extended window style bits that the background window's style is tested against.
    /// </summary>
    const long NoActivate = 0x08000000;
    const long ToolWindow = 0x80;
    const long TopMost = 0x8;

    /// <summary>Runs the checks, returning the number of checks that failed.</summary>
    public static int Run()
    {
        // One failure is counted per check, however many of its conditions failed.
        var failures = 0;

        failures += Check("muted, the device is fed silence on the same clock: the same samples come back, " +
            "every one of them zero; unmuted, the mix reaches it untouched", () =>
        {
            // 4410 samples, the size of each read from the feed.
            var muted = new float[4410];

            var heardSilence = AudioEngine.Feed(new Steady(0.5f), muted: true).Read(muted, 0, muted.Length);

            // A short read would let the device's clock fall behind, so the muted feed must still
            // give back every sample asked for.
            if (heardSilence != muted.Length)
                return Say($"    the muted feed gave back {heardSilence} of {muted.Length} samples: " +
                    "it must keep the device's clock");

            if (muted.Any(sample => sample != 0))
                return Say("    the muted feed let a sample through");

            var notMuted = new float[4410];
            var heardTheMix = AudioEngine.Feed(new Steady(0.5f), muted: false).Read(notMuted, 0, notMuted.Length);

            // The unmuted feed passes only if every sample is still exactly the 0.5 that was fed
            // in.
            return heardTheMix == notMuted.Length &&
                !notMuted.Any(sample => sample != 0.5f) ||
                Say("    the unmuted feed is not the mix as it was");
        });

        failures += Check("a background window's style is what it had, plus never activated and off " +
            "the taskbar; what it had is kept", () =>
        {
            // Built from an empty style, so only what the background window adds itself is seen.
            var plain = BackgroundWindow.ExStyleOf(0);

            if ((plain & NoActivate) == 0)
                return Say("    a background window can be activated");

            if ((plain & ToolWindow) == 0)
                return Say("    a background window is on the taskbar and the alt-tab list");

            // A style passed in must come back with it, so TopMost is used to prove what it had is
            // kept.
            return (BackgroundWindow.ExStyleOf(TopMost) & TopMost) != 0 ||
                Say("    a background window lost a style it had");
        });

        return failures;
    }

    static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    // a source that gives the same level on every sample
    sealed class Steady : ISampleProvider
    {
        readonly float level;

        public Steady(float level) { this.level = level; }

        public WaveFormat WaveFormat => AudioEngine.Format;

        public int Read(float[] buffer, int offset, int count)
        {
            // Writes from the offset, as ISampleProvider asks, and always fills the whole count.
            for (var at = 0; at < count; at++) buffer[offset + at] = level;
            return count;
        }
    }

    static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A check that throws is counted as a failure, with the exception printed first, so one
        // broken check never stops the rest.
        try
        {
            ok = test();
        }
        catch (Exception problem)
        {
            Console.WriteLine($"    threw {problem.GetType().Name}: {problem.Message}");
            ok = false;
        }

        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }
}
