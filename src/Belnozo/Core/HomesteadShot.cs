/*
 * Renders audit screenshots of the homestead claim window and the owned-land page from a freshly
 * generated world. Run reads the mode, seed and output path, builds a terrain generator with its
 * rivers and the story's extra wild sources, then hands a ShotHost to Claim or Land. Both paths
 * first call Spot, which builds a WildScene around the door of the settlement nearest the world
 * origin. Spot then picks the nearest square whose verdict matches the wanted colour, and a place
 * for the player to stand. Claim drives the real HomesteadScreen through its survey, and claims
 * only in "settled" mode; Land claims directly and draws the PropertiesScreen. Each path draws
 * three frames before UiShot writes the image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>Audit shots for homesteading, through the windows a player stands in: the
/// claim window (a green square or a red one, enough to judge the plan square by eye)
/// and the owned-land page. The claim half runs the real window in its real session,
/// with a generous time budget for the survey, because discovery on a hard square is the
/// wait the player would sit through too.</summary>
internal static class HomesteadShot
{
    /// <summary>
    /// The size of every drawn frame and of the written image.
    /// </summary>
    private const int Width = 1920;
    private const int Height = 1080;

    /// <summary>
    /// Codes returned here are 0 once an image is written, 1 when no spot, survey or claim works
    /// out, and 2 after printing usage for an unknown mode; "edit", "edit-patch" and "roads" go to
    /// other shot classes before any world is generated.
    /// </summary>
    public static int Run(string[] args)
    {
        string what = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        if (what == "edit") return HomesteadEditShot.RunReal(args);
        if (what == "edit-patch") return HomesteadEditShot.Run(args);
        if (what == "roads") return HomesteadRoadsShot.Run(args);
        if (what != "claim" && what != "red" && what != "land" && what != "settled")
        {
            Console.WriteLine("Belnozo --homesteadshot claim|red|land|settled [seed] [file]");
            return 2;
        }
        // A missing or unparsable seed falls back to 4242, so a run given only "red" writes
        // homestead-red.png from seed 4242.
        int seed = args.Length > 2 && int.TryParse(args[2], out int seedArg) ? seedArg : 4242;
        string file = args.Length > 3 ? args[3] : "homestead-" + what + ".png";
        WorldRings.Reset();
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var generator = new TerrainGenerator(seed);
        // Rivers are prepared and waited on before the story and the scene are built, and the
        // timer reports that cost on its own.
        generator.PrepareRivers().Wait();
        Console.WriteLine($"Homestead shot: seed {seed}, rivers drawn in {timer.Elapsed.TotalSeconds:F1} s.");
        WildCensus.PrepareStory(generator, seed, WildCensus.StoryMode.NewWorld, null,
            out IReadOnlyList<IWildSource> extra, out string summary);
        Console.WriteLine("The story's country: " + summary + ".");
        HomesteadRules rules = HomesteadBook.Current;
        var host = new ShotHost(generator, rules);
        // "claim", "red" and "settled" all go through Claim; only "land" takes the owned-land
        // path.
        return what == "land"
            ? Land(host, generator, rules, extra, file)
            : Claim(host, generator, rules, extra, what, file);
    }

    private static int Claim(ShotHost host, TerrainGenerator generator, HomesteadRules rules,
        IReadOnlyList<IWildSource> extra, string what, string path)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        Vector2 feet;
        SquareKey target;
        string said;
        if (!Spot(generator, rules, extra, what == "red", out feet, out target, out said))
        {
            Console.WriteLine("No spot found.");
            return 1;
        }
        Console.WriteLine($"{said} ({timer.Elapsed.TotalSeconds:F1} s)");
        host.StandAt(feet.X, feet.Y);
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var choose = new HomesteadScreen(widgets);
        // Only the session's Claim callback sets this, so it stays false unless the screen submits
        // a claim, which this method asks for only in "settled" mode.
        bool founded = false;
        var session = new ClaimSession
        {
            Host = host,
            Extra = extra,
            Claim = (key, scene) =>
            {
                HomesteadOffice.ClaimResult r = HomesteadOffice.Claim(host, scene, key);
                founded = r.Ok;
                return r;
            },
            Settled = () => false,
            PlaceNear = (x, z) =>
            {
                (string, int)? n = HomesteadOffice.NearestTown(generator, x, z, 2);
                return n.HasValue ? n.Value.Item1 : "";
            },
        };
        choose.OpenClaim(session);
        // The survey budget is 60000; if the survey has not finished by then the run fails with 1
        // instead of drawing a half-surveyed window.
        choose.SurveyAndWaitForChecks(60000);
        if (!choose.SurveyedForChecks)
        {
            Console.WriteLine("The land was not surveyed in time.");
            return 1;
        }
        Console.WriteLine($"Surveyed in {timer.Elapsed.TotalSeconds:F1} s: {choose.PatchForChecks.Quads} quads of land " +
                          $"({choose.PatchForChecks.Samples} samples, strides {choose.PatchForChecks.FineStride}/{choose.PatchForChecks.CoarseStride}), " +
                          $"{choose.SceneForChecks.KeepOuts.Count} keep-outs.");
        // Moves the window's square onto the corner Spot chose, so the verdict drawn is that
        // square's own.
        choose.MoveSquareForChecks(target.MinX, target.MinZ);
        // With BW_HS_DEBUG set to 1, lists land cells whose three shade components sum below 0.45,
        // counts them per block, and prints the first eight in full.
        if (Environment.GetEnvironmentVariable("BW_HS_DEBUG") == "1")
        {
            var dark = choose.PatchForChecks.CellsForChecks().Where(c => c.Shade.X + c.Shade.Y + c.Shade.Z < 0.45f).ToList();
            Console.WriteLine($"DARK CELLS: {dark.Count}; covers: {string.Join(", ", dark.GroupBy(c => c.Block).Select(g => g.Key + "=" + g.Count()))}");
            foreach (var c in dark.Take(8)) Console.WriteLine($"  ({c.X}, {c.Z}) size {c.Size} cover {c.Block} shade {c.Shade}");
        }
        if (what == "settled")
        {
            // After pressing claim, the report below reads the screen's settling state rather than
            // the green or red verdict.
            choose.PressClaimForChecks();
            Console.WriteLine($"Claimed: {founded}.");
        }
        Frame(ui, widgets, choose);
        UiShot.Write(ui, Width, Height, path);
        Console.WriteLine($"Wrote {path}: the square at ({choose.SquareForChecks.MinX}, {choose.SquareForChecks.MinZ}) is " +
            $"{(choose.SettlingForChecks
                ? "NOW THE PLAYER'S OWN LAND (settling)"
                : choose.VerdictOkForChecks ? "GREEN" : "RED: " + string.Join("; ", choose.ReasonsForChecks.Take(3)))}; " +
            $"the land drew {choose.QuadsDrawnForChecks} quads of 131072 ({ui.QuadsQueued} queued in all).");
        return 0;
    }

    /// <summary>
    /// Each of the three frames starts a fresh UI pass with the pointer at (-1, -1), outside the
    /// 1920 by 1080 window, and updates the screen by 0.016 before drawing it; UiShot then writes
    /// what the final frame queued.
    /// </summary>
    private static void Frame(UiRenderer ui, Widgets widgets, HomesteadScreen screen)
    {
        for (int i = 0; i < 3; i++)
        {
            ui.Begin(Width, Height);
            widgets.BeginFrame(new Vector2(-1, -1));
            screen.Update(0.016f);
            screen.Draw(Width, Height);
        }
    }

    /// <summary>A square near the settlement door: the nearest foundable one for the
    /// green verdict, one refused for a nearby road for the red.</summary>
    private static bool Spot(TerrainGenerator generator, HomesteadRules rules, IReadOnlyList<IWildSource> extra,
        bool red, out Vector2 feet, out SquareKey square, out string said)
    {
        // The short form drops the scene that the checks judged by.
        return Spot(generator, rules, extra, red, out feet, out square, out said, out _);
    }

    /// <summary>The spot survey, also handing back the scene the checks judged by.</summary>
    private static bool Spot(TerrainGenerator generator, HomesteadRules rules, IReadOnlyList<IWildSource> extra,
        bool red, out Vector2 feet, out SquareKey square, out string said, out WildScene found)
    {
        // Every out value is set first, so each false return leaves them defined; found stays null
        // when no settlement or square is found.
        feet = default;
        square = default;
        said = "";
        found = null!;
        // The nearest settlement within reach, and the door's scene around it.
        SettlementSite? site = null;
        double bestDistance = double.MaxValue;
        // Scans the 7 by 7 settlement cells from -3 to 3 and keeps the site whose own position
        // lies nearest (0, 0); the strict comparison keeps the first one found on a tie.
        for (int cz = -3; cz <= 3; cz++)
        {
            for (int cx = -3; cx <= 3; cx++)
            {
                if (generator.Settlements.In(cx, cz) is SettlementSite s
                    && Math.Sqrt(s.X * (double)s.X + s.Z * (double)s.Z) is double d && d < bestDistance)
                {
                    bestDistance = d;
                    site = s;
                }
            }
        }
        if (site is not SettlementSite town) return false;
        (int, int) door = WildCensus.DoorOf(generator, town);
        // The scene bounds add ClaimWindow beyond the candidate radius on each side: with a door
        // at (100, -40) and a ClaimWindow of 64, x runs from -484 to 684.
        const int radius = 520;                  // a 1040-block window holds the square and its water
        var bounds = new RectI(door.Item1 - radius - rules.ClaimWindow, door.Item2 - radius - rules.ClaimWindow,
            door.Item1 + radius + rules.ClaimWindow, door.Item2 + radius + rules.ClaimWindow);
        WildScene scene = WildScene.Build(generator, bounds, extra, rules);
        found = scene;
        // The candidate grid around the door, nearest first: a green square for the
        // claim, or a red one with a road at a middling gap and a dry middle.
        var candidates = new List<(double Distance, SquareKey Key, WildVerdict Verdict)>();
        // Grid points run from -520 to 520 in steps of 16, 66 per axis; each is shifted back by
        // half the span and snapped down, so the square sits roughly centred on the point, and
        // neighbouring points can snap to the same key and be checked twice.
        for (int dz = -radius; dz <= radius; dz += 16)
        {
            for (int dx = -radius; dx <= radius; dx += 16)
            {
                var key = new SquareKey(
                    SquareGeometry.SnapDown(door.Item1 + dx - rules.Span / 2, rules.Snap),
                    SquareGeometry.SnapDown(door.Item2 + dz - rules.Span / 2, rules.Snap));
                // Keys whose square the scene cannot judge are skipped rather than checked.
                if (!scene.Covers(key)) continue;
                WildVerdict verdict = scene.Check(key);
                candidates.Add((Math.Sqrt(dx * (double)dx + dz * (double)dz), key, verdict));
            }
        }
        // Nearest to the door first; List.Sort is not stable, so candidates at equal distance may
        // come in any order.
        candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        foreach ((double distance, SquareKey key, WildVerdict verdict) in candidates)
        {
            // Green wants any Ok verdict; red wants the nearest offender to be a road whose gap
            // lies in 30 to 70 inclusive, with a dry middle, and a verdict without an Offender
            // never qualifies.
            bool wanted = !red ? verdict.Ok : verdict.Nearest is Offender at
                && at.Kind == OffenderKind.Road && at.Gap >= 30 && at.Gap <= 70 && verdict.MiddleDry;
            if (!wanted) continue;
            square = key;
            double centreX = key.MinX + rules.Span / 2.0;
            double centreZ = key.MinZ + rules.Span / 2.0;
            double dirX = door.Item1 - centreX;
            double dirZ = door.Item2 - centreZ;
            // The floor of 1 avoids dividing by zero when the square's centre sits on the door.
            double length = Math.Max(1, Math.Sqrt(dirX * dirX + dirZ * dirZ));
            // The feet move from the centre toward the door by 0.35 of the claim reach, but never
            // past the door: a centre 200 away with a reach of 100 puts the feet 35 blocks from
            // the centre.
            double step = Math.Min(rules.ClaimReach * 0.35, length);
            feet = new Vector2((float)(centreX + dirX / length * step), (float)(centreZ + dirZ / length * step));
            said = $"{town.Name}: door ({door.Item1}, {door.Item2}); the {(red ? "red" : "green")} square's corner is " +
                   $"({key.MinX}, {key.MinZ}), {distance:0} voxels from the door; feet at ({feet.X:0}, {feet.Y:0})";
            return true;
        }
        // No candidate of the wanted colour leaves the defaults set above.
        return false;
    }

    private static int Land(ShotHost host, TerrainGenerator generator, HomesteadRules rules,
        IReadOnlyList<IWildSource> extra, string path)
    {
        // The claim here skips the window and is judged against the same scene Spot built.
        if (!Spot(generator, rules, extra, false, out Vector2 feet, out SquareKey target, out string said, out WildScene scene))
        {
            Console.WriteLine("No spot found.");
            return 1;
        }
        Console.WriteLine(said);
        host.StandAt(feet.X, feet.Y);
        HomesteadOffice.ClaimResult claimed = HomesteadOffice.Claim(host, scene, target);
        if (!claimed.Ok)
        {
            Console.WriteLine("The claim was refused: " + claimed.Line);
            return 1;
        }
        // The record is fetched again from the keeper, given two extra lattice squares and a
        // higher revision, then written back before the page is built.
        HomesteadRecord record = host.Keeper.Get(claimed.Record!.Id)!;
        // Dress the land, so the page has squares to list.
        record.Squares.Add(new Lattice(1, 0));
        record.Squares.Add(new Lattice(1, 1));
        record.Revision++;
        host.Keeper.Upsert(record);
        // Two deeds and 150 stone give the page owed upkeep to show.
        host.Keeper.SetOwed(new HomesteadOwed { Deeds = 2, Stone = 150 });
        // Standing half a block across and a block and a half along from the desk, relative to the
        // founder corner, is what AtOwnDesk later judges the player by.
        host.StandAt(record.FounderX + record.Desk.X + 0.5f, record.FounderZ + record.Desk.Z + 1.5f);   // on the land
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var screen = new PropertiesScreen(widgets);
        (string, int)? dress = HomesteadOffice.NearestTown(generator,
            record.FounderX + rules.Span / 2, record.FounderZ + rules.Span / 2, 2);
        // The office bench stays open only while the page is drawn; the finally closes it even if
        // drawing throws.
        BenchSession.Open(BenchKind.Office, host.Player);
        try
        {
            // No saved homes are listed; only the land rows set below fill the page.
            screen.Open(new (SavedHome, string, string)[] { }, host.Player.Coins);
            string where = generator.NaturalBiome(record.FounderX + rules.Span / 2,
                record.FounderZ + rules.Span / 2).ToString();
            screen.SetLand(
                new SingleItemList<LandRow>(HomesteadOffice.RowOf(host.Keeper.Get(record.Id)!, rules, dress?.Item1 ?? "", where,
                    HomesteadOffice.AtOwnDesk(record, host.Feet))),
                host.Keeper.Owed,
                120, "", true);
            // An empty handler, so a give-up request raised by the page does nothing.
            screen.GiveUpSquareRequested += (_, _, _) => { };
            for (int f = 0; f < 3; f++)
            {
                ui.Begin(Width, Height);
                widgets.BeginFrame(new Vector2(-1, -1));
                screen.Draw(Width, Height);
                // Clicking tile (1, 1) on the second frame lets the third frame draw the page
                // after that click.
                if (f == 1) widgets.Click(screen.TileCentreForChecks(1, 1, Width));   // on the second square
            }
            UiShot.Write(ui, Width, Height, path);
        }
        finally
        {
            BenchSession.Close();
        }
        Console.WriteLine($"Wrote {path}: the OWNED LAND page with {record.Name} ({record.Squares.Count} squares, near {dress?.Item1 ?? "no town"}).");
        return 0;
    }

    /// <summary>The host a claim session needs, for one run: a player with deeds and
    /// obstacle scans that find nothing.</summary>
    internal sealed class ShotHost : IHomesteadHost
    {
        private Vector3 _feet;
        public ShotHost(TerrainGenerator generator, HomesteadRules rules, int deeds = 3)
        {
            Generator = generator;
            Rules = rules;
            Player = new Player();
            // The player carries a clone of a freshly minted deed with its count set to deeds, 3
            // unless given.
            ItemDefinition deed = LandDeeds.Mint().Clone();
            deed.Count = deeds;
            Player.Inventory.TryAdd(deed);
        }

        public bool Online => false;
        public long Account => 0;
        public string OwnerName => "";
        public Player Player { get; }
        public Vector3 Feet => _feet;
        public float ReachSlack => 0f;
        public TerrainGenerator Generator { get; }
        public HomesteadRules Rules { get; }
        public ClaimMode Mode => ClaimMode.Single;
        public HomesteadKeeper Keeper { get; } = new();
        /// <summary>
        /// A fixed clock value that callers may change.
        /// </summary>
        public long NowUtc { get; set; } = 1790000000;
        public ClaimFacts Facts { get; set; }
        public IReadOnlyList<Obstacle> ObstaclesIn(RectI rect) => Array.Empty<Obstacle>();
        public string AssetName(string assetId) => assetId;
        // Owed upkeep, delegated to the keeper.
        public HomesteadOwed Owed => Keeper.Owed;
        public bool SetOwed(HomesteadOwed owed) => Keeper.SetOwed(owed);
        public bool NoteHeld(int held) => Keeper.NoteHeld(held);
        public void StandAt(float x, float z)
            => _feet = new Vector3(x, Generator.NaturalHeight((int)MathF.Floor(x), (int)MathF.Floor(z)) + 1f, z);
    }
}
