using System.Numerics;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// The precipitation laid on a lattice of square cells in the world: each drop of a cell is a pure
/// function of its cell, its index and the time, so the same inputs always give the same drop and
/// nothing about a drop is kept between frames.
/// </summary>
public static class PrecipLattice
{
    /// <summary>How many drops a frame draws: the most the settings allow, scaled by the look's
    /// density at the weather's present strength.</summary>
    public static int Count(int maxDrops, float density, float strength) =>
        (int)(Math.Max(0, maxDrops) * Math.Clamp(density * strength, 0f, 1f));

    /// <summary>
    /// Drop <paramref name="index"/> of the lattice cell (<paramref name="cellX"/>, <paramref name="cellZ"/>),
    /// <paramref name="cellMetres"/> across, at <paramref name="time"/>: it falls at
    /// <paramref name="fallMetresPerSecond"/> from <paramref name="topMetres"/> through a curtain
    /// <paramref name="heightMetres"/> deep and wraps back to its top; its streak faces the eye
    /// across <paramref name="viewRight"/>.
    /// </summary>
    public static PrecipDrop Drop(Precip kind, int cellX, int cellZ, int index, float time, float cellMetres,
        float topMetres, float heightMetres, float fallMetresPerSecond, Vector2 viewRight)
    {
        float height = MathF.Max(0.01f, heightMetres);
        float fall = MathF.Max(0.1f, fallMetresPerSecond * (kind == Precip.Snow ? 0.15f : 1f));
        float phase = Hash(cellX, cellZ, index, 3);
        float fallen = time * fall + phase * height;
        float x = (cellX + Hash(cellX, cellZ, index, 1)) * cellMetres;
        float z = (cellZ + Hash(cellX, cellZ, index, 2)) * cellMetres;
        // The height falls through the curtain and wraps back to its top.
        float y = topMetres - (fallen - height * MathF.Floor(fallen / height));
        if (kind == Precip.Snow)
        {
            // Flakes sway as they come down.
            x += MathF.Sin(time * 1.3f + phase * 40f) * 0.3f;
            z += MathF.Cos(time * 1.1f + phase * 31f) * 0.3f;
        }
        Vector2 side = viewRight.LengthSquared() > 0f ? Vector2.Normalize(viewRight) : Vector2.UnitX;
        float width = kind == Precip.Snow ? 0.03f : 0.01f;
        return new PrecipDrop(new Vector3(x, y, z), new Vector3(side.X, 0f, side.Y) * width,
            new Vector3(0f, -fall, 0f));
    }

    /// <summary>A fixed hash of a drop's cell and index into [0, 1).</summary>
    private static float Hash(int cx, int cz, int i, int salt)
    {
        unchecked
        {
            int n = cx * 73856093 ^ cz * 19349663 ^ i * 83492791 ^ salt * 0x27d4eb2d ^ 0x5bd1e995;
            n = (n ^ (n >>> 13)) * 1540483477;
            n ^= n >>> 15;
            return (n & 0xFFFFFF) / (float)0x1000000;
        }
    }
}

/// <summary>One drop of the lattice: where it is, the half-width of its streak across the view,
/// and how it moves.</summary>
public readonly record struct PrecipDrop(Vector3 PositionMetres, Vector3 RightMetres, Vector3 MotionMetresPerSecond);
