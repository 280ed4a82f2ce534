/*
 * Checks the mayor's desk in three named steps and returns how many failed. Answers feeds
 * MayorDeskAnswer.Of a host's result, whether the desk still stands and is free, and a factory for
 * the site view. It counts how often the factory runs, to prove a view is built only when the desk
 * actually opens. Words checks the prompt, refusal and tier-page text from MayorDeskWords against
 * views made by View. Piece builds the desk model, probes its cells, then saves it into a
 * throwaway asset library in a temporary folder.
 */
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The MAYOR'S DESK: what it does with a host's answer to "my hall" (a refusal said plainly, the
/// desk opened only where it still stands free, nothing for a desk gone), the words under the
/// cross-hair and on its tier page, and the desk piece itself, built whole and saved once.
/// </summary>
public static class MayorDeskSelfTest
{
    public const string Section = "Mayor desk";

    public static int Run()
    {
        var failures = 0;
        failures += Check("THE HOST'S ANSWER: a refusal is said plainly whatever became of the desk; a yes opens the desk only while it still stands and is free, a view that refuses says its own words, and a gone or busy desk does nothing and never builds a view; an answer off the wire says the outcome's words", Answers);
        failures += Check("THE DESK'S WORDS: the mayor's prompt carries the key and anyone else's does not, a story town keeps its own mayor for both; the tier page reads the tier held of the highest, the ladder bought in turn or the one step past the region, and the highest tier says so", Words);
        failures += Check("THE DESK PIECE: built with no cell twice, two pedestals under a railed top (brass round the edge, crimson within), found by its id in any case, and saved into a library only where it is missing", Piece);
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

    /// <summary>A village's standing as the mayor sees it: tier 2 of its region, the next rung
    /// as given, and a refusal where one is named.</summary>
    private static MayorSiteView View(string? refusal = null, int nextTier = 3, int steps = 1, string? tierLine = null) => new(
        SiteX: 640, SiteZ: -320, Village: "ASHFORD", IsMayor: true, StoryTown: false, Refusal: refusal!, MayorName: "YOU",
        RegionTier: 2, EffectiveTier: 2, NextTier: nextTier, NextTierCost: 12500, NextTierReputation: 25, TierLine: tierLine!,
        TierSteps: steps, Purse: 20000, Revision: 4, Suspended: false, BaseLayout: null!, EffectiveLayout: null!,
        Offered: [], ChestNow: 0, NextLevyIn: 86400, Rate: 200, Cap: 2000, Buildings: 12);

    private static bool Answers()
    {
        // Counts calls to the view factory; each check below reads it to see whether Of asked for
        // a view.
        int built = 0;
        Func<MayorSiteView?> open = () => { built++; return View(); };
        // The desk is passed as neither there nor free. The refusal must still be said in the
        // host's own words, and no view may be built.
        var no = MayorDeskAnswer.Of(MayorResult.No("ONLY THE MAYOR CAN DO THAT"), false, false, open);
        if (no.Act != MayorDeskAnswer.Acts.Refuse || no.Line != "ONLY THE MAYOR CAN DO THAT" || built != 0)
            return Say($"    a refusal at a gone desk: {no.Act} '{no.Line}', {built} view(s) built");
        var yes = new MayorResult(true, "DONE", Outcome: MayorOutcome.Done);
        // There and free are both true, the only case in which a yes opens the desk; the factory
        // runs once, so built goes from 0 to 1.
        var opened = MayorDeskAnswer.Of(yes, true, true, open);
        if (opened.Act != MayorDeskAnswer.Acts.Open || opened.View is null || built != 1)
            return Say($"    a yes at a free desk: {opened.Act}, {built} view(s) built");
        // The other three combinations of there and free must do nothing and leave built at 1.
        foreach (var (there, free) in new[] { (false, true), (true, false), (false, false) })
        {
            var idle = MayorDeskAnswer.Of(yes, there, free, open);
            if (idle.Act != MayorDeskAnswer.Acts.Nothing || built != 1)
                return Say($"    a yes at a desk there {there}, free {free}: {idle.Act}, {built} view(s) built");
        }
        // Here the factory's view carries its own refusal, so even a yes at a free desk comes out
        // as that refusal.
        var refused = MayorDeskAnswer.Of(yes, true, true, () => View(refusal: "THIS TOWN KEEPS ITS OWN MAYOR"));
        if (refused.Act != MayorDeskAnswer.Acts.Refuse || refused.Line != "THIS TOWN KEEPS ITS OWN MAYOR")
            return Say($"    a view that refuses: {refused.Act} '{refused.Line}'");
        // This call gives Of a wire outcome in place of a MayorResult; its line must match
        // MayorWire.LineOf for the same outcome.
        var wire = MayorDeskAnswer.Of(MayorWireOutcome.NotMayor, true, true, open);
        if (wire.Act != MayorDeskAnswer.Acts.Refuse || wire.Line != MayorWire.LineOf(MayorWireOutcome.NotMayor))
            return Say($"    an answer off the wire: {wire.Act} '{wire.Line}'");
        return true;
    }

    private static bool Words()
    {
        // Prompt's first argument is the story-town flag and its second is whether the viewer is
        // the mayor. Only the mayor's prompt ends in the key E.
        if (MayorDeskWords.Prompt(false, true) != MayorDeskWords.PromptMayor || !MayorDeskWords.PromptMayor.EndsWith(" E", StringComparison.Ordinal)
            || MayorDeskWords.Prompt(false, false) != MayorDeskWords.PromptOther || MayorDeskWords.PromptOther.EndsWith(" E", StringComparison.Ordinal))
            return Say($"    the prompts read '{MayorDeskWords.Prompt(false, true)}' and '{MayorDeskWords.Prompt(false, false)}'");
        // In a story town the mayor and everyone else get the same prompt, and Refusal(true) is
        // that prompt. Outside a story town, Refusal gives null.
        if (MayorDeskWords.Prompt(true, true) != MayorDeskWords.Prompt(true, false) || MayorDeskWords.Refusal(true) != MayorDeskWords.Prompt(true, true)
            || MayorDeskWords.Refusal(false) != null)
            return Say($"    a story town reads '{MayorDeskWords.Prompt(true, true)}' and '{MayorDeskWords.Prompt(true, false)}'");
        // View() holds effective tier 2, so the title must read tier 2 of VillageTiers.Highest.
        if (MayorDeskWords.TierTitle(View()) != $"VILLAGE TIER 2 OF {VillageTiers.Highest}")
            return Say($"    the tier page reads '{MayorDeskWords.TierTitle(View())}'");
        // More than one step to climb gives the bought-in-turn note, while a single step gives the
        // one-time note.
        if (!MayorDeskWords.TierNote(View(steps: 4)).StartsWith("EACH TIER IS BOUGHT IN TURN", StringComparison.Ordinal)
            || !MayorDeskWords.TierNote(View(steps: 1)).StartsWith("ONE-TIME", StringComparison.Ordinal))
            return Say($"    the ladder reads '{MayorDeskWords.TierNote(View(steps: 4))}' and '{MayorDeskWords.TierNote(View(steps: 1))}'");
        // NextTier 0 marks the top of the ladder. With no TierLine the note is the fixed
        // highest-tier line; a TierLine that is given replaces it.
        if (MayorDeskWords.TierNote(View(nextTier: 0)) != "ALREADY THE HIGHEST TIER" || MayorDeskWords.TierNote(View(nextTier: 0, tierLine: "BOUGHT")) != "BOUGHT")
            return Say($"    the top of the ladder reads '{MayorDeskWords.TierNote(View(nextTier: 0))}'");
        return true;
    }

    private static bool Piece()
    {
        var desk = MayorsDesk.Build();
        // The cells are projected to coordinate triples so that Distinct can expose any position
        // written twice.
        var cells = desk.Cells.Select(c => (c.X, c.Y, c.Z)).ToList();
        if (cells.Distinct().Count() != cells.Count) return Say("    a cell is written twice");
        // Is must match the desk's id in any case, as with the upper-case form here, and must
        // reject a different id.
        if (desk.Id != MayorsDesk.AssetId || !MayorsDesk.Is("MAYORS_DESK") || MayorsDesk.Is("mayors_chest"))
            return Say($"    the desk is '{desk.Id}'");
        // Gives the block at a cell, or null where the desk has nothing there.
        BlockType? At(int x, int y, int z) => desk.Cells.FirstOrDefault(c => c.X == x && c.Y == y && c.Z == z)?.Block;
        // Dark plank at x 8 and at x 23 on layer 5, with nothing at x 15 between them, means two
        // separate pedestals.
        if (At(8, 5, 16) != BlockType.DarkPlank || At(23, 5, 16) != BlockType.DarkPlank || At(15, 5, 15) is not null)
            return Say("    the pedestals do not stand apart under the top");
        // On layer 11, the points (5,11,11) and (26,11,20) are brass and the inner point
        // (20,11,16) is crimson; below the rail, (5,10,15) is plank.
        if (At(5, 11, 11) != BlockType.Brass || At(26, 11, 20) != BlockType.Brass || At(20, 11, 16) != BlockType.VelvetCrimson || At(5, 10, 15) != BlockType.DarkPlank)
            return Say("    the top is not railed in brass round crimson");
        var folder = Path.Combine(Path.GetTempPath(), "belnozo_desk_" + Guid.NewGuid().ToString("N"));
        try
        {
            // An empty asset library in its own folder, which the finally block deletes.
            var library = new AssetDatabase(folder);
            // Ensure returns how many pieces it saved: 1 where the desk was missing, and 0 once it
            // is already there.
            if (MayorsDesk.Ensure(library) != 1 || library.Find(MayorsDesk.AssetId) is null) return Say("    a library without the desk did not get it");
            if (MayorsDesk.Ensure(library) != 0) return Say("    a library with the desk got it again");
            return true;
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
