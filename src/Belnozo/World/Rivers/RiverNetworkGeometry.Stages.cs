using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    /// <summary>The four side neighbours of a lattice node, as column and row steps.</summary>
    private static readonly (int, int)[] FourSides = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>The eight neighbours of a lake cell, as column and row steps.</summary>
    private static readonly (int, int)[] Around = [(-1, -1), (0, -1), (1, -1), (-1, 0), (1, 0), (-1, 1), (0, 1), (1, 1)];

    /// <summary>A lake bed longer than this meanders like a river; a shorter one runs straight.</summary>
    private const float LakeBedWanders = 96f;

    /// <summary>The most a lake is lowered for a village; one that needs more is breached.</summary>
    private const int MostYield = 18;

    /// <summary>How far past a village's keep-out a bypass arc's channel edge runs.</summary>
    private const float BypassMargin = 8f;

    /// <summary>The arc length at every point of the line, from its first point.</summary>
    private static void Arc(SmoothCourse line) => line.Arc = Arcs(line.X, line.Z);

    /// <summary>The point at an arc along a smoothed course.</summary>
    private static (float X, float Z) PointAtArc(SmoothCourse smooth, float arc) =>
        StraightRuns.PointAt(smooth.X, smooth.Z, smooth.Arc, smooth.X.Length, arc);

    /// <summary>The unit heading of a polyline at an arc, taken over two blocks either side; (1, 0) where it has none.</summary>
    private static (float X, float Z) HeadingAt(float[] x, float[] z, float[] arc, float s)
    {
        int n = x.Length;
        var (ax, az) = StraightRuns.PointAt(x, z, arc, n, MathF.Max(0f, s - 2f));
        var (bx, bz) = StraightRuns.PointAt(x, z, arc, n, MathF.Min(arc[n - 1], s + 2f));
        float dx = bx - ax, dz = bz - az, length = MathF.Sqrt(dx * dx + dz * dz);
        return length < 1e-6f ? (1f, 0f) : (dx / length, dz / length);
    }

    /// <summary>
    /// Whether a channel of this half-width heading this way has banks on both sides: the ground
    /// eight blocks past either edge stands at or above the sea.
    /// </summary>
    private bool BankedAt(float x, float z, float dirX, float dirZ, float halfWidth)
    {
        float reach = halfWidth + 8f;
        // (-dirZ, dirX) is the normal to the heading.
        return Height(x - dirZ * reach, z + dirX * reach) >= TerrainGenerator.Sea
            && Height(x + dirZ * reach, z - dirX * reach) >= TerrainGenerator.Sea;
    }

    /// <summary>The half-width of a course's bed: its channel's, widened by half for a trunk reaching the ocean as its profile is.</summary>
    private float BedHalfWidth(int c, float q) =>
        _drainage.Courses[c] is { IsTrunk: true, Root: CourseRoot.Ocean } ? MathF.Min(21f, HalfWidth(q) * 1.5f) : HalfWidth(q);

    /// <summary>Where an inlet's strait starts, on the lagoon's side; none when the strait has no line.</summary>
    private (float X, float Z)? StraitStart(int inlet)
    {
        var (x, z) = StraitLines()[inlet];
        return x.Length >= 2 ? (x[0], z[0]) : null;
    }

    /// <summary>
    /// Limits the climb upstream of sample <paramref name="at"/> to <paramref name="grade"/> blocks a
    /// block: each sample above it is lowered to at most the one below plus the grade over the
    /// distance between them, never past <paramref name="stop"/>, and the walk ends at the first
    /// sample that already keeps the grade.
    /// </summary>
    private static void Limit(Profile profile, int at, float grade, int stop)
    {
        for (int i = at - 1; i >= Math.Max(0, stop); i--)
        {
            float most = profile.S[i + 1] + grade * (profile.Arc[i + 1] - profile.Arc[i]);
            if (profile.S[i] <= most) break;
            profile.S[i] = most;
        }
    }

    /// <summary>Whether a lake window cell's centre lies nearest a node of the lake's mask.</summary>
    private bool InsideTheMask(int cx, int cz, LakeCells result, bool[] mask, int minIx, int minIz, int maskW, int maskH, int spacing)
    {
        float wx = (result.CellX0 + cx) * 4f + 2f;
        float wz = (result.CellZ0 + cz) * 4f + 2f;
        // The cell's position is counted from the lattice's low corner, so it divides straight
        // into columns and rows.
        int ix = (int)MathF.Round(wx / spacing) - minIx;
        int iz = (int)MathF.Round(wz / spacing) - minIz;
        return ix >= 0 && iz >= 0 && ix < maskW && iz < maskH && mask[iz * maskW + ix];
    }

    /// <summary>Whether a cell of the lake's window is wet; cells outside the window are not.</summary>
    private static bool IsWater(int cx, int cz, LakeCells cells) =>
        cx >= 0 && cz >= 0 && cx < cells.CellsX && cz < cells.CellsZ && cells.Wet[cz * cells.CellsX + cx];

    /// <summary>The value at a share of a sorted list, 0 for an empty one.</summary>
    private static double Quantile(List<double> sorted, double share) =>
        sorted.Count == 0 ? 0d : sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * share))];

    /// <summary>
    /// Swings a smoothed line sideways along its normals by the meander noise, up to the meander
    /// amplitude, faded to nothing at its pins and ends so they stay put; records each point's
    /// offset and normal.
    /// </summary>
    private void Meander(SmoothCourse line)
    {
        int n = line.X.Length;
        line.Offset = new float[n];
        line.NormalX = new float[n];
        line.NormalZ = new float[n];
        int moved = 0;
        double sum = 0d, most = 0d;
        if (n >= 3 && _dials.MeanderAmplitude > 0f)
        {
            float[] arc = Arcs(line.X, line.Z);
            var pinList = new List<float>();
            for (int i = 0; i < n; i++)
                if (i == 0 || i == n - 1 || (line.Flags[i] & CoursePointFlags.Pin) != 0) pinList.Add(arc[i]);
            float[] pins = pinList.ToArray();
            var x = (float[])line.X.Clone();
            var z = (float[])line.Z.Clone();
            for (int i = 1; i < n - 1; i++)
            {
                // The normal is taken from the neighbours either side, so it follows the bend.
                float dx = line.X[i + 1] - line.X[i - 1], dz = line.Z[i + 1] - line.Z[i - 1];
                float length = MathF.Sqrt(dx * dx + dz * dz);
                if (length < 1e-6f) continue;
                float nx = -dz / length, nz = dx / length;
                line.NormalX[i] = nx;
                line.NormalZ[i] = nz;
                if ((line.Flags[i] & CoursePointFlags.Pin) != 0) continue;
                float offset = _dials.MeanderAmplitude * PinFade(pins, arc[i]) * _riverMeander.FbmR(line.X[i] / 440f, line.Z[i] / 440f, 2);
                if (offset == 0f) continue;
                x[i] += nx * offset;
                z[i] += nz * offset;
                line.Offset[i] = offset;
                moved++;
                sum += MathF.Abs(offset);
                most = Math.Max(most, MathF.Abs(offset));
            }
            line.X = x;
            line.Z = z;
        }
        // Courses meander side by side, so their tallies are merged under the lock.
        lock (_stats)
        {
            double before = _stats.MeanderMeanOffset * _stats.MeanderedPoints;
            _stats.SmoothedPoints += n;
            _stats.MeanderedPoints += moved;
            _stats.MeanderMeanOffset = _stats.MeanderedPoints == 0 ? 0d : (before + sum) / _stats.MeanderedPoints;
            _stats.MeanderMaxOffset = Math.Max(_stats.MeanderMaxOffset, most);
        }
    }

    /// <summary>
    /// Sites the villages, then copies every course's points and bends each run of points that
    /// crosses a village's keep-out round it: an arc just outside the keep-out from the last
    /// point before it to the first point after, whose ends are pinned. A course that rises
    /// inside a keep-out is trimmed to start outside it; one that ends inside keeps its end.
    /// </summary>
    private void Bypass()
    {
        VillageTable table = VillageTableCache.Get(_generator, _rings, _siting);
        _villages = table.Sites.Count > 0 ? table : null;
        _stats.VillageSites = table.Sites.Count;
        _stats.VillageSitesConsidered = table.Sites.Count(s => _lattice.Contains(s.X, s.Z));

        int n = _drainage.Courses.Length;
        _working = new CoursePoint[n][];
        var tallies = new BypassTally[n];
        System.Threading.Tasks.Parallel.For(0, n, Parallel(), c =>
        {
            tallies[c] = new BypassTally();
            _working[c] = BypassVillages(c, tallies[c]);
        });

        // The tallies are merged in course order, so the lists come out the same on every run.
        var arcs = new List<double>();
        foreach (BypassTally tally in tallies)
        {
            _placed.AddRange(tally.Placed);
            _bendCuts.AddRange(tally.Cuts);
            foreach (PlacedArc placed in tally.Placed) arcs.Add(placed.To - placed.From);
            _stats.BendForcedInfeasible += tally.Infeasible;
            _stats.BendMouthEndings += tally.MouthEndings;
            _stats.BendLakeInflowEndings += tally.LakeEndings;
            _stats.BendLagoonMouthEndings += tally.LagoonEndings;
            _stats.BendStartTrims += tally.StartTrims;
        }
        _stats.BendsPlaced = _placed.Count;
        arcs.Sort();
        _stats.BendArcLengthP50 = Quantile(arcs, 0.5);
        _stats.BendArcLengthP90 = Quantile(arcs, 0.9);
        _stats.BendArcLengthMax = arcs.Count > 0 ? arcs[^1] : 0d;
        var cuts = _bendCuts.Select(c => (double)c).ToList();
        cuts.Sort();
        _stats.BendCutP50 = Quantile(cuts, 0.5);
        _stats.BendCutP90 = Quantile(cuts, 0.9);
        _stats.BendCutMax = cuts.Count > 0 ? cuts[^1] : 0d;
        _stats.BendCutsOver18 = cuts.Count(c => c > 18);
        _stats.BendCutsOver24 = cuts.Count(c => c > 24);
        _stats.BendCutsOver30 = cuts.Count(c => c > 30);
    }

    /// <summary>What the bypass of one course did, merged into the stats afterwards.</summary>
    private sealed class BypassTally
    {
        public readonly List<PlacedArc> Placed = new();
        public readonly List<float> Cuts = new();
        public int Infeasible, MouthEndings, LakeEndings, LagoonEndings, StartTrims;
    }

    private SettlementSite? KeepOutOf(in CoursePoint point) =>
        _villages?.KeepOutAt((int)MathF.Round(point.X), (int)MathF.Round(point.Z));

    private CoursePoint[] BypassVillages(int c, BypassTally tally)
    {
        CoursePoint[] points = _drainage.CopyCourse(c);
        if (_villages is null || points.Length < 2) return points;

        // A source inside a keep-out is trimmed to the first point outside it.
        int start = 0;
        if ((points[0].Flags & CoursePointFlags.Source) != 0)
        {
            while (start < points.Length - 2 && KeepOutOf(in points[start]) is not null) start++;
            if (start > 0)
            {
                points[start].Flags |= points[0].Flags & (CoursePointFlags.Source | CoursePointFlags.MountainFed);
                tally.StartTrims++;
            }
        }

        var result = new List<CoursePoint>(points.Length);
        var spans = new List<(int Entry, int Exit)>();
        int i = start;
        while (i < points.Length)
        {
            if (KeepOutOf(in points[i]) is not { } village || !float.IsFinite(village.KeepOut))
            {
                result.Add(points[i++]);
                continue;
            }
            int last = i;
            while (last + 1 < points.Length && KeepOutOf(in points[last + 1]) is { } next && next == village) last++;
            if (result.Count == 0 || last == points.Length - 1 || KeepOutOf(in points[last + 1]) is not null)
            {
                // With no point outside on one side there is nothing to bend round to: the course
                // keeps its run, and an ending inside a village is counted by where it ends. A run
                // that goes on straight into another village's keep-out is left as it is too.
                if (last == points.Length - 1 && _drainage.Courses[c].IsTrunk)
                {
                    switch (_drainage.Courses[c].Root)
                    {
                        case CourseRoot.Ocean: tally.MouthEndings++; break;
                        case CourseRoot.Lake: tally.LakeEndings++; break;
                        case CourseRoot.LagoonInlet: tally.LagoonEndings++; break;
                    }
                }
                else if (last < points.Length - 1 && result.Count > 0)
                {
                    tally.Infeasible++;
                }
                for (int k = i; k <= last; k++) result.Add(points[k]);
                i = last + 1;
                continue;
            }

            CoursePoint entry = result[^1], exit = points[last + 1];
            float deepest = float.MaxValue;
            for (int k = i; k <= last; k++)
                deepest = MathF.Min(deepest, Distance(points[k].X, points[k].Z, village.X, village.Z));
            tally.Cuts.Add(village.KeepOut - deepest);

            // The arc runs the shorter way round the circle just outside the keep-out, a point
            // about every eight blocks.
            float radius = village.KeepOut + HalfWidth(MathF.Max(entry.Q, exit.Q)) + BypassMargin;
            float from = MathF.Atan2(entry.Z - village.Z, entry.X - village.X);
            float to = MathF.Atan2(exit.Z - village.Z, exit.X - village.X);
            float turn = to - from;
            if (turn > MathF.PI) turn -= 2f * MathF.PI;
            if (turn < -MathF.PI) turn += 2f * MathF.PI;
            int steps = Math.Max(2, (int)MathF.Ceiling(MathF.Abs(turn) * radius / 8f));
            result[^1] = entry with { Flags = entry.Flags | CoursePointFlags.Pin | CoursePointFlags.BypassEntry };
            int entryAt = result.Count - 1;
            bool crosses = false;
            for (int k = 1; k < steps; k++)
            {
                float t = (float)k / steps, angle = from + turn * t;
                var arcPoint = new CoursePoint(village.X + radius * MathF.Cos(angle), village.Z + radius * MathF.Sin(angle),
                    CoursePoint.OffLattice, entry.Q + (exit.Q - entry.Q) * t, CoursePointFlags.BypassArc);
                if (KeepOutOf(in arcPoint) is { } other && other != village) crosses = true;
                result.Add(arcPoint);
            }
            if (crosses) tally.Infeasible++;
            result.Add(exit with { Flags = exit.Flags | CoursePointFlags.Pin | CoursePointFlags.BypassExit });
            spans.Add((entryAt, result.Count - 1));
            i = last + 2;
        }

        if (spans.Count > 0)
        {
            float[] arc = Arcs(result.Select(p => p.X).ToArray(), result.Select(p => p.Z).ToArray());
            foreach (var (entryAt, exitAt) in spans) tally.Placed.Add(new PlacedArc(c, arc[entryAt], arc[exitAt]));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Copies the basins, then lowers every lake whose water would reach into a village's keep-out
    /// until the keep-out's ground stands above it and the village two blocks over it. A lake that
    /// would have to sink to its floor, or more than <see cref="MostYield"/> below its level, is
    /// breached instead and holds no water. What each lake yielded to is recorded by depression.
    /// </summary>
    private void LowerLakesForVillages()
    {
        _workingDepressions = (Depression[])_drainage.Depressions.Clone();
        if (_villages is null) return;

        var nodesOf = new SortedDictionary<int, List<int>>();
        for (int node = 0; node < _drainage.DepId.Length; node++)
        {
            short d = _drainage.DepId[node];
            if (d < 0 || _workingDepressions[d].Kind != DepressionKind.Lake) continue;
            if (!nodesOf.TryGetValue(d, out var list)) nodesOf[d] = list = new List<int>();
            list.Add(node);
        }
        int[] lakes = nodesOf.Keys.ToArray();
        var yielded = new int?[lakes.Length];
        var touching = new bool[lakes.Length];
        System.Threading.Tasks.Parallel.For(0, lakes.Length, Parallel(), k =>
        {
            int d = lakes[k];
            int level = _workingDepressions[d].Level;
            var sites = new List<SettlementSite>();
            foreach (int node in nodesOf[d])
            {
                // The water reaches about a node's spacing past its wet nodes.
                if (_drainage.H[node] > level) continue;
                if (_villages.Nearby(_lattice.WorldX(node), _lattice.WorldZ(node), _lattice.Spacing) is { } site
                    && float.IsFinite(site.KeepOut) && !sites.Contains(site))
                    sites.Add(site);
            }
            if (sites.Count == 0) return;
            touching[k] = true;
            int yield = level;
            foreach (SettlementSite site in sites)
            {
                yield = Math.Min(yield, site.GroundY - 2);
                // The lowest ground of the basin inside the keep-out must stay dry, read at the
                // centres of the lake's four-block cells.
                int reach = (int)MathF.Ceiling(site.KeepOut);
                int half = _lattice.HalfExtent;
                int x0 = ((site.X - reach + half) >> 2) * 4 + 2 - half, z0 = ((site.Z - reach + half) >> 2) * 4 + 2 - half;
                for (int wz = z0; wz <= site.Z + reach; wz += 4)
                    for (int wx = x0; wx <= site.X + reach; wx += 4)
                    {
                        if (Distance(wx, wz, site.X, site.Z) > site.KeepOut || !_lattice.Contains(wx, wz) || !InTheBasin(d, wx, wz)) continue;
                        int ground = Height(wx, wz);
                        if (ground <= yield) yield = ground - 1;
                    }
            }
            if (yield < level) yielded[k] = yield;
        });

        var lowered = new List<double>();
        for (int k = 0; k < lakes.Length; k++)
        {
            if (touching[k]) _stats.LakesTouchingAVillage++;
            if (yielded[k] is not int yield) continue;
            int d = lakes[k];
            Depression basin = _workingDepressions[d];
            _stats.YieldLevels[d] = yield;
            if (yield <= basin.Floor || basin.Level - yield > MostYield)
            {
                // No water would be left standing, or a lake would sink too far below its rim:
                // the basin drains through instead.
                basin.Kind = DepressionKind.Breach;
                _stats.LakesBreachedForAVillage++;
            }
            else
            {
                lowered.Add(basin.Level - yield);
                basin.Level = yield;
                _stats.LakesLoweredForAVillage++;
            }
            _workingDepressions[d] = basin;
        }
        lowered.Sort();
        _stats.LakeLowerP50 = Quantile(lowered, 0.5);
        _stats.LakeLowerP90 = Quantile(lowered, 0.9);
        _stats.LakeLowerMax = lowered.Count > 0 ? lowered[^1] : 0d;
    }

    /// <summary>Whether two courses meet by design: one is the other's parent, or both join the same parent.</summary>
    private bool Related(int a, int b)
    {
        Course ca = _drainage.Courses[a], cb = _drainage.Courses[b];
        return ca.ParentCourse == b || cb.ParentCourse == a || ca.ParentCourse >= 0 && ca.ParentCourse == cb.ParentCourse;
    }

    /// <summary>The distance from a point to the nearest point of a course the given one does not meet by design.</summary>
    private static float NearestUnrelated(WanderGrid grid, int c, float x, float z, float cap, Func<int, int, bool> related)
    {
        float best = cap;
        grid.Within(c, x, z, cap, int.MaxValue, (other, d) =>
        {
            if (d < best && !related(c, other)) best = d;
        });
        return best;
    }

    /// <summary>
    /// Keeps unrelated courses apart: a free point closer than the rivers' separation to another
    /// course is pushed along its normal, away from it, by half of what it lacks. All pushes are
    /// worked out against the lines as they stood, then applied.
    /// </summary>
    private void Separate()
    {
        float separation = WanderRules.River.Separation;
        int courses = _smooth.Length;
        var owners = new List<int>();
        var xs = new List<float>();
        var zs = new List<float>();
        for (int c = 0; c < courses; c++)
            for (int i = 0; i < _smooth[c].X.Length; i++)
            {
                owners.Add(c);
                xs.Add(_smooth[c].X[i]);
                zs.Add(_smooth[c].Z[i]);
            }
        var grid = new WanderGrid(_lattice.HalfExtent, owners.ToArray(), xs.ToArray(), zs.ToArray(), owners.Count, 64f);
        var moved = new (float X, float Z)[courses][];
        var halved = new int[courses];
        var inside = new int[courses];
        System.Threading.Tasks.Parallel.For(0, courses, Parallel(), c =>
        {
            SmoothCourse line = _smooth[c];
            int n = line.X.Length;
            var shifted = new (float X, float Z)[n];
            bool tributary = !_drainage.Courses[c].IsTrunk;
            for (int i = 0; i < n; i++)
            {
                shifted[i] = (line.X[i], line.Z[i]);
                if (i == 0 || i == n - 1 || (line.Flags[i] & CoursePointFlags.Pin) != 0) continue;
                // A tributary's last stretch runs in to its parent by design.
                if (tributary && line.Arc[^1] - line.Arc[i] < 2f * separation) continue;
                float near = NearestUnrelated(grid, c, line.X[i], line.Z[i], separation, Related);
                if (near >= separation) continue;
                float dx = line.X[i + 1] - line.X[i - 1], dz = line.Z[i + 1] - line.Z[i - 1], length = MathF.Sqrt(dx * dx + dz * dz);
                if (length < 1e-6f) continue;
                float nx = -dz / length, nz = dx / length, push = (separation - near) * 0.5f;
                // The side that gains more room is taken; neither gaining leaves the point.
                float plus = NearestUnrelated(grid, c, line.X[i] + nx * push, line.Z[i] + nz * push, separation, Related);
                float minus = NearestUnrelated(grid, c, line.X[i] - nx * push, line.Z[i] - nz * push, separation, Related);
                float sign = plus >= minus ? 1f : -1f, gained = MathF.Max(plus, minus);
                if (gained <= near)
                {
                    inside[c]++;
                    continue;
                }
                shifted[i] = (line.X[i] + nx * push * sign, line.Z[i] + nz * push * sign);
                halved[c]++;
                if (gained < separation) inside[c]++;
            }
            moved[c] = shifted;
        });
        for (int c = 0; c < courses; c++)
        {
            SmoothCourse line = _smooth[c];
            for (int i = 0; i < line.X.Length; i++) (line.X[i], line.Z[i]) = moved[c][i];
            Arc(line);
            _stats.SeparationHalved += halved[c];
            _stats.StillInsideSeparation += inside[c];
        }
    }

    /// <summary>
    /// Moves every free point whose channel smoothing and meandering carried into a village's
    /// keep-out straight out from the village's centre, until the channel's edge stands just past
    /// the keep-out's.
    /// </summary>
    private void Clearance()
    {
        if (_villages is null) return;
        int courses = _smooth.Length;
        var distances = new List<double>[courses];
        System.Threading.Tasks.Parallel.For(0, courses, Parallel(), c =>
        {
            SmoothCourse line = _smooth[c];
            var moved = new List<double>();
            for (int i = 1; i < line.X.Length - 1; i++)
            {
                if ((line.Flags[i] & CoursePointFlags.Pin) != 0) continue;
                float halfWidth = HalfWidth(line.Q[i]);
                if (_villages.Nearby((int)MathF.Round(line.X[i]), (int)MathF.Round(line.Z[i]), halfWidth + 1f) is not { } site || !float.IsFinite(site.KeepOut)) continue;
                float dx = line.X[i] - site.X, dz = line.Z[i] - site.Z, d = MathF.Sqrt(dx * dx + dz * dz);
                // A point on the centre itself is moved along +X.
                float ux = d < 1e-3f ? 1f : dx / d, uz = d < 1e-3f ? 0f : dz / d;
                float to = site.KeepOut + halfWidth + 1.5f;
                line.X[i] = site.X + ux * to;
                line.Z[i] = site.Z + uz * to;
                moved.Add(to - d);
            }
            if (moved.Count > 0) Arc(line);
            distances[c] = moved;
        });
        var all = new List<double>();
        foreach (var list in distances) all.AddRange(list);
        all.Sort();
        _stats.ClearancePointsMoved = all.Count;
        _stats.ClearanceMovedP50 = Quantile(all, 0.5);
        _stats.ClearanceMovedMax = all.Count > 0 ? all[^1] : 0d;
    }
}
