using System.Numerics;
using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// A throw leaves from the hand when the hand has a clear line from the eye, and from just ahead of the eye when
/// it does not.
/// </summary>
public static class SpearThrow
{
    /// <summary>Where a throw starts and which way it flies.</summary>
    public readonly record struct Launch(Vector3 Origin, Vector3 Direction, bool FromTheHand);

    /// <summary>How far ahead of the eye a throw starts when it cannot leave from the hand.</summary>
    public static readonly float EyeAheadVoxels = WorldScale.ToVoxels(0.4f);

    public static Launch Plan(Vector3 eye, Vector3? drawnCentre, Vector3 target, Func<Vector3, bool> isSolid)
    {
        var fromEye = Vector3.Normalize(target - eye);
        // The hand is used only when present, not the target itself, and visible from the eye;
        // target == hand would normalise a zero vector.
        if (drawnCentre is { } hand && target != hand && !Obstructed(eye, hand, isSolid))
            return new Launch(hand, Vector3.Normalize(target - hand), true);
        // Fallback starts slightly ahead of the eye along the aim line, so the direction is the
        // eye's aim.
        return new Launch(eye + fromEye * EyeAheadVoxels, fromEye, false);
    }

    /// <summary>Walks the line in quarter-voxel steps, ends included, and reports the first solid it meets.</summary>
    private static bool Obstructed(Vector3 from, Vector3 to, Func<Vector3, bool> isSolid)
    {
        // At least 2 steps, so both ends and the midpoint are tested even for very short lines.
        var steps = Math.Max(2, (int)(Vector3.Distance(from, to) / 0.25f) + 1);
        for (var i = 0; i <= steps; i++)
        {
            if (isSolid(Vector3.Lerp(from, to, (float)i / steps))) return true;
        }
        return false;
    }
}
