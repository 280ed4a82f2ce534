using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>The shaped surface of one rim column: height, water level, and whether
/// the water there is a river or a lake.</summary>
public readonly record struct FarNature(int Height, int WaterLevel, bool River, bool Lake)
{
	/// <summary>Water stands above the ground.</summary>
	public bool Wet => WaterLevel > Height;

	/// <summary>Standing water that is not part of a river.</summary>
	public bool Sea => Wet && !River;

	/// <summary>A river's channel outside its lakes.</summary>
	public bool Stream => Wet && River && !Lake;

	/// <summary>A lake's water.</summary>
	public bool Pond => Wet && Lake;

	/// <summary>High ground.</summary>
	public bool Mountain => Height >= 160;

	/// <summary>A dry column of the given height.</summary>
	public static FarNature Dry(int height) => new(height, 92, false, false);
}

/// <summary>
/// The farlands rim's surface declared as data. Presets own biomes, <see cref="FarlandsNature"/>
/// owns the land - the real slab's shaped height, water level, rivers and lakes, read from a
/// terrain generator built without the farlands.
/// </summary>
public sealed class FarlandsNature
{
	private readonly TerrainGenerator _generator;
	private readonly RingsSnapshot _rings;

	private FarlandsNature(TerrainGenerator generator, RingsSnapshot rings)
	{
		_generator = generator;
		_rings = rings;
	}

	/// <summary>The real slab, rivers and lakes included - blocks until the river graph and
	/// its lakes are traced (<see cref="TerrainGenerator.PrepareRivers"/>).</summary>
	public static FarlandsNature Real(int seed)
	{
		TerrainGenerator generator = TerrainGenerator.WithoutFarlands(seed);
		// Tracing may finish on another thread; the loop below polls every 10 ms until
		// RiversReady, with no timeout.
		generator.PrepareRivers();
		while (!generator.RiversReady) Thread.Sleep(10);
		// The rings are snapshotted once here, so every later At call shapes against the same
		// rings.
		return new(generator, WorldRings.Snapshot);
	}

	/// <summary>The underlying slab generator - <c>ChunkTerrain</c> takes one directly.</summary>
	public TerrainGenerator Generator => _generator;

	/// <summary>
	/// The shaped surface of one rim column, as <see cref="TerrainGenerator.ShapeColumn"/>
	/// shapes it with an empty feature list and no isle - so this reads the slab's true
	/// water table, channel and lakebeds included.
	/// </summary>
	public FarNature At(int wx, int wz)
	{
		// The per-thread list is reused across calls, so it is cleared first; anything left from
		// an earlier call on this thread would otherwise be shaped in as a feature.
		List<WorldFeature> none = _none.Value!;
		none.Clear();
		// No isle, so the column is shaped as plain slab.
		IsleContext isle = new(false, default);
		// Only shape.Height, WaterLevel, River and Lake are read back; the two trailing outputs
		// are discarded.
		_generator.ShapeColumn(wx, wz, none, _rings, in isle, out ColumnShape shape, out _, out _);
		return new(shape.Height, shape.WaterLevel, shape.River, shape.Lake);
	}

	// ThreadLocal: nature may be read from several threads at once, and 'none'
	// is per-call scratch that must never be shared.
	private readonly System.Threading.ThreadLocal<List<WorldFeature>> _none = new(() => new());
}
