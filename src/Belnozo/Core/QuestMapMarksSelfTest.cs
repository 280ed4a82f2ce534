/*
 * Runs two self-checks of QuestMapMarks.Goal against real QuestKeeper states and returns how many
 * failed. Each check is a lambda that walks through quest states in order and stops at its first
 * wrong answer. Say prints why a check failed and returns false, so "Goal(...) is pattern ||
 * Say(...)" reads as pass or explain. Check runs the lambda, turns any exception into a failure,
 * prints pass or FAIL with the check's name, and adds one per failing check.
 */
using System;
using System.Linq;
using System.Numerics;

namespace Belnozo.Core;

public static class QuestMapMarksSelfTest
{
    public static int Run()
    {
        int failures = 0;
        failures += Check("no quest on: the map marks where the next story quest begins - named for it - at the question mark's place, and marks nothing when no question mark is up; with the story told it says a quest starts there", () =>
        {
            QuestKeeper quests = new();
            // Block rounds X and Z to the nearest whole number, so 1203.4 becomes 1203 and -655.6
            // becomes -656; Goal never reads Y.
            Vector3 start = new(1203.4f, 98f, -655.6f);

            if (QuestMapMarks.Goal(quests, start, null) is not (1203, -656, "NEXT QUEST - SHIPWRECKED"))
            {
                return Say($"    a story not begun: {QuestMapMarks.Goal(quests, start, null)}");
            }

            quests.Start(Quests.Shipwrecked);
            quests.Finish();
            if (QuestMapMarks.Goal(quests, start, null) is not (1203, -656, "NEXT QUEST - BACK ON YOUR FEET"))
            {
                return Say($"    after the first quest: {QuestMapMarks.Goal(quests, start, null)}");
            }

            // Each one seen done names the one after it, through the whole of the order.
            for (int i = 2; i < Quests.All.Count; i++)
            {
                // Finishing the quest at i - 1 on the same keeper should make the one at i the
                // next named; the loop starts at 2, after the two names already checked above.
                quests.Start(Quests.All[i - 1]);
                quests.Finish();
                if (QuestMapMarks.Goal(quests, start, null) is not (_, _, var words)
                    || words != "NEXT QUEST - " + Quests.All[i].Title)
                {
                    return Say($"    {Quests.All[i].Title} was not named as the next");
                }
            }

            if (QuestMapMarks.Goal(quests, null, null) is not null)
            {
                return Say("    a place was marked with no question mark up");
            }

            // And the order runs out: with every one of them seen, there is no next to name.
            QuestKeeper done = new();
            foreach (Quest quest in Quests.All)
            {
                done.Start(quest);
                done.Finish();
            }

            return QuestMapMarks.Goal(done, start, null) is (_, _, "A QUEST STARTS HERE") || Say("    the story told and a question mark up did not say a quest starts there");
        });
        failures += Check("a quest on: the map marks the objective's place - where the chevrons lead - in the objective's own words, and marks nothing when the objective has no place, is held back, or only the next start is up", () =>
        {
            QuestKeeper quests = new();
            quests.Start(Quests.BackOnYourFeet);
            // Block rounds this to (240, -251).
            Vector3 flax = new(240.2f, 101f, -250.7f);
            Vector3 start = new(5f, 98f, 5f);

            if (QuestMapMarks.Goal(quests, null, flax) is not (240, -251, "HARVEST FLAX FOR WREN"))
            {
                return Say($"    the first objective: {QuestMapMarks.Goal(quests, null, flax)}");
            }

            if (QuestMapMarks.Goal(quests, null, null) is not null)
            {
                return Say("    an objective with no place of its own was marked");
            }

            // While a quest is on the next start is not marked, and the objective wins over it.
            if (QuestMapMarks.Goal(quests, start, null) is not null)
            {
                return Say("    the next start was marked while a quest was on");
            }

            if (QuestMapMarks.Goal(quests, start, flax) is not (_, _, "HARVEST FLAX FOR WREN"))
            {
                return Say("    the objective lost to the next start while a quest was on");
            }

            // A held-back objective gets no mark.
            QuestKeeper held = new();
            held.Start(Quests.Shipwrecked);
            // A target is passed below, so the expected null can only come from the held keeper
            // having no Objective.
            held.Complete("loot_the_chest", holdNext: true);
            return QuestMapMarks.Goal(held, null, flax) is null || Say("    a held-back objective was marked");
        });
        return failures;
    }

    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            ok = test();
        }
        catch (Exception error)
        {
            Console.WriteLine("    threw " + error.GetType().Name + ": " + error.Message);
            // StackTrace can be null, which is why the chain is null-conditional; only its first
            // frame line is printed.
            Console.WriteLine(error.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            ok = false;
        }

        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        // A check counts once however many assertions it holds, because each lambda returns at its
        // first failure.
        return ok ? 0 : 1;
    }
}
