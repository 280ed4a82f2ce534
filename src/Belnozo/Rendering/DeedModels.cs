using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>The land deed as it is carried: a rolled sheet with a rod at each end and a red seal about its middle.</summary>
public static class DeedModels
{
    private const int Middle = Chunk.Size / 2;

    public static void Build(Chunk chunk)
    {
        for (int y = 2; y < 26; y++)
            for (int z = -2; z <= 2; z++)
                for (int x = -2; x <= 2; x++)
                    if (x * x + z * z <= 5)
                        VoxelModel.Box(chunk, Middle + x, Middle + x, y, y, Middle + z, Middle + z, BlockType.LinenCream);
        VoxelModel.Box(chunk, Middle - 1, Middle + 1, 0, 1, Middle - 1, Middle + 1, BlockType.DarkPlank);
        VoxelModel.Box(chunk, Middle - 1, Middle + 1, 26, 27, Middle - 1, Middle + 1, BlockType.DarkPlank);
        VoxelModel.Box(chunk, Middle - 3, Middle + 3, 13, 14, Middle - 3, Middle + 3, BlockType.VelvetCrimson);
        VoxelModel.Box(chunk, Middle + 3, Middle + 4, 12, 15, Middle, Middle, BlockType.VelvetCrimson);
    }
}
