using System;
using System.Collections.Concurrent;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>Where a weapon rides when sheathed: shields and long weapons on the back, everything else
/// on the hip. A forged weapon measures the span of its own grid; an unforged one measures its stock
/// model. A pair is measured by its halves.</summary>
public static class Sheaths
{
    /// <summary>A weapon longer than this fraction of its grid carries at the back.</summary>
    public const float BackFraction = 0.7f;

    /// <summary>The weapon's length over its grid's length, in [0, 1]. A pair that isn't carried as a
    /// shield takes the longer of its halves, otherwise its right half.</summary>
    public static float LengthFraction(ItemDefinition item)
    {
        if (item.Pair != null)
        {
            // A non-shield pair is measured by its longer half, so one long half sends it to the
            // back.
            if (!Shields.Carries(item)) return MathF.Max(LengthFraction(item.Pair.Right), LengthFraction(item.Pair.Left));
            return LengthFraction(item.Pair.Right);
        }
        // Without a forge grid the stock model is measured instead.
        if (item.Forge is not { } f) return StockFraction(item.Archetype);
        // A musket lies along the grid's X axis, every other kind along Y.
        var shaft = f.Kind == ForgeWeaponKind.Musket;
        int lo = int.MaxValue, hi = int.MinValue;
        foreach (var cell in f.Cells)
        {
            var along = shaft ? cell.X : cell.Y;
            if (along < lo) lo = along;
            if (along > hi) hi = along;
        }
        return SpanFraction(f.Kind, lo, hi);
    }

    /// <summary>The along-axis span a weapon occupies, against the grid it was laid out on.</summary>
    public static float SpanFraction(ForgeWeaponKind kind, int low, int high)
    {
        // An empty grid leaves lo above hi, giving 0.
        if (high < low) return 0;
        // The span counts both end cells: rows 2 to 9 on a 16-row grid give 8 / 16 = 0.5.
        return (high - low + 1f) / GridRows(kind);
    }

    /// <summary>The grid's length along the weapon's axis — its columns for a musket, its rows
    /// otherwise.</summary>
    private static int GridRows(ForgeWeaponKind kind)
    {
        var (cols, rows) = ForgeDesign.GridOf(kind);
        return kind == ForgeWeaponKind.Musket ? cols : rows;
    }

    /// <summary>The blade's length over the blade zone's length, in [0, 1]; cells in the handle rows
    /// don't count.</summary>
    public static float BladeFraction(ItemDefinition item)
    {
        if (item.Pair != null)
        {
            if (!Shields.Carries(item)) return MathF.Max(BladeFraction(item.Pair.Right), BladeFraction(item.Pair.Left));
            return BladeFraction(item.Pair.Right);
        }
        if (item.Forge is not { } f) return StockFraction(item.Archetype);
        var shaft = f.Kind == ForgeWeaponKind.Musket;
        var handle = ForgeDesign.HandleRowsOf(f.Kind);
        int lo = int.MaxValue, hi = int.MinValue;
        foreach (var cell in f.Cells)
        {
            var along = shaft ? cell.X : cell.Y;
            // Cells inside the handle rows are skipped, so the blade span starts past them.
            if (along < handle) continue;
            if (along < lo) lo = along;
            if (along > hi) hi = along;
        }
        return BladeSpanFraction(f.Kind, lo, hi);
    }

    /// <summary>The along-axis span a weapon's blade occupies against the blade zone's own length
    /// (<see cref="BladeZoneRows"/>).</summary>
    public static float BladeSpanFraction(ForgeWeaponKind kind, int low, int high)
    {
        if (high < low) return 0;
        return (high - low + 1f) / BladeZoneRows(kind);
    }

    /// <summary>The grid's length without its handle rows.</summary>
    public static int BladeZoneRows(ForgeWeaponKind kind)
    {
        return GridRows(kind) - ForgeDesign.HandleRowsOf(kind);
    }

    /// <summary>Which sheath an item may ride: a shield goes on the back, a pair with a shield rides as
    /// its right half, any other pair on the hip, and a single weapon by its length.</summary>
    public static SheathSlot SlotFor(ItemDefinition? item)
    {
        if (item == null || item.Category != ItemCategory.Weapon) return SheathSlot.None;
        if (Shields.IsShield(item)) return SheathSlot.Back;
        // A pair holding a shield takes the slot of its right half.
        if (Shields.ShieldOf(item) != null) return SlotFor(item.Pair.Right);
        if (item.Pair != null) return SheathSlot.Hip;
        // The test is strict: exactly 0.7 stays on the hip.
        return LengthFraction(item) > BackFraction ? SheathSlot.Back : SheathSlot.Hip;
    }

    /// <summary>Whether a sheathed weapon is carried top-up: bows and muskets always, axes, hammers,
    /// staves and pickaxes when on the back.</summary>
    public static bool TopRaised(Archetype archetype, SheathSlot slot) => archetype switch
    {
        Archetype.Bow or Archetype.Musket => true,
        Archetype.Axe or Archetype.Hammer or Archetype.Staff or Archetype.Pickaxe => slot == SheathSlot.Back,
        _ => false,
    };

    /// <summary>Whether a back sheath turns the weapon's edge to the body — swords, axes, daggers and
    /// greatswords.</summary>
    public static bool Turned(Archetype archetype, SheathSlot slot) => slot == SheathSlot.Back
        && archetype is Archetype.Sword or Archetype.Axe or Archetype.Dagger or Archetype.Greatsword;

    /// <summary>The archetype's stock model height as a fraction of its canvas height, measured once
    /// per archetype.</summary>
    private static float StockFraction(Archetype archetype) => _stock.GetOrAdd(archetype, static a =>
    {
        // Only a 32-cube region of the chunk is scanned, and the height is taken over 32.
        const int t = 32;
        var canvas = new MicroCanvas(1, 1, 1);
        var chunk = canvas.SoleChunk;
        ModelLibrary.Weapon(a)(chunk);
        int lo = int.MaxValue, hi = int.MinValue;
        for (int y = 0; y < t; y++)
            for (int z = 0; z < t; z++)
                for (int x = 0; x < t; x++)
                    if ((BlockType)chunk.Raw[Chunk.Index(x, y, z)] != BlockType.Air)
                    { if (y < lo) lo = y; if (y > hi) hi = y; }
        // A model with no solid cells gives 0.
        return hi < lo ? 0 : (hi - lo + 1f) / t;
    });

    private static readonly ConcurrentDictionary<Archetype, float> _stock = new();
}
