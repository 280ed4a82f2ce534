using Belnozo.World.Homesteads;

namespace Belnozo.Core;

// Checks of the walls a sketch draws and the pockets they shut in. They are pure functions:
// the components of a wall join what touches and what lies within the link's reach, the walls
// come out in an order that does not hang on the order of the cells, and the pockets shut in
// are the ones a flood fill finds.
internal static partial class HomesteadSelfTest
{
    // Which cells join into one wall, and in what order the walls come out
    public static bool Walls()
    {
        if (WlComponentCount(WlLine((0, 0), (30, 30))) != 1)
        {
            return Say("    a diagonal chain is not one wall");
        }

        if (WlComponentCount(WlLine((0, 0), (20, 0)).Concat(WlLine((20, 0), (20, 15)))) != 1)
        {
            return Say("    an L is not one wall");
        }

        if (WlComponentCount(WlLine((0, 0), (20, 0)).Concat(WlLine((10, 0), (10, 15)))
                .Concat(WlLine((10, 7), (25, 22)))) != 1)
        {
            return Say("    a Y is not one wall");
        }

        // One empty row between the lines keeps them apart at the default reach, while the next
        // check with adjacent rows must merge them.
        if (WlComponentCount(WlLine((0, 0), (20, 0)).Concat(WlLine((0, 2), (20, 2)))) != 2)
        {
            return Say("    two lines with one cell between them are not two walls");
        }

        if (WlComponentCount(WlLine((0, 0), (20, 0)).Concat(WlLine((0, 1), (20, 1)))) != 1)
        {
            return Say("    two lines side by side are not one wall");
        }

        if (WlComponentCount(WlLine((0, 0), (20, 0)).Concat(WlLine((300, 300), (320, 300)))) != 2)
        {
            return Say("    two far lines are not two walls");
        }

        if (WlComponentCount(WlLine((0, 0), (5, 0)).Concat(WlLine((6, 1), (10, 1)))) != 1)
        {
            return Say("    runs touching by a corner are not joined");
        }

        // A gap of one column on the next row is not a corner touch: (5,0) and (7,1) differ by two
        // in x, so the two runs must stay apart.
        if (WlComponentCount(WlLine((0, 0), (5, 0)).Concat(WlLine((7, 1), (10, 1)))) != 2)
        {
            return Say("    runs a column apart on the next row are joined");
        }

        if (WlComponentCount(WlLine((0, 0), (30, 0)).Concat(WlLine((0, 1), (2, 1)))
                .Concat(WlLine((10, 1), (12, 1))).Concat(WlLine((28, 1), (30, 1)))) != 1)
        {
            return Say("    one run over three runs is not one wall");
        }

        // a link of three joins what lies up to three apart, and no further
        if (WlLinkedComponentCount(WlLine((0, 0), (10, 0)).Concat(WlLine((13, 0), (20, 0)))) != 1 ||
            WlLinkedComponentCount(WlLine((0, 0), (10, 0)).Concat(WlLine((14, 0), (20, 0)))) != 2)
        {
            return Say("    a link of three does not join runs three apart on a row and part runs four apart");
        }

        if (WlLinkedComponentCount(WlLine((0, 0), (10, 0)).Concat(WlLine((0, 3), (10, 3)))) != 1 ||
            WlLinkedComponentCount(WlLine((0, 0), (10, 0)).Concat(WlLine((0, 4), (10, 4)))) != 2)
        {
            return Say("    a link of three does not join rows three apart and part rows four apart");
        }

        if (WlLinkedComponentCount(WlLine((0, 0), (10, 0)).Concat(WlLine((13, 3), (20, 3)))) != 1 ||
            WlLinkedComponentCount(WlLine((0, 0), (10, 0)).Concat(WlLine((14, 3), (20, 3)))) != 2)
        {
            return Say("    a link of three does not join a corner three away and part one four away");
        }

        // the walls come out in the same order whichever way round the cells were drawn
        var drawn = WlLine((300, 300), (320, 300)).Concat(WlLine((0, 0), (20, 0)))
            .Concat(WlLine((100, -50), (100, -20))).ToList();
        // Passing 1 as the link reach means only cells that touch, edge or corner, join one wall;
        // the three-cell link checks above use a wider reach inside WlLinkedComponentCount.
        var forward = WallLine.Components(WlSet(drawn), 1).Select(c => c.Runs.First()).ToList();
        var backward = WallLine.Components(WlSet(Enumerable.Reverse(drawn)), 1).Select(c => c.Runs.First()).ToList();
        // Each wall is keyed by its first run, and the expected order sorts by the run's first
        // field, so -50 comes before 0 and 300; the drawing order of the cells must not change it.
        return (forward.SequenceEqual(backward) &&
                forward.SequenceEqual(new[] { new CellRun(-50, 100, 1), new CellRun(0, 0, 21), new CellRun(300, 300, 21) })) ||
               Say("    the walls come in the order " + string.Join(" ", forward));
    }

    // The sketches the method shuts cells in from, each with how many pockets it must find;
    // every answer is also compared with a flood fill
    public static bool Shutting()
    {
        var cases = new List<(string, List<(int, int)>, int)>
        {
            ("a box", WlBox(0, 0, 9, 9), 1),
            // one cell of it switched off, a hole the size of a cell in the wall
            ("a box with a gap", WlBox(0, 0, 9, 9).Where(c => (c.Item1, c.Item2) != (4, 0)).ToList(), 0),
            // a corner cut off, which still leaves a pocket
            ("a box with a corner knocked out",
                WlBox(0, 0, 9, 9).Where(c => (c.Item1, c.Item2) != (0, 0)).ToList(), 1),
            // a diamond drawn from four diagonal lines
            ("a diamond",
                WlLine((10, 0), (20, 10)).Concat(WlLine((20, 10), (10, 20)))
                    .Concat(WlLine((10, 20), (0, 10))).Concat(WlLine((0, 10), (10, 0))).ToList(), 1),
            // a box within a box, which shuts in two pockets
            ("a box in a box", WlBox(0, 0, 30, 30).Concat(WlBox(8, 8, 22, 22)).ToList(), 2),
            // two boxes sharing a side, which shuts in two
            ("a figure of eight", WlBox(0, 0, 20, 10).Concat(WlBox(20, 0, 40, 10)).ToList(), 2),
            // a line shuts in nothing
            ("a line", WlLine((0, 0), (50, 3)), 0),
            // a ring of eight round one cell, which shuts in one
            ("three cells in a row and a ring of eight round nothing", WlBox(0, 0, 2, 2), 1),
            // a bar with two posts under it and another bar below a blank row, which shuts in nothing
            ("a bar, two posts under it, a blank row and another bar",
                WlLine((0, 0), (10, 0)).Concat(new[] { (0, 1), (10, 1) })
                    .Concat(WlLine((0, 3), (10, 3))).ToList(), 0),
            // the mirror of it, which shuts in nothing either
            ("a bar, a blank row, two posts and a bar under them",
                WlLine((0, 0), (10, 0)).Concat(new[] { (0, 2), (10, 2) })
                    .Concat(WlLine((0, 3), (10, 3))).ToList(), 0),
        };

        // a spiral that winds outward - how many pockets it holds is left to the flood fill
        var spiral = new List<(int, int)>();
        for (int i = 0; i < 5; i++)
        {
            // Side lengths grow by four per turn, 4 through 20, and each turn stops two short of
            // closing its top side, so the winding leaves an opening for the flood fill to follow.
            int s = 4 + i * 4;
            spiral.AddRange(WlLine((-s, -s), (s, -s)));
            spiral.AddRange(WlLine((s, -s), (s, s)));
            spiral.AddRange(WlLine((s, s), (-s + 2, s)));
        }

        cases.Add(("a spiral", spiral, -1));

        foreach (var c in cases)
        {
            string name = c.Item1;
            List<(int, int)>? cells = c.Item2;
            int chambers = c.Item3;
            var oracle = WlPocketsByFlood(new HashSet<(int, int)>(cells));
            // Both sides are sorted by cell count, then by the sums of x and z, so the two lists
            // are compared by content and not by the order in which pockets were found.
            var found = WallLine.ShutIn(WlSet(cells)).Select(p => (p.Cells, p.SumX, p.SumZ))
                .OrderBy(p => p.Cells).ThenBy(p => p.SumX).ThenBy(p => p.SumZ).ToList();
            if (!found.SequenceEqual(oracle))
            {
                return Say($"    {name}: the pockets are [{string.Join(" ", found)}], a flood fill finds [{string.Join(" ", oracle)}]");
            }

            // A negative count, as for the spiral, means the fixture sets no expected number and
            // only agreement with the flood fill is checked.
            if (chambers >= 0 && oracle.Count != chambers)
            {
                // This fires when the flood fill itself disagrees with the fixture's count, so the
                // fault lies in the sketch or the oracle rather than in ShutIn.
                return Say($"    FLOOR {name}: the oracle finds {oracle.Count} pockets, the fixture means {chambers}");
            }
        }

        // and a scribble, the sketch a player makes being no fixture's guess at
        var rng = new Random(4242);
        int total = 0;
        for (int t = 0; t < 60; t++)
        {
            var cells = new List<(int, int)>();
            var p = (rng.Next(0, 30), rng.Next(0, 30));
            // Segment counts cycle from 3 to 9, so both short and long polylines are tried.
            for (int n = 0; n < 3 + t % 7; n++)
            {
                var q = (rng.Next(0, 30), rng.Next(0, 30));
                cells.AddRange(WlLine(p, q));
                p = q;
            }

            // Every third scribble is closed back to its first cell, which makes enclosed pockets
            // likely.
            if (t % 3 == 0)
            {
                cells.AddRange(WlLine(p, cells[0])); // sometimes closed back on its own start
            }

            var oracle = WlPocketsByFlood(new HashSet<(int, int)>(cells));
            var found = WallLine.ShutIn(WlSet(cells)).Select(w => (w.Cells, w.SumX, w.SumZ))
                .OrderBy(w => w.Cells).ThenBy(w => w.SumX).ThenBy(w => w.SumZ).ToList();
            if (!found.SequenceEqual(oracle))
            {
                return Say($"    scribble {t}: the pockets are [{string.Join(" ", found)}], a flood fill finds [{string.Join(" ", oracle)}]");
            }

            total += oracle.Count;
        }

        // With few pockets among the scribbles, agreement would mostly be empty lists matching, so
        // a minimum total is required.
        if (total < 6)
        {
            return Say($"    FLOOR: the sixty scribbles shut only {total} pockets in - the fixture does not exercise the method");
        }

        // a long diagonal and two cells far apart shut in nothing, and quickly
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The two cells lie a billion apart; a method that scanned the bounding box would not
        // finish inside the time limit.
        var farCells = WallLine.ShutIn(RunSet.FromRuns(new[] { new CellRun(0, 0, 1), new CellRun(1_000_000_000, 0, 1) }, 0, 0));
        // A single diagonal from (0,0) to (2999,2999) gives 3,000 runs of one cell, each touching
        // the next only at a corner, and it must shut in nothing.
        var diagonal = WallLine.ShutIn(WlSet(WlLine((0, 0), (2999, 2999))));
        // One stopwatch covers both calls, so the 1,500 ms limit applies to their sum.
        if (farCells.Count != 0 || diagonal.Count != 0 || stopwatch.ElapsedMilliseconds > 1500)
        {
            return Say($"    a diagonal of 3,000 cells and two far cells took {stopwatch.ElapsedMilliseconds} ms and shut {farCells.Count + diagonal.Count} pockets in");
        }

        return true;
    }
}
