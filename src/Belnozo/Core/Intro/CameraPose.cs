using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>
/// The camera as data: eye position, yaw, pitch and field of view.
/// </summary>
public record struct CameraPose(Vector3 Eye, float Yaw, float Pitch, float Fov)
{
    /// <summary>The pose at an eye looking at a point; along +X when the two coincide.</summary>
    public static CameraPose Looking(Vector3 eye, Vector3 target, float fov)
    {
        var to = target - eye;
        // Guards against normalising a zero vector, which would give NaN.
        if (to.LengthSquared() < 1e-6f) to = Vector3.UnitX;
        to = Vector3.Normalize(to);
        // Clamping stops Asin from getting a value just above 1 after rounding, which would give
        // NaN.
        return new CameraPose(eye, MathF.Atan2(to.Z, to.X), MathF.Asin(Math.Clamp(to.Y, -1f, 1f)), fov);
    }

    public Vector3 Forward
    {
        get
        {
            float c = MathF.Cos(Pitch);
            // Inverse of Looking: a pose built there gives back the normalised direction here.
            return new Vector3(MathF.Cos(Yaw) * c, MathF.Sin(Pitch), MathF.Sin(Yaw) * c);
        }
    }

    /// <summary>
    /// Between two poses, shortest way round the yaw.
    /// </summary>
    public CameraPose Toward(CameraPose to, float t) =>
        new(Vector3.Lerp(Eye, to.Eye, t), Yaw + Wrap(to.Yaw - Yaw) * t,
            float.Lerp(Pitch, to.Pitch, t), float.Lerp(Fov, to.Fov, t));

    /// <summary>
    /// Brings an angle into [-π, π]; the loops will cope with inputs that are several turns out.
    /// </summary>
    internal static float Wrap(float radians)
    {
        while (radians > MathF.PI) radians -= 2 * MathF.PI;
        while (radians < -MathF.PI) radians += 2 * MathF.PI;
        return radians;
    }
}
