using Belnozo.World.Features;
using static Belnozo.World.Features.VillageGroundFeature;

namespace Belnozo.World.Farlands;

/// <summary>The village's own outline measured from its centre: for each of 32 bearing sectors,
/// the widest rim radius sampled across the sector, backed 0.01 off.</summary>
internal static class FarVillageHull
{
    /// <summary>
    /// Maps a turn fraction to a point on the unit diamond, not a circle: 0 gives (1,0), 0.125
    /// gives (0.5,0.5), 0.25 gives (0,1). Any fraction wraps because only the low two bits of the
    /// quarter pick the edge.
    /// </summary>
    internal static void Direction(float a, out float dx, out float dz)
    {
        float s = a * 4f;
        int q = (int)MathF.Floor(s);
        float f = s - q;
        switch (q & 3)
        {
            case 0: dx = 1.0f - f; dz = f; break;
            case 1: dx = -f; dz = 1.0f - f; break;
            case 2: dx = f - 1.0f; dz = -f; break;
            default: dx = f; dz = f - 1.0f; break;
        }
    }

    public static float[] Of(in SettlementSite site)
    {
        float[] r = RimTableOf(site);
        const int kN = 32, kSteps = 24;
        var hull = new float[kN];
        for (int i = 0; i < kN; i++)
        {
            float best = 0f;
            for (int j = 0; j <= kSteps; j++)
            {
                // Samples run from the sector's start to its end inclusive, so neighbouring
                // sectors share their boundary bearing.
                Direction((i + j / (float)kSteps) / kN, out float dx, out float dz);
                float h = RimAt(r, dx, dz);
                if (h > best) best = h;
            }
            // Backing off 0.01 keeps the hull just inside the widest rim sample; a sector whose
            // samples are all zero or negative ends at -0.01.
            hull[i] = best - 0.01f;
        }
        return hull;
    }

    /// The islands layer's spec for a village: its hull radii, pad-less under the
    /// VillageNoPad fault.
    public static IslandSpec Spec(in SettlementSite site,
        FarFault fault = FarFault.None)
        => new(
            Of(site), (fault & FarFault.VillageNoPad) != 0 ? 0 : 56,
            IslandStyle.None, IslandBand.Any,
            IslandDepth.Any, true, 1, false, true);
}
