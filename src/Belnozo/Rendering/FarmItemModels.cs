using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>The farm's loose items as block models, one chunk each: the seed sack and the three crops as picked.</summary>
public static class FarmItemModels
{
    private const int Middle = Chunk.Size / 2;

    /// <summary>A seed sack: a round canvas belly, tied at the neck.</summary>
    public static void Sack(Chunk chunk)
    {
        for (int y = 0; y < 18; y++)
        {
            float r = y < 12 ? 7f - MathF.Abs(y - 6) * 0.3f : 5f - (y - 12) * 0.6f;
            Disc(chunk, y, r, BlockType.Canvas);
        }
        Disc(chunk, 18, 2f, BlockType.LeatherTan);
        Disc(chunk, 19, 2.5f, BlockType.Canvas);
    }

    /// <summary>A bunch of spinach: broad leaves fanned from one stalk.</summary>
    public static void Spinach(Chunk chunk)
    {
        VoxelModel.Box(chunk, Middle, Middle, 0, 6, Middle, Middle, BlockType.GrassForest);
        for (int leaf = 0; leaf < 5; leaf++)
        {
            float angle = leaf * MathF.Tau / 5f;
            for (int r = 1; r < 9; r++)
            {
                int x = Middle + (int)MathF.Round(MathF.Cos(angle) * r * 0.6f), z = Middle + (int)MathF.Round(MathF.Sin(angle) * r * 0.6f);
                int width = r < 6 ? 2 : 1;
                VoxelModel.Box(chunk, x - width / 2, x + width / 2, 5 + r, 6 + r, z - width / 2, z + width / 2, BlockType.LeavesJungle);
            }
        }
    }

    /// <summary>An ear of corn: golden kernels in a green husk opened at the top.</summary>
    public static void Corn(Chunk chunk)
    {
        for (int y = 0; y < 22; y++)
        {
            float r = y < 2 ? 1.5f : 3.5f - MathF.Max(0, y - 16) * 0.4f;
            Disc(chunk, y, r, BlockType.FlowerGold);
        }
        VoxelModel.Box(chunk, Middle - 4, Middle - 4, 0, 14, Middle - 1, Middle + 1, BlockType.LeavesOak);
        VoxelModel.Box(chunk, Middle + 4, Middle + 4, 0, 12, Middle - 1, Middle + 1, BlockType.LeavesOak);
        VoxelModel.Box(chunk, Middle - 1, Middle + 1, 0, 10, Middle + 4, Middle + 4, BlockType.LeavesOak);
    }

    /// <summary>A tomato: a round red fruit with its green crown.</summary>
    public static void Tomato(Chunk chunk)
    {
        for (int y = 0; y < 11; y++)
            Disc(chunk, y, MathF.Sqrt(MathF.Max(0f, 36f - (y - 5) * (y - 5))) + 0.5f, BlockType.AwningRed);
        VoxelModel.Box(chunk, Middle - 2, Middle + 2, 11, 11, Middle, Middle, BlockType.LeavesOak);
        VoxelModel.Box(chunk, Middle, Middle, 11, 11, Middle - 2, Middle + 2, BlockType.LeavesOak);
        VoxelModel.Box(chunk, Middle, Middle, 12, 13, Middle, Middle, BlockType.GrassForest);
    }

    // A round layer about the chunk's middle.
    private static void Disc(Chunk chunk, int y, float radius, BlockType block)
    {
        int reach = (int)MathF.Ceiling(radius);
        for (int z = -reach; z <= reach; z++)
            for (int x = -reach; x <= reach; x++)
                if (x * x + z * z <= radius * radius)
                    VoxelModel.Box(chunk, Middle + x, Middle + x, y, y, Middle + z, Middle + z, block);
    }
}
