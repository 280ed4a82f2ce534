using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.Core;

/// <summary>The title's own river crossing: a level deck between two plains banks,
/// with graded approaches up each side, and a standing that frames it.</summary>
public sealed class TitleBridge : IFeatureSource
{
    public int StreamId => 8068462;

    /// <summary>How far the crossing's middle may stand off the world's centre.</summary>
    public const int Reach = 2800;

    /// <summary>The shortest span between the banks that is taken.</summary>
    public const float LeastSpan = 12f;

    /// <summary>The longest span between the banks that is taken.</summary>
    public const float MostSpan = 56f;

    /// <summary>No shorter a way down from one bank than this.</summary>
    public const float ShortestApproach = 120f;

    /// <summary>No longer a way than this is looked for.</summary>
    public const float LongestApproach = 420f;

    /// <summary>The grade of either end.</summary>
    private const float Grade = 0.12f;

    public const float FrameX = 0.63f;
    public const float FrameY = 0.44f;

    /// <summary>The window the deck is asked to lie in.</summary>
    public const float ClearLeft = 0.26f;
    public const float ClearRight = 0.73f;
    public const float ClearTop = 0.12f;
    public const float ClearBottom = 0.55f;

    public int Deck { get; }

    public Vector2 Near { get; }
    public Vector2 Far { get; }

    private TitleBridge(int seed, Vector2 near, Vector2 far, int deck,
        Vector2[] lane, float[] heights, (float Start, float Stop) bridged)
    {
        _seed = seed;
        Near = near;
        Far = far;
        Deck = deck;

        _lane = lane;
        _heights = heights;
        _bridged = bridged;
        Bridge = new BridgeFeature([near, far], deck);
    }

    /// <summary>The walkway is paved as a road over the whole lane, and the deck itself
    /// is planted in the cell that holds the near bank.</summary>
    public void Plan(PlanContext context, List<WorldFeature> into)
    {
        RectI chunk = new(context.MinX, context.MinZ,
            context.MinX + context.CellSize - 1, context.MinZ + context.CellSize - 1);
        RoadFeature road = new(_lane, _heights, chunk, BlockType.Gravel, _seed, 92)
            { Bridged = [_bridged] };
        // An empty bounds means the lane does not touch this cell, so no road is added.
        if (road.Bounds.MinX <= road.Bounds.MaxX && road.Bounds.MinZ <= road.Bounds.MaxZ)
            into.Add(road);

        // The bridge is added only in the cell holding the near bank, so it is planned once
        // however many cells the deck crosses.
        if (chunk.Contains(
                (int)MathF.Floor(Near.X),
                (int)MathF.Floor(Near.Y)))
            into.Add(Bridge);
    }

    public BridgeFeature Bridge { get; }

    /// <summary>The walkable line from one bank's approach over the deck to the other's.</summary>
    public IReadOnlyList<Vector2> Lane => _lane;

    /// <summary>How many backdrop strikes a standing may show behind the deck.</summary>
    public const int MostBacked = 3;

    /// <summary>The nearest standing the crossing is asked from.</summary>
    public const float NearestView = 45f;

    /// <summary>The farthest standing the crossing is asked from.</summary>
    public const float FarthestView = 100f;

    /// <summary>The most a standing's bearing is drifted either way.</summary>
    private const float Sweep = 0.16f;

    /// <summary>How far off the lane a standing has to be.</summary>
    private const float OffTheLane = 14f;

    private const float LaneStep = 8f;

    private const float LookDown = 12f;

    private static readonly float[] Lifts = [8f, 12f, 16f, 20f, 26f];

    /// <summary>How far behind the deck a backdrop is looked for.</summary>
    private const float Backdrop = 160f;

    private const float NearestCrown = 24f;

    private readonly record struct Crossing(Vector2 Near, Vector2 Far, int Deck, Vector2[] Lane,
        float[] Heights, (float Start, float Stop) Bridged, float Score);

    private readonly Vector2[] _lane;
    private readonly float[] _heights;
    private readonly (float Start, float Stop) _bridged;
    private readonly int _seed;

    /// <summary>Every segment is judged, the best few are framed, and the best framed
    /// crossing with its standing is returned.</summary>
    public static (TitleBridge Bridge, VistaSubject Subject)? Find(TerrainGenerator world, RiverNetwork network)
    {
        RiverSegment[] segments = network.Segments;
        Crossing?[] found = new Crossing?[segments.Length];
        // Each index writes only its own slot, so the parallel pass needs no locking.
        Parallel.For(0, segments.Length, i => found[i] = Judge(world, in segments[i]));

        Crossing[] shortlist = found
            .Where(c => c.HasValue)
            .Select(c => c.Value)
            .OrderByDescending(c => c.Score)
            .Take(6)
            .ToArray();

        (TitleBridge Bridge, VistaSubject Subject, float Score)?[] framed =
            new (TitleBridge, VistaSubject, float)?[shortlist.Length];
        Parallel.For(0, shortlist.Length, i =>
        {
            Crossing crossing = shortlist[i];
            TitleBridge bridge = new(world.Seed, crossing.Near, crossing.Far, crossing.Deck,
                crossing.Lane, crossing.Heights, crossing.Bridged);
            if (bridge.Frame(world) is { } framing)
                framed[i] = (bridge, framing.Subject, crossing.Score + framing.Score);
        });

        (TitleBridge Bridge, VistaSubject Subject, float Score) best = framed
            .Where(f => f.HasValue)
            .Select(f => f.Value)
            .OrderByDescending(f => f.Score)
            .FirstOrDefault();
        // A default tuple means nothing was framed, so no crossing is offered.
        if (best.Bridge == null)
            return null;

        return (best.Bridge, best.Subject);
    }

    private static Crossing? Judge(TerrainGenerator world, in RiverSegment segment)
    {
        if ((segment.Flags & (SegmentFlags.Estuary | SegmentFlags.Inlet | SegmentFlags.SeaReach
                | SegmentFlags.LakeInflow | SegmentFlags.LakeOutlet)) != 0)
            return null;

        Vector2 a = new(segment.AX, segment.AZ);
        Vector2 b = new(segment.BX, segment.BZ);
        float segmentLength = Vector2.Distance(a, b);
        if (segmentLength < 6f)
            return null;

        Vector2 mid = (a + b) * 0.5f;
        if (mid.Length() > Reach)
            return null;

        int midX = (int)MathF.Floor(mid.X);
        int midZ = (int)MathF.Floor(mid.Y);
        if (!world.IsRiver(midX, midZ) || world.IsLake(midX, midZ))
            return null;
        if (world.NaturalBiome(midX, midZ) != Biome.Plains)
            return null;

        Vector2 downstream = (b - a) / segmentLength;
        Vector2 across = new(-downstream.Y, downstream.X);
        // The near bank is sought on the left of the flow and the far bank on its right, both
        // walked out from the segment's middle.
        if (Bank(world, mid, -across) is not Vector2 near || Bank(world, mid, across) is not Vector2 far)
            return null;

        float length = Vector2.Distance(near, far);
        if (length < LeastSpan || length > MostSpan)
            return null;

        foreach (Vector2 bank in new[] { near, far })
            if (world.NaturalBiome(
                        (int)MathF.Floor(bank.X),
                        (int)MathF.Floor(bank.Y)) != Biome.Plains)
                return null;

        // A negative surface height is taken as a refusal for this span, and the segment is
        // dropped.
        int worn = world.MaxWaterSurfaceAlong(near, far, BridgeFeature.HalfWidthFor(length));
        if (worn < 0)
            return null;

        int near0 = Ground(world, near);
        int far0 = Ground(world, far);
        // The deck sits at the higher bank, and always at least two blocks above the highest water
        // surface under the span.
        int realised = Math.Max((int)MathF.Round(Math.Max(near0, far0)), worn + 2);
        // Either bank may lie at most 4 below the deck; more would leave a drop onto the deck that
        // the graded approaches cannot cover.
        if (realised - Math.Min(near0, far0) > 4)
            return null;

        Vector2 direction = Vector2.Normalize(far - near);
        List<(Vector2 At, int Height)> nearWay = Approach(world, near, -direction);
        if (nearWay == null)
            return null;
        List<(Vector2 At, int Height)> farWay = Approach(world, far, direction);
        if (farWay == null)
            return null;

        (Vector2[] landing, float[] heights, (float Start, float Stop) bridged) = Lay(nearWay, farWay, realised);

        float lift = 0f;
        int along = 0;
        for (int shift = -60; shift <= 60; shift += 10)
            for (int offset = -60; offset <= 60; offset += 10)
            {
                // Bloom is averaged over a 13 by 13 grid of samples spaced 10 apart, 169 in all,
                // around the segment's middle.
                lift += world.BloomAt((int)mid.X + offset, (int)mid.Y + shift);
                along++;
            }

        lift /= along;

        float woodedness = TitleSight.Woodedness(world, mid, 90f, 16);
        // An average bloom of 0.03 gives 1; the value is capped at 1.5 so one lush spot cannot
        // outweigh the other terms.
        float liftValue = MathF.Min(1.5f, lift / 0.03f);
        // The span value peaks at 1 for a 28-block span and falls to 0 at 0 or 56.
        float spanValue = 1f - MathF.Min(1f, MathF.Abs(length - 28f) / 28f);
        // Both ways together count 8 blocks per step; 840 blocks of approach give the full value
        // of 1.
        float sittingValue = MathF.Min(1f, (nearWay.Count + farWay.Count) * 8f / 840f);
        float rangeValue = mid.Length() / Reach;
        float score = 3f * liftValue
            - 4f * woodedness
            + spanValue
            + sittingValue
            - 0.5f * rangeValue;
        return new Crossing(near, far, realised, landing, heights, bridged, score);
    }

    /// <summary>The first solid ground walking out of the water toward a bearing.</summary>
    private static Vector2? Bank(TerrainGenerator world, Vector2 from, Vector2 direction)
    {
        for (float along = 1; along <= MostSpan; along++)
        {
            Vector2 at = from + direction * along;
            if (Wet(world, at))
                continue;

            // A real bank, not a spike of land: a few more steps that are
            // still standable rather than more water.
            for (float unit = 1; unit <= 5; unit++)
                if (Wet(world, at + direction * unit))
                    return null;

            return at;
        }

        return null;
    }

    private static bool Wet(TerrainGenerator world, Vector2 p)
    {
        int x = (int)MathF.Floor(p.X);
        int z = (int)MathF.Floor(p.Y);
        // Ground at 92 or lower counts as water even off a mapped river, keeping banks above the
        // water line.
        return world.IsRiver(x, z) || world.IsLake(x, z) || world.NaturalHeight(x, z) <= 92;
    }

    private static int Ground(TerrainGenerator world, Vector2 p) =>
        world.NaturalHeight((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y));

    /// <summary>A way down from the bank in one direction, stopping at the water, its
    /// length, or ground that stops being standable.</summary>
    private static List<(Vector2 At, int Height)> Approach(
        TerrainGenerator world, Vector2 bank, Vector2 direction)
    {
        List<(Vector2 At, int Height)> way = [(bank, Ground(world, bank))];
        for (float along = 8; along <= LongestApproach; along += 8)
        {
            Vector2 at = bank + direction * along;

            int x = (int)MathF.Floor(at.X);
            int z = (int)MathF.Floor(at.Y);
            if (world.RiverWithin(x, z, 5) || world.IsLake(x, z))
                break;

            int height = world.NaturalHeight(x, z);

            if (height <= 93 || Math.Abs(height - way[^1].Height) > 4)
                break;

            way.Add((at, height));
        }

        // The first entry is the bank itself, so Count - 1 steps of 8 give the length walked; with
        // ShortestApproach 120 that means at least 15 steps past the bank.
        if ((way.Count - 1) * 8f < ShortestApproach)
            return null;

        return way;
    }

    /// <summary>Grades the two ways down into one deck: a run up each bank gathered
    /// from its nearer ground toward the deck, the deck's own span held
    /// level at <see cref="Deck"/>.</summary>
    private static (Vector2[] Lane, float[] Heights, (float Start, float Stop) Bridged) Lay(
        List<(Vector2 At, int Height)> nearWay, List<(Vector2 At, int Height)> farWay,
        int deck)
    {
        List<Vector2> lay = [];
        List<float> height = [];
        List<float> along = [];

        // The near way is reversed so the lane runs from its far outer end to the near bank, and
        // start then indexes the near bank itself.
        for (int i = nearWay.Count - 1; i >= 0; i--)
        {
            lay.Add(nearWay[i].At);
            height.Add(nearWay[i].Height);
            // Each point's distance is from its own bank, so the grade limit below widens from
            // zero at both banks outward.
            along.Add(i * 8f);
        }

        int start = lay.Count - 1;
        for (int i = 0; i < farWay.Count; i++)
        {
            lay.Add(farWay[i].At);
            height.Add(farWay[i].Height);
            along.Add(i * 8f);
        }

        float[] heights = new float[lay.Count];
        for (int i = 0; i < heights.Length; i++)
        {
            // A three-sample mean of the ground first, which is what smooths
            // the profile without drifting the ends off the banks, then
            // grade-limited off the deck each way.
            float ground = (height[Math.Max(0, i - 1)] + 2 * height[i] +
                            height[Math.Min(heights.Length - 1, i + 1)]) * 0.25f;
            // With Grade 0.12, a point 40 along its way may sit at most 4.8 above or below the
            // deck; at the bank the clamp is zero wide, so the bank sits exactly on the deck.
            float cant = Grade * along[i];
            heights[i] = Math.Clamp(ground, deck - cant, deck + cant);
        }
        // The two banks are pinned to the deck so the deck between them is level whatever the
        // smoothing gave.
        heights[start] = deck;
        heights[start + 1] = deck;

        // The bridged interval is measured in distance along the whole lane, from its start to the
        // near bank and to the far bank, which is the part the road leaves to the bridge.
        float total = 0, nearEnd = 0, farStart = 0;
        for (int i = 1; i < lay.Count; i++)
        {
            total += Vector2.Distance(lay[i - 1], lay[i]);
            if (i == start) nearEnd = total;
            if (i == start + 1) farStart = total;
        }

        return (lay.ToArray(), heights, (nearEnd, farStart));
    }

    /// <summary>Where a look lies the deck in-box clear of its planting, and what it is
    /// worth. A standing is decided on this, never chosen ahead of it.</summary>
    private (VistaSubject Subject, float Score)? Frame(TerrainGenerator world)
    {
        Vector2 anchor = (Near + Far) * 0.5f;
        Vector3 point = new(anchor.X, Deck + 2, anchor.Y);

        Vector2 alongLane = Vector2.Normalize(Far - Near);
        Vector2 across = new(-alongLane.Y, alongLane.X);

        List<TerrainGenerator.GrownTree> beyond = TitleSight.TreesAround(world,
            (int)anchor.X, (int)anchor.Y, 300, false);

        (VistaSubject Subject, float Score)? best = null;
        float bestScore = float.NegativeInfinity;
        for (int step = 0; step < 72; step++)
        {
            float bearing = step * MathF.Tau / 72;
            Vector2 direction = new(MathF.Cos(bearing), MathF.Sin(bearing));
            // The angle is folded into 0 to 90 degrees between the view direction and the across
            // line; 0 means looking straight along the span's normal, 90 along the lane.
            float crossing = float.RadiansToDegrees(MathF.Acos(
                Math.Clamp(MathF.Abs(Vector2.Dot(direction, across)), 0, 1)));
            if (crossing < 12f || crossing > 62f)
                continue;
            // A 35-degree crossing angle scores 1, falling to about 0.66 at 12 and 62.
            float singleView = 1 - MathF.Abs(crossing - 35) / 35;

            for (float range = NearestView; range <= FarthestView; range += 10f)
            {
                Vector2 spot = anchor + direction * range;
                if (Stand(world, spot) is not int foot)
                    continue;

                foreach (float lift in Lifts)
                {
                    Vector3 eye = new(spot.X, foot + lift, spot.Y);
                    (float yaw, float pitch) = VistaFraming.Aim(eye, point,
                        FrameX, FrameY, 70f, 16f / 9f);
                    (float near, float nearHeight) = VistaFraming.Project(eye, yaw, pitch,
                        new Vector3(Near.X, Deck + 1, Near.Y), 70f, 16f / 9f);
                    (float far, float farHeight) = VistaFraming.Project(eye, yaw, pitch,
                        new Vector3(Far.X, Deck + 1, Far.Y), 70f, 16f / 9f);

                    // Projection gives NaN for a point it cannot place, such as one behind the
                    // eye, and that framing is dropped.
                    if (float.IsNaN(near) || float.IsNaN(far) ||
                        MathF.Min(near, far) < ClearLeft || MathF.Max(near, far) > ClearRight)
                        continue;

                    if (MathF.Min(nearHeight, farHeight) < ClearTop || MathF.Max(nearHeight, farHeight) > ClearBottom)
                        continue;

                    // What the eye looks over in front of it: how wooded it is,
                    // and how much of it is water.
                    float woodedness = 0f;
                    int sampled = 0, river = 0;
                    for (float distance = 8f; distance <= 44f; distance += 6f)
                        for (float width = -0.45f; width <= 0.45f; width += 0.15f)
                        {
                            int x = (int)MathF.Floor(eye.X + MathF.Cos(yaw + width) * distance);
                            int z = (int)MathF.Floor(eye.Z + MathF.Sin(yaw + width) * distance);
                            woodedness += world.BloomAt(x, z);
                            if (world.IsRiver(x, z) || world.IsLake(x, z))
                                river++;
                            sampled++;
                        }
                    woodedness /= sampled;

                    float foreground = MathF.Abs(far - near);

                    // This is the angle the eye looks down on the deck; 12 degrees scores best.
                    float sitting = float.RadiansToDegrees(MathF.Atan2(eye.Y - (Deck + 1), range));
                    // The landing term is floored at -1 so a very steep or flat look costs no more
                    // than that.
                    float landing = MathF.Max(-1f, 1 - MathF.Abs(sitting - 12) / 12f);

                    float cast = MathF.Min(1.5f, woodedness / 0.03f);
                    float hold = MathF.Min(1f, foreground / 0.35f);

                    float score = 3f * cast
                        + 1.5f * singleView
                        + 2.5f * hold
                        + 2f * landing
                        - 3f * river / sampled;

                    // The costly sight checks run only when the cheap score could still beat the
                    // best, and are checked again after the backdrop penalty.
                    if (score <= bestScore)
                        continue;

                    if (!Sees(world, beyond, eye, point))
                        continue;

                    if (TitleSight.CrownNear(beyond, eye, yaw, NearestCrown))
                        continue;

                    int backed = Backed(world, beyond, eye);
                    if (backed > MostBacked)
                        continue;
                    score -= 0.5f * backed;
                    if (score <= bestScore)
                        continue;

                    // Drift is worked out only for a standing that is about to become the best.
                    float drift = Drift(world, beyond, point, bearing, range, lift);
                    // The arguments after the bearing are passed empty for this shot.
                    VistaShot shot = new("THE RIVER CROSSING", range, lift, FrameX, FrameY,
                        drift, 90f, bearing, null, 0f, 0f, 0f);
                    bestScore = score;
                    best = (new VistaSubject(point, [shot])
                    {
                        Foot = new Vector3(spot.X, foot, spot.Y),
                        Focus = new Vector3(anchor.X, Deck, anchor.Y),
                        ElevationDegrees = float.RadiansToDegrees(MathF.Atan2(point.Y - eye.Y, range)),
                        Score = score,
                    }, score);
                }
            }
        }

        return best;
    }

    /// <summary>The ground height a standing is taken at, if it is dry, level enough
    /// and off the lane.</summary>
    private int? Stand(TerrainGenerator world, Vector2 foot)
    {
        int x = (int)MathF.Floor(foot.X);
        int z = (int)MathF.Floor(foot.Y);
        if (world.RiverWithin(x, z, 12f) || world.IsLake(x, z))
            return null;

        int height = world.NaturalHeight(x, z);
        if (height <= 93)
            return null;

        for (int side = 0; side < 4; side++)
        {
            float angle = side * MathF.PI * 0.5f;
            // The four neighbours 10 away must all lie within 4 of the foot height, so the stand
            // is on fairly level ground.
            if (Math.Abs(world.NaturalHeight(x + (int)(MathF.Cos(angle) * 10f),
                    z + (int)(MathF.Sin(angle) * 10f)) - height) > 4)
                return null;
        }

        if (DistanceToLane(foot) < OffTheLane)
            return null;

        return height;
    }

    /// <summary>Whether the eye has a clear line over the ground to the anchor, and past
    /// every tree to the anchor and both ends of the deck.</summary>
    private bool Sees(TerrainGenerator world, List<TerrainGenerator.GrownTree> trees, Vector3 eye, Vector3 anchor)
    {
        Vector2 from = new(eye.X, eye.Z);
        Vector2 toward = new Vector2(anchor.X, anchor.Z) - from;
        float length = toward.Length();
        // The first 4 and last 6 blocks of the line are skipped, so neither the ground under the
        // eye nor the banks around the anchor block the sight.
        for (float along = 4f; along < length - 6f; along += 3f)
        {
            Vector2 at = from + toward * (along / length);
            float sight = float.Lerp(eye.Y, anchor.Y, along / length);
            // The line must clear the ground by 1.5 blocks at every sample.
            if (world.NaturalHeight((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y)) > sight - 1.5f)
                return false;
        }

        foreach (Vector3 target in new[]
                 {
                     anchor,
                     new Vector3(Near.X, Deck + 1, Near.Y),
                     new Vector3(Far.X, Deck + 1, Far.Y),
                 })
            if (TitleSight.Crowned(trees, eye, target) || TitleSight.Trunked(trees, eye, target))
                return false;

        return true;
    }

    /// <summary>How many points along the deck are seen against something other than sky.</summary>
    public int Backed(TerrainGenerator world, List<TerrainGenerator.GrownTree> trees, Vector3 eye)
    {
        int backed = 0;
        // Nine points along the deck at two heights each give at most 18 backed samples.
        for (int i = 0; i <= 8; i++)
        {
            Vector2 at = Vector2.Lerp(Near, Far, i / 8f);
            foreach (float height in new[] { 2f, 5f })
                if (TitleSight.SeenAgainst(trees, world, eye,
                        new Vector3(at.X, Deck + height, at.Y), Backdrop) != default)
                    backed++;
        }

        return backed;
    }

    private float DistanceToLane(Vector2 p)
    {
        float nearest = float.MaxValue;
        for (int i = 1; i < _lane.Length; i++)
        {
            Vector2 start = _lane[i - 1];
            Vector2 segment = _lane[i] - start;
            // The divisor is kept above zero so a lane with two equal points does not divide by
            // zero.
            float t = Math.Clamp(Vector2.Dot(p - start, segment) / MathF.Max(0.0001f, segment.LengthSquared()), 0f, 1f);
            nearest = MathF.Min(nearest, Vector2.Distance(p, start + segment * t));
        }

        return nearest;
    }

    /// <summary>How far the bearing may drift either way with every standing along the
    /// way still seeing the deck, or nothing.</summary>
    private float Drift(TerrainGenerator world, List<TerrainGenerator.GrownTree> trees, Vector3 anchor,
        float bearing, float standOff, float lift)
    {
        // The sweep is capped so that the sideways movement, about standOff times the angle, is
        // near 40 blocks at most; at 100 blocks range that is 0.16 either way.
        float widest = MathF.Min(Sweep, 40f / MathF.Max(1f, standOff));
        // The full sweep is tried first and half of it next; if neither stays clear, the bearing
        // does not drift.
        foreach (float sweep in new[] { widest, widest * 0.5f })
        {
            bool clear = true;
            foreach (float side in new[] { -1f, -0.5f, 0.5f, 1f })
            {
                float angle = bearing + side * sweep;
                Vector2 spot = new(anchor.X + MathF.Cos(angle) * standOff,
                    anchor.Z + MathF.Sin(angle) * standOff);
                Vector3? eye = Stand(world, spot) is int ground
                    ? new Vector3(spot.X, ground + lift, spot.Y)
                    : null;
                // A drifted standing must be standable, see the deck, and be no more backed than
                // the standing itself was allowed to be.
                if (eye is Vector3 at && Sees(world, trees, at, anchor) && Backed(world, trees, at) <= MostBacked)
                    continue;

                clear = false;
                break;
            }

            if (clear)
                return sweep;
        }

        return 0f;
    }
}
