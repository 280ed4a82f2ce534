/*
 * Draws one 1920 by 1080 picture of the library window for a chosen mode, writes it to an image
 * file and returns 0. It copies the game's item files into a scratch folder, opens the Portal on
 * the first weapon and stages three empty content files. Unless the mode is off, it starts a
 * journal at port 1 on the local machine and waits for it to be ready. The switch stages what each
 * mode shows, two frames are drawn and the second is written. The finally block disposes the
 * journal, restores the environment variable and deletes the scratch folder.
 */
namespace Belnozo.Core;

using System.Numerics;

using Belnozo.Rendering;

/// <summary>
///     Writes a screenshot of the library's window, pill and toasts over the Portal or a forge's frame,
///     against a scratch library and a server refused at every address. Every server word is a staged
///     stand-in.
/// </summary>
internal static class OfficialShot
{
    public static int Run(string[] args)
    {
        // The mode is the second argument, lower-cased, defaulting to forge, and the output path
        // is the third, defaulting to library.png. A mode no case names still builds a journal and
        // draws the forge frame with no pill.
        string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "forge";
        string target = args.Length > 2 ? args[2] : "library.png";
        // A scratch library with the game's item files, so the sword the Portal opens is real.
        string scratch = Path.Combine(Path.GetTempPath(), "belnozo_libraryshot_" + Guid.NewGuid().ToString("N"));
        string? previous = Environment.GetEnvironmentVariable("BW_LIBRARY_HOME");
        Environment.SetEnvironmentVariable("BW_LIBRARY_HOME", Path.Combine(scratch, "home"));
        OfficialJournal? journal = null;
        try
        {
            string root = Path.Combine(scratch, "items");
            Directory.CreateDirectory(root);
            // The copy does not overwrite, and the scratch folder is new, so no names can clash.
            foreach (string file in Directory.GetFiles(Path.Combine(Paths.ContentRoot, "items"), "*.json"))
            {
                File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
            }

            Belnozo.Items.ItemDatabase items = new(root, false);
            items.Load();
            UiRenderer ui = new();
            Widgets widgets = new(ui);
            Portal portal = new(items, ui);
            // FirstOrDefault gives null when no item is a weapon, and that null goes to Open as
            // is.
            portal.Open(items.All.FirstOrDefault(i => i.Category == Belnozo.Items.ItemCategory.Weapon), null);

            string content = Path.Combine(scratch, "content");
            // The three empty files give the journal's content folder the paths that the waiting
            // and signin modes send.
            foreach (string file in new[] { "structures/town_hall.json", "mobs/wolf.json", "items/sword.json" })
            {
                string staged = Path.Combine(content, file.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                File.WriteAllText(staged, "{}");
            }

            // Off mode builds no journal and only sets OffBecause, so journal stays null for the
            // draws and for the summary line.
            if (mode == "off")
            {
                OfficialStartup.OffBecause = "BW_STORAGE_PILOT IS SET - A MACHINE IS DRIVING THE GAME";
            }
            else
            {
                // A server refused at every address (port 1): every save fails at once, so the toast stays up.
                journal = new OfficialJournal(content, "http://127.0.0.1:1", null, null, null);
                journal.Start(false);
                while (!journal.Ready)
                {
                    Thread.Sleep(10);
                }
            }

            OfficialWindow window = new(widgets);
            // One sign-in serves every mode that calls UseKey, and signin mode never uses it.
            OfficialSignIn key = new("http://127.0.0.1:1", "picture-key", "TALVALOR", "DESKTOP-EXAMPLE1", "k0123456789");
            switch (mode)
            {
                case "portal":
                    // journal! relies on every mode except off having built a journal in the else
                    // branch.
                    journal!.UseKey(key);
                    journal.StageForShot(128, new OfficialNotice("SAVED TO THE SERVER - IRON SWORD - REVISION 128", false, true));
                    break;
                case "forge":
                    journal!.UseKey(key);
                    journal.StageForShot(128, new OfficialNotice("SAVED TO THE SERVER - 2 FILES - REVISION 128", false, true),
                        new OfficialNotice("TOWN_HALL REPLACED A NEWER COPY FROM TALVALOR-LAPTOP - IT IS KEPT IN THE LIBRARY'S HISTORY", true));
                    break;
                case "waiting":
                    journal!.UseKey(key);
                    // Three paths are sent, and this thread then blocks on FlushAsync, given a
                    // three-second span, before anything is drawn.
                    journal.Send(new[] { "structures/town_hall.json", "mobs/wolf.json", "items/sword.json" }, "BUILDING FORGE");
                    journal.FlushAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
                    break;
                case "signin":
                    // Paths are sent without UseKey, and the window is staged with no comparison.
                    journal!.Send(new[] { "structures/town_hall.json", "mobs/wolf.json" }, "BUILDING FORGE");
                    window.StageForShot(null, string.Empty, false, "Talvalor", 0);
                    break;
                case "signed":
                {
                    journal!.UseKey(key);
                    journal.StageForShot(131);

                    window.StageForShot(new OfficialComparison(131, 1670, [], [],
                        [], ["farming.json"], [],
                        [], ["dungeon-rooms/ember_walk.json", "pois/redfang_camp.json"], []),
                        "3 FILES FROM THE LIBRARY - THE GAME LOADS THEM WHEN IT STARTS AGAIN", false, string.Empty, 3);
                    break;
                }
                case "off":
                    window.StageForShot(null, string.Empty);
                    break;
            }

            // Only the portal, forge and waiting modes draw the pill; signin, signed and off show
            // the forge frame with just the toasts and the window.
            bool overPortal = mode is "portal" or "forge" or "waiting";
            // No tooltip: the shot hovers nothing, and the tip's delay is set far past it.
            Widgets.TipDelay = 999;
            // Two frames; the second is the one written.
            for (int pass = 0; pass < 2; pass++)
            {
                // Layout and canvas are set on every pass before ui.Begin, so both passes draw
                // against the same 1920 by 1080 frame.
                GmTools.Layout(1920, 1080);
                ForgeChrome.Canvas = new Vector2(1920, 1080);
                ui.Begin(1920, 1080);
                widgets.BeginFrame(new Vector2(-1, -1));
                if (mode == "portal")
                {
                    portal.Draw(1920, 1080);
                }
                else
                {
                    ui.Rect(0, 0, 1920, 1080, new Vector4(0.1f, 0.13f, 0.12f, 1f));
                    ForgeChrome.DrawPanel(widgets, ForgeChrome.Height);
                    widgets.LabelCentred(960, 540, 2, "(THE BUILDING FORGE)", Widgets.Fade(Widgets.Dim, 0.4f));
                    ForgeChrome.DrawTabs(widgets, 1920, ForgeTab.Buildings, "Building Forge", _ => { });
                }

                // No pill is drawn when PillAt yields null, and its second argument says whether
                // the frame is the Portal.
                if (overPortal && OfficialWindow.PillAt(1920, mode == "portal") is { } pill)
                {
                    window.DrawPill(pill, journal);
                }

                // The toasts are drawn before the window, so the window lies over them; in off
                // mode the null journal is passed to both.
                window.DrawToasts(1920, 40, journal, 0.016f);
                window.Draw(1920, 1080, journal);
            }
            UiShot.Write(ui, 1920, 1080, target);
            // The journal's phase and outbox count are added to the summary only when a journal
            // exists.
            Console.WriteLine($"Wrote {target}: the library, {mode}" + (journal is null ? "" : $" (journal {journal.Phase}, {journal.Outbox.Count} waiting)"));
            return 0;
        }
        finally
        {
            // This cleanup runs after a throw too, and an IOException while deleting the scratch
            // folder is swallowed.
            journal?.Dispose();
            Environment.SetEnvironmentVariable("BW_LIBRARY_HOME", previous);
            try
            {
                Directory.Delete(scratch, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
