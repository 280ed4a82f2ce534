namespace Belnozo.Core;

/// <summary>The pieces the building forge offers, in the order <see cref="BuildingPieces.All"/>
/// lists them.</summary>
public enum BuildPiece
{
    Wall,
    Window,
    Door,
    Archway,
    TimberFrame,
    Floor,
    Post,
    Beam,
    Stairs,
    RoofSlope,
    GableRoofPiece,
    HipRoofPiece,
    LeanTo,
    FlatRoof,
    GableEnd,
    RidgeCap,
    Eaves,
    Chimney,
    Battlement,
    WindowBox,
    Shutters,
    Fence,
    LampBracket,
    DoorFrame,
}
