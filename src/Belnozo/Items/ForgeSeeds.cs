/*
 * Builds the preset forge designs: a hunter's bow, a field musket and six named shields, each laid
 * cell by cell into a ForgeDesign whose TryPlace can refuse a cell, which the error messages here
 * tie to adjacency. Because of this, every builder orders its placements so that each new cell
 * touches one already placed. Bow and musket cells go through Place, which skips occupied cells
 * and throws on a refusal. Each shield is a face predicate with optional front and back
 * decorations, which ShieldOf expands into cells and PlaceAll places in repeated passes. Shields
 * pairs each design with an id, name and rarity, and ShieldItem turns such a seed into an
 * ItemDefinition.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

public static class ForgeSeeds
{
    /// <summary>
    /// The two root cells go down first because LimbPath never yields its start cell, so each
    /// limb's first cell has to touch an already placed root. The upper limb ends at StringTopRow
    /// and the lower limb at row 3.
    /// </summary>
    public static ForgeDesign HuntersBow()
    {
        var design = new ForgeDesign(ForgeWeaponKind.Bow);
        int core = design.CoreColumn;
        int stringAt = design.StringColumn;
        int limbEnd = design.StringTopRow;
        int bowCentre = design.Height / 2;

        Place(design, core, bowCentre + 1, ForgeMaterial.Wood);
        Place(design, core, bowCentre - 2, ForgeMaterial.Wood);
        foreach (var (x, y) in LimbPath(core, bowCentre + 1, stringAt, limbEnd))
            Place(design, x, y, ForgeMaterial.Wood);
        foreach (var (x, y) in LimbPath(core, bowCentre - 2, stringAt, 3))
            Place(design, x, y, ForgeMaterial.Wood);

        // Iron string ends, two cells wide, sit at the string column where each limb path
        // finished.
        Place(design, stringAt, limbEnd, ForgeMaterial.Iron);
        Place(design, stringAt + 1, limbEnd, ForgeMaterial.Iron);
        Place(design, stringAt, 3, ForgeMaterial.Iron);
        Place(design, stringAt + 1, 3, ForgeMaterial.Iron);
        return design;
    }

    /// <summary>
    /// Columns are filled from the core outward, first left down to 0 and then right up to stockX,
    /// so each new column sits beside a filled one. Rows 0 to 3 are wood, except row 3 of columns 0
    /// and 1.
    /// </summary>
    public static ForgeDesign FieldMusket()
    {
        var design = new ForgeDesign(ForgeWeaponKind.Musket);
        // For example, a width of 16 gives stockX 4, and the Max keeps it at least 1.
        int stockX = Math.Max(1, design.Width / 4);
        int core = design.CoreColumn;
        var fill = new List<int> { core };
        for (int x = core - 1; x >= 0; x--) fill.Add(x);
        for (int x = core + 1; x < stockX; x++) fill.Add(x);
        foreach (int x in fill)
        {
            for (int y = 0; y <= 3; y++)
            {
                if (x <= 1 && y >= 3) continue;
                Place(design, x, y, ForgeMaterial.Wood);
            }
        }
        // Steel at rows 2 and 3 of stockX joins the stock to the barrel. The barrel then runs
        // along row 3 to the last column, with its final two cells in iron; Place skips (stockX,3)
        // when the loop reaches it again.
        Place(design, stockX, 2, ForgeMaterial.Steel);
        Place(design, stockX, 3, ForgeMaterial.Steel);
        for (int x = stockX; x < design.Width; x++)
            Place(design, x, 3, x < design.Width - 2 ? ForgeMaterial.Steel : ForgeMaterial.Iron);
        return design;
    }

    /// <summary>
    /// Walks one axis at a time, so consecutive yields are side neighbours, and the start is not
    /// yielded. After each vertical step it also steps sideways while the horizontal gap is at
    /// least the vertical one, then walks any leftover horizontal gap. For example, (0,0) to (2,3)
    /// yields (0,1), (1,1), (1,2), (2,2), (2,3).
    /// </summary>
    static IEnumerable<(int x, int y)> LimbPath(int fromX, int fromY, int toX, int toY)
    {
        int stepY = Math.Sign(toY - fromY);
        int y = fromY, x = fromX;
        while (y != toY)
        {
            y += stepY;
            yield return (x, y);
            int dy = Math.Abs(toY - y), dx = Math.Abs(toX - x);
            if (dx > 0 && dx >= dy)
            {
                x += Math.Sign(toX - x);
                yield return (x, y);
            }
        }
        while (x != toX)
        {
            x += Math.Sign(toX - x);
            yield return (x, y);
        }
    }

    /// <summary>The item for one shield seed, carrying the seed's id, name and rarity.</summary>
    public static ItemDefinition ShieldItem((string Id, string Name, Rarity Rarity, ForgeDesign Design) seed)
    {
        var item = seed.Design.ToItemDefinition();
        item.Id = seed.Id;
        item.Name = seed.Name;
        item.Rarity = seed.Rarity;
        return item;
    }

    /// <summary>The shield with the given id, null when no shield has it.</summary>
    public static ItemDefinition ShieldItem(string id)
    {
        // Each pass over Shields builds fresh designs, so the lookup builds seeds in order until
        // the first case-insensitive id match.
        foreach (var seed in Shields())
            if (string.Equals(seed.Id, id, StringComparison.OrdinalIgnoreCase))
                return ShieldItem(seed);
        return null;
    }

    /// <summary>Every named shield seed, from the weakest to the strongest.</summary>
    public static IEnumerable<(string Id, string Name, Rarity Rarity, ForgeDesign Design)> Shields()
    {
        yield return ("wooden_roundshield", "Wooden Roundshield", Rarity.Common, Roundshield());
        yield return ("stone_tower_shield", "Stone Tower Shield", Rarity.Common, TowerShield());
        yield return ("copper_targe", "Copper Targe", Rarity.Common, Targe());
        yield return ("iron_heater_shield", "Iron Heater Shield", Rarity.Uncommon, HeaterShield());
        yield return ("steel_kite_shield", "Steel Kite Shield", Rarity.Uncommon, KiteShield());
        yield return ("skysteel_aegis", "Skysteel Aegis", Rarity.Rare, Aegis());
    }

    /// <summary>
    /// A circle of radius 7.3 about (7,8), with the rim and a 3 by 3 boss on the front layer.
    /// </summary>
    public static ForgeDesign Roundshield()
    {
        return ShieldOf(ForgeMaterial.Wood,
            (x, y) => Sq(x - 7) + Sq(y - 8) <= Sq(7.3f),
            front: (x, y, edge) => edge
                || (Math.Abs(x - 7) <= 1 && Math.Abs(y - 8) <= 1));
    }

    /// <summary>
    /// A rectangle from x 2 to 12 and y 1 to 15 with its four corner cells cut; the front carries
    /// the rim and row 8.
    /// </summary>
    public static ForgeDesign TowerShield()
    {
        return ShieldOf(ForgeMaterial.Stone,
            (x, y) => x >= 2 && x <= 12 && y >= 1 && y <= 15
                && !((x == 2 || x == 12) && (y == 1 || y == 15)),
            front: (x, y, edge) => edge || y == 8);
    }

    /// <summary>
    /// An ellipse about (7,8) with half-widths 6.4 across and 8.4 down, with the rim and a boss of
    /// radius 2 on the front.
    /// </summary>
    public static ForgeDesign Targe()
    {
        return ShieldOf(ForgeMaterial.Copper,
            (x, y) => Sq((x - 7) / 6.4f) + Sq((y - 8) / 8.4f) <= 1f,
            front: (x, y, edge) => edge || Sq(x - 7) + Sq(y - 8) <= 4f);
    }

    /// <summary>
    /// The sides widen along HeaterHalf to a half-width of 6 and the face stops at row 15, with the
    /// boss centred at (7,9).
    /// </summary>
    public static ForgeDesign HeaterShield()
    {
        return ShieldOf(ForgeMaterial.Iron,
            (x, y) => y <= 15 && Math.Abs(x - 7) <= HeaterHalf(y),
            front: (x, y, edge) => edge
                || (Math.Abs(x - 7) <= 1 && Math.Abs(y - 9) <= 1));
    }

    /// <summary>
    /// A front spine runs down column 7 from row 2 to row 15, and the back layer carries only the
    /// rim.
    /// </summary>
    public static ForgeDesign KiteShield()
    {
        return ShieldOf(ForgeMaterial.Steel,
            (x, y) => Math.Abs(x - 7) <= KiteHalf(y),
            front: (x, y, edge) => edge
                || (x == 7 && y >= 2 && y <= 15),
            back: (x, y, edge) => edge);
    }

    /// <summary>
    /// AegisHalf shapes the sides, and a three-cell notch is cut from row 16. The front adds a
    /// spine and a crossbar on row 11, and the back carries the rim.
    /// </summary>
    public static ForgeDesign Aegis()
    {
        return ShieldOf(ForgeMaterial.Skysteel,
            (x, y) => Math.Abs(x - 7) <= AegisHalf(y) && !(y == 16 && Math.Abs(x - 7) <= 1),
            front: (x, y, edge) => edge
                || (x == 7 && y >= 2 && y <= 14)
                || (y == 11 && x >= 3 && x <= 11),
            back: (x, y, edge) => edge);
    }

    static float Sq(float v) => v * v;

    static int HeaterHalf(int y)
    {
        // Below row 6 the half-width follows a quarter sine wave: row 0 gives floor(0.67) = 0 and
        // row 5 gives floor(5.85) = 5. From row 6 on it stays 6.
        return y < 6 ? (int)MathF.Floor(6.4f * MathF.Sin((y + 0.5f) / 7.5f * MathF.PI * 0.5f)) : 6;
    }

    static int KiteHalf(int y)
    {
        // Up to row 11 the half-width rises as 6y/11 rounded, reaching 6 at row 11. Beyond that it
        // follows a circle of radius 6.5: row 13 gives round(sqrt(38.25)) = 6, and the Max keeps
        // the root's argument from going negative.
        return y > 11
            ? (int)MathF.Round(MathF.Sqrt(MathF.Max(0f, 42.25f - (y - 11) * (y - 11))))
            : (int)MathF.Round(6f * y / 11f);
    }

    static int AegisHalf(int y)
    {
        return y switch
        {
            0 => 0, 1 => 2, 2 => 3, 3 => 4, 4 => 5, _ => y < 13 ? 6 : 7,
        };
    }

    /// <summary>
    /// A face cell counts as edge when any of its four neighbours lies outside the face or the
    /// design bounds. Every face cell gets a middle-layer cell, and front and back add cells on
    /// their own layers wherever they return true.
    /// </summary>
    static ForgeDesign ShieldOf(ForgeMaterial material, Func<int, int, bool> face,
        Func<int, int, bool, bool> front = null, Func<int, int, bool, bool> back = null)
    {
        var design = new ForgeDesign(ForgeWeaponKind.Shield);
        bool Face(int x, int y)
            => design.InBounds(x, y) && face(x, y);
        bool Edge(int x, int y)
            => !Face(x - 1, y) || !Face(x + 1, y) || !Face(x, y - 1) || !Face(x, y + 1);
        var cells = new List<(int x, int y, ForgeLayer layer)>();
        for (int y = 0; y < design.Height; y++)
            for (int x = 0; x < design.Width; x++)
            {
                if (!Face(x, y)) continue;
                bool edge = Edge(x, y);
                cells.Add((x, y, ForgeLayer.Middle));
                if (front != null && front(x, y, edge)) cells.Add((x, y, ForgeLayer.Front));
                if (back != null && back(x, y, edge)) cells.Add((x, y, ForgeLayer.Back));
            }
        (int gripFrom, int gripTo) = ForgeDesign.ShieldGripRows(design.Height);
        for (int y = gripFrom; y <= gripTo; y++)
            design.TryRepaint(design.CoreColumn, y, ForgeLayer.Middle, material);
        PlaceAll(design, cells, material);
        return design;
    }

    /// <summary>
    /// A cell refused in one pass may be accepted once its neighbours exist, so passes repeat until
    /// every cell is placed. A pass that places nothing means the remaining cells can never be
    /// reached, and that throws.
    /// </summary>
    static void PlaceAll(ForgeDesign design,
        List<(int x, int y, ForgeLayer layer)> cells, ForgeMaterial material)
    {
        var rest = new List<(int x, int y, ForgeLayer layer)>(
            cells.Where(c => !design.At(c.x, c.y, c.layer).HasValue));
        while (rest.Count > 0)
        {
            int before = rest.Count;
            rest.RemoveAll(c => design.TryPlace(c.x, c.y, c.layer, material));
            if (rest.Count == before)
                throw new InvalidOperationException(
                    $"forge seed left {rest.Count} shield cells unconnected, first at ({rest[0].x},{rest[0].y},{rest[0].layer})");
        }
    }

    static void Place(ForgeDesign design, int x, int y, ForgeMaterial material)
    {
        // The bow root and its limbs meet, and the last cell of a limb is the
        // first cell of the next path's.
        if (design.At(x, y, ForgeLayer.Middle).HasValue)
            return;
        if (!design.TryPlace(x, y, ForgeLayer.Middle, material))
            throw new InvalidOperationException(
                $"forge seed placed a stranded cell at ({x},{y}) - the authored path broke adjacency");
    }
}
