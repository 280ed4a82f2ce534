using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>The far ground's answer to the sky site tests: which cells it governs, and for a
/// governed point either no verdict or the island pad height there.</summary>
internal sealed class FarSkyGround : ISkyGround
{
    private readonly Func<FarGround?> _ground;
    private readonly Func<int, int, bool> _couldHang;
    private readonly Func<FarFault> _faultOf;

    /// <param name="couldHang">the cells where an island could hang; such cells get no verdict.</param>
    public FarSkyGround(Func<FarGround?> ground, Func<int, int, bool> couldHang,
        Func<FarFault>? faultOf = null)
    {
        _ground = ground;
        _couldHang = couldHang;
        _faultOf = faultOf ?? (() => FarFault.None);
    }

    private FarFault Fault => _faultOf();

    public bool Governs(int cellX, int cellZ)
    {
        // This fault claims every cell before the ground is even fetched, so it holds while no far
        // ground exists.
        if ((Fault & FarFault.VillageGovernsAll) != 0) return true;
        FarGround? ground = _ground();
        if (ground is null) return false;
        const int kSide = 1024;
        // A long keeps cellX * 1024 from overflowing int for large cell indices.
        long x0 = (long)cellX * kSide, z0 = (long)cellZ * kSide;
        // Distance from the origin to the cell's nearest edge on each axis.
        double dx = x0 <= 0 && x0 + kSide - 1 >= 0 ? 0 : Math.Min(Math.Abs((double)x0), Math.Abs((double)(x0 + kSide - 1)));
        double dz = z0 <= 0 && z0 + kSide - 1 >= 0 ? 0 : Math.Min(Math.Abs((double)z0), Math.Abs((double)(z0 + kSide - 1)));
        // Only cells lying wholly beyond the inner radius are governed; a cell straddling the
        // origin measures 0 and is never governed.
        return dx * dx + dz * dz > ground.Field.View.Lo2;
    }

    public SkyPadVerdict? Judge(int x, int z)
    {
        FarGround? ground = _ground();
        if (ground is null) return null;

        // Keyed to the cell the test occupies.
        int cellX = x >> 10, cellZ = z >> 10;
        bool gated = (Fault & FarFault.VillageNoGate) == 0;

        // Cells where an island could hang are left to the island tests, and this holds even when
        // the gate is faulted off.
        if (_couldHang(cellX, cellZ)) return null;

        // The gate: inside the outer view, calm around the probe ring, clear of every copy.
        if (gated)
        {
            // 330 is the probe ring radius and 40 a margin, so the whole ring stays 64 inside the
            // outer view.
            if (Math.Sqrt((double)x * x + (double)z * z) + 330 + 40 > ground.Field.View.Outer - 64)
                return null;
            // k = -1 probes the centre itself; 0 to 7 probe eight bearings at 330 out, rounded to
            // the nearest block.
            for (int k = -1; k < 8; k++)
            {
                int px = x, pz = z;
                if (k >= 0)
                {
                    FarMath.Turn(k / 8f, out float cx, out float cz);
                    px = x + (int)MathF.Floor(cx * 330 + 0.5f);
                    pz = z + (int)MathF.Floor(cz * 330 + 0.5f);
                }
                if (!ground.Field.Locate(px, pz, out _, out float calm) || calm < 1800f) return null;
            }
            const int kRim = 420;
            foreach ((int tx, int tz) in ground.Copies)
                if (Math.Abs(x - tx) <= kRim + 1024 && Math.Abs(z - tz) <= kRim + 1024) return null;
        }

        // The island's pad top at this point.
        int level = ground.Islands.Body.PadHeight(cellX, cellZ, x, z, IslandBand.Any);
        return new SkyPadVerdict(level);
    }
}
