using System;
using System.IO;
using System.Linq;
using Belnozo.Items;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// THE SAME BENCH, DRAWN ONTO A CANVAS FOR NOBODY TO PLAY WITH: the shelf's list, one plan open on the
    /// board, and the naming keyboard with "-two" already typed. BW_TABLE_SHOTS says WHERE; suites that
    /// never set it pay nothing.
    /// </summary>
    private static void TableShots()
    {
        var folder = Environment.GetEnvironmentVariable("BW_TABLE_SHOTS");
        // An unset or empty variable means no shots, and then no rig, folder or world is built.
        if (folder == null || folder.Length == 0) return;
        Directory.CreateDirectory(folder);
        using var rig = new TableRig(craftingOpen: true);
        void Shoot(string name)
        {
            // Two frames: the first rebuilds the list from the shelf.
            rig.Frame(TableRig.Away);
            rig.Frame(TableRig.Away);
            var path = Path.Combine(folder, name);
            Belnozo.Rendering.UiShot.Write(rig.Ui, 1920, 1080, path, null);
            Console.WriteLine($"    (wrote {path}, {rig.Ui.QueuedForChecks().Count} quads)");
        }
        TableStockWorld(rig);
        // What the catalogue view shows when a villager can still name a shape: the pair, one each.
        rig.Who.Learn(HomesteadPlans.TrainingIdOf("cottage_small"));
        rig.Who.Learn(HomesteadPlans.TrainingIdOf("house_tall"));
        // A small shed beside the two cottages.
        var bench = new FreeBuilding();
        // kz runs along x and kx along z, so the shed is 5 blocks along x and 4 along z, starting
        // at (20, 20).
        for (var kx = 0; kx < 4; kx++) for (var kz = 0; kz < 5; kz++) bench.SetBlock(20 + kz, 0, 20 + kx, "FLOOR");
        rig.Shelf.Save(TableCottage(8), "Riverside cottage", null, out _);
        rig.Shelf.Save(TableCottage(12), "Long house", null, out _);
        rig.Shelf.Save(bench, "Garden shed", null, out _);
        // Tips show at once while the shots are taken, and the old delay comes back afterwards.
        var tipBefore = Belnozo.Rendering.Widgets.TipDelay;
        // The tip delay is a static shared by the whole process. The finally block restores it
        // even if a shot throws, so later checks still see the normal delay.
        Belnozo.Rendering.Widgets.TipDelay = 0;
        try
        {
            // The list, then one plan open on the board, then a name being typed.
            rig.Forge.OpenedAtTable();
            Shoot("table-list.png");
            rig.Forge.OpenRowForChecks(0);
            rig.Forge.ViewForChecks(0.8f, 0.52f, 1);
            Shoot("table-board.png");
            rig.Forge.StartNamingForChecks();
            const string Partial = "-two";
            // Characters are fed one at a time through OnCharacter, the same way typed input
            // arrives, so the board shows the name as typed.
            for (var i = 0; i < Partial.Length; i++) rig.Forge.OnCharacter(Partial[i]);
            Shoot("table-naming.png");
        }
        finally
        {
            Belnozo.Rendering.Widgets.TipDelay = tipBefore;
        }
    }

    /// <summary>
    /// A plan document laid out the way the bench writes it, with any part replaced and any extra
    /// property appended at the end, the way a creator hand-edits a good file on disk.
    /// </summary>
    private static string TableDoc(string blocks = "[[20,20,0,0,20,20,\"FLOOR\"]]", string detail = "[]",
        string doors = "[]", string floor = "null", string version = "1", string extra = "")
        => $"{{\"v\":{version},\"blocks\":{blocks},\"detail\":{detail},\"doors\":{doors},\"floor\":{floor}" +
            $"{extra}}}";

    /// <summary>
    /// Documents from outside the import, which is the judge of size (HR50, HR61), and stored plans read
    /// back against their address.
    /// </summary>
    private static int TableHostile()
    {
        var bad = 0;
        bad += Check("a hostile document is refused WHOLE, quickly and before it is laid (HR50, HR61): extra " +
            "properties, a wrong or missing version, a volume bomb, cells off the grid, backwards or " +
            "overlapping boxes, forbidden or unknown materials, bad boxes, doors and floor marks, a document " +
            "nested too deep, garbage - never clamped, never an exception, and the same through a plan " +
            "stored under its OWN correct address",
            () =>
        {
            (string What, string Doc, string Says)[] documents =
            {
                ("a furniture list", TableDoc(extra: ",\"furniture\":[{\"assetId\":\"bench_drafting\",\"x\":1,\"z\":1}]"), "NOTHING BUT"),
                ("a price", TableDoc(extra: ",\"price\":5000"), "NOTHING BUT"),
                ("a villager's spot", TableDoc(extra: ",\"npcSpawn\":[1,2]"), "NOTHING BUT"),
                ("a FOR SALE board", TableDoc(extra: ",\"saleSign\":{\"x\":1,\"z\":1}"), "NOTHING BUT"),
                ("guards", TableDoc(extra: ",\"guards\":[]"), "NOTHING BUT"),
                ("a shipped building's name", TableDoc(extra: ",\"name\":\"blacksmith\""), "NOTHING BUT"),
                ("version 2", TableDoc(version: "2"), "NOT A PLAN"),
                ("a version that is a string", TableDoc(version: "\"1\""), "NOT A PLAN"),
                ("a version with a fraction", TableDoc(version: "1.5"), "NOT A PLAN"),
                ("no floor property", "{\"v\":1,\"blocks\":[[20,20,0,0,20,20,\"FLOOR\"]]," +
                    "\"detail\":[],\"doors\":[]}", "NOT A PLAN"),
                ("an array for a document", "[]", "NOT A PLAN"),
                ("a string for a document", "\"plan\"", "NOT A PLAN"),
                ("null for a document", "null", "NOT A PLAN"),
                ("a number for a document", "12", "NOT A PLAN"),
                ("an empty object", "{}", "NOT A PLAN"),
                ("nothing built", TableDoc(blocks: "[]"), "NOTHING BUILT"),
                ("6,001 boxes", TableDoc(blocks:
                    "[" + string.Join(",", Enumerable.Repeat("[1,1,0,0,1,1,\"FLOOR\"]", 6001)) + "]"), "SEPARATE PIECES"),
                ("a box of 147,456 blocks", TableDoc(blocks: "[[0,47,0,63,0,47,\"FLOOR\"]]"), "BLOCKS AT MOST"),
                ("two boxes that pass the cap together", TableDoc(blocks:
                    "[[0,47,0,3,0,47,\"FLOOR\"],[0,47,4,7,0,47,\"FLOOR\"]]"), "BLOCKS AT MOST"),
                ("a detail box of nine million cells", TableDoc(detail: "[[0,191,0,255,0,191,\"PLANK\"]]"),
                    "DETAIL CELLS AT MOST"),
                ("a box off the grid by int.MaxValue", TableDoc(blocks: "[[0,2147483647,0,0,0,0,\"FLOOR\"]]"),
                    "OFF THE GRID"),
                ("a box off the grid below zero", TableDoc(blocks: "[[-5,3,0,0,0,0,\"FLOOR\"]]"),
                    "OFF THE GRID"),
                ("a box taller than the grid", TableDoc(blocks: "[[0,3,0,64,0,0,\"FLOOR\"]]"), "OFF THE GRID"),
                ("a number past an int", TableDoc(blocks: "[[0,99999999999,0,0,0,0,\"FLOOR\"]]"), "NOT A BOX"),
                ("a box that runs backwards", TableDoc(blocks: "[[5,2,0,0,0,0,\"FLOOR\"]]"), "BACKWARDS"),
                ("a hidden wall", TableDoc(blocks: "[[1,1,1,1,1,1,\"CLIP\"]]"), "NOT A PLAN MATERIAL"),
                ("hidden light", TableDoc(blocks: "[[1,1,1,1,1,1,\"GLOW\"]]"), "NOT A PLAN MATERIAL"),
                ("water", TableDoc(blocks: "[[1,1,1,1,1,1,\"WATER_BLOCK\"]]"), "NOT A PLAN MATERIAL"),
                ("a material the forge does not have", TableDoc(blocks: "[[1,1,1,1,1,1,\"NOPE\"]]"), "NOT A PLAN MATERIAL"),
                ("a material in lower case", TableDoc(blocks: "[[1,1,1,1,1,1,\"floor\"]]"), "NOT A PLAN MATERIAL"),
                ("no material", TableDoc(blocks: "[[1,1,1,1,1,1,\"\"]]"), "NOT A PLAN MATERIAL"),
                ("a detail material as a block", TableDoc(blocks: "[[1,1,1,1,1,1,\"FERN\"]]"), "NOT A BLOCK MATERIAL"),
                ("a block material as detail", TableDoc(detail: "[[1,1,8,8,1,1,\"DOOR\"]]"), "NOT A DETAIL MATERIAL"),
                ("boxes that overlap, in two materials", TableDoc(blocks:
                    "[[1,3,0,0,1,3,\"FLOOR\"],[3,5,0,0,3,5,\"WALL\"]]"), "OVERLAP"),
                ("boxes that overlap, in one", TableDoc(blocks:
                    "[[1,3,0,0,1,3,\"FLOOR\"],[3,5,0,0,3,5,\"FLOOR\"]]"), "WOULD NOT"),
                ("detail that overlaps, in two materials", TableDoc(detail:
                    "[[4,6,8,8,4,6,\"PLANK\"],[6,8,8,8,6,8,\"BRASS\"]]"), "OVERLAP"),
                ("detail that overlaps, in one", TableDoc(detail:
                    "[[4,6,8,8,4,6,\"PLANK\"],[6,8,8,8,6,8,\"PLANK\"]]"), "WOULD NOT"),
                ("a box with six parts", TableDoc(blocks: "[[1,1,0,0,1,1]]"), "NOT A BOX"),
                ("a box with eight parts", TableDoc(blocks: "[[1,1,0,0,1,1,\"FLOOR\",3]]"), "NOT A BOX"),
                ("a string for a number", TableDoc(blocks: "[[1,1,0,0,1,\"1\",\"FLOOR\"]]"), "NOT A BOX"),
                ("a fraction for a number", TableDoc(blocks: "[[1.5,1,0,0,1,1,\"FLOOR\"]]"), "NOT A BOX"),
                ("a number for the material", TableDoc(blocks: "[[1,1,0,0,1,1,5]]"), "NOT A BOX"),
                ("null for the material", TableDoc(blocks: "[[1,1,0,0,1,1,null]]"), "NOT A BOX"),
                ("a number for a box", TableDoc(blocks: "[1]"), "NOT A BOX"),
                ("an object for a box", TableDoc(blocks: "[{}]"), "NOT A BOX"),
                ("a ninth door", TableDoc(doors:
                    "[" + string.Join(",", Enumerable.Repeat("[1,1,1,2,1,1]", 9)) + "]"), "DOORS AT MOST"),
                ("a door of five numbers", TableDoc(doors: "[[1,1,1,2,1]]"), "NOT A DOOR"),
                ("a door of strings", TableDoc(doors: "[[\"a\",1,1,2,1,1]]"), "NOT A DOOR"),
                ("a door with no jambs", TableDoc(blocks: "[[20,20,0,3,20,20,\"WALL\"]]", doors:
                    "[[20,20,1,2,20,20]]"), "HINGES"),
                ("a door off the grid", TableDoc(doors: "[[99,99,1,2,1,1]]"), "OFF THE GRID"),
                ("a floor mark of four numbers", TableDoc(floor: "[4,1,1,1]"), "NOT ONE"),
                ("a floor mark that is a string", TableDoc(floor: "\"x\""), "NOT ONE"),
                ("a floor mark on the ground", TableDoc(floor: "[1,20,20,20,20]"), "GROUND FLOOR"),
                ("a floor mark with no floor", TableDoc(floor: "[5,20,20,20,20]"), "FLOOR"),
                // 30,000 x 30,000 = 900 million cells with NOTHING under them: the grid bound has to be judged
                // before any cell is walked.
                ("a floor mark across a billion cells with no floor under it", TableDoc(floor: "[5,0,30000,0,30000]"), "OFF THE GRID"),
                ("a floor mark below zero", TableDoc(floor: "[5,-5,3,0,3]"), "OFF THE GRID"),
                ("a floor mark above the grid", TableDoc(floor: "[200,1,3,1,3]"), "OFF THE GRID"),
                ("a floor mark long in x only", TableDoc(floor: "[5,0,30000,0,3]"), "OFF THE GRID"),
                ("a floor mark long in z only", TableDoc(floor: "[5,0,3,0,30000]"), "OFF THE GRID"),
                ("a floor mark below zero in z", TableDoc(floor: "[5,0,3,-5,3]"), "OFF THE GRID"),
                ("a floor mark below zero in y", TableDoc(floor: "[-1,1,3,1,3]"), "OFF THE GRID"),
                ("nested five deep", "{\"v\":1,\"blocks\":[[[[1]]]],\"detail\":[],\"doors\":[],\"floor\":null}", "NOT READABLE"),
                ("an open brace", "{", "NOT READABLE"),
                ("nothing at all", "", "NOT READABLE"),
                ("plain words", "not json", "NOT READABLE"),
                ("a NUL", "\0", "NOT READABLE"),
            };

            // THE STOPWATCH, over the whole list: refusing every one of these has to stay fast.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var (what, doc, says) in documents)
            {
                // The allocation counter is per thread, so this measures only what Read allocates
                // on this thread, one document at a time.
                var before = GC.GetAllocatedBytesForCurrentThread();
                var built = PlayerPlans.Read(doc, out var words);
                var allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                // THE MEMORY BOUND: the stopwatch cannot tell a refusal that READ the whole document from one
                // that stopped early, so what each refusal allocated is bounded too.
                if (built != null) return Say($"    {what} is read as a plan");
                // 16,000,000 bytes is well under what laying the bombs in the list would take. For
                // example, a 0..191 x 0..255 x 0..191 detail box is about 9.4 million cells, so a
                // refusal that stays under the bound stopped before walking those cells.
                if (allocated > 16_000_000)
                    return Say($"    refusing {what} allocated {allocated:N0} bytes: it was laid, or most of it, " +
                        "before it was refused");
                // Every refusal has to say something, and in upper case, which is the bench's
                // voice. An empty message fails here before the Contains check below.
                if (words.Length == 0 || words != words.ToUpperInvariant())
                    return Say($"    {what} is refused with '{words}': not said in the bench's voice");
                if (!words.Contains(says, StringComparison.Ordinal))
                    return Say($"    {what} is refused with '{words}', which does not say {says}");
                // A hostile plan stored under its OWN correct address is refused in the same words - the
                // address is only the door, the content is judged the same.
                var packed = PlayerPlans.PackText(doc);
                // PackText may return null for documents it cannot pack, such as ones too long.
                // Those skip the stored-plan path, and the refusal is still checked through Read
                // above.
                if (packed != null)
                {
                    // The id is computed from the hostile document itself, so the address check
                    // passes. The refusal then has to come from judging the content, and it must
                    // be word for word the same as Read's refusal.
                    if (PlayerPlans.Open(new SavedPlan { Id = PlayerPlans.IdOf(doc), Name = "x", Packed = packed },
                            out var asStored) != null || asStored != words)
                        return Say($"    {what} opens as a stored plan under its own address ('{asStored}')");
                }
            }
            sw.Stop();
            // 4000 ms spread across roughly seventy documents only trips when some refusal walks
            // cells or boxes it should have rejected up front. The smallest real plan must still
            // read as one block, so a reader that refuses everything cannot pass.
            return sw.ElapsedMilliseconds > 4000
                ? Say($"    refusing {documents.Length} hostile documents took {sw.ElapsedMilliseconds} ms: " +
                      "something is laid before it is checked")
                : PlayerPlans.Read(TableTinyText, out var w) is { BlockCount: 1 } || Say("    FLOOR: the smallest plan is refused: " + w);
        }) + Check("a stored plan is read back against its address (HR50, HR61): a name that is not " +
                "hp_ and sixteen hex digits, a plan under another's id, an empty or unreadable pack, a pack too " +
                "big to be one and a pack that UNPACKS to a bomb are all refused - and the bomb is read no " +
                "further than the cap", () =>
        {
            // A plan's id is 'hp_' and sixteen lower-case hex digits; any other id is refused, and so is a
            // plan stored under an id that is not its own content's.
            var good = PlayerPlans.Make(TableCottage(8), "Good", 0, out var noGood);
            if (good == null) return Say("    FLOOR: the fixture cottage is refused: " + noGood);
            // A CLICK ON NOTHING is one refusal, and the shelf says it if it is ever reached.
            if (PlayerPlans.Open(null, out var noClick) != null || noClick != "NO SUCH PLAN")
                return Say($"    a missing plan opens ('{noClick}')");
            // Each id is wrong by exactly one rule: an empty id, a missing or short or long hex
            // part, upper case in the prefix or the digits, a trailing newline or a leading space,
            // or a shipped building's name. All of them must be refused as a name before the pack
            // is looked at.
            foreach (var aid in new[] { "", "hp_", "hp_XYZ", "HP_0123456789abcdef", "hp_0123456789ABCDEF",
                "hp_0123456789abcdef0", "hp_0123456789abcde", "hp_0123456789abcdef\n",
                "cottage_small", "COTTAGE_SMALL", " hp_0123456789abcdef" })
            {
                if (PlayerPlans.Open(new SavedPlan { Id = aid, Name = "x", Packed = good.Packed }, out var w) != null ||
                    !w.Contains("NOT A PLAN'S NAME", StringComparison.Ordinal))
                    return Say($"    the id '{aid.Replace("\n", "\\n")}' is taken for a plan's ('{w}')");
            }
            // This id is well-formed but is not the hash of good's content, so only the
            // content-to-address check can refuse it.
            if (PlayerPlans.Open(new SavedPlan { Id = "hp_0123456789abcdef", Name = "x", Packed = good.Packed }, out var wrong) != null ||
                !wrong.Contains("NOT ITS CONTENT", StringComparison.Ordinal))
                return Say($"    a plan under another plan's address opens ('{wrong}')");
            foreach (var (what, packed, says) in new (string What, string Packed, string Says)[]
            {
                ("an empty pack", "", "EMPTY"),
                ("no pack", null!, "EMPTY"),
                ("a pack that is not base64", "!!! not base64 !!!", "NOT READABLE"),
                ("a pack that is not Brotli", Convert.ToBase64String(
                    Enumerable.Range(0, 200).Select(i => (byte)(i * 31 + 7)).ToArray()), "NOT READABLE"),
                ("a pack longer than 64 KB", Convert.ToBase64String(new byte[100_000]), "TOO BIG"),
            })
            {
                // good.Id is a valid address, so each refusal here comes from the pack itself: an
                // empty pack, undecodable base64, a non-Brotli stream, or a pack over the 64 KB
                // packed cap.
                if (PlayerPlans.Open(new SavedPlan { Id = good.Id, Name = "x", Packed = packed }, out var w) != null ||
                    !w.Contains(says, StringComparison.Ordinal))
                    return Say($"    {what} opens, or is refused with '{w}' and not {says}");
            }
            // The cap is judged INSIDE the unpack, which stops the STREAM where it reaches it - so refusing a
            // bomb that fits inside the packed cap reads no further than the unpacked one.
            string? bomb = null;
            // Zero-filled megabytes shrink to a few bytes each under Brotli. Trying 64 MB first
            // and halving keeps the biggest bomb that still fits the packed cap, so the unpack has
            // the most it could be made to read. If none fits, the check below has nothing to
            // prove and says so as a FLOOR failure.
            foreach (var blocks in new[] { 64, 32, 16, 8 })
            {
                using var raw = new System.IO.MemoryStream();
                // The Brotli stream is disposed before the bytes are copied out, so its final
                // block is flushed into raw. leaveOpen keeps raw readable after that disposal.
                using (var on = new System.IO.Compression.BrotliStream(raw,
                    System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
                {
                    var row = new byte[1024 * 1024];
                    for (var i = 0; i < blocks; i++) on.Write(row, 0, row.Length);
                }
                var candidate = Convert.ToBase64String(raw.ToArray());
                // Base64 turns every 3 bytes into 4 characters, so a packed cap of N bytes allows
                // about N*4/3 characters of text. For example, a cap of 65,536 bytes allows about
                // 87,381 characters. A candidate that fits this bound passes the size check on the
                // packed form and reaches the unpack, which is where the cap under test is judged.
                if (candidate.Length <= PlayerPlans.MaxPackedBytes * 4 / 3) { bomb = candidate;
                    break; }
            }
            if (bomb == null)
                return Say("    FLOOR: no Brotli bomb fits inside the packed cap, which proves nothing " +
                    "about the unpacked one");
            var before = GC.GetAllocatedBytesForCurrentThread();
            var opened = PlayerPlans.UnpackText(bomb, out var refused);
            var cost = GC.GetAllocatedBytesForCurrentThread() - before;
            if (opened != null || !refused.Contains("UNPACKS TO MORE", StringComparison.Ordinal))
                return Say("    a pack that unpacks to megabytes is read ('" + refused + "')");
            // The bound is far below the megabytes the bomb unpacks to. A refusal that allocates
            // more than 3,000,000 bytes has read much of the stream past the document cap before
            // stopping.
            if (cost > 3_000_000)
                return Say($"    refusing the bomb allocated {cost:N0} bytes: it was read well past the " +
                    $"{PlayerPlans.MaxDocumentChars:N0}-character cap");
            // The good plan has to open, and its unpacked text has to hash back to its own id.
            // Without this, an Open that refuses everything would pass every check above.
            return PlayerPlans.Open(good, out var back) != null && PlayerPlans.IdOf(
                PlayerPlans.UnpackText(good.Packed, out _)!) == good.Id || Say("    the good plan does not open ('" + back + "')");
        });
        return bad;
    }
}
