/*
 * Checks that the homestead book's plan caps are the ruled numbers at the default book, and that
 * each dial moves its limit in the validator, at Make and Read, on the plan shelf and at the
 * drafting table. Each dialed check runs inside TableWithBook, which swaps the global
 * HomesteadBook for a dialed copy of the default rules and always puts the previous book back.
 * Fixture builders lay drawings just inside and just past a lowered cap, and TableLimit or
 * TableAllows compares the outcomes. Each failed expectation becomes a string in a list, which is
 * printed, and a group passes only when the list is empty.
 */
using System.Text.RegularExpressions;
using Belnozo.Items;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// HOMESTEAD, TABLE - part of <see cref="HomesteadSelfTest"/>: the plan caps of the
/// homestead book, checked in the validator, at Make and Read, on the plan shelf and at
/// the drafting table.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>The arm of <paramref name="switchText"/>'s switch that handles
    /// <paramref name="kind"/>, up to the next case or default label; empty when the
    /// switch has no such arm.</summary>
    private static string TableArm(string switchText, BenchKind kind)
    {
        string code = TableCode(switchText);
        // The label is matched with the Items-qualified enum name, so a switch that writes a bare
        // BenchKind has no matching arm and yields an empty string.
        string label = $"case Items.BenchKind.{kind}:";
        int start = code.IndexOf(label, StringComparison.Ordinal);
        if (start < 0) return "";
        int after = start + label.Length;
        // The search starts just after the label and, because the option is Multiline, '^' matches
        // at every line start and also at index 0. A case label on the same line right after the
        // matched one therefore ends the arm at once, leaving only the label. Otherwise the arm
        // ends at the start of the next line that opens with case or default, so its final newline
        // is kept.
        Match next = Regex.Match(code[after..], @"^[ \t]*(case\b|default[ \t]*:)", RegexOptions.Multiline);
        // When no later label exists, the arm runs to the end of the code, including whatever
        // closing text follows it.
        if (!next.Success) return code[start..];
        return code[start..(after + next.Index)];
    }

    /// <summary>Runs <paramref name="test"/> with the book <paramref name="dial"/> makes of
    /// the default rules, and adopts the previous book back whatever the test does.</summary>
    private static string? TableWithBook(Func<HomesteadRules, HomesteadRules> dial, Func<string?> test)
    {
        HomesteadRules before = HomesteadBook.Current;
        // The dial is applied to the default rules rather than to the current book, so dials never
        // stack; a dial of r => r therefore tests the default book itself.
        HomesteadBook.Adopt(dial(HomesteadRules.Default));
        // The finally restores the earlier book even when the test throws, so one failing check
        // cannot leave a dialed book in force for later ones.
        try { return test(); }
        finally { HomesteadBook.Adopt(before); }
    }

    /// <summary><paramref name="count"/> floor blocks laid row by row over the grid.</summary>
    private static FreeBuilding TableBlocks(int count)
    {
        FreeBuilding made = new();
        // The index fills a whole 48 by 48 layer before y rises: x is i mod 48, z is (i / 48) mod
        // 48, and y is i / 2304. For example, i = 100 lands at x 4, y 0, z 2. Each index gets its
        // own cell, so 100 and 101 blocks differ by exactly one block in the bottom layer.
        for (int i = 0; i < count; i++) made.SetBlock(i % 48, i / (48 * 48), (i / 48) % 48, "FLOOR");
        return made;
    }

    /// <summary>A small cottage with <paramref name="count"/> plank detail cells added.</summary>
    private static FreeBuilding TableDetail(int count)
    {
        FreeBuilding made = TableCottage(8);
        // Detail cells start at 80 on x and z and at 20 on y, a hundred to a row: i = 150 lands at
        // (130, 20, 81). Each of the first million indexes gets a distinct cell.
        for (int i = 0; i < count; i++) made.SetQuarter(80 + (i % 100), 20 + i / 10000, 80 + (i / 100) % 100, "PLANK");
        return made;
    }

    /// <summary>A wall with <paramref name="doors"/> door openings through it.</summary>
    private static FreeBuilding TableWall(int doors)
    {
        FreeBuilding made = new();
        // The wall runs along z at x = 5, forty-four cells long and four high (y 0 to 3), so every
        // door below is cut through standing wall.
        for (int x = 0; x < 44; x++) for (int y = 0; y <= 3; y++) made.SetBlock(5, y, x, "WALL");
        for (int d = 0; d < doors; d++)
        {
            string refusal;
            // Doors sit at z = 2, 5, 8, 11 and so on, each one cell wide and spanning y 1 to 2,
            // with two wall cells between neighbours. A refused door throws, because a limit check
            // is meaningless if the fixture holds fewer doors than asked.
            if (!made.AddDoor(new StructureDoor { X0 = 5, X1 = 5, Y0 = 1, Y1 = 2, Z0 = 2 + d * 3, Z1 = 2 + d * 3 }, out refusal))
                throw new InvalidOperationException($"the fixture's door {d} was refused: {refusal}");
        }
        return made;
    }

    /// <summary><paramref name="count"/> single blocks that touch nothing: two blocks
    /// apart in both directions.</summary>
    private static FreeBuilding TableIsolated(int count)
    {
        FreeBuilding made = new();
        for (int i = 0; i < count; i++)
        {
            // Twenty-four blocks to a row, two cells apart: i = 23 sits at x 46, and i = 24 starts
            // the next row at y 2. With a one-cell gap on both axes no two blocks touch, so each
            // one is its own separate piece.
            int column = i % 24, row = i / 24;
            made.SetBlock(column * 2, row * 2, 0, "FLOOR");
        }
        return made;
    }

    /// <summary><paramref name="count"/> blocks of four materials scattered over the grid
    /// by a fixed pseudo-random sequence.</summary>
    private static FreeBuilding TableNoisy(int count)
    {
        FreeBuilding made = new();
        string[] materials = { "FLOOR", "WALL", "ROOF", "FRAME" };
        // The fixed seed makes the 2,000-block fixture the same on every run; the uint arithmetic
        // wraps modulo 2^32.
        uint state = 12345u;
        for (int k = 0; k < count;)
        {
            state = state * 1664525u + 1013904223u;
            // Different bit slices of the one state give x and z in 0 to 47 and y in 0 to 23, and
            // the top bits pick one of the four materials.
            int x = (int)((state >> 8) % 48u), y = (int)((state >> 14) % 24u), z = (int)((state >> 4) % 48u);
            // k advances only when SetBlock returns true, so the fixture ends after count accepted
            // placements, not after count attempts.
            if (made.SetBlock(x, y, z, materials[(int)((state >> 26) % 4u)])) k++;
        }
        return made;
    }

    /// <summary>One-dial refusals: a drawing inside the cap (<paramref name="inside"/>)
    /// validates, one past it (<paramref name="over"/>) is refused with
    /// <paramref name="phrase"/> in the validator and with the same reason at
    /// <see cref="PlayerPlans.Make"/>, the document past the cap does not read and the
    /// document inside it does.</summary>
    private static string? TableLimit(string dial, FreeBuilding inside, FreeBuilding over, string phrase)
    {
        // The order matters: the inside drawing must pass first, so that a refusal of the over
        // drawing can be blamed on the cap.
        string? withIn = PlayerPlans.Problem(inside);
        if (withIn != null) return $"{dial}: a drawing inside the limit is refused ('{withIn}')";
        string? past = PlayerPlans.Problem(over);
        if (past == null) return $"{dial}: a drawing past the limit is a plan";
        if (!past.Contains(phrase, StringComparison.Ordinal))
            return $"{dial}: past the limit it is refused with '{past}', which does not say {phrase}";
        string? refusedMake;
        // Make must return no plan, and its refusal must equal the validator's text exactly, not
        // merely mention the phrase.
        if (PlayerPlans.Make(over, "x", 0, out refusedMake) != null || refusedMake != past)
            return $"{dial}: Make does not refuse the drawing past the limit with the validator's reason ('{refusedMake}')";
        // The canonical document of the over drawing must also be refused by Read. The inside
        // document must then read, which shows that Read enforces the cap too, not just that it
        // refuses everything.
        if (Belnozo.Items.PlayerPlans.Read(PlayerPlans.Canonical(over), out _) != null)
            return $"{dial}: the document of a drawing past the limit reads";
        if (Belnozo.Items.PlayerPlans.Read(PlayerPlans.Canonical(inside), out string? readRefusal) == null)
            return $"{dial}: the document of a drawing inside the limit is refused ('{readRefusal}')";
        return null;
    }

    /// <summary>A bad drawing the raised dial lets through: the validator passes it and
    /// Make keeps it.</summary>
    private static string? TableAllows(string dial, string drawing)
    {
        // The drawing is looked up by name among TableBadDrawings; First throws if no entry
        // carries that name, so a misspelt name fails loudly.
        FreeBuilding made = TableBadDrawings().First(b => b.Item1 == drawing).Item3();
        string? refusal = PlayerPlans.Problem(made);
        if (refusal != null) return $"{dial}: {drawing} is still refused ('{refusal}')";
        // A null from Make means the plan was not kept, even though the validator has just passed
        // it.
        if (PlayerPlans.Make(made, "x", 0, out string? kept) == null)
            return $"{dial}: {drawing} is a plan but Make will not keep it ('{kept}')";
        return null;
    }

    /// <summary>The plan caps of the homestead book: at the default book they are the
    /// ruled numbers, and each dial moves the limit it governs in the validator, on the
    /// plan shelf and at the drafting table.</summary>
    private static int TableDials()
    {
        int fails = 0;
        fails += Check("the plan caps are the BOOK'S ten dials (HR2, review M1): at the default book they are the ruled numbers, and moving each - plans kept, the grid's width, depth and height, blocks, detail cells, doors, boxes, packed bytes, unpacked bytes - moves the limit it governs in the validator, both ways: a cap lowered refuses a drawing the default accepts and a cap raised accepts one the default refuses, whole and in the bench's voice", () =>
        {
            List<string> wrong = [];
            void Note(string? problem) { if (problem != null) wrong.Add(problem); }
            // Under the identity dial this compares every public cap with its ruled number.
            // FirstOrDefault reports only the first mismatch, or null when all ten agree.
            Note(TableWithBook(r => r, () => new (string name, int now, int truth)[]
            {
                ("MaxPlans", PlayerPlans.MaxPlans, 24),
                ("MaxBlocks", PlayerPlans.MaxBlocks, 12_000),
                ("MaxDetail", PlayerPlans.MaxDetail, 20_000),
                ("MaxDoors", PlayerPlans.MaxDoors, 8),
                ("MaxBoxes", PlayerPlans.MaxBoxes, 6_000),
                ("MaxPackedBytes", PlayerPlans.MaxPackedBytes, 65_536),
                ("MaxDocumentChars", PlayerPlans.MaxDocumentChars, 262_144),
                ("GridX", PlayerPlans.GridX, 48),
                ("GridZ", PlayerPlans.GridZ, 48),
                ("GridY", PlayerPlans.GridY, 64),
            }.Where(n => n.now != n.truth).Select(n => $"at the default book {n.name} is {n.now:N0}, the ruled number is {n.truth:N0}").FirstOrDefault()));
            // The fixtures are built inside the lambda, so they are made while the dialed book is
            // in force. 100 blocks fill rows 0 to 2 of the bottom layer, and 101 adds one more.
            Note(TableWithBook(r => r with { MaxPlanBlocks = 100 }, () => TableLimit("MaxPlanBlocks = 100",
                TableBlocks(100), TableBlocks(101), "100 BLOCKS AT MOST")));
            // 13,000 is above the default 12,000, so a 12,001-block drawing that the default
            // refuses must now be kept.
            Note(TableWithBook(r => r with { MaxPlanBlocks = 13_000 }, () => TableAllows("MaxPlanBlocks = 13,000", "12,001 blocks")));
            Note(TableWithBook(r => r with { MaxPlanQuarterCells = 50 }, () => TableLimit("MaxPlanQuarterCells = 50",
                TableDetail(50), TableDetail(51), "50 DETAIL CELLS AT MOST")));
            Note(TableWithBook(r => r with { MaxPlanQuarterCells = 25_000 }, () => TableAllows("MaxPlanQuarterCells = 25,000", "20,001 detail cells")));
            Note(TableWithBook(r => r with { MaxPlanDoors = 3 }, () => TableLimit("MaxPlanDoors = 3",
                TableWall(3), TableWall(4), "3 DOORS AT MOST")));
            Note(TableWithBook(r => r with { MaxPlanDoors = 12 }, () => TableAllows("MaxPlanDoors = 12", "a ninth door")));
            Note(TableWithBook(r => r with { MaxPlanBoxes = 19 }, () => TableLimit("MaxPlanBoxes = 19",
                TableIsolated(19), TableIsolated(20), "SEPARATE PIECES")));
            Note(TableWithBook(r => r with { MaxPlanBoxes = 7_000 }, () => TableAllows("MaxPlanBoxes = 7,000", "6,001 separate pieces")));
            // Only the X dimension may change; Z and Y must stay at 48 and 64.
            Note(TableWithBook(r => r with { PlanGridX = 30 }, () =>
                PlayerPlans.GridX != 30 || PlayerPlans.GridZ != 48 || PlayerPlans.GridY != 64
                    ? $"PlanGridX = 30 gives the grid {PlayerPlans.GridX} x {PlayerPlans.GridZ} x {PlayerPlans.GridY}" : null));
            // Coordinates count from zero, so 29 is the last column inside a 30-wide grid and 30
            // is the first outside it.
            Note(TableWithBook(r => r with { PlanGridX = 30 }, () => TableLimit("PlanGridX = 30",
                TableCell(29, 0, 0), TableCell(30, 0, 0), "STANDS INSIDE 30 X 48 BLOCKS AND 64 HIGH")));
            Note(TableWithBook(r => r with { PlanGridZ = 30 }, () => TableLimit("PlanGridZ = 30",
                TableCell(0, 0, 29), TableCell(0, 0, 30), "STANDS INSIDE 48 X 30 BLOCKS AND 64 HIGH")));
            Note(TableWithBook(r => r with { PlanGridY = 30 }, () => TableLimit("PlanGridY = 30",
                TableCell(0, 29, 0), TableCell(0, 30, 0), "STANDS INSIDE 48 X 48 BLOCKS AND 30 HIGH")));
            Note(TableWithBook(r => r with { PlanGridX = 30 }, () =>
            {
                // Detail x 119 must pass and 120 must be refused under a 30-block grid, so the
                // grid cap has to reach detail cells as well as blocks.
                FreeBuilding inset = TableCottage(8); inset.SetQuarter(119, 20, 80, "PLANK");
                FreeBuilding through = TableCottage(8); through.SetQuarter(120, 20, 80, "PLANK");
                return TableLimit("PlanGridX = 30 (detail)", inset, through, "STANDS INSIDE 30 X 48 BLOCKS AND 64 HIGH");
            }));
            Note(TableWithBook(r => r with { PlanGridX = 30 }, () =>
            {
                // SetUpperMark's refusal text is discarded, so success is read from UpperMark. A
                // null mark is reported with the FLOOR prefix as a broken fixture, not as a cap
                // failure.
                FreeBuilding inset = TableCottage(8); inset.SetUpperMark(new BuildingFloorMark { Y = 4, X0 = 11, X1 = 29, Z0 = 11, Z1 = 14 }, out _);
                FreeBuilding through = TableCottage(8); through.SetUpperMark(new BuildingFloorMark { Y = 4, X0 = 11, X1 = 30, Z0 = 11, Z1 = 14 }, out _);
                return inset.UpperMark != null && through.UpperMark != null
                    ? TableLimit("PlanGridX = 30 (floor mark)", inset, through, "STANDS INSIDE 30 X 48 BLOCKS AND 64 HIGH") : "FLOOR: the fixture's floor marks were refused";
            }));
            Note(TableWithBook(r => r with { PlanGridZ = 30 }, () =>
            {
                FreeBuilding inset = TableCottage(8); inset.SetUpperMark(new BuildingFloorMark { Y = 4, X0 = 11, X1 = 14, Z0 = 11, Z1 = 29 }, out _);
                FreeBuilding through = TableCottage(8); through.SetUpperMark(new BuildingFloorMark { Y = 4, X0 = 11, X1 = 14, Z0 = 11, Z1 = 30 }, out _);
                return inset.UpperMark != null && through.UpperMark != null
                    ? TableLimit("PlanGridZ = 30 (floor mark)", inset, through, "STANDS INSIDE 48 X 30 BLOCKS AND 64 HIGH") : "FLOOR: the fixture's floor marks were refused";
            }));
            // a book that draws the grid larger than the forge's own is held to the forge's grid
            Note(TableWithBook(r => r with { PlanGridX = 100, PlanGridZ = 100, PlanGridY = 100 }, () =>
                PlayerPlans.GridX != 48 || PlayerPlans.GridZ != 48 || PlayerPlans.GridY != 64
                || PlayerPlans.Read(TableDoc("[[60,60,0,0,0,0,\"FLOOR\"]]", "[]", "[]", "null", "1", ""), out _) != null
                    ? "a book that draws the plan larger than the forge's grid is not held to the forge's grid" : null));
            // The order of the || terms matters: off is only read after the first Read has failed,
            // which is when its refusal text is expected.
            Note(TableWithBook(r => r with { PlanGridX = 30 }, () =>
                PlayerPlans.Read(TableDoc("[[30,30,0,0,0,0,\"FLOOR\"]]", "[]", "[]", "null", "1", ""), out string? off) != null ||
                !off!.Contains("OFF THE GRID", StringComparison.Ordinal) ||
                PlayerPlans.Read(TableDoc("[[29,29,0,0,0,0,\"FLOOR\"]]", "[]", "[]", "null", "1", ""), out string? inside) == null
                    ? "PlanGridX = 30 does not hold a document to it" : null));
            // The noisy fixture is built outside any dial, and then kept under the default book to
            // measure its packed size.
            FreeBuilding noisy = TableNoisy(2000);
            SavedPlan? stored = null;
            Note(TableWithBook(r => r, () =>
            {
                stored = PlayerPlans.Make(noisy, "noisy", 0, out string? scrap);
                return stored == null ? $"the noisy fixture did not keep ('{scrap}')" : null;
            }));
            if (stored != null)
            {
                SavedPlan kept = stored;
                // Packed is base64 text, so its decoded length is the real byte count that the
                // packed cap is held to.
                int packedBytes = Convert.FromBase64String(kept.Packed).Length;
                int textBytes = PlayerPlans.UnpackText(kept.Packed, out _).Length;
                // Both sizes must exceed 1,025 so that the cap set one below them still stays
                // above the book's smallest cap of 1,024.
                if (packedBytes <= 1025 || textBytes <= 1025)
                    wrong.Add($"FLOOR: the fixture plan packs to {packedBytes:N0} bytes of {textBytes:N0} - it must be over the book's smallest caps (1,024) to be cut");
                else
                {
                    // The pairs pin an inclusive boundary: with a packed size of 3,000, a cap of
                    // 2,999 must refuse the plan and a cap of 3,000 must accept it.
                    Note(TableWithBook(r => r with { MaxPackedBytes = packedBytes - 1 }, () =>
                        PlayerPlans.Problem(noisy) == null
                            ? $"MaxPackedBytes = {packedBytes - 1:N0}: a plan packing to {packedBytes:N0} bytes is still a plan" : null));
                    Note(TableWithBook(r => r with { MaxPackedBytes = packedBytes }, () =>
                        PlayerPlans.Problem(noisy) is { } refusal
                            ? $"MaxPackedBytes = {packedBytes:N0}: a plan packing to {packedBytes:N0} bytes is refused ('{refusal}')" : null));
                    Note(TableWithBook(r => r with { MaxUnpackedBytes = textBytes - 1 }, () =>
                        PlayerPlans.Problem(noisy) == null
                            ? $"MaxUnpackedBytes = {textBytes - 1:N0}: a plan of {textBytes:N0} characters is still a plan" : null));
                    Note(TableWithBook(r => r with { MaxUnpackedBytes = textBytes }, () =>
                        PlayerPlans.Problem(noisy) is { } refusal
                            ? $"MaxUnpackedBytes = {textBytes:N0}: a plan of {textBytes:N0} characters is refused ('{refusal}')" : null));
                }
            }
            // The shelf checks return their first problem, or null when all pass.
            Note(TableDialShelf());
            foreach (string problem in wrong) Console.WriteLine("    " + problem);
            return wrong.Count == 0;
        });
        fails += Check("the book's plan dials reach the table (HR2, review M1): a stroke past the block cap, the door cap or the plan's grid is taken back whole with the book's number said, a stroke inside them is laid, and NEW PLAN is refused when the plans kept reach the book's number", () =>
        {
            List<string> wrong = [];
            void Note(string? problem) { if (problem != null) wrong.Add(problem); }
            // A static local function, so it captures nothing. The rig is created after the dialed
            // book is adopted and is disposed before TableWithBook restores the old book.
            static string? AtTable(string dial, Func<HomesteadRules, HomesteadRules> book, Func<TableRig, string?> test) =>
                TableWithBook(book, () =>
                {
                    using TableRig rig = new(true);
                    rig.Forge.OpenedAtTable();
                    string? problem = test(rig);
                    return problem == null ? null : $"{dial}: {problem}";
                });
            Note(AtTable("MaxPlanBlocks = 50", r => r with { MaxPlanBlocks = 50 }, rig =>
            {
                // A stroke from (0,0,0) to (9,0,5) covers 10 by 6 cells, 60 blocks, past the cap
                // of 50. It must lay nothing, name the cap in the status and leave Struck at zero,
                // so the stroke is taken back whole.
                rig.Forge.StrokeForChecks("block", (0, 0, 0), (9, 0, 5));
                if (rig.Forge.DesignForChecks.BlockCount != 0 || !rig.Forge.StatusForChecks.Contains("50 BLOCKS", StringComparison.Ordinal) || rig.Struck != 0)
                    return $"a stroke of 60 blocks past a cap of 50 was laid, moved the pencil or did not say the cap ('{rig.Forge.StatusForChecks}', {rig.Forge.DesignForChecks.BlockCount} stand)";
                // Shrunk to 10 by 4, the stroke covers 40 blocks, which are within the cap, so
                // exactly 40 must stand and Struck must reach one.
                rig.Forge.StrokeForChecks("block", (0, 0, 0), (9, 0, 3));
                if (rig.Forge.DesignForChecks.BlockCount != 40 || rig.Struck != 1)
                    return $"a stroke of 40 blocks inside a cap of 50 was not laid ({rig.Forge.DesignForChecks.BlockCount} stand)";
                return null;
            }));
            Note(AtTable("MaxPlanDoors = 2", r => r with { MaxPlanDoors = 2 }, rig =>
            {
                FreeBuilding design = rig.Forge.DesignForChecks;
                // The wall is set directly on the design, not stroked, so only the door strokes
                // are subject to the table's checks.
                for (int z = 0; z < 20; z++) for (int y = 0; y <= 3; y++) design.SetBlock(5, y, z, "WALL");
                rig.Forge.StrokeForChecks("door", (5, 1, 2), (5, 2, 2));
                rig.Forge.StrokeForChecks("door", (5, 1, 6), (5, 2, 6));
                if (design.Doors.Count != 2)
                    return $"the second door of two was refused ({design.Doors.Count} marked): {rig.Forge.StatusForChecks}";
                // Doors at z 2 and 6 fill a cap of two, so the third at z 10 must be refused with
                // the cap named and the count left at two.
                rig.Forge.StrokeForChecks("door", (5, 1, 10), (5, 2, 10));
                if (design.Doors.Count != 2 || !rig.Forge.StatusForChecks.Contains("2 DOORS", StringComparison.Ordinal))
                    return $"a third door was marked past a cap of two, or the cap is not said ({design.Doors.Count}: '{rig.Forge.StatusForChecks}')";
                return null;
            }));
            Note(AtTable("PlanGridX = 30", r => r with { PlanGridX = 30 }, rig =>
            {
                // Columns 25 to 35 are eleven blocks, crossing the 30-wide grid at column 30, so
                // the whole row must be refused.
                rig.Forge.StrokeForChecks("block", (25, 0, 0), (35, 0, 0));
                if (rig.Forge.DesignForChecks.BlockCount != 0 || !rig.Forge.StatusForChecks.Contains("30 X 48", StringComparison.Ordinal) || rig.Struck != 0)
                    return $"a row past the grid was laid, moved the pencil or did not say the grid ('{rig.Forge.StatusForChecks}', {rig.Forge.DesignForChecks.BlockCount} stand)";
                // Columns 25 to 29 are five blocks, all inside the grid.
                rig.Forge.StrokeForChecks("block", (25, 0, 0), (29, 0, 0));
                if (rig.Forge.DesignForChecks.BlockCount != 5 || rig.Struck != 1)
                    return $"a row inside the grid was not laid ({rig.Forge.DesignForChecks.BlockCount} stand)";
                return null;
            }));
            Note(TableWithBook(r => r with { MaxDraftedPlans = 1 }, () =>
            {
                using TableRig rig = new(true);
                rig.Forge.OpenedAtTable();
                // The plan is saved straight to the shelf. The table is then opened again, so NEW
                // PLAN is tried with one plan already kept under a cap of one.
                rig.Shelf.Save(TableCottage(8), "Only", null, out _);
                rig.Forge.OpenedAtTable();
                rig.Forge.NewPlanForChecks();
                return rig.Forge.DesignForChecks == null ? null : "MaxDraftedPlans = 1: NEW PLAN opens a board when the player already keeps one";
            }));
            foreach (string problem in wrong) Console.WriteLine("    " + problem);
            return wrong.Count == 0;
        });
        return fails;
    }

    /// <summary>
    /// One FLOOR block at the given cell: the smallest drawing that can sit on either side of a
    /// grid edge.
    /// </summary>
    private static FreeBuilding TableCell(int x, int y, int z)
    { FreeBuilding made = new(); made.SetBlock(x, y, z, "FLOOR"); return made; }

    /// <summary>The kept-plans dial on the real plan shelf, in an empty directory: a cap
    /// of three keeps three plans, says it is full and refuses a fourth with the number;
    /// a shelf of five files lists three under that cap; a cap raised to thirty keeps
    /// twenty-five.</summary>
    private static string? TableDialShelf()
    {
        // Each scenario uses its own subdirectory of this temporary directory, so one scenario's
        // files never count toward another's cap. The finally cleans the directory even when a
        // check returns early.
        string dir = TableTemp("dialshelf");
        try
        {
            {
                string? tooMany = TableWithBook(
                    r => r with { MaxDraftedPlans = 3 },
                    () =>
                    {
                        PlanShelf beyond = new(Path.Combine(dir, "three"), 0);
                        // Save returns null when it refuses, with the reason in its out value.
                        for (int i = 0; i < 3; i++)
                            if (beyond.Save(TableCell(i, 0, 0), $"P{i}", null, out string? refused) == null)
                                return $"MaxDraftedPlans = 3: plan {i + 1} is refused ('{refused}')";
                        if (!beyond.Full) return "MaxDraftedPlans = 3: a shelf of three does not say it is full";
                        // The fourth save must fail, and its reason must name 3 PLANS; numbered is
                        // only read once Save has returned null.
                        if (beyond.Save(TableCell(9, 0, 0), "Fourth", null, out string? numbered) != null
                            || !numbered!.Contains("3 PLANS", StringComparison.Ordinal))
                            return "MaxDraftedPlans = 3: a fourth plan is kept, or the number is not said ('" + numbered + "')";
                        return null;
                    });
                if (tooMany != null) return tooMany;
                // five files saved at the default book list three once the cap is lowered to three
                PlanShelf five = new(Path.Combine(dir, "five"), 0);
                // The five files are saved under whatever book is current, outside any dial.
                for (int i = 0; i < 5; i++) five.Save(TableCell(i, 0, 0), $"Q{i}", null, out _);
                string? downwards = TableWithBook(r => r with { MaxDraftedPlans = 3 }, () =>
                {
                    // A fresh shelf over the same directory is loaded under a cap of three and
                    // must list exactly three of the five files on disk.
                    PlanShelf legacy = new(Path.Combine(dir, "five"), 0);
                    legacy.Load();
                    return legacy.All.Count == 3 ? null : $"MaxDraftedPlans = 3: a shelf of five files lists {legacy.All.Count}";
                });
                if (downwards != null) return downwards;
                return TableWithBook(
                    r => r with { MaxDraftedPlans = 30 },
                    () =>
                    {
                        PlanShelf raised = new(Path.Combine(dir, "thirty"), 0);
                        // Twenty-five plans exceed the default ruled number of 24, so all of them
                        // must be kept under a cap of thirty.
                        for (int i = 0; i < 25; i++)
                            if (raised.Save(TableCell(i, 0, 0), $"R{i}", null, out string? refused) == null)
                                return $"MaxDraftedPlans = 30: plan {i + 1} is refused ('{refused}')";
                        return null;
                    });
            }
        }
        finally { TableClean(dir); }
    }

    /// <summary>The footprint of the named structure, or null when the library has none.</summary>
    private static (int x, int z)? TableSizeOf(string name)
    {
        StructureDefinition? found = StructureLibrary.Find(name);
        // A structure the library cannot find gives null rather than a zero footprint.
        if (found == null) return null;
        return (found.SizeX, found.SizeZ);
    }

    /// <summary>The shape of the world's drafter's office.</summary>
    private static DrafterOffices.Shape TableOfficeShape()
    {
        DrafterOffices.Shape? shape = DrafterOffices.ShapeOf(StructureLibrary.Find(DrafterOffices.Structure));
        // A missing office shape is a broken world, so this throws instead of returning a default
        // shape.
        if (shape == null) throw new InvalidOperationException("the world has no drafter's office with a front door");
        return shape.Value;
    }
}
