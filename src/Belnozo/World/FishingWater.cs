/*
 * Finds where a fishing line cast from the eye would meet water, and what kind of water that is.
 * CastTarget walks the eye ray in quarter-voxel steps and picks a candidate point. SpotAt then
 * finds that column's surface through TopOf and rejects it unless it is open water within the drop
 * limit. Classify reads the depth from DepthAt and asks the generator about rivers, lakes and
 * biome; for sea it defers to SeaKind, which falls back to sampling for land with LandNear. Every
 * input is passed in; no state is kept between calls.
 */
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.World;

/// The body of water a line would be cast into: where its surface is, what
/// kind of water it is, which biome it lies in and how deep it goes.
public readonly record struct FishingSpot(Vector3 Surface, int Top, FishWater Water, Biome Biome,
    int DepthVoxels, bool Lake);

/// Where a line can be cast, and what sort of water it would meet. This only
/// reads the world and changes nothing in it.
public static class FishingWaters
{
    /// A column at least this deep counts as deep sea.
    public const float DeepSeaMetres = 10f;

    /// How far out to look for land before sea counts as open water.
    public const float OpenSeaMetres = 40f;

    /// Water closer than this is too near to cast into.
    public const float MinCastMetres = 3f;

    /// How far a cast along water carries.
    public const float MaxCastMetres = 13f;

    /// <summary>
    /// How far the eye ray is walked before the march gives up.
    /// </summary>
    const float SightMetres = 32f;

    /// How far below the feet a water surface may lie and still be cast into.
    const float DropMetres = 12f;

    /// Water with air directly above it.
    public static bool IsOpenWater(IVoxelSource world, int x, int z, int top) =>
        world.GetBlock(x, top - 1, z) == BlockType.Water
        && world.GetBlock(x, top, z) == BlockType.Air;

    /// How many water blocks lie below the surface, counted down to the limit.
    public static int DepthAt(IVoxelSource world, int x, int z, int top, int limit = 96)
    {
        int depth = 0;
        // Counting stops at the first non-water block or at the limit, so a deeper column reports
        // the limit. Example: water at top-1 to top-3 over stone gives 3.
        while (depth < limit && world.GetBlock(x, top - 1 - depth, z) == BlockType.Water)
        {
            depth++;
        }

        return depth;
    }

    /// Is there land in sight: walks rings out to the open-sea radius and
    /// reports whether any point on them rises above the shore line.
    public static bool LandNear(TerrainGenerator generator, int x, int z)
    {
        float reach = WorldScale.ToVoxels(OpenSeaMetres);
        float step = WorldScale.ToVoxels(8f);
        // Rings are spaced one step apart out to the reach. The small tolerance keeps float
        // accumulation from skipping the last ring. Each ring is sampled at 16 angles, 22.5
        // degrees apart, and any height of 92 or more counts as land.
        for (float radius = step; radius <= reach + 0.01f; radius += step)
        {
            for (int i = 0; i < 16; i++)
            {
                float angle = i * MathF.Tau / 16f;
                if (generator.GetHeight(
                        x + (int)MathF.Round(MathF.Cos(angle) * radius),
                        z + (int)MathF.Round(MathF.Sin(angle) * radius)) >= 92)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// What the sea is at a spot: deep sea by depth, otherwise by whether land
    /// is near.
    public static FishWater SeaKind(int depthVoxels, TerrainGenerator generator, int x, int z)
    {
        // Depth alone is enough for deep sea; land is only looked for in shallower water.
        if (depthVoxels >= WorldScale.ToVoxels(DeepSeaMetres))
        {
            return FishWater.DeepSea;
        }

        // With no generator, shallow water is taken as beach.
        if (generator is null)
        {
            return FishWater.Beach;
        }

        // Shallow water with no land in sight still counts as deep sea.
        return LandNear(generator, x, z) ? FishWater.Beach : FishWater.DeepSea;
    }

    /// What water lies at a column: rivers and high water are fresh, the rest
    /// is sea.
    public static FishingSpot Classify(IVoxelSource world, TerrainGenerator generator, int x, int z, int top)
    {
        int depth = DepthAt(world, x, z, top);
        var surface = new Vector3(x + 0.5f, top, z + 0.5f);

        bool riverHere = generator?.IsRiver(x, z) == true;
        // The null-forgiving operator holds because riverHere is only true when generator is
        // non-null.
        bool lakeHere = riverHere && generator!.IsLake(x, z);
        // A surface above 93 is fresh water even when it is not a river.
        if (riverHere || top > 93)
        {
            Biome home = FishBook.FreshHome(generator?.GetBiome(x, z) ?? Biome.Plains);
            // The Lake flag is set for lake columns and for high water that is not a river.
            return new FishingSpot(surface, top, FishWater.Fresh, home, depth, lakeHere || !riverHere);
        }

        return new FishingSpot(
            surface,
            top,
            SeaKind(depth, generator, x, z),
            generator?.GetBiome(x, z) ?? Biome.Ocean,
            depth,
            false);
    }

    /// The water surface of a column, found the same way the boat finds it.
    public static int? TopOf(IVoxelSource world, int x, int z, int fromY, int depth) =>
        BoatWater.SurfaceTop(world, x, z, fromY, depth);

    /// Where a line meets the water from here, or nothing. The eye ray walks out
    /// to the first water or solid block: water within reach is cast into, a
    /// wall within reach ends the cast, and otherwise the water straight ahead
    /// at full reach is tried. Water closer than the minimum is cast past, to
    /// the minimum reach.
    public static FishingSpot? CastTarget(
        IVoxelSource world,
        TerrainGenerator generator,
        Vector3 camera,
        Vector3 look,
        Vector3 feet,
        bool classify = true)
    {
        float near = WorldScale.ToVoxels(MinCastMetres);
        float far = WorldScale.ToVoxels(MaxCastMetres);
        float sight = WorldScale.ToVoxels(SightMetres);
        const float step = 0.25f;
        // If the look direction has almost no horizontal part, as when looking straight up or
        // down, there is no direction along the ground, so there is no cast.
        look = Vector3.Normalize(look);
        var flat = new Vector2(look.X, look.Z);
        if (flat.LengthSquared() < 1e-6f)
        {
            return null;
        }

        flat = Vector2.Normalize(flat);
        float span = far;
        // The march starts where the feet project onto the ray, skipping blocks nearer than that.
        // The clamp at zero keeps it from starting behind the camera.
        float start = Math.Max(0f, Vector3.Dot(feet - camera, look));
        for (float t = start; t < start + sight; t += step)
        {
            Vector3 point = camera + look * t;
            BlockType block = world.GetBlock(
                (int)MathF.Floor(point.X),
                (int)MathF.Floor(point.Y),
                (int)MathF.Floor(point.Z));
            // Reach is measured horizontally from the feet, not along the ray.
            float distance = new Vector2(point.X - feet.X, point.Z - feet.Z).Length();
            if (block == BlockType.Water)
            {
                if (distance > far)
                {
                    // Water beyond reach falls through to the full-reach attempt below, with span
                    // still equal to far.
                    break;
                }

                if (distance < near)
                {
                    // With span set to near, the fall-through casts straight ahead at the minimum
                    // reach.
                    span = near;
                    break;
                }

                // The surface search starts two voxels above the hit, so it begins above the
                // water.
                if (SpotAt(world, generator, point.X, point.Z, (int)MathF.Floor(point.Y) + 2, feet, classify) is FishingSpot found)
                {
                    return found;
                }

                break;
            }

            if (Blocks.IsSolid(block))
            {
                // Span can only still be far here, so a wall beyond reach leads to a try at full
                // reach.
                return distance < far ? null : SpotAt(
                    world,
                    generator,
                    feet.X + flat.X * span,
                    feet.Z + flat.Y * span,
                    (int)MathF.Floor(feet.Y) + 3,
                    feet,
                    classify);
            }
        }

        // Example: feet at (0, 0), flat (1, 0) and span far give a cast point far voxels along +X.
        Vector2 across = new Vector2(feet.X, feet.Z) + flat * span;
        return SpotAt(world, generator, across.X, across.Y, (int)MathF.Floor(feet.Y) + 3, feet, classify);
    }

    static FishingSpot? SpotAt(IVoxelSource world, TerrainGenerator generator, float px, float pz, int fromY, Vector3 feet, bool classify)
    {
        int x = (int)MathF.Floor(px);
        int z = (int)MathF.Floor(pz);
        // Surfaces are searched down to the drop distance in voxels plus 6.
        int columnFloor = (int)WorldScale.ToVoxels(DropMetres) + 6;
        if (TopOf(world, x, z, fromY, columnFloor) is not int top
            || !IsOpenWater(world, x, z, top)
            || top < feet.Y - WorldScale.ToVoxels(DropMetres))
        {
            return null;
        }

        // Without classification, a placeholder beach and ocean spot with zero depth is returned.
        // In both cases Surface is replaced with the exact cast point rather than the column
        // centre.
        FishingSpot spot = classify
            ? Classify(world, generator, x, z, top)
            : new FishingSpot(default, top, FishWater.Beach, Biome.Ocean, 0, false);
        return spot with { Surface = new Vector3(px, top, pz) };
    }
}
