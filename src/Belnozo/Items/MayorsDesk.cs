/*
 * Builds the voxel blueprint for the mayor's desk and saves it to an asset database when no asset
 * has its id. Cells live in a coordinate-keyed dictionary where later writes overwrite earlier
 * ones. For that reason the drawer fronts, brass feet and trim are drawn after the wood they
 * replace. Two pedestals carry a railed top, a few shapes are placed on the top, and the cells are
 * finally sorted by y, z, then x.
 */
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Items;

public static class MayorsDesk
{
    public const string AssetId = "mayors_desk";
    public const string DisplayName = "Mayor's Desk";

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

        foreach (int x in new[] { 6, 21 })
        {
            // The pedestals fill x 6 to 10 and x 21 to 25, both over y 0 to 9 and z 12 to 19.
            Box(x, 0, 12, 5, 10, 8, BlockType.DarkPlank);
        }

        foreach (int x in new[] { 6, 21 })
        {
            foreach (int y in new[] { 1, 4, 7 })
            {
                // Each drawer front replaces the pedestal's front face at z 12 in rows y 1–2, 4–5
                // and 7–8; its brass cell stands one step out at z 11, centred at x + 2.
                Box(x + 1, y, 12, 3, 2, 1, BlockType.Plank);
                Put(x + 2, y, 11, BlockType.Brass);
            }
        }

        foreach (int x in new[] { 6, 21 })
        {
            foreach (int rx in new[] { x, x + 4 })
            {
                foreach (int rz in new[] { 12, 19 })
                {
                    // Feet go at the four bottom corners of each pedestal, replacing wood cells.
                    Put(rx, 0, rz, BlockType.Brass);
                }
            }
        }

        // A back panel at z 19 joins the pedestals, and an apron at y 9 runs along the front at z
        // 12; the apron's middle four cells are then replaced with brass.
        Box(11, 1, 19, 10, 8, 1, BlockType.DarkPlank);
        Box(11, 9, 12, 10, 1, 1, BlockType.DarkPlank);
        Box(14, 9, 12, 4, 1, 1, BlockType.Brass);

        // The top covers x 5 to 26 and z 11 to 20 at y 10. The layer above has the same footprint,
        // with brass on its edge cells and crimson velvet inside.
        Box(5, 10, 11, 22, 1, 10, BlockType.DarkPlank);
        for (int x = 5; x <= 26; x++)
        {
            for (int z = 11; z <= 20; z++)
            {
                bool rail = x is 5 or 26 || z is 11 or 20;
                Put(x, 11, z, rail ? BlockType.Brass : BlockType.VelvetCrimson);
            }
        }

        // Shapes on the top start at y 12; the soot strip at x 11 lies between the two linen
        // blocks at y 13.
        Box(7, 12, 14, 9, 1, 6, BlockType.LeatherDark);
        Box(8, 13, 15, 3, 1, 4, BlockType.LinenCream);
        Box(12, 13, 15, 3, 1, 4, BlockType.LinenCream);
        Box(11, 13, 15, 1, 1, 4, BlockType.Soot);
        Box(17, 12, 14, 3, 2, 4, BlockType.LinenCream);
        Box(22, 12, 17, 2, 2, 2, BlockType.Soot);
        // These linen cells climb one per layer from y 14 to 16 above the soot block, stepping
        // outward in x and then back in z.
        Put(23, 14, 18, BlockType.LinenCream);
        Put(24, 15, 18, BlockType.LinenCream);
        Put(24, 16, 19, BlockType.LinenCream);

        Box(17, 12, 12, 3, 1, 2, BlockType.Brass);
        Box(18, 13, 12, 1, 2, 1, BlockType.Brass);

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
    /// Returns 1 if the desk was added and 0 if an asset with this id already exists, which is left
    /// unchanged.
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
