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
    public const int ShelterRadius = 16;

    /// <summary>The head's own column's share of the whole disc's weight.</summary>
    private const float HeadShare = 0.1f;

    /// <summary>How much of the rain heard over the top of something standing in its way reaches
    /// the ears.</summary>
    private const float OverTheTop = 0.65f;

    private static readonly (int Dx, int Dz)[] Columns = BuildColumns();
    private static readonly float[] Weights = BuildWeights();
    private static readonly Dictionary<(int, int), int> IndexOf = Columns.Select((c, i) => (c, i)).ToDictionary(p => p.c, p => p.i);
    private static readonly int[][] SightLines = Columns.Select(c => SightLine(c.Dx, c.Dz)).ToArray();

    [ThreadStatic] private static ColumnVerdict[]? _scratch;
    [ThreadStatic] private static ColumnRead[]? _reads;

    /// <summary>How many columns the shelter walk weighs, the head's own first.</summary>
    public static int ShelterColumns => Columns.Length;

    /// <summary>Column <paramref name="i"/>'s offset from the head; the columns run nearest first.</summary>
    public static (int, int) ColumnOffset(int i) => Columns[i];

    /// <summary>Column <paramref name="i"/>'s weight; never more than a nearer column's.</summary>
    public static float ColumnWeight(int i) => Weights[i];

    /// <summary>The highest a roof over a head at <paramref name="headY"/> is looked for: the top of the rain's curtain.</summary>
    public static int ShelterCeiling(int headY) => headY + WorldScale.ToVoxelsInt(WeatherTuning.Current.PrecipTopMetres);

    /// <summary>A block that roofs what is under it and walls what is beside it: solid, and neither
    /// water nor a tree's leaves and trunk, which the rain falls through.</summary>
    public static bool IsRoof(BlockType block) =>
        Blocks.IsSolid(block) && block is not (BlockType.Water or BlockType.WaterBlock) && !Blocks.IsTreePart(block);

    /// <summary>
    /// Whether anything roofs the column at <paramref name="y"/>, from that cell up to the shelter
    /// ceiling. Ground not yet arrived counts as roof, so rain is never drawn into a hole in the world.
    /// </summary>
    public static bool Roofed(IVoxelSource world, int x, int y, int z)
    {
        int top = ShelterCeiling(y);
        for (int at = y; at <= top; at++)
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
        return Weigh(world, x, y, z, scratch, null);
    }

    /// <summary>
    /// The shelter walk. Every column of the disc is read once, from the ears up to the shelter
    /// ceiling: what stands at ear height and whether a roof keeps the rain off it. Rain in a
    /// column with nothing standing on the straight line from it to the ears is heard in full; rain
    /// behind something that fills the ears' height is heard over the top of it, at
    /// <see cref="OverTheTop"/>, when the side of it nearer the head is open to the sky, and not at
    /// all when that side is roofed. A dry column (<see cref="ColumnVerdict.Dry"/>) and a column not
    /// yet arrived keep their weight; a column heard over the top is
    /// <see cref="ColumnVerdict.Walled"/>; a column nobody hears is unreached and weighs nothing.
    /// The shelter is the share of the weight heard that is kept. <paramref name="screening"/>, when
    /// given, gets what each column passes on of what crosses it: one less the share of its ear
    /// height that stands in the way.
    /// </summary>
    public static float ShelterDetail(IVoxelSource world, int x, int y, int z, ColumnVerdict[] verdicts,
        float[]? screening = null) => Weigh(world, x, y, z, verdicts, screening);

    /// <summary>A room: a roof over the head, shelter nearly all round it, and a wall met on every
    /// side of it within the reach - a roof alone, however wide, closes nothing.</summary>
    public static bool Inside(IVoxelSource world, int x, int y, int z)
    {
        if (!Roofed(world, x, y, z)) return false;
        var scratch = _scratch ??= new ColumnVerdict[ShelterColumns];
        if (Weigh(world, x, y, z, scratch, null) < 0.85f) return false;
        var reads = _reads!;
        foreach (var (sx, sz) in Steps)
        {
            bool walled = false;
            for (int k = 1; k <= ShelterRadius && !walled; k++)
                walled = IndexOf.TryGetValue((sx * k, sz * k), out int at) && Stops(reads[at]);
            if (!walled) return false;
        }
        return true;
    }

    /// <summary>The four sides a room is walled on.</summary>
    private static readonly (int, int)[] Steps = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>What one column holds at a head's height.</summary>
    private struct ColumnRead
    {
        public bool Arrived;
        public int Standing;
        public bool Dry;
    }

    private static float Weigh(IVoxelSource world, int x, int y, int z, ColumnVerdict[] verdicts,
        float[]? screening)
    {
        var reads = _reads ??= new ColumnRead[ShelterColumns];
        int top = ShelterCeiling(y);
        for (int i = 0; i < ShelterColumns; i++)
        {
            var (dx, dz) = Columns[i];
            reads[i] = Read(world, x + dx, y, z + dz, top);
            if (screening is not null && i < screening.Length) screening[i] = 1f - reads[i].Standing * 0.5f;
        }

        Array.Clear(verdicts, 0, Math.Min(verdicts.Length, ShelterColumns));
        float kept = 0f, heard = 0f;
        for (int i = 0; i < ShelterColumns; i++)
        {
            var read = reads[i];
            // The first column on the straight line out that fills the ears' height, and the one
            // before it: the side of it nearer the head.
            int near = 0, blocker = -1;
            foreach (int on in SightLines[i])
            {
                if (Stops(reads[on])) { blocker = on; break; }
                near = on;
            }
            bool nearOpen = reads[near].Arrived && !reads[near].Dry;
            ColumnVerdict verdict;
            float share;
            if (blocker >= 0 && !nearOpen)
            {
                // Behind a wall whose near side is roofed: nothing of it reaches the ears.
                verdicts[i] = read.Arrived && read.Dry ? ColumnVerdict.Dry : ColumnVerdict.Unreached;
                continue;
            }
            if (!read.Arrived) { verdict = ColumnVerdict.Walled; share = 0f; }
            else if (read.Dry) { verdict = ColumnVerdict.Dry; share = 0f; }
            else if (blocker >= 0 || (i > 0 && read.Standing >= 2))
            {
                // Rain behind something filling the ears' height, or landing on top of it, is heard
                // over the top - where the near side is open.
                verdict = ColumnVerdict.Walled;
                share = blocker >= 0 || nearOpen ? OverTheTop : 0f;
            }
            else if (read.Standing >= 2) { verdict = ColumnVerdict.Walled; share = 1f; }
            else { verdict = ColumnVerdict.Raining; share = 1f; }
            verdicts[i] = verdict;
            heard += Weights[i];
            kept += Weights[i] * (1f - share);
        }
        return heard > 0f ? kept / heard : 0f;
    }

    /// <summary>Whether a column stops what is heard through it: its whole ear height stands, or it
    /// has not arrived.</summary>
    private static bool Stops(ColumnRead read) => !read.Arrived || read.Standing >= 2;

    /// <summary>
    /// One column at a head's height: what stands in its two ear cells, and whether a roof keeps the
    /// rain off it - over the ears for an open column, above the ear height for one that fills it.
    /// Ground not yet arrived is roof; a column whose ears have not arrived is not read further.
    /// </summary>
    private static ColumnRead Read(IVoxelSource world, int x, int y, int z, int top)
    {
        var read = new ColumnRead { Arrived = true };
        bool earRoof = false, overEars = false;
        for (int at = y; at <= y + 1; at++)
        {
            if (!world.IsLoaded(x, at, z)) { read.Arrived = false; continue; }
            if (!IsRoof(world.GetBlock(x, at, z))) continue;
            read.Standing++;
            if (at == y) earRoof = true; else overEars = true;
        }
        if (read.Arrived && !earRoof && overEars) { read.Dry = true; return read; }
        for (int at = y + 2; at <= top; at++)
        {
            if (!world.IsLoaded(x, at, z) || IsRoof(world.GetBlock(x, at, z))) { read.Dry = true; break; }
        }
        return read;
    }

    /// <summary>Whether a block counts over a place: anything solid but water, or only what a roof
    /// is built of (not the trees' leaves and trunks).</summary>
    private static bool Counts(BlockType block, Overhead overhead) => overhead switch
    {
        Overhead.RoofsOnly => IsRoof(block),
        _ => Blocks.IsSolid(block) && block is not (BlockType.Water or BlockType.WaterBlock),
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

    /// <summary>Each column is weighed one over the root of one more than its distance; the head's own
    /// column is <see cref="HeadShare"/> of the whole disc.</summary>
    private static float[] BuildWeights()
    {
        var weights = Columns.Select(c => 1f / MathF.Sqrt(1f + MathF.Sqrt(c.Dx * c.Dx + c.Dz * c.Dz))).ToArray();
        float rest = weights.Skip(1).Sum();
        weights[0] = rest * HeadShare / (1f - HeadShare);
        return weights;
    }

    /// <summary>The columns the straight line from the head's column to one at an offset passes over,
    /// nearest first, neither end included.</summary>
    private static int[] SightLine(int dx, int dz)
    {
        int steps = Math.Max(Math.Abs(dx), Math.Abs(dz));
        var line = new List<int>();
        (int, int) last = (0, 0);
        for (int s = 1; s < steps; s++)
        {
            var at = ((int)MathF.Round(dx * (float)s / steps), (int)MathF.Round(dz * (float)s / steps));
            if (at == last || at == (dx, dz)) continue;
            last = at;
            if (IndexOf.TryGetValue(at, out int index)) line.Add(index);
        }
        return line.ToArray();
    }
}
