using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    /// <summary>
    /// For each breach basin, the level its floor is raised to: one block above the highest
    /// profile sample that runs above the ground inside it, outside any village keep-out.
    /// </summary>
    private ushort[] BasinRaiseMap() {
        var rose = new ushort[_workingDepressions.Length];

        foreach (var profile in _profile)
            for (var i = 0; i < profile.Count; i++)
            {
                // Only samples where the surface stands above the ground can overrun a basin;
                // samples on or below the ground are skipped.
                if (profile.S[i] - profile.G[i] <= 0f)
                    continue;

                if (_villages is not null && _villages.KeepOutAt((int)System.MathF.Round(profile.X[i]), (int)System.MathF.Round(profile.Z[i])) is not null)
                    continue;

                int node = _lattice.Nearest(profile.X[i], profile.Z[i]);
                short notch = _drainage.DepId[node];
                // Only breach basins are raised.
                if (notch < 0 || _workingDepressions[notch].Kind != DepressionKind.Breach)
                    continue;

                // Rounding up and adding one puts the floor a full block above the surface; for
                // example a surface of 97.2 gives a floor of 99.
                int floor = (int)float.Ceiling(profile.S[i]) + 1;
                // Each basin keeps the highest floor any sample asks for, so the order the
                // profiles are visited in does not matter.
                if (floor > rose[notch])
                    rose[notch] = (ushort)System.Math.Clamp(floor, 0, 65535);
            }

        var magnitudes = new List<int>();
        for (var d = 0; d < rose.Length; d++)
            if (rose[d] > 0)
            {
                _stats.RaisedBasins++;
                // `risen` can be negative when the raise sits below the basin's existing floor.
                int risen = rose[d] - _workingDepressions[d].Floor;
                _stats.RaiseMax = System.Math.Max(_stats.RaiseMax, risen);
                magnitudes.Add(risen);
            }

        // How far each raised basin rose above its floor, for the percentiles.
        magnitudes.Sort();
        // With no raised basins the percentiles are left as they were.
        if (magnitudes.Count > 0)
        {
            _stats.RaiseFillP50 = magnitudes[magnitudes.Count / 2];
            // With 10 basins the 90th percentile is index 9, the last; the truncating cast keeps
            // the index below `Count` for any non-empty list.
            _stats.RaiseFillP90 = magnitudes[(int)(magnitudes.Count * 0.9)];
        }

        return rose;
    }
    /// <summary>
    /// The water top is never below 92; a depression whose level is lower reports 92.
    /// </summary>
    private int LakeWaterTop(int depression) => int.Max(_workingDepressions[depression].Level, 92);
    /// <summary>
    /// Whether `(x, z)` falls in a wet cell of the drawn lake's mask.
    /// </summary>
    private bool DrawnWet(int lake, float x, float z)
    {
        LakeWater lk = _drawnLakes.Lakes[lake];
        // Positions are shifted by the half extent so the lattice's left edge is zero, then
        // grouped four blocks to a cell and made relative to the lake mask's origin.
        int gx = ((int)float.Floor(x) + _lattice.HalfExtent) / 4 - lk.CellX0, gz = ((int)float.Floor(z) + _lattice.HalfExtent) / 4 - lk.CellZ0;

        if (gx < 0 || gz < 0 || gx >= lk.CellsX || gz >= lk.CellsZ)
            return false;

        long bit = lk.BitFirst + (long)gz * lk.CellsX + gx;
        // Each lake's mask is a run of bits starting at `BitFirst`, row by row; the bit's index
        // selects a 64-bit word and the bit inside it.
        return ((long)_drawnLakes.Bits[(int)(bit >> 6)] & (1L << (int)(bit & 63))) != 0;
    }
    /// <summary>
    /// Lays a bed from the mouth of every trunk that rests in a drawn lake to that lake's water.
    /// The beds are worked out in parallel; the outcomes are then applied in course order, and a
    /// trunk whose bed starts below its own last sample is sunk to meet it.
    /// </summary>
    private void MeetTheLakes()
    {
        int n = _drainage.Courses.Length;
        var trunks = new List<(int Id, int Lake)>();
        for (int id = 0; id < n; id++)
        {
            var c = _drainage.Courses[id];
            // A line takes its direction from the last two samples.
            if (c is { IsTrunk: true, Root: CourseRoot.Lake, RootBody: >= 0 } &&
                _drawnLakeOf.TryGetValue(c.RootBody, out int lake) && _profile[id].Count >= 2)
                trunks.Add((id, lake));
        }

        // One independent `BedLineOf` per trunk, each result staged in its own slot.
        var beds = new (LakeBedLine? Line, LakeBedRefused? Refused)[trunks.Count];
        // Each iteration writes only its own slot of `beds` and reads shared state, so the results
        // can be applied afterwards in a fixed order regardless of which task finished first.
        System.Threading.Tasks.Parallel.For(0, trunks.Count, Parallel(), i =>
        {
            var (id, lake) = trunks[i];
            beds[i] = BedLineOf(id, lake);
        });

        // The staged results are applied in ascending order.
        List<int>[]? children = null;   // built once, at most, on the first bed that could sink something
        // Applying in ascending trunk order makes the recorded stats, the stored beds and any
        // sinking the same from run to run.
        for (int i = 0; i < trunks.Count; i++)
        {
            var (id, _) = trunks[i];
            var (line, refused) = beds[i];
            if (refused is { } rb) { _stats.LakeBedsRefused.Add(rb); continue; }
            if (line is not { } bed)
                continue;
            if (bed.Route == BedRoute.AlreadyThere) _stats.LakeBedsAlreadyThere++;
            else _lakeBeds[id] = bed;

            // Sinking only when the bed starts below the mouth keeps the course draining into the
            // bed; a bed at or above the last sample leaves the profile untouched.
            if (bed.S[0] < _profile[id].S[^1])
            {
                // The child lists are built lazily, so a run where no bed sinks a trunk never pays
                // for them.
                children ??= ChildrenOfEveryCourse();
                SinkTo(id, _profile[id].Count - 1, bed.S[0], children);
            }
        }
    }

    /// <summary>The children of every course, by parent index, built once on the first bed that could sink anything.</summary>
    private System.Collections.Generic.List<int>[] ChildrenOfEveryCourse()
    {
        var children = new List<int>[_drainage.Courses.Length];
        for (int i = 0; i < children.Length; i++)
        {
            int parent = _drainage.Courses[i].ParentCourse;
            if (parent >= 0) (children[parent] ??= []).Add(i);
        }
        return children;
    }

    /// <summary>
    /// Lowers every sample of `id` from `at` on to at most `level`, limits the grade from there, and
    /// carries the sink down every child that joins at or below the first sample that changed.
    /// </summary>
    private void SinkTo(int id, int at, float level, List<int>[] children)
    {
        var profile = _profile[id];
        int last = profile.Count - 1;
        // An out-of-range start, or a start already at or below the target, makes the sink a
        // no-op.
        if (at < 0 || at > last || profile.S[at] <= level)
            return;

        // What the course looked like before this sink, so that the children can be checked against what actually changed.
        var before = (float[])profile.S.Clone();

        for (int i = at; i <= last; i++) profile.S[i] = float.Min(profile.S[i], level);
        // After clamping, the grade from `at` is limited so the sink does not leave a cliff just
        // upstream of it.
        Limit(profile, at, 0.5f, 0);

        // A lip the sink has flattened below the minimum drop is no longer a lip.
        profile.Lips.RemoveAll(lip => profile.S[lip] - profile.S[int.Min(lip + 1, last)] < 4f);

        // A child is carried down only if it joins at or below the first sample that lost something.
        int sample = 0; while (sample <= last && profile.S[sample] == before[sample]) sample++;
        if (sample <= last)
            foreach (int child in children[id] ?? [])
            {
                int join = _junctionSample[child];
                // A child joining above the first changed sample meets a parent that did not move,
                // so it is left alone.
                if (join >= sample)
                {
                    var sub = _profile[child];
                    if (sub.Count > 0)
                        SinkTo(child, sub.Count - 1, profile.S[join], children);
                }
            }
    }

    /// <summary>
    /// The bed from the mouth of trunk `id` to the water of drawn lake `lake`: none when the mouth already
    /// lies in it, otherwise straight on along the course's last run, or else towards the nearest wet cell
    /// within <see cref="LakeBedReach"/>; a refusal when neither can be laid.
    /// </summary>
    private (LakeBedLine? Line, LakeBedRefused? Refused) BedLineOf(int id, int lake)
    {
        Course course = _drainage.Courses[id];
        Profile profile = _profile[id];
        float x = profile.X[^1], z = profile.Z[^1];
        int depression = course.RootBody;
        int lakeTop = LakeWaterTop(depression);
        bool underThePlane = _drawnLakes.Lakes[lake].Level < 92;

        bool Water(float px, float pz)
            => DrawnWet(lake, px, pz)
               || underThePlane && _lattice.Contains(px, pz) && _drainage.DepId[_lattice.Nearest(px, pz)] == depression && Height(px, pz) < 92;

        // A lake whose top is above 92 cannot be met by a mouth lying below that top, so it is
        // refused at once.
        if (lakeTop > 92 && profile.S[^1] < lakeTop)
            return (null, new LakeBedRefused(id, LakeBedRefusal.UnderItsLake, x, z, profile.S[^1], lakeTop));

        // The nearest wet cell within reach, searched over the lake mask's cells.
        int reach = (int)float.Ceiling(LakeBedReach / 4f) + 1;
        int cellX = ((int)float.Floor(x) + _lattice.HalfExtent) / 4, cellZ = ((int)float.Floor(z) + _lattice.HalfExtent) / 4;
        float best = float.MaxValue, bestX = 0f, bestZ = 0f;
        for (int gz = cellZ - reach; gz <= cellZ + reach; gz++)
            for (int gx = cellX - reach; gx <= cellX + reach; gx++)
            {
                // Each candidate is tested at its cell's centre, two blocks in from the cell's
                // corner.
                float px = gx * 4f + 2f - _lattice.HalfExtent, pz = gz * 4f + 2f - _lattice.HalfExtent;
                float d = Distance(x, z, px, pz);
                if (d >= best || d > LakeBedReach)
                    continue;

                if (DrawnWet(lake, px, pz)
                    || underThePlane && ((gx | gz) & 1) == 0 && _lattice.Contains(px, pz)
                       && _drainage.DepId[_lattice.Nearest(px, pz)] == depression && Height(px, pz) < 92)
                {
                    best = d;
                    bestX = px;
                    bestZ = pz;
                }
            }

        // `best` stays at `float.MaxValue` when nothing wet is found within reach, which refuses
        // the bed.
        if (best > LakeBedReach)
            return (null, new LakeBedRefused(id, LakeBedRefusal.Beyond, x, z, -1f, lakeTop));

        if (Water(x, z))
            return (new LakeBedLine
            {
                X = [x],
                Z = [z],
                S = [float.Min(lakeTop, profile.S[^1])],
                Width = profile.W[^1],
                Depth = Depth(profile.Q[^1]),
                Route = BedRoute.AlreadyThere,
            }, null);

        LakeBedRefused? straightRefused = null, lowestRefused = null;

        // Straight on along the course's last run.
        float dx = x - profile.X[^2], dz = z - profile.Z[^2], run = float.Sqrt(dx * dx + dz * dz);
        if (run > 0.0001f)
        {
            float ux = dx / run, uz = dz / run;
            // The straight search stops at one and a half times the nearest wet distance plus four
            // blocks, so a straight bed is not much longer than the direct one.
            for (float limit = float.Min(LakeBedReach, best * 1.5f + 4f), t = 1f; t <= limit; t++)
                if (Water(x + ux * t, z + uz * t))
                {
                    var straight = LayOut(id, profile, x, z, ux, uz, t, BedRoute.Straight, Water, lakeTop, out straightRefused);
                    // A straight bed that cannot be laid falls through to the direct route; its
                    // refusal is kept in case that fails too.
                    if (straight is null)
                        break;
                    return (straight, null);
                }
        }

        // Towards the nearest wet cell.
        float toNearest = Distance(x, z, bestX, bestZ);
        if (toNearest >= 0.0001f)
        {
            var lowest = LayOut(id, profile, x, z, (bestX - x) / toNearest, (bestZ - z) / toNearest, toNearest, BedRoute.Lowest, Water, lakeTop, out lowestRefused);
            if (lowest is not null)
                return (lowest, null);
        }

        // The straight refusal is reported first, then the direct one, and a plain `Beyond` when
        // neither route was tried.
        return (null, straightRefused ?? lowestRefused ?? new LakeBedRefused(id, LakeBedRefusal.Beyond, x, z, -1f, lakeTop));
    }

    /// <summary>
    /// Lays a bed from `(x, z)` along `(ux, uz)` for `meet` blocks and a little past, meandering when it is
    /// longer than <see cref="LakeBedWanders"/>. The bed follows the lowest ground across it, never below the
    /// lake's top, and is refused through a village or, for a lake above the plane, over ground lower than
    /// the lake before it reaches the water.
    /// </summary>
    private LakeBedLine? LayOut(int id, Profile profile, float x, float z, float ux, float uz, float meet, BedRoute route,
        Func<float, float, bool> water, int lakeTop, out LakeBedRefused? refused)
    {
        refused = null;
        // The bed runs eight blocks past the point where water was met, so it ends inside the
        // lake.
        float length = meet + 8f;
        // Samples sit about every four blocks with at least two; for example `meet` 20 gives
        // length 28 and 8 samples.
        int count = int.Max(2, (int)float.Ceiling(length / 4f) + 1);
        var bed = new LakeBedLine
        {
            X = new float[count],
            Z = new float[count],
            S = new float[count],
            Width = profile.W[^1],
            Depth = Depth(profile.Q[^1]),
            Route = route,
        };

        bool wanders = length > LakeBedWanders;
        for (int i = 0; i < count; i++)
        {
            float along = length * i / (count - 1);
            float px = x + ux * along, pz = z + uz * along;
            // The two ends are never displaced, so the bed still starts at the mouth and ends on
            // its line.
            if (wanders && i > 0 && i < count - 1)
            {
                // The meander fades in over the first and last 48 blocks.
                float fade = float.Clamp(float.Min(along, length - along) / 48f, 0f, 1f);
                float offset = _dials.MeanderAmplitude * fade * _riverMeander.FbmR(px / 440f, pz / 440f, 2);
                // The offset is applied along the normal to the direction of travel, so it only
                // moves the bed sideways.
                px += -uz * offset;
                pz += ux * offset;
            }
            bed.X[i] = px;
            bed.Z[i] = pz;
        }

        if (_villages is not null)
            for (int i = 0; i < count; i++)
                if (_villages.KeepOutAt((int)System.MathF.Round(bed.X[i]), (int)System.MathF.Round(bed.Z[i])) is not null)
                {
                    refused = new LakeBedRefused(id, LakeBedRefusal.ThroughAVillage, bed.X[i], bed.Z[i], 0f, lakeTop);
                    return null;
                }

        float floor = float.Min(lakeTop, profile.S[^1]);
        bool perched = lakeTop > 92;
        float width = bed.Width;
        float level = profile.S[^1];
        bool reached = false;
        // Ground is checked at the centre, both half-width edges and two blocks beyond each bank.
        Span<float> offsets = [0f, width * 0.5f, -width * 0.5f, width + 2f, -(width + 2f)];

        for (int t = 0; t < count; t++)
        {
            int a = int.Max(0, t - 1), b = int.Min(count - 1, t + 1);
            float dx = bed.X[b] - bed.X[a], dz = bed.Z[b] - bed.Z[a], span = float.Sqrt(dx * dx + dz * dz);
            // At a degenerate step the normal of the overall direction is used instead.
            float nx = span < 1e-6f ? -uz : -dz / span;
            float nz = span < 1e-6f ? ux : dx / span;

            float lowest = float.MaxValue, lowX = bed.X[t], lowZ = bed.Z[t];
            foreach (float o in offsets)
            {
                float sx = bed.X[t] + nx * o, sz = bed.Z[t] + nz * o;
                float h = Height(sx, sz);
                if (h < lowest)
                {
                    lowest = h;
                    lowX = sx;
                    lowZ = sz;
                }
            }

            reached |= water(bed.X[t], bed.Z[t]);
            // For a perched lake, ground lower than the lake's top before the water is reached
            // would let the lake drain, so the bed is refused.
            if (perched && !reached && lowest < lakeTop)
            {
                refused = new LakeBedRefused(id, LakeBedRefusal.OverLowerGround, lowX, lowZ, lowest, lakeTop);
                return null;
            }

            // `level` never rises along the bed, and it stays one block under the lowest ground,
            // but `floor` keeps it from dropping below the lake's top or the mouth.
            level = float.Min(level, lowest - 1f);
            bed.S[t] = float.Max(level, floor);
        }

        // The bed ends at the lake and climbs back at most half a block per block.
        bed.S[^1] = floor;
        // Walking backwards from the lake limits the climb to half a block per block; for example
        // samples four blocks apart differ by at most two.
        for (int i = count - 2; i >= 0; i--)
            bed.S[i] = float.Min(bed.S[i], bed.S[i + 1] + 0.5f * Distance(bed.X[i], bed.Z[i], bed.X[i + 1], bed.Z[i + 1]));

        return bed;
    }

    /// <summary>
    /// The bed of `id`, or <c>null</c> when the course has none.
    /// </summary>
    private LakeBedLine? LakeBedFor(int id)
            => _lakeBeds.GetValueOrDefault(id);
    private static void LayLakeBed(List<RiverSegment> segments, LakeBedLine bed, int course)
    {
        // The width is clamped to 1..21 and the depth to 1..255 so both fit a byte.
        byte width = (byte)int.Clamp((int)float.Round(bed.Width), 1, 21);
        byte depth = (byte)int.Clamp((int)float.Round(bed.Depth), 1, 255);

        // One segment every four samples.
        int step = int.Max(1, (int)float.Round(4));
        for (int i = 0; i < bed.X.Length - 1; i += step)
        {
            int j = int.Min(i + step, bed.X.Length - 1);
            segments.Add(new RiverSegment(bed.X[i], bed.Z[i], bed.X[j], bed.Z[j], width, depth,
                (short)float.Round(bed.S[i]), (short)float.Round(bed.S[j]), SegmentFlags.LakeInflow, course));
            // The last segment is clipped to the final sample, and the loop ends once it is laid.
            if (j == bed.X.Length - 1)
                break;
        }
    }

    /// <summary>
    /// Samples every smoothed course every four blocks into a profile: position, normal, accumulation,
    /// half-width, drain capacity and the lowest ground across the channel; then maps the junctions.
    /// </summary>
    private void SampleProfiles()
    {
        int n = _drainage.Courses.Length;
        _profile = new Profile[n];
        long heightCalls = 0;

        // Each course writes only its own profile; `heightCalls` is summed per lane and added once per lane.
        System.Threading.Tasks.Parallel.For(
            0, n, Parallel(),
            () => 0L,
            (id, _, local) =>
            {
                var sc = _smooth[id];
                var p = new Profile();
                float length = sc.Length;
                // A course with fewer than two points or no length gets a single sample.
                int count = sc.X.Length is < 2 || length <= 0f
                    ? 1
                    : int.Max(2, (int)float.Floor(length / 4f) + 1);

                p.X = new float[count];
                p.Z = new float[count];
                p.NormalX = new float[count];
                p.NormalZ = new float[count];
                p.Arc = new float[count];
                p.W = new float[count];
                p.Q = new float[count];
                p.G = new float[count];
                p.U = new float[count];
                p.C = new float[count];
                p.S = new float[count];
                p.Dcap = new float[count];
                p.InSlot = new bool[count];

                int at = 0;

                for (int i = 0; i < count; i++)
                {
                    // Samples are spread evenly over the length, and the last one lands exactly on
                    // it.
                    float arc = count == 1 ? 0f : float.Min(length, i * (length / (count - 1)));
                    p.Arc[i] = arc;

                    // A course of a single point is sampled at that point.
                    if (sc.X.Length < 2)
                    {
                        p.X[i] = sc.X[0]; p.Z[i] = sc.Z[0]; p.Q[i] = sc.Q[0];
                        p.W[i] = HalfWidth(p.Q[i]);
                        p.Dcap[i] = MaskAt(p.X[i], p.Z[i]) >= _dials.DcapMaskCut ? _dials.DcapMountain : _dials.DcapLowland;
                        continue;
                    }

                    while (at < sc.Arc.Length - 2 && sc.Arc[at + 1] < arc) at++;

                    float span = sc.Arc[at + 1] - sc.Arc[at];
                    // A zero-length span takes its start point instead of dividing by zero.
                    float along = span <= 1e-6f ? 0f : float.Clamp((arc - sc.Arc[at]) / span, 0f, 1f);
                    p.X[i] = sc.X[at] + (sc.X[at + 1] - sc.X[at]) * along;
                    p.Z[i] = sc.Z[at] + (sc.Z[at + 1] - sc.Z[at]) * along;
                    p.Q[i] = sc.Q[at] + (sc.Q[at + 1] - sc.Q[at]) * along;
                    float dx = sc.X[at + 1] - sc.X[at], dz = sc.Z[at + 1] - sc.Z[at], span2 = float.Sqrt(dx * dx + dz * dz);
                    p.NormalX[i] = span2 < 1e-6f ? 0f : -dz / span2; p.NormalZ[i] = span2 < 1e-6f ? 0f : dx / span2;
                    p.W[i] = HalfWidth(p.Q[i]);
                    p.Dcap[i] = MaskAt(p.X[i], p.Z[i]) >= _dials.DcapMaskCut ? _dials.DcapMountain : _dials.DcapLowland;
                }

                // A trunk reaching the sea widens over its last 64 blocks.
                if (_drainage.Courses[id] is { IsTrunk: true, Root: CourseRoot.Ocean })
                    for (int i = count - 1; i >= 0 && length - p.Arc[i] <= 64f; i--)
                        p.W[i] = float.Min(21f, p.W[i] * 1.5f);
                for (int i = 0; i < count; i++)
                {
                    float w = p.W[i], nx = p.NormalX[i], nz = p.NormalZ[i];
                    float cx = p.X[i], cz = p.Z[i];
                    int bankMin = Height(cx, cz);
                    bankMin = int.Min(bankMin, Height(cx + nx * w * 0.5f, cz + nz * w * 0.5f));
                    bankMin = int.Min(bankMin, Height(cx - nx * w * 0.5f, cz - nz * w * 0.5f));
                    bankMin = int.Min(bankMin, Height(cx + nx * (w + 2f), cz + nz * (w + 2f)));
                    bankMin = int.Min(bankMin, Height(cx - nx * (w + 2f), cz - nz * (w + 2f)));
                    // The ground is one block below the lowest of the five heights across the
                    // channel.
                    p.G[i] = bankMin - 1;
                    // Five height calls per sample are counted, matching the five calls above.
                    local += 5;
                }

                _profile[id] = p;
                return local;
            },
            local => System.Threading.Interlocked.Add(ref heightCalls, local));

        _stats.ProfileHeightCalls = heightCalls;
        MapJunctions();
    }
    private int Height(float x, float z)
        => _generator.LandformForRivers((int)System.MathF.Round(x), (int)System.MathF.Round(z), _rings).Height;
    private bool InTheBasin(int basin, float x, float z)
    {
        int n = _lattice.Nearest(x, z), i = _lattice.Column(n), j = _lattice.Row(n);
        static bool IsBasinCell(RiverNetworkGeometry self, int basin, int i, int j)
		 => i >= 0 && j >= 0 && i < self._lattice.Side && j < self._lattice.Side && self._drainage.DepId[j * self._lattice.Side + i] == basin;
        
        // The point counts as in the basin when its nearest node or any of its eight neighbours
        // belongs to it.
        for (int dj = -1; dj <= 1; dj++)
            for (int di = -1; di <= 1; di++)
            {
                int ni = i + di, nj = j + dj;
                if (IsBasinCell(this, basin, ni, nj))
                    return true;
            }

        return false;
    }

    /// <summary>
    /// The channel's half-width from its accumulation, 3 to 14 blocks.
    /// </summary>
    private float HalfWidth(float q)
        => float.Clamp(3f + 2.5f * float.Sqrt(float.Max(0f, q) / _qmin), 3f, 14f);

    /// <summary>The channel's depth from its accumulation, 3 to 8 blocks.</summary>
    private float Depth(float q)
        => float.Clamp(2f + 1.5f * float.Sqrt(float.Max(0f, q) / _qmin), 3f, 8f);
    /// <summary>
    /// The drainage mask at a point, bilinear over the four surrounding lattice cells, as 0 to 1.
    /// </summary>
    private float MaskAt(float x, float z)
    {
        float gx = (x + _lattice.HalfExtent) / _lattice.Spacing;
        float gz = (z + _lattice.HalfExtent) / _lattice.Spacing;
        // Cells are clamped to `Side - 2` so `c + 1` and `c + Side` stay inside the mask.
        int i = Math.Clamp((int)float.Floor(gx), 0, _lattice.Side - 2);
        int j = Math.Clamp((int)float.Floor(gz), 0, _lattice.Side - 2);
        float u = Math.Clamp(gx - i, 0f, 1f);
        float v = Math.Clamp(gz - j, 0f, 1f);
        int c = j * _lattice.Side + i;
        float m0 = _drainage.Mask[c], m1 = _drainage.Mask[c + 1], m2 = _drainage.Mask[c + _lattice.Side], m3 = _drainage.Mask[c + _lattice.Side + 1];
        // The mask is stored as bytes, so dividing by 255 gives 0 to 1.
        return ((m0 * (1f - u) + m1 * u) * (1f - v) + (m2 * (1f - u) + m3 * u) * v) / 255f;
    }
    /// <summary>
    /// Each tributary's junction sample on its parent: at the parent's own junction node where the
    /// parent's smoothed course still carries it, otherwise at the parent's point closest to the
    /// tributary's end, which counts as straightened away.
    /// </summary>
    private void MapJunctions()
    {
        _junctionSample = new int[_drainage.Courses.Length];
        Array.Fill(_junctionSample, -1);
        int straightened = 0;

        for (int b = 0; b < _drainage.Courses.Length; b++)
        {
            var course = _drainage.Courses[b];
            if (course.ParentCourse < 0) continue;
            var carrier = _smooth[course.ParentCourse];
            var profile = _profile[course.ParentCourse];
            float arc = -1f;
            for (int i = 0; i < carrier.Node.Length; i++)
                if (carrier.Node[i] == course.JunctionNode && course.JunctionNode != -1)
                {
                    arc = carrier.Arc[i];
                    break;
                }
            // The junction node is gone from the parent: fall back to the closest point.
            if (arc < 0f)
            {
                straightened++;
                float best = float.MaxValue, bx = _smooth[b].X[^1], bz = _smooth[b].Z[^1];
                for (int i = 0; i < carrier.X.Length; i++)
                {
                    float d = Distance(bx, bz, carrier.X[i], carrier.Z[i]);
                    if (d >= best) continue;
                    best = d;
                    arc = carrier.Arc[i];
                }
            }

            // Arc is turned into a sample index at four blocks per sample and clamped to the
            // parent's samples.
            int sample = int.Clamp((int)float.Round(arc / 4f), 0, profile.Count - 1);
            _junctionSample[b] = sample;
        }

        _stats.JunctionsStraightenedAway = straightened;
        _stats.Junctions = _drainage.Stats.Tributaries;
    }

    /// <summary>
    /// The envelope: for every course, U rises from its root back to its source, never falling faster
    /// than the drain capacity below the ground; C follows the ground down from the source, held at an
    /// upstream lake's level while the course is still in that basin and lowered to each tributary's
    /// outlet; S is the larger of the two.
    /// </summary>
    private void Envelope()
    {
        int count = _drainage.Courses.Length;

        // A lagoon inlet's last sample lies at least one below the lagoon's level.
        for (int i = 0; i < count; i++)
        {
            var c = _drainage.Courses[i];
            if (c.IsTrunk && c.Root == CourseRoot.LagoonInlet && _profile[i].Count > 0)
            {
                var p = _profile[i];
                // The last sample's ground is lowered so the inlet reaches under the lagoon.
                p.G[^1] = MathF.Min(p.G[^1], c.RootLevel - 1);
            }
        }

        for (int id = 0; id < count; id++)
        {
            var course = _drainage.Courses[id];
            var profile = _profile[id];
            int last = profile.Count - 1;
            // U is seeded at the last sample: the root's level (one below it for a trunk resting in a lake),
            // or the parent's U at the junction; then it rises towards the source.
            profile.U[last] = course.IsTrunk
                ? (course.Root == CourseRoot.Lake && _workingDepressions[course.RootBody].Kind == DepressionKind.Lake ? course.RootLevel - 1 : course.RootLevel)
                : _profile[course.ParentCourse].U[_junctionSample[id]];

            for (int i = last - 1; i >= 0; i--)
                profile.U[i] = MathF.Max(profile.U[i + 1], profile.G[i] - profile.Dcap[i]);
        }

        var demands = new List<(int Sample, float Level)>?[count];     // each tributary's outlet level, at its junction sample on the parent
        // Children come after their parents in course order, so walking backwards settles every tributary first.
        for (int id = count - 1; id >= 0; id--)
        {
            var course = _drainage.Courses[id];
            var profile = _profile[id];
            profile.C[0] = course.UpstreamLake >= 0 ? _workingDepressions[course.UpstreamLake].Level : profile.G[0];

            var ous = demands[id];
            var received = 0;
            if (ous is not null) ous.Sort((a, b) => a.Sample.CompareTo(b.Sample));

            // While the outlet of an upstream lake is still inside that lake's basin below its level, it is held at the level.
            int loch = course.UpstreamLake >= 0 && _workingDepressions[course.UpstreamLake].Kind == DepressionKind.Lake ? course.UpstreamLake : -1;
            float level = loch >= 0 ? _workingDepressions[loch].Level : 0f;
            bool leaving = loch >= 0;

            for (int i = 0; i < profile.Count; i++)
            {
                // C never rises going downstream.
                if (i > 0) profile.C[i] = MathF.Min(profile.C[i - 1], profile.G[i]);

                if (leaving && i > 0)
                {
                    if (profile.G[i] < level && InTheBasin(loch, profile.X[i], profile.Z[i]))
                    {
                        profile.C[i] = level;
                    }
                    else
                    {
                        leaving = false;

                        // The outlet left the basin while still below the lake's level.
                        if (profile.G[i] < level)
                            _stats.LakeOutletsLeavingUnderTheWater++;
                    }
                }

                while (ous is not null && received < ous.Count && ous[received].Sample <= i)
                {
                    // Outlet levels only lower C once the course has left the upstream basin.
                    if (!leaving) profile.C[i] = MathF.Min(profile.C[i], ous[received].Level);
                    received++;
                }
            }

            // The hold: the last sample of the leading run that stays at or above the lake's level.
            if (loch >= 0)
                for (int sample = 0; sample < profile.Count && profile.C[sample] >= level; sample++)
                    profile.Hold = sample;

            if (course.ParentCourse >= 0)
                (demands[course.ParentCourse] ??= []).Add((_junctionSample[id], profile.C[^1]));

            // S is the higher of the two envelopes at every sample.
            for (int i = 0; i < profile.Count; i++) profile.S[i] = MathF.Max(profile.C[i], profile.U[i]);
        }
    }
}
