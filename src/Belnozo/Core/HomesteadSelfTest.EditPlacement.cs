using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Lattice = Belnozo.World.Homesteads.Lattice;

namespace Belnozo.Core;

// The homestead placement surface, guarded as the rule is kept (HR37): a prop's footprint comes
// from its drawing and its turn; a prop stands wholly on the land and on dry ground, clear of the
// property desk, a building, the wall, a road, a grave and a machine, within the caps; only the
// kinds that may be props are; the first failure is named by kind and by index; the other
// pieces' hooks are declared and asked after the props (section 4).
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Each EditCheck yields an int and the checks are summed, so every check runs even after an
    /// earlier one fails; a check passes by returning true, and Say is used after || so that a
    /// failed condition yields the message and the check's false together.
    /// </summary>
    static int EditPlacement() =>
        // The footprint comes from the drawing and the turn: a chair is one column, a lamp post one,
        // a table three by three, a bench three by one - and turned a quarter the bench is one by
        // three; a drawing with no cells is the cell it stands on.
        EditCheck("THE FOOTPRINT OF A PROP COMES FROM ITS DRAWING AND ITS TURN (HR37): a four-cell chair is one column, a lamp post one, a table three by three (two voxels across on a cell's middle), a bench three by one - and turned a quarter the bench is one by three; a piece with no cells is the cell it is set on",
            () =>
            {
                // A chair with no span is its own cell, so the expected rectangle is the single
                // cell (50, 60) repeated as both corners; the rectangle is inclusive at both ends.
                if (PropFootprint("pp_chair", 0, 50, 60) != new RectI(50, 60, 50, 60)) return Say($"    chair {PropFootprint("pp_chair", 0, 50, 60)}");
                if (PropFootprint("pp_lamp", 0, 50, 60) != new RectI(50, 60, 50, 60)) return Say($"    lamp {PropFootprint("pp_lamp", 0, 50, 60)}");
                // A table reaches one cell each way from its middle: 50 plus or minus 1 and 60
                // plus or minus 1 give (49, 59) to (51, 61), three by three.
                if (PropFootprint("pp_table", 0, 50, 60) != new RectI(49, 59, 51, 61)) return Say($"    table {PropFootprint("pp_table", 0, 50, 60)}");
                // Unturned, the bench spans x only: 49 to 51 on row 60. One quarter turn swaps the
                // axes so it spans z 59 to 61 on column 50.
                if (PropFootprint("pp_bench", 0, 50, 60) != new RectI(49, 60, 51, 60)) return Say($"    bench {PropFootprint("pp_bench", 0, 50, 60)}");
                if (PropFootprint("pp_bench", 1, 50, 60) != new RectI(50, 59, 50, 61)) return Say($"    bench turned a quarter {PropFootprint("pp_bench", 1, 50, 60)}");
                // The half turn must match the unturned bench and the three-quarter turn must
                // match the quarter turn, because a footprint symmetric about its middle only
                // swaps axes with odd turns.
                if (PropFootprint("pp_bench", 2, 50, 60) != new RectI(49, 60, 51, 60) || PropFootprint("pp_bench", 3, 50, 60) != new RectI(50, 59, 50, 61)) return Say("    the half and the three-quarter turns are not the bench's own");
                // The fallback for a drawing with no cells is the standing cell itself, here (7,
                // 9), so an empty piece still has a footprint one cell wide.
                return HomesteadPlacement.PropFootprint(new AssetBlueprint { Id = "none" }, 0, 7, 9) == new RectI(7, 9, 7, 9)
                    || Say("    a drawing with no cells is not the cell it stands on");
            })

        // A prop stands WHOLLY on the land (HR37): a bench one column inside the west edge may
        // stand - one column over, refused IT MUST STAND ON YOUR LAND, and the same at the east, the
        // north and the south edges, by its footprint and not its middle; across the seam of two
        // squares of one homestead the footprint stands; across a gap between two squares it is not;
        // and a bench turned a quarter is judged by its own footprint.
        + EditCheck("A PROP STANDS WHOLLY ON THE LAND (HR37): a bench one column inside the west edge may stand, one column over it is refused IT MUST STAND ON YOUR LAND - the same at the east, the north and the south edges, by its footprint and not its middle; across the seam of two squares of one homestead it stands; across a gap between two squares it is refused",
            () =>
            {
                // One square of land spans columns 0 to 199 on each axis, so a bench reaching one
                // column either side of its middle fits with its middle anywhere from 1 to 198.
                var one = EditCtx(EditRec());
                // These are the last middles that still keep the whole footprint inside: x 1 and
                // 198 along x, and z 0 and 199 along z, because an unturned bench has no span in
                // z.
                if (BenchPropWords(one, 1, 50, 0) is not null || BenchPropWords(one, 198, 50, 0) is not null || BenchPropWords(one, 50, 0, 0) is not null || BenchPropWords(one, 50, 199, 0) is not null)
                    return Say("    a bench just inside an edge was refused");
                // A middle at 0 puts the west end at column -1. The refusal comes from the
                // footprint, since the middle itself is on the land.
                if (BenchPropWords(one, 0, 50, 0) != "IT MUST STAND ON YOUR LAND") return Say($"    a bench a column over the west edge: '{BenchPropWords(one, 0, 50, 0)}'");
                if (BenchPropWords(one, 199, 50, 0) != "IT MUST STAND ON YOUR LAND") return Say($"    a bench a column over the east edge: '{BenchPropWords(one, 199, 50, 0)}'");
                // An unturned bench is one cell deep in z, so the north and south test cells are
                // the first cells off the land, -1 and 200.
                if (BenchPropWords(one, 50, -1, 0) != "IT MUST STAND ON YOUR LAND" || BenchPropWords(one, 50, 200, 0) != "IT MUST STAND ON YOUR LAND") return Say("    a bench off the north or south edge was not refused");
                // Turned a quarter, the span moves to z: a middle at z 0 reaches -1 and is
                // refused, z 1 fits, and x 0 now fits because the bench has no span in x.
                if (BenchPropWords(one, 50, 0, 1) != "IT MUST STAND ON YOUR LAND" || BenchPropWords(one, 50, 1, 1) is not null || BenchPropWords(one, 0, 50, 1) is not null)
                    return Say("    a bench turned a quarter does not stand on the land by its own footprint");
                // Two squares of one homestead make up one piece of land - the bench may cross the seam.
                var joined = EditCtx(EditRec(new Lattice(0, 0), new Lattice(1, 0)));
                // With squares (0, 0) and (1, 0) the land runs unbroken from x 0 to 399, so a
                // bench covering 198 to 200 stands on the two squares together.
                if (BenchPropWords(joined, 199, 50, 0) is not null) return Say($"    a bench across the seam of two squares of one homestead: '{BenchPropWords(joined, 199, 50, 0)}'");
                // Squares (0, 0) and (2, 0) leave x 200 to 399 unowned, so the same bench's end at
                // 200 lands in the gap.
                var gap = EditCtx(EditRec(new Lattice(0, 0), new Lattice(2, 0)));
                return BenchPropWords(gap, 199, 50, 0) == "IT MUST STAND ON YOUR LAND"
                    || Say("    a bench across the gap between two squares was not refused");
            })

        // Every column of the footprint counts (HR37, HR7): a wet column under the end of a bench,
        // under its middle or under a table's corner refuses it THERE IS NO DRY GROUND FOR IT THERE;
        // a wet column outside the footprint is nothing.
        + EditCheck("EVERY COLUMN OF A PROP IS STANDABLE GROUND (HR37, HR7): a river, a lake or the sea under any ONE column of the footprint - the edge of a bench, not only its middle - is refused THERE IS NO DRY GROUND FOR IT THERE; the column just outside the footprint does not matter",
            () =>
            {
                // Each dry-ground predicate is given world columns, not local ones. ClearOfObstacle
                // wets only a column under one end of the bench set at local (50, 50).
                if (Words(EditCtx(EditRec(), ClearOfObstacle), Prop("pp_bench", 50, 50)) != "THERE IS NO DRY GROUND FOR IT THERE")
                    return Say("    a wet column at the bench's end did not refuse it");
                // The wet column just outside the footprint must be ignored. Only the footprint's
                // own columns are tested, not a margin around it.
                var outside = Words(EditCtx(EditRec(), ClearOfNeighbour), Prop("pp_bench", 50, 50));
                if (outside is not null) return Say($"    a wet column outside the bench refused it: {outside}");
                // Local x 50 is world x 4050 here, which puts the square's origin at world (4000,
                // -2000); wetting every column at x 4050 wets the bench's middle.
                if (Words(EditCtx(EditRec(), (x, _) => x != 4050), Prop("pp_bench", 50, 50)) != "THERE IS NO DRY GROUND FOR IT THERE")
                    return Say("    a wet middle did not refuse it");
                // The table's corner at local (49, 49) is world (4049, -1951). Only that single
                // column is wet, so any one footprint column must refuse the whole table.
                return Words(EditCtx(EditRec(), (x, z) => x != 4049 || z != -1951), Prop("pp_table", 50, 50)) == "THERE IS NO DRY GROUND FOR IT THERE"
                    || Say("    a wet corner column did not refuse a table");
            })

        // The desk's reserve (HR20, HR37): a piece within three columns of the property desk is
        // refused THE PROPERTY DESK STANDS THERE. A chair at three away - along x and along z - is
        // refused, at four away it stands, and a table is measured from its footprint and not its
        // middle; the reserve is the book's own.
        + EditCheck("THE PROPERTY DESK AND ITS RESERVE (HR20, HR37): nothing stands within three columns of the desk - a chair on its cell, at its edge and at three away is refused THE PROPERTY DESK STANDS THERE, one at four away stands; a wide table's footprint counts, not just its middle; and the Office desk itself is no piece",
            () =>
            {
                // In the default record the desk stands at local (100, 100) and the reserve is
                // three columns, so chairs at offsets 0 and plus or minus 3 must fall inside it.
                var ctx = EditCtx(EditRec());
                foreach (var e in new[] { 0, 3, -3 })
                    if (Words(ctx, Prop("pp_chair", 100 + e, 100)) != "THE PROPERTY DESK STANDS THERE") return Say($"    a chair {e} from the desk: '{Words(ctx, Prop("pp_chair", 100 + e, 100))}'");
                if (Words(ctx, Prop("pp_chair", 100, 103)) != "THE PROPERTY DESK STANDS THERE" || Words(ctx, Prop("pp_chair", 100, 97)) != "THE PROPERTY DESK STANDS THERE")
                    return Say("    a chair three from the desk along z");
                // Four away is the first column outside the reserve. An off-by-one that counted
                // the reserve as four would refuse these chairs.
                if (Words(ctx, Prop("pp_chair", 104, 100)) is not null || Words(ctx, Prop("pp_chair", 100, 96)) is not null)
                    return Say("    a chair four from the desk was refused");
                // A table at (105, 100) has its edge four from the desk's (100, 100), one at (104, 100) three.
                if (Words(ctx, Prop("pp_table", 105, 100)) is not null || Words(ctx, Prop("pp_table", 104, 100)) != "THE PROPERTY DESK STANDS THERE")
                    return Say("    a table's footprint is not what is measured against the reserve");
                // Raising DeskReserve to 6 moves the boundary to 106 refused and 107 standing.
                // This shows the reserve is read from the book and not fixed at three.
                var far = EditCtx(EditRec(), null, null, rules: ClaimBook with { DeskReserve = 6 });
                return Words(far, Prop("pp_chair", 106, 100)) == "THE PROPERTY DESK STANDS THERE" && Words(far, Prop("pp_chair", 107, 100)) is null
                    || Say("    the reserve is not the book's DeskReserve");
            })

        // A prop is not put on a building (HR17, HR37): a chair on a column inside the house's
        // footprint is refused A BUILDING STANDS THERE, the column beside it stands, and a house that
        // is set aside blocks nothing. Then the wall: a chair on a cell of the wall, and one beside it
        // within the wall's spread, is refused THE WALL IS IN THE WAY, and a chair two cells off the
        // wall stands.
        + EditCheck("A PROP IS NOT PUT ON A BUILDING OR ON THE WALL (HR37): a chair inside a house's footprint is refused A BUILDING STANDS THERE and one on the column beside it stands; a house that is set aside (suspended) is not in the world and blocks nothing; a chair on a wall cell, and one beside it within the wall's spread, is refused THE WALL IS IN THE WAY, and one two off stands",
            () =>
            {
                // The hall is 11 by 9 cells unturned. Set at (50, 50), its footprint spans x 45 to
                // 55 and z 46 to 54, which matches the borders probed below.
                var context = EditCtx(EditRec(), plans: new FixedPlans(new[] { new StructureDefinition { Name = "pp_hall", SizeX = 11, SizeY = 8, SizeZ = 9 } }));
                var hall = new HomesteadPlan { Props = [Prop("pp_chair", 50, 50)], Buildings = [new PlacedBuilding { Plan = "pp_hall", X = 50, Z = 50, Rotation = 0 }] };
                if (HomesteadPlacement.Validate(context, hall) is not { Kind: PieceKind.Prop, Index: 0, Words: "A BUILDING STANDS THERE" })
                    return Say("    a chair inside a house's footprint stood");
                // The cells just past each side stand: x 44 and 56, z 45 and 55. The two inside
                // corners, (55, 54) and (45, 46), are refused, so the footprint is the whole
                // rectangle, edges included.
                foreach (var (x, z, stands) in new[] { (56, 50, true), (44, 50, true), (50, 55, true), (50, 45, true), (55, 54, false), (45, 46, false) })
                {
                    var beside = new HomesteadPlan { Props = [Prop("pp_chair", x, z)], Buildings = hall.Buildings };
                    if ((HomesteadPlacement.Validate(context, beside) is null) != stands)
                        return Say($"    a chair at ({x}, {z}) against the hall: {(stands ? "refused" : "stood")}");
                }
                // A building marked Suspended is passed over when building footprints are
                // gathered, so the chair on its middle stands.
                var set = new HomesteadPlan { Props = [Prop("pp_chair", 50, 50)], Buildings = [new PlacedBuilding { Plan = "pp_hall", X = 50, Z = 50, Suspended = true }] };
                if (HomesteadPlacement.Validate(context, set) is not null) return Say("    a set-aside house blocked a chair");
                // One run of wall cells along row 100: a chair on it, on a cell to either side of it or
                // on the cell past either end is refused; two cells off it stands.
                var walled = new HomesteadPlan { Walls = [new CellRun(100, 30, 40)] };
                string? ChairByWall(int x, int z) => ChairWords(x, z, walled, context);
                if (ChairByWall(50, 100) != "THE WALL IS IN THE WAY" || ChairByWall(50, 101) != "THE WALL IS IN THE WAY"
                    || ChairByWall(50, 99) != "THE WALL IS IN THE WAY")
                    return Say("    a chair on the wall or beside it within its spread stood");
                if (ChairByWall(29, 100) != "THE WALL IS IN THE WAY" || ChairByWall(70, 100) != "THE WALL IS IN THE WAY")
                    return Say("    a chair beside the END of the wall within its spread stood");
                return ChairByWall(50, 102) is null && ChairByWall(50, 98) is null && ChairByWall(28, 100) is null && ChairByWall(71, 100) is null
                    || Say("    a chair two cells off the wall was refused");
            })

        // The pad is eight columns (HR37): measured from the paved edge of a stroke to the piece's
        // footprint, seven away is refused TOO NEAR A ROAD - 7 BLOCKS, NEEDS 8 and eight away stands;
        // the words name the offender's own kind; the pad is the book's ObstructPad.
        + EditCheck("NOTHING WITHIN EIGHT VOXELS OF A PUBLIC ROAD, BRIDGE OR TUNNEL (HR37): measured from the stroke's PAVED edge to the piece's footprint - 7 away is refused TOO NEAR A ROAD - 7 BLOCKS, NEEDS 8, 8 away stands; the pad is the book's ObstructPad; no stroke at all refuses nothing",
            () =>
            {
                // The road's paved edge is eight columns from local x 101, so a chair at 109 is
                // seven away and refused, and one at 108 is eight away and stands. A smaller local
                // x is farther from this road.
                if (ChairWordsBeside(109, [RoadKeepOut()]) != "TOO NEAR A ROAD - 7 BLOCKS, NEEDS 8") return Say($"    7 off: '{ChairWordsBeside(109, [RoadKeepOut()])}'");
                var edge = ChairWordsBeside(108, [RoadKeepOut()]);
                if (edge is not null) return Say($"    8 off was refused: {edge}");
                // The number in the words is the measured distance, so a chair at 111 reads 5 and
                // not a fixed seven.
                if (ChairWordsBeside(111, [RoadKeepOut()]) != "TOO NEAR A ROAD - 5 BLOCKS, NEEDS 8") return Say($"    a chair 5 off the road: '{ChairWordsBeside(111, [RoadKeepOut()])}'");
                // With an empty list of keep-outs, road spacing refuses nothing.
                if (ChairWordsBeside(109, Array.Empty<IWildKeepOut>()) is not null) return Say("    with no stroke a chair was refused");
                // A bridge names its own kind and is measured from its own paved edge.
                var bridge = new WildKeepOut(KeepOutShape.Stroke([new(4120, -2500), new(4120, -1500)], 5), 75, OffenderKind.Bridge, "A BRIDGE");
                if (ChairWordsBeside(106, [bridge]) is not null || ChairWordsBeside(107, [bridge]) != "TOO NEAR A BRIDGE - 7 BLOCKS, NEEDS 8") return Say($"    a bridge's paved edge: '{ChairWordsBeside(106, [bridge])}' / '{ChairWordsBeside(107, [bridge])}'");
                // With ObstructPad 12, the chair at 105 is eleven from the road and refused with
                // NEEDS 12, and the one at 104 is twelve away and stands.
                var pad = Words(EditCtx(EditRec(), strokes: [RoadKeepOut()], rules: ClaimBook with { ObstructPad = 12 }), Prop("pp_chair", 105, 50));
                return pad == "TOO NEAR A ROAD - 11 BLOCKS, NEEDS 12"
                    && Words(EditCtx(EditRec(), strokes: [RoadKeepOut()], rules: ClaimBook with { ObstructPad = 12 }), Prop("pp_chair", 104, 50)) is null
                    || Say($"    the pad is not the book's: '{pad}'");
            })

        // A grave or a parked machine by a piece refuses it (HR37): within three columns of the
        // footprint a grave is SOMETHING LIES HERE - A GRAVE and a machine SOMETHING LIES HERE - A
        // MACHINE; four away it stands; a wide piece is measured from its footprint, not its middle.
        + EditCheck("NOTHING OF ANYONE'S UNDER A PIECE (HR37): a grave or a parked machine within three columns of the footprint refuses it - SOMETHING LIES HERE - A GRAVE, - A MACHINE - at three away; four away it stands; a wide piece is measured from its edge, not its middle",
            () =>
            {
                // Lying places the obstacle the given count of columns from the footprint
                // along x, on either side. Three away refuses, whichever side it is on.
                if (ChairWordsAmong(Lying(3, ObstacleKind.Grave)) != "SOMETHING LIES HERE - A GRAVE" || ChairWordsAmong(Lying(-3, ObstacleKind.Grave)) != "SOMETHING LIES HERE - A GRAVE")
                    return Say("    a grave three off did not refuse the chair");
                // A machine uses the same three-column reach as a grave and names its own kind in
                // the words.
                if (ChairWordsAmong(Lying(3, ObstacleKind.Machine)) != "SOMETHING LIES HERE - A MACHINE") return Say("    a machine three off did not refuse the chair");
                if (ChairWordsAmong(Lying(4, ObstacleKind.Grave)) is not null
                    || ChairWordsAmong(Lying(-4, ObstacleKind.Machine)) is not null)
                    return Say("    a grave four off refused the chair");
                // World z -1947 is three columns along z from the bench's row at local z 50 (world
                // -1950), so the reach applies on both axes.
                if (ChairWordsAmong(new[] { new Obstacle(4050, -1947, ObstacleKind.Grave) }) != "SOMETHING LIES HERE - A GRAVE")
                    return Say("    a grave three off along z did not refuse the chair");
                // A grave four from the bench's middle is within three of a table's edge, since
                // the table reaches one column further. The table must be refused, which proves
                // the edge is measured and not the middle.
                return Words(EditCtx(EditRec(), null, obstacles: Lying(4, ObstacleKind.Grave)), Prop("pp_table", 50, 50)) == "SOMETHING LIES HERE - A GRAVE"
                    || Say("    a wide piece is not measured from its edge");
            })

        // What may be a prop (HR39): a chair and a workbench stand; a chest (an object with a lid),
        // an ore node (a worked-out state), a special (a hanging map, a podium, a book post), a meat's
        // drawing and the Property Desk are refused THAT CANNOT BE PUT DOWN ON LAND. An id nobody
        // knows and a drawing of no cells are refused THAT PIECE IS NOT KNOWN HERE.
        + EditCheck("WHAT MAY BE A PROP (HR39): a chair, a table and a bench stand; a chest (an object with a lid), an ore node (a worked-out state), a special (a hanging map, a podium, a book post), a meat's drawing and the Property Desk are refused THAT CANNOT BE PUT DOWN ON LAND; an id nobody knows and a drawing of no cells are refused THAT PIECE IS NOT KNOWN HERE; a workbench is allowed",
            () =>
            {
                // Every test blueprint uses the same one-cell plank column, so only the kind
                // markers decide the outcome: OpenCells, SpentCells, Gives, the reserved ids and
                // the meat's block.
                var column = new[] { new AssetCellData { X = 0, Y = 0, Z = 0, Block = BlockType.Plank } };
                var blueprints = new Dictionary<string, AssetBlueprint>
                {
                    ["chair"] = new() { Id = "chair", Name = "CHAIR", Cells = column.ToList() },
                    ["chest_x"] = new() { Id = "chest_x", Name = "CHEST", Cells = column.ToList(), OpenCells = column.ToList() },
                    ["node_x"] = new() { Id = "node_x", Name = "NODE", Cells = column.ToList(), SpentCells = column.ToList() },
                    ["post_x"] = new() { Id = "post_x", Name = "BOOK POST", Cells = column.ToList(), Gives = "sword" },
                    ["mayors_podium"] = new() { Id = "mayors_podium", Name = "PODIUM", Cells = column.ToList() },
                    ["wall_map"] = new() { Id = "wall_map", Name = "MAP", Cells = column.ToList() },
                    ["meat_beef"] = new() { Id = "meat_beef", Name = "BEEF", Cells = [new AssetCellData { X = 0, Y = 0, Z = 0, Block = BlockType.AwningRed }] },
                };
                // The desk and workbench ids come from Benches rather than string literals, so the
                // test follows whatever asset those kinds map to.
                var desk = Benches.AssetOf(BenchKind.Office);
                blueprints[desk] = new AssetBlueprint { Id = desk, Name = "DESK", Cells = column.ToList() };
                var bench = Benches.AssetOf(BenchKind.Carpenter);
                blueprints[bench] = new AssetBlueprint { Id = bench, Name = "CARPENTER", Cells = column.ToList() };
                blueprints["empty"] = new AssetBlueprint { Id = "empty", Name = "EMPTY", Cells = new List<AssetCellData>() };
                // The kinds are the game's own test (PlaceableAsset) over these blueprints, not the
                // fixture's every-known-id-stands.
                var basis = EditCtx(EditRec(), assetOf: id => blueprints.GetValueOrDefault(id));
                var kinds = new PlacementContext { Record = basis.Record, Rules = basis.Rules, Standable = basis.Standable, AssetOf = basis.AssetOf, Placeable = id => HomesteadPlacement.PlaceableAsset(id, basis.AssetOf), Plans = basis.Plans };
                string? PropWords(string id) => Words(kinds, Prop(id, 50, 50));

                // The Carpenter bench is the workbench that must be allowed. Being a bench kind
                // alone does not make a piece refused, though the Office desk is.
                if (PropWords("chair") is not null || PropWords(bench) is not null)
                    return Say($"    a chair or a workbench was refused: '{PropWords("chair")}' '{PropWords(bench)}'");
                foreach (var refused in new[] { "chest_x", "node_x", "post_x", "mayors_podium", "wall_map", "meat_beef", desk })
                    if (PropWords(refused) != "THAT CANNOT BE PUT DOWN ON LAND") return Say($"    {refused} stood as a prop: '{PropWords(refused)}'");
                // An id not found in the blueprints, a blueprint with no cells, and an empty id
                // all read as unknown rather than as not placeable.
                return PropWords("nothing_like_it") == "THAT PIECE IS NOT KNOWN HERE" && PropWords("empty") == "THAT PIECE IS NOT KNOWN HERE" && PropWords("") == "THAT PIECE IS NOT KNOWN HERE"
                    || Say("    an unknown or empty piece was not refused as unknown");
            })

        // The caps (section 3.2): a square holds its 300 and a homestead its 3,000 - here with the
        // book's dials turned down to three a square and five a homestead, the fourth piece of a
        // square and the sixth overall are refused, named by their index; a second square has its own
        // count, the candidate for the next piece is refused the same way, and set-aside pieces count.
        + EditCheck("THE CAPS REFUSE WHOLE AND NAME THE PIECE THAT GOES OVER (HR37, section 3.2): a square holds 300 pieces and a homestead 3,000 - here with the book's dials turned down, the fourth piece of a square is the one refused (its index) THIS SQUARE HOLDS AS MANY PIECES AS IT MAY, the sixth overall is refused THIS LAND HOLDS AS MANY PIECES AS IT MAY, a second square has its own count, and the ghost of the next piece is refused the same way; set-aside pieces count",
            () =>
            {
                // The caps are lowered to 3 per square and 5 per homestead so a few chairs reach
                // them. The real values of 300 and 3,000 stay in the book.
                var book = ClaimBook with { MaxPropsPerSquare = 3, MaxProps = 5 };
                var twoSquares = EditCtx(EditRec(new Lattice(0, 0), new Lattice(1, 0)), rules: book);
                // Local x 20 to 50 is in square (0, 0) and 220 to 240 is in square (1, 0). Each
                // square is counted by the square the piece stands on.
                var square = PlanOf(new[] { Prop("pp_chair", 20, 20), Prop("pp_chair", 30, 20), Prop("pp_chair", 40, 20) });
                if (HomesteadPlacement.Validate(twoSquares, square) is not null)
                    return Say("    three pieces in a square of three were refused");
                square.Props!.Add(Prop("pp_chair", 50, 20));
                var fail = HomesteadPlacement.Validate(twoSquares, square);
                // The chair at index 3 is the one named, not the whole plan. The earlier three
                // pass, and the piece that crosses the cap is reported.
                if (fail is not { Kind: PieceKind.Prop, Index: 3, Words: "THIS SQUARE HOLDS AS MANY PIECES AS IT MAY" })
                    return Say($"    the fourth piece of a square: {HomesteadPlacement.Validate(twoSquares, square)}");
                var both = PlanOf(new[] { Prop("pp_chair", 20, 20), Prop("pp_chair", 30, 20), Prop("pp_chair", 40, 20), Prop("pp_chair", 220, 20), Prop("pp_chair", 230, 20) });
                if (HomesteadPlacement.Validate(twoSquares, both) is not null) return Say("    five pieces over two squares were refused");
                // The sixth piece sits in square (1, 0), which holds only three, so the square cap
                // still allows it. The homestead cap of five is the one that refuses it, at index
                // 5.
                both.Props!.Add(Prop("pp_chair", 240, 20));
                fail = HomesteadPlacement.Validate(twoSquares, both);
                if (fail is not { Index: 5, Words: "THIS LAND HOLDS AS MANY PIECES AS IT MAY" }) return Say($"    the sixth piece overall: {HomesteadPlacement.Validate(twoSquares, both)}");
                // The candidate for the next one is judged by the same rule, its own square held against it.
                var index = HomesteadPlacement.IndexOf(twoSquares, square = PlanOf(new[] { Prop("pp_chair", 20, 20), Prop("pp_chair", 30, 20), Prop("pp_chair", 40, 20) }));
                if (HomesteadPlacement.CheckCandidate(index, square, Prop("pp_chair", 60, 20)) != "THIS SQUARE HOLDS AS MANY PIECES AS IT MAY")
                    return Say("    the ghost of a fourth piece was not refused");
                // A candidate in the second square, which holds none, is measured against that
                // square's own count and stands.
                var other = HomesteadPlacement.CheckCandidate(index, square, Prop("pp_chair", 260, 20));
                if (other is not null) return Say($"    the ghost in the second square was refused: {other}");
                // Set-aside pieces count toward the caps - they are still the player's: two set aside
                // and two standing make a fourth in the square that fails.
                var mixed = PlanOf(new[] { Prop("pp_chair", 20, 20, suspended: true), Prop("pp_chair", 30, 20, suspended: true), Prop("pp_chair", 40, 20), Prop("pp_chair", 50, 20) });
                // Set-aside pieces are skipped for ground and clearance but still counted, so the
                // fourth entry fails the square cap even though only two pieces stand.
                fail = HomesteadPlacement.Validate(twoSquares, mixed);
                return fail is { Index: 3, Words: "THIS SQUARE HOLDS AS MANY PIECES AS IT MAY" }
                    || Say("    set-aside pieces did not count toward the cap");
            })

        // The first failure is named by kind and by index, judged in the order the plan lists its
        // pieces (HR37) - and a set-aside piece is not judged, so a wet one set aside is passed over;
        // a null entry is refused as unknown at its index; a good plan is null.
        + EditCheck("THE FIRST FAILURE AND ITS INDEX (HR37): the plan is judged in the order it lists its pieces and the piece named is the first that fails - the kind and the index; a set-aside piece is not judged (it is not in the world); an entry that is null is refused as unknown at its index; a good plan is null",
            () =>
            {
                // Only world (4150, -1950) is wet, which is local (150, 50), so the third chair is
                // the first failure. The chair at (100, 100) sits on the desk and would fail next.
                var rec = EditCtx(EditRec(), (x, z) => x != 4150 || z != -1950);
                var props = PlanOf(new[] { Prop("pp_chair", 30, 30), Prop("pp_chair", 40, 40), Prop("pp_chair", 150, 50), Prop("pp_chair", 100, 100) });
                var fail = HomesteadPlacement.Validate(rec, props);
                if (fail is not { Kind: PieceKind.Prop, Index: 2, Words: "THERE IS NO DRY GROUND FOR IT THERE" }) return Say($"    {HomesteadPlacement.Validate(rec, props)}");
                // Pass over the wet one by setting it aside: the desk's reserve is named next, at the
                // plan's own index.
                props.Props![2] = Prop("pp_chair", 150, 50, suspended: true);
                fail = HomesteadPlacement.Validate(rec, props);
                if (fail is not { Index: 3, Words: "THE PROPERTY DESK STANDS THERE" }) return Say($"    with the wet one set aside: {HomesteadPlacement.Validate(rec, props)}");
                // A null entry is refused as unknown at its own index; with it taken out the plan is good.
                props.Props[3] = null;
                fail = HomesteadPlacement.Validate(rec, props);
                if (fail is not { Index: 3, Words: "THAT PIECE IS NOT KNOWN HERE" }) return Say($"    a null piece: {HomesteadPlacement.Validate(rec, props)}");
                // Once the null is removed, every remaining piece passes, and a set-aside piece
                // with wet ground does not fail the plan.
                props.Props.RemoveAt(3);
                return HomesteadPlacement.Validate(rec, props) is null || Say("    a good plan was refused");
            })

        // The other pieces' hooks (section 4): each is declared in HomesteadPlacement.cs as a partial
        // void with a ref failure, and Validate asks them in order - the buildings, the roads, the
        // plots, the walls, the station - once the props are judged.
        + EditCheck("THE OTHER PIECES' HOOKS ARE DECLARED, ONE FOR EACH, AND ASKED AFTER THE PROPS (HR37, section 4): ValidateBuildings, ValidateRoads, ValidatePlots, ValidateWalls and ValidateStation are partial voids with a ref failure that a package fills in a file of its own, each asked in that order once the props pass",
            () =>
            {
                // The hook checks read the source text of HomesteadPlacement.cs, so any change to
                // the exact declaration text or to the call strings below breaks these checks even
                // if behaviour is unchanged.
                var source = Read("World", "Homesteads", "HomesteadPlacement.cs");
                if (!Pins(source,
                    ("static partial void ValidateBuildings(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);", "E2's hook is not declared"),
                    ("static partial void ValidateRoads(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);", "E3a's hook is not declared"),
                    ("static partial void ValidatePlots(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);", "E3b's hook is not declared"),
                    ("static partial void ValidateWalls(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);", "E3c's hook is not declared"),
                    ("static partial void ValidateStation(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);", "B1's hook is not declared")))
                    return false;
                // The order is checked only between the Validate signature and CheckCandidate.
                // Calls placed outside that span are not seen.
                var ste = Between(source, "public static PlacementFailure? Validate(PlacementContext context, HomesteadPlan plan)", "public static string? CheckCandidate(");
                return Ordered(ste, "CheckProp(index, prop)", "ValidateBuildings(index, plan, ref failure);", "the props are not judged before the buildings")
                    && Ordered(ste, "ValidateBuildings(index, plan, ref failure);", "ValidateRoads(index, plan, ref failure);", "roads before buildings")
                    && Ordered(ste, "ValidateRoads(index, plan, ref failure);", "ValidatePlots(index, plan, ref failure);", "plots before roads")
                    && Ordered(ste, "ValidatePlots(index, plan, ref failure);", "ValidateWalls(index, plan, ref failure);", "walls before plots")
                    && Ordered(ste, "ValidateWalls(index, plan, ref failure);", "ValidateStation(index, plan, ref failure);", "the station before the walls");
            });
}
