/*
 * Builds per-column surface snapshots and road cell lists for homestead self-tests. RoadsGround
 * regenerates, in parallel, each 32-block chunk stack covering a region, then records for each
 * in-region column its surface height, the block at that height, a hash of the loaded column and
 * whether the three blocks above are allowed types. RoadsOn turns stroke tuples into canonical
 * road cells.
 */
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
	/// <summary>Surface column facts captured from freshly generated terrain.</summary>
	private static Dictionary<(int X, int Z), RoadsColumn> RoadsGround(
		TerrainGenerator g, RectI region, bool trees = true, int below = 16, int above = 48)
	{
		int minH = int.MaxValue, maxH = int.MinValue;
		for (int z = region.MinZ; z <= region.MaxZ; z += 8)
		for (int x = region.MinX; x <= region.MaxX; x += 8)
		{
			int h = g.GetHeight(x, z);
			if (h < minH) minH = h;
			if (h > maxH) maxH = h;
		}
		// Vertical chunk range covers the sampled heights padded by below and above, clamped to
		// 0..15; e.g. minH 60 and maxH 90 give FloorDiv(44,32)=1 through FloorDiv(138,32)=4.
		int cy0 = Math.Max(0, VoxelWorld.FloorDiv(minH - below, 32));
		int cy1 = Math.Min(15, VoxelWorld.FloorDiv(maxH + above, 32));
		var keys = new List<(int, int)>();
		for (int cz = VoxelWorld.FloorDiv(region.MinZ, 32); cz <= VoxelWorld.FloorDiv(region.MaxZ, 32); cz++)
		for (int cx = VoxelWorld.FloorDiv(region.MinX, 32); cx <= VoxelWorld.FloorDiv(region.MaxX, 32); cx++)
			keys.Add((cx, cz));
		var found = new System.Collections.Concurrent.ConcurrentDictionary<(int X, int Z), RoadsColumn>();
		Parallel.ForEach(keys, key =>
		{
			var cols = new Chunk[cy1 - cy0 + 1];
			for (int cy = cy0; cy <= cy1; cy++) { cols[cy - cy0] = new Chunk(new ChunkPos(key.Item1, cy, key.Item2)); g.Generate(cols[cy - cy0]); }
			for (int cz = 0; cz < 32; cz++)
			for (int cx = 0; cx < 32; cx++)
			{
				int wx = key.Item1 * 32 + cx, wz = key.Item2 * 32 + cz;
				if (!region.Contains(wx, wz)) continue;
				// Folds every block byte of the stack, bottom to top, by xor then multiply, so any
				// block change in the column alters the hash.
				ulong hash = 14695981039346656037UL;
				int y = g.GetHeight(wx, wz);
				int yCy = VoxelWorld.FloorDiv(y, 32);
				var ground = yCy >= cy0 && yCy <= cy1 ? cols[yCy - cy0].Get(cx, y - yCy * 32, cz) : BlockType.Air;
				for (int cy = cy0; cy <= cy1; cy++)
					for (int yy = 0; yy < 32; yy++)
					{
						var b = cols[cy - cy0].Get(cx, yy, cz);
						// With trees off, tree parts hash as air, so tree placement leaves the
						// hash unchanged.
						if (!trees && Blocks.IsTreePart(b)) b = BlockType.Air;
						hash = (hash ^ (byte)b) * 1099511628211UL;
					}
				bool clear = true;
				for (int h2 = y + 1; h2 <= y + 3 && clear; h2++)
				{
					int hCy = VoxelWorld.FloorDiv(h2, 32);
					// A height above or below the loaded chunks counts as not clear.
					clear = hCy >= cy0 && hCy <= cy1
						&& cols[hCy - cy0].Get(cx, h2 - hCy * 32, cz) is (BlockType)12 or (BlockType)13 or BlockType.BarkOak;
				}
				found[(wx, wz)] = new RoadsColumn(y, ground, hash, clear);
			}
		});
		return new(found);
	}

	/// <summary>Canonical road cells laid down by the given strokes.</summary>
	private static List<CellRun> RoadsOn(HomesteadRecord record, params (int A, int B, int C, int D, int Width)[] strokes)
	{
		var cells = new List<CellRun>();
		foreach (var s in strokes) cells.AddRange(HomesteadRoads.Stroke((s.A, s.B), (s.C, s.D), s.Width));
		return HomesteadRoads.Canonical(cells);
	}
}
