using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The top of water or ground at any column, read from the terrain generator and kept in 64x64 tiles so repeated
/// questions are cheap. Inside the exact window the generator's full height is read; outside it the natural height.
/// Water never reads below sea level.
/// </summary>
internal sealed class LandGround
{
    /// <summary>Tiles built on a side task, waiting to be adopted.</summary>
    internal sealed class Prefilled
    {
        /// <summary>
        /// Stamped with the generation at build time; Adopt drops the whole result if a reset has
        /// happened since.
        /// </summary>
        internal int Generation;
        internal readonly Dictionary<long, int[]> Tiles = new();
    }

    private readonly TerrainGenerator? _generator;
    private readonly Func<int, int, float>? _custom;
    private readonly Dictionary<long, int[]> _tiles = new();
    /// <summary>
    /// One-entry memo of the last tile used. It must be cleared whenever _tiles is cleared, or it
    /// would point at a dropped array.
    /// </summary>
    private long _lastKey = long.MinValue;
    private int[]? _lastTile;
    private RectI _window;
    private bool _exact;
    private int _generation;

    public LandGround(TerrainGenerator generator) => _generator = generator;
    /// <summary>
    /// A custom surface answers every column itself and skips the tile table.
    /// </summary>
    public LandGround(Func<int, int, float> surface) { _custom = surface; _exact = true; }

    /// <summary>The rectangle in which exact heights are read.</summary>
    public RectI ExactWindow => _window;
    /// <summary>Bumps whenever what was read so far is cleared.</summary>
    public int Version { get; private set; }
    /// <summary>Columns the table currently knows.</summary>
    public int ColumnsKnown
    {
        get { int n = 0; foreach (var tile in _tiles.Values) for (int i = 0; i < tile.Length; i++) if (tile[i] != Unknown) n++; return n; }
    }
    /// <summary>How many tiles are held.</summary>
    public int TilesHeld => _tiles.Count;

    public bool Exact => _exact;
    /// <summary>
    /// Switches predicted levels from the plain heightmap to the exact one, inside this rectangle only,
    /// and clears everything already answered.
    /// </summary>
    public void UseExactIn(RectI window)
    {
        _window = window;
        _exact = true;
        _generation++;
        LetGoTiles();
        Version++;
    }

    public float Top(float x, float z) => Column((int)MathF.Floor(x), (int)MathF.Floor(z));

    public float Column(int x, int z)
    {
        if (_custom != null) return _custom(x, z);
        // An arithmetic shift floors negative coordinates: x = -1 falls in tile -1.
        long key = TileKey(x >> TileBits, z >> TileBits);
        int[] tile;
        if (key == _lastKey && _lastTile != null) tile = _lastTile;
        else
        {
            if (!_tiles.TryGetValue(key, out tile!))
            {
                // Past the cap the whole table is dropped rather than evicted tile by tile.
                if (_tiles.Count >= KeepAtMostTiles) LetGoTiles();
                tile = new int[TileSize * TileSize];
                Array.Fill(tile, Unknown);
                _tiles[key] = tile;
            }
            _lastKey = key;
            _lastTile = tile;
        }
        // Masking gives the position within the tile even for negatives: x = -1 gives 63.
        // Row-major, z then x, always below 4096.
        int index = ((z & (TileSize - 1)) << TileBits) | (x & (TileSize - 1));
        int v = tile[index];
        if (v != Unknown) return v;
        var generator = _generator!;
        // Until rivers are ready the answer is a fixed height and is not stored, so a real value
        // is read later.
        if (!generator.RiversReady) return 92;
        int surface = SurfaceOf(generator, x, z, _exact && _window.Contains(x, z));
        tile[index] = surface;
        return surface;
    }

    /// <summary>The shared column answer. <paramref name="exact"/> reads the generator's full height.</summary>
    private static int SurfaceOf(TerrainGenerator generator, int x, int z, bool exact)
    {
        int height = exact ? generator.GetHeight(x, z) : generator.NaturalHeight(x, z);
        // Water is clamped to at least 92 before it is compared with the ground.
        int waterSurface = Math.Max(generator.WaterSurface(x, z), 92);
        // One above the higher of ground and water, so ground at 80 with water at 95 gives 96.
        return Math.Max(height, waterSurface) + 1;
    }

    private const int Unknown = int.MinValue; // the miss sentinel

    /// <summary>
    /// Builds the ground for the area around a landing point on a side task, without touching the table. Nothing
    /// is adopted automatically - the main thread folds it in with <see cref="Adopt"/> once it is finished.
    /// </summary>
    /// <param name="rect">The world square to build, in blocks.</param>
    /// <param name="near">Where the answer is wanted first (the landing point), so a cut-short build starts there.</param>
    /// <param name="maxColumns">How many columns to take before stopping.</param>
    public Task<Prefilled> Prefill(RectI rect, (int X, int Z) near, int maxColumns)
    {
        // Fields are copied before the task starts, so the side task sees the settings as they
        // were when Prefill was called.
        var generator = _generator;
        var window = _window;
        bool exact = _exact;
        int generation = _generation;
        return Task.Run(() =>
        {
            var result = new Prefilled { Generation = generation };
            if (generator == null || !generator.RiversReady) return result;
            int tileSet = 1 << TileBits;
            int firstX = rect.MinX >> TileBits;
            int lastX = rect.MaxX >> TileBits;
            int firstZ = rect.MinZ >> TileBits;
            int lastZ = rect.MaxZ >> TileBits;
            var wanted = new List<(long Distance, int TileX, int TileZ)>();
            for (int tz = firstZ; tz <= lastZ; tz++)
            for (int tx = firstX; tx <= lastX; tx++)
            {
                // Squared distance from the tile's centre to near; the nearest tiles are built
                // first, so a build cut short by the budget still covers the landing point.
                long dx = (tx * tileSet + tileSet / 2) - near.X;
                long dz = (tz * tileSet + tileSet / 2) - near.Z;
                wanted.Add((dx * dx + dz * dz, tx, tz));
            }
            wanted.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            int budget = maxColumns;
            foreach (var t in wanted)
            {
                int tx = t.TileX, tz = t.TileZ;
                if (budget <= 0) break;
                // A hard cap of 512 tiles on top of the column budget. The budget is checked
                // before each tile, so the last tile can run past it.
                if (result.Tiles.Count >= 512) break;
                var tile = new int[TileSize * TileSize];
                for (int lz = 0; lz < TileSize; lz++)
                for (int lx = 0; lx < TileSize; lx++)
                {
                    int x = tx * tileSet + lx, z = tz * tileSet + lz;
                    tile[(lz << TileBits) | lx] = SurfaceOf(generator, x, z, exact && window.Contains(x, z));
                }
                result.Tiles[TileKey(tx, tz)] = tile;
                budget -= TileSize * TileSize;
            }
            return result;
        });
    }

    /// <summary>
    /// Folds a finished <see cref="Prefilled"/> into this, keeping anything already known.
    /// Refuses a result built before the last reset, since it is wrong for the current window or map.
    /// </summary>
    public bool Adopt(Prefilled made)
    {
        if (made.Generation != _generation || _custom != null) return false;
        foreach (var (key, incoming) in made.Tiles)
        {
            if (_tiles.TryGetValue(key, out var existing))
            {
                // Only unknown cells are filled, so values already read stay as they are.
                for (int i = 0; i < existing.Length; i++) if (existing[i] == Unknown) existing[i] = incoming[i];
            }
            else if (_tiles.Count < KeepAtMostTiles) _tiles[key] = incoming;
        }
        // Drops the memo so the next lookup reads the table again.
        _lastKey = long.MinValue;
        _lastTile = null;
        return true;
    }
    /// <summary>
    /// tz goes in as unsigned, so a negative tz cannot spread its sign bits into tx's half of the
    /// key.
    /// </summary>
    private static long TileKey(int tx, int tz) => ((long)tx << 32) ^ (uint)tz;

    private void LetGoTiles()
    {
        _tiles.Clear();
        _lastKey = long.MinValue;
        _lastTile = null;
    }

    /// <summary>Clears everything read so far while keeping the current window.</summary>
    public void Forget()
    {
        // Bumping the generation makes any prefill still in flight be refused.
        _generation++;
        LetGoTiles();
        Version++;
    }
    public const int TileBits = 6, TileSize = 1 << TileBits; // 64x64 world blocks per tile, tile-local index always <4096
    private const int KeepAtMostTiles = 1 << 10;
}
