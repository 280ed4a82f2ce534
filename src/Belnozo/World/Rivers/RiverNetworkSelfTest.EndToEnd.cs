/*
 * Runs end-to-end checks on the river network, with test doubles for the tile source and the
 * terrain sampler. GateHoldsBuildsUntilRiversPublish drives an LodField through
 * GateWatchingTileSource while the generator's rivers are still building. It then polls until the
 * network is published and no tile is Queued or Building. LoweredLakesHoldTheirRims builds a fresh
 * drainage and network for each seed and reads carved columns around every lowered lake and every
 * breached basin. Each check prints its measurements, keeps only the first failure line, and
 * returns false on any breach or on too little evidence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Belnozo.World.Features;
using Silk.NET.Maths;
using Silk.NET.OpenGL;


namespace Belnozo.World.Rivers;

/// <summary>
/// End-to-end proof of the river network and every system built on it.
/// </summary>
public static partial class RiverNetworkSelfTest
{
	/// <summary>
	/// Searches outward from the origin, up to 4 km, for the first column the
	/// generator paints as river.
	/// </summary>
	internal static bool FindRiverColumn(TerrainGenerator generator, out int rx, out int rz)
	{
		// Rings grow by 16 blocks out to 4000. At radius 0 all sixteen angles land on the origin,
		// so the origin is tested first.
		for (int radius = 0; radius <= 4000; radius += 16)
		{
			for (int i = 0; i < 16; i++)
			{
				// Each step is a sixteenth of a full turn (22.5 degrees). For example, i = 4 gives
				// a quarter turn, so the point sits on the positive z axis at the current radius.
				float angle = i * 6.2831855f / 16;
				// The cast truncates toward zero, so the sampled points lie on whole-block columns
				// slightly inside the true circle.
				int x = (int)(radius * MathF.Cos(angle));
				int z = (int)(radius * MathF.Sin(angle));
				if (generator.IsRiver(x, z)) { rx = x; rz = z; return true; }
			}
		}
		// Both out values must be assigned on the failure path too. The origin is only a
		// placeholder here, and callers must check the returned false.
		rx = rz = 0;
		return false;
	}

	/// <summary>
	/// A tile source that counts, at every ask for the gate and every build,
	/// whether the rivers had been published yet.
	/// </summary>
	private sealed class GateWatchingTileSource : Belnozo.World.Lod.ILodTileSource
	{
		private readonly TerrainGenerator generator;
		private readonly Belnozo.World.Lod.LodSource inner;

		/// <summary>
		/// Counters are written with Interlocked and read with Volatile, because the field may ask
		/// for the gate and build from threads other than the one reading the counts.
		/// </summary>
		private int _askedBeforeReady;
		private int _builds;
		private int _buildsBeforeReady;

		public GateWatchingTileSource(TerrainGenerator generator, Belnozo.World.Lod.LodSource inner)
		{
			this.generator = generator;
			this.inner = inner;
		}

		/// <summary>Asks for the gate made before the rivers were published.</summary>
		public int AskedBeforeReady => Volatile.Read(ref _askedBeforeReady);
		public int Builds => Volatile.Read(ref _builds);
		public int BuildsBeforeReady => Volatile.Read(ref _buildsBeforeReady);

		public System.Threading.Tasks.Task WhenReadyToBuild()
		{
			// RiversReady is sampled at the moment of the ask. The real gate from the inner
			// LodSource is still returned, so the field waits exactly as it would in play.
			if (!generator.RiversReady) Interlocked.Increment(ref _askedBeforeReady);
			return inner.WhenReadyToBuild();
		}

		public Belnozo.World.Lod.LodTileMesh Build(
			TerrainGenerator g, Belnozo.World.Lod.LodTileKey key,
			Belnozo.World.Lod.LodBand band, BlockOverrides overrides)
			=> Arrive();

		public Belnozo.World.Lod.LodTileMesh BuildQuick(
			TerrainGenerator g, Belnozo.World.Lod.LodTileKey key,
			Belnozo.World.Lod.LodBand band, BlockOverrides overrides)
			=> Arrive();

		/// <summary>
		/// Both build paths count here and return an empty mesh, so the test measures only when
		/// builds arrive, never what they produce.
		/// </summary>
		private Belnozo.World.Lod.LodTileMesh Arrive()
		{
			Interlocked.Increment(ref _builds);
			if (!generator.RiversReady) Interlocked.Increment(ref _buildsBeforeReady);
			return new Belnozo.World.Lod.LodTileMesh();
		}
	}

	/// <summary>A source whose gate is a task the caller holds, counting asks and builds.</summary>
	private sealed class NeverReadyTileSource : Belnozo.World.Lod.ILodTileSource
	{
		/// <summary>
		/// The same caller-held task is returned from every ask, so the caller decides when, if
		/// ever, the gate opens.
		/// </summary>
		private readonly System.Threading.Tasks.Task gate;
		private int _builds;
		private int _asked;

		public NeverReadyTileSource(System.Threading.Tasks.Task gate) => this.gate = gate;

		public int Asked => Volatile.Read(ref _asked);
		public int Builds => Volatile.Read(ref _builds);

		public System.Threading.Tasks.Task WhenReadyToBuild()
		{
			Interlocked.Increment(ref _asked);
			return gate;
		}

		public Belnozo.World.Lod.LodTileMesh Build(
			TerrainGenerator g, Belnozo.World.Lod.LodTileKey key,
			Belnozo.World.Lod.LodBand band, BlockOverrides overrides)
		{
			Interlocked.Increment(ref _builds);
			return new Belnozo.World.Lod.LodTileMesh();
		}

		public Belnozo.World.Lod.LodTileMesh BuildQuick(
			TerrainGenerator g, Belnozo.World.Lod.LodTileKey key,
			Belnozo.World.Lod.LodBand band, BlockOverrides overrides)
		{
			Interlocked.Increment(ref _builds);
			return new Belnozo.World.Lod.LodTileMesh();
		}
	}

	/// <summary>
	/// What the fixture asks of the whole world: where it refused, the waters,
	/// the structures, and the placement counts.
	/// </summary>
	private sealed class FixtureAudit
	{
		public string Refused;
		public PlacementAudit.Tally Tally = new PlacementAudit.Tally();
		public int WetPlaces;
		public List<string> WetPoiLines = new List<string>();
		public List<string> WetPadLines = new List<string>();
		public int Mouths;
		public int Vaults;
		public int HighestRoof;
		public int Forts;
		public int FortsInWater;
		public int FortWallCellsInWater;
		public int FortWallsWithAGap;
		public int WorstFortCells;
		public string WorstFort;
		public string Structure = "";
		public List<string> OpenRoomLines = new List<string>();
	}

	/// <summary>
	/// Flat plains at a fixed height, river at every column whose x lies in [fromX, toX] inclusive,
	/// plus an optional lake disc round the origin.
	/// </summary>
	private sealed class BandRiverSampler : Belnozo.World.Features.ITerrainSampler
	{
		// flat terrain at a constant height, and a painted band of channel
		private readonly int groundHeight;
		private readonly int fromX;
		private readonly int toX;
		// a disc of lake round the origin; a radius of zero paints no lake
		private readonly int lakeRadius;

		public BandRiverSampler(int groundHeight, int fromX, int toX, int lakeRadius = 0)
		{
			this.groundHeight = groundHeight;
			this.fromX = fromX;
			this.toX = toX;
			this.lakeRadius = lakeRadius;
		}

		public int NaturalHeight(int wx, int wz) => groundHeight;
		public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

		public bool IsRiver(int wx, int wz)
			=> (wx >= fromX && wx <= toX) || IsLake(wx, wz);

		public bool IsLake(int wx, int wz)
			=> (long)wx * wx + (long)wz * wz <= (long)lakeRadius * lakeRadius && lakeRadius > 0;

		public int SeaLevel => 92;
	}

	/// <summary>
	/// A sampler over the real world's ground that sees no river anywhere.
	/// </summary>
	private sealed class WaterBlind : Belnozo.World.Features.ITerrainSampler
	{
		/// <summary>
		/// Heights and biomes come from the real generator, so anything sited through this sampler
		/// sees true ground but no water.
		/// </summary>
		private readonly TerrainGenerator generator;
		public WaterBlind(TerrainGenerator generator) => this.generator = generator;
		public int NaturalHeight(int wx, int wz) => generator.NaturalHeight(wx, wz);
		public Biome NaturalBiome(int wx, int wz) => generator.NaturalBiome(wx, wz);
		public bool IsRiver(int wx, int wz) => false;
		public int SeaLevel => 92;
	}

	/// <summary>
	/// Drives a far field over a world whose rivers are still building and
	/// checks that no tile build reaches the source before the network is published.
	/// </summary>
	internal static bool GateHoldsBuildsUntilRiversPublish()
	{
		// The first Update must happen before this seed's network is published; the check at 203
		// rejects a run where that did not hold.
		TerrainGenerator generator = new TerrainGenerator(FarCountryGateSeed);
		GateWatchingTileSource source = new GateWatchingTileSource(generator, new Belnozo.World.Lod.LodSource(generator, 4096));
		VoxelWorld world = new VoxelWorld((GL)null, FarCountryGateSeed);
		// The field is disposed when the method returns, whichever path it takes.
		using var field = new Belnozo.World.Lod.LodField(source, 2);

		Stopwatch clock = Stopwatch.StartNew();
		field.Update(generator, world, new System.Numerics.Vector3(16f, 96f, 16f), 16, 32, 0d, 0.35f);
		// The tile count is taken straight after the first Update, while the rivers are still
		// building, to prove that selection is not held behind the gate.
		int selected = field.Tiles.Count;
		if (generator.RiversReady)
		{
			Console.WriteLine($"    the network for seed {FarCountryGateSeed} was already published when the field first updated - nothing "
				+ "was held back, so this proves nothing (the seed must be one no earlier check builds)");
			return false;
		}
		if (selected == 0)
		{
			Console.WriteLine("    one Update on a world still building its rivers selected no tile at all - the gate is back in front of selection, where every view-distance check that updates once and then waits sees nothing");
			return false;
		}

		double? publishedAfter = null;
		DateTime deadline = DateTime.UtcNow.AddMinutes(2);
		// The loop runs until the network has been seen published and no tile is Queued or
		// Building, or until the two-minute deadline passes.
		while (DateTime.UtcNow < deadline
			&& (!publishedAfter.HasValue || field.Tiles.Values.Any(e => e.Status is Belnozo.World.Lod.LodTileStatus.Queued or Belnozo.World.Lod.LodTileStatus.Building)))
		{
			// Records the first time the network is seen ready, in seconds since the clock
			// started. Its resolution is about the 10 ms sleep.
			if (!publishedAfter.HasValue && generator.RiversReady)
				publishedAfter = clock.Elapsed.TotalSeconds;
			Thread.Sleep(10);
		}

		int pending = field.Tiles.Values.Count(e => e.Status is Belnozo.World.Lod.LodTileStatus.Queued or Belnozo.World.Lod.LodTileStatus.Building);
		Console.WriteLine($"    MEASURED: {selected} tile(s) selected by the first Update with the rivers still building; the network "
			+ $"published after {publishedAfter?.ToString("F1") ?? "never"} s; {source.AskedBeforeReady} build(s) held at the gate "
			+ $"before it opened; {source.Builds} build call(s) reached the source, {source.BuildsBeforeReady} of them before "
			+ $"the rivers were published (must be 0); {pending} tile(s) still Queued/Building");
		// A pass needs publication, at least one gate ask before it, at least one build, no build
		// before publication, and nothing left pending.
		return publishedAfter.HasValue && source.AskedBeforeReady > 0 && source.Builds > 0 && source.BuildsBeforeReady == 0 && pending == 0;
	}

	/// <summary>
	/// Builds the network for each lowered-lake seed and checks that a lake lowered
	/// for a village keeps its rim above the water, stays out of every keep-out,
	/// and that a basin breached for a village holds no lake at all.
	/// </summary>
	internal static bool LoweredLakesHoldTheirRims()
	{
		bool ok = true;
		int lowered = 0;
		int breached = 0;
		long rimColumns = 0;
		long rimUnder = 0;
		long wetRead = 0;
		long wetWrong = 0;
		long keepOutColumns = 0;
		long wetInKeepOut = 0;
		int villagesMet = 0;
		int villagesUnder = 0;
		string first = "";

		void Note(string line)
		{
			// Only the first failure line is kept, so the printed summary stays one line long.
			if (first.Length == 0) first = line;
		}

		foreach (int seed in LoweredLakeSeeds)
		{
			TerrainGenerator generator = new TerrainGenerator(seed);
			DrainageBuildOptions options = DrainageBuildOptions.Default;
			options.HalfExtent = VillageWindow;
			// Both builds bypass the caches, so each seed is measured on a fresh network built
			// with the half extent set to VillageWindow.
			Drainage drainage = DrainageCache.BuildUncached(generator, WorldRings.Snapshot, generator.NetworkLandform, options);
			RiverNetwork network = RiverNetworkCache.BuildUncached(drainage, generator, WorldRings.Snapshot, 0, SitingContext.NoLayouts);
			int half = network.Lattice.HalfExtent;
			var rim = new List<(int, int, int, int)>();

			foreach (LakeWater lake in network.Lakes)
			{
				int natural = drainage.Depressions[lake.Depression].Level;
				// A lake counts as lowered only if its yielded level is below the depression's
				// natural level and it still has wet cells. For example, natural 110 with yield
				// 104 counts, while yield 110 is skipped.
				if (!network.Stats.YieldLevels.TryGetValue(lake.Depression, out int yielded) || yielded >= natural || lake.WetCells == 0)
					continue;

				lowered++;
				int level = lake.Level;
				LakeRimColumns(network, in lake, rim);
				foreach (var (x, z, _, _) in rim)
				{
					rimColumns++;
					// A rim column whose carved ground lies below the lake level would let the
					// lowered water spill over.
					int ground = generator.CarveOn(network, x, z).Height;
					if (ground < level)
					{
						rimUnder++;
						Note($"seed {seed}: the rim of a lake lowered {natural} -> {level} stands at {ground} at ({x},{z})");
					}
				}

				int cells = lake.CellsX * lake.CellsZ;
				// Wet-cell reads are thinned to about 400 samples. For example, 40 x 40 = 1600
				// cells gives stride 2, so every second cell is read on each axis; under 400 cells
				// the stride is 1.
				int stride = Math.Max(1, (int)MathF.Sqrt(cells / 400f));
				for (int cz = 0; cz < lake.CellsZ; cz++)
				{
					for (int cx = 0; cx < lake.CellsX; cx++)
					{
						// Cells are 4 blocks wide. Adding 2 takes the cell centre, and subtracting
						// half moves it into world coordinates; for example, cell 0 with half 1024
						// maps to -1022.
						int wx = (lake.CellX0 + cx) * 4 + 2 - half;
						int wz = (lake.CellZ0 + cz) * 4 + 2 - half;
						// Cells whose lake level differs from this lake's level are dry or belong
						// to another lake, so they are skipped.
						if (network.LakeLevel(wx, wz) != level) continue;

						// The keep-out test runs on every wet cell, not just the strided ones.
						if (network.KeepOutAt(wx, wz) is SettlementSite site)
						{
							wetInKeepOut++;
							Note($"seed {seed}: a wet cell at ({wx},{wz}), inside the keep-out of the village at ({site.X},{site.Z})");
						}
						if (cx % stride == 0 && cz % stride == 0)
						{
							wetRead++;
							ColumnShape shape = generator.CarveOn(network, wx, wz);
							// A correct wet cell carves as lake, with water at the lowered level
							// and ground at most level - 1.
							if (!shape.Lake || shape.WaterLevel != level || shape.Height > level - 1)
							{
								wetWrong++;
								Note($"seed {seed}: a wet cell of a lake lowered {natural} -> {level} at ({wx},{wz}) carves Lake={shape.Lake}, "
									+ $"water {shape.WaterLevel}, ground {shape.Height}");
							}
						}
					}
				}

				int reach = (int)MathF.Ceiling(363f);
				// The lake's cell box is widened by the reach on every side and converted to world
				// coordinates.
				int x0 = lake.CellX0 * 4 - half - reach;
				int z0 = lake.CellZ0 * 4 - half - reach;
				int x1 = (lake.CellX0 + lake.CellsX) * 4 - half + reach;
				int z1 = (lake.CellZ0 + lake.CellsZ) * 4 - half + reach;
				// Each village is counted at most once per lake.
				var met = new HashSet<(int, int)>();
				for (int wz = z0; wz <= z1; wz += 4)
				{
					for (int wx = x0; wx <= x1; wx += 4)
					{
						if (network.KeepOutAt(wx, wz) is not SettlementSite site) continue;
						keepOutColumns++;
						if (generator.CarveOn(network, wx, wz).Lake)
						{
							wetInKeepOut++;
							Note($"seed {seed}: lake water at ({wx},{wz}), inside the keep-out of the village at ({site.X},{site.Z})");
						}
						// A village meets the lake when one of its keep-out columns has landform
						// below the natural level. Its ground must then stand at least 2 above the
						// lowered level; GroundY 100 allows level 98 but fails level 99.
						if (generator.LandformHeight(wx, wz) <= natural - 1 && met.Add((site.X, site.Z)))
						{
							villagesMet++;
							if (level > site.GroundY - 2)
							{
								villagesUnder++;
								Note($"seed {seed}: the village at ({site.X},{site.Z}) stands at {site.GroundY}, the lake beside it at {level}");
							}
						}
					}
				}
			}

			for (int d = 0; d < network.Depressions.Length && d < drainage.Depressions.Length; d++)
			{
				// A depression is counted as breached when drainage marks it as a lake but the
				// network no longer does.
				if (drainage.Depressions[d].Kind != DepressionKind.Lake || network.Depressions[d].Kind == DepressionKind.Lake)
					continue;

				breached++;
				if (network.Lakes.Any(l => l.Depression == d))
				{
					wetWrong++;
					Note($"seed {seed}: depression {d}, breached for a village, still publishes a lake");
				}
				// Every drainage lattice node of the breached depression is read, without a
				// stride, and none may carve lake water.
				for (int i = 0; i < drainage.DepId.Length; i++)
				{
					if (drainage.DepId[i] != d) continue;
					int wx = drainage.Lattice.WorldX(i);
					int wz = drainage.Lattice.WorldZ(i);
					if (generator.CarveOn(network, wx, wz).Lake)
					{
						wetWrong++;
						Note($"seed {seed}: lake water carved at ({wx},{wz}) in depression {d}, which the yield breached");
					}
				}
			}
		}

		Console.WriteLine($"    seeds {string.Join(", ", LoweredLakeSeeds)} at Window={VillageWindow}, no layouts: {lowered} lake(s) lowered "
			+ $"for a village [floor 5], {breached} breached");
		Console.WriteLine($"      rim columns {rimColumns:N0}, standing under the lowered level {rimUnder} [gate 0]; wet cells read {wetRead:N0}, "
			+ $"carved off the lowered level (or a breached basin still wet) {wetWrong} [gate 0]");
		Console.WriteLine($"      keep-out columns over the lakes' boxes {keepOutColumns:N0} (stride 4), and every wet cell: lake water inside a keep-out {wetInKeepOut} [gate 0]; "
			+ $"villages that met a lowered lake {villagesMet}, standing under L + 2 {villagesUnder} [gate 0]"
			+ (first.Length > 0 ? " - first: " + first : ""));
		if (rimUnder > 0 || wetWrong > 0 || wetInKeepOut > 0 || villagesUnder > 0)
			ok = false;
		// Fewer than five lowered lakes, or an empty sample in any category, fails the check,
		// because that evidence is too thin to prove anything.
		if (lowered < 5 || rimColumns == 0 || wetRead == 0 || keepOutColumns == 0 || villagesMet == 0)
		{
			Console.WriteLine($"      TOO LITTLE TO MEAN ANYTHING: {lowered} lowered, {rimColumns} rim columns, {wetRead} wet cells, {keepOutColumns} keep-out columns, {villagesMet} villages met");
			ok = false;
		}
		return ok;
	}
}
