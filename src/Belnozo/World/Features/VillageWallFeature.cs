namespace Belnozo.World.Features;

/// <summary>
/// A curtain wall along drawn cells, three rows deep: a cobble plinth and footing, a stone body,
/// a cobble string course that is the deck of the walk, a crenellated parapet over the field and a
/// kerb over the village. Towers stand where <see cref="VillageWall.Standing"/> puts them, and each
/// gate is a gatehouse of <see cref="VillageWall.GatehouseLength"/> cells: an arch to ride through,
/// lit both sides, the walk carried over it and twin towers at its ends. A town's gates stand
/// open; a wall drawn outside a town hangs a door in each arch. A ruin is broken, breached and
/// mossed, its towers snapped and its gates open, the same ruin every time it is built. Cells over
/// river or lake water are left to the water.
/// </summary>
public sealed class VillageWallFeature : WorldFeature
{
    /// <summary>What stands on one column of the wall's footprint.</summary>
    private enum Part : byte { Middle, Inner, Outer, Stair, Tower, Gate }

    /// <summary>One column of the footprint: its part, the base its courses count from, the
    /// row across the wall (outward positive), and for a gate the cell's place along it (for a
    /// stair's step its top course, for a kerb opened at a stair's head 1).</summary>
    private readonly record struct Column(Part Part, int Base, int Row, int Along, int Crenel, ulong Roll);

    /// <summary>How far round the wall the feature's bounds reach; trees are banned on the wall's own
    /// columns only.</summary>
    private const int TreeReach = 7;

    /// <summary>Courses of the curtain: the plinth's top, the string course (the deck), the kerb's top and a merlon's top.</summary>
    private const int PlinthTop = 1, DeckCourse = 6, KerbTop = 8, MerlonTop = 10;

    /// <summary>The top course of a tower.</summary>
    private const int TowerTop = VillageWall.Height + VillageWall.TowerRise - 1;

    private readonly Func<int, int, int> _height;
    private readonly BuildStyle _style;
    private readonly bool _ruined;
    private readonly bool _gatesOpen;
    private readonly ITerrainSampler? _water;
    private readonly List<(int X, int Z)> _cells;
    private readonly Dictionary<(int X, int Z), Column> _columns = new();
    private readonly HashSet<(int X, int Z)> _cellSet;
    private readonly RectI _bounds;
    private readonly int _seed;

    /// <summary>A wall drawn round a centre, standing on the ground <paramref name="height"/> answers.</summary>
    /// <param name="ruined">The wall stands as a ruin.</param>
    /// <param name="water">Where river and lake water lies; null leaves no cell to the water.</param>
    /// <param name="gatesOpen">The gates stand open, as a town's do. Elsewhere each arch hangs a door.</param>
    public VillageWallFeature(int centreX, int centreZ, Func<int, int, int> height, BuildStyle style,
        IReadOnlyList<(int X, int Z)> cells, IReadOnlyList<(int X, int Z)> gates, bool ruined,
        ITerrainSampler? water = null, bool gatesOpen = false)
    {
        _height = height;
        _style = style;
        _ruined = ruined;
        _gatesOpen = gatesOpen;
        _water = water;
        _cells = cells.Distinct().ToList();
        _cellSet = new HashSet<(int X, int Z)>(_cells);
        _seed = centreX * 73856093 ^ centreZ * 19349663;
        Lay(centreX, centreZ, gates);

        int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
        foreach (var (x, z) in _cells.Concat(_columns.Keys))
        {
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
        }
        _bounds = minX > maxX ? new RectI(0, 0, -1, -1) : new RectI(minX, minZ, maxX, maxZ).Expanded(TreeReach);
    }

    /// <summary>A village's wall, on the village's own ground: its gates stand open.</summary>
    public VillageWallFeature(SettlementSite site, ITerrainSampler terrain, BuildStyle style,
        IReadOnlyList<(int X, int Z)> cells, IReadOnlyList<(int X, int Z)> gates, bool ruined)
        : this(site.X, site.Z, terrain.NaturalHeight, style, cells, gates, ruined, terrain, true)
    {
        Village = (site.X, site.Z);
    }

    public override string Name => _ruined ? "Ruined Wall" : "Wall";

    /// <summary>The wall stands as a ruin.</summary>
    public bool Ruined => _ruined;

    public override RectI Bounds => _bounds;

    /// <summary>The drawn cells, in world columns.</summary>
    public IReadOnlyList<(int X, int Z)> Cells => _cells;

    /// <summary>The columns the wall stands on.</summary>
    public int ColumnCount => _columns.Count;

    /// <summary>The footprint columns left to river or lake water.</summary>
    public int WetColumnCount { get; private set; }

    /// <summary>The pieces the wall is built of: its lengths of curtain, its towers and its gatehouses.</summary>
    public int PieceCount { get; private set; }

    /// <summary>Works out every column of the footprint, run by run.</summary>
    private void Lay(int centreX, int centreZ, IReadOnlyList<(int X, int Z)> gates)
    {
        var wet = new HashSet<(int X, int Z)>();
        foreach (List<(int X, int Z)> drawn in VillageWall.Runs(_cells))
        {
            List<(int X, int Z)> run = VillageWall.Orient(drawn, centreX, centreZ);
            var gatesHere = gates.Where(g => VillageWall.NearestOn(run, g) >= 0).ToList();
            var gateAt = gatesHere.Select(g => VillageWall.NearestOn(run, g)).ToList();
            var standing = VillageWall.Standing(run, gatesHere);
            var towers = standing
                .Select(t => VillageWall.NearestOn(run, t)).Where(i => i >= 0).ToHashSet();
            PieceCount += (run.Count + VillageWall.PieceLength - 1) / VillageWall.PieceLength + towers.Count + gateAt.Count;

            for (int i = 0; i < run.Count; i++)
            {
                var (x, z) = run[i];
                var (bx, bz) = VillageWall.Bearing(run, i);
                var (ox, oz) = VillageWall.Outward(bx, bz);
                int baseY = _height(x, z);
                // The parapet's merlons keep one period of four along the wall's own axis.
                int along = bx != 0 ? x : z;
                int crenel = ((along % 4) + 4) % 4 < 2 ? 0 : 1;
                bool tower = towers.Contains(i) || towers.Contains(i - 1) || towers.Contains(i + 1);
                for (int row = -1; row <= 1; row++)
                {
                    var at = (x + ox * row, z + oz * row);
                    if (Wet(at.Item1, at.Item2)) { wet.Add(at); continue; }
                    Part part = tower ? Part.Tower
                        : row > 0 ? Part.Outer : row < 0 ? Part.Inner : Part.Middle;
                    var column = new Column(part, baseY, row, 0, crenel, Roll(at.Item1, at.Item2));
                    if (!_columns.TryGetValue(at, out Column held) || held.Part < part)
                        _columns[at] = column;
                }
            }
            // Each tower stands square on its cell, TowerSpread to every side.
            foreach (var (tx, tz) in standing)
            {
                if (VillageWall.NearestOn(run, (tx, tz)) < 0) continue;
                int baseY = _height(tx, tz);
                for (int dz = -VillageWall.TowerSpread; dz <= VillageWall.TowerSpread; dz++)
                    for (int dx = -VillageWall.TowerSpread; dx <= VillageWall.TowerSpread; dx++)
                    {
                        var at = (tx + dx, tz + dz);
                        if (Wet(at.Item1, at.Item2)) { wet.Add(at); continue; }
                        if (!_columns.TryGetValue(at, out Column held) || held.Part < Part.Tower)
                            _columns[at] = new Column(Part.Tower, baseY, 0, 0, 0, Roll(at.Item1, at.Item2));
                    }
            }
            // Each gatehouse stands straight across its gate cell, GatehouseReach along the wall's
            // bearing there to either side (past the end of an open wall too) and GateReach across.
            foreach (int gate in gateAt.Distinct())
            {
                var (gx, gz) = run[gate];
                var (bx, bz) = VillageWall.Bearing(run, gate);
                var (ox, oz) = VillageWall.Outward(bx, bz);
                for (int a = -VillageWall.GatehouseReach; a <= VillageWall.GatehouseReach; a++)
                {
                    int cx = gx + bx * a, cz = gz + bz * a;
                    int baseY = _height(cx, cz);
                    for (int row = -VillageWall.GateReach; row <= VillageWall.GateReach; row++)
                    {
                        var at = (cx + ox * row, cz + oz * row);
                        if (Wet(at.Item1, at.Item2)) { wet.Add(at); continue; }
                        _columns[at] = new Column(Part.Gate, baseY, row, a, 0, Roll(at.Item1, at.Item2));
                    }
                }
            }
        }
        wet.ExceptWith(_columns.Keys);
        WetColumnCount = wet.Count;
        foreach (List<(int X, int Z)> drawn in VillageWall.Runs(_cells))
            LayStairs(VillageWall.Orient(drawn, centreX, centreZ), gates);
    }

    /// <summary>
    /// Beside each gatehouse a flight of <see cref="VillageWall.StairLength"/> steps climbs the
    /// village side of the wall, a course a step, from the ground by the gatehouse to the deck,
    /// and the kerb is opened two cells wide at its head.
    /// </summary>
    private void LayStairs(List<(int X, int Z)> run, IReadOnlyList<(int X, int Z)> gates)
    {
        var along = VillageWall.Segments(run);
        foreach (var g in gates)
        {
            int gate = VillageWall.NearestOn(run, g);
            if (gate < 0) continue;
            // The flight climbs the straight stretch that carries the gate: past the gatehouse where
            // it fits, else before it, and none where neither fits.
            var carried = along.FirstOrDefault(s => gate >= s.Start && gate < s.Start + s.Count);
            if (carried.DirX == 0 && carried.DirZ == 0) continue;
            int from = gate - carried.Start + VillageWall.GatehouseReach + 1;
            bool before = from + VillageWall.StairLength > carried.Count;
            if (before) from = gate - carried.Start - VillageWall.GatehouseReach - VillageWall.StairLength;
            if (from < 0 || from + VillageWall.StairLength > carried.Count) continue;
            int first = carried.Start + from;
            var (ox, oz) = VillageWall.Outward(carried.DirX, carried.DirZ);
            for (int step = 0; step < VillageWall.StairLength; step++)
            {
                int i = first + step;
                var (x, z) = run[i];
                int baseY = _height(x, z);
                // The step by the gatehouse is one course high; the last stands level with the deck.
                int fromGate = before ? VillageWall.StairLength - 1 - step : step;
                int top = DeckCourse - (VillageWall.StairLength - 1 - fromGate);
                for (int row = -4; row <= -2; row++)
                {
                    var at = (x + ox * row, z + oz * row);
                    if (Wet(at.Item1, at.Item2) || _columns.ContainsKey(at)) continue;
                    _columns[at] = new Column(Part.Stair, baseY, row, top, 0, Roll(at.Item1, at.Item2));
                }
                // The kerb opens over the last two steps, so the flight arrives on the walk.
                if (fromGate >= VillageWall.StairLength - 2 && _columns.TryGetValue((x - ox, z - oz), out Column kerb) && kerb.Part == Part.Inner)
                    _columns[(x - ox, z - oz)] = kerb with { Along = 1 };
            }
        }
    }

    private bool Wet(int x, int z) => _water != null && (_water.IsRiver(x, z) || _water.IsLake(x, z));

    /// <summary>A roll fixed per column, so a ruin is the same ruin every time.</summary>
    private ulong Roll(int x, int z)
    {
        ulong h = (uint)x * 0x9E3779B97F4A7C15ul ^ (uint)z * 0xC2B2AE3D27D4EB4Ful ^ (uint)_seed * 0x165667B19E3779F9ul;
        h = (h ^ h >> 30) * 0xBF58476D1CE4E5B9ul;
        h = (h ^ h >> 27) * 0x94D049BB133111EBul;
        return h ^ h >> 31;
    }

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_bounds.Contains(wx, wz))
            return false;
        if (_columns.TryGetValue((wx, wz), out Column column))
        {
            // The wall stands on its footing at its base; the ground under it is taken to the base.
            shape.Height = column.Base - 1;
            shape.Claimed = true;
            shape.TreesBanned = true;
            return true;
        }
        return false;
    }

    public override void Stamp(Chunk chunk)
    {
        if (chunk.OriginX > _bounds.MaxX || chunk.OriginX + Chunk.Size - 1 < _bounds.MinX
            || chunk.OriginZ > _bounds.MaxZ || chunk.OriginZ + Chunk.Size - 1 < _bounds.MinZ)
            return;
        for (int lz = 0; lz < Chunk.Size; lz++)
            for (int lx = 0; lx < Chunk.Size; lx++)
            {
                if (!_columns.TryGetValue((chunk.OriginX + lx, chunk.OriginZ + lz), out Column column))
                    continue;
                for (int rel = -VillageWall.Footing; rel <= TowerTop; rel++)
                {
                    if (BlockAt(column, rel) is { } block)
                        Put(chunk, lx, column.Base + rel, lz, block);
                }
            }
    }

    /// <summary>What stands at a course of a column, or null for nothing.</summary>
    private BlockType? BlockAt(Column column, int rel)
    {
        if (rel < 0) return BlockType.Cobble;
        int top = TopOf(column);
        if (rel > top) return null;
        BlockType? block = column.Part switch
        {
            Part.Gate => GateBlock(column, rel),
            Part.Stair => rel == top ? BlockType.Cobble : BlockType.Stone,
            Part.Tower => rel <= PlinthTop ? BlockType.Cobble : BlockType.Stone,
            _ => rel <= PlinthTop || rel == DeckCourse ? BlockType.Cobble
                : rel < DeckCourse ? BlockType.Stone
                : column.Part == Part.Middle ? null
                : BlockType.Stone,
        };
        // Moss creeps over a ruin's stone.
        if (_ruined && block == BlockType.Stone && (column.Roll >> (rel & 31) & 3) == 0)
            return BlockType.MossStone;
        return block;
    }

    /// <summary>The highest course a column stands to.</summary>
    private int TopOf(Column column)
    {
        int top = column.Part switch
        {
            Part.Tower => TowerTop,
            Part.Gate => Math.Abs(column.Along) >= VillageWall.GatehouseReach - 2 ? TowerTop
                : column.Row == 0 ? DeckCourse : KerbTop,
            Part.Middle => DeckCourse,
            Part.Stair => column.Along,
            // The kerb at the head of a stair is opened down to the deck.
            Part.Inner => column.Along != 0 ? DeckCourse : KerbTop,
            _ => column.Crenel == 0 ? MerlonTop : KerbTop,
        };
        if (!_ruined || column.Part == Part.Stair) return top;
        // A ruin's crowns are broken to uneven heights, a breach here and there cut down to the
        // plinth, and its towers snapped below the curtain's height.
        int broken = (int)(column.Roll % 5);
        if ((column.Roll >> 8) % 100 < 8) return PlinthTop + 1;
        if (column.Part is Part.Tower || column.Part == Part.Gate && top == TowerTop)
            return Math.Min(top, VillageWall.Height - 2 - broken);
        return Math.Max(DeckCourse - 1, top - broken);
    }

    private BlockType? GateBlock(Column column, int rel)
    {
        int along = Math.Abs(column.Along);
        int half = VillageWall.GateWidth / 2;
        if (along <= half)
        {
            if (rel < VillageWall.GateHeight)
            {
                // Outside a town the arch hangs a door in the wall's middle row; a ruin hangs none.
                return !_gatesOpen && !_ruined && column.Row == 0 && rel <= 1 ? BlockType.Door : null;
            }
            if (rel == VillageWall.GateHeight)
                return column.Row == VillageWall.GateReach - 1 ? _style.Frame : BlockType.Stone;
            if (rel == DeckCourse) return BlockType.Cobble;
            return column.Row == 0 ? null : BlockType.Stone;
        }
        // Lanterns light the arch from either side of its outer face.
        if (along == half + 1 && rel == VillageWall.GateHeight - 2 && column.Row == VillageWall.GateReach)
            return BlockType.Lantern;
        if (rel == DeckCourse && column.Row == 0) return BlockType.Cobble;
        if (rel > DeckCourse && column.Row == 0 && along < VillageWall.GatehouseReach - 2) return null;
        return BlockType.Stone;
    }

    private static void Put(Chunk chunk, int lx, int yWorld, int lz, BlockType block)
    {
        int ly = yWorld - chunk.OriginY;
        // Cells above or below this chunk are left to the chunk that holds them.
        if (ly < 0 || ly >= Chunk.Size) return;
        chunk.Raw[Chunk.Index(lx, ly, lz)] = block;
    }
}
