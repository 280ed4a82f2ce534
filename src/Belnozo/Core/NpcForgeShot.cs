using System;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core
{
    /// <summary>
    /// Opens the real <see cref="MobForgeScreen"/> for a person from the mob library, draws it
    /// and writes the frame to a PNG. The person's body is not drawn here; its box comes from
    /// <see cref="MobForgeScreen.PersonWell"/>.
    ///
    /// <c>--npc-forge [mob_id]</c> — the mob decides, matched by id or else by name; without one,
    /// the first NPC in the library that has cells. Args: <c>--npc-forge &lt;mobId&gt; [shotX shotY] [path.png]</c>.
    /// </summary>
    internal static class NpcForgeShot
    {
        public static int Run(string[] args)
        {
            var target = args.Length > 1 ? args[1] : "";
            // A missing or unreadable coordinate becomes -1, which is passed on to BeginFrame as
            // the pointer position.
            var at = new Vector2(
                args.Length > 2 && float.TryParse(args[2], out var shotX) ? shotX : -1f,
                args.Length > 3 && float.TryParse(args[3], out var shotY) ? shotY : -1f);
            // The path is read from the fifth argument only, so setting it also means giving both
            // shot coordinates.
            var path = args.Length > 4 ? args[4] : "npc_forge.png";

            var ui = new UiRenderer();
            var widgets = new Widgets(ui);

            var mobs = new MobDatabase(Paths.Mobs); mobs.Load();
            var items = new ItemDatabase(Paths.Items, true); items.Load();
            var types = new NpcTypeDatabase(Paths.NpcTypes); types.Load();
            Hairstyles.Load(Paths.Hairstyles);

            // Only NPCs with at least one cell qualify, so an empty library or one without such
            // people exits with 1.
            var people = mobs.All.Where(m => m.IsNpc && m.Cells.Count > 0).ToList();
            if (people.Count == 0) { Console.WriteLine("The library holds no people."); return 1; }
            // An exact id match, ignoring case, wins over a name that merely contains the target;
            // the first hit in library order is taken.
            var blueprint = target.Length != 0
                ? people.FirstOrDefault(m => string.Equals(m.Id, target, StringComparison.OrdinalIgnoreCase))
                    ?? people.FirstOrDefault(m => m.Name.Contains(target, StringComparison.OrdinalIgnoreCase))
                : people[0];
            if (blueprint == null) { Console.WriteLine("No person called " + target + "."); return 1; }

            var screen = new MobForgeScreen(widgets, mobs, items, types);
            screen.OpenForChecks(blueprint);

            // Two passes let a tip that the first frame set be measured and shown.
            Widgets.TipDelay = 0;
            // The tip set by the first pass is only measured and shown by the second, so one pass
            // would leave it out.
            for (int i = 0; i < 2; i++)
            {
                GmTools.Layout(1920, 1080);
                ui.Begin(1920, 1080);
                widgets.BeginFrame(at);
                screen.Draw(1920, 1080);
                widgets.DrawTip(1920, 1080);
            }
            UiShot.Write(ui, 1920, 1080, path);

            // The body is not drawn into the PNG; this box, taken at width 1920, is where the game
            // draws it.
            var (wellX, wellY, wellW, wellH) = screen.PersonWell(1920);
            Console.WriteLine($"Wrote {path}. {blueprint.Name} ({blueprint.Cells.Count} squares) on the bench;"
                + $" the body's box is {wellX:0},{wellY:0} {wellW:0}x{wellH:0} and is drawn in the game, not here.");
            return 0;
        }
    }
}
