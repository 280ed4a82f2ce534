namespace Belnozo.World.Features;

/// <summary>
/// The stockade around a town that gets one.
/// </summary>
public static class VillageWall
{
    /// <summary>How many blocks beyond the village's own footprint the wall runs.</summary>
    public const int Spread = 1;

    /// <summary>How many blocks the lightest post stands proud of the ground.</summary>
    public const int Height = 11;

    /// <summary>The walkable height above the crest everything else is set by.</summary>
    public const int Deck = 6;

    /// <summary>Axis-aligned length of a wall piece.</summary>
    public const int PieceLength = 8;

    /// <summary>The gatehouse is wider than a piece, and the post over it carries the arch.</summary>
    public const int GatehouseLength = 15;

    public const int GatehouseReach = 7;

    public const int StairLength = 7;

    public const int Footing = 6;

    public const int TowerSpread = 3;

    public const int TowerRise = 4;

    /// <summary>How many blocks along a run between regularly spaced towers.</summary>
    public const int TowerEvery = 24;

    /// <summary>The closest two towers may stand, in Chebyshev distance.</summary>
    public const int TowerApart = 10;

    public const int GateWidth = 5;

    public const int GateHeight = 5;

    /// <summary>How many blocks along the run either side of a gateway its towers stand.</summary>
    public const int GateTowerOffset = 5;

    public const int GateReach = 3;

    /// <summary>
    /// The wall's blocks, split into runs by walking from an end to each next neighbouring
    /// block, longest run first.
    /// </summary>
    public static List<List<(int X, int Z)>> Runs(IEnumerable<(int X, int Z)> cells)
    {
        var left = new HashSet<(int X, int Z)>(cells);
        var runs = new List<List<(int X, int Z)>>();
        while (left.Count > 0)
        {
            //Start at a free block if one exists, since a corner block touching two runs is not
            //an end of either.
            var at = left.FirstOrDefault(
                c => left.Count(n => n != c && Math.Abs(n.X - c.X) <= 1 && Math.Abs(n.Z - c.Z) <= 1) <= 1,
                left.First());
            var run = new List<(int X, int Z)>();
            while (true)
            {
                run.Add(at);
                left.Remove(at);
                //Prefer a face neighbour over a diagonal so the path does not cut the corner the
                //other arm comes round.
                if (Neighbours(at, left).OrderBy(c => Math.Abs(c.X - at.X) + Math.Abs(c.Z - at.Z)).Cast<(int, int)?>().FirstOrDefault() is not (int, int) next)
                    break;
                at = next;
            }
            runs.Add(run);
        }
        // The sort is stable, so runs of equal length keep the order they were found in.
        return runs.OrderByDescending(r => r.Count).ToList();
    }

    private static IEnumerable<(int X, int Z)> Neighbours((int X, int Z) at, HashSet<(int X, int Z)> among)
    {
        for (var dz = -1; dz <= 1; dz++)
        for (var dx = -1; dx <= 1; dx++)
        {
            if (dx == 0 && dz == 0) continue;
            var c = (at.X + dx, at.Z + dz);
            if (among.Contains(c))
                yield return c;
        }
    }

    /// <summary>
    /// Where the catapult towers go along one run.
    /// </summary>
    /// <remarks>
    /// Either side of every gateway, at the free ends of an open run, where the run turns, and
    /// then every <see cref="TowerEvery"/> blocks; never two closer than <see cref="TowerApart"/>.
    /// </remarks>
    public static List<(int X, int Z)> Towers(IReadOnlyList<(int X, int Z)> run, IEnumerable<(int X, int Z)> gates)
    {
        var towers = new List<(int X, int Z)>();
        if (run.Count == 0) return towers;

        // Gate towers are placed first, so they take precedence. Place rejects every later
        // candidate within TowerApart of one already placed.
        foreach (var g in gates)
            if (NearestOn(run, g) is int i and >= 0)
                foreach (var side in new[] { -GateTowerOffset, GateTowerOffset })
                    if (i + side is int t && t >= 0 && t < run.Count)
                        Place(run[t]);

        // The ends count as free when the first and last cells are more than one block apart,
        // which means the loop does not close. Runs of one or two cells always get end towers.
        if (run.Count <= 2 || Math.Max(Math.Abs(run[0].X - run[^1].X), Math.Abs(run[0].Z - run[^1].Z)) > 1)
        {
            Place(run[0]);
            Place(run[^1]);
        }

        // TowerEvery / 6 is 4, so the heading four blocks back is compared with the heading four
        // blocks ahead. This means a one-block jog does not read as a turn. The loop skips the
        // first and last four cells.
        for (var i = TowerEvery / 6; i + TowerEvery / 6 < run.Count; i++)
        {
            var back = (run[i].X - run[i - TowerEvery / 6].X, run[i].Z - run[i - TowerEvery / 6].Z);
            var on = (run[i + TowerEvery / 6].X - run[i].X, run[i + TowerEvery / 6].Z - run[i].Z);

            if (Turns(back, on))
                Place(run[i]);
        }

        // Regular spacing counts from index 0: 0, 24, 48 and so on. Any of these that fall within
        // TowerApart of a gate, end or turn tower are dropped.
        for (var i = 0; i < run.Count; i += TowerEvery)
            Place(run[i]);

        return towers;

        bool Place((int X, int Z) at)
        {
            // The distance is Chebyshev, so a candidate nine blocks away diagonally is still
            // rejected.
            if (towers.Any(t => Math.Max(Math.Abs(t.X - at.X), Math.Abs(t.Z - at.Z)) < TowerApart))
                return false;
            towers.Add(at);
            return true;
        }
    }

    /// <summary>
    /// What is actually built along a run, once a gateway has swallowed the towers that landed
    /// near it.
    /// </summary>
    public static List<(int X, int Z)> Standing(IReadOnlyList<(int X, int Z)> run, IReadOnlyList<(int X, int Z)> gates)
    {
        var swallowed = gates.Select(g => NearestOn(run, g)).Where(i => i >= 0).ToList();

        return Towers(run, gates)
            .Where(t => NearestOn(run, t) is int at
                     && at >= 0
                     && !swallowed.Any(g => Math.Abs(g - at) <= GatehouseReach))
            .ToList();
    }

    /// <summary>
    /// Whether the heading changes by more than 45 degrees between the two steps.
    /// </summary>
    private static bool Turns((int X, int Z) back, (int X, int Z) on)
    {
        var ab = MathF.Sqrt(back.X * back.X + back.Z * back.Z);
        var bb = MathF.Sqrt(on.X * on.X + on.Z * on.Z);
        if (ab < 1e-3f || bb < 1e-3f) return false;
        // 0.7071 is cos 45°. A zero-length step never counts as a turn.
        return (back.X * on.X + back.Z * on.Z) / (ab * bb) < 0.7071f;
    }

    /// <summary>
    /// Which cell of a run is nearest a point, in Chebyshev distance, or -1 when none is within
    /// three blocks.
    /// </summary>
    public static int NearestOn(IReadOnlyList<(int X, int Z)> run, (int X, int Z) at)
    {
        var best = -1;
        var bestDist = int.MaxValue;
        for (var i = 0; i < run.Count; i++)
        {
            var dist = Math.Max(Math.Abs(run[i].X - at.X), Math.Abs(run[i].Z - at.Z));
            if (dist < bestDist)
            {
                best = i;
                bestDist = dist;
            }
        }
        // Ties keep the earliest index. A point more than three blocks from every cell of the run
        // is treated as not on it at all.
        return bestDist > 3 ? -1 : best;
    }

    /// <summary>
    /// One of a run split at its bends: a stretch all going the same way.
    /// </summary>
    public readonly record struct Segment(int Start, int Count, int DirX, int DirZ)
    {
        /// <summary>The index into the run of this piece's first block.</summary>
        public int Start { get; init; } = Start;

        /// <summary>How many blocks it covers.</summary>
        public int Count { get; init; } = Count;

        /// <summary>The direction of travel along it, -1..1 on each axis.</summary>
        public int DirX { get; init; } = DirX;

        public int DirZ { get; init; } = DirZ;
    }

    /// <summary>
    /// Splits a run at its bends -- a change of heading starts another piece.
    /// </summary>
    public static List<Segment> Segments(IReadOnlyList<(int X, int Z)> run)
    {
        var segments = new List<Segment>();
        var i = 0;
        while (i < run.Count)
        {
            var dx = 0;
            var dz = 0;
            var end = i;
            for (; end + 1 < run.Count; end++)
            {
                var stepX = run[end + 1].X - run[end].X;
                var stepZ = run[end + 1].Z - run[end].Z;
                // A diagonal step or a gap ends the piece. A piece that starts on a diagonal keeps
                // the direction (0, 0) and covers one block.
                if (Math.Abs(stepX) + Math.Abs(stepZ) != 1)
                    break;
                if (dx == 0 && dz == 0) { dx = stepX; dz = stepZ; continue; }
                if (stepX != dx || stepZ != dz) break;
            }
            segments.Add(new(i, end - i + 1, dx, dz));
            // The bend block belongs to the earlier piece. The next piece starts after it.
            i = end + 1;
        }
        return segments;
    }

    /// <summary>
    /// A block's own step along the wall it is standing on, measured across two blocks either side.
    /// </summary>
    public static (int X, int Z) Tangent(IReadOnlyList<(int X, int Z)> run, int at)
    {
        var i = Math.Max(0, at - 2);
        // The window is clamped at the ends of the run. A one-block run gives (0, 0).
        var j = Math.Min(run.Count - 1, at + 2);
        return (run[j].X - run[i].X, run[j].Z - run[i].Z);
    }

    /// <summary>
    /// The tangent at a block snapped to its dominant axis.
    /// </summary>
    public static (int X, int Z) Bearing(IReadOnlyList<(int X, int Z)> run, int at)
    {
        var (tx, tz) = Tangent(run, at);
        // On an exact diagonal, X wins. A zero tangent snaps to (1, 0).
        if (Math.Abs(tx) >= Math.Abs(tz))
            return (tx < 0 ? -1 : 1, 0);

        return (0, Math.Sign(tz));
    }

    /// <summary>
    /// The rotation the blueprint is stamped with, in <see cref="Rotation"/>'s clockwise
    /// convention.
    /// </summary>
    public static int RotationFor(int dirX, int dirZ) => (dirX, dirZ) switch
    {
        ( > 0, _) => (int)Rotation.None,
        (_, > 0) => (int)Rotation.Clockwise90,
        ( < 0, _) => (int)Rotation.Half,
        _ => (int)Rotation.CounterClockwise90
    };

    /// <summary>
    /// The side of a step that faces out of the village once a run is oriented.
    /// </summary>
    public static (int X, int Z) Outward(int dirX, int dirZ) => (-dirZ, dirX);

    /// <summary>
    /// The run turned, if need be, so that its <see cref="Outward"/> side faces away from the
    /// village's centre, summed over every step rather than settled by one.
    /// </summary>
    public static List<(int X, int Z)> Orient(IReadOnlyList<(int X, int Z)> run, int centreX, int centreZ)
    {
        long lead = 0;
        for (var i = 0; i + 1 < run.Count; i++)
        {
            // Sign reduces each step to -1..1 per axis, so a gap in the run weighs no more than a
            // single step.
            var (stepX, stepZ) = (Math.Sign(run[i + 1].X - run[i].X), Math.Sign(run[i + 1].Z - run[i].Z));
            var (outX, outZ) = Outward(stepX, stepZ);
            // This sums how far each outward side points away from the centre, weighted by the
            // block's offset. The sum is held in a long so large coordinates over long runs cannot
            // overflow.
            lead += (long)outX * (run[i].X - centreX) + (long)outZ * (run[i].Z - centreZ);
        }

        // The input run is copied, so the caller's list is never reordered.
        var oriented = new List<(int X, int Z)>(run);
        // A negative sum means the outward sides mostly face the centre. Reversing the run turns
        // them all round. A sum of exactly zero leaves the run as it is.
        if (lead < 0) oriented.Reverse();
        return oriented;
    }
}
