using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core.Intro;

/// <summary>
/// The camp's walls for its fight, found from the site's fence: the fence's
/// outline, the wide gaps in it that make the gateway, and the ground it
/// closes round.
/// </summary>
public sealed class PaybackWalls
{
    public const int BelowVoxels = 8;
    public const int OverTheFenceVoxels = 24;
    public const float GateMinVoxels = 4f;
    public const float GateMaxVoxels = 40f;
    public const float GateClosesMetres = 3f;
    public const float GatewayClearMetres = 1.5f;
    public const int ClearSearchVoxels = 8;
    private const int Bins = 720;

    private readonly HashSet<long> _interior;
    private readonly HashSet<long> _line;

    /// <summary>The walls as the fight's own voxels.</summary>
    public StoryWalls Walls { get; }

    /// <summary>The gateway's cells, in world columns.</summary>
    public IReadOnlyList<(int X, int Z)> GateCells { get; }

    /// <summary>The middle of the fence, in world columns.</summary>
    public Vector2 Middle { get; }

    public int GroundY { get; }

    private PaybackWalls(StoryWalls walls, List<(int, int)> gate, Vector2 middle, int groundY, HashSet<long> interior, HashSet<long> line)
    {
        Walls = walls;
        GateCells = gate;
        Middle = middle;
        GroundY = groundY;
        _interior = interior;
        _line = line;
    }

    /// <summary>
    /// The high 32 bits hold x and the low 32 hold z as unsigned, so a negative z cannot spill into
    /// x; (1, -1) and (0, -1) give different keys.
    /// </summary>
    private static long Key(int x, int z) => (long)x << 32 | (uint)z;

    /// <summary>Whether the walls stand at this stage of the fight.</summary>
    public static bool Up(PaybackStage stage, bool captainAlive) => captainAlive && Payback.ArenaUp(stage);

    /// <summary>The camp site at exactly this spot, or null.</summary>
    public static PoiFeature? CampAt(FeaturePlanner planner, int x, int z)
    {
        List<WorldFeature> found = new();
        planner.Collect(new RectI(x - 4, z - 4, x + 4, z + 4), found);
        return found.OfType<PoiFeature>().FirstOrDefault(p =>
            p.SiteX == x && p.SiteZ == z && string.Equals(p.Blueprint.Id, "poi_blackstake_hold", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The walls of a camp site, or null when the site is no camp or its fence does not close.</summary>
    public static PaybackWalls? For(PoiFeature site)
    {
        if (!string.Equals(site.Blueprint.Id, "poi_blackstake_hold", StringComparison.OrdinalIgnoreCase)) return null;
        PoiBlueprint blueprint = site.Blueprint;
        IEnumerable<(int, int)> fence = blueprint.Blocks.Select(c => (c.X, c.Z)).Concat(blueprint.Walls.Select(c => (c.X, c.Z)));
        int top = blueprint.Blocks.Count == 0 ? 0 : blueprint.Blocks.Max(c => c.Y);
        // A camp with wall pieces is counted as at least 15 high even when its blocks are lower.
        if (blueprint.Walls.Count > 0) top = Math.Max(top, 15);
        foreach (PoiBuilding building in blueprint.Buildings)
        {
            StructureDefinition? structure = StructureLibrary.Find(building.Structure);
            if (structure != null) top = Math.Max(top, structure.SizeY);
        }
        return Build(fence, site.SiteX, site.SiteZ, site.GroundY, top);
    }

    /// <summary>
    /// Walls from fence cells relative to the site. Null when the fence is too
    /// small, has a gap too wide, has no gateway, or does not close round its middle.
    /// </summary>
    public static PaybackWalls? Build(IEnumerable<(int, int)> fence, int siteX, int siteZ, int groundY, int fenceTop)
    {
        List<(int X, int Z)> cells = fence.Distinct().ToList();
        if (cells.Count < 8) return null;
        double midX = cells.Average(c => c.X + 0.5);
        double midZ = cells.Average(c => c.Z + 0.5);

        // The outermost fence cell in each direction from the middle, round the circle.
        (int X, int Z, double Distance)?[] outline = new (int, int, double)?[Bins];
        foreach ((int x, int z) in cells)
        {
            double dx = x + 0.5 - midX;
            double dz = z + 0.5 - midZ;
            // Atan2 plus pi runs 0 to 2 pi, giving a bin from 0 to 719, half a degree each; the
            // Min keeps an angle of exactly pi from landing on bin 720.
            int bin = Math.Min(Bins - 1, (int)((Math.Atan2(dz, dx) + Math.PI) / (2 * Math.PI) * Bins));
            double distance = dx * dx + dz * dz;
            // Only a strictly farther cell replaces the one held, so on a tie the first cell seen
            // keeps the bin.
            if (outline[bin] is { } held && !(distance > held.Distance)) continue;
            outline[bin] = (x, z, distance);
        }
        List<(int X, int Z)> ring = outline.Where(c => c.HasValue).Select(c => (c!.Value.X, c!.Value.Z)).ToList();
        // Fewer than eight directions with fence is too thin an outline to tell gaps from fence.
        if (ring.Count < 8) return null;

        // Short steps round the outline are fence, long ones are gateway.
        HashSet<(int, int)> fenceLine = new();
        HashSet<(int, int)> gate = new();
        for (int i = 0; i < ring.Count; i++)
        {
            (int X, int Z) from = ring[i];
            (int X, int Z) to = ring[(i + 1) % ring.Count];
            double span = Math.Sqrt((double)(to.X - from.X) * (to.X - from.X) + (double)(to.Z - from.Z) * (to.Z - from.Z));
            // One gap wider than 40 voxels means the fence is too open to close, so there are no
            // walls at all.
            if (span > GateMaxVoxels) return null;
            // A step over 4 voxels is a gap: from (0,0) to (3,4) spans exactly 5 and is gateway,
            // while (0,0) to (3,3) spans about 4.24 and is also gateway; (0,0) to (2,2) at about
            // 2.83 is fence.
            HashSet<(int, int)> into = span > GateMinVoxels ? gate : fenceLine;
            foreach ((int x, int z) in Line(from.X, from.Z, to.X, to.Z)) into.Add((siteX + x, siteZ + z));
        }
        // A cell drawn by both a fence step and a gap step counts as fence, so the gateway never
        // eats into solid wall.
        gate.ExceptWith(fenceLine);
        if (gate.Count == 0) return null;

        List<(int, int)> line = fenceLine.Concat(gate).ToList();
        Vector2 middle = new(siteX + (float)midX, siteZ + (float)midZ);
        // The flood starts near the middle with the gateway counted as wall too, so the interior
        // is the ground the whole ring closes round.
        HashSet<long>? interior = Enclosed(line, (int)MathF.Floor(middle.X), (int)MathF.Floor(middle.Y));
        if (interior == null) return null;

        // The walls reach 8 voxels below the ground and 24 above the tallest part of the camp, so
        // nobody digs under or climbs over.
        StoryWalls walls = new(fenceLine, gate, groundY - BelowVoxels, groundY + 1 + fenceTop + OverTheFenceVoxels);
        // Sorted so the gateway cells come out in the same order every time for the same fence.
        List<(int, int)> gateCells = gate.OrderBy(c => c.Item1).ThenBy(c => c.Item2).ToList();
        HashSet<long> lineKeys = new(line.Select(c => Key(c.Item1, c.Item2)));
        return new PaybackWalls(walls, gateCells, middle, groundY, interior, lineKeys);
    }

    /// <summary>
    /// The columns the line closes round, flooded from the open cell nearest
    /// (x, z). Null when no open cell is near or the flood leaks out.
    /// </summary>
    internal static HashSet<long>? Enclosed(IReadOnlyCollection<(int, int)> all, int x, int z)
    {
        HashSet<long> fence = new(all.Select(c => Key(c.Item1, c.Item2)));
        // The box is two cells wider than the line on every side, so a flood that reaches its edge
        // has got past the fence.
        int minX = all.Min(c => c.Item1) - 2;
        int maxX = all.Max(c => c.Item1) + 2;
        int minZ = all.Min(c => c.Item2) - 2;
        int maxZ = all.Max(c => c.Item2) + 2;

        (int X, int Z)? start = null;
        // Searches square rings out to radius 4 for the first cell not on the line, since the
        // middle itself may sit on fence.
        for (int r = 0; r <= 4 && start == null; r++)
            for (int dz = -r; dz <= r && start == null; dz++)
                for (int dx = -r; dx <= r && start == null; dx++)
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == r && !fence.Contains(Key(x + dx, z + dz)))
                        start = (x + dx, z + dz);
        if (start is not { } first) return null;

        HashSet<long> inside = new() { Key(first.X, first.Z) };
        Queue<(int, int)> open = new();
        open.Enqueue(first);
        while (open.Count > 0)
        {
            (int cx, int cz) = open.Dequeue();
            // Reaching the edge of the box means the fence leaks.
            if (cx <= minX || cx >= maxX || cz <= minZ || cz >= maxZ) return null;
            foreach ((int nx, int nz) in new[] { (cx + 1, cz), (cx - 1, cz), (cx, cz + 1), (cx, cz - 1) })
            {
                long key = Key(nx, nz);
                if (!fence.Contains(key) && inside.Add(key)) open.Enqueue((nx, nz));
            }
        }
        return inside;
    }

    private static IEnumerable<(int, int)> Line(int x0, int z0, int x1, int z1)
    {
        int dx = Math.Abs(x1 - x0);
        int dz = Math.Abs(z1 - z0);
        int sx = x0 < x1 ? 1 : -1;
        int sz = z0 < z1 ? 1 : -1;
        int err = dx - dz;
        int x = x0;
        int z = z0;
        yield return (x, z);
        while (x != x1 || z != z1)
        {
            // Bresenham's error test: stepX when 2*err > -dz, stepZ when 2*err < dx; both true is
            // a diagonal.
            int twice = 2 * err;
            bool stepX = twice > -dz;
            bool stepZ = twice < dx;
            if (stepX & stepZ)
            {
                // A diagonal step goes through the side cell, so the line has no corner gaps.
                x += sx;
                yield return (x, z);
                z += sz;
                yield return (x, z);
                err += dx - dz;
            }
            else if (stepX)
            {
                err -= dz;
                x += sx;
                yield return (x, z);
            }
            else
            {
                err += dx;
                z += sz;
                yield return (x, z);
            }
        }
    }

    /// <summary>
    /// Floor, not a cast, so -0.5 falls in column -1 and not column 0.
    /// </summary>
    public bool Inside(float x, float z) => _interior.Contains(Key((int)MathF.Floor(x), (int)MathF.Floor(z)));

    public bool OnTheLine(float x, float z) => _line.Contains(Key((int)MathF.Floor(x), (int)MathF.Floor(z)));

    public int InteriorColumns => _interior.Count;

    /// <summary>How far a spot is from the nearest gateway cell's middle.</summary>
    public float FromTheGate(float x, float z)
    {
        float nearest = float.PositiveInfinity;
        foreach ((int gx, int gz) in GateCells)
            nearest = MathF.Min(nearest, MathF.Sqrt((gx + 0.5f - x) * (gx + 0.5f - x) + (gz + 0.5f - z) * (gz + 0.5f - z)));
        return nearest;
    }

    /// <summary>Whether the gate shuts: the captain is inside, well clear of it, and nobody else is in the gateway.</summary>
    public bool ShouldShut(float x, float z, IEnumerable<Vector2> others)
    {
        // A camp with no gateway never shuts; the captain must also be at least 3 metres from
        // every gateway cell.
        if (GateCells.Count == 0 || !Inside(x, z) || FromTheGate(x, z) < WorldScale.ToVoxels(GateClosesMetres)) return false;
        float room = WorldScale.ToVoxels(GatewayClearMetres);
        return others.All(o => FromTheGate(o.X, o.Y) >= room);
    }

    /// <summary>Which way a spot is out of bounds, if any. The ring's radius is in metres.</summary>
    public Stray StrayOf(float x, float z, bool gateShut, (float, float, float)? ring)
    {
        if (ring is { } bound)
        {
            (float rx, float rz, float radius) = bound;
            if (MathF.Sqrt((x - rx) * (x - rx) + (z - rz) * (z - rz)) > WorldScale.ToVoxels(radius)) return Stray.PastTheRing;
        }
        // A spot on the line itself is not a stray, so a body pressed against the wall is left
        // alone.
        if (gateShut && !Inside(x, z) && !OnTheLine(x, z)) return Stray.PastTheWall;
        return Stray.None;
    }

    /// <summary>
    /// True when the feet are out of bounds, with where to put them back: the
    /// last spot inside, else the fallback, else the camp's middle. Feet in
    /// bounds on the ground inside become the last spot inside.
    /// </summary>
    public bool PutBack(Vector3 feet, bool onGround, bool gateShut, (float, float, float)? ring,
        ref Vector3? lastInside, out Vector3 to, out Stray stray, Vector3? fallback = null)
    {
        stray = StrayOf(feet.X, feet.Z, gateShut, ring);
        if (stray == Stray.None)
        {
            to = feet;
            if (onGround && Inside(feet.X, feet.Z)) lastInside = feet;
            return false;
        }
        // Without a last spot inside or a fallback, the body goes to the middle of the fence just
        // above the ground.
        to = lastInside ?? fallback ?? new Vector3(Middle.X, GroundY + 1.05f, Middle.Y);
        return true;
    }

    /// <summary>
    /// The nearest spot inside the walls where a body this size stands free on
    /// solid ground, searched ring by ring; the feet as given when none is found.
    /// </summary>
    public Vector3 ClearSpotNear(IVoxelSource world, Vector3 feet, float width, float height)
    {
        bool Fits(Vector3 p)
        {
            if (!Inside(p.X, p.Z)) return false;
            float half = width * 0.5f;
            int x0 = (int)MathF.Floor(p.X - half);
            int x1 = (int)MathF.Floor(p.X + half);
            int z0 = (int)MathF.Floor(p.Z - half);
            int z1 = (int)MathF.Floor(p.Z + half);
            int y0 = (int)MathF.Floor(p.Y);
            int y1 = (int)MathF.Floor(p.Y + height);
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (Blocks.IsSolid(world.GetBlock(x, y, z))) return false;
            // A spot also needs solid ground just under the feet, so nobody is put back in mid
            // air.
            return Blocks.IsSolid(world.GetBlock((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y - 0.1f), (int)MathF.Floor(p.Z)));
        }

        if (Fits(feet)) return feet;
        for (int r = 1; r <= ClearSearchVoxels; r++)
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                {
                    // Only the ring's edge is tested, so nearer spots are always tried before
                    // farther ones.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != r) continue;
                    Vector3 spot = new(feet.X + dx, feet.Y, feet.Z + dz);
                    if (Fits(spot)) return spot;
                }
        // When no spot within 8 voxels fits, the feet come back as given.
        return feet;
    }
}
