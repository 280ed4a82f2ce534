namespace Belnozo.Rendering;

using System.Numerics;

/// The contact-darkening algorithm's laws, pinned down so the look can be tested
/// without the GPU.
///
/// The shader cannot be unit-tested, but every decision it makes has exactly one
/// correct answer, and this class is where that answer lives: the kernel the samples
/// are drawn from, the per-pixel rotation that keeps the fixed ring from banding, the
/// distance fade, the range check that stops one surface's pixels from being judged
/// against another's, and the depth-aware blur weight.
public static class AoLaw
{
    /// The number of samples taken per pixel.
    public const int KernelSize = 12;

    /// The tile the per-pixel rotation's table repeats over, in pixels.
    public const int RotationTileSize = 4;

    /// The sample radius, in voxels.
    public const float RadiusVoxels = 2.2f;

    /// The largest the radius may be, as a share of the reference distance.
    public const float RadiusDistanceCap = 0.5f;

    /// How far a neighbour's depth may differ and still be blurred, as a share of its
    /// distance from the camera.
    public const float BlurToleranceFraction = 0.011f;

    /// The contact bias, in voxels.
    public const float BiasVoxels = 0.06f;

    /// The distance the effect begins to fade from, in voxels.
    public const float FadeStartVoxels = 60f;

    /// The distance it is gone by, in voxels.
    public const float FadeEndVoxels = 140f;

    /// How strongly an occluded sample is allowed to darken.
    public const float Strength = 0.85f;

    /// The gain applied to the mean occlusion.
    public const float Gain = 2f;

    /// The darkest the effect is allowed to make a pixel, as a factor rather than a
    /// fraction.
    public const float Floor = 0.55f;

    /// The luminance above which a surface starts to be treated as emissive and not
    /// darkened.
    ///
    /// Start of the smoothstep. Below this the pixel is at full strength.
    public const float EmissiveLuminanceStart = 0.62f;

    /// End of the emissive smoothstep.
    public const float EmissiveLuminanceEnd = 0.92f;

    /// The dot product below which a neighbour is a different surface and its
    /// normal weight is zero.
    ///
    /// Start of the normal weight's ramp.
    public const float NormalWeightDotFloor = 0.4f;

    /// End of the normal weight's ramp.
    public const float NormalWeightDotCeiling = 0.9f;

    /// The rotation applied at a pixel before the kernel is drawn over it.
    ///
    /// The 4x4 table repeats every 4 pixels in x and y, and each entry is a step of
    /// an eighth of a half turn, so the sixteen pixels of a tile each take a
    /// different direction.
    ///
    /// pixelX and pixelY are taken modulo the tile, so a caller may pass the pixel
    /// coordinate as it stands.
    public static float RotationAngle(int pixelX, int pixelY)
    {
        // C# % keeps the sign of the dividend, so adding the tile size before a second modulo maps
        // -1 to 3 rather than -1.
        int columnOffset = ((pixelX % RotationTileSize) + RotationTileSize) % RotationTileSize;
        int rowOffset = ((pixelY % RotationTileSize) + RotationTileSize) % RotationTileSize;
        // The table runs from 0 to 15 in steps of π/8, which covers a full turn; entry 8 is a half
        // turn.
        return RotationPattern[rowOffset * RotationTileSize + columnOffset]
            * MathF.PI / 8f;
    }

    /// The tangent frame, rotated about the normal by the angle.
    ///
    /// Rotating the frame rather than offsetting the samples keeps the ring's shape: a
    /// rotation preserves the distances between samples and the distance to the
    /// centre, where a per-sample perturbation would move some of them relative to the
    /// others.
    public static (Vector3 Tangent, Vector3 Bitangent) Rotate(
        Vector3 tangent, Vector3 bitangent, float angleRadians)
    {
        float c = MathF.Cos(angleRadians);
        float s = MathF.Sin(angleRadians);
        return (
            tangent * c + bitangent * s,
            bitangent * c - tangent * s);
    }

    /// The sample radius at a pixel, in view-space units: the radius, capped at
    /// RadiusDistanceCap of the reference distance.
    public static float EffectiveRadius(
        float radius, float refDist)
    {
        // Behind the camera refDist is negative and is taken as zero, so the radius becomes zero.
        return MathF.Min(
            radius,
            MathF.Max(refDist, 0f) * RadiusDistanceCap);
    }

    /// How much a neighbour counts towards the blur.
    ///
    /// A gaussian in the depth difference as a fraction of the tolerance rather than a
    /// step function at it, so a neighbour either side of the threshold does not switch
    /// between counting fully and not at all.
    public static float BlurWeight(float depthDifference, float distance)
    {
        // A distance under 1 is treated as 1 so that near pixels still have some tolerance: at
        // distance 100 a depth difference of 1.1 gives a fraction of 1 and a weight of e^-1, about
        // 0.37.
        float fraction = depthDifference / (MathF.Max(distance, 1f)
            * BlurToleranceFraction);
        return MathF.Exp(-(fraction * fraction));
    }

    /// A colour's luminance, with Rec. 601 weights.
    public static float Luminance(Vector3 colour)
    {
        return Vector3.Dot(colour, new(0.299f, 0.587f, 0.114f));
    }

    /// Clamps into [0, 1].
    static float Clamp01(float v)
    {
        return Math.Clamp(v, 0f, 1f);
    }

    /// The shader's smoothstep, reproduced on the CPU so the law has one statement.
    static float Smoothstep(float edge0, float edge1, float x)
    {
        // With the edges equal or reversed this acts as a step at edge0, which avoids dividing by
        // zero.
        if (edge0 >= edge1)
        {
            return x < edge0 ? 0f : 1f;
        }
        float t = Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }

    /// Full strength up to fadeStart, none past fadeEnd.
    public static float DistanceFade(float distanceVoxels, float fadeStart, float fadeEnd)
    {
        return 1f - Smoothstep(fadeStart, fadeEnd, distanceVoxels);
    }

    /// Full strength below the start of the emissive ramp, none past its end.
    public static float EmissiveGuard(float luminance)
    {
        return 1f - Smoothstep(
            EmissiveLuminanceStart, EmissiveLuminanceEnd, luminance);
    }

    /// How much one sample occludes.
    ///
    /// Nothing where the scene is empty, or where the scene is not in front of the
    /// sample by more than the bias; the bias is what stops the surface a pixel came
    /// from judging itself to be occluding along a grazing ray. Otherwise the weight
    /// falls off with the distance between the pixel's point and the scene point past
    /// the radius, and tapers to zero between one and two radii.
    public static float Tap(
        Vector3 refViewPos, float sampleDist,
        Vector3 sceneViewPos, float sceneDist,
        float radius, float bias)
    {
        // Infinity marks a sample that found no scene, including one that fell off the screen in
        // RunKernel.
        if (float.IsPositiveInfinity(sceneDist))
        {
            return 0f;
        }
        // Only scene points nearer than the sample by more than the bias count as occluding.
        if (sceneDist > sampleDist - bias)
        {
            return 0f;
        }
        float distanceApart = Vector3.Distance(refViewPos, sceneViewPos);
        // The floor on the distance avoids dividing by zero when the two points coincide, and up
        // to the radius this term is 1.
        float toRing = Clamp01(radius / MathF.Max(distanceApart, 0.0001f));
        // Past two radii the sample counts for nothing; at 1.5 radii toRing is 2/3 and toTail is
        // 0.5, which gives 1/3.
        float toTail = 1f - Smoothstep(radius, 2f * radius, distanceApart);
        return toRing * toTail;
    }

    /// A tangent frame about a normal.
    public static (Vector3 Tangent, Vector3 Bitangent) TangentFrame(Vector3 normal)
    {
        // The world axis to start from is picked by whether the normal is near
        // vertical, so that the cross product below is never of parallel vectors.
        Vector3 andWorld = MathF.Abs(normal.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitX;
        Vector3 tangent = Vector3.Normalize(Vector3.Cross(andWorld, normal));
        Vector3 bitangent = Vector3.Cross(normal, tangent);
        return (tangent, bitangent);
    }

    /// The mean occlusion of the kernel at a pixel.
    ///
    /// Each sample is placed in the tangent frame, rotated for the pixel, at the
    /// effective radius, projected to the screen and tapped against the scene there;
    /// a sample that falls off the screen finds nothing.
    public static float RunKernel(
        Vector3 refViewPos, Vector3 normal, float radius, float bias,
        Func<Vector2, float> sceneDistanceAt, Func<Vector3, Vector2> project,
        Func<Vector2, float, Vector3> unproject, int pixelX = 0, int pixelY = 0)
    {
        (Vector3 tangent, Vector3 bitangent) = TangentFrame(normal);
        (tangent, bitangent) = Rotate(tangent, bitangent, RotationAngle(pixelX, pixelY));
        // The camera looks down -Z in view space, so the distance is the negated Z.
        float refDist = -refViewPos.Z;
        float effectiveRadius = EffectiveRadius(radius, refDist);
        float occlusion = 0f;
        foreach (Vector3 sample in Kernel)
        {
            Vector3 offset = (tangent * sample.X + bitangent * sample.Y + normal * sample.Z)
                * effectiveRadius;
            Vector3 samplePos = refViewPos + offset;
            float sampleDist = -samplePos.Z;
            Vector2 uv = project(samplePos);
            bool onScreen = uv.X >= 0f && uv.X <= 1f && uv.Y >= 0f && uv.Y <= 1f;
            float sceneDist = onScreen ? sceneDistanceAt(uv) : float.PositiveInfinity;
            // The unproject result is only used when a scene point exists, and Tap returns before
            // it reaches the zero vector.
            Vector3 scenePos = onScreen && !float.IsPositiveInfinity(sceneDist)
                ? unproject(uv, sceneDist)
                : Vector3.Zero;
            occlusion += Tap(refViewPos, sampleDist, scenePos, sceneDist, effectiveRadius, bias);
        }
        // The sum is divided by KernelSize and not by the length of Kernel, so the two must always
        // match.
        return occlusion / KernelSize;
    }

    /// The view-space normal at a pixel: the gradient of view-space position.
    ///
    /// On each axis the neighbour nearer in depth is taken when both are present:
    /// averaging across a depth step smears the normal between the two surfaces.
    /// With one neighbour its one-sided gradient is used, and with none a fixed axis.
    /// The normal is turned to face the camera.
    public static Vector3 ReconstructNormal(
        Vector3 centre, Vector3 left, bool leftOk, Vector3 right, bool rightOk,
        Vector3 down, bool downOk, Vector3 up, bool upOk)
    {
        Vector3 dx;
        if (leftOk && rightOk)
        {
            // If the two sides are equally far in depth, the right-hand neighbour is used.
            dx = MathF.Abs(left.Z - centre.Z) < MathF.Abs(right.Z - centre.Z)
                ? centre - left
                : right - centre;
        }
        else if (rightOk)
        {
            dx = right - centre;
        }
        else if (leftOk)
        {
            dx = centre - left;
        }
        else
        {
            dx = Vector3.UnitX;
        }

        Vector3 dy;
        if (downOk && upOk)
        {
            dy = MathF.Abs(down.Z - centre.Z) < MathF.Abs(up.Z - centre.Z)
                ? centre - down
                : up - centre;
        }
        else if (upOk)
        {
            dy = up - centre;
        }
        else if (downOk)
        {
            dy = centre - down;
        }
        else
        {
            dy = Vector3.UnitY;
        }

        // The order dy by dx decides which way the cross product points, and the sign check below
        // then corrects it.
        Vector3 normal = Vector3.Normalize(Vector3.Cross(dy, dx));

        // The camera sits at the origin in view space, so a normal pointing along the centre's
        // position faces away from the camera.
        if (Vector3.Dot(normal, centre) > 0f)
        {
            normal = -normal;
        }
        return normal;
    }

    /// The octahedral encoding of a normal, packed into [0, 1].
    public static Vector2 OctEncode(Vector3 n)
    {
        float sum = MathF.Abs(n.X) + MathF.Abs(n.Y) + MathF.Abs(n.Z);
        // After this division the components sum to 1 in absolute value, and the floor guards
        // against a zero vector.
        Vector3 unit = n / MathF.Max(sum, 0.0001f);
        Vector2 oct = unit.Z >= 0f
            ? new Vector2(unit.X, unit.Y)
            : new Vector2(
                (1f - MathF.Abs(unit.Y)) * (unit.X >= 0f ? 1f : -1f),
                (1f - MathF.Abs(unit.X)) * (unit.Y >= 0f ? 1f : -1f));
        // This maps the range -1 to 1 onto 0 to 1 so the result can be stored in an unsigned
        // channel.
        return oct * 0.5f + new Vector2(0.5f, 0.5f);
    }

    /// The packed octahedral encoding's inverse.
    public static Vector3 OctDecode(Vector2 f)
    {
        Vector2 e = f * 2f - new Vector2(1f, 1f);
        Vector3 v = new(e.X, e.Y, 1f - MathF.Abs(e.X) - MathF.Abs(e.Y));
        // t is positive only for the lower half, where Z was negative, and folding X and Y back by
        // t reverses the encoding.
        float t = MathF.Max(-v.Z, 0f);
        v.X += v.X >= 0f ? -t : t;
        v.Y += v.Y >= 0f ? -t : t;
        return Vector3.Normalize(v);
    }

    /// How much a neighbour counts by how far its normal agrees with the centre's:
    /// nothing below NormalWeightDotFloor, fully from NormalWeightDotCeiling.
    public static float NormalWeight(float dot)
    {
        return Smoothstep(NormalWeightDotFloor, NormalWeightDotCeiling, dot);
    }

    /// How much a material is darkened by its alpha: not at all below
    /// NormalWeightDotCeiling, fully from 0.99.
    public static float MaterialGuard(float materialAlpha)
    {
        // NormalWeightDotCeiling is reused here as the start of the alpha ramp, so changing it
        // moves both ramps.
        return Smoothstep(NormalWeightDotCeiling, 0.99f, materialAlpha);
    }

    /// The occlusion factor for one pixel.
    ///
    ///     factor = max(floor, 1 - clamp(occlusion01 * 2)
    ///                          * strength * distanceFade * emissiveGuard
    ///                          * materialGuard)
    ///
    /// The strength is the only quantity the caller adjusts.
    public static float Factor(
        float occlusion01, float distanceVoxels, float luminance,
        float strength, float materialAlpha = 1f)
    {
        return MathF.Max(
            Floor,
            1f - Clamp01(occlusion01 * 2f) * strength
            * DistanceFade(
                distanceVoxels, FadeStartVoxels, FadeEndVoxels)
            * EmissiveGuard(luminance)
            * MaterialGuard(materialAlpha));
    }

    /// Whether the law applies at a pixel at all.
    ///
    /// Sky has no occlusion to measure and nothing to darken, so it is the identity
    /// whatever the caller asks.
    public static float FactorForPixel(bool isSky, float occlusion01, float distanceVoxels,
        float luminance, float strength)
    {
        // Sky returns exactly 1, and the material alpha stays at its default of 1.
        return isSky ? 1f : Factor(occlusion01, distanceVoxels, luminance, strength);
    }

    /// The twelve samples, in the tangent frame with the normal along Z, bunched
    /// toward the normal.
    public static readonly Vector3[] Kernel =
    [
        new(-0.04243f, 0.07348f, 0.08485f),
        new(-0.08649f, -0.14981f, 0.29965f),
        new(0.23473f, 0.19694f, 0.17689f),
        new(-0.12531f, 0.04562f, 0.35284f),
        new(0.05927f, -0.33618f, 0.26443f),
        new(0.05262f, 0.29841f, 0.39117f),
        new(-0.49400f, -0.17981f, 0.19869f),
        new(0.10831f, -0.09089f, 0.54764f),
        new(0.42109f, 0.09979f, 0.38165f),
        new(-0.23171f, 0.2456f, 0.50081f),
        new(-0.16778f, -0.56043f, 0.28102f),
        new(0.18178f, 0.24417f, 0.63367f),
    ];

    /// The rotation table over one tile, row by row, in steps of RotationAngle's unit.
    public static readonly int[] RotationPattern =
    [
        0, 8, 2, 10,
        12, 4, 14, 6,
        3, 11, 1, 9,
        15, 7, 13, 5,
    ];
}
