using Belnozo.World.Features;

namespace Belnozo.Rendering;

/// <summary>What the renderer is told about the traps of the dungeon the player is in: the traps,
/// and the clock and day length they run by.</summary>
public sealed record TrapScene(DungeonTraps Traps, double Clock, double DayLength);
