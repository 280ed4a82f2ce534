using System.Linq;
using Belnozo.Items;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// Checks on homestead walls: which cells a line of wall stands on,
/// and the form of the runs a wall plan is kept in.
/// </summary>
internal static partial class HomesteadSelfTest
{
    static bool WishTraceLineHasOneReading()
    {
        // A null From means this is the first point of all. The 321 cases show the cap deferring
        // the line, which then lays one cell, while a 320-step line lays 321 cells.
        var lines = new[]
        {
            (From: ((int X, int Z)?)null, To: (5, 5)),            // first point of all
            (From: ((int X, int Z)?)(0, 0), To: (0, 0)),           // a single cell
            (From: ((int X, int Z)?)(0, 0), To: (40, 0)),          // flat
            (From: ((int X, int Z)?)(0, 0), To: (0, -40)),
            (From: ((int X, int Z)?)(0, 0), To: (40, 40)),         // 45 degrees
            (From: ((int X, int Z)?)(0, 0), To: (-40, 40)),
            (From: ((int X, int Z)?)(3, 7), To: (40, 11)),         // off-axis, 37 across x 4
            (From: ((int X, int Z)?)(10, 10), To: (-7, -2)),
            (From: ((int X, int Z)?)(-9, 4), To: (-100, -61)),     // into negatives
            (From: ((int X, int Z)?)(0, 0), To: (320, 17)),        // the longest a wall lays
            (From: ((int X, int Z)?)(0, 0), To: (321, 17)),        // over it - the cap defers
            (From: ((int X, int Z)?)(0, 0), To: (-320, -319)),      // the longest diagonal
            (From: ((int X, int Z)?)(0, 0), To: (0, 321)),          // over it, along one axis
            (From: ((int X, int Z)?)(-50, -50), To: (150, 150)),
            (From: ((int X, int Z)?)(7, -3), To: (7, -3)),        // the same cell twice
        };
        foreach (var (from, to) in lines)
        {
            var bp = new PoiBlueprint();
            // The wall is laid through the blueprint as a cross-check. Its cells must match
            // WallLine.Cells in both count and order.
            bp.DrawWall(from, to, false);
            var lays = WallLine.Cells(from, to);
            var bench = bp.Walls.Select(c => (c.X, c.Z)).ToList();
            if (!lays.SequenceEqual(bench))
                return Say($"    {from} -> {to}: {lays.Count} cells, the bench lays {bench.Count} (or in another order)");
        }

        // The stepping itself: the longer axis's.
        if (WallLine.StepsBetween((0, 0), (3, -40)) != 40
            || WallLine.StepsBetween((5, 5), (-35, 7)) != 40
            || WallLine.StepsBetween((9, 9), (9, 9)) != 0)
            return Say("    the steps between two cells are not the longer axis's");
        // And the cap where it does bind - both ways.
        if (WallLine.Cells(((int X, int Z)?)(0, 0), (321, 17)).Count != 1
            || WallLine.Cells(((int X, int Z)?)(0, 0), (320, 17)).Count != 321)
            return Say("    FLOOR: the 320-step and 321-step lines are not what the fixture means them to be");
        var diag = WallLine.Cells(((int X, int Z)?)(0, 0), (40, 40)).Count;
        // A Chebyshev line takes max(|dx|, |dz|) steps and lays one cell per step plus its start,
        // so 40 steps make 41 cells.
        if (diag != 41 || WallLine.StepsBetween((0, 0), (40, 40)) != 40)
            return Say($"    a 45-degree line 40 across lays {diag} cells (want 41: Chebyshev)");
        return true;
    }

    static bool WishRunsHaveOneForm()
    {
        // An L, drawn twice - once forwards, once back round the corner.
        var lines = WlLine((10, 10), (60, 10)).Concat(WlLine((60, 10), (60, 40))).ToList();
        var forward = WlRuns(lines);
        // Reversing the cells and then adding the first seven again draws some cells twice, so the
        // runs must not depend on order or on duplicates.
        var back = WlRuns(lines.AsEnumerable().Reverse().Concat(lines.Take(7)));
        if (!forward.SequenceEqual(back))
            return Say("    the same wall drawn another way round is other runs");
        // The corner cell (60, 10) is in both legs, so 51 + 31 drawn cells make 81. That is one
        // run of 51 on row 10 and one run on each of the 30 rows above it.
        if (forward.Count != 31 || forward.Sum(r => r.Len) != 81)
        {
            return Say($"    an L of 51 + 30 cells is {forward.Count} runs of {forward.Sum(r => r.Len)} cells");
        }

        // Two halves of a row, and a cell taken back - off the middle,
        // and off each end.
        var row = WallLine.Added(WlRuns(WlLine((0, 5), (9, 5))), WlLine((10, 5), (19, 5)));
        // A run here is (row, start, length). Cells 0 to 9 and 10 to 19 touch, so they must merge
        // into one run of 20 and not stay as two.
        if (row.Count != 1 || row[0] != new CellRun(5, 0, 20))
            return Say($"    two halves of a row are {row.Count} runs: {string.Join(" ", row)}");
        var hole = WallLine.Removed(row, new[] { (7, 5) });
        // Lifting x = 7 splits 0..19 into 0..6 (7 cells) and 8..19 (12 cells).
        if (hole.Count != 2 || hole[0] != new CellRun(5, 0, 7) || hole[1] != new CellRun(5, 8, 12))
            return Say($"    a cell lifted from the middle left {string.Join(" ", hole)}");
        var ends = WallLine.Removed(row, new[] { (0, 5), (19, 5) });
        if (ends.Count != 1 || ends[0] != new CellRun(5, 1, 18))
            return Say($"    the ends lifted left {string.Join(" ", ends)}");

        // Drawn over and lifted back off is what was there before.
        if (!WallLine.Removed(
                WallLine.Added(forward, WlLine((100, 100), (130, 140))),
                WlLine((100, 100), (130, 140))).SequenceEqual(forward))
            return Say("    a wall drawn and lifted again is not the plan it was");
        // And lifting a cell that is not there changes nothing.
        if (!WallLine.Removed(forward, new[] { (900, 900) }).SequenceEqual(forward))
            return Say("    lifting a cell that is not wall changed the plan");

        // Runs given out of order and overlapping come out canonical,
        // and paint laid over or taken off paint keeps that form.
        var scrambled = WallLine.Canonical(new CellRun[]
        {
            new(5, 10, 5), new(5, 0, 12), new(4, 3, 2), new(5, 40, 1),
        });
        // Row 4 comes before row 5. On row 5, 0..11 and 10..14 overlap, so they join into 0..14
        // (15 cells). The run at 40 stands apart, so it stays on its own.
        if (!scrambled.SequenceEqual(new CellRun[] { new(4, 3, 2), new(5, 0, 15), new(5, 40, 1) }))
            return Say($"    scrambled and overlapping runs are canonically {string.Join(" ", scrambled)}");
        var over = WallLine.Painted(new[] { new CellRun(2, 0, 5) },
            new[] { new CellRun(2, 5, 5), new CellRun(3, 0, 2) });
        // On row 2, 0..4 and 5..9 only touch, yet they still join into one run of 10.
        if (!over.SequenceEqual(new CellRun[] { new(2, 0, 10), new(3, 0, 2) }))
            return Say($"    paint laid over paint is {string.Join(" ", over)}");
        var under = WallLine.Erased(over, new[] { new CellRun(2, 3, 2) });
        // Erasing 3..4 leaves 0..2 and 5..9.
        if (!under.SequenceEqual(new CellRun[] { new(2, 0, 3), new(2, 5, 5), new(3, 0, 2) }))
            return Say($"    paint taken off paint is {string.Join(" ", under)}");
        // A large ring and a long diagonal.
        var board = WlRuns(WlBox(0, 0, 199, 199));
        // Each of the 198 middle rows holds two separate cells, one at each side. The top and
        // bottom rows are one run of 200 each. That gives 396 + 2 = 398 runs and 396 + 400 = 796
        // cells.
        if (board.Count != 398 || board.Sum(r => r.Len) != 796)
        {
            return Say($"    a 200 x 200 ring is {board.Count} runs and {board.Sum(r => r.Len)} cells, not 398 and 796");
        }
        var diagRuns = WlRuns(WlLine((0, 0), (99, 99)));
        // Each cell of the diagonal is on its own row, so each one is a run of length 1.
        if (diagRuns.Count != 100 || !diagRuns.All(r => r.Len == 1))
            return Say($"    a diagonal of a hundred cells is {diagRuns.Count} runs");
        return true;
    }
}
