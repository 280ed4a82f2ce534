/*
 * Runs the self-tests that keep a town's standing in bounds: overflow above a village's 100%
 * value, a 0 to 100% clamp on every other display, saturating adds at the top of an int, and a
 * 100% value fixed by the village's drawn base layout. Run calls three groups in turn and sums
 * what each Check returns. Each group mixes pure calls on Items.Reputation, live runs of a
 * TownBoardKeeper over a generated village and a temporary folder, and text scans of the client's
 * source tree found through SourceRoot. The live checks put back the settlement edit and
 * Paths.TownNeedsOverride they change in finally blocks, and delete their temporary folders. A
 * small class at the end passes one mayor's change on to the online session.
 */
using static Belnozo.Core.MayorIntegrationSelfTest;
using Features = Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// THE MAYOR ELECTIONS SELF-TESTS. A mayor expanding a village can no longer make the town board's standing
/// overflow or run negative. The 100% VALUE of a village is the points its base layout asks for, fixed when
/// the village was DRAWN, so no mayor moves the number every rival is measured by. A standing is added to
/// without wrapping, and the map's village card carries no overflow.
/// </summary>
public static class MayorElectionsSelfTest
{
    /// <summary>
    /// The section title for this group of checks; it is not read inside this class.
    /// </summary>
    public const string Section = "Mayor elections";

    /// <summary>
    /// Returns the total of every Check result across the three groups. A failing case does not
    /// stop the later groups from running.
    /// </summary>
    public static int Run()
    {
        var passed = 0;
        // The order of the three groups carries no dependency: each group builds its own villages,
        // keepers and folders.
        passed += OverflowChecks();
        passed += SaturationChecks();
        passed += CardChecks();
        return passed;
    }

    /// <summary>
    /// OVERFLOW IS THE POINTS ABOVE THE 100% VALUE, and the value steps with a town's buildings. Every other
    /// display stays 0 TO 100%: whatever a standing climbs to, its percent is 100 at most, its band REVERED at
    /// most, and a house costs the same as at exactly 100%. The board's chip reads the same way and is drawn
    /// through the one function.
    /// </summary>
    private static int OverflowChecks()
    {
        var passed = 0;
        // The case table pins OverflowOf as max(0, points - forFull), and zero whenever forFull is
        // zero or below. For example (250, 200) gives 50, while (250, 300) gives 0. The
        // int.MaxValue rows show the difference is taken without wrapping, and int.MinValue of 100
        // yields 0 rather than a wrapped positive.
        passed += Check("OVERFLOW is the points ABOVE a town's 100% value and nothing at or below it: 130 of 100 is 30, exactly 100 is nought, 99 is nought, 101 is one, a standing below nought is nought, a town with no 100% value to pass has no overflow, and a standing at the very top of an int is the long difference (no wrap)", () =>
        {
            foreach (var (points, forFull, overflow) in new[]
            {
                (130, 100, 30), (100, 100, 0), (99, 100, 0), (101, 100, 1), (0, 100, 0),
                (-5, 100, 0), (250, 200, 50), (250, 300, 0), (300, 300, 0), (301, 300, 1),
                (130, 0, 0), (130, -1, 0), (0, 0, 0),
                (int.MaxValue, 100, int.MaxValue - 100), (int.MaxValue, 300, int.MaxValue - 300),
                (int.MaxValue, int.MaxValue, 0), (int.MinValue, 100, 0),
            })
            {
                // OverflowOf is called again inside the message only to print the wrong value, so
                // a failure costs a second call.
                if (Items.Reputation.OverflowOf(points, forFull) != overflow)
                {
                    return Say($"    {points} of {forFull}: overflow {Items.Reputation.OverflowOf(points, forFull)}, wanted {overflow}");
                }
            }

            // THE BUILDINGS STEPS: fifteen or fewer ask 100 points, up to twenty-five ask 200, and any more
            // ask 300.
            foreach (var (buildings, pointsForFull) in new[]
            {
                (1, 100), (15, 100), (16, 200), (25, 200), (26, 300), (90, 300),
            })
            {
                // Traced against the steps: 15 gives 100, 16 gives 200, 25 gives 200, 26 gives
                // 300, and 90 stays at 300, so there is no fourth step.
                if (Items.Reputation.PointsForFull(buildings) != pointsForFull)
                {
                    return Say($"    {buildings} buildings ask {Items.Reputation.PointsForFull(buildings)} points, not {pointsForFull}");
                }
            }

            // && binds tighter than ||, so Say runs only when either product fails.
            // PointsForFull(15) is 100 and PointsForFull(16) is 200. OverflowOf(101, 100) must be
            // 1, and OverflowOf(201, 100) must be 101. Overflow is measured against the 100% value
            // handed in, never against one worked out again from the points.
            return Items.Reputation.OverflowOf(Items.Reputation.PointsForFull(15) + 1,
                Items.Reputation.PointsForFull(15)) == 1
                && Items.Reputation.OverflowOf(Items.Reputation.PointsForFull(16) + 1,
                    Items.Reputation.PointsForFull(15)) == 101
                || Say("    one point past a town's own 100% is not one point of overflow");
        });
        // Each standing is tried against each of the three 100% values, so every band of town size
        // faces the same clamp.
        passed += Check("EVERY OTHER DISPLAY STAYS 0 TO 100% (decisions R44): whatever a standing climbs to, its percent is 100 at most, its band is REVERED at most, a house costs no less than a quarter off - the same as at exactly 100% - and a standing of nought reads nought", () =>
        {
            var standings = new[] { 0, 1, 50, 99, 100, 101, 250, 100_000, int.MaxValue };
            foreach (var forFull in new[] { 100, 200, 300 })
            {
                // Exactly the 100% value must read 100. A percent that rounds down at the boundary
                // fails here, before the sweep starts.
                var exact = Items.Reputation.Percent(forFull, forFull);
                if (exact != 100)
                {
                    return Say($"    exactly the 100% value of {forFull} reads {exact}%");
                }

                foreach (var points in standings)
                {
                    var percent = Items.Reputation.Percent(points, forFull);
                    if (percent < 0 || percent > 100)
                    {
                        return Say($"    {points} of {forFull} reads {percent}%");
                    }

                    // Any standing at or past forFull must read exactly 100. For example, 100,000
                    // of 200 reads 100, and so does int.MaxValue of 300.
                    if (points >= forFull && percent != 100)
                    {
                        return Say($"    {points} of {forFull} (at or past 100%) reads {percent}%");
                    }

                    // Compares the bands by their integer order. The test holds only while Revered
                    // sits highest among the bands StandingAt can return for 0 to 100.
                    if ((int)Items.Reputation.StandingAt(percent) > (int)Items.Standing.Revered)
                    {
                        return Say($"    {points} of {forFull} is a band past REVERED");
                    }

                    // At or past the 100% value, a 1000-coin house must cost 750, a quarter off.
                    // It must also carry the same discount as at exactly 100%, so overflow buys no
                    // further price cut.
                    if (points >= forFull
                        && (Items.Reputation.PropertyDiscount(percent) != Items.Reputation.PropertyDiscount(100)
                            || Items.Reputation.PriceWith(1000, percent) != 750))
                    {
                        return Say($"    {points} of {forFull} prices a house at {Items.Reputation.PriceWith(1000, percent)}, not 750");
                    }
                }
            }

            // A town whose 100% value is zero must read 0%, not divide by zero.
            return Items.Reputation.Percent(0, 100) == 0 && Items.Reputation.Percent(130, 0) == 0
                || Say("    nought of 100, or a town with no 100% value, did not read 0%");
        });
        // The chip text is BAND, percent, then min(points, full)/full. For example, 350 of 100
        // prints 100/100, and 150 of 200 prints POPULAR 75% - 150/200. A standing below nought
        // prints 0 of the full value, and a zero full value prints 0/0.
        passed += Check("THE TOWN BOARD'S STANDING CHIP STAYS 0 TO 100% TOO (decisions R44: min(points, full)/full; review F1): a player 250 points past a town's 100% reads exactly what a player at 100% reads - \"REVERED 100% - 100/100\" - at every size of town and at the top of an int; below the line the chip is the plain count, and a standing below nought or a town with no 100% value reads nought", () =>
        {
            foreach (var (points, full, text) in new[]
            {
                (350, 100, "REVERED 100% - 100/100"),
                (100, 100, "REVERED 100% - 100/100"),
                (101, 100, "REVERED 100% - 100/100"),
                (74, 100, "POPULAR 74% - 74/100"),
                (0, 100, "NOT KNOWN 0% - 0/100"),
                (450, 200, "REVERED 100% - 200/200"),
                (150, 200, "POPULAR 75% - 150/200"),
                (int.MaxValue, 300, "REVERED 100% - 300/300"),
                (-5, 100, "NOT KNOWN 0% - 0/100"),
                (130, 0, "NOT KNOWN 0% - 0/0"),
            })
            {
                if (Items.Reputation.ChipText(points, full) != text)
                {
                    return Say($"    {points} of {full}: the chip reads \"{Items.Reputation.ChipText(points, full)}\", wanted \"{text}\"");
                }
            }

            // Past each 100% value by 1, 250 and 100,000 points, the chip must match the chip at
            // exactly full, character for character.
            foreach (var full in new[] { 100, 200, 300 })
            {
                foreach (var extra in new[] { 1, 250, 100_000 })
                {
                    if (Items.Reputation.ChipText(full + extra, full) != Items.Reputation.ChipText(full, full))
                    {
                        return Say($"    {extra} past a {full}-point town reads \"{Items.Reputation.ChipText(full + extra, full)}\", not the full meter's \"{Items.Reputation.ChipText(full, full)}\"");
                    }
                }
            }

            return true;
        });
        // The check reads the board screen's source as text and asks for the exact call
        // ChipText(points, forFull). It passes only if no interpolated {points} appears anywhere
        // in that file.
        passed += Check("THE TOWN BOARD DRAWS ITS STANDING CHIP THROUGH THAT ONE FUNCTION (source; review F1): the screen hands Reputation.ChipText the keeper's points and the town's 100% value, and prints no raw count of its own", () =>
        {
            var root = MayorIntegrationSelfTest.SourceRoot();
            // A null root means no source tree sits beside the running program, and the check
            // fails with a FLOOR note.
            if (root is null)
            {
                return Say("    FLOOR: no source tree to read");
            }

            var screen = MayorIntegrationSelfTest.Source(root, "Core", "TownBoardScreen.cs");
            if (!screen.Contains("Items.Reputation.ChipText(points, forFull)", StringComparison.Ordinal))
            {
                return Say("    the board's chip is not drawn through Reputation.ChipText");
            }

            // The pattern matches the literal text {points}, the form a raw count takes inside an
            // interpolated string.
            return !System.Text.RegularExpressions.Regex.IsMatch(screen, @"\{points\}")
                || Say("    the board's screen prints the raw points ({points}) beside the chip's function");
        });
        return passed;
    }

    private static int SaturationChecks()
    {
        var passed = 0;
        // Plus takes an int standing and a long amount, and returns an int held in 0 to
        // int.MaxValue. For example, int.MaxValue - 5 plus 40 stays at int.MaxValue. 10 plus -50
        // stays at 0, while 10 plus -3 is 7. Even long.MaxValue and long.MinValue land on the two
        // ends.
        passed += Check("A STANDING IS ADDED TO WITHOUT LIMIT AND WITHOUT WRAPPING (decisions R44): the plain sum below the top, the top of an int where a sum would pass it (never a negative), nothing below nought; and a standing taken in from a record is never below nought", () =>
        {
            foreach (var (current, amount, sum) in new[]
            {
                (5, 10L, 15), (0, 0L, 0), (0, 1L, 1), (99999, 1L, 100000),
                (int.MaxValue - 5, 40L, int.MaxValue), (int.MaxValue, 1L, int.MaxValue),
                (int.MaxValue, int.MaxValue, int.MaxValue), (1, int.MaxValue, int.MaxValue),
                (10, -50L, 0), (10, -3L, 7), (0, long.MaxValue, int.MaxValue), (0, long.MinValue, 0),
            })
            {
                if (Items.Reputation.Plus(current, amount) != sum)
                {
                    return Say($"    {current} + {amount}: {Items.Reputation.Plus(current, amount)}, wanted {sum}");
                }
            }

            // Sound raises a negative to 0 and leaves 0, 7 and int.MaxValue unchanged. The top of
            // the range is not clipped.
            return Items.Reputation.Sound(-4) == 0 && Items.Reputation.Sound(0) == 0
                && Items.Reputation.Sound(7) == 7 && Items.Reputation.Sound(int.MaxValue) == int.MaxValue
                || Say("    Sound did not keep a standing at nought or more");
        });
        // Each door is driven from a standing two below int.MaxValue, and the standing must then
        // read exactly int.MaxValue. Restored records and server-adopted standings must come in at
        // nought when negative.
        passed += Check("EVERY DOOR THAT ADDS TO A STANDING SATURATES: a job done (OnJobDone), the mayor's work (OnMayorWork), a camp's half-points (Bank), a house bought, a job handed in - each from a standing two short of the top of an int stays AT it; a seat is no door; and a record restored with a negative standing, or a standing adopted from the server, comes in at nought", () =>
        {
            // A null result means the harness could not stand this layout, and the check fails at
            // once.
            var a = VillageEditHarness.Stand(4242, "village-layout-1");
            if (a is null)
            {
                return Say("    no village");
            }

            // The world is disposed by using when the lambda returns, after the finally below has
            // run.
            using var world = new World.VoxelWorld(null, a.Generator, 3);
            // A fresh GUID, formatted as 32 hex digits with no hyphens, keeps the folder apart
            // from other runs.
            var folder = Path.Combine(Path.GetTempPath(), "belnozo_elections_sat_" + Guid.NewGuid().ToString("N"));
            try
            {
                var keeper = new Entities.TownBoardKeeper(world,
                    new Items.TownNeedDatabase(folder));
                var site = a.Site;
                var wrong = 0;
                // Reads back through the keeper's public query, so every door is judged by what
                // callers see, not by the raw state.
                int StandingIs() => keeper.ReputationAt(site.X, site.Z);
                // Writes the standing straight into the state StateOf returns, going round the
                // saturating doors. Seat is therefore called before each door, so no door starts
                // from a standing that an earlier door already pinned at the top.
                void Seat()
                {
                    // Two points short of the top of an int: the first door to ADD is the one that would
                    // wrap.
                    keeper.StateOf(site.X, site.Z, site.Name).Reputation = int.MaxValue - 2;
                }
                // A wrong door is printed and counted, but the run goes on. Every door is tried,
                // and the check fails at the end through wrong.
                bool Wrapped(string door)
                {
                    if (StandingIs() != int.MaxValue)
                    {
                        Console.WriteLine($"    {door} wrapped the standing to {StandingIs()}");
                        wrong++;
                        return false;
                    }

                    return true;
                }

                // A JOB DONE
                Seat();
                keeper.OnJobDone(site.X, site.Z, site.Name, 10);
                Wrapped("a job done");

                // THE MAYOR'S WORK
                Seat();
                keeper.OnMayorWork(site.X, site.Z, site.Name, 10);
                Wrapped("the mayor's work");

                // THE CAMP'S HALF-POINTS, banked against the standing
                Seat();
                // Bank is static and works on the state object itself. The fractional 10.5 tests
                // that the half-point path saturates like the whole-point ones.
                Entities.TownBoardKeeper.Bank(
                    keeper.StateOf(site.X, site.Z, site.Name), 10.5f);
                Wrapped("a camp cleared");

                // A HOUSE BOUGHT
                Seat();
                // Buying a house takes no amount here; whatever standing it grants must still stop
                // at the top.
                keeper.OnPropertyBought(site.X, site.Z);
                Wrapped("a house bought");

                // A JOB HANDED IN: its reward grants standing, saturating too
                Seat();
                // Progress equals Amount, so the job counts as finished. Its reward of 25 points
                // lands on a standing two below the top.
                var job = new Entities.SavedTownJob
                {
                    Need = "elections_check",
                    Kind = Items.TownNeedKind.Cull,
                    VillageX = site.X,
                    VillageZ = site.Z,
                    Village = site.Name,
                    Amount = 1,
                    Progress = 1,
                    RewardCoins = 5,
                    RewardReputation = 25,
                };
                // The ledger is adopted first so that TurnIn finds the job.
                keeper.AdoptLedger(new List<Entities.SavedTownJob> { job });
                var player = new Player();
                // The player starts empty. A refusal means the door could not be reached at all,
                // so the check fails as a FLOOR, and the temporary folder is still deleted in the
                // finally.
                if (!keeper.TurnIn(player, job))
                {
                    return Say("    FLOOR: the finished job could not be handed in");
                }

                Wrapped("a job handed in");

                // A RECORD RESTORED WITH A NEGATIVE STANDING comes in at nought.
                var record = new Entities.SavedTownBoard
                {
                    X = site.X, Z = site.Z, Village = site.Name, Reputation = -40,
                };
                // The record carries -40, and the standing must read 0 afterwards. That shows a
                // restore goes through Sound, not a plain copy.
                keeper.RestoreFrom(new List<Entities.SavedTownBoard> { record },
                    Array.Empty<Entities.SavedTownJob>(), 0.0);
                if (StandingIs() != 0)
                {
                    Console.WriteLine($"    a record with -40 came in at {StandingIs()}");
                    wrong++;
                }

                // A STANDING ADOPTED FROM THE SERVER
                keeper.AdoptStanding(site.X, site.Z, site.Name, -9, true, false);
                if (StandingIs() != 0)
                {
                    Console.WriteLine($"    the server's -9 came in at {StandingIs()}");
                    wrong++;
                }

                // Adoption does not subtract from or wrap the top value. int.MaxValue must be kept
                // unchanged, matching Sound(int.MaxValue).
                keeper.AdoptStanding(site.X, site.Z, site.Name, int.MaxValue, true, false);
                if (StandingIs() != int.MaxValue)
                {
                    Console.WriteLine($"    a standing at the top of an int was not kept as it was told");
                    wrong++;
                }

                // Passes only if no door, restore or adoption above added to wrong.
                return wrong == 0;
            }
            finally
            {
                // DirectoryNotFoundException derives from IOException, so a folder that was never
                // created is ignored here. Other exceptions still propagate.
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (IOException)
                {
                }
            }
        });
        // A text scan of the keeper's source: no "Reputation +=" may appear. At least five
        // Items.Reputation.Plus( calls and two Items.Reputation.Sound( calls are required,
        // matching the five doors and the two intake paths tried above.
        passed += Check("THE KEEPER'S ONLY ARITHMETIC ON A STANDING IS THE SATURATING ADD (source): no standing is added to with a bare +=, the five doors go through Reputation.Plus, and a record and the server's word are taken in through Reputation.Sound", () =>
        {
            var root = MayorIntegrationSelfTest.SourceRoot();
            if (root is null)
            {
                return Say("    FLOOR: no source tree to read");
            }

            var keeper = MayorIntegrationSelfTest.Source(root, "Entities", "TownBoardKeeper.cs");
            if (keeper.Contains("Reputation +=", StringComparison.Ordinal))
            {
                return Say("    a standing is still added to with +=");
            }

            var adds = System.Text.RegularExpressions.Regex.Matches(keeper, @"Items\.Reputation\.Plus\(").Count;
            var sound = System.Text.RegularExpressions.Regex.Matches(keeper, @"Items\.Reputation\.Sound\(").Count;
            return adds >= 5 && sound >= 2
                || Say($"    the keeper has {adds} saturating add(s) (wanted 5 or more) and {sound} sound read(s) (wanted 2 or more)");
        });
        return passed;
    }

    private static int CardChecks()
    {
        var passed = 0;
        // Sixty cottages are added to a village of fifteen buildings or fewer, which pushes its
        // standing count past twenty-five. A keeper built afterwards must still ask the 100 points
        // of the drawn base layout.
        passed += Check("THE 100% VALUE IS THE BASE LAYOUT'S COUNT (decisions R24, R54): a mayor who adds sixty buildings to a small village does not move the number of points a full meter takes - a keeper made after the edit still asks the points of the buildings the village was DRAWN with, though the village now stands more than twenty-five - so one mayor's expanding can never rescale the overflow every rival is measured by", () =>
        {
            var a = SmallVillage();
            if (a is null)
            {
                return Say("    FLOOR: no shipped layout of fifteen buildings or fewer was found");
            }

            using var world = new World.VoxelWorld(null, a.Generator, 3);
            var keepers = Path.Combine(Path.GetTempPath(), "belnozo_elections_base_" + Guid.NewGuid().ToString("N"));
            try
            {
                var database = new Items.TownNeedDatabase(keepers);
                // The full value is taken from the base layout handed out for the site, before any
                // edit is set.
                var site = a.Generator.Settlements.Handed(a.Site);
                var handed = Features.SettlementLayouts.BaseLayoutOf(site);
                var drawn = Items.Reputation.PointsForFull(handed.Buildings.Count);
                // Builds an edit against that base at the site. New buildings are appended to its
                // Added list.
                var edited = Features.VillageEdit.Against(handed, site.X, site.Z, 0);
                // Places the cottages on a nine-wide grid 8 apart from -32. For example, n = 0
                // sits at (-32, -32), n = 9 at (-32, -24), and n = 59 at (8, 16). Rotation cycles
                // 0 to 3 through n & 3.
                for (var n = 0; n < 60; n++)
                {
                    edited.Added.Add(new Features.SettlementLayoutBuilding
                    {
                        Structure = "cottage_small",
                        X = -32 + 8 * (n % 9),
                        Z = -32 + 8 * (n / 9),
                        Rotation = n & 3,
                    });
                }

                // The edit is installed on the shared generator's settlements. The inner finally
                // clears it with null, so later checks that stand villages see the drawn layout.
                a.Generator.Settlements.SetEdit(site.X, site.Z, edited);
                try
                {
                    var stood = Features.SettlementLayouts
                        .LayoutOf(a.Generator.Settlements.Handed(a.Site)).Buildings.Count;
                    var byCount = Items.Reputation.PointsForFull(stood);
                    // If the edit did not push the count past twenty-five, or a count would give
                    // the same points anyway, the test could not tell base from count. It fails as
                    // a FLOOR instead of passing.
                    if (stood <= 25 || byCount == drawn)
                    {
                        return Say($"    FLOOR: the edit stands {stood} buildings (drawn {handed.Buildings.Count}); a count of the standing village would ask {byCount} points, the drawn one {drawn}");
                    }

                    // The keeper is built after the edit, so the edit is already in place when it
                    // asks its question.
                    var keeper = new Entities.TownBoardKeeper(world, database);
                    var full = keeper.PointsForFullAt(site.X, site.Z);
                    return full == drawn
                        || Say($"    a keeper made after the mayor's sixty buildings asks {full} points for a full meter, not the {drawn} of the {handed.Buildings.Count} the village was drawn with");
                }
                finally
                {
                    a.Generator.Settlements.SetEdit(site.X, site.Z, null);
                }
            }
            finally
            {
                try
                {
                    Directory.Delete(keepers, true);
                }
                catch (IOException)
                {
                }
            }
        });
        // The card of a player 250 points past full must match the card of a player at exactly
        // full in every public property. The property list must be exactly the twelve names below.
        passed += Check("THE MAP'S VILLAGE CARD CARRIES NO OVERFLOW (decisions R48; the Gamemaker: \"Map popup only gets the 0-100% bar\"): a visited village's report for a player 250 points past its 100% is, member for member, the report for a player at exactly 100% - the percent is 100, the band REVERED - and the report has no member for an overflow, a rank or a leaderboard (its members are the closed list the card draws)", () =>
        {
            var a = SmallVillage();
            if (a is null)
            {
                return Say("    FLOOR: no shipped layout of fifteen buildings or fewer was found");
            }

            using var world = new World.VoxelWorld(null, a.Generator, 3);
            var keepers = Path.Combine(Path.GetTempPath(), "belnozo_elections_card_" + Guid.NewGuid().ToString("N"));
            // A null override is held as an empty string, and the finally turns that back into
            // null when it restores the value.
            var saved = Paths.TownNeedsOverride ?? "";
            try
            {
                // Paths.TownNeedsOverride is shared state. It points at the temporary folder only
                // for this check and is put back in the finally.
                Paths.TownNeedsOverride = keepers;
                var database = new Items.TownNeedDatabase(keepers);
                database.Load();

                var npcTypes = new Items.NpcTypeDatabase(Paths.NpcTypes);
                npcTypes.Load();

                var boards = new Entities.TownBoardKeeper(world, database);
                var homes = new Entities.HomeKeeper(world);
                var reports = new Entities.VillageReports(a.Generator, npcTypes,
                    boards, homes);

                var site = a.Site;
                var full = boards.PointsForFullAt(site.X, site.Z);
                // The standing is adopted at exactly the keeper's own 100% value first, then at
                // 250 more, with a card taken after each.
                boards.AdoptStanding(site.X, site.Z, site.Name, full, true, false);
                var atFull = reports.For(site.X, site.Z);

                boards.AdoptStanding(site.X, site.Z, site.Name, full + 250, true, false);
                var pastFull = reports.For(site.X, site.Z);

                if (atFull is null || pastFull is null)
                {
                    return Say("    FLOOR: no card was built for the village");
                }

                // Only a visited card carries a percent and band, so a card that is not visited
                // proves nothing here.
                if (!pastFull.Visited)
                {
                    return Say("    FLOOR: the card is a rumour, which carries nothing at all");
                }

                if (pastFull.Percent != 100 || pastFull.Standing != Items.Standing.Revered)
                {
                    return Say($"    250 past 100% reads {pastFull.Percent}% / {pastFull.Standing}");
                }

                // The keeper does hold the overflow; the card built from it must not show it.
                if (Items.Reputation.OverflowOf(
                        boards.ReputationAt(site.X, site.Z), full) != 250)
                {
                    return Say("    FLOOR: the keeper does not hold the overflow the card is meant not to show");
                }

                // Lists the public instance property names in ordinal order. The wanted list is
                // already written in that order, so the comparison ignores declaration order.
                var fields = typeof(Entities.VillageReport)
                    .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Select(p => p.Name)
                    .Order(StringComparer.Ordinal)
                    .ToArray();
                var wanted = new[]
                {
                    "HomesForSale", "Mayor", "MayorName", "Merchants", "Name",
                    "Percent", "SiteX", "SiteZ", "Standing", "Tier", "Trades", "Visited",
                };
                if (!fields.AsSpan().SequenceEqual(wanted))
                {
                    return Say($"    the report's members are [{string.Join(", ", fields)}], not the closed list the card draws [{string.Join(", ", wanted)}]");
                }

                foreach (var property in typeof(Entities.VillageReport)
                    .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    var left = property.GetValue(atFull);
                    var right = property.GetValue(pastFull);
                    // String sequences are compared item by item, since two list objects would not
                    // be Equals even with the same items. Every other property uses object.Equals.
                    var equal = left is System.Collections.Generic.IEnumerable<string> l
                        && right is System.Collections.Generic.IEnumerable<string> r
                        ? l.SequenceEqual(r)
                        : Equals(left, right);
                    if (!equal)
                    {
                        return Say($"    the card of a player 250 past 100% differs from the card of one at exactly 100% in {property.Name} ({left} against {right})");
                    }
                }

                return true;
            }
            finally
            {
                // Restores the override even when a check above returned early or threw.
                Paths.TownNeedsOverride = saved.Length > 0 ? saved : null;
                try
                {
                    Directory.Delete(keepers, true);
                }
                catch (IOException)
                {
                }
            }
        });
        // Checks by text that the report reads only PercentAt, and never ReputationAt or
        // PointsForFullAt, from which overflow could be worked out. It then checks that the map
        // draws report.Percent and that the game feeds the map only from the village reports.
        passed += Check("THE MAP CARD'S DATA PATH NAMES NO OVERFLOW, RANK OR LEADERBOARD (decisions R48, source): the report is built from the clamped percent alone, the map draws that report, the game hands the map nothing else - and in the whole client only the podium's own screen (and the wire and the one pure function) says Overflow", () =>
        {
            var root = MayorIntegrationSelfTest.SourceRoot();
            if (root is null)
            {
                return Say("    FLOOR: no source tree to read");
            }

            var report = MayorIntegrationSelfTest.Source(root, "Entities", "VillageReport.cs");
            var map = MayorIntegrationSelfTest.Source(root, "Core", "MapScreen.cs");
            var game = MayorIntegrationSelfTest.Source(root, "Core", "Game.cs");

            if (!report.Contains("boards.PercentAt(village.X, village.Z)", StringComparison.Ordinal))
            {
                return Say("    the report no longer reads the clamped percent");
            }

            if (report.Contains("ReputationAt", StringComparison.Ordinal)
                || report.Contains("PointsForFullAt", StringComparison.Ordinal))
            {
                return Say("    the report reads raw points or the 100% value, from which an overflow could be worked out");
            }

            if (!map.Contains("report.Percent", StringComparison.Ordinal))
            {
                return Say("    FLOOR: the map no longer draws the report's percent");
            }

            if (!game.Contains("_map.VillageReport = (x, z) => _villageReports.For(x, z);", StringComparison.Ordinal))
            {
                return Say("    the map's card is no longer fed by the village reports alone");
            }

            // The files permitted to name the overflow or the podium: any other file that names it fails here.
            var namers = new System.Text.RegularExpressions.Regex(@"\b(Overflow|OverflowOf|YourOverflow|YourRank|PodiumRow|PodiumIs)\b");
            // Keys are relative paths with forward slashes, compared ordinally, so each entry must
            // match the case of the path on disk.
            var permitted = new HashSet<string>(StringComparer.Ordinal)
            {
                "Core/TownBoardScreen.Podium.cs", // THE PODIUM'S OWN SCREEN
                "Core/PodiumShot.cs",
                "Core/GameOnlineHomes.cs",
                "Core/GameOnline.cs",
                "Core/Game.cs",
                "Items/Reputation.cs",          // THE ONE PURE FUNCTION
                "Online/TownMessages.cs",       // THE WIRE
                "Online/OnlineSession.cs",
                "Online/OnlineSession.Towns.cs",
                "Online/NetProtocol.cs",
                "Online/MayorMessages.cs",
            };
            var named = new List<string>();
            foreach (var file in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories))
            {
                // Backslashes are turned into forward slashes so the permitted set matches on
                // every platform.
                var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                // Skips every path containing SelfTest, this file among them, along with build
                // output under obj/ and bin/.
                if (rel.Contains("SelfTest", StringComparison.Ordinal)
                    || rel.StartsWith("obj/", StringComparison.Ordinal)
                    || rel.StartsWith("bin/", StringComparison.Ordinal))
                {
                    continue;
                }

                if (namers.IsMatch(File.ReadAllText(file)) && !permitted.Contains(rel))
                {
                    named.Add(rel);
                }
            }

            if (named.Count > 0)
            {
                return Say($"    the overflow (or the podium's card) is named in {string.Join(", ", named)} - the podium's screen is the only place it is shown");
            }

            // The podium screen must still show the overflow, so the scan above cannot pass simply
            // because the podium lost it.
            var podium = MayorIntegrationSelfTest.Source(root, "Core", "TownBoardScreen.Podium.cs");
            return podium.Contains("+{entry.Overflow} POINTS", StringComparison.Ordinal)
                || Say("    FLOOR: the podium's screen no longer lists the overflow");
        });
        return passed;
    }

    /// <summary>
    /// A small village whose shipped base asks 100 points for a full meter (fifteen buildings or fewer), tried
    /// over the small layouts in turn; null when none of them stands one.
    /// </summary>
    private static VillageEditHarness.Standing? SmallVillage()
    {
        // The layouts are tried in this order with the same first argument. The first one that
        // stands and whose base layout asks exactly 100 points is returned.
        foreach (var layout in new[]
        {
            "village-layout-1", "village-layout-1-3", "village-layout-1-2",
            "small--blacksmith--weap-mer",
        })
        {
            var found = VillageEditHarness.Stand(4242, layout);
            if (found is null)
            {
                continue;
            }

            var plan = Features.SettlementLayouts.BaseLayoutOf(
                found.Generator.Settlements.Handed(found.Site));
            // The plan must be non-null, and its count must map to 100, which means fifteen
            // buildings or fewer.
            if (plan is not null && Items.Reputation.PointsForFull(plan.Buildings.Count) == 100)
            {
                return found;
            }
        }

        return null;
    }
}

/// <summary>The game's send: one mayor's change out through the online session.</summary>
public sealed class SessionMayorWire : IMayorWire
{
    /// <summary>
    /// The session is held for the object's lifetime and used on every Send.
    /// </summary>
    private readonly Online.OnlineSession _session;

    public SessionMayorWire(Online.OnlineSession session) => _session = session;

    /// <summary>
    /// Forwards all five arguments unchanged to SendMayor and returns its uint as it comes, without
    /// checking it.
    /// </summary>
    public uint Send(Online.MayorAskKind kind, int siteX, int siteZ, int baseRevision,
        World.Features.VillageEdit plan)
        => _session.SendMayor(kind, siteX, siteZ, baseRevision, plan);
}
