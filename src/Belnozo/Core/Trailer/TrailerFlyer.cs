using Belnozo.Rendering;

namespace Belnozo.Core.Trailer;

/// <summary>
/// A machine a take puts in the air: Ahead, Side and Rise metres from the captain, on a heading
/// turned from the captain's, flying at Speed; it orbits a point Orbit metres out, starting at
/// Angle degrees, or weaves along its course; a pilot of the given design at its controls.
/// </summary>
public sealed class TrailerFlyer
{
    public VehicleKind Kind { get; set; } = VehicleKind.Plane;

    public float Ahead { get; set; }

    public float Side { get; set; }

    public float Rise { get; set; }

    public float Heading { get; set; }

    public float Speed { get; set; } = 20f;

    public float Orbit { get; set; }

    public float Angle { get; set; }

    public bool Clockwise { get; set; }

    public float Weave { get; set; }

    public float WeavePeriod { get; set; } = 8f;

    public string Pilot { get; set; } = "settler";
}
