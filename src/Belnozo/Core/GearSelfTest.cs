/*
 * Runs the fourth quest's checks and returns how many failed. Each check is a parameterless
 * function that returns true, or prints its reason through Say and returns false. Check turns that
 * result, or a thrown exception, into 0 or 1, and Run adds these up. The errand check walks a
 * fresh QuestKeeper through the quest's objectives. The other checks call Gear's static helpers
 * with a bag reader that Holding builds from three fixed counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core.Intro;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Checks for A FULL SET OF GEAR, the fourth quest: the errand's steps in order through the quest
/// keeper (the flax counted to 120), the way at the old mill (the stretcher before the chest, an
/// opened chest ending it), the linen and felt it all comes to and how it is shown, the visit's
/// reach, and the level-up lesson the armorer gives.
/// </summary>
public static class GearSelfTest
{
    /// <summary>
    /// Every check builds its own state, so the order of the four calls does not matter. The return
    /// value is the failure count, and 0 means all passed.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        failures += Check("the errand walks its five steps in order - the armorer, the old mill, 120 flax counted one by one, the cloth, the armorer again - a stale or early completion is ignored, and it ends once", TheErrand);
        failures += Check("at the mill the stretcher comes first until 120 linen are held, then the chest until 50 felt are held or the chest is opened; only 120 linen AND 50 felt are it all", TheWayAtTheMill);
        failures += Check("the counts shown are capped at what is asked (LINEN 120 OF 120, FLAX 120 OF 120), and stretched flax still counts toward the flax", TheCounts);
        failures += Check("the old mill is visited within 40 metres, not beyond; the level-up lesson comes below level 2 only, and its first line counts the unspent points", TheVisitAndTheLesson);
        Console.WriteLine(failures == 0 ? "All full set of gear checks passed." : $"{failures} full set of gear check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Gives 1 for a false result or an exception and 0 for a pass, so the caller can add the
    /// results. An exception's type and message go into the FAIL line.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        // A check that throws counts as one failure and the run goes on to the next.
        try { passed = check(); }
        catch (Exception exception)
        {
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Always returns false. A check can then write "return Say(...)" or "condition || Say(...)",
    /// and the second form prints only when the condition is false.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>A stock of the three cloth materials, read the way the game reads the bag.</summary>
    private static Func<ForgeMaterial, int> Holding(int flax, int linen, int felt) => material => material switch
    {
        ForgeMaterial.Flax => flax,
        ForgeMaterial.LinenCream => linen,
        ForgeMaterial.FeltBlack => felt,
        _ => 0,
    };

    /// <summary>
    /// First compares the objective ids with the five-step order, then plays the steps on a fresh
    /// keeper. A Complete that is out of turn or repeated must return false.
    /// </summary>
    private static bool TheErrand()
    {
        var quest = Quests.AFullSetOfGear;
        var steps = quest.Objectives.Select(o => o.Id).ToArray();
        string[] wanted =
        [
            QuestObjectives.GearSeeTheArmorer, QuestObjectives.GearVisitTheOldMill, QuestObjectives.GearHarvestTheOldMillsFlax,
            QuestObjectives.GearGatherLinenAndWool, QuestObjectives.GearBringTheCloth,
        ];
        if (!steps.SequenceEqual(wanted)) return Say($"    the errand's steps are [{string.Join(", ", steps)}]");

        var keeper = new QuestKeeper();
        var ended = 0;
        // Counts Ended events so the test can show that the two Finish calls below end the quest
        // exactly once.
        keeper.Ended += _ => ended++;
        if (!keeper.Start(quest, holdFirst: false) || !keeper.IsOn(Quests.AFullSetOfGearId)) return Say("    the errand did not start");
        // The armorer is still the current step, so completing the mill now is early and must be
        // refused.
        if (keeper.Complete(QuestObjectives.GearVisitTheOldMill)) return Say("    the mill was visited before the armorer was seen");
        if (!keeper.Complete(QuestObjectives.GearSeeTheArmorer) || !keeper.Complete(QuestObjectives.GearVisitTheOldMill)) return Say("    the armorer or the mill did not complete in turn");
        if (keeper.Complete(QuestObjectives.GearVisitTheOldMill)) return Say("    the mill was visited twice");
        // 119 Advance calls leave the harvest current at progress 119, and the 120th call moves
        // the quest on to the cloth step.
        for (int i = 0; i < Quests.LinenWanted - 1; i++) keeper.Advance(QuestObjectives.GearHarvestTheOldMillsFlax);
        if (keeper.Objective?.Id != QuestObjectives.GearHarvestTheOldMillsFlax || keeper.Progress != Quests.LinenWanted - 1)
            return Say($"    after {Quests.LinenWanted - 1} flax the errand stands at {keeper.Objective?.Id} ({keeper.Progress})");
        keeper.Advance(QuestObjectives.GearHarvestTheOldMillsFlax);
        if (keeper.Objective?.Id != QuestObjectives.GearGatherLinenAndWool) return Say($"    the {Quests.LinenWanted}th flax did not finish the harvest");
        if (!keeper.Complete(QuestObjectives.GearGatherLinenAndWool) || !keeper.Complete(QuestObjectives.GearBringTheCloth)) return Say("    the cloth steps did not complete in turn");
        if (keeper.Objective != null) return Say("    a step is left after the cloth was brought");
        keeper.Finish();
        keeper.Finish();
        if (ended != 1 || !keeper.Finished(Quests.AFullSetOfGearId) || keeper.IsOn(Quests.AFullSetOfGearId)) return Say($"    the errand ended {ended} times");
        // Start on a finished quest must return false. If it does not, Say prints the reason and
        // the check fails.
        return !keeper.Start(quest) || Say("    a finished errand started again");
    }

    /// <summary>
    /// Tests the boundaries on both sides: 119 against 120 linen, 49 against 50 felt, and the flag
    /// for an opened chest.
    /// </summary>
    private static bool TheWayAtTheMill()
    {
        if (Gear.WayAtTheMill(Holding(0, 0, 50), false) != Gear.AtTheMill.Stretcher) return Say("    with the felt but no linen the way is not the stretcher");
        if (Gear.WayAtTheMill(Holding(0, 119, 0), true) != Gear.AtTheMill.Stretcher) return Say("    at 119 linen the way is not the stretcher");
        if (Gear.WayAtTheMill(Holding(0, 120, 49), false) != Gear.AtTheMill.Chest) return Say("    with the linen and 49 felt the way is not the chest");
        // Only 10 felt is held here, yet an opened chest sends the player nowhere, so opening the
        // chest ends the chest step whatever the felt count.
        if (Gear.WayAtTheMill(Holding(0, 120, 10), true) != Gear.AtTheMill.Nothing) return Say("    an opened chest still sends the player to it");
        if (Gear.WayAtTheMill(Holding(0, 120, 50), false) != Gear.AtTheMill.Nothing) return Say("    with it all something is still to be done at the mill");
        // With 200 flax and 200 felt but no linen the answer must still be false, so flax never
        // stands in for linen in HasItAll.
        if (Gear.HasItAll(Holding(0, 119, 50)) || Gear.HasItAll(Holding(0, 120, 49)) || Gear.HasItAll(Holding(200, 0, 200)))
            return Say("    it was all with a count short (or with flax in place of linen)");
        return Gear.HasItAll(Holding(0, 120, 50)) || Say("    120 linen and 50 felt are not it all");
    }

    /// <summary>
    /// Progress caps each count at its target, so 150 linen reads 120 OF 120. Counts below the
    /// target show as they are.
    /// </summary>
    private static bool TheCounts()
    {
        var shown = Gear.Progress(Holding(0, 150, 70));
        if (shown != "LINEN 120 OF 120 - FELT 50 OF 50") return Say($"    150 linen and 70 felt read \"{shown}\"");
        shown = Gear.Progress(Holding(0, 30, 7));
        if (shown != "LINEN 30 OF 120 - FELT 7 OF 50") return Say($"    30 linen and 7 felt read \"{shown}\"");
        // FlaxHeld adds linen to flax, so 50 flax and 40 linen count as 90.
        if (Gear.FlaxHeld(Holding(50, 40, 0)) != 90) return Say($"    50 flax and 40 linen count {Gear.FlaxHeld(Holding(50, 40, 0))} toward the flax, not 90");
        // Like Progress, FlaxProgress caps 130 at 120 and shows 12 as 12.
        if (Gear.FlaxProgress(130) != "FLAX 120 OF 120" || Gear.FlaxProgress(12) != "FLAX 12 OF 120") return Say($"    the flax reads \"{Gear.FlaxProgress(130)}\" and \"{Gear.FlaxProgress(12)}\"");
        return true;
    }

    /// <summary>
    /// The visit limit is inclusive: exactly VisitedWithinMetres counts, and 0.01 m beyond does
    /// not.
    /// </summary>
    private static bool TheVisitAndTheLesson()
    {
        if (!Gear.Visited(Gear.VisitedWithinMetres) || !Gear.Visited(3f) || Gear.Visited(Gear.VisitedWithinMetres + 0.01f))
            return Say("    the old mill's visit does not reach exactly 40 metres");
        // The lesson is shown only for levels 0 and 1, and levels 2 and 5 must return false.
        if (!Gear.LevelsUp(0) || !Gear.LevelsUp(1) || Gear.LevelsUp(2) || Gear.LevelsUp(5)) return Say("    the level-up lesson is not for levels below 2 alone");
        // Maps unspent points to the expected first line. Zero points gets a general sentence, one
        // point the singular and three the plural.
        var lines = new Dictionary<int, string>
        {
            [0] = "LEVEL 2! EVERY LEVEL PAYS YOU POINTS TO SPEND.",
            [1] = "LEVEL 2! YOU HAVE 1 POINT TO SPEND.",
            [3] = "LEVEL 2! YOU HAVE 3 POINTS TO SPEND.",
        };
        foreach (var (unspent, first) in lines)
            if (Gear.LevelsLines(2, unspent)[0] != first) return Say($"    with {unspent} unspent the lesson opens \"{Gear.LevelsLines(2, unspent)[0]}\"");
        // Beyond its first line the lesson must hold at least one more line.
        return Gear.LevelsLines(2, 0).Count > 1 || Say("    the lesson is one line");
    }
}
