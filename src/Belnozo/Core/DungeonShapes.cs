using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// A cell in a shape's footprint grid. Air marks a cell the shape carves
/// rather than fills.
public readonly record struct ShapeCell(int X, int Y, int Z, bool Air);

/// The dungeon search list's shape patterns. A shape is a list of cells in its
/// own footprint — starting at zero, width is X, height is Y, depth is Z — and
/// the wand scales the footprint. Air cells are interior the build carves.
public static class DungeonShapes
{
    /// The three growth dials a shape listens to: width (X), height (Y), depth
    /// (Z). A dial that is off is not offered for that shape.
    public static (bool Width, bool Height, bool Depth) Dials(GeomShape shape)
    {
        return shape switch
        {
            // flat shapes - no height dial
            GeomShape.Platform or GeomShape.Ledge or GeomShape.Rubble => (true, false, true),
            // standing faces — Cross derives its arms from width and height, so depth is off
            GeomShape.Wall or GeomShape.Doorway
                or GeomShape.Buttress or GeomShape.CellWall or GeomShape.Cross => (true, true, false),
            // fixed footprint — only the height grows
            GeomShape.SpiralStair or GeomShape.CellDoor => (false, true, false),
            // round shapes are defined by their diameter
            GeomShape.Pillar or GeomShape.Column or GeomShape.Cylinder
                or GeomShape.Dome or GeomShape.Cone => (true, true, false),
            _ => (true, true, true),
        };
    }

    public static List<ShapeCell> Cells(GeomShape shape, int w, int h, int d)
    {
        // Sizes below one are lifted to one, so every shape yields at least one cell and no dial
        // divides by zero.
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        d = Math.Max(1, d);
        var cells = new List<ShapeCell>();
        // a solid cell
        void Put(int ax, int kx, int kz) => cells.Add(new(ax, kx, kz, false));
        // an air cell: the build carves it. Used for openings: the arch's
        // vault, the tunnel's bore, the frame's and box's interiors.
        void Carve(int li, int ly, int lz) => cells.Add(new(li, ly, lz, true));
        switch (shape)
        {
            case GeomShape.Platform:
                for (int z = 0; z < d; z++) for (int x = 0; x < w; x++) Put(x, 0, z);
                break;
            case GeomShape.Ledge:
                for (int x = 0; x < w; x++) for (int z = 0; z < Math.Min(2, d); z++) Put(x, 0, z);
                break;
            case GeomShape.Wall:
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) Put(x, y, 0);
                break;
            case GeomShape.Doorway:
                // Scalable like Wall: the slab grows to the wand's width/height,
                // and the opening widens on wider slabs.
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    // A slab five or wider gets a three-cell opening, narrower slabs a one-cell
                    // opening; under three wide there is none at all, since x must sit strictly
                    // inside both edges.
                    int barHalf = w >= 5 ? 1 : 0;
                    // The opening stands at least four cells tall even on short slabs, and on tall
                    // slabs leaves two rows of lintel: h = 8 gives rows 0 to 5 open.
                    bool isBar = w >= 3 && x > 0 && x < w - 1 && y < Math.Max(4, h - 2)
                        && Math.Abs(x - w / 2) <= barHalf;
                    if (isBar) Carve(x, y, 0); else Put(x, y, 0);
                }
                break;
            case GeomShape.Pillar:
                // The square pillar's side follows width but stops at six cells.
                for (int y = 0; y < h; y++) for (int z = 0; z < Math.Min(w, 6); z++) for (int x = 0; x < Math.Min(w, 6); x++) Put(x, y, z);
                break;
            case GeomShape.Column: // a round pillar — diameter sets it
                {
                    // Diameter is capped at eight and halved for the radius: w = 7 gives rc = 3
                    // and a 7-cell span; w = 1 still gives rc = 1.
                    int rc = Math.Max(1, Math.Min(w, 8) / 2);
                    int span = rc * 2 + 1;
                    for (int y = 0; y < h; y++)
                    {
                        // The top and bottom rings take the full radius and the shaft between is
                        // one narrower, giving the column a base and a capital.
                        int r = y == 0 || y == h - 1 ? rc : Math.Max(1, rc - 1);
                        for (int z = 0; z < span; z++) for (int x = 0; x < span; x++)
                        {
                            int ex = x - rc, ez = z - rc;
                            if (ex * ex + ez * ez <= r * r) Put(x, y, z);
                        }
                    }
                    break;
                }
            case GeomShape.Stairs:
                // Here y counts steps and runs along Z, while z is the step's fill height, so step
                // n is a solid n + 1 cells tall; depth is never read.
                for (int y = 0; y < h; y++) for (int z = 0; z <= y; z++) for (int x = 0; x < w; x++) Put(x, z, y);
                break;
            case GeomShape.SpiralStair: // a square 3x3 spiral — up and around the centre
                for (int y = 0; y < h; y++)
                {
                    Put(1, y, 1); // centre column, every level
                    // the arm cell, rotating a quarter turn for each level
                    var (kx, kz) = (y % 4) switch
                    {
                        0 => (2, 1), 1 => (1, 2), 2 => (0, 1), _ => (1, 0),
                    };
                    Put(kx, y, kz);
                }
                break;
            case GeomShape.Ramp:
                // Each depth slice rises linearly to h at the far end: h = 4, d = 8 gives heights
                // 1,1,1,2,2,3,3,4. Here x is the height loop and u walks the width.
                for (int z = 0; z < d; z++) for (int hh = Math.Max(1, h * (z + 1) / d), x = 0; x < hh; x++) for (int u = 0; u < w; u++) Put(u, x, z);
                break;
            case GeomShape.Arch:
                {
                    // an arch gateway: two uprights, a curved vault across the
                    // top, open below — carved as air so the opening walks.
                    int rad = w / 2;
                    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    {
                        int edge = Math.Min(x, w - 1 - x);
                        // Within each column the vault starts rad less the circle's height above
                        // centre rad, counted down from the top row; the cells below it are carved.
                        int vaultBottom = h - 1 - rad + (int)MathF.Round(MathF.Sqrt(Math.Max(0, rad * rad - (x - rad) * (x - rad))));
                        // The two end columns always stay solid as the uprights.
                        bool solid = edge == 0 || y >= vaultBottom;
                        if (solid) Put(x, y, 0); else Carve(x, y, 0);
                    }
                    break;
                }
            case GeomShape.Tunnel:
                // The whole volume is carved as air, except the outermost cells
                // of the top row.
                for (int z = 0; z < d; z++) for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    int mid = w / 2;
                    // On a tunnel more than two cells wide and tall, the top row's outermost cells
                    // are left out; mid = w / 2 makes the test catch x = 0 and, for odd widths, x
                    // = w - 1.
                    bool guard = w > 2 && h > 2 && y == h - 1 && Math.Abs(x - mid) >= mid;
                    if (!guard) Carve(x, y, z);
                }
                break;
            case GeomShape.Bridge:
                for (int z = 0; z < d; z++)
                {
                    for (int x = 0; x < w; x++) Put(x, 0, z); // the deck
                    Put(0, 1, z);
                    Put(w - 1, 1, z);
                }
                break;
            case GeomShape.Balcony:
                for (int z = 0; z < d; z++) for (int x = 0; x < w; x++) Put(x, 0, z);
                // The balcony rail runs along the far edge, z = d - 1, and down both sides.
                for (int x = 0; x < w; x++) Put(x, 1, d - 1);
                for (int z = 0; z < d; z++) { Put(0, 1, z); Put(w - 1, 1, z); }
                break;
            case GeomShape.Frame:
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    if (x == 0 || x == w - 1 || y == 0 || y == h - 1) Put(x, y, 0); else Carve(x, y, 0);
                break;
            case GeomShape.Box:
                for (int y = 0; y < h; y++) for (int z = 0; z < d; z++) for (int x = 0; x < w; x++)
                {
                    if (x == 0 || x == w - 1 || z == 0 || z == d - 1 || y == 0 || y == h - 1)
                        Put(x, y, z);
                    else
                        Carve(x, y, z);
                }
                break;
            case GeomShape.Basin:
                for (int y = 0; y < h; y++) for (int z = 0; z < d; z++) for (int x = 0; x < w; x++)
                {
                    // The basin is open at the top: only the floor and the four side walls are
                    // solid, and all above the floor inside is carved.
                    bool wall = x == 0 || x == w - 1 || z == 0 || z == d - 1 || y == 0;
                    if (wall) Put(x, y, z); else Carve(x, y, z);
                }
                break;
            case GeomShape.Cylinder:
                {
                    int r = Math.Max(1, w / 2);
                    int span = r * 2 + 1;
                    for (int y = 0; y < h; y++) for (int z = 0; z < span; z++) for (int x = 0; x < span; x++)
                    {
                        int ex = x - r, ez = z - r;
                        if (ex * ex + ez * ez <= r * r) Put(x, y, z);
                    }
                    break;
                }
            case GeomShape.Dome:
                {
                    int r = Math.Max(1, w / 2);
                    int span = r * 2 + 1;
                    // The dome stops at r + 1 layers however tall h is, since the ring radius
                    // would reach zero above that.
                    for (int y = 0; y < Math.Min(h, r + 1); y++)
                        for (int z = 0; z < span; z++) for (int x = 0; x < span; x++)
                        {
                            int ex = x - r, ez = z - r;
                            // Each layer's ring radius is the sphere's slice at that height, r = 3
                            // giving radii 3,3,2,0.
                            int rAt = (int)MathF.Round(MathF.Sqrt(Math.Max(0, r * r - y * y)));
                            if (ex * ex + ez * ez <= rAt * rAt) Put(x, y, z);
                        }
                    break;
                }
            case GeomShape.Cone:
                {
                    int r = Math.Max(1, w / 2);
                    int span = r * 2 + 1;
                    for (int y = 0; y < h; y++)
                    {
                        // The radius shrinks linearly to zero at the top row; the Math.Max guard
                        // keeps h = 1 from dividing by zero.
                        int rAt = Math.Max(0, r - r * y / Math.Max(1, h - 1));
                        for (int z = 0; z < span; z++) for (int x = 0; x < span; x++)
                        {
                            int ex = x - r, ez = z - r;
                            if (ex * ex + ez * ez <= rAt * rAt) Put(x, y, z);
                        }
                    }
                    break;
                }
            case GeomShape.Buttress: // a slab whose height falls away across its width
                for (int x = 0; x < w; x++)
                {
                    // Height falls by h / w per column, never below one: h = 6, w = 3 gives 6, 4,
                    // 2.
                    int floorH = Math.Max(1, h - h * x / Math.Max(1, w));
                    for (int y = 0; y < floorH; y++) Put(x, y, 0);
                }
                break;
            case GeomShape.CellWall: // dungeon cell bars — every other column, under a top rail
                for (int x = 0; x < w; x++)
                {
                    // Bars stand on even columns only, so an even width ends on a gap below the
                    // rail.
                    if ((x & 1) == 0) for (int y = 0; y < h - 1; y++) Put(x, y, 0);
                    Put(x, h - 1, 0); // the top rail
                }
                break;
            case GeomShape.CellDoor: // dungeon cell door — bars with a gap in the middle, under a top rail
                {
                    // The door is always five cells wide whatever width is asked; columns 0 and 4
                    // are full posts and column 2 is the gap.
                    for (int y = 0; y < h; y++) { Put(0, y, 0); Put(4, y, 0); }
                    for (int y = 0; y < h - 1; y++) { Put(1, y, 0); Put(3, y, 0); }
                    for (int x = 0; x < 5; x++) Put(x, h - 1, 0);
                    break;
                }
            case GeomShape.Cross: // a cross-shaped slab — solid
                {
                    int mid = w / 2, midH = h / 2;
                    for (int x = 0; x < w; x++) Put(x, midH, 0);
                    for (int y = 0; y < h; y++) Put(mid, y, 0);
                    break;
                }
            case GeomShape.Rubble: // a tumble of low heaps for dressing floors
                for (int z = 0; z < d; z++) for (int x = 0; x < w; x++)
                {
                    // A fixed hash of the cell position, so the same footprint always gives the
                    // same heap heights, each 1 to 3 cells.
                    int hash = (x * 73856093) ^ (z * 19349663);
                    int mixed = (hash ^ (hash >>> 13)) * 1540483477;
                    // The value is cast to uint before the modulo so a negative hash cannot give a
                    // negative height.
                    int topY = (int)((uint)(mixed ^ (mixed >>> 15)) % 3u);
                    for (int y = 0; y <= topY; y++) Put(x, y, z);
                }
                break;
        }

        // Cells may repeat where loops overlap, as at the Cross's centre or the Balcony's rail
        // corners.
        return cells;
    }

    /// True for shapes made only of carved air.
    public static bool CarvesOnly(GeomShape shape) => shape == GeomShape.Tunnel;

    /// A preview asset for the dungeon-page shape swatches — all in `block`.
    public static AssetBlueprint Portrait(GeomShape shape, BlockType block)
    {
        (bool width, bool height, bool depth) = Dials(shape);
        // Swatches use five on active dials and a fixed size on inactive ones, so every preview
        // stays small and comparable.
        var all = Cells(shape, width ? 5 : 3, height ? 5 : 1, depth ? 5 : 1);
        var solid = all.Where(c => !c.Air).ToList();
        // Carve-only shapes would give an empty swatch, so their air cells are shown as blocks
        // instead.
        if (solid.Count == 0) solid = all; // carve-only shapes: show the carved cells
        return new AssetBlueprint
        {
            Id = shape.ToString(), Name = shape.ToString(),
            Cells = solid.Select(c => new AssetCellData { X = c.X, Y = c.Y, Z = c.Z, Block = block }).ToList(),
        };
    }

    /// Shape patterns offered on the dungeon search page, in display order.
    public static readonly (GeomShape Shape, string Label)[] All =
    [
        (GeomShape.Platform, "PLATFORM"),
        (GeomShape.Wall, "WALL"),
        (GeomShape.Doorway, "DOORWAY"),
        (GeomShape.Pillar, "PILLAR"),
        (GeomShape.Column, "COLUMN"),
        (GeomShape.Stairs, "STAIRS"),
        (GeomShape.SpiralStair, "SPIRAL STAIR"),
        (GeomShape.Ramp, "RAMP"),
        (GeomShape.Arch, "ARCH"),
        (GeomShape.Tunnel, "TUNNEL"),
        (GeomShape.Bridge, "BRIDGE"),
        (GeomShape.Ledge, "LEDGE"),
        (GeomShape.Balcony, "BALCONY"),
        (GeomShape.Frame, "FRAME"),
        (GeomShape.Box, "HOLLOW BOX"),
        (GeomShape.Basin, "BASIN"),
        (GeomShape.Cylinder, "CYLINDER"),
        (GeomShape.Dome, "DOME"),
        (GeomShape.Cone, "SPIRE"),
        (GeomShape.Buttress, "BUTTRESS"),
        (GeomShape.CellWall, "CELL WALL"),
        (GeomShape.CellDoor, "CELL DOOR"),
        (GeomShape.Cross, "CROSS"),
        (GeomShape.Rubble, "RUBBLE"),
    ];
}
