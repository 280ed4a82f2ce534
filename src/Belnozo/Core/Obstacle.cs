using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>One thing standing in a tract, in block‑grid ground coordinates (a chestnut tree, a house,
/// a fence, a cliff foot, a rock). Produced by <see cref="IHomesteadHost.ObstaclesIn"/>—presence only, no
/// health or destruction.</summary>
/// <param name="X">Tile‑grid X.</param>
/// <param name="Z">Tile‑grid Z.</param>
/// <param name="Kind">What is there.</param>
public readonly record struct Obstacle(int X, int Z, ObstacleKind Kind);
