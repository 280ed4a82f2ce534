using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

// THE PLOTS' OWN SEAM (the HR51 seam): the keeper's cap, its key at the
// cap, and the pin that says what online gives the field - nothing, and
// the tool says so. Every check that needs a book swaps it in and puts
// the one in force back.
internal static partial class HomesteadSelfTest
{
    internal static int RunPlots()
    {
        // The leading 0 only anchors the sum; each part returns its own count of failures.
        int fails = 0 + PlotsRules() + PlotsWorld() + PlotsScreen() + PlotsKeeper() + PlotsReview();
        // The shot is taken only when the variable names a target, and it never adds to the
        // failure count.
        string? shot = Environment.GetEnvironmentVariable("BW_PLOTS_SHOT");
        if (!string.IsNullOrEmpty(shot))
            PlotsShot(shot);
        if (_plotsSkipped > 0)
            Console.WriteLine($"  (BW_HS_ONLY is set: {_plotsSkipped} checks of this section were SKIPPED - a red-proof run, not a clean one)");
        // The skip count is reset after it is printed, so a later run in the same process starts
        // again from zero.
        _plotsSkipped = 0;
        return fails;
    }

    // THE ONLY COUNTING SLICE (HR51): BW_HS_ONLY is a red-proof seam - a
    // '|'-separated list of parts of a check's name. A check whose name holds
    // none of them is skipped and counted, and RunPlots prints the count, so
    // a green under it is not taken for a clean run.
    private static int PlotsCheck(string name, Func<bool> test)
    {
        // A check whose name holds any one part of the list runs, and the match ignores case. An
        // unset or empty variable runs every check.
        string only = Environment.GetEnvironmentVariable("BW_HS_ONLY");
        if (!string.IsNullOrEmpty(only) &&
            !only.Split('|').Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
        {
            // A skipped check adds no failure and is counted here, so a run filtered down to
            // nothing still prints how many checks were left out.
            _plotsSkipped++;
            return 0;
        }
        return Check(name, test);
    }

    /// <summary>One book for one check: the change is made to the default
    /// book and adopted for the body, and the book in force before is put
    /// back after it.</summary>
    private static bool PlotsWithBook(Func<HomesteadRules, HomesteadRules> change, Func<bool> body)
    {
        // The book in force is saved first, so the finally can restore it even when the body
        // throws. Without that, one check's cap would leak into the next.
        HomesteadRules saved = HomesteadBook.Current;
        // The change is applied to the default book and not to the current one, so each check
        // starts from the same rules whatever ran before it.
        HomesteadBook.Adopt(change(HomesteadRules.Default));
        try { return body(); }
        finally { HomesteadBook.Adopt(saved); }
    }

    // LOOKING AT PLOT (x, z): from above the middle of its cell, straight
    // down - the smallest way to make the planting's ray land for a CELL.
    private static (Vector3 origin, Vector3 direction) PlotsLooking(int x, int z, int top)
    {
        // The eye sits 3.5 above the top of the soil at the cell's middle, for example (2.5, 13.5,
        // 2.5) for cell (2, 2) at top 10, and it looks straight down so the ray lands on that cell
        // alone.
        return (new Vector3(x + 0.5f, top + 3.5f, z + 0.5f), -Vector3.UnitY);
    }

    // ============================================================
    // THE KEEPER (HR53 sows by the book's plots; HR2, HR75 its dial): the
    // Nth crop under the cap is planted, the (N+1)th is refused with YOUR
    // FIELDS ARE FULL (told once, the seed not taken), a crop gathered
    // makes room for one, and the key at the cap is answered - the numbers
    // are measured against the book the test put down.
    // ============================================================
    private static int PlotsKeeper()
    {
        // The sections below all follow the same shape: set a book, run the keeper, and Say a
        // reason on the first mismatch.
        int fails = 0;
        fails += PlotsCheck("THE KEEPER SOWS NO MORE THAN THE BOOK ALLOWS (HR53): with the " +
            "default book 2,048 crops go into a field of runs and the 2,049th is refused YOUR " +
            "FIELDS ARE FULL - told once, and the seed stays in the bag; a crop gathered makes " +
            "room for one more; below the cap nothing is said", () => PlotsWithBook(
            rules => rules, () =>
        {
            ItemDatabase store = new(Paths.Items);
            store.Load();
            // The floor is at 10, which is why Plant, Harvest and the player's y of 11 all use 10
            // as the height of the soil.
            PlotsDirtFloor floor = new(10);
            FarmKeeper keep = new(floor, planner: null, items: store);
            // a field of 64 cells a line and 40 lines, 2,560 cells - the
            // 2,049th crop has a soil to land on, so the refusal is the cap
            keep.UsePlots([new FarmPlotFeature(RunSet.FromRuns(PlotsBox(0, 0, 64, 40), 0, 0))], Vector3.Zero);
            List<string> told = [];
            keep.Announce += told.Add;
            Player player = new() { Position = new Vector3(1.5f, 11f, 1.5f) };
            // The loop below assumes the default cap is 2,048; if the default book changes, the
            // check fails here with the number it found.
            if (FarmKeeper.MaxSown != 2048)
                return Say($"    the cap with the default book is {FarmKeeper.MaxSown}, not 2,048");
            // Cells are filled row-major, so sown 2,047 lands at (63, 31). Row 32 is the first one
            // left free, and the refused crop is planted there.
            for (int sown = 0; sown < FarmKeeper.MaxSown; sown++)
            {
                // a crop on every cell of the run, line by line
                if (!keep.Plant(player, CropKind.Corn, sown % 64, 10, sown / 64))
                    return Say($"    crop {sown + 1} of 2,048 was refused under the cap");
            }
            if (keep.Count != 2048 || !keep.Full || told.Count != 0)
                return Say($"    {keep.Count} crops, full {keep.Full}, {told.Count} things told before the cap was reached");
            // The item is cloned so that changing Count on it does not touch the database's own
            // entry.
            ItemDefinition seed = store.Find("seed_corn")!.Clone();
            seed.Count = 4;
            player.Inventory.TryAdd(seed);
            // The seed must still be 4 after the refusal, which shows the cap is checked before
            // any seed is taken.
            if (keep.Plant(player, CropKind.Corn, 0, 10, 32, seed) || keep.Count != 2048 || seed.Count != 4)
                return Say($"    the 2,049th crop: {keep.Count} in the ground, {seed.Count} seeds left (4 wanted)");
            if (told.Count != 1 || told[0] != "YOUR FIELDS ARE FULL")
                return Say($"    the refusal told {told.Count} things: {string.Join(" / ", told)}");
            // a gathered crop is a room made: the harvest drops it, Full falls
            // away, and the same seed goes in - the cap is a count of crops,
            // not a won't-come-back
            keep.Update(1800f, player.Position);
            if (!keep.Harvest(player, 0, 10, 0) || keep.Count != 2047 || keep.Full)
                return Say("    a crop gathered did not make room");
            int had = seed.Count;
            if (!keep.Plant(player, CropKind.Corn, 0, 10, 32, seed) || keep.Count != 2048 ||
                seed.Count != had - 1)
                return Say("    the seed would not go in the room a harvest made");
            // A second crop after the freed room must be refused again, because one harvest opens
            // room for one crop only.
            if (keep.Plant(player, CropKind.Corn, 1, 10, 32, seed) || seed.Count != had - 1)
                return Say("    the cap held for one crop only");
            return true;
        }));
        // THE CAP IS THE BOOK'S DIAL, READ EACH TIME IT IS ASKED (HR2, HR75):
        // a fresh keeper sows up to the cap at each of several settings, and
        // one keeper already holding crops takes more when the book is raised
        fails += PlotsCheck("THE CAP IS THE BOOK'S DIAL, READ EACH TIME IT IS ASKED (HR2, HR75): " +
            "MaxSownCrops 5 refuses the sixth seed, 0 refuses every seed, a raised cap lets more " +
            "in at once, and the keeper's limit is the book in force - not a number written beside " +
            "the planting", () =>
        {
            ItemDatabase store = new(Paths.Items);
            store.Load();
            // Each pair is a cap and a number of tries, with the tries above the cap where
            // possible. A cap of 0 must refuse every seed, and 300 against 300 checks the limit
            // with no overshoot.
            if (!PlotsSowsToCap(store, 5, 12) || !PlotsSowsToCap(store, 0, 4) || !PlotsSowsToCap(store, 1, 3) ||
                !PlotsSowsToCap(store, 300, 300) || !PlotsSowsToCap(store, 7, 12))
                return false;
            FarmKeeper keep = new(new PlotsDirtFloor(10), planner: null, items: store);
            keep.UsePlots([new FarmPlotFeature(RunSet.FromRuns(PlotsBox(0, 0, 20, 20), 0, 0))], Vector3.Zero);
            Player farmer = new() { Position = new Vector3(1.5f, 11f, 1.5f) };
            // The same keeper lives across both books, so the second book raises the cap on crops
            // that were already planted.
            return PlotsWithBook(rules => rules with { MaxSownCrops = 2 }, () =>
            {
                if (FarmKeeper.MaxSown != 2)
                    return Say($"    the cap is {FarmKeeper.MaxSown} behind MaxSownCrops 2");
                for (int sown = 0; sown < 2; sown++)
                    if (!keep.Plant(farmer, CropKind.Corn, sown, 10, sown))
                        return Say($"    crop {sown + 1} of 2 was refused under that cap");
                // Success here is a refusal, and Say runs only if the third crop was planted.
                return !keep.Plant(farmer, CropKind.Corn, 2, 10, 2) ||
                    Say("    the third crop lands under a cap of 2");
            }) &&
            // raised, the same keeper takes the third and the fourth
            PlotsWithBook(rules => rules with { MaxSownCrops = 4 }, () =>
            {
                if (!keep.Plant(farmer, CropKind.Corn, 2, 10, 2))
                    return Say("    the raised cap did not let the third in");
                if (!keep.Plant(farmer, CropKind.Corn, 8, 10, 0) ||
                    !keep.Plant(farmer, CropKind.Corn, 0, 10, 8))
                    return Say("    under the raised cap a seed was refused");
                return !keep.Plant(farmer, CropKind.Corn, 8, 10, 8) ||
                    Say("    the fifth crop lands under a cap of 4");
            }) && keep.Count == 4 ||
                Say("    the cap did not follow the book as it was moved");
        });
        // AT THE CAP THE KEY DOES NOT FALL THROUGH (HR53): with a seed in
        // the hand and the crosshair on a free soil cell the prompt reads
        // YOUR FIELDS ARE FULL instead of PLANT, the silhouette is red for
        // FIELDS FULL, and the key is taken (true) and says - told once,
        // the seed kept; below the cap the same key plants and prompts.
        fails += PlotsCheck("AT THE CAP THE KEY IS ANSWERED, NOT LET FALL THROUGH (HR53): with a " +
            "seed in the hand and the crosshair on bare soil the prompt reads YOUR FIELDS ARE " +
            "FULL instead of promising a seed, and E is taken (true) - told, the seed kept - " +
            "where under the cap it plants and prompts E  PLANT CORN SEEDS", () =>
        PlotsWithBook(
            rules => rules with { MaxSownCrops = 1 },
            () =>
            {
                ItemDatabase store = new(Paths.Items);
                store.Load();
                PlotsDirtFloor floor = new(10);
                FarmKeeper keep = new(floor, planner: null, items: store);
                keep.UsePlots([new FarmPlotFeature(RunSet.FromRuns(PlotsBox(0, 0, 6, 6), 0, 0))], Vector3.Zero);
                List<string> told = [];
                keep.Announce += told.Add;
                Player player = new() { Position = new Vector3(1.5f, 11f, 1.5f) };
                ItemDefinition seed = store.Find("seed_corn")!.Clone();
                seed.Count = 3;
                player.Inventory.TryAdd(seed);
                player.Hotbar.Store(0, seed);
                player.Hotbar.Select(0);
                // below the cap the key is the planting's again
                (Vector3 at, Vector3 dir) = PlotsLooking(2, 2, 10);
                // The prompt is asked before planting, so it shows the text seen under the cap; at
                // that point the cap of 1 is not yet reached.
                if (keep.Prompt(player, at, dir) != "E  PLANT CORN SEEDS")
                    return Say($"    under the cap the prompt reads '{keep.Prompt(player, at, dir)}'");
                if (!keep.Interact(player, at, dir) || keep.Count != 1 || seed.Count != 2 || told.Count != 0)
                    return Say("    E under the cap did not plant");
                // at the cap: a free cell on the same run, the same seed and
                // crosshair - the silhouette says why, and the key is answered
                (at, dir) = PlotsLooking(4, 4, 10);
                // Cell (4, 4) is still free on the same run, so a refusal there can only come from
                // the cap and not from an occupied cell.
                FarmAim? aim = keep.Aim(player, at, dir);
                if (aim is not { Result: Placing.FieldsFull })
                    return Say("    at the cap the silhouette is not red for FIELDS FULL");
                if (keep.Prompt(player, at, dir) != "YOUR FIELDS ARE FULL")
                    return Say($"    at the cap the prompt reads '{keep.Prompt(player, at, dir)}'");
                // Interact must return true even though nothing is planted, so the key press is
                // taken here and does not pass on to what lies beneath the crosshair.
                if (!keep.Interact(player, at, dir))
                    return Say("    E at the cap was not answered (it would fall through to whatever is under the crosshair)");
                return keep.Count == 1 && seed.Count == 2 &&
                    told.SequenceEqual(["YOUR FIELDS ARE FULL"]) ||
                    Say($"    at the cap: {keep.Count} crops, {seed.Count} seeds, told {string.Join(" / ", told)}");
            }));
        // A FIELD IS INERT ONLINE (HR53, L-FARMNET): nothing sows - the E
        // press that sows is gated on `!Online`, the server project has no
        // farm keeper to keep a crop, and the field tool says a field is
        // bare dirt there - and the keeper's clamp is the book's own word,
        // not a number repeated beside it.
        fails += PlotsCheck("A FIELD IS INERT ONLINE, AND THE PINS SAY SO (HR53, L-FARMNET): " +
            "nothing sows online - the E press that sows is gated `!Online` and the server " +
            "project has no farm keeper to keep a crop - and the field tool says a field is " +
            "bare dirt there; the keeper's cap is read from the book in code, no number of " +
            "2,048 written beside the planting", () =>
        {
            string game = Read("Core", "Game.cs");
            // Comments are stripped before matching, so a commented-out gate cannot satisfy the
            // pin.
            if (!Regex.IsMatch(StripComments(game), @"!Online\s*&&\s*_farm\.Interact\("))
                return Say("    the E press that sows is not gated by !Online in Game.cs - a field could be sown online by a client's own keeper");
            // The server project is found relative to the source root, and its obj and bin folders
            // are left out so generated files are not searched.
            List<string> fromServer = Directory.EnumerateFiles(
                Path.Combine(SourceRoot(), "..", "Belnozo.Server"), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.Ordinal) &&
                    !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
                .Where(f => StripComments(File.ReadAllText(f)).Contains("FarmKeeper", StringComparison.Ordinal))
                .Select(f => Path.GetFileName(f)).ToList();
            if (fromServer.Count > 0)
                return Say($"    the server names a FarmKeeper ({string.Join(", ", fromServer)}): crops online are L-FARMNET and this check is to be moved on purpose");
            string tool = StripComments(Read("Core", "HomesteadScreen.Tools.Plot.cs"));
            const string onlineWords = "ONLINE A FIELD IS BARE DIRT - SOWING IS SINGLE PLAYER FOR NOW.";
            // The two Contains tests on the local constant always pass, so this check rests on the
            // tool's use of edit.Host.Online and PlotOnlineWords.
            if (!Regex.IsMatch(tool, @"edit\.Host\.Online") || !tool.Contains("PlotOnlineWords", StringComparison.Ordinal) ||
                !onlineWords.Contains("BARE DIRT", StringComparison.Ordinal) ||
                !onlineWords.Contains("SINGLE PLAYER", StringComparison.Ordinal))
                return Say("    the field tool does not say, online, that a field is bare dirt and sowing is single player");
            string keeper = StripComments(Read("Entities", "FarmKeeper.cs"));
            // The literal 2048 is banned in either spelling, so the cap can only come from the
            // book in force.
            if (!keeper.Contains("HomesteadBook.Current.MaxSownCrops", StringComparison.Ordinal) ||
                Regex.IsMatch(keeper, @"\b2048\b|\b2_048\b"))
                return Say("    the keeper's cap is not read from the book in force, or a number of 2,048 stands in its code");
            // The pin holds the Full check, the announcement and the false return in one block at
            // the start, so the seed is refused before any is taken.
            return Regex.IsMatch(keeper, @"if \(Full\)\s*\{\s*Announce\?\.Invoke\(FieldsFullWords\);\s*return false;") ||
                Say("    Plant does not refuse a seed at the cap before it takes one");
        });
        // This is the number of failed keeper checks; checks skipped by BW_HS_ONLY add nothing to
        // it.
        return fails;
    }

    // THE REVIEW'S PLOT CHECKS: what a box leaves bare is said the way the
    // tool says it - in the order worth saying, and nothing of what is not there.
    private static int PlotsReview() =>
        PlotsCheck("WHAT A BOX LEFT BARE IS SAID IN ORDER (HR37 review): water first, then what is under a building, " +
            "by the desk, by a road and off the land - a kind with none bare is not said - and the bare count is the " +
            "sum of them all", () =>
        {
            var all = new HomesteadPlacement.TillResult([], 0, OffTheLand: 5, UnderBuildings: 2, NearStrokes: 12, Wet: 3, ByTheDesk: 4);
            if (all.Bare != 26)
                return Say($"    a box with 26 columns bare counts {all.Bare}");
            string words = HomesteadScreen.PlotBareWordsForChecks(all);
            if (words != "3 WET, 2 UNDER A BUILDING, 4 BY THE DESK, 12 BY A ROAD, 5 OFF YOUR LAND")
                return Say($"    the bare columns are said '{words}'");
            string road = HomesteadScreen.PlotBareWordsForChecks(new HomesteadPlacement.TillResult([], 9, 0, 0, 7, 0));
            return road == "7 BY A ROAD" || Say($"    a box left bare only by a road is said '{road}'");
        });
}
