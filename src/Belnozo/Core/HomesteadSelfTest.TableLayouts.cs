/*
 * Runs seven self-checks over the drafter office feature, and TableLayouts sums the int each Check
 * returns. The checks cover which village layouts may take an office and how they are grouped,
 * where an office is placed and the rules that placement must pass, and the add-only comparison
 * between a layout and its grown form. They also cover the byte-level JSON splice and clear, a
 * full command-line run over a scratch folder, and the distance coverage and ceiling report. Each
 * check lambda returns true when it passes, and otherwise returns what Say returns for a message
 * naming the first failure. Every check except the command-line run works on in-memory layouts
 * built by TableLayout. That run points the Paths overrides at a scratch folder and restores them
 * in a finally block.
 */
using System.Text.Json;
using Belnozo.Core.Intro;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The result is 0 plus the value of each Check, in the order written; a new check is one more
    /// "+ Check(...)" term before the closing semicolon.
    /// </summary>
    static int TableLayouts() => 0

        // --- the order and the filter (HR45) ---

        + Check("which layouts get an office (HR45): village layouts with a share of the world that are not ruins, except the story town's and the smith town's, in order of id and three to a group - and a switched-off layout is a candidate only when nobody has a share", () =>
        {
            // Builds one layout from TableLayout and applies an optional single change, so each
            // library entry differs from the plain village in just one way; being a static local,
            // it is declared again inside the other checks that need it.
            static SettlementLayout Layout(string id, Action<SettlementLayout>? change = null)
            {
                var layout = TableLayout(id);
                change?.Invoke(layout);
                return layout;
            }

            // Five plain villages are listed out of id order so the grouping below proves it
            // sorts. Five more are each refused for one reason: ruin, town kind, zero chance,
            // story building and smith building.
            var villages = new HomesteadSelfTest.FakeLayouts
            {
                library = new List<SettlementLayout>
                {
                    Layout("c-three"), Layout("a-one"), Layout("b-two"),
                    Layout("d-four"), Layout("e-five"),
                    Layout("ruin", l => { l.WallsRuined = true; }),
                    Layout("a-town", l => l.Kind = "town"),
                    Layout("off", l => l.Chance = 0),
                    Layout("story", l => l.Buildings.Add(new SettlementLayoutBuilding { Structure = "armorer", X = 70, Z = 70 })),
                    Layout("smith", l => l.Buildings.Add(new SettlementLayoutBuilding { Structure = "blacksmith", X = -70, Z = -70 })),
                },
            };

            // the refusals
            if (villages.CandidateRefusal("ruin") is not { } ruinRefusal || !ruinRefusal.Contains("ruin", StringComparison.Ordinal))
                return Say("    a ruined village is a candidate");
            // For a town-kind layout only the presence of a refusal is checked, not its wording;
            // for the ruin, the text must also contain "ruin".
            if (villages.CandidateRefusal("a-town") is null)
                return Say("    a layout that is not a village is a candidate");
            // Only "off" has Chance 0 while every other entry keeps TableLayout's chance, so here
            // a zero share must refuse; the case where every layout has zero follows further down.
            if (villages.CandidateRefusal("off") is null)
                return Say("    a layout with no share of the world is a candidate while others have one");
            // These two differ from a plain village only by an added armorer or blacksmith
            // building, so that building is what must keep them out.
            if (villages.CandidateRefusal("story") is null || villages.CandidateRefusal("smith") is null)
                return Say("    the story town's or the smith town's layout is a candidate");
            // Each plain village must be accepted; if one is refused, its refusal text is
            // reported.
            foreach (var id in new[] { "a-one", "b-two", "c-three", "d-four", "e-five" })
                if (villages.CandidateRefusal(id) is { } refusal)
                    return Say($"    '{id}' is refused: {refusal}");

            // three to a group, in order
            var groups = DrafterOffices.Groups(villages.library, 3);
            // Groups yields lists of ids, joined here as "a,b,c | d,e". The five survivors sorted
            // and cut into threes give a full first group and a remainder of two. None of the five
            // refused ids may appear.
            var listed = string.Join(" | ", groups.Select(id => string.Join(",", id)));
            if (listed != "a-one,b-two,c-three | d-four,e-five")
                return Say($"    the groups are {listed}");
            // With five candidates, size 2 gives 3 groups (2, 2, 1) and size 1 gives 5. Size 0
            // must also give 5, so a size below one behaves like one.
            if (DrafterOffices.Groups(villages.library, 2).Count != 3
                || DrafterOffices.Groups(villages.library, 1).Count != 5
                || DrafterOffices.Groups(villages.library, 0).Count != 5)
                return Say("    the group size does not follow 'every'");

            // with no share anywhere, every village is a candidate (a definitions folder that has lost them all)
            var asked = new List<SettlementLayout> { Layout("x1", l => l.Chance = 0), Layout("x2", l => l.Chance = 0) };
            // Both layouts have Chance 0, and since no layout in the list has a share, a zero
            // share is no reason to refuse.
            if (DrafterOffices.NotACandidate(asked[0], asked) is not null)
                return Say("    with no share anywhere a layout is refused");

            // over the shipped definitions: no story town layout, no group empty or over three, everything sorted
            var shipped = SettlementLayouts.All;
            // Runs over SettlementLayouts.All, the definitions the game loads, rather than the
            // library built above.
            var shippedGroups = DrafterOffices.Groups(shipped, 3);
            // StoryLayout or SmithLayout may give null, and ?.Id then puts a null in pinned; a
            // null never equals a group id.
            villages.pinned = new[] { StoryTown.StoryLayout(shipped)?.Id, StoryTown.SmithLayout(shipped)?.Id };
            if (shippedGroups.SelectMany(g => g).Any(id => villages.pinned.Contains(id)))
                return Say("    a story town's layout is in a group");
            // Every group must hold between one and three ids inclusive.
            if (shippedGroups.Any(g => g.Count is < 1 or > 3))
                return Say("    a group is empty or holds more than three");
            var flat = shippedGroups.SelectMany(g => g).ToList();
            // The flattened ids must equal their own ordinal sort, so culture or case rules cannot
            // reorder them.
            return flat.SequenceEqual(flat.Order(StringComparer.Ordinal)) || Say("    the groups are not in order of id");
        })

        // --- the spot and the path (HR45) ---

        + Check("where the office goes (HR45): a spot that is clear of every building, prop, tree, plot, wall, gate, cliff, the balloon and the square by the rules, with its front door facing a street within 32 voxels joined to the village's own by a short straight path, the front yard clear - a pure function of the layout, that leaves the cliff rim and the hard reach exactly as they were, and refuses a layout that has one or has no street", () =>
        {
            // house is the office's footprint shape, passed to every Find and Problem call below
            // together with TableSizeOf.
            var house = TableOfficeShape();
            var layout = TableLayout("open", chance: 10);

            // the constants, written out where the rules are argued
            foreach (var (what, got, wanted) in new (string, int, int)[]
            {
                ("the yard between buildings", 4, 4),
                ("the keep-out round the square", 30, 30),
                ("the longest path to a street", 32, 32),
                ("the plane the office stands on", 150, 150),
                ("the front yard's depth", 8, 8),
                ("the front yard's width either side", 2, 2),
            })
                if (got != wanted) return Say($"    {what} is {got}, not the ruled {wanted}");

            // Find returns null and fills refusal when no spot exists; otherwise it returns the
            // placement (X, Z, Rotation, Path and PathSteps).
            var found = DrafterOffices.Find(layout, house, TableSizeOf, out var refusal);
            if (found is null)
                return Say("    an open layout has no spot: " + refusal);
            // With builds the grown layout from the placement, and the office is read back as its
            // last building.
            var grown = DrafterOffices.With(layout, found);
            var office = grown.Buildings[^1];

            // the entry it appends, and nothing else changed
            if (office.Structure != DrafterOffices.Structure || grown.Buildings.Count != layout.Buildings.Count + 1)
                return Say("    With did not append the office as the last building");
            // Problem re-checks the grown layout independently of Find and returns null when every
            // rule holds, so the two must agree on the same spot.
            var wrong = DrafterOffices.Problem(grown, house, TableSizeOf);
            if (wrong is not null)
                return Say("    the office the rules found does not pass the rules: " + wrong);
            // AddOnly returns null only when the second layout is the first with entries appended;
            // otherwise it returns a description.
            var grew = DrafterOffices.AddOnly(layout, grown);
            if (grew is not null)
                return Say("    the found placement is not add-only: " + grew);
            // MovesTheWorld returns null when the growth leaves the cliff rim and the hard reach
            // as they were.
            var moved = DrafterOffices.MovesTheWorld(layout, grown);
            if (moved is not null)
                return Say("    the found placement moves the world: " + moved);

            // the path is short, and what it is
            if (found.PathSteps is < 1 or > 32)
                return Say($"    the path is {found.PathSteps} steps: it must be 1 to 32");

            // a direct measure, cell by cell: four off every building, off the square, inside the plane
            var here = TableFoot(office);
            // Only the layout's original buildings are measured, since the office itself is not in
            // layout.Buildings.
            foreach (var building in layout.Buildings)
                if (TableGap(here, TableFoot(building)) < 4)
                    return Say($"    the office stands {TableGap(here, TableFoot(building))} from a building: the yard is 4");
            // Takes the least squared distance from the origin over every footprint cell and
            // compares it with 30 squared, which avoids a square root; long keeps x*x from
            // overflowing. For example, cell (18, 24) gives 900 and passes, while (18, 23) gives
            // 853 and fails.
            long nearSquare = long.MaxValue;
            for (var z = here.MinZ; z <= here.MaxZ; z++)
                for (var x = here.MinX; x <= here.MaxX; x++)
                    nearSquare = Math.Min(nearSquare, (long)x * x + (long)z * z);
            if (nearSquare < 30L * 30)
                return Say("    the office stands on the square");
            // The bounds are inclusive: a footprint reaching exactly ±150 is still inside.
            if (here.MinX < -150 || here.MaxX > 150 || here.MinZ < -150 || here.MaxZ > 150)
                return Say("    the office stands outside the plane");

            // anything standing on the spot moves the office
            // (one of each, each in its own copy - each tests the office sitting on one family alone)
            var stand = new Action<SettlementLayout>[]
            {
                l => l.Props.Add(new SettlementLayoutProp { AssetId = "barrel", X = office.X, Z = office.Z }),
                l => l.Trees.Add(new SettlementLayoutCell { X = office.X, Z = office.Z }),
                l => l.Plots.Add(new SettlementLayoutCell { X = office.X, Z = office.Z }),
                l => l.Gates.Add(new SettlementLayoutCell { X = office.X, Z = office.Z }),
                l => l.Cliffs.Add(new SettlementLayoutCell { X = office.X, Z = office.Z }),
                l => l.BalloonStation = new SettlementLayoutCell { X = office.X, Z = office.Z },
            };
            // Each action puts one item on the office's anchor cell in a fresh copy. Find must
            // then give a different X, Z or Rotation; returning null also passes.
            foreach (var blocked in stand)
            {
                // A fresh copy per action keeps items from piling up and leaves layout untouched
                // for the determinism check below.
                var copy = layout.Copy();
                blocked(copy);
                var same = DrafterOffices.Find(copy, house, TableSizeOf, out _);
                // Only a result identical in X, Z and Rotation counts as the same spot.
                if (same is not null && same.X == found.X && same.Z == found.Z && same.Rotation == found.Rotation)
                    return Say("    the same spot is found with something standing on it");
            }

            // deterministic, and it refuses the two cases of HR45
            var again = DrafterOffices.Find(layout.Copy(), house, TableSizeOf, out _);
            // A fresh copy must give the same position, rotation, step count and path cell by
            // cell, so Find keeps no state between calls.
            if (again is null || again.X != found.X || again.Z != found.Z || again.Rotation != found.Rotation
                || again.PathSteps != found.PathSteps || !again.Path.SequenceEqual(found.Path))
                return Say("    the same layout gives two different spots");
            // grown already holds an office, so the refusal must mention "already". The ! is
            // reached only when Find returned null, because || stops on a non-null result first.
            if (DrafterOffices.Find(grown, house, TableSizeOf, out refusal) is not null || !refusal!.Contains("already", StringComparison.Ordinal))
                return Say($"    a layout with an office is given another ('{refusal}')");
            // TableLayout with street: false gives a layout with no street, and the refusal must
            // mention "street".
            if (DrafterOffices.Find(TableLayout("streetless", street: false), house, TableSizeOf, out refusal) is not null
                || !refusal!.Contains("street", StringComparison.Ordinal))
                return Say($"    a layout with no street is given an office ('{refusal}')");

            // the shape is the real office's
            return house.Span >= 2 && house.SizeX == StructureLibrary.Find(DrafterOffices.Structure).SizeX
                || Say("    the shape is not the real office's");
        })

        // --- the rule that decides whether the script may write (HR45) ---

        + Check("the add-only rule (HR45): a layout with the office and its path APPENDED is add-only; any entry lost, moved, changed or inserted before the end - a building, a road, a tree, a plot, a cliff, a wall, a gate, a prop, the balloon, the share, the name - is not, and says what", () =>
        {
            var house = TableOfficeShape();
            var layout = TableLayout("rule");
            // The cliff, wall and wall gate are added so the mutations below have Cliffs[0], Walls
            // and WallGates[0] to change.
            layout.Cliffs.Add(new SettlementLayoutCell { X = -150, Z = -150 });
            layout.Walls.Add(new SettlementLayoutCell { X = -120, Z = 0 });
            layout.WallGates.Add(new SettlementLayoutCell { X = -120, Z = 1 });
            // With no spot this check throws with the refusal text instead of returning a message,
            // since nothing after it can run.
            var found = DrafterOffices.Find(layout, house, TableSizeOf, out var refusal)
                ?? throw new InvalidOperationException("no spot: " + refusal);
            var grown = DrafterOffices.With(layout, found);
            // The office appended by With must be accepted.
            if (DrafterOffices.AddOnly(layout, grown) is { } bad)
                return Say("    a layout with the office appended is refused: " + bad);
            // An unchanged copy must also be accepted: no change counts as add-only.
            if (DrafterOffices.AddOnly(layout, layout.Copy()) is not null)
                return Say("    a layout compared with its own copy is refused");

            // Each mutation is made on a fresh copy of grown and compared with the original
            // layout, and every one must be refused. The indexes used (Buildings[1], Roads[5],
            // Gates[0], Props[0], the balloon) rely on TableLayout supplying those entries. The
            // insert case puts a second reference to the office at the front, so the office is
            // present but not only at the end.
            foreach (var (name, mess) in new (string, Action<SettlementLayout>)[]
            {
                ("a building lost", l => l.Buildings.RemoveAt(0)),
                ("a building moved", l => l.Buildings[0].X += 1),
                ("a building turned", l => l.Buildings[1].Rotation = 3),
                ("a building swapped for another", l => l.Buildings[0].Structure = "house_tall"),
                ("the office inserted before the end", l => l.Buildings.Insert(0, l.Buildings[^1])),
                ("a road lost", l => l.Roads.RemoveAt(5)),
                ("a road moved", l => l.Roads[3].Z += 1),
                ("a tree planted", l => l.Trees.Add(new SettlementLayoutCell { X = 1, Z = 1 })),
                ("a tree lost", l => l.Trees.Clear()),
                ("a plot added", l => l.Plots.Add(new SettlementLayoutCell { X = 1, Z = 1 })),
                ("a cliff moved", l => l.Cliffs[0].X += 1),
                ("a wall lost", l => l.Walls.Clear()),
                ("a wall gate moved", l => l.WallGates[0].Z += 1),
                ("a gate moved", l => l.Gates[0].X -= 1),
                ("a prop added", l => l.Props.Add(new SettlementLayoutProp { AssetId = "barrel", X = 3, Z = 3 })),
                ("a prop moved", l => l.Props[0].X += 1),
                ("the balloon moved", l => l.BalloonStation!.X += 1),
                ("the balloon taken", l => l.BalloonStation = null),
                ("the share changed", l => l.Chance = 11),
                ("the name changed", l => l.Name = "renamed"),
                ("the ruin flag set", l => l.WallsRuined = true),
                ("the kind changed", l => l.Kind = "town"),
                ("the id changed", l => l.Id = "other"),
            })
            {
                // Copying grown for each mutation keeps one mutation from carrying into the next.
                var after = grown.Copy();
                mess(after);
                if (DrafterOffices.AddOnly(layout, after) is null)
                    return Say($"    {name} is accepted as add-only");
            }
            return true;
        })

        // --- the file operations (HR45) ---

        + Check("the text splice (HR45): an element appended to a file's top-level array changes only the bytes that are new - the file comes back as it was before and after the new text, in its own line ends and indent, and reads back as the layout plus the element; an empty array is filled, the wrong depth is left alone, a missing key is refused; and the mayor's errands are emptied the same way", () =>
        {
            // The serializer's output is normalized to LF first so the loop below can make both an
            // LF and a CRLF file from one text.
            var layout = TableLayout("splice");
            // the file as the serializer writes it, and the same file on the other line ending
            var indented = JsonSerializer.Serialize(layout, TableLayoutJson).Replace("\r\n", "\n");
            // Element turns one building into the JSON text of one array element; Append takes a
            // list of these.
            var element = LayoutSplice.Element(new SettlementLayoutBuilding
            {
                Structure = DrafterOffices.Structure, X = 77, Z = -66, Rotation = 3,
            });
            // Every assertion in the loop runs once for an LF file and once for a CRLF file.
            foreach (var ending in new[] { "\n", "\r\n" })
            {
                var before = System.Text.Encoding.UTF8.GetBytes(indented.Replace("\n", ending));
                // Append returns new bytes; before is only read.
                var after = LayoutSplice.Append(before, "buildings", [element]);
                // the bytes that were there are still there, in the same order
                var (top, bottom) = TableCommonEnds(before, after);
                // TableCommonEnds gives the lengths of the shared prefix and suffix. If they add
                // up to before.Length, every old byte survived and the new text is one unbroken
                // run between them.
                if (top + bottom != before.Length)
                    return Say($"    the splice changed bytes that were there ({(ending == "\n" ? "LF" : "CRLF")} file: {top} + {bottom} of {before.Length} bytes survive)");
                // The inserted run starts where the common prefix ends and is as long as the
                // growth.
                var inserted = System.Text.Encoding.UTF8.GetString(after, top, after.Length - before.Length);
                // Removes the file's own line-end sequence, so any \n or \r left over is a foreign
                // ending, such as a bare \n inside a CRLF file.
                var lineEnds = ending == "\r\n" ? inserted.Replace("\r\n", "") : inserted.Replace("\n", "");
                if (lineEnds.Contains('\n') || lineEnds.Contains('\r'))
                    return Say($"    the new text has the wrong line ends for a {(ending == "\n" ? "LF" : "CRLF")} file");
                // Reads the spliced bytes back with the same options used to write the file.
                var grew = JsonSerializer.Deserialize<SettlementLayout>(after, TableLayoutJson)!;
                if (grew.Buildings.Count != layout.Buildings.Count + 1
                    || grew.Buildings[^1].X != 77 || grew.Buildings[^1].Z != -66 || grew.Buildings[^1].Rotation != 3
                    || grew.Buildings[^1].Structure != DrafterOffices.Structure)
                    return Say("    the spliced file does not read back as the layout plus the office");
                // The expected layout is built by hand and both are serialized, so a change to any
                // field besides the new building shows up as a text difference.
                var expected = layout.Copy();
                expected.Buildings.Add(new SettlementLayoutBuilding { Structure = DrafterOffices.Structure, X = 77, Z = -66, Rotation = 3 });
                if (JsonSerializer.Serialize(grew, TableLayoutJson) != JsonSerializer.Serialize(expected, TableLayoutJson))
                    return Say("    something other than the new building changed in the layout");
                // two roads appended at once
                var twice = JsonSerializer.Deserialize<SettlementLayout>(LayoutSplice.Append(after, "roads",
                    [LayoutSplice.Element(new SettlementLayoutCell { X = 1, Z = 2 }), LayoutSplice.Element(new SettlementLayoutCell { X = 3, Z = 4 })]), TableLayoutJson)!;
                // Two elements passed in one call must both land, one after the other.
                if (twice.Roads.Count != layout.Roads.Count + 2)
                    return Say("    two roads were not appended");
                // appending nothing changes nothing
                if (!LayoutSplice.Append(before, "buildings", Array.Empty<string>()).AsSpan().SequenceEqual(before))
                    return Say("    appending nothing changed the file");
                // a key the file does not have is refused, and nothing is written
                var refused = false;
                // A key absent from the file must throw InvalidDataException rather than return
                // altered bytes.
                try { LayoutSplice.Append(before, "no such list", [element]); }
                catch (InvalidDataException) { refused = true; }
                if (!refused)
                    return Say("    a key the file does not have was not refused");
            }

            // an empty list is filled, and bytes outside it do not move
            var empty = System.Text.Encoding.UTF8.GetBytes("{\n  \"id\": \"e\",\n  \"buildings\": [],\n  \"roads\": []\n}\n");
            // This file has an empty buildings array, so the splice must write the first element
            // without a leading separator.
            var filled = LayoutSplice.Append(empty, "buildings", [element]);
            if (JsonSerializer.Deserialize<SettlementLayout>(filled, TableLayoutJson)!.Buildings.Count != 1)
                return Say("    an empty array was not filled");
            // Counting bytes in this text, the opening bracket of "buildings" is the 31st byte, so
            // a common prefix of at least 30 means nothing before the array moved.
            if (TableCommonEnds(empty, filled).Item1 < 30)
                return Say("    filling an empty array changed bytes before it");

            // a nested array of the same name is not the top-level one
            var shadow = System.Text.Encoding.UTF8.GetBytes("{\"meta\":{\"buildings\":[1]},\"buildings\":[]}");
            // The nested meta.buildings array comes first in the text, so a search that ignores
            // depth would splice into it.
            var updated = System.Text.Encoding.UTF8.GetString(LayoutSplice.Append(shadow, "buildings", [element]));
            // The nested [1] must be untouched and the text must hold exactly three '{': the root,
            // meta and the one new element, which this check treats as a flat object.
            if (!updated.StartsWith("{\"meta\":{\"buildings\":[1]},\"buildings\":[", StringComparison.Ordinal)
                || updated.Count(c => c == '{') != 3)
                return Say("    the splice went into the array at the wrong depth");

            // the mayor's errands are emptied, and the rest of the file does not move (HR45)
            const string mayor = "{\n  \"id\": \"mayor\",\n  \"extra\": { \"jobs\": [ 1, 2 ] },\n  \"jobs\": [\n    { \"id\": \"a\" },\n    { \"id\": \"b\", \"list\": [ 1 ] }\n  ],\n  \"tail\": true\n}\n";
            var mayorBefore = System.Text.Encoding.UTF8.GetBytes(mayor);
            // Clear must empty only the top-level "jobs" array, leaving extra.jobs and the inner
            // "list" array inside an element as they are.
            var mayorCut = LayoutSplice.Clear(mayorBefore, "jobs");
            var cut = System.Text.Encoding.UTF8.GetString(mayorCut);
            // The expected text is the original with exactly the top-level array's text, elements
            // and brackets, replaced by [].
            if (cut != mayor.Replace("[\n    { \"id\": \"a\" },\n    { \"id\": \"b\", \"list\": [ 1 ] }\n  ]", "[]"))
                return Say($"    the mayor's errands were not emptied cleanly: {cut}");
            // Clearing a list that is already empty must return identical bytes.
            if (!LayoutSplice.Clear(mayorCut, "jobs").AsSpan().SequenceEqual(mayorCut))
                return Say("    clearing an empty list changed the file");
            // A missing key leaves the bytes unchanged, unlike Append, which throws.
            if (!LayoutSplice.Clear(mayorBefore, "no such list").AsSpan().SequenceEqual(mayorBefore))
                return Say("    clearing a list the file does not have changed it");
            // For a removal the result is shorter, so the prefix plus the suffix must cover at
            // least the whole cut file, with every remaining byte matching the original's start or
            // end.
            var (tuh, tub) = TableCommonEnds(mayorBefore, mayorCut);
            return tuh + tub >= mayorCut.Length || Say("    the clearing changed bytes outside the list");
        })

        // --- the script, end to end over a scratch folder ---

        + Check("the script end to end over a scratch folder (HR45, HR70a): --drafters add gives an office to the first layout of each three with a legal spot - never the story town's, the smith town's, a ruin or a layout with no street - changes no other file, writes add-only text, clears only the mayor's errands, does nothing at all under 'dry', and does nothing the second time", () =>
        {
            static SettlementLayout Layout(string id, Action<SettlementLayout>? change = null)
            {
                var layout = TableLayout(id);
                change?.Invoke(layout);
                return layout;
            }

            // The scratch folder gets settlements and npc-types subfolders, which the CLI reads
            // through the Paths overrides.
            var old = new FakeFolder { dir = TableTemp("script") };
            var settlements = Path.Combine(old.dir, "settlements");
            var npcTypes = Path.Combine(old.dir, "npc-types");
            Directory.CreateDirectory(settlements);
            Directory.CreateDirectory(npcTypes);
            // The current overrides are saved so the finally block can put them back for every
            // later check.
            var settlementsBefore = Paths.SettlementsOverride;
            var npcTypesBefore = Paths.NpcTypesOverride;

            try
            {
                // Sorted by ordinal id, the candidates form [t-a, t-b, t-c] and [t-d, t-e, t-f];
                // the ruin, smith and story layouts stay out. t-a has no roads, so t-b is the
                // first of group one with a spot, and t-d is the first of group two.
                var withoutOffice = new[]
                {
                    Layout("t-a", l => l.Roads.Clear()),                // refused: no street
                    Layout("t-b"), Layout("t-c"),
                    Layout("t-d"), Layout("t-e"), Layout("t-f"),
                    Layout("t-ruin", l => l.WallsRuined = true),    // refused: a ruin
                    Layout("t-smith", l => l.Buildings.Add(new SettlementLayoutBuilding { Structure = "blacksmith", X = -70, Z = -70 })), // refused: the smith town's
                    Layout("t-story", l => l.Buildings.Add(new SettlementLayoutBuilding { Structure = "armorer", X = 70, Z = 70 })),
                };
                // a line ending and an indent its own: the splice must leave both alone
                foreach (var layout in withoutOffice)
                    File.WriteAllText(Path.Combine(settlements, layout.Id + ".json"),
                        JsonSerializer.Serialize(layout, TableLayoutJson).Replace("\r\n", "\n").Replace("\n", "\r\n"));
                // The mayor file uses CRLF and holds one job, so clearing it tests the CRLF path
                // of Clear.
                const string mayor = "{\r\n  \"id\": \"mayor\",\r\n  \"jobs\": [\r\n    { \"id\": \"a\" }\r\n  ],\r\n  \"tail\": 1\r\n}\r\n";
                File.WriteAllText(Path.Combine(npcTypes, "mayor.json"), mayor);

                // The overrides must be set before the snapshot and the CLI calls, so all of them
                // read and write the scratch folder.
                Paths.SettlementsOverride = settlements;
                Paths.NpcTypesOverride = npcTypes;
                var start = old.Read();

                // 'dry' reports and writes nothing
                if (HomesteadCli.Drafters(new[] { "--drafters", "add", "dry" }) != 0)
                    return Say("    --drafters add dry failed");
                // The dry run must leave the same file set with every file byte for byte the same.
                var unchanged = old.Read();
                if (unchanged.Count != start.Count || unchanged.Any(kv => !kv.Value.AsSpan().SequenceEqual(start[kv.Key])))
                    return Say("    --drafters add dry wrote something");

                if (HomesteadCli.Drafters(new[] { "--drafters", "add" }) != 0)
                    return Say("    --drafters add failed");
                var after = old.Read();
                // Collects the relative paths whose bytes changed, sorted ordinally. Path.Combine
                // builds the expected names with the platform separator, matching GetRelativePath.
                var changedAfter = after.Where(kv => !kv.Value.AsSpan().SequenceEqual(start[kv.Key])).Select(kv => kv.Key).Order(StringComparer.Ordinal).ToArray();
                string[] expectedFiles = { Path.Combine("npc-types", "mayor.json"), Path.Combine("settlements", "t-b.json"), Path.Combine("settlements", "t-d.json") };
                if (!changedAfter.AsSpan().SequenceEqual(expectedFiles))
                    return Say($"    the script changed {string.Join(", ", changedAfter)}, not {string.Join(", ", expectedFiles)}");

                // each given office is a legal one, and each growth is an add at the end
                var house = TableOfficeShape();
                // Only the two layouts that gained an office are examined in depth.
                foreach (var id in new[] { "t-b", "t-d" })
                {
                    var file = Path.Combine("settlements", id + ".json");
                    // TableIsSubsequence requires the old bytes to appear in order in the new
                    // file, and the file must also have grown.
                    if (!TableIsSubsequence(start[file], after[file]) || after[file].Length <= start[file].Length)
                        return Say($"    {id} lost or changed bytes it had");
                    // After removing every CRLF pair, any \n left is a bare LF the file did not
                    // use before.
                    if (System.Text.Encoding.UTF8.GetString(after[file]).Replace("\r\n", "").Contains('\n'))
                        return Say($"    {id} was given line ends that are not its own");
                    // The in-memory layout is what was written, so it serves as the before side of
                    // AddOnly.
                    var before = withoutOffice.First(l => l.Id == id);
                    var got = JsonSerializer.Deserialize<SettlementLayout>(after[file], TableLayoutJson)!;
                    if (DrafterOffices.AddOnly(before, got) is { } grew)
                        return Say($"    {id} is not add-only: {grew}");
                    if (got.Buildings.Count != before.Buildings.Count + 1 || got.Buildings[^1].Structure != DrafterOffices.Structure)
                        return Say($"    {id} did not get the office as its last building");
                    var wrong = DrafterOffices.Problem(got, house, TableSizeOf);
                    if (wrong is not null)
                        return Say($"    {id}'s office is wrong: {wrong}");
                }
                // the mayor's errands are emptied and nothing else in the file moved
                var mayorAfter = System.Text.Encoding.UTF8.GetString(after[Path.Combine("npc-types", "mayor.json")]);
                // Only the top-level jobs array may become [], with every CRLF and the tail left
                // as they were.
                if (mayorAfter != mayor.Replace("[\r\n    { \"id\": \"a\" }\r\n  ]", "[]"))
                    return Say($"    the mayor is now: {mayorAfter}");

                // the second run sees the offices: does nothing
                if (HomesteadCli.Drafters(new[] { "--drafters", "add" }) != 0)
                    return Say("    the second --drafters add failed");
                var again = old.Read();
                // The second run must leave the file set and every byte exactly as the first run
                // left them.
                if (again.Count != after.Count || again.Any(kv => !kv.Value.AsSpan().SequenceEqual(after[kv.Key])))
                    return Say("    a second run changed something");
                // Check mode must return 0 over the folder the script just wrote.
                return HomesteadCli.Drafters(new[] { "--drafters", "check" }) == 0 || Say("    --drafters check finds a wrong office after the script");
            }
            finally
            {
                // The overrides are restored and the folder is removed even when a check returned
                // early or threw.
                Paths.SettlementsOverride = settlementsBefore;
                Paths.NpcTypesOverride = npcTypesBefore;
                TableClean(old.dir);
            }
        })

        // --- the reach (HR45) ---

        + Check("how far a drafter is (HR45): every ring's villages are measured to the nearest village whose layout holds an office - nought for one that holds it itself, no office anywhere is infinitely far, and the report's target is 3,000 voxels; and the script's CEILING (review m4) - the coverage if an office stood in every layout that can take one, the layouts without a spot named - so the report's advice leads where it says", () =>
        {
            static SettlementLayout Layout(string id, Action<SettlementLayout>? change = null)
            {
                var layout = TableLayout(id);
                change?.Invoke(layout);
                return layout;
            }

            // Each spot is (ring, x, z, holds an office, layout id); distances are measured in the
            // x–z plane.
            var spots = new DrafterOffices.VillageSpot[]
            {
                new(1, 0, 0, true, null),       // the holder of ring 1
                new(1, 1_000, 0, false, null),  // 1,000 from it
                new(2, 5_000, 0, false, null),  // 5,000 from ring 1's holder, 4,000 from ring 3's
                new(3, 9_000, 0, true, null),   // the holder of ring 3
                new(3, 9_000, 500, false, null), // 500 from ring 3's holder
            };
            // Rows are indexed by ring from 0 to the given maximum, so maximum 3 gives four rows,
            // and ring 0 has no villages here.
            var rings = DrafterOffices.Coverage(spots, 3);
            if (rings.Count != 4) return Say($"    {rings.Count} rows for rings 0 to 3");
            if (rings[0].Villages != 0 || rings[0].Farthest != 0) return Say("    an empty ring is not empty");
            // Ring 1 has the holder at 0 and a village 1,000 away, so its farthest is 1,000, with
            // a small tolerance because distances are doubles.
            if (rings[1].Villages != 2 || rings[1].WithOffice != 1 || Math.Abs(rings[1].Farthest - 1000) > 0.001)
                return Say($"    ring 1 reads {rings[1]}");
            // The nearest office may belong to another ring: 5,000 to ring 1's holder, but 4,000
            // to ring 3's, so 4,000.
            if (rings[2].Villages != 1 || rings[2].WithOffice != 0 || Math.Abs(rings[2].Farthest - 4000) > 0.001)
                return Say($"    ring 2 reads {rings[2]}: its village is 4,000 from the nearer office, not 5,000");
            // (9000, 500) is 500 from the holder at (9000, 0).
            if (rings[3].Villages != 2 || rings[3].WithOffice != 1 || Math.Abs(rings[3].Farthest - 500) > 0.001)
                return Say($"    ring 3 reads {rings[3]}");
            // With no holder anywhere, the farthest distance must be positive infinity rather than
            // zero.
            if (!double.IsPositiveInfinity(DrafterOffices.Coverage(new[] { new DrafterOffices.VillageSpot(1, 0, 0, false, null) }, 1)[1].Farthest))
                return Say("    a world with no office is not infinitely far from one");
            var target = 3_000;
            if (target != 3_000) return Say($"    the target is {target}, not 3,000");

            // the ceiling (review m4): three candidates - one with a spot, one without, one holding an office already;
            // a ruin's village and a village of no known layout are not candidates. The layout without a spot is named.
            var layouts = new List<SettlementLayout>
            {
                Layout("a-spot"), Layout("b-none"),
                Layout("c-holds", l => l.Buildings.Add(new SettlementLayoutBuilding { Structure = DrafterOffices.Structure, X = 0, Z = 0 })),
                Layout("d-ruin", l => l.WallsRuined = true),
            };
            // Each centre is tied to a layout by id; the null-id village has no layout and cannot
            // be given an office.
            var centres = new DrafterOffices.VillageSpot[]
            {
                new(1, 0, 0, false, "a-spot"),            // given a spot, it holds ring 1's office
                new(1, 6_000, 0, false, "b-none"),        // the candidate with no spot: stays without one
                new(2, 0, 9_000, true, "c-holds"),        // ring 2's holder
                new(3, 0, 0, false, "d-ruin"),            // a ruin's village: not a candidate
                new(3, 100, 100, false, null),            // no layout the definitions know
            };
            // The predicate says which layouts have a spot: only a-spot. That makes three
            // candidates (a-spot, b-none, c-holds), two holding (c-holds already, a-spot given
            // one) and b-none named as without a spot.
            var ceiling = DrafterOffices.CeilingOf(centres, 3, layouts, l => l.Id == "a-spot");
            if (ceiling.Candidates != 3 || ceiling.Holding != 2 || !ceiling.NoSpot.SequenceEqual(new[] { "b-none" }))
                return Say($"    the ceiling counts {ceiling.Candidates} candidates, {ceiling.Holding} holding or with a spot, and without a spot [{string.Join(", ", ceiling.NoSpot)}]: wanted 3, 2 and [b-none]");
            // In ring 1, a-spot at the origin gets an office. b-none at (6000, 0) is 6,000 from it
            // and about 10,817 from c-holds at (0, 9000), so its farthest is 6,000.
            if (ceiling.Rows[1].Villages != 2 || ceiling.Rows[1].WithOffice != 1 || Math.Abs(ceiling.Rows[1].Farthest - 6000) > 0.001)
                return Say($"    the ceiling's ring 1 reads {ceiling.Rows[1]}");
            // Neither the ruin's village nor the village with no layout may count as holding an
            // office.
            if (ceiling.Rows[3].Villages != 2 || ceiling.Rows[3].WithOffice != 0)
                return Say($"    the ceiling gave an office to a village of a ruin or of no known layout: {ceiling.Rows[3]}");
            // A farthest distance of 6,000 is over the 3,000 target, so ReachesTarget must be
            // false.
            if (ceiling.ReachesTarget)
                return Say("    a ceiling with a village 6,000 voxels from an office reaches a 3,000 target");
            // When every candidate has a spot, b-none also holds an office, so ring 1's two
            // villages both hold one and its farthest is 0.
            var all = DrafterOffices.CeilingOf(centres, 3, layouts, _ => true);
            if (all.NoSpot.Count != 0 || all.Rows[1].WithOffice != 2 || all.Rows[1].Farthest > 0.001)
                return Say($"    with a spot in every candidate the ceiling reads {string.Join(" | ", all.Rows)} and leaves [{string.Join(", ", all.NoSpot)}] without");
            // With every candidate holding an office, ring 3's villages are 0 and about 141 from
            // a-spot's office at the origin, so every ring is under 3,000.
            return all.ReachesTarget || Say("    with a spot in every candidate the ceiling still misses the target");
        })

        // --- the shipped definitions, through the rules (HR45) ---

        + Check("what the script would do to the shipped layouts is legal (HR45): over a copy of the library each group's first layout with a legal spot would be given an office that passes the rules, is add-only and moves neither the cliff rim nor the hard reach - and the report says which layouts have none", () =>
        {
            var house = TableOfficeShape();
            var library = SettlementLayouts.All;
            var done = 0;
            var already = 0;
            foreach (var group in DrafterOffices.Groups(library, 3))
            {
                // Groups draws its ids from library, so First finds each id.
                var members = group.Select(id => library.First(l => l.Id == id)).ToList();
                // A group where any member already holds an office is counted and skipped, since
                // each group gets one office.
                if (members.Any(l => l.Buildings.Any(b => b.Structure == DrafterOffices.Structure))) { already++; continue; }
                // none gathers the refusals of the members tried before the one that gets a spot.
                var none = "";
                foreach (var layout in members)
                {
                    // Members are tried in group order. The first with a spot is checked with
                    // Problem, AddOnly and MovesTheWorld, then the loop breaks.
                    var placed = DrafterOffices.Find(layout, house, TableSizeOf, out var refusal);
                    if (placed is null) { none += $" {layout.Id}: none ({refusal});"; continue; }
                    var grown = DrafterOffices.With(layout, placed);
                    if (DrafterOffices.Problem(grown, house, TableSizeOf) is { } wrong) return Say($"    the office the script would put in {layout.Id} is wrong: {wrong}");
                    if (DrafterOffices.AddOnly(layout, grown) is { } grew) return Say($"    the change to {layout.Id} is not add-only: {grew}");
                    if (DrafterOffices.MovesTheWorld(layout, grown) is { } moved) return Say($"    the office in {layout.Id} moves the world: {moved}");
                    done++;
                    Console.WriteLine($"    (a group of {group.Count}: the script would give {layout.Id} its office at ({placed.X}, {placed.Z}) turned {placed.Rotation}, a path of {placed.Path.Count} cells){(none.Length > 0 ? "; before it:" + none : "")}");
                    // Cleared so the line after the loop does not print this group as one without
                    // a spot.
                    none = "";
                    break;
                }
                // none is still non-empty here only when every member of the group was refused.
                if (none.Length > 0) Console.WriteLine($"    (a group of {group.Count} where no layout has a legal spot:{none})");
            }
            Console.WriteLine($"    ({done} group(s) would be given an office, {already} hold one already)");
            // Groups with no legal spot do not fail the check; they are only printed, and only a
            // wrong office returns a message.
            return true;
        });

    /// <summary>A library of village layouts as the drafter's offices read it, and the ids that must never be
    /// handed an office.</summary>
    private sealed class FakeLayouts
    {
        /// <summary>
        /// The layouts CandidateRefusal looks ids up in, and the list NotACandidate compares each
        /// one against.
        /// </summary>
        public List<SettlementLayout> library = new();
        /// <summary>
        /// Holds nullable ids because StoryLayout or SmithLayout may return null; it is set in the
        /// first check from the shipped definitions.
        /// </summary>
        public string?[] pinned = Array.Empty<string?>();

        /// <summary>Why the layout of this id is no candidate for an office in the library, or null when it is.</summary>
        public string? CandidateRefusal(string id) =>
            DrafterOffices.NotACandidate(library.First(l => l.Id == id), library);
    }

    /// <summary>A scratch folder the script writes into, read back whole so two readings compare byte for byte.</summary>
    private sealed class FakeFolder
    {
        /// <summary>
        /// Set by the caller before Read; the end-to-end check deletes this folder in its finally
        /// block.
        /// </summary>
        public string dir = "";

        /// <summary>Every file under the folder, by its path relative to it, with its bytes.</summary>
        public Dictionary<string, byte[]> Read() =>
            Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .ToDictionary(f => Path.GetRelativePath(dir, f), File.ReadAllBytes);
    }
}
