namespace Belnozo.World;

using System;
using System.Collections.Generic;

using Belnozo.World.Features;

/// <summary>
/// A wall read: stamps a VillageWallFeature on a plains site into chunks and
/// prints a course of it as blocks, the face from the field and a plan.
/// </summary>
internal static class WallReport
{
	/// <summary>
	/// The site, seed and style are fixed, so only the cell count, gate and ruin flag change what
	/// gets printed.
	/// </summary>
	public static void Draw(int cells, int gate, bool ruined)
	{
		TerrainGenerator generator = new(90210);
		Features.SettlementSite site = new() { X = 0, Z = 0, Radius = 100, GroundY = generator.NaturalHeight(0, -30), Biome = Biome.Plains, Name = "Walled" };

		// Cells run from -cells/2 to cells/2 along x, all at z -30
		int half = cells / 2;
		// Cells run along x only, so the wall is one straight run at z -30 and its width is
		// half*2+1 cells.
		List<(int X, int Z)> cellsList = [];
		for (int x = -half; x <= half; x++)
			cellsList.Add((x, -30));
		VillageWallFeature wall = new(site, generator, BuildStyle.ForBiome(Biome.Plains), cellsList, [(gate, -30)], ruined);

		Dictionary<(int, int, int), Chunk> chunks = [];
		BlockType At(int wx, int wy, int wz)
		{
			(int cx, int cy, int cz) = (VoxelWorld.FloorDiv(wx, 32), VoxelWorld.FloorDiv(wy, 32), VoxelWorld.FloorDiv(wz, 32));
			// A chunk that was never stamped reads as air, so anything outside the stamped bounds
			// prints as empty.
			return chunks.TryGetValue((cx, cy, cz), out Chunk c) ? c.Raw[Chunk.Index(wx - c.OriginX, wy - c.OriginY, wz - c.OriginZ)] : BlockType.Air;
		}
		char Face(int x, int y)
		{
			// Scans from the field side (lower z) towards the village, so the face shows the first
			// solid block on each column.
			for (int z = -36; z <= -24; z++)
			{
				BlockType block = At(x, y, z);
				if (block != BlockType.Air) return Ink(block);
			}
			return '.';
		}

		// Sixteen chunk rows cover y 0 to 511, so the wall is stamped whatever its height is.
		for (int cy = 0; cy < 16; cy++)
			for (int cz = VoxelWorld.FloorDiv(wall.Bounds.MinZ, 32); cz <= VoxelWorld.FloorDiv(wall.Bounds.MaxZ, 32); cz++)
				for (int cx = VoxelWorld.FloorDiv(wall.Bounds.MinX, 32); cx <= VoxelWorld.FloorDiv(wall.Bounds.MaxX, 32); cx++)
				{
					Chunk chunk = new(new ChunkPos(cx, cy, cz));
					wall.Stamp(chunk);
					chunks[(cx, cy, cz)] = chunk;
				}

		// One above the surface height at the middle of the run; the face and plan rows are
		// offsets from it.
		int ground = VillageGroundFeature.HeightAt(generator, site, 0, -30) + 1;
		Console.WriteLine($"{wall.PieceCount} pieces on {wall.ColumnCount} columns, {cells} cells drawn with a gate at {gate}{(ruined ? ", RUINED" : "")}; ground about {ground}");
		Console.WriteLine();

		// The face, looking at it from the field
		Console.WriteLine("  the field side, looking at the wall:");
		// Top to bottom, from 19 above ground down to 2 below it, so the wall prints upright.
		for (int y = ground + 11 + 4 + 4; y >= ground - 2; y--)
		{
			System.Text.StringBuilder row = new($"  {y,3} ");
			// x runs from high to low because the field looks at the wall from -z, which mirrors
			// the x axis.
			for (int x = half; x >= -half; x--)
				row.Append(Face(x, y));
			string line = row.ToString().TrimEnd();
			// Six characters is the label alone, so rows with nothing after trimming are dropped.
			if (line.Length > 6) Console.WriteLine(line);
		}

		// And a plan one course above the deck, the village at the bottom
		Console.WriteLine();
		Console.WriteLine($"  a plan one course above the deck (y {ground + 6 + 1}), the village at the bottom:");
		// Rows are printed in rising z, so the field (-z) is at the top and the village is at the
		// bottom.
		for (int z = -35; z <= -24; z++)
		{
			System.Text.StringBuilder row = new($"  {z,3} ");
			for (int x = half; x >= -half; x--)
				row.Append(Ink(At(x, ground + 6 + 1, z)));
			Console.WriteLine(row.ToString().TrimEnd());
		}
	}

	private static char Ink(BlockType block) => block switch
	{
		BlockType.Air => '.',
		BlockType.Cobble => '#',
		BlockType.Stone => '=',
		BlockType.Sandstone => '#',
		BlockType.Clay => '=',
		BlockType.MossStone => 'm',
		BlockType.Door => '+',
		BlockType.Lantern => '*',
		_ => 'o',
	};
}
