/*
 * Runs the village edit engine's self-test groups and returns how many checks failed. Run asks
 * Wants, which reads BW_VEDIT, before each group and adds up the groups' failure counts. Every
 * check goes through Check, which prints pass or FAIL and counts an exception as a failure. A
 * failing branch can end with `return Say(...)` or `... || Say(...)`, because Say prints the
 * reason and returns false. The checks stand a village with VillageEditHarness.Stand, reread its
 * registered record through SiteOf, and install or clear a mayor's edit through SetEdit. The
 * helpers at the end format plan lines and build layout pieces for comparing plans.
 */
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The village edit engine's own checks: an UNEDITED world draws the villages it drew
/// before (the golden ground and building hashes), the layouts and edits hold, the keepers
/// that cache a village's buildings are told of a change, and the fixes hold - the rim's
/// own questions, neighbours' floors, moved buildings, a base redrawn under a standing
/// edit, an edit set while its cell is planned, the far country's retells, the pilot's
/// ground, the doors of a building taken down, and the game's and server's commits.
/// BW_VEDIT picks the groups to run (comma-separated; unset or empty runs them all).
/// </summary>
public static partial class VillageEditSelfTest
{
    /// <summary>
    /// The shipped layout the village checks pin their village on.
    /// </summary>
    private const string Pinned = "small--blacksmith--weap-mer--copy";

    /// <summary>
    /// Runs the two cache checks and returns the number that failed, 0 to 2.
    /// </summary>
    private static int RunCacheChecks()
    {
        int failureCount = 0;
        // The first check's body is a named method, and the second check's body is the lambda
        // below.
        failureCount += Check(
            "A VILLAGE'S CHANGE REACHES THE KEEPERS THAT KEPT ITS BUILDINGS (decisions section 2.9): the FOR SALE "
            + "boards the home keeper found near the player stay in its cache while the player stands still - a house "
            + "taken down keeps its board - until the keeper is told (ForgetNearby), and then the board is gone and "
            + "the others are not",
            ForSaleBoardsForgottenWhenTold);

        failureCount += Check(
            "the town board's nearby sweep, the props' and the windmills' each forget where they last looked when "
            + "told (ForgetNearby / Forget) - so the next look at a village a mayor changed sweeps the planner again - "
            + "and the town board keeps its count of the buildings the village was DRAWN with",
            () =>
        {
            // The value each keeper's cache must hold after it is told to forget. It is compared
            // exactly, so a keeper must reset to this exact vector and not just some far point.
            Vector3 forgotten = new(float.MaxValue, 0f, float.MaxValue);
            // Any position other than the forget value works here. It is written into each cache
            // so that the forget step visibly changes it.
            Vector3 near = new(10f, 0f, 10f);
            // Seed 4242 with the pinned layout, village 0. A null result means no village stood,
            // which counts as a failure and not a skip.
            VillageEditHarness.Standing stood = VillageEditHarness.Stand(4242, Pinned, 0, banner: null);
            if (stood is null)
            {
                return Say("    no village");
            }
            using VoxelWorld world = new(null, stood.Generator, 3);
            // A fresh GUID directory ("N" gives 32 hex digits with no hyphens) keeps this run's
            // town need files apart from any other run's.
            string boardDir = Path.Combine(
                Path.GetTempPath(),
                "belnozo_vedit_" + Guid.NewGuid().ToString("N"));
            TownNeedDatabase boards = new(boardDir);
            TownBoardKeeper keeper = new(world, boards);
            VillageProps props = new(world);
            Windmills windmills = new(world);
            SettlementSite site = SiteOf(stood);
            SettlementLayout layout = SettlementLayouts.BaseLayoutOf(site);
            // Counted before the edit is installed, so this is the number of buildings the village
            // was drawn with.
            int counted = keeper.BuildingsAt(site.X, site.Z);
            VillageEdit edit = VillageEdit.Against(layout, site.X, site.Z, 0);
            // Takes down the first three base buildings, rebuilt from their structure, offset and
            // turn, and adds one cottage at (60, -50) with turn 1. A base layout of 12 buildings
            // would then stand 12 - 3 + 1 = 10.
            edit.Removed = layout.Buildings.Take(3)
                .Select(b => Building(b.Structure, b.X, b.Z, b.Rotation)).ToList();
            edit.Added = new List<SettlementLayoutBuilding>
                { Building("cottage_small", 60, -50, 1) };
            // Installs the edit on the generator's settlement registry. Every later read of the
            // site through SiteOf sees it.
            SetEdit(stood, edit);
            TownBoardKeeper counter = new(world, boards);   // a keeper that never met the village
            // The keeper that counted before the edit and the fresh one must both report the drawn
            // count, so the town board's count does not follow the mayor's edit.
            if (counted != layout.Buildings.Count || counter.BuildingsAt(site.X, site.Z) != counted)
            {
                return Say($"    the town board counts {counter.BuildingsAt(site.X, site.Z)} buildings in the village "
                    + $"its mayor changed, the {counted} it was drawn with");
            }
            // Confirms the edit actually changed the standing layout. Without this, the equal
            // counts above could just mean the edit never applied.
            if (SettlementLayouts.LayoutOf(SiteOf(stood)).Buildings.Count != layout.Buildings.Count - 3 + 1)
            {
                return Say("    FLOOR: the edit did not change the number of buildings the village stands");
            }
            // Clears the edit so the forget checks below run against the unedited village.
            SetEdit(stood, null);

            (object Keeper, string Cache, Action Told)[] keepers =
            {
                (keeper, "_nearAt", keeper.ForgetNearby),
                (props, "_builtAt", props.Forget),
                (windmills, "_builtAt", windmills.ForgetNearby)
            };
            // For each keeper, writes `near` into its private cache field by reflection, calls its
            // forget action, and expects the forget value back. Props use Forget and the other two
            // use ForgetNearby. The fields are found by name string, so renaming one of them
            // breaks this check.
            foreach ((object owner, string cacheName, Action told) in keepers)
            {
                FieldInfo cache = FieldOf(owner.GetType(), cacheName);
                cache.SetValue(owner, near);
                told();
                // Unboxes the field as Vector3, so each cache field must be of that type.
                if ((Vector3)cache.GetValue(owner)! != forgotten)
                {
                    return Say($"    {owner.GetType().Name} still remembers where it looked after it was told to forget");
                }
            }

            // THE TOWN BOARD'S NEARBY SWEEP keeps its count of the buildings the village was
            // DRAWN with
            Dictionary<(int, int), int> count = (Dictionary<(int, int), int>)FieldOf(typeof(TownBoardKeeper), "_buildings").GetValue(keeper)!;
            // Plants a made-up entry at cell (1, 1) worth 17. After ForgetNearby, both it and the
            // village's own entry (stored by BuildingsAt above) must survive. `&&` binds tighter
            // than `||`, so Say runs only when either test fails.
            count[(1, 1)] = 17;
            keeper.ForgetNearby();
            return count.GetValueOrDefault((1, 1)) == 17
                && count.ContainsKey((site.X, site.Z))
                || Say("    the town board's building count was forgotten with the sweep");
        });

        failureCount += Check(
            "A STATION MOVED BY THE MAYOR MOVES THE BALLOON (decisions R9): the balloon and its pilot stand at the "
            + "station the layout marks; a mayor's edit moves the station and the keeper is told (ForgetStation) - "
            + "the old balloon and the pilot are taken away, and the next look at the village moors them at the new "
            + "station, on the village's own ground; a village nobody changed keeps the bare land's height",
            () =>
        {
            // The same pinned village as the cache check, standing fresh.
            VillageEditHarness.Standing stood = VillageEditHarness.Stand(4242, Pinned, 0, banner: null);
            if (stood is null)
            {
                return Say("    no village");
            }
            SettlementSite site = SiteOf(stood);
            SettlementLayout layout = SettlementLayouts.BaseLayoutOf(site);
            // A layout with no station cannot show the move, so it counts as a failure.
            if (layout.BalloonStation is null)
            {
                return Say("    this layout marks no station");
            }
            // The travel keeper needs the NPC types to make the pilot, and the vehicle keeper
            // needs the vehicle database to make the balloon. Both are loaded from the game's data
            // paths.
            NpcTypeDatabase types = new(Paths.NpcTypes);
            types.Load();
            VehicleDatabase machines = new(Paths.Vehicles);
            machines.Load();
            TravelKeeper keeper = new(stood.Generator, types);
            VehicleKeeper vehicles = new(machines);
            List<Villager> villagers = new();
            // The watcher stands 2 above the village ground at its centre, so Update sees this
            // village.
            Vector3 watcher = new(site.X, site.GroundY + 2f, site.Z);
            // The first look moors the balloon in `vehicles` and adds its pilot to `villagers`.
            // Both lists are filled in place.
            keeper.Update(watcher, vehicles, villagers);
            Vector3 marked = TravelKeeper.StationAt(stood.Generator, site);
            // Requires exactly one scenery machine and at least one pilot.
            if (vehicles.All.Count(v => v.Scenery) != 1 || !villagers.Any(TravelKeeper.IsPilot))
            {
                return Say($"    the station is not moored and staffed ({vehicles.All.Count} machines, {villagers.Count} people)");
            }
            // Only the first machine in the list is measured, and it must be within 3 on X and Z
            // of the marked station.
            if (MathF.Abs(vehicles.All[0].Position.X - marked.X) > 3f
                || MathF.Abs(vehicles.All[0].Position.Z - marked.Z) > 3f)
            {
                return Say("    the balloon does not stand at the station");
            }

            // THE MAYOR MOVES THE STATION, and the keeper is told: the old machine and the old
            // person are taken away together, and the next look moors the new ones at the new
            // station
            VillageEdit edit = VillageEdit.Against(layout, site.X, site.Z, 0);
            // Station cell offsets are relative to the site: 30 west and 40 south of the village
            // centre.
            edit.Balloon = Cell(-30, 40);
            // Prepare hands the edit to the generator for this site directly, without the
            // registry's SetEdit.
            VillageWorks.Prepare(stood.Generator, site.X, site.Z, edit);
            Vector3 movedTo = TravelKeeper.StationAt(stood.Generator, SiteOf(stood));
            // The station stands at the centre of its cell. For a site X of 1000 that is 1000 - 30
            // + 0.5 = 970.5, checked within 0.01. Its Y must then be exactly one above the
            // generator's height at that cell.
            if (MathF.Abs(movedTo.X - (site.X - 30 + 0.5f)) > 0.01f
                || MathF.Abs(movedTo.Z - (site.Z + 40 + 0.5f)) > 0.01f)
            {
                return Say($"    the station did not move to the cell the mayor chose: {movedTo}");
            }

            // a station the mayor put on the village's own ground stands on it
            if (movedTo.Y != stood.Generator.GetHeight(site.X - 30, site.Z + 40) + 1f)
            {
                return Say("    a station the mayor placed does not stand on the village's own ground");
            }
            // Forgetting removes the old balloon and pilot from the same two lists that Update
            // filled.
            keeper.ForgetStation(site.X, site.Z, vehicles, villagers);
            if (vehicles.All.Any(v => v.Scenery) || villagers.Any(TravelKeeper.IsPilot))
            {
                return Say("    the old balloon or its pilot stands after the station was forgotten");
            }
            // The second look must moor the machine and its pilot afresh at the moved station.
            keeper.Update(watcher, vehicles, villagers);
            List<Vehicle> moored = vehicles.All.Where(v => v.Scenery).ToList();
            // Stricter than the first look: exactly one balloon and exactly one pilot, so the old
            // pair was not left beside the new.
            if (moored.Count != 1
                || MathF.Abs(moored[0].Position.X - movedTo.X) > 3f
                || MathF.Abs(moored[0].Position.Z - movedTo.Z) > 3f
                || villagers.Count(TravelKeeper.IsPilot) != 1)
            {
                return Say($"    the balloon is not moored at the new station ({moored.Count} balloons, "
                    + $"{villagers.Count(TravelKeeper.IsPilot)} pilots)");
            }
            // Preparing with a null edit returns the site to its base. The station must come back
            // to the marked point, with X within 0.01 and Y and Z exact.
            VillageWorks.Prepare(stood.Generator, site.X, site.Z, null);
            Vector3 back = TravelKeeper.StationAt(stood.Generator, SiteOf(stood));
            return MathF.Abs(back.X - marked.X) < 0.01f && back.Y == marked.Y && back.Z == marked.Z
                || Say($"    the station does not come back to where the layout marks it ({back} against {marked})");
        });
        return failureCount;
    }

    /// <summary>
    /// Runs the wanted groups in a fixed order: golden, layout, stable, swap, window, live, caches,
    /// wiring, fixes. It returns the total number of failed checks, 0 when all pass.
    /// </summary>
    public static int Run()
    {
        int failureCount = 0;
        if (Wants("golden"))
        {
            failureCount += Check(
                "an UNEDITED world is the world it was before the engine: the ground "
                + "round 30 villages - six of the world's own draw on three seeds, and each of the twelve shipped "
                + "layouts pinned on two - read voxel for voxel through the generator's own path, and the buildings "
                + "the planner stood (what, where, turned how, at what floor, with what seed), match the numbers "
                + "measured at the contract commit a7edced9 and re-pinned only where the content under them changed "
                + "(see Golden)",
                () =>
            {
                bool held = true;
                // Each Golden entry holds a seed, a pinned layout id (null means the world's own
                // draw), the village index, the expected origin, the expected layout id, the chunk
                // count, and the ground and building hashes.
                foreach ((int seed, string? pin, int village, int originX, int originZ, string layout,
                    int chunks, (ulong groundHash, ulong buildingHash)) in Golden)
                {
                    // A missing village marks the check failed and moves on, so every entry is
                    // still tried.
                    VillageEditHarness.Standing? stood = VillageEditHarness.Stand(seed, pin, village, banner: null);
                    if (stood is null)
                    {
                        held = Say($"    seed {seed} {pin ?? "its own draw"} #{village}: no village");
                        continue;
                    }
                    RectI ground = VillageEditHarness.GroundOf(stood.Generator, stood.Site);
                    // Reads every chunk over the village ground, from 48 below to 96 above its
                    // ground height, through the generator's own path.
                    Dictionary<ChunkPos, BlockType[]> blocks = VillageEditHarness.Read(
                        stood.Generator, ground, stood.Site.GroundY - 48, stood.Site.GroundY + 96);
                    string buildings = VillageEditHarness.Buildings(stood.Generator, stood.Site, ground);
                    string where = $"seed {seed} {pin ?? "(its own draw)"} #{village} at {stood.Site.X},{stood.Site.Z}";
                    // If the village stands elsewhere or with another layout, its hashes mean
                    // nothing, so they are skipped for this entry.
                    if (stood.Site.X != originX || stood.Site.Z != originZ
                        || SettlementLayouts.LayoutOf(stood.Site)?.Id != layout)
                    {
                        held = Say($"    {where}: the village is not the one measured "
                            + $"({SettlementLayouts.LayoutOf(stood.Site)?.Id})");
                        continue;
                    }
                    // A different chunk count also skips the hashes, because the ground hash
                    // covers every chunk read.
                    if (blocks.Count != chunks)
                    {
                        held = Say($"    {where}: {blocks.Count} chunks read, {chunks} measured");
                        continue;
                    }
                    ulong measuredGround = VillageEditHarness.Hash(blocks);
                    ulong measuredBuildings = VillageEditHarness.HashText(buildings);
                    // Both hashes are compared and reported separately, so one entry can print two
                    // failures. `held` stays false once any Say has run.
                    if (measuredGround != groundHash)
                    {
                        held = Say($"    {where}: the ground hashes {measuredGround:x16}, not {groundHash:x16}");
                    }
                    if (measuredBuildings != buildingHash)
                    {
                        held = Say($"    {where}: the buildings hash {measuredBuildings:x16}, not {buildingHash:x16}");
                    }
                }
                return held;
            });
        }

        if (Wants("layout"))
        {
            failureCount += RunLayoutChecks();
        }

        if (Wants("stable"))
        {
            failureCount += RunStableChecks();
        }

        if (Wants("swap"))
        {
            failureCount += RunSwapChecks();
        }

        if (Wants("window"))
        {
            failureCount += RunWindowChecks();
        }

        if (Wants("live"))
        {
            failureCount += RunLiveChecks();
        }

        if (Wants("caches"))
        {
            failureCount += RunCacheChecks();
        }

        if (Wants("wiring"))
        {
            failureCount += RunWiringChecks();
        }

        if (Wants("fixes"))
        {
            failureCount += RunFixChecks();
        }

        return failureCount;
    }

    // =====================================================================================
    // Group selection (BW_VEDIT) and checks
    // =====================================================================================

    private static bool Wants(string group)
    {
        // Unset or empty runs every group. Otherwise the value is split on commas and each part
        // must match the group name exactly, ignoring case. Spaces are kept, so "golden, layout"
        // does not match "layout".
        string? filter = Environment.GetEnvironmentVariable("BW_VEDIT");
        return filter is null || filter.Length == 0 || filter.Split(',').Contains(
            group, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts 0 on pass and 1 on a false result or an exception. A thrown check prints its
    /// exception type, message and stack trace instead of stopping the run.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        try
        {
            passed = check();
        }
        catch (Exception error)
        {
            Console.WriteLine($"  FAIL  {what} - threw {error.GetType().Name}: {error.Message}\n{error.StackTrace}");
            return 1;
        }

        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Always returns false, so a failing branch can print its reason and fail in one expression.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// The fixes' checks: the cliff and the rim's own questions, neighbours' floors, moved
    /// buildings, a redrawn base, an edit set during planning, the far country's retells,
    /// the pilot's ground, the doors of a building taken down, and the game's and server's
    /// commits.
    /// </summary>
    private static int RunFixChecks()
    {
        // Runs the nine fix checks, each counted once, and returns how many failed.
        int failureCount = 0;
        failureCount += Check(
            "NOTHING AN EDIT DRAWS REACHES THE CLIFF (decisions R2; the spec: no change to the cliff line, nor to where the road touches the village): on three villages "
            + "a street run out along the shortest rim to the edge of the square round the village, a cottage put "
            + "up just past the rim and the balloon moved past it - all inside the square - leave every column past "
            + "the rim line as the village was drawn, the street kept only inside the rim, the cottage and the "
            + "balloon refused",
            Take_a_building_away_and_only_that);

        failureCount += Check(
            "the rim's own questions are EXACT (VillageEnvelope.AdmitsBuilding/AdmitsStreet/AdmitsBalloon - what the "
            + "desk asks too): along the shortest rim, a footprint is admitted exactly when every column of it with "
            + "the margin a building writes lies inside the rim, a street cell exactly when every column it writes "
            + "does, a balloon exactly when its cell does",
            Bounded_to_the_village);

        failureCount += Check(
            "NO NEIGHBOUR'S FLOOR MOVES, ON ANY GROUND (decisions R4: a removal must not repaint a neighbour): on the "
            + "three villages where taking a building down was measured to lift or drop another by a voxel (seed "
            + "20260821 and seed 1's copy of the small layout, seed 777's village-layout-1-2), every building taken "
            + "down on its own, and a cottage put up at every spot of a grid, leaves every building the village was "
            + "drawn with on the very origin, turn, floor and seed it had",
            Edits_are_applied_to_every_base_of_the_village);

        failureCount += Check(
            "A BUILDING THAT ONLY MOVED IS NOT GONE AND COME (decisions R3: forget the players' block edits in every "
            + "removed AND added footprint - not in a neighbour's): a swap where one building stands a voxel higher "
            + "and another is taken away says the moved one MOVED, not gone or come; its footprint is ground a body "
            + "is set down from; and a commit forgets the block edits, and lets the doors go, only where a building "
            + "went or came",
            Footprint_is_the_village_as_it_stands);

        failureCount += Check(
            "A BASE REDRAWN UNDER A STANDING EDIT SUSPENDS IT (decisions R6; a Settlement Forge save hands out new "
            + "layout objects while the world's edit object stays): the very edit applied over the base is judged "
            + "again over the redrawn one - SUSPENDED when it no longer matches - and applied again when a base that "
            + "matches comes back; a site of another radius is judged for itself",
            The_edit_and_the_base_both_follow_a_registered_base);

        failureCount += Check(
            "AN EDIT SET WHILE ITS VILLAGE'S CELL IS BEING PLANNED IS NOT LOST (decisions R3, R34): the cell's plan "
            + "held open on another thread after the village was planned from the site as it stood, the edit is "
            + "installed and the swap asked for - it waits for the cell, swaps the village, and the planner stands "
            + "the village as the edit leaves it, the same as planned with the edit from the start",
            EditSetDuringPlanningIsKept);

        failureCount += Check(
            "THE FAR COUNTRY IS TOLD AGAIN OF EVERY CHANGE (decisions R3: now and again a moment later): two changes "
            + "inside the moment are each told again once their own moment has come, in the order they came - the "
            + "second does not take the first's place - and nothing is told twice",
            FarCountryToldOfEveryChange);

        failureCount += Check(
            "THE PILOT STANDS ON THE GROUND OF A STATION THE MAYOR MOVED (decisions R9: the balloon and its pilot "
            + "re-moored together): on seed 20260821, where the village ground stands over the bare land, the "
            + "balloonist of a station the mayor moved stands on the village's ground beside it - not buried in it - "
            + "and the pilot of a station the layout placed on the bare land, as always",
            PilotStandsOnMovedStation);

        failureCount += Check(
            "A VILLAGER'S DOOR IN A BUILDING TAKEN DOWN IS LET GO, NOT SHUT INTO THE LOT (decisions R3, section 2.9 - "
            + "the NPC door ledger is a cache by door position): a door the ledger opened in the building the mayor "
            + "takes down is let go without being worked, and the lot stays open after the villager's hold runs out "
            + "- no free-standing door, no override a save would keep; a door held open in a building that stays is "
            + "still the ledger's",
            RemovedBuildingDoorsLetGo);

        failureCount += Check(
            "the GAME and the SERVER apply a change the way the engine says (decisions R3, R36): the game sets its "
            + "player down from the changing footprints (single player) BEFORE the commit, and hands the commit its "
            + "door ledger; the server sets every body down before the commit and hands it its stored-edit sweep "
            + "and its door ledger; every far-country retell is kept",
            GameAndServerApplyChanges);

        return failureCount;
    }

    /// <summary>
    /// The direction of a village's shortest rim, sampled at 256 angles round the village,
    /// and the rim's distance along it.
    /// </summary>
    private static (float X, float Z, float Rim) ShortestRim(SettlementSite site)
    {
        (float x, float z, float distance) best = (1f, 0f, float.MaxValue);
        // Tries 256 directions evenly spaced round the circle and keeps the one with the smallest
        // rim distance. For example, i = 64 gives angle π/2, the direction (0, 1). Each direction
        // is scaled to 100 before being handed to RimToward.
        for (int i = 0; i < 256; i++)
        {
            float angle = i * 2f * MathF.PI / 256;
            float x = MathF.Cos(angle);
            float z = MathF.Sin(angle);
            float distance = VillageGroundFeature.RimToward(site, x * 100f, z * 100f);
            if (distance < best.distance)
            {
                best = (x, z, distance);
            }
        }

        return best;
    }

    /// <summary>
    /// The settlement source a world plans its villages with.
    /// </summary>
    private static SettlementSource SourceOf(Belnozo.World.TerrainGenerator generator) =>
        generator.Features.Sources.OfType<SettlementSource>().First();

    /// <summary>
    /// The village's plan - through the same source the generator asks, at the village's
    /// own cell.
    /// </summary>
    private static List<WorldFeature> PlanOf(VillageEditHarness.Standing stood) =>
        SourceOf(stood.Generator).PlanVillageIn(
            FeaturePlanner.CellOf(stood.Site.X), FeaturePlanner.CellOf(stood.Site.Z), null);

    /// <summary>
    /// The village's own standing record.
    /// </summary>
    private static SettlementSite SiteOf(VillageEditHarness.Standing stood) =>
        stood.Generator.Settlements.Handed(stood.Site)!;

    /// <summary>
    /// The mayor's table, set and cleared.
    /// </summary>
    private static void SetEdit(VillageEditHarness.Standing stood, VillageEdit? edit) =>
        stood.Generator.Settlements.SetEdit(stood.Site.X, stood.Site.Z, edit);

    /// <summary>
    /// One plan line per structure: name, origin, turn, floor height and seed. Two plans match only
    /// when every one of these agrees.
    /// </summary>
    private static string Line(StructureFeature structure) => $"{structure.Name}@{structure.OriginX},{structure.OriginZ} r{structure.Rotation} y{structure.GroundY} s{structure.Seed}";

    /// <summary>
    /// Sorted ordinally, so two plans compare equal whatever order the planner produced them in.
    /// </summary>
    private static List<string> Lines(IEnumerable<WorldFeature> planned) =>
        planned.OfType<StructureFeature>().Select(Line).OrderBy(s => s, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The plan lines of the structure a layout building stands - matched by name, origin
    /// and turn.
    /// </summary>
    private static List<string> LinesOf(
        IEnumerable<WorldFeature> planned, SettlementSite site, SettlementLayoutBuilding b)
    {
        // A structure name the library does not know stands nothing, so it yields no lines.
        StructureDefinition? definition = StructureLibrary.Find(b.Structure);
        if (definition == null)
        {
            return new List<string>();
        }

        (int originX, int originZ, int _, int _) = StructureFeature.Anchor(
            site.X + b.X, site.Z + b.Z, definition.SizeX, definition.SizeZ, b.Rotation);
        // The building's offset from the site is turned into the structure's origin the same way
        // the planner anchors it. Turn is masked with & 3, so a layout turn of 5 matches a planned
        // turn of 1.
        return planned.OfType<StructureFeature>()
            .Where(s => s.Name == b.Structure && s.OriginX == originX && s.OriginZ == originZ
                && s.Rotation == (b.Rotation & 3))
            .Select(Line)
            .ToList();
    }

    /// <summary>
    /// A layout building, out of its parts.
    /// </summary>
    private static SettlementLayoutBuilding Building(string structure, int x, int z, int rotation = 0) =>
        new() { Structure = structure, X = x, Z = z, Rotation = rotation };

    /// <summary>
    /// A layout cell as an offset from the village centre, as the balloon station uses.
    /// </summary>
    private static SettlementLayoutCell Cell(int x, int z) => new() { X = x, Z = z };

    /// <summary>
    /// Serializes the whole layout to JSON, so two layouts can be compared or printed as text.
    /// </summary>
    private static string Dump(SettlementLayout layout) => JsonSerializer.Serialize(layout);

    /// <summary>
    /// The IDs of every layout the game has (SettlementLayouts.All).
    /// </summary>
    private static string[] ShippedLayouts =>
        SettlementLayouts.All.Select(layout => layout.Id).ToArray();
}
