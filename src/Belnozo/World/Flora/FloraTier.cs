using System.Numerics;

namespace Belnozo.World.Flora;

/// <summary>
/// Where flora turns from pieces to impostor cards, measured from the eye's block in whole
/// blocks so the shader can make the same call: within the near radius every block shows its
/// piece, past the far radius none does, and between them a share that falls with the squared
/// distance, picked per block by a fixed hash so a block that has dropped to a card while the
/// eye walks away stays one.
/// </summary>
public readonly record struct FloraTier(int EyeX, int EyeY, int EyeZ, int NearSq, int FarSq)
{
    public static FloraTier Around(Vector3 eye, float near, float far)
    {
        near = MathF.Max(0f, near);
        far = MathF.Max(near, far);
        return new FloraTier(
            (int)MathF.Floor(eye.X), (int)MathF.Floor(eye.Y), (int)MathF.Floor(eye.Z),
            (int)MathF.Round(near * near), (int)MathF.Round(far * far));
    }

    /// <summary>Whether the block shows its piece rather than its card.</summary>
    public bool ShowsPiece(int x, int y, int z)
    {
        long dx = x - EyeX, dy = y - EyeY, dz = z - EyeZ;
        long distanceSq = dx * dx + dy * dy + dz * dz;
        if (distanceSq <= NearSq)
        {
            return true;
        }
        if (distanceSq >= FarSq)
        {
            return false;
        }
        // The block shows while its distance stays under the far edge less its hashed share of
        // the band.
        return distanceSq < FarSq - (long)Hash(x, y, z) * (FarSq - NearSq) / 65536;
    }

    /// <summary>The least and most squared distance from the eye's block to any block of the box, both corners included.</summary>
    public (long Near, long Far) Reach(int x0, int y0, int z0, int x1, int y1, int z1)
    {
        static long Least(int eye, int lo, int hi) => eye < lo ? lo - eye : eye > hi ? eye - hi : 0;
        static long Most(int eye, int lo, int hi) => Math.Max(Math.Abs((long)lo - eye), Math.Abs((long)hi - eye));
        long nx = Least(EyeX, x0, x1), ny = Least(EyeY, y0, y1), nz = Least(EyeZ, z0, z1);
        long fx = Most(EyeX, x0, x1), fy = Most(EyeY, y0, y1), fz = Most(EyeZ, z0, z1);
        return (nx * nx + ny * ny + nz * nz, fx * fx + fy * fy + fz * fz);
    }

    /// <summary>A block's fixed share, 0 to 65535: the three coordinates spread and mixed.</summary>
    static uint Hash(int x, int y, int z)
    {
        uint h = unchecked((uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)z * 83492791u);
        h ^= h >> 16;
        h = unchecked(h * 0x7feb352du);
        h ^= h >> 15;
        h = unchecked(h * 0x846ca68bu);
        h ^= h >> 16;
        return h & 0xFFFF;
    }
}
