using System.Collections.Generic;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The portrait of a built structure, rendered as an isometric miniature. The assets panel's miniature
/// (<see cref="AssetThumbnail"/>) takes an <see cref="AssetBlueprint"/>, and a structure is built as an
/// <see cref="IPrefab"/>, so this routes the two together: the structure is built once into a prefab, that prefab's volume is read
/// back through <see cref="VillageBuildingImport.PrefabVolume"/>, and every cell that draws becomes a cell of the blueprint.
///
/// The build style is the plains biome's, so a structure's portrait has one neutral look.
/// </summary>
public static class StructureThumbnail
{
	/// <summary>
	/// Keyed by structure name or authored key; values may be null.
	/// </summary>
	private static readonly Dictionary<string, AssetBlueprint?> Cache = new();

	/// <summary>Draws <paramref name="structure"/>'s portrait into the square (<paramref name="x"/>, <paramref name="y"/>) <paramref name="size"/> pixels on a side.</summary>
	public static void Draw(Rendering.Widgets w, string structure, float x, float y, float size, bool preview = false)
	{
		AssetBlueprint? a = Portrait(structure);
		if (a is not null)
			AssetThumbnail.Draw(w, a, x, y, size, preview);
	}

	/// <summary>The authored layout's portrait, by its definition directly. The definition's prefab is built once into the same
	/// cache the key path uses, under <paramref name="key"/>.</summary>
	public static void Draw(Rendering.Widgets w, StructureDefinition definition, string key, float x, float y, float size, bool preview = false)
	{
		// The factory runs only on a cache miss for this key.
		AssetBlueprint? a = Portrait(key, () => new AuthoredPrefab(definition, BuildStyle.ForBiome(Biome.Plains)));
		if (a is not null)
			AssetThumbnail.Draw(w, a, x, y, size, preview);
	}

	/// <summary>Drops the cached portraits, so a re-load is followed by fresh ones.</summary>
	public static void Reset()
	{
		Cache.Clear();
	}

	/// <summary>The key's portrait, built once: the neutral build of <paramref name="structure"/> (<see cref="StructureLibrary.Prefab"/>),
	/// or whatever <paramref name="make"/> builds for it where the structure is authored rather than keyed.</summary>
	private static AssetBlueprint? Portrait(string structure) =>
		Portrait(structure, () => StructureLibrary.Prefab(structure, BuildStyle.ForBiome(Biome.Plains)));

	private static AssetBlueprint? Portrait(string structure, System.Func<IPrefab?> make)
	{
		// Both the keyed path and the authored path share this cache, so a key used by both
		// returns whichever was built first.
		if (Cache.TryGetValue(structure, out AssetBlueprint? cached))
			return cached;

		AssetBlueprint? blueprint = null;
		IPrefab? prefab = make();
		if (prefab is not null)
		{
			var volume = new VillageBuildingImport.PrefabVolume(prefab);
			var cells = new List<AssetCellData>();
			// Cells are added in y, z, x order, so the blueprint lists them layer by layer from
			// the bottom; a 2×3×4 prefab visits at most 24 cells.
			for (int y = 0; y < prefab.SizeY; y++)
				for (int z = 0; z < prefab.SizeZ; z++)
					for (int x = 0; x < prefab.SizeX; x++)
					{
						BlockType t = volume.Get(x, y, z);
						if (Blocks.Draws(t))
							cells.Add(new AssetCellData { X = x, Y = y, Z = z, Block = t });
					}

			// An empty blueprint is never made; a structure with no drawing blocks has no portrait
			// and Draw skips it.
			if (cells.Count > 0)
				blueprint = new AssetBlueprint { Id = "__structure_" + structure, Name = structure, Cells = cells };
		}

		// A null result is cached too, so a structure with no prefab or no drawing cells is not
		// rebuilt on every draw; only Reset clears it.
		Cache[structure] = blueprint;
		return blueprint;
	}
}
