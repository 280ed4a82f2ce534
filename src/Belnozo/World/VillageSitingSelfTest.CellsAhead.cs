using System.Text;
using Belnozo.Core;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

public static partial class VillageSitingSelfTest
{
    /// <summary>
    /// The village-cells within <paramref name="radius"/>, counted a second
    /// way: every position in the square whose offset within its cell lies
    /// inside the cell's village band names that cell.
    /// </summary>
    private static HashSet<(int, int)> ExpectedVillageCells(int radius)
    {
        var cells = new HashSet<(int, int)>();
        for (int cz = -radius; cz <= radius; cz++)
        {
            for (int cx = -radius; cx <= radius; cx++)
            {
                // Math.Floor rather than integer division, which truncates toward zero. For cx =
                // -1, floor(-0.25) = -1 gives lx = 3, whereas truncation would give root 0 and lx
                // = -1.
                int rRoot = (int)Math.Floor(cx / 4d);
                int sRoot = (int)Math.Floor(cz / 5d);
                int lx = cx - rRoot * 4;
                int lz = cz - sRoot * 5;
                // The band is lx 1..2 of 4 and lz 1..3 of 5, so each root cell owns 2 × 3
                // positions. The set keeps each root once however many of them fall in the square.
                if (lx >= 1 && lx < 3 &&
                    lz >= 1 &&
                    lz < 4)
                    cells.Add((rRoot, sRoot));
            }
        }
        return cells;
    }

    /// <summary>
    /// The village-cells the table decides ahead of its walk are exactly the
    /// ones counted a second way, none of them twice, at a few radii and at
    /// the world's own; then the table built after deciding them ahead must
    /// be the one the walk alone builds.
    /// </summary>
    private static bool VillageCellsAheadOfTheWalk()
    {
        // Radius 0 covers the single-position edge. Odd and larger radii cut through cells at both
        // signs.
        foreach (int radius in new[] { 0, 1, 5, 17, 52 })
        {
            var expected = ExpectedVillageCells(radius);
            // Duplicates are checked separately because a repeated cell with one missing would
            // still pass the count.
            var got = SettlementSites.VillageCellsWithin(radius);

            if (got.Count != expected.Count ||
                got.Distinct().Count() != got.Count ||
                !got.All(cell => expected.Contains(cell)))
            {
                return Say($"    radius {radius}: {got.Count} village-cells " +
                           $"({got.Distinct().Count()} distinct) where the walk " +
                           $"decides {expected.Count}");
            }
        }

        // The radius the world uses, against the count the world has always had.
        if (SettlementSites.VillageCellsWithin(52).Count != 572)
        {
            return Say($"    radius 52: " +
                       $"{SettlementSites.VillageCellsWithin(52).Count} village-cells where the world's box decides 572");
        }

        // And the table: two builds of one siting, the village-cells decided
        // ahead or walked in cell order, agree site for site.
        return VillageSitingFixture.WithEmptyLibrary(SameTable);
    }

    /// <summary>
    /// Rolling country in steps of 256 blocks: plains, with mountains on every
    /// fifth diagonal band of 512-block squares.
    /// </summary>
    private sealed class RollingLand : ITerrainSampler
    {
        /// <summary>
        /// The shift floors negative coordinates too, so each 256-block step is one height, even
        /// across the origin.
        /// </summary>
        public int NaturalHeight(int wx, int wz) =>
            40 + (int)(Noise.Hash2(wx >> 8, wz >> 8, 11) * 22);

        public Biome NaturalBiome(int wx, int wz)
        {
            // On a negative sum, C# % gives a negative remainder. Only sums that are multiples of
            // 5 give mountains, on both sides of zero.
            if (((wx >> 9) + (wz >> 9)) % 5 != 0)
                return Biome.Plains;
            return Biome.Mountains;
        }

        public bool IsRiver(int wx, int wz) => false;

        public int SeaLevel => 30;
    }

    private static bool SameTable()
    {
        var land = new RollingLand();
        var siting = VillageSitingFixture.Context();

        // The traversal's pre-pass first, then the walk.
        var ahead = TableSiting(7, land, siting);
        // Pre-pass and walk run on the same instance, so the walk uses what the pre-pass already
        // decided.
        VillageTable.DecideAhead(ahead, 30);
        var keyed = VillageTable.WalkRows(ahead, 30);

        // A fresh instance has nothing decided ahead, so this is the plain walk.
        var walkedAlone = VillageTable.WalkRows(TableSiting(7, land, siting), 30);

        // Asking every cell in the window in turn is the same walk too: the
        // row-major list above and the cell loop's own order are one walk.
        var probe = TableSiting(7, land, siting);
        var byCell = new List<SettlementSite>();
        for (int cz = -30; cz <= 30; cz++)
        {
            for (int cx = -30; cx <= 30; cx++)
            {
                if (probe.In(cx, cz) is { } site)
                    byCell.Add(site);
            }
        }

        // Without enough villages, an equal table would prove nothing about order or content.
        if (byCell.Count < 10)
            return Say($"    the rolling country sites only {byCell.Count} villages in the window - the fixture proves nothing");

        ulong keyedHash = VillageSitesReport.HashOf(keyed), walkedHash = VillageSitesReport.HashOf(walkedAlone), cellHash = VillageSitesReport.HashOf(byCell);
        // The walk is checked against the cell loop first, so a mismatch in the pre-pass
        // comparison can be blamed on the pre-pass and not on the walk.
        if (!walkedAlone.SequenceEqual(byCell))
            return Say($"    the row walk gives {walkedAlone.Count} villages (hash {walkedHash:x16}) where asking every cell " +
                       $"in turn gives {byCell.Count} ({cellHash:x16})");
        if (!keyed.SequenceEqual(walkedAlone))
            return Say($"    deciding the village-cells first gives {keyed.Count} villages (hash {keyedHash:x16}) where walking alone gives " +
                       $"{walkedAlone.Count} ({walkedHash:x16})");
        return true;
    }

    /// <summary>
    /// On a flat plain, deciding every village-cell once, walking alone and
    /// running the pre-pass all read the same columns, the walk after the
    /// pre-pass reads nothing more, and its table is the walk's own.
    /// </summary>
    private static bool DecidedOnce()
    {
        var siting = VillageSitingFixture.Context();
        // Radius 16 here and for both walks below, so all three read the same village-cells.
        var expected = ExpectedVillageCells(16);

        var reference = new CountingLand(Biome.Plains);
        var settle = TableSiting(1, reference, siting);
        foreach (var (cx, cz) in expected)
            settle.Decide(cx, cz);

        var walkLand = new CountingLand(Biome.Plains);
        var walked = VillageTable.WalkRows(TableSiting(1, walkLand, siting), 16);
        // A run that reads or sites nothing would make every equality below pass vacuously.
        if (reference.Reads == 0 || walked.Count == 0)
            return Say($"    {expected.Count} village-cells decided for {reference.Reads} reads, " +
                       $"{walked.Count} villages walked - the flat plain proves nothing");
        if (walkLand.Reads != reference.Reads)
            return Say($"    the walk alone read {walkLand.Reads} columns where deciding each of its " +
                       $"{expected.Count} village-cells once reads {reference.Reads}");

        // DecideAhead is what the traversal's pre-pass runs.
        var paired = new CountingLand(Biome.Plains);
        var ahead = TableSiting(1, paired, siting);
        VillageTable.DecideAhead(ahead, 16);
        // Snapshot before walking so the walk's own reads can be measured apart from the pre-pass.
        long keyedReads = paired.Reads;
        var keyedRows = VillageTable.WalkRows(ahead, 16);
        long walkAfterKey = paired.Reads - keyedReads;

        if (keyedReads != reference.Reads)
            return Say($"    the pre-pass read {keyedReads} columns where deciding each of the {expected.Count} " +
                       $"village-cells once reads {reference.Reads}");
        if (walkAfterKey != 0)
            return Say($"    the walk after the pre-pass read {walkAfterKey} columns more, where every village-cell it asks about was already decided");
        if (!keyedRows.SequenceEqual(walked))
            return Say($"    the table after the pre-pass holds {keyedRows.Count} villages " +
                       $"(hash {VillageSitesReport.HashOf(keyedRows):x16}) where the walk alone holds {walked.Count} " +
                       $"({VillageSitesReport.HashOf(walked):x16})");
        return true;
    }

    /// <summary>
    /// A structure document <paramref name="sizeX"/> wide, padded with
    /// <paramref name="ops"/> identical box ops so that a large count makes
    /// the file slow to read.
    /// </summary>
    private static string StructureJson(string name, int sizeX, int ops)
    {
        var sb = new StringBuilder();
        // The name is appended unescaped, so it must hold no quote or backslash.
        sb.Append("{\"name\":\"").Append(name).Append("\",\"group\":\"selftest\"");
        sb.Append(",\"sizeX\":").Append(sizeX).Append(",\"sizeY\":1,\"sizeZ\":1,\"ops\":[");
        for (int i = 0; i < ops; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append("{\"op\":\"box\",\"x0\":0,\"x1\":0,\"y0\":0,\"y1\":0,\"z0\":0,\"z1\":0,")
              .Append("\"material\":\"WALL\",\"note\":\"padding to make the file slow to read\"}");
        }
        return sb.Append("]}").ToString();
    }

    /// <summary>
    /// The library reads its files side by side and keys the table in file
    /// order: of two files that name one building the later one wins no
    /// matter which file finishes reading first, and an unreadable file (one
    /// that is not JSON, or one that is but names nothing) is reported once
    /// and costs the library nothing.
    /// </summary>
    private static bool LibraryMergesInFileOrder()
    {
        // A fresh GUID directory per run, so leftover or concurrent runs never share files.
        string directory = Path.Combine(Path.GetTempPath(), "belnozo_library_order_" + Guid.NewGuid());
        Directory.CreateDirectory(directory);

        // The slow one sorts first: a library that let whichever file
        // finished last speak for a name would keep the other.
        File.WriteAllText(Path.Combine(directory, "a.json"), StructureJson("dup", 1, 30000));
        File.WriteAllText(Path.Combine(directory, "b.json"), StructureJson("dup", 2, 0));
        File.WriteAllText(Path.Combine(directory, "c.json"), "this is not a building");
        File.WriteAllText(Path.Combine(directory, "d.json"), StructureJson("solo", 4, 0));
        // Valid JSON with a null name, to be skipped as unreadable and not stored under a null
        // key.
        File.WriteAllText(Path.Combine(directory, "e.json"),
            "{\"name\":null,\"group\":\"selftest\",\"sizeX\":3,\"sizeY\":1,\"sizeZ\":1,\"ops\":[]}");

        // Saved so the finally block can put the real structure path back even when a check
        // returns or throws midway.
        string previous = Paths.StructuresOverride;
        var savedOut = Console.Out;
        var diagnostics = new StringWriter();
        try
        {
            Paths.StructuresOverride = directory;
            // Reset drops any library already loaded, so the next access reads from the override
            // directory.
            StructureLibrary.Reset();

            Console.SetOut(diagnostics);
            // Reading All is what loads the files, so the skip messages land in the captured
            // writer.
            var library = StructureLibrary.All;
            // Restored at once so that failure messages from Say reach the real console and not
            // the capture.
            Console.SetOut(savedOut);

            var winner = StructureLibrary.Find("dup");
            if (winner == null || winner.SizeX != 2)
                return Say($"    \"dup\" is {(StructureLibrary.Find("dup") is { } other ? $"a.json's (size {other.SizeX})" : "missing")} " +
                           $"where the later file, b.json, names it");
            // Key order is checked too: dup before solo follows file order, and neither skipped
            // file adds a key.
            if (!library.Keys.SequenceEqual(new[] { "dup", "solo" }))
                return Say($"    the library holds [{string.Join(", ", library.Keys)}] where file order gives [dup, solo]");

            // One line each: c.json is not JSON, and e.json is but names nothing.
            foreach (var file in new[] { "c.json", "e.json" })
            {
                // Exactly one line each: zero means a silent skip, and two means a file read or
                // reported twice.
                int lines = diagnostics.ToString().Split('\n').Count(line => line.Contains($"Skipping unreadable structure '{file}'"));
                if (lines != 1)
                    return Say($"    {file} is reported {lines} times where an unreadable file is reported once");
            }

            return true;
        }
        finally
        {
            Console.SetOut(savedOut);
            Paths.StructuresOverride = previous;
            // Reset again after the override is restored, so later code doesn't get the self-test
            // library.
            StructureLibrary.Reset();
            try
            {
                // Recursive delete, since the directory still holds the five files.
                Directory.Delete(directory, true);
            }
            catch (IOException)
            {
                // A temporary directory left behind does no harm.
            }
        }
    }

    /// <summary>
    /// Returns false so a failing check can report and fail in one statement.
    /// </summary>
    private static bool Say(string message)
    {
        Console.WriteLine(message);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        // A throwing test counts as a failure with its exception named, so one check can't stop
        // the rest from running.
        try { passed = test(); }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            passed = false;
        }
        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        return passed ? 0 : 1;
    }
}
