using Belnozo;

namespace Belnozo.World;

/// <summary>One pixel of the static far map.</summary>
internal readonly record struct FarMapColumn(FarMapKind Kind, int Top, Biome Biome, bool Dressed, bool Dry);
