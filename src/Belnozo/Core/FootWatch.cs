using System.Numerics;

namespace Belnozo.Core;

/// <summary>The traveler's dwell on the footpath, and where it has settled so far.</summary>
public sealed class FootWatch
{
    /// <summary>The dwell.</summary>
    public float Treed { get; set; }

    /// <summary>How long those feet have stood.</summary>
    public float Still { get; set; }

    /// <summary>The feet the dwell is measured from.</summary>
    public Vector3 Anchor { get; set; }

    /// <summary>
    /// Zeroes the dwell and the stand time and measures from the new feet.
    /// </summary>
    public void Reset(Vector3 feet)
    {
        Treed = 0f;
        Still = 0f;
        Anchor = feet;
    }
}
