using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// The body-to-screen rays: their presence fades in as the body clears the
/// horizon, fades out as it leaves the cone in front of the eye, and washes
/// out over cloud (down to 40% at full cover). A body is placed 10000 world
/// units out along its direction. Behind the eye it has no screen position:
/// that is refused (null) rather than projected through the reversed viewport,
/// where it would clamp onto the edge.
/// </summary>
public static class RaysLaw
{
    /// <summary>
    /// Horizon term: 0 at or below the horizon (toBody.Y ≤ 0), full from Y 0.1. Cone term: full
    /// from cosine 0.45 (about 63°), none from -0.15. Cloud: 1 - 0.6·1 gives 0.4 at full cover.
    /// </summary>
    public static float Presence(Vector3 toBody, Vector3 forward, float cloudCover) =>
        SmoothStep(0f, 0.1f, toBody.Y) *
        SmoothStep(-0.15f, 0.45f, Vector3.Dot(Vector3.Normalize(forward), Vector3.Normalize(toBody))) *
        (1f - 0.6f * Math.Clamp(cloudCover, 0f, 1f));

    public static Vector2? ScreenOf(Matrix4x4 viewProjection, Vector3 eye, Vector3 toBody)
    {
        // The body is placed 10000 units from the eye along the normalized direction, so the
        // result does not depend on how long toBody is.
        Vector4 clip = Vector4.Transform(new Vector4(eye + Vector3.Normalize(toBody) * 10000f, 1f), viewProjection);
        // Returns null at or behind the eye's plane. Otherwise NDC is mapped from -1..1 to 0..1,
        // so the centre is (0.5,0.5); Y is not flipped.
        return clip.W > 1e-4f ? new Vector2(clip.X / clip.W * 0.5f + 0.5f, clip.Y / clip.W * 0.5f + 0.5f) : null;
    }

    private static float SmoothStep(float edge0, float edge1, float x)
    {
        // Requires edge1 ≠ edge0. With the edges used here, t is clamped, so inputs outside the
        // edges give exactly 0 or 1.
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
