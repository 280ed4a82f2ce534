/*
 * Decides whether a waterside blueprint appears beside a bridge and, if so, where it stands. Roll
 * makes the yes-or-no and which-blueprint choice from a key built from the crossing's ends; Find
 * then searches both ends of the span. For each of the four turns, a Model is built once and
 * cached; it holds the blueprint's ground cells, yard, loose pieces and dock start. Find slides
 * that model along the shore, Fit levels it and checks the ground through a caching Land view, and
 * LayDock with DockStands tests a pier out to the water. The lowest-cost stand that does not
 * overlap claimed space wins, and only then is a footpath toward the road traced for it.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.Items;

namespace Belnozo.World.Features;

public static class BridgeSide
{
    public const int TipDepth = 2;
    public const int OpenBeyond = 3;
    public const int Lift = 2;
    public const int MostCut = 3;
    public const int MostBank = 14;
    public const int MostDrop = 10;
    public const int MostDockCut = 3;
    public const int WetLead = 2;
    public const int MostLead = 5;
    public const float RoadClear = 7f;
    public const float DeckClear = 4f;
    public const int MostLateral = 40;
    public const int LeastLateral = 6;
    public const int KeepClear = 6;
    /// <summary>
    /// How many columns out from the door the yard reaches; the yard is nine wide, four either side
    /// of the door line.
    /// </summary>
    private const int YardDepth = 10;

    /// <summary>
    /// Per-blueprint cache of the four turned models, filled for all turns on first use; an entry
    /// lives only as long as its blueprint key does.
    /// </summary>
    private static readonly ConditionalWeakTable<PoiBlueprint, Model[]?> Models = new();
    /// <summary>
    /// How many steps either side of a start column Shore scans for the dry-to-wet edge.
    /// </summary>
    private const int ShoreSearch = 28;

    /// <summary>
    /// How far behind the bridge end, away from the crossing, the footpath aims.
    /// </summary>
    private const float PathInland = 14f;
    /// <summary>
    /// Distance from a road at which the footpath stops.
    /// </summary>
    private const float Carriageway = 3.5f;

    public static PoiBlueprint? Roll(PoiDatabase pois, IEnumerable<PoiBlueprint> places, BridgeFeature bridge)
    {
        var eligible = places.Where(p => pois.ChanceOf(p) > 0).ToList();
        if (eligible.Count == 0) return null;
        // The chances are summed and capped at 100, so the roll passes only when its value mod 100
        // is below that sum; chances 20 and 30 give a 50 in 100 chance of any place at all.
        var out_of = Math.Min(100, eligible.Sum(pois.ChanceOf));
        var roll = Key(bridge);
        if ((int)(roll % 100) >= out_of) return null;
        // The same key, salted, then picks among the eligible blueprints weighted by their
        // chances.
        return StableChoice.Pick(eligible, p => p.Id, p => pois.ChanceOf(p), roll ^ 0x5157A7E5u);
    }

    /// <summary>
    /// A hash of the crossing's two ends, the same whichever end the span lists first.
    /// </summary>
    public static ulong Key(BridgeFeature bridge)
    {
        var (a, b) = bridge.Span;
        var fax = (int)MathF.Round(a.X);
        var faz = (int)MathF.Round(a.Y);
        var fbx = (int)MathF.Round(b.X);
        var fbz = (int)MathF.Round(b.Y);
        // Orders the rounded ends by X then Z, so swapping the span's ends gives the same key.
        if (fbx < fax || (fbx == fax && fbz < faz))
        {
            (fax, fbx) = (fbx, fax);
            (faz, fbz) = (fbz, faz);
        }

        // The ends are mixed crosswise before hashing, so the key depends on both ends.
        return StableChoice.SiteKey(fax ^ (fbz * 7919), faz ^ (fbx * 104729), 0xB41D6Eu);
    }

    /// <summary>
    /// Maps a turn to the unit direction its water side faces; only the low two bits count, so 4
    /// acts as 0 and -1 as 3.
    /// </summary>
    public static (int X, int Z) Facing(int turn) => (turn & 3) switch
    {
        0 => (1, 0),
        1 => (0, 1),
        2 => (-1, 0),
        _ => (0, -1),
    };

    /// <summary>
    /// Every turn reads from the same four-slot array; a slot is null when that turning has no
    /// ground cells.
    /// </summary>
    private static Model? ModelFor(PoiBlueprint blueprint, int turn) =>
        Models.GetValue(blueprint, _ => [Read(blueprint, 0), Read(blueprint, 1), Read(blueprint, 2), Read(blueprint, 3)])![turn & 3];

    /// <summary>
    /// Builds the shape of the blueprint at one turn, relative to its origin; water is the facing
    /// direction, and side is perpendicular to it and measures cells across the front.
    /// </summary>
    private static Model? Read(PoiBlueprint blueprint, int turn)
    {
        var placed = blueprint.Turned(turn);
        var water = Facing(turn);
        var side = (X: -water.Z, Z: water.X);

        var style = BuildStyle.ForBiome(Biome.Plains);
        var house = new HashSet<(int X, int Z)>();
        var ground = new HashSet<(int X, int Z)>();
        (int X, int Z, int DX, int DZ)? door = null;
        foreach (var set in placed.Buildings)
        {
            var layout = StructureLibrary.Find(set.Structure);
            if (layout is null) continue;
            var (x, z, sx, sz) = StructureFeature.Anchor(set.X, set.Z, layout.SizeX, layout.SizeZ, set.Rotation);

            // Grounds keep six columns of margin around each building, so Fit can refuse stands
            // whose surroundings touch road ground.
            var footprint = RectI.FromSize(x, z, sx, sz).Expanded(6);
            for (var gz = footprint.MinZ; gz <= footprint.MaxZ; gz++)
            for (var gx = footprint.MinX; gx <= footprint.MaxX; gx++)
                ground.Add((gx, gz));

            foreach (var ((cx, cy, cz), block) in StructureCells.Of(layout).Blocks)
            {
                // Only the bottom layer marks the footprint, and CLIP and GLOW cells are left out
                // of it.
                if (cy != 0 || block is "CLIP" or "GLOW") continue;
                house.Add(StructureFeature.Cell(x, z, layout.SizeX, layout.SizeZ, set.Rotation, cx, cz));
            }

            // The first building whose prefab has a door supplies the door that the yard and
            // footpath start from.
            if (door is null)
            {
                var prefab = StructureLibrary.Prefab(set.Structure, style);
                if (prefab is not null)
                {
                    var world = StructureFeature.DoorWorld(prefab, x, z, set.Rotation);
                    if (world is { } found)
                        door = (found.Item1, found.Item2, found.Item3, found.Item4);
                }
            }
        }

        // A blueprint with no ground-level cells yields no model, and Find skips that turn.
        if (house.Count == 0) return null;

        // The dock starts one column past the frontmost house cells, centred across them. Example:
        // water (1,0) gives side (0,1); front cells at X=5 with Z 2, 3 and 4 give centre 3 and
        // dock start (6,3).
        var front = house.Max(c => Along(c, water));
        var ends = house.Where(c => Along(c, water) == front).ToList();
        var centre = (int)MathF.Round((float)ends.Average(c => Lateral(c, side)));
        var dock = (X: (water.X * (front + 1)) + (side.X * centre), Z: (water.Z * (front + 1)) + (side.Z * centre));

        var yard = new List<(int X, int Z)>();
        // A block 10 deep and 9 wide straight out from the door, stepped along the door's
        // direction and its perpendicular.
        if (door is { } opening)
        for (var out_ = 1; out_ <= YardDepth; out_++)
        for (var lift = -4; lift <= 4; lift++)
            yard.Add((opening.X + (opening.DX * out_) + (-opening.DZ * lift), opening.Z + (opening.DZ * out_) + (opening.DX * lift)));

        var pieces = new List<(int X, int Z)>();
        pieces.AddRange(placed.Props.Select(p => (p.X, p.Z)));
        pieces.AddRange(placed.Chests.Where(c => c.InteriorBuilding is null).Select(c => (c.X, c.Z)));
        pieces.AddRange(placed.Spawners.Select(s => (s.X, s.Z)));
        pieces.AddRange(placed.Resources.Select(r => (r.X, r.Z)));
        pieces.AddRange(placed.Blocks.Where(b => b.Block != BlockType.Air).Select(b => (b.X, b.Z)));
        pieces.AddRange(placed.Doors.Select(d => (d.X, d.Z)));
        pieces.AddRange(placed.Bosses.Select(b => (b.X, b.Z)));

        // Box spans the house, yard and pieces but not the wider Grounds margin; it is never empty
        // because the house is not.
        var whole = house.Concat(yard).Concat(pieces).ToList();
        return new Model
        {
            Placed = placed,
            Water = water,
            House = house.OrderBy(c => c.X).ThenBy(c => c.Z).ToArray(),
            Yard = yard.Distinct().Where(c => !house.Contains(c)).ToArray(),
            Grounds = ground.Concat(yard).Distinct().OrderBy(c => c.X).ThenBy(c => c.Z).ToArray(),
            Pieces = pieces.Distinct().ToArray(),
            Front = front,
            DockStart = dock,
            Box = new RectI(whole.Min(c => c.X), whole.Min(c => c.Z), whole.Max(c => c.X), whole.Max(c => c.Z)),
            Door = door,
        };

        // Along and Lateral compute the same dot product and are named by the direction they are
        // given.
        static int Along((int X, int Z) c, (int X, int Z) d) => (c.X * d.X) + (c.Z * d.Z);

        static int Lateral((int X, int Z) c, (int X, int Z) d) => (c.X * d.X) + (c.Z * d.Z);
    }

    /// <summary>
    /// Finds where a blueprint can stand beside the bridge, by testing the ground it would be
    /// raised on. Returns null when nothing fits.
    /// </summary>
    public static Stand? Find(PoiBlueprint blueprint, BridgeFeature bridge, ITerrainSampler terrain,
        Func<float, float, float, bool> roadWithin, Func<int, int, bool> roadOnGround, Func<RectI, bool> taken)
    {
        // A single Land serves the whole call, so its column, block and road lookups are shared
        // across every end, turn, offset and bank tried.
        var land = new Land(terrain, roadWithin, roadOnGround, bridge);
        var (a, b) = bridge.Span;

        Stand? best = null;
        Model? chosen = null;
        Vector2 bankAt = default;
        Vector2 bankAlong = default;
        var reach = MostLateral;
        var bestScore = long.MaxValue;

        // Tries each end of the span, with along pointing from that end toward the other; a span
        // whose ends lie under a block apart is skipped.
        for (var i = 0; i < 2; i++)
        {
            var from = i == 0 ? a : b;
            var along = i == 0 ? b - a : a - b;
            if (along.LengthSquared() < 1f) continue;
            along = Vector2.Normalize(along);

            var nx = (int)MathF.Floor(from.X);
            var nz = (int)MathF.Floor(from.Y);

            for (var turn = 0; turn < 4; turn++)
            {
                var (wx, wz) = Facing(turn);
                var toward = (wx * along.X) + (wz * along.Y);

                // Only turns whose water side points within 60 degrees of the span direction are
                // tried; slide adds a cost from 0 when aligned up to 20 at that limit.
                if (toward < 0.5f) continue;
                var model = ModelFor(blueprint, turn);
                if (model is null) continue;

                var slide = (int)MathF.Round((1f - toward) * 40f);
                // Offsets run across the facing in steps of two, from -40 to 40, skipping anything
                // closer than six; the nearest ones tried are -6 and 6.
                for (var lateral = -reach; lateral <= reach; lateral += 2)
                {
                    if (Math.Abs(lateral) < LeastLateral) continue;
                    var px = nx - (wz * lateral);
                    var pz = nz + (wx * lateral);

                    // Each offset line needs a dry-to-wet edge within the search range, counted in
                    // steps along the facing.
                    var shore = land.Shore(px, pz, wx, wz);
                    if (shore is null) continue;

                    for (var bank = 0; bank <= MostBank; bank++)
                    {
                        // Sets the origin so the frontmost house cells sit bank columns short of
                        // the last dry column: bank 0 puts the front on that column, and bank 3
                        // puts it three columns inland.
                        var shift = shore.Value - bank - 1 - model.Front;
                        var sx = px + (wx * shift);
                        var sz = pz + (wz * shift);

                        var fitted = Fit(model, land, terrain, sx, sz);
                        if (fitted is null) continue;
                        // Fitted carries the levelling cost in its third slot and LayDock's dry
                        // run in its fourth, so here cut is the earthwork and usedBank the dry
                        // columns before the dock meets water.
                        var (level, water, cut, usedBank, pier) = fitted.Value;

                        // Cost, not a scan order: the earthwork, how far off the span it stands,
                        // how far the bank was stepped back, and how far it turns from the span.
                        var score = (cut * 6L) + Math.Abs(lateral) + (usedBank * 2L) + slide;
                        // Equal scores keep the earlier candidate. Example: earthwork 4, offset
                        // 10, dry run 2 and slide 0 score 24+10+4+0 = 38.
                        if (score >= bestScore) continue;

                        // The house and its pier together, with room kept around them, must not
                        // overlap anything already claimed.
                        var footprint = model.Box;
                        // The pier is built only for candidates that beat the best so far, and the
                        // house box is shifted by the stand origin before it is joined to the
                        // pier's bounds.
                        var deck = pier.Build().Bounds;
                        if (taken(new RectI(Math.Min(sx + footprint.MinX, deck.MinX), Math.Min(sz + footprint.MinZ, deck.MinZ),
                            Math.Max(sx + footprint.MaxX, deck.MaxX), Math.Max(sz + footprint.MaxZ, deck.MaxZ)).Expanded(KeepClear))) continue;

                        bestScore = score;
                        best = new Stand(model.Placed, sx, sz, turn, level, water, cut, usedBank, lateral, pier, []);
                        chosen = model;
                        bankAt = from;
                        bankAlong = along;
                    }
                }
            }
        }

        if (best is null || chosen is null) return null;
        var stand = best.Value;
        // The footpath is traced once, for the winner only, from the end and direction where it
        // was found.
        return stand with { Path = PathToRoad(chosen, stand, land, roadWithin, bankAt, bankAlong) };
    }

    /// <summary>
    /// Levels the house's columns to one height, checks the yard and the placed pieces around it,
    /// and lays the dock. Returns null when the ground will not take it.
    /// </summary>
    private static Fitted? Fit(Model model, Land land, ITerrainSampler terrain, int sx, int sz)
    {
        var sea = terrain.SeaLevel;
        // The origin column itself must stand at least two above sea level.
        if (land.Natural(sx, sz) <= sea + 1) return null;

        var heights = new int[model.House.Length];
        for (var i = 0; i < model.House.Length; i++)
        {
            var (px, pz) = model.House[i];
            var x = sx + px;
            var z = sz + pz;
            if (land.Wet(x, z) || land.Blocked(x, z)) return null;
            heights[i] = land.Natural(x, z);
            if (heights[i] <= sea + 1) return null;
        }

        // covers is the median height, the upper one when the count is even; no column may sit
        // more than MostCut above or below it. Example: 10, 11, 11, 12 gives 11 and passes.
        Array.Sort(heights);
        var covers = heights[heights.Length / 2];
        if (heights[^1] - covers > MostCut || covers - heights[0] > MostCut) return null;

        foreach (var (px, pz) in model.Yard)
        {
            var x = sx + px;
            var z = sz + pz;
            if (land.Wet(x, z) || land.Blocked(x, z) || Math.Abs(land.Natural(x, z) - covers) > MostCut) return null;
        }

        foreach (var (px, pz) in model.Pieces)
        {
            var x = sx + px;
            var z = sz + pz;
            // Loose pieces need no water anywhere in the five by five square around them.
            if (land.WetNear(x, z) || land.Natural(x, z) <= sea + 1 || land.Blocked(x, z)) return null;
        }

        var level = covers;
        var gap = int.MaxValue;
        // Tries one below, at and one above the median and keeps the least total height change
        // over house and yard, with ties going to the lower level. For 10, 11, 11, 12 alone the
        // costs are 4, 2 and 4, giving level 11 with cost 2.
        for (var trial = covers - 1; trial <= covers + 1; trial++)
        {
            var cost = 0;
            foreach (var h in heights) cost += Math.Abs(h - trial);
            foreach (var (px, pz) in model.Yard) cost += Math.Abs(land.Natural(sx + px, sz + pz) - trial);
            if (cost < gap) (level, gap) = (trial, cost);
        }

        // The dock is laid from the chosen level before the wider grounds are checked against road
        // ground.
        var docked = LayDock(model, land, terrain, sx, sz, level);
        if (docked is null) return null;
        var (water, cut, pier) = docked.Value;

        foreach (var (px, pz) in model.Grounds)
        {
            var x = sx + px;
            var z = sz + pz;
            if (land.RoadGround(x, z)) return null;
        }

        // The levelling cost goes into the Cut slot, and the dock's dry run into Bank.
        return new Fitted(level, water, gap, cut, pier);
    }

    /// <summary>
    /// A chosen placement: its origin, turn, level, water surface near the dock, the earthwork and
    /// dry-run values from Fit, the offset from the bridge end, the pier and the footpath cells.
    /// </summary>
    public readonly record struct Stand(PoiBlueprint Placed, int X, int Z, int Turn, int Level, int Water, int Cut,
        int Bank, int Lateral, Dock Pier, IReadOnlyList<(int X, int Z)> Path)
    {
        /// <summary>
        /// Direction the dock faces out over the water.
        /// </summary>
        public (int X, int Z) Toward => Facing(Turn);
    }

    /// <summary>
    /// Shape of one turned blueprint relative to its origin, shared by every placement tested for
    /// that turn.
    /// </summary>
    private sealed class Model
    {
        public required PoiBlueprint Placed { get; init; }
        public required (int X, int Z) Water { get; init; }
        public required (int X, int Z)[] House { get; init; }
        public required (int X, int Z)[] Yard { get; init; }
        public required (int X, int Z)[] Grounds { get; init; }
        public required (int X, int Z)[] Pieces { get; init; }
        /// <summary>
        /// Largest distance of any house cell along Water.
        /// </summary>
        public required int Front { get; init; }
        public required (int X, int Z) DockStart { get; init; }
        public required RectI Box { get; init; }
        public (int X, int Z, int DX, int DZ)? Door { get; init; }
    }

    private readonly record struct Fitted(int Level, int Water, int Cut, int Bank, Dock Pier);

    /// <summary>
    /// Read-through cache over the terrain and road tests for one Find call; each column is sampled
    /// at most once per kind of query.
    /// </summary>
    private sealed class Land(ITerrainSampler terrain, Func<float, float, float, bool> roadWithin,
        Func<int, int, bool> roadOnGround, BridgeFeature bridge)
    {
        private readonly Dictionary<(int, int), (int Height, int Surface, bool Wet)> _columns = new();
        private readonly Dictionary<(int, int), bool> _nearBlock = new();
        private readonly Dictionary<(int, int), bool> _blocked = new();

        private readonly Dictionary<(int, int), bool> _roadGround = new();

        public bool RoadGround(int x, int z)
        {
            if (_roadGround.TryGetValue((x, z), out var known)) return known;
            var candidate = roadWithin(x + 0.5f, z + 0.5f, RoadSource.MaxCrossSection) && roadOnGround(x, z);
            _roadGround[(x, z)] = candidate;
            return candidate;
        }

        private (int Height, int Surface, bool Wet) Column(int x, int z)
        {
            if (_columns.TryGetValue((x, z), out var known)) return known;
            var wet = terrain.IsRiver(x, z) || terrain.IsLake(x, z);
            // Surface is -1 for dry columns, which is how LayDock tells that no water was found.
            var column = (terrain.NaturalHeight(x, z), wet ? terrain.WaterSurface(x, z) : -1, wet);
            _columns[(x, z)] = column;
            return column;
        }

        public int Natural(int x, int z) => Column(x, z).Height;

        public int Surface(int x, int z) => Column(x, z).Surface;

        public bool Wet(int x, int z) => Column(x, z).Wet;

        public bool WetNear(int x, int z)
        {
            for (var dz = -2; dz <= 2; dz++)
            for (var dx = -2; dx <= 2; dx++)
                if (Wet(x + dx, z + dz)) return true;
            return false;
        }

        public bool Blocked(int x, int z)
        {
            if (_blocked.TryGetValue((x, z), out var known)) return known;

            var blocked = NearDeck(x, z) || NearRoad(x, z);
            _blocked[(x, z)] = blocked;
            return blocked;
        }

        private bool NearRoad(int x, int z)
        {
            // Coarse test first: a road is looked for within 10 of the centre of the 4 by 4 block
            // holding the column, cached per block, and only if one is there is the column itself
            // tested at RoadClear.
            var cell = (x >> 2, z >> 2);
            if (!_nearBlock.TryGetValue(cell, out var near))
            {
                near = roadWithin((cell.Item1 << 2) + 2f, (cell.Item2 << 2) + 2f, 10f);
                _nearBlock[cell] = near;
            }

            return near && roadWithin(x + 0.5f, z + 0.5f, RoadClear);
        }

        private bool NearDeck(int x, int z)
        {
            // Measures from the column centre to the nearest point on each segment of the bridge
            // path, against half the deck width plus DeckClear; a zero-length segment uses its
            // start point.
            var reach = bridge.HalfWidth + DeckClear;
            var point = new Vector2(x + 0.5f, z + 0.5f);
            var path = bridge.Path;
            for (var i = 0; i + 1 < path.Count; i++)
            {
                var from = path[i];
                var span = path[i + 1] - from;
                var len = span.LengthSquared();
                var t = len < 1e-4f ? 0 : float.Clamp(Vector2.Dot(point - from, span) / len, 0, 1);
                if (Vector2.Distance(point, from + (span * t)) <= reach) return true;
            }

            return false;
        }

        /// <summary>The first wet column after dry ground, going out along this direction.</summary>
        public int? Shore(int px, int pz, int wx, int wz)
        {
            // was records whether the previous column was dry, so water at the very start is
            // passed over until dry ground has been seen. Example: dry from step -28 to 4 and wet
            // from 5 returns 5.
            var was = false;
            for (var step = -ShoreSearch; step <= ShoreSearch; step++)
            {
                var wet = Wet(px + (wx * step), pz + (wz * step));
                if (wet && was) return step;
                was = !wet;
            }

            return null;
        }
    }

    /// <summary>
    /// Whether any of the roads claims the column at this position.
    /// </summary>
    public static bool RoadClaims(IEnumerable<RoadFeature> roads, ITerrainSampler terrain, int x, int z) =>
        roads.Any(road =>
        {
            // Bounds rule a road out cheaply; otherwise it shapes a scratch column built from the
            // natural height and water flags, which counts only if ShapeColumn reports it and
            // marks it claimed.
            if (!road.Bounds.Contains(x, z)) return false;
            var column = new ColumnShape { Height = terrain.NaturalHeight(x, z), River = terrain.IsRiver(x, z) || terrain.IsLake(x, z) };
            return road.ShapeColumn(x, z, ref column) && column.Claimed;
        });

    private static (int Surface, int Cut, Dock Pier)? LayDock(Model model, Land land, ITerrainSampler terrain,
        int sx, int sz, int level)
    {
        var (wx, wz) = model.Water;
        var ax = sx + model.DockStart.X;
        var az = sz + model.DockStart.Z;

        // Counts dry columns from the dock start toward the water; more than MostBank means the
        // water is too far away.
        var cut = 0;
        for (; cut <= MostBank && !land.Wet(ax + (wx * cut), az + (wz * cut)); cut++) { }
        if (cut > MostBank) return null;

        // Finds the highest water surface in a band nine wide that reaches ten columns past the
        // first wet one.
        var top = -1;
        for (var along = cut; along <= cut + MostLead + OpenBeyond + WetLead; along++)
        for (var lateral = -4; lateral <= 4; lateral++)
        {
            var x = ax + (wx * along) + (-wz * lateral);
            var z = az + (wz * along) + (wx * lateral);
            if (land.Wet(x, z)) top = Math.Max(top, land.Surface(x, z));
        }

        if (top < 0) return null;

        // The deck sits at most WetLead above that water, never above the level, and must be
        // strictly above the water. Example: level 70 and top 62 give deck 64 and drop 6.
        var deck = Math.Min(level, top + WetLead);
        if (deck <= top) return null;
        var drop = level - deck;
        if (drop > MostDrop) return null;

        // Tries the longest lead first. Head is at least the drop and at least the dry run plus
        // the lead, so drop 6 with dry run 3 gives head 8 on the first try.
        for (var lead = MostLead; lead >= WetLead; lead--)
        {
            // Top carries the house level and Deck the lower deck height.
            var pier = new Dock(ax, az, wx, wz, level, deck, Math.Max(drop, cut + lead));
            if (!DockStands(pier, land, terrain, (at, across) =>
                (ax + (wx * at) + (-wz * across), az + (wz * at) + (wx * across))))
                continue;

            return (top, cut, pier);
        }

        return null;
    }

    /// <summary>
    /// The pier a stand reaches the water by, in the terms a <see cref="PierFeature"/> is built from.
    /// </summary>
    public readonly record struct Dock(int X, int Z, int DX, int DZ, int Top, int Deck, int Head)
    {
        public PierFeature Build() => new(X, Z, DX, DZ, Top, Deck, Head);
    }

    /// <summary>
    /// Whether a pier fits: nothing along it is blocked, dry ground under it stays below each step,
    /// its last stretch stands in water deep enough, and open water lies past its end.
    /// </summary>
    private static bool DockStands(Dock pier, Land land, ITerrainSampler terrain,
        Func<int, int, (int X, int Z)> at)
    {
        var built = pier.Build();

        // Columns before the head are checked three wide and those from the head on nine wide; at
        // maps each along and across pair to a world column using the facing and its
        // perpendicular.
        for (var along = 0; along < built.Length; along++)
        {
            var across = along >= built.Head ? 4 : 1;
            for (var lateral = -across; lateral <= across; lateral++)
            {
                var (x, z) = at(along, lateral);

                if (land.Blocked(x, z)) return false;

                if (land.Wet(x, z))
                {
                    // In the last WetLead columns the water must be at least WetLead deep,
                    // measured from natural ground up to the surface.
                    if (along >= built.Length - WetLead && land.Surface(x, z) - land.Natural(x, z) < WetLead) return false;
                    continue;
                }

                // Dry ground is not allowed at all in those last columns.
                if (along >= built.Length - WetLead) return false;

                if (land.Natural(x, z) < terrain.SeaLevel) return false;

                // Dry ground elsewhere may rise at most two above the pier's step at that point.
                if (land.Natural(x, z) > built.StepAt(along) - 1 + 3) return false;
            }
        }

        // Open water past the end of the pier.
        for (var through = -4; through <= 4; through++)
            for (var beyond = 0; beyond < 3; beyond++)
            {
                var (x, z) = at(built.Length + beyond, through);
                if (land.Wet(x, z)) continue;
                return false;
            }

        return true;
    }

    /// <summary>
    /// A walk two blocks wide from in front of the door toward the road behind the bank, stopping
    /// where the carriageway starts and leaving out the house's own cells and water.
    /// </summary>
    private static List<(int X, int Z)> PathToRoad(Model model, Stand stand, Land land,
        Func<float, float, float, bool> roadWithin, Vector2 bank, Vector2 across)
    {
        var spawn = new List<(int X, int Z)>();
        // Without a door there is no path.
        if (model.Door is not { } door) return spawn;

        // Starts four columns out from the door.
        var x0 = stand.X + door.X + (door.DX * 4);
        var z0 = stand.Z + door.Z + (door.DZ * 4);
        // Aims 14 columns back from the bridge end, against the direction across the span.
        var target = bank - (across * PathInland);
        var dx = target.X - x0;
        var dz = target.Y - z0;
        // Steps equal the larger axis distance rounded up, so each step moves at most one column
        // on either axis; a path over 120 steps is dropped.
        var steps = (int)MathF.Ceiling(MathF.Max(MathF.Abs(dx), MathF.Abs(dz)));
        if (steps == 0 || steps > 120) return spawn;

        var house = new HashSet<(int X, int Z)>(model.House.Select(c => (stand.X + c.X, stand.Z + c.Z)));

        for (var step = 0; step <= steps; step++)
        {
            var x = x0 + (int)MathF.Round(dx * step / steps);
            var z = z0 + (int)MathF.Round(dz * step / steps);

            // Stops at the first step within carriageway distance of a road, before that step's
            // cells are added.
            if (roadWithin(x + 0.5f, z + 0.5f, Carriageway)) break;

            // Each step lays a 2 by 2 block, keeping insertion order and skipping duplicates.
            for (var dzz = 0; dzz < 2; dzz++)
            for (var dxx = 0; dxx < 2; dxx++)
            {
                var cell = (X: x + dxx, Z: z + dzz);
                if (!house.Contains(cell) && !land.Wet(cell.X, cell.Z) && !spawn.Contains(cell)) spawn.Add(cell);
            }
        }

        return spawn;
    }
}
