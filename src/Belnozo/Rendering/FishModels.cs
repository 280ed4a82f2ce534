using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// The fishing tackle and the catch as block models, each painted into one chunk: the pole
/// standing up its middle, the bait tin, and a fish of any plan - its back, belly and fins in the
/// item's three material colours, long along X (the crabs, eels, squid and lobsters along Z).
/// </summary>
public static class FishModels
{
    private const int Middle = Chunk.Size / 2;

    /// <summary>The pole's tip in model units, where the line leaves it.</summary>
    public static readonly Vector3 PoleTip = new(Middle + 0.5f, Chunk.Size, Middle + 0.5f);

    /// <summary>The pole: a wrapped handle, a reel at its side, and the rod tapering to the top.</summary>
    public static void BuildPole(Chunk chunk)
    {
        VoxelModel.Box(chunk, Middle - 1, Middle, 0, 8, Middle - 1, Middle, BlockType.LeatherDark);
        VoxelModel.Box(chunk, Middle + 1, Middle + 2, 6, 8, Middle - 1, Middle, BlockType.Metal);
        VoxelModel.Box(chunk, Middle, Middle, 9, 24, Middle, Middle, BlockType.Wood);
        VoxelModel.Box(chunk, Middle, Middle, 25, Chunk.Size - 1, Middle, Middle, BlockType.PineWood);
    }

    /// <summary>The bait tin: a round can with a lid band.</summary>
    public static void BuildBait(Chunk chunk)
    {
        for (int z = Middle - 6; z <= Middle + 6; z++)
            for (int x = Middle - 6; x <= Middle + 6; x++)
            {
                int dx = x - Middle, dz = z - Middle;
                if (dx * dx + dz * dz > 36) continue;
                VoxelModel.Box(chunk, x, x, 0, 4, z, z, BlockType.Metal);
                VoxelModel.Box(chunk, x, x, 5, 5, z, z, BlockType.Brass);
            }
    }

    /// <summary>A caught fish, painted from <see cref="Cells"/>.</summary>
    public static void Build(Chunk chunk, FishSpecies fish)
    {
        foreach (var (x, y, z, block) in Cells(fish))
            VoxelModel.Box(chunk, x, x, y, y, z, z, block);
    }

    /// <summary>The cells of a fish of its plan, in the chunk's coordinates.</summary>
    public static IEnumerable<(int X, int Y, int Z, BlockType Block)> Cells(FishSpecies fish)
    {
        var cells = new Dictionary<(int, int, int), BlockType>();
        void Put(int x, int y, int z, BlockType block)
        {
            if (x is >= 0 and < Chunk.Size && y is >= 0 and < Chunk.Size && z is >= 0 and < Chunk.Size) cells[(x, y, z)] = block;
        }
        // A body: an ellipsoid long along one axis, its back above its middle and its belly below.
        void Body(int cx, int cy, int cz, float rx, float ry, float rz)
        {
            for (int y = (int)(cy - ry); y <= cy + ry; y++)
                for (int z = (int)(cz - rz); z <= cz + rz; z++)
                    for (int x = (int)(cx - rx); x <= cx + rx; x++)
                    {
                        float dx = (x - cx) / MathF.Max(0.5f, rx), dy = (y - cy) / MathF.Max(0.5f, ry), dz = (z - cz) / MathF.Max(0.5f, rz);
                        if (dx * dx + dy * dy + dz * dz > 1f) continue;
                        Put(x, y, z, y >= cy ? BlockType.MatPrimary : BlockType.MatSecondary);
                    }
        }
        void Fin(int x0, int x1, int y0, int y1, int z0, int z1)
        {
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        Put(x, y, z, BlockType.MatAccent);
        }
        const int m = Middle;
        switch (fish.Plan)
        {
            case FishPlan.Eel:
                for (int z = 2; z < 30; z++)
                {
                    int y = m + (int)MathF.Round(MathF.Sin(z * 0.45f) * 2f);
                    Body(m, y, z, 1.5f, 1.5f, 0.6f);
                }
                Put(m, m + 1, 29, BlockType.EyeDark);
                break;
            case FishPlan.Crab or FishPlan.TinyCrab or FishPlan.SmallCrab or FishPlan.Lobster:
            {
                float size = fish.Plan switch { FishPlan.TinyCrab => 0.5f, FishPlan.SmallCrab => 0.75f, _ => 1f };
                int along = fish.Plan == FishPlan.Lobster ? 12 : 6;
                Body(m, 6, m, 7 * size, 3 * size, along * size);
                for (int i = -1; i <= 1; i += 2)
                {
                    int side = m + i * (int)(9 * size);
                    Fin(side - 1, side + 1, 5, 7, m + (int)(along * size), m + (int)(along * size) + 3);
                    for (int leg = -2; leg <= 2; leg++) Fin(m + i * (int)(7 * size), m + i * (int)(9 * size), 2, 4, m + leg * 2, m + leg * 2);
                }
                Put(m - 2, 9, m + (int)(along * size) - 1, BlockType.EyeDark);
                Put(m + 2, 9, m + (int)(along * size) - 1, BlockType.EyeDark);
                break;
            }
            case FishPlan.Snail or FishPlan.Clam:
                Body(m, 5, m, 8, 5, 7);
                Fin(m - 8, m + 8, 1, 1, m - 7, m + 7);
                break;
            case FishPlan.Star:
                for (int arm = 0; arm < 5; arm++)
                {
                    float angle = arm * MathF.Tau / 5f;
                    for (int r = 0; r < 12; r++)
                        Body(m + (int)(MathF.Cos(angle) * r), 3, m + (int)(MathF.Sin(angle) * r), 1.5f, 1.5f, 1.5f);
                }
                break;
            case FishPlan.Octopus or FishPlan.Squid:
                Body(m, 22, m, 6, 7, 6);
                for (int arm = 0; arm < 8; arm++)
                {
                    float angle = arm * MathF.Tau / 8f;
                    for (int y = 3; y < 16; y++)
                        Fin(m + (int)(MathF.Cos(angle) * (4 + (16 - y) * 0.3f)), m + (int)(MathF.Cos(angle) * (4 + (16 - y) * 0.3f)), y, y,
                            m + (int)(MathF.Sin(angle) * (4 + (16 - y) * 0.3f)), m + (int)(MathF.Sin(angle) * (4 + (16 - y) * 0.3f)));
                }
                Put(m + 6, 23, m - 2, BlockType.EyeDark);
                Put(m + 6, 23, m + 2, BlockType.EyeDark);
                break;
            case FishPlan.Steak:
                Body(m, m, m, 12, 3, 9);
                Fin(m - 1, m + 1, m - 3, m + 3, m - 1, m + 1);
                break;
            default:
            {
                // Fish, sharks, whales, giants and flatfish: a body along X with its tail and fins.
                var (height, depth) = fish.Plan switch
                {
                    FishPlan.Shark => (5f, 4f),
                    FishPlan.Whale or FishPlan.Giant => (7f, 6f),
                    FishPlan.FlatFish => (2f, 9f),
                    _ => (5f, 2.5f),
                };
                Body(m + 1, m, m, 12, height, depth);
                // The tail fork, the dorsal fin, and the eye near the head.
                Fin(2, 4, m - (int)height - 1, m - 1, m, m);
                Fin(2, 4, m + 1, m + (int)height + 1, m, m);
                Fin(m - 2, m + 3, m + (int)height, m + (int)height + (fish.Plan == FishPlan.Shark ? 4 : 2), m, m);
                Put(m + 10, m + 1, m - (int)MathF.Ceiling(depth * 0.5f), BlockType.EyeDark);
                Put(m + 10, m + 1, m + (int)MathF.Ceiling(depth * 0.5f), BlockType.EyeDark);
                break;
            }
        }
        // Every drawing rests on its canvas floor: the plan is let down onto row 0.
        int floor = cells.Count == 0 ? 0 : cells.Keys.Min(c => c.Item2);
        foreach (var ((x, y, z), block) in cells.OrderBy(c => c.Key.Item2).ThenBy(c => c.Key.Item3).ThenBy(c => c.Key.Item1))
            yield return (x, y - floor, z, block);
    }
}
