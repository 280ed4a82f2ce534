using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// What the camera is actually falling on, judged from the grown trees and the world's natural ground along the line of sight.
public static class TitleSight
{
    // How far around a sampled point trees are looked for, and how far the wooded walk stops short of its target.
    public const int CrownReach = 12;

    // Above this height over the ground a sampled point is clear of any tree.
    public const float Canopy = 60f;

    // A ray passing nearer than this to a trunk counts as blocked by it.
    private const float TrunkReach = 3.5f;

    public enum Backdrop { Ground, Tree, Distance }

    // Does a line from the eye toward the target pass over wooded ground low enough to be hidden by it? Samples every eight
    // blocks, from the fourth, out to `reach` or CrownReach short of the target.
    public static bool Wooded(TerrainGenerator world, Vector3 eye, Vector3 target, float reach = 400f)
    {
        var from = new Vector2(eye.X, eye.Z);
        var along = new Vector2(target.X, target.Z) - from;
        float length = along.Length();
        if (length < 1f) return false;
        // The walk stops CrownReach short of the target, so trees around the target itself do not
        // count. A target closer than about 16 blocks yields no samples.
        float last = MathF.Min(length - CrownReach, reach);
        for (float t = 4f; t <= last; t += 8f)
        {
            var p = from + along * (t / length);
            int x = (int)MathF.Floor(p.X), z = (int)MathF.Floor(p.Y);
            // The height is interpolated by the horizontal fraction t / length. Points more than
            // Canopy above the natural ground are skipped before the costlier tree query.
            if (float.Lerp(eye.Y, target.Y, t / length) - world.NaturalHeight(x, z) > Canopy) continue;
            if (world.HasTrees(new RectI(x - CrownReach, z - CrownReach, x + CrownReach, z + CrownReach))) return true;
        }
        return false;
    }

    // Does the view past the point end in a tree, in the ground, or in the distance? Walks on from the point along the line of
    // sight in three-block steps up to `beyond`, looking for the ground, then asks whether a crown or a trunk stands in that stretch.
    public static Backdrop SeenAgainst(System.Collections.Generic.List<TerrainGenerator.GrownTree> trees, TerrainGenerator world,
        Vector3 eye, Vector3 point, float beyond)
    {
        var aim = Vector3.Normalize(point - eye);
        // NaN marks that no ground was met within `beyond`.
        float wall = float.NaN;
        for (float t = 3f; t <= beyond; t += 3f)
        {
            var p = point + aim * t;
            if (p.Y <= world.NaturalHeight((int)MathF.Floor(p.X), (int)MathF.Floor(p.Z))) { wall = t; break; }
        }
        // Measured from the point, not the eye.
        var start = point + aim * 3f;
        // With no ground met, the tree test runs over the whole stretch up to `beyond`.
        var end = point + aim * (float.IsNaN(wall) ? beyond : wall);
        if (Crowned(trees, start, end) || Trunked(trees, start, end)) return Backdrop.Tree;
        return float.IsNaN(wall) ? Backdrop.Distance : Backdrop.Ground;
    }

    // The grown trees within `around` blocks of (x, z), gathered in sixteen strips in parallel.
    public static List<TerrainGenerator.GrownTree> TreesAround(TerrainGenerator world, int x, int z, int around,
        bool askFeatures = true)
    {
        var strips = new List<TerrainGenerator.GrownTree>[16];
        int minZ = z - around, span = 2 * around + 1;
        // Each task writes only its own slot of strips, so the tasks share no list.
        Parallel.For(0, 16, i =>
        {
            strips[i] = new List<TerrainGenerator.GrownTree>();
            // Each strip's bounds use integer division of span, so the sixteen strips tile minZ to
            // minZ + span - 1 with no gap or overlap. With around 12, span is 25 and strip 0
            // covers minZ to minZ.
            world.GrownTrees(new RectI(x - around, minZ + span * i / 16, x + around, minZ + span * (i + 1) / 16 - 1), strips[i], askFeatures);
        });
        // Strips are joined in index order, which keeps the result ordered by z strip whatever
        // order the tasks finished in.
        return strips.SelectMany(s => s).ToList();
    }

    // Does the segment pass within TrunkReach of any tree's trunk?
    public static bool Trunked(List<TerrainGenerator.GrownTree> trees, Vector3 from, Vector3 to)
    {
        // The box is widened by only half of CrownReach, which is enough because the trunk test
        // reaches just TrunkReach.
        float minX = MathF.Min(from.X, to.X) - CrownReach / 2f, maxX = MathF.Max(from.X, to.X) + CrownReach / 2f;
        float minZ = MathF.Min(from.Z, to.Z) - CrownReach / 2f, maxZ = MathF.Max(from.Z, to.Z) + CrownReach / 2f;
        foreach (var tree in trees)
        {
            if (tree.X < minX || tree.X > maxX || tree.Z < minZ || tree.Z > maxZ) continue;
            // The trunk runs up the middle of its block, from the ground through Height blocks.
            var bottom = new Vector3(tree.X + 0.5f, tree.Ground, tree.Z + 0.5f);
            if (SegmentGap(from, to, bottom, bottom + new Vector3(0f, tree.Height, 0f)) < TrunkReach) return true;
        }
        return false;
    }

    // Does the segment pass through any tree's crown, taken as a vertical cylinder around the trunk?
    public static bool Crowned(List<TerrainGenerator.GrownTree> trees, Vector3 eye, Vector3 target)
    {
        float minX = MathF.Min(eye.X, target.X) - CrownReach, maxX = MathF.Max(eye.X, target.X) + CrownReach;
        float minZ = MathF.Min(eye.Z, target.Z) - CrownReach, maxZ = MathF.Max(eye.Z, target.Z) + CrownReach;
        foreach (var tree in trees)
        {
            if (tree.X < minX || tree.X > maxX || tree.Z < minZ || tree.Z > maxZ) continue;
            var (bottom, top, radius) = CrownOf(tree);
            var ring = new Vector3(tree.X + 0.5f, bottom, tree.Z + 0.5f);
            if (SegmentGap(eye, target, ring, new Vector3(tree.X + 0.5f, top, tree.Z + 0.5f)) < radius) return true;
        }
        return false;
    }

    // Is any tree within `reach` of the eye and not further behind it, along the yaw, than its own crown radius?
    public static bool CrownNear(List<TerrainGenerator.GrownTree> trees, Vector3 eye, float yaw, float reach)
    {
        // The yaw is measured in radians from +X toward +Z.
        var aim = new Vector2(MathF.Cos(yaw), MathF.Sin(yaw));
        foreach (var tree in trees)
        {
            var ahead = new Vector2(tree.X + 0.5f - eye.X, tree.Z + 0.5f - eye.Z);
            // The dot product is the distance along the yaw. A tree may sit behind the eye by up
            // to its crown radius and still count, since its crown can reach forward into view.
            if (ahead.LengthSquared() <= reach * reach && Vector2.Dot(ahead, aim) > -CrownOf(tree).Radius) return true;
        }
        return false;
    }

    // The (bottom, top, radius) of one grown tree's cover (shared by both crown answers above).
    public static (float Bottom, float Top, float Radius) CrownOf(in TerrainGenerator.GrownTree tree) => tree.Shape switch
    {
        TreeShape.Canopy => (tree.Ground + tree.Height - 7, tree.Ground + tree.Height + 9, 10f),
        TreeShape.Pine => (tree.Ground + 4, tree.Ground + tree.Height + 1, 5f),
        TreeShape.Cap => (tree.Ground + tree.Height - 1, tree.Ground + tree.Height + 4, 8f),
        TreeShape.Spire => (tree.Ground + tree.Height / 5f, tree.Ground + tree.Height, 2f),
        _ => (tree.Ground, tree.Ground + tree.Height, 1f),
    };

    // The shortest distance between two segments, p1-q1 and p2-q2.
    public static float SegmentGap(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
    {
        var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
        // Both segments have collapsed to points, so the answer is the plain distance between
        // them.
        if (a <= 1e-6f && e <= 1e-6f) return Vector3.Distance(p1, p2);
        float s, t;
        if (a <= 1e-6f) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); }
        else
        {
            float c = Vector3.Dot(d1, r);
            if (e <= 1e-6f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
            else
            {
                float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                // A near-zero denominator means the segments are parallel; s is pinned to 0 and t
                // is solved for that end.
                s = denom > 1e-6f ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                t = (b * s + f) / e;
                // When t falls outside its segment it is clamped to the nearer end, and s is
                // recomputed against that end point.
                if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
            }
        }
        return Vector3.Distance(p1 + d1 * s, p2 + d2 * t);
    }

    // The fraction of sample points within `radius` of a point, `step` blocks apart, whose surrounding cell holds trees.
    public static float Woodedness(TerrainGenerator world, Vector2 at, float radius, int step = 16)
    {
        // A radius smaller than step can still sample the centre; total is 0 only for a negative
        // radius, which returns 0.
        int wooded = 0, total = 0;
        for (float dz = -radius; dz <= radius; dz += step)
            for (float dx = -radius; dx <= radius; dx += step)
            {
                if (dx * dx + dz * dz > radius * radius) continue;
                int x = (int)MathF.Floor(at.X + dx), z = (int)MathF.Floor(at.Y + dz);
                total++;
                // Each sample tests a cell step blocks wide centred on it. Odd steps round down.
                if (world.HasTrees(new(x - step / 2, z - step / 2, x + step / 2, z + step / 2))) wooded++;
            }
        return total == 0 ? 0f : (float)wooded / total;
    }
}
