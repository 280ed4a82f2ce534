using Belnozo.Rendering;

namespace Belnozo.Items;

/// <summary>
/// Where the sail and its rigging are built, from the one measurement that draws them.
/// <see cref="TopAt"/> is the only place the sheet's top edge is computed.
/// </summary>
public readonly record struct SailFrame(int MastX, int StepY, int MastZ, int BoomY,
    int Masthead, int Boom, int JawY, int PeakU, int PeakY)
{
    /// <summary>The most a sail can swing off its own run.</summary>
    public const float MaxSwing = 1.4f;

    /// <summary>Measured off a vehicle's sail.</summary>
    public static SailFrame Of(VehicleSailData sail)
    {
        int height = Math.Clamp(sail.MastHeight, 16, 96);
        // Keeps the boom at least 10 below the masthead, so cloth always has height; for example a
        // height of 16 caps the boom at 6.
        int boomY = Math.Clamp(sail.BoomHeight, 2, height - 10);
        int boom = Math.Clamp(sail.Boom, 8, 80);
        int topY = sail.Y + boomY;
        int stepY = sail.Y + height;
        // The jaw sits 60 percent of the way from boom to masthead; boom at 10 and step at 30 put
        // it at 22.
        int jaw = topY + (int)((stepY - topY) * 0.6f);
        // The peak sits 62 percent along the boom, at least 3 blocks aft; a boom of 20 gives 12.
        int peakU = Math.Max(3, (int)(boom * 0.62f));

        return new SailFrame(sail.X, sail.Y, sail.Z, topY, stepY, boom, jaw, peakU, stepY - 1);
    }

    /// <summary>
    /// The luff's top at <paramref name="u"/> blocks aft of the mast, on the taper back to the boom
    /// end. This is the one curve the sail, the boom's tip and the classifier all ride.
    /// </summary>
    public float TopAt(float u)
    {
        if (u <= PeakU)
        {
            // Rises from the jaw at u = 1 to the peak at PeakU; the divisor is at least 1 so a
            // peak at 1 does not divide by zero.
            float d = Math.Clamp((u - 1f) / Math.Max(1f, PeakU - 1f), 0f, 1f);
            return JawY + (PeakY - JawY) * d;
        }
        // Falls from the peak back to the boom height at the boom's end; beyond the end it stays
        // at BoomY.
        float e = Math.Clamp((u - PeakU) / Math.Max(1f, Boom - PeakU), 0f, 1f);
        return PeakY - (PeakY - BoomY) * e;
    }

    /// <summary>True on a cell of woven cloth: below the top edge, above the boom.</summary>
    public bool Cloth(int u, int y) => u >= 2 && u <= Boom && y > BoomY && y < TopAt(u);

    /// <summary>The block a gaff line hitches, where its run crosses the luff at <paramref name="u"/>.</summary>
    public int GaffY(int u) => (int)MathF.Round(TopAt(u));

    /// <summary>The x a run is drawn at for a cell <paramref name="u"/> blocks aft.</summary>
    public int XAt(int u) => MastX - u;

    /// <summary>The boom's outboard end at rest - the furthest the sail's shadow can reach.</summary>
    public int AftX => MastX - Boom;

    /// <summary>
    /// True on a cell the mast, or the boom and its cloth as they swing, may take.
    /// </summary>
    public bool KeepOut(int x, int y, int z)
    {
        if (Math.Abs(x - MastX) <= 1 && Math.Abs(z - MastZ) <= 1 && y >= StepY && y <= Masthead + 1)
            return true;
        if (y < BoomY - 1 || y > PeakY + 1) return false;
        // Cells more than one block forward of the mast are never swept, since the boom only
        // reaches aft.
        if (x > MastX + 1) return false;
        int u = MastX - x;
        int dz = z - MastZ;
        // The swing is a disc of radius Boom + 1 around the mast; longs keep the squares from
        // overflowing for far-off cells.
        return (long)u * u + (long)dz * dz <= (long)(Boom + 1) * (Boom + 1);
    }
}
