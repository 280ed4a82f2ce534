/*
 * Runs one self-check on QuestCards' area cleared card. It feeds the card a place name and reward
 * lines that include a blank one, then steps Update by fixed times and checks the heading, the
 * reward list, how many lines are shown, the hold time, and that a quest started during the card
 * waits until the card ends. Each failed step prints its reason through Say, and Run returns the
 * number of failed checks.
 */
namespace Belnozo.Core;

/// <summary>
/// The area cleared card's own terms, checked without assets or a window.
/// Returns how many of the checks failed.
/// </summary>
public static class AreaClearedCardSelfTest
{
    public static int Run()
    {
        int fail = 0;
        fail += Check("the area cleared card: AREA CLEARED over the place's name, its pay listed under it line by line (a blank line dropped), held until the last line has been read, and a quest begun behind it waits for it to go", () =>
        {
            var cards = new QuestCards();
            // The expected list is the given lines with the whitespace-only entry removed, in the
            // same order.
            string[] earned = ["+25 XP", "+10 COINS", "THE TOWN THANKS YOU: +3 STANDING", "THE PEOPLE ARE COMING TO LIVE HERE"];
            cards.AreaCleared("Old Quarry Camp", ["+25 XP", "+10 COINS", "  ", "THE TOWN THANKS YOU: +3 STANDING", "THE PEOPLE ARE COMING TO LIVE HERE"]);
            if (cards.CardWord != "AREA CLEARED" || cards.Card != "Old Quarry Camp")
                return Say($"    the card says '{cards.CardWord}' over '{cards.Card}'");
            if (!cards.Rewards.SequenceEqual(earned))
                return Say($"    the list is [{string.Join(" | ", cards.Rewards)}]");
            if (cards.RewardsShown != 0) return Say("    a line is up before the banner has stamped");
            cards.Update(1.2f);
            if (cards.RewardsShown != 1) return Say($"    {cards.RewardsShown} lines are up at the first moment, not 1");
            cards.Update(0.32f); cards.Update(0.32f);
            if (cards.RewardsShown != 3) return Say($"    {cards.RewardsShown} lines are up after three beats, not 3");
            float held = cards.CardHold;
            // Worked example: four lines need at least 0.45 + 3 × 0.32 + 1.8 = 3.21 s of hold.
            float needed = 0.45f + (earned.Length - 1) * 0.32f + 1.8f;
            if (held + 0.001f < needed)
                return Say($"    the card is held {held:F1} s, less than the {needed:F1} s the last line needs");
            cards.QuestStarted(new Quest("a_quest", "A Quest", [], 75, ""));
            if (cards.CardWord != "AREA CLEARED") return Say("    a quest begun behind the card wiped it");
            // One step longer than the hold, plus margins, so the card ends and the queued quest
            // takes the slot.
            cards.Update(0.24f + held + 0.6f);
            return cards.Card == "A Quest" && cards.CardWord == "QUEST STARTED"
                || Say($"    after the card the slot holds '{cards.Card}' ({cards.CardWord})");
        });
        return fail;
    }

    /// A check that throws is a failure with a reason rather than an
    /// unhandled exception.
    private static int Check(string what, Func<bool> check)
    {
        bool ok;
        try { ok = check(); }
        catch (Exception e) { Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}"); return 1; }
        // The 0 or 1 result lets Run add up failures.
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Returns false so a check can end with return Say(...) after printing why.
    /// </summary>
    private static bool Say(string why) { Console.WriteLine(why); return false; }
}
