using System.Numerics;
using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.World;

/// <summary>
/// THE FOG LAW on the CPU: the mirror of fog.glsl's fogPlaceWeight, fogAerialWeight, fogWeight and
/// groundHazeWeight, read from the same <see cref="FogFrame"/> the shaders are handed, and the
/// windows the frame is built from.
/// </summary>
public static class FogLaw
{
    /// <summary>The narrowest window the fog divides by, in voxels.</summary>
    public const float FogNarrowest = 1f;

    /// <summary>The thinnest haze layer and the shortest haze reach, in voxels.</summary>
    public const float GroundHazeThinnest = 0.01f;

    /// <summary>The aerial band's start, as a share of the horizon, on a short and on a long horizon.</summary>
    private const float NearAerialStart = 0.74f;
    private const float FarAerialStart = 0.45f;
    private const float NearHorizonChunks = 8f;
    private const float FarHorizonChunks = 96f;

    /// <summary>GLSL's smoothstep, with equal edges read as a step.</summary>
    private static float Smoothstep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / MathF.Max(edge1 - edge0, 1e-6f), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>The place window alone: none before its start, all of it by its end.</summary>
    public static float PlaceWeight(in FogFrame fog, float distance) =>
        Smoothstep(0f, 1f, (distance - fog.PlaceStart) / MathF.Max(fog.PlaceEnd - fog.PlaceStart, FogNarrowest));

    /// <summary>The aerial band: 1 - exp(-tau * t^curve), scaled so it reaches 1 at its end.</summary>
    public static float AerialWeight(in FogFrame fog, float distance)
    {
        float t = Math.Clamp((distance - fog.AerialStart) / MathF.Max(fog.AerialEnd - fog.AerialStart, FogNarrowest), 0f, 1f);
        float whole = 1f - MathF.Exp(-fog.AerialTau);
        return whole > 1e-4f ? (1f - MathF.Exp(-fog.AerialTau * MathF.Pow(t, fog.AerialCurve))) / whole : 0f;
    }

    /// <summary>How much of the fog colour a point takes: its distance from the eye, its height and its glow.</summary>
    public static float Weight(in FogFrame fog, float distance, float y, float emissive = 0f)
    {
        // The place fog thins above its base, taken halfway between the eye and the point.
        float above = MathF.Max(0.5f * (y + fog.Eye) - fog.HeightBase, 0f);
        float place = PlaceWeight(fog, distance) * MathF.Exp(-above / MathF.Max(fog.HeightScale, FogNarrowest));
        float weight = Math.Clamp(MathF.Max(place, AerialWeight(fog, distance)), 0f, 1f);
        return weight * (1f - fog.EmissivePierce * emissive);
    }

    /// <summary>
    /// How much of the ground haze a point takes, seen from the eye: the part of the ray inside the
    /// layer lying on the ground, over the haze's reach. <paramref name="under"/> is the ground's
    /// height under the point, which the shader reads from the haze grid. Sky light under 0.2 (a
    /// sealed room) takes none, and the haze fades out before the edge of the grid.
    /// </summary>
    public static float GroundHazeWeight(in FogFrame fog, Vector3 point, Vector3 eye, float under, float sky, float emissive)
    {
        if (fog.GroundHaze <= 0f) return 0f;
        float depth = MathF.Max(fog.GroundHazeDepth, GroundHazeThinnest);
        // The floor between the two ends is taken as a straight line, so the height along the ray is too.
        float fromEye = eye.Y - fog.GroundHazeEye;
        float atPoint = point.Y - under;
        float rise = atPoint - fromEye;
        float enter = 0f;
        float leave = fromEye >= 0f && fromEye <= depth ? 1f : 0f;
        if (MathF.Abs(rise) > 1e-4f)
        {
            float a = -fromEye / rise;
            float b = (depth - fromEye) / rise;
            enter = Math.Clamp(MathF.Min(a, b), 0f, 1f);
            leave = Math.Clamp(MathF.Max(a, b), 0f, 1f);
        }
        float inside = (leave - enter) * Vector3.Distance(point, eye);
        float across = Vector2.Distance(new Vector2(point.X, point.Z), new Vector2(eye.X, eye.Z));
        float weight = 1f - MathF.Exp(-inside / MathF.Max(fog.GroundHazeReach, GroundHazeThinnest));
        weight *= 1f - Smoothstep(0.65f * fog.GroundHazeRadius, 0.95f * fog.GroundHazeRadius, across);
        weight *= Smoothstep(0.2f, 0.6f, sky);
        weight *= 1f - fog.EmissivePierce * emissive;
        return fog.GroundHaze * weight;
    }

    /// <summary>
    /// Where the aerial band starts, as a share of a horizon of <paramref name="horizonChunks"/>:
    /// late on a short horizon, nearer half on a long one, so the haze always starts at the
    /// horizon's own share and never at a fixed radius.
    /// </summary>
    public static float AerialStartFraction(float horizonChunks)
    {
        float t = Math.Clamp((horizonChunks - NearHorizonChunks) / (FarHorizonChunks - NearHorizonChunks), 0f, 1f);
        return float.Lerp(NearAerialStart, FarAerialStart, t);
    }

    /// <summary>The distance, in voxels, at which the aerial band weighs half.</summary>
    public static float AerialHalfDistanceVoxels(float start, float end, float tau, float curve)
    {
        float whole = 1f - MathF.Exp(-tau);
        if (whole <= 1e-4f || tau <= 0f) return end;
        // (1 - exp(-tau t^c)) / whole = 1/2, solved for t.
        float t = MathF.Pow(-MathF.Log(1f - 0.5f * whole) / tau, 1f / MathF.Max(curve, 1e-3f));
        return start + Math.Clamp(t, 0f, 1f) * MathF.Max(end - start, FogNarrowest);
    }

    /// <summary>The setting's haze window for a view of <paramref name="viewMetres"/>, in metres.</summary>
    public static (float, float) PlaceWindowForKeep(float viewMetres, GraphicsConfig graphics)
    {
        float start = viewMetres * graphics.FogStartFraction;
        float end = MathF.Max(viewMetres * graphics.FogEndFraction, start + WorldScale.MetresPerVoxel);
        return (start, end);
    }

    /// <summary>
    /// The place window for an air, in voxels: the air's own haze window where it has one, the
    /// setting's share of the horizon where it leaves it; never past the horizon.
    /// </summary>
    public static (float, float) PlaceWindow(BiomeAtmosphere air, GraphicsConfig graphics, float horizonVoxels)
    {
        var (keepStart, keepEnd) = PlaceWindowForKeep(horizonVoxels * WorldScale.MetresPerVoxel, graphics);
        float start = WorldScale.ToVoxels(air.HazeStartMetres >= 0f ? air.HazeStartMetres : keepStart);
        float end = WorldScale.ToVoxels(air.HazeEndMetres >= 0f ? air.HazeEndMetres : keepEnd);
        end = MathF.Min(end, horizonVoxels);
        start = MathF.Min(start, end - FogNarrowest);
        return (start, end);
    }
}
