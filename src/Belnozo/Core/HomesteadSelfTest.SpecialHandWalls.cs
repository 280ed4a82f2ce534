using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The homestead self-test.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The Gamemaker's office placed by hand in a village whose layout lists it:
    /// the drafter and his table stand in it, the desk and the door refuse a second,
    /// the tax and the high-water mark count it, taking it down is free and leaves a
    /// cleared lot, and putting it back is paid and earns nothing.
    /// </summary>
    private static int SpecialHand() => 0 +
        SpecialCheck("THE GAMEMAKER'S OWN OFFICE IS THE MAYOR SYSTEM'S TOO (decisions R17, R18, R21, R24, R53): in a village whose LAYOUT lists the drafter's office - hand-placed, as the Settlement Forge and the layout script place it - the drafter stands in it with his table, the desk says THE VILLAGE HAS ONE ALREADY and the door refuses another at a legal spot, the tax counts the office and the town's high-water mark starts with it; the mayor may take it down - free, no refund, no reputation - leaving a cleared lot, no drafter and no table, and putting it back costs the price again and earns NOTHING (it was never the mayor's growth) and leaves the village exactly as it was drawn",
            new Func<bool>(() =>
        {
            SpecialTown? chain = SpecialRig();
            if (chain == null) return Say("    FLOOR: " + _specialProblem);
            string office = SpecialOffice;

            SettlementLayoutBuilding spot = chain.Spot;
            // Copy the library layout so adding the office and dropping the bank never touch the
            // shared definition other checks read.
            SettlementLayout layout = SettlementLayouts.ById(chain.LayoutId).Copy();
            layout.Id += "--hand-office";
            layout.Buildings.Add(SpecialB(office, spot.X, spot.Z, spot.Rotation));
            // The bank is dropped from the hand-drawn layout, so the village drawn here is not the
            // chain's village with one more building.
            layout.Buildings.RemoveAll(b => b.Structure == "block_bank");
            // The chain's rig is let go before a second village stands; the cached rig is cleared
            // and the problem text set so a later check that asks for the chain reports why it is
            // gone instead of reusing a disposed rig.
            chain.Dispose();
            _specialRig = null;
            _specialProblem = "the chain's village was let go for the hand-placed office's";

            using SpecialTown? rig = SpecialTown.Stand(out string why, layout);
            if (rig == null) return Say("    FLOOR: " + why);

            MayorBook book = MayorBook.Current;
            // The building list as drawn is kept so the put-back can be compared against it: the
            // office restored must leave the village exactly as the layout drew it.
            string drawn = rig.Buildings();

            // The layout lists the office, and the planner stands it.
            if (!rig.Base.Buildings.Any(b => b.Structure == office)
                || !rig.Effective.Buildings.Any(b => b.Structure == office))
                return Say("    FLOOR: the layout the village was drawn from lists no office");
            StructureFeature? at = rig.OfficeFeature();
            if (at == null)
                return Say("    the planner stands no office the layout lists");
            // The footprint and ground height are read before the office is taken down, because
            // afterwards the planner no longer stands the feature; the cleared-lot and table
            // checks need both.
            var were = at.Footprint;
            int groundY = at.GroundY;

            // The spawner gives the drafter his office, and his table stands in it.
            var drafters = rig.Spawner.For(rig.Site).Where(v => v.TypeId == "drafter").ToList();
            // A radius of 4 lets the drafter's feet sit slightly outside the footprint edge and
            // still count as in the office.
            if (drafters.Count != 1 || !SpecialInside(were, drafters[0].Feet, 4))
                return Say($"    {drafters.Count} drafters stand in the Gamemaker's office (at {string.Join<Vector3>(", ", drafters.Select(d => d.Feet))})");
            if (!TableStands())
                return Say("    no drafting table stands in the Gamemaker's office");

            // The shelf and the door refuse a second office.
            OfferedBuilding? row = VillageCatalogue.Offered(rig.Site, rig.Tier, rig.Effective)
                                                   .First(r => r.Structure == office);
            if (row == null || row.Buyable || row.Reason != "THE VILLAGE HAS ONE ALREADY")
                return Say("    the desk offers a second office to a village whose layout lists one");

            var second = SpecialSecondSpot(rig, rig.Spot);
            if (second == null) return Say("    FLOOR: no spot for a second office that the first does not take");
            // The snapshot proves a refused second office changed nothing, not only that it was
            // refused.
            string snapshot = rig.Snapshot();
            VillageEdit add = rig.Plan(l => l.Buildings.Add(second));
            MayorResult adding = rig.Office.Judge(rig.X, rig.Z, add);
            if (adding.Ok || adding.Line != "THE VILLAGE HAS ONE ALREADY" || rig.Snapshot() != snapshot)
                return Say($"    a second office beside the Gamemaker's: {adding.Outcome} '{adding.Line}'");

            // The tax and the high-water mark count the office.
            SettlementLayout without = rig.Effective.Copy();
            without.Buildings.RemoveAll(b => b.Structure == office);
            int taxed = VillageBuildings.Count(rig.Effective, rig.Tier);
            // The tax counts the office exactly once: the effective layout with it is one more
            // than the same layout without it.
            if (taxed != VillageBuildings.Count(without, rig.Tier) + 1)
                return Say("    the tax does not count the Gamemaker's office");
            // The high-water mark is read from the base layout, so the office counts as part of
            // the town as drawn, not as the mayor's growth.
            if (MayorRewards.CountsOf(rig.Base).Specials != MayorRewards.CountsOf(without).Specials + 1)
                return Say("    the high-water mark does not start with the Gamemaker's office");

            // Taken down: free, no refund, no reputation.
            int gold = rig.Player.Coins;
            int reputation = rig.Boards.ReputationAt(rig.X, rig.Z);
            // Taken from the base layout before the removal, so the mark after it can be shown to
            // stay at the drawn count rather than drop by one.
            TownHighWater baseCounts = MayorRewards.CountsOf(rig.Base);
            // Judge and Commit are both checked: a plan judged free must also commit free, and the
            // purse and standing must not move.
            MayorResult judged = rig.Office.Judge(rig.X, rig.Z, rig.Plan(l => l.Buildings.RemoveAll(b => b.Structure == office)));
            if (!judged.Ok || judged.Spent != 0 || judged.Reputation != 0)
                return Say($"    taking the Gamemaker's office down is judged {judged.Outcome} '{judged.Line}' at {judged.Spent} coin and +{judged.Reputation}");
            // The plan is built again rather than reused, so the commit sees the current revision.
            MayorResult down = rig.Office.Commit(rig.X, rig.Z, rig.Plan(l => l.Buildings.RemoveAll(b => b.Structure == office)), rig.Revision);
            if (!down.Ok || down.Spent != 0 || down.Reputation != 0)
                return Say($"    taking the Gamemaker's office down: {down.Outcome} '{down.Line}' {down.Spent} coin, +{down.Reputation}");
            if (rig.Player.Coins != gold || rig.Boards.ReputationAt(rig.X, rig.Z) != reputation)
                return Say("    taking it down moved the purse or the standing");

            TownHighWater? mark = rig.Keeper.Town(rig.X, rig.Z).HighWater;
            if (mark == null || mark.Specials != baseCounts.Specials)
                return Say("    the town's mark is not the base layout's count of special buildings");
            if (rig.OfficeFeature() != null || rig.Stands(rig.Spot))
                return Say("    the planner still stands the Gamemaker's office");
            VillageSwap? swap = rig.LastSwap;
            // Taking the office down must be exactly one building gone, with nothing come and
            // nothing moved.
            if (swap == null || swap.Gone.Count != 1 || swap.Came.Count != 0 || swap.Moved.Count != 0)
                return Say($"    the engine's swap: {rig.LastSwap?.Gone.Count} gone, {rig.LastSwap?.Came.Count} come, {rig.LastSwap?.Moved.Count} moved");

            // The lot is cleared, and neither the drafter nor his table stays.
            var features = new List<WorldFeature>();
            // The 220-block square around the village centre is taken as wide enough to hold the
            // cleared lot the office leaves; a lot outside it would read as not cleared.
            rig.Generator.Features.Collect(new RectI(rig.X - 220, rig.Z - 220, rig.X + 220, rig.Z + 220), features);
            if (!features.OfType<ClearedLotFeature>().Any(lot => lot.Area.Equals(were)))
                return Say("    the lot the Gamemaker's office left is not cleared (decisions R21)");
            if (rig.Spawner.For(rig.Site).Any(v => v.TypeId == "drafter"))
                return Say("    a drafter stands in a village whose office was taken down");
            if (TableStands())
                return Say("    the drafting table stands in the lot the office left");
            if (VillageBuildings.Count(rig.Effective, rig.Tier) != taxed - 1)
                return Say("    the tax does not count one building fewer");

            // Put back: paid, and earns nothing.
            gold = rig.Player.Coins;
            // Putting the office back adds the very spot the layout drew, so the town can return
            // to no edit at all.
            MayorResult back = rig.Office.Commit(rig.X, rig.Z, rig.Plan(l => l.Buildings.Add(rig.Spot)), rig.Revision);
            // The office put back is paid at the book's special price yet earns no reputation and
            // no reputation line, since it was never the mayor's growth.
            if (!back.Ok || back.Spent != book.SpecialPrice || back.Reputation != 0 || back.Line.Contains("REPUTATION", StringComparison.Ordinal))
                return Say($"    putting the Gamemaker's office back: {back.Outcome} '{back.Line}' {back.Spent} coin, +{back.Reputation}");
            if (rig.Player.Coins != gold - book.SpecialPrice || rig.Boards.ReputationAt(rig.X, rig.Z) != reputation)
                return Say("    the put-back was not paid for, or paid a reward");
            // A null edit means the town is back to its layout as drawn, not a town carrying a
            // change.
            if (rig.Keeper.Town(rig.X, rig.Z).Edit != null || rig.Buildings() != drawn)
                return Say("    the office put back is not the village as it was drawn");
            if (!TableStands())
                return Say("    the office put back stands without its table");

            // The villagers are cleared and the site repopulated so the drafter's return comes
            // from the spawner, not from a villager kept from before.
            rig.Villagers.Clear();
            rig.Spawner.Populate(rig.Well, rig.Villagers, null);
            return SpecialHas(rig, "drafter") || Say("    the drafter did not come back with the office");

            bool TableStands()
            {
                var near = new List<WorldFeature>();
                // Only features inside the office footprint are collected, and the table must
                // stand at the office's own ground height.
                rig.Generator.Features.Collect(were, near);
                return near.OfType<StructureFeature>().Any(f => f.Prefab.Name == "drafting_table" && f.GroundY == groundY);
            }
        }));

    /// <summary>
    /// The story town keeps its own mayor and refuses a plan for the office,
    /// and the layout script never gives an office to a layout the story pins a town to.
    /// </summary>
    private static int SpecialStory() => 0 +
        SpecialCheck("THE STORY TOWN AND THE SMITH TOWN ARE UNCHANGED (decisions R37): " +
            "a town that keeps its own mayor refuses a plan for the office at the door - the story town's " +
            "answer, taking nothing, filing nothing, telling nobody - and the Gamemaker's layout script never picks the layout the story pins its first town to, " +
            "nor the weaponsmith's, so neither town ever stands an office",
            new Func<bool>(() =>
        {
            SpecialTown? rig = SpecialRig();
            if (rig == null) return Say("    FLOOR: " + _specialProblem);
            string office = SpecialOffice;

            // If a bought office stands, the plan takes it out; otherwise it puts one in. Either
            // way the story town must refuse the plan.
            VillageEdit edit = rig.Bought != null && rig.OfficeFeature() != null
                ? rig.Plan(l => l.Buildings.RemoveAll(b => VillageEdit.SameBuilding(b, rig.Bought)))
                : rig.Plan(l => l.Buildings.Add(rig.Spot));
            // The story flag is set on the shared rig; the finally block clears it so a failing
            // check does not leave later checks in a story town.
            rig.Story = true;
            try
            {
                string snapshot = rig.Snapshot();
                MayorResult judged = rig.Office.Judge(rig.X, rig.Z, edit);
                // Commit runs even though the judge refuses, to prove the commit path refuses on
                // its own and spends nothing.
                MayorResult moved = rig.Office.Commit(rig.X, rig.Z, edit, rig.Revision);
                if (judged.Ok || judged.Outcome != MayorOutcome.StoryTown || judged.Line != "THIS TOWN KEEPS ITS OWN MAYOR")
                    return Say($"    judged in the story town: {judged.Outcome} '{judged.Line}'");
                if (moved.Ok || moved.Outcome != MayorOutcome.StoryTown || moved.Spent != 0)
                    return Say($"    committed in the story town: {moved.Outcome} '{moved.Line}' {moved.Spent} coin");
                if (rig.Snapshot() != snapshot)
                    return Say("    a refusal in the story town moved something");
                // Without a row for the office the catalogue check above proves nothing, so this
                // is a floor rather than a failure.
                if (VillageCatalogue.Offered(rig.Site, rig.Tier, rig.Effective).All(r => r.Structure != office))
                    return Say("    FLOOR: the list has no row for the office");

                MayorSiteView? view = rig.Office.ViewOf(rig.X, rig.Z);
                if (view == null || !view.StoryTown || view.IsMayor)
                    return Say("    the story town's desk is not shut");
            }
            finally { rig.Story = false; }

            // The layout script never gives an office to a layout the story pins a town to.
            IReadOnlyList<SettlementLayout> all = SettlementLayouts.All;
            SettlementLayout?[] stories = [StoryTown.StoryLayout(all), StoryTown.SmithLayout(all)];
            int named = 0;
            foreach (SettlementLayout? layout in stories)
            {
                if (layout == null) continue;
                named++;
                // A null answer means the layout is a candidate for an office, which must never
                // hold for a story-pinned layout.
                if (DrafterOffices.NotACandidate(layout, all) == null)
                    return Say($"    the layout script would give '{layout.Id}' an office - it is a layout the story pins a town to");
            }
            // Both story layouts must be found, or the loop above passed with nothing checked.
            if (named != 2) return Say($"    FLOOR: the library names {named} of the story's two layouts (StoryTown.StoryLayout, StoryTown.SmithLayout) - the layout script's guard has nothing to hold");
            Console.WriteLine($"    (the library names {named} of the story's two layouts; the script passes neither over to a mayor)");
            return true;
        }));

    /// <summary>
    /// The desk on its Market tab, as the host writes it.
    /// </summary>
    private static List<PhysicsSelfTest.Written> SpecialWritten(DeskBench bench)
    {
        bench.Frame();
        return PhysicsSelfTest.ReadBack(bench.Ui);
    }

    /// <summary>The desk on its Market tab, as one text.</summary>
    private static string SpecialText(DeskBench bench) =>
        string.Join("\n", SpecialWritten(bench).Select(w => w.Text));

    /// <summary>The value written on the desk beside
    /// <paramref name="label"/>, on the same line and to its right.</summary>
    private static string SpecialRowValue(DeskBench bench, string label)
    {
        var written = SpecialWritten(bench);
        int at = written.FindIndex(w => w.Text == label);
        if (at < 0) return "";
        PhysicsSelfTest.Written key = written[at];
        // The value is the nearest text to the right of the label, within 14 pixels vertically;
        // with no match the result is an empty string.
        return written.Where(w => w.X > key.Right && MathF.Abs(w.Y - key.Y) <= 14f)
                      .OrderBy(w => w.X).FirstOrDefault().Text ?? "";
    }

    /// <summary>
    /// The desk sells the office and takes it down behind the popup.
    /// </summary>
    private static int SpecialDesk() => 0 +
        SpecialCheck("THE DESK SELLS THE OFFICE AND TAKES IT DOWN BEHIND THE POPUP " +
            "(decisions R16, R18, R42): the SPECIAL BUILDINGS shelf lists DRAFTERS OFFICE at the book's " +
            "special price after the homes and before the stalls, a live row picks it up and the plane " +
            "takes it, the desk shows the host's cost and reward, CONFIRM sends the one building " +
            "once, the row then greys THE VILLAGE HAS ONE ALREADY, the building selected shows its " +
            "card (DRAFTERS OFFICE, SPECIAL BUILDING) with REMOVE, REMOVE asks first and changes " +
            "nothing, KEEP IT keeps it, and only REMOVE BUILDING takes it out of the plan - free, " +
            "one undoable step",
            new Func<bool>(TheDraftersOfficeOnTheDeskAndInAPlan));

    /// <summary>The special-building list and the wright's rule, pinned by what a line means,
    /// and the office housed by the drafter alone.</summary>
    private static int SpecialWiring() => 0 +
        SpecialCheck("THE LIST AND THE WRIGHT'S RULE ARE WHERE THE CHAIN READS THEM " +
            "(pinned by what a line means, comments stripped): VillageCatalogue.SpecialNames is built " +
            "from the training rules' two constants - the engineer's garage and the drafter's office - " +
            "and every other special building by its name; NeedsAWright names the garage and the vehicle stall and nothing " +
            "else; the tax's tier count drops the garage alone; the ring's refusal in SettlementSource " +
            "names the garage alone (the office is sold at every tier and planned in every ring)",
            new Func<bool>(() =>
        {
            string catalogue = CodeOf(["World", "Features", "VillageCatalogue.cs"]);
            // These are text pins on the source with comments stripped, so renaming a constant or
            // moving a name into another expression breaks them.
            if (!Pins(Between(catalogue, "SpecialNames =", ";"),
                    ("\"church\"", "the church is not a special building"), ("\"blacksmith\"", "the blacksmith is not a special building"), ("\"armorer\"", "the armorer is not a special building"),
                    ("\"carpenter\"", "the carpenter is not a special building"), ("Trainings.GarageStructure", "the engineer's garage is not named by its constant"),
                    ("Trainings.DraftersOffice", "the drafter's office is not named by its constant"))) return false;
            string wright = Between(catalogue, "public static bool NeedsAWright", ";");
            if (!Pins(wright, ("Trainings.GarageStructure", "the garage does not need a wright"), ("\"merchant_stall_vehicles\"", "the wright's stall does not need a wright"))) return false;
            if (wright.Contains("DraftersOffice", StringComparison.Ordinal))
                return Say("    NeedsAWright names the drafter's office: the office is sold at every tier (VETO?)");
            // The tax's tier count is the text between Count and the next member, Counts;
            // reordering those members changes what is read.
            string tax = Between(catalogue, "public static int Count(SettlementLayout? layout, int tier)", "public static bool Counts");
            if (!tax.Contains("Trainings.GarageStructure", StringComparison.Ordinal) || tax.Contains("DraftersOffice", StringComparison.Ordinal))
                return Say("    the tax's tier count drops something other than the garage");
            string source = CodeOf(["World", "Features", "SettlementSource.cs"]);
            if (!source.Contains("Trainings.GarageStructure", StringComparison.Ordinal))
                return Say("    FLOOR: the planner's ring rule for the garage is gone");
            // The office must never appear in SettlementSource, or a ring rule could refuse it at
            // some tier.
            return !source.Contains("DraftersOffice", StringComparison.Ordinal) || Say("    SettlementSource names the drafter's office: a ring would refuse it, and the desk sells it at every tier");
        })) + SpecialCheck("THE OFFICE IS HOUSED BY THE DRAFTER AND BY NOBODY ELSE, BY THE ONE CONSTANT: " +
            "the shipped NPC type 'drafter' names Trainings.DraftersOffice as its building, the structure " +
            "of that name is filed under 'C - trades' with no price and no role (a mayor's special " +
            "building is not a FOR SALE house and not a stall), and the training rules make him the drafting " +
            "teacher - the three agree on the string",
            new Func<bool>(() =>
        {
            NpcTypeBlueprint? drafter = NpcTypeDatabase.Shipped().FirstOrDefault(t => t.Id == "drafter");
            if (drafter == null || drafter.Building != Trainings.DraftersOffice) return Say("    the drafter does not live in Trainings.DraftersOffice");
            // Exactly one shipped type may live in the office, so the office houses one drafter
            // and nobody else.
            if (NpcTypeDatabase.Shipped().Count(t => t.Building == Trainings.DraftersOffice) != 1)
                return Say("    another type lives in the drafter's office");
            if (Trainings.TeacherOf("drafter") != Teacher.Drafter) return Say("    the drafter is not the drafting teacher");
            StructureDefinition? office = StructureLibrary.Find(Trainings.DraftersOffice);
            if (office == null) return Say("    FLOOR: the library has no 'drafters_office'");
            // A price would make the office a house for sale and a role would make it a stall; a
            // special building has neither.
            if (office.Price != 0 || !string.IsNullOrEmpty(office.Role))
                return Say($"    the office has a price ({office.Price}) or a role ('{office.Role}'): it would be a FOR SALE house or a stall to the mayor system, not a special building");
            return (office.Group ?? "").StartsWith("C", StringComparison.Ordinal) || Say($"    the office is filed under '{office.Group}', not the trades");
        }));

    /// <summary>
    /// The walls run's own harness.
    /// </summary>
    internal static int RunWalls()
    {
        int failures = 0
            + WallsLine() + WallsPlace() + WallsPlan() + WallsScreen()
            + WallsWorld() + WallsWiring() + WallsStone();

        string? shot = Environment.GetEnvironmentVariable("BW_HS_SHOT");
        // A screenshot is taken only when the variable is set and not empty.
        if (shot is { Length: > 0 }) WallsShot(shot);

        // Skipped checks count as neither passed nor failed, so the run says loudly that it was
        // partial; the counter is reset for the next section.
        if (_wallsSkipped > 0)
            Console.WriteLine($"  (BW_HS_ONLY is set: {_wallsSkipped} checks of this section were SKIPPED - a red-proof run, not a clean one)");
        _wallsSkipped = 0;
        return failures;
    }

    private static int WallsCheck(string name, Func<bool> test)
    {
        string? only = Environment.GetEnvironmentVariable("BW_HS_ONLY");
        // BW_HS_ONLY holds pipe-separated fragments; a check runs when its name contains any of
        // them, ignoring case.
        if (!string.IsNullOrEmpty(only) && !only.Split('|').Any(p => name.Contains(p, StringComparison.OrdinalIgnoreCase)))
        {
            _wallsSkipped++;
            return 0;
        }
        return Check(name, test);
    }

    // ============================ CELL LINES ============================

    private static List<(int x, int z)> WlBox(int x0, int z0, int x1, int z1)
    {
        var cells = new List<(int x, int z)>();
        // Each corner cell is added once: the full top and bottom rows come first, and the side
        // loops skip z0 and z1.
        for (int x = x0; x <= x1; x++) { cells.Add((x, z0)); cells.Add((x, z1)); }
        for (int z = z0 + 1; z < z1; z++) { cells.Add((x0, z)); cells.Add((x1, z)); }
        return cells;
    }

    private static List<(int x, int z)> WlLine((int x, int z) from, (int x, int z) to)
        => WallLine.Cells(from, to, 100000);

    private static List<CellRun> WlRuns(IEnumerable<(int x, int z)> cells)
        => WallLine.Added([], cells);

    private static HomesteadPlan WlPlan(IEnumerable<(int x, int z)> walls, params (int x, int z)[] gates)
        => new() { Walls = WlRuns(walls), WallGates = gates.Select(g => new Cell(g.x, g.z)).ToList() };

    /// <summary>
    /// A context whose pens are WALLS and whose unowned land is nobody's to pen.
    /// </summary>
    private static PlacementContext WlCtx(HomesteadRecord record,
        IReadOnlyList<Obstacle>? obstacles = null, IReadOnlyList<IWildKeepOut>? strokes = null,
        HomesteadRules? rules = null, IPlanResolver? plans = null)
        => EditCtx(record, rules: rules, obstacles: obstacles, strokes: strokes, plans: plans);

    /// <summary>The whole-line verdict on the walls alone.</summary>
    private static PlacementFailure WlJudge(PlacementContext context, HomesteadPlan plan)
        => HomesteadPlacement.CheckWalls(HomesteadPlacement.IndexOf(context, plan), plan);

    /// <summary>The whole verdict on the plan.</summary>
    private static PlacementFailure WlValidate(PlacementContext context, HomesteadPlan plan)
        => HomesteadPlacement.Validate(context, plan);

    /// <summary>The set from cells.</summary>
    private static RunSet WlSet(IEnumerable<(int x, int z)> cells) => RunSet.FromCells(cells);

    /// <summary>Two drawings name the same cells, in any grouping.</summary>
    private static bool WlSame(IEnumerable<(int x, int z)> a, IEnumerable<(int x, int z)> b)
        => new HashSet<(int x, int z)>(a).SetEquals(b);

    // ============================ WORLD OUTPUT ============================

    /// <summary>Stamps a feature into a sparse chunk map (a missing chunk is all air).</summary>
    private static Dictionary<(int, int, int), Chunk> WlStamp(WorldFeature feature, RectI area,
        int lowY, int highY)
    {
        var chunks = new Dictionary<(int, int, int), Chunk>();
        // FloorDiv maps negative coordinates to the chunk below; plain division would round them
        // toward zero.
        for (int cy = VoxelWorld.FloorDiv(lowY, 32); cy <= VoxelWorld.FloorDiv(highY, 32); cy++)
        for (int cz = VoxelWorld.FloorDiv(area.MinZ, 32); cz <= VoxelWorld.FloorDiv(area.MaxZ, 32); cz++)
        for (int cx = VoxelWorld.FloorDiv(area.MinX, 32); cx <= VoxelWorld.FloorDiv(area.MaxX, 32); cx++)
        {
            var chunk = new Chunk(new ChunkPos(cx, cy, cz));
            // The chunk is filled with air before stamping so only the feature's own blocks
            // appear.
            Array.Fill(chunk.Raw, BlockType.Air);
            feature.Stamp(chunk);
            chunks[(cx, cy, cz)] = chunk;
        }
        return chunks;
    }

    private static BlockType WlAt(Dictionary<(int, int, int), Chunk> chunks, int wx, int wy, int wz)
    {
        var key = (VoxelWorld.FloorDiv(wx, 32), VoxelWorld.FloorDiv(wy, 32), VoxelWorld.FloorDiv(wz, 32));
        if (!chunks.TryGetValue(key, out Chunk? chunk)) return BlockType.Air;
        // Local coordinates come from subtracting the chunk's origin, so they stay within 0 to 31.
        return chunk.Raw[Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)];
    }

    /// <summary>The cells that carry any block in the band.</summary>
    private static HashSet<(int x, int z)> WlStoneColumns(Dictionary<(int, int, int), Chunk> chunks,
        RectI area, int lowY, int highY)
    {
        var columns = new HashSet<(int x, int z)>();
        for (int z = area.MinZ; z <= area.MaxZ; z++)
        for (int x = area.MinX; x <= area.MaxX; x++)
        for (int y = lowY; y <= highY; y++)
            if (WlAt(chunks, x, y, z) != BlockType.Air) { columns.Add((x, z)); break; }
        return columns;
    }

    /// <summary>Stamps every feature into one sparse chunk map over the area (a missing chunk is all air).</summary>
    private static Dictionary<(int, int, int), Chunk> WlStampAll(IReadOnlyList<WorldFeature> features, RectI area,
        int lowY, int highY)
    {
        var chunks = new Dictionary<(int, int, int), Chunk>();
        for (int cy = VoxelWorld.FloorDiv(lowY, 32); cy <= VoxelWorld.FloorDiv(highY, 32); cy++)
        for (int cz = VoxelWorld.FloorDiv(area.MinZ, 32); cz <= VoxelWorld.FloorDiv(area.MaxZ, 32); cz++)
        for (int cx = VoxelWorld.FloorDiv(area.MinX, 32); cx <= VoxelWorld.FloorDiv(area.MaxX, 32); cx++)
        {
            var chunk = new Chunk(new ChunkPos(cx, cy, cz));
            Array.Fill(chunk.Raw, BlockType.Air);
            foreach (var feature in features) feature.Stamp(chunk);
            chunks[(cx, cy, cz)] = chunk;
        }
        return chunks;
    }

    /// <summary>The planner's wall feature for one piece, standing on flat ground at <paramref name="groundY"/>, in the
    /// plains' stone; <paramref name="water"/> is the sampler it asks about water, if any.</summary>
    private static VillageWallFeature WlFeatureOf(WallPiece piece, int groundY, ITerrainSampler? water)
        => new(piece.CentreX, piece.CentreZ, (_, _) => groundY, BuildStyle.ForBiome(Biome.Plains),
            piece.Cells, piece.Gates, false, water, false);

    /// <summary>The fixture land whose walls stand in stone: the edit's own record.</summary>
    private static HomesteadRecord WlStoneHome() => EditRec();

    /// <summary>The pieces WallLine makes of these wall cells and gates on the home's land, under the claim book.</summary>
    private static IReadOnlyList<WallPiece> WlPiecesOf(HomesteadRecord home, IEnumerable<(int, int)> cells,
        IEnumerable<(int, int)> gates)
        => WallLine.Pieces(home, new HomesteadPlan
        {
            Walls = WlRuns(cells.Select(c => (c.Item1, c.Item2))),
            WallGates = gates.Select(g => new Cell(g.Item1, g.Item2)).ToList(),
        }, ClaimBook);

    // ---- the walls on the edit's screen: a room with the wall tools, and what it draws ----------------

    /// <summary>An edit room on a fresh rig with <paramref name="tool"/> armed: the bag holds exactly
    /// <paramref name="stone"/> stone, the purse owes <paramref name="owed"/>, the book is <paramref name="book"/> when given,
    /// the wild strokes are <paramref name="strokes"/>'s, and one frame is drawn.</summary>
    private static EditRoom WlRoom(EditTool tool, int stone = 0, int owed = 0, HomesteadRules? book = null,
        Func<HomesteadRecord, IReadOnlyList<IWildKeepOut>>? strokes = null)
    {
        EditRig rig = NewEditRig();
        if (book != null) rig.Host.Rules = book;
        int held = rig.Host.Player.MaterialCount(ForgeMaterial.Stone);
        if (stone > held) rig.Host.Player.GiveMaterial(ForgeMaterial.Stone, stone - held);
        if (rig.Host.Player.MaterialCount(ForgeMaterial.Stone) != stone)
            throw new InvalidOperationException($"the wall room's bag holds {rig.Host.Player.MaterialCount(ForgeMaterial.Stone)} stone, not {stone}");
        rig.Host.SetOwed(new HomesteadOwed { Stone = owed });
        EditRoom room = OpenEditRoom(4, 0, strokes, rig);
        room.Screen.SetToolForChecks(tool);
        room.Frame();
        return room;
    }

    /// <summary>The property desk's place on the rig's land, founder-relative.</summary>
    private static (int X, int Y) WlDesk(EditRig rig) => (rig.Record.Desk.X, rig.Record.Desk.Z);

    /// <summary>Whether the pointer, moved over each founder-relative cell, reads that very cell.</summary>
    private static bool WlReaches(EditRoom room, params (int, int)[] cells)
    {
        foreach (var cell in cells)
        {
            room.Hover(cell);
            if (room.Screen.HoverForChecks != room.World(cell))
                return false;
        }
        return true;
    }

    /// <summary>Every cell the working plan's walls hold, founder-relative.</summary>
    private static List<(int X, int Y)> WlWorkCells(EditRoom room) =>
        WallLine.CellsOf(RunSet.FromRuns(room.Screen.WorkForChecks.Walls, 0, 0)).Select(c => (c.X, c.Z)).ToList();

    /// <summary>A right-click over a founder-relative cell, and one frame after it.</summary>
    private static void WlRight(EditRoom room, (int, int) cell)
    {
        (int wx, int wz) = room.World(cell);
        Vector2 at = room.At(wx, wz);
        room.Screen.OnPointerMove(at);
        room.Screen.OnPointerRightDown(at);
        room.Frame();
    }

    /// <summary>The faces of the last frame washed red: red well above green and blue.</summary>
    private static int WlReds(EditRoom room) =>
        room.Ui.QueuedForChecks().Count(q => q.Colour.X > q.Colour.Y + 0.3f && q.Colour.X > q.Colour.Z + 0.3f);

    /// <summary>The faces of the last frame drawn in <paramref name="ink"/> (each channel within a hundredth).</summary>
    private static int WlInk(EditRoom room, Vector3 ink) =>
        room.Ui.QueuedForChecks().Count(q => MathF.Abs(q.Colour.X - ink.X) < 0.01f
            && MathF.Abs(q.Colour.Y - ink.Y) < 0.01f && MathF.Abs(q.Colour.Z - ink.Z) < 0.01f);

    /// <summary>The walls on the plan of the edit: a line drawn between two anchors and what it costs, a closed
    /// ring and its gate, and the gates' own rules.</summary>
    private static int WallsPlan() => 0
        + WallsCheck("A WALL LINE IS PRICED UNDER THE POINTER AND PAID ONLY AT DONE: a line between two anchors shows " +
                     "its stone as it is drawn, the bill rises by exactly that, the purse's stone is spent before the " +
                     "bag's, a line the bag cannot buy is refused at DONE and costs nothing, and a right-click lifts the " +
                     "line whole and DONE pays its cells back",
            WallLineDrawsAndPays)
        + WallsCheck("A CLOSED RING OF WALL NEEDS A GATE: the ring is washed red and refused at DONE until it carries a " +
                     "gate; with one it is admitted and paid for",
            ClosedWallNeedsGate)
        + WallsCheck("A GATE SNAPS TO ITS WALL AND KEEPS THE BOOK'S RULES: a gate snaps to a wall up to nine rows off, " +
                     "keeps its distance from other gates, respects the claim's gate cap, is lifted by a right-click " +
                     "near it, goes with the wall under it, and a gate off every wall is refused at DONE",
            GateSnapsToWall);

    /// <summary>A picture of the wall tools at work, written to <paramref name="path"/>: a line drawn west of the desk
    /// and a second one in hand under the pointer. It never adds to the failures.</summary>
    private static void WallsShot(string path)
    {
        EditRoom room = WlRoom(EditTool.Wall, 500);
        (int X, int Y) desk = WlDesk(room.Rig);
        room.ClickRel((desk.X - 40, desk.Y + 30));
        room.ClickRel((desk.X - 10, desk.Y + 30));
        (int wx, int wz) = room.World((desk.X - 40, desk.Y - 20));
        Vector2 pointer = room.At(wx, wz);
        room.Screen.OnPointerMove(pointer);
        room.Frame(pointer);
        Belnozo.Rendering.UiShot.Write(room.Ui, 1920, 1080, path);
        Console.WriteLine($"    (BW_HS_SHOT: wrote {path}: {WlWorkCells(room).Count} wall cells, {room.Ui.QuadsQueued} quads queued)");
    }
}
