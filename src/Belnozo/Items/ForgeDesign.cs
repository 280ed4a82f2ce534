#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>
/// The working state of one item being designed in the forge — the web of placed blocks
/// across the item's three depth sheets, and everything that follows from it.
///
/// `ForgeWeaponKind` names the *class* of thing being forged and fixes the grid's shape.
/// `Layout` below is the only place those shapes live, and every other piece of the forge
/// asks this type instead of carrying its own copy.
/// </summary>
public sealed class ForgeDesign
{
    const int LayerCount = 3;

    readonly ForgeCell?[,,] _cells;

    /// <summary>The row the bow's drawstring starts from at a full string.</summary>
    public const int BowStringBottomRow = 3;

    /// <summary>How many steps the bow's string can be shortened from each end.</summary>
    public const int MaxStringTrim = 4;

    public const int BowGripReach = 1;

    /// <summary>The storage index of a layer: back sheet, middle, front sheet.</summary>
    public static int SpatialIndex(ForgeLayer layer) => layer switch
    {
        ForgeLayer.Back => 0,
        ForgeLayer.Middle => 1,
        ForgeLayer.Front => 2,
        _ => 1
    };

    /// <summary>The layer sitting at a storage index — <c>SpatialIndex</c>'s inverse, for the
    /// sites that walk storage and need to report a layer back out.</summary>
    static ForgeLayer LayerAtSpatialIndex(int index) => index switch
    {
        0 => ForgeLayer.Back,
        2 => ForgeLayer.Front,
        _ => ForgeLayer.Middle
    };

    /// <summary>The design's `ForgeWeaponKind` — the item being forged.</summary>
    public ForgeWeaponKind Kind { get; }

    /// <summary>The game archetype the kind's layout maps to.</summary>
    public Archetype Archetype { get; }

    /// <summary>The archetype the design reports for its item — `Layout`'s mapping by default,
    /// settable so an existing item's shape can keep its real archetype. A change invalidates
    /// the micro measurement.</summary>
    Archetype _itemArchetype;

    public Archetype ItemArchetype
    {
        get => _itemArchetype;
        set
        {
            if (_itemArchetype == value) return;
            _itemArchetype = value;
            _measureKnown = false;
        }
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>How many rows from the bottom the handle spans.</summary>
    public int HandleRows { get; }

    /// <summary>How many columns from the left edge the handle spans on an axe or musket.</summary>
    public int HandleColumns => AxeHandleColumns;

    public ForgeDesign(ForgeWeaponKind kind)
    {
        Kind = kind;
        (var width, var height, var handleRows, var archetype) = Layout(kind);
        Width = width;
        Height = height;
        HandleRows = handleRows;
        Archetype = archetype;
        _itemArchetype = archetype;
        _cells = new ForgeCell?[width, height, LayerCount];
        PlaceCore();
    }

    /// <summary>Reopens a saved design: the kind fixes the grid and the core, then the
    /// blueprint's cells go back on top of it. Cells outside the grid are dropped.</summary>
    public ForgeDesign(ForgeWeaponKind kind, ForgeBlueprint blueprint) : this(kind)
    {
        // Centred horizontally against the current shape's width, so a print saved at a
        // different width still lands on the grid.
        var drift = (Width - blueprint.Width) / 2;
        foreach (var cell in blueprint.Cells)
        {
            var x = cell.X + drift;
            if (InBounds(x, cell.Y))
            {
                var si = SpatialIndex(cell.Layer);
                // Cores are already in place from the chained constructor, so a saved cell at a
                // core's spot must keep IsCore. Without that check, a reopened design could lose
                // its anchor, and TryRemove could then delete the handle.
                if (_cells[x, cell.Y, si] is { IsCore: true })
                {
                    // A saved cell over a core only changes its material; the cell stays a core.
                    _cells[x, cell.Y, si] = new ForgeCell(cell.Material, IsCore: true);
                    continue;
                }
                _cells[x, cell.Y, si] = new ForgeCell(cell.Material, IsCore: false);
            }
        }

        _measureKnown = false;

        // The saved trim is clamped into the range 0 to MaxStringTrim, so a print saved out of
        // range cannot push the string ends past their limits. The trim is ignored for every kind
        // but the bow.
        if (Kind == ForgeWeaponKind.Bow) StringTrim = System.Math.Clamp(blueprint.StringTrim, 0, MaxStringTrim);
    }

    /// <summary>The one place each weapon kind's shape lives: width, height, handle rows and
    /// the archetype it forges.</summary>
    static (int Width, int Height, int HandleRows, Archetype Archetype) Layout(ForgeWeaponKind kind) => kind switch
    {
        ForgeWeaponKind.Sword => (11, 28, 6, Archetype.Sword),
        ForgeWeaponKind.Axe => (13, 24, 8, Archetype.Axe),
        ForgeWeaponKind.Mace => (13, 22, 7, Archetype.Spear),
        ForgeWeaponKind.Spear => (7, 22, 7, Archetype.Spear),
        ForgeWeaponKind.Bow => (12, 28, 0, Archetype.Bow),
        ForgeWeaponKind.Musket => (24, 8, 4, Archetype.Musket),
        ForgeWeaponKind.Shield => (15, 17, 0, Archetype.Shield),
        ForgeWeaponKind.Pickaxe => (15, 20, 13, Archetype.Pickaxe),
        _ => (11, 28, 6, Archetype.Sword)
    };

    /// <summary>Width and height only, from the kind alone.</summary>
    public static (int Width, int Height) GridOf(ForgeWeaponKind kind)
    {
        (var width, var height, _, _) = Layout(kind);
        return (width, height);
    }

    /// <summary>The column the bow's drawstring runs down.</summary>
    public static int BowStringColumn(int width) => width - 4;

    /// <summary>The row the bow's drawstring reaches at a full string.</summary>
    public static int BowStringTopRow(int height) => height - 4;

    public int StringColumn => BowStringColumn(Width);

    /// <summary>How many steps the string has been shortened from each end.</summary>
    public int StringTrim { get; private set; }

    /// <summary>
    /// The trim moves both ends inward. On a 28-tall bow the full string runs from row 3 to row 24
    /// (22 rows); a trim of 4 gives rows 7 to 20 (14 rows).
    /// </summary>
    public int StringTopRow => BowStringTopRow(Height) - StringTrim;

    public int StringBottomRow => BowStringBottomRow + StringTrim;

    public int StringLength => StringTopRow - StringBottomRow + 1;

    public int FullStringLength => BowStringTopRow(Height) - BowStringBottomRow + 1;

    /// <summary>The bow's fire rate at a given trim, never below a small floor.</summary>
    public static float StringFireRate(int trim)
    {
        var c = CombatTuning.Current;
        var rate = c.BowStringFullFireRate + c.BowStringFireRatePerStep * System.Math.Clamp(trim, 0, MaxStringTrim);
        // The 0.05 floor keeps the rate positive, so StringDamage never divides by zero or flips
        // sign, whatever the tuning supplies.
        return MathF.Max(0.05f, rate);
    }

    /// <summary>The damage share a trimmed string keeps: the full string's fire rate over the
    /// trimmed one's.</summary>
    public static float StringDamage(int trim) => StringFireRate(0) / StringFireRate(trim);

    public bool TryShortenString()
    {
        if (Kind != ForgeWeaponKind.Bow || StringTrim >= MaxStringTrim) return false;
        StringTrim++;
        return true;
    }

    /// <summary>Lengthens the string by one step at each end, unless a placed block sits where
    /// the string would grow into; those cells are reported back.</summary>
    public bool TryLengthenString(out List<(int X, int Y)> inTheWay)
    {
        inTheWay = new();
        // The string can only grow back to its full length. At a trim of 0 there is nothing to
        // lengthen, and the cells are not checked.
        if (Kind != ForgeWeaponKind.Bow || StringTrim <= 0) return false;
        var top = StringTopRow + 1;
        var bottom = StringBottomRow - 1;
        if (Holds(StringColumn, top)) inTheWay.Add((StringColumn, top));
        if (Holds(StringColumn, bottom)) inTheWay.Add((StringColumn, bottom));
        // Both ends must be clear before any change is made, so the string never grows at just one
        // end.
        if (inTheWay.Count > 0) return false;
        StringTrim--;
        return true;
    }

    /// <summary>True when any layer holds a block at this cell.</summary>
    public bool Holds(int x, int y)
    {
        if (!InBounds(x, y)) return false;
        for (var l = 0; l < LayerCount; l++)
            if (_cells[x, y, l] is not null) return true;
        return false;
    }

    /// <summary>True when a block touches (or sits on) one end of the bow's string. Always true
    /// for anything but a bow.</summary>
    public bool StringEndTied(bool top)
    {
        if (Kind != ForgeWeaponKind.Bow) return true;
        var x = StringColumn;
        var y = top ? StringTopRow : StringBottomRow;
        // This checks the string's end cell and its four in-plane neighbours, on any layer.
        // Diagonals do not tie the string.
        return Holds(x, y) || Holds(x, y + 1) || Holds(x, y - 1) || Holds(x - 1, y) || Holds(x + 1, y);
    }

    public bool StringTied => StringEndTied(true) && StringEndTied(false);

    /// <summary>Puts the kind's fixed core on the middle sheet: the bow's grip beside its
    /// string, the shield's grip on its centre line, and otherwise a column up from the
    /// bottom of the handle.</summary>
    void PlaceCore()
    {
        var middle = SpatialIndex(ForgeLayer.Middle);
        if (Kind == ForgeWeaponKind.Bow)
        {
            // This must match CoreColumn's bow case. On a 12-wide bow the string column is 8, so
            // the grip is column 3, on rows 13 and 14 of the 28 rows.
            var column = StringColumn - 5;
            for (var y = Height / 2 - 1; y <= Height / 2; y++)
                _cells[column, y, middle] = new ForgeCell(ForgeMaterial.Wood, IsCore: true);
            return;
        }

        if (Kind == ForgeWeaponKind.Shield)
        {
            (var low, var high) = ShieldGripRows(Height);
            for (var y = low; y <= high; y++)
                _cells[CoreColumn, y, middle] = new ForgeCell(ForgeMaterial.Wood, IsCore: true);
            // The bow branch returns without clearing the flag. The flag also starts false, so a
            // fresh design is measured on first use either way.
            _measureKnown = false;
            return;
        }

        for (var y = 0; y < CoreRows; y++)
            _cells[CoreColumn, y, middle] = new ForgeCell(ForgeMaterial.Wood, IsCore: true);
        _measureKnown = false;
    }

    /// <summary>How many rows of the axe's (and pickaxe's) core are fixed.</summary>
    public const int AxeCoreRows = 4;

    public int CoreRows => Kind is ForgeWeaponKind.Axe or ForgeWeaponKind.Pickaxe
        ? AxeCoreRows
        : System.Math.Max(2, HandleRows - 2);

    /// <summary>How many rows tall a handle built at `kind`'s default size is — zero for the
    /// axe and musket, whose handle is measured in columns instead.</summary>
    public static int HandleRowsOf(ForgeWeaponKind kind)
        => kind is ForgeWeaponKind.Axe or ForgeWeaponKind.Musket ? 0 : Layout(kind).HandleRows;

    /// <summary>The rules family of whatever this design is forging — `None` for every kind
    /// but the sword and the axe.</summary>
    public BladeFamily RuleFamily
    {
        get
        {
            if (Kind is not (ForgeWeaponKind.Sword or ForgeWeaponKind.Axe)) return BladeFamily.None;
            return DualPairs.FamilyOf(ItemArchetype);
        }
    }

    bool _measureKnown;
    int _microLow, _microHigh;
    ItemDefinition _asItem;

    /// <summary>One walk over the board, computing the rows the micro measure spans: for a
    /// sword everything above the handle, for an axe every filled row. Any other family
    /// measures nothing.</summary>
    void Measure()
    {
        if (_measureKnown) return;
        var handleRows = HandleRowsOf(Kind);
        // The int.MaxValue and int.MinValue seeds mean an empty board leaves low above high. The
        // guards below test for that before either extent is used.
        int microLow = int.MaxValue, microHigh = int.MinValue;
        int handleLow = int.MaxValue, handleHigh = int.MinValue;
        for (var x = 0; x < Width; x++)
            for (var y = 0; y < Height; y++)
                for (var l = 0; l < LayerCount; l++)
                {
                    if (_cells[x, y, l] is null) continue;
                    if (y < microLow) microLow = y;
                    if (y > microHigh) microHigh = y;
                    // On an axe or musket HandleRowsOf is 0, so every row passes this test. Only
                    // the sword's row extent above the handle is actually used.
                    if (y >= handleRows)
                    {
                        if (y < handleLow) handleLow = y;
                        if (y > handleHigh) handleHigh = y;
                    }
                }
        (int Low, int High) family = RuleFamily switch
        {
            BladeFamily.Sword when handleHigh >= handleLow => (handleLow, handleHigh),
            BladeFamily.Axe when microHigh >= microLow => (microLow, microHigh),
            _ => (0, -1)
        };
        (int Low, int High) micro = family;
        _microLow = micro.Low;
        _microHigh = micro.High;

        // A stand-in item for `DualPairs.MicroFamily` to read the design through.
        _asItem = new ItemDefinition
        {
            Category = ItemCategory.Weapon,
            Archetype = ItemArchetype,
            Forge = ToBlueprint()
        };

        _measureKnown = true;
    }

    public BladeFamily MicroFamily { get { Measure(); return DualPairs.MicroFamily(_asItem); } }
    public int MicroRows { get { Measure(); return _microHigh - _microLow + 1; } }
    public (int Low, int High) MicroExtent { get { Measure(); return (_microLow, _microHigh); } }

    /// <summary>The height of the zone the micro measure is judged against — the blade zone
    /// for a sword, the whole grid for an axe.</summary>
    public int MicroZoneRows => RuleFamily switch
    {
        BladeFamily.Sword => Sheaths.BladeZoneRows(Kind),
        BladeFamily.Axe => Height,
        _ => 0
    };

    /// <summary>How many rows of the zone stay under the family's micro line at most.</summary>
    public int MicroRowsAtMost
    {
        get
        {
            var zone = MicroZoneRows;
            int n = 0;
            while (n < zone && DualPairs.IsUnder((n + 1) / (float)zone, DualPairs.MicroLine(RuleFamily))) n++;
            return n;
        }
    }

    /// <summary>True when the design is not a micro build but its measured rows still fall
    /// under the family's near-micro line.</summary>
    public bool IsNearMicro
    {
        get
        {
            var zone = MicroZoneRows;
            var micro = MicroRows;
            return zone > 0 && micro > 0 && MicroFamily == BladeFamily.None
                && (float)micro / zone < DualPairs.NearMicroLine(RuleFamily);
        }
    }

    /// <summary>The column the core runs down — beside the string for a bow, the handle's
    /// centre for an axe or musket, and the grid's centre otherwise.</summary>
    public int CoreColumn => Kind switch
    {
        ForgeWeaponKind.Bow => StringColumn - 5,
        _ => HandleColumnX() ?? Width / 2
    };

    /// <summary>
    /// The handle is a quarter of the width and at least one column. A 13-wide axe gets 3 handle
    /// columns, and the core sits at column 1.
    /// </summary>
    int AxeHandleColumns => System.Math.Max(1, Width / 4);

    /// <summary>On an axe or musket the handle is the left block of columns rather than the
    /// bottom block of rows; this is its centre column, and null for every other kind.</summary>
    int? HandleColumnX() => Kind is ForgeWeaponKind.Axe or ForgeWeaponKind.Musket
        ? AxeHandleColumns / 2
        : null;

    /// <summary>The grip's column for a kind at a given width, without an instance.</summary>
    public static int GripColumn(ForgeWeaponKind kind, int width)
        => kind == ForgeWeaponKind.Axe ? System.Math.Max(1, width / 4) / 2 : width / 2;

    public bool InBounds(int x, int y) => x >= 0 && x < Width && y >= 0 && y < Height;

    public ForgeCell? At(int x, int y, ForgeLayer layer)
        => InBounds(x, y) ? _cells[x, y, SpatialIndex(layer)] : null;

    /// <summary>True for a cell that is part of the handle rather than the blade. A bow or
    /// shield has no handle of its own; an axe's or musket's handle is its left columns.</summary>
    public bool IsHandleCell(int x, int y) => Kind switch
    {
        ForgeWeaponKind.Bow or ForgeWeaponKind.Shield => false,
        ForgeWeaponKind.Axe or ForgeWeaponKind.Musket => x < AxeHandleColumns,
        _ => y < HandleRows
    };

    /// <summary>`IsHandleCell`'s twin over a raw saved print rather than a live design — for
    /// checking a print before a `ForgeDesign` exists. Here the bow's and shield's grips count
    /// as handle.</summary>
    public static bool IsHandleOf(ForgeBlueprint print, int x, int y)
    {
        (var width, _, var handleRows, _) = Layout(print.Kind);
        return print.Kind switch
        {
            ForgeWeaponKind.Bow => y >= BowGripRows(print.Height).Low && y <= BowGripRows(print.Height).High,
            ForgeWeaponKind.Shield => x + (width - print.Width) / 2 == width / 2
                && y >= ShieldGripRows(print.Height).Low && y <= ShieldGripRows(print.Height).High,
            ForgeWeaponKind.Axe or ForgeWeaponKind.Musket
                => x + (width - print.Width) / 2 < System.Math.Max(1, width / 4),
            _ => y < handleRows
        };
    }

    /// <summary>The rows the bow's grip spans around the grid's centre.</summary>
    public static (int Low, int High) BowGripRows(int height) => (height / 2 - 1 - 1, height / 2 + 1);

    /// <summary>The rows the shield's grip spans: the centre row and the one below it.</summary>
    public static (int Low, int High) ShieldGripRows(int height) => (height / 2 - 1, height / 2);

    public bool CanPlace(int x, int y, ForgeLayer layer)
    {
        if (!InBounds(x, y) || _cells[x, y, SpatialIndex(layer)] != null) return false;
        return HasFilledNeighbour(x, y, layer);
    }

    public bool TryPlace(int x, int y, ForgeLayer layer, ForgeMaterial material)
    {
        if (!CanPlace(x, y, layer)) return false;
        // The material is taken from the bench only after placement is known to be legal. A
        // refused spot therefore never costs stock, and a failed take leaves the grid untouched.
        if (!BenchSession.Take(material)) return false;
        _cells[x, y, SpatialIndex(layer)] = new ForgeCell(material, IsCore: false);
        _measureKnown = false;
        return true;
    }

    public bool TryRepaint(int x, int y, ForgeLayer layer, ForgeMaterial material)
    {
        var storage = SpatialIndex(layer);
        if (!InBounds(x, y) || _cells[x, y, storage] is not { } cell) return false;
        if (cell.Material == material) return false;                    // already that stone — nothing to do
        // A repaint never changes connectivity or the measured rows, so the micro measure is left
        // valid here.
        if (!BenchSession.Take(material)) return false;
        _cells[x, y, storage] = new ForgeCell(material, IsCore: cell.IsCore);   // a core stays its kind's core, changing only what it's made of
        return true;
    }

    public bool TryRemove(int x, int y, ForgeLayer layer, out List<(int X, int Y, ForgeLayer Layer)> pruned)
    {
        pruned = new();
        var storage = SpatialIndex(layer);
        // A core can never be removed. A null cell or a core cell fails this pattern, so the call
        // returns false and leaves the design unchanged.
        if (!InBounds(x, y) || _cells[x, y, storage] is not { IsCore: false }) return false;

        // The reachability is taken both before and after the removal, and only cells reachable
        // before but not after are pruned. A block that was already detached stays where it is;
        // only the blocks this removal cuts off go.
        var before = ReachableFromCore();
        _cells[x, y, storage] = null;
        _measureKnown = false;
        var after = ReachableFromCore();

        for (var gx = 0; gx < Width; gx++)
            for (var gy = 0; gy < Height; gy++)
                for (var gl = 0; gl < LayerCount; gl++)
                    if (_cells[gx, gy, gl] is not null && before[gx, gy, gl] && !after[gx, gy, gl])
                    {
                        pruned.Add((gx, gy, LayerAtSpatialIndex(gl)));
                        _cells[gx, gy, gl] = null;
                    }

        _measureKnown = false;
        return true;
    }

    bool HasFilledNeighbour(int x, int y, ForgeLayer layer)
    {
        var storage = SpatialIndex(layer);
        if (InBounds(x - 1, y) && _cells[x - 1, y, storage] != null) return true;
        if (InBounds(x + 1, y) && _cells[x + 1, y, storage] != null) return true;
        if (InBounds(x, y - 1) && _cells[x, y - 1, storage] != null) return true;
        if (InBounds(x, y + 1) && _cells[x, y + 1, storage] != null) return true;
        // Depth neighbours count too. A block on the front or back sheet can hang off the middle
        // sheet at the same x and y, which is how the core holds up the outer sheets.
        if (storage > 0 && _cells[x, y, storage - 1] != null) return true;
        if (storage < LayerCount - 1 && _cells[x, y, storage + 1] != null) return true;
        return false;
    }

    bool[,,] ReachableFromCore()
    {
        var seen = new bool[Width, Height, LayerCount];
        var frontier = new Queue<(int X, int Y, int L)>();
        // Every core cell on every layer seeds the search, so a design whose core is split into
        // separate runs still counts everything reachable from any of them.
        for (var x = 0; x < Width; x++)
            for (var y = 0; y < Height; y++)
                for (var layer = 0; layer < LayerCount; layer++)
                    if (_cells[x, y, layer] is { IsCore: true })
                    {
                        seen[x, y, layer] = true;
                        frontier.Enqueue((x, y, layer));
                    }

        while (frontier.Count > 0)
        {
            (int X, int Y, int L) at = frontier.Dequeue();
            // These are six-way neighbours: four in the plane and one on each side in depth.
            // Diagonals never connect, so two blocks that touch only at a corner are not joined.
            foreach (var n in new[] { (at.X - 1, at.Y, at.L), (at.X + 1, at.Y, at.L), (at.X, at.Y - 1, at.L),
                                      (at.X, at.Y + 1, at.L), (at.X, at.Y, at.L - 1), (at.X, at.Y, at.L + 1) })
            {
                (int nx, int ny, int nl) = n;
                if (!InBounds(nx, ny) || nl < 0 || nl >= LayerCount || seen[nx, ny, nl]) continue;
                if (_cells[nx, ny, nl] is null) continue;
                seen[nx, ny, nl] = true;
                frontier.Enqueue((nx, ny, nl));
            }
        }
        return seen;
    }

    /// <summary>The blade's worth, scaled by the forge tuning, the session's quality and, for a
    /// bow, the share its string trim keeps. A shield deals no damage.</summary>
    public float ComputeDamage()
        => Kind == ForgeWeaponKind.Shield ? 0f
        : Worth(handle: false) * CombatTuning.Current.ForgeDamageScale * BenchSession.Quality
            * StringDamageShare;

    /// <summary>`Shields.BlockOf` under the live tuning, and zero for anything but a shield.</summary>
    public float ComputeBlock()
        => Kind != ForgeWeaponKind.Shield ? 0f : Shields.BlockOf(CombatTuning.Current);

    /// <summary>Whether the design makes an item worth keeping: a shield needs at least one
    /// block besides its core, anything else needs some damage.</summary>
    public bool Keepable => Kind == ForgeWeaponKind.Shield
        ? FilledCells().Any(c => !(_cells[c.X, c.Y, SpatialIndex(c.Layer)] is { IsCore: true }))
        : ComputeDamage() > 0f;

    /// <summary>1 for anything but a bow; for a bow, the damage share its string trim keeps.</summary>
    float StringDamageShare => Kind != ForgeWeaponKind.Bow ? 1f : StringDamage(StringTrim);

    /// <summary>How tall this weapon ended up as a fraction of the grid. 0 for an empty grid.</summary>
    public float ComputeHeightFraction()
    {
        var highest = -1;
        foreach ((int X, int Y, ForgeLayer Layer, ForgeMaterial Material) in FilledCells())
            if (Y > highest) highest = Y;
        // Layers and columns are ignored; only the topmost row counts. A block on row 13 of a
        // 28-tall grid gives 14/28, or 0.5.
        return highest < 0 ? 0f : (highest + 1f) / Height;
    }

    /// <summary>A swing's height picks a speed band (`CombatConfig.SwingHeightBands`/
    /// `SwingBandSpeeds`); the lowest band also gets `SmallSwingBoost` for a sword or axe.</summary>
    static float ComputeAttackSpeed(ForgeWeaponKind kind, float archetypeBaseline, float heightFraction)
    {
        var c = CombatTuning.Current;
        var bands = c.SwingHeightBands ?? Array.Empty<float>();
        var speeds = c.SwingBandSpeeds ?? Array.Empty<float>();
        if (speeds.Length == 0) return archetypeBaseline;

        // The last speed is held back as the fallback for heights above every band. A height equal
        // to a band's limit falls into that band.
        for (var i = 0; i < bands.Length && i < speeds.Length - 1; i++)
        {
            if (heightFraction > bands[i]) continue;
            var speed = archetypeBaseline * speeds[i];
            var smallBoost = i == 0 && (kind is ForgeWeaponKind.Sword or ForgeWeaponKind.Axe);
            if (smallBoost) speed *= c.SmallSwingBoost;
            return speed;
        }
        return archetypeBaseline * speeds[^1];
    }

    /// <summary>The archetype's attack speed — scaled by the string's fire rate for a bow and by
    /// the height band for melee weapons. A shield has no strike cadence.</summary>
    public float ComputeAttackSpeed()
    {
        if (Kind == ForgeWeaponKind.Shield) return 0f; // defensive: not a strike cadence
        // A fresh weapon of the archetype supplies the baseline, so pinned or edited speeds on the
        // target item never feed back into it.
        var baseline = ItemDefinition.NewWeapon(Archetype).Stat(StatKind.AttackSpeed);
        if (Kind == ForgeWeaponKind.Bow) return baseline * StringFireRate(StringTrim);
        if (!Archetypes.IsRanged(Archetype)) return ComputeAttackSpeed(Kind, baseline, ComputeHeightFraction());
        return baseline;
    }

    public float ComputeDurability() => Worth(handle: true)
        * (Kind == ForgeWeaponKind.Shield
            ? CombatTuning.Current.ShieldDurabilityScale
            : CombatTuning.Current.ForgeDurabilityScale);

    /// <summary>Sums each material's per-block value over the square root of its block count.
    /// Handle cells count towards durability and blade cells towards damage; a bow or shield
    /// counts every cell for both.</summary>
    float Worth(bool handle)
    {
        Dictionary<ForgeMaterial, int> counts = new();
        var bowOrShield = Kind is ForgeWeaponKind.Bow or ForgeWeaponKind.Shield;
        foreach ((int X, int Y, ForgeLayer Layer, ForgeMaterial Material) in FilledCells())
            if ((bowOrShield || IsHandleCell(X, Y)) == handle || bowOrShield) counts[Material] = counts.GetValueOrDefault(Material) + 1;
        float total = 0f;
        foreach ((ForgeMaterial material, int count) in counts)
        {
            var info = ForgeMaterials.Get(material);
            float perBlock = handle ? info.DurabilityPerBlock : info.DamagePerBlock;
            // Worth grows with the square root of each material's count, so stacking one material
            // pays off less and less. For example, 4 iron blocks give 2 × perBlock and 9 give 3 ×
            // perBlock, while 4 iron plus 4 oak give 2 × perBlock for each material.
            total += perBlock * MathF.Sqrt(count);
        }
        return total;
    }

    /// <summary>How many cells the design holds — every cell counts one block, whichever layer
    /// it sits on.</summary>
    public int BlockCount()
    {
        var n = 0;
        foreach (var _ in FilledCells()) n++;
        return n;
    }

    public float ComputeWeight() => BlockCount()
        * (Kind == ForgeWeaponKind.Shield
            ? CombatTuning.Current.ShieldWeightPerBlock
            : CombatTuning.Current.ForgeWeightPerBlock);

    /// <summary>How far a musket's barrel reaches past its handle, as a fraction of the columns
    /// past the handle. Always 1 for anything but a musket.</summary>
    public float BarrelExtentFraction()
    {
        if (Kind != ForgeWeaponKind.Musket) return 1f;
        // The barrel is every column right of the handle, and at least one wide, so the fraction
        // never divides by zero.
        int firstBarrelColumn = AxeHandleColumns, barrelWidth = Math.Max(1, Width - firstBarrelColumn);
        int furthest = -1;
        foreach ((int X, _, _, _) in FilledCells())
            if (X >= firstBarrelColumn && X > furthest) furthest = X;
        return furthest < 0 ? 0f : (furthest - firstBarrelColumn + 1f) / barrelWidth;
    }

    /// <summary>Every filled cell, as (x, y, layer, material).</summary>
    public IEnumerable<(int X, int Y, ForgeLayer Layer, ForgeMaterial Material)> FilledCells()
    {
        for (var x = 0; x < Width; x++)
            for (var y = 0; y < Height; y++)
                for (var layer = 0; layer < LayerCount; layer++)
                    if (_cells[x, y, layer] is { } cell)
                        yield return (x, y, LayerAtSpatialIndex(layer), cell.Material);
    }

    /// <summary>`ItemDefinition.Forge`'s save shape for this design.</summary>
    public ForgeBlueprint ToBlueprint() => new()
    {
        Kind = Kind,
        Width = Width,
        Height = Height,
        Cells = FilledCells()
            .Select(c => new ForgeCellData { X = c.X, Y = c.Y, Layer = c.Layer, Material = c.Material })
            .ToList(),
        StringTrim = StringTrim
    };

    /// <summary>Writes every stat this design governs onto an item, leaving pinned stats alone,
    /// stores the blueprint and colours the item after its most-used material.</summary>
    public void ApplyTo(ItemDefinition item)
    {
        void Owned(StatKind kind, float value)
        {
            // Pinned stats are left exactly as they are, but the blueprint and colour below are
            // always overwritten.
            if (!item.IsPinned(kind)) item.SetStat(kind, value);
        }

        if (Kind == ForgeWeaponKind.Shield)
        {
            Owned(StatKind.Block, ComputeBlock());
            Owned(StatKind.Durability, ComputeDurability());
            Owned(StatKind.Weight, ComputeWeight());
            Shields.Settle(item);
        }
        else
        {
            Owned(StatKind.Damage, ComputeDamage());
            Owned(StatKind.Durability, ComputeDurability());
            Owned(StatKind.Weight, ComputeWeight());
            Owned(StatKind.AttackSpeed, ComputeAttackSpeed());
        }

        item.Forge = ToBlueprint();
        var dominant = FilledCells()
            .GroupBy(c => c.Material)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .DefaultIfEmpty(ForgeMaterial.Wood)
            .First();
        item.Visual.Primary = ForgeMaterials.Get(dominant).SwatchHex;
    }

    /// <summary>A fresh item forged from this design. A micro build takes a dagger's reach.</summary>
    public ItemDefinition ToItemDefinition()
    {
        var item = Kind == ForgeWeaponKind.Shield ? Shields.NewShield() : ItemDefinition.NewWeapon(Archetype);
        item.Name = "Forged " + Kind;
        ApplyTo(item);
        // The micro check runs on the finished item, after ApplyTo has written its blueprint, so
        // the reach matches the stored shape.
        if (DualPairs.MicroFamily(item) != BladeFamily.None)
            item.SetStat(StatKind.Reach, ItemDefinition.NewWeapon(Archetype.Dagger).Stat(StatKind.Reach));
        return item;
    }
}
