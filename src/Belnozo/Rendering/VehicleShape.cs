using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Rendering;

/// <summary>
/// A built-in machine as the code draws it: its size in cells, the parts that paint it, where
/// the rider sits, the vent, the engine and the wing tips, its sail and lanterns, how it moves
/// and what it sounds like. <see cref="VehicleBodies"/> turns one into a blueprint.
/// </summary>
public sealed class VehicleShape
{
    public VehicleKind Kind { get; init; }
    public string Name { get; init; } = "";
    public int SpanX { get; init; }
    public int SpanY { get; init; }
    public int SpanZ { get; init; }
    public List<VehiclePart> Parts { get; init; } = new();
    public Vector3 Seat { get; init; }
    public Vector3 Vent { get; init; }
    public Vector3 Engine { get; init; }
    public Vector3 TipLeft { get; init; }
    public Vector3 TipRight { get; init; }
    public Vector3 TipLowLeft { get; init; }
    public Vector3 TipLowRight { get; init; }
    public VehicleSailData? Sail { get; init; }
    public List<VehicleLanternData> Lanterns { get; init; } = new();
    public bool Flies { get; init; }
    public float ClimbMetres { get; init; }
    public float SpeedMultiplier { get; init; } = 1f;
    public string LoopSound { get; init; } = "";
    public string StartSound { get; init; } = "";
    public string StopSound { get; init; } = "";
}

/// <summary>
/// One named piece of a built-in machine: what it paints, and, for a wheel or a propeller, the
/// hub it turns about and its size.
/// </summary>
public sealed class VehiclePart
{
    public string Name { get; init; } = "";
    public Action<VehicleBrush> Paint { get; init; } = _ => { };
    public VehicleSpin Spin { get; init; }
    public Vector3 Hub { get; init; }
    public int Radius { get; init; }
    public int Width { get; init; }
}
