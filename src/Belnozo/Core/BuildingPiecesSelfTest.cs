/*
 * Runs self-checks over the building pieces that BuildingPieces produces and returns how many
 * checks failed. Each check is a lambda handed to Check, which prints pass, FAIL or ERROR and
 * turns the result into 0 or 1. Most checks sweep every BuildPiece across the dial sets from
 * SomeDials. Others probe one piece against FreeBuilding's door rules, fixed stair geometry, or
 * GableRoof.Build's own output. A lambda stops at its first bad case, printing one indented detail
 * line before returning false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>Checks for the reusable building pieces.</summary>
internal static class BuildingPiecesSelfTest
{
    /// <summary>
    /// Every value of the enum, so a newly added piece is picked up by each sweep without further
    /// changes.
    /// </summary>
    private static readonly BuildPiece[] Pieces = Enum.GetValues<BuildPiece>();

    /// <summary>Dial values checked on every axis, beyond each piece's defaults.</summary>
    private static readonly int[] Dials = [1, 2, 3, 4, 6, 8, 12];

    /// <summary>
    /// Face neighbours only, with no diagonals, so "touching" below means sharing a face.
    /// </summary>
    private static readonly (int DX, int DY, int DZ)[] Neighbours6 =
    {
        (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1),
    };

    /// <summary>
    /// Returns 0 when every check passes; each check adds at most 1, however many cases inside it
    /// go wrong.
    /// </summary>
    public static int Run()
    {
        int failures = 0;

        // Cells with a null material are clear cells and "*" is a placeholder the caller fills in
        // (Stamp swaps it for its material), so both are skipped; every other material must pass
        // IsQuarter for quarter cells and IsBlock for block cells.
        failures += Check("every cell speaks a material the palette accepts for its kind of cell", () =>
        {
            foreach (var piece in Pieces)
                foreach (var (length, width, height) in SomeDials(piece))
                    foreach (var cell in BuildingPieces.Cells(piece, length, width, height).Cells)
                        if (cell.Material != null
                            && cell.Material != "*"
                            && !(cell.Quarter
                                ? Items.BuildingPalette.IsQuarter(cell.Material)
                                : Items.BuildingPalette.IsBlock(cell.Material)))
                        {
                            Console.WriteLine($"    {piece} {length}x{width}x{height}: "
                                + $"'{cell.Material}' is not a valid {(cell.Quarter ? "quarter" : "block")} material");
                            return false;
                        }
            return true;
        });

        failures += Check("no quarter cell shares a cell with a block the same piece draws", () =>
        {
            foreach (var piece in Pieces)
                foreach (var (length, width, height) in SomeDials(piece))
                {
                    var shape = BuildingPieces.Cells(piece, length, width, height);
                    // Only block cells that actually place a material; clear cells carve space and
                    // do not conflict with a quarter.
                    var drawnBlocks = new HashSet<(int, int, int)>(
                        shape.Cells.Where(c => !c.Quarter && c.Material != null)
                                   .Select(c => (c.X, c.Y, c.Z)));
                    foreach (var cell in shape.Cells)
                    {
                        if (!cell.Quarter || cell.Material == null) continue;
                        // Maps the quarter's coordinates onto the block grid, e.g. quarter
                        // (5,-1,8) gives block (1,-1,2).
                        var inside = (FloorDiv(cell.X), FloorDiv(cell.Y), FloorDiv(cell.Z));
                        if (drawnBlocks.Contains(inside))
                        {
                            Console.WriteLine($"    {piece} {length}x{width}x{height}: quarter ({cell.X},{cell.Y},{cell.Z}) "
                                + $"sits inside drawn block {inside}");
                            return false;
                        }
                    }
                }
            return true;
        });

        failures += Check("every quarter cell touches the piece it belongs to - nothing floats", () =>
        {
            // For these pieces a quarter must touch another quarter of the same piece; for all
            // other pieces, touching a drawn block also counts.
            var standalone = new HashSet<BuildPiece> { BuildPiece.RidgeCap, BuildPiece.Eaves,
                BuildPiece.WindowBox, BuildPiece.Shutters, BuildPiece.Fence, BuildPiece.LampBracket, BuildPiece.DoorFrame };
            foreach (var piece in Pieces)
                foreach (var (length, width, height) in SomeDials(piece))
                {
                    var shape = BuildingPieces.Cells(piece, length, width, height);
                    var quarters = new HashSet<(int, int, int)>(
                        shape.Cells.Where(c => c.Quarter && c.Material != null)
                                   .Select(c => (c.X, c.Y, c.Z)));
                    var blocks = new HashSet<(int, int, int)>(
                        shape.Cells.Where(c => !c.Quarter && c.Material != null)
                                   .Select(c => (c.X, c.Y, c.Z)));
                    bool joinBlocks = !standalone.Contains(piece);
                    foreach (var q in quarters)
                    {
                        bool touching = false;
                        foreach (var (dx, dy, dz) in Neighbours6)
                        {
                            // n stays in quarter coordinates: it is looked up directly among the
                            // quarters and, after FloorDiv, among the blocks.
                            var n = (q.Item1 + dx, q.Item2 + dy, q.Item3 + dz);
                            if (quarters.Contains(n)) { touching = true; break; }
                            if (joinBlocks && blocks.Contains((FloorDiv(n.Item1), FloorDiv(n.Item2), FloorDiv(n.Item3))))
                            { touching = true; break; }
                        }
                        if (!touching)
                        {
                            Console.WriteLine($"    {piece} {length}x{width}x{height}: quarter ({q.Item1},{q.Item2},{q.Item3}) "
                                + "touches nothing of its own piece");
                            return false;
                        }
                    }
                }
            return true;
        });

        failures += Check("the door piece leaves a jamb at every width the brief names, and a door takes", () =>
        {
            // Each pair goes in as length and width with a height of 1, covering even, odd and
            // larger openings.
            foreach (var (cols, rows) in new[] { (4, 6), (2, 5), (7, 8) })
            {
                var building = new Items.FreeBuilding();
                var shape = BuildingPieces.Cells(BuildPiece.Door, cols, rows, 1);
                // The piece is stamped first so AddDoor judges the door region against real cells;
                // "*" cells become "WALL".
                Stamp(building, shape, "WALL");
                if (shape.Doors.Count != 1)
                {
                    Console.WriteLine($"    door {cols}x{rows}: piece marked {shape.Doors.Count} door regions, wanted 1");
                    return false;
                }
                var (x0, y0, z0, x1, y1, z1) = shape.Doors[0];
                var door = new World.Features.StructureDoor { X0 = x0, Y0 = y0, Z0 = z0, X1 = x1, Y1 = y1, Z1 = z1 };
                string? reason;
                // AddDoor fills reason when it rejects the door, and that text becomes the detail
                // line.
                if (!building.AddDoor(door, out reason))
                {
                    Console.WriteLine($"    door {cols}x{rows}: {reason}");
                    return false;
                }
            }
            return true;
        });

        failures += Check("stairs rise one course at a time, with six clear cells over every tread", () =>
        {
            foreach (var (stepsWide, flights) in new[] { (2, 5), (1, 1), (3, 10) })
            {
                // stepsWide goes in the length slot and flights in the width slot, so flights sets
                // how many treads are expected.
                var shape = BuildingPieces.Cells(BuildPiece.Stairs, stepsWide, flights, 1);
                var cells = new HashSet<(int, int, int)>(
                    shape.Cells.Where(c => !c.Quarter && c.Material != null)
                               .Select(c => (c.X, c.Y, c.Z)));
                var clear = new HashSet<(int, int, int)>(
                    shape.Cells.Where(c => !c.Quarter && c.Material == null)
                               .Select(c => (c.X, c.Y, c.Z)));
                // Only the x = 0 column is checked. Step n has its tread at (0,n,n), a drawn block
                // below it at (0,n-1,n), and explicitly clear cells at y n+1 to n+6. For example,
                // step 2 needs (0,2,2), (0,1,2) and clear cells (0,3..8,2).
                for (int step = 0; step < flights; step++)
                {
                    if (!cells.Contains((0, step, step)))
                    {
                        Console.WriteLine($"    stairs {stepsWide}x{flights}: no tread at step {step}");
                        return false;
                    }
                    if (step > 0 && !cells.Contains((0, step - 1, step)))
                    {
                        Console.WriteLine($"    stairs {stepsWide}x{flights}: step {step} does not rise on top of step {step - 1}");
                        return false;
                    }
                    for (int above = step + 1; above <= step + 6; above++)
                        if (!clear.Contains((0, above, step)))
                        {
                            Console.WriteLine($"    stairs {stepsWide}x{flights}: step {step} is missing headroom at y {above}");
                            return false;
                        }
                }
            }
            return true;
        });

        failures += Check("the gable roof piece matches GableRoof.Build's own cells for the same footprint", () =>
        {
            foreach (var (length, wide) in new[] { (10, 8), (6, 12), (5, 5), (1, 1), (3, 9) })
            {
                var mine = new Dictionary<(int, int, int), string>();
                // The footprint's width goes in the height dial, with 1 as the width.
                foreach (var cell in BuildingPieces.Cells(BuildPiece.GableRoofPiece, length, 1, wide).Cells)
                    mine[(cell.X, cell.Y, cell.Z)] = cell.Material;

                var theirs = new Dictionary<(int, int, int), string>();
                var ridge = GableRoof.RidgeFor(length, wide);
                // floorTop is handed to GableRoof.Build alongside the ridge from RidgeFor; the
                // piece's cells must come out at the same positions.
                int floorTop = length + wide;
                foreach (var course in GableRoof.Build(length, wide, floorTop, ridge, true))
                    theirs[(course.X, course.Y, course.Z)] = course.IsInfill ? "WALL" : "*";

                // Equal counts plus every entry of mine found in theirs with the same value means
                // the two maps are identical.
                if (mine.Count != theirs.Count || mine.Any(kv => !theirs.TryGetValue(kv.Key, out var m) || m != kv.Value))
                {
                    Console.WriteLine($"    gable {length}x{wide}: {mine.Count} cells vs {theirs.Count}");
                    return false;
                }
            }
            return true;
        });

        failures += Check("the same dials always build the same cells", () =>
        {
            foreach (var piece in Pieces)
                foreach (var (length, width, height) in SomeDials(piece))
                {
                    var a = BuildingPieces.Cells(piece, length, width, height).Cells;
                    var b = BuildingPieces.Cells(piece, length, width, height).Cells;
                    // SequenceEqual compares element by element in order, so the same cells in a
                    // different order also fail.
                    if (!a.SequenceEqual(b))
                    {
                        Console.WriteLine($"    {piece} {length}x{width}x{height}: two calls built different cells");
                        return false;
                    }
                }
            return true;
        });

        failures += Check("every piece builds at least one cell with no exception, at its defaults and across the dial range", () =>
        {
            foreach (var piece in Pieces)
            {
                // Defaults are tried on their own first so their failure is reported with the
                // default dials.
                var (dl, dw, dh) = BuildingPieces.Defaults(piece);
                PieceShape shape;
                try { shape = BuildingPieces.Cells(piece, dl, dw, dh); }
                catch (Exception e)
                {
                    Console.WriteLine($"    {piece} at its defaults ({dl},{dw},{dh}): {e.Message}");
                    return false;
                }
                if (shape.Cells.Count == 0)
                {
                    Console.WriteLine($"    {piece} at its defaults ({dl},{dw},{dh}): built nothing");
                    return false;
                }
                // Every combination of the seven dial values on three axes, 343 builds per piece,
                // each expected to build at least one cell.
                foreach (var length in Dials)
                    foreach (var width in Dials)
                        foreach (var height in Dials)
                        {
                            try
                            {
                                var s = BuildingPieces.Cells(piece, length, width, height);
                                if (s.Cells.Count == 0)
                                {
                                    Console.WriteLine($"    {piece} {length}x{width}x{height}: built nothing");
                                    return false;
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine($"    {piece} {length}x{width}x{height}: {e.Message}");
                                return false;
                            }
                        }
            }
            return true;
        });

        failures += Check("the shelf portrait is never empty, for every piece", () =>
        {
            foreach (var piece in Pieces)
            {
                // "PLASTER" is just a material for the portrait call; only the cell count is
                // checked.
                var panel = BuildingPieces.Portrait(piece, "PLASTER");
                if (panel.Cells.Count == 0)
                {
                    Console.WriteLine($"    {piece}: portrait has no cells");
                    return false;
                }
            }
            return true;
        });

        return failures;
    }

    /// <summary>
    /// Floor division by 4 that rounds toward negative infinity, unlike C#'s /, which truncates
    /// toward zero: 5 gives 1, -1 gives -1, -4 gives -1, -5 gives -2.
    /// </summary>
    private static int FloorDiv(int a) => a < 0 ? -((-a + 3) / 4) : a / 4;

    /// <summary>A piece at its defaults and a few fixed dial sets, from the smallest
    /// up to large ones.</summary>
    private static IEnumerable<(int Length, int Width, int Height)> SomeDials(BuildPiece piece)
    {
        // A lazy iterator, so each foreach over it yields these five sets afresh, defaults first,
        // with no shared state between sweeps.
        yield return BuildingPieces.Defaults(piece);
        yield return (1, 1, 1);
        yield return (3, 4, 3);
        yield return (7, 6, 5);
        yield return (12, 9, 11);
    }

    /// <summary>Stamps a piece at the origin, with "*" cells in the given material and
    /// cells without a material removed.</summary>
    private static void Stamp(Items.FreeBuilding building, PieceShape shape, string material)
    {
        // Cells are applied in list order, so a later cell at the same position overwrites an
        // earlier one, and a null material removes whatever is already there.
        foreach (var cell in shape.Cells)
        {
            string? m = cell.Material == "*" ? material : cell.Material;
            if (cell.Quarter)
            {
                if (m == null) building.RemoveQuarter(cell.X, cell.Y, cell.Z);
                else building.SetQuarter(cell.X, cell.Y, cell.Z, m);
            }
            else
            {
                if (m == null) building.RemoveBlock(cell.X, cell.Y, cell.Z);
                else building.SetBlock(cell.X, cell.Y, cell.Z, m);
            }
        }
    }

    /// <summary>
    /// Turns one check into a count: 0 for true, 1 for false or for any exception thrown by the
    /// test.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine("  ERROR  " + name + ": " + e.Message);
            // StackTrace can be null, hence the empty-string fallback; the first frame mentioning
            // Belnozo points to where in the program the exception arose, and if none matches only
            // the message is printed.
            string? frame = (e.StackTrace ?? "").Split(Environment.NewLine, StringSplitOptions.None)
                                                .FirstOrDefault(f => f.Contains("Belnozo"));
            if (frame != null) Console.WriteLine("         " + frame.Trim());
            return 1;
        }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
