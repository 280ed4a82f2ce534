/*
 * Derives a water current at a world column from the river network and packs it into sixteen bits.
 * At finds the sampled segment and blends it by distance with its up- and downstream neighbours on
 * the same course. From them it takes a heading, a pace from local slope and falls, and a river
 * share eased toward mouths, lake inflows and lake outlets. Mouths, lakes and points past the bank
 * get share 0 and the base speed. Pack and Unpack quantise the result, losing precision, and
 * nothing keeps state between calls.
 */
using System;
using System.Numerics;

namespace Belnozo.World.Rivers;

public readonly record struct RiverCurrent(float DirX, float DirZ, float River, float Speed)
{
    /// <summary>
    /// Pack's layout: bits 0–7 hold the heading in 256 steps, bits 8–9 the river share in thirds,
    /// and bits 10–15 the pace in SpeedStep units.
    /// </summary>
    public const int HeadingSteps = 256;
    public const int RiverLevels = 3;
    public const int PaceLevels = 63;

    public const float SpeedBase = 0.5f;
    public const float SpeedStep = 0.09f;
    /// <summary>
    /// 0.5 + 63 × 0.09 = 6.17, the speed of the top pace level, so At's clamp matches Pack's range.
    /// </summary>
    public const float SpeedMax = SpeedBase + PaceLevels * SpeedStep;

    public static readonly RiverCurrent Still = default;

    public const float Blend = 8f;

    public const float MouthEase = 64f;

    public const float LakeEase = 24f;

    public const float EaseFloor = 0.15f;

    private const int SlopeWindow = 3;

    /// <summary>
    /// River from At is 0 at mouths, lakes and past the bank reach, and otherwise a blend of ease
    /// values between EaseFloor and 1. That makes this share 1 in the first case and between 0 and
    /// 0.85 otherwise.
    /// </summary>
    public float SwellShare => 1f - River;

    public uint Pack()
    {
        // Atan2 gives a turn in (-0.5, 0.5]. Negatives are shifted up by one, scaled to 256 and
        // rounded, and the mask wraps 256 back to 0. For example, direction (0, -1) gives -0.25 →
        // 0.75 → 192.
        float turn = MathF.Atan2(DirZ, DirX) / (2f * MathF.PI);
        int heading = (int)MathF.Round((turn < 0 ? turn + 1 : turn) * HeadingSteps) & (HeadingSteps - 1);
        // Rounds the share to thirds, e.g. 0.4 → 1.2 → 1, and clamps to the two-bit range.
        int flow = Math.Clamp((int)MathF.Round(River * RiverLevels), 0, 3);
        // Counts whole SpeedSteps above SpeedBase, e.g. speed 1.4 → 0.9 / 0.09 → 10, clamped to
        // 0..63. Speeds below the base pack as 0.
        int pace = Math.Clamp((int)MathF.Round((Speed - SpeedBase) / SpeedStep), 0, PaceLevels);
        return (uint)(heading | flow << 8 | pace << 10);
    }

    public static RiverCurrent Unpack(uint word)
    {
        // Only the low sixteen bits carry the current, so higher flag bits are dropped first. A
        // zero word reads as Still, which also covers a packed heading 0, share 0 and pace 0.
        word &= 0xFFFFu;
        if (word == 0) return Still;
        float turn = (word & 0xFFu) * (2f * MathF.PI / HeadingSteps);
        float flow = ((word >> 8) & 3u) / (float)RiverLevels;
        float pace = SpeedBase + ((word >> 10) & 63u) * SpeedStep;
        return new RiverCurrent(MathF.Cos(turn), MathF.Sin(turn), flow, pace);
    }

    public static float BankReach(int stride) => 1.5f + stride;

    public static RiverCurrent At(RiverNetwork network, int x, int z, int stride = 1)
    {
        var sample = network.Sample(x, z);
        // A negative segment index from the sample means no river there.
        if (sample.Segment < 0) return Still;

        var segments = network.Segments;
        int centre = sample.Segment;

        Span<int> around = stackalloc int[3];
        Span<float> distance = stackalloc float[3];
        Span<float> t = stackalloc float[3];
        around[0] = centre;
        // Neighbour yields -1 when the adjacent entry is on another course or doesn't join end to
        // start, so up to two of these slots can be empty.
        around[1] = Neighbour(segments, centre, -1);
        around[2] = Neighbour(segments, centre, 1);

        float near = float.MaxValue;
        for (int i = 0; i < 3; i++)
            if (around[i] >= 0)
            {
                t[i] = Project(segments[around[i]], x, z, out distance[i]);
                near = MathF.Min(near, distance[i]);
            }

        var heading = Vector2.Zero;
        float total = 0, drive = 0, reach = 0;
        for (int i = 0; i < 3; i++)
        {
            if (around[i] < 0) continue;
            // The nearest segment gets weight 1, and others fall off to 0 once they are Blend (8)
            // units farther, squared for a softer seam. For example, near 2 and distance 6 gives
            // (1 - 0.5)² = 0.25.
            float w = 1f - Math.Clamp((distance[i] - near) / Blend, 0f, 1f);
            w *= w;
            if (w <= 0) continue;
            int j = around[i];
            heading += Direction(segments[j]) * w;
            drive += PaceOf(segments, j, t[i]) * w;
            reach += Ease(segments, j, t[i]) * w;
            total += w;
        }

        // Opposing headings can cancel; in that case the centre segment's own direction is used.
        heading = heading.LengthSquared() > 1e-8f ? Vector2.Normalize(heading) : Direction(segments[centre]);

        bool mouth = (segments[centre].Flags & (SegmentFlags.Inlet | SegmentFlags.SeaReach)) != 0;
        bool lake = (sample.Flags & WaterFlags.Lake) != 0;
        // Past BankReach(stride), e.g. a Clearance above 2.5 at stride 1, the point takes the same
        // flat result as a mouth or lake.
        bool shore = sample.Clearance > BankReach(stride);
        if (mouth | lake | shore || total <= 0) return new RiverCurrent(heading.X, heading.Y, 0, SpeedBase);

        // Weighted means of pace and ease. Pace is then clamped into the range Pack can store.
        drive /= total;
        reach /= total;
        return new RiverCurrent(heading.X, heading.Y, reach, Math.Clamp(drive, SpeedBase, SpeedMax));
    }

    /// <summary>
    /// Returns the clamped 0..1 position of the nearest point on A→B and outputs the distance to
    /// it. A near-zero-length segment projects onto A.
    /// </summary>
    private static float Project(in RiverSegment segment, float x, float z, out float distance)
    {
        float dx = segment.BX - segment.AX, dz = segment.BZ - segment.AZ;
        float len2 = dx * dx + dz * dz;
        float t = len2 < 1e-9f
            ? 0
            : Math.Clamp(((x - segment.AX) * dx + (z - segment.AZ) * dz) / len2, 0f, 1f);
        float px = segment.AX + dx * t - x, pz = segment.AZ + dz * t - z;
        distance = MathF.Sqrt(px * px + pz * pz);
        return t;
    }

    private static Vector2 Direction(in RiverSegment segment)
    {
        var d = new Vector2(segment.BX - segment.AX, segment.BZ - segment.AZ);
        float len = d.Length();
        return len < 1e-6f ? Vector2.Zero : d / len;
    }

    private static float Length(in RiverSegment segment) =>
        MathF.Sqrt((segment.BX - segment.AX) * (segment.BX - segment.AX) +
                   (segment.BZ - segment.AZ) * (segment.BZ - segment.AZ));

    /// <summary>
    /// Only the array entry directly before or after is tried. It counts as a continuation only if
    /// it is on the same Course and the endpoints are within 0.5 units (squared 0.25).
    /// </summary>
    private static int Neighbour(RiverSegment[] segments, int j, int step)
    {
        int other = j + step;
        if (other < 0 || other >= segments.Length) return -1;
        ref readonly var a = ref segments[j];
        ref readonly var b = ref segments[other];
        if (b.Course != a.Course) return -1;
        float dx = step > 0 ? b.AX - a.BX : a.AX - b.BX;
        float dz = step > 0 ? b.AZ - a.BZ : a.AZ - b.BZ;
        return dx * dx + dz * dz < 0.5f * 0.5f ? other : -1;
    }

    /// <summary>
    /// Walks downstream until MouthEase (64) of length is covered or an Inlet/SeaReach segment is
    /// met, and upstream up to LakeEase (24). Each applicable ramp is 0.15 + 0.85 × Smooth(d /
    /// reach), and the smallest wins. For example, 32 units before a mouth gives 0.15 + 0.85 × 0.5
    /// = 0.575.
    /// </summary>
    private static float Ease(RiverSegment[] segments, int j, float t)
    {
        float ease = 1f;

        float ahead = (1f - t) * Length(segments[j]);
        int last = j;
        bool junctionFound = false;
        while (ahead < MouthEase)
        {
            int next = Neighbour(segments, last, 1);
            if (next < 0) break;
            var there = segments[next].Flags;
            if ((there & (SegmentFlags.Inlet | SegmentFlags.SeaReach)) != 0)
            {
                junctionFound = true;
                break;
            }
            ahead += Length(segments[next]);
            last = next;
        }
        if (ahead < MouthEase)
        {
            // The Estuary and LakeInflow tests look only at the last segment reached. That is
            // where the walk stopped, at a course end or just before an Inlet/SeaReach entry.
            var here = segments[last].Flags;
            if (junctionFound || (here & SegmentFlags.Estuary) != 0)
            {
                ease = MathF.Min(ease, EaseFloor + (1f - EaseFloor) * Smooth(ahead / MouthEase));
            }
            if ((here & SegmentFlags.LakeInflow) != 0)
            {
                ease = MathF.Min(ease, EaseFloor + (1f - EaseFloor) * Smooth(ahead / LakeEase));
            }
        }

        float behind = t * Length(segments[j]);
        int first = j;
        while (behind < LakeEase)
        {
            int prev = Neighbour(segments, first, -1);
            if (prev < 0) break;
            behind += Length(segments[prev]);
            first = prev;
        }
        // Only a LakeOutlet flag on the first segment of the upstream walk, less than 24 units
        // behind the point, lowers the ease.
        if (behind < LakeEase && (segments[first].Flags & SegmentFlags.LakeOutlet) != 0)
        {
            ease = MathF.Min(ease, EaseFloor + (1f - EaseFloor) * Smooth(behind / LakeEase));
        }

        return ease;
    }

    /// <summary>
    /// The same cubic as RiverConstants.Smoothstep over 0..1.
    /// </summary>
    private static float Smooth(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Sums drop (SA − SB) and length over this segment and up to three joined segments on each
    /// side. Segments flagged FallAtStart are left out, so a fall's step is not counted as slope.
    /// Pace is 1 + 12√slope; e.g. a drop of 2 over 128 gives √(1/64) = 0.125 and a pace of 2.5.
    /// </summary>
    private static float PaceOf(RiverSegment[] segments, int j, float t)
    {
        float drop = 0, run = 0;
        void Add(int k)
        {
            ref readonly var seg = ref segments[k];
            if ((seg.Flags & SegmentFlags.FallAtStart) != 0) return;
            drop += seg.SA - seg.SB;
            run += Length(seg);
        }

        Add(j);
        int before = j;
        // Each walk stops at the first missing neighbour, so a course end shortens the window on
        // that side.
        for (int i = 0; i < SlopeWindow && (before = Neighbour(segments, before, -1)) >= 0; i++) Add(before);
        int after = j;
        for (int i = 0; i < SlopeWindow && (after = Neighbour(segments, after, 1)) >= 0; i++) Add(after);

        float slope = run > 0 ? MathF.Max(0, drop) / run : 0;
        float pace = 1f + 12f * MathF.Sqrt(slope);

        ref readonly var here = ref segments[j];
        // Falls then add speed: up to 1.5, rising toward a fall at this segment's end. A segment
        // that starts with a fall gets 2.5, or else 2.5 fading across the segment when its
        // predecessor starts with one.
        if ((here.Flags & SegmentFlags.FallAtEnd) != 0) pace += 1.5f * t;
        int prev = Neighbour(segments, j, -1);
        if ((here.Flags & SegmentFlags.FallAtStart) != 0) pace += 2.5f;
        else if (prev >= 0 && (segments[prev].Flags & SegmentFlags.FallAtStart) != 0) pace += 2.5f * (1f - t);

        return pace;
    }
}
