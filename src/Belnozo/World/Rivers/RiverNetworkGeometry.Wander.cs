using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    private void Wander()
    {
        // A scale of zero turns wandering off.
        if (_dials.WanderScale <= 0f || _smooth.Length == 0) return;
        long started = Stopwatch.GetTimestamp();
        int courses = _smooth.Length;

        // The points of every smoothed course, with each segment split into
        // pieces no longer than 14, for the neighbour grid.
        int[] first = new int[courses + 1];
        for (int c = 0; c < courses; c++)
            first[c + 1] = first[c] + DenseCount(_smooth[c].X, _smooth[c].Z, 14f);
        var courseOf = new int[first[courses]];
        var xs = new float[first[courses]];
        var zs = new float[first[courses]];
        // Each course writes only its own range, from first[c] up to first[c + 1], so the courses
        // can be filled in parallel without sharing slots.
        System.Threading.Tasks.Parallel.For(0, courses, Parallel(), SmoothPoints);
        void SmoothPoints(int c)
        {
            int o = first[c];
            SmoothCourse course = _smooth[c];
            for (int i = 0; i < course.X.Length; i++)
            {
                courseOf[o] = c;
                xs[o] = course.X[i];
                zs[o++] = course.Z[i];
                // The last point has no segment after it, so nothing is added beyond it.
                if (i == course.X.Length - 1) break;
                float sx = course.X[i + 1] - course.X[i];
                float sz = course.Z[i + 1] - course.Z[i];
                // This count has to match DenseCount with the same spacing of 14, or the points of
                // one course would spill into the range of the next.
                int pieces = (int)MathF.Ceiling(MathF.Sqrt(sx * sx + sz * sz) / 14f);
                for (int p = 1; p < pieces; p++)
                {
                    courseOf[o] = c;
                    xs[o] = course.X[i] + sx * p / pieces;
                    zs[o++] = course.Z[i] + sz * p / pieces;
                }
            }
        }
        var neighbours = new WanderNeighbours(new WanderGrid(_lattice.HalfExtent,
            courseOf, xs, zs, first[courses], 64f));
        long gridded = Stopwatch.GetTimestamp();

        _handOvers = new (float, float, float, float, Bed)?[courses];
        // The bed each course runs on into, read once before any bending.
        _visibleBeds = new (float[], float[])?[courses];
        // The beds are read once, before any bending, so every course sees the same beds whatever
        // order the parallel loop runs them in.
        System.Threading.Tasks.Parallel.For(0, courses, Parallel(), c => _visibleBeds[c] = VisibleBed(c));
        _stats.WanderBedsRead = _visibleBeds.Count(b => b != null);
        if (WanderDiag)
            Console.Error.WriteLine($"[wander] the beds the rivers run on into: {_stats.WanderBedsRead} in {(Stopwatch.GetTimestamp() - gridded) * 1000.0 / Stopwatch.Frequency:0.0} ms");

        // Every course long enough is bent against the original lines; a course
        // that was bent keeps a copy of its line from before.
        var tallies = new WanderTally[courses];
        var before = new SmoothCourse[courses];
        long begun = Stopwatch.GetTimestamp();
        System.Threading.Tasks.Parallel.For(0, courses, Parallel(), c =>
        {
            SmoothCourse snapshot = _smooth[c];
            // A course with fewer than three points or shorter than 250 is never bent; its tally
            // stays null, so it is left out of the totals and of the count of straight windows
            // left.
            if (snapshot.X.Length < 3 || snapshot.Length < 250f) return;
            // The snapshot is taken before BendCourse changes the course, so it can be restored if
            // the bend runs into another course.
            var held = snapshot.Snapshot();
            var tally = new WanderTally();
            tallies[c] = tally;
            // In the first round every course is bent against the original lines only; clashes
            // between bent courses are found in the rounds below.
            if (BendCourse(c, neighbours, tally)) before[c] = held;
        });
        long bedWandered = Stopwatch.GetTimestamp();

        // Then every bent course is checked against the moved points of all bent
        // courses; one that runs into another is restored and bent again. At most
        // four rounds are redone; conflicts still found after that are counted.
        int redone = 0;
        int rounds = 0;
        int conflictsLeft = 0;
        // Rounds 0 to 4 are checked but only rounds 0 to 3 can redo bendings; conflicts found in
        // round 4 are counted and left in place.
        for (; rounds <= 4; rounds++)
        {
            // The grid of moved points is rebuilt every round, because a course that was restored
            // and bent again has moved points at new places.
            neighbours.Bent = MovedPoints(before);
            var conflicted = new bool[courses];
            System.Threading.Tasks.Parallel.For(0, courses, Parallel(), c =>
                {
                    // Only courses that were bent are checked; a course whose rebending failed had
                    // its entry set to null, so it is neither checked nor counted as a moved
                    // neighbour.
                    if (before[c] != null) conflicted[c] = Conflicts(c, _smooth[c], neighbours);
                });
            int found = conflicted.Count(c => c);
            if (found == 0) break;
            if (rounds == 4) { conflictsLeft = found; break; }

            // Conflicting courses are redone one at a time in index order against the grid built
            // at the start of the round, so two courses bent in the same round are only checked
            // against each other in the next round.
            for (int c = 0; c < courses; c++)
            {
                if (!conflicted[c]) continue;
                // The course goes back to its line from before any bending, so the new bends do
                // not stack on the refused ones.
                _smooth[c].Restore(before[c]);
                var tally = new WanderTally();
                tallies[c] = tally;
                // A course that takes no lobe this time keeps its restored straight line and drops
                // out of later checks and of the moved-point grid.
                if (!BendCourse(c, neighbours, tally)) before[c] = null;
                redone++;
            }
        }
        _stats.WanderRedone = redone;
        _stats.WanderConflictsLeft = conflictsLeft;
        _riverNeighbours = neighbours;
        long checkedAt = Stopwatch.GetTimestamp();
        if (WanderDiag)
            Console.Error.WriteLine(
                $"[wander] {redone} bending(s) redone after a lower course moved beside them, in {rounds} round(s) of checking");

        double crest = 0, added = 0;
        for (int c = 0; c < courses; c++)
        {
            WanderTally tally = tallies[c];
            if (tally is null) continue;
            if (tally.Lobes > 0) _stats.WanderCoursesBent += 1;
            _stats.WanderRegions += tally.Regions;
            _stats.WanderLobes += tally.Lobes;
            _stats.WanderLobesBlocked += tally.Blocked;
            _stats.WanderLobesShrunk += tally.Shrunk;
            _stats.WanderLobesFlipped += tally.Flipped;
            _stats.WanderPassesUsed = Math.Max(_stats.WanderPassesUsed, tally.Passes);
            _stats.WanderRefusedKeepOut += tally.RefusedKeepOut;
            _stats.WanderRefusedSea += tally.RefusedSea;
            _stats.WanderRefusedLake += tally.RefusedLake;
            _stats.WanderRefusedNeighbour += tally.RefusedNeighbour;
            _stats.WanderRefusedClimb += tally.RefusedClimb;
            _stats.WanderAmplitudeMax = Math.Max(_stats.WanderAmplitudeMax, tally.CrestMax);
            crest += tally.CrestSum;
            added += tally.Added;
        }
        var remaining = new int[courses];
        System.Threading.Tasks.Parallel.For(0, courses, Parallel(), c =>
            {
                // Only courses that were tried for bending are counted for straight windows left,
                // with the same 250, 4.5 and 8 that RiverRegions uses.
                if (tallies[c] is not WanderTally) return;
                SmoothCourse course = _smooth[c];
                var left = StraightRuns.StraightWindows(course.X, course.Z, course.Arc, 250f, 4.5f, 8f);
                remaining[c] = left.Count;
                if (!WanderDiag) return;
                foreach ((float a, float b) in left)
                {
                    (float ax, float az) = StraightRuns.PointAt(course.X, course.Z, course.Arc, course.X.Length, a);
                    (float bx, float bz) = StraightRuns.PointAt(course.X, course.Z, course.Arc, course.X.Length, b);
                    Console.Error.WriteLine($"[wander] LEFT course {c} arc {a:0}-{b:0} of {course.Length:0} ({b - a:0} long) from ({ax:0}, {az:0}) to ({bx:0}, {bz:0})");
                }
            });
        double ms(long a, long b) => (b - a) * 1000.0 / Stopwatch.Frequency;
        _stats.WanderWindowsLeft = remaining.Sum();
        _stats.WanderLengthAdded = added;
        // The mean crest is the sum of lobe amplitudes over all lobes applied; it is zero when no
        // lobe was applied, which avoids dividing by zero.
        _stats.WanderAmplitudeMean = _stats.WanderLobes == 0 ? 0 : crest / _stats.WanderLobes;
        _stats.WanderShiftMax = LargestShift(_smooth, out _stats.WanderShiftCourse,
            out _stats.WanderShiftX, out _stats.WanderShiftZ);
        if (WanderDiag)
            Console.Error.WriteLine(
                $"[wander] points+grid {ms(started, begun):0.0} ms ({first[courses]:N0} points), phase 1 (parallel) {ms(begun, bedWandered):0.0} ms, " +
                $"phase 2 {ms(bedWandered, checkedAt):0.0} ms, totals + what is left {ms(checkedAt, Stopwatch.GetTimestamp()):0.0} ms");
    }

    // The drawn lines, built once and kept.
    private (float[] X, float[] Z)[] StraitLines() => _straitDrawn ?? (_straitDrawn = BuildStraitLines());

    /// <summary>
    /// Every inlet's course as a line of world points with its ends pinned,
    /// smoothed by two Chaikin passes. A course of fewer than two nodes gets an
    /// empty line.
    /// </summary>
    private (float[] X, float[] Z)[] BuildStraitLines()
    {
        var lines = new (float[], float[])[_drainage.Inlets.Length];
        for (int c = 0; c < lines.Length; c++)
        {
            LagoonInlet inlet = _drainage.Inlets[c];
            ReadOnlySpan<int> path = _drainage.NodesOf(inlet);
            if (path.Length < 2) { lines[c] = (Array.Empty<float>(), Array.Empty<float>()); continue; }

            int n = path.Length;
            var x = new float[n]; var z = new float[n];
            var arc = new float[n];
            var courseNode = new int[n];
            var flags = new CoursePointFlags[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = _lattice.WorldX(path[i]);
                z[i] = _lattice.WorldZ(path[i]);
                courseNode[i] = path[i];
                flags[i] = i == 0 || i == n - 1 ? CoursePointFlags.Pin : CoursePointFlags.None;
            }
            // The first and last nodes carry the Pin flag into the Chaikin passes, which is what
            // keeps the line's ends in place.
            for (int pass = 0; pass < 2; pass++) Chaikin(ref x, ref z, ref arc, ref courseNode, ref flags);
            lines[c] = (x, z);
        }
        return lines;
    }

    /// <summary>
    /// The straight windows of this course. Where the course has a visible bed
    /// it runs on into, the windows are found on the course joined with that
    /// bed; a window starting at or past the course's own end is dropped, and
    /// the others are clipped to that end.
    /// </summary>
    private List<(float, float)> RiverRegions(int c, SmoothCourse course)
    {
        (float[] X, float[] Z)?[] beds = _visibleBeds;
        if (beds is not null && beds[c] is { } bed && bed.X.Length >= 2)
        {
            // The last course point and the first bed point are taken as the same place, so the
            // joined line has one point fewer than the two together.
            int n = course.X.Length, m = bed.X.Length, joined = n + m - 1;
            var width = new float[joined];
            var river = new float[joined];
            var raised = new float[joined];
            Array.Copy(course.X, width, n);
            Array.Copy(course.Z, river, n);
            Array.Copy(course.Arc, raised, n);
            for (int i = 1; i < m; i++)
            {
                width[n + i - 1] = bed.X[i];
                river[n + i - 1] = bed.Z[i];
                // The arc keeps adding up along the bed from where the course's arc ends, so
                // windows found on the joined line use the course's own arc values.
                raised[n + i - 1] = raised[n + i - 2] + Distance(width[n + i - 2],
                    river[n + i - 2], bed.X[i], bed.Z[i]);
            }
            float river_end = course.Length;
            var inside = new List<(float, float)>();
            foreach ((float a0, float a1) in StraightRuns.StraightWindows(width, river, raised, 250f, 4.5f, 8f))
            {
                // A window that starts within 1 of the course's end lies on the bed alone and has
                // no part of the course to bend.
                if (a0 >= river_end - 1f) continue;
                inside.Add((a0, MathF.Min(a1, river_end)));
            }
            return inside;
        }
        return StraightRuns.StraightWindows(course.X, course.Z, course.Arc, 250f, 4.5f, 8f);
    }

    /// <summary>The greatest distance any point of any line has moved from where it was drawn.</summary>
    private static double LargestShift(IReadOnlyList<SmoothCourse> lines, out int which,
        out float atX, out float atZ)
    {
        double most = 0;
        which = -1; atX = 0; atZ = 0;
        for (int c = 0; c < lines.Count; c++)
        {
            SmoothCourse line = lines[c];
            // Lines without one Moved flag for each point are skipped.
            if (line.Moved.Length != line.X.Length) continue;
            for (int i = 0; i < line.X.Length; i++)
            {
                if (!line.Moved[i]) continue;
                double d = Distance(line.X[i], line.Z[i], line.BaseX[i], line.BaseZ[i]);
                if (d <= most) continue;
                most = d; which = c; atX = line.X[i]; atZ = line.Z[i];
            }
        }
        return most;
    }

    /// <summary>
    /// How many points a line has once every segment is split into pieces no
    /// longer than the spacing.
    /// </summary>
    private static int DenseCount(float[] x, float[] z, float spacing)
    {
        int n = x.Length;
        for (int s = 0; s + 1 < x.Length; s++)
        {
            float dx = x[s + 1] - x[s], dz = z[s + 1] - z[s];
            // A segment of length zero adds nothing here, since no point is added inside it, so
            // the total stays at least the number of given points.
            n += Math.Max(1, (int)MathF.Ceiling(MathF.Sqrt(dx * dx + dz * dz) / spacing)) - 1;
        }
        return n;
    }

    /// <summary>
    /// A grid of the moved points of every course that was bent.
    /// </summary>
    private WanderGrid MovedPoints(SmoothCourse[] bent)
    {
        int moved = 0;
        for (int c = 0; c < bent.Length; c++)
            if (bent[c] is not null) moved += _smooth[c].Moved.Count(m => m);
        var courseOf = new int[moved];
        var xs = new float[moved];
        var zs = new float[moved];
        int o = 0;
        for (int c = 0; c < bent.Length; c++)
        {
            if (bent[c] is null) continue;
            SmoothCourse course = _smooth[c];
            for (int s = 0; s < course.X.Length; s++)
                if (course.Moved.Length == course.X.Length && course.Moved[s])
                {
                    courseOf[o] = c;
                    xs[o] = course.X[s];
                    zs[o++] = course.Z[s];
                }
        }
        return new WanderGrid(_lattice.HalfExtent, courseOf, xs, zs, moved, 64f);
    }

    /// <summary>
    /// Bends this course in up to six passes, each planning lobes on the
    /// straight regions that are left with a larger scale than the pass before,
    /// and applying them. Returns whether any lobe was applied.
    /// </summary>
    private bool BendCourse(int c, WanderNeighbours neighbours, WanderTally t)
    {
        SmoothCourse course = _smooth[c];
        float length = course.Length;
        bool failed = false;
        int pass = 0;
        for (; pass < 6; pass++)
        {
            var regions = RiverRegions(c, course);
            if (regions.Count == 0) break;
            // Each pass grows the scale by 1.35, so by the sixth pass (pass 5) it is about 4.48
            // times the dial.
            float scale = _dials.WanderScale * MathF.Pow(1.35f, pass);
            var lobes = PlanLobes(c, course, regions, neighbours, scale, t, WanderRules.River);
            if (WanderDiag && Environment.GetEnvironmentVariable("BW_WANDER_COURSE") == c.ToString())
                Console.Error.WriteLine($"[wander] course {c} pass {pass}: length {course.Length:0}, {course.X.Length} points, regions " +
                    string.Join(" ", regions.Select(r => $"{r.Item1:0}-{r.Item2:0}")) +
                    " -> lobes " + string.Join(" ", lobes.Select(l => $"{l.From:0}-{l.To:0}x{l.Sign * l.Amplitude:0.0}")));
            // A pass that plans no lobe stops the loop, because the next pass would see the same
            // regions.
            if (lobes.Count == 0) break;
            foreach (Lobe lobe in lobes)
            {
                t.Lobes++; t.CrestSum += lobe.Amplitude; t.CrestMax = Math.Max(t.CrestMax, lobe.Amplitude);
            }

            ApplyLobes(course, lobes);
            // This stays true once any pass has applied lobes, even if later passes apply none.
            failed = true;
        }
        t.Passes = pass;
        // Length added is the bent length minus the length before the first pass of this call.
        t.Added = course.Length - length;
        return failed;
    }

    /// <summary>
    /// Whether this (moved) course has run into another bent course: a moved
    /// point counts when it comes within 32 of another course's moved points and
    /// closer than that course's original line was to the point's original
    /// position.
    /// </summary>
    private static bool Conflicts(int c, SmoothCourse course, WanderNeighbours neighbours)
    {
        const float Held = 32f;
        bool conflict = false;
        for (int s = 0; s < course.X.Length && !conflict; s++)
        {
            if (course.Moved.Length != course.X.Length || !course.Moved[s]) continue;
            float bx = course.BaseX[s], bz = course.BaseZ[s];
            neighbours.Bent.Within(c, course.X[s], course.Z[s], Held, c, (other, distance) =>
            {
                // The other course's original line is measured from this point's original
                // position, out to 36; when that line is further than 36 away, the 32 limit alone
                // decides.
                float leftAt = neighbours.Original.Nearest(c, bx, bz, Held + 4f, int.MaxValue, other);
                // The 4 of slack lets courses that already ran this close before bending come a
                // little nearer without counting as a conflict. For example, with the other line
                // 20 from the original position, a moved point counts only when it comes within
                // 16.
                if (distance < MathF.Min(Held, leftAt - 4f)) conflict = true;
            });
        }
        return conflict;
    }

    /// <summary>
    /// Each region is broken at every pin inside it. Every run between those
    /// zeros of at least 70 gets one lobe per piece of at most 300, its side
    /// opposite to the lobe before, its size capped by the region's length and
    /// by the piece's curvature. A piece no side or size fits is left straight
    /// and counted.
    /// </summary>
    private List<Lobe> PlanLobes(int c, SmoothCourse course, List<(float A, float B)> regions, WanderNeighbours neighbours, float scale, WanderTally t, WanderRules rules, LobeCheck check = null, Func<float, float, float, int> prefer = null)
    {
        var lobes = new List<Lobe>();
        float cut = 0;  // where the previous region's last zero fell
        float[] pins = PinArcs(course);
        for (int r = 0; r < regions.Count; r++)
        {
            var (start, end) = regions[r];
            t.Regions++;
            // The amplitude is 5% of the region's length, held between 14 and 32, then scaled. A
            // region 400 long at scale 1 gets 20; a region 1000 long gets 32.
            float amplitude = Math.Clamp(0.05f * (end - start), 14f, 32f) * scale;

            // Every pin inside the region is a zero of the bending, so no lobe
            // lies across one.
            var arcs = new List<float> { start };
            float bridge = 0;
            float until = course.Length;
            for (int s = 0; s < course.X.Length; s++)
            {
                if ((course.Flags[s] & CoursePointFlags.Pin) == 0) continue;
                float point = course.Arc[s];
                // A pin at or just past the start cannot be a zero inside the region, but it still
                // limits how far back the first run can be stretched.
                if (point <= start + 1f) { bridge = MathF.Max(bridge, point); continue; }
                // Pins past the end are met in arc order, so the loop stops at the first one more
                // than 1 past the end; the nearest of them limits how far the last run can be
                // stretched.
                if (point >= end - 1f) { until = MathF.Min(until, point); if (point > end + 1f) break; continue; }
                arcs.Add(point);    // interior pin: a boundary on it
            }
            arcs.Add(end);
            // The last run may be stretched forward only as far as the start of the next region,
            // or the course's end for the last region.
            float guard = r + 1 < regions.Count ? regions[r + 1].A : course.Length;

            // A first or last run shorter than 140 is stretched towards 140, but
            // not past the pins or regions beside it.
            if (arcs.Count >= 2 && arcs[1] - arcs[0] < 140f)
                arcs[0] = MathF.Max(MathF.Max(bridge, cut), arcs[1] - 140f);
            if (arcs.Count >= 2 && arcs[arcs.Count - 1] - arcs[arcs.Count - 2] < 140f)
                arcs[arcs.Count - 1] = MathF.Min(MathF.Min(until, guard), arcs[arcs.Count - 2] + 140f);
            int previous = 0;
            if (WanderDiag && Environment.GetEnvironmentVariable("BW_WANDER_COURSE") == c.ToString())
                Console.Error.WriteLine($"[wander]   region {start:0}-{end:0}: zeros {string.Join(" ", arcs.Select(zz => zz.ToString("0")))}, amplitude {amplitude:0.0}, pins {string.Join(" ", pins.Select(pp => pp.ToString("0")))}");

            for (int q = 0; q + 1 < arcs.Count; q++)
            {
                float run = arcs[q + 1] - arcs[q];
                // A run shorter than 70 gets no lobe, and it resets the side so the next lobe is
                // free to choose its side again.
                if (run < 70f) { previous = 0; continue; }
                // Runs longer than 300 are cut into equal pieces; a 700 run becomes three pieces
                // of about 233.
                int pieces = (int)MathF.Ceiling(run / 300f);
                float piece = run / pieces;
                float swell = run < 140f ? 60f : 110f;
                // 19.73921 is 2π², so the cap keeps the lobe's bend no sharper than a radius of
                // about swell (adjusted by the root of the scale). A 233 piece with swell 110 and
                // scale 1 is capped at about 25.
                float cap = piece * piece / (19.73921f * swell) * MathF.Sqrt(scale);
                for (int p = 0; p < pieces; p++)
                {
                    float from = arcs[q] + p * piece;
                    // The last piece ends exactly on the zero, so rounding in piece * p cannot
                    // leave a gap.
                    float to = p == pieces - 1 ? arcs[q + 1] : from + piece;
                    if (ChooseSide(c, course, from, to, MathF.Min(amplitude, cap), previous, neighbours, t, rules, pins, check, prefer) is Lobe lobe)
                    {
                        lobes.Add(lobe);
                        previous = lobe.Sign;
                    }
                    else
                    {
                        t.Blocked++;
                        // A lobe left straight resets the side, so the next lobe is not forced to
                        // the side opposite one that was never laid.
                        previous = 0;
                        if (WanderDiag)
                        {
                            var (bx, bz) = StraightRuns.PointAt(course.X, course.Z, course.Arc, course.X.Length, (from + to) * 0.5f);
                            Console.Error.WriteLine($"[wander] BLOCKED course {c} lobe arc {from:0}-{to:0} (amplitude {amplitude:0.0}) at ({bx:0}, {bz:0}), " +
                                $"height {Height(bx, bz)}, nearest lake node {NearLake(bx, bz)}, refused:{t.Why}");
                        }
                        // The reasons are cleared after each blocked piece so the next diagnostic
                        // line lists only its own refusals.
                        t.Why = null;
                    }
                }
            }
            // The next region's first run may not stretch back past this region's last zero, so
            // neighbouring lobes never overlap.
            cut = arcs[arcs.Count - 1];
        }
        return lobes;
    }

    /// <summary>
    /// A lobe between two arcs: the side opposite the previous lobe, else the
    /// side asked for, else the lower side; tried at full, 0.6 and 0.35 of the
    /// amplitude, each on that side and then the other. Null when none passes.
    /// </summary>
    private Lobe? ChooseSide(int c, SmoothCourse course, float z0, float z1, float amplitude, int previous, WanderNeighbours neighbours, WanderTally t, WanderRules rules, float[] pins, LobeCheck check = null, Func<float, float, float, int> prefer = null)
    {
        int count = course.X.Length;
        var (bx, bz) = StraightRuns.PointAt(course.X, course.Z, course.Arc, count, z0);
        var (ex, ez) = StraightRuns.PointAt(course.X, course.Z, course.Arc, count, z1);
        float dx = ex - bx, dz = ez - bz, length = MathF.Sqrt(dx * dx + dz * dz);
        // Ends less than 1 apart give no usable direction for the normal, so no lobe is made.
        if (length < 1f) return null;
        float nx = -dz / length, nz = dx / length;
        // The caller's preference is asked only when there is no previous lobe to alternate from.
        int preferred = previous == 0 && prefer != null ? prefer((z0 + z1) * 0.5f, nx, nz) : 0;
        int flip = previous != 0 ? -previous
                 : preferred != 0 ? preferred
                 : LowerSide(course, (z0 + z1) * 0.5f, nx, nz, amplitude);
        // A preferred side is tried alone, without the opposite side as a fallback.
        int variants = preferred != 0 ? 1 : 2;
        for (int grade = 0; grade < 3; grade++)
        {
            float size = grade == 0 ? amplitude : grade == 1 ? amplitude * 0.6f : amplitude * 0.35f;
            // Sizes under 4 are not tried; the loop stops at the first grade that falls below it.
            if (size < 4f) break;
            for (int v = 0; v < variants; v++)
            {
                int sign = v == 0 ? flip : -flip;
                Refusal reason = check is null
                    ? CheckLobe(c, course, z0, z1, size, sign, nx, nz, neighbours, rules, pins)
                    : check(z0, z1, size, sign, nx, nz, pins);
                if (reason == Refusal.None)
                {
                    if (grade > 0) t.Shrunk++;
                    if (v > 0) t.Flipped++;
                    return new Lobe(z0, z1, size, sign, nx, nz);
                }
                t.Refused(reason);
                if (WanderDiag) t.Why += $" {(sign > 0 ? '+' : '-')}{size:0}:{reason}";
            }
        }
        return null;
    }

    /// <summary>
    /// The side whose ground is lower one amplitude out from the course; on
    /// equal heights a fixed choice by the position's parity.
    /// </summary>
    private int LowerSide(SmoothCourse course, float s, float nx, float nz, float amplitude)
    {
        var (x, z) = StraightRuns.PointAt(course.X, course.Z, course.Arc, course.X.Length, s);
        int plus = Height(x + nx * amplitude, z + nz * amplitude);
        int minus = Height(x - nx * amplitude, z - nz * amplitude);
        if (plus != minus) return plus < minus ? 1 : -1;
        // Equal heights are broken by the parity of the rounded coordinates, so the same spot
        // always picks the same side. Coordinates of 3 and 4 give -1.
        return ((int)MathF.Round(x) + (int)MathF.Round(z)) % 2 != 0 ? -1 : 1;
    }

    /// <summary>
    /// Walks the lobe's sine-squared offset along its arc and refuses it when it
    /// moves the course towards a village, into a lake it was not beside, closer
    /// to another course than allowed, out over the sea, or up too steep a rise.
    /// </summary>
    private Refusal CheckLobe(int c, SmoothCourse course, float z0, float z1, float amplitude, int sign, float nx, float nz, WanderNeighbours neighbours, WanderRules rules, float[] pins)
    {
        int count = course.X.Length;
        // The offset is checked at least every 12 of arc, and at no fewer than three inner points;
        // the ends themselves are not checked because the offset is zero there.
        int steps = Math.Max(4, (int)MathF.Ceiling((z1 - z0) / 12f));
        for (int k = 1; k < steps; k++)
        {
            float f = (float)k / steps;
            float s = z0 + (z1 - z0) * f;
            var (x, z) = StraightRuns.PointAt(course.X, course.Z, course.Arc, count, s);
            float sine = MathF.Sin(MathF.PI * f);
            // Sine squared makes the offset zero at both ends and largest in the middle, so each
            // lobe meets the straight line smoothly. PinFade also brings it to zero near any pin.
            float offset = sign * amplitude * sine * sine * PinFade(pins, s);
            float ox = x + nx * offset;
            float oz = z + nz * offset;

            if (_villages != null && _villages.Nearby((int)MathF.Round(ox), (int)MathF.Round(oz), 21f) is SettlementSite site)
            {
                double moved = Math.Sqrt(Math.Pow(ox - site.X, 2) + Math.Pow(oz - site.Z, 2));
                double was = Math.Sqrt(Math.Pow(x - site.X, 2) + Math.Pow(z - site.Z, 2));
                // A point within 21 of a village is refused only when the lobe brings it closer by
                // more than 0.25; moving it away or along is allowed.
                if (moved < was - 0.25) return Refusal.KeepOut;
            }
            if (NearLake(ox, oz) && !NearLake(x, z)) return Refusal.Lake;
            float near = neighbours.Nearest(c, ox, oz, rules.Separation);
            // A lobe is refused near another course only when it comes closer than the straight
            // line was, by more than 0.5, so courses that already ran near each other can still
            // bend.
            if (near < rules.Separation && near < neighbours.Nearest(c, x, z, rules.Separation) - 0.5f) return Refusal.Neighbour;
            // Heights are read only at every other step, which makes fewer height lookups.
            if (k % 2 == 0)
            {
                int height = Height(ox, oz);
                int was = Height(x, z);
                // With StayDry, no point may reach ground at or below 92; otherwise only a course
                // already above 92 is held back from it.
                if (height <= 92 && (rules.StayDry || was > 92)) return Refusal.Sea;
                if (height - was > rules.Rise) return Refusal.Climb;
            }
        }
        return Refusal.None;
    }

    /// <summary>The arc of every pinned point of the course, in order.</summary>
    private static float[] PinArcs(SmoothCourse course)
    {
        var arcs = new List<float>();
        for (int s = 0; s < course.X.Length; s++)
            if ((course.Flags[s] & CoursePointFlags.Pin) != 0) arcs.Add(course.Arc[s]);
        return arcs.ToArray();
    }

    /// <summary>
    /// How much of a lobe's offset is kept at this arc: nothing close to a pin,
    /// rising smoothly to all of it further away, over distances scaled by the
    /// gap between the pins either side.
    /// </summary>
    private static float PinFade(float[] pins, float s)
    {
        if (pins.Length == 0) return 1f;
        // This finds the pins either side of s; for s before the first or after the last pin, both
        // end at the nearest end pins.
        int lo = 0, hi = pins.Length - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (pins[mid] <= s) lo = mid; else hi = mid;
        }
        float distance = MathF.Min(MathF.Abs(s - pins[lo]), MathF.Abs(s - pins[hi]));
        // Outside the pins there is no gap, so the hold and ramp go to their largest values of 32
        // and 64.
        float gap = s >= pins[lo] && s <= pins[hi] ? pins[hi] - pins[lo] : float.MaxValue;
        float hold = MathF.Min(32f, gap / 6f);
        float ramp = MathF.Min(64f, gap / 3f);
        // For pins 120 apart, hold is 20 and ramp is 40, so the whole offset is kept from 60 away
        // from either pin.
        float f = Math.Clamp((distance - hold) / MathF.Max(ramp, 1f), 0f, 1f);
        // The smoothstep curve starts and ends flat, so the course has no kink where the fade
        // begins or ends.
        return f * f * (3f - 2f * f);
    }

    /// <summary>Whether the lattice node nearest this point, or one around it, lies in a lake.</summary>
    private bool NearLake(float x, float z)
    {
        int node = _lattice.Nearest(x, z);
        int column = _lattice.Column(node);
        int row = _lattice.Row(node);
        for (int dr = -1; dr <= 1; dr++)
        {
            for (int dc = -1; dc <= 1; dc++)
            {
                int cc = column + dc;
                int rr = row + dr;
                // Neighbours that fall outside the lattice are skipped, so points on the edge look
                // only at the nodes that exist.
                if (cc < 0 || rr < 0 || cc >= _lattice.Side || rr >= _lattice.Side) continue;
                short depression = _drainage.DepId[_lattice.NodeAt(cc, rr)];
                // A negative id means the node is in no depression.
                if (depression >= 0 && _workingDepressions[depression].Kind == DepressionKind.Lake) return true;
            }
        }
        return false;
    }
}
