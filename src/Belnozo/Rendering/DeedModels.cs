using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>The land deed as it is carried: a rolled sheet with a rod at each end and a red seal about its middle.</summary>
public static class DeedModels
{
    private const int Middle = Chunk.Size / 2;

    public static void Build(Chunk chunk)
    {
        // The sheet is the item's primary colour, the rods its secondary and the seal its accent,
        // so the deed in the hand wears the item's own three colours.
        for (int y = 2; y < 26; y++)
            for (int z = -2; z <= 2; z++)
                for (int x = -2; x <= 2; x++)
                    if (x * x + z * z <= 5)
                        VoxelModel.Box(chunk, Middle + x, Middle + x, y, y, Middle + z, Middle + z, BlockType.MatPrimary);
        for (int z = -2; z <= 2; z++)
            for (int x = -2; x <= 2; x++)
                if (x * x + z * z <= 5)
                {
                    VoxelModel.Box(chunk, Middle + x, Middle + x, 0, 1, Middle + z, Middle + z, BlockType.MatSecondary);
                    VoxelModel.Box(chunk, Middle + x, Middle + x, 26, 27, Middle + z, Middle + z, BlockType.MatSecondary);
                }
        VoxelModel.Box(chunk, Middle - 3, Middle + 3, 13, 14, Middle - 3, Middle + 3, BlockType.MatAccent);
        VoxelModel.Box(chunk, Middle + 3, Middle + 4, 12, 15, Middle, Middle, BlockType.MatAccent);
    }
}
