using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using Belnozo.Core.WorldBoss;

namespace Belnozo.World.Farlands;

/// <summary>
/// The arena's version of the probe. The boss fight places its arena by eye, so it ---
/// <b>and the world boss it houses</b> --- can stand on a mountain, or inside the ground, out over the sea, deep in
/// the Farlands, and we would never know. This finds the site the boss will get at many points, and judges what is
/// there: standing on the ground, standing in it, in the <b>path</b> the boss advances along.
/// </summary>
internal static class FarlandsArenaProbe
{
	/// <summary>The arena's radius in voxels, its scale, and the top of its legs.</summary>
	private static (int Radius, float Big, float LegTop) Sizes()
	{
		const float radius = 76f;
		// The scale is the radius over 38, so a radius of 76 gives 2.
		float b = radius / 38f;
		return ((int)MathF.Round(WorldScale.ToVoxels(WorldBossArena.RadiusMetresFor(radius))),
			b,
			23.6f * b + 0.55f * radius);
	}

	/// <summary>Finds arenas from <paramref name="n"/> points drawn inside the world's edge and judges each.</summary>
	public static Result Probe(TerrainGenerator generator, int n, int drawSeed = 667210, int sample = 1)
	{
		var result = new Result();
		var draw = new FarlandsSelfTest.SplitMix((ulong)drawSeed);
		var (radius, big, legTop) = Sizes();
		float half = WorldRings.EdgeRadiusVoxels - 500f;
		for (int i = 0; i < n; i++)
		{
			// The square root of a uniform fraction spreads the points evenly over the disc's area
			// rather than bunching them near the middle; the distance stays within half, 500
			// voxels inside the world's edge.
			double distance = Math.Sqrt(draw.Next() % 1_000_000UL / 1e6) * half;
			// 6283185 millionths is just under two pi, so the angle covers one full turn.
			double angle = draw.Next() % 6283185UL / 1e6;
			var (x, z) = FarlandsSelfTest.OnCircle(distance, angle);
			var p = new Vector3(x, 0, z);
			var arena = WorldBossArena.Find(generator, p, 76f, legTop);
			Judge(generator, arena, radius, big, result, $"from ({p.X:0},{p.Z:0})", sample);
		}
		return result;
	}

	/// <summary>Judges an arena that has been found --- whether found from a point or given by its middle.</summary>
	internal static void Judge(TerrainGenerator g, WorldBossArena arena, int radius, float big, Result into, string label, int sample = 1)
	{
		into.Finds++;
		into.Arenas.Add(arena);
		if (arena.Isle.HasValue)
		{
			into.Beside++;
		}
		else
		{
			into.OverGround++;
		}
		into.DeckLow = Math.Min(into.DeckLow, arena.DeckTop);
		into.DeckHigh = Math.Max(into.DeckHigh, arena.DeckTop);

		// the lowest and highest block of the arena in each column
		var measured = new Dictionary<(int, int), (int Low, int High)>();
		foreach (var (x, y, z, _) in arena.Blocks(arena.StableSeed))
		{
			if (!measured.TryGetValue((x, z), out var r))
			{
				r = (y, y);
			}
			measured[(x, z)] = (Math.Min(r.Low, y), Math.Max(r.High, y));
		}
		int touching = 0, under = 0, firstX = 0, firstZ = 0;
		foreach (var ((x, z), (low, high)) in measured)
		{
			// With sample a power of two, only columns whose x and z are both multiples of it are
			// checked; sample 1 checks every column, while other values skip columns and do not
			// follow this rule.
			if (((x | z) & (sample - 1)) != 0)
			{
				continue;
			}
			var column = g.ShapedColumn(x, z);
			// Columns with a negative height have no ground to test and are passed over.
			if (column.Height < 0)
			{
				continue;
			}
			// A floor at or below zero counts as starting from zero.
			int floor = column.Floor <= 0 ? 0 : column.Floor;
			// Ground touches when its span from floor to height overlaps the arena's span in that
			// column from low to high.
			if (column.Height >= low && floor <= high)
			{
				if (touching++ == 0)
				{
					(firstX, firstZ) = (x, z);
				}
			}
			else if (floor > arena.DeckTop)
			{
				under++;
			}
		}

		// the same for the PATH the boss advances along, forward from the middle
		int backEdge = arena.DeckTop - WorldBossArena.LensDepthFor(radius) - 6;
		// This is the heading turned a quarter turn in the ground plane, so the corridor is swept
		// sideways across it.
		var across = new Vector3(-arena.Toward.Z, 0, arena.Toward.X);
		float eager = WorldScale.ToVoxels(105f * big);
		float reach = WorldScale.ToVoxels(25f * big);
		int inCorridor = 0;
		// The corridor is sampled on a 16-voxel grid, reaching eager forward and reach to each
		// side. Each hit is one sample, not one column of the arena.
		for (float s = 0; s <= eager; s += 16)
		{
			for (float t = -reach; t <= reach; t += 16)
			{
				var p = arena.Middle + arena.Toward * s + across * t;
				if (g.ShapedColumn((int)p.X, (int)p.Z).Height >= backEdge)
				{
					inCorridor++;
				}
			}
		}
		if (touching > 0)
		{
			into.Touching++;
			into.Note($"{label}: the arena at ({arena.Middle.X:0},{arena.Middle.Z:0}) deck {arena.DeckTop} touches ground in {touching} columns (first at ({firstX},{firstZ}))");
		}
		if (under > 0)
		{
			into.Under++;
		}
		if (inCorridor > 0)
		{
			into.InCorridor++;
			into.Note($"{label}: the arena at ({arena.Middle.X:0},{arena.Middle.Z:0}) deck {arena.DeckTop}: ground in {inCorridor} samples of the boss's corridor");
		}
	}

	/// <summary>
	/// <c>--farlandsarena seed [n=200] [nofix=0|1] [at=x,z] [cut=file.png]</c> ---
	/// nofix generates the world without the boss's ground probe (<c>BossNoProbe</c>); at judges the one arena found
	/// from the given point; cut= writes the arena stepped out in the direction the boss faces.
	/// </summary>
	public static int Run(string[] args)
	{
		// With the invariant culture, the at= numbers parse with a dot, and the printed numbers
		// also use a dot.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		var positional = args.Skip(1).Where(a => !a.Contains('=')).ToList();
		// A repeated key makes ToDictionary throw. Each argument is split at its first '=', so a
		// value may hold further '='.
		var named = args.Skip(1).Where(a => a.Contains('=')).ToDictionary(
			a => a[..a.IndexOf('=')].ToLowerInvariant(), a => a[(a.IndexOf('=') + 1)..]);
		if (positional.Count < 1 || !int.TryParse(positional[0], out int seed))
		{
			Console.WriteLine("Usage: Belnozo [--farlands] --farlandsarena seed [n=200] [nofix=0|1] [at=x,z] [cut=file.png]");
			return 2;
		}
		int n = named.TryGetValue("n", out string? ns) && int.TryParse(ns, out int parsed) ? parsed : 200;
		// Any nofix value other than "0" turns the fault on, and so does an empty one.
		bool nofix = named.TryGetValue("nofix", out string? nofixText) && nofixText != "0";
		var generator = nofix ? TerrainGenerator.WithFarlandsFault(seed, FarFault.BossNoProbe) : new TerrainGenerator(seed);
		// The rivers are prepared before any column is shaped.
		generator.PrepareRivers().Wait();

		var timer = Stopwatch.StartNew();
		if (named.TryGetValue("at", out string? at))
		{
			var parts = at.Split(',');
			// An at= without a comma, or with a part that is not a number, throws here.
			var point = new Vector3(float.Parse(parts[0]), 0, float.Parse(parts[1]));
			var (radius, big, legTop) = Sizes();
			var arena = WorldBossArena.Find(generator, point, 76f, legTop);
			var one = new Result();
			Judge(generator, arena, radius, big, one, $"from ({point.X:0},{point.Z:0})");
			Console.WriteLine($"Arena from ({point.X:0},{point.Z:0}): middle ({arena.Middle.X:0},{arena.Middle.Y:0},{arena.Middle.Z:0}), deck {arena.DeckTop}, radius {arena.Radius}, toward ({arena.Toward.X:0.00},{arena.Toward.Z:0.00}), " +
				(arena.Isle is Vector3 isle ? $"beside the island at ({isle.X:0},{isle.Z:0}) deck {isle.Y - 1:0}" : "over the ground, no island") +
				$"; touches ground: {one.Touching}, ground over it: {one.Under}, ground in the corridor: {one.InCorridor}");
			foreach (string s in one.Examples)
			{
				Console.WriteLine("  " + s);
			}
			if (named.TryGetValue("cut", out string? cutfile))
			{
				Cut(generator, arena, cutfile);
			}
			return 0;
		}
		// The draw seed is fixed, so the same seed and n always give the same points.
		var result = Probe(generator, n, 667210);
		Console.WriteLine(result.Finds + $" arenas found from {n} points" + (nofix ? " WITHOUT the ground probe (BossNoProbe)" : "") +
			$" in {timer.Elapsed.TotalSeconds:0.0} s: {result.Beside} beside an island, {result.OverGround} over the ground; " +
			$"decks {result.DeckLow}..{result.DeckHigh}; the arena TOUCHES ground in {result.Touching}, has ground OVER it in {result.Under}, ground in the boss's CORRIDOR in {result.InCorridor}");
		foreach (string s in result.Examples)
		{
			Console.WriteLine("  " + s);
		}
		return 0;
	}

	/// <summary>Stops at eight examples; every arena it finds, kept.</summary>
	internal sealed class Result
	{
		/// <summary>
		/// DeckLow starts at int.MaxValue so the first deck replaces it. With no finds, the range
		/// prints unchanged.
		/// </summary>
		public int Finds, Beside, OverGround, Touching, Under, InCorridor, DeckLow = int.MaxValue, DeckHigh;
		public readonly List<string> Examples = [];
		public readonly List<WorldBossArena> Arenas = [];
		public void Note(string s)
		{
			if (Examples.Count < 8)
			{
				Examples.Add(s);
			}
		}
	}

	/// <summary>A vertical cut along the direction the arena faces, through its middle.</summary>
	private static void Cut(TerrainGenerator generator, WorldBossArena arena, string path)
	{
		var blocks = new Dictionary<(int, int, int), BlockType>();
		foreach (var (x, y, z, block) in arena.Blocks(arena.StableSeed))
		{
			blocks[(x, y, z)] = block;
		}
		var chunks = new ConcurrentDictionary<ChunkPos, Chunk>();
		BlockType At(int x, int y, int z)
		{
			// Outside heights 0 to 511 a block is read as air, and no chunk is generated for it.
			if (y is < 0 or >= 512)
			{
				return BlockType.Air;
			}
			// Chunks are 32 on a side and are made once per position, since Parallel.For reads
			// them from many threads. The shifts and masks also work for negative coordinates.
			return chunks.GetOrAdd(new ChunkPos(x >> 5, y >> 5, z >> 5), p =>
			{
				var c = new Chunk(p);
				generator.Generate(c);
				return c;
			}).Get(x & 31, y & 31, z & 31);
		}

		const int width = 1400, height = 480;
		var pixels = new byte[width * height * 3];
		// The cut starts 500 voxels behind the middle, so over 1400 pixels it runs 900 voxels
		// ahead of it.
		var a = new Vector2(arena.Middle.X - arena.Toward.X * 500, arena.Middle.Z - arena.Toward.Z * 500);
		var along = new Vector2(arena.Toward.X, arena.Toward.Z);
		var toward = new Vector2(-along.Y, along.X);
		Parallel.For(0, width, i =>
		{
			for (int y = 0; y <= 479; y++)
			{
				var colour = new Vector3(0.62f, 0.78f, 0.93f);
				// Nine slices, from -4 to 4 across the heading, are tried front to back. The first
				// drawn block sets the pixel and is darkened by its depth: o = -4 gives a factor
				// of 1.15, o = 4 gives about 0.79.
				for (int o = -4; o <= 4; o++)
				{
					var p = a + along * i + toward * o;
					int x = (int)MathF.Floor(p.X), z = (int)MathF.Floor(p.Y);
					bool faulted = blocks.TryGetValue((x, y, z), out var faulted_);
					var block = faulted ? faulted_ : At(x, y, z);
					if (Blocks.Draws(block))
					{
						var tone = Blocks.Palette[(byte)block] * (1.15f - 0.4f * (o + 4) / 9f);
						// The arena's own blocks are tinted a quarter of the way toward yellow to
						// tell them from the terrain.
						colour = faulted ? Vector3.Lerp(tone, new Vector3(1.0f, 0.9f, 0.3f), 0.25f) : tone;
						break;
					}
				}
				var rgb = Vector3.Clamp(colour, Vector3.Zero, Vector3.One) * 255f;
				// Rows are written bottom-up so that y = 0 lands on the image's last row.
				int q = ((height - 1 - y) * width + i) * 3;
				pixels[q] = (byte)rgb.X;
				pixels[q + 1] = (byte)rgb.Y;
				pixels[q + 2] = (byte)rgb.Z;
			}
		});
		PngFile.Write(path, width, height, pixels);
		Console.WriteLine($"  cut along the heading -> {path}");
	}
}
