using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// How a MOVE acts on the ground it is aimed at: the crater it scoops out, the
/// block that dominates the wreck, the spikes a ring raises, the path a fissure
/// follows, the rings of a shout, the pieces of a crack, and the kin a pattern
/// gives birth to.
/// <para>
/// Every step here works on a READER, so the same points can be computed
/// against a copy of the world as well as the live one. Writing the results
/// back stays with the caller.
/// </para>
/// </summary>
internal static class MoveTerrain
{
    /// <summary>A word at or above this many blocks across craters.</summary>
    internal const float BigCraterSize = 1.3f;
    /// <summary>A word below this many blocks casts only the FOOT of the big crater.</summary>
    internal const float SmallCraterSize = 0.8f;
    /// <summary>Reads the block at a cell.</summary>
    internal delegate BlockType ReadBlock(int x, int y, int z);
    /// <summary>
    /// The height of the walkable surface under (x, z): the first solid voxel at
    /// or below <paramref name="fromY"/>, searching at most <paramref name="reach"/>
    /// down — <c>null</c> over a pit, or a ledge too far below to reach.
    /// </summary>
    internal static int? SurfaceUnder(ReadBlock read, int x, int fromY, int z, int reach = 6)
    {
        // Walks from fromY down to fromY - reach inclusive, so up to reach + 1 cells are tested;
        // with the default 6 that is seven cells.
        for (int top = fromY; top >= fromY - reach; top--)
        {
            // Nothing below y = 0 is read; a column that is open all the way down to 0 counts as a
            // pit.
            if (top < 0) { break; }
            if (read(x, top, z).IsSolid()) { return top; }
        }
        return null;
    }

    /// <summary>
    /// The cells a mid-sized strike shatters: the solid cells of the 3×3 it
    /// lands on and of the cross beneath it — at most 14.
    /// <paramref name="read"/> supplies what is there, so a caller can answer
    /// against its own copy of the ground instead of the saved world.
    /// </summary>
    internal static List<(int X, int Y, int Z, BlockType Block)> CraterCells(
            ReadBlock read, int cx, int surfaceY, int cz)
    {
        var cells = new List<(int, int, int, BlockType)>(14);
        // Layer 0 is the surface the strike lands on and layer -1 is the one beneath it.
        for (int y = 0; y >= -1; y--)
        {
            for (int oz = -1; oz <= 1; oz++)
            {
                for (int ox = -1; ox <= 1; ox++)
                {
                    // The lower layer drops its four diagonal corners, leaving a cross of five.
                    // Together with the 3×3 above, that gives the 14-cell cap.
                    if (y == -1 && ox != 0 && oz != 0) { continue; }
                    var cell = read(cx + ox, surfaceY + y, cz + oz);
                    if (cell.IsSolid()) { cells.Add((cx + ox, surfaceY + y, cz + oz, cell)); }
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// The solid cells any crater shatters, by the crater's size in blocks.
    /// Between <see cref="SmallCraterSize"/> and <see cref="BigCraterSize"/> it is
    /// the mid-sized crater; otherwise it is cast layer by layer as (depth below
    /// the surface, squared radius) — below <see cref="SmallCraterSize"/> only the
    /// FOOT of the crater, at or above <see cref="BigCraterSize"/> three layers
    /// narrowing downward.
    /// </summary>
    internal static List<(int X, int Y, int Z, BlockType Block)> CraterCells(
            ReadBlock read, int cx, int surfaceY, int cz, float size)
    {
        // Mid-sized strikes reuse the 3×3-plus-cross shape. A size of exactly 1.3 already falls
        // into the layered big crater.
        if (size >= SmallCraterSize && size < BigCraterSize)
        {
            return CraterCells(read, cx, surfaceY, cz);
        }
        var cells = new List<(int, int, int, BlockType)>(40);
        // The small crater is a radius-1 plus of five cells on the surface and its single centre
        // cell below it. The big crater covers 21 cells at radius² 5, then 13 at radius² 4, then 5
        // at radius² 1, so at most 39 cells fit the capacity of 40.
        foreach (var (below, radiusSquared) in size < SmallCraterSize
                     ? new[] { (0, 1), (-1, 0) }
                     : new[] { (0, 5), (-1, 4), (-2, 1) })
        {
            // Half is the bounding half-width. For example, radius² 5 gives ceil(2.236) = 3, and
            // the distance test below then trims the square down to the disc.
            int half = (int)MathF.Ceiling(MathF.Sqrt(radiusSquared));
            for (int oz = -half; oz <= half; oz++)
            {
                for (int ox = -half; ox <= half; ox++)
                {
                    if (ox * ox + oz * oz > radiusSquared) { continue; }
                    var cell = read(cx + ox, surfaceY + below, cz + oz);
                    if (cell.IsSolid()) { cells.Add((cx + ox, surfaceY + below, cz + oz, cell)); }
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// The wreck's accent block: the block most of the given cells are, by head
    /// count. With no cells, or no count above zero, it is stone.
    /// </summary>
    internal static BlockType DominantBlock(
        IReadOnlyList<(int X, int Y, int Z, BlockType Block)> cells)
    {
        var counts = new Dictionary<BlockType, int>();
        foreach (var (_, _, _, block) in cells)
        {
            // GetValueOrDefault starts an unseen block at 0, so its first sighting stores 1.
            counts[block] = counts.GetValueOrDefault(block) + 1;
        }
        var top = BlockType.Stone;
        int most = 0;
        foreach (var (block, count) in counts)
        {
            // The strict greater-than keeps the first block to reach the top count, which makes a
            // tie go to whichever block the dictionary yields first. With no cells the loop never
            // runs, and the result stays stone.
            if (count > most) { top = block; most = count; }
        }
        return top;
    }

    /// <summary>
    /// A RING's spikes: one or two free cells (alternating) above each place on
    /// a circle where there is ground to stand on, as (x, y, z, surface block),
    /// in the order the circle lays them. <paramref name="spacing"/> is how far
    /// apart the spokes fall; their count is kept between 8 and 44.
    /// </summary>
    internal static List<(int X, int Y, int Z, BlockType Block)> RingSpikes(
            ReadBlock read, Vector3 centre, float radius, float spacing)
    {
        // The spoke count is the circumference divided by the spacing, and the spacing is floored
        // at 0.5 so a tiny or zero spacing cannot blow up the count. For example, radius 4 with
        // spacing 1 gives (int)25.13 = 25 spokes, and anything outside 8..44 is clamped.
        int count = Math.Clamp(
            (int)(6.2831855f * radius / MathF.Max(0.5f, spacing)), 8, 44);
        // Each spoke adds at most two cells.
        var spikes = new List<(int, int, int, BlockType)>(count * 2);
        // Neighbouring spokes can floor to the same column. The set stops the same cell from being
        // spiked twice.
        var seen = new HashSet<(int, int, int)>();
        for (int i = 0; i < count; i++)
        {
            float angle = 6.2831855f * i / count;
            float mx = centre.X + MathF.Cos(angle) * radius;
            float mz = centre.Z + MathF.Sin(angle) * radius;
            int ix = (int)MathF.Floor(mx);
            int iz = (int)MathF.Floor(mz);
            // The surface search starts 1.5 blocks above the centre's height, so ground slightly
            // above the ring's centre is still found.
            int? top = SurfaceUnder(read, ix, (int)MathF.Floor(centre.Y + 1.5f), iz);
            if (top == null) { continue; }   // a pit in the ring: nothing to spike
            var surface = read(ix, top.Value, iz);
            if (!surface.IsSolid()) { continue; }
            // Even spokes rise two cells and odd spokes rise one, which gives the alternating
            // height.
            int reach = i % 2 == 0 ? 2 : 1;
            for (int more = 1; more <= reach; more++)
            {
                // A spike stops at the first solid cell above the ground and never reaches past
                // it.
                if (read(ix, top.Value + more, iz).IsSolid()) { break; }
                if (seen.Add((ix, top.Value + more, iz)))
                {
                    spikes.Add((ix, top.Value + more, iz, surface));
                }
            }
        }
        return spikes;
    }

    /// <summary>
    /// How far below (x, y, z) the first solid voxel lies, looking at most three
    /// down; 1 when there is none within reach.
    /// </summary>
    internal static int SpikeLift(ReadBlock read, int x, int y, int z)
    {
        for (int below = 1; below <= 3; below++)
        {
            if (read(x, y - below, z).IsSolid()) { return below; }
        }
        // The result is 1 both when the voxel directly below is solid and when nothing is found
        // within three cells.
        return 1;
    }

    /// <summary>
    /// The fissure's cells, as tip positions: the next <c>length</c> one-block
    /// steps from <c>from</c> along <c>forward</c>, each resting on the ground
    /// beneath it; a step with no ground in reach under it is left out.
    /// </summary>
    internal static List<Vector3> FissurePath(
        ReadBlock read, Vector3 from, Vector3 forward, int length)
    {
        var path = new List<Vector3>(length);
        // The search height carries over from step to step. Each found surface becomes the base
        // for the next one, so the path follows slopes up to three blocks up and ten down per
        // step. A skipped step leaves the height unchanged.
        int y = (int)MathF.Floor(from.Y);
        for (int step = 1; step <= length; step++)
        {
            var tip = from + forward * step;
            int x = (int)MathF.Floor(tip.X);
            int z = (int)MathF.Floor(tip.Z);
            int? top = SurfaceUnder(read, x, y + 3, z, reach: 10);
            if (top == null) { continue; }
            y = top.Value;
            // Each tip is the centre of the column, one block above the solid surface cell.
            path.Add(new Vector3(x + 0.5f, y + 1, z + 0.5f));
        }
        return path;
    }

    /// <summary>
    /// A shout's rings, inside out: (radius, delay), each ring one first radius
    /// wider and one beat later. The caller draws and carries each.
    /// </summary>
    internal static (float Radius, float Delay)[] RingPlan(int rings, float firstRadius, float beat)
    {
        // If rings is zero the plan is empty, and a negative value throws.
        var plan = new (float, float)[rings];
        for (int ring = 0; ring < rings; ring++)
        {
            // The first ring starts at delay 0. For example, firstRadius 2 and beat 0.5 give (2,
            // 0), (4, 0.5), (6, 1).
            plan[ring] = (firstRadius * (ring + 1), beat * ring);
        }
        return plan;
    }

    /// <summary>
    /// A crack's segments, from the origin out along <paramref name="along"/>:
    /// the start of each and its length, so the crack is unbroken along its
    /// whole length.
    /// </summary>
    internal static (Vector3 Centre, float Stretch)[] CrackPieces(
            Vector3 from, Vector3 along, float length, float stretch)
    {
        // The stretch is floored at 0.01 so the division stays finite, and there is always at
        // least one piece. For example, length 5 with stretch 2 gives 3 pieces.
        int pieces = Math.Max(1, (int)MathF.Ceiling(length / MathF.Max(0.01f, stretch)));
        var result = new (Vector3, float)[pieces];
        for (int index = 0; index < pieces; index++)
        {
            // Every piece is length / pieces long, which can be shorter than the requested
            // stretch, so the pieces tile the crack exactly with no gap. Along is taken as a unit
            // direction for this to hold.
            result[index] = (from + along * (length * index / pieces), length / pieces);
        }
        return result;
    }

    /// <summary>
    /// How far a point is from a segment, in the plane (height doesn't count) —
    /// a capsule test's distance half.
    /// </summary>
    internal static float DistanceToSegment(Vector3 point, Vector3 from, Vector3 to)
    {
        var axis = to - from;
        // Height is zeroed on both vectors so the distance is measured in the horizontal plane
        // only.
        axis.Y = 0;
        var relative = point - from;
        relative.Y = 0;
        float lengthSquared = axis.LengthSquared();
        // A segment that is nearly a single point falls back to the distance from its start, which
        // avoids dividing by roughly zero.
        if (lengthSquared < 0.0001f) { return relative.Length(); }
        // T is clamped to [0, 1] so the nearest point stays between the two endpoints.
        float t = Math.Clamp(Vector3.Dot(relative, axis) / lengthSquared, 0, 1);
        return (relative - axis * t).Length();
    }

    /// <summary>
    /// A kin of the pattern: its size, damage and health scaled by the given
    /// factors. <c>ExperienceReward</c> is 0 and it drops nothing: a KIN IS NOT LOOT.
    /// </summary>
    internal static MobKind KinOf(MobKind pattern, float size, float damage, float health)
        => pattern with
        {
            HeightMetres = pattern.HeightMetres * size,
            WidthMetres = pattern.WidthMetres * size,
            BaseDamage = pattern.BaseDamage * damage,
            BaseHealth = pattern.BaseHealth * health,
            ExperienceReward = 0,
            DropChance = 0,
        };
}
