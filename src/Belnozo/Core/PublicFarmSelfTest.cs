using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using System.Numerics;
using System.Text.Json;
using static Belnozo.Core.FarmSelfTest;

namespace Belnozo.Core;

// The public farm, against its dials.
//
// The plot is the rectangle drawn on the ground: its yard is tilled at the yard's own height, and never the
// floor, a road or a wall. A plot's cells joined edge to edge are one field, and every player sows only a
// share of a public one, read from the dials. Only the sower harvests what they planted; a crop that kept no
// sower is anyone's. A ripe crop on a public farm rots a real day after it ripened, and the hud's dial counts
// down to rotten. The hanging map's card teaches the rule by the dials' own numbers, and the field's beds are
// drawn on the earth, hilled on every other row, clods in the furrows.
public static class PublicFarmSelfTest
{
    /// <summary>
    /// The soil's surface height for every fixture farm. The player stands one block above it, and
    /// crops and beds are read at Top and Top + 1.
    /// </summary>
    private static int Top => 10;

    /// <summary>
    /// Each check contributes 1 on failure and 0 on pass, so the sum is the number of failed
    /// checks, and 0 means every check passed.
    /// </summary>
    public static int Run() =>
        Check("PF1 THE PLOT IS THE RECTANGLE DRAWN: a building's YARD round a plot is tilled at the yard's own height, its FLOOR, a road and a wall are not, and water is not - and in a real village a 20 x 12 plot drawn into a granary's yard with a street across it comes out tilled to its edge, the street's verge too", PF1Drawn)
      + Check("PF2 A FARM IS A FIELD: plots joined edge to edge are one farm and two rectangles apart are two; a column off the plot is none; a homestead's field is one; villages and places lay theirs PUBLIC, a homestead does not", PF2Fields)
      + Check("PF3 THE SHARE: six crops a player in one public farm - the seventh press is red, told YOU HAVE 6 OF 6 and keeps its seed; the farm next door, another player and a homestead's field take more", PF3Share)
      + Check("PF4 ONLY THE SOWER HARVESTS: someone else's ripe crop is told ANOTHER PLAYER PLANTED THIS and stays in the ground, its dial says it is not theirs; the sower takes it; a crop that kept no sower is anyone's", PF4Sower)
      + Check("PF5 A RIPE PUBLIC CROP ROTS A REAL DAY AFTER IT RIPENS: the wall clock, not the played one; a minute short it stands, at the day it is gone; a homestead's never rots; a save keeps sower, farm and moment, drops one whose day ran out while shut, and starts a day for a ripe one that kept none", PF5Rot)
      + Check("PF6 THE DIAL COUNTS DOWN TO ROTTEN once ripe: the ring empties over the day, green, then amber, then red, ROTS IN 23H 59M written under it, minutes and seconds in the last hour; a growing crop and a homestead's ripe one read as they did", PF6Dial)
      + Check("PF7 THE LESSON: the hanging map's card for a PUBLIC FARM, its words the dials' (6 crops, a day), fitting the card; spent by a seed sown on a public farm and not by one on a homestead; the game shows it on the nearest public soil in sight, single player only, and spends it on walking off", PF7Lesson)
      + Check("PF8 THE BED: a ridge two quarters wide and one high on every other row, the field's long way, clods in the furrows, all inside the block over the soil and the same every time; none on a column dug out, built on, or off the plot", PF8Bed)
      + Check("PF9 THE WIRING: the two dials are in the shipped farming file at the code's numbers, the scene draws the beds after the building detail from the plots the game hands it, and a new world forgets them", PF9Wiring);

    // ---------------- setups ----------------

    /// <summary>A keeper that knows nothing but the plots it is handed, and the floor it is standing in.
    /// No world, no clock, no save, no enemies - the field is smooth soil, and what the tests say grows here.
    /// </summary>
    private static (FarmKeeper Keeper, DirtFloor Floor, Player Player, ItemDatabase Items) Farm(
        params FarmPlotFeature[] plots)
    {
        var items = Library();
        var floor = new DirtFloor();
        // The keeper gets a null in place of a world, so it knows only the floor and the plots it
        // is handed.
        var keeper = new FarmKeeper(floor, null, items);
        keeper.UsePlots(plots, Vector3.Zero);
        // The player stands over the plot's corner cell, one block above the soil, so Looking can
        // aim at any cell from there.
        return (keeper, floor, new Player { Position = new Vector3(1.5f, Top + 1, 1.5f) }, items);
    }

    private static List<(int X, int Z)> Box(int x0, int z0, int x1, int z1)
    {
        var cells = new List<(int, int)>();
        // The bounds are inclusive on both ends, so Box(0, 0, 11, 11) is 12 x 12 = 144 cells,
        // listed row by row along X.
        for (var z = z0; z <= z1; z++) for (var x = x0; x <= x1; x++) cells.Add((x, z));
        return cells;
    }

    private static ItemDefinition Hold(Player player, ItemDatabase items, CropKind kind, int count)
    {
        var seed = Stack(items, Belnozo.Items.Farm.Spec(kind).SeedId, count);
        // The seed goes into both the inventory and hotbar slot 0, and that slot is selected, so a
        // press uses it. The returned stack lets a test see whether a refused press kept its seed.
        player.Inventory.TryAdd(seed);
        player.Hotbar.Store(0, seed);
        player.Hotbar.Select(0);
        return seed;
    }

    private static bool Press(FarmKeeper keeper, Player player, int x, int z)
    {
        var (eye, look) = Looking(x, z);
        return keeper.Interact(player, eye, look);
    }

    private static string PromptAt(FarmKeeper keeper, Player player, int x, int z)
    {
        var (eye, look) = Looking(x, z);
        return keeper.Prompt(player, eye, look);
    }

    private static Placing? AimAt(FarmKeeper keeper, Player player, int x, int z)
    {
        var (eye, look) = Looking(x, z);
        var aim = keeper.Aim(player, eye, look);
        return aim?.Result;
    }

    /// <summary>Swap the live dials for a test's, and put the real ones back.</summary>
    private static T WithDials<T>(FarmingConfig dials, Func<T> run)
    {
        // The finally puts the earlier dials back even when the test throws or calls Say.
        // Otherwise one test's share or rot hours would carry into every later check.
        var before = FarmingTuning.Swap(dials);
        try { return run(); }
        finally { FarmingTuning.Swap(before); }
    }

    private static List<string> Told(FarmKeeper keeper)
    {
        var heard = new List<string>();
        // The handler stays attached for the keeper's whole life, so the list keeps every
        // announcement. Tests read only its last entry.
        keeper.Announce += heard.Add;
        return heard;
    }

    // ---------------- tests ----------------

    private static bool PF1Drawn()
    {
        static ColumnShape Yard(int height) => new()
        {
            Height = height, Surface = BlockType.GrassPlains, Filler = BlockType.Stone,
            Claimed = true, TreesBanned = true,
        };

        // A building's floor, a yard six deep round it, and a road's and a wall's cell kept out of the yard.
        var footprint = new RectI(10, 10, 19, 17);
        // A road cell and a wall cell are carved out of the yard: (12, 21) is tested as the street
        // and (14, 21) as the wall.
        var yards = new PlotYards(
            [footprint],
            [footprint.Expanded(6)],
            new HashSet<(int, int)> { (12, 21), (14, 21) });
        var plot = new FarmPlotFeature(Box(4, 18, 30, 26), yards) { Public = true };

        // A column under the plot, standing in the yard, is tilled at the yard's height and grows soil.
        var yardColumn = Yard(14);
        if (!plot.ShapeColumn(11, 20, ref yardColumn)
            || yardColumn.Surface != BlockType.Dirt || yardColumn.Filler != BlockType.Dirt
            || yardColumn.Height != 14)
            return Say($"    a yard column under the plot was not tilled at the yard's height: {yardColumn.Surface} at {yardColumn.Height}");

        // A column under the plot, on the granary's floor, is the floor's - the way it always was.
        var floorColumn = Yard(14);
        if (new FarmPlotFeature(Box(10, 16, 20, 20), yards).ShapeColumn(12, 17, ref floorColumn)
            || floorColumn.Surface != BlockType.GrassPlains)
            return Say("    a plot tilled a building's floor");

        // A column under the plot, on the street, is the street's.
        var roadColumn = Yard(14);
        if (plot.ShapeColumn(12, 21, ref roadColumn) || roadColumn.Surface != BlockType.GrassPlains)
            return Say("    a plot tilled a road cell in a yard");

        // Unclaimed ground on the street is not tilled and not claimed.
        var openColumn = new ColumnShape { Height = 14, Surface = BlockType.GrassPlains, Filler = BlockType.Dirt };
        if (plot.ShapeColumn(12, 21, ref openColumn) || openColumn.Claimed)
            return Say("    a plot tilled a street's cell nothing had claimed yet");

        // A column under the plot, and under a wall of the yard, is the wall's.
        var wallColumn = Yard(14);
        if (plot.ShapeColumn(14, 21, ref wallColumn))
            return Say("    a plot tilled a wall cell in a yard");

        // A column under the plot, claimed in no yard, is left untouched.
        var openColumn2 = Yard(14);
        if (plot.ShapeColumn(28, 25, ref openColumn2) || openColumn2.Surface != BlockType.GrassPlains)
            return Say("    a plot tilled a column another feature claimed outside every yard");

        // A river stays a river.
        var river = new ColumnShape { Height = 8, Surface = BlockType.Sand, River = true, Claimed = true };
        if (plot.ShapeColumn(11, 20, ref river))
            return Say("    a plot tilled a river in a yard");

        // A plot without yards tills what it always tilled, and no claimed column.
        var old = Yard(14);
        if (new FarmPlotFeature(Box(4, 18, 30, 26)).ShapeColumn(11, 20, ref old))
            return Say("    a plot made without yards tilled a claimed column (the old rule is gone for every plot)");

        // And in a real village: drawn into a granary's yard, with a street across it, the plot's cells are
        // tilled to its edge - the yard and the street's verge, not the street or the granary's floor.
        var layout = new SettlementLayout
        {
            Id = "public-farm-check", Name = "Public farm check", Kind = "village", Chance = 10,
            Buildings = [ new() { Structure = "town_hall", X = 0, Z = -60 }, new() { Structure = "farm_granary", X = 40, Z = 30 } ],
        };
        foreach (var (x, z) in Box(26, 37, 45, 48)) layout.Plots.Add(new() { X = x, Z = z });
        // A street crosses the plot at z = 44 and runs from x = 20 to 49, wider than the plot's x
        // range of 26 to 45, so every plot column in that row is street.
        foreach (var x in Enumerable.Range(20, 30)) layout.Roads.Add(new() { X = x, Z = 44 });

        // The village's own body: freshly stood, the way the first visit finds every one, with the layout
        // above stamped in.
        var stood = VillageEditHarness.Stand(4242, null, 0, layout);
        if (stood is null) return Say("    FLOOR: no village to stand the layout in");
        var generator = stood.Generator;
        var site = stood.Site;

        var found = new List<WorldFeature>();
        generator.Features.Collect(new RectI(site.X - 120, site.Z - 120, site.X + 120, site.Z + 120), found);
        var granary = found.OfType<StructureFeature>().FirstOrDefault(f => f.Name == "farm_granary");
        var dug = found.OfType<FarmPlotFeature>().FirstOrDefault(field => field.Contains(site.X + 30, site.Z + 40));
        // The plot is found by the cell at (30, 40) relative to the site, which is a cell of the
        // drawn Box(26, 37, 45, 48).
        if (granary is null || dug is null) return Say($"    the village stood no granary ({granary is not null}) or no plot ({dug is not null})");
        if (!dug.Public) return Say("    a village's plot is not public");

        // Read each column's ground off a chunk the generator makes there, each chunk made once.
        var chunks = new Dictionary<ChunkPos, Chunk>();
        BlockType Ground(int wx, int wz)
        {
            var top = generator.GetHeight(wx, wz);
            // Chunks are 32 blocks on every axis, so the surface height also picks the vertical
            // chunk. FloorDiv keeps negative coordinates in the right chunk.
            var place = new ChunkPos(VoxelWorld.FloorDiv(wx, 32), VoxelWorld.FloorDiv(top, 32), VoxelWorld.FloorDiv(wz, 32));
            // The cache means each chunk is generated once, even though many plot columns share
            // one.
            if (!chunks.TryGetValue(place, out var cell))
            { cell = new Chunk(place); generator.Generate(cell); chunks[place] = cell; }
            return cell.Get(wx - place.X * 32, top - place.Y * 32, wz - place.Z * 32);
        }

        var granaryYard = granary.Footprint.Expanded(granary.Apron);

        var inYard = 0; var tilled = 0; var verge = 0;
        foreach (var (x, z) in Box(26, 37, 45, 48))
        {
            var (wx, wz) = (site.X + x, site.Z + z);
            var onFloor = granary.Footprint.Contains(wx, wz);
            // Only row 44 is street. Rows 43 and 45 are its verge and must be tilled.
            var street = z == 44;
            var ground = Ground(wx, wz);
            var column = generator.ShapedColumn(wx, wz);

            // A street and the granary's floor are none of the yard's, whatever is there.
            if (onFloor || street)
            {
                if (column.Filler == BlockType.Dirt) return Say($"    ({x}, {z}) was tilled though it is {(street ? "a street" : "the granary's floor")}");
                continue;
            }

            if (ground != BlockType.Dirt || column.Filler != BlockType.Dirt)
            {
                // This lookup runs only when the check fails, to print the column's shape and the
                // features over it for diagnosis.
                var over = generator.ShapedColumn(wx, wz);
                var under = found.Where(f => f.Bounds.Contains(wx, wz)).Select(f => f.Name);
                return Say($"    the plot cell ({x}, {z}) is {ground}, not tilled{(granaryYard.Contains(wx, wz) ? " (in the granary's yard)" : "")}: height {over.Height}, water {over.WaterLevel}, river {over.River}, lake {over.Lake}, chasm {over.Chasm}, claimed {over.Claimed}; features over it: {string.Join(", ", under)}");
            }
            tilled++;
            if (granaryYard.Contains(wx, wz)) inYard++;
            if (z == 43 || z == 45) // the street's verge, on either side of it
            {
                verge++;
            }
        }
        // A count below 78 means the fixture missed the yard. It is reported as FLOOR because the
        // test setup failed, not the tilling rule.
        if (inYard < 78) return Say($"    FLOOR: only {inYard} tilled cells lie in the granary's yard - the fixture does not reach it");
        // The plot is 20 columns wide, so two verge rows give 40 cells. Anything less means some
        // verge cell was left untilled.
        if (verge < 40) return Say($"    only {verge} of the street's verge cells were tilled");
        Console.WriteLine($"    {tilled} plot cells tilled, {inYard} of them in the granary's yard and {verge} on the street's verge (the yard and the verge used to keep them)");
        return true;
    }

    private static bool PF2Fields()
    {
        // Two cells edge to edge are one field; two rectangles apart are two.
        var a = new FarmPlotFeature(Box(0, 0, 3, 3).Concat(Box(4, 2, 6, 2)).Concat(Box(20, 0, 22, 2)).ToArray()) { Public = true };
        var left = a.FieldOf(0, 0);
        var right = a.FieldOf(6, 2);
        var leftover = a.FieldOf(21, 1);
        if (left < 0 || left != right) return Say($"    cells joined edge to edge are fields {left} and {right}");
        if (leftover < 0 || leftover == left) return Say($"    two rectangles apart are fields {left} and {leftover}");
        // -1 is the answer for a cell outside the plot.
        if (a.FieldOf(10, 10) != -1) return Say("    a column off the plot has a field");

        // Diagonal cells share only a corner, and two that share a corner are not one field.
        var diagonal = new FarmPlotFeature([(0, 0), (1, 1)]);
        if (diagonal.FieldOf(0, 0) == diagonal.FieldOf(1, 1)) return Say("    two cells touching only at a corner are one field");

        // A homestead's field is laid of runs; it is one field, and it is not public.
        var homestead = new FarmPlotFeature(RunSet.FromRuns([new CellRun(0, 0, 5), new CellRun(9, 0, 5)], 0, 0));
        if (homestead.Public) return Say("    a field made of runs (a homestead's) is public");
        if (homestead.FieldOf(2, 0) != 0 || homestead.FieldOf(2, 9) != 0) return Say("    a homestead's field is not one field");

        // Nothing lays a plot public but a village and a place.
        if (new FarmPlotFeature(Box(0, 0, 1, 1)).Public)
            return Say("    a plot made without saying is public");

        // These checks look for an exact source line, so any rewording of that line in the source
        // fails them even if the behavior is the same.
        var village = Source("World", "Features", "SettlementSource.cs");
        // The village lays its plots public, across the yards of its buildings.
        if (!village.Contains("into.Add(new FarmPlotFeature([.. layout.Plots.Select(c => (site.X + c.X, site.Z + c.Z))], yards) { Public = true });"))
            return Say("    a village does not lay its plots public, across the yards");

        var places = Source("World", "Features", "PoiFeature.cs");
        // A place lays its plots public, across the yards the way a village's do.
        if (!places.Contains("into.Add(new FarmPlotFeature([.. blueprint.Plots.Select(c => (x + c.X, z + c.Z))], yards) { Public = true });"))
            return Say("    a place does not lay its plots public, across the yards");

        var planner = Source("World", "Homesteads", "HomesteadPlanner.Plots.cs");
        // A homestead's field is laid plainly.
        return planner.Contains("var field = new FarmPlotFeature(tilled);") || Say("    a homestead's field is laid some other way");
    }

    /// <summary>
    /// CropGapBlocks = 1 lets crops sit on every other cell. That is why the presses below step by
    /// 2.
    /// </summary>
    private static bool PF3Share() => WithDials(new FarmingConfig { CropGapBlocks = 1 }, () =>
    {
        // Two public farms a column apart - held at the Gamemaker's six.
        var (keeper, _, player, items) = Farm(new FarmPlotFeature([.. Box(0, 0, 11, 11), .. Box(13, 0, 24, 11)]) { Public = true });
        var told = Told(keeper);
        var seed = Hold(player, items, CropKind.Spinach, 40);

        if (FarmKeeper.PublicShare != 6) return Say($"    the share is {FarmKeeper.PublicShare}, not the Gamemaker's 6");

        // Six crops fill the player's share; the seventh press is refused, answered red, with the share's
        // words, and keeps its seed.
        for (var n = 0; n < 6; n++)
            if (!Press(keeper, player, 2 * (n % 3), 2 * (n / 3)) || keeper.Count != n + 1)
                return Say($"    the {n + 1}th crop did not go in ({keeper.Count} in the ground)");

        var heldAt = seed.Count;
        var promptAtFull = PromptAt(keeper, player, 8, 8);
        var aimAtFull = AimAt(keeper, player, 8, 8);
        // The refused press still returns true, since it is answered with a message. Only the
        // count and the seed show it was refused.
        var pressAtFull = Press(keeper, player, 8, 8);
        if (aimAtFull.GetValueOrDefault() != Placing.ShareFull) return Say($"    the seventh's silhouette is {aimAtFull}, not red for the share");
        if (promptAtFull != "YOU HAVE 6 OF 6 CROPS ON THIS FARM") return Say($"    the seventh's prompt is '{promptAtFull}'");
        if (!pressAtFull || keeper.Count != FarmKeeper.PublicShare || seed.Count != heldAt)
            return Say($"    the seventh press: answered {pressAtFull}, {keeper.Count} in the ground, seed {heldAt} -> {seed.Count}");
        if (told.LastOrDefault() != FarmKeeper.ShareFullWords) return Say($"    the seventh press was told '{told.LastOrDefault()}'");
        // SownOnFarm reads through any cell of the farm, here (5, 5), so the count belongs to the
        // farm and not to one spot.
        if (keeper.SownOnFarm(5, 5) != FarmKeeper.PublicShare) return Say($"    the farm counts {keeper.SownOnFarm(5, 5)} of the player's");

        // The share is the player's count on THIS farm: a farm next door has room, and so does another
        // player on the farm the first has filled.
        if (AimAt(keeper, player, 16, 2) != Placing.Fits || !Press(keeper, player, 16, 2) || keeper.Count != 7)
            return Say("    the farm next door would not take a seed");
        // Changing Sower acts as switching to another player with the same inventory. The share is
        // counted per farm and per sower.
        keeper.Sower = "another";
        if (AimAt(keeper, player, 8, 8) != Placing.Fits || !Press(keeper, player, 8, 8) || keeper.Count != 8)
            return Say("    another player could not sow in the farm the first has filled");
        keeper.Sower = "you";

        // A plot that is not a farm holds no share, however full its soil is.
        var (homestead, _, homesteader, h_items) = Farm(new FarmPlotFeature(Box(0, 0, 11, 11)));
        Hold(homesteader, h_items, CropKind.Spinach, 40);
        // Nine crops go in, beyond the share of six. This is allowed only because the plot is not
        // public.
        for (var n = 0; n < 9; n++)
            if (!Press(homestead, homesteader, 2 * (n % 3), 2 * (n / 3)))
                return Say($"    a homestead's field refused its {n + 1}th crop");

        // And the dial is the settlement's, not the constant behind it: a smaller one binds sooner, with the
        // dial set at 2.
        return WithDials(new FarmingConfig { CropGapBlocks = 1, PublicFarmCrops = 2 }, () =>
        {
            var (farm, _, sower, seeds) = Farm(new FarmPlotFeature(Box(0, 0, 11, 11)) { Public = true });
            Hold(sower, seeds, CropKind.Corn, 10);
            Press(farm, sower, 0, 0);
            Press(farm, sower, 4, 0);
            // && binds tighter than ||, so Say runs only when either condition fails.
            return AimAt(farm, sower, 8, 0) == Placing.ShareFull
                && PromptAt(farm, sower, 8, 0) == "YOU HAVE 2 OF 2 CROPS ON THIS FARM"
                || Say("    the share dial at 2 is not obeyed");
        });
    });

    private static bool PF4Sower()
    {
        var (keeper, _, player, items) = Farm(new FarmPlotFeature(Box(0, 0, 7, 7)) { Public = true });
        var told = Told(keeper);
        Hold(player, items, CropKind.Spinach, 5);
        keeper.Sower = "rowan";

        if (!Press(keeper, player, 2, 2)) return Say("    the crop was not sown");

        // It ripens for the player who sowed it - and for nobody else.
        keeper.Update(Belnozo.Items.Farm.Spec(CropKind.Spinach).GrowSeconds + 1, Vector3.Zero);
        keeper.Sower = "ash";
        var crop = keeper.At(2, Top, 2);
        if (crop is not { Ripe: true, Theirs: false }) return Say("    the dial does not say the ripe crop is someone else's");
        if (PromptAt(keeper, player, 2, 2) != "ANOTHER PLAYER PLANTED THIS") return Say($"    the prompt on someone else's crop is '{PromptAt(keeper, player, 2, 2)}'");

        var held = player.Inventory.Items.Where(i => i.Id == "crop_spinach").Sum(i => i.Count);
        // The refused press returns true, leaves the one crop in the ground, and gives the
        // inventory nothing.
        if (!Press(keeper, player, 2, 2) || keeper.Count != 1 || told.LastOrDefault() != "ANOTHER PLAYER PLANTED THIS")
            return Say($"    someone else's press: {keeper.Count} left, told '{told.LastOrDefault()}'");
        if (player.Inventory.Items.Where(i => i.Id == "crop_spinach").Sum(i => i.Count) != held)
            return Say("    someone else's press took the harvest");

        // The sower's own press takes it, and the field is theirs again.
        keeper.Sower = "rowan";
        crop = keeper.At(2, Top, 2);
        if (crop is not { Theirs: true } || !Press(keeper, player, 2, 2) || keeper.Count != 0)
            return Say("    the sower could not harvest their own crop");

        // A crop that kept no sower - the homestead's save, or a save from before the share - is anyone's.
        keeper.RestoreFrom([new SavedCrop { X = 4, Y = Top, Z = 4, Kind = nameof(CropKind.Spinach), Remaining = 0, Total = 60 }]);
        keeper.Sower = "anyone";
        return Press(keeper, player, 4, 4) && keeper.Count == 0 || Say("    a crop that kept no sower could not be harvested");
    }

    private static bool PF5Rot()
    {
        // The rot runs on the injected wall clock, so the test moves now forward by hand instead
        // of waiting.
        var now = new DateTime(2026, 11, 1, 12, 0, 0, DateTimeKind.Utc);
        var public_ = new FarmPlotFeature(Box(0, 0, 7, 7)) { Public = true };
        var homestead = new FarmPlotFeature(Box(20, 0, 27, 7));
        var (keeper, _, player, items) = Farm(public_, homestead);
        keeper.Clock = () => now;

        Hold(player, items, CropKind.Spinach, 5);
        var grow = Belnozo.Items.Farm.Spec(CropKind.Spinach).GrowSeconds;
        if (!keeper.Plant(player, CropKind.Spinach, 2, Top, 2) || !keeper.Plant(player, CropKind.Spinach, 22, Top, 2))
            return Say("    the crops were not sown");

        // Growing, the count is down to ripe, not rotten.
        keeper.Update(grow * 0.5f, Vector3.Zero);
        if (keeper.At(2, Top, 2) is not { Ripe: false, RotsIn: null })
            return Say("    a growing crop counts down to rotten");

        // Ripe, the public one rots a real day after it ripens.
        keeper.Update(grow, Vector3.Zero);
        var ripe = keeper.At(2, Top, 2);
        if (ripe is not { Ripe: true, Rotting: true } || MathF.Abs(ripe.Value.RotsIn!.Value - 86400) > 1)
            return Say($"    the ripe public crop rots in {ripe?.RotsIn} s, not a day");

        // The homestead's ripe one counts down to nothing.
        if (keeper.At(22, Top, 2) is not { Ripe: true, RotsIn: null })
            return Say("    a homestead's ripe crop counts down to rotten");

        // A played day is not the rot's clock - the wall clock is.
        keeper.Update(90000, Vector3.Zero);
        if (keeper.At(2, Top, 2) is null) return Say("    a played day rotted the crop (the wall clock is the rot's)");

        now = now.AddHours(24).AddMinutes(-1);
        keeper.Update(1, Vector3.Zero);
        // 23 hours 59 minutes of wall time leaves 60 seconds. The 1.5 s slack covers the played
        // seconds passed to Update.
        if (keeper.At(2, Top, 2) is not { } minute || MathF.Abs(minute.RotsIn!.Value - 60) > 1.5f) return Say($"    a minute short of the day the crop reads {keeper.At(2, Top, 2)?.RotsIn}");

        now = now.AddMinutes(1);
        keeper.Update(1, Vector3.Zero);
        if (keeper.At(2, Top, 2) is not null) return Say("    at the day the crop still stands");

        // The homestead's never rots.
        if (keeper.At(22, Top, 2) is null) return Say("    a homestead's crop rotted");

        // The rotted crop's spot takes a seed again, and the save keeps the sower, the farm and the moment.
        if (!keeper.Plant(player, CropKind.Spinach, 2, Top, 2)) return Say("    the rotted crop's spot does not take a seed");
        keeper.Sower = "rowan";
        keeper.Plant(player, CropKind.Corn, 5, Top, 5);
        keeper.Update(Belnozo.Items.Farm.Spec(CropKind.Corn).GrowSeconds + 1, Vector3.Zero);
        var saved = new List<SavedCrop>();
        keeper.CaptureTo(saved);
        var cell = saved.FirstOrDefault(c => c.X == 5 && c.Z == 5);
        // RipeAt must equal now exactly, because the corn ripened on this Update with the clock
        // already moved ahead.
        if (cell is null || cell.Owner != "rowan" || !cell.Public || cell.RipeAt != now)
            return Say($"    the save holds sower '{cell?.Owner}', public {cell?.Public}, ripe at {cell?.RipeAt}");

        // Back an hour short of its day, the corn still stands and counts down that hour.
        var again = JsonSerializer.Deserialize<List<SavedCrop>>(JsonSerializer.Serialize(saved))!;
        var (returned, _, _, _) = Farm(public_, homestead);
        returned.Clock = () => now.AddHours(23);
        returned.RestoreFrom(again);
        // The corn ripened at now, so 23 hours later 3600 seconds remain.
        if (returned.At(5, Top, 5) is not { Rotting: true } soon || MathF.Abs(soon.RotsIn!.Value - 3600) > 1)
            return Say($"    restored an hour short of its day, the corn reads {returned.At(5, Top, 5)?.RotsIn}");

        // Shut away longer than the day, it comes back rotten - but a crop that kept no moment does not
        // rot on the first update back: it starts its day there.
        var (late, _, _, _) = Farm(public_, homestead);
        late.Clock = () => now.AddHours(25);
        late.RestoreFrom(again);
        if (late.At(5, Top, 5) is not null) return Say("    a crop whose day ran out while the game was shut came back");
        if (late.At(22, Top, 2) is null) return Say("    a homestead's crop did not come back");

        var (conservative, _, _, _) = Farm(public_);
        conservative.Clock = () => now;
        // Public is set but RipeAt is missing, so the restore has to start a full day from the
        // clock instead of rotting the crop at once.
        conservative.RestoreFrom([new SavedCrop { X = 1, Y = Top, Z = 1, Kind = nameof(CropKind.Corn), Remaining = 0, Total = 60, Public = true }]);
        if (conservative.At(1, Top, 1) is not { Rotting: true } fresh || MathF.Abs(fresh.RotsIn!.Value - 86400) >= 1)
            return Say("    a ripe crop that kept no moment did not start a day");
        return true;
    }

    private static bool PF6Dial()
    {
        // The words: a day to go is ROTS IN 23H 59M, an hour is ROTS IN 1H 00M, and the last hour is minutes
        // and seconds.
        if (Hud.RotWords(86399) != "ROTS IN 23H 59M") return Say($"    a day less a second reads '{Hud.RotWords(86399)}'");
        if (Hud.RotWords(3600) != "ROTS IN 1H 00M") return Say($"    an hour reads '{Hud.RotWords(3600)}'");
        // Either output is accepted, because 3599.2 s may be rounded up to a full hour.
        if (Hud.RotWords(3599.2f) != "ROTS IN 60M 00S" && Hud.RotWords(3599.2f) != "ROTS IN 1H 00M") return Say($"    the last hour reads '{Hud.RotWords(3599.2f)}'");
        if (Hud.RotWords(90) != "ROTS IN 1M 30S") return Say($"    ninety seconds read '{Hud.RotWords(90)}'");

        // The colours: green, then amber, then red.
        if (Hud.RotTint(0.9f) != Widgets.GoodText || Hud.RotTint(0.4f) != Widgets.WarnText || Hud.RotTint(0.1f) != Widgets.DangerText)
            return Say("    the dial does not go green, amber, red");

        // Half a day left of a day reads half fresh.
        var rotting = new CropReading(CropKind.Corn, 0, 60, 43200, 86400, true);
        if (!rotting.Rotting || MathF.Abs(rotting.Fresh - 0.5f) > 0.001f) return Say($"    half a day left reads fresh {rotting.Fresh}");

        // Drawn on a screen and read back.
        var ui = new UiRenderer();
        var hud = new Hud(ui);
        List<string> Drawn(CropReading reading)
        {
            ui.Begin(1920, 1080);
            hud.CropUnderCrosshair = reading;
            hud.DrawCropDial(1920, 1080);
            return PhysicsSelfTest.ReadBack(ui).Select(w => w.Text).ToList();
        }

        // 5000 s is 1 h 23 m 20 s, which is drawn as ROTS IN 1H 23M.
        var drawn = Drawn(new CropReading(CropKind.Corn, 0, 60, 5000, 86400, true));
        if (!drawn.Contains("ROTS IN 1H 23M") || !drawn.Contains("RIPE")) return Say($"    the rotting dial drew: {string.Join(" | ", drawn)}");

        // A growing crop with 90 of 600 s remaining and no rot time shows a 1:30 timer and no rot
        // line.
        var growing = Drawn(new CropReading(CropKind.Corn, 90, 600, null, 0, true));
        if (growing.Any(t => t.StartsWith("ROTS")) || !growing.Contains("1:30")) return Say($"    the growing dial drew: {string.Join(" | ", growing)}");

        var kept = Drawn(new CropReading(CropKind.Corn, 0, 60, null, 0, true));
        return !kept.Any(t => t.StartsWith("ROTS")) && kept.Contains("RIPE") || Say($"    a homestead's ripe dial drew: {string.Join(" | ", kept)}");
    }

    private static bool PF7Lesson()
    {
        var card = Tutorials.Farm;
        if (card.Id != "public_farm" || card.Title != "PUBLIC FARM" || card.Key != "PRESS E")
            return Say($"    the lesson is '{card.Id}' '{card.Title}' '{card.Key}'");
        if (!card.Body.Contains("6 CROPS") || !card.Body.Contains("A DAY") || !card.Body.Contains("ONLY YOU CAN HARVEST") || !card.Body.Contains("HOMESTEAD"))
            return Say($"    the lesson says: {card.Body}");

        // Its words are the font's letters - the card draws every one.
        if (card.Body.Any(char.IsLower)) return Say("    the lesson has lowercase letters the font cannot draw");
        // The farm's lesson must not be reachable through a prop's lookup or the prop list,
        // because it is shown on soil instead.
        if (Tutorials.For("") is not null || Tutorials.All.Any(t => t.Id == "public_farm")) return Say("    the farm's lesson hangs on a prop");

        // Its words are the dials', not the constants: change a dial, the card says it.
        var four = WithDials(new FarmingConfig { PublicFarmCrops = 4, PublicCropRotHours = 12 }, () => Tutorials.Farm.Body);
        if (!four.Contains("4 CROPS") || !four.Contains("12 HOURS")) return Say($"    the lesson does not follow the dials: {four}");

        // It fits the hanging map's card, within its guarantee.
        var ui = new UiRenderer();
        var hud = new Hud(ui);
        ui.Begin(1920, 1080);
        hud.DrawTutorialCard(1920, 1080, 960, 500, 600, card);
        var words = PhysicsSelfTest.ReadBack(ui);
        if (!words.Any(w => w.Text == "PUBLIC FARM") || !words.Any(w => w.Text == "PRESS E"))
            return Say("    the card does not draw the title and the key");
        // Every drawn word must fit inside the 1920-wide screen, measured with the font at its own
        // scale.
        if (words.Any(w => w.X < 0 || w.X + BitmapFont.Measure(w.Text, w.Scale) > 1920))
            return Say("    the card runs off the screen");

        // It is spent by a seed sown on a public farm, and not by one sown on a homestead.
        var lessons = new TutorialKeeper();
        var (keeper, _, player, items) = Farm(
            new FarmPlotFeature(Box(0, 0, 7, 7)) { Public = true },
            new FarmPlotFeature(Box(20, 0, 27, 7)));
        // The shared flag is true only for a sowing on a public plot, so a homestead seed leaves
        // the lesson untouched.
        keeper.Sown += shared => { if (shared) lessons.Finish("public_farm"); };
        Hold(player, items, CropKind.Spinach, 5);
        keeper.Plant(player, CropKind.Spinach, 22, Top, 2);
        if (lessons.Done("public_farm")) return Say("    a seed on a homestead spent the public farm's lesson");
        keeper.Plant(player, CropKind.Spinach, 2, Top, 2);
        if (!lessons.Done("public_farm")) return Say("    a seed on a public farm did not spend the lesson");

        // The game shows it on the nearest public soil in sight, and spends it on walking off.
        var game = Source("Core", "Game.cs");
        var pair = Source("Core", "GameFarmLesson.cs");
        if (!game.Contains("_farm.Sown += shared => { if (shared) _tutorials.Finish(Tutorials.FarmId); };"))
            return Say("    the game does not spend the lesson on a public sowing");
        if (!game.Contains("if (FarmLessonNow() is { } farm) (live ??= []).Add(farm);"))
            return Say("    the lesson is not among the ones the HUD draws");
        if (!game.Contains("_farmLessonShown = false;"))
            return Say("    a loaded world keeps the last one's shown lesson");
        if (!pair.Contains("if (_farm is null || Online || _tutorials.Done(Tutorials.FarmId)) return null;"))
            return Say("    the lesson is not single player, or not spent once done");
        if (!pair.Contains("if (_farmLessonShown) _tutorials.Finish(Tutorials.FarmId);"))
            return Say("    walking off after the lesson does not spend it");
        if (!pair.Contains("if (!plot.Public) continue;"))
            return Say("    the lesson points at a homestead's field");
        return pair.Contains("Entities.EntityManager.Sighted(eye, mark,") || Say("    the lesson is shown through walls");
    }

    private static bool PF8Bed()
    {
        var plot = new FarmPlotFeature(Box(0, 0, 11, 5)) { Public = true };
        if (!plot.RowsAlongX || FarmBed.EdgeOf(plot) != 0) return Say("    a wide field's rows do not run along X from its first row");
        if (new FarmPlotFeature(Box(0, 0, 3, 9)).RowsAlongX) return Say("    a deep field's rows run along X");

        // Every column the plot holds lies inside the block over its soil, hilled on every even row and bare
        // on every odd one, the same every time.
        var plowing = new List<(int X, int Y, int Z)>();
        // Beds are drawn in quarter cells, four to a block on each axis, so a block's cells run
        // from x*4 to x*4+3.
        const int Q = 4;
        foreach (var z in Enumerable.Range(0, 6)) foreach (var x in Enumerable.Range(0, 12))
        {
            plowing.Clear();
            FarmBed.Column(x, z, Top, true, 0, plowing);
            foreach (var (cx, cy, cz) in plowing)
                if (BuildingDetail.FloorDiv(cx, Q) != x || BuildingDetail.FloorDiv(cz, Q) != z || BuildingDetail.FloorDiv(cy, Q) != Top + 1)
                    return Say($"    a cell of column ({x}, {z}) lies outside the block over its soil: {cx}, {cy}, {cz}");

            // The ridge in the bottom layer: the column's second and third quarters across, every quarter of
            // it along.
            var topLayer = plowing.Where(c => c.Y == (Top + 1) * Q).ToHashSet();
            var ridged = Enumerable.Range(0, Q).All(along =>
                topLayer.Contains((x * Q + along, (Top + 1) * Q, z * Q + 1))
                && topLayer.Contains((x * Q + along, (Top + 1) * Q, z * Q + 2)));
            if (z % 2 == 0 && !ridged)
                return Say($"    the hilled row {z} has no unbroken ridge at ({x}, {z})");
            if (z % 2 == 1 && ridged)
                return Say($"    the furrow row {z} has a ridge at ({x}, {z})");
            // The cap is two quarters above the soil, one layer of ridge plus one of clods.
            if (plowing.Any(c => c.Y > (Top + 1) * Q + 1)) return Say("    the bed stands more than two quarters high");

            var again = new List<(int X, int Y, int Z)>();
            FarmBed.Column(x, z, Top, true, 0, again);
            if (!again.SequenceEqual(plowing)) return Say("    the same column gave different cells");
        }
        // Clods in the furrows - some, not every one.
        var furrow = 0; var clodded = 0;
        // Row 1 is a furrow row, so any cells there are clods. 400 columns give enough samples for
        // the 20 to 75 percent band.
        for (var x = -200; x < 200; x++)
        {
            plowing.Clear();
            FarmBed.Column(x, 1, Top, true, 0, plowing);
            furrow++;
            if (plowing.Count > 0) clodded++;
        }
        if (clodded < furrow / 5 || clodded > furrow * 3 / 4) return Say($"    {clodded} of {furrow} furrow blocks have clods");

        // The cells read off a world with one column dug out and one built on: soil, inside the plot.
        var cells = SceneRenderer.BedCells(new DirtFloor
        {
            Edits = { [(3, Top, 2)] = BlockType.Air, [(3, Top - 1, 2)] = BlockType.Air, [(5, Top + 1, 2)] = BlockType.Plank },
        }, plot, new(-4, -4, 27, 27), Top + 2);
        if (cells.Count == 0) return Say("    the plot read off the world has no bed");
        if (cells.Values.Any(b => b != BlockType.Dirt)) return Say("    the bed is not soil");
        if (cells.Keys.Any(c => !plot.Contains(BuildingDetail.FloorDiv(c.wx, Q), BuildingDetail.FloorDiv(c.wz, Q))))
            return Say("    the bed lies off the plot");
        if (cells.Keys.Any(c => BuildingDetail.FloorDiv(c.wx, Q) == 5 && BuildingDetail.FloorDiv(c.wz, Q) == 2))
            return Say("    a built-on column has a bed");
        if (cells.Keys.Any(c => BuildingDetail.FloorDiv(c.wx, Q) == 3 && BuildingDetail.FloorDiv(c.wz, Q) == 2 && c.wy >= (Top + 1) * Q))
            return Say("    a dug-out column has a bed at the old height");

        Console.WriteLine($"    {cells.Count} quarter cells of bed on a 12 x 6 plot; {clodded} of {furrow} furrow blocks hold a clod");
        return true;
    }

    private static bool PF9Wiring()
    {
        // The shipped file carries both dials, at their code values - so the Gamemaker's copy and the
        // default are one number.
        var text = FarmingTuning.FirstLoadText(Paths.ContentRoot) ?? File.ReadAllText(Path.Combine(Paths.ContentRoot, "farming.json"));
        if (!text.Contains("\"publicFarmCrops\": 6") || !text.Contains("\"publicCropRotHours\": 24"))
            return Say("    the shipped farming file does not carry the public farm dials at 6 and 24");
        var code = new FarmingConfig();
        if (code.PublicFarmCrops != 6 || code.PublicCropRotHours != 24)
            return Say("    the code's public farm dials are not 6 and 24");

        // The scene draws the beds after the building detail, and only when its world has any.
        var scene = Source("Rendering", "SceneRenderer.cs");
        var detail = scene.IndexOf("DrawBuildingDetail(world, buildingDetail", StringComparison.Ordinal);
        // Drawing the beds after the building detail is checked by comparing where each call
        // appears in the source text.
        var beds = scene.IndexOf("if (FarmBeds is { Count: > 0 }) DrawFarmBeds(world, camera);", StringComparison.Ordinal);
        if (detail < 0 || beds < detail) return Say("    the beds are not drawn after the building detail");
        // The match includes the newline and closing brace, so ForgetFarmBeds has to be the last
        // line of its block.
        if (!scene.Contains("        ForgetFarmBeds();\n    }")) return Say("    a new world does not forget the beds");

        // The game hands it the plots it is working.
        var game = Source("Core", "Game.cs");
        if (!game.Contains("_scene.FarmBeds = FarmBedsNow();")) return Say("    the game does not hand the scene its plots");

        // The beds are read off the world and made off the render thread, the way the building detail is.
        var renderer = Source("Rendering", "SceneRendererFarm.cs");
        if (!renderer.Contains("BuildingDetailModel.Prepare(world, cells)") || !renderer.Contains("Task.Run(() => PrepareBedTile(world, target, tile, eyeY))"))
            return Say("    the beds are not made off the render thread as the building detail is");

        // And the game hands it no plots while it stands in a dungeon.
        return Source("Core", "GameFarmLesson.cs").Contains("_farm is null || _dungeons.Inside is not null ? null : _farm.Plots")
            || Say("    the beds are drawn in a dungeon");
    }

    // ---------------- the harness ----------------

    private static string Source(params string[] path)
    {
        var root = ".";
        // This walks up from the binary's folder to the one holding the solution file, so it works
        // from any build output path.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) { root = dir.FullName; break; }
        var file = Path.GetFullPath(Path.Combine([root, "src", "Belnozo", .. path]));
        // A missing file gives an empty string, which makes every Contains check fail instead of
        // throwing. Line endings are made LF so the matches hold on Windows.
        return File.Exists(file) ? File.ReadAllText(file).Replace("\r\n", "\n") : "";
    }

    private static bool Say(string why) { Console.WriteLine(why); return false; }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            // Only the first stack frame inside Belnozo code is printed, to point at the
            // failing line without the full trace.
            var frame = (ex.StackTrace ?? "").Split(Environment.NewLine).FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (frame != null) Console.WriteLine("    " + frame);
            ok = false;
        }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
