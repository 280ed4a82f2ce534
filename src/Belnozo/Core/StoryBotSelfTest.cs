/*
 * Four checks drive the story bot's rule classes: BotGrudges, BotUnreachable, BotWatchdog,
 * BotTapTrain and BotPressTimer. Each is fed explicit times, health and counts, so no world or
 * game loop is needed. Plain objects serve as mob keys, since the classes key on any object type.
 * Check and Say report as in the other sections, and Run returns the number of failed checks.
 */
using Belnozo.Core.StoryBot;

namespace Belnozo.Core;

/// <summary>
/// Checks the story bot's own rules, each kept apart from the loop that asks so it runs without a
/// world: when a mob becomes a grudge, when a foe out of reach is given up, when the watchdog trips
/// and gives up, and the cadence of its presses.
/// </summary>
public static class StoryBotSelfTest
{
    public const string Section = "Story bot";

    public static int Run()
    {
        var failures = 0;
        failures += Check("A GRUDGE IS HELD PAST A FIFTH OF A MOB'S HEALTH, STRICTLY, AND PER MOB: 4 of 20 is not held, the blow to 4.1 is (and only that blow says so); a second mob struck alike is its own entry; a mob not seen for 30 s is forgotten", Grudges);
        failures += Check("A FOE OUT OF REACH IS GIVEN UP AFTER 8 S CLOSE BY, FOR 75 S: the first call only starts the clock, a reachable moment starts it over, and the mark runs out", Unreachable);
        failures += Check("THE WATCHDOG TRIPS ON A WINDOW OF HEALTH LOST WITHOUT A BLOW LANDED, AND GIVES UP ON THE SECOND IN A ROW; a window with a blow landed cancels the trip", Watchdog);
        failures += Check("THE PRESSES KEEP THEIR CADENCE: a tap is down first and for 0.08 s of every 0.3 s, and a pause starts it clean; E is asked again after 0.3 s quiet, or 1 s in a fight with swings", Presses);
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    private static bool Grudges()
    {
        var grudges = new BotGrudges<object>();
        object wolf = new(), boar = new();
        // Hit takes the blow's damage, the mob's health and the time. It returns true only on the
        // blow that first carries the total past a fifth.
        if (grudges.Hit(wolf, 4f, 20f, 0)) return Say("    4 of 20 was held");
        // 4 of 20 is exactly a fifth, and the rule is strict, so the wolf must not be held yet.
        if (grudges.Holds(wolf)) return Say("    the wolf is held at exactly a fifth");
        // 0.1 more brings the total to 4.1 of 20, past a fifth, so this blow must report the
        // grudge.
        if (!grudges.Hit(wolf, 0.1f, 20f, 1)) return Say("    the blow past a fifth did not say so");
        // Once the wolf is held, later blows must return false.
        if (grudges.Hit(wolf, 5f, 20f, 2)) return Say("    a later blow said so again");
        var (damage, blows) = grudges.Of(wolf);
        // The totals are 4 + 0.1 + 5 = 9.1 damage over 3 blows.
        if (MathF.Abs(damage - 9.1f) > 0.001f || blows != 3) return Say($"    the wolf was struck for {damage} in {blows} blow(s)");
        // The boar's 4 of 20 sits exactly at a fifth and is kept apart from the wolf's 9.1, so it
        // must not be held.
        grudges.Hit(boar, 4f, 20f, 2);
        if (grudges.Holds(boar)) return Say("    the boar is held on the wolf's damage");
        if (grudges.Held.Count() != 1) return Say($"    {grudges.Held.Count()} mob(s) held, not one");
        // With a callback that answers true for every mob, a tick at 40 s comes 38 s after both
        // mobs were last struck at 2 s. That is past the 30 s limit, so both are dropped and the
        // count is 2.
        int gone = grudges.Tick(40, _ => true);
        if (gone != 2 || grudges.Known.Any()) return Say($"    {gone} forgotten after 38 s unseen, {grudges.Known.Count()} still known");
        return true;
    }

    private static bool Unreachable()
    {
        var marks = new BotUnreachable<object>();
        object vulture = new();
        // The flag true means out of reach and the float is the distance, as the messages read.
        // The first call only starts the clock, so it never marks.
        if (marks.Note(vulture, true, 1f, 0)) return Say("    the first call marked it");
        if (marks.Note(vulture, true, 1f, 7.9)) return Say("    marked before 8 s");
        // A moment in reach starts the clock over.
        marks.Note(vulture, false, 1f, 8);
        // After the reachable moment at 8 s, the clock restarts at 9 s. That makes 12 s only 3 s
        // in, and 17 s the full 8 s.
        marks.Note(vulture, true, 1f, 9);
        if (marks.Note(vulture, true, 1f, 12)) return Say("    marked 3 s after a reachable moment");
        if (!marks.Note(vulture, true, 1f, 17)) return Say("    not marked after 8 s close by");
        // The mark made at 17 s lasts 75 s, to 92 s. It must hold at 90 s and be gone by 92.1 s.
        if (!marks.Ignored(vulture, 90) || marks.Count(90) != 1) return Say("    the mark does not hold for 75 s");
        if (marks.Ignored(vulture, 92.1)) return Say("    the mark outlives 75 s");
        var far = new BotUnreachable<object>();
        far.Note(vulture, true, 4f, 0);
        // At a distance of 4, even 20 s out of reach must never mark the foe.
        if (far.Note(vulture, true, 4f, 20)) return Say("    a foe 4 tiles away across the ground was marked");
        return true;
    }

    private static bool Watchdog()
    {
        var dog = new BotWatchdog();
        // Reset takes the time, the health and the blows landed; Tick takes the same three. The
        // ticks below fall 6 s apart, and the one at 5 s comes before the first judgement.
        dog.Reset(0, 100f, 0);
        if (dog.Tick(5, 50f, 0) != BotWatchdog.Verdict.None) return Say("    judged before the window ran out");
        if (dog.Tick(6, 90f, 0) != BotWatchdog.Verdict.Tripped) return Say("    health lost without a blow did not trip");
        if (dog.Tick(12, 80f, 0) != BotWatchdog.Verdict.GaveUp) return Say("    a second stuck window did not give up");
        if (dog.Trips != 1 || dog.GiveUps != 1) return Say($"    counted {dog.Trips} trip(s), {dog.GiveUps} give-up(s)");
        // This tick's verdict is not checked. At 24 s the blow count has risen to 1, so that
        // window must pass.
        dog.Tick(18, 70f, 0);
        if (dog.Tick(24, 60f, 1) != BotWatchdog.Verdict.None) return Say("    a window with a blow landed was judged stuck");
        // A landed blow restarts the run, so the next stuck window at 30 s must only trip, not
        // give up.
        if (dog.Tick(30, 50f, 1) != BotWatchdog.Verdict.Tripped) return Say("    the blow did not cancel the pending trip");
        return true;
    }

    private static bool Presses()
    {
        var tap = new BotTapTrain();
        var downs = new List<bool>();
        for (int i = 0; i < 4; i++) downs.Add(tap.Down(true, 0.1));
        // Down for the first 0.08 s of each 0.3 s: the ticks at 0 and 0.3 are down, 0.1 and 0.2 up.
        if (!downs.SequenceEqual([true, false, false, true]))
            return Say($"    the tap went {string.Join(" ", downs.Select(d => d ? "down" : "up"))}");
        // Two taps and then a released tick form the pause; the first press after it must be down.
        tap.Down(true, 0.1);
        tap.Down(false, 0.1);
        if (!tap.Down(true, 0.1)) return Say("    the tap after a pause did not start on a press");

        // Held takes the time and whether swings are under way. Once it asks, it returns the quiet
        // it waited for: 0.3, not the 0.31 s that passed.
        var quiet = new BotPressTimer();
        if (quiet.Held(0, false) != null) return Say("    asked at once");
        if (quiet.Held(0.25, false) != null) return Say("    asked before 0.3 s quiet");
        if (quiet.Held(0.31, false) is not { } q || q != 0.3) return Say("    not asked after 0.3 s quiet");
        var fight = new BotPressTimer();
        // A swing at 0 s marks a fight, which raises the wait to 1 s. Nothing is asked at 0.5 s,
        // and at 1.01 s the answer is 1.0.
        fight.Held(0, true);
        if (fight.Held(0.5, false) != null) return Say("    a fight with swings was asked after 0.5 s");
        if (fight.Held(1.01, false) is not { } f || f != 1.0) return Say("    a fight with swings was not asked after 1 s");
        return true;
    }
}
