using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// The closest approach between a shape and a square: how close, and where on each.
/// </summary>
public readonly record struct Contact(double Gap, Vector2 OnShape, Vector2 OnSquare);
