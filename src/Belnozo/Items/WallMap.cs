using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The Hanging Map. Stand where you want to be told about and Read it:
/// the land within <see cref="RevealMetres"/> of the map is revealed.
/// </summary>
public static class WallMap
{
    /// <summary>Blueprint id.</summary>
    public const string AssetId = "wall_map";

    /// <summary>What it reveals, in metres.</summary>
    public const float RevealMetres = 1500f;

    /// <summary>
    /// Case-insensitive, so an id saved as "Wall_Map" or "WALL_MAP" still counts as this map.
    /// </summary>
    public static bool Is(string assetId)
        => string.Equals(assetId, AssetId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Metres are converted on every read, so a change to the world scale changes how many voxels
    /// the map reaches.
    /// </summary>
    private static float Reach => WorldScale.ToVoxels(RevealMetres);

    /// <summary>Read it: reveal the land around the map.
    /// Returns what the reveal reports.</summary>
    public static int Read(ExplorationKeeper explored, Vector3 mapAt)
        => explored.Reveal(mapAt, Reach);

    /// <summary>Whether the map will teach you anything here, i.e. whether
    /// any of the land in reach is still unseen.</summary>
    public static bool WorthReading(ExplorationKeeper explored, Vector3 mapAt)
        => explored.Unseen(mapAt, Reach) > 0;

    /// <summary>A 26 by 18 wall map, relief in dark, plaster, and plank.</summary>
    public static AssetBlueprint Build()
    {
        // Each call to Put appends a cell. Running the loops twice would give every cell twice.
        var cells = new List<AssetCellData>();
        void Put(int x, int y, BlockType block) => cells.Add(new AssetCellData
        {
            X = x, Y = y, Z = 0, Block = block,
        });

        const int width = 26, height = 18;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                bool border = x == 0 || y == 0 || x == width - 1 || y == height - 1;
                if (border)
                {
                    // Columns are shifted by half the width, so x runs from -13 to 12 and the map
                    // hangs centred on its mount.
                    Put(x - (width / 2), y, BlockType.DarkPlank);
                    continue;
                }
                // A scatter of dark in the plaster, and two dark strips
                // crossing the map.
                bool inland = (x * 7 + y * 11) % 23 < 4;
                // The horizontal strip is row 9 (height / 2) and the vertical one is column 8. The
                // border check above runs first, so the strips never replace the plank frame.
                bool strip = y == height / 2 || x == 8;
                Put(x - (width / 2), y, inland || strip ? BlockType.Dark : BlockType.Plaster);
            }
        }
        // MountCells is 14 (26 / 2 + 1). Every cell has Z = 0, so the map is a single block thick.
        return new AssetBlueprint
        {
            Id = AssetId,
            Name = "Hanging Map",
            Cells = cells,
            MountCells = width / 2 + 1,
        };
    }

    /// <summary>Stock it, unless a design is already saved under
    /// <see cref="AssetId"/>. Returns how many were added.</summary>
    public static int Ensure(AssetDatabase assets)
    {
        // Returns early so a design the player has already saved under this id is never
        // overwritten.
        if (assets.Find(AssetId) != null) return 0;
        assets.Save(Build());
        return 1;
    }
}
