using System.Collections.Generic;

namespace Belnozo.World;

/// <summary>A door's authored blocks for the cells it occupies.</summary>
public sealed class DoorRegion {
    /// <summary>Creates a region from the door's authored cells and their block types.</summary>
    public DoorRegion(IReadOnlyDictionary<(int X, int Y, int Z), BlockType> authored) => Authored = authored;

    /// <summary>The door's authored cells and their block types.</summary>
    public IReadOnlyDictionary<(int X, int Y, int Z), BlockType> Authored { get; }
}
