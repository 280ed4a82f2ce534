using System;
using System.IO;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// A screenshot of a building in the forge, so window changes can be looked
/// at without opening the window. Takes `<id> <tool> [azimuth elevation zoom]
/// [mouse-x mouse-y] [out.png]` after the command; a tool may be `ground` or
/// `upper` to furnish first, `pieces`, `guards` or `piece:<name>:<level>`.
/// Draws the screen twice because it reveals one panel a frame, as the window
/// does when it moves between them.
internal static class BuildingForgeShot
{
    public static int Run(string[] args)
    {
        string id = args.Length > 1 ? args[1] : "village-cottage-small";
        string tool = args.Length > 2 ? args[2] : "block";
        float azimuth = args.Length > 3 && float.TryParse(args[3], out var az) ? az : 0.8f;
        float elevation = args.Length > 4 && float.TryParse(args[4], out var el) ? el : 0.52f;
        float zoom = args.Length > 5 && float.TryParse(args[5], out var zm) ? zm : 1f;
        // A mouse coordinate that is missing or not a number becomes -1.
        var mouse = new System.Numerics.Vector2(
            args.Length > 6 && float.TryParse(args[6], out var mx) ? mx : -1f,
            args.Length > 7 && float.TryParse(args[7], out var my) ? my : -1f);
        // Without a path, the file is named after the id and tool, so shots of different tools do
        // not overwrite each other.
        string path = args.Length > 8 ? args[8] : $"forge_{id}_{tool}.png";

        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var assets = new AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        // Designs look up their assets through this database, so it must be loaded before any
        // design is read.
        BuildingDesign.ResolveAsset = assets.Find;
        var database = new BuildingDatabase(Paths.Buildings);
        database.Load();

        var forge = new BuildingForgeScreen(widgets, database, assets);
        // A path ending in .json wins only when that file exists; otherwise the id is looked up as
        // a design first, then as a structure.
        if (id.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && File.Exists(id))
        {
            // A hand-authored structure, read straight from its file.
            var options = new System.Text.Json.JsonSerializerOptions
                { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
            var definition = System.Text.Json.JsonSerializer.Deserialize<Belnozo.World.Features.StructureDefinition>(File.ReadAllText(id), options);
            forge.OpenStructureForChecks(definition);
        }
        else if (database.Find(id) is { } design)
        {
            forge.OpenForChecks(design);
        }
        else if (Belnozo.World.Features.StructureLibrary.Find(id) is { } structure)
        {
            forge.OpenStructureForChecks(structure);
        }
        else
        {
            Console.WriteLine($"No design or structure called {id}.");
            return 1;
        }

        string lowered = tool.ToLowerInvariant();
        switch (lowered)
        {
            case "ground":
                forge.FurnishForChecks(upper: false);
                break;
            case "upper":
                forge.FurnishForChecks(upper: true);
                break;
            case "pieces":
                forge.ToolForChecks("piece");
                break;
            case "guards":
                // The hall in the forge, with two guards put on its corners.
                forge.ToolForChecks("guard");
                forge.PickerClosedForChecks();
                if (forge.DesignForChecks is { } hall && hall.Bounds() is { } bounds)
                {
                    // The guards stand two blocks past the hall's low X edge, one block in from
                    // each Z end, facing -X.
                    var (guardMinX, _, guardMinZ, _, _, guardMaxZ) = bounds;
                    hall.PlaceGuard(guardMinX - 2, 0, guardMinZ + 1, "-X", out _);
                    hall.PlaceGuard(guardMinX - 2, 0, guardMaxZ - 1, "-X", out _);
                }
                break;
            default:
                if (lowered.StartsWith("piece:"))
                {
                    string[] parts = lowered.Split(':');
                    // A name written with underscores stands for one with spaces, so
                    // `piece:long_wall:2` picks "long wall" at level 2. With no level the piece
                    // opens at level 0; a level that is not a number makes int.Parse throw.
                    forge.PieceForChecks(parts[1].Replace('_', ' '), parts.Length > 2 ? int.Parse(parts[2]) : 0);
                }
                else
                {
                    forge.ToolForChecks(tool);
                    forge.PickerClosedForChecks();
                }
                break;
        }

        forge.ViewForChecks(azimuth, elevation, zoom);
        // Showing tips at once lets a tip under the given mouse position appear in this single
        // shot rather than after a hover wait.
        Widgets.TipDelay = 0;
        // Two frames are drawn because the screen reveals one panel a frame; only the second frame
        // holds the full picture, so one pass would leave a panel out.
        for (int frame = 0; frame < 2; frame++)
        {
            ui.Begin(1920, 1080);
            widgets.BeginFrame(mouse);
            forge.Draw(1920, 1080);
            widgets.DrawTip(1920, 1080);
        }
        UiShot.Write(ui, 1920, 1080, path);
        Console.WriteLine($"Wrote {path}. {ui.QueuedForChecks().Count} quads.");
        return 0;
    }
}
