
namespace Belnozo.World.Features;

/// <summary>
/// A gabled house of one or more storeys, with a door on its +x face, cross
/// windows on every storey and an optional porch over the door.
/// </summary>
public sealed class HousePrefab : IPrefab
{
    private readonly int _width, _depth, _wallHeight;
    private readonly BuildStyle _style;
    private readonly bool _porch;
    private readonly int _storeys;

    private const int StairSteps = 5;

    public HousePrefab(int width, int depth, int wallHeight, BuildStyle style,
        bool porch, int storeys = 1)
    {
        _width = width; _depth = depth; _wallHeight = wallHeight;
        _style = style; _porch = porch; _storeys = storeys;
    }

    public string Name => _storeys <= 1 ? "House" : "Tall House";

    public int SizeX => _width;
    public int SizeZ => _depth;

    // Each storey's walls, plus one floor course between storeys.
    private int WallTop => _storeys * _wallHeight + (_storeys - 1);

    // Walls, the gable and room for the chimney.
    public int SizeY => WallTop + _depth / 2 + 3;

    public void Build(StructureWriter w)
    {
        int x1 = _width - 1, z1 = _depth - 1;
        int wallTop = WallTop;

        // Ground floor
        w.Box(0, x1, 0, 0, 0, z1, _style.Floor);

        // Walls
        w.WallRing(0, x1, 1, wallTop, 0, z1, _style.Wall);

        // Band along the base
        w.WallRing(0, x1, 1, 1, 0, z1, _style.Detail);

        // Corner pillars climb the whole height
        foreach (int cx in new[] { 0, x1 })
            foreach (int cz in new[] { 0, z1 })
                w.Box(cx, cx, 1, wallTop, cz, cz, _style.Frame);

        // A frame course at the top of each storey along both long sides.
        for (int storey = 1; storey <= _storeys; storey++)
        {
            // Storey n tops out at n * wallHeight plus the n - 1 floor courses below it; with
            // wallHeight 5, storey 2 ends at y = 11.
            int floorY = storey * _wallHeight + (storey - 1);
            for (int x = 0; x <= x1; x++)
            {
                w.Set(x, floorY, 0, _style.Frame);
                w.Set(x, floorY, z1, _style.Frame);
            }

            // An inner floor above every storey but the top one, where the roof
            // does its own ceiling.
            if (storey < _storeys)
                w.Box(1, x1 - 1, floorY + 1, floorY + 1, 1, z1 - 1, _style.Floor);
        }

        if (_storeys > 1)
        {
            // This is the y just above the second-highest storey's frame course, which is the
            // bottom of the top storey, and UpperFraming runs from here to WallTop.
            int topBase = (_storeys - 1) * _wallHeight + (_storeys - 2) + 1;
            UpperFraming(w, x1, z1, topBase, wallTop);
        }

        // Doorway
        Door(w, x1);

        // Windows, one band per storey
        for (int level = 0; level < _storeys; level++)
            Windows(w, x1, z1, level * (_wallHeight + 1), _wallHeight);

        // Lanterns at both ends of the front on long houses
        if (_depth >= 24)
        {
            // The lanterns are set at a fixed y = 4, so they are always on the ground storey.
            w.Set(x1, 4, 2, BlockType.Lantern);
            w.Set(x1, 4, z1 - 2, BlockType.Lantern);
        }

        // Stairs up inside, against the back wall, away from the door
        if (_storeys > 1)
            Stairs(w, x1, z1, _wallHeight);

        // Gable ridge runs along x, so the end walls are the triangles
        int roofBase = wallTop + 1;
        w.GableEnd(0, roofBase, 0, z1, _style.Wall);
        w.GableEnd(x1, roofBase, 0, z1, _style.Wall);
        // final is the top y of the roof, which the chimney has to pass.
        int final = w.GableRoof(0, x1, roofBase, 0, z1, _style.Roof,
            frame: _style.Frame, gableFrame: _style.Frame);

        // Chimney up through the roof
        if (w.Random.Chance(0.65f))
        {
            int cx = _depth / 3;
            // The chimney runs from the wall top to one block above the roof peak.
            w.Box(1, 2, wallTop, final + 1, cx, cx + 1, _style.Detail);
        }

        // The porch is built last so its posts and overhang are not overwritten by the walls or
        // the roof.
        if (_porch) Porch(w, x1, _depth);
    }

    private void Door(StructureWriter w, int x1)
    {
        // The door takes z = mz - 1 and mz, framed by posts at mz - 2 and mz + 1, and the porch
        // posts use the same z values.
        int mz = _depth / 2;

        // Double-leaf door on the ground floor: two wide, glazed above, a frame
        // around it and a lantern beside it.
        w.ClearBox(x1, x1, 1, 4, mz - 1, mz);
        w.Box(x1, x1, 1, 3, mz - 1, mz, BlockType.Door);
        w.Glaze(x1, x1, 4, 4, mz - 1, mz);
        w.Box(x1, x1, 1, 5, mz - 2, mz - 2, _style.Frame);
        w.Box(x1, x1, 1, 5, mz + 1, mz + 1, _style.Frame);
        w.Set(x1, 5, mz - 1, _style.Frame);
        w.Set(x1, 5, mz, _style.Frame);
        w.Set(x1, 4, mz + 2, BlockType.Lantern);
        // Doorstep stone out from the wall
        w.Box(x1 + 1, x1 + 1, 0, 0, mz - 1, mz, _style.Detail);
    }

    private void Stairs(StructureWriter w, int x1, int z1, int wallHeight)
    {
        // Steps run along z from z = 2 and stop short of the back wall; with fewer than three
        // steps no stair is built.
        int step0 = 2, z0 = Math.Min(StairSteps, z1 - step0 - 1);
        if (z0 < 3) return;
        int floorY = wallHeight + 1;
        for (int i = 0; i < z0; i++)
        {
            int z = step0 + i;
            // Step i is a column i + 1 high, so each step is one higher than the last.
            for (int y = 1; y <= i + 1; y++)
                w.Set(1, y, z, _style.Detail);
            // Open the upper floor above the steps for headroom.
            if (i > 0) w.Clear(1, floorY, z);
        }
    }

    /// <summary>
    /// Timber framing over the top storey: posts every four blocks round the walls
    /// and a rail halfway up.
    /// </summary>
    private void UpperFraming(StructureWriter w, int x1, int z1, int y0, int yTop)
    {
        int ys = y0 + (yTop - y0) / 2;
        for (int x = 0; x <= x1; x += 4)
        {
            w.Box(x, x, y0, yTop, 0, 0, _style.Frame);
            w.Box(x, x, y0, yTop, z1, z1, _style.Frame);
        }
        for (int z = 0; z <= z1; z += 4)
        {
            w.Box(0, 0, y0, yTop, z, z, _style.Frame);
            w.Box(x1, x1, y0, yTop, z, z, _style.Frame);
        }
        for (int x = 1; x < x1; x++)
        {
            w.Set(x, ys, 0, _style.Frame);
            w.Set(x, ys, z1, _style.Frame);
        }
        for (int z = 1; z < z1; z++)
        {
            w.Set(0, ys, z, _style.Frame);
            w.Set(x1, ys, z, _style.Frame);
        }
    }

    private void Windows(StructureWriter w, int x1, int z1, int storeyBase, int wallHeight)
    {
        // The window sits at least 2 up and ends about a block under the storey's top; with
        // wallHeight 5 it starts at base + 2.
        int wy = storeyBase + Math.Max(2, wallHeight - 4);
        for (int x = 2; x <= x1 - 3; x += 6)   // both long sides
        {
            WindowCross(w, x, wy, 0, true);
            WindowCross(w, x, wy, z1, true);
        }
        // And along the front, clear of the doorway on the ground floor
        int midZ = (z1 + 1) / 2, near = midZ - 3, far = midZ + 3;
        for (int z = 2; z <= z1 - 3; z += 6)
        {
            // The test skips any window whose span z..z + 2 overlaps the band of three cells
            // either side of the door's middle.
            if (storeyBase == 0 && z + 2 >= near && z <= far) continue;   // mind the doorway
            WindowCross(w, x1, wy, z, false);
        }
    }

    private void WindowCross(StructureWriter w, int a, int y, int fixedCoord, bool alongX)
    {
        for (int du = 0; du <= 2; du++)
            for (int v = 0; v <= 2; v++)
            {
                // Each window is a 3x3 block: the middle row and middle column are frame, and the
                // four corners are glass.
                bool rim = du == 1 || v == 1;   // the cross itself
                int au = a + du, av = y + v;
                if (alongX)
                {
                    if (rim) w.Set(au, av, fixedCoord, _style.Frame);
                    else w.Glaze(au, au, av, av, fixedCoord, fixedCoord);
                }
                else
                {
                    if (rim) w.Set(fixedCoord, av, au, _style.Frame);
                    else w.Glaze(fixedCoord, fixedCoord, av, av, au, au);
                }
            }
    }

    private void Porch(StructureWriter w, int x1, int depth)
    {
        int mz = depth / 2;
        // Overhang roof projecting out over the door, carried on posts
        for (int zl = mz - 2; zl <= mz + 1; zl++)
            w.Set(x1 + 1, 5, zl, _style.Roof);
        w.Box(x1 + 1, x1 + 1, 1, 4, mz - 2, mz - 2, _style.Frame);
        w.Box(x1 + 1, x1 + 1, 1, 4, mz + 1, mz + 1, _style.Frame);
    }
}

/// <summary>A brazier on a post, with an ember and a flame.</summary>
public sealed class BrazierPrefab : IPrefab
{
    private readonly BuildStyle _style;
    public BrazierPrefab(BuildStyle style) { _style = style; }

    public string Name => "Brazier";
    public int SizeX => 3;
    public int SizeY => 6;
    public int SizeZ => 3;

    public void Build(StructureWriter w)
    {
        w.Box(1, 1, 0, 2, 1, 1, _style.Frame);
        w.WallRing(0, 2, 3, 3, 0, 2, _style.Detail);
        w.Set(1, 3, 1, BlockType.Ember);
        w.Set(1, 4, 1, BlockType.Flame);
        w.Set(1, 5, 1, BlockType.Flame);
    }
}

/// <summary>Lamp post: timber pole, lantern under its own cap.</summary>
public sealed class LampPostPrefab : IPrefab
{
    private readonly BuildStyle _style;
    public LampPostPrefab(BuildStyle style) { _style = style; }

    public string Name => "Lamp Post";
    public int SizeX => 1;
    public int SizeY => 6;
    public int SizeZ => 1;

    public void Build(StructureWriter w)
    {
        w.Box(0, 0, 0, 3, 0, 0, _style.Frame);
        w.Set(0, 4, 0, BlockType.Lantern);
        w.Set(0, 5, 0, _style.Detail);
    }
}

/// <summary>Village well: stone kerb, still water, and a roof on two posts.</summary>
public sealed class WellPrefab : IPrefab
{
    private readonly BuildStyle _style;
    public WellPrefab(BuildStyle style) { _style = style; }

    public string Name => "Well";
    public int SizeX => 5;
    public int SizeY => 8;
    public int SizeZ => 5;

    public void Build(StructureWriter w)
    {
        w.WallRing(0, 4, 0, 1, 0, 4, _style.Detail);
        w.Box(1, 3, 0, 0, 1, 3, BlockType.Water);
        w.Box(0, 0, 2, 5, 2, 2, _style.Frame);
        w.Box(4, 4, 2, 5, 2, 2, _style.Frame);
        w.Box(0, 4, 6, 6, 1, 3, _style.Roof);
        w.Box(0, 4, 7, 7, 2, 2, _style.Roof);
    }
}

/// <summary>
/// A market stall: a floor, four corner posts, a plank back wall, a low counter
/// along the front and a striped awning. It is built <c>reach</c> deep along x
/// and <c>frontage</c> wide along z.
/// </summary>
public sealed class MarketStallPrefab : IPrefab
{
    private readonly BuildStyle _style;
    private readonly int _frontage, _reach;
    public MarketStallPrefab(BuildStyle style, int frontage = 7, int reach = 7)
    {
        _style = style; _frontage = frontage; _reach = reach;
    }

    public string Name => "Market Stall";
    public int SizeX => _reach;
    public int SizeY => 7;     // same on every size, and the awning fits above
    public int SizeZ => _frontage;

    public void Build(StructureWriter w)
    {
        int x1 = _reach - 1, z1 = _frontage - 1;

        w.Box(0, x1, 0, 0, 0, z1, _style.Floor);
        foreach (int px in new[] { 0, x1 })
            foreach (int pz in new[] { 0, z1 })
                w.Box(px, px, 1, 4, pz, pz, _style.Frame);
        // A middle post on the front of long stalls.
        if (_frontage >= 11) w.Box(x1, x1, 1, 4, z1 / 2, z1 / 2, _style.Frame);

        // Plank back wall
        w.Box(0, 0, 1, 4, 0, z1, _style.Wall);
        // Low counter along the front
        w.Box(x1, x1, 1, 2, 0, z1, _style.Detail);

        // Striped canvas awning
        for (int z = 0; z <= z1; z++)
        {
            BlockType t = z % 2 == 0 ? _style.Roof : _style.Detail;
            w.Box(0, x1, 5, 5, z, z, t);
        }
        // Fringe along the front edge
        w.Box(x1, x1, 6, 6, 0, z1, _style.Frame);
    }
}

/// <summary>A corner house.</summary>
/// <remarks>
/// An L-shaped house with a hip roof: a square of side <paramref name="size"/> with the
/// low corner cut away, leaving two wings <paramref name="wing"/> wide along the +x and
/// +z sides. Each inner face gets a door and windows.
/// </remarks>
public sealed class CornerHousePrefab : IPrefab
{
    private readonly int _size, _wing, _wallHeight;
    private readonly BuildStyle _style;
    public CornerHousePrefab(int size, int wing, int wallHeight, BuildStyle style)
    { _size = size; _wing = wing; _wallHeight = wallHeight; _style = style; }

    /// <summary>
    /// For example, wing 5 gives (6 / 2) + 1 = 4.
    /// </summary>
    private int RoofRise => (_wing + 1) / 2 + 1;

    public string Name => "Corner House";
    public int SizeX => _size;
    public int SizeZ => _size;
    public int SizeY => _wallHeight + RoofRise + 3;

    // The -x,-z corner is cut away; the wings run along the +x and +z sides.
    private bool InPlan(int lx, int lz) => lx >= _size - _wing || lz >= _size - _wing;

    public void Build(StructureWriter w)
    {
        int x1 = _size - 1;
        int cut = _size - _wing;       // low side of the concave faces
        int roofBase = _wallHeight + 1;

        for (int lx = 0; lx < _size; lx++)
            for (int lz = 0; lz < _size; lz++)
                if (InPlan(lx, lz)) w.Set(lx, 0, lz, _style.Floor);

        // Walls down every cell that sees space beyond it.
        for (int lx = 0; lx < _size; lx++)
            for (int lz = 0; lz < _size; lz++)
            {
                if (!InPlan(lx, lz)) continue;
                // A cell gets walls when it is on the square's edge or next to the cut-away
                // corner, so the L's inner faces are walled.
                bool edge = lx == 0 || lz == 0 || lx == x1 || lz == x1
                         || !InPlan(lx - 1, lz) || !InPlan(lx + 1, lz)
                         || !InPlan(lx, lz - 1) || !InPlan(lx, lz + 1);
                if (!edge) continue;
                for (int y = 1; y <= _wallHeight; y++)
                    w.Set(lx, y, lz, _style.Wall);
                w.Set(lx, _wallHeight, lz, _style.Frame);   // eaves band
                w.Set(lx, 1, lz, _style.Detail);            // plinth course
            }

        // Frame the outer and inner corners the walls turn.
        foreach ((int cx, int cz) in new[] { (0, x1), (x1, 0), (x1, x1), (cut, cut), (0, cut), (cut, 0) })
            w.Box(cx, cx, 1, _wallHeight, cz, cz, _style.Frame);

        // A door in each inner face, with a lantern beside it.
        int d = Math.Max(1, cut / 2 - 1);
        w.ClearBox(cut, cut, 1, 4, d, d + 1);
        w.Box(cut, cut, 1, 4, d, d + 1, BlockType.Door);
        w.ClearBox(d, d + 1, 1, 4, cut, cut);
        w.Box(d, d + 1, 1, 4, cut, cut, BlockType.Door);
        w.Set(cut, 5, d - 1, BlockType.Lantern);
        w.Set(d - 1, 5, cut, BlockType.Lantern);

        // Windows along both inner faces, clear of the doors.
        int wy = Math.Max(2, _wallHeight - 3);
        // Windows come in pairs every five cells along each inner face, skipping any pair that
        // overlaps the door's two cells.
        for (int a = 1; a + 1 <= cut - 2; a += 5)
        {
            if (a + 1 < d || a > d + 1) w.Glaze(cut, cut, wy, wy + 1, a, a + 1);
            if (a + 1 < d || a > d + 1) w.Glaze(a, a + 1, wy, wy + 1, cut, cut);
        }

        var plan = new bool[_size, _size];
        for (int lx = 0; lx < _size; lx++)
            for (int lz = 0; lz < _size; lz++)
                plan[lx, lz] = InPlan(lx, lz);
        // The rise grid is one cell larger on each side, so it is shifted by -1 when written; the
        // roof overhangs the walls by one block, and a negative rise means no roof.
        int[,] rise = HipRoof.Rises(plan, RoofRise);
        for (int gx = 0; gx < _size + 2; gx++)
            for (int gz = 0; gz < _size + 2; gz++)
            {
                int r = rise[gx, gz];
                if (r < 0) continue;
                w.Set(gx - 1, roofBase + r, gz - 1, _style.Roof);
            }

        // A lantern at the inner corner, under the roof.
        w.Set(cut, _wallHeight + 1, cut, BlockType.Lantern);
    }
}

/// <summary>A timber watchtower with slit windows and a crenellated top.</summary>
public sealed class WatchtowerPrefab : IPrefab
{
    private readonly BuildStyle _style;
    public WatchtowerPrefab(BuildStyle style) { _style = style; }

    public string Name => "Watchtower";
    public int SizeX => 7;
    public int SizeY => 26;
    public int SizeZ => 7;

    public void Build(StructureWriter w)
    {
        // 7x7 footprint, walls to y=19, open fighting ring up top
        w.Box(0, 6, 0, 0, 0, 6, _style.Floor);
        // The ring runs to y = 19, which leaves the frame slab at 20 and the crenellations at 21
        // and 22, all within SizeY 26.
        w.WallRing(0, 6, 1, 19, 0, 6, _style.Wall);
        foreach (int cx in new[] { 0, 6 })
            foreach (int cz in new[] { 0, 6 })
                w.Box(cx, cx, 1, 19, cz, cz, _style.Frame);

        // Slit windows on two sides
        for (int y = 6; y < 17; y += 5)
        {
            w.Box(6, 6, y, y + 1, 3, 3, BlockType.Window);
            w.Box(0, 0, y, y + 1, 3, 3, BlockType.Window);
        }

        // Door at ground level
        w.ClearBox(6, 6, 1, 4, 2, 3);

        // Crenellations on the wall head: merlons on every other cell so there
        // are real gaps to look through, over a frame slab that overhangs the walls.
        w.Box(-1, 7, 20, 20, -1, 7, _style.Frame);
        w.WallRing(-1, 7, 21, 22, -1, 7, _style.Detail);
        // Every other cell on the top row is cleared, from -1 to 7, which leaves merlons between
        // the gaps and at the corners.
        for (int i = -1; i <= 7; i += 2)
        {
            w.Clear(i, 22, -1); w.Clear(i, 22, 7);
            w.Clear(-1, 22, i); w.Clear(7, 22, i);
        }

        // Lantern at the top inside
        w.Set(3, 23, 3, BlockType.Lantern);
    }
}

/// <summary>
/// Compares a village's old features with a rebuilt set and records which
/// structures went, which came, which stayed at the same place but changed, and
/// the areas that have to be regenerated for it.
/// </summary>
public sealed class VillageSwap
{
    /// <summary>Margin around a structure's footprint that is marked for regeneration.</summary>
    public const int Reach = 16;

    /// <summary>Margin for roads.</summary>
    public const int StreetReach = 4;

    public int SiteX { get; }
    public int SiteZ { get; }
    public int CellX { get; }
    public int CellZ { get; }

    /// <summary>Footprints of the old structures that are not in the new layout.</summary>
    public IReadOnlyList<RectI> Gone { get; }

    /// <summary>Footprints of the new structures that were not in the old layout.</summary>
    public IReadOnlyList<RectI> Came { get; }

    /// <summary>
    /// Footprints of the structures that kept their name, origin and rotation but
    /// changed otherwise; both the old and, where it differs, the new footprint.
    /// </summary>
    public IReadOnlyList<RectI> MovedFootprints { get; }

    /// <summary>Every rect that has to be regenerated.</summary>
    public IReadOnlyList<RectI> Areas { get; }

    /// <summary>The union of <see cref="Areas"/>, or null when nothing changed.</summary>
    public RectI? Area { get; }

    /// <summary>
    /// The structures that kept their place but changed: name, origin, old and new
    /// ground height, and whether their seed changed.
    /// </summary>
    public IReadOnlyList<(string Name, int X, int Z, int FromSeat, int ToSeat, bool ImageryChanged)> Moved { get; }

    /// <summary>Whether this swap is a trial.</summary>
    public bool Trial { get; internal init; }

    /// <summary>True when there is any area to regenerate.</summary>
    public bool Changes => Areas.Count > 0;

    internal IReadOnlyList<WorldFeature> Old { get; }
    internal IReadOnlyList<WorldFeature> Fresh { get; }

    /// <summary>The features that stand once the swap is applied.</summary>
    public IReadOnlyList<WorldFeature> Standing => Fresh;

    internal VillageSwap(int siteX, int siteZ, int cellX, int cellZ,
                         IReadOnlyList<WorldFeature> old, IReadOnlyList<WorldFeature> fresh)
    {
        SiteX = siteX; SiteZ = siteZ;
        CellX = cellX; CellZ = cellZ;
        Old = old; Fresh = fresh;

        var gone = new List<RectI>();
        var came = new List<RectI>();
        var areas = new List<RectI>();

        // Features identical in every key field on both sides are unchanged and
        // drop out; what is left of the old set did not survive, and what is left
        // of the new set was built. Matched as a multiset, one for one.
        var pool = new Dictionary<string, List<WorldFeature>>(StringComparer.Ordinal);
        foreach (WorldFeature f in old)
        {
            if (!pool.TryGetValue(KeyOf(f), out List<WorldFeature>? b)) pool[KeyOf(f)] = b = new List<WorldFeature>();
            b.Add(f);
        }
        var built = new List<WorldFeature>();
        foreach (WorldFeature f in fresh)
        {
            if (pool.TryGetValue(KeyOf(f), out List<WorldFeature>? b) && b.Count > 0)
                b.RemoveAt(b.Count - 1);
            else
                built.Add(f);
        }

        // What is left in the pool is the old features with no identical new twin; despite the
        // name, these are the ones that did not survive unchanged.
        var survived = pool.Values.SelectMany(static v => v).ToList();
        // Only the first road found on each side is compared, so a layout is taken to hold at most
        // one changed road.
        VillageRoadFeature? oldRoad = survived.OfType<VillageRoadFeature>().FirstOrDefault();
        VillageRoadFeature? newRoad = built.OfType<VillageRoadFeature>().FirstOrDefault();
        if (oldRoad != null || newRoad != null)
        {
            // Every chunk within reach of a road cell that was added or removed.
            const int chunk = 32, roadHalf = 4;
            // Cells in either road but not both: cells shared by both roads trigger no
            // regeneration.
            var diff = new HashSet<(int, int)>(oldRoad?.Cells ?? Array.Empty<(int, int)>());
            diff.SymmetricExceptWith(newRoad?.Cells ?? Array.Empty<(int, int)>());
            var touched = new HashSet<(int, int)>();
            // Each changed cell is widened by roadHalf on both axes before it is mapped to chunks,
            // so a cell near a chunk border also marks the neighbour. For example, x = 30 spans
            // 26..34, which touches chunks 0 and 1.
            foreach ((int x, int z) in diff)
            {
                int x0 = x - roadHalf, x1 = x + roadHalf;
                int z0 = z - roadHalf, z1 = z + roadHalf;
                // FloorDiv rather than division keeps negative coordinates in the right chunk: -1
                // lands in chunk -1, not 0.
                int minX = VoxelWorld.FloorDiv(x0, chunk), maxX = VoxelWorld.FloorDiv(x1, chunk);
                int minZ = VoxelWorld.FloorDiv(z0, chunk), maxZ = VoxelWorld.FloorDiv(z1, chunk);
                for (int cz = minZ; cz <= maxZ; cz++)
                    for (int cx = minX; cx <= maxX; cx++)
                        touched.Add((cx, cz));
            }
            // The order is fixed, z then x, so Areas comes out the same on every run for the same
            // input.
            foreach ((int cx, int cz) in touched.OrderBy(static c => c.Item2).ThenBy(static c => c.Item1))
                areas.Add(new RectI(cx * chunk, cz * chunk,
                    cx * chunk + chunk - 1, cz * chunk + chunk - 1));
        }

        // A structure that left and came back with the same name, origin and
        // rotation changed in place rather than going and coming.
        var moved = new List<(string Name, int X, int Z, int FromSeat, int ToSeat, bool ImageryChanged)>();
        var movedFootprints = new List<RectI>();
        var consumed = new HashSet<WorldFeature>(ReferenceEqualityComparer.Instance);
        // Both sides are sorted by key, so when several candidates share name, origin and rotation
        // the pairing is deterministic.
        var leftNew = built.OfType<StructureFeature>().OrderBy(KeyOf, StringComparer.Ordinal).ToList();
        foreach (StructureFeature f in survived.OfType<StructureFeature>().OrderBy(KeyOf, StringComparer.Ordinal))
        {
            // Only the first free match at the same name, origin and rotation is taken; each new
            // structure is removed once paired, so it can pair only once.
            int at = leftNew.FindIndex(now => now.Name == f.Name && now.OriginX == f.OriginX
                && now.OriginZ == f.OriginZ && now.Rotation == f.Rotation);
            if (at < 0) continue;
            StructureFeature now2 = leftNew[at];
            moved.Add((f.Name, f.OriginX, f.OriginZ, f.GroundY, now2.GroundY, now2.Seed != f.Seed));
            movedFootprints.Add(f.Footprint);
            // The new footprint is added only when it differs, so an unchanged footprint appears
            // once rather than twice.
            if (now2.Footprint != f.Footprint) movedFootprints.Add(now2.Footprint);
            consumed.Add(f);
            consumed.Add(now2);
            leftNew.RemoveAt(at);
        }
        // Old structures that were paired in place are kept out of Gone but still add their
        // widened footprint to Areas, so the ground around them is regenerated too.
        foreach (WorldFeature f in survived.OrderBy(KeyOf, StringComparer.Ordinal))
        {
            // Roads are skipped here because their chunks were already added above.
            if (f is VillageRoadFeature) continue;
            if (f is StructureFeature firm)
            {
                if (!consumed.Contains(firm)) gone.Add(firm.Footprint);
                areas.Add(firm.Footprint.Expanded(Reach));
            }
            else areas.Add(f.Bounds);
        }
        foreach (WorldFeature f in built.OrderBy(KeyOf, StringComparer.Ordinal))
        {
            // Paired new structures are kept out of Came but still add their widened footprint to
            // Areas, so both the old and new ground are rebuilt.
            if (f is VillageRoadFeature) continue;
            if (f is StructureFeature now)
            {
                if (!consumed.Contains(now)) came.Add(now.Footprint);
                areas.Add(now.Footprint.Expanded(Reach));
            }
            else areas.Add(f.Bounds);
        }

        Gone = gone;
        Came = came;
        Areas = areas;
        Moved = moved;
        MovedFootprints = movedFootprints;
        // Area is the bounding box of every area and stays null when Areas is empty, which matches
        // Changes being false.
        RectI? area = null;
        foreach (RectI a in areas)
            area = area is null ? a : new RectI(
                Math.Min(area.Value.MinX, a.MinX), Math.Min(area.Value.MinZ, a.MinZ),
                Math.Max(area.Value.MaxX, a.MaxX), Math.Max(area.Value.MaxZ, a.MaxZ));
        Area = area;
    }

    private static string KeyOf(WorldFeature f)
    {
        // Keys decide what counts as unchanged: two features match only when every field in the
        // key is equal, so a field left out here would let a changed feature pass as untouched.
        RectI r = f.Bounds;
        // Ground height, apron and seed are part of the key, so a structure whose seat or seed
        // alone changed drops out of the unchanged set and reaches the in-place matching in the
        // constructor.
        if (f is StructureFeature s)
            return $"S|{s.Name}|{s.OriginX}|{s.OriginZ}|{s.Rotation}|{s.GroundY}|{s.WorldSizeX}x{s.WorldSizeZ}|{s.Apron}|{s.Seed}";
        if (f is VillageRoadFeature r1)
        {
            // A road's exact cell list, ordered, fingerprinted: bounds alone let a
            // road that changed shape within the same rect be mistaken for the road
            // that was already built.
            ulong h = 14695981039346656037UL;
            foreach ((int x, int z) c in r1.Cells.OrderBy(static c => c.Item2).ThenBy(static c => c.Item1))
            { h = (h ^ (uint)c.Item1) * 1099511628211UL; h = (h ^ (uint)c.Item2) * 1099511628211UL; }
            // The cell count rides along with the hash, so two roads of different length never
            // share a key even on a hash collision.
            return $"R|{r1.Cells.Count}|{h:x16}";
        }
        // Any other feature is keyed by its type name and bounds alone.
        return $"{f.GetType().Name}|{r.MinX},{r.MinZ},{r.MaxX},{r.MaxZ}";
    }
}
