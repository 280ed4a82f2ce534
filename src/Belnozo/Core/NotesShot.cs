using System;
using System.IO;
using System.Linq;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

// Writes the update-notes screen to a PNG from the committed content file, so the layout can
// be checked without launching the game or editing the file the game would install.
internal static class NotesShot
{
    public static int Run(string path, int scroll)
    {
        // Exits with 1 and draws nothing when the content folder has no notes.
        var notes = UpdateNotes.In(Paths.ContentRoot);
        if (notes.Count == 0)
        {
            Console.WriteLine("no notes in " + Path.Combine(Paths.ContentRoot, "update-notes.json"));
            return 1;
        }
        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var screen = new UpdateNotesScreen(widgets);
        // Item lookups fall back to the forge seed shields, so gift items defined only as seeds
        // still show a name and icon.
        screen.Open(notes, id => items.Find(id)
            // The authored items first, then the forge seeds.
            ?? ForgeSeeds.Shields().Where(s => s.Item1 == id).Select(s =>
            {
                var d = s.Item4.ToItemDefinition();
                d.Id = s.Item1;
                d.Name = s.Item2;
                return d;
            }).FirstOrDefault());
        // Two frames, because the scroll is clamped once the line positions are known.
        for (int pass = 0; pass < 2; pass++)
        {
            // Positive is "down the page", as MouseState.ScrollWheel is in the client.
            if (pass == 1) screen.OnScroll(-scroll);
            // The same 1920 by 1080 size is used for layout and for the written image, so
            // ButtonForChecks and GiftPreview match the picture.
            ui.Begin(1920, 1080);
            // The pointer is placed off-screen so no button is drawn hovered in the shot.
            widgets.BeginFrame(new System.Numerics.Vector2(-1, -1));
            screen.Draw(1920, 1080);
        }
        UiShot.Write(ui, 1920, 1080, path, null);
        Console.WriteLine("wrote " + path);
        return 0;
    }
}
