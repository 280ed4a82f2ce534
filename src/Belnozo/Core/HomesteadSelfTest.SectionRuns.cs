using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using System.Numerics;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>The homestead contract's run: the lattice geometry, the keeper, the records, the rules
    /// and the wire, each section's failures summed.</summary>
    internal static int RunContract() => 0
        + ContractGeometry()
        + ContractKeeper()
        + ContractRecords()
        + ContractRules()
        + ContractWire();

    /// <summary>The land deed's run: the item, the deed in the hand and the surfaces it is sold at.</summary>
    internal static int RunDeed() => 0
        + DeedTheItem()
        + DeedInTheHand()
        + DeedItsSurfaces();

    /// <summary>The online homestead content's run: the mirror, the lay, the screen, the wire and the
    /// client's wiring.</summary>
    internal static int RunOnlineContent() => 0
        + ContentMirror()
        + ContentLay()
        + ContentScreen()
        + ContentWire()
        + ContentWiring();

    /// <summary>The walls on the editor's screen: the rail's tools and what drawing them costs.</summary>
    private static int WallsScreen() =>
        WallsCheck("THE WALLS ARE DRAWN WITHIN THE BUDGET (HR15): the wall tools are on the rail, a ring clicked " +
                   "round its corners, the pen as a post, a clearing's wash, a set-aside wall in amber, one long " +
                   "zigzag and a hundred and twenty separate walls each draw within the renderer's cap",
                   WallsDrawWithinBudget);

    /// <summary>The walls' stone against their footprints.</summary>
    private static int WallsStone() =>
        WallsCheck("A WALL'S STONE IS ITS FOOTPRINT: every wall of a fixed set and of forty seeded scribbles " +
                   "stands its stone on exactly its footprint, leaves open only what an archway cuts, and has " +
                   "gatehouses of the right size centred on their cells",
                   WallFootprintsMatchTheirStone);

    /// <summary>The drafting table's shelf: what is kept is kept in its own file and read back, a
    /// plan saved over another takes its place, and a delete takes it off.</summary>
    private static int TableShelf()
    {
        return 0 + Check("THE SHELF KEEPS THE PLAYER'S PLANS: a plan saved is kept in its own file and a shelf opened afresh on the folder reads it back under its name; one saved in its place replaces it, the count unchanged; a delete takes it off the shelf and out of the folder", () => WithShelf(folder =>
        {
            var shelf = new PlanShelf(folder);
            SavedPlan kept = shelf.Save(TableCottage(8), "Cottage", null, out string why);
            if (kept is null) return Say($"    the cottage was not kept: {why}");
            var reopened = new PlanShelf(folder);
            reopened.Load();
            if (reopened.All.Count != 1 || reopened.Find(kept.Id)?.Name != kept.Name)
                return Say($"    a shelf opened afresh holds {reopened.All.Count} plans, not the cottage");
            SavedPlan longer = shelf.Save(TableCottage(10), "Longer", kept.Id, out why);
            if (longer is null || shelf.All.Count != 1)
                return Say($"    a plan saved in the cottage's place: {why}, {shelf.All.Count} kept");
            if (!shelf.Delete(longer.Id) || shelf.All.Count != 0)
                return Say("    the delete left the plan on the shelf");
            reopened.Load();
            return reopened.All.Count == 0 || Say($"    the folder still holds {reopened.All.Count} plans after the delete");
        }));
    }

    /// <summary>The land office's claim door: a deed founds a homestead on a dry square and is spent
    /// once; the gates, the reach and an empty bag refuse and spend nothing.</summary>
    private static int ClaimOffice()
    {
        TerrainGenerator world = EngineWorld();
        return 0
            + ClaimCheck("A CLAIM WITH A DEED FOUNDS THE HOMESTEAD AND SPENDS ONE DEED (HR69): on a dry square the office files a record of one square at revision 1, with its desk, the owner's land is that homestead, and exactly one deed of the three leaves the bag", () =>
            {
                SquareKey[] dry = DrySquares(world);
                if (dry.Length == 0) return Say("    FLOOR: the fixture world has no dry square");
                var host = new ClaimHost(world);
                HomesteadOffice.ClaimResult claim = ClaimIn(host, dry[0]);
                if (!claim.Ok || !claim.Founded || claim.Record is not { } record)
                    return Say($"    the claim: '{claim.Line}'");
                if (record.Revision != 1 || record.Squares.Count != 1 || host.Keeper.Get(record.Id) is null)
                    return Say($"    the record filed: revision {record.Revision}, {record.Squares.Count} squares, kept {host.Keeper.Get(record.Id) is not null}");
                return HomesteadOffice.DeedsHeld(host.Player) == 2 || Say($"    {HomesteadOffice.DeedsHeld(host.Player)} deeds left of three");
            })
            + ClaimCheck("A CLAIM THE OFFICE REFUSES SPENDS NOTHING AND FILES NOTHING: with no deed it says a mayor sells them, too far from the square it says to stand nearer, in a fight it says NOT NOW", () =>
            {
                SquareKey[] dry = DrySquares(world);
                if (dry.Length == 0) return Say("    FLOOR: the fixture world has no dry square");
                var bare = new ClaimHost(world, deeds: 0);
                HomesteadOffice.ClaimResult none = ClaimIn(bare, dry[0]);
                if (none.Ok || none.Line != HomesteadOffice.NoDeedWords || bare.Keeper.Of(bare.Account).Count != 0)
                    return Say($"    with no deed: '{none.Line}'");
                var far = new ClaimHost(world);
                far.StandIn(dry[0]);
                far.Feet += new Vector3((float)far.Rules.ClaimReach + 50f, 0f, 0f);
                HomesteadOffice.ClaimResult away = HomesteadOffice.Claim(far, ClaimScene(far), dry[0]);
                if (away.Ok || away.Line != "STAND NEARER THE SQUARE TO CLAIM IT" || HomesteadOffice.DeedsHeld(far.Player) != 3)
                    return Say($"    too far off: '{away.Line}', {HomesteadOffice.DeedsHeld(far.Player)} deeds left");
                var fighting = new ClaimHost(world);
                fighting.Player.FightProbe = () => true;
                HomesteadOffice.ClaimResult fight = ClaimIn(fighting, dry[0]);
                return !fight.Ok && fight.Line == HomesteadOffice.FightWords && HomesteadOffice.DeedsHeld(fighting.Player) == 3
                    && fighting.Keeper.Of(fighting.Account).Count == 0
                    || Say($"    in a fight: '{fight.Line}', {HomesteadOffice.DeedsHeld(fighting.Player)} deeds left");
            });
    }

    /// <summary>The office's balloon doors: a hire spends the book's price once and files the
    /// station, a second hire and a purse short of it are refused for nothing, and a station moved
    /// to where it stands, or against a stale revision, changes nothing.</summary>
    private static int BalloonOffice() =>
        BalloonCheck("THE OFFICE HIRES A BALLOONIST ONCE, FOR THE BOOK'S PRICE (HR57): a purse a coin short is refused and spends nothing; the hire takes exactly BalloonHire, files the station with the revision counted; a second hire is refused for nothing; the station moved to where it stands changes nothing, and a move against the revision before is refused as stale", () => WithParityAssets(() =>
        {
            var rig = NewEditRig(0, 0);
            var host = rig.Host;
            int cost = host.Rules.BalloonHire;
            PurseOf(host, cost - 1);
            int revision = rig.Record.Revision;
            var poor = HomesteadOffice.Hire(host, rig.Id);
            if (poor.Ok || host.Player.Coins != cost - 1 || rig.Record.Station is not null || rig.Record.Revision != revision)
                return Say($"    a coin short: '{poor.Line}', {host.Player.Coins} coins left");
            PurseOf(host, cost + 11);
            var hired = HomesteadOffice.Hire(host, rig.Id);
            if (!hired.Ok || host.Player.Coins != 11 || rig.Record.Station is not { } station || rig.Record.Revision != revision + 1)
                return Say($"    the hire: '{hired.Line}', {host.Player.Coins} coins left of {cost + 11}");
            var again = HomesteadOffice.Hire(host, rig.Id);
            if (again.Ok || host.Player.Coins != 11)
                return Say($"    a second hire: '{again.Line}', {host.Player.Coins} coins left");
            var same = HomesteadOffice.MoveStation(host, rig.Id, rig.Record.Revision, station);
            if (!same.Ok || same.Line != HomesteadOffice.NothingChangedWords || rig.Record.Revision != revision + 1)
                return Say($"    the station moved to where it stands: '{same.Line}'");
            var stale = HomesteadOffice.MoveStation(host, rig.Id, revision, new BalloonStation { X = station.X + 1, Z = station.Z });
            return !stale.Ok && stale.Line == HomesteadOffice.StaleWords && rig.Record.Station?.X == station.X
                || Say($"    a move against the revision before: '{stale.Line}'");
        }));

    /// <summary>A fresh keeper over a field of dirt, under a book whose cap is <paramref name="cap"/>:
    /// of <paramref name="tries"/> seeds, each on its own cell, exactly as many as the cap go in.</summary>
    private static bool PlotsSowsToCap(ItemDatabase store, int cap, int tries) =>
        PlotsWithBook(rules => rules with { MaxSownCrops = cap }, () =>
        {
            FarmKeeper keep = new(new PlotsDirtFloor(10), planner: null, items: store);
            keep.UsePlots([new FarmPlotFeature(RunSet.FromRuns(PlotsBox(0, 0, 20, 20), 0, 0))], Vector3.Zero);
            Player farmer = new() { Position = new Vector3(1.5f, 11f, 1.5f) };
            int sown = 0;
            for (int i = 0; i < tries; i++)
                if (keep.Plant(farmer, CropKind.Corn, i % 20, 10, i / 20)) sown++;
            return sown == Math.Min(cap, tries) && keep.Count == sown
                || Say($"    under a cap of {cap}, {sown} of {tries} seeds went in");
        });

    /// <summary>A homestead as the ledger holds it: its id, owner, owner's name, founding corner and
    /// squares, in steps of a square from that corner.</summary>
    private static HomesteadRecord Held(string id, long owner, string ownerName, int founderX, int founderZ, params (int I, int J)[] squares) => new()
    {
        Id = id,
        Owner = owner,
        OwnerName = ownerName,
        Name = ownerName,
        FounderX = founderX,
        FounderZ = founderZ,
        Squares = squares.Select(s => new Lattice((short)s.I, (short)s.J)).ToList(),
        Revision = 1,
    };

    /// <summary>A ledger of the wild book holding exactly these homesteads.</summary>
    private static ClaimLedger LedgerOf(params HomesteadRecord[] held)
    {
        var ledger = new ClaimLedger(WildBook);
        ledger.Replace(held);
        return ledger;
    }

    /// <summary>The ledger's verdict on the square whose corner is (x, z), for an owner in a mode,
    /// under the wild book or the one given.</summary>
    private static LedgerVerdict Judge(ClaimLedger ledger, int x, int z, long owner, ClaimMode mode, HomesteadRules? book = null) =>
        ledger.Judge(new SquareKey(x, z), owner, mode, book ?? WildBook);

    /// <summary>A verdict in one line, for a failure's report.</summary>
    private static string Say(LedgerVerdict? verdict) =>
        verdict is null ? "(no verdict)"
        : verdict.Ok ? $"{verdict.Kind} of '{verdict.Homestead}'"
        : $"{verdict.Refusal} '{verdict.Reason}'";

    /// <summary>The chunk columns holding a world column whose ground reads differently in the two
    /// readings, or that only one of them read.</summary>
    private static HashSet<(int X, int Z)> RoadsDiffer(Dictionary<(int X, int Z), RoadsColumn> before, Dictionary<(int X, int Z), RoadsColumn> after)
    {
        var changed = new HashSet<(int X, int Z)>();
        foreach (var column in before.Keys.Union(after.Keys))
        {
            bool had = before.TryGetValue(column, out var was), has = after.TryGetValue(column, out var now);
            if (had != has || was != now)
                changed.Add((VoxelWorld.FloorDiv(column.X, 32), VoxelWorld.FloorDiv(column.Z, 32)));
        }
        return changed;
    }

    /// <summary>The road at x = -6000 keeps a square 75 off its pavement: a square 78 from its
    /// centreline stands, 77 is refused and named by its gap; the two polylines are two roads.</summary>
    private static bool RoadsKeptOff(WildScene scene, List<IWildKeepOut> keepOuts)
    {
        int roads = keepOuts.Count(k => k.Kind == OffenderKind.Road);
        if (roads != 2) return Say($"    {roads} roads in the scene, not the two polylines");
        WildVerdict clear = scene.Check(new SquareKey(-6000 + 78, -6500));
        if (!clear.Ok) return Say($"    a square 78 from the road's centreline: '{clear.Reason}'");
        WildVerdict near = scene.Check(new SquareKey(-6000 + 77, -6500));
        return !near.Ok && near.Nearest?.Kind == OffenderKind.Road && near.Reason == "TOO NEAR A ROAD - 74 BLOCKS, NEEDS 75"
            || Say($"    a square 77 from the road's centreline: '{near.Reason}'");
    }

    /// <summary>A homestead of one square founded at (x, z), with each road painted on it as a stroke
    /// from (X0, Z0) to (X1, Z1) of its width, in the square's own columns; each road counts a
    /// revision.</summary>
    private static HomesteadRecord Rec(int founderX, int founderZ, params (int X0, int Z0, int X1, int Z1, int Width)[] roads)
    {
        var record = EditRec();
        record.FounderX = founderX;
        record.FounderZ = founderZ;
        foreach (var (x0, z0, x1, z1, width) in roads)
            record.Plan.Roads = HomesteadRoads.Painted(record.Plan.Roads, HomesteadRoads.Stroke((x0, z0), (x1, z1), width));
        record.Revision = 1 + roads.Length;
        return record;
    }

    /// <summary>The same homestead with the square east of its first added, the revision counted.</summary>
    private static HomesteadRecord WithSecondSquare(HomesteadRecord record)
    {
        var added = record.Copy();
        if (!added.Squares.Contains(new Lattice(1, 0))) added.Squares.Add(new Lattice(1, 0));
        added.Revision = record.Revision + 1;
        return added;
    }

    /// <summary>The field's own rule, cell by cell and box by box, on one square of standable ground.</summary>
    private static int PlotsRules() =>
        PlotsCheck("A FIELD IS TILLED ONLY ON THE OWNER'S OPEN GROUND (HR37): a cell of open land may be tilled; one a column off the land is IT MUST STAND ON YOUR LAND and the desk's cell THE PROPERTY DESK STANDS THERE; a five by five box of open land tills as five runs of five with nothing refused, and a box over the west edge tills only its columns on the land and counts the rest off it", () =>
        {
            var record = EditRec();
            var index = HomesteadPlacement.IndexOf(EditCtx(record, standable: (_, _) => true), new HomesteadPlan());
            int fx = record.FounderX, fz = record.FounderZ;
            if (HomesteadPlacement.PlotCellWhy(index, fx + 60, fz + 60) is { } open)
                return Say($"    a cell of open land: '{open}'");
            if (HomesteadPlacement.PlotCellWhy(index, fx - 1, fz + 60) != HomesteadPlacement.OffTheLandWords)
                return Say($"    a cell a column off the land: '{HomesteadPlacement.PlotCellWhy(index, fx - 1, fz + 60)}'");
            if (HomesteadPlacement.PlotCellWhy(index, fx + record.Desk.X, fz + record.Desk.Z) != HomesteadPlacement.DeskWords)
                return Say($"    the desk's cell: '{HomesteadPlacement.PlotCellWhy(index, fx + record.Desk.X, fz + record.Desk.Z)}'");
            var box = HomesteadPlacement.TillableIn(index, new RectI(fx + 50, fz + 50, fx + 54, fz + 54));
            if (box is null || box.Tilled != 25 || box.Runs.Count != 5 || box.Bare != 0)
                return Say($"    a five by five of open land: {box?.Tilled} tilled in {box?.Runs.Count} runs, {box?.Bare} bare");
            var edge = HomesteadPlacement.TillableIn(index, new RectI(fx - 3, fz + 50, fx + 4, fz + 50));
            return edge is { Tilled: 5, OffTheLand: 3 }
                || Say($"    a row over the west edge: {edge?.Tilled} tilled, {edge?.OffTheLand} off the land");
        });

    /// <summary>Each bridge keeps a square 75 off its deck's edge: the short one's deck is 3 from its
    /// line, the cable one's 5, as the planner's own BridgeFeature says.</summary>
    private static bool BridgesKeptOff(WildScene scene, BridgeFeature shortBridge, BridgeFeature longBridge)
    {
        if (shortBridge.IsCable || shortBridge.HalfWidth != 3 || !longBridge.IsCable || longBridge.HalfWidth != 5)
            return Say($"    the planner calls the short bridge {(shortBridge.IsCable ? "cable" : "short")} ({shortBridge.HalfWidth}) and the long one {(longBridge.IsCable ? "cable" : "short")} ({longBridge.HalfWidth})");
        foreach (var bridge in new[] { shortBridge, longBridge })
        {
            int line = (int)bridge.Span.A.X, clear = line + bridge.HalfWidth + 75;
            WildVerdict off = scene.Check(new SquareKey(clear, -100));
            if (!off.Ok) return Say($"    a square 75 off the deck at x = {line}: '{off.Reason}'");
            WildVerdict near = scene.Check(new SquareKey(clear - 1, -100));
            if (near.Ok || near.Nearest?.Kind != OffenderKind.Bridge || near.Nearest.Gap != 74)
                return Say($"    a square 74 off the deck at x = {line}: '{near.Reason}'");
        }
        return true;
    }

    /// <summary>The road the planner lays for a homestead's painted roads; null where it has none.</summary>
    private static PoiRoadFeature? RoadOf(HomesteadRecord record, TerrainGenerator generator) =>
        HomesteadPlanner.Plan(record, generator, ShippedPlans.Instance).OfType<PoiRoadFeature>().FirstOrDefault();

    /// <summary>What the road makes of one column of level grass at height 100: the same ground
    /// under two roads shows where they shape it differently.</summary>
    private static ColumnShape ShapeAt(PoiRoadFeature? road, int x, int z)
    {
        var shape = new ColumnShape { Height = 100, Surface = BlockType.GrassPlains, Mantle = BlockType.Dirt, Filler = BlockType.Stone };
        road?.ShapeColumn(x, z, ref shape);
        return shape;
    }

    /// <summary>However the planner cut them, the fixture's things are one keep-out each: two roads
    /// of three pieces, one tunnel of two, one dungeon mouth (the copy has none), and nothing at the
    /// board a homestead laid.</summary>
    private static bool EachThingIsOneKeepOut(List<IWildKeepOut> keepOuts)
    {
        int roads = keepOuts.Count(k => k.Kind == OffenderKind.Road);
        int tunnels = keepOuts.Count(k => k.Kind == OffenderKind.Tunnel);
        int mouths = keepOuts.Count(k => k.Kind == OffenderKind.Dungeon);
        if (roads != 2 || tunnels != 1 || mouths != 1)
            return Say($"    {roads} roads, {tunnels} tunnels, {mouths} dungeon mouths - want 2, 1 and 1");
        // The homestead's board stands at (7000, 0), far from everything else of the fixture.
        return !keepOuts.Any(k => k.Shape.Bounds is var b && b.MinX <= 7000 && 7000 <= b.MaxX && b.MinZ <= 0 && 0 <= b.MaxZ)
            || Say("    the board a homestead laid is a keep-out of the wild, not the ledger's");
    }

    /// <summary>The bore keeps a square 75 off its portal's headwall, 6 from its line: a square 81
    /// from the line stands, 80 is refused by the tunnel with a gap of 74.</summary>
    private static bool TunnelsKeptOff(WildScene scene, List<IWildKeepOut> keepOuts)
    {
        if (keepOuts.Count(k => k.Kind == OffenderKind.Tunnel) != 1) return Say("    the bore is not one keep-out");
        WildVerdict off = scene.Check(new SquareKey(-4000 + 6 + 75, -100));
        if (!off.Ok) return Say($"    a square 75 off the headwall: '{off.Reason}'");
        WildVerdict near = scene.Check(new SquareKey(-4000 + 6 + 74, -100));
        return !near.Ok && near.Nearest?.Kind == OffenderKind.Tunnel && near.Nearest.Gap == 74
            || Say($"    a square 74 off the headwall: '{near.Reason}'");
    }
}
