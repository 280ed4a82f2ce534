using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// Reads a road network the way a builder does: from its shape alone.
/// Where it dead-ends out in the wild, and where its line turns.
///
/// It is a pure function. Nothing here draws, speaks, or remembers.
///
/// The reading works the grid the way a draughtsman would, in two
/// steps, because thickness and shape want opposite treatments.
/// First everything is thinned to a one-cell skeleton: any shape with
/// any area thins, and worn corners smooth out into one clean line.
/// Then the skeleton is walked: bends are the corners sharper than any
/// gentle road curves, and dead ends are line ends that nothing has
/// been built at yet.
/// </summary>
public static class HomesteadRoadAdvice
{
    /// <summary>
    /// Points along the approach either side of a sharp corner over
    /// which it is measured. A stone at the corner itself would be a
    /// mark in the middle of the road; a few cells back, it sits where
    /// a builder would drop it.
    /// </summary>
    public const int BendChord = 8;

    /// <summary>A sharper bend than a gentle road curve.</summary>
    public const double BendDegrees = 50;

    /// <summary>A spur that reaches a fork in fewer cells than this
    /// is pruned away.</summary>
    public const int SpurLength = 5;

    /// <summary>
    /// A junction at least this close to something we have already
    /// suggested to build is not asking again. Far enough that a bend's
    /// actual corner block still counts.
    /// </summary>
    public const int AnchorReach = BendChord;

    /// <summary>
    /// Bounding areas past this are not examined at all. This keeps the
    /// skeleton's working set bounded by what is read rather than by what
    /// is asked, so a caller that hands in the whole root world costs a
    /// scan of its rows and nothing more.
    /// </summary>
    public const long MaxArea = 4_000_000;

    /// <summary>
    /// Thinning converges inside a handful of passes on anything of
    /// road width; this many is a guard against a shape that will not
    /// converge at all.
    /// </summary>
    private const int MaxPasses = 48;

    /// <summary>
    /// Reads <paramref name="roads"/>.
    /// <paramref name="anchored"/> says whether a built structure is
    /// already at a column, so the story being told does not repeat
    /// itself once it has been acted on.
    /// </summary>
    public static RoadAdvice Advise(RunSet roads, Func<int, int, bool> anchored)
    {
        var deadEnds = new List<(int X, int Z)>();
        var bends = new List<(int X, int Z)>();
        var runaway = false;

        foreach (var piece in Pieces(roads))
        {
            // The +3 is the run's width plus one empty cell either side, so the thinning and
            // neighbour scans can read all eight neighbours of any road cell without a bounds
            // check. The long keeps a huge bounding box from overflowing before the area test.
            var w = (long)piece.Bounds.MaxX - piece.Bounds.MinX + 3;
            var h = (long)piece.Bounds.MaxZ - piece.Bounds.MinZ + 3;

            // A piece over the limit is skipped and flagged, not clipped, so the other pieces are
            // still read and the caller learns something was left out.
            if (w * h > MaxArea) { runaway = true; continue; }

            // Origin is one cell before the bounds for the same margin. A null skeleton (no
            // convergence, or a speck) adds nothing.
            Skeleton.Of(piece.Runs, piece.Bounds.MinX - 1, piece.Bounds.MinZ - 1, (int)w, (int)h)?
                .Read(anchored, deadEnds, bends);
        }

        // Pieces() reads a stretch line by line, and a stretch runs in
        // whatever order it was laid, so sort once here rather than
        // trusting every caller with it.
        deadEnds.Sort((a, b) => a.Z != b.Z ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
        // Sorting by Z then X gives the stable order callers see, whatever order the pieces and
        // stretches were found in.
        bends.Sort((a, b) => a.Z != b.Z ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
        return new RoadAdvice(deadEnds, bends, runaway);
    }

    /// <summary>
    /// A network, split the way a player thinks of it: each connected
    /// run of road, with what it actually covers, since a sprawling
    /// root's bounding box can span a sizable fraction of the world
    /// and cost far more to estimate than the network itself.
    ///
    /// Runs on neighbouring rows join when they overlap or touch at a
    /// corner.
    ///
    /// Ordered and sorted, like the rest of this type's inputs, so
    /// which piece wins the tiebreaks inside <see cref="Advise"/> is
    /// not a question of what a hash set enumerated first.
    /// </summary>
    private sealed record Piece(List<CellRun> Runs, RectI Bounds);

    /// <summary>
    /// Splits the runs into 8-connected groups with a union-find over run indices, comparing each
    /// row only with the row above it.
    /// </summary>
    private static List<Piece> Pieces(RunSet roads)
    {
        var runs = roads.Runs.ToList();
        var parent = Enumerable.Range(0, runs.Count).ToArray();

        int Find(int a)
        {
            while (parent[a] != a) a = parent[a] = parent[parent[a]];
            return a;
        }

        var byLevel = new Dictionary<int, List<int>>();
        for (var i = 0; i < runs.Count; i++)
        {
            if (!byLevel.TryGetValue(runs[i].Z, out var level))
                byLevel[runs[i].Z] = level = new List<int>();
            level.Add(i);
        }

        foreach (var (z, indices) in byLevel)
        {
            if (!byLevel.TryGetValue(z + 1, out var above))
                continue;

            // The sweep over the row above assumes both rows list their runs in ascending X0. A
            // run that ends before xs - 1 cannot touch this one or any later one, so lo only moves
            // forward.
            var lo = 0;
            foreach (var i in indices)
            {
                var xs = (long)runs[i].X0;
                // Inclusive end: a run at X0 = 4 with Len 3 covers 4..6.
                var xe = xs + runs[i].Len - 1;

                // Only runs past the edge's start are worth a look,
                // since these are in ascending order of X0.
                while (lo < above.Count &&
                       (long)runs[above[lo]].X0 + runs[above[lo]].Len - 1 < xs - 1)
                    lo++;

                for (var j = lo; j < above.Count; j++)
                {
                    // Touching at a corner counts, so a run starting at xe + 1 still joins; past
                    // that, everything further right is out of reach.
                    if (runs[above[j]].X0 > xe + 1) break;
                    parent[Find(i)] = Find(above[j]);
                }
            }
        }

        var groups = new Dictionary<int, List<CellRun>>();
        for (var i = 0; i < runs.Count; i++)
        {
            var root = Find(i);
            if (!groups.TryGetValue(root, out var g))
                groups[root] = g = new List<CellRun>();
            g.Add(runs[i]);
        }

        var pieces = new List<Piece>();
        // Ordered, not enumerated: this is iteration that reaches
        // decisions (the area limit, the tiebreaks in Advise), so it
        // cannot take the hash set's mood.
        foreach (var group in groups.Values.OrderBy(l => l[0].Z).ThenBy(l => l[0].X0))
        {
            var minX = int.MaxValue;
            var minZ = int.MaxValue;
            var maxX = int.MinValue;
            var maxZ = int.MinValue;
            foreach (var r in group)
            {
                minX = Math.Min(minX, r.X0);
                // Inclusive right edge, matching the inclusive bounds the area estimate adds its
                // margin to.
                maxX = Math.Max(maxX, r.X0 + r.Len - 1);
                minZ = Math.Min(minZ, r.Z);
                maxZ = Math.Max(maxZ, r.Z);
            }

            pieces.Add(new Piece(group, new RectI(minX, minZ, maxX, maxZ)));
        }

        return pieces;
    }

    /// <summary>
    /// A thinned skeleton of one piece, with enough margin around it
    /// that a dead end standing in the open can be told apart from one
    /// at a border. Nothing outside is road, so linking is uniform.
    /// </summary>
    private sealed class Skeleton
    {
        private static readonly int[] DX = { 0, 1, 1, 1, 0, -1, -1, -1 };
        private static readonly int[] DZ = { -1, -1, 0, 1, 1, 1, 0, -1 };

        /// <summary>
        /// Largest clump a line is carried through as a corner or
        /// junction; a bigger one ends the walk.
        /// </summary>
        private const int CornerClump = 12;

        private readonly byte[] _a;
        private readonly int _w, _h;
        private readonly int _originX, _originZ;

        private Skeleton(byte[] a, int w, int h, int originX, int originZ)
        { _a = a; _w = w; _h = h; _originX = originX; _originZ = originZ; }

        /// <summary>A stretch of line between two clumps.</summary>
        private sealed record Stretch(List<int> Cells, int From, int To);

        public static Skeleton Of(IReadOnlyList<CellRun> runs, int originX, int originZ, int w, int h)
        {
            // One byte per cell, 1 for road; the margin row and column stay 0, so neighbour reads
            // near the edge always see open ground.
            var a = new byte[w * h];
            foreach (var r in runs)
            {
                var row = (r.Z - originZ) * w;
                var x = r.X0 - originX;
                for (var i = 0; i < r.Len; i++) a[row + x + i] = 1;
            }

            var skeleton = new Skeleton(a, w, h, originX, originZ);
            // A shape that never stops thinning within MaxPasses is dropped rather than read half
            // thinned.
            if (!skeleton.Thin()) return null;
            skeleton.Tidy();
            // Pruning can leave new steps to tidy, and tidying can expose new short spurs, so the
            // two alternate, at most three prune rounds.
            for (var rounds = 0; rounds < 3 && skeleton.Prune(); rounds++) skeleton.Tidy();

            // A live road is at least a few cells; anything smaller is
            // a speck, not something anyone walks.
            var kept = 0;
            foreach (var cell in a) kept += cell;
            // Fewer than three cells left is not reported at all.
            return kept < 3 ? null : skeleton;
        }

        /// <summary>
        /// Neighbour k as an index offset; valid only for cells off the margin, which every caller
        /// keeps to.
        /// </summary>
        private int Offset(int k) => DZ[k] * _w + DX[k];

        private int Neighbours(int p)
        {
            var n = 0;
            for (var k = 0; k < 8; k++) n += _a[p + Offset(k)];
            return n;
        }

        /// <summary>
        /// Zhang-Suen. Each subiteration removes only simple boundary
        /// cells, never one that connects things, so it converges
        /// to a skeleton that is still connected and correctly placed
        /// for any shape with any area.
        /// </summary>
        private bool Thin()
        {
            var marked = new List<int>();
            for (var pass = 0; pass < MaxPasses; pass++)
            {
                // Both subiterations run every pass; a non-short-circuit | is used so the second
                // still runs when the first changed something.
                var changed = ThinStep(true, marked) | ThinStep(false, marked);
                if (!changed) return true;
            }
            return false;
        }

        private bool ThinStep(bool first, List<int> marked)
        {
            marked.Clear();
            var a = _a;
            int w = _w;

            for (var z = 1; z < _h - 1; z++)
            for (var x = 1; x < w - 1; x++)
            {
                var p = z * w + x;
                if (a[p] == 0) continue;

                var p2 = a[p - w]; var p3 = a[p - w + 1]; var p4 = a[p + 1];
                var p5 = a[p + w + 1]; var p6 = a[p + w]; var p7 = a[p + w - 1];
                var p8 = a[p - 1]; var p9 = a[p - w - 1];

                var n = p2 + p3 + p4 + p5 + p6 + p7 + p8 + p9;
                // A cell with one neighbour is a line end and one with seven or eight is interior;
                // neither is peeled.
                if (n < 2 || n > 6) continue;

                var s = ((p2 == 0 && p3 == 1) ? 1 : 0) + ((p3 == 0 && p4 == 1) ? 1 : 0) +
                        ((p4 == 0 && p5 == 1) ? 1 : 0) + ((p5 == 0 && p6 == 1) ? 1 : 0) +
                        ((p6 == 0 && p7 == 1) ? 1 : 0) + ((p7 == 0 && p8 == 1) ? 1 : 0) +
                        ((p8 == 0 && p9 == 1) ? 1 : 0) + ((p9 == 0 && p2 == 1) ? 1 : 0);
                // Exactly one 0 to 1 change around the ring means the cell is on a single
                // boundary, so removing it cannot split the road.
                if (s != 1) continue;

                // The two subiterations peel opposite sides in turn, which keeps the skeleton
                // centred instead of sliding to one edge.
                if (first ? p2 * p4 * p6 != 0 || p4 * p6 * p8 != 0
                          : p2 * p4 * p8 != 0 || p2 * p6 * p8 != 0) continue;

                marked.Add(p);
            }

            // Removal is deferred until the whole grid is scanned, so every cell in a subiteration
            // is judged against the same picture.
            foreach (var i in marked) a[i] = 0;
            return marked.Count > 0;
        }

        /// <summary>
        /// Where a road cell's only two neighbours also touch one
        /// another, the cell is a step the line does not need. Removing
        /// it smooths worn corners without consulting any threshold: it
        /// preserves connectivity and cannot split the road.
        /// </summary>
        private void Tidy()
        {
            // Capped at 64 passes; each pass removes at least one cell or stops.
            for (var pass = 0; pass < 64; pass++)
            {
                var removed = false;
                for (var z = 1; z < _h - 1; z++)
                for (var x = 1; x < _w - 1; x++)
                {
                    var p = z * _w + x;
                    // Only cells with exactly two neighbours are candidates; line ends and
                    // junctions are left alone.
                    if (_a[p] == 0 || Neighbours(p) != 2) continue;

                    var first = -1;
                    var second = -1;
                    for (var k = 0; k < 8; k++)
                    {
                        if (_a[p + Offset(k)] == 0) continue;
                        if (first < 0) first = k; else second = k;
                    }

                    // Neighbouring by position, rather than by
                    // comparing indices, because 7 and 0 sit next to
                    // one another too.
                    if (Math.Abs(DX[first] - DX[second]) <= 1 &&
                        Math.Abs(DZ[first] - DZ[second]) <= 1)
                    {
                        _a[p] = 0;
                        removed = true;
                    }
                }
                if (!removed) return;
            }
        }

        /// <summary>
        /// Removes spurs too short to be a fork anyone walks: a dead-end
        /// branch that reaches a junction in fewer than
        /// <see cref="SpurLength"/> cells. Returns whether anything was
        /// removed, so <see cref="Of"/> can stop once there is nothing
        /// left to prune.
        /// </summary>
        private bool Prune()
        {
            var removed = false;
            var trail = new List<int>();
            for (var z = 1; z < _h - 1; z++)
            for (var x = 1; x < _w - 1; x++)
            {
                var p = z * _w + x;
                if (_a[p] == 0 || Neighbours(p) != 1) continue;

                trail.Clear();
                trail.Add(p);
                var prev = -1;
                var at = p;
                var fork = false;
                // Walks at most SpurLength steps inward from a line end; a fork is a neighbour
                // with three or more neighbours.
                while (trail.Count <= SpurLength)
                {
                    var next = -1;
                    for (var k = 0; k < 8; k++)
                    {
                        var q = at + Offset(k);
                        // trail.Contains is linear, but the trail is never longer than SpurLength
                        // + 1.
                        if (_a[q] == 0 || q == prev || trail.Contains(q)) continue;
                        next = q;
                        break;
                    }
                    if (next < 0) break;
                    if (Neighbours(next) >= 3) { fork = true; break; }

                    prev = at;
                    at = next;
                    trail.Add(at);
                }

                // Only a short dead-end branch that reaches a fork is removed; a free-standing
                // short line has no fork and stays.
                if (!fork || trail.Count >= SpurLength) continue;

                // The fork cell itself is not in the trail, so the junction survives the removal.
                foreach (var q in trail) _a[q] = 0;
                removed = true;
            }
            return removed;
        }

        /// <summary>
        /// Walks the skeleton and reports what it says about the road:
        /// dead ends with no onward line, and sharp bends.
        /// </summary>
        public void Read(
            Func<int, int, bool> anchored,
            List<(int X, int Z)> deadEnds,
            List<(int X, int Z)> bends)
        {
            // Junctions are where three or more lines meet; an isolated
            // cell is both ends at once. Clump each (8-connected, since
            // an X crossing only meets corner to corner) and follow
            // stretches between clumps.
            bool IsJunction(int p) => _a[p] != 0 && Neighbours(p) != 2;
            var bendsBefore = bends.Count;

            // Clumps are found by flood fill over 8-connected junction cells; clumpOf maps each
            // cell to its clump index.
            var clumpOf = new Dictionary<int, int>();
            var clumps = new List<List<int>>();
            for (var z = 1; z < _h - 1; z++)
            for (var x = 1; x < _w - 1; x++)
            {
                var p = z * _w + x;
                if (!IsJunction(p) || clumpOf.ContainsKey(p)) continue;
                var members = new List<int> { p };
                clumpOf[p] = clumps.Count;
                for (var i = 0; i < members.Count; i++)
                {
                    var q = members[i];
                    for (var k = 0; k < 8; k++)
                    {
                        var r = q + Offset(k);
                        // TryAdd both checks and claims the cell, so no cell joins two clumps.
                        if (IsJunction(r) && clumpOf.TryAdd(r, clumps.Count)) members.Add(r);
                    }
                }
                clumps.Add(members);
            }

            var stretches = new List<Stretch>();
            var seen = new HashSet<int>();
            foreach (var clump in clumps)
            foreach (var start in clump)
            for (var k = 0; k < 8; k++)
            {
                var first = start + Offset(k);
                // Stretches start from each clump cell toward a non-junction neighbour; marking
                // cells as seen keeps one stretch from being traced again from its other end.
                if (_a[first] == 0 || IsJunction(first) || seen.Contains(first)) continue;

                var cells = new List<int> { start, first };
                seen.Add(first);
                var previous = start;
                var current = first;
                int finish;
                while (true)
                {
                    var next = Onward(current, previous);
                    // A walk that runs out without reaching a junction is dropped; in a tidied
                    // skeleton a stretch ends at a clump.
                    if (next < 0) { finish = -1; break; }
                    cells.Add(next);
                    if (IsJunction(next)) { finish = next; break; }
                    seen.Add(next);
                    previous = current;
                    current = next;
                }
                // From and To may be the same clump, which is how a ring through one junction
                // appears.
                if (finish >= 0) stretches.Add(new Stretch(cells, clumpOf[start], clumpOf[finish]));
            }

            var incident = Enumerable.Range(0, clumps.Count).Select(_ => new List<int>()).ToArray();
            for (var i = 0; i < stretches.Count; i++)
            {
                incident[stretches[i].From].Add(i);
                incident[stretches[i].To].Add(i);
            }

            // A clump with a single stretch is the end of a line. Report
            // the cell of it furthest from where the stretch comes in,
            // unless something is already built there.
            for (var i = 0; i < clumps.Count; i++)
            {
                if (incident[i].Count != 1) continue;
                var s = stretches[incident[i][0]];
                // The cell where the stretch enters the clump; distances are taken from it.
                var from = s.From == i ? s.Cells[0] : s.Cells[^1];
                int nearest = clumps[i][0];
                // Despite the name, this keeps the clump cell furthest from the entry, the tip of
                // the end.
                long best = -1;
                foreach (var cell in clumps[i])
                {
                    long dxc = cell % _w - from % _w;
                    long dzc = cell / _w - from / _w;
                    var d2 = dxc * dxc + dzc * dzc;
                    if (d2 > best) { best = d2; nearest = cell; }
                }

                var (x, z) = At(nearest);
                // Only dead ends with nothing already built at that column are reported.
                if (!anchored(x, z)) deadEnds.Add((x, z));
            }

            // A stretch that ends where it began is a ring: one clump
            // left as the skeleton closes on itself. When that clump is
            // small enough to be a corner or junction, carry the line
            // through the clump back to its start and read the whole
            // ring as a loop. Anything bigger is walked like any other
            // line.
            var used = new bool[stretches.Count];

            // A clump joined by exactly two different stretches, and small enough, is a corner the
            // line passes through rather than a real junction.
            bool SingleStranded(int c) =>
                incident[c].Count == 2 &&
                incident[c][0] != incident[c][1] &&
                clumps[c].Count <= CornerClump;

            List<int> Walk(int firstStretch, bool forward)
            {
                var points = new List<int>();
                var at = firstStretch;
                while (true)
                {
                    used[at] = true;
                    var s = stretches[at];
                    // Reversing a copy keeps the stretch's own cell list untouched.
                    var cells = forward ? s.Cells : s.Cells.AsEnumerable().Reverse().ToList();
                    var reach = forward ? s.To : s.From;
                    // The first cell of a later stretch duplicates the clump cell already added,
                    // so it is skipped.
                    points.AddRange(points.Count == 0 ? cells : cells.Skip(1));
                    if (!SingleStranded(reach)) return points;

                    var next = incident[reach].FirstOrDefault(j => j != at && !used[j], -1);
                    if (next < 0) return points;

                    var onwardStretch = stretches[next];
                    var into = onwardStretch.From == reach;
                    var enter = into ? onwardStretch.Cells : onwardStretch.Cells.AsEnumerable().Reverse().ToList();
                    // The clump path's first cell is already the last point added, so it is
                    // skipped too.
                    points.AddRange(ThroughClump(clumps[reach], points[^1], enter[0]).Skip(1));
                    at = next;
                    forward = into;
                }
            }

            for (var i = 0; i < stretches.Count; i++)
            {
                if (used[i]) continue;
                var s = stretches[i];
                // A self-loop on a small clump that only it touches is a closed ring, read
                // circularly.
                if (s.From == s.To && incident[s.From].Count == 2 &&
                    clumps[s.From].Count <= CornerClump)
                {
                    used[i] = true;
                    var ring = new List<int>(s.Cells);
                    // The path through the clump drops both ends because they are already the
                    // ring's first and last cells.
                    ring.AddRange(ThroughClump(clumps[s.From], s.Cells[^1], s.Cells[0]).Skip(1).SkipLast(1));
                    FindBends(ring.Select(At).ToList(), true, bends);
                }
                else if (!SingleStranded(s.From) || !SingleStranded(s.To))
                    FindBends(Walk(i, !SingleStranded(s.From)).Select(At).ToList(), false, bends);
            }

            // Whatever is left is a loop of stretches joined through
            // small clumps, with no end to start a walk from.
            for (var i = 0; i < stretches.Count; i++)
                if (!used[i])
                    FindBends(Walk(i, true).Select(At).ToList(), true, bends);

            // Anything left over is a loop with no junction at all: a
            // filled region read down to its own one-cell outline. Walk
            // the ring itself.
            var handled = new HashSet<int>(seen);
            for (var z = 1; z < _h - 1; z++)
            for (var x = 1; x < _w - 1; x++)
            {
                var p = z * _w + x;
                if (_a[p] == 0 || IsJunction(p) || handled.Contains(p)) continue;

                var ring = new List<int> { p };
                handled.Add(p);
                var previous = -1;
                var current = p;
                while (true)
                {
                    var next = Onward(current, previous);
                    // Stops on returning to the start or on a break.
                    if (next < 0 || next == p) break;
                    ring.Add(next);
                    handled.Add(next);
                    previous = current;
                    current = next;
                }
                FindBends(ring.Select(At).ToList(), true, bends);
            }

            // A bend with something already built at it is not asked about again.
            for (var i = bends.Count - 1; i >= bendsBefore; i--)
                if (anchored(bends[i].X, bends[i].Z)) bends.RemoveAt(i);
        }

        /// <summary>
        /// The shortest line through a clump from one of its cells to
        /// another, stepping only on the clump's cells. Where there is
        /// none, the two are simply joined.
        /// </summary>
        private List<int> ThroughClump(List<int> clump, int from, int to)
        {
            // A path from a cell to itself is that single cell.
            if (from == to) return new List<int> { from };

            var cells = new HashSet<int>(clump);
            var parent = new Dictionary<int, int> { [from] = -1 };
            var queue = new Queue<int>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                if (p == to) break;
                for (var k = 0; k < 8; k++)
                {
                    var q = p + Offset(k);
                    if (!cells.Contains(q) || !parent.TryAdd(q, p)) continue;
                    queue.Enqueue(q);
                }
            }

            var path = new List<int>();
            // If the clump does not connect the two cells, they are joined directly, and the point
            // list jumps.
            if (!parent.ContainsKey(to)) return new List<int> { from, to };
            var at = to;
            while (at != -1) { path.Add(at); at = parent[at]; }
            path.Reverse();
            return path;
        }

        private int Onward(int current, int previous)
        {
            for (var k = 0; k < 8; k++)
            {
                var q = current + Offset(k);
                // The first neighbour in DX/DZ order that is not where the walk came from; on a
                // one-cell line that is the only way on.
                if (_a[q] != 0 && q != previous) return q;
            }
            return -1;
        }

        /// <summary>
        /// Converts a grid index back to world columns, e.g. index 2w + 5 with origin (10, 20)
        /// gives (15, 22).
        /// </summary>
        private (int X, int Z) At(int p) => (_originX + p % _w, _originZ + p / _w);

        /// <summary>
        /// Measures the turn at each point by the angle between the
        /// road a chord back and a chord on, so it is indifferent to
        /// how long any one cell is stretched. A loop has no ends, so
        /// every point of it is measured, wrapping around. Each bend
        /// keeps its sharpest place rather than the first one.
        /// </summary>
        private static void FindBends(List<(int X, int Z)> points, bool circular, List<(int X, int Z)> bends)
        {
            var n = points.Count;
            // An open line needs a chord of BendChord points on each side of at least one point,
            // so 17 points at BendChord 8.
            if (!circular && n < 2 * BendChord + 1) return;
            if (circular && n < 2 * BendChord) return;

            double Turn(int i)
            {
                // Wraps negative indices: with n = 20, i = 3 gives behind = 15.
                var behind = circular ? ((i - BendChord) % n + n) % n : i - BendChord;
                var ahead = circular ? (i + BendChord) % n : i + BendChord;

                var ux = points[i].X - points[behind].X;
                var uz = points[i].Z - points[behind].Z;
                var vx = points[ahead].X - points[i].X;
                var vz = points[ahead].Z - points[i].Z;
                var lu = Math.Sqrt(ux * ux + uz * uz);
                var lv = Math.Sqrt(vx * vx + vz * vz);
                // A chord of zero length has no direction, so that point counts as straight.
                if (lu < 1e-9 || lv < 1e-9) return 0;
                return Math.Acos(Math.Clamp((ux * vx + uz * vz) / (lu * lv), -1, 1));
            }

            // 50 degrees is about 0.873 radians; a turn must exceed it to count.
            var threshold = BendDegrees * Math.PI / 180;

            int first, last;
            if (circular)
            {
                // Start the walk from the straightest place, so no
                // bend is split across the seam where the ring closes.
                var start = 0;
                var most = double.MaxValue;
                for (var i = 0; i < n; i++)
                {
                    var turn = Turn(i);
                    if (turn < most) { most = turn; start = i; }
                }

                var ring = new List<(int X, int Z)>();
                ring.AddRange(points.Skip(start));
                ring.AddRange(points.Take(start));
                points = ring;
                first = 0;
                last = n - 1;
            }
            else
            {
                first = BendChord;
                last = n - 1 - BendChord;
            }

            var bestAt = -1;
            var bestLast = int.MinValue;
            var bestTurn = 0.0;

            for (var i = first; i <= last; i++)
            {
                var turn = Turn(i);
                if (turn <= threshold) continue;

                // Turns above the threshold more than a chord apart are separate bends; the
                // sharpest place of the one before is recorded first.
                if (bestAt >= 0 && i - bestLast > BendChord)
                {
                    bends.Add(points[bestAt]);
                    bestAt = -1;
                    bestTurn = 0;
                }

                if (turn > bestTurn) { bestTurn = turn; bestAt = i; }
                bestLast = i;
            }

            // Records the last bend, which the loop leaves pending.
            if (bestAt >= 0) bends.Add(points[bestAt]);
        }
    }
}
