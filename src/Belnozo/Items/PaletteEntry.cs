/*
 * Positional record holding a palette entry's name, label and shelf; the note defaults to empty.
 */
namespace Belnozo.Items;

public sealed record PaletteEntry(string Name, string Label, PaletteShelf Shelf,
                                              string Note = "");
