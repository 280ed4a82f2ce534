using System.Text;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Items;

/// <summary>
/// Converts the village structures into forge blueprints, so the settlement can be built WITH
/// the forge instead of beside it.
/// </summary>
public static class VillageBuildingImport
{
	public const string IdPrefix = "village-";

	private const int FeatureClearance = 6;
	private const int MinRidgeSpan = 4;

	/// <summary>Reads every village structure into the forge's building list.</summary>
	public static int Into(BuildingDatabase database, BuildStyle style, bool replace = false)
	{
		var added = 0;
		foreach (var (name, structure) in StructureLibrary.All.OrderBy(p => p.Key, StringComparer.Ordinal))
		{
			var id = IdPrefix + database.MakeId(name);
			var existing = database.Find(id);
			// Without replace, only ids that do not exist yet are added.
			if (!replace && existing != null)
				continue;
			// A free-form build is kept even when replace is set, under whatever id it is tied to
			// this structure by Source, as Sync counts it.
			if (existing is { IsFreeForm: true } || database.All.Any(d => d.IsFreeForm && d.Source == name)) // never clobber a hand-made free-form build
				continue;
			var converted = Convert(structure, style, id, Title(name));
			if (converted == null)
				continue;
			if (existing != null)
				converted.Furniture = [.. existing.Furniture]; // keep what the player fitted out
			database.Save(converted);
			added++;
		}
		return added;
	}

	/// <summary>
	/// Adds free-form blueprints for the village structures that still have no counterpart.
	/// Missing only - nothing the player already has is overwritten - and existing builds are
	/// only scanned.
	/// </summary>
	public static int Sync(BuildingDatabase database, BuildStyle style)
	{
		var added = 0;
		foreach (var (name, structure) in StructureLibrary.All.OrderBy(p => p.Key, StringComparer.Ordinal))
		{
			// A design already tied to this structure by Source, under any id, counts as present.
			if (database.All.Any(d => d.Source == name))
				continue;
			var id = IdPrefix + database.MakeId(name);
			if (database.Find(id) != null)
				continue;
			var converted = ConvertFree(structure, id, Title(name));
			if (converted == null)
				continue;
			database.Save(converted);
			added++;
		}
		return added;
	}

	/// <summary>
	/// Converts the structure's authored blocks as they stand into a free-form blueprint.
	/// Returns null when the structure is too large or too small.
	/// </summary>
	public static BuildingBlueprint? ConvertFree(StructureDefinition definition, string id, string name)
	{
		// The height limit of 64 applies only here. Convert checks X and Z alone.
		if (definition.SizeX > 48 || definition.SizeZ > 48 || definition.SizeY > 64)
			return null;
		var design = FreeBuilding.FromStructure(definition);
		// Too small to be more than scenery - stall frames and the like.
		if (design.BlockCells.Keys.Count(k => k.y == 0) < 12)
			return null;
		return design.ToBlueprint(id, name);
	}

	/// <summary>
	/// Converts one prefab. Returns null when there is nothing enclosed enough to build.
	/// </summary>
	public static BuildingBlueprint? Convert(StructureDefinition definition, BuildStyle style, string id, string name)
	{
		var prefab = new AuthoredPrefab(definition, style);
		if (prefab.SizeX > 48 || prefab.SizeZ > 48)
			return null;
		var volume = new PrefabVolume(prefab);
		var design = new BuildingDesign();

		// 1. The floor: every footprint tile that holds a solid block at the bottom.
		for (var z = 0; z < prefab.SizeZ; z++)
			for (var x = 0; x < prefab.SizeX; x++)
				if (Blocks.IsSolid(volume.Get(x, 0, z)))
					design.PaintFoundationRect(x, z, x, z, true);
		// Stops before walls are built on a footprint the design rejects.
		if (!design.FoundationValid())
			return null;

		// 2. The ring: every foundation cell on the wall lattice.
		var ring = new List<(int x, int z)>();
		foreach (var (x, z) in design.FoundationCells)
			if (design.OnWallLattice(x, BuildingDesign.GroundWallBottom, z))
				ring.Add((x, z));

		// 3. The heights.
		var slab = FindSlab(volume, design, ring);
		// With a slab, the ground walls stop the course below it. Without one, they climb to the
		// measured wall top from course 1.
		var upperFloor = slab > 0 ? slab - 1 : WallTop(volume, prefab, design, ring, style, 1);
		design.SetGroundWallHeight(upperFloor);
		design.ConfirmFoundation(BuildingMaterial.Plank);

		// The ridge runs along the authored roof's longer span; with no ridge found the building
		// goes roofless.
		design.RidgeAxis = RidgeOf(volume, prefab);
		if (!design.RidgeAxis.HasValue)
			design.RoofStyle = BuildingRoofStyle.None;

		// 4. The ground storey, walled in the prefab's own materials.
		if (string.Equals(definition.Role, "stall", StringComparison.OrdinalIgnoreCase))
		{
			// A market stall is an awning on posts, not a cottage: it imports open and roofless.
			design.RidgeAxis = null;
			design.RoofStyle = BuildingRoofStyle.None;
		}
		CarveStorey(design, volume, prefab, ring, style,
			BuildingDesign.GroundWallBottom, design.GroundWallTop, 1, upperFloor);

		// 5. An upper storey, with the slab's own holes kept.
		if (definition.Storeys >= 2 && slab > 0)
		{
			var upperBottom = slab + 1;
			// A slab several courses thick is skipped, so the upper walls start above its last
			// filled course.
			while (upperBottom < prefab.SizeY && InteriorFilled(volume, design, ring, upperBottom))
				upperBottom++;
			// Keeps the wall height at least 1 when the measured top lies below the start.
			var upperTop = Math.Max(upperBottom, WallTop(volume, prefab, design, ring, style, upperBottom));
			design.SetUpperWallHeight(upperTop - upperBottom + 1);
			foreach (var (x, z) in design.FoundationCells.ToList())
				design.PaintUpperRect(x, z, x, z, true);
			if (design.UpperValid())
			{
				design.ConfirmUpperFloor(BuildingMaterial.Plank);
				foreach (var (x, z) in design.UpperCells)
					if (!Blocks.IsSolid(volume.Get(x, slab, z)))
						design.ImportSlabHole(x, z);
				CarveStorey(design, volume, prefab, ring, style, design.UpperWallBottom, design.UpperWallTop,
					upperBottom, upperTop);
			}
		}

		// 6. Capture what the idealized shell does not build: first the structure the prefab
		// shows beyond it, then the interior.
		design.RoofOverhang = 1;
		CaptureExtras(design, volume, prefab);

		// Then the free-floating interior - beds, benches, barrels - which would otherwise be
		// cut away.
		CaptureInterior(design, volume, prefab);

		design.Source = definition.Name;
		if (definition.NpcSpawnX != null && definition.NpcSpawnZ != null)
			design.PlaceNpcSpawn(definition.NpcSpawnX.Value, definition.NpcSpawnZ.Value);
		return design.ToBlueprint(id, name);
	}

	/// <summary>
	/// Imports the structural blocks the idealized shell does not build: every column the shell
	/// leaves empty, and in the other columns whatever rises far enough above the shell's top.
	/// </summary>
	private static void CaptureExtras(BuildingDesign design, PrefabVolume volume, IPrefab prefab)
	{
		// Everything the idealized shell will build, and its topmost block per column.
		var shell = new HashSet<(int x, int y, int z)>();
		var shellTop = new Dictionary<(int x, int z), int>();
		design.Build((x, y, z, _) =>
		{
			shell.Add((x, y, z));
			// int.MinValue seeds the maximum, so the first block seen in a column sets its top.
			shellTop[(x, z)] = Math.Max(shellTop.GetValueOrDefault((x, z), int.MinValue), y);
		}, includeRoof: true);

		// The topmost structural block the prefab put in each column.
		var prefabTop = new Dictionary<(int x, int z), int>();
		for (var y = 0; y < prefab.SizeY; y++)
			for (var z = 0; z < prefab.SizeZ; z++)
				for (var x = 0; x < prefab.SizeX; x++)
					if (IsStructural(volume.Get(x, y, z)))
						prefabTop[(x, z)] = Math.Max(prefabTop.GetValueOrDefault((x, z), int.MinValue), y);

		// Where each column's extras begin: from the ground where the shell has nothing there,
		// just above the shell's top where the prefab rises past it by the clearance.
		var additions = new Dictionary<(int x, int z), int>();
		foreach (var (column, top) in prefabTop)
		{
			if (shellTop.TryGetValue(column, out var eaves))
			{
				// A roofless design takes anything even one course above the shell. A roofed one
				// needs FeatureClearance courses, so the roof's own rise is not imported twice.
				var cap = design.RoofStyle == BuildingRoofStyle.None ? 1 : FeatureClearance;
				if (top - eaves >= cap)
					additions[column] = eaves + 1;
			}
			else
				additions[column] = 0;
		}
		if (additions.Count == 0)
			return;

		foreach (var (column, bottom) in additions)
			for (var y = bottom; y <= prefabTop[column]; y++)
				if (!shell.Contains((column.x, y, column.z)))
				{
					var block = volume.Get(column.x, y, column.z);
					if (IsStructural(block))
						design.ImportExtra(column.x, y, column.z, block);
				}
	}

	/// <summary>
	/// Imports every block the fixed structure carries that the forge's own model does not build,
	/// plus the fittings it does. Run AFTER CaptureExtras, so the shell and roof are already
	/// accounted for.
	/// </summary>
	private static void CaptureInterior(BuildingDesign design, PrefabVolume volume, IPrefab prefab)
	{
		// The shell the idealized model will build.
		var accounted = new HashSet<(int x, int y, int z)>();
		// Step 6 ran before this, so the accounted shell already holds the extras that were
		// imported.
		design.Build((x, y, z, _) => accounted.Add((x, y, z)), includeRoof: true);

		for (var y = 0; y < prefab.SizeY; y++)
			for (var z = 0; z < prefab.SizeZ; z++)
				for (var x = 0; x < prefab.SizeX; x++)
				{
					var block = volume.Get(x, y, z);
					if (block == BlockType.Air)
						continue;
					if (Blocks.IsDerived(block))
						continue; // the shell derives these itself
					// Fittings go into the interior even inside the shell. Anything else is
					// imported only where the shell leaves the cell empty.
					if (!accounted.Contains((x, y, z)) || IsFitting(block))
						design.ImportInterior(x, y, z, block);
				}
	}

	/// <summary>
	/// Fittings go into the interior even where the shell builds: anything non-structural, plus
	/// lanterns and furniture - never doors or derived blocks.
	/// </summary>
	private static bool IsFitting(BlockType block) =>
		block != BlockType.Door && !Blocks.IsDerived(block)
		&& (block == BlockType.Lantern || block is BlockType.Pottery or BlockType.AnvilIron
			|| !IsStructural(block));

	private static bool IsRoofing(BlockType block) =>
		block is BlockType.Thatch or BlockType.RoofTile or BlockType.ShingleDark;

	/// <summary>The ridge of the building's ACTUAL roof - the axis the gables run along.</summary>
	private static BuildingRidge? RidgeOf(PrefabVolume volume, IPrefab prefab)
	{
		for (var y = prefab.SizeY - 1; y >= 0; y--)
		{
			var cells = new List<(int x, int z)>();
			for (var z = 0; z < prefab.SizeZ; z++)
				for (var x = 0; x < prefab.SizeX; x++)
					if (IsRoofing(volume.Get(x, y, z)))
						cells.Add((x, z));
			if (cells.Count == 0)
				continue;
			var spanX = cells.Max(c => c.x) - cells.Min(c => c.x);
			var spanZ = cells.Max(c => c.z) - cells.Min(c => c.z);
			// A square roof, or one spanning under MinRidgeSpan, gives no ridge at this course,
			// and the search moves down. The ridge runs along the longer span: a roof wider in X
			// than in Z gives AlongX, as GableRoof.RidgeFor does.
			if (spanX != spanZ && Math.Max(spanX, spanZ) >= MinRidgeSpan)
				return spanX > spanZ ? BuildingRidge.AlongX : BuildingRidge.AlongZ;
		}
		return null;
	}

	private static bool IsStructural(BlockType block) => block switch
	{
		BlockType.Stone or BlockType.Sandstone or BlockType.Plank or BlockType.DarkPlank
			or BlockType.Thatch or BlockType.Cobble or BlockType.Plaster or BlockType.RoofTile
			or BlockType.Window or BlockType.Lantern or BlockType.MossStone or BlockType.Glass
			or BlockType.ShingleDark or BlockType.SawnTimber => true,
		_ => false,
	};

	/// <summary>
	/// The upper floor's slab: the lowest course from 2 up where most of the interior is solid,
	/// or -1 when there is none.
	/// </summary>
	private static int FindSlab(PrefabVolume volume, BuildingDesign design, List<(int x, int z)> ring)
	{
		const int maxFloor = 48;
		// Courses 0 and 1 are never treated as a slab, so a solid ground floor cannot count as the
		// upper floor.
		for (var y = 2; y < maxFloor; y++)
		{
			if (InteriorFilled(volume, design, ring, y))
				return y;
			// Once the ring itself has no solid block left, nothing higher can be a floor.
			if (y > 2 && ring.Count(c => Blocks.IsSolid(volume.Get(c.x, y, c.z))) == 0)
				break;
		}
		return -1;
	}

	private static bool InteriorFilled(PrefabVolume volume, BuildingDesign design, List<(int x, int z)> ring, int y)
	{
		var edge = ring.ToHashSet();
		var interior = 0;
		var filled = 0;
		foreach (var (x, z) in design.FoundationCells)
		{
			if (edge.Contains((x, z)))
				continue;
			interior++;
			if (Blocks.IsSolid(volume.Get(x, y, z)))
				filled++;
		}
		// At least 60% of the interior must be solid: with 15 interior cells, 9 filled passes (90
		// >= 90) and 8 does not. A footprint that is all ring has no interior and never counts as
		// filled.
		return interior > 0 && filled * 10 >= interior * 6;
	}

	/// <summary>
	/// Walls one storey of the ring course by course, each wall cell in the material of the
	/// prefab wall it maps to; where the prefab has no wall, the design's wall is removed.
	/// </summary>
	private static void CarveStorey(BuildingDesign design, PrefabVolume volume, IPrefab prefab,
		List<(int x, int z)> ring, BuildStyle style, int designBottom, int designTop, int sourceBottom, int sourceTop)
	{
		// Clamped to 1 so a one-course storey does not divide by zero.
		var height = Math.Max(1, designTop - designBottom);
		var span = sourceTop - sourceBottom;
		for (var y = designBottom; y <= designTop; y++)
		{
			// The prefab course this design course maps onto.
			var source = sourceBottom + (int)MathF.Round((y - designBottom) / (float)height * span);
			foreach (var (x, z) in ring)
			{
				if (!design.OnWallLattice(x, y, z))
					continue;
				var sample = SampleWall(volume, design, x, source, z, style);
				var material = MaterialFor(sample);
				if (!material.HasValue)
				{
					design.RemoveWall(x, y, z);
					continue;
				}
				design.PlaceWall(x, y, z, material.Value);
			}
		}
	}

	/// <summary>
	/// The wall block for one ring cell at this course. Where the cell itself holds no wall
	/// block, it borrows one from a neighbour just outside the footprint.
	/// </summary>
	private static BlockType SampleWall(PrefabVolume volume, BuildingDesign design,
		int x, int y, int z, BuildStyle style)
	{
		var block = volume.Get(x, y, z);
		if (IsWallish(block, style))
			return block;
		// A neighbour inside the footprint is skipped, so an interior block is never sampled as
		// wall.
		foreach (var (dx, dz) in new (int, int)[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
		{
			if (design.InFoundation(x + dx, z + dz))
				continue;
			var candidate = volume.Get(x + dx, y, z + dz);
			if (IsWallish(candidate, style))
				return candidate;
		}
		return BlockType.Air;
	}

	private static bool IsWallish(BlockType block, BuildStyle style) =>
		Blocks.IsSolid(block) && block != style.Roof && block is not (BlockType.Thatch or BlockType.RoofTile
			or BlockType.ShingleDark);

	/// <summary>
	/// The highest course, from the given one up, that still holds walls: the run stops where a
	/// quarter of the ring is roofing, where less than half the ring has a wall block, or at the
	/// body's own height. The course just under the body's top or the roof always counts.
	/// </summary>
	internal static int WallTop(PrefabVolume volume, IPrefab prefab, BuildingDesign design,
		List<(int x, int z)> ring, BuildStyle style, int from)
	{
		if (ring.Count == 0)
			return from;
		var footprint = design.FoundationCells.ToHashSet();
		// The body's height: the first course with as many blocks outside the footprint as half
		// the ring.
		var body = prefab.SizeY;
		// The loop stops at the first course that qualifies. If no course does, body stays at
		// SizeY and leaves the climb below unbounded.
		for (var y = from; y < prefab.SizeY && body == prefab.SizeY; y++)
		{
			var box = 0;
			// Counting stops once half the ring is reached, because only the threshold matters.
			for (var z = 0; z < prefab.SizeZ && box * 2 < ring.Count; z++)
				for (var x = 0; x < prefab.SizeX; x++)
					if (!footprint.Contains((x, z)) && volume.Get(x, y, z) != BlockType.Air)
						box++;
			if (box * 2 >= ring.Count)
				body = y;
		}

		// Climb while the ring is still walled and not yet roofed.
		var top = from;
		for (var y = from; y < body; y++)
		{
			// The climb breaks at the first course where a quarter of the ring is roofing or fewer
			// than half of the ring cells sample a wall block. A ring of 20 stops on 5 roofing
			// cells or on 9 walled cells.
			if (ring.Count(c => IsRoofing(volume.Get(c.x, y, c.z))) * 4 >= ring.Count
				|| ring.Count(c => SampleWall(volume, design, c.x, y, c.z, style) != BlockType.Air) * 2 < ring.Count)
				break;
			top = y;
		}

		// The first course where a quarter of the ring is roofing.
		var roof = prefab.SizeY;
		for (var y = from; y < prefab.SizeY && roof == prefab.SizeY; y++)
			if (ring.Count(c => IsRoofing(volume.Get(c.x, y, c.z))) * 4 >= ring.Count)
				roof = y;

		var limit = Math.Min(body, roof);
		// The course just below the body top or the roof counts as wall even when the climb broke
		// earlier. This holds only when one of the two was actually found.
		if (limit < prefab.SizeY)
			top = Math.Max(top, limit - 1);
		return top;
	}

	/// <summary>
	/// Whether any course from the given one up holds as many blocks outside the footprint as
	/// half the ring - eaves that overhang the walls.
	/// </summary>
	private static bool RoofOverhangs(PrefabVolume volume, IPrefab prefab, BuildingDesign design,
		List<(int x, int z)> ring, int aboveWallY)
	{
		if (ring.Count == 0)
			return true;
		var footprint = design.FoundationCells.ToHashSet();
		for (var y = aboveWallY; y < prefab.SizeY; y++)
		{
			var box = 0;
			for (var z = 0; z < prefab.SizeZ && box * 2 < ring.Count; z++)
				for (var x = 0; x < prefab.SizeX; x++)
					if (!footprint.Contains((x, z)) && volume.Get(x, y, z) != BlockType.Air)
						box++;
			if (box * 2 >= ring.Count)
				return true;
		}
		return false;
	}

	/// <summary>The forge wall block for one prefab block, or none for opening or ground.</summary>
	private static BuildingMaterial? MaterialFor(BlockType block) => block switch
	{
		BlockType.Air or BlockType.Door => null,
		BlockType.Glass or BlockType.Window => BuildingMaterial.Window,
		BlockType.Plaster => BuildingMaterial.Plaster,
		BlockType.DarkPlank => BuildingMaterial.DarkPlank,
		BlockType.Stone or BlockType.Sandstone or BlockType.Cobble or BlockType.MossStone
			=> BuildingMaterial.Cobble,
		_ => Blocks.IsSolid(block) ? BuildingMaterial.Plank : null,
	};

	/// <summary>
	/// Renders one structure the way the forge would rebuild it: its authored elevations, then
	/// the blueprint converted from those exact cells.
	/// </summary>
	public static string Elevations(string name, BuildStyle style)
	{
		var structure = StructureLibrary.Find(name);
		if (structure == null)
			return $"no structure named '{name}'";
		var prefab = new AuthoredPrefab(structure, style);
		var volume = new PrefabVolume(prefab);
		var cells = new Dictionary<(int x, int y, int z), BlockType>();
		for (var y = 0; y < prefab.SizeY; y++)
			for (var z = 0; z < prefab.SizeZ; z++)
				for (var x = 0; x < prefab.SizeX; x++)
				{
					var block = volume.Get(x, y, z);
					if (block != BlockType.Air)
						cells[(x, y, z)] = block;
				}
		var output = new List<string>
		{
			$"=== {name}: AUTHORED (front, looking along -X | side, along +Z) ===",
		};
		output.AddRange(ElevationRows(cells));
		// The throwaway "diag" id means this blueprint is never stored.
		var converted = Convert(structure, style, "diag", name);
		if (converted != null)
		{
			// Back through BuildingDesign, the same path the forge takes, so this is the exact
			// output - not a re-staging of the cells above.
			var forged = new Dictionary<(int x, int y, int z), BlockType>();
			new BuildingDesign(converted)
				.Build((x, y, z, b) => forged[(x, y, z)] = b, includeRoof: true);
			output.Add("");
			output.Add($"=== {name}: FORGE IMPORT ===");
			output.AddRange(ElevationRows(forged));
		}
		else
		{
			output.Add("");
			output.Add("(does not convert to a forge design)");
		}
		return string.Join(Environment.NewLine, output);
	}

	private static string Title(string name) =>
		string.Join(' ', name.Split('_', StringSplitOptions.RemoveEmptyEntries)
			.Select(word => char.ToUpperInvariant(word[0]) + word[1..]));

	internal static IEnumerable<string> ElevationRows(Dictionary<(int x, int y, int z), BlockType> cells)
	{
		if (cells.Count == 0)
		{
			yield return "(empty)";
			yield break;
		}
		var top = cells.Keys.Max(c => c.y);
		var minX = cells.Keys.Min(c => c.x);
		var maxX = cells.Keys.Max(c => c.x);
		var minZ = cells.Keys.Min(c => c.z);
		var maxZ = cells.Keys.Max(c => c.z);
		// Rows go down to y=0 even when the lowest cell sits higher.
		for (var y = top; y >= 0; y--)
		{
			var front = new StringBuilder();
			for (var z = minZ; z <= maxZ; z++)
			{
				var glyph = ' ';
				// The front view shows the block nearest +X in each column, and the side view
				// shows the one nearest -Z.
				for (var x = maxX; x >= minX; x--)
					if (cells.TryGetValue((x, y, z), out var b))
					{
						glyph = Glyph(b);
						break;
					}
				front.Append(glyph);
			}
			front.Append("   |   ");
			for (var x = minX; x <= maxX; x++)
			{
				var glyph = ' ';
				for (var z = minZ; z <= maxZ; z++)
					if (cells.TryGetValue((x, y, z), out var b))
					{
						glyph = Glyph(b);
						break;
					}
				front.Append(glyph);
			}
			yield return front.ToString();
		}
	}

	internal static char Glyph(BlockType b) => b switch
	{
		BlockType.Thatch or BlockType.RoofTile or BlockType.ShingleDark => '^',
		BlockType.Window or BlockType.Glass => 'o',
		BlockType.Door => 'D',
		BlockType.Lantern => '*',
		BlockType.Plaster => 'w',
		BlockType.Plank or BlockType.DarkPlank or BlockType.SawnTimber => '#',
		BlockType.Stone or BlockType.Cobble or BlockType.MossStone => 'm',
		_ => '.',
	};

	/// <summary>The structure's own blocks as a world, indexable by any prefab coordinate.</summary>
	internal sealed class PrefabVolume
	{
		private readonly Dictionary<ChunkPos, Chunk> _chunks = new();

		public PrefabVolume(IPrefab prefab)
		{
			// One chunk per 32-block tile of the box; the prefab writes its blocks into each.
			var tilesX = Tiles(prefab.SizeX);
			var tilesY = Tiles(prefab.SizeY);
			var tilesZ = Tiles(prefab.SizeZ);
			for (var ty = 0; ty < tilesY; ty++)
			for (var tz = 0; tz < tilesZ; tz++)
			for (var tx = 0; tx < tilesX; tx++)
			{
				var pos = new ChunkPos(tx, ty, tz);
				var chunk = new Chunk(pos);
				// The writer is given chunk origin zero and a fixed seed, so every build of the
				// same prefab writes the same blocks.
				prefab.Build(new StructureWriter(chunk, prefab, 0, 0, 0, 0, new StructureRandom(1)));
				_chunks[pos] = chunk;
			}
		}

		/// <summary>
		/// Rounds up, so a 33-wide prefab needs 2 tiles and a 32-wide one needs 1.
		/// </summary>
		private static int Tiles(int size) => (size + 32 - 1) / 32;

		public BlockType Get(int x, int y, int z)
		{
			if (x < 0 || y < 0 || z < 0)
				return BlockType.Air;
			// Negative coordinates read as air, since integer division would fold them into tile
			// 0. Non-negative ones split into a 32-block tile plus an offset within it, so x=70
			// reads tile 2 at offset 6; anything beyond the built tiles also reads as air.
			var pos = new ChunkPos(x / 32, y / 32, z / 32);
			return _chunks.TryGetValue(pos, out var chunk)
				? chunk.Get(x & 31, y & 31, z & 31)
				: BlockType.Air;
		}
	}
}
