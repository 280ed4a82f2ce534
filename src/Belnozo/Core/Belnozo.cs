using System;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>A village site a title scene pins to a layout kept in the title's own folder.</summary>
public sealed record TitleLayoutPin(int X, int Z, string Layout, int Within = 200);

/// <summary>The settlement layouts the title scenes pin, loaded once from their own folder.</summary>
public static class TitleLayouts
{
    static bool _loaded;
    static readonly Lock Gate = new();

    public static string Folder => Path.Combine(Paths.ContentRoot, "title-layouts");

    /// <summary>
    /// The prefix keeps title layouts apart from the library's own layout keys.
    /// </summary>
    public static string Key(string layout) => "title:" + layout;

    static void Load()
    {
        // The lock and flag make loading happen once even when several scenes apply pins at the
        // same time.
        lock (Gate)
        {
            if (_loaded) return;
            // The flag is set before loading, so a load that throws is not retried.
            _loaded = true;
            var database = new SettlementLayoutDatabase(Folder);
            database.Load();
            foreach (SettlementLayout layout in database.All)
                SettlementLayouts.RegisterPinned(Key(layout.Id), layout);
        }
    }

    /// <summary>Pins the layout at the pin's site; false when the folder has no copy of it.</summary>
    public static bool Apply(TerrainGenerator world, TitleLayoutPin pin, string scene)
    {
        Load();
        string key = Key(pin.Layout);
        // Without a registered copy the pin is skipped and the settlement keeps its normal layout
        // choice.
        if (SettlementLayouts.Pinned(key) == null)
        {
            Console.WriteLine($"Title scene {scene}: no copy of the layout '{pin.Layout}' in {Folder} - its village is built from the library's own draw.");
            return false;
        }
        // Within sets how far from the pinned coordinates a settlement site may lie and still take
        // the layout; 200 by default.
        world.Settlements.PinLayout(pin.X, pin.Z, pin.Within, key);
        return true;
    }

    /// <summary>
    /// Compares against the prefixed key, so only layouts pinned by the title match.
    /// </summary>
    public static bool Wears(SettlementSite site, string layout) => site.Layout == Key(layout);
}
