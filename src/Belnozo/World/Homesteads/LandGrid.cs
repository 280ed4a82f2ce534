/*
 * Samples a window's ground once per lattice point spaced stride apart and placed stride/2 into
 * each cell, and stores each sample as a dry bit and an unstandable bit. Sample works out the
 * lattice bounds and fills the flags, and the constructor then builds two prefix-sum tables from
 * them. Count and DryAt only read that state afterwards, so any rectangle count costs four lookups
 * per table and no resampling. Nothing is written after construction.
 */
namespace Belnozo.World.Homesteads;

/// The surface of a window, sampled once on an absolute lattice of the rules'
/// stride, after which every question the fit asks of it is answered in
/// constant time. Each cell records whether it is dry and whether it is
/// unstandable, and prefix sums over both let Count answer for a rectangle of
/// cells with four lookups each.
internal sealed class LandGrid
{
    private readonly int _stride;
    private readonly int _offset;
    /// <summary>
    /// _k0 and _m0 are the absolute lattice indices of the first column and row; _nx and _nz are
    /// the counts of columns and rows.
    /// </summary>
    private readonly int _k0, _m0, _nx, _nz;
    /// <summary>
    /// One byte per cell, row-major by z: bit 0 is dry, bit 1 is unstandable.
    /// </summary>
    private readonly byte[] _flags;
    private readonly int[] _dry;     // prefix sums over the cell array, with a border of zero
    private readonly int[] _bad;     // matching counts of Unstandable cells

    private LandGrid(int stride, int k0, int m0, int nx, int nz, byte[] flags)
    {
        _stride = stride; _offset = stride / 2; _k0 = k0; _m0 = m0;
        _nx = nx; _nz = nz; _flags = flags;
        // The tables are (nx+1) by (nz+1) with a zero first row and column, so Count needs no edge
        // branches.
        int total = nx + 1;
        _dry = new int[total * (nz + 1)];
        _bad = new int[total * (nz + 1)];
        for (int m = 0; m < nz; m++)
        {
            int dryRow = 0, badRow = 0;
            for (int k = 0; k < nx; k++)
            {
                // Two bits, so one prefix sum answers both questions.
                byte flag = flags[m * nx + k];
                dryRow += flag & 1; badRow += (flag >> 1) & 1;
                // Each entry is the entry above plus this row's running sum, giving the count over
                // all cells up to k and m; e.g. flags 1,1 over 1,0 give a bottom-right dry sum of
                // 2 + 1 = 3.
                _dry[(m + 1) * total + k + 1] = _dry[m * total + k + 1] + dryRow;
                _bad[(m + 1) * total + k + 1] = _bad[m * total + k + 1] + badRow;
            }
        }
    }

    public int Samples => _nx * _nz;

    /// The default reading, against the ground as it stands: the per-column
    /// elevation map, rivers, lakes, chasms and breaches.
    public static LandGrid Sample(TerrainGenerator generator, Features.RectI window, HomesteadRules rules)
        => Sample(delegate (int x, int z)
        {
            int column = generator.NaturalHeight(x, z);
            // A column counts as dry only when it is above 93 and is neither river nor lake.
            bool dry = column > 93
                       && !generator.IsRiver(x, z) && !generator.IsLake(x, z);
            // Unstandable is reported as itself and kept separate from dryness.
            bool unstandable = generator.IsChasm(x, z) || generator.Breached(x, z, column);
            return new WildScene.LandSample(dry, unstandable);
        }, window, rules);

    /// The sample behind both tests. Each cell is read at its lattice position;
    /// a large window fans the rows out across the machine.
    public static LandGrid Sample(System.Func<int, int, WildScene.LandSample> land, Features.RectI window,
                                  HomesteadRules rules)
    {
        // The stride is at least 1, so a zero or negative rule still samples every block.
        int stride = System.Math.Max(1, rules.SampleStride);
        int offset = stride / 2;
        // Point i sits at i*stride+offset, and the first index rounds up while the last rounds
        // down, so every point lies within MinX..MaxX; e.g. stride 4, MinX 5, MaxX 20 give k0 =
        // ceil(3/4) = 1 (x 6) and k1 = floor(18/4) = 4 (x 18).
        int k0 = CeilDiv(window.MinX - offset, stride), k1 = FloorDiv(window.MaxX - offset, stride);
        int m0 = CeilDiv(window.MinZ - offset, stride), m1 = FloorDiv(window.MaxZ - offset, stride);
        // An inverted or too-narrow window clamps to zero cells, so Count then always returns
        // zeros and DryAt always false.
        int nx = System.Math.Max(0, k1 - k0 + 1), nz = System.Math.Max(0, m1 - m0 + 1);
        byte[] flags = new byte[nx * nz];
        // Each iteration writes only its own row of flags, but the land callback is then called
        // from several threads at once.
        if ((long)nx * nz > 20000)
        {
            System.Threading.Tasks.Parallel.For(0, nz, m =>
            {
                int z = (m0 + m) * stride + offset;
                for (int k = 0; k < nx; k++)
                {
                    int x = (k0 + k) * stride + offset;
                    var sample = land(x, z);
                    flags[m * nx + k] = (byte)((sample.Dry ? 1 : 0) | (sample.Unstandable ? 2 : 0));
                }
            });
        }
        else
        {
            // Small windows: forking the pool costs more than measuring them.
            for (int m = 0; m < nz; m++)
            {
                int z = (m0 + m) * stride + offset;
                for (int k = 0; k < nx; k++)
                {
                    int x = (k0 + k) * stride + offset;
                    var sample = land(x, z);
                    flags[m * nx + k] = (byte)((sample.Dry ? 1 : 0) | (sample.Unstandable ? 2 : 0));
                }
            }
        }
        return new LandGrid(stride, k0, m0, nx, nz, flags);
    }

    /// How many sampled cells of both kinds a window covers, and how many it
    /// holds in all. Four lookups and the subtractions per count.
    public (int Dry, int Bad, int Total) Count(int minX, int minZ, int maxX, int maxZ)
    {
        // Both ends round up, so the range is half-open: points from minX up to, but not
        // including, maxX. E.g. stride 4, _k0 1, minX 5, maxX 14 give cells 0..2, which are x 6
        // and 10. Clamping keeps the lookups inside the tables.
        int k0 = System.Math.Clamp(CeilDiv(minX - _offset, _stride) - _k0, 0, _nx);
        int k1 = System.Math.Clamp(CeilDiv(maxX - _offset, _stride) - _k0, 0, _nx);
        int m0 = System.Math.Clamp(CeilDiv(minZ - _offset, _stride) - _m0, 0, _nz);
        int m1 = System.Math.Clamp(CeilDiv(maxZ - _offset, _stride) - _m0, 0, _nz);
        // Empty or inverted rectangles, and ones wholly outside the grid, return zeros.
        if (k1 <= k0 || m1 <= m0) return (0, 0, 0);
        int total = _nx + 1;
        // Inclusion-exclusion: the full corner sum minus the strips above and to the left, plus
        // the corner that was removed twice.
        int dry = _dry[m1 * total + k1] - _dry[m0 * total + k1] - _dry[m1 * total + k0] + _dry[m0 * total + k0];
        int bad = _bad[m1 * total + k1] - _bad[m0 * total + k1] - _bad[m1 * total + k0] + _bad[m0 * total + k0];
        return (dry, bad, (k1 - k0) * (m1 - m0));
    }

    /// The sample at the grid cell containing a point. Outside the window is wet.
    public bool DryAt(int x, int z)
    {
        // Floor division picks the cell whose lattice point is at or below the position; e.g.
        // stride 4, _k0 1, x 9 give floor(7/4) - 1 = 0, the cell sampled at x 6.
        int k = FloorDiv(x - _offset, _stride) - _k0, m = FloorDiv(z - _offset, _stride) - _m0;
        return k >= 0 && k < _nx && m >= 0 && m < _nz && (_flags[m * _nx + k] & 1) != 0;
    }

    /// <summary>
    /// Rounds toward negative infinity where C# division truncates; e.g. FloorDiv(-3, 4) = -1 while
    /// -3 / 4 = 0. The divisor here is always the stride, at least 1.
    /// </summary>
    private static int FloorDiv(int value, int by) => value >= 0 ? value / by : -((-value + by - 1) / by);
    /// <summary>
    /// Ceiling by negated floor: CeilDiv(3, 4) = -FloorDiv(-3, 4) = 1.
    /// </summary>
    private static int CeilDiv(int value, int by) => -FloorDiv(-value, by);
}
