using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Online;

/// <summary>
/// The blocks a personal home writes over the world on a client: its doors, open or shut by the
/// deed's bits, and its furniture - the cells a piece obstructs as Clip and the cells it lights as
/// Glow, the same cells single-player stamps (<see cref="HomeKeeper"/>).
/// </summary>
public static class HomeBlocks
{
    /// <summary>Every door cell, with air where the door's bit in <paramref name="openBits"/> is set
    /// and its shut block where it is not.</summary>
    public static IEnumerable<((int, int, int), BlockType)> Doors(HomeShape shape, int openBits)
    {
        foreach (var door in shape.Doors)
        {
            bool open = door.Index is >= 0 and < 32 && (openBits >> door.Index & 1) != 0;
            foreach (var (x, y, z, block) in door.Cells)
                yield return ((x, y, z), open ? BlockType.Air : block);
        }
    }

    /// <summary>The cells of every door of the home.</summary>
    public static IEnumerable<(int, int, int)> DoorCells(HomeShape shape) =>
        shape.Doors.SelectMany(d => d.Cells.Select(c => (c.X, c.Y, c.Z)));

    /// <summary>The index of the door a cell belongs to, or -1.</summary>
    public static int DoorOf(HomeShape shape, int x, int y, int z)
    {
        foreach (var door in shape.Doors)
            if (door.Cells.Any(c => c.X == x && c.Y == y && c.Z == z)) return door.Index;
        return -1;
    }

    /// <summary>
    /// The furniture's writes: with <paramref name="own"/>, a Clip at every cell each piece
    /// obstructs and then a Glow at every cell it lights, so light stands over collision; a
    /// design only shown writes its light alone.
    /// </summary>
    public static IEnumerable<((int, int, int), BlockType)> Furniture(SavedHome deed, IEnumerable<SavedFurniture> pieces, bool own)
    {
        var list = pieces.ToList();
        if (own)
            foreach (var piece in list)
                foreach (var (x, y, z) in HomeKeeper.ClipCells(deed, piece))
                    yield return ((x, y, z), BlockType.Clip);
        foreach (var piece in list)
            foreach (var (x, y, z) in HomeKeeper.GlowCells(deed, piece))
                yield return ((x, y, z), BlockType.Glow);
    }
}
