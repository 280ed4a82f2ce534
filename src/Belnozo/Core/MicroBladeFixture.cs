using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

// <summary>Small weapon designs for the forge's checks and screenshots: swords, axes and a hammer, laid cell by cell in the forge's middle layer.</summary>
public static class MicroBladeFixture
{
    // <summary>The default blade length of the fixture sword, in rows.</summary>
    public const int MicroSwordBlade = 4;
    // <summary>The default and smallest row count of the fixture axe.</summary>
    public const int MicroAxeRows = 4;

    // <summary>The handle rows of the forge's sword.</summary>
    public static int SwordHandleRows => ForgeDesign.HandleRowsOf(ForgeWeaponKind.Sword);

    // <summary>A sword: a wood handle from the core rows up with a wood cell each side of its top row, then a blade of the given rows with a cell each side of every row but the last.</summary>
    public static ForgeDesign SwordDesign(int bladeRows = MicroSwordBlade, ForgeMaterial material = ForgeMaterial.Iron)
    {
        var swordHandle = SwordHandleRows;
        // The ceiling counts handle and blade rows together; a negative blade is refused here
        // rather than making empty loops.
        if (bladeRows < 0 || swordHandle + bladeRows > 28)
            throw new ArgumentOutOfRangeException(nameof(bladeRows), "a sword's blade has to fit above its handle");

        var design = new ForgeDesign(ForgeWeaponKind.Sword);
        int col = design.CoreColumn;

        // The handle: wood from the core up, and wood beside its top row.
        for (int row = design.CoreRows; row < swordHandle; row++)
            Lay(design, col, row, ForgeMaterial.Wood);
        // The guard cells go on the handle's top row, so a handle of zero rows would place them
        // below the grid's first row.
        Lay(design, col - 1, swordHandle - 1, ForgeMaterial.Wood);
        Lay(design, col + 1, swordHandle - 1, ForgeMaterial.Wood);

        // The blade: one cell a row, and a cell each side of every row below the tip.
        for (int i = 0; i < bladeRows; i++)
            Lay(design, col, swordHandle + i, material);
        // One fewer side row than blade rows leaves the tip a single cell wide; a blade of 0 or 1
        // rows gets no side cells.
        for (int i = 0; i < bladeRows - 1; i++)
        {
            // Side cells are laid after the whole centre column, so each one touches a blade cell
            // already laid.
            Lay(design, col - 1, swordHandle + i, material);
            Lay(design, col + 1, swordHandle + i, material);
        }

        return design;
    }

    // <summary>An axe: a haft line of five cells out from the core on row 2, and a head four cells wide on every other row from row 1 up to the given count.</summary>
    public static ForgeDesign AxeDesign(int rows = MicroAxeRows, ForgeMaterial material = ForgeMaterial.Iron)
    {
        // The haft line sits on row 2 and the head starts at row 1, so fewer than four rows would
        // leave the head no rows past the haft.
        if (rows < MicroAxeRows)
            throw new ArgumentOutOfRangeException(nameof(rows), "an axe fixture needs the haft's four rows");

        var design = new ForgeDesign(ForgeWeaponKind.Axe);
        int col = design.CoreColumn;

        // The haft line, laid first so the head's rows lean on it.
        for (int c = col + 1; c <= col + 5; c++)
            Lay(design, c, 2, material);

        // The head rows above and below the haft line.
        for (int row = 1; row < rows; row++)
        {
            // Row 2 is the haft line, laid already; laying it again would hit a filled cell and
            // throw.
            if (row != 2)
            {
                // The head starts one column past the haft's first cell, so each head cell touches
                // the haft cell in its column: with the defaults, rows 1 and 3 each get four cells
                // in columns col+2 to col+5.
                for (int c = col + 2; c <= col + 5; c++)
                    Lay(design, c, row, material);
            }
        }

        return design;
    }

    // <summary>An axe with a wood haft of the given rows and a head five cells wide over its top rows.</summary>
    public static ForgeDesign HaftedAxeDesign(int haftRows, int headRows, ForgeMaterial material = ForgeMaterial.Iron)
    {
        var design = new ForgeDesign(ForgeWeaponKind.Axe);
        int col = design.CoreColumn;
        // The haft starts at the core's rows, so a shorter haft would lay no wood and the head
        // would have nothing to lean on.
        if (haftRows < design.CoreRows || haftRows > design.Height)
            throw new ArgumentOutOfRangeException(nameof(haftRows), "the haft is at least the core's rows and fits the grid");
        // The head takes the haft's top rows, so it can be no taller than the haft; at 18 and 2 it
        // covers rows 16 and 17.
        if (headRows < 1 || headRows > haftRows)
            throw new ArgumentOutOfRangeException(nameof(headRows), "the head is at least a row and no taller than the haft");

        // The haft: wood up the core column.
        for (int row = design.CoreRows; row < haftRows; row++)
            Lay(design, col, row, ForgeMaterial.Wood);

        // The head: the haft's top rows, five cells out from the core.
        for (int row = haftRows - headRows; row < haftRows; row++)
            for (int c = col + 1; c <= col + 5; c++)
                Lay(design, c, row, material);

        return design;
    }

    // <summary>The fixture sword at its default blade length.</summary>
    public static ItemDefinition Sword(ForgeMaterial material = ForgeMaterial.Iron) => Sword(MicroSwordBlade, material);

    // <summary>The fixture sword with a blade of the given rows; up to the default length it is named a dagger.</summary>
    public static ItemDefinition Sword(int bladeRows, ForgeMaterial material = ForgeMaterial.Iron)
        => Made(SwordDesign(bladeRows, material), $"fixture_sword_{bladeRows}_{material}".ToLowerInvariant(), bladeRows > 0 && bladeRows <= MicroSwordBlade ? $"{material} Dagger" : $"{bladeRows} Row Blade {material} Sword");

    // <summary>The fixture axe at its default rows.</summary>
    public static ItemDefinition Axe(ForgeMaterial material = ForgeMaterial.Iron) => Axe(MicroAxeRows, material);

    // <summary>The fixture axe with the given rows; at the default it is named a hatchet.</summary>
    public static ItemDefinition Axe(int rows, ForgeMaterial material = ForgeMaterial.Iron)
        => Made(AxeDesign(rows, material), $"fixture_axe_{rows}_{material}".ToLowerInvariant(), rows <= MicroAxeRows ? $"{material} Hatchet" : $"{rows} Row {material} Axe");

    // <summary>The fixture axe with a haft and head of the given rows.</summary>
    public static ItemDefinition HaftedAxe(int haftRows, int headRows, ForgeMaterial material = ForgeMaterial.Iron)
        => Made(HaftedAxeDesign(haftRows, headRows, material), $"fixture_axe_haft{haftRows}_head{headRows}_{material}".ToLowerInvariant(), $"{haftRows} Row Haft {headRows} Row Head {material} Axe");

    // <summary>The fixture axe made a hammer: same design, its own id and name.</summary>
    public static ItemDefinition Hammer(ForgeMaterial material = ForgeMaterial.Iron)
    {
        // Built from the default axe, so the hammer always has the hatchet's four rows; only its
        // id, name and archetype change.
        var axe = Axe(material);
        axe.Id = $"fixture_hammer_{MicroAxeRows}_{material}".ToLowerInvariant();
        axe.Name = $"{material} Mallet";
        axe.Archetype = Archetype.Hammer;
        return axe;
    }

    /// <summary>
    /// Used for shield seeds, whose id and name come from the seed list rather than from the
    /// fixture's naming scheme.
    /// </summary>
    private static ItemDefinition Named(ItemDefinition item, string id, string name)
        { item.Id = id; item.Name = name; return item; }

    // <summary>The design's item under the fixture's id and name.</summary>
    private static ItemDefinition Made(ForgeDesign design, string id, string name)
    {
        // Id and name are set after the item is made, so every fixture gets its own id even when
        // two designs are alike.
        var item = design.ToItemDefinition();
        item.Id = id;
        item.Name = name;
        return item;
    }

    private static void Lay(ForgeDesign design, int x, int y, ForgeMaterial material)
    {
        // Each cell has to touch one laid before it, so a miss means the order is wrong.
        if (!design.TryPlace(x, y, ForgeLayer.Middle, material))
            throw new InvalidOperationException($"the micro-blade fixture placed a stranded or filled cell at ({x},{y}) on the {design.Kind} - the authored order broke adjacency");
    }

    // <summary>--forgeshot: opens the weapon forge on a fixture (or a shield seed by name, or the entry panel for "entry"), draws two frames and writes a screenshot, then prints the design's numbers.</summary>
    internal static int ForgeShot(string[] args)
    {
        // The fixture name is lower-cased, so it is matched case-insensitively; with no name
        // given, the wood dagger is used.
        var which = args.Length > 1 ? args[1].ToLowerInvariant() : "wooden-dagger";
        var name = args.Length > 2 ? args[2] : $"weaponforge_{which}.png";

        // Any name not in the list is looked up among the shield seeds by id; a name that matches
        // neither gives null.
        var named = which switch
        {
            "wooden-dagger" => Sword(ForgeMaterial.Wood),
            "micro-sword" => Sword(),
            "sword-5" => Sword(5),
            "sword-12" => Sword(12),
            "sword-0" => Sword(0),
            "micro-axe" => Axe(),
            "axe-5" => Axe(5),
            "axe-7" => Axe(7),
            "big-head-axe" => Axe(10),
            "haft-axe" => HaftedAxe(18, 2),
            "normal-axe" => HaftedAxe(12, 6),
            "micro-hammer" => Hammer(),
            "sword" => new ForgeDesign(ForgeWeaponKind.Sword).ToItemDefinition(),
            "axe" => new ForgeDesign(ForgeWeaponKind.Axe).ToItemDefinition(),
            "shield" => new ForgeDesign(ForgeWeaponKind.Shield).ToItemDefinition(),
            _ => ForgeSeeds.Shields().FirstOrDefault(s => s.Item1 == which) is var seed && seed.Item1 != null
                ? Named(seed.Item4.ToItemDefinition(), seed.Item1, seed.Item2)
                : null,
        };

        // "entry" is the one name allowed to give no item: it draws the forge's entry panel with
        // no design open.
        bool entry = which == "entry";
        if (named == null && !entry)
        {
            Console.WriteLine("No fixture called " + which + ".");
            return 1;
        }
        // A fresh temp folder per run gives the item database an empty store of its own, and the
        // finally block removes it afterwards.
        var folder = Path.Combine(Path.GetTempPath(), "belnozo_weaponforge_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var renderer = new UiRenderer();
            var widgets = new Widgets(renderer);
            var forge = new ForgeScreen(widgets, new ItemDatabase(folder, false));
            // Two frames are drawn, so whatever the first frame lays out is in place when the
            // screenshot is taken.
            if (named != null)
                forge.EditDesign(named);
            // Two frames, with no pointer on the screen.
            for (int i = 0; i < 2; i++)
            {
                renderer.Begin(1920, 1080);
                // A pointer at (-1,-1) is off the screen, so no widget is drawn hovered in the
                // shot.
                widgets.BeginFrame(new Vector2(-1, -1));
                forge.Draw(1920, 1080);
            }
            UiShot.Write(renderer, 1920, 1080, name, null);
            if (named == null)
            {
                Console.WriteLine("Wrote " + name + ": the forge's entry panel.");
                return 0;
            }
            // When the forge offers no design for checks, one is rebuilt from the item's forge
            // data with the item's archetype, so the printed numbers still come from the same
            // cells.
            var design = forge.DesignForChecks ?? new ForgeDesign(named.Forge.Kind, named.Forge) { ItemArchetype = named.Archetype };
            Console.WriteLine(
                $"Wrote {name}: {named.Name}, {design.BlockCount()} blocks, whole length {Sheaths.LengthFraction(named):0.000}, " +
                $"measured {design.MicroRows} of {design.MicroZoneRows} rows, forge says {design.MicroFamily}, item says {DualPairs.MicroFamily(named)}, " +
                $"damage {design.ComputeDamage():0.##}, durability {design.ComputeDurability():0.##}, reach {named.Stat(StatKind.Reach):0.0}.");
            return 0;
        }
        finally
        {
            // Deleting the folder is best effort: a folder the OS still has locked is left in
            // place rather than failing a shot that already succeeded.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
