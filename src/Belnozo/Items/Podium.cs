using Belnozo.World;

namespace Belnozo.Items;

/// <summary>The Mayor's Podium, a fixed asset design built in code and registered with the asset
/// library.</summary>
public static class Podium
{
    public const string AssetId = "mayors_podium";

    public static bool Is(string? assetId) =>
        string.Equals(assetId, AssetId, StringComparison.OrdinalIgnoreCase);

    /// <summary>The design, centered on cell (0,0,0).</summary>
    public static AssetBlueprint Build()
    {
        var cells = new List<AssetCellData>();
        void Put(int x, int y, int z, BlockType block)
        {
            cells.Add(new AssetCellData { X = x, Y = y, Z = z, Block = block });
        }

        // A stepped base, two cells up, stone under plank.
        for (int y = 0; y < 2; y++)
        {
            // Half-width 5 on the bottom row and 4 on the next, giving an 11 by 11 stone layer
            // under a 9 by 9 plank layer.
            int half = 5 - y;
            for (int x = -half; x <= half; x++)
            {
                for (int z = -half; z <= half; z++)
                {
                    Put(x, y, z, y == 0 ? BlockType.Stone : BlockType.DarkPlank);
                }
            }
        }

        // The spire, seven wide, its inside filled only in the lowest two rows.
        for (int y = 2; y < 14; y++)
        {
            for (int x = -3; x <= 3; x++)
            {
                for (int z = -3; z <= 3; z++)
                {
                    bool backWall = z >= 2;
                    // True for the 5 by 5 interior of the 7 by 7 spire, x and z each from -2 to 2.
                    bool sides = x > -3 && x < 3 && z > -3 && z < 3;
                    // Interior cells at z of 2 are never placed, leaving a gap along the back in
                    // every row.
                    if (!(backWall && sides))
                    {
                        // The interior is solid only at heights 2 and 3; from 4 up the spire is a
                        // hollow shell.
                        if (!sides || y <= 3)
                        {
                            Put(x, y, z, BlockType.DarkPlank);
                        }
                    }
                }
            }
        }

        // The brass strip down the front.
        for (int y = 5; y < 12; y++)
        {
            for (int x = -2; x <= 2; x++)
            {
                // Written at z of -3, the same cells as the spire's front face, so the cell list
                // holds two entries for each of these positions.
                Put(x, y, -3, BlockType.Brass);
            }
        }

        // The sloped top.
        for (int step = 0; step < 5; step++)
        {
            for (int x = -5; x <= 5; x++)
            {
                // Each step climbs one and moves back one: heights 14 to 18, z from -4 to 0.
                Put(x, 14 + step, -4 + step, BlockType.DarkPlank);
            }
        }

        for (int x = -5; x <= 5; x++)
        {
            // Shares cells with the first step at height 14? No: this row is at height 15, one
            // above the first step's front.
            Put(x, 15, -4, BlockType.Brass);
        }

        return new AssetBlueprint { Id = AssetId, Name = "Mayor's Podium", Cells = cells };
    }

    /// <summary>Registers the podium if the library does not already hold one.</summary>
    public static int Ensure(AssetDatabase assets)
    {
        // An existing podium, even one edited by hand, is left as it is; the return counts how
        // many were added.
        if (assets.Find(AssetId) != null)
        {
            return 0;
        }

        assets.Save(Build());
        return 1;
    }
}
