namespace Belnozo.World;

/// <summary>The shape patterns of the dungeon and point-of-interest shape wands, in the order
/// <see cref="Belnozo.Core.DungeonShapes.All"/> offers them.</summary>
public enum GeomShape
{
    Platform,
    Wall,
    Doorway,
    Pillar,
    Column,
    Stairs,
    SpiralStair,
    Ramp,
    Arch,
    Tunnel,
    Bridge,
    Ledge,
    Balcony,
    Frame,
    Box,
    Basin,
    Cylinder,
    Dome,
    Cone,
    Buttress,
    CellWall,
    CellDoor,
    Cross,
    Rubble,
}
