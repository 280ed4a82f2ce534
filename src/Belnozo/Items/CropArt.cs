namespace Belnozo.Items;

using Belnozo.World;

/// <summary>
/// What a planted crop is made of.
///
/// Crops were one flat green column however tall they'd grown, which is why they
/// read as binary rather than as a process. This is the plant as it is IN the
/// world: <see cref="StageOf"/> decides which of three forms is on the block.
///
/// The cells are <see cref="AssetCellData"/>, the same kind of cells the player
/// builds with; what differs is only that these are computed rather than chosen.
/// </summary>
public static class CropArt
{
	public const string Prefix = "crop:";

	/// <summary>
	/// The fraction grown at which the seedling gives way to the plant.
	/// </summary>
	public const float GrowingAt = 0.34f;

	/// <summary>
	/// Which form the plant is in, given what's left of it: 0 seedling, 1 growing, 2 ripe.
	/// </summary>
	public static int StageOf(float remaining, float total)
	{
		// Nothing left to grow means ripe, whatever the total says, so a remaining of zero or less
		// is always stage 2.
		if (remaining <= 0f) return 2;
		// The total is floored at one so a zero or negative total can't divide by zero. With
		// remaining 6 of total 10 the plant is 0.4 grown, past 0.34, so it is stage 1.
		return 1f - remaining / MathF.Max(1f, total) < GrowingAt ? 0 : 1;
	}

	public static string PropId(CropKind kind, int stage)
		=> $"{Prefix}{kind}:{Math.Clamp(stage, 0, 2)}";

	public static bool TryParse(string assetId, out CropKind kind, out int stage)
	{
		// The out values are set before any check so a failed parse still leaves them assigned.
		kind  = CropKind.Flax;
		stage = 0;
		// Ordinal, so the prefix match never depends on the current culture.
		if (!assetId.StartsWith(Prefix, StringComparison.Ordinal)) return false;
		// The id must be exactly kind and stage after the prefix: "crop:Flax:1" splits into two
		// parts, and a third colon fails the parse.
		var parts = assetId[Prefix.Length..].Split(':');
		// A stage outside 0 to 2 is refused here, though PropId clamps one into range, so only ids
		// PropId could have written parse.
		return parts.Length == 2
			&& Enum.TryParse(parts[0], out kind)
			&& int.TryParse(parts[1], out stage) && stage is >= 0 and <= 2;
	}

	/// <summary>
	/// The cells of a crop asset id, or null if it isn't one.
	/// </summary>
	public static List<AssetCellData>? CellsFor(string assetId)
		=> TryParse(assetId, out var kind, out var stage) ? Cells(kind, stage) : null;

	/// <summary>
	/// Height of the asset in blocks, derived from its cells: four voxels to a block.
	/// </summary>
	public static int HeightVoxels(CropKind kind, int stage)
		=> Math.Max(1, (Cells(kind, stage).Max(c => c.Y) + 4) / 4);

	/// <summary>
	/// The cells of one stage of one crop.
	///
	/// Authored as a plant standing on its own origin and shifted flat afterwards,
	/// since what these make is a footprint on the ground.
	/// </summary>
	public static List<AssetCellData> Cells(CropKind kind, int stage)
	{
		var cells = new List<AssetCellData>();
		void Put(int x, int y, int z, BlockType block) => cells.Add(new() { X = x, Y = y, Z = z, Block = block });
		void Stem(int x, int z, int height, BlockType block)
		{
			for (int y = 0; y < height; y++) Put(x, y, z, block);
		}
		// Any stage out of range is clamped, so every stage draws one of the three forms and the
		// cells list is never empty.
		stage = Math.Clamp(stage, 0, 2);

		switch (kind)
		{
			// Chosen at garden scale: a crop is a footprint on a plot, and a
			// towering flax plant would read as a small tree rather than a field.
			case CropKind.Flax:
				if (stage == 0)
				{
					Stem(1, 1, 2, BlockType.Fern);
					Put(2, 0, 2, BlockType.Reed);
				}
				else if (stage == 1)
				{
					Stem(1, 1, 6, BlockType.Fern);
					Stem(2, 2, 4, BlockType.Fern);      // flax branches well before it blooms
					Put(2, 2, 1, BlockType.Reed);
					Put(0, 3, 1, BlockType.Reed);       // leaves, one to a side
					Put(1, 4, 2, BlockType.Reed);
				}
				else
				{
					Stem(1, 1, 9, BlockType.Fern);
					Stem(2, 2, 7, BlockType.Fern);
					Put(2, 2, 1, BlockType.Reed);
					Put(0, 4, 1, BlockType.Reed);
					Put(1, 5, 2, BlockType.Reed);
					Put(1, 9, 1, BlockType.FlowerGold);          // the crowns: a gold heart, petals ringing it
					Put(0, 9, 1, BlockType.FlaxBloom);
					Put(2, 9, 1, BlockType.FlaxBloom);
					Put(1, 9, 0, BlockType.FlaxBloom);
					Put(1, 9, 2, BlockType.FlaxBloom);
					Put(1, 10, 1, BlockType.FlaxBloom);
					Put(2, 7, 2, BlockType.FlowerGold);          // the second spray's star
					Put(3, 7, 2, BlockType.FlaxBloom);
					Put(2, 7, 3, BlockType.FlaxBloom);
					Put(2, 8, 2, BlockType.FlaxBloom);
				}
				break;

			// Spinach: a low rosette of leaves rather than anything that gets tall,
			// so it reads as a bed of greens.
			case CropKind.Spinach:
				if (stage == 0)
				{
					Put(1, 0, 1, BlockType.Reed);       // two bright voxels say "green"
					Put(2, 0, 2, BlockType.Reed);
				}
				else if (stage == 1)
				{
					// a ring of eight leaves around a two-voxel heart
					foreach (var (x, z) in new[] { (1, 0), (2, 0), (0, 1), (3, 1), (0, 2), (3, 2), (1, 3), (2, 3) })
						Put(x, 0, z, BlockType.Fern);
					Put(1, 1, 1, BlockType.Reed);
					Put(2, 1, 2, BlockType.Reed);
				}
				else
				{
					// a full bed of twelve leaves, a second layer above it and a heart
					// on top, so a ripe crop reads as a bigger plant rather than a
					// differently-shaped one
					for (int x = 0; x < 4; x++)
						for (int z = 0; z < 4; z++)
							if (!((x == 0 || x == 3) && (z == 0 || z == 3)))
								Put(x, 0, z, BlockType.Fern);
					foreach (var (x, z) in new[] { (1, 1), (2, 1), (1, 2), (2, 2) })
						Put(x, 1, z, BlockType.Reed);
					foreach (var (x, z) in new[] { (1, 0), (3, 1), (0, 2), (2, 3) })
						Put(x, 1, z, BlockType.Fern);
					Put(1, 2, 1, BlockType.Reed);
					Put(2, 2, 2, BlockType.Reed);
				}
				break;

			// a tall green reed with leaves, gold tassels and a straw-coloured head:
			// a stem that has to read as something you could cut down, not as a pillar.
			case CropKind.Corn:
				if (stage == 0)
				{
					Stem(1, 1, 2, BlockType.Reed);
				}
				else if (stage == 1)
				{
					Stem(1, 1, 7, BlockType.Reed);
					Put(0, 2, 1, BlockType.Fern);
					Put(2, 4, 1, BlockType.Fern);
					Put(1, 5, 0, BlockType.Fern);
					Put(1, 3, 2, BlockType.Fern);
				}
				else
				{
					// a corn plant is not a skyscraper: this is the same world
					// as five-block oaks, and a very tall stalk would dwarf the
					// house it is planted in front of.
					Stem(1, 1, 13, BlockType.Reed);
					Put(0, 3, 1, BlockType.Fern);
					// Negative X and Z are allowed while authoring; the shift at the end moves
					// them back to zero.
					Put(-1, 4, 1, BlockType.Fern);
					Put(2, 5, 1, BlockType.Fern);
					Put(3, 4, 1, BlockType.Fern);
					Put(1, 7, 0, BlockType.Fern);
					Put(1, 8, -1, BlockType.Fern);
					Put(1, 9, 2, BlockType.Fern);
					Put(1, 10, 3, BlockType.Fern);
					Put(2, 6, 1, BlockType.FlowerGold);
					Put(2, 7, 1, BlockType.FlowerGold);
					Put(2, 8, 1, BlockType.Fern);
					Put(0, 8, 1, BlockType.FlowerGold);
					Put(0, 9, 1, BlockType.FlowerGold);
					Put(0, 10, 1, BlockType.Fern);
					// the yellow head: corn is not green at the top.
					Put(1, 13, 1, BlockType.Thatch);
					Put(0, 13, 1, BlockType.Thatch);
					Put(2, 13, 1, BlockType.Thatch);
				}
				break;

			// Every kind not named above falls through to this bush shape.
			default: // Berry: a low bush - green, with the berry colour among its leaves
				if (stage == 0)
				{
					Stem(1, 1, 2, BlockType.Fern);
				}
				else if (stage == 1)
				{
					Stem(1, 1, 5, BlockType.Fern);
					Put(0, 2, 1, BlockType.Reed);
					Put(2, 3, 1, BlockType.Reed);
					Put(1, 3, 0, BlockType.Reed);
					Put(1, 4, 2, BlockType.Reed);
				}
				else
				{
					Stem(1, 1, 7, BlockType.Fern);
					foreach (var (x, y, z) in new (int, int, int)[] {
						(0, 3, 1), (2, 3, 1), (1, 3, 0), (1, 3, 2),
						(0, 5, 1), (2, 5, 1), (1, 5, 0), (1, 5, 2), (1, 7, 1),
						(0, 6, 2), (2, 6, 0), (2, 2, 2), (0, 2, 0) })
						Put(x, y, z, BlockType.Reed);
					foreach (var (x, y, z) in new (int, int, int)[] {
						(0, 2, 1), (2, 2, 1), (1, 2, 0),
						(2, 4, 2), (0, 4, 0), (1, 4, 2), (2, 4, 0), (0, 4, 2), (3, 3, 1) })
						Put(x, y, z, BlockType.FlowerRed);
				}
				break;
		}

		// Flat: whatever else is true about the asset, its footprint starts at its
		// own origin. A plant standing on the ground has no business floating.
		int minX = cells.Min(c => c.X), minZ = cells.Min(c => c.Z);
		foreach (var c in cells) { c.X -= minX; c.Z -= minZ; }
		return cells;
	}
}
