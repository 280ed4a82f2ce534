using System.Numerics;

namespace Belnozo.Animation;

/// <summary>
/// One event of a clip, at a fraction <see cref="T"/> of its length. A mechanic with
/// <see cref="Until"/> is a window rather than a moment. Which fields matter depends on the
/// kind: a sound has a name and a volume, a puff its count, colour, spread, gravity, size and
/// anchor, a decal its radius and life, a text its words.
/// </summary>
public sealed record AnimEvent
{
    public float T { get; init; }
    public EventKind Kind { get; init; }
    public string Name { get; init; } = "";
    public float? Until { get; init; }
    public float Volume { get; init; } = 1f;
    public PuffAnchor At { get; init; } = PuffAnchor.Feet;
    public int Count { get; init; } = 8;
    public Vector3? Colour { get; init; }
    public bool GroundColour { get; init; }
    public float Spread { get; init; } = 3f;
    public float Gravity { get; init; } = 0.5f;
    public float Size { get; init; } = 0.045f;
    public float Radius { get; init; } = 1f;
    public float Life { get; init; } = 4f;
    public string? Text { get; init; }
}
