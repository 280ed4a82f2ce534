using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Renders one frame of the armour forge screen to a PNG, headless, so a piece's display can be looked
/// at without playing: `--armour-shot helmet+built [ARMOUR.png]` (and `chest`/`legs`/`boots`).
/// `+built` opens the first shipped design of that kind, by id, with more than 120 cells, instead of a
/// fresh one; `+stack` lays a stepped pyramid of iron on top of the body; `+hover` puts the pointer
/// over the body.
/// The picture is made by <c>UiShot.Paint</c>.
/// </summary>
internal static class ArmourShot
{
    public static int Run(string[] args)
    {
        // The size after the name: `helmet+built@960x540`; 1920x1080 without it.
        int width = 1920, height = 1080;
        // Without a piece named on the command line the shot is of a fresh helmet.
        string spec = args.Length > 1 ? args[1].ToLowerInvariant() : "helmet";
        // The default file name keeps the whole spec, size included, with '+' and '@' turned into
        // '_', so `chest+hover@960x540` becomes armour_chest_hover_960x540.png.
        string output = args.Length > 2 ? args[2] : "armour_" + spec.Replace('+', '_').Replace('@', '_') + ".png";
        if (spec.Contains('@'))
        {
            var split = spec.Split('@');
            // More than one '@', a size without exactly one 'x', a number that does not parse, or
            // a side outside 320..4096 wide or 240..4096 high all refuse the run with exit code 1.
            bool badSize = split.Length != 2
                           || split[1].Split('x') is not { Length: 2 } wh
                           || !int.TryParse(wh[0], out width) || !int.TryParse(wh[1], out height)
                           || width is < 320 or > 4096 || height is < 240 or > 4096;
            if (badSize)
            {
                Console.WriteLine("Not a size: " + spec + " - say @WxH, from 320x240 to 4096x4096.");
                return 1;
            }
            // Only the part before '@' goes on to be read as the piece and its modes.
            spec = split[0];
        }
        var parts = spec.Split('+');
        ArmourPieceKind kind;
        switch (parts[0])
        {
            case "helmet":
                kind = ArmourPieceKind.Helmet;
                break;
            case "chest":
                kind = ArmourPieceKind.Chest;
                break;
            case "legs":
                kind = ArmourPieceKind.Legs;
                break;
            case "boots":
                kind = ArmourPieceKind.Boots;
                break;
            default:
                Console.WriteLine("Not a piece: " + parts[0] + " - helmet, chest, legs or boots.");
                return 1;
        }
        // Every mode after the piece must be one of the three known ones; a repeated mode is
        // allowed and counts once.
        foreach (string mode in parts.Skip(1))
            if (mode is not ("built" or "stack" or "hover"))
            {
                Console.WriteLine("Not a mode: +" + mode + " - built, stack or hover.");
                return 1;
            }
        bool built = parts.Contains("built"), hover = parts.Contains("hover"), stack = parts.Contains("stack");

        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var screen = new ArmourForgeScreen(widgets, items);

        if (built)
        {
            // A shipped design with plenty of cells, so the picture is not of a blank.
            var design = items.All
                .Where(i => i.ArmourForge is { } a && a.Kind == kind && a.Cells.Count > 120)
                .OrderBy(i => i.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (design == null)
            {
                Console.WriteLine($"No shipped {kind} with a good many blocks to open.");
                return 1;
            }
            screen.EditDesign(design);
        }
        else
        {
            screen.StartDesignForChecks(kind);
        }
        if (stack)
        {
            ArmourForgeDesign? design = screen.DesignForChecks;
            if (design != null)
            {
                // The pyramid goes on the first side only; each layer starts one above the top of
                // its body, z1 + 1 + i.
                ArmourSide body = design.Sides[0];
                (int x0, int x1, int y0, int y1, _, int z1) = design.BodyOf(body);
                // Layer i is a square of side 7 - 2i centred on the body, so the four layers are
                // 7x7, 5x5, 3x3 and 1x1.
                int cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
                // A stepped pyramid of iron, four layers high, on top of the body.
                for (int i = 0; i < 4; i++)
                    for (int du = -(3 - i); du <= 3 - i; du++)
                        for (int dv = -(3 - i); dv <= 3 - i; dv++)
                            design.TryPlace(body, cx + dv, cy + du, z1 + 1 + i, ForgeMaterial.Iron);
            }
        }

        // The pointer off the screen, so no button on it is hot.
        var pointer = new Vector2(-1, -1);
        void Frame(Vector2 pointer)
        {
            ui.Begin(width, height);
            widgets.BeginFrame(pointer);
            screen.Draw(width, height);
        }

        // The first frame lays the screen out; with `hover` the pointer then moves over the body, and
        // the second frame draws what the player would see then.
        var at = pointer;
        // This frame runs even with the pointer off screen, because the shell's projection is only
        // known once the screen has been laid out.
        Frame(at);
        if (hover)
        {
            ArmourForgeDesign? design = screen.DesignForChecks;
            if (design != null)
            {
                ArmourSide body = design.Sides[0];
                (int x0, int x1, int y0, int y1, _, int z1b) = design.BodyOf(body);
                // The middle of the body's top face, half a cell above it, is projected to find
                // where the pointer goes.
                var bodyAt = new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, z1b + 0.5f);
                at = screen.ShellForChecks.ScreenOfForChecks(body, bodyAt);
            }
        }
        // The second frame is the one painted; without hover it is drawn with the same off-screen
        // pointer as the first.
        Frame(at);
        PngFile.Write(output, width, height,
            UiShot.Paint(ui, width, height, null));
        // Say what was drawn, so the picture cannot be mistaken for a different piece.
        ArmourForgeDesign? drawn = screen.DesignForChecks;
        // With no design open the block count reads 0.
        Console.WriteLine($"Wrote {output}: {kind}{(built ? " (a shipped design)" : "")}, {drawn?.BlockCount() ?? 0} blocks, {screen.ShellForChecks.FacetsForChecks.Count} faces.");
        return 0;
    }
}
