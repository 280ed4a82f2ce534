using System;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>The size rule that ties a long arm's FUNCTION to its
/// SHAPE: how long a thing has to be before it shoots <i>like a
/// rifle</i>.</summary>
///
/// <remarks>
/// A pistol and a rifle are the same machine in different lengths.
/// The game uses ONE line to decide which it is: the point where the
/// barrel ends along the blade. A barrel ending on the grip's half
/// is a pistol; one ending on the far half is a musket.
/// </remarks>
public static class Guns
{
    /// <summary>The fraction of a musket's length where the barrel
    /// begins: a blade that ENDED before this point shoots as
    /// a pistol; one that ends on its far half shoots as a
    /// rifle.</summary>
    public const float PistolBarrelFraction = 0.5f;

    /// <summary>The stock musket's muzzle, in player units: thirty.
    /// Used for any musket that is not forged.</summary>
    public const float StockMuzzleUnits = 30f;

    /// <summary>The barrel fraction of a forged scheme's blade: the
    /// block farthest along its ruler past the grip, as a share of the
    /// barrel's width. Zero when no block lies past the grip.</summary>
    public static float BarrelFraction(ForgeBlueprint print)
    {
        // The grip is the first quarter of the width, at least one column; a blueprint 8 wide has
        // a grip of 2 columns (X 0..1) and a barrel of 6.
        int gripWidth = Math.Max(1, print.Width / 4);
        // The floor of one keeps the division below from dividing by zero, even for a width of 1
        // where the grip would otherwise take every column.
        int barrelWidth = Math.Max(1, print.Width - gripWidth);
        // Starting at -1 marks "no block past the grip", so a blueprint whose cells all sit in the
        // grip returns zero and counts as a pistol.
        int tip = -1;
        foreach (var cell in print.Cells)
            if (cell.X >= gripWidth && cell.X > tip) tip = cell.X;
        // The tip column is counted inclusively from the grip; with grip 2, barrel 6 and tip at X
        // 4, the fraction is (4-2+1)/6 = 0.5, which is not a pistol.
        return tip < 0 ? 0f : (float)(tip - gripWidth + 1) / barrelWidth;
    }

    /// <summary>True when a held musket is a forged
    /// PISTOL — its barrel ends on the grip's half.</summary>
    public static bool IsPistol(ItemDefinition? item) =>
        item != null
        && item.Archetype == Archetype.Musket
        && item.Forge is var print && print != null
        && print.Kind == ForgeWeaponKind.Musket
        && BarrelFraction(print) < PistolBarrelFraction;

    /// <summary>A musket's muzzle tip in player units: the stock's
    /// thirty for a fixed-model musket, and for a forged gun half a
    /// block past the centre of the block farthest along the blade
    /// ruler.</summary>
    public static float MuzzleUnits(ItemDefinition item)
    {
        // Any musket without a musket-kind blueprint, including one with no blueprint at all,
        // falls back to the fixed stock length.
        var print = item.Forge;
        if (print == null || print.Kind != ForgeWeaponKind.Musket) return StockMuzzleUnits;
        // Starting at zero, unlike the -1 sentinel in BarrelFraction, means an empty blueprint
        // still yields a muzzle at 0.5 units rather than a negative value.
        int tip = 0;
        foreach (var cell in print.Cells)
            if (cell.X > tip) tip = cell.X;
        // Cell X is the block's low edge, so half a block reaches its centre and not its far face;
        // a tip at X 11 gives 11.5 units.
        return tip + 0.5f;
    }
}
