/*
 * Runs the checks for the fine canvas that world bosses are drawn on, and compares it with the
 * plain creature canvas at every stage: painting and marking limits, the blueprint's Detail field,
 * JSON and packed files, migration stamps, the seed sculptor, part splitting, pruning, the frame's
 * pivot and world scale, and how the fallback weak point is picked. Each check passes a
 * description and a bool-returning body to Check, and the values Check returns are summed. A body
 * reports its first failure through Say and returns that result. Some bodies are methods on a
 * State or an ixa instance, and both are built over the same scratch directory.
 */
using System.Text.Json;
using Belnozo.Core.WorldBoss;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class WorldBossSelfTest
{
    /// <summary>
    /// Runs every canvas check in order and returns the sum of what Check returned for each one.
    /// Most bodies are lambdas that build designs in memory. The rest are handed to State, ixa or
    /// sibling methods, and these also receive the scratch directory.
    /// </summary>
    private static int CanvasChecks(string scratch)
    {
        // State carries the scratch directory, and its root is filled in just below before any
        // delegated State body runs.
        var state = new State { scratch = scratch };
        var canvas = new ixa { scratch = scratch };
        // Accumulates the value Check returns for each check, and this sum is the method's result.
        int f = 0;
        // Set before the first Check so that every State body sees a root.
        state.root = SourceRoot();
        // Pins the fine canvas at twice the plain one on each axis. At detail 2 the middle is 32
        // (half of 64 slices) and there are 8 foot rows. At detail 1 the middle is 16 with 4 foot
        // rows.
        f += Check("a detail-2 design is a 128 x 128 x 64 canvas whose middle is still " +
                   "the middle of its model volume - and a detail-1 design is, to the cell, " +
                   "the 64 x 64 x 32 it always was", () =>
        {
            var boss = new MobDesign(2);
            var plain = new MobDesign();
            if (boss.Detail != 2 || boss.CanvasWidth != 128 || boss.CanvasHeight != 128 ||
                boss.CanvasSlices != 64 || boss.CanvasMiddle != 32 || boss.CanvasFootRows != 8)
                return Say($"    the fine canvas is {boss.CanvasWidth} x {boss.CanvasHeight} x {boss.CanvasSlices}, " +
                           $"middle {boss.CanvasMiddle}, {boss.CanvasFootRows} foot rows");
            if (plain.Detail != 1 || plain.CanvasWidth != 64 || plain.CanvasHeight != 64 ||
                plain.CanvasSlices != 32 || plain.CanvasMiddle != 16 || plain.CanvasFootRows != 4)
                return Say($"    the plain canvas is {plain.CanvasWidth} x {plain.CanvasHeight} x {plain.CanvasSlices}");
            // The test expects an out-of-range detail to be held to the range: 7 reads as 2 and 0
            // reads as 1.
            if (new MobDesign(7).Detail != 2 || new MobDesign(0).Detail != 1)
                return Say("    a detail outside 1..MaxDetail is not held to it");
            // For each detail the model volume is d x 2d x 2d chunks. ChunkCellOf must send three
            // canvas points to matching volume cells: the origin to 0,0,0, the canvas middle to
            // vx*16,0,vz*16, and the far canvas corner to the volume's last cell. At detail 2 that
            // means 32,0,64 and 63,127,127.
            foreach (int d in new[] { 1, 2 })
            {
                (int vx, int vy, int vz) = MobDesign.ModelChunks(d);
                var one = new MobDesign(d);
                if (vx != d || vy != 2 * d || vz != 2 * d)
                    return Say($"    ModelChunks({d}) is {(vx, vy, vz)}");
                (int lo, int lv, int li) = MobDesign.ChunkCellOf(one.CanvasWidth / 2, 0, one.CanvasMiddle);
                if (lo != vx * 16 || li != vz * 16 || lv != 0)
                    return Say($"    at detail {d} the middle lands at {lo},{lv},{li}, not the volume's {vx * 16},0,{vz * 16}");
                (int hi, int hv, int hh) = MobDesign.ChunkCellOf(one.CanvasWidth - 1, one.CanvasHeight - 1, one.CanvasSlices - 1);
                if (hi != vx * 32 - 1 || hv != vy * 32 - 1 || hh != vz * 32 - 1)
                    return Say($"    at detail {d} the far corner lands at {hi},{hv},{hh}, not the volume's last cell");
                (int o0, int o1, int o2) = MobDesign.ChunkCellOf(0, 0, 0);
                if (o0 != 0 || o1 != 0 || o2 != 0) return Say($"    the origin lands at {o0},{o1},{o2}");
            }
            // Paint returns whether the block was taken. The corner 127,127,63 is the last legal
            // cell, so it must be accepted even on an empty design.
            if (!boss.Paint(127, 127, 63, MobMaterial.HairBlack))
                return Say("    the very first block was refused at the far corner of the fine canvas");
            // Each probe steps one cell past a single edge (x, y, slice, or x below zero), so
            // every bound is tested on its own.
            if (boss.Paint(128, 127, 63, MobMaterial.HairBlack) || boss.Paint(127, 128, 63, MobMaterial.HairBlack) ||
                boss.Paint(127, 127, 64, MobMaterial.HairBlack) || boss.Paint(-1, 127, 63, MobMaterial.HairBlack))
                return Say("    a block was accepted past the edge of the fine canvas");
            if (plain.Paint(64, 0, 0, MobMaterial.HairBlack) || plain.Paint(0, 64, 0, MobMaterial.HairBlack) ||
                plain.Paint(0, 0, 32, MobMaterial.HairBlack))
                return Say("    the plain canvas took a block past its edge");
            if (!plain.Paint(63, 63, 31, MobMaterial.HairBlack))
                return Say("    the plain canvas refused its own corner");
            // A box dragged past the corner clamps to it: 100..127 on both
            // axes, less the block already standing at the corner.
            int filled = boss.Fill(100, 100, 300, 300, 63, MobMaterial.HairBlack);
            if (filled != 28 * 28 - 1 || boss.Cells.Keys.Any(c => c.X > 127 || c.Y > 127 || c.S > 63))
                return Say($"    a box dragged past the corner filled {filled} blocks, not {28 * 28 - 1}");
            // Plain slice 31 is 64 x 64 = 4096 cells, and the block painted at 63,63,31 above is
            // already there. The fill therefore adds 4095 even though the box is dragged to 200.
            if (plain.Fill(0, 0, 200, 200, 31, MobMaterial.HairBlack) != 4095 ||
                plain.Cells.Keys.Any(c => c.X > 63 || c.Y > 63))
                return Say("    the plain canvas's box strayed past its edge");
            // Slice 63 now holds the 783 filled blocks plus the corner block, which is 784 =
            // 28*28. Recolour and erase must each report that many, and the erase must leave the
            // design empty.
            if (boss.Recolour(0, 0, 500, 500, 63, MobMaterial.Iron) != 28 * 28 ||
                boss.EraseRegion(0, 0, 500, 500, 63) != 28 * 28)
                return Say("    recolour or erase did not cover exactly the blocks on the fine canvas's slice");
            return boss.Cells.Count != 0
                ? Say($"    {boss.Cells.Count} blocks stand after the whole slice was erased")
                : true;
        });
        // Checks where marks may go, using the foot-row count of each canvas and the outward rule
        // for joints.
        f += Check("a hand needs the rows above the feet (eight on the fine canvas, four on the" +
                   " plain), a foot the bottom row, and a weak point or joint marks at the far" +
                   " corner", () =>
        {
            var boss = new MobDesign(2);
            // Paints a column at x=60 through every row 0..127 on slice 30. The loop variable is
            // named z but is passed as the row.
            for (int z = 0; z < 128; z++) boss.Paint(60, z, 30, MobMaterial.HairBlack);
            // Paints the top row from x=60 to 127. The variable named y is passed as the column,
            // which gives the arm joints something to reach outward along.
            for (int y = 60; y < 128; y++) boss.Paint(y, 127, 30, MobMaterial.HairBlack);
            // Rows 0..7 are the eight foot rows of the fine canvas, so row 7 must refuse a hand
            // and row 8 must take it.
            if (boss.MarkHand(60, 7, 30))
                return Say("    a hand went on row 7 of the fine canvas - the eighth row from the ground is the first");
            if (!boss.MarkHand(60, 8, 30))
                return Say("    a hand was refused on row 8 of the fine canvas");
            if (!boss.MarkFoot(60, 0, 30) || boss.MarkFoot(60, 1, 30))
                return Say("    the foot rule moved off the bottom row");
            if (!boss.MarkWeakPoint(127, 127, 30)) return Say("    a weak point was refused at the far corner");
            // At x=100 painted blocks continue out to 127 along row 127, so the joint is accepted.
            // At x=20 nothing lies to its left because painting starts at 60, so the joint is
            // refused.
            if (!boss.MarkJoint(MobJointKind.Arm, 100, 127, 30))
                return Say("    an arm joint beyond the old canvas's middle was refused though a limb " +
                           "lies outward of it");
            if (boss.MarkJoint(MobJointKind.Arm, 20, 127, 30))
                return Say("    an arm joint was accepted with nothing outward of it");
            var plain = new MobDesign();
            // A plain column at x=30, rows 0..7. The hand probes 7-4=3 and 7-3=4 sit on either
            // side of the plain canvas's four foot rows.
            for (int z = 0; z < 8; z++) plain.Paint(30, z, 15, MobMaterial.HairBlack);
            if (plain.MarkHand(30, 7 - 4, 15) || !plain.MarkHand(30, 7 - 3, 15))
                return Say("    the plain canvas's four foot rows moved");
            // x=70 is past the plain canvas's width of 64, so the weak point must be refused.
            return plain.MarkWeakPoint(70, 7 - 4, 15) ? Say("    a weak point off the plain canvas was accepted") : true;
        });
        // Checks the Detail field of the blueprint: how it reads default and out-of-range values,
        // when it is written to the file, and that it survives the design/blueprint round trip.
        f += Check("MobBlueprint.Detail reads absent or zero as 1, is held to the finest canvas " +
                   "there is, is written only above 1 - and a design carries it through " +
                   "ToBlueprint and FromBlueprint", () =>
        {
            // The getter is expected to read 0 as 1 and to hold 9 to 2, the finest detail these
            // checks use.
            if (new MobBlueprint().Detail != 1 || new MobBlueprint { Detail = 0 }.Detail != 1 ||
                new MobBlueprint { Detail = 2 }.Detail != 2 || new MobBlueprint { Detail = 9 }.Detail != 2)
                return Say("    Detail does not read 0 as 1 or hold 9 to the finest canvas");
            // A detail-1 blueprint must serialize with neither a Detail nor a CellsPacked entry,
            // so older files are unchanged.
            string plain = MobDatabase.Serialize(new MobBlueprint { Id = "p", Detail = 1 });
            if (plain.Contains("Detail", StringComparison.Ordinal) || plain.Contains("CellsPacked", StringComparison.Ordinal))
                return Say("    a detail-1 design's file carries a Detail or a packed-cells line it never had");
            // Reads three raw JSON forms: Detail 2, no Detail at all (an old file), and Detail 0.
            // These must read back as 2, 1 and 1.
            var raw = JsonSerializer.Deserialize<MobBlueprint>("{\"Id\":\"f\",\"Detail\":2}");
            var old = JsonSerializer.Deserialize<MobBlueprint>("{\"Id\":\"a\"}");
            var off = JsonSerializer.Deserialize<MobBlueprint>("{\"Id\":\"z\",\"Detail\":0}");
            if (raw!.Detail != 2 || old!.Detail != 1 || off!.Detail != 1)
                return Say($"    a file said Detail 2, nothing and 0 and read {raw.Detail}, {old.Detail}, {off.Detail}");
            // The serialized text is searched for "Detail": 2 with a space after the colon, so
            // this line also relies on the spacing Serialize produces.
            var printed = CanvasBossPrint(CanvasBoss(2, 7, 40, 8), "canvas_boss", 76f);
            if (printed.Detail != 2 || !MobDatabase.Serialize(printed).Contains("\"Detail\": 2", StringComparison.Ordinal))
                return Say("    ToBlueprint does not carry the canvas it was drawn on, or the file does not say so");
            var ordinary = CanvasBoss(1, 7, 40, 8);
            if (ordinary.ToBlueprint("p", new MobBlueprint(), false).Detail != 1)
                return Say("    a detail-1 design came out of ToBlueprint finer than 1");
            return MobDesign.FromBlueprint(printed).Detail == 2 &&
                   MobDesign.FromBlueprint(ordinary.ToBlueprint("p", new MobBlueprint(), false)).Detail == 1
                ? true
                : Say("    FromBlueprint opened the design on the wrong canvas");
        });
        // The round-trip, save and material checks are sibling methods. Only SavesAndLoads and
        // MaterialTableIsFrozen receive the scratch directory.
        f += Check("a detail-2 boss round-trips through MobDesign - every cell, mark, joint and the " +
                   "card - plain, and packed the way the forge's undo holds it; the far corner" +
                   " survives",
            new Func<bool>(CanvasRoundTrips));
        f += Check("a detail-2 boss is saved PACKED - four bytes a cell, an empty list - and loads " +
                   "back exactly: cells, marks, joints, card, canvas; the file is stable, and a " +
                   "file with both reads the list", () => SavesAndLoads(scratch));
        f += Check("packed materials: a packed cell keeps its material as MobMaterial's NUMBER, so " +
                   "the numbers are pinned (append only); every material packs and unpacks as " +
                   "itself, and a number the enum does not have fails the file instead of " +
                   "loading it as fur", () => MaterialTableIsFrozen(scratch));
        // Delegated to State, which holds both the scratch directory and the root set above.
        f += Check("a detail-1 design file is byte for byte what it was: no Detail, no packed " +
                   "cells, and a load then a save of the whole library writes the same bytes", state.CanvasDiff);
        // Checks that Migrate only restamps a detail-2 design, and that it still shifts an old
        // detail-1 design.
        f += Check("the migration chain never moves a detail-2 design - it is stamped, not shifted " +
                   "- while a detail-1 design of an old canvas is still re-centred", () =>
        {
            // Stamps 0 through 3 are all below the current stamp of 4. Each must be reported as
            // changed and raised to 4 while its cells and marks stay where they were.
            foreach (int stamp in new[] { 0, 1, 2, 3 })
            {
                var printed = CanvasBossPrint(CanvasBoss(2, 7, 40, 8), "canvas_boss", 76f);
                var cells = CellSet(printed.Cells);
                string marks = Marks(printed);
                printed.CanvasVersion = stamp;
                bool changed = MobDatabase.Migrate(printed);
                if (!CellSet(printed.Cells).SetEquals(cells) || Marks(printed) != marks)
                    return Say($"    a detail-2 design stamped canvas {stamp} was moved by the migration");
                if (printed.CanvasVersion != 4 || !changed)
                    return Say($"    a detail-2 design stamped {stamp} was not brought to today's stamp " +
                               $"({printed.CanvasVersion}, changed {changed})");
            }
            // A freshly printed design already carries stamp 4, so Migrate must report that
            // nothing needs rewriting.
            var current = CanvasBossPrint(CanvasBoss(2, 7, 40, 8), "canvas_boss", 76f);
            if (MobDatabase.Migrate(current)) return Say("    a current detail-2 design was reported as needing a rewrite");
            if (current.CanvasVersion != 4) return Say("    a save does not stamp today's canvas");
            // A detail-2 design stamped by a LATER build is served as it
            // was saved, not stamped down to this build's version.
            var future = CanvasBossPrint(CanvasBoss(2, 7, 40, 8), "canvas_boss", 76f);
            var kept = CellSet(future.Cells);
            future.CanvasVersion = 5;
            if (MobDatabase.Migrate(future)) return Say("    a detail-2 design stamped by a later build was reported as needing a rewrite");
            if (future.CanvasVersion != 5)
                return Say($"    a detail-2 design stamped by a later build was stamped back down to {future.CanvasVersion}");
            if (!CellSet(future.Cells).SetEquals(kept)) return Say("    a detail-2 design stamped by a later build was moved");
            // A detail-1 design of an old canvas is still re-centred.
            var old = new MobBlueprint { Cells = new List<MobCellData> { new() { X = 5, Y = 5, S = 3, Material = MobMaterial.HairBlack } }, CanvasVersion = 0 };
            MobDatabase.Migrate(old);
            return old.Cells[0] is { X: 21, S: 14 }
                ? true
                : Say($"    an old detail-1 design was moved to {old.Cells[0].X},{old.Cells[0].S}, not re-centred");
        });
        // Remaining bodies with odd names are members of State or ixa and run as given.
        f += Check("BOSSSHOT reads a packed file as it reads a listed one", state.ReadbackDraws);
        // The sculptor type is non-public, so it is reached through reflection. New, Box, Cells
        // and FrontAt are helpers that build and query one sculpt of a given detail.
        f += Check("the seed sculptor works on the canvas of its own detail: a detail-2 sculpt keeps " +
                   "the far corner, falls back to slice 32 and reads out at detail 2, and a " +
                   "joint is read outward from x=64 - while a detail-1 sculpt is the 64 x 64 x 32 " +
                   "it always was", () =>
        {
            var sculpt = new SculptReflection
            {
                sculptType = typeof(WorldBossSeeds).GetNestedType("Sculpt", System.Reflection.BindingFlags.NonPublic),
            };
            object wide = New(sculpt.sculptType, 2);
            // The box covers x 120..127, y 120..127 and slices 56..63, which is 8 x 8 x 8 = 512
            // cells ending at the fine canvas's far corner.
            Box(sculpt.sculptType, wide, 120, 127, 120, 127, 56, 63);
            var cells = Cells(sculpt.sculptType, wide);
            if (cells.Count != 8 * 8 * 8 || !cells.Any(c => c is { X: 127, Y: 127, S: 63 }))
                return Say($"    a detail-2 sculpt kept {cells.Count} of the 512 cells of a box at its far corner");
            // On an empty sculpt the front at 0,0 falls back to the middle slice, which is 32 at
            // detail 2 and 16 at detail 1.
            if (FrontAt(sculpt.sculptType, New(sculpt.sculptType, 2), 0, 0) != 32)
                return Say($"    a detail-2 sculpt falls back to slice {FrontAt(sculpt.sculptType, New(sculpt.sculptType, 2), 0, 0)}, not 32");
            object ordinary = New(sculpt.sculptType, 1);
            // The same box lies entirely beyond the plain 64 x 64 x 32 canvas, so a detail-1
            // sculpt must keep none of it.
            Box(sculpt.sculptType, ordinary, 120, 127, 120, 127, 56, 63);
            if (Cells(sculpt.sculptType, ordinary).Count != 0 || FrontAt(sculpt.sculptType, ordinary, 0, 0) != 16)
                return Say("    a detail-1 sculpt is not the creature's canvas any more");
            // A joint is read OUTWARD of x=64 - the joint really is an x,
            // so the midline is the volume's middle - straight off a
            // sculpted arm's tip.
            var limbs = typeof(WorldBossSeeds).GetMethod("Limbs",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.NonPublic)!;
            // Builds an arm of 16 x 4 = 64 cells at x 40..55, rows 98..101, slice 32, with its
            // joint at the x=40 tip.
            var arm = new List<MobCellData>();
            for (int x = 40; x <= 55; x++)
                for (int y2 = 98; y2 <= 101; y2++)
                    arm.Add(new MobCellData { X = x, Y = y2, S = 32, Material = MobMaterial.HairBlack });
            var joint = new MobJointData { Kind = MobJointKind.Arm, X = 40, Y = 98, S = 32, X2 = 40, Y2 = 101 };
            // Limbs is invoked with a null target, so it must be static. At detail 2 the midline
            // is 64 and every arm cell lies inward of x=40, so no limb is found. At detail 1 the
            // midline is 32, cells 41..55 lie outward of the joint, and a limb is found.
            bool onFine = (bool)limbs.Invoke(null, new object[] { arm, joint, 2 })!;
            bool onPlain = (bool)limbs.Invoke(null, new object[] { arm, joint, 1 })!;
            return !onFine && onPlain
                ? true
                : Say($"    a joint on an arm's tip claims a limb {onFine} on the fine canvas and " +
                      $"{onPlain} on the plain one - the detail is not read");
        });
        // Checks how the fixture splits into parts on the fine canvas, which arm carries the
        // weapon hand, and that the holding rule's cache tells the canvases apart.
        f += Check("parts split on a detail-2 design with arm joints either side of x=64 - each " +
                   "claims the limb OUTWARD of it, the trunk keeps the rest - and the weapon " +
                   "hand is the outermost, by the fine canvas's centre", () =>
        {
            var bp = CanvasBossPrint(CanvasBoss(2, 7, 40, 8), "canvas_boss", 76f);
            // The test treats parts[0] as the trunk and finds arms and legs by kind.
            var parts = MobParts.Split(bp);
            var arms = parts.Where(p => p.Kind == MobPartKind.Arm).ToList();
            var legs = parts.Where(p => p.Kind == MobPartKind.Leg).ToList();
            if (arms.Count != 2 || legs.Count != 2)
                return Say($"    {arms.Count} arms and {legs.Count} legs came loose, not two and two");
            // The sides are told apart by whether every cell lies left of the fine canvas's centre
            // column 64 or at or right of it.
            var left = arms.First(a => a.Cells.All(c => c.X < 64));
            var right = arms.First(a => a.Cells.All(c => c.X >= 64));
            if (left.Cells.Count != 640 || right.Cells.Count != 640)
                return Say($"    the arms took {left.Cells.Count} and {right.Cells.Count} blocks, not 640 each");
            // The trunk spans columns 50..77. A left arm cell at 50 or more, or a right arm cell
            // at 77 or less, means the split cut in the wrong place.
            if (left.Cells.Any(c => c.X >= 50) || right.Cells.Any(c => c.X <= 77))
                return Say("    an arm took part of the trunk, or the trunk kept part of an arm");
            // Every block of the design must land in exactly one part: trunk plus arms plus legs
            // equals the whole.
            if (parts[0].Cells.Count + arms.Sum(a => a.Cells.Count) + legs.Sum(l => l.Cells.Count) != bp.Cells.Count)
                return Say("    the parts do not add up to the design");
            if (parts[0].Cells.Any(c => c.X < 50 || c.X > 77)) return Say("    the trunk holds blocks out past its flanks");
            // The hand is written back centre-relative: the weapon hand is
            // the outermost, by whichever arm carries it.
            var one = MobDesign.FromBlueprint(bp);
            if (!one.MarkHand(95, 92, 31)) return Say("    no hand could be marked on the right arm");
            // The hand is marked on the right arm at x=95, yet the test expects HandX 30, the left
            // tip as the failure message names it.
            var grip = MobArms.WeaponGrip(one.ToBlueprint("x", bp, false));
            if (!grip.HasValue || grip.Value.HandX != 30)
                return Say($"    the weapon hand is at {grip?.HandX} - the left tip (30) is the outermost");
            // And the holding rule's cache does not mistake a fine canvas
            // for a plain one.
            var plainOne = new MobDesign();
            var same = new MobDesign(2);
            plainOne.Paint(20, 20, 10, MobMaterial.HairBlack);
            same.Paint(20, 20, 10, MobMaterial.HairBlack);
            // Both designs hold one identical block and differ only in detail, so the fingerprints
            // must still differ.
            return HoldRuleCache.Fingerprint(plainOne) != HoldRuleCache.Fingerprint(same)
                ? true
                : Say("    the holding rule's cache cannot tell a fine canvas from a plain one");
        });
        // Checks that erasing a single block with Erase gives the same result as erasing it with
        // EraseRegion followed by the full prune.
        f += Check("the rule that keeps a design one piece still holds on the fine canvas - and one " +
                   "block off a boss is checked where it stood and agrees with the full prune " +
                   "on every cut", () =>
        {
            // A fixed seed makes the grown shape and the sequence of cuts the same on every run.
            var rng = new Random(2026);
            var boss = new MobDesign(2);
            var reference = new MobDesign(2);
            // Both designs start from the same single block and receive identical Paint calls, so
            // they stay equal as long as Paint behaves the same on each.
            boss.Paint(64, 10, 30, MobMaterial.HairBlack); reference.Paint(64, 10, 30, MobMaterial.HairBlack);
            // Build a branchy shape from one block, then cut hard. The two
            // should stay interchangeable the whole way down.
            for (int i = 0; i < 2400; i++)
            {
                // Each step picks a random existing block and paints one of its six face
                // neighbours, so the shape grows as a connected random walk.
                var at = boss.Cells.Keys.ElementAt(rng.Next(boss.Cells.Count));
                var delta = new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };
                var step = delta[rng.Next(6)];
                var into = (at.X + step.Item1, at.Y + step.Item2, at.S + step.Item3);
                boss.Paint(into.Item1, into.Item2, into.Item3, MobMaterial.HairBlack);
                reference.Paint(into.Item1, into.Item2, into.Item3, MobMaterial.HairBlack);
            }
            // Both designs are pruned once before cutting so that they start the cut phase from
            // the same state.
            boss.PruneFloaters(); reference.PruneFloaters();
            int cuts = 0, parts = 0;
            // Stops after 900 cuts, or once 40 or fewer blocks remain, so the shape never runs out
            // of blocks to pick.
            for (int i = 0; i < 900 && boss.Cells.Count > 40; i++)
            {
                var at = boss.Cells.Keys.ElementAt(rng.Next(boss.Cells.Count));
                int before = boss.Cells.Count;
                boss.Erase(at.X, at.Y, at.S);
                // The same cell is cut from the reference as a one-cell region, which goes through
                // the full prune instead of the local check.
                reference.EraseRegion(at.X, at.Y, at.X, at.Y, at.S);
                cuts++;
                // A cut that removes more than the one block must have split off a floating piece.
                // These are counted to show that the test exercised that path.
                if (before - boss.Cells.Count > 1) parts++;
                // The designs agree when they have equal counts and every key of one is in the
                // other, which makes the key sets equal.
                if (boss.Cells.Count == reference.Cells.Count && !boss.Cells.Any(c =>
                        !reference.Cells.ContainsKey(c.Key))) continue;
                return Say($"    after {cuts} cuts the local check and the full prune disagree " +
                           $"({boss.Cells.Count} vs {reference.Cells.Count} blocks)");
            }
            // With 3 or fewer splits, or 100 or fewer cuts, the run is treated as too weak to
            // prove agreement.
            return parts > 3 && cuts > 100 ? true : Say($"    the cuts proved little: {cuts} cuts, {parts} separated a piece");
        });
        // Checks that the frame and the baked rig model turn about the same pivot, and that
        // single-cell models land where the frame says.
        f += Check("the frame's pivot is the middle of the rig's model volume at each detail - the " +
                   "very number a VoxelModel of that volume reports - and a cell lands where " +
                   "the frame says, at the far corner too", () =>
        {
            foreach (int detail in new[] { 1, 2 })
            {
                var blueprint = CanvasBossPrint(CanvasBoss(detail, 7, 40, 8), "canvas_boss", 76f);
                var frame = new WorldBossFrame(blueprint, false);
                // PivotOf(detail) must match the frame. The pivot must also be px*16,0,pz*16:
                // 16,0,32 at detail 1 and 32,0,64 at detail 2.
                if (frame.Detail != detail || frame.Pivot != WorldBossFrame.PivotOf(detail))
                    return Say($"    the frame's pivot at detail {detail} is {frame.Pivot}");
                (int px, int py, int pz) = MobDesign.ModelChunks(detail);
                var middle = new System.Numerics.Vector3(px * 16f, 0, pz * 16f);
                if (frame.Pivot != middle)
                    return Say($"    the frame's pivot at detail {detail} is {frame.Pivot}, not the volume's middle {middle}");
                float units = frame.UnitsTall;
                // The probes are the origin, a low cell at the centre column and middle slice, and
                // the far corner. At detail 2 these are 0,0,0, 64,5,32 and 127,127,63.
                var probes = new List<(int x, int y, int s)>
                {
                    (0, 0, 0),
                    (64 * detail / 2, 5, 16 * detail),
                    (64 * detail - 1, 64 * detail - 1, 32 * detail - 1),
                };
                foreach ((int x, int y, int s) in probes)
                {
                    // Bakes a rig from this one cell alone. The height arguments are at least y+1,
                    // so the probe's row always fits.
                    var model = VoxelModel.Headless(WorldBossRig.Bake(new[]
                        { new MobCellData { X = x, Y = y, S = s, Material = MobMaterial.HairBlack } }, detail),
                        (int)Math.Max(units, y + 1), Math.Max(units, y + 1));
                    if (model.LocalPivot != frame.Pivot)
                        return Say($"    at detail {detail} the rig's model turns about {model.LocalPivot}, the frame about {frame.Pivot}");
                    // The filled centre of a one-cell model, taken relative to its pivot, is where
                    // that cell is drawn. It must match LocalOf to within 1e-4.
                    var drawn = model.FilledCentre - model.LocalPivot;
                    var said = frame.LocalOf(x, y, s);
                    if (System.Numerics.Vector3.Distance(drawn, said) > 0.0001f)
                        return Say($"    at detail {detail} cell {x},{y},{s} is drawn at {drawn} about the pivot and said to be at {said}");
                }
            }
            return true;
        });
        // Checks that drawing the fixture at double resolution changes nothing in the world,
        // because the scale halves to compensate.
        f += Check("the same boss drawn at twice the resolution is the same boss in the world: " +
                   "ScaleFor reads the detail-2 UnitsTall, and its weak points, lumps, middle " +
                   "and what a round glances off are where and as big as the detail-1 drawing's", () =>
        {
            var plain = CanvasBossPrint(CanvasBoss(1, 7, 40, 8), "canvas_boss", 76f);
            var fine = CanvasBossPrint(CanvasBoss(2, 7, 40, 8), "canvas_boss", 76f);
            var a = new WorldBossFrame(plain, false);
            var b = new WorldBossFrame(fine, false);
            if (a.UnitsTall != 50 || b.UnitsTall != 100)
                return Say($"    the boss is {a.UnitsTall} and {b.UnitsTall} rows tall, not 50 and 100");
            // ScaleFor must equal the boss's height in voxels divided by UnitsTall. With 50 and
            // 100 rows the fine cell comes out exactly half the size of the plain one.
            float metres = WorldScale.ToVoxels(76f);
            if (MathF.Abs(b.ScaleFor(76f) - metres / b.UnitsTall) > 1e-5f ||
                MathF.Abs(a.ScaleFor(76f) - metres / a.UnitsTall) > 1e-5f)
                return Say("    ScaleFor is not the boss's height over its own UnitsTall");
            if (MathF.Abs(b.ScaleFor(76f) * 2f - a.ScaleFor(76f)) > 1e-5f)
                return Say("    a cell of the fine canvas is not half the size of the plain one's");
            // Radii are kept in canvas units, so each is multiplied by its own scale before
            // comparing. The test expects equal world sizes.
            float aWeak = a.WeakRadiusUnits * a.ScaleFor(76f), bWeak = b.WeakRadiusUnits * b.ScaleFor(76f);
            float aLump = a.LumpRadius * a.ScaleFor(76f), bLump = b.LumpRadius * b.ScaleFor(76f);
            if (MathF.Abs(aWeak - bWeak) > 1e-4f || MathF.Abs(aLump - bLump) > 1e-4f)
                return Say($"    weak radius {aWeak:0.000} vs {bWeak:0.000} voxels, lump radius {aLump:0.000} vs {bLump:0.000}");
            // A lump spans 4 plain cells and 8 fine cells, which is the same world size.
            if (a.LumpCells * 2 != b.LumpCells || b.LumpCells != 8)
                return Say($"    a lump is {a.LumpCells} cells on the plain canvas and {b.LumpCells} on the fine");
            // The same facing, pitch, roll and position in the world, so the
            // world lines up exactly.
            var pose1 = new BossPose { Position = new System.Numerics.Vector3(100f, 300f, -40f), Facing = 0.6f, Pitch = 0.1f, Roll = 0.05f, Scale = a.ScaleFor(76f) };
            var pose2 = pose1; pose2.Scale = b.ScaleFor(76f);
            // The poses differ only in scale, so the middles must coincide in the world to within
            // 0.01.
            if (System.Numerics.Vector3.Distance(pose1.World(a.Middle), pose2.World(b.Middle)) > 0.01f)
                return Say("    the middle of the boss is not in the same place in the world");
            if (a.WeakPoints.Count != b.WeakPoints.Count)
                return Say("    the weak points were lost");
            // A weak point may move by up to 1.5 fine cells, because the two canvases quantise its
            // position differently.
            for (int i = 0; i < a.WeakPoints.Count; i++)
                if (System.Numerics.Vector3.Distance(pose1.World(a.WeakPoints[i]), pose2.World(b.WeakPoints[i])) > b.ScaleFor(76f) * 1.5f)
                    return Say($"    weak point {i} is not where it was in the world");
            // A round through the body from ahead connects at the middle on
            // both, and what it reaches there is the same distance away.
            var ahead = pose1.World(a.Middle) + new System.Numerics.Vector3(0, 0, -400f);
            var behind = pose1.World(a.Middle) + new System.Numerics.Vector3(0, 0, 400f);
            bool hit1 = a.StrikesBody(in pose1, ahead, behind, out float t1, out _);
            bool hit2 = b.StrikesBody(in pose2, ahead, behind, out float t2, out _);
            return hit1 && hit2 && MathF.Abs(t1 - t2) < 0.01f
                ? true
                : Say($"    a round through the body struck {hit1}/{hit2} at {t1:0.000}/{t2:0.000}");
        });
        // Checks that the fallback weak point comes from the cell layout alone and does not change
        // with the order of the cells.
        f += Check("a boss drawn with no weak point fights from the same face whatever order its " +
                   "cells come in - as SAVE holds them, as a packed file sorts them, or reversed", () =>
        {
            var plain = CanvasBossPrint(CanvasBoss(2, 7, 40, 8), "canvas_boss", 76f);
            plain.WeakPoints.Clear();
            // The fixture's top row at its depth side: the default weak
            // point is its central cell.
            int topRow = plain.Cells.Max(c => c.Y);
            // The top row is the largest Y. Its front is the largest S among the cells of that
            // row.
            int frontOfTop = plain.Cells.Where(c => c.Y == topRow).Max(c => c.S);
            int centralCount = plain.Cells.Count(c => c.Y == topRow && c.S == frontOfTop);
            // With fewer than 4 candidate cells the tie-breaking rule is barely exercised, so the
            // fixture itself is reported as wrong.
            if (centralCount < 4)
                return Say($"    the fixture's top front row has {centralCount} cells - nothing for the order to decide");
            var asSaved = new WorldBossFrame(plain, false).WeakPoints.Single();
            // Each variant replaces only the Cells list on a shallow copy, which leaves the
            // original blueprint's list as it was.
            var loaded = plain.ShallowCopy();
            loaded.Cells = MobCellPacking.Unpack(MobCellPacking.Pack(plain.Cells));
            var fromFile = new WorldBossFrame(loaded, false).WeakPoints.Single();
            var reversed = plain.ShallowCopy();
            reversed.Cells = Enumerable.Reverse(plain.Cells).ToList();
            var derived = new WorldBossFrame(reversed, false).WeakPoints.Single();
            if (asSaved != fromFile || asSaved != derived)
                return Say($"    the fallback weak point is {asSaved} as saved, {fromFile} as loaded and {derived} reversed");
            // And it is the middle of the row, not merely a stable one.
            int nearest = plain.Cells.Where(c => c.Y == topRow && c.S == frontOfTop)
                .Min(c => Math.Abs(2 * c.X + 1 - 128));
            int expect = plain.Cells.Where(c => c.Y == topRow && c.S == frontOfTop &&
                    Math.Abs(2 * c.X + 1 - 128) == nearest)
                .Min(c => c.X);
            return asSaved == WorldBossFrame.Local(expect, topRow, frontOfTop, 2)
                ? true
                : Say($"    the fallback is {asSaved}, not the middle of the top front row (column {expect})");
        });
        // State-owned checks of the rig, the roster and the bench.
        f += Check("the rig is built over the volume of the boss's own detail, faces and veins reach " +
                   "as far in the world, and it draws about the frame's pivot", state.RigReadsTheFrame);
        f += Check("a world boss is in no spawnable roster: no pack, no biome list, no dungeon or POI " +
                   "spawner, no flesh, and no wild creature is stood up from its name", state.StaysOffTheRoster);
        f += Check("NEW BOSS opens a detail-2 canvas - a boss's first block goes in the middle of a " +
                   "128 x 128 x 64 plane - and a pointer paints, marks and cuts at its far " +
                   "corner, SAVE writes it, a reload reads it and START FIGHT stands it up", state.FineBench);
        // Bodies are members of the ixa instance and are passed to Check as they are.
        f += Check("the forge keeps its facet list while nothing it is built from moves - a still " +
                   "frame, a moving pointer and a hover rebuild nothing; a stroke, a slice and " +
                   "an orbit do - and a press lands on the nearest facet", canvas.cibg);
        // Delegated to State.
        f += Check("a box dragged off the fine canvas reaches its last column and row: the far corner " +
                   "clamps to 127 when the pointer overshoots the edge, and the release fills " +
                   "to it", state.BoxReachesFarCorner);
        f += Check("the facets take what the UI buffer has left, less the room kept for what follows " +
                   "the canvas: a 91,000-block boss is painted whole with its ground; squeezed, " +
                   "it loses its FARTHEST faces but never the ground or the form; and a wide " +
                   "creature keeps its ground a square a cell", canvas.cibi);
        f += Check("the forge draws a 60,000-block boss within a frame's budget - a solid one and a " +
                   "ribbed one with twice the surface, timed headless: a still frame and an " +
                   "orbit frame under 40 ms (median), a stroke or a cut WITH the frame after it " +
                   "under 80 ms (median)", canvas.cibj);
        // The sum of what every Check returned.
        return f;
    }
    /// <summary>The seed sculptor's own type, reached by reflection for the sculpt checks.</summary>
    private struct SculptReflection
    {
        /// <summary>
        /// GetNestedType returns null when no non-public nested type named Sculpt exists, and the
        /// sculpt checks use the value as it stands.
        /// </summary>
        public Type sculptType;
    }
}
