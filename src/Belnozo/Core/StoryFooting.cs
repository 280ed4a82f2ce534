using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Keeping footing: that a character's feet are somewhere a body can
/// plausibly stand while the story is moving it. Finds ground below or
/// around a body, clear spots to stand on, and watches whether a body is
/// stuck up a tree or has stopped covering ground.
/// </summary>
public static class StoryFooting
{
    /// <summary>Seconds a body must stand in a tree's wood before it counts as treed.</summary>
    public const float TreedSeconds = 0.5f;

    /// <summary>
    /// Seconds a body that is meant to be coming on may keep its feet in
    /// one spot before it counts as making no headway.
    /// </summary>
    public const float StillSeconds = 6f;

    /// <summary>Feet within this many metres of where they were anchored are "in one spot".</summary>
    public const float StillMetres = 1f;

    /// <summary>How far around a body's own feet to look for a clear spot when nothing nearer will do.</summary>
    public const float SettleMetres = 6f;

    /// <summary>How far around the ground below a body to look for a spot when taking it down.</summary>
    public const float DownMetres = 12f;

    /// <summary>The most a clear spot's ground may rise or fall from the point searched around.</summary>
    public const float SettleRiseMetres = 3f;

    public const float CloseInMetres = 1.5f;

    /// <summary>How many voxels below the feet the search for ground goes.</summary>
    const int DeepestTree = 96;

    static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>Ground a body stands ON: solid, and not part of a tree.</summary>
    static bool IsGround(BlockType block) =>
        block != BlockType.Air
        && block != BlockType.Water
        && Blocks.IsSolid(block)
        && !Blocks.IsTreePart(block);

    /// <summary>
    /// The top of the ground in one column near a height: climbs out when
    /// the point is inside ground, otherwise searches down for it.
    /// </summary>
    /// <param name="nearY">The height whose ground to find.</param>
    public static int? GroundTop(IVoxelSource world, int x, int z, float nearY)
    {
        // Starts three voxels above the given height, so a point sunk a little into the ground
        // still finds the top it sits under rather than ground deeper down.
        int top = (int)MathF.Floor(nearY) + 3;

        // Standing IN solid means the ground is above: climb until out
        // of it.
        if (IsGround(world.GetBlock(x, top, z)))
        {
            // Climbs at most 16 voxels; a taller run of ground returns the height where the climb
            // stopped, which may still be inside ground.
            for (int guard = 0; guard < 16 && IsGround(world.GetBlock(x, top, z)); top++, guard++)
            {
            }

            return top;
        }

        // Standing in the open means the ground is below.
        for (int guard = 0; guard < 28; guard++)
        {
            // The returned height is the first open voxel above ground, where the feet stand, not
            // the ground block itself.
            if (IsGround(world.GetBlock(x, top - 1, z)))
            {
                return top;
            }

            top--;
        }

        return null;
    }

    /// <summary>The first height going down from a point where ground lies underneath.</summary>
    /// <returns>The height the feet would stand at, or null when no ground lies within reach.</returns>
    public static int? GroundBelow(IVoxelSource world, int x, int z, float fromY)
    {
        int top = (int)MathF.Floor(fromY);
        // Water, air and tree wood are passed over, so a body over a lake or in a canopy finds the
        // solid floor beneath them, up to 96 voxels down.
        for (int y = top; y > top - DeepestTree; y--)
        {
            if (IsGround(world.GetBlock(x, y - 1, z)))
            {
                return y;
            }
        }

        return null;
    }

    /// <summary>
    /// Is there room to stand here: the body's own voxels are all clear,
    /// and what it stands on is ground or water.
    /// </summary>
    public static bool StandsClear(IVoxelSource world, Vector3 feet, float width, float height)
    {
        float half = width * 0.5f;
        int x0 = (int)MathF.Floor(feet.X - half), x1 = (int)MathF.Floor(feet.X + half);
        int z0 = (int)MathF.Floor(feet.Z - half), z1 = (int)MathF.Floor(feet.Z + half);
        // The 0.05 lift keeps a body resting exactly on a block top from counting the block under
        // it as part of its own space.
        int y0 = (int)MathF.Floor(feet.Y + 0.05f), y1 = (int)MathF.Floor(feet.Y + height);

        for (int y = y0; y <= y1; y++)
        {
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    if (Blocks.IsSolid(world.GetBlock(x, y, z)))
                    {
                        return false;
                    }
                }
            }
        }

        // Only the single column under the feet' centre is tested for support, while the body's
        // space is tested across its whole width.
        var under = world.GetBlock(
            (int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Y - 0.5f), (int)MathF.Floor(feet.Z));
        // Water counts as footing here, though it is never ground for the height searches.
        return under == BlockType.Water || IsGround(under);
    }

    /// <summary>
    /// The nearest clear spot on the ground around a point, searched in
    /// rings of growing radius out to the given distance.
    /// </summary>
    /// <param name="toward">
    /// Where the spot should face: among the clear spots in the nearest
    /// ring, the one pointing most toward this point wins.
    /// </param>
    /// <param name="wet">Spots to leave out, asked by their x and z.</param>
    public static Vector3? ClearSpotNear(
        IVoxelSource world,
        Vector3 near,
        float width,
        float height,
        float withinMetres,
        Vector3? toward = null,
        Func<float, float, bool>? wet = null)
    {
        float within = V(withinMetres);
        float stepUp = V(SettleRiseMetres);
        // Ring 0 tests the point itself; each later ring is one voxel farther out, so the first
        // ring with any clear spot wins over all farther ones.
        for (float ring = 0f; ring <= within; ring++)
        {
            // About one sample per voxel of circumference, never fewer than eight: a ring of
            // radius 3 gets 19 samples.
            int steps = ring < 0.5f ? 1 : Math.Max(8, (int)MathF.Ceiling(2f * MathF.PI * ring));
            Vector3? best = null;
            float bestLean = float.NegativeInfinity;
            for (int step = 0; step < steps; step++)
            {
                float angle = step * 2f * MathF.PI / steps;
                float x = near.X + MathF.Cos(angle) * ring;
                float z = near.Z + MathF.Sin(angle) * ring;
                int cx = (int)MathF.Floor(x), cz = (int)MathF.Floor(z);
                // Unloaded columns are skipped rather than read, so a spot is never chosen on
                // terrain that is not there yet.
                if (!world.IsLoaded(cx, (int)MathF.Floor(near.Y), cz))
                {
                    continue;
                }

                if (wet?.Invoke(x, z) == true)
                {
                    continue;
                }

                int? gy = GroundTop(world, cx, cz, near.Y);
                // Spots whose ground is more than the rise limit above or below the search point
                // are left out, so a body is not set on a cliff top or in a pit.
                if (gy == null || MathF.Abs(gy.Value - near.Y) > stepUp)
                {
                    continue;
                }

                var spot = new Vector3(x, gy.Value, z);
                if (!StandsClear(world, spot, width, height))
                {
                    continue;
                }

                // The lean: how far this spot points the way the body
                // means to go.
                float lean = toward is { } aim ? Lean(near, spot, aim) : 0f;
                // Only strictly better leans replace the best, so with no aim every lean is 0 and
                // the first clear spot in angle order wins.
                if (lean > bestLean)
                {
                    bestLean = lean;
                    best = spot;
                }
            }

            if (best != null)
            {
                return best;
            }
        }

        return null;
    }

    /// <summary>How well a spot leans toward a point: 1 dead ahead, down to -1 straight back.
    /// A spot or aim with no distance from the body counts as dead ahead.</summary>
    static float Lean(Vector3 from, Vector3 spot, Vector3 aim)
    {
        var toSpot = new Vector2(spot.X - from.X, spot.Z - from.Z);
        var toAim = new Vector2(aim.X - from.X, aim.Z - from.Z);
        if (toSpot.LengthSquared() < 1e-6f || toAim.LengthSquared() < 1e-6f)
        {
            return 1f;
        }

        return Vector2.Dot(Vector2.Normalize(toSpot), Vector2.Normalize(toAim));
    }

    /// <summary>
    /// A body is "up a tree" only if what its feet stand on is all tree
    /// wood, and there is no ground within a step below its feet.
    /// </summary>
    public static bool UpATree(IVoxelSource world, Vector3 feet, float width)
    {
        float half = width * 0.5f;
        // Reads the layer just under the feet; the 0.05 drop keeps a body resting on a block top
        // from reading its own layer.
        int y = (int)MathF.Floor(feet.Y - 0.05f);
        bool sawWood = false;
        for (int z = (int)MathF.Floor(feet.Z - half); z <= (int)MathF.Floor(feet.Z + half); z++)
        {
            for (int x = (int)MathF.Floor(feet.X - half); x <= (int)MathF.Floor(feet.X + half); x++)
            {
                var block = world.GetBlock(x, y, z);
                if (!Blocks.IsSolid(block))
                {
                    continue;
                }

                // Any solid block under the feet that is not tree wood means the body has some
                // real footing.
                if (!Blocks.IsTreePart(block))
                {
                    return false;
                }

                sawWood = true;
            }
        }

        if (!sawWood)
        {
            return false;
        }

        // Ground within a step below the feet means the body is only
        // standing beside a tree, not up it.
        int cx = (int)MathF.Floor(feet.X), cz = (int)MathF.Floor(feet.Z);
        // Looks as far down as a step plus one voxel; with a step height of 1 this checks two
        // voxels below the wood layer.
        int threshold = (int)MathF.Ceiling(Mob.StepHeight) + 1;
        for (int k = 1; k <= threshold; k++)
        {
            var block = world.GetBlock(cx, y - k, cz);
            if (IsGround(block))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Updates a body's footing watch for one tick and reports whether it
    /// has been treed too long or, while coming on, has kept its feet in
    /// one spot too long.
    /// </summary>
    public static FootTrouble Watch(FootWatch watch, IVoxelSource world, Mob mob, float dt, bool comingOn)
    {
        var feet = mob.Feet;
        // Treed time only grows on ticks where the body is on the ground over tree wood; any other
        // tick resets it to zero.
        watch.Treed = mob.OnGround && UpATree(world, feet, mob.Kind.Width) ? watch.Treed + dt : 0f;

        var moved = new Vector2(feet.X - watch.Anchor.X, feet.Z - watch.Anchor.Z);
        // While not coming on, the anchor follows the feet every tick, so the still time counts
        // only from when coming on began.
        if (!comingOn || moved.Length() > V(StillMetres))
        {
            watch.Anchor = feet;
            watch.Still = 0f;
        }
        else
        {
            watch.Still += dt;
        }

        // Being treed is reported before making no headway when both are due.
        if (watch.Treed >= TreedSeconds)
        {
            return FootTrouble.UpATree;
        }

        if (watch.Still >= StillSeconds)
        {
            return FootTrouble.NoHeadway;
        }

        return FootTrouble.None;
    }

    /// <summary>
    /// A clear spot on the ground below a body's feet. Spots the
    /// <paramref name="wet"/> test leaves out are only used when no other
    /// spot will do.
    /// </summary>
    public static Vector3? DownFrom(
        IVoxelSource world,
        Vector3 feet,
        float width,
        float height,
        Vector3? toward,
        Func<float, float, bool>? wet = null)
    {
        int? ground = GroundBelow(world, (int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Z), feet.Y);
        if (ground is not { } groundY)
        {
            return null;
        }

        var landed = feet;
        landed.Y = groundY;
        var spot = ClearSpotNear(world, landed, width, height, DownMetres, toward, wet);
        // The wet test is dropped only when it left no spot at all; without a wet test there is no
        // second search.
        if (spot == null && wet != null)
        {
            return ClearSpotNear(world, landed, width, height, DownMetres, toward, null);
        }

        return spot;
    }

    /// <summary>
    /// A clear spot at the given distance from the player on the body's
    /// side, facing the player; failing that, a spot around the body's own
    /// feet.
    /// </summary>
    public static Vector3? Nearer(
        IVoxelSource world,
        Vector3 feet,
        Vector3 player,
        float standMetres,
        float width,
        float height,
        Func<float, float, bool>? wet = null)
    {
        var away = new Vector3(feet.X - player.X, 0f, feet.Z - player.Z);
        // With the body right on the player, the direction away falls back to the x axis so the
        // stand point is still defined.
        away = away.LengthSquared() > 1e-6f ? Vector3.Normalize(away) : Vector3.UnitX;
        var stand = player + away * V(standMetres);

        // The first search around the stand point reaches only the rise limit, 3 metres; the
        // fallback around the body's own feet reaches 6.
        return ClearSpotNear(world, stand, width, height, SettleRiseMetres, player, wet)
            ?? ClearSpotNear(world, feet, width, height, SettleMetres, player, wet);
    }
}
