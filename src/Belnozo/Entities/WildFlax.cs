/*
 * Scatters small patches of gatherable flax over a grid of 48-block cells around the player and
 * serves them for drawing and gathering. When the player enters another cell, Update evicts far
 * cells and queues near ones, and Work runs Compute on a few queued cells per call, nearest first.
 * Cells whose ground isn't loaded are parked for a timed retry. Compute rolls a per-cell hash,
 * places a patch centre, scatters plants with Sow and keeps those that Judge passes. Results live
 * in _cells and are flattened by Plants, and Changed bumps a version so that list and VisibleProps
 * rebuild.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

public sealed class WildFlax
{
    /// <summary>
    /// Cell side in blocks; CellOf maps world coordinates to cells of this size, and each cell
    /// holds at most one patch.
    /// </summary>
    internal const int CellSize = 48;

    internal const int Spread = 7;
    /// <summary>
    /// Keeps centres at least 9 blocks inside their cell; a plant lands at most about 7.1 blocks
    /// from its centre after rounding, so every plant stays in its centre's cell, which AskPlant
    /// relies on when it looks a position up by CellOf.
    /// </summary>
    const int EdgeMargin = 9;
    /// <summary>
    /// Sow asks for between MinPlants and MaxPlants plants; placements that fail every try are
    /// dropped, so a patch can hold fewer.
    /// </summary>
    const int MinPlants = 3;
    const int MaxPlants = 7;
    /// <summary>
    /// TooClose compares squared distances, so two plants need at least 16 squared blocks between
    /// them.
    /// </summary>
    internal const int MinGap = 4;
    const int Tries = 6;

    /// <summary>
    /// A cell hosts a patch when its roll is below the chance for its centre's biome, so a roll of
    /// 0.2 grows in plains but not in forest.
    /// </summary>
    internal const float PlainsChance = 0.23f;
    internal const float ForestChance = 0.16f;

    internal const int Clearance = 3;
    /// <summary>
    /// Blocks above the surface that Judge scans for cover; the top of this range must also be
    /// loaded.
    /// </summary>
    internal const int SkyScan = 80;

    /// <summary>
    /// Serves as the height above sea level a plant needs, the distance it keeps from rivers, and
    /// the slack added to road widths.
    /// </summary>
    internal const int RiverMargin = 4;

    /// <summary>
    /// Compute indexes this by the PitShape value, so the order must match the enum values of
    /// Outcrop, Cluster and Scree.
    /// </summary>
    static readonly string[] Assets =
    [
        ResourceSpots.PitAsset(ResourceKind.Flax, PitShape.Outcrop),
        ResourceSpots.PitAsset(ResourceKind.Flax, PitShape.Cluster),
        ResourceSpots.PitAsset(ResourceKind.Flax, PitShape.Scree),
    ];

    static readonly string PromptText = "GATHER " + ResourceSpots.Display(ResourceKind.Flax) + "  E";

    internal static float RoadMargin => RoadSource.MaxCrossSection + RiverMargin;

    internal const float WindowCells = 3.4f;
    /// <summary>
    /// Larger than WindowCells, so a cell just left behind isn't dropped and recomputed when the
    /// player steps back and forth over a boundary.
    /// </summary>
    const float KeepCells = 4.9f;

    /// <summary>
    /// Counts only cells that passed the first roll; cells failing it cost nothing.
    /// </summary>
    const int CellsPerUpdate = 2;

    internal const float RetrySeconds = 2f;

    internal const float RecheckSeconds = 1f;
    internal const float RecheckRange = 80f;

    internal const float Reach = 3.4f;

    const int PlantYield = 1;

    /// <summary>
    /// Offsets added to the world seed so each hashed choice draws from its own stream.
    /// </summary>
    const int SaltRoll = 9101;
    const int SaltCentreX = 9103;
    const int SaltCentreZ = 9109;
    const int SaltCount = 9127;
    const int SaltAngle = 9133;
    const int SaltRadius = 9137;
    const int SaltShape = 9157;
    const int SaltTurn = 9161;

    readonly TerrainGenerator _gen;
    readonly IVoxelSource _ground;
    /// <summary>
    /// An empty array marks a cell checked with no patch so it isn't recomputed; null results are
    /// never stored.
    /// </summary>
    readonly Dictionary<(int X, int Z), Plant[]> _cells = new();
    /// <summary>
    /// Sorted farthest first, so Work pops the nearest cell from the end.
    /// </summary>
    readonly List<(int X, int Z)> _todo = new();
    readonly List<(int X, int Z)> _waiting = new();
    /// <summary>
    /// Collects cells to evict, since _cells can't change while its keys are enumerated.
    /// </summary>
    readonly List<(int X, int Z)> _scratch = new();
    (int X, int Z) _at = (int.MinValue, int.MinValue);
    Vector3 _position;
    /// <summary>
    /// Both start at zero, so the first Update rechecks at once.
    /// </summary>
    float _retryIn, _recheckIn;

    public WildFlax(VoxelWorld world) : this(world.Generator, world)
    {
    }

    internal WildFlax(TerrainGenerator generator, IVoxelSource ground)
    {
        _gen = generator;
        _ground = ground;
    }

    /// <summary>
    /// Write-only from outside; while unset, Prompt, Interact, Pull and AskPlant all report nothing
    /// to gather.
    /// </summary>
    public ResourceKeeper Resources
    {
        private get;
        set;
    }

    /// <summary>
    /// Both biomes must be plains or forest; a plains landform over a non-host natural biome does
    /// not grow flax.
    /// </summary>
    public static bool Grows(Biome natural, Biome landform) => IsHost(natural) && IsHost(landform);

    static bool IsHost(Biome biome) => biome is Biome.Plains or Biome.Forest;

    static bool IsGrass(BlockType block) => block is BlockType.GrassPlains or BlockType.GrassPlainsDry or BlockType.GrassForest or BlockType.GrassForestDeep;

    /// <summary>
    /// Tests one column against each gate in turn and returns the first failing verdict; bits in
    /// skip bypass gates, Unloaded can't be bypassed, and y holds the surface height once
    /// ShapedColumn has run, else 0.
    /// </summary>
    internal static Verdict Judge(TerrainGenerator gen, IVoxelSource ground, int x, int z, out int y, Gates skip = Gates.None)
    {
        y = 0;

        if (!gen.Plans) skip |= Gates.Road;

        // Loading is checked at the natural height before the column is shaped, so nothing is
        // shaped on unloaded ground.
        if (!ground.IsLoaded(x, gen.NaturalHeight(x, z), z))
            return Verdict.Unloaded;

        if ((skip & Gates.Biome) == 0 && (!IsHost(gen.LandformBiome(x, z)) || !IsHost(gen.NaturalBiome(x, z))))
            return Verdict.WrongBiome;

        var shape = gen.ShapedColumn(x, z);
        y = shape.Height;

        if ((skip & Gates.Claim) == 0 && (shape.Claimed || shape.TreesBanned))
            return Verdict.Claimed;

        // With a sea level of 62, surfaces at 66 or lower count as wet.
        if ((skip & Gates.Water) == 0 && (y <= gen.SeaLevel + RiverMargin || gen.RiverWithin(x, z, RiverMargin)))
            return Verdict.Wet;

        if (!ground.IsLoaded(x, y, z) || !ground.IsLoaded(x, y + SkyScan, z))
            return Verdict.Unloaded;

        if ((skip & Gates.Grass) == 0 && !IsGrass(ground.GetBlock(x, y, z)))
            return Verdict.NotGrass;

        if ((skip & Gates.Air) == 0)
            for (var k = 1; k <= Clearance; k++)
                if (ground.GetBlock(x, y + k, z) != BlockType.Air)
                    return Verdict.Crowded;

        // Scans y+4 to y+80; any opaque block shades the plant.
        if ((skip & Gates.Sky) == 0)
            for (var bare = y + Clearance + 1; bare <= y + SkyScan; bare++)
                if (Blocks.IsOpaque(ground.GetBlock(x, bare, z)))
                    return Verdict.Shaded;

        if ((skip & Gates.Road) == 0 && gen.Roads.RoadWithin(x, z, RoadMargin))
            return Verdict.NearRoad;

        if ((skip & Gates.Village) == 0 && NearVillage(gen, x, z))
            return Verdict.NearVillage;

        return Verdict.Grows;
    }

    /// <summary>
    /// Checks the feature cell holding the point and its eight neighbours for a settlement whose
    /// keep-out circle contains it; a non-finite KeepOut falls back to the footprint's computed
    /// radius.
    /// </summary>
    internal static bool NearVillage(TerrainGenerator gen, int x, int z)
    {
        var cellX = FeaturePlanner.CellOf(x);
        var cellZ = FeaturePlanner.CellOf(z);
        for (var cz = cellZ - 1; cz <= cellZ + 1; cz++)
            for (var cx = cellX - 1; cx <= cellX + 1; cx++)
            {
                var site = gen.Settlements.In(cx, cz);
                if (site is not { } home) continue;

                var keep = float.IsFinite(home.KeepOut) ? home.KeepOut : VillageFootprint.KeepOutFor(in home);
                float dx = x - home.X;
                float dz = z - home.Z;
                if (dx * dx + dz * dz <= keep * keep) return true;
            }

        return false;
    }

    /// <summary>
    /// Offsets the centre by 9 plus the hash times 30 on each axis; for cell X 2 and a hash of 0.5,
    /// x is 96 + 9 + 15 = 120.
    /// </summary>
    internal static (int X, int Z) Centre(int seed, int cellX, int cellZ)
    {
        var margin = CellSize - EdgeMargin * 2;
        var x = cellX * CellSize + EdgeMargin + (int)(Noise.Hash2(cellX, cellZ, seed + SaltCentreX) * margin);
        var z = cellZ * CellSize + EdgeMargin + (int)(Noise.Hash2(cellX, cellZ, seed + SaltCentreZ) * margin);
        return (x, z);
    }

    /// <summary>
    /// Deterministic scatter: the count is 3 plus the hash times 5, so 0.5 gives 5, and each plant
    /// tries up to Tries hashed spots; salts mix cell and plant index so cells and plants draw
    /// different hashes.
    /// </summary>
    internal static List<Sown> Sow(int seed, int cellX, int cellZ, int centreX, int centreZ)
    {
        var wanted = MinPlants + (int)(Noise.Hash2(cellX, cellZ, seed + SaltCount)
            * (MaxPlants - MinPlants + 1));
        var sown = new List<Sown>(wanted);

        for (var i = 0; i < wanted; i++)
        {
            var salt = cellX * 8 + i;
            for (var attempt = 0; attempt < Tries; attempt++)
            {
                var cell = cellZ * 8 + attempt;
                var angle = Noise.Hash2(salt, cell, seed + SaltAngle) * (MathF.PI * 2f);
                // The square root spreads plants evenly over the disc's area instead of bunching
                // them near the centre.
                var reach = MathF.Sqrt(Noise.Hash2(salt, cell, seed + SaltRadius)) * Spread;
                var x = centreX + (int)MathF.Round(MathF.Cos(angle) * reach);
                var z = centreZ + (int)MathF.Round(MathF.Sin(angle) * reach);
                if (TooClose(sown, x, z)) continue;

                // Shape and turn leave out the attempt index, so a plant's look doesn't depend on
                // which try placed it; rolls below 0.68 give Outcrop, below 0.94 Cluster, else
                // Scree.
                var roll = Noise.Hash2(salt, cellZ, seed + SaltShape);
                var shape = roll < 0.68f ? PitShape.Outcrop : roll < 0.94f ? PitShape.Cluster : PitShape.Scree;
                // Masking with 3 keeps the quarter-turn in 0 to 3 even if the product reaches 4.
                var turn = (int)(Noise.Hash2(salt, cellZ, seed + SaltTurn) * 4) & 3;

                sown.Add(new Sown(x, z, shape, turn));
                break;
            }
        }

        return sown;
    }

    static bool TooClose(List<Sown> sown, int x, int z)
    {
        foreach (var seed in sown)
        {
            var dx = x - seed.X;
            var dz = z - seed.Z;
            if (dx * dx + dz * dz < MinGap * MinGap) return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the cell's plants, an empty array for no patch, or null when ground isn't loaded so
    /// the caller can retry; asked stays false only when the first roll rules the cell out before
    /// any terrain is read.
    /// </summary>
    Plant[] Compute(int cellX, int cellZ, out bool asked)
    {
        asked = false;
        var seed = _gen.Seed;

        var roll = Noise.Hash2(cellX, cellZ, seed + SaltRoll);
        // A roll at or above PlainsChance fails for both host biomes, so this cheap test runs
        // first.
        if (roll >= PlainsChance)
        {
            return [];
        }

        asked = true;
        var (centreX, centreZ) = Centre(seed, cellX, cellZ);
        if (!_ground.IsLoaded(centreX, _gen.NaturalHeight(centreX, centreZ), centreZ))
        {
            return null;
        }

        var landform = _gen.LandformBiome(centreX, centreZ);
        var natural = _gen.NaturalBiome(centreX, centreZ);
        // Works out to returning empty when the centre's biomes don't host flax, unless Skip
        // includes Biome.
        if (Skip is 0 || !((Skip & Gates.Biome) != 0 || Grows(natural, landform)))
        {
            if (!Grows(natural, landform)) return [];
        }

        if (roll >= (natural == Biome.Forest ? ForestChance : PlainsChance))
        {
            return [];
        }

        var gate = Skip;
        // Plants lie within about 7.1 blocks of the centre, so with no road within 8 plus
        // RoadMargin of it the per-plant road test is dropped; it's also dropped without planned
        // features, and a Road bit already in Skip stays set.
        var roadGate = !_gen.Plans || (gate & Gates.Road) == 0
            && !_gen.Roads.RoadWithin(centreX, centreZ, 8f + RoadMargin);
        if (roadGate) gate |= Gates.Road;

        var plants = new List<Plant>(MaxPlants);
        foreach (var s in Sow(seed, cellX, cellZ, centreX, centreZ))
        {
            var verdict = Judge(_gen, _ground, s.X, s.Z, out var y, gate);
            // One unloaded plant discards the whole cell, so it is later recomputed whole rather
            // than stored short.
            if (verdict == Verdict.Unloaded)
            {
                return null;
            }

            if (verdict is not Verdict.Grows)
            {
                continue;
            }

            // Plants stand on the block above the grass, centred in the column.
            plants.Add(new Plant(Assets[(int)s.Shape], new Vector3(s.X + 0.5f, y + 1, s.Z + 0.5f), s.Turn));
        }

        return plants.ToArray();
    }

    internal int Pending => _todo.Count + _waiting.Count;

    internal IReadOnlyList<Plant> Standing => Plants();

    internal Gates Skip
    {
        get;
        set;
    }

    internal Plant[] SowCell(int cellX, int cellZ, out bool asked) => Compute(cellX, cellZ, out asked);

    /// <summary>
    /// Frame runs first so queue changes from a cell move reach Work in the same call.
    /// </summary>
    public void Update(Vector3 playerPosition, float dt) { Frame(playerPosition); Staleness(playerPosition, dt); }

    /// <summary>
    /// Does nothing until the player enters another cell; then it evicts cells beyond KeepCells,
    /// rebuilds the queue from uncomputed window cells and drops parked retries, which return if
    /// still in the window.
    /// </summary>
    void Frame(Vector3 position)
    {
        _position = position;
        var here = (CellOf(position.X), CellOf(position.Z));
        if (here == _at) return;
        _at = here;

        _scratch.Clear();
        foreach (var cell in _cells.Keys)
            if (DistanceCells(cell, here) > KeepCells) _scratch.Add(cell);
        foreach (var cell in _scratch) _cells.Remove(cell);
        if (_scratch.Count > 0) Changed();

        _todo.Clear();
        _waiting.Clear();
        var window = (int)MathF.Ceiling(WindowCells);
        for (var dz = -window; dz <= window; dz++)
            for (var dx = -window; dx <= window; dx++)
            {
                var cell = (here.Item1 + dx, here.Item2 + dz);
                if (DistanceCells(cell, here) > WindowCells || _cells.ContainsKey(cell)) continue;
                _todo.Add(cell);
            }

        Order();
    }

    void Staleness(Vector3 position, float dt)
    {
        _recheckIn -= dt;
        if (_recheckIn <= 0f)
        {
            _recheckIn = RecheckSeconds;
            Recheck(position);
        }

        if (_waiting.Count > 0)
        {
            _retryIn -= dt;
            if (_retryIn <= 0f)
            {
                _retryIn = RetrySeconds;
                _todo.AddRange(_waiting);
                _waiting.Clear();
                Order();
            }
        }

        if (_todo.Count > 0) Work();
    }

    /// <summary>
    /// Setting Gone while Plants is enumerated is fine, as the list is only marked for rebuilding
    /// by Changed after the loop.
    /// </summary>
    void Recheck(Vector3 position)
    {
        var gone = false;
        foreach (var plant in Plants())
        {
            var dx = plant.At.X - position.X;
            var dz = plant.At.Z - position.Z;
            if (dx * dx + dz * dz > RecheckRange * RecheckRange) continue;
            if (!StillStands(plant))
            {
                plant.Gone = true;
                gone = true;
            }
        }

        if (gone) Changed();
    }

    /// <summary>
    /// Flooring first puts -0.5 in cell -1 rather than 0.
    /// </summary>
    internal static int CellOf(float coordinate)
        => VoxelWorld.FloorDiv((int)MathF.Floor(coordinate), CellSize);

    static float DistanceCells((int X, int Z) a, (int X, int Z) b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    void Order()
    {
        _todo.Sort((a, b) => CellDistanceSq(b).CompareTo(CellDistanceSq(a)));
    }

    /// <summary>
    /// Null results go to _waiting, and the retry clock starts only when the first cell is parked
    /// so later ones don't push it back.
    /// </summary>
    void Work()
    {
        var budget = CellsPerUpdate;
        var changed = false;
        while (_todo.Count > 0 && budget > 0)
        {
            var next = _todo[^1];
            _todo.RemoveAt(_todo.Count - 1);
            var plants = Compute(next.X, next.Z, out var asked);
            if (asked) budget--;
            if (plants is null)
            {
                if (_waiting.Count == 0) _retryIn = RetrySeconds;
                _waiting.Add(next);
                continue;
            }

            _cells[next] = plants;
            // Empty cells are stored but don't change the visible list.
            changed |= plants.Length > 0;
        }

        if (changed) Changed();
    }

    void Changed()
    {
        _version++;
        _dirty = true;
    }

    int _version;
    bool _dirty = true;
    readonly List<Plant> _all = new();

    /// <summary>
    /// Returns one shared list, rebuilt from _cells only after Changed and without Gone plants.
    /// </summary>
    List<Plant> Plants()
    {
        if (!_dirty) return _all;
        _all.Clear();
        foreach (var bunch in _cells.Values)
            foreach (var plant in bunch)
                if (!plant.Gone) _all.Add(plant);
        _dirty = false;
        return _all;
    }

    /// <summary>
    /// Resetting _at and the stamp makes the next Update requeue the whole window and the next
    /// VisibleProps rebuild.
    /// </summary>
    public void Clear()
    {
        _cells.Clear();
        _todo.Clear();
        _waiting.Clear();
        _all.Clear();
        _visible.Clear();
        _at = (int.MinValue, int.MinValue);
        _retryIn = _recheckIn = 0f;
        _visibleStamp = (-1, -1);
        _dirty = true;
        _version++;
    }

    float CellDistanceSq((int X, int Z) cell)
    {
        var dx = (cell.X + 0.5f) * CellSize - _position.X;
        var dz = (cell.Z + 0.5f) * CellSize - _position.Z;
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// Finds the closest unworked plant within Reach horizontally while the player is from 2 below
    /// to 4 above its base; refuseDsq shrinks to each hit so only closer plants replace it, and
    /// plants no longer standing are marked Gone on the way.
    /// </summary>
    Plant NearestFull(Player player)
    {
        if (Resources is null) return null;
        Plant found = null;
        var refuseDsq = Reach * Reach;
        foreach (var plant in Plants())
        {
            var spot = plant.At;
            var dx = player.Position.X - spot.X;
            var dz = player.Position.Z - spot.Z;
            var dy = player.Position.Y - spot.Y;
            var dsq = dx * dx + dz * dz;
            if (dsq > refuseDsq || dy <= -2f || dy >= 4f || Resources.IsWorked(spot)) continue;
            if (!StillStands(plant))
            {
                plant.Gone = true;
                Changed();
                continue;
            }
            refuseDsq = dsq;
            found = plant;
        }

        return found;
    }

    /// <summary>
    /// Unloaded ground counts as standing, so plants aren't lost while chunks are out.
    /// </summary>
    bool StillStands(Plant plant)
    {
        var x = (int)MathF.Floor(plant.At.X);
        var y = (int)MathF.Floor(plant.At.Y);
        var z = (int)MathF.Floor(plant.At.Z);
        if (!_ground.IsLoaded(x, y, z)) return true;
        return IsGrass(_ground.GetBlock(x, y - 1, z))
            && !Blocks.IsSolid(_ground.GetBlock(x, y, z));
    }

    public string Prompt(Player player) => NearestFull(player) is null ? null : PromptText;

    public bool Interact(Player player)
    {
        var plant = NearestFull(player);
        if (plant is null || Resources is null) return false;
        return Pull(player, plant.At);
    }

    /// <summary>
    /// Patience is set before WorkPit; a successful pull calls Changed so the visible list picks up
    /// the worked state.
    /// </summary>
    public bool Pull(Player player, Vector3 at)
    {
        if (Resources is null) return false;

        var patience = ResourceSpots.DefaultRespawnSeconds(ResourceKind.Flax);
        Resources.SetPatience((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y),
            (int)MathF.Floor(at.Z), patience);

        if (!Resources.WorkPit(player, ResourceKind.Flax, at, patience, PlantYield))
            return false;

        Changed();
        return true;
    }

    public Vector3? FullPlantNear(Player player) => NearestFull(player)?.At;

    /// <summary>
    /// Uses its own cell cache rather than _cells, so it answers outside the streamed window; its
    /// Plant objects are separate, so Gone flags aren't shared and StillStands is checked live.
    /// Slack 1 allows 4.4 blocks and dy from -3 to 5.
    /// </summary>
    public PlantAsk AskPlant(Player player, int x, int y, int z, out Vector3 at, float slack = 0f)
    {
        at = default;
        if (Resources is null) return PlantAsk.NotThere;

        var cell = (CellOf(x), CellOf(z));
        if (!_named.TryGetValue(cell, out var plants))
        {
            plants = Compute(cell.Item1, cell.Item2, out _);
            // Unloaded cells aren't cached, so a later ask recomputes them.
            if (plants is null) return PlantAsk.NotThere;
            // Reaching the cap drops the whole cache rather than single entries.
            if (_named.Count >= NamedCap) _named.Clear();
            _named[cell] = plants;
        }

        foreach (var plant in plants)
        {
            var spot = plant.At;
            if ((int)MathF.Floor(spot.X) != x || (int)MathF.Floor(spot.Y) != y
                || (int)MathF.Floor(spot.Z) != z) continue;
            if (!StillStands(plant)) return PlantAsk.NotThere;

            var dx = player.Position.X - spot.X;
            var dz = player.Position.Z - spot.Z;
            var dy = player.Position.Y - spot.Y;
            var reach = Reach + slack;
            if (dx * dx + dz * dz > reach * reach || dy <= -2f - slack || dy >= 4f + slack)
                return PlantAsk.TooFar;
            if (Resources.IsWorked(spot)) return PlantAsk.Worked;

            at = spot;
            return PlantAsk.Ready;
        }

        return PlantAsk.NotThere;
    }

    const int NamedCap = 512;
    readonly Dictionary<(int X, int Z), Plant[]> _named = new();

    public enum PlantAsk : byte
    {
        Ready,
        NotThere,
        TooFar,
        Worked,
    }

    readonly List<(string AssetId, Vector3 At, bool Worked, int Rotation)> _visible = new();
    (int Version, int Worked) _visibleStamp = (-1, -1);

    /// <summary>
    /// Rebuilt only when the version or the keeper's worked count changed since the last build, so
    /// worked flags refresh even without Changed.
    /// </summary>
    public List<(string AssetId, Vector3 At, bool Worked, int Rotation)> VisibleProps(Vector3 position)
    {
        var worked = Resources?.WorkedCount ?? 0;
        var stamp = _version;
        if (stamp == _visibleStamp.Version && worked == _visibleStamp.Worked) return _visible;

        _visibleStamp = (_version, worked);
        _visible.Clear();
        foreach (var plant in Plants())
            _visible.Add((plant.AssetId, plant.At, Resources?.IsWorked(plant.At) ?? false, plant.Rotation));
        return _visible;
    }

    internal sealed class Plant
    {
        public Plant(string assetId, Vector3 at, int rotation)
        {
            AssetId = assetId;
            At = at;
            Rotation = rotation;
        }

        public string AssetId { get; }
        public Vector3 At { get; }
        public int Rotation { get; }
        public bool Gone { get; set; }
    }

    internal readonly record struct Sown(int X, int Z, PitShape Shape, int Turn);

    internal enum Verdict
    {
        Grows,
        Unloaded,
        WrongBiome,
        Claimed,
        Wet,
        NotGrass,
        Crowded,
        Shaded,
        NearRoad,
        NearVillage,
    }

    /// <summary>
    /// Bits that bypass Judge's tests; the loading checks have no bit.
    /// </summary>
    [Flags]
    internal enum Gates
    {
        None = 0,
        Biome = 1 << 0,
        Claim = 1 << 1,
        Water = 1 << 2,
        Grass = 1 << 3,
        Air = 1 << 4,
        Sky = 1 << 5,
        Road = 1 << 6,
        Village = 1 << 7,
    }
}
