namespace Belnozo.World.Features;

/// <summary>
/// The water a point of interest's ground is shaped beside, surveyed once over the ground's
/// extent. Reshaped ground never builds up over a water column, so a river keeps its channel, and
/// never cuts a bank down to the water beside it, so the water does not pour into the site.
/// </summary>
public sealed class WaterBrake
{
    /// <summary>How many columns out from the water a bank is held above it.</summary>
    public const int BankReach = 2;

    private readonly Dictionary<(int X, int Z), int> _surface;

    private WaterBrake(Dictionary<(int X, int Z), int> surface) => _surface = surface;

    /// <summary>The water inside the extent; null where there is none.</summary>
    public static WaterBrake? Survey(ITerrainSampler terrain, RectI extent)
    {
        var surface = new Dictionary<(int X, int Z), int>();
        for (int z = extent.MinZ; z <= extent.MaxZ; z++)
            for (int x = extent.MinX; x <= extent.MaxX; x++)
            {
                int top = terrain.WaterSurface(x, z);
                if (top >= 0) surface[(x, z)] = top;
            }
        return surface.Count == 0 ? null : new WaterBrake(surface);
    }

    /// <summary>Narrows the heights a column may be shaped to: under the surface on the water,
    /// over the highest water within <see cref="BankReach"/> on its banks.</summary>
    public void Brake(int x, int z, ref int lo, ref int hi)
    {
        if (_surface.TryGetValue((x, z), out int own))
        {
            hi = Math.Min(hi, own - 1);
            return;
        }
        int bank = int.MinValue;
        for (int dz = -BankReach; dz <= BankReach; dz++)
            for (int dx = -BankReach; dx <= BankReach; dx++)
                if (_surface.TryGetValue((x + dx, z + dz), out int top))
                    bank = Math.Max(bank, top);
        if (bank != int.MinValue) lo = Math.Max(lo, bank + 1);
    }
}
