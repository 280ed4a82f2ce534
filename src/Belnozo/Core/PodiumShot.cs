/*
 * Renders the mayor's podium screen to PNG files from fixed, hand-built podium cards. Run reads
 * the scene and output path from the arguments and calls Write once per scene. Write builds a
 * fresh renderer, widget set and town board screen, opens the podium with the card from Info,
 * draws one 1920 x 1080 frame and saves it. Info maps scene names to cards, most of them assembled
 * by Card, and every card reads the same fixed clock constants.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

// The mayor's podium, drawn from fixed scene cards (--podium-shot <scene>).
//
// Each scene card is built as the Town screen would build it and put through the
// ordinary layer API, then written out as a shot.
internal static class PodiumShot
{
    // A fixed clock, so the election counts above do not drift between runs.
    internal const long ServerNow = 1792065600;
    /// <summary>
    /// NextElection sits 302400 after ServerNow and SeatedAt 907200 before it, so every shot shows
    /// the same gaps.
    /// </summary>
    internal const long NextElection = 1792368000;
    internal const long SeatedAt = 1791158400;

    /// <summary>
    /// "all" writes the scenes in this order; "incumbent" has no case of its own in Info and takes
    /// the default card.
    /// </summary>
    internal static readonly string[] Scenes = {"incumbent", "below", "reserved", "empty", "climbing"};

    public static int Run(string[] args)
    {
        // named is true only when args[1] is a known scene or "all"; args[0] is not read here.
        var named = args.Length > 1 && (Array.Exists(Scenes, s => s == args[1]) || args[1] == "all");
        var scene = named ? args[1] : "incumbent";
        if (scene == "all")
        {
            var dir = args.Length > 2 ? args[2] : ".";
            Directory.CreateDirectory(dir);
            foreach (var s in Scenes) Write(s, Path.Combine(dir, "podium_" + s + ".png"));
            return 0;
        }
        // A first argument that is not a scene is taken as the output path for the incumbent
        // scene, so "--podium-shot out.png" writes incumbent to out.png, while "--podium-shot
        // below" writes podium_below.png.
        var path = named ? args.Length > 2 ? args[2] : "podium_" + scene + ".png"
                   : args.Length > 1 ? args[1] : "podium_incumbent.png";
        Write(scene, path);
        return 0;
    }

    private static void Write(string scene, string path)
    {
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var screen = new TownBoardScreen(widgets);
        var p = Info(scene);
        // The card is handed to the screen before the frame begins, so the draw below already sees
        // it.
        screen.OpenPodium(p);
        ui.Begin(1920, 1080);
        widgets.BeginFrame(new Vector2(-1, -1));
        screen.Draw(1920, 1080);
        UiShot.Write(ui, 1920, 1080, path, null);
        // The summary puts reserved ahead of the mayor's name, and an empty Mayor reads as nobody
        // holding the seat.
        Console.WriteLine($"Wrote {path} ({1920} x {1080}): {scene} - " +
                          $"{(p.Reserved ? "reserved" : p.Mayor.Length > 0 ? "mayor " + p.Mayor : "nobody holds the seat")}, " +
                          $"{p.Top.Count} on the board, you at {p.YourPercent}% (rank {p.YourRank}, +{p.YourOverflow}).");
    }

    /// <summary>
    /// Any name not matched, including "incumbent", falls to the default card, where the player
    /// stands third with 212 on the board.
    /// </summary>
    internal static PodiumIs Info(string scene) => scene switch
    {
        "below" => Card("Mira", SeatedAt, new[] {("Mira", 212, false), ("Odo", 96, false), ("Wren", 31, false)}, 0, 222, 0, 74, "KEPT", "Mira"),
        "reserved" => new PodiumIs { Found = true, TownX = 4000, TownZ = 4000, Town = "Bramble Hill",
                                     Reserved = true, ServerNow = ServerNow },
        "empty" => Card("", 0, Array.Empty<(string, int, bool)>(), 0, 40, 0, 13, "NOBODY", ""),
        "climbing" => Card("Odo", SeatedAt,
                           new[] {("Wren", 480, true), ("Odo", 455, false), ("Mira", 212, false), ("Hale", 97, false), ("Tamsin", 30, false)},
                           1, 780, 480, 100, "KEPT", "Odo"),
        _ => Card("Mira", SeatedAt,
                  new[] {("Odo", 455, false), ("Wren", 301, false), ("Mira", 212, true), ("Hale", 97, false), ("Tamsin", 30, false)},
                  3, 512, 212, 100, "SEATED", "Mira"),
    };

    /// <summary>
    /// Each tuple in top is name, overflow and whether that row is the player; every card shares
    /// the town name, position and clock, and LastAt is always SeatedAt.
    /// </summary>
    private static PodiumIs Card(string mayor, long since, (string, int, bool)[] top, int yourRank,
                                 int yourPoints, int yourOverflow, int yourPercent, string last, string winner) => new()
    {
        Found = true, TownX = 4000, TownZ = 4000, Town = "Far Morwood",
        Mayor = mayor, MayorSince = since, NextElection = NextElection, ServerNow = ServerNow,
        Top = top.Select(t => new PodiumRow { Name = t.Item1, Overflow = t.Item2, You = t.Item3 }).ToList(),
        YourRank = yourRank, YourPoints = yourPoints, YourOverflow = yourOverflow, YourPercent = yourPercent,
        LastKind = last, LastWinner = winner, LastAt = SeatedAt,
    };
}
