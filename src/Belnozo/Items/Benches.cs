using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The bench SCHEMATICS. Each bench is an <see cref="AssetBlueprint"/> built from voxel cells, and is
/// written to the <see cref="AssetDatabase"/> under a stable id when the database does not already
/// hold it.
/// </summary>
public static class Benches
{
    /// <summary>Cell offset of the bench origin, the middle of its footprint, within the asset grid.</summary>
    private const int Mid = 16;

    /// <summary>
    /// These ids are the keys that Ensure and KindOf look up in the asset database. Renaming one
    /// leaves the old schematic orphaned unless the old name is added to Aliases. The default arm
    /// covers the oven and any kind not listed.
    /// </summary>
    public static string AssetOf(BenchKind kind) => kind switch
    {
        BenchKind.Armour   => "bench_armour",
        BenchKind.Weapon   => "bench_weapon",
        BenchKind.Carpenter => "bench_carpenter",
        BenchKind.Vehicle  => "bench_vehicle",
        BenchKind.Office   => "bench_office",
        BenchKind.Mill       => "flax_stretcher",
        BenchKind.SmallMill  => "flax_stretcher_small",
        BenchKind.Drafting   => "bench_drafting",
        BenchKind.Furnace    => "smelting_furnace",
        BenchKind.Altar      => "relic_altar",
        _                    => "cooking_range"
    };

    public static string Display(BenchKind kind) => kind switch
    {
        BenchKind.Armour    => "ARMOUR BENCH",
        BenchKind.Weapon    => "WEAPON BENCH",
        BenchKind.Carpenter => "CARPENTER BENCH",
        BenchKind.Vehicle   => "VEHICLE BENCH",
        BenchKind.Office    => "OFFICE",
        BenchKind.Mill       => "WINDMILL",
        BenchKind.SmallMill  => "SMALL WINDMILL",
        BenchKind.Drafting   => "DRAFTING TABLE",
        BenchKind.Furnace    => "FURNACE",
        BenchKind.Altar      => "ALTAR",
        _                   => "OVEN"
    };

    public static string Verb(BenchKind kind) => kind switch
    {
        BenchKind.Armour    => "FORGE ARMOUR",
        BenchKind.Weapon    => "FORGE A WEAPON",
        BenchKind.Carpenter => "BUILD A FURNISHING",
        BenchKind.Vehicle   => "BUILD A MACHINE",
        BenchKind.Office    => "YOUR PROPERTIES",
        BenchKind.Mill       => "MILL FLAX INTO LINEN",
        BenchKind.SmallMill  => "MILL FLAX INTO LINEN",
        BenchKind.Drafting   => "DRAW A PLAN",
        BenchKind.Furnace    => "SMELT METAL",
        BenchKind.Altar      => "OFFER A RELIC",
        _                   => "COOK"
    };

    public static bool IsMill(BenchKind kind) => kind is BenchKind.Mill or BenchKind.SmallMill;

    /// <summary>
    /// Seconds to turn one load of flax into linen. The small mill takes half as long again.
    /// </summary>
    public static float MillSeconds(BenchKind kind) => kind == BenchKind.SmallMill ? 15f * 1.5f : 15f;

    /// <summary>
    /// Which worked benches are finished. Every bench has a working surface.
    /// </summary>
    public static bool Ready(BenchKind kind) => true;

    /// <summary>Which bench an asset id is, or null.</summary>
    public static BenchKind? KindOf(string assetId)
    {
        // Current ids are checked before the aliases, so if an alias ever matched a live id, the
        // live bench would win. Both lookups ignore case.
        foreach (var kind in Enum.GetValues<BenchKind>())
            if (string.Equals(AssetOf(kind), assetId, StringComparison.OrdinalIgnoreCase)) return kind;

        foreach (var (alias, kind) in Aliases)
            if (string.Equals(alias, assetId, StringComparison.OrdinalIgnoreCase)) return kind;

        // Returns null for an unknown id, and also for a null or empty one, since neither matches
        // any entry.
        return null;
    }

    /// <summary>
    /// Asset ids that are OLD NAMES for a bench, so anything still holding a retired id keeps
    /// working: <c>bench_food</c> was the oven.
    /// </summary>
    private static readonly (string Alias, BenchKind Kind)[] Aliases =
    [
        ("bench_food", BenchKind.Oven)
    ];

    public static IEnumerable<(BenchKind Kind, string AssetId)> All()
    {
        // Yields one entry per enum value in declaration order. A new BenchKind with no case of
        // its own in AssetOf falls to the default and shares the oven's id "cooking_range".
        foreach (var kind in Enum.GetValues<BenchKind>()) yield return (kind, AssetOf(kind));
    }

    /// <summary>
    /// Write any bench schematic the asset database does not already hold (under its stable id),
    /// and report how many were added.
    /// </summary>
    public static int Ensure(AssetDatabase assets)
    {
        var written = 0;
        foreach (var (kind, id) in All())
            if (assets.Find(id) is null) { assets.Save(Build(kind, id)); written++; }
        return written;
    }

    /// <summary>Voxels from the bench origin, which is always the middle of its footprint.</summary>
    public static AssetBlueprint Build(BenchKind kind, string id)
    {
        var cells = new List<AssetCellData>();

        // The windmills are flax stretchers, the great one larger than the small one.
        if (IsMill(kind))
        {
            Stretcher(cells, great: kind == BenchKind.Mill);
            return new AssetBlueprint { Id = id, Name = kind == BenchKind.Mill ? "Flax Stretcher" : "Small Flax Stretcher", Cells = cells };
        }
        if (kind == BenchKind.Furnace)
        {
            SmeltingFurnace(cells);
            return new AssetBlueprint { Id = id, Name = "Smelting Furnace", Cells = cells };
        }
        if (kind == BenchKind.Altar)
        {
            Altar(cells);
            return new AssetBlueprint { Id = id, Name = "Altar", Cells = cells };
        }

        Table(cells);
        Top(kind, cells);
        return new AssetBlueprint { Id = id, Name = Display(kind), Cells = cells };
    }

    /// <summary>
    /// The smelting furnace: a wide cobble base stepping in course by course to a flue and its cap,
    /// soot on the front and the stack, a fire mouth backed by brick with embers and flame, iron and
    /// copper ore lanes with a wooden hopper beside it, and a bark-oak pedestal on the other side.
    /// </summary>
    private static void SmeltingFurnace(List<AssetCellData> cells)
    {
        // Voxels are collected into a grid keyed by (x,y,z), so later fills and carves replace
        // earlier ones, then emitted in layer order.
        var grid = new Dictionary<(int X, int Y, int Z), BlockType>();
        void Fill(int x, int y, int z, int w, int h, int d, BlockType block)
        {
            for (var dy = 0; dy < h; dy++)
                for (var dz = 0; dz < d; dz++)
                    for (var dx = 0; dx < w; dx++) grid[(x + dx, y + dy, z + dz)] = block;
        }
        void Carve(int x, int y, int z, int w, int h, int d)
        {
            for (var dy = 0; dy < h; dy++)
                for (var dz = 0; dz < d; dz++)
                    for (var dx = 0; dx < w; dx++) grid.Remove((x + dx, y + dy, z + dz));
        }

        // Because the grid keeps only the last block written to each cell, the order of the fills
        // below decides what shows. The soot, lintel, embers and ores are all written after the
        // cobble they overwrite.
        Fill(-7, 0, -6, 14, 2, 12, BlockType.Cobble);          // FOUNDATION (cobble)
        Fill(-6, 2, -5, 12, 6, 10, BlockType.Cobble);          // oven body / base course
        // tapered cobble flue, each course stepping in on the one below.
        Fill(-5, 8, -4, 10, 3, 8, BlockType.Cobble);
        Fill(-4, 11, -3, 8, 3, 6, BlockType.Cobble);
        Fill(-2, 14, -2, 4, 9, 4, BlockType.Cobble);           // flue (y<=22)
        Fill(-3, 23, -3, 6, 1, 6, BlockType.Cobble);           // flue cap (y=23)
        // soot on the front face and the flue stack.
        Fill(-2, 8, -4, 4, 3, 1, BlockType.Soot);
        Fill(-1, 14, -2, 2, 9, 1, BlockType.Soot);
        // FIRE MOUTH on the player's face (-Z), 6 wide × 5 high, backed by brick.
        Carve(-3, 2, -5, 6, 5, 3);
        Fill(-3, 2, -2, 6, 5, 1, BlockType.Brick);
        // iron lintel over the mouth, then the ember bed and flames inside it.
        Fill(-4, 7, -5, 8, 1, 2, BlockType.AnvilIron);
        Fill(-2, 2, -4, 4, 1, 2, BlockType.Ember);
        Fill(-1, 3, -3, 2, 1, 1, BlockType.Flame);
        // ORE STORE: an iron and a copper lane, just beside the fire.
        Fill(6, 3, -1, 2, 1, 2, BlockType.ForgeIron);          // iron ore
        Fill(6, 2, -1, 2, 1, 2, BlockType.Brass);              // copper ore (brass serves as the copper reading)
        // WOODEN ORE HOPPER with a copper and an iron lane.
        Fill(7, 0, -3, 4, 2, 6, BlockType.DarkPlank);
        Fill(7, 2, -3, 4, 1, 3, BlockType.Brass);              // copper lane
        Fill(7, 2, 0, 4, 1, 3, BlockType.ForgeSteel);          // iron lane
        Fill(8, 3, -3, 2, 1, 3, BlockType.Brass);              // copper pit
        Fill(8, 3, 0, 2, 1, 3, BlockType.ForgeSteel);          // iron pit
        // PEDESTAL: bark oak with a plank face.
        Fill(-10, 0, -3, 3, 2, 7, BlockType.BarkOak);
        Fill(-10, 2, -2, 3, 2, 5, BlockType.BarkOak);
        Fill(-10, 0, -3, 3, 2, 1, BlockType.Plank);
        Fill(-10, 2, -2, 3, 2, 1, BlockType.Plank);

        // Emit in layer order: by height, then depth, then width.
        foreach (var (c, block) in grid.OrderBy(e => e.Key.Y).ThenBy(e => e.Key.Z).ThenBy(e => e.Key.X))
            cells.Add(New(Mid + c.X, c.Y, Mid + c.Z, block));
    }

    /// <summary>
    /// THE RELIC ALTAR: a stone-framed plaster body with a brass offering bowl on its face, a crimson
    /// cloth on its top and hanging down the front, a raised brass plinth holding a dark vessel, and a
    /// tall rod at each side.
    /// </summary>
    private static void Altar(List<AssetCellData> cells)
    {
        // This uses the same last-write-wins grid as the furnace. The cloth, bowl and weights are
        // written after the body and top, so they replace those cells.
        var grid = new Dictionary<(int X, int Y, int Z), BlockType>();
        void Fill(int x, int y, int z, int w, int h, int d, BlockType block)
        {
            for (var dy = 0; dy < h; dy++)
                for (var dz = 0; dz < d; dz++)
                    for (var dx = 0; dx < w; dx++) grid[(x + dx, y + dy, z + dz)] = block;
        }

        Fill(-7, 0, -3, 14, 1, 7, BlockType.ForgeStone);       // foundation
        Fill(-6, 1, -2, 12, 6, 5, BlockType.Plaster);          // body
        // This overwrites the two outermost plaster columns on the left. The right pillar at x =
        // 4..5 likewise replaces the plaster on that side.
        Fill(-6, 1, -2, 2, 6, 5, BlockType.ForgeStone);        // outer pillars
        Fill(4, 1, -2, 2, 6, 5, BlockType.ForgeStone);
        // OFFERING BOWL: a brass cup on the altar facing (y = 2..5).
        Fill(-1, 3, -3, 2, 2, 1, BlockType.Brass);             // bowl front
        Fill(-1, 5, -3, 2, 1, 1, BlockType.Brass);             // lip
        Fill(-1, 2, -3, 2, 1, 1, BlockType.Brass);             // floor
        Fill(-2, 3, -3, 1, 2, 1, BlockType.Brass);             // left wall
        Fill(1, 3, -3, 1, 2, 1, BlockType.Brass);              // right wall
        Fill(-7, 7, -3, 14, 1, 7, BlockType.ForgeStone);       // moulded top
        Fill(-4, 8, -3, 8, 1, 5, BlockType.VelvetCrimson);     // the altarcloth
        Fill(-3, 5, -4, 6, 4, 1, BlockType.VelvetCrimson);     // the cloth hanging down the front
        Fill(-3, 4, -4, 1, 1, 1, BlockType.Brass);             // brass weights at its corners
        Fill(2, 4, -4, 1, 1, 1, BlockType.Brass);
        Fill(-2, 9, -1, 4, 1, 3, BlockType.Brass);             // the raised vessel's plinth
        Fill(-1, 9, 0, 2, 1, 1, BlockType.Soot);               // the vessel
        // the rods: brass below, white above, one each side.
        foreach (var x in new[] { -6, 5 })
        {
            Fill(x, 8, 0, 1, 2, 1, BlockType.Brass);
            Fill(x, 10, 0, 1, 2, 1, BlockType.White);
        }

        // Emit in layer order: by height, then depth, then width.
        foreach (var (c, block) in grid.OrderBy(e => e.Key.Y).ThenBy(e => e.Key.Z).ThenBy(e => e.Key.X))
            cells.Add(New(Mid + c.X, c.Y, Mid + c.Z, block));
    }

    private static void Table(List<AssetCellData> cells)
    {
        // Unlike the grid-based builders, Table, Top and Box append cells directly, so overlapping
        // boxes add duplicate cells at the same position rather than replacing them.
        for (var gz = -7; gz <= 7; gz++)
            for (var gx = -10; gx <= 10; gx++)
                for (var y = 10; y <= 11; y++)
                    cells.Add(New(Mid + gx, y, Mid + gz, y == 11 ? BlockType.Plank : BlockType.DarkPlank));

        // Four legs, each two by two.
        foreach (var (cx, cz) in new[] { (-8, -5), (8, -5), (-8, 5), (8, 5) })
            for (var y = 0; y < 10; y++)
                for (var fz = 0; fz < 2; fz++)
                    for (var fx = 0; fx < 2; fx++)
                        cells.Add(New(Mid + cx + fx, y, Mid + cz + fz, BlockType.DarkPlank));

        // Long floor rails tie the legs together along each side.
        for (var gx = -8; gx <= 9; gx++)
            foreach (var gz in new[] { -5, 6 })
                cells.Add(New(Mid + gx, 4, Mid + gz, BlockType.DarkPlank));
    }

    private static void Top(BenchKind kind, List<AssetCellData> cells)
    {
        switch (kind)
        {
            case BenchKind.Armour:
                // Anvil and a plate of iron.
                Box(cells, -5, 12, -2, 5, 3, 5, BlockType.AnvilIron);
                Box(cells, -6, 15, -3, 7, 2, 7, BlockType.AnvilIron);
                Box(cells, 3, 12, -3, 5, 1, 6, BlockType.ForgeIron);
                break;
            case BenchKind.Weapon:
                Box(cells, -6, 12, -1, 2, 6, 2, BlockType.DarkPlank);
                Box(cells, -2, 12, -1, 2, 6, 2, BlockType.DarkPlank);
                Box(cells, -6, 15, -2, 8, 3, 4, BlockType.Stone);
                Box(cells, 2, 12, -1, 8, 1, 2, BlockType.ForgeSteel);
                break;
            case BenchKind.Carpenter:
                Box(cells, -8, 12, -4, 6, 2, 3, BlockType.SawnTimber);
                Box(cells, -8, 14, -4, 6, 2, 3, BlockType.SawnTimber);
                Box(cells, -7, 16, -3, 4, 1, 2, BlockType.SawnTimber);
                Box(cells, 1, 12, -4, 2, 1, 9, BlockType.ForgeIron);
                break;
            case BenchKind.Vehicle:
                Box(cells, -7, 12, -5, 9, 1, 9, BlockType.DarkPlank);
                Box(cells, -5, 13, -3, 5, 1, 5, BlockType.ForgeIron);
                Box(cells, 3, 12, -3, 5, 4, 6, BlockType.ForgeSteel);
                break;
            case BenchKind.Office:
                Box(cells, -8, 12, -4, 5, 2, 6, BlockType.Plaster);
                Box(cells, -7, 14, -3, 3, 1, 4, BlockType.Plaster);
                Box(cells, 0, 12, -3, 4, 1, 5, BlockType.Plaster);
                Box(cells, 5, 12, -1, 2, 2, 2, BlockType.Soot);
                break;
            case BenchKind.Drafting:
                Board(cells);
                break;
            default:
                for (var tier = 0; tier < 6; tier++)
                {
                    // The three bottom tiers are 9 wide, then the dome narrows to 7, 5 and 3. The
                    // inset keeps each tier centred: a side of 5 gives an inset of (9 - 5) / 2 =
                    // 2.
                    var side = tier switch { 0 => 9, 1 => 9, 2 => 9, 3 => 7, 4 => 5, _ => 3 };
                    var inset = (9 - side) / 2;
                    var y = 12 + tier;
                    for (var dz = 0; dz < side; dz++)
                        for (var dx = 0; dx < side; dx++)
                        {
                            var gx = -8 + inset + dx;
                            var gz = -4 + inset + dz;
                            // Tier 0 is solid and forms the oven floor. The tiers above keep only
                            // their outer ring, which leaves the oven hollow.
                            var rim = tier == 0 || dx == 0 || dx == side - 1 || dz == 0 || dz == side - 1;
                            // Leaves a three-cell gap centred on the front row (dz == 0) in tiers
                            // 1 and 2, which is the oven mouth. The ember bed at y = 13 shows
                            // through it.
                            var chimneyGap = tier is 1 or 2 && dz == 0 && dx >= side / 2 - 1 && dx <= side / 2 + 1;
                            if (rim && !chimneyGap)
                                cells.Add(New(Mid + gx, y, Mid + gz, BlockType.Cobble));
                        }
                }

                // A bed of coals inside the oven, a chimney stub and a plank worktop beside it.
                Box(cells, -6, 13, -2, 5, 1, 3, BlockType.Ember);
                Box(cells, -4, 18, 0, 2, 3, 2, BlockType.Cobble);
                Box(cells, 2, 12, -4, 6, 1, 7, BlockType.Plank);
                break;
        }
    }

    /// <summary>
    /// The DRAFTING TABLE's surface: a sloped plaster drawing board framed in plank with a pre-inked
    /// plan, a straight-edge along its front, a rest on the left, a plaster block with a cream pad
    /// beside it, and a brass stand holding a lantern in the far corner.
    /// </summary>
    private static void Board(List<AssetCellData> cells)
    {
        // The drawing board itself: it rises from 1 deep at the near edge to 5 deep at the far edge,
        // with plank at the sides and far edge and plaster (or ink) on the top.
        for (var gz = -6; gz <= 6; gz++)
            for (var gx = -9; gx <= 5; gx++)
            {
                // Integer division spreads five depths over the 13 rows: gz = -6 gives 1, gz = 0
                // gives 1 + 30/13 = 3, gz = 6 gives 1 + 60/13 = 5. Only the top voxel of each
                // column takes the frame, ink or plaster block.
                var depth = 1 + (gz + 6) * 5 / 13;
                for (var d = 0; d < depth; d++)
                {
                    var b = BlockType.DarkPlank;
                    if (d == depth - 1)
                        b = gx == -9 || gx == 5 || gz == 6
                            ? BlockType.Plank                       // the frame
                            : Inked(gx, gz) ? BlockType.Soot        // the pre-inked plan
                              : BlockType.Plaster;                  // the drawing surface
                    cells.Add(New(Mid + gx, 12 + d, Mid + gz, b));
                }
            }

        // straight-edge (ruler) along the front, and a rest on the left.
        Box(cells, -9, 12, -7, 15, 2, 1, BlockType.Plank);
        Box(cells, -8, 14, -7, 1, 1, 1, BlockType.Soot);
        Box(cells, -7, 14, -7, 4, 1, 1, BlockType.Plank);
        Box(cells, -3, 14, -7, 1, 1, 1, BlockType.Brass);
        Box(cells, -10, 12, 0, 1, 4, 4, BlockType.DarkPlank);
        Box(cells, -9, 15, 1, 14, 1, 1, Belnozo.World.BlockType.Plank);

        // beside it: a plaster block with a cream pad, and a brass stand holding a lantern.
        Box(cells, 6, 12, -6, 4, 1, 4, BlockType.Plaster);
        Box(cells, 6, 13, -5, 4, 2, 2, BlockType.LinenCream);
        Box(cells, 7, 12, 4, 3, 1, 3, BlockType.DarkPlank);
        Box(cells, 8, 13, 5, 1, 8, 1, BlockType.Brass);
        Box(cells, 5, 20, 5, 3, 1, 1, BlockType.Brass);
        Box(cells, 2, 20, 4, 3, 1, 3, BlockType.Brass);
        Box(cells, 2, 18, 4, 3, 2, 3, BlockType.Lantern);
    }

    /// <summary>The pre-inked plan on the drawing board: the outline of a room with a door gap and
    /// a dividing line, and a dotted line near the far edge.</summary>
    private static bool Inked(int x, int z)
    {
        // This is the room outline, with x from -7 to -1 and z from -3 to 2. The door gap is at x
        // = -4 on the near wall, the dividing line runs along x = -4 inside the room, and the
        // dotted line keeps only the even x values on row z = 5.
        var wall = x >= -7 && x <= -1 && z >= -3 && z <= 2;
        return (wall && (x is -7 or -1 || z is -3 or 2) && !(x == -4 && z == -3))
            || (wall && x == -4 && z > -3 && z < 2)
            || (z == 5 && x >= -8 && x <= 3 && (x & 1) == 0);
    }

    private static void Stretcher(List<AssetCellData> cells, bool great)
    {
        // The flax stretcher: a plank bed with cradle jaws at both ends, a breaking head and a mast
        // joined by the sheaves, a shaft on bearing posts, a winding drum and a spoked wheel.
        var hx = great ? -13 : -9;                       // bed hx..ex; jaws stand either side
        var ex = great ? 12 : 8;
        var rx = great ? -10 : -6;                       // breaking-head x
        var sx = great ? 9 : 5;                          // mast x
        var bed = great ? 8 : 7;                         // bed top y
        // The crossbars, pin heads, shaft, sheaves and wheel hub are all placed relative to cy.
        // Changing the bed height moves the whole upper works with it.
        var cy = bed + 3;                                // crossbar / shaft-centre y
        var hr = great ? 5 : 4;
        var sy = great ? 23 : 18;

        // There are four jaw posts, two at each end. ex - 1 places the far pair so that its
        // two-wide post ends at ex.
        foreach (var jaw in new[] { hx, ex - 1 }) foreach (var ly in new[] { -5, 4 })
            Box(cells, jaw, 0, ly, 2, bed, 2, BlockType.DarkPlank);
        Box(cells, hx, bed, -5, ex - hx + 1, 2, 1, BlockType.DarkPlank);     // cradle chord beams
        Box(cells, hx, bed, 5,  ex - hx + 1, 2, 1, BlockType.DarkPlank);
        Box(cells, hx, 3, -3, 2, 1, 7, BlockType.DarkPlank);                 // the BED
        Box(cells, ex - 1, 3, -3, 2, 1, 7, BlockType.DarkPlank);
        foreach (var bx in new[] { rx, sx })                                 // crossbars at each post
        {
            for (var dz = -4; dz <= 4; dz++)
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                        if (dx == 0 || dy == 0)
                            cells.Add(New(Mid + bx + dx, cy + dy, Mid + dz, BlockType.SawnTimber));
            foreach (var hz in new[] { -5, 5 })                              // pin heads and iron ends
            {
                cells.Add(New(Mid + bx, bed + 2, Mid + hz, BlockType.DarkPlank));
                cells.Add(New(Mid + bx, cy, Mid + hz, BlockType.AnvilIron));
            }
        }

        // The SHEAVES: flax near the breaking head, turning to linen towards the mast.
        for (var bx = rx + 1; bx <= sx - 1; bx++)
            for (var dz = -3; dz <= 3; dz++)
            {
                // t runs from just above 0 at the breaking head to just below 1 at the mast. Below
                // 0.38 every cell is flax, above 0.62 every cell is linen, and in between a cell
                // turns to linen when its Speck value falls under the share of the band already
                // crossed. For example, at t = 0.5 that share is (0.5 - 0.38) / 0.24 = 0.5.
                var t = (float)(bx - rx) / (sx - rx);
                var linen = t > 0.62f || t > 0.38f && Speck(bx, dz) < (t - 0.38f) / 0.24f;
                cells.Add(New(Mid + bx, cy + 1, Mid + dz, linen ? BlockType.LinenCream : BlockType.Flax));
            }
        // Flax stalks standing beside the breaking head.
        for (var dz = -3; dz <= 3; dz += 2)
            for (var y = 4; y <= cy - 1; y++)
                cells.Add(New(Mid + rx - 2, y, Mid + dz, BlockType.Flax));

        // the flax coil left of the bed.
        Box(cells, hx - 3, 0, -3, 3, 1, 7, BlockType.Flax);
        Box(cells, hx - 3, 1, -3, 1, 1, 7, BlockType.Flax);
        Box(cells, hx - 2, 1, -3, 1, 1, 7, BlockType.LeatherTan);
        Box(cells, hx - 1, 1, -3, 1, 1, 7, BlockType.Flax);
        Box(cells, hx - 3, 2, -3, 3, 1, 7, BlockType.Flax);

        // CROSSING SHAFT between the posts, on bearing posts, with iron studs.
        var mx = (rx + sx) / 2;
        Box(cells, mx, bed + 2, -5, 1, (cy + 3) - (bed + 2), 1, BlockType.DarkPlank);   // bearing post west
        Box(cells, mx, bed + 2, 5, 1, (cy + 3) - (bed + 2), 1, BlockType.DarkPlank);    // and east
        Box(cells, mx, cy + 3, -5, 1, 1, 11, BlockType.ForgeIron);           // the shaft
        for (var dz = -3; dz <= 3; dz += 2)
            cells.Add(New(Mid + mx, cy + 2, Mid + dz, BlockType.ForgeIron));

        // THE WINDING DRUM below the mast.
        Box(cells, sx - 3, 3, -3, 5, 1, 7, BlockType.Plank);
        Box(cells, sx - 2, 4, -2, 4, 2, 5, BlockType.LinenCream);
        // WHEEL: centred on the crossbar height at the mast, with a rim, four spokes and a notched
        // outer ring, and an iron hub.
        var pivot = 6;
        for (var r = -hr - 2; r <= hr + 2; r++)
            for (var k = -hr - 2; k <= hr + 2; k++)
            {
                var mag = MathF.Sqrt(k * k + r * r);
                var ang = MathF.Atan2(r, k) + MathF.PI;
                var rim = mag >= hr - 1.2f && mag <= hr + 0.4f;
                var spoke = (k == 0 || r == 0) && mag > 0.5f && mag < hr - 1.0f;
                // The notched outer ring sits one cell outside the rim. The angle is shifted into
                // [0, 2π] and cut into sixteen sectors of π/8, and only the even sectors are kept,
                // which gives eight teeth.
                var iron = mag > hr + 0.4f && mag <= hr + 1.4f && ((int)(ang / (MathF.PI / 8))) % 2 == 0;
                // Any wheel cell below y = 0 is dropped, so a large wheel on a low crossbar is
                // clipped at the ground rather than extending below it.
                if ((rim || spoke || iron) && cy + r >= 0)
                    cells.Add(New(Mid + sx + k, cy + r, Mid + pivot,
                        spoke ? BlockType.SawnTimber : BlockType.DarkPlank));
            }
        cells.Add(New(Mid + sx, cy, Mid + pivot, BlockType.AnvilIron));
        var tie = cy + hr + 2;                                    // the BRACE TIE above the wheel
        Box(cells, sx - 1, tie, pivot, 3, 2, 1, BlockType.DarkPlank);
        // The mast rod runs from tie + 2 up to sy. With the great stretcher, tie = 11 + 5 + 2 =
        // 18, so the rod's height is 23 - 18 - 1 = 4 cells, covering y = 20..23.
        Box(cells, sx, tie + 2, pivot, 1, sy - tie - 1, 1, BlockType.AnvilIron);
    }

    /// <summary>
    /// Hash noise in [0, 1] for a cell, used to speckle the sheaves.
    /// </summary>
    private static float Speck(int x, int z)
    {
        // Mixes x and z with two large odd multipliers; integer overflow wraps silently, so
        // negative cell coordinates hash just as well. The result depends only on (x, z), so a
        // schematic rebuilt from the same inputs speckles the same cells.
        var h = x * 73856093 ^ z * 19349663;
        return ((h ^ (h >> 13)) * 1274126177 >> 8 & 1023) / 1023f;
    }

    private static void Box(List<AssetCellData> cells, int x, int y, int z, int w, int h, int d, BlockType block)
    {
        for (var dy = 0; dy < h; dy++)
            for (var dz = 0; dz < d; dz++)
                for (var dx = 0; dx < w; dx++)
                    cells.Add(New(Mid + x + dx, y + dy, Mid + z + dz, block));
    }

    /// <summary>
    /// Coordinates are stored exactly as given. Every caller adds Mid to x and z itself, and y is
    /// never offset.
    /// </summary>
    private static AssetCellData New(int x, int y, int z, BlockType block) =>
        new() { X = x, Y = y, Z = z, Block = block };
}
