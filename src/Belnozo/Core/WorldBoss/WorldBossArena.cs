using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core.WorldBoss;

/// <summary>
/// Where a world-boss fight is fought: a round deck of grass on a lens of stone, hung in the air with
/// the boss's side ahead along <see cref="Toward"/> and the captain's behind. Found beside one of
/// the world's hanging islands where there is one near (<see cref="Isle"/>), else over the ground;
/// either way clear of the ground round it, over it and along the path the boss advances by.
/// </summary>
/// <param name="Middle">The deck's middle, at the height a body stands on it.</param>
/// <param name="DeckTop">The height of the deck's top blocks.</param>
/// <param name="Radius">The deck's radius in voxels.</param>
/// <param name="Toward">The flat heading from the captain's half to the boss's.</param>
/// <param name="Isle">The island the arena was raised beside (its deck one under Y), or null over the ground.</param>
public sealed record WorldBossArena(Vector3 Middle, int DeckTop, int Radius, Vector3 Toward, Vector3? Isle)
{
    /// <summary>How far round a point a hanging island is looked for, in voxels.</summary>
    private const int IsleSearch = 384;

    /// <summary>The air between an island's edge and the deck's rim, in voxels.</summary>
    private const int IsleGap = 12;

    /// <summary>How far the ground keeps under the lens, in voxels.</summary>
    private const int GroundClearance = 8;

    /// <summary>The highest a deck is raised.</summary>
    private const int HighestDeck = 470;

    /// <summary>The height a body stands at on the deck.</summary>
    public float Floor => DeckTop + 1;

    /// <summary>How deep the stone lens runs under the deck's top at its middle.</summary>
    public int LensDepth => LensDepthFor(Radius);

    /// <summary>Across the deck: <see cref="Toward"/> turned a quarter turn on the ground.</summary>
    public Vector3 Across => new(-Toward.Z, 0f, Toward.X);

    /// <summary>Where the captain is stood: the middle of the deck's near half.</summary>
    public Vector3 PlayerStart => OnDeck(-Radius * 0.5f, 0f);

    /// <summary>Where the thrown gunship comes down: on the near half, off to one side of the captain.</summary>
    public Vector3 CrashPoint => OnDeck(-Radius * 0.3f, Radius * 0.35f);

    /// <summary>The facing (a vehicle's, cos and sin on X and Z) of a gunship flying at the boss.</summary>
    public float PlaneFacing => MathF.Atan2(Toward.Z, Toward.X);

    /// <summary>
    /// A seed that is a function of the place alone, so every process raising this arena lays the
    /// same blocks.
    /// </summary>
    public int StableSeed
    {
        get
        {
            uint h = 2166136261u;
            foreach (int part in new[] { (int)MathF.Floor(Middle.X), (int)MathF.Floor(Middle.Z), DeckTop, Radius })
                h = (h ^ (uint)part) * 16777619u;
            return (int)(h & 0x7FFFFFFF);
        }
    }

    /// <summary>A point on the deck's top, <paramref name="along"/> toward the boss and
    /// <paramref name="across"/> to the side of the middle.</summary>
    public Vector3 OnDeck(float along, float across)
    {
        var at = Middle + Toward * along + Across * across;
        at.Y = Floor;
        return at;
    }

    /// <summary>The deck's radius in metres for a boss of <paramref name="bossMetres"/>: half its size,
    /// never under 24 m.</summary>
    public static float RadiusMetresFor(float bossMetres) => MathF.Max(24f, bossMetres * 0.5f);

    /// <summary>How deep the lens under a deck of <paramref name="radius"/> voxels runs: a fat lens,
    /// more than half the radius.</summary>
    public static int LensDepthFor(int radius) => Math.Max(12, radius * 3 / 5);

    /// <summary>
    /// The arena over a known point: its middle over <paramref name="centre"/>, its deck's top at
    /// <paramref name="surfaceY"/>, facing <paramref name="toward"/> (+X when none is given).
    /// </summary>
    public static WorldBossArena For(float bossMetres, Vector3 centre, int surfaceY, Vector3? toward = null)
    {
        var flat = toward is { } t ? new Vector3(t.X, 0f, t.Z) : Vector3.UnitX;
        flat = flat.LengthSquared() > 1e-8f ? Vector3.Normalize(flat) : Vector3.UnitX;
        int radius = (int)MathF.Round(WorldScale.ToVoxels(RadiusMetresFor(bossMetres)));
        return new WorldBossArena(new Vector3(centre.X, surfaceY + 1, centre.Z), surfaceY, radius, flat, null);
    }

    /// <summary>
    /// The arena a fight begun at <paramref name="point"/> gets. Beside the nearest hanging island,
    /// level with its deck, on the first side whose deck and path are clear; else over the point,
    /// raised clear of the ground under the deck and along the path, and facing the clearest way.
    /// <paramref name="legTop"/> is how far the boss rises over the deck, in metres: no island's
    /// underside may hang lower than that over its path.
    /// </summary>
    public static WorldBossArena Find(TerrainGenerator generator, Vector3 point, float bossMetres, float legTop)
    {
        int radius = (int)MathF.Round(WorldScale.ToVoxels(RadiusMetresFor(bossMetres)));
        int lens = LensDepthFor(radius);
        float big = bossMetres / 38f;
        float rise = WorldScale.ToVoxels(MathF.Max(0f, legTop));
        // The Farlands' BossNoProbe fault is the old search, by eye: the first side of an island
        // is taken unjudged, and over the ground the deck is set by the column under its middle.
        bool probe = (generator.FarlandsFault & Belnozo.World.Farlands.FarFault.BossNoProbe) == 0;

        if (NearestIsle(generator, point) is { } isle)
        {
            int deck = generator.ShapedColumn(isle.X, isle.Z).Height;
            var from = new Vector3(isle.X + 0.5f, 0f, isle.Z + 0.5f);
            // The first heading tried is away from where the fight was begun, then round the compass.
            var away = new Vector3(from.X - point.X, 0f, from.Z - point.Z);
            float first = away.LengthSquared() > 1e-4f ? MathF.Atan2(away.Z, away.X) : 0f;
            for (int turn = 0; turn < 8; turn++)
            {
                float angle = first + turn * MathF.PI / 4f;
                var heading = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
                float edge = EdgeOf(generator, from, heading);
                var middle = from + heading * (edge + IsleGap + radius);
                middle.Y = deck + 1;
                var arena = new WorldBossArena(middle, deck, radius, heading, new Vector3(isle.X + 0.5f, deck + 1, isle.Z + 0.5f));
                if (!probe || Clear(generator, arena, lens, rise, big)) return arena;
            }
        }

        // Over the ground: the heading with the lowest ground along its path, the deck over all of it.
        var centre = new Vector3(point.X, 0f, point.Z);
        if (!probe)
        {
            int byEye = Math.Min(HighestDeck, generator.ShapedColumn((int)MathF.Floor(centre.X), (int)MathF.Floor(centre.Z)).Height + lens + GroundClearance);
            return new WorldBossArena(new Vector3(centre.X, byEye + 1, centre.Z), byEye, radius, Vector3.UnitX, null);
        }
        Vector3 best = Vector3.UnitX;
        int bestHigh = int.MaxValue;
        for (int turn = 0; turn < 8; turn++)
        {
            float angle = turn * MathF.PI / 4f;
            var heading = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            int high = HighestOnPath(generator, centre, heading, big);
            if (high < bestHigh) (best, bestHigh) = (heading, high);
        }
        int ground = Math.Max(bestHigh, HighestUnder(generator, centre, radius));
        int top = Math.Min(HighestDeck, ground + lens + GroundClearance);
        return new WorldBossArena(new Vector3(centre.X, top + 1, centre.Z), top, radius, best, null);
    }

    /// <summary>
    /// The arena's blocks: the deck's grass, the dirt under it and the stone lens under that,
    /// thinning to the rim, whose last ring is a bevel one block down; and a pillar of stone on each
    /// flank, off the deck, so neither stands between the captain's half and the boss. A seed
    /// veins the stone with granite and roughens the lens's underside; with none the stone is plain.
    /// </summary>
    public IEnumerable<(int X, int Y, int Z, BlockType Type)> Blocks(int? seed = null)
    {
        int cx = (int)MathF.Floor(Middle.X), cz = (int)MathF.Floor(Middle.Z);
        int lens = LensDepth;
        for (int dx = -Radius; dx <= Radius; dx++)
        {
            for (int dz = -Radius; dz <= Radius; dz++)
            {
                float r = MathF.Sqrt(dx * dx + dz * dz);
                if (r > Radius) continue;
                int x = cx + dx, z = cz + dz;
                bool rim = r > Radius - 1;
                int top = rim ? DeckTop - 1 : DeckTop;
                // The lens is deepest at the middle and thins to two blocks at the rim; a seed takes
                // up to two blocks off its underside.
                int depth = Math.Max(2, (int)(lens * MathF.Sqrt(1f - (r / Radius) * (r / Radius))));
                if (seed is { } s) depth = Math.Max(2, depth - (int)(Hash(s, x, z) % 3));
                int bottom = DeckTop - depth + 1;
                for (int y = top; y >= bottom; y--)
                {
                    BlockType block = y == top ? BlockType.GrassPlains
                        : y >= top - 2 ? BlockType.Dirt
                        : seed is { } g && Hash(g, x + y, z) % 5 == 0 ? BlockType.Granite : BlockType.Stone;
                    yield return (x, y, z, block);
                }
            }
        }

        // A pillar on each flank, just past the rim.
        int height = (int)MathF.Round(WorldScale.ToVoxels(6f));
        foreach (float side in new[] { -1f, 1f })
        {
            var foot = Middle + Across * side * (Radius + 4f);
            int px = (int)MathF.Floor(foot.X), pz = (int)MathF.Floor(foot.Z);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    for (int y = DeckTop - lens / 2; y <= DeckTop + height; y++)
                        yield return (px + dx, y, pz + dz, BlockType.Stone);
        }
    }

    private static uint Hash(int seed, int a, int b)
    {
        uint h = (uint)seed * 0x9E3779B1u;
        h ^= (uint)a * 0x85EBCA6Bu;
        h = (h ^ (h >> 13)) * 0xC2B2AE35u;
        h ^= (uint)b * 0x27D4EB2Fu;
        return h ^ (h >> 16);
    }

    /// <summary>The hanging island column nearest <paramref name="point"/> inside the search, or null.</summary>
    private static (int X, int Z)? NearestIsle(TerrainGenerator generator, Vector3 point)
    {
        int px = (int)MathF.Floor(point.X), pz = (int)MathF.Floor(point.Z);
        (int X, int Z)? found = null;
        long nearest = long.MaxValue;
        for (int dx = -IsleSearch; dx <= IsleSearch; dx += 16)
        {
            for (int dz = -IsleSearch; dz <= IsleSearch; dz += 16)
            {
                long d = (long)dx * dx + (long)dz * dz;
                if (d >= nearest) continue;
                var column = generator.ShapedColumn(px + dx, pz + dz);
                if (column.Floor > 0 && column.Height > column.Floor) (found, nearest) = ((px + dx, pz + dz), d);
            }
        }
        return found;
    }

    /// <summary>How far from <paramref name="from"/> along <paramref name="heading"/> the island's deck runs.</summary>
    private static float EdgeOf(TerrainGenerator generator, Vector3 from, Vector3 heading)
    {
        float edge = 0f;
        for (float s = 4f; s <= IsleSearch; s += 4f)
        {
            var p = from + heading * s;
            if (generator.ShapedColumn((int)MathF.Floor(p.X), (int)MathF.Floor(p.Z)).Floor <= 0) break;
            edge = s;
        }
        return edge;
    }

    /// <summary>
    /// Whether nothing of the world stands in the arena or the boss's path: no ground up to the
    /// lens's underside, and no island hanging lower than the boss rises.
    /// </summary>
    private static bool Clear(TerrainGenerator generator, WorldBossArena arena, int lens, float rise, float big)
    {
        int under = arena.DeckTop - lens - GroundClearance;
        bool Free(Vector3 p)
        {
            var column = generator.ShapedColumn((int)MathF.Floor(p.X), (int)MathF.Floor(p.Z));
            if (column.Floor > 0) return column.Floor > arena.DeckTop + rise;
            return column.Height < under;
        }
        for (int dx = -arena.Radius; dx <= arena.Radius; dx += 8)
            for (int dz = -arena.Radius; dz <= arena.Radius; dz += 8)
                if (dx * dx + dz * dz <= arena.Radius * arena.Radius && !Free(arena.Middle + new Vector3(dx, 0f, dz)))
                    return false;
        foreach (var p in Path(arena.Middle, arena.Toward, big))
            if (!Free(p)) return false;
        return true;
    }

    /// <summary>The highest ground under a deck of <paramref name="radius"/> round <paramref name="centre"/>.</summary>
    private static int HighestUnder(TerrainGenerator generator, Vector3 centre, int radius)
    {
        int high = 0;
        for (int dx = -radius; dx <= radius; dx += 8)
            for (int dz = -radius; dz <= radius; dz += 8)
                if (dx * dx + dz * dz <= radius * radius)
                    high = Math.Max(high, generator.ShapedColumn((int)MathF.Floor(centre.X) + dx, (int)MathF.Floor(centre.Z) + dz).Height);
        return high;
    }

    /// <summary>The highest ground along the path the boss advances by.</summary>
    private static int HighestOnPath(TerrainGenerator generator, Vector3 centre, Vector3 heading, float big)
    {
        int high = 0;
        foreach (var p in Path(centre, heading, big))
            high = Math.Max(high, generator.ShapedColumn((int)MathF.Floor(p.X), (int)MathF.Floor(p.Z)).Height);
        return high;
    }

    /// <summary>The points the boss's path is judged at: 105 m ahead of the middle and 25 m to each
    /// side, both scaled by the boss's size, every 16 voxels.</summary>
    private static IEnumerable<Vector3> Path(Vector3 middle, Vector3 heading, float big)
    {
        var across = new Vector3(-heading.Z, 0f, heading.X);
        float eager = WorldScale.ToVoxels(105f * big);
        float reach = WorldScale.ToVoxels(25f * big);
        for (float s = 0; s <= eager; s += 16)
            for (float t = -reach; t <= reach; t += 16)
                yield return middle + heading * s + across * t;
    }
}
