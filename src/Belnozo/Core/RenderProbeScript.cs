using System.Numerics;

namespace Belnozo.Core;

public readonly record struct ProbePose(ProbePhase Phase, Vector3 Position, float Yaw, float Pitch);

/// What the player does during a measurement run. Stationary first, so what looks like a
/// regression is paging rather than simply standing somewhere else.
public static class RenderProbeScript
{
    public const double LookSeconds = 10;
    public const double WalkSeconds = 60;
    public const double FlightSeconds = 60;
    public const double HoverSeconds = 10;

    public const float WalkMetresPerSecond = 9.5f;
    public const float FlightMetresPerSecond = 38f;
    public static readonly float EyeVoxels = World.WorldScale.ToVoxels(1.7f);
    public static readonly float FlightLiftVoxels = World.WorldScale.ToVoxels(60f);
    public const float HoverY = 600f;
    public const float DownPitch = -1.5f;
    public const float Heading = 0f;

    public static double TotalSeconds => LookSeconds + WalkSeconds + FlightSeconds + HoverSeconds;

    /// Everything the render loop is supposed to drive the player with, as a pose. Walking
    /// queries the already-loaded terrain height so the position is a script rather than a
    /// measurement, and so a second run can measure paging rather than a different path.
    public static ProbePose At(double seconds, Vector3 start, Func<int, int, int> groundAt)
    {
        // The terrain height is sampled at the floored voxel column, and the eye height is added
        // to it.
        Vector3 OnGround(Vector3 p) => new(p.X, groundAt(
            (int)MathF.Floor(p.X), (int)MathF.Floor(p.Z)) + EyeVoxels, p.Z);

        // With Heading 0, forward is +X, so walking and flight both move along X only.
        Vector3 Forward = new(MathF.Cos(Heading), 0, MathF.Sin(Heading));
        float WalkSpeed = World.WorldScale.ToVoxels(WalkMetresPerSecond);
        float FlightSpeed = World.WorldScale.ToVoxels(FlightMetresPerSecond);

        if (seconds < LookSeconds)
        {
            // Revolve about the up axis.
            float spin = (float)(seconds / LookSeconds) * MathF.Tau;
            // One full turn over the look phase, for example a quarter turn at 2.5 seconds. The
            // position stays at start, so the first phase never pages new terrain.
            return new ProbePose(ProbePhase.LookAround, start, Heading + spin, -0.1f);
        }

        seconds -= LookSeconds;
        // Each phase starts where the previous one ends, computed from its full duration, so the
        // path stays continuous at every phase boundary.
        var walkEnd = start + Forward * (WalkSpeed * (float)WalkSeconds);

        if (seconds < WalkSeconds)
            return new ProbePose(ProbePhase.Walk, OnGround(start + Forward * (WalkSpeed * (float)seconds)), Heading, -0.1f);

        seconds -= WalkSeconds;
        // The flight height is relative to the start height, not to the ground below, so terrain
        // under the flight path does not change the altitude.
        float lift = start.Y + FlightLiftVoxels;
        var flightEnd = walkEnd + Forward * (FlightSpeed * (float)FlightSeconds);

        if (seconds < FlightSeconds)
        {
            var f = walkEnd + Forward * (FlightSpeed * (float)seconds);
            return new ProbePose(ProbePhase.Flight, new Vector3(f.X, lift, f.Z), Heading, -0.15f);
        }

        seconds -= FlightSeconds;
        var hover = new Vector3(flightEnd.X, HoverY, flightEnd.Z);
        // The hover lasts HoverSeconds; from TotalSeconds on the pose stays where the hover left
        // it and says Done, which ends the run.
        return new ProbePose(seconds < HoverSeconds ? ProbePhase.Hover : ProbePhase.Done, hover, Heading, DownPitch);
    }
}
