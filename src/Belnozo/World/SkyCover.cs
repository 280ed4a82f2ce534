using Belnozo.Core;

namespace Belnozo.World;

/// <summary>
/// What stands between a place and the sky. Three questions: whether one column is roofed
/// (<see cref="Roofed"/>, <see cref="Probe"/>, <see cref="RoofAbove"/>); how sheltered a head is,
/// from a walk over the columns round it that stops at walls and weighs each column it reaches by
/// its distance (<see cref="Shelter"/>); and whether that makes a room (<see cref="Inside"/>).
/// </summary>
public static class SkyCover
{
    /// <summary>How far round the head the shelter walk reaches, in voxels.</summary>
    public const int ShelterRadius = 12;

    /// <summary>How much a column's weight falls with distance: it halves this many voxels out.</summary>
    private const float WeightFalloffVoxels = 3f;

    private static readonly (int Dx, int Dz)[] Columns = BuildColumns();
    private static readonly float[] Weights = Columns.Select(c => 1f / (1f + MathF.Sqrt(c.Dx * c.Dx + c.Dz * c.Dz) / WeightFalloffVoxels)).ToArray();
    private static readonly Dictionary<(int, int), int> IndexOf = Columns.Select((c, i) => (c, i)).ToDictionary(p => p.c, p => p.i);

    [ThreadStatic] private static ColumnVerdict[]? _scratch;

    /// <summary>How many columns the shelter walk weighs, the head's own first.</summary>
    public static int ShelterColumns => Columns.Length;

    /// <summary>Column <paramref name="i"/>'s offset from the head; the columns run nearest first.</summary>
    public static (int, int) ColumnOffset(int i) => Columns[i];

    /// <summary>Column <paramref name="i"/>'s weight; never more than a nearer column's.</summary>
    public static float ColumnWeight(int i) => Weights[i];

    /// <summary>The highest a roof over a head at <paramref name="headY"/> is looked for: the top of the rain's curtain.</summary>
    public static int ShelterCeiling(int headY) => headY + WorldScale.ToVoxelsInt(WeatherTuning.Current.PrecipTopMetres);

    /// <summary>A block that roofs what is under it and walls what is beside it.</summary>
    public static bool IsRoof(BlockType block) => Blocks.IsSolid(block) && block is not (BlockType.Water or BlockType.WaterBlock);

    /// <summary>
    /// Whether anything roofs the column above <paramref name="y"/>, up to the shelter ceiling. Ground
    /// not yet arrived counts as roof, so rain is never drawn into a hole in the world.
    /// </summary>
    public static bool Roofed(IVoxelSource world, int x, int y, int z)
    {
        int top = ShelterCeiling(y);
        for (int at = y + 1; at <= top; at++)
        {
            if (!world.IsLoaded(x, at, z) || IsRoof(world.GetBlock(x, at, z))) return true;
        }
        return false;
    }

    /// <summary>Whether the column above a head is open to the sky, checked to the top of the world.</summary>
    public static bool IsOpen(IVoxelSource world, int x, int y, int z) =>
        Probe(world, x, y, z, VoxelWorld.Height - 1, Overhead.AnythingSolid) == Cover.Open;

    /// <summary>What stands over a place, from its own cell up to <paramref name="topY"/>: the first
    /// block that counts, unknown where the world has not arrived, open otherwise.</summary>
    public static Cover Probe(IVoxelSource world, int x, int y, int z, int topY, Overhead overhead)
    {
        for (int at = y; at <= topY; at++)
        {
            if (!world.IsLoaded(x, at, z)) return Cover.Unknown;
            if (Counts(world.GetBlock(x, at, z), overhead)) return Cover.Sheltered;
        }
        return Cover.Open;
    }

    /// <summary>The height of the first block that counts over a place, from its own cell up to
    /// <paramref name="topY"/>, or of the first cell not yet arrived; null for none.</summary>
    public static int? RoofAbove(IVoxelSource world, int x, int y, int z, int topY, Overhead overhead)
    {
        for (int at = y; at <= topY; at++)
        {
            if (!world.IsLoaded(x, at, z)) return at;
            if (Counts(world.GetBlock(x, at, z), overhead)) return at;
        }
        return null;
    }

    /// <summary>How sheltered a head is, 0 under the open sky to 1 in a sealed room.</summary>
    public static float Shelter(IVoxelSource world, int x, int y, int z)
    {
        var scratch = _scratch ??= new ColumnVerdict[ShelterColumns];
        return ShelterDetail(world, x, y, z, scratch, null);
    }

    /// <summary>
    /// The shelter walk: from the head's column out over the columns round it, stepping only
    /// through columns the head can pass at ear height. A column it cannot pass is walled; one it
    /// reaches is dry under a roof and rained on without one; one it never reaches (behind a wall,
    /// or not yet arrived) is unreached and weighs nothing. The shelter is the share of the weight
    /// that is dry or walled. <paramref name="screening"/>, when given, gets what each column passes
    /// on of what crosses it: one less the share of its ear height that stands in the way.
    /// </summary>
    public static float ShelterDetail(IVoxelSource world, int x, int y, int z, ColumnVerdict[] verdicts,
        float[]? screening = null)
    {
        Array.Clear(verdicts, 0, Math.Min(verdicts.Length, ShelterColumns));
        if (screening is not null)
        {
            for (int i = 0; i < ShelterColumns && i < screening.Length; i++)
            {
                var (dx, dz) = Columns[i];
                screening[i] = 1f - Screened(world, x + dx, y, z + dz);
            }
        }

        var open = new Queue<int>();
        if (world.IsLoaded(x, y, z))
        {
            // The head's own column is always reached, whatever stands in it.
            verdicts[0] = Roofed(world, x, y, z) ? ColumnVerdict.Dry : ColumnVerdict.Raining;
            open.Enqueue(0);
        }
        while (open.Count > 0)
        {
            var (cx, cz) = Columns[open.Dequeue()];
            foreach (var (sx, sz) in Steps)
            {
                if (!IndexOf.TryGetValue((cx + sx, cz + sz), out int next) || verdicts[next] != ColumnVerdict.Unreached) continue;
                int wx = x + cx + sx, wz = z + cz + sz;
                if (!world.IsLoaded(wx, y, wz)) continue;
                if (Screened(world, wx, y, wz) > 0f)
                {
                    verdicts[next] = ColumnVerdict.Walled;
                    continue;
                }
                verdicts[next] = Roofed(world, wx, y, wz) ? ColumnVerdict.Dry : ColumnVerdict.Raining;
                open.Enqueue(next);
            }
        }

        float kept = 0f, heard = 0f;
        for (int i = 0; i < ShelterColumns; i++)
        {
            if (verdicts[i] == ColumnVerdict.Unreached) continue;
            heard += Weights[i];
            if (verdicts[i] != ColumnVerdict.Raining) kept += Weights[i];
        }
        return heard > 0f ? kept / heard : 0f;
    }

    /// <summary>A room: a roof over the head and shelter nearly all round it.</summary>
    public static bool Inside(IVoxelSource world, int x, int y, int z) =>
        Roofed(world, x, y, z) && Shelter(world, x, y, z) >= 0.85f;

    /// <summary>The four steps the walk takes between columns.</summary>
    private static readonly (int, int)[] Steps = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>The share of a column's ear height - the head's block and the one above - that stands in the way.</summary>
    private static float Screened(IVoxelSource world, int x, int y, int z)
    {
        int standing = 0;
        for (int at = y; at <= y + 1; at++)
        {
            if (world.IsLoaded(x, at, z) && IsRoof(world.GetBlock(x, at, z))) standing++;
        }
        return standing * 0.5f;
    }

    /// <summary>Whether a block counts over a place: anything solid, or only what a roof is built of
    /// (not the trees' leaves and trunks).</summary>
    private static bool Counts(BlockType block, Overhead overhead) => overhead switch
    {
        Overhead.RoofsOnly => IsRoof(block) && !Blocks.IsTreePart(block),
        _ => IsRoof(block),
    };

    private static (int, int)[] BuildColumns()
    {
        var columns = new List<(int Dx, int Dz)>();
        for (int dz = -ShelterRadius; dz <= ShelterRadius; dz++)
            for (int dx = -ShelterRadius; dx <= ShelterRadius; dx++)
                if (dx * dx + dz * dz <= ShelterRadius * ShelterRadius) columns.Add((dx, dz));
        // Nearest first, the head's own column at 0; ties keep a fixed order.
        return columns.OrderBy(c => c.Dx * c.Dx + c.Dz * c.Dz).ThenBy(c => c.Dz).ThenBy(c => c.Dx).ToArray();
    }
}
