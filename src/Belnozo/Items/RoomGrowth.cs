using System.Text.Json;

namespace Belnozo.Items;

/// <summary>
/// A room grown (or shrunk) along its interior: a copy at the new size, or none when the size
/// would leave the bounds a room may have.
/// </summary>
public static class RoomGrowth
{
    public const int MinSide = 3, MaxSide = 128, MaxTall = 64;

    /// <summary>The room's copy grown by the given cells, or null at the limit.</summary>
    public static DungeonRoomBlueprint? Next(DungeonRoomBlueprint room, int dx, int dy, int dz)
    {
        int x = room.InteriorX + dx, y = room.InteriorY + dy, z = room.InteriorZ + dz;
        if (x < MinSide || z < MinSide || y < MinSide || x > MaxSide || z > MaxSide || y > MaxTall) return null;
        var grown = JsonSerializer.Deserialize<DungeonRoomBlueprint>(JsonSerializer.Serialize(room))!;
        grown.InteriorX = x;
        grown.InteriorY = y;
        grown.InteriorZ = z;
        return grown;
    }
}
