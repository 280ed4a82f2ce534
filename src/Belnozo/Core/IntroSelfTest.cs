/*
 * Runs four checks on the boat intro against the shipped tuning or a small hand-made config, each
 * a pure call on the timeline, the tuning or the mix with no game running. Every timeline is built
 * from a config passed through IntroTuning.Sane first, so the checks see what the game would see
 * after loading. Run adds up the checks that fail. Check prints a pass or FAIL line for each one.
 * A check that fails returns through Say, which prints why.
 */
using Belnozo.Core.Intro;

namespace Belnozo.Core;

/// <summary>
/// Checks the boat intro's cutscene, which is a function of the song's position alone: that the
/// shipped lengths hand over control where the song is fitted, where each position puts the
/// picture, how a hand-edited intro.json is made sane, the card's words, and the song's mix.
/// </summary>
public static class IntroSelfTest
{
    /// <summary>
    /// The heading under which the caller prints this group of checks.
    /// </summary>
    public const string Section = "Intro";

    public static int Run()
    {
        // Counts failed checks, not failed conditions. A check stops at its first broken
        // condition, so each check adds at most one.
        var failures = 0;
        failures += Check("THE CUTSCENE IS FITTED TO THE SONG: with the shipped lengths control comes at the fitted second (card, five opening shots, the run, the title and landing shots), and the run that ends the cutscene at that second is the shipped run", FittedToTheSong);
        failures += Check("THE SONG'S POSITION PUTS THE PICTURE: the card, then each opening shot from its start (inclusive) to its end (exclusive), then the run; after the run the title shots run on into the landing shots and then it is done", WhereThePictureIs);
        failures += Check("A HAND-EDITED INTRO.JSON IS MADE SANE: a shot list keeps the shipped count, a missing or 0.1 s shot takes the shipped length, extra shots are dropped, the run is held to 5..600 s, the card to at least 1 s and the effects to 0..1", EditedIsSane);
        failures += Check("THE CARD'S WORDS AND THE MIX: a line fades up over half a second from its time and every line is gone half a second before the card ends; the song's gain never takes it past 1.5 of the player's volume, and the effects come up to full over the get-up shot", WordsAndMix);
        return failures;
    }

    /// <summary>
    /// Always returns false, so a check can print its reason and fail in one `return Say(...)`.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // An exception inside a test counts as a failure. Its type and message are printed above
        // the FAIL line, and the remaining checks still run.
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Timeline positions are float sums of shot lengths, so they are compared to within a
    /// thousandth of a second rather than exactly.
    /// </summary>
    private static bool Near(float a, float b) => MathF.Abs(a - b) < 0.001f;

    private static bool FittedToTheSong()
    {
        var timeline = new IntroTimeline(IntroTuning.Sane(new IntroConfig()));
        if (!Near(timeline.ControlAt, IntroConfig.SongFitSeconds))
            return Say($"    control comes at {timeline.ControlAt} s, the song is fitted to {IntroConfig.SongFitSeconds} s");
        // Works backwards from the song. Asking which run length makes the cutscene end at the
        // fitted second must give back the shipped run length, or the lengths no longer add up to
        // the song.
        if (!Near(timeline.MinigameForSongEnd(IntroConfig.SongFitSeconds), timeline.Config.MinigameSeconds))
            return Say($"    the run that ends at the fitted second is {timeline.MinigameForSongEnd(IntroConfig.SongFitSeconds)} s");
        return true;
    }

    private static bool WhereThePictureIs()
    {
        var timeline = new IntroTimeline(IntroTuning.Sane(new IntroConfig()));
        // 9.99 s still on the card while 10 s is the first shot at zero seconds in pins the
        // shipped card at 10 s.
        var card = timeline.BeforeRun(9.99f);
        if (card.Part != IntroPart.Card) return Say($"    9.99 s is {card.Part}");
        var first = timeline.BeforeRun(10f);
        if (first is not { Part: IntroPart.Opening, Shot: IntroShot.EyeOfTheStorm } || !Near(first.ShotSeconds, 0f))
            return Say($"    10 s is {first}");
        // Broadside starting exactly at 14 s pins the first opening shot at 4 s.
        var second = timeline.BeforeRun(14f);
        if (second.Shot != IntroShot.Broadside || !Near(second.ShotSeconds, 0f)) return Say($"    14 s is {second}");
        // Half a second before the opening ends at 30 s, the last shot must read 0.875 through.
        var last = timeline.BeforeRun(29.5f);
        if (last.Shot != IntroShot.IntoPosition || !Near(last.Through, 0.875f)) return Say($"    29.5 s is {last}");
        if (timeline.BeforeRun(30f).Part != IntroPart.Run) return Say($"    30 s is {timeline.BeforeRun(30f)}");
        // AfterRun counts from the end of the run, so 0 s is the first title shot.
        if (timeline.AfterRun(0f).Shot != IntroShot.Funnel) return Say($"    the run's end is {timeline.AfterRun(0f)}");
        if (timeline.AfterRun(12f) is not { Part: IntroPart.Landing, Shot: IntroShot.Thrown })
            return Say($"    12 s after the run is {timeline.AfterRun(12f)}");
        if (timeline.AfterRun(24f).Part != IntroPart.Done) return Say($"    24 s after the run is {timeline.AfterRun(24f)}");
        // The chain ends at each part's last shot. Only IntoTheSky runs on, into Thrown, so the
        // title shots hand over to the landing. IntoPosition and GetUp lead nowhere.
        if (IntroTimeline.Next(IntroShot.IntoTheSky) != IntroShot.Thrown || IntroTimeline.Next(IntroShot.IntoPosition) != IntroShot.None
            || IntroTimeline.Next(IntroShot.GetUp) != IntroShot.None)
            return Say("    the shots do not follow on as the chain has them");
        if (!Near(timeline.AfterRunStartOf(IntroShot.Impact), 15f)) return Say($"    the impact starts {timeline.AfterRunStartOf(IntroShot.Impact)} s after the run");
        return true;
    }

    private static bool EditedIsSane()
    {
        // Each field breaks one rule. The opening list is too short and has a 0.1 s shot, the
        // title list has one shot too many, and the landing list is missing. The run, the card and
        // the effects are out of range, and the song name is only a space.
        var c = IntroTuning.Sane(new IntroConfig
        {
            OpeningShotSeconds = [6f, 0.1f],
            TitleShotSeconds = [2f, 2f, 2f, 2f, 9f],
            LandingShotSeconds = null,
            MinigameSeconds = 2f,
            CardSeconds = 0.2f,
            EffectsVolume = 3f,
            Song = " ",
        });
        var d = new IntroConfig();
        // The kept 6 s and the shipped lengths for shots 2 to 5 make five shots, so the shipped
        // opening list has at least five entries.
        if (!c.OpeningShotSeconds!.SequenceEqual([6f, d.OpeningShotSeconds![1], d.OpeningShotSeconds[2], d.OpeningShotSeconds[3], d.OpeningShotSeconds[4]]))
            return Say($"    the opening became {string.Join(" ", c.OpeningShotSeconds!)}");
        // The fifth, 9 s title shot is dropped, which shows that the shipped title list holds
        // four.
        if (!c.TitleShotSeconds!.SequenceEqual([2f, 2f, 2f, 2f])) return Say($"    the title became {string.Join(" ", c.TitleShotSeconds!)}");
        if (!c.LandingShotSeconds!.SequenceEqual(d.LandingShotSeconds!)) return Say($"    the landing became {string.Join(" ", c.LandingShotSeconds!)}");
        // Each value lands on its bound: a 2 s run is raised to 5, a 0.2 s card to 1, and effects
        // of 3 are cut to 1. A blank song name falls back to the shipped one.
        if (c.MinigameSeconds != 5f || c.CardSeconds != 1f || c.EffectsVolume != 1f || c.Song != d.Song)
            return Say($"    run {c.MinigameSeconds} s, card {c.CardSeconds} s, effects {c.EffectsVolume}, song '{c.Song}'");
        return true;
    }

    private static bool WordsAndMix()
    {
        // Line A is shown from 1 s and line B from 3 s. The card keeps its shipped 10 s.
        var timeline = new IntroTimeline(IntroTuning.Sane(new IntroConfig { Lines = ["A", "B"], LineSeconds = [1f, 3f] }));
        // At 1.25 s, line A is a quarter second into its half-second fade, so it reads 0.5. Line B
        // reads 0 just before its time and 1 after its fade is done.
        if (!Near(timeline.LineAlpha(0, 1.25f), 0.5f) || timeline.LineAlpha(1, 2.9f) != 0f || timeline.LineAlpha(1, 4f) != 1f)
            return Say($"    the lines read {timeline.LineAlpha(0, 1.25f)} at 1.25 s, {timeline.LineAlpha(1, 2.9f)} and {timeline.LineAlpha(1, 4f)}");
        // With a 10 s card, every line is gone by 9.5 s but still full at 8.5 s. An index past the
        // last line reads 0.
        if (timeline.LineAlpha(0, 9.5f) != 0f || timeline.LineAlpha(0, 8.5f) != 1f || timeline.LineAlpha(2, 5f) != 0f)
            return Say($"    the lines read {timeline.LineAlpha(0, 8.5f)} at 8.5 s and {timeline.LineAlpha(0, 9.5f)} at 9.5 s");
        var loud = new IntroConfig { SongVolume = 4f };
        // The cap is gain times the player's volume at 1.5. At 0.5 that gives 3 and at 1 it gives
        // 1.5, both below the song's own 4. At volume 0 there is nothing to cap, and the full 4
        // comes back.
        if (!Near(IntroMix.SongGain(0.5f, loud), 3f) || !Near(IntroMix.SongGain(1f, loud), 1.5f) || IntroMix.SongGain(0f, loud) != 4f)
            return Say($"    the song's gain is {IntroMix.SongGain(0.5f, loud)} at half volume, {IntroMix.SongGain(1f, loud)} at full");
        var c = new IntroConfig();
        // The same moment numbers in two shots. Inside the get-up the effects reach 1, while the
        // shot before it still plays them at the config's effects volume.
        var rising = IntroMix.EffectsShare(c, new IntroMoment(IntroPart.Landing, IntroShot.GetUp, 3f, 3f));
        var before = IntroMix.EffectsShare(c, new IntroMoment(IntroPart.Landing, IntroShot.Plains, 3f, 3f));
        if (!Near(rising, 1f) || !Near(before, c.EffectsVolume)) return Say($"    the effects are {before} before the get-up and {rising} at its end");
        return true;
    }
}
