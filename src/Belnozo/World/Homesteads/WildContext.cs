using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// What the wild's pushes need to know about the rest of the world: the generator, the
/// window being asked about, and the rules in force.
/// </summary>
public sealed record WildContext(TerrainGenerator Generator, RectI Window, HomesteadRules Rules);
