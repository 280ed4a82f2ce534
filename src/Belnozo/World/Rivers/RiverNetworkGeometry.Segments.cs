using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    /// <summary>The drawn channel: its segments, course after course, and its falls.</summary>
    private readonly record struct SegmentBuild(RiverSegment[] Segments, RiverFall[] Falls);

    /// <summary>The lookup grid: where each cell's items start, the items, and the cells along a side.</summary>
    private readonly record struct GridBuild(int[] First, int[] Items, int Side);

    /// <summary>
    /// Lays every course as segments from its profile, followed by its bed into the sea or into
    /// its lake, then every strait from its lagoon end through its line to the ocean. The beds
    /// and straits are bent first where their banks let them wander.
    /// </summary>
    private SegmentBuild BuildSegments()
    {
        int n = _drainage.Courses.Length;
        var beds = new Bed?[n];
        var records = new BedRecord[n];
        System.Threading.Tasks.Parallel.For(0, n, Parallel(), id =>
        {
            Course course = _drainage.Courses[id];
            if (!course.IsTrunk || course.Root is not (CourseRoot.Ocean or CourseRoot.LagoonInlet)) return;
            if (HandOverOf(id) is not { } bed || bed.X.Length < 2 || bed.Route == BedRoute.None) return;
            beds[id] = bed;
            records[id] = RecordOf(course.Root == CourseRoot.Ocean ? BedKind.Mouth : BedKind.IntoLagoon, in bed);
        });
        BendChannels(beds, records);

        var segments = new List<RiverSegment>();
        var falls = new List<RiverFall>();
        for (int id = 0; id < n; id++)
        {
            LayCourse(segments, falls, id);
            Profile profile = _profile[id];
            if (beds[id] is Bed bed && profile.Count > 0)
            {
                LayBed(segments, in bed, profile.W[^1], Depth(profile.Q[^1]), SegmentFlags.SeaReach, id);
                _stats.Beds.Add(records[id]);
            }
            if (LakeBedFor(id) is { } lakeBed)
                LayLakeBed(segments, lakeBed, id);
        }

        for (int s = 0; s < _straitLines.Length; s++)
        {
            var (x, z) = _straitLines[s];
            if (x.Length < 2) continue;
            float flow = _arriving[_drainage.Inlets[s].SeaBody];
            float width = HalfWidth(flow), depth = Depth(flow);
            // The strait's segments carry the inlet as a course below zero, apart from every river.
            int owner = ~s;
            var (lagoonEnd, oceanEnd) = _straitEnds[s];
            int before = segments.Count;
            if (lagoonEnd.X.Length >= 2) LayBed(segments, Reversed(in lagoonEnd), width, depth, SegmentFlags.SeaReach, owner);
            LayBed(segments, new Bed(x, z, BedRoute.Straight), width, depth, SegmentFlags.Inlet, owner);
            if (oceanEnd.X.Length >= 2) LayBed(segments, in oceanEnd, width, depth, SegmentFlags.SeaReach, owner);
            for (int k = before; k < segments.Count; k++)
            {
                if ((segments[k].Flags & SegmentFlags.Inlet) == 0) continue;
                _stats.InletSegments++;
                _stats.InletDrawnVoxels += Distance(segments[k].AX, segments[k].AZ, segments[k].BX, segments[k].BZ);
            }
            var (first, second) = _straitRecords[s];
            if (lagoonEnd.X.Length >= 2) _stats.Beds.Add(first);
            if (oceanEnd.X.Length >= 2) _stats.Beds.Add(second);
        }

        _stats.Segments = segments.Count;
        _stats.Falls = falls.Count;
        return new SegmentBuild(segments.ToArray(), falls.ToArray());
    }

    /// <summary>
    /// Lays one course's profile as segments of up to four samples (sixteen blocks), each lip
    /// starting a segment of its own that carries the fall at its start.
    /// </summary>
    private void LayCourse(List<RiverSegment> segments, List<RiverFall> falls, int id)
    {
        Profile p = _profile[id];
        if (p.Count < 2) return;
        Course course = _drainage.Courses[id];
        var lips = new HashSet<int>(p.Lips);
        bool estuary = course is { IsTrunk: true, Root: CourseRoot.Ocean };
        bool inflow = course is { IsTrunk: true, Root: CourseRoot.Lake };
        float length = p.Arc[^1];
        for (int i = 0; i < p.Count - 1;)
        {
            int j = i + 1;
            if (!lips.Contains(i))
                while (j < p.Count - 1 && j - i < 4 && !lips.Contains(j)) j++;
            var flags = SegmentFlags.None;
            if (MaskAt((p.X[i] + p.X[j]) * 0.5f, (p.Z[i] + p.Z[j]) * 0.5f) >= _dials.DcapMaskCut) flags |= SegmentFlags.Mountain;
            if (estuary && length - p.Arc[j] <= 64f) flags |= SegmentFlags.Estuary;
            if (inflow && length - p.Arc[j] <= 24f) flags |= SegmentFlags.LakeInflow;
            if (i < p.Hold) flags |= SegmentFlags.LakeOutlet;
            if (lips.Contains(i)) flags |= SegmentFlags.FallAtStart;
            if (lips.Contains(j)) flags |= SegmentFlags.FallAtEnd;
            byte width = (byte)Math.Clamp((int)MathF.Round(MathF.Max(p.W[i], p.W[j])), 1, 21);
            byte depth = (byte)Math.Clamp((int)MathF.Round(Depth(p.Q[i])), 1, 255);
            segments.Add(new RiverSegment(p.X[i], p.Z[i], p.X[j], p.Z[j], width, depth,
                (short)MathF.Round(p.S[i]), (short)MathF.Round(p.S[j]), flags, id));
            if (lips.Contains(i))
                falls.Add(new RiverFall(id, p.X[i], p.Z[i], (short)MathF.Round(p.S[i]), (short)MathF.Round(p.S[i + 1])));
            _stats.DrawnLengthVoxels += p.Arc[j] - p.Arc[i];
            i = j;
        }
    }

    /// <summary>
    /// Lists every segment in each <see cref="RiverNetwork.GridCell"/>-block cell its channel and
    /// banks reach into, and every lake in each cell its window overlaps (as <c>~lake</c>), cell
    /// after cell.
    /// </summary>
    private GridBuild BuildGrid(RiverSegment[] segments, RiverFall[] falls, LakeBuild lakes)
    {
        int half = _lattice.HalfExtent, cell = RiverNetwork.GridCell;
        int side = 2 * half / cell + 1;
        var lists = new List<int>?[side * side];
        void Add(float x0, float z0, float x1, float z1, int item)
        {
            int gx0 = Math.Clamp((int)MathF.Floor((x0 + half) / cell), 0, side - 1), gx1 = Math.Clamp((int)MathF.Floor((x1 + half) / cell), 0, side - 1);
            int gz0 = Math.Clamp((int)MathF.Floor((z0 + half) / cell), 0, side - 1), gz1 = Math.Clamp((int)MathF.Floor((z1 + half) / cell), 0, side - 1);
            for (int gz = gz0; gz <= gz1; gz++)
                for (int gx = gx0; gx <= gx1; gx++)
                    (lists[gz * side + gx] ??= new List<int>()).Add(item);
        }
        for (int s = 0; s < segments.Length; s++)
        {
            ref readonly RiverSegment seg = ref segments[s];
            float reach = seg.Width + RiverNetwork.GridReach;
            Add(MathF.Min(seg.AX, seg.BX) - reach, MathF.Min(seg.AZ, seg.BZ) - reach,
                MathF.Max(seg.AX, seg.BX) + reach, MathF.Max(seg.AZ, seg.BZ) + reach, s);
        }
        for (int l = 0; l < lakes.Lakes.Length; l++)
        {
            LakeWater lake = lakes.Lakes[l];
            Add(lake.CellX0 * 4 - half, lake.CellZ0 * 4 - half,
                (lake.CellX0 + lake.CellsX) * 4 - half - 1, (lake.CellZ0 + lake.CellsZ) * 4 - half - 1, ~l);
        }

        var first = new int[side * side + 1];
        var counts = new List<double>();
        for (int c = 0; c < side * side; c++)
        {
            int count = lists[c]?.Count ?? 0;
            first[c + 1] = first[c] + count;
            if (count > 0) counts.Add(count);
        }
        var items = new int[first[^1]];
        for (int c = 0; c < side * side; c++)
            lists[c]?.CopyTo(items, first[c]);

        counts.Sort();
        _stats.CellsOccupied = counts.Count;
        _stats.CellItemsP50 = (int)Quantile(counts, 0.5);
        _stats.CellItemsP99 = (int)Quantile(counts, 0.99);
        _stats.CellItemsMax = counts.Count > 0 ? (int)counts[^1] : 0;
        return new GridBuild(first, items, side);
    }

    /// <summary>
    /// The measures of the finished drawing: widths, how deep the water cuts under the ground and
    /// where it stands above it, the gorges' length, the lattice's length and the memory held.
    /// </summary>
    private void Measure(SegmentBuild segments, LakeBuild lakes, ushort[] raise)
    {
        var widths = new List<double>();
        foreach (RiverSegment s in segments.Segments)
        {
            if (s.Course < 0 || StraightRuns.IsSea(in s)) continue;
            widths.Add(s.Width);
            if ((s.Flags & SegmentFlags.Mountain) != 0)
                _stats.GorgeLengthVoxels += Distance(s.AX, s.AZ, s.BX, s.BZ);
        }
        widths.Sort();
        _stats.WidthMedian = (int)Quantile(widths, 0.5);
        _stats.WidthP90 = (int)Quantile(widths, 0.9);
        _stats.WidthMax = widths.Count > 0 ? (int)widths[^1] : 0;

        var incision = new List<double>();
        double above = 0d;
        foreach (Profile p in _profile)
            for (int i = 0; i < p.Count; i++)
            {
                float cut = p.G[i] - p.S[i];
                if (cut >= 0f) incision.Add(cut);
                else above += -cut;
                if (cut < -1f) _stats.WaterAboveLandOverOne++;
                if (cut < -3f) _stats.WaterAboveLandOverThree++;
            }
        incision.Sort();
        _stats.IncisionP50 = Quantile(incision, 0.5);
        _stats.IncisionP90 = Quantile(incision, 0.9);
        _stats.IncisionMax = incision.Count > 0 ? incision[^1] : 0d;
        _stats.WaterAboveLand = above;

        foreach (Course course in _drainage.Courses) _stats.LatticeLengthVoxels += course.LengthVoxels;
        _stats.RetainedBytes = segments.Segments.Length * 24L + segments.Falls.Length * 16L + lakes.Lakes.Length * 40L
            + lakes.Bits.Length * 8L + lakes.Edges.Length * 4L + raise.Length * 2L + _workingDepressions.Length * 52L;
    }
}
