using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>A plan a player holds — a catalogue one, or one they drafted themselves.</summary>
public sealed record HeldPlan(string Id, string Name, bool Drafted, StructureDefinition Definition);
