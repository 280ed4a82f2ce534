namespace Belnozo.Items;

/// <summary>The shelves of the building palette, in the order they are listed.</summary>
public enum PaletteShelf
{
    Role,
    Fixed,
    Special,
    DetailOnly,
}
