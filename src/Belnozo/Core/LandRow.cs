using System.Collections.Generic;

namespace Belnozo.Core;

#region The row it reads

/// <summary>
/// One row: a town with its founder at the head of it, the counts of what
/// stands on the land, and the positions of its lattice, buildings and props.
/// </summary>
public sealed record LandRow(string Id, string Name, string Town, string Biome, int Squares, int Buildings,
    int Props, int Suspended, long FoundedUtc, bool Review, bool AtOwnDesk, bool BalloonHired,
    int FounderX, int FounderZ, int Span, int DeskX, int DeskZ, IReadOnlyList<(int AnchorX, int AnchorZ)> Lattice,
    IReadOnlyList<(int AnchorX, int AnchorZ)> BuildingSpots, IReadOnlyList<(int SurfaceX, int SurfaceZ)> PropSpots);
#endregion
