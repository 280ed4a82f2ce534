/*
 * A record that holds an anchor point and its shots, plus view measurements and a score that are
 * set only at initialisation.
 */
using System.Numerics;

namespace Belnozo.Core;

public sealed record VistaSubject(Vector3 Anchor, List<VistaShot> Shots)
{
    public Vector3 Foot { get; init; }
    public Vector3 Focus { get; init; }
    public float ElevationDegrees { get; init; }
    public float SpanDegrees { get; init; }
    public float Score { get; init; }
}
