/*
 * Turns lake depressions into water surfaces on a grid of 4-unit cells, and separately bends
 * smoothed river courses sideways over arc-length intervals held as lobes. BuildLakes groups
 * drainage nodes by lake depression and draws each lake in parallel through DrawLake. DrawLake
 * calls CellsOf and may retry at lower levels, sinking the outlet profile each time. The results
 * are packed into one shared wet bitset and one shore edge list. CellsOf reads terrain height per
 * 4×4 block, refines near the level or the mask border, drops cells the outlet claims, flood-fills
 * from the lowest node, then grows the shore and trims the window. Counters go to _stats, with
 * Interlocked updates from the parallel work.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    /// <summary>
    /// Rebuilds every per-point array of the course in one pass. Each original point is emitted,
    /// pushed along its lobe's normal if its arc lies strictly inside a lobe. Long gaps that touch
    /// a lobe get interpolated points, so the bulge is sampled no more than about 12 arc units
    /// apart. Arc(course) runs at the end because moved and inserted points change the arc lengths.
    /// </summary>
    private static void ApplyLobes(SmoothCourse course, List<Lobe> lobes)
    {
        // Sorting by start lets Emit advance a single cursor, since points are emitted in
        // non-decreasing arc order.
        lobes.Sort((a, b) => a.From.CompareTo(b.From));
        int n = course.X.Length;
        // The n + 64 capacity only leaves room for inserted points; the lists still grow past it
        // if needed.
        var x = new List<float>(n + 64);
        var z = new List<float>(n + 64);
        var q = new List<float>(n + 64);
        var node = new List<int>(n + 64);
        var flags = new List<CoursePointFlags>(n + 64);
        var offset = new List<float>(n + 64);
        var normalX = new List<float>(n + 64);
        var normalZ = new List<float>(n + 64);
        var moved = new List<bool>(n + 64);
        var baseX = new List<float>(n + 64);
        var baseZ = new List<float>(n + 64);
        int at = 0;
        // Pin arcs are taken from the course before any point moves; PinFade scales each push by
        // them.
        float[] pins = PinArcs(course);

        // Appends one point to all eleven lists. already, stoodX and stoodZ carry an earlier
        // displacement so the stored base stays the earlier undisplaced position. inserted marks
        // interpolated points, which count as moved even when no push applies.
        void Emit(float px, float pz, float s, float pq, int pnode, CoursePointFlags pflags, float poffset, float pnx, float pnz, bool already, float stoodX, float stoodZ, bool inserted)
        {
            // Skips lobes that end before s; one forward cursor suffices only because calls arrive
            // in non-decreasing s.
            while (at < lobes.Count && lobes[at].To < s)
                at++;
            // For a point not moved earlier, the base is its incoming position, taken before this
            // lobe's push.
            float standX = already ? stoodX : px;
            float standZ = already ? stoodZ : pz;
            bool shifted = already || inserted;
            // Pin points are never pushed, and the open interval leaves both lobe ends in place.
            // Only the lobe under the cursor is tested.
            if (at < lobes.Count && (pflags & CoursePointFlags.Pin) == 0 && s > lobes[at].From && s < lobes[at].To)
            {
                Lobe lobe = lobes[at];
                // along runs 0..1 across the lobe, and sin² gives a bump that is zero at both ends
                // and peaks mid-lobe. With From 100, To 140 and s 120, along is 0.5, bulge is 1
                // and push is Sign × Amplitude × PinFade.
                float along = (s - lobe.From) / (lobe.To - lobe.From);
                float bulge = MathF.Sin(MathF.PI * along);
                float push = lobe.Sign * lobe.Amplitude * bulge * bulge * PinFade(pins, s);
                // A zero push, from zero amplitude or full fade, leaves the moved flag as it was.
                if (push != 0f)
                {
                    px += lobe.NormalX * push;
                    pz += lobe.NormalZ * push;
                    shifted = true;
                }
            }
            x.Add(px);
            z.Add(pz);
            q.Add(pq);
            node.Add(pnode);
            flags.Add(pflags);
            offset.Add(poffset);
            normalX.Add(pnx);
            normalZ.Add(pnz);
            moved.Add(shifted);
            baseX.Add(standX);
            baseZ.Add(standZ);
        }

        bool Overlaps(float s0, float s1)
        {
            foreach (Lobe lobe in lobes)
            {
                if (lobe.To > s0 && lobe.From < s1)
                    return true;
            }
            return false;
        }

        // A Moved array of any other length means no earlier displacement, so BaseX and BaseZ are
        // read only when it matches the point count.
        bool WasMoved(int i) => course.Moved.Length == n && course.Moved[i];

        for (int i = 0; i < n; i++)
        {
            bool wasMoved = WasMoved(i);
            Emit(course.X[i], course.Z[i], course.Arc[i], course.Q[i], course.Node[i], course.Flags[i], course.Offset[i], course.NormalX[i], course.NormalZ[i],
                wasMoved, wasMoved ? course.BaseX[i] : 0f, wasMoved ? course.BaseZ[i] : 0f, false);
            // The last point has no following gap to fill.
            if (i == n - 1)
                break;
            float from = course.Arc[i];
            float to = course.Arc[i + 1];
            // Only gaps longer than 12 arc units that overlap some lobe are split; other long gaps
            // stay as they are.
            if (to - from > 12f && Overlaps(from, to))
            {
                // The extra points split the gap evenly: a gap of 30 gives ceil(2.5) − 1 = 2
                // points, at t = 1/3 and 2/3, 10 units apart.
                int extra = (int)MathF.Ceiling((to - from) / 12f) - 1;
                for (int k = 1; k <= extra; k++)
                {
                    float t = (float)k / (extra + 1);
                    // Inserted points interpolate position, arc and Q linearly and get node −1, no
                    // flags, and zero offset and normal. Their arc value lets Emit place them
                    // inside a lobe.
                    Emit(course.X[i] + (course.X[i + 1] - course.X[i]) * t,
                        course.Z[i] + (course.Z[i + 1] - course.Z[i]) * t,
                        from + (to - from) * t,
                        course.Q[i] + (course.Q[i + 1] - course.Q[i]) * t,
                        -1, CoursePointFlags.None, 0f, 0f, 0f, false, 0f, 0f, true);
                }
            }
        }

        // All arrays are replaced together, so every per-point array keeps the same length.
        course.X = x.ToArray();
        course.Z = z.ToArray();
        course.Q = q.ToArray();
        course.Node = node.ToArray();
        course.Flags = flags.ToArray();
        course.Offset = offset.ToArray();
        course.NormalX = normalX.ToArray();
        course.NormalZ = normalZ.ToArray();
        course.Moved = moved.ToArray();
        course.BaseX = baseX.ToArray();
        course.BaseZ = baseZ.ToArray();
        Arc(course);
    }

    /// <summary>
    /// Draws every lake depression that owns at least one drainage node and packs the drawn lakes
    /// into a LakeBuild. Lakes with no wet cell are dropped, so indices in the result differ from
    /// positions in order; _drawnLakeOf maps a depression id to its index.
    /// </summary>
    private LakeBuild BuildLakes()
    {
        Depression[] basins = _workingDepressions;
        var members = new Dictionary<int, List<int>>();
        // Collects the drainage nodes of each lake-kind depression; a negative DepId means the
        // node is in no depression.
        for (int i = 0; i < _drainage.DepId.Length; i++)
        {
            short dep = _drainage.DepId[i];
            if (dep >= 0 && basins[dep].Kind == DepressionKind.Lake)
            {
                if (!members.TryGetValue(dep, out List<int> list))
                    members[dep] = list = new List<int>();
                list.Add(i);
            }
        }
        var order = new List<int>(members.Keys);
        // Sorting the ids fixes the lake order, so the packed output does not depend on dictionary
        // order or thread timing.
        order.Sort();

        var outletOf = new Dictionary<int, int>();
        // A lake's outlet is the first course whose UpstreamLake names it; TryAdd keeps that first
        // one. Lakes with none get −1 below.
        for (int i = 0; i < _drainage.Courses.Length; i++)
        {
            int lake = _drainage.Courses[i].UpstreamLake;
            if (lake >= 0)
                outletOf.TryAdd(lake, i);
        }

        var built = new LakeCells[order.Count];
        long heightCalls = 0L;
        // Each worker sums height reads in its own counter, which starts at 0 and is added to
        // heightCalls once when that worker finishes. built[i] is written only by iteration i.
        System.Threading.Tasks.Parallel.For(0, order.Count, Parallel(),
            () => 0L,
            (i, _, local) =>
            {
                built[i] = DrawLake(order[i], members[order[i]], outletOf.GetValueOrDefault(order[i], -1), ref local);
                return local;
            },
            local => Interlocked.Add(ref heightCalls, local));
        _stats.LakeHeightCalls = heightCalls;

        var lakes = new List<LakeWater>(order.Count);
        var wetBits = new List<ulong>();
        var edges = new List<ShoreEdge>();
        long bitCount = 0L;
        for (int i = 0; i < order.Count; i++)
        {
            LakeCells cells = built[i];
            // A lake whose fill found no wet cell gets no bits, no edges and no LakeWater entry.
            if (cells.WetCells == 0)
            {
                _stats.LakesWithNoWetCell++;
                continue;
            }
            // firstBit is the lake's offset into the shared bitset; cell t of its window is bit
            // firstBit + t.
            int firstBit = (int)bitCount;
            long window = (long)cells.CellsX * cells.CellsZ;
            // Grows the word list to cover the window. With bitCount 100 and a 5×6 window, 130
            // bits need (130 + 63) / 64 = 3 words.
            while (wetBits.Count < (bitCount + window + 63L) / 64L)
                wetBits.Add(0ul);
            for (long t = 0L; t < window; t++)
            {
                if (cells.Wet[t])
                {
                    long bit = bitCount + t;
                    // bit >> 6 picks the 64-bit word and bit & 63 the position within it.
                    wetBits[(int)(bit >> 6)] |= 1ul << (int)(bit & 63L);
                }
            }
            bitCount += window;
            int firstEdge = edges.Count;
            // Shore edges are appended in lake order, so each lake owns the range that starts at
            // firstEdge.
            edges.AddRange(cells.Edges);
            Depression basin = basins[order[i]];
            lakes.Add(new LakeWater(basin.Id, (short)basin.Level, cells.CellX0, cells.CellZ0, cells.CellsX, cells.CellsZ, firstBit, firstEdge, edges.Count - firstEdge, cells.WetCells));
            _stats.WetCells += cells.WetCells;
            _stats.LakeWindowCells += window;
            // Both counters count drawn lakes whose floor is at most 92; the loop below adds
            // undrawn ones to the first.
            if (basin.Floor <= 92)
            {
                _stats.LakesBelowTheSeaPlane++;
                _stats.LakesBelowThePlaneDrawn++;
            }
            _stats.LowestLakeLevel = Math.Min(_stats.LowestLakeLevel, basin.Level);
        }
        // Lakes dropped for having no wet cell still count toward LakesBelowTheSeaPlane when their
        // floor is at most 92.
        for (int i = 0; i < order.Count; i++)
        {
            if (built[i].WetCells == 0 && basins[order[i]].Floor <= 92)
                _stats.LakesBelowTheSeaPlane++;
        }
        _stats.Lakes = lakes.Count;
        _stats.ShoreEdges = edges.Count;

        var build = new LakeBuild(lakes.ToArray(), wetBits.ToArray(), edges.ToArray());
        _drawnLakes = build;
        // Maps depression id to index in build.Lakes; only drawn lakes appear.
        _drawnLakeOf = new Dictionary<int, int>();
        for (int i = 0; i < build.Lakes.Length; i++)
            _drawnLakeOf[build.Lakes[i].Depression] = i;
        // Runs only after _drawnLakes and _drawnLakeOf are set.
        MeetTheLakes();
        return build;
    }

    /// <summary>
    /// Removes from the candidate mask each cell whose centre lies within W + 4 of an outlet
    /// profile sample with S below the lake level. Those cells are also marked in clipped, so
    /// TakeInTheShore will not take them back. Samples at or above the level are skipped, and an
    /// outlet index outside _profile clips nothing.
    /// </summary>
    private void ClipToTheOutlet(in Depression basin, int outlet, LakeCells result, bool[] candidate, bool[] clipped, int level)
    {
        if (outlet < 0 || outlet >= _profile.Length)
            return;
        Profile profile = _profile[outlet];
        for (int i = 0; i < profile.Count; i++)
        {
            if (profile.S[i] >= level)
                continue;
            float reach = profile.W[i] + 4f;
            float px = profile.X[i];
            float pz = profile.Z[i];
            // World to cell is floor((world + HalfExtent) / 4), made relative to the window. With
            // HalfExtent 1024, px 0 and reach 10, x0 = floor(1014 / 4) = 253 and x1 = floor(1034 /
            // 4) = 258, before CellX0 is subtracted.
            int x0 = (int)MathF.Floor((px - reach + _lattice.HalfExtent) / 4f) - result.CellX0;
            int x1 = (int)MathF.Floor((px + reach + _lattice.HalfExtent) / 4f) - result.CellX0;
            int z0 = (int)MathF.Floor((pz - reach + _lattice.HalfExtent) / 4f) - result.CellZ0;
            int z1 = (int)MathF.Floor((pz + reach + _lattice.HalfExtent) / 4f) - result.CellZ0;
            // The sample's square misses the window entirely.
            if (x1 < 0 || z1 < 0 || x0 >= result.CellsX || z0 >= result.CellsZ)
                continue;
            for (int cz = Math.Max(0, z0); cz <= Math.Min(result.CellsZ - 1, z1); cz++)
            {
                for (int cx = Math.Max(0, x0); cx <= Math.Min(result.CellsX - 1, x1); cx++)
                {
                    int cell = cz * result.CellsX + cx;
                    // Cell centre in world units is index × 4 + 2 − HalfExtent.
                    float wx = (result.CellX0 + cx) * 4f + 2f - _lattice.HalfExtent;
                    float wz = (result.CellZ0 + cz) * 4f + 2f - _lattice.HalfExtent;
                    // Only cells whose centre falls inside the disc are clipped, not the whole
                    // square.
                    if ((wx - px) * (wx - px) + (wz - pz) * (wz - pz) > reach * reach)
                        continue;
                    clipped[cell] = true;
                    if (candidate[cell])
                    {
                        candidate[cell] = false;
                        // Lakes are drawn in parallel, so the shared counter is updated
                        // atomically.
                        Interlocked.Increment(ref _stats.LakeCellsTakenByTheOutlet);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finds the wet cells of one lake at basin.Level. A cell is wet when its height is at most the
    /// level, it lies in the dilated node mask, the outlet has not clipped it, and it connects to
    /// the seed. The wet set is then grown along the shore, trimmed to its bounds and outlined with
    /// shore edges. reads caches heights between calls for the same nodes, and calls counts fresh
    /// height reads.
    /// </summary>
    private LakeCells CellsOf(in Depression basin, List<int> nodes, int outlet, BedReads reads, ref long calls)
    {
        int spacing = _lattice.Spacing;
        int level = basin.Level;
        int bedTop = level;

        int minIx = int.MaxValue;
        int maxIx = int.MinValue;
        int minIz = int.MaxValue;
        int maxIz = int.MinValue;
        foreach (int nodeIndex in nodes)
        {
            minIx = Math.Min(minIx, _lattice.Column(nodeIndex));
            maxIx = Math.Max(maxIx, _lattice.Column(nodeIndex));
            minIz = Math.Min(minIz, _lattice.Row(nodeIndex));
            maxIz = Math.Max(maxIz, _lattice.Row(nodeIndex));
        }
        // The lattice box of the nodes grows by one node on each side, clamped to the lattice.
        int pad = 1;
        minIx = Math.Max(0, minIx - pad);
        minIz = Math.Max(0, minIz - pad);
        maxIx = Math.Min(_lattice.Side - 1, maxIx + pad);
        maxIz = Math.Min(_lattice.Side - 1, maxIz + pad);
        int maskW = maxIx - minIx + 1;
        int maskH = maxIz - minIz + 1;

        var seeded = new bool[maskW * maskH];
        foreach (int nodeIndex in nodes)
        {
            // Only nodes at or below the water level seed the mask.
            if (_drainage.H[nodeIndex] <= bedTop)
                seeded[(_lattice.Row(nodeIndex) - minIz) * maskW + (_lattice.Column(nodeIndex) - minIx)] = true;
        }
        // Each seeded node also opens its 3×3 neighbourhood, so the mask reaches one node past the
        // seeded ones.
        int grow = 1;
        var mask = new bool[maskW * maskH];
        for (int iz = 0; iz < maskH; iz++)
        {
            for (int ix = 0; ix < maskW; ix++)
            {
                if (!seeded[iz * maskW + ix])
                    continue;
                for (int dz = -grow; dz <= grow; dz++)
                {
                    for (int dx = -grow; dx <= grow; dx++)
                    {
                        int nx = ix + dx;
                        int nz = iz + dz;
                        if (nx >= 0 && nz >= 0 && nx < maskW && nz < maskH)
                            mask[nz * maskW + nx] = true;
                    }
                }
            }
        }

        var result = new LakeCells();
        int worldX0 = _lattice.WorldXAt(minIx);
        int worldZ0 = _lattice.WorldZAt(minIz);
        int worldX1 = _lattice.WorldXAt(maxIx);
        int worldZ1 = _lattice.WorldZAt(maxIz);
        // The cell window spans the world extent of the padded lattice box in 4-unit cells. It
        // depends only on the nodes and not on the level, which keeps the caches in reads valid
        // across DrawLake's retries.
        result.CellX0 = (worldX0 + _lattice.HalfExtent) / 4;
        result.CellZ0 = (worldZ0 + _lattice.HalfExtent) / 4;
        result.CellsX = (worldX1 - worldX0) / 4 + 1;
        result.CellsZ = (worldZ1 - worldZ0) / 4 + 1;

        var candidate = new bool[result.CellsX * result.CellsZ];
        var allowed = new bool[result.CellsX * result.CellsZ];
        for (int cz = 0; cz < result.CellsZ; cz++)
        {
            for (int cx = 0; cx < result.CellsX; cx++)
                allowed[cz * result.CellsX + cx] = InsideTheMask(cx, cz, result, mask, minIx, minIz, maskW, maskH, spacing);
        }

        // Coarse pass: one height read per 4×4 block of cells, taken at the block centre. Blocks
        // at the far edges of the window may be smaller.
        int block = 4;
        int blocksX = (result.CellsX + block - 1) / block;
        int blocksZ = (result.CellsZ + block - 1) / block;
        var below = new bool[blocksX * blocksZ];
        var present = new bool[blocksX * blocksZ];
        var uniform = new bool[blocksX * blocksZ];
        var blockHeight = new int[blocksX * blocksZ];
        // short.MinValue marks an unread height. The caches are rebuilt only when the block count
        // changes; Height takes only coordinates, so a cached read is reused at any level.
        if (reads.Coarse.Length != blocksX * blocksZ)
        {
            reads.Coarse = new short[blocksX * blocksZ];
            Array.Fill(reads.Coarse, short.MinValue);
            reads.Exact = new short[result.CellsX * result.CellsZ];
            Array.Fill(reads.Exact, short.MinValue);
        }

        for (int bz = 0; bz < blocksZ; bz++)
        {
            for (int bx = 0; bx < blocksX; bx++)
            {
                int w = Math.Min(block, result.CellsX - bx * block);
                int h = Math.Min(block, result.CellsZ - bz * block);
                bool any = false;
                bool all = true;
                for (int dz = 0; dz < h; dz++)
                {
                    for (int dx = 0; dx < w; dx++)
                    {
                        bool inside = allowed[(bz * block + dz) * result.CellsX + bx * block + dx];
                        any |= inside;
                        all &= inside;
                    }
                }
                // Blocks with no allowed cell are not read and stay absent.
                if (!any)
                    continue;
                float centreX = (result.CellX0 + bx * block + w * 0.5f) * 4f - _lattice.HalfExtent;
                float centreZ = (result.CellZ0 + bz * block + h * 0.5f) * 4f - _lattice.HalfExtent;
                int index = bz * blocksX + bx;
                int height = reads.Coarse[index];
                if (height == short.MinValue)
                {
                    height = Height(centreX, centreZ);
                    reads.Coarse[index] = (short)height;
                    calls = calls + 1L;
                }
                result.CoarseCalls++;
                present[index] = true;
                blockHeight[index] = height;
                below[index] = height <= bedTop;
                // A block is uniform only when it is full size and every cell in it is allowed.
                uniform[index] = all && w == block && h == block;
            }
        }

        for (int bz = 0; bz < blocksZ; bz++)
        {
            for (int bx = 0; bx < blocksX; bx++)
            {
                int index = bz * blocksX + bx;
                if (!present[index])
                    continue;
                // A block is refined when it is not uniform, when its height is within 4 of the
                // level, or when a 4-neighbour block is off the grid, absent, or on the other side
                // of the level. Example: block height 100 and level 103 differ by 3, so it is
                // refined.
                bool refine = !uniform[index] || Math.Abs(blockHeight[index] - bedTop) <= 4;
                for (int dir = 0; dir < 4 && !refine; dir++)
                {
                    int nx = bx + (dir == 0 ? -1 : dir == 1 ? 1 : 0);
                    int nz = bz + (dir == 2 ? -1 : dir == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= blocksX || nz >= blocksZ)
                    {
                        refine = true;
                        break;
                    }
                    int neighbour = nz * blocksX + nx;
                    if (!present[neighbour] || below[neighbour] != below[index])
                        refine = true;
                }
                int w = Math.Min(block, result.CellsX - bx * block);
                int h = Math.Min(block, result.CellsZ - bz * block);
                if (refine)
                    result.BlocksRefined++;
                for (int dz = 0; dz < h; dz++)
                {
                    for (int dx = 0; dx < w; dx++)
                    {
                        int cx = bx * block + dx;
                        int cz = bz * block + dz;
                        if (!allowed[cz * result.CellsX + cx])
                            continue;
                        bool wet;
                        if (refine)
                        {
                            // Refined cells read the height at their own centre, cached in
                            // reads.Exact.
                            int exact = reads.Exact[cz * result.CellsX + cx];
                            if (exact == short.MinValue)
                            {
                                float wx = (result.CellX0 + cx) * 4f + 2f - _lattice.HalfExtent;
                                float wz = (result.CellZ0 + cz) * 4f + 2f - _lattice.HalfExtent;
                                exact = Height(wx, wz);
                                reads.Exact[cz * result.CellsX + cx] = (short)exact;
                                calls = calls + 1L;
                            }
                            wet = exact <= bedTop;
                            result.RefineCalls++;
                            // Counts cells where the block's verdict would have been wrong, and
                            // tracks the largest gap between a block read and an exact read.
                            if (wet != below[index])
                                result.CoarseWouldMiss++;
                            result.CoarseMaxError = Math.Max(result.CoarseMaxError, Math.Abs(exact - blockHeight[index]));
                        }
                        else
                        {
                            // Unrefined cells take the block's verdict.
                            wet = below[index];
                        }
                        candidate[cz * result.CellsX + cx] = wet;
                    }
                }
            }
        }

        var clipped = new bool[candidate.Length];
        ClipToTheOutlet(in basin, outlet, result, candidate, clipped, level);

        // The seed is the lowest member node, with ties going to the smaller node index, so the
        // choice does not depend on list order.
        int lowest = nodes[0];
        foreach (int nodeIndex in nodes)
        {
            if (_drainage.H[nodeIndex] < _drainage.H[lowest] || _drainage.H[nodeIndex] == _drainage.H[lowest] && nodeIndex < lowest)
                lowest = nodeIndex;
        }
        int seedX = (_lattice.WorldX(lowest) + _lattice.HalfExtent) / 4 - result.CellX0;
        int seedZ = (_lattice.WorldZ(lowest) + _lattice.HalfExtent) / 4 - result.CellZ0;
        result.Wet = new bool[result.CellsX * result.CellsZ];
        // If the seed cell is outside the window or not a candidate, the nearest candidate by
        // squared cell distance is used instead; on equal distance the first in row order wins.
        if (seedX < 0 || seedZ < 0 || seedX >= result.CellsX || seedZ >= result.CellsZ || !candidate[seedZ * result.CellsX + seedX])
        {
            int nearest = -1;
            long nearestDistance = long.MaxValue;
            for (int cz = 0; cz < result.CellsZ; cz++)
            {
                for (int cx = 0; cx < result.CellsX; cx++)
                {
                    if (!candidate[cz * result.CellsX + cx])
                        continue;
                    long ddx = cx - seedX;
                    long ddz = cz - seedZ;
                    long distance = ddx * ddx + ddz * ddz;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = cz * result.CellsX + cx;
                    }
                }
            }
            // With no candidate at all, it returns before any cell is wetted, trimmed or edged.
            if (nearest < 0)
                return result;
            seedX = nearest % result.CellsX;
            seedZ = nearest / result.CellsX;
        }

        // Breadth-first flood fill over the eight offsets in Around; only candidates connected to
        // the seed become wet.
        var queue = new Queue<int>();
        queue.Enqueue(seedZ * result.CellsX + seedX);
        result.Wet[seedZ * result.CellsX + seedX] = true;
        result.WetCells = 1;
        while (queue.Count > 0)
        {
            int cell = queue.Dequeue();
            int cx = cell % result.CellsX;
            int cz = cell / result.CellsX;
            for (int k = 0; k < 8; k++)
            {
                int nx = cx + Around[k].Item1;
                int nz = cz + Around[k].Item2;
                if (nx < 0 || nz < 0 || nx >= result.CellsX || nz >= result.CellsZ)
                    continue;
                int neighbour = nz * result.CellsX + nx;
                if (!result.Wet[neighbour] && candidate[neighbour])
                {
                    result.Wet[neighbour] = true;
                    result.WetCells++;
                    queue.Enqueue(neighbour);
                }
            }
        }

        // Shore growth can wet allowed non-candidate cells as well as candidates the fill missed,
        // so orphans are counted after it.
        TakeInTheShore(result, allowed, clipped, bedTop, reads, ref calls);
        for (int i = 0; i < candidate.Length; i++)
        {
            if (candidate[i] && !result.Wet[i])
                Interlocked.Increment(ref _stats.LakeCellsOrphaned);
        }
        // Trim shrinks the window before edges are built, so edge coordinates use the trimmed
        // origin.
        Trim(result);

        for (int cz = 0; cz < result.CellsZ; cz++)
        {
            for (int cx = 0; cx < result.CellsX; cx++)
            {
                if (!result.Wet[cz * result.CellsX + cx])
                    continue;
                // Each side of a wet cell that faces a non-water cell gives one edge, packed in
                // absolute cell coordinates of its start corner. Sides across X, at cx and cx + 1,
                // get true; sides across Z, at cz and cz + 1, get false.
                if (!IsWater(cx - 1, cz, result))
                    result.Edges.Add(ShoreEdge.Pack(result.CellX0 + cx, result.CellZ0 + cz, true));
                if (!IsWater(cx + 1, cz, result))
                    result.Edges.Add(ShoreEdge.Pack(result.CellX0 + cx + 1, result.CellZ0 + cz, true));
                if (!IsWater(cx, cz - 1, result))
                    result.Edges.Add(ShoreEdge.Pack(result.CellX0 + cx, result.CellZ0 + cz, false));
                if (!IsWater(cx, cz + 1, result))
                    result.Edges.Add(ShoreEdge.Pack(result.CellX0 + cx, result.CellZ0 + cz + 1, false));
            }
        }
        return result;
    }

    /// <summary>
    /// Shrinks the window to the bounding box of its wet cells and moves CellX0 and CellZ0 by the
    /// removed margin. Does nothing when no cell is wet or the box already fills the window.
    /// </summary>
    private static void Trim(LakeCells cells)
    {
        int minX = int.MaxValue;
        int maxX = int.MinValue;
        int minZ = int.MaxValue;
        int maxZ = int.MinValue;
        for (int cz = 0; cz < cells.CellsZ; cz++)
        {
            for (int cx = 0; cx < cells.CellsX; cx++)
            {
                if (!cells.Wet[cz * cells.CellsX + cx])
                    continue;
                if (cx < minX)
                    minX = cx;
                if (cx > maxX)
                    maxX = cx;
                if (cz < minZ)
                    minZ = cz;
                if (cz > maxZ)
                    maxZ = cz;
            }
        }
        if (minX > maxX)
            return;
        int width = maxX - minX + 1;
        int height = maxZ - minZ + 1;
        if (width == cells.CellsX && height == cells.CellsZ)
            return;
        var wet = new bool[width * height];
        for (int cz = 0; cz < height; cz++)
        {
            for (int cx = 0; cx < width; cx++)
                wet[cz * width + cx] = cells.Wet[(minZ + cz) * cells.CellsX + minX + cx];
        }
        cells.Wet = wet;
        cells.CellX0 += minX;
        cells.CellZ0 += minZ;
        cells.CellsX = width;
        cells.CellsZ = height;
    }

    /// <summary>
    /// Lowers the working level of every lake depression by one; each element is read into a local,
    /// changed and written back to the array.
    /// </summary>
    private void SinkLakesUnderTheirTread()
    {
        for (int i = 0; i < _workingDepressions.Length; i++)
        {
            Depression basin = _workingDepressions[i];
            if (basin.Kind == DepressionKind.Lake)
            {
                basin.Level = basin.Level - 1;
                _workingDepressions[i] = basin;
            }
        }
    }

    /// <summary>
    /// Grows the wet set outward from its boundary. For each side of a wet cell that faces a dry or
    /// outside cell, it reads the neighbour's world columns along that side. If the lowest is at
    /// most the level, the neighbour is wetted when allowed and not clipped; otherwise the side is
    /// recorded as a leak. Newly wetted cells join the frontier, so growth continues until no side
    /// qualifies.
    /// </summary>
    private void TakeInTheShore(LakeCells result, bool[] allowed, bool[] clipped, int bedTop, BedReads cache, ref long calls)
    {
        int cellsX = result.CellsX;
        int cellsZ = result.CellsZ;
        // Strips that reach beyond HalfExtent − Spacing on either axis are skipped.
        int limit = _lattice.HalfExtent - _lattice.Spacing;
        bool[] wet = result.Wet;
        (int, int)[] steps = { (-1, 0), (1, 0), (0, -1), (0, 1) };
        var frontier = new Queue<int>();
        // The frontier starts with every wet cell that has a dry or outside 4-neighbour.
        for (int i = 0; i < wet.Length; i++)
        {
            if (!wet[i])
                continue;
            int cx = i % cellsX;
            int cz = i / cellsX;
            foreach ((int dx, int dz) in steps)
            {
                int nx = cx + dx;
                int nz = cz + dz;
                if (nx < 0 || nz < 0 || nx >= cellsX || nz >= cellsZ || !wet[nz * cellsX + nx])
                {
                    frontier.Enqueue(i);
                    break;
                }
            }
        }

        long reads = 0L;
        while (frontier.Count > 0)
        {
            int cell = frontier.Dequeue();
            int cx = cell % cellsX;
            int cz = cell / cellsX;
            foreach ((int dx, int dz) in steps)
            {
                int nx = cx + dx;
                int nz = cz + dz;
                bool inside = nx >= 0 && nz >= 0 && nx < cellsX && nz < cellsZ;
                int neighbour = inside ? nz * cellsX + nx : -1;
                if (inside && wet[neighbour])
                    continue;

                // worldX and worldZ are the low corner of the neighbour cell, which may lie
                // outside the window.
                int worldX = (result.CellX0 + nx) * 4 - _lattice.HalfExtent;
                int worldZ = (result.CellZ0 + nz) * 4 - _lattice.HalfExtent;
                // The strip is the neighbour's line of columns along the shared side. Stepping +X
                // reads column worldX, stepping −X reads column worldX + 3, and the other axis
                // spans all four columns. Example: for dx = 1 and worldZ 40, the strip is x =
                // worldX, z = 40..43.
                int fromX = dx > 0 ? worldX : dx < 0 ? worldX + 4 - 1 : worldX;
                int toX = dx != 0 ? fromX : worldX + 4 - 1;
                int fromZ = dz > 0 ? worldZ : dz < 0 ? worldZ + 4 - 1 : worldZ;
                int toZ = dz != 0 ? fromZ : worldZ + 4 - 1;
                if (Math.Max(Math.Abs(fromX), Math.Abs(toX)) > limit || Math.Max(Math.Abs(fromZ), Math.Abs(toZ)) > limit)
                    continue;

                int lowest = int.MaxValue;
                for (int wz = fromZ; wz <= toZ; wz++)
                {
                    for (int wx = fromX; wx <= toX; wx++)
                    {
                        // The key packs x into the high 32 bits and z, as unsigned, into the low
                        // 32 bits, so negative z does not spill into x.
                        long key = (long)wx << 32 | (uint)wz;
                        if (!cache.Columns.TryGetValue(key, out short column))
                        {
                            column = (short)Height(wx, wz);
                            cache.Columns[key] = column;
                            reads++;
                        }
                        lowest = Math.Min(lowest, column);
                    }
                }
                // The whole strip stands above the level, so nothing crosses this side.
                if (lowest > bedTop)
                    continue;

                bool takeIn = inside && allowed[neighbour] && !clipped[neighbour];
                if (takeIn)
                {
                    wet[neighbour] = true;
                    result.WetCells++;
                    result.TakenIn++;
                    frontier.Enqueue(neighbour);
                    continue;
                }

                // A leak into clipped outlet cells counts as an outlet leak, and as a hang too
                // when strictly below the level. Any other leak strictly below the level counts as
                // a hang against the mask.
                if (inside && clipped[neighbour])
                {
                    result.LeakOutlet++;
                    if (lowest < bedTop)
                        result.LeakHangOutlet++;
                }
                else if (lowest < bedTop)
                {
                    result.LeakHangMask++;
                }
                result.LeakEdges++;
                // LowestLeak keeps the lowest leak strictly below the level, with the start of its
                // strip; DrawLake lowers the lake to just under it.
                if (lowest < bedTop && lowest < result.LowestLeak)
                {
                    result.LowestLeak = lowest;
                    result.LowestLeakX = fromX;
                    result.LowestLeakZ = fromZ;
                }
            }
        }
        calls = calls + reads;
        Interlocked.Add(ref _stats.LakeShoreReads, reads);
    }

    /// <summary>
    /// Draws one lake, then makes up to eight tries to lower it while its shore leaks at or below
    /// its level. Each try sets the level to one below the lowest leak, never under floor, after
    /// first sinking the outlet profile. A try that leaves no wet cell restores the profile and
    /// keeps the previous result. A lowered level is written back to _workingDepressions.
    /// </summary>
    private LakeCells DrawLake(int id, List<int> nodes, int outlet, ref long calls)
    {
        Depression basin = _workingDepressions[id];
        var reads = new BedReads();
        LakeCells cells = CellsOf(in basin, nodes, outlet, reads, ref calls);
        // floor is 19 below the level recorded in _drainage, not the working level, and is never
        // under 92.
        int floor = Math.Max(92, _drainage.Depressions[id].Level - 18 - 1);
        for (int attempt = 0; attempt < 8 && cells.LowestLeak <= basin.Level && basin.Level > floor; attempt++)
        {
            // Example: level 120 with a leak column at 117 gives level 116, so that column now
            // stands above the level.
            int level = Math.Max(floor, cells.LowestLeak - 1);
            bool hasOutlet = outlet >= 0 && outlet < _profile.Length;
            // S and Lips are copied so a failed try can restore the profile; a kept try leaves the
            // sunk profile in place.
            float[] savedS = hasOutlet ? (float[])_profile[outlet].S.Clone() : null;
            List<int> savedLips = hasOutlet ? new List<int>(_profile[outlet].Lips) : null;
            if (hasOutlet)
                SinkTheOutlet(outlet, level);
            Depression lowered = basin;
            lowered.Level = level;
            LakeCells again = CellsOf(in lowered, nodes, outlet, reads, ref calls);
            if (again.WetCells == 0)
            {
                if (hasOutlet)
                {
                    Array.Copy(savedS, _profile[outlet].S, savedS.Length);
                    _profile[outlet].Lips.Clear();
                    _profile[outlet].Lips.AddRange(savedLips);
                }
                break;
            }
            Interlocked.Increment(ref _stats.LakeLowerings);
            basin = lowered;
            cells = again;
        }

        // Positive when any try was kept, measured against the working level before drawing.
        int loweredBy = _workingDepressions[id].Level - basin.Level;
        if (loweredBy > 0)
        {
            Interlocked.Increment(ref _stats.LakesLoweredToTheirLand);
            InterlockedMax(ref _stats.LakeLoweredMost, loweredBy);
            _workingDepressions[id] = basin;
        }
        Interlocked.Add(ref _stats.LakeShoreCellsTakenIn, cells.TakenIn);
        Interlocked.Add(ref _stats.LakeShoreLeakEdges, cells.LeakEdges);
        Interlocked.Add(ref _stats.LakeShoreLeakOutlet, cells.LeakOutlet);
        Interlocked.Add(ref _stats.LakeShoreLeakHangMask, cells.LeakHangMask);
        Interlocked.Add(ref _stats.LakeShoreLeakHangOutlet, cells.LeakHangOutlet);
        Interlocked.Add(ref _stats.LakeCoarseCalls, cells.CoarseCalls);
        // LakeBlocks also takes CoarseCalls, which counts each block that was read.
        Interlocked.Add(ref _stats.LakeBlocks, cells.CoarseCalls);
        Interlocked.Add(ref _stats.LakeBlocksRefined, cells.BlocksRefined);
        Interlocked.Add(ref _stats.LakeRefineCalls, cells.RefineCalls);
        Interlocked.Add(ref _stats.LakeCellsCoarseWouldMiss, cells.CoarseWouldMiss);
        InterlockedMax(ref _stats.LakeCoarseMaxError, cells.CoarseMaxError);
        return cells;
    }

    /// <summary>
    /// Raises target to value atomically when value is larger. The compare-exchange retries if
    /// another thread changed target between the read and the write, and the loop stops once target
    /// is at least value.
    /// </summary>
    private static void InterlockedMax(ref int target, int value)
    {
        int seen;
        do
        {
            seen = Volatile.Read(ref target);
        } while (seen < value && Interlocked.CompareExchange(ref target, value, seen) != seen);
    }

    /// <summary>
    /// Clamps every S of the outlet profile to at most level, then drops each lip whose S falls by
    /// less than 4 to the next sample. A lip at the last sample compares with itself and is
    /// dropped.
    /// </summary>
    private void SinkTheOutlet(int outlet, int level)
    {
        Profile profile = _profile[outlet];
        int last = profile.Count - 1;
        for (int i = 0; i <= last; i++)
            profile.S[i] = MathF.Min(profile.S[i], level);
        profile.Lips.RemoveAll(lip => profile.S[lip] - profile.S[Math.Min(lip + 1, last)] < 4f);
    }
}
