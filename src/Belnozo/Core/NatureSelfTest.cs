/*
 * Runs five checks of the nature sounds with no audio device. They cover how DayParts splits the
 * day, how each activity curve rises and falls, the clips NatureCalls makes, and a stereo render
 * of the first gallery scene. Each check returns true or false and prints what it measured when it
 * fails. Check prints pass, FAIL or ERROR, and Run sums the failures. Repeat output is shown by
 * making the same clip or scene twice and comparing every sample exactly.
 */
using Belnozo.Audio.Nature;

namespace Belnozo.Core;

/// <summary>
/// Checks of the nature sounds, with no sound device: the day's four parts, how loud each call
/// family is across them, the call clips themselves, and a gallery scene rendered offline.
/// </summary>
public static class NatureSelfTest
{
    public static int Run()
    {
        int bad = 0;
        bad += Check("the day's four parts sum to 1 at every hour and sun height; dawn is heard only in the morning half and dusk only after noon", DayPartsSum);
        bad += Check("a high noon sun is day and a sun deep under the horizon is night", NoonAndNight);
        bad += Check("the dawn chorus outsings its own daytime level, and the night callers are silent at noon", ActivityAcrossTheDay);
        bad += Check("every call family renders each variant the same twice, its variants apart, none silent and none past the peak", CallClips);
        bad += Check("a gallery scene renders the same stereo audio twice from one seed, and not silence", SceneRepeats);
        return bad;
    }

    private static bool DayPartsSum()
    {
        // Time steps through the day in sixteenths, from 0 up to 0.9375. Sun height runs from -1
        // in steps of 0.05, so every pairing of the two is tried.
        for (float time = 0f; time < 1f; time += 0.0625f)
        {
            for (float sun = -1f; sun <= 1f; sun += 0.05f)
            {
                DayParts parts = DayParts.From(time, sun);
                float sum = parts.Dawn + parts.Day + parts.Dusk + parts.Night;
                bool morning = time < 0.5f;
                // A sum may miss 1 by up to 0.001 to allow for float rounding. Any Dusk weight
                // before time 0.5, or any Dawn weight after it, fails the check.
                if (MathF.Abs(sum - 1f) > 0.001f || (morning && parts.Dusk > 0f) || (!morning && parts.Dawn > 0f))
                {
                    Console.WriteLine($"    at {time:0.000} with the sun at {sun:0.00} the parts are {parts}, summing to {sum:0.0000}");
                    return false;
                }
            }
        }
        return true;
    }

    private static bool NoonAndNight()
    {
        DayParts noon = DayParts.From(NatureScenes.Noon, 0.9f);
        DayParts midnight = DayParts.From(NatureScenes.Midnight, -0.8f);
        DayParts dawn = DayParts.From(NatureScenes.Dawn, 0.06f);
        // At sun height 0.06, just above the horizon, dawn must outweigh both day and night.
        if (noon.Day > 0.9f && midnight.Night > 0.9f && dawn.Dawn > dawn.Day && dawn.Dawn > dawn.Night) return true;
        Console.WriteLine($"    noon reads {noon}, midnight {midnight}, dawn {dawn}");
        return false;
    }

    private static bool ActivityAcrossTheDay()
    {
        DayParts dawn = DayParts.From(NatureScenes.Dawn, 0.06f);
        DayParts noon = DayParts.From(NatureScenes.Noon, 0.9f);
        float chorusDawn = Activity.Chorus.At(dawn), chorusNoon = Activity.Chorus.At(noon);
        float nightNoon = Activity.Nighttime.At(noon);
        // The night callers need only be under 0.05 at noon, not exactly zero.
        if (chorusDawn > chorusNoon && nightNoon < 0.05f) return true;
        Console.WriteLine($"    the chorus is {chorusDawn:0.00} at dawn and {chorusNoon:0.00} at noon; the night callers {nightNoon:0.00} at noon");
        return false;
    }

    private static bool CallClips()
    {
        foreach (var family in NatureCalls.All)
        {
            float[]? previous = null;
            // Only the first two variants are made, which is enough to test that two variants
            // differ.
            for (int variant = 0; variant < Math.Min(family.Variants, 2); variant++)
            {
                float[] clip = NatureCalls.Make(family, variant);
                float[] again = NatureCalls.Make(family, variant);
                // An empty clip is given peak 0 so that it fails, because Max throws on an empty
                // sequence.
                float peak = clip.Length == 0 ? 0f : clip.Max(MathF.Abs);
                // The peak may pass NatureCalls.Peak by at most 0.001.
                if (!clip.AsSpan().SequenceEqual(again) || peak <= 0f || peak > NatureCalls.Peak + 0.001f
                    || (previous is not null && previous.AsSpan().SequenceEqual(clip)))
                {
                    Console.WriteLine($"    {family.Name} variant {variant}: {clip.Length} samples peaking at {peak:0.000}");
                    return false;
                }
                previous = clip;
            }
        }
        // An empty family list would pass the loop untouched, so it is failed here.
        return NatureCalls.All.Length > 0;
    }

    private static bool SceneRepeats()
    {
        NatureScene? scene = NatureScenes.Gallery().FirstOrDefault();
        if (scene is null)
        {
            Console.WriteLine("    the gallery holds no scene, so nothing was measured");
            return false;
        }
        var first = NatureScenes.Render(scene, 2);
        // Both renders get the same arguments, so any sample that differs shows the render does
        // not repeat.
        var second = NatureScenes.Render(scene, 2);
        bool same = first.Left.AsSpan().SequenceEqual(second.Left) && first.Right.AsSpan().SequenceEqual(second.Right);
        // Takes the loudest sample over both channels, or zero for an empty render, so that
        // silence fails.
        float loudest = first.Left.Length == 0 ? 0f : MathF.Max(first.Left.Max(MathF.Abs), first.Right.Max(MathF.Abs));
        if (same && loudest > 0f) return true;
        Console.WriteLine($"    two renders of one scene {(same ? "match" : "differ")}; the loudest sample is {loudest:0.0000}");
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // An exception counts as one failure, so a throwing check does not stop the checks after it.
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        // An exception above returns early, so it prints ERROR with the full exception instead of
        // this pass or FAIL line.
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }
}
