/*
 * Builds the voxel blueprint for the mayor's chest and adds it to an asset database when no asset
 * has its id. Build draws into a coordinate-keyed dictionary where each later write replaces an
 * earlier one. Because of this, the brass bands, posts and lock drawn after the plank body take
 * the place of wood at those cells. The result is flattened into cells sorted by height, then
 * depth, then width.
 */
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Items;

public static class MayorsChest
{
    public const string AssetId = "mayors_chest";
    public const string DisplayName = "Mayor's Chest";

    /// <summary>
    /// Matches the id ignoring case, so "MAYORS_CHEST" also counts.
    /// </summary>
    public static bool Is(string assetId) =>
        string.Equals(assetId, AssetId, StringComparison.OrdinalIgnoreCase);

    public static AssetBlueprint Build()
    {
        var cells = new Dictionary<(int x, int y, int z), BlockType>();
        void Put(int x, int y, int z, BlockType block) => cells[(x, y, z)] = block;
        void Box(int x, int y, int z, int w, int h, int d, BlockType block)
        {
            for (int dy = 0; dy < h; dy++)
            {
                for (int dz = 0; dz < d; dz++)
                {
                    for (int dx = 0; dx < w; dx++)
                    {
                        Put(x + dx, y + dy, z + dz, block);
                    }
                }
            }
        }

        // The body spans x 8 to 23, y 0 to 6 and z 11 to 20. The lid repeats that footprint at y
        // 7, then narrows at y 8 and again at y 9.
        Box(8, 0, 11, 16, 7, 10, BlockType.DarkPlank);
        Box(8, 7, 11, 16, 1, 10, BlockType.DarkPlank);
        Box(9, 8, 12, 14, 1, 8, BlockType.DarkPlank);
        Box(11, 9, 13, 10, 1, 6, BlockType.DarkPlank);

        foreach (int x in new[] { 10, 11, 20, 21 })
        {
            for (int z = 11; z <= 20; z++)
            {
                Put(x, 7, z, BlockType.Brass);
                if (z > 11 && z < 20)
                {
                    Put(x, 8, z, BlockType.Brass);
                }
                // At y 9 the lid covers only x 11 to 20, so the outer bands at x 10 and 21 stop at
                // y 8.
                if (z > 12 && z < 19 && x is not 10 and not 21)
                {
                    Put(x, 9, z, BlockType.Brass);
                }
            }
            for (int y = 0; y < 7; y++)
            {
                Put(x, y, 11, BlockType.Brass);
                Put(x, y, 20, BlockType.Brass);
            }
        }
        // Corner posts run up the four vertical edges of the body at its front and back faces.
        foreach (int x in new[] { 8, 23 })
        {
            foreach (int z in new[] { 11, 20 })
            {
                for (int y = 0; y < 7; y++)
                {
                    Put(x, y, z, BlockType.Brass);
                }
            }
        }

        // The lock sits at z 10, one cell in front of the front face; the single soot cell written
        // next replaces one of its brass cells.
        Box(15, 3, 10, 2, 4, 1, BlockType.Brass);
        Put(15, 4, 10, BlockType.Soot);
        Box(15, 7, 10, 2, 1, 1, BlockType.Brass);

        return new AssetBlueprint
        {
            Id = AssetId,
            Name = DisplayName,
            Cells = cells
                .OrderBy(c => c.Key.y).ThenBy(c => c.Key.z).ThenBy(c => c.Key.x)
                .Select(c => new AssetCellData
                {
                    X = c.Key.x,
                    Y = c.Key.y,
                    Z = c.Key.z,
                    Block = c.Value,
                })
                .ToList(),
        };
    }

    /// <summary>
    /// Returns how many assets were added, 1 or 0, so callers can total several Ensure calls; an
    /// existing asset with this id is left as it is.
    /// </summary>
    public static int Ensure(AssetDatabase assets)
    {
        if (assets.Find(AssetId) is not null)
        {
            return 0;
        }
        assets.Save(Build());
        return 1;
    }
}
