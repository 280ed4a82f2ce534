using Belnozo.World;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    // The chunks of a plan, whatever order the Dictionary holds them in (HR25).
    //
    // The Dictionary's own order is wrong to trust, so the keys are sorted - by z, then y, then
    // x - and each chunk is hashed by its key and then its blocks. A chunk moved to the wrong
    // key, or a block moved in one, changes the digest.
    static ulong WlHash(Dictionary<(int, int, int), Chunk> chunks)
    {
        ulong h = 14695981039346656037UL;
        foreach ((int cx, int cy, int cz) in
                 chunks.Keys.OrderBy(k => k.Item3).ThenBy(k => k.Item2).ThenBy(k => k.Item1))
        {
            // The signed coordinate is cast to uint so a negative key folds in its
            // two's-complement bits rather than being sign-extended across the ulong.
            h = (h ^ (uint)cx) * 1099511628211UL;
            h = (h ^ (uint)cy) * 1099511628211UL;
            h = (h ^ (uint)cz) * 1099511628211UL;
            // Each block is folded in as one byte, so a chunk whose blocks are reordered or
            // changed gives a different digest even under the same key.
            foreach (BlockType b in chunks[(cx, cy, cz)].Raw)
                h = (h ^ (byte)b) * 1099511628211UL;
        }
        return h;
    }

    // THE GROUND A WALL SHUTS IN, by a plain flood fill over a bitmap of the walls' bounding box,
    // grown by one cell on every side. The flood from the corner is the outside; every other
    // region of open cells is a pocket, given as (cells, sum of x, sum of z) and sorted.
    static List<(long, long, long)> WlPocketsByFlood(HashSet<(int, int)> walls)
    {
        // Min on an empty set throws, so this needs at least one wall cell.
        int x0 = walls.Min(c => c.Item1) - 1;
        int x1 = walls.Max(c => c.Item1) + 1;
        int z0 = walls.Min(c => c.Item2) - 1;
        int z1 = walls.Max(c => c.Item2) + 1;
        int width = x1 - x0 + 1;
        int depth = z1 - z0 + 1;
        bool[,] seen = new bool[width, depth];
        foreach ((int wx, int wz) in walls)
            seen[wx - x0, wz - z0] = true;

        // The grid is one cell wider than the walls on every side, so corner (0,0) is never wall
        // and its flood reaches all the outside ground; what stays unseen afterwards is enclosed.
        Flood(0, 0, null);
        var pockets = new List<(long, long, long)>();
        for (int z = 0; z < depth; z++)
        {
            for (int x = 0; x < width; x++)
            {
                if (seen[x, z])
                    continue;
                long cells = 0;
                long sumX = 0;
                long sumZ = 0;
                // Any cell still unseen here starts a new pocket; the flood marks the whole
                // pocket, so the scan skips its other cells afterwards.
                Flood(x, z, (cx, cz) =>
                {
                    cells++;
                    // Sums are kept in world coordinates, not grid offsets, so they do not depend
                    // on where the bounding box begins.
                    sumX += cx;
                    sumZ += cz;
                });
                pockets.Add((cells, sumX, sumZ));
            }
        }
        // Sorting by size, then the x sum, then the z sum gives an order that does not depend on
        // the scan, so the pocket list can be compared whole.
        return pockets.OrderBy(p => p.Item1).ThenBy(p => p.Item2).ThenBy(p => p.Item3).ToList();

        void Flood(int sx, int sz, Action<int, int>? visit)
        {
            var stack = new Stack<(int, int)>();
            // A cell is marked seen when pushed, not when popped, so each cell enters the stack at
            // most once and is counted in exactly one pocket.
            seen[sx, sz] = true;
            stack.Push((sx, sz));
            while (stack.Count > 0)
            {
                (int px, int pz) = stack.Pop();
                visit?.Invoke(x0 + px, z0 + pz);
                // Only the four edge neighbours are followed, so two wall cells that touch by a
                // corner still block the fill and a diagonal line shuts ground in.
                if (px > 0 && !seen[px - 1, pz]) { seen[px - 1, pz] = true; stack.Push((px - 1, pz)); }
                if (px < width - 1 && !seen[px + 1, pz]) { seen[px + 1, pz] = true; stack.Push((px + 1, pz)); }
                if (pz > 0 && !seen[px, pz - 1]) { seen[px, pz - 1] = true; stack.Push((px, pz - 1)); }
                if (pz < depth - 1 && !seen[px, pz + 1]) { seen[px, pz + 1] = true; stack.Push((px, pz + 1)); }
            }
        }
    }

    static int WallsLine()
    {
        // Each check adds its own result to the total.
        return 0
        + WallsCheck("THE LINE BETWEEN TWO CLICKS IS THE POI BENCH'S RASTER, COPIED (HR55): over fifteen lines - flat, steep, a diagonal, shallow slopes both ways, every direction, one cell, none, a line of exactly 320 steps and one of 321 - the cells WallLine.Cells gives are the cells PoiBlueprint.DrawWall lays, in order; a diagonal is one cell to a step of the longer axis, so a 45-degree line 40 across lays 41 cells and not the 57 of its length", WishTraceLineHasOneReading)
        + WallsCheck("THE PLAN'S RUNS ARE CANONICAL WHATEVER ORDER THE WALL WAS DRAWN IN (HR55): the same cells drawn in two orders, and with overlaps, are the same runs; lines that meet are merged into one run; a cell taken from the middle of a run splits it; drawing a wall and lifting it again gives the plan back; a full 200 x 200 ring is 796 cells in 398 runs - inside the book's 4,096 runs - and a 45-degree wall of a hundred cells is a hundred runs", WishRunsHaveOneForm)
        + WallsCheck("A WALL IS ONE 8-CONNECTED CHAIN OF CELLS (HR28): cells that touch by an edge or a corner are one wall - a diagonal chain, an L, a Y; two lines a cell apart (one cell between them) are two walls, and so are two far apart; a run on the row below that touches only by a corner is joined and one a column further is not; the walls come in the order their first cell appears, however the cells were handed in", Walls)
        + WallsCheck("THE GROUND A WALL SHUTS IN IS WHAT THE FLOOD OF A BITMAP FINDS (HR37): a box, a box with a one-cell gap (open: the ground walks out through it), a diamond of diagonal cells (shut: a step north, south, east or west cannot slip between two cells that touch by a corner), nested boxes (two pockets), a figure of eight, a spiral, a cup with a blank row above and one below it, and sixty random scribbles - the pockets of the run-based method, their areas and sums, are the pockets of a flood fill; a 3,000-cell diagonal and a pair of cells a billion rows apart cost their rows, not their boxes", Shutting)
        + WallsCheck("THE STONE OF A WALL IS ITS FEATURE'S OWN COLUMNS (HR30): the columns WallLine.Stone finds - the curtain's footing, the towers, a gatehouse that overhangs the end of an open wall, a stair - are exactly the columns a stamp of the feature puts any block on, on flat ground; a river across the wall takes its columns out of both (the wall skips the water); the courtyard of a ring is not stone", new WallChecks().StoneIsTheLine);
    }
}
