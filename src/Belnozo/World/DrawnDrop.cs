using System.Numerics;

namespace Belnozo.World;

/// <summary>One drop the precipitation curtain hands the renderer: its head and the way it is moving (unit length).</summary>
public readonly record struct DrawnDrop(Vector3 Head, Vector3 Motion);
