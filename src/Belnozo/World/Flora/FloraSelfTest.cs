/*
 * Runs a fixed list of checks over the shipped flora library, its meshes and impostors, stack
 * classification, the near/far tier, generated ground, graphics settings and the footstep tread
 * field, and reports how many checks failed. Run hands each check to Check, which prints a pass,
 * FAIL or ERROR line and turns the outcome into 0 or 1, so one check throwing does not stop the
 * rest. Most checks load the library afresh through Shipped. Several build a one-column world with
 * Column to feed FloraStacks.Classify and FloraBuilder.PickStamped. The helpers at the end unpack
 * vertex words the way these checks expect them to be laid out.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belnozo.Core;
using Belnozo.World.Features;

namespace Belnozo.World.Flora;

/// <summary>
/// What the flora library has to be: every piece loads and passes, each
/// kind of plant has its own shape, flowers are the only things that sway,
/// merging faces never changes an area, and a stamped plant reads back to the
/// same card that was there. The tier is whole numbers exact in both its sides.
/// </summary>
public static class FloraSelfTest
{
    /// <summary>
    /// Runs each check in order and returns how many failed, so zero means every one passed.
    /// </summary>
    public static int Run()
    {
        // Each Check call adds 0 or 1, so with the thirteen checks below the result lies between 0
        // and 13.
        var failures = 0;
        failures += Check("the shipped library loads whole: every piece passes, every leaf-clump arrangement is baked", ShippedLibraryLoads);
        failures += Check("the flowers bloom pearl white, deep red, gold, dark blue - and black in beds of their own", FlowersHaveTheirColours);
        failures += Check("the grass is thin straight blades, never a leafy ball: no layer holds a 2x2 of cells", GrassIsBlades);
        failures += Check("a bush is round leaf balls joined flat, no twigs; the desert grows shrubs and dead bushes", BushesAndDesert);
        failures += Check("only the flowers sway, and every piece meshes inside its quad budget", OnlyFlowersSway);
        failures += Check("merging faces never changes what is drawn - same area, same blocks, same shade", MergingKeepsEveryFace);
        failures += Check("a stamped plant reads back as what was stamped, from every one of its voxels", StacksReadBack);
        failures += Check("the near/far rule is whole numbers: pieces inside, impostors outside, a scatter between", TierIsExact);
        failures += Check("an impostor shows its piece's own cells, and each of its quads faces the side it paints", ImpostorsShowTheirPieces);
        failures += Check("a card and its piece name the same plant, in real generated ground", CardsAndPiecesAgree);
        failures += Check("ground detail grows only where plants could - never on claimed ground - and no voxel changes", GroundDetailOnlyWhereGrowable);
        failures += Check("the settings switch each kind on its own, and an absent key is on", SettingsSwitchEachKind);
        failures += Check("the player's feet tread the plants flat, they stand back up, and no other column reads it", FeetTreadThePlants);
        return failures;
    }

    /// <summary>
    /// Runs one check and prints its name after pass or FAIL. A thrown exception is printed and
    /// counted as a failure instead of propagating.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine($"  ERROR  {name}: {ex.Message}");
            // Only the first stack frame that contains "Belnozo" is printed, under the message. If
            // no frame matches, nothing more is printed.
            var frame = (ex.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (frame is not null) Console.WriteLine($"         {frame}");
            return 1;
        }

        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    // --- Fixtures ------------------------------------------------------------

    private static FloraLibrary Shipped() =>
        FloraLibrary.Load(Path.Combine(Paths.ContentRoot, "flora"));

    /// <summary>
    /// A single column of voxels for the classifier. Ground fills y 0 and below, the stack runs
    /// upward from y 1, and everything above the stack or off x 0, z 0 reads as air.
    /// </summary>
    private readonly struct Column : IVoxelReader
    {
        private readonly BlockType[] _stack;
        private readonly BlockType _ground;

        public Column(BlockType[] stack, BlockType ground)
        {
            _stack = stack;
            _ground = ground;
        }

        public BlockType Get(int x, int y, int z)
        {
            if (x != 0 || z != 0) return BlockType.Air;
            if (y <= 0) return _ground;
            // Stack index is y - 1. With a stack of two, y 2 reads _stack[1] and y 3 is past the
            // end, so it reads air.
            return y - 1 < _stack.Length ? _stack[y - 1] : BlockType.Air;
        }
    }

    // --- The library ------------------------------------------------------

    private static bool FeetTreadThePlants()
    {
        // The local fail records the problem and goes on, so every broken tread rule is printed in
        // one run.
        var ok = true;

        void fail(string why) { ok = false; Console.WriteLine($"         {why}"); }

        // A foot at (-2.5, 5.5) treads the column (-3, 5) at that height only.
        var feet = new FloraTread();
        // The foot floors to column (-3, 5), because x -2.5 lies in cell -3 and z 5.5 lies in cell
        // 5.
        var foot = new Vector3(-2.5f, 40f, 5.5f);
        feet.Step(foot, 100f);
        // This reads at the step's own height and time. Anything under 0.999 counts as not flat.
        if (feet.TroddenAt(-3, 5, 40f, 100f) < 0.999f)
            fail($"under the feet: {feet.TroddenAt(-3, 5, 40f, 100f):F2}, not flat");
        if (feet.TroddenAt(-3, 9, 40f, 100f) != 0f)
            fail("two metres off is trodden");
        // A column exactly FloraTread.Size away along x must read zero, so the footprint may not
        // repeat one grid width over.
        if (feet.TroddenAt(-3 + FloraTread.Size, 5, 40f, 100f) != 0f)
            fail("a column a grid's width away reads the footprint");
        // Eight units above the foot must read zero, so the tread depends on height as well as on
        // the column.
        if (feet.TroddenAt(-3, 5, 40f + 8f, 100f) != 0f)
            fail("a plant four metres under the feet - under a bridge - is trodden");

        // Standing up: flat until the hold is out, up again once the rise is over.
        if (feet.TroddenAt(-3, 5, 40f, 100f + FloraTread.HoldSeconds) < 0.999f)
            fail("standing again before the hold is out");
        // Together with the read above, this needs the plants flat through HoldSeconds after the
        // step and fully up by HoldSeconds + RiseSeconds.
        if (feet.TroddenAt(-3, 5, 40f, 100f + FloraTread.HoldSeconds + FloraTread.RiseSeconds) != 0f)
            fail("still down after the rise");

        // The dirty set: the bend, then the release, and nothing once it is still.
        if (feet.Changed.Count == 0) fail("a step changed no texel, so nothing would go up");
        // TakeChanged is expected to empty Changed, so the count after the next step shows only
        // what that step added.
        feet.TakeChanged();
        // The same foot half a second later must mark nothing changed.
        feet.Step(foot, 100.5f);
        if (feet.Changed.Count != 0)
            fail("half a second stood still trod again");

        // Standing on: a later step in the same place holds the plants down
        // from that step on.
        feet.Step(foot, 130f);
        // This read is 24 seconds after the step at 130 and 54 seconds after the first step at
        // 100, and it must still be flat.
        if (feet.TroddenAt(-3, 5, 40f, 154f) < 0.999f)
            fail("standing there did not keep them down");

        // The clock going backwards - a new world, the timelapse seeking - stamps
        // the footprint afresh instead of counting from a future that never came.
        feet.Step(foot + new Vector3(40f, 0f, 0f), 10f);
        // The step at time 10 comes earlier than the last one at 130 and lands 40 units away.
        // After it, the old column must read zero at time 10.
        if (feet.TroddenAt(-3, 5, 40f, 10f) != 0f)
            fail("the clock went back and the old footprint stayed");

        // The shader holds the same numbers.
        var source = File.ReadAllText(Path.Combine(Paths.Shaders, "flora.glsl"));
        // These three strings must appear verbatim in flora.glsl, so changing Size, HoldSeconds or
        // RiseSeconds needs the shader text changed to match. The timing uses invariant formatting
        // with one decimal, so a hold of 2 writes "2.0" under any culture.
        var sizeLine = $"const int size = {FloraTread.Size};";
        var timing = FormattableString.Invariant($"const float hold = {FloraTread.HoldSeconds:0.0}, rise = {FloraTread.RiseSeconds:0.0};");
        // The third string must appear in the shader exactly as written here.
        const string encoding = "* 4096.0";
        foreach (var needed in new[] { sizeLine, timing, encoding })
            if (!source.Contains(needed, StringComparison.Ordinal))
                fail($"flora.glsl does not say \"{needed}\"");

        return ok;
    }

    private static bool ShippedLibraryLoads()
    {
        // Each check loads its own copy of the library, so no check sees state left by another.
        var library = Shipped();

        // The problems that are about the files themselves.
        var broken = library.Problems
            .Where(p => p.Contains("left out") || p.Contains("could not be read"))
            .ToList();
        // Only problems mentioning omitted or unreadable files fail this check. Any other problems
        // the library reports are not counted here.
        foreach (var p in broken) Console.WriteLine($"         {p}");

        // The library holds exactly the pieces it ships with.
        var countOk = library.Pieces.Count == 215;
        // The piece count must be exactly 215, so adding or removing a shipped piece means
        // changing this number.
        if (!countOk)
            Console.WriteLine($"         {library.Pieces.Count} pieces, expected {215}");

        // A library that still has the lawn species fails at once, before any other flag is
        // gathered.
        if (library.Has("lawn"))
        {
            Console.WriteLine("         the lawn is back in the library");
            return false;
        }

        // Eight cells to a voxel, and no piece taller than three voxels for a
        // flower or two and a quarter for the rest.
        var grainOk = true;
        foreach (var p in library.Pieces)
        {
            // Integer division makes Grain / 4 equal 2 at grain 8. A flower may then be 24 cells
            // tall and anything else 16 + 2 = 18.
            var tallest = p.Category == FloraCategory.Flowers ? 3 * p.Grain : 2 * p.Grain + p.Grain / 4;
            if (p.Grain != 8) { grainOk = false; Console.WriteLine($"         {p.Id}: {p.Grain} cells to a voxel"); }
            if (p.HeightCells > tallest) { grainOk = false; Console.WriteLine($"         {p.Id}: {p.HeightCells} cells tall"); }
        }

        // A flower stands taller than its card: over two voxels for a stemmed
        // flower or a spire, over one for the rest.
        foreach (var p in library.Pieces.Where(p => p.Category == FloraCategory.Flowers))
        {
            // Stemmed and spire flowers must be more than 16 cells tall and other flowers more
            // than 8, counted at each piece's own grain.
            var card = p.Species is "flower_stemmed" or "flower_spire" ? 2 : 1;
            if (p.HeightCells <= card * p.Grain)
            {
                grainOk = false;
                Console.WriteLine($"         {p.Id}: {p.HeightCells} cells, no bigger than its card");
            }
        }

        var variants = 0;
        {
            // Every variant is looked up with each 5-bit mask from 0 to 31. Each result must exist
            // and report back the same variant and OpenSides value it was asked for.
            var clumpsOk = library.ClumpVariants == 4;
            for (var v = 0; v < library.ClumpVariants; v++)
                for (var closed = 0; closed < 32; closed++)
                {
                    var p = library.Clump(v, closed);
                    if (p is null || p.OpenSides != closed || p.Variant != v) clumpsOk = false;
                }
            // Any mismatch sets -1, so variants cannot equal the 4 needed at the return.
            variants = clumpsOk ? library.ClumpVariants : -1;
        }

        // Every kind is there at least once, so nothing was silently skipped.
        var need = new[] { "grass_tuft", "grass_tall", "dry_tuft", "flower_low", "flower_stemmed", "flower_spire",
            "flower_cluster", "fern", "fern_small", "mushrooms", "reeds", "leaf_clump", "bush_bloom",
            "desert_shrub", "dead_bush",
            "pebbles", "pebbles_river", "twig", "leaf_litter", "pine_litter", "moss", "clover" };
        // Has is checked species by species, so the printed list names every missing one.
        var missing = need.Where(s => !library.Has(s)).ToList();
        if (missing.Count > 0) Console.WriteLine("         missing species: " + string.Join(", ", missing));

        // Every grass piece is of the grass category.
        var cardsOk = library.Species("grass_tuft").Concat(library.Species("grass_tall"))
            .Concat(library.Species("dry_tuft")).All(p => p.Category == FloraCategory.Grass);

        // The colour sets: a low flower has a violet card among its sets, the
        // river pebbles have their river set, and there are no more than 32.
        var colourSetsOk = FloraStacks.IsFlower(BlockType.FlowerRed)
            && library.Species("flower_low").All(p => p.ColourSets.Any(s => s.Card == BlockType.FlowerViolet))
            && library.Species("pebbles_river").All(p => p.ColourSets.Any(s => s.Id == "river"))
            && library.ColourSets.Count <= 32;

        // Every piece fits the shape word's piece index.
        var fits = library.Pieces.Count <= 4096;

        // Apart from the lawn check, every flag is gathered before this line, so all problems are
        // printed even when an early one fails.
        return broken.Count == 0 && countOk && grainOk && variants == 4 && missing.Count == 0
            && cardsOk && colourSetsOk && fits;
    }

    private static bool FlowersHaveTheirColours()
    {
        // These checks cover only the four bloom species. A bloom lacking any of its five colour
        // sets ends the check at once.
        var library = Shipped();

        var blooms = new[] { "flower_low", "flower_cluster", "flower_stemmed", "flower_spire" }
            .SelectMany(library.Species).ToList();
        // With no bloom pieces at all, the check fails rather than passing on an empty list.
        if (blooms.Count == 0) return false;

        // Every bloom has all five colour sets, each of its own colour, and
        // every coloured card is its petals' own palette colour; black has no card.
        foreach (var piece in blooms)
        {
            var red = ColourSet(piece, "red");
            var gold = ColourSet(piece, "gold");
            var white = ColourSet(piece, "white");
            var violet = ColourSet(piece, "violet");
            var black = ColourSet(piece, "black");
            if (red is null || gold is null || white is null || violet is null || black is null)
            { Console.WriteLine($"         {piece.Id}: a colour set is missing"); return false; }

            // Each colour is tested on raw channel thresholds. For example, a primary of (0.6,
            // 0.05, 0.1) passes the red test, while (0.6, 0.2, 0.1) fails on Y.
            var red_ok = red.Primary.X > 0.5f && red.Primary.Y < 0.1f && red.Primary.Z < 0.15f;
            // Luminance is the smallest channel, so white needs all three channels above 0.95. Its
            // secondary must also have Z above X.
            var white_ok = Luminance(white.Primary) > 0.95f && white.Secondary.Z > white.Secondary.X;
            var violet_ok = violet.Primary.Z > 0.5f && violet.Primary.X < 0.2f && violet.Primary.Y < 0.2f;
            // Dark is the largest channel, so black needs all three channels under 0.06 and no
            // card block. Because black has no card, only the other four sets go through the
            // palette comparison below, which needs exact equality with the primary colour.
            var black_ok = Dark(black.Primary) < 0.06f && black.Card is null;
            var gold_ok = gold.Primary.X > 0.9f && gold.Primary.Z < 0.1f;
            if (!(red_ok && white_ok && violet_ok && black_ok && gold_ok))
            { Console.WriteLine($"         {piece.Id}: red {red_ok}, pearl {white_ok}, dark blue {violet_ok}, black {black_ok}, gold {gold_ok}"); return false; }

            // The card is the petal's own voxel, for each colour.
            foreach (var set in new[] { red, gold, white, violet })
                if (Blocks.Palette[(byte)set.Card!.Value] != set.Primary)
                { Console.WriteLine($"         {set.Card} card is not its petals' colour"); return false; }
        }

        // Black turns up: a share of the red flowers bloom black, and no white one does.
        var redTotal = 0;
        // redBlack counts red flowers whose picked colour set is the black one, and whiteBlack
        // counts the same for white flowers.
        var redBlack = 0;
        var whiteBlack = 0;
        // The grid runs from -600 to 597 in steps of 7, which is 172 positions a side and 29,584
        // spots. Each spot is tried with a red and with a white flower.
        for (var z = -600; z < 600; z += 7)
        for (var x = -600; x < 600; x += 7)
        foreach (var colour in new[] { BlockType.FlowerRed, BlockType.FlowerWhite })
        {
            // A one-voxel column holding the flower's colour block on plains grass. The world
            // position reaches PickStamped only through x, 64 and z.
            var above = new Column(new[] { colour }, BlockType.GrassPlains);
            var classified = FloraStacks.Classify(above, 0, 1, 0, library);
            // A spot with no stamped pick fails the whole check.
            if (FloraBuilder.PickStamped(above, library, classified, 0, 1, 0, x, 64, z) is not { } pick)
                return false;
            // black is the index of the piece's black set, or null when it has none. A flower
            // landed black when the shape word's colour set equals that index.
            var black = pick.Piece.ColourSets.FirstOrDefault(s => s.Id == "black")?.Index;
            var picked = FloraShape.ColourSet(pick.Shape);
            var landed = black.HasValue && black.Value == picked;

            if (colour == BlockType.FlowerRed) { redTotal++; if (landed) redBlack++; }
            else if (landed) whiteBlack++;
        }
        // For example, 5,000 black flowers out of 29,584 red ones is about 17%, inside the band
        // required below.
        var fraction = redBlack / (double)redTotal;
        Console.WriteLine($"         {fraction * 100:F0}% of the red flowers bloom black, in beds; {whiteBlack} white ones do");
        // Both bounds are exclusive, and a single white flower that blooms black fails the check.
        return whiteBlack == 0 && fraction is > 0.1 and < 0.35;
    }

    private static bool GrassIsBlades()
    {
        var library = Shipped();

        var blades = new[] { "grass_tuft", "grass_tall", "dry_tuft" }
            .SelectMany(library.Species).ToList();
        if (blades.Count == 0) return false;

        foreach (var piece in blades)
        {
            // Cells are kept as coordinate triples for fast lookups, and their blocks are ignored
            // here.
            var cells = piece.Cells.Select(c => (c.X, c.Y, c.Z)).ToHashSet();

            // No layer holds a 2x2 square of cells.
            foreach (var (x, y, z) in cells)
            {
                // Each cell is tested as the low-x, low-z corner of a square, so every 2x2 square
                // in a layer is found. For example, cells (0,3,0), (1,3,0), (0,3,1) and (1,3,1)
                // fail.
                if (cells.Contains((x + 1, y, z)) && cells.Contains((x, y, z + 1)) && cells.Contains((x + 1, y, z + 1)))
                {
                    Console.WriteLine($"         {piece.Id}: a square of cells at ({x}, {y}, {z})");
                    return false;
                }
            }

            // At least four blades rise from the ground layer.
            var roots = cells.Count(c => c.Y == 0);
            // Roots are the cells on layer 0, and a piece with fewer than four of them fails.
            if (roots < 4)
            {
                Console.WriteLine($"         {piece.Id}: {roots} blades");
                return false;
            }
        }

        return true;
    }

    private static bool BushesAndDesert()
    {
        var library = Shipped();
        // Every clump cell must be one of these four leaf blocks.
        var leaves = new HashSet<BlockType>
        {
            BlockType.LeavesOak, BlockType.BushLeaves, BlockType.LeavesSavanna, BlockType.LeavesPine,
        };

        for (var v = 0; v < library.ClumpVariants; v++)
        {
            // Every arrangement is leaves and nothing else.
            for (var closed = 0; closed < 32; closed++)
            {
                // A missing clump counts as a failure, the same as one holding a non-leaf cell.
                var clump = library.Clump(v, closed);
                if (clump is null || clump.Cells.Any(c => !leaves.Contains(c.Block)))
                {
                    Console.WriteLine($"         clump {v}/{closed} is not all leaves");
                    return false;
                }
            }

            // Closed on every side, a clump draws nothing.
            var enclosed = FloraMesher.Build(library.Clump(v, 0)!).Quads;
            // With no open side, the mesher must emit zero quads for the clump.
            if (enclosed != 0)
            {
                Console.WriteLine($"         an enclosed clump draws {enclosed} quads");
                return false;
            }

            // Open all round, it is a ball: narrower at the foot than the middle,
            // with its corners cut away.
            var ball = library.Clump(v, 31)!;
            // foot counts the cells on layer 0 and middle counts those on layer Grain / 2, which
            // is 4 at grain 8. The ball passes only if the foot is strictly smaller.
            var foot = ball.Cells.Count(c => c.Y == 0);
            var middle = ball.Cells.Count(c => c.Y == ball.Grain / 2);
            // Only the columns at (0, 0) and (Grain - 1, Grain - 1) are tested for corner cells.
            var corner = ball.Cells.Any(c => c.X == 0 && c.Z == 0)
                || ball.Cells.Any(c => c.X == ball.Grain - 1 && c.Z == ball.Grain - 1);
            if (foot >= middle || corner)
            {
                Console.WriteLine($"         clump {v} open all round: foot {foot}, middle {middle}, corner {corner}");
                return false;
            }

            // Closed on one side, it reaches that side flat.
            var joined = library.Clump(v, 30)!;
            // Mask 30 opens every side but bit 0. This expects that closed side to be reached by a
            // cell at X = Grain - 1 on the middle layer.
            if (!joined.Cells.Any(c => c.X == joined.Grain - 1 && c.Y == joined.Grain / 2))
            {
                Console.WriteLine($"         clump {v} does not reach its closed side");
                return false;
            }
        }

        // A flower on sand is a desert bush, and the desert grows both of its kinds.
        var grown = new HashSet<string>();
        for (var x = 0; x < 400; x += 3)
        {
            // A gold flower on sand, which the classifier is expected to turn into a desert bush.
            var column = new Column(new[] { BlockType.FlowerGold }, BlockType.Sand);
            var stack = FloraStacks.Classify(column, 0, 1, 0, library);
            // Classify must return a desert plant in the bush category. A wrong kind or a wrong
            // category ends the check.
            if (stack.Kind != FloraKind.DesertPlant || stack.Category != FloraCategory.Bushes)
                return false;
            // Only x varies, from 0 to 399 in steps of 3, giving 134 picks at z 17.
            if (FloraBuilder.PickStamped(column, library, stack, 0, 1, 0, x, 64, 17) is not { } pick)
                return false;
            grown.Add(pick.Piece.Species);
        }

        // SetEquals needs exactly the two desert species, so a third species, or either one never
        // picked, fails.
        if (!grown.SetEquals(new[] { "desert_shrub", "dead_bush" }))
        {
            Console.WriteLine("         the desert grew " + string.Join(", ", grown));
            return false;
        }

        return true;
    }

    private static bool OnlyFlowersSway()
    {
        var library = Shipped();
        var ok = true;

        foreach (var piece in library.Pieces)
        {
            // A piece sways when Sway is above zero. Any such piece whose species lacks the
            // ordinal "flower_" prefix is reported.
            if (piece.Sway > 0f && !piece.Species.StartsWith("flower_", StringComparison.Ordinal))
            {
                ok = false;
                Console.WriteLine($"         {piece.Id} sways");
            }

            // The quads from meshing a piece must not exceed that piece's own QuadBudget.
            var quads = FloraMesher.Build(piece).Quads;
            if (quads > piece.QuadBudget)
            {
                ok = false;
                Console.WriteLine($"         {piece.Id}: {quads} quads over {piece.QuadBudget}");
            }
        }

        // This table of average raw faces against merged quads per category is only printed and
        // does not affect the result.
        foreach (var group in library.Pieces.GroupBy(p => p.Category).OrderBy(g => g.Key))
        {
            var faces = group.Average(p => FloraMesher.CountFaces(p));
            var merged = group.Average(p => FloraMesher.Build(p).Quads);
            Console.WriteLine($"         {group.Key,-10} {group.Count(),3} pieces, {faces,6:F0} faces a piece, {merged,6:F0} quads merged");
        }

        return ok;
    }

    private static bool MergingKeepsEveryFace()
    {
        foreach (var piece in Shipped().Pieces)
        {
            var mesh = FloraMesher.Build(piece);
            long area = 0;
            for (var q = 0; q < mesh.Quads; q++)
            {
                var first = (int)mesh.Indices[q * 6];
                // Each quad has six indices, and & -4 rounds the first one down to a multiple of
                // four. For example, index 13 gives 12, so vertices 12 to 15 are read as the
                // quad's corners, which relies on four consecutive vertices per quad.
                var corners = Enumerable.Range(0, 4).Select(k => CellOf(mesh.Vertices[(first & -4) + k])).ToArray();
                var dx = corners.Max(c => c.X) - corners.Min(c => c.X);
                var dy = corners.Max(c => c.Y) - corners.Min(c => c.Y);
                var dz = corners.Max(c => c.Z) - corners.Min(c => c.Z);

                // A quad is flat: exactly one of its extents is zero.
                if ((dx == 0 ? 1 : 0) + (dy == 0 ? 1 : 0) + (dz == 0 ? 1 : 0) != 1) return false;
                // The zero extent counts as 1, so the product is the number of unit faces the quad
                // covers. For example, dx 3, dy 0, dz 2 gives 6.
                area += (long)(dx == 0 ? 1 : dx) * (dy == 0 ? 1 : dy) * (dz == 0 ? 1 : dz);

                // All four corners carry the same block and the same shade.
                var words = Enumerable.Range(0, 4).Select(k => mesh.Vertices[(first & -4) + k]).ToArray();
                // Bits 23 to 29 are compared as the block and bits 30 to 31 as the shade. All four
                // corners must agree on each.
                if (words.Select(w => (w >> 23) & 127u).Distinct().Count() != 1) return false;
                if (words.Select(w => w >> 30).Distinct().Count() != 1) return false;
            }

            // The summed merged area must equal CountFaces, so an overlapping quad or a dropped
            // face changes the total and fails.
            if (area != FloraMesher.CountFaces(piece))
            {
                Console.WriteLine($"         {piece.Id}: merged area {area}, faces {FloraMesher.CountFaces(piece)}");
                return false;
            }
        }

        return true;
    }

    private static bool StacksReadBack()
    {
        var library = Shipped();
        var grass = BlockType.GrassTuft;
        var leaf = BlockType.BushLeaves;

        // A stack of voxels on its ground, the plant it reads as, and the height it stands on.
        var cases = new (BlockType[] Stack, BlockType Ground, FloraKind Kind, int BaseY)[]
        {
            (new[] { grass }, BlockType.GrassPlains, FloraKind.GrassTuft, 1),
            (new[] { grass, grass }, BlockType.GrassPlains, FloraKind.GrassTall, 1),
            (new[] { BlockType.DryTuft }, BlockType.GrassPlainsDry, FloraKind.DryTuft, 1),
            (new[] { BlockType.Fern, BlockType.Fern }, BlockType.GrassForest, FloraKind.Fern, 1),
            (new[] { BlockType.Fern }, BlockType.GrassForest, FloraKind.Fern, 1),
            (new[] { BlockType.MushroomStalk, BlockType.MushroomCap }, BlockType.GrassForestDeep, FloraKind.Mushrooms, 1),
            (new[] { BlockType.Reed }, BlockType.Sand, FloraKind.Reeds, 1),
            (new[] { BlockType.FlowerGold }, BlockType.GrassPlains, FloraKind.FlowerLow, 1),
            (new[] { grass, BlockType.FlowerViolet }, BlockType.GrassPlains, FloraKind.FlowerStemmed, 1),
            (new[] { BlockType.MushroomCap }, BlockType.BarkOak, FloraKind.Mushrooms, 1),
            (new[] { grass, grass, BlockType.FlowerWhite }, BlockType.GrassForestDeep, FloraKind.FlowerStemmed, 1),
            (new[] { BlockType.FlowerViolet, BlockType.FlowerWhite }, BlockType.GrassPlains, FloraKind.FlowerStemmed, 1),
            (new[] { BlockType.MushroomStalk, BlockType.MushroomCap, BlockType.FlowerViolet }, BlockType.GrassPlains, FloraKind.FlowerStemmed, 1),
            (new[] { grass, grass, grass }, BlockType.GrassPlains, FloraKind.GrassTall, 1),
            (new[] { BlockType.FlowerRed, grass }, BlockType.GrassPlains, FloraKind.GrassTall, 1),
            (new[] { BlockType.FlowerRed }, BlockType.Sand, FloraKind.DesertPlant, 1),
            (new[] { grass, BlockType.FlowerViolet }, BlockType.Sand, FloraKind.DesertPlant, 1),
            (new[] { BlockType.Fern, BlockType.Fern }, BlockType.RedSand, FloraKind.DesertPlant, 1),
            (new[] { grass }, BlockType.RedSand, FloraKind.DesertPlant, 1),
            (new[] { BlockType.DryTuft }, BlockType.Sand, FloraKind.DryTuft, 1),
            (new[] { leaf }, BlockType.GrassForest, FloraKind.LeafClump, 1),
            (new[] { leaf, BlockType.FlowerWhite }, BlockType.GrassForest, FloraKind.BushBloom, 2),
            (new[] { leaf, grass }, BlockType.GrassPlains, FloraKind.GrassTuft, 2),
            (new[] { leaf, grass, BlockType.FlowerRed }, BlockType.GrassPlains, FloraKind.FlowerStemmed, 2),
            (new[] { grass, grass, grass, grass }, BlockType.GrassPlains, FloraKind.None, 0),
            (new[] { grass, grass, grass, grass, grass }, BlockType.GrassPlains, FloraKind.None, 0),
        };

        // Every voxel of the stack reads back the same plant; a leaf voxel is a clump of its own.
        foreach (var (stack, ground, kind, baseY) in cases)
        {
            var column = new Column(stack, ground);
            // Reads from every voxel of the stack, from y 1 to its height, so a plant must
            // classify the same from its base and from its top.
            for (var y = 1; y <= stack.Length; y++)
            {
                var read = FloraStacks.Classify(column, 0, y, 0, library);
                var isLeaf = stack[y - 1] == leaf;
                // A leaf voxel is expected as LeafClump based at its own y. For example, [leaf,
                // white flower] expects LeafClump at 1 and BushBloom based at 2.
                var expected = isLeaf ? FloraKind.LeafClump : kind;
                var expectedBase = isLeaf ? y : baseY;
                // && binds tighter than ||, so the base is compared only when the read is a plant.
                // The None cases with base 0 pass on kind alone.
                if (read.Kind != expected || read.IsPlant && read.BaseY != expectedBase)
                {
                    Console.WriteLine($"         [{string.Join<BlockType>(",", stack)}] at {y}: {read.Kind} based at {read.BaseY}, expected {expected} at {expectedBase}");
                    return false;
                }
            }
        }

        // A cap on a log stamps a low mushroom.
        var log = new Column(new[] { BlockType.MushroomCap }, BlockType.BarkOak);
        var onLog = FloraStacks.Classify(log, 0, 1, 0, library);
        // At grain 8, the piece picked for a cap on bark may be at most 8 + 2 = 10 cells tall.
        if (FloraBuilder.PickStamped(log, library, onLog, 0, 1, 0, 40, 70, -9) is not { } pick
            || pick.Piece.HeightCells > pick.Piece.Grain + pick.Piece.Grain / 4)
        {
            Console.WriteLine("         a cap on a log has no low mushroom");
            return false;
        }

        // A card's label reads back to the plant's base from any voxel it covers.
        for (var layer = 0; layer < 3; layer++)
        for (var dx = 0; dx <= 1; dx++)
        for (var dz = 0; dz <= 1; dz++)
        for (var up = 0; up <= 1; up++)
        {
            // The loops give 3 × 2 × 2 × 2 = 24 labels. Each is read from voxel (40 + dx, 70 +
            // layer + up, -9 + dz) and must resolve back to base (40, 70, -9) as a flower.
            var label = FloraStacks.CardLabel(dx, dz, up == 1, layer, FloraCategory.Flowers);
            var (x, y, z, category) = FloraStacks.ReadLabel(40 + dx, 70 + layer + up, -9 + dz, label);
            if (x != 40 || y != 70 || z != -9 || category != FloraCategory.Flowers) return false;
        }

        return true;
    }

    private static bool TierIsExact()
    {
        // Eye at (100.7, 40.2, -63.1), with near radius 34 and far radius 40.
        var tier = FloraTier.Around(new Vector3(100.7f, 40.2f, -63.1f), 34f, 40f);
        // Block x 133 lies 33 from x 100 and must show a piece. x 140 lies 40 away and y 81 lies
        // 41 above y 40, and neither may show one.
        if (!tier.ShowsPiece(100, 40, -64) || !tier.ShowsPiece(133, 40, -64)) return false;
        if (tier.ShowsPiece(140, 40, -64) || tier.ShowsPiece(100, 81, -64)) return false;

        // Between the radii a share of the blocks shows pieces, falling as the distance grows.
        var previous = int.MaxValue;
        // For each whole distance d from 34 to 40, the eye is placed d blocks behind each of
        // 20,000 blocks along x.
        for (var d = 34; d <= 40; d++)
        {
            var shown = 0;
            for (var x = 0; x < 20000; x++)
                if (FloraTier.Around(new Vector3(x - d + 0.5f, 0.5f, 0.5f), 34f, 40f).ShowsPiece(x, 0, 0))
                    shown++;

            // The expected share is (40² - d²) / (40² - 34²), with 1600 and 444 as those terms.
            // For example, d 37 gives 231/444, about 52%. The measured share may be off by 0.03
            // and may not rise from the previous d.
            var expected = Math.Clamp((1600d - d * d) / 444d, 0d, 1d);
            if (Math.Abs(shown / 20000d - expected) > 0.03 || shown > previous)
            {
                // shown / 200 turns a count out of 20,000 into a percentage.
                Console.WriteLine($"         at {d}: {shown / 200d:F1}% pieces, expected {expected * 100:F1}%");
                return false;
            }
            previous = shown;
        }

        // Walking away from a block, once it turns to an impostor it stays one.
        for (var x = -50; x < 50; x++)
        {
            var dropped = false;
            for (var eye = 0f; eye < 60f; eye += 0.25f)
            {
                var shows = FloraTier.Around(new Vector3(eye, 0.5f, 0.5f), 34f, 40f).ShowsPiece(x, 0, 0);
                // Steps are skipped while the block is still ahead of the eye. Once the eye is at
                // or past x, each quarter step moves further away, and after the first miss no
                // later step may show the piece.
                if (x - eye > 0f) continue;
                if (shows && dropped) return false;
                if (!shows) dropped = true;
            }
        }

        // A box's reach bounds every block inside it, and decides the tier where it can.
        var random = new Random(7);
        for (var n = 0; n < 400; n++)
        {
            var x0 = random.Next(-120, 120);
            var y0 = random.Next(-40, 80);
            var z0 = random.Next(-120, 120);
            // Reach gives squared-distance bounds for the 8×8×8 box from (x0, y0, z0) to seven
            // beyond. 64 random blocks inside it are tested against them.
            var (near, far) = tier.Reach(x0, y0, z0, x0 + 7, y0 + 7, z0 + 7);
            for (var i = 0; i < 64; i++)
            {
                var x = x0 + random.Next(8);
                var y = y0 + random.Next(8);
                var z = z0 + random.Next(8);
                long dx = x - tier.EyeX;
                long dy = y - tier.EyeY;
                long dz = z - tier.EyeZ;
                var distanceSq = dx * dx + dy * dy + dz * dz;
                // Each block's squared distance from the tier's eye must lie between the bounds.
                if (distanceSq < near || distanceSq > far) return false;
                // A box wholly within NearSq must show a piece at every block, and a box at or
                // past FarSq may show none.
                if (far <= tier.NearSq && !tier.ShowsPiece(x, y, z)) return false;
                if (near >= tier.FarSq && tier.ShowsPiece(x, y, z)) return false;
            }
        }

        // The shape word keeps each of its fields.
        var shape = FloraShape.WithPiece(FloraShape.Pack(3, -5, 7, 21), 4095);
        // The word is packed with 3 turns, offsets -5 and 7, and colour set 21. Piece 4095 is the
        // highest index the 4096 limit in ShippedLibraryLoads allows, and a second WithPiece must
        // overwrite the first.
        return FloraShape.Piece(shape) == 4095 && FloraShape.Turns(shape) == 3
            && FloraShape.OffsetX(shape) == -5 && FloraShape.OffsetZ(shape) == 7
            && FloraShape.ColourSet(shape) == 21
            && FloraShape.Piece(FloraShape.WithPiece(shape, 12)) == 12;
    }

    private static bool ImpostorsShowTheirPieces()
    {
        foreach (var piece in Shipped().Pieces)
        {
            var impostor = FloraMesher.Impostor(piece);
            // Maps cell positions to their blocks. ToDictionary throws if a piece lists one
            // position twice.
            var cells = piece.Cells.ToDictionary(c => (c.X, c.Y, c.Z), c => c.Block);

            // Each plane must lie within the impostor's low and high bounds on its own axis.
            if (impostor.PlaneX < impostor.LowX || impostor.PlaneX > impostor.HighX) return false;
            if (impostor.PlaneZ < impostor.LowZ || impostor.PlaneZ > impostor.HighZ) return false;

            // Each view shows the nearest cell of its row, or nothing where the row is empty.
            for (var view = 0; view < 4; view++)
            {
                // Views 0 and 1 run along Z and views 2 and 3 run along X. Each row is ordered by
                // the other horizontal axis, ascending.
                var alongX = view >= 2;
                var low = alongX ? impostor.LowX : impostor.LowZ;
                for (var y = 0; y < impostor.Height; y++)
                for (var k = 0; k < impostor.Width(view); k++)
                {
                    var along = low + k;
                    var row = cells
                        .Where(c => c.Key.Y == y && (alongX ? c.Key.X : c.Key.Z) == along)
                        .OrderBy(c => alongX ? c.Key.Z : c.Key.X)
                        .ToList();
                    // Reversing for views 0 and 2 puts the highest coordinate first, so row[0] is
                    // always the nearest cell from the side that view looks from.
                    if (view == 0 || view == 2) row.Reverse();

                    // The texel's low seven bits must equal the nearest cell's block, and a row
                    // with no cells must give texel 0.
                    var texel = impostor.At(view, along, y);
                    if (row.Count == 0)
                    {
                        if (texel == 0) continue;
                        Console.WriteLine($"         {piece.Id} view {view}: a cell where there is none");
                        return false;
                    }

                    if ((byte)(texel & 127) != (byte)row[0].Value)
                    {
                        Console.WriteLine($"         {piece.Id} view {view} at ({along}, {y}): {(BlockType)(byte)(texel & 127)}, expected {row[0].Value}");
                        return false;
                    }
                }
            }
        }

        // Four quads, each wound toward the face it paints.
        var mesh = FloraMesher.ImpostorMesh();
        // 16 vertices and 24 indices, meaning four quads of four vertices and six indices each.
        if (mesh.Vertices.Length != 16 || mesh.Indices.Length != 24) return false;
        for (var q = 0; q < 4; q++)
        {
            var corners = new Vector3[3];
            for (var j = 0; j < 3; j++)
                corners[j] = Decompress(mesh.Vertices[(int)mesh.Indices[q * 6 + j]], out _);
            // The face is read from the vertex named by each quad's first index.
            Decompress(mesh.Vertices[(int)mesh.Indices[q * 6]], out var face);

            // The normal comes from the first three indexed corners, so its direction follows
            // their winding order.
            var normal = Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]);
            // Face 0 maps to +X, 1 to -X, 4 to +Z, and any other value to -Z.
            var facing = face switch
            {
                0 => Vector3.UnitX,
                1 => -Vector3.UnitX,
                4 => Vector3.UnitZ,
                _ => -Vector3.UnitZ,
            };
            // The normalised winding must lie within about 8 degrees of the expected direction,
            // since the cosine of 8.1° is 0.99.
            if (Vector3.Dot(Vector3.Normalize(normal), facing) < 0.99f)
            {
                Console.WriteLine($"         impostor quad {q} (face {face}) winds toward {normal}");
                return false;
            }
        }

        return true;
    }

    private static bool CardsAndPiecesAgree()
    {
        var library = Shipped();
        // StreamProbe.LoadLibraries runs before any terrain is generated in this check.
        StreamProbe.LoadLibraries();
        var plants = 0;
        var byCategory = new Dictionary<FloraCategory, int>();

        // Three of WorldPrint's sites, each generated with seed 4242.
        foreach (var site in new[] { WorldPrint.Sites[0], WorldPrint.Sites[1], WorldPrint.Sites[7] })
        {
            var generator = new TerrainGenerator(4242);
            var cx = VoxelWorld.FloorDiv(site.X, 32);
            var cz = VoxelWorld.FloorDiv(site.Z, 32);
            const int layers = 16;
            // 3 × 16 × 3 chunks around the site's chunk, so the centre column has generated
            // neighbours on every side.
            var chunks = new Chunk[3, layers, 3];
            for (var dz = 0; dz < 3; dz++)
            for (var dx = 0; dx < 3; dx++)
            for (var cy = 0; cy < layers; cy++)
            {
                var chunk = new Chunk(new ChunkPos(cx - 1 + dx, cy, cz - 1 + dz));
                generator.Generate(chunk);
                chunks[dx, cy, dz] = chunk;
            }

            var cards = new Dictionary<(int, int, int), FloraCategory>();
            var pieces = new Dictionary<(int, int, int), FloraCategory>();
            for (var cy = 0; cy < layers; cy++)
            {
                var chunk = chunks[1, cy, 1];
                // Layers that are empty and have nothing growable are skipped.
                if (chunk.IsEmpty && !chunk.HasGrowable) continue;

                var around = new Chunk?[27];
                for (var oz = -1; oz <= 1; oz++)
                for (var oy = -1; oy <= 1; oy++)
                for (var ox = -1; ox <= 1; ox++)
                {
                    var ny = cy + oy;
                    // The slot is ox + 1 + (oy + 1) * 3 + (oz + 1) * 9, giving 0 to 26 with the
                    // centre at 13. Above layer 15 or below layer 0 the slot is null.
                    around[ox + 1 + (oy + 1) * 3 + (oz + 1) * 9] = ny >= 0 && ny < layers ? chunks[1 + ox, ny, 1 + oz] : null;
                }

                var neighbours = new Neighborhood(around, chunk.OriginY, true);
                // The light field is disposed at the end of each layer's iteration.
                using var light = LightField.Solve(around, chunk.OriginY);

                // Labelling the cards changes nothing but the label bits.
                var labelled = ChunkMesher.Build(chunk, neighbours, light, library, null);
                var plain = ChunkMesher.Build(chunk, neighbours, light, null, null);
                if (!plain.OpaqueVertices.AsSpan().SequenceEqual(labelled.OpaqueVertices)
                    || !plain.OpaqueIndices.AsSpan().SequenceEqual(labelled.OpaqueIndices)
                    || plain.OpaqueLight.Length != labelled.OpaqueLight.Length)
                {
                    Console.WriteLine($"         {site.Name}: labelling the cards changed the mesh");
                    return false;
                }

                // Plain light must be zero above bit 15 and equal labelled light's low 16 bits, so
                // the label may only occupy the high 16 bits.
                for (var i = 0; i < plain.OpaqueLight.Length; i++)
                    if ((labelled.OpaqueLight[i] & 0xFFFF) != plain.OpaqueLight[i] || plain.OpaqueLight[i] >> 16 != 0)
                        return false;

                // Every corner of a card quad names the same plant.
                for (var q = 0; q < labelled.OpaqueIndices.Length; q += 6)
                {
                    // Only quads whose first vertex holds 6 in bits 18 to 20 are checked as cards,
                    // and then every other vertex of the quad must hold 6 too.
                    if (((labelled.OpaqueVertices[(int)labelled.OpaqueIndices[q]] >> 18) & 7) != 6) continue;

                    var labels = new HashSet<(int, int, int, FloraCategory)>();
                    for (var k = 0; k < 6; k++)
                    {
                        var index = (int)labelled.OpaqueIndices[q + k];
                        var word = labelled.OpaqueVertices[index];
                        if (((word >> 18) & 7) != 6) return false;
                        var cell = CellOf(word);
                        labels.Add(FloraStacks.ReadLabel(chunk.OriginX + cell.X, chunk.OriginY + cell.Y, chunk.OriginZ + cell.Z,
                            labelled.OpaqueLight[index] >> 16));
                    }
                    // All six corners must resolve to one base position and category, and the
                    // label read here is the high 16 bits.
                    if (labels.Count != 1) return false;

                    var (x, y, z, category) = labels.First();
                    // Labels with category None are not recorded as cards, but they still go
                    // through the CardHidden test below.
                    if (category != FloraCategory.None) cards[(x, y, z)] = category;

                    var label = labelled.OpaqueLight[(int)labelled.OpaqueIndices[q]] >> 16;
                    // CardHidden with an empty mask must be false. With only the category's own
                    // bit set, it must be true exactly when the category is not None.
                    if (FloraStacks.CardHidden(label, 0)
                        || FloraStacks.CardHidden(label, 1 << (int)category) != (category != FloraCategory.None))
                        return false;
                }

                // Every stamped instance is its run's piece, one to a plant.
                var flora = FloraBuilder.Build(chunk, new ChunkVoxels(chunk, neighbours), new FieldLight(light), library);
                // A layer that builds no flora is skipped.
                if (flora is null) continue;

                var stamped = 0;
                foreach (var run in flora.Runs)
                {
                    // A run replaces cards exactly when it ends within the first StampedCount
                    // instances, so all stamped runs must come first.
                    if (run.ReplacesCard != (run.Start + run.Count <= flora.StampedCount)) return false;
                    if (!run.ReplacesCard) continue;

                    stamped += run.Count;
                    foreach (var instance in flora.Instances.AsSpan(run.Start, run.Count))
                    {
                        if (FloraShape.Piece(instance.Shape) != run.Piece) return false;
                        // TryAdd fails on a second instance at the same position, so a site may
                        // have only one piece per plant across all its layers.
                        if (!pieces.TryAdd((instance.X, instance.Y, instance.Z), run.Category)) return false;
                    }
                }
                // The stamped runs' counts must add up to StampedCount exactly.
                if (stamped != flora.StampedCount) return false;
            }

            // Cards and pieces must match both ways by base position and category, checked once
            // from each side.
            foreach (var (cell, category) in cards)
            {
                if (!pieces.TryGetValue(cell, out var found) || found != category)
                {
                    Console.WriteLine($"         {site.Name}: a {category} card at {cell} has no piece");
                    return false;
                }
            }

            foreach (var (cell, category) in pieces)
            {
                if (!cards.TryGetValue(cell, out var found) || found != category)
                {
                    Console.WriteLine($"         {site.Name}: a {category} piece at {cell} has no card");
                    return false;
                }
                // Per-category totals across all sites, used only for the printout.
                byCategory[category] = byCategory.GetValueOrDefault(category) + 1;
            }

            plants += pieces.Count;
        }

        Console.WriteLine($"         {plants} plants, each one card set and one piece: "
            + string.Join(", ", byCategory.OrderBy(p => p.Key).Select(p => $"{p.Value} {p.Key}")));
        // Needs more than 40 matched plants over the three sites, with at least one of them grass.
        return plants > 40 && byCategory.GetValueOrDefault(FloraCategory.Grass) > 0;
    }

    private static bool GroundDetailOnlyWhereGrowable()
    {
        StreamProbe.LoadLibraries();
        var generator = new TerrainGenerator(4242);
        var site = WorldPrint.Sites[1];
        const int layers = 16;
        var growable = 0;
        var claimed = 0;

        for (var dz = -1; dz <= 1; dz++)
        for (var dx = -1; dx <= 1; dx++)
        {
            var cx = VoxelWorld.FloorDiv(site.X, 32) + dx;
            var cz = VoxelWorld.FloorDiv(site.Z, 32) + dz;
            // One shape pad per chunk column is reused for all 16 layers. The finally block
            // returns it even when the check returns early.
            var pad = generator.ShapePad(cx * 32, cz * 32);
            try
            {
                for (var cy = 0; cy < layers; cy++)
                {
                    // Generating twice from the same pad gives the same voxels.
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    generator.GenerateFromPad(chunk, pad);
                    var again = new Chunk(new ChunkPos(cx, cy, cz));
                    generator.GenerateFromPad(again, pad);
                    // Generating the same chunk twice from one pad must give identical raw voxels.
                    if (!chunk.Raw.AsSpan().SequenceEqual(again.Raw)) return false;

                    // A growable column is unclaimed, dry ground at the column's own height.
                    for (var z = 0; z < 32; z++)
                    for (var x = 0; x < 32; x++)
                    {
                        // The pad is 72 columns a side with the chunk at offset 20, since 20 + 32
                        // + 20 = 72. Column (x, z) is therefore x + 20 + (z + 20) * 72.
                        var column = pad.Columns[x + 20 + (z + 20) * 72];
                        // Claimed is counted per layer, so one claimed column adds one for each of
                        // the 16 layers.
                        if (column.Claimed) claimed++;
                        if (!chunk.TryGrowable(x, z, out var groundY, out _)) continue;

                        growable++;
                        if (column.Claimed)
                        {
                            Console.WriteLine($"         claimed ground marked growable at {cx * 32 + x},{cz * 32 + z}");
                            return false;
                        }
                        // groundY is local to the chunk, so OriginY is added before comparing it
                        // with the pad's column height.
                        if (chunk.OriginY + groundY != column.Height) return false;
                        // Growable ground at or below the water level fails.
                        if (column.Height <= column.WaterLevel) return false;
                    }
                }
            }
            finally
            {
                pad.Return();
            }
        }

        Console.WriteLine($"         {growable} growable columns, {claimed} claimed column-layers left bare");
        // Both counts must be positive, so the growable path and the claimed path were each
        // exercised.
        return growable > 0 && claimed > 0;
    }

    private static bool SettingsSwitchEachKind()
    {
        // With no keys at all, every kind is on.
        var config = JsonSerializer.Deserialize<GraphicsConfig>("{}")!;
        foreach (var category in Enum.GetValues<FloraCategory>())
            if (category != FloraCategory.None && !config.FloraOn(category))
                return false;

        // Switching two kinds off leaves the others as they were.
        config.HdMushrooms = false;
        config.HdGroundClutter = false;
        var mask = config.FloraMask;
        // Switching mushrooms off must clear bit 16 and switching ground clutter off must clear
        // bit 128. Bit 4 must still be set and bit 1 clear.
        if ((mask & 16) != 0 || (mask & 128) != 0) return false;
        if ((mask & 4) == 0 || (mask & 1) != 0) return false;

        // Every setting has a key of its own, and each is written out.
        var keys = Enum.GetValues<FloraSetting>().Select(s => GraphicsTuning.KeyOf(s)).ToList();
        // The default config is serialized with camelCase so its names can be compared with KeyOf.
        var json = JsonSerializer.Serialize(new GraphicsConfig(),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        var written = JsonNode.Parse(json)!.AsObject();
        // No written key may mention lawn in any case. The keys must include hdGrass, none may
        // repeat, and each must appear in the JSON.
        return !written.Any(p => p.Key.Contains("lawn", StringComparison.OrdinalIgnoreCase))
            && keys.Contains("hdGrass")
            && keys.Distinct().Count() == keys.Count
            && keys.All(k => written.ContainsKey(k));
    }

    /// <summary>
    /// The brightest channel. It is low only when all three channels are dark, which is how the
    /// black bloom is tested.
    /// </summary>
    internal static float Dark(Vector3 c) => MathF.Max(c.X, MathF.Max(c.Y, c.Z));

    /// <summary>The dimmest channel: high only when all three are bright.</summary>
    internal static float Luminance(Vector3 c) => MathF.Min(c.X, MathF.Min(c.Y, c.Z));

    /// <summary>The colour set a flower's bloom takes a colour by, or null if it has none of that colour.</summary>
    private static FloraColourSet? ColourSet(FloraPiece piece, string id)
        => piece.ColourSets.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// A vertex word's cell: six bits each of x, y and z, in the word's lowest eighteen bits.
    /// </summary>
    internal static (int X, int Y, int Z) CellOf(uint word) =>
        ((int)word & 63, (int)(word >> 6) & 63, (int)(word >> 12) & 63);

    /// <summary>The quad's corner the shader expands with, and the face it backs onto.</summary>
    internal static Vector3 Decompress(uint word, out int face)
    {
        // Bit 0 holds along, bit 1 holds vertical, and bits 2 and 3 hold side.
        var along = word & 1;
        var vertical = (word >> 1) & 1;
        var side = (word >> 2) & 3;
        // Sides 2 and 3 span 2 to 10 along X at z 1. Sides 0 and 1 span -3 to 5 along Z at x 6.
        var far = side >= 2;
        var lowMetres = far ? 2 : -3;
        var highMetres = far ? 10 : 5;
        // Sides 0 and 3 run in reverse. For example, side 0 with along 1 gives p 0 and returns (6,
        // top, -3), while side 2 with along 1 gives p 1 and returns (10, top, 1).
        var p = side is 0 or 3 ? 1 - along : along;
        var metres = lowMetres + (highMetres - lowMetres) * (float)p;
        // The vertical bit gives a height of 0 or 12.
        var top = (float)(vertical * 12);
        // The face comes from FloraMesher.ViewFace for the side, and ImpostorsShowTheirPieces
        // compares it with the quad's winding.
        face = FloraMesher.ViewFace((int)side);
        return far
            ? new Vector3(metres, top, 1f)
            : new Vector3(6f, top, metres);
    }
}
