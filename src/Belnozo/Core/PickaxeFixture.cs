using System;
using Belnozo.Items;

namespace Belnozo.Core;

// A pickaxe authored cell by cell on the real forge grid, every cell through the strict TryPlace that
// enforces connectivity: a wooden haft, then the head material for the neck, the head and its curved
// ends. Returns the finished DESIGN; Pickaxe() turns it into an item definition.
public static class PickaxeFixture
{
    public static ForgeDesign Design(ForgeMaterial head = ForgeMaterial.Iron)
    {
        var design = new ForgeDesign(ForgeWeaponKind.Pickaxe);
        int column = design.CoreColumn;

        // The wooden haft, one run of cells: the authored order is what keeps the next cell adjacent.
        for (int row = design.CoreRows; row < design.HandleRows; row++)
            Lay(design, column, row, ForgeMaterial.Wood);

        // The neck fills the two rows from HandleRows up to topRow, joining the haft to the head
        // row.
        int topRow = design.HandleRows + 2;       // two rows of neck above the haft
        for (int row = design.HandleRows; row < topRow; row++)
            Lay(design, column, row, head);

        // The head: a row eleven cells wide, and above it a row seven cells wide.
        Lay(design, column, topRow, head);
        for (int i = 1; i <= 5; i++) { Lay(design, column - i, topRow, head); Lay(design, column + i, topRow, head); }
        // Placed over the centre of the wide row, so the seven-cell row (1 + 2*3) grows outward
        // from a connected cell.
        Lay(design, column, topRow + 1, head);
        for (int i = 1; i <= 3; i++) { Lay(design, column - i, topRow + 1, head); Lay(design, column + i, topRow + 1, head); }

        // Both ends curve down: columns five and six one row below the head, six and seven two rows below.
        foreach (int side in new[] { -1, 1 })
        {
            // Order matters: column five hangs under the wide row's end, six joins five, the lower
            // six joins the upper six, and seven joins the lower six.
            Lay(design, column + side * 5, topRow - 1, head);
            Lay(design, column + side * 6, topRow - 1, head);
            Lay(design, column + side * 6, topRow - 2, head);
            Lay(design, column + side * 7, topRow - 2, head);
        }

        return design;
    }

    // The runtime item for the design: one id per head material.
    public static ItemDefinition Pickaxe(ForgeMaterial head = ForgeMaterial.Iron)
    {
        var definition = Design(head).ToItemDefinition();
        // The lowercased enum name keeps each material's id distinct, so Iron gives
        // fixture_pickaxe_iron.
        definition.Id = $"fixture_pickaxe_{head}".ToLowerInvariant();
        definition.Name = $"{head} Pickaxe";
        return definition;
    }

    // Named, loud failure: a mistyped fixture value must not quietly leave a stranded cell.
    private static void Lay(ForgeDesign design, int x, int y, ForgeMaterial material)
    {
        if (!design.TryPlace(x, y, ForgeLayer.Middle, material))
            throw new InvalidOperationException(
                $"the pickaxe fixture placed a stranded or filled cell at ({x},{y}) - the authored order broke adjacency");
    }
}
