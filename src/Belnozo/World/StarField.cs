using System.Numerics;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>Stars fixed on the sky at infinity, looked up by view direction. Directions are
/// hashed into <see cref="WeatherConfig.StarCellsAcross"/> cells per unit of direction, and a
/// cell either holds one star or none. Each cell is decided on its own, so no neighbours are
/// read.</summary>
public static class StarField
{
    // Offsets the cell coordinates before they are folded to unsigned for the hash.
    private const int CellOffset = 1 << 20;

    /// <summary>
    /// The three multipliers mix each axis differently, so swapping coordinates between axes gives
    /// a different hash.
    /// </summary>
    private const uint HashMultX = 73856093u;
    private const uint HashMultY = 19349663u;
    private const uint HashMultZ = 83492791u;

    private const uint FinaliseA = 0x5BD1E995u;
    private const uint FinaliseB = 0x85EBCA6Bu;
    /// <summary>
    /// Scales the low 24 bits of a hash to [0, 1): 0xFFFFFF maps to just under 1.
    /// </summary>
    private const float UnitScale = 1f / (1 << 24);

    /// <summary>The brightness of the star in the cell at <paramref name="direction"/>, or 0
    /// where the cell holds none. Whether a cell holds a star follows
    /// <paramref name="cfg"/>'s StarDensity; the brightness runs from StarFaintest up to 1,
    /// shaped by StarMagnitudeBias.</summary>
    public static float Magnitude(Vector3 direction, WeatherConfig cfg)
    {
        // A zero vector has no direction, and normalising it would give NaN cells.
        if (direction.LengthSquared() <= 0f) return 0f;
        var d = Vector3.Normalize(direction);

        // At least one cell per unit, so a zero or negative setting never collapses every
        // direction into one cell.
        float cells = MathF.Max(1f, cfg.StarCellsAcross);
        int cx = (int)MathF.Floor(d.X * cells);
        int cy = (int)MathF.Floor(d.Y * cells);
        int cz = (int)MathF.Floor(d.Z * cells);

        uint h = Hash(cx, cy, cz);
        // The low 24 bits of the hash decide presence, so with StarDensity 0.1 about one cell in
        // ten holds a star.
        if (Unit(h) >= Math.Clamp(cfg.StarDensity, 0f, 1f)) return 0f;

        // A fresh hash for magnitude, not a reuse of the density one - reusing it would weld
        // the brightest stars to the cells whose hash is lowest, which is a pattern.
        float u = Unit(Rehash(h));
        float faintest = Math.Clamp(cfg.StarFaintest, 0f, 1f);
        // With StarFaintest 0.2, bias 2 and u 0.5, the brightness is 0.2 + 0.8 * 0.25 = 0.4; a
        // bias above 1 makes faint stars more common.
        return faintest + (1f - faintest)
            * MathF.Pow(u, MathF.Max(0.01f, cfg.StarMagnitudeBias));
    }

    /// <summary>Magnitude scaled by how dark it is (<paramref name="night"/>), how clear the
    /// sky is (one minus <paramref name="cover"/>) and a soft fade across the horizon.</summary>
    public static float Light(Vector3 direction, float night, float cover, WeatherConfig cfg)
    {
        if (direction.LengthSquared() <= 0f) return 0f;
        var d = Vector3.Normalize(direction);
        // Fades from nothing at 0.02 below the horizon to full at 0.02 above it, so stars do not
        // pop at the edge.
        float horizon = Smoothstep(-0.02f, 0.02f, d.Y);
        return Magnitude(d, cfg)
            * Math.Clamp(night, 0f, 1f)
            * (1f - Math.Clamp(cover, 0f, 1f))
            * horizon;
    }

    /// <summary>The star cell a direction falls in.</summary>
    public static (int Col, int Row, int Layer) Cell(Vector3 direction, WeatherConfig cfg)
    {
        // Unlike Magnitude, a zero direction is not guarded here and yields NaN before the casts.
        var d = Vector3.Normalize(direction);
        float cells = MathF.Max(1f, cfg.StarCellsAcross);
        return ((int)MathF.Floor(d.X * cells), (int)MathF.Floor(d.Y * cells), (int)MathF.Floor(d.Z * cells));
    }

    private static uint Hash(int x, int y, int z)
    {
        // The multiply-xor mix runs on the unsigned bit pattern of the offset cell coordinates.
        uint ux = (uint)(x + CellOffset), uy = (uint)(y + CellOffset), uz = (uint)(z + CellOffset);
        uint h = ux * HashMultX ^ uy * HashMultY ^ uz * HashMultZ;
        h = (h ^ (h >> 13)) * FinaliseA;
        return h ^ (h >> 15);
    }

    private static uint Rehash(uint h)
    {
        h = (h ^ 0x9E3779B9u) * FinaliseB;
        return h ^ (h >> 13);
    }

    private static float Unit(uint h) => (h & 0xFFFFFF) * UnitScale;

    private static float Smoothstep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
