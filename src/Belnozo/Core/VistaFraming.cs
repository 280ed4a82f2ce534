using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>One shot of the vista pass: where the camera stands relative to the subject, where
/// the subject is framed on screen, and how the camera sweeps and trucks while it runs.</summary>
public readonly record struct VistaShot(
    string Name, float StandOff, float EyeLift, float FrameX, float FrameY,
    float SweepRadians, float SweepSeconds, float Bearing,
    // Holds the eye at this height above the feet when set.
    float? FixedEyeY = null,
    // Moves the eye along the view ray while the shot runs; zero keeps it still.
    float TruckSpeed = 0f, float TruckStart = 0f, float TruckSeconds = 0f)
{
    /// <summary>Whether the shot trucks at all.</summary>
    public bool Trucks => TruckSpeed != 0;

    /// <summary>How far the truck starts in front of the stand-off, never negative.</summary>
    public float TruckBefore => MathF.Max(0f, -TruckStart);

    /// <summary>Where the truck ends: its start plus its speed over its seconds.</summary>
    public float TruckAfter => TruckSpeed * TruckSeconds + TruckStart;

    /// <summary>How far the truck carries the eye for <paramref name="along"/>: scaled by the
    /// start below zero and by the end above it.</summary>
    public float TruckOffset(float along) =>
        along < 0f ? -along * TruckStart : along * TruckAfter;

    /// <summary>How far the camera's eye moves as the shot plays: the truck between its two ends
    /// for a trucking shot, otherwise the sweep's arc of 2 * StandOff * angle.</summary>
    public float SwingVoxels => Trucks ? MathF.Abs(TruckAfter - TruckStart) : 2 * StandOff * SweepRadians;
}

/// <summary>Aiming and vista projection, kept free of the renderer.</summary>
public static class VistaFraming
{
    /// <summary>The yaw and pitch a view must turn through so a point lands on a given screen
    /// spot -- the inverse of <see cref="Project"/>.</summary>
    public static (float Yaw, float Pitch) Aim(
        Vector3 eye, Vector3 target, float screenX, float screenY, float fovDegrees, float aspect
    )
    {
        double dx = target.X - eye.X, dy = target.Y - eye.Y, dz = target.Z - eye.Z;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Below 1e-4 the direction cannot be normalised, so a neutral aim is returned instead.
        if(length < 1e-4) return (0, 0); // standing on it: any direction frames it
        dx /= length; dy /= length; dz /= length;
        // The focal length is the cotangent of half the field of view; a 90 degree field gives 1.
        double focal = 1 / Math.Tan(fovDegrees * Math.PI / 180 * 0.5);
        // The target's ray in the view's own frame: screen x runs left to right, y top to
        // bottom.
        double px = (2 * screenX - 1) * aspect / focal;
        double py = (1 - 2 * screenY) / focal;
        double forward = Math.Sqrt(px * px + py * py + 1);
        double xf = px / forward, yf = py / forward, zf = 1 / forward;
        // The ray's length in the plane of forward and up, which is the part that pitch rotates.
        double horizontal = Math.Sqrt(zf * zf + yf * yf);
        double q = Math.Atan2(yf, zf);
        // The clamp keeps Asin defined when rounding pushes the ratio just past 1. The screen
        // ray's own angle q is then removed so the target sits at screenY and not at centre.
        double pitch = Math.Asin(Math.Clamp(dy / horizontal, -1, 1)) - q;
        double q2 = zf * Math.Cos(pitch) - yf * Math.Sin(pitch);
        // Yaw is the world bearing of the target minus the sideways angle of the screen ray after
        // pitch is applied.
        return ((float)(Math.Atan2(dz, dx) - Math.Atan2(xf, q2)), (float)pitch);
    }

    /// <summary>Where a world point lands on screen for a camera, as 0..1 fractions with y
    /// down, or NaN when the point is not in front of the camera.</summary>
    public static (float X, float Y) Project(
        Vector3 eye, float yaw, float pitch, Vector3 point, float fovDegrees, float aspect
    )
    {
        float cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);
        Vector3 forward = new(MathF.Cos(yaw) * cp, sp, MathF.Sin(yaw) * cp);
        Vector3 right = Vector3.Normalize(Vector3.Cross(new(MathF.Cos(yaw), 0, MathF.Sin(yaw)), Vector3.UnitY));
        Vector3 up = Vector3.Cross(right, forward);
        Vector3 d = point - eye;
        float dist = Vector3.Dot(d, forward);
        // Points behind or level with the eye have no projection; NaN signals that they are off
        // screen.
        if(dist <= 1.0e-4f) return (float.NaN, float.NaN);
        float focal = 1 / MathF.Tan(float.DegreesToRadians(fovDegrees) * 0.5f);
        // The view-space offsets are scaled by focal over depth into -1..1 across the screen, with
        // x also divided by aspect.
        float x = Vector3.Dot(d, right) / dist * focal / aspect, y = Vector3.Dot(d, up) / dist * focal;
        // Maps -1..1 onto 0..1 with y flipped so that 0 is the top; a point straight ahead lands
        // at (0.5, 0.5).
        return ((x + 1) * 0.5f, (1 - y) * 0.5f);
    }
}
