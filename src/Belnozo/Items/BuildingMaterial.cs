namespace Belnozo.Items;

/// <summary>What a foundation, wall or painted cell of a building design is made of.</summary>
public enum BuildingMaterial
{
    Plank,
    Plaster,
    Cobble,
    Window,
    DarkPlank,
}
