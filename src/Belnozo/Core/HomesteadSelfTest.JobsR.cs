/*
 * Runs three checks on the drafting table and adds each Check's result into one count that the
 * method returns. The first pins the bench numbers and walks every bench kind through the asset,
 * name, verb, drawing and lesson switches, looking for values that fall through to the oven's or
 * the carpenter's. The second takes the table's drawing apart: its size, its bounds, its tilt and
 * its parts. The third keeps the table out of the hiring trades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

internal
static partial class HomesteadSelfTest
{
    // === R1 - the drafting table, the warrants and the mayor for land ===
    // The drafting table needs an arm of its own in each of these switches (HR46):
    //   1. BenchKind.Drafting                  - its number appended after SmallMill
    //   2. Benches: AssetOf / KindOf / Display / Verb - an arm each
    //   3. Trainings.ShutMessage               - a drafter's line, not the carpenter's
    //   4. the table's sprite drawing          - catalogue category BENCHES
    private static int DrafterTable()
    {
        // Every Check below adds its int into f, and f is what the method returns.
        int f = 0
        + Check("the drafting table is a bench appended to the enum with an arm of its own in every switch R1 owns (HR46): the old numbers never moved, nothing falls through to the oven, it is gated and shut with a drafter's name",
            () =>
        {
            // (1)
            foreach ((BenchKind k, int n) in new[]
            {
                (BenchKind.Armour, 0), (BenchKind.Weapon, 1), (BenchKind.Carpenter, 2),
                (BenchKind.Vehicle, 3), (BenchKind.Office, 4), (BenchKind.Oven, 5),
                (BenchKind.Mill, 6), (BenchKind.SmallMill, 7), (BenchKind.Drafting, 8)
            })
            {
                // Each kind keeps its fixed number: Drafting must be 8, one past SmallMill's 7, so
                // nothing stored under the old numbers shifts.
                if ((int)k != n) return Say($"    {k} is {(int)k}, not {n}: a kind's number is never moved");
            }
            foreach (BenchKind k in Enum.GetValues<BenchKind>())
            {
                if ((int)k <= (int)BenchKind.Drafting
                    && new[] { BenchKind.Armour, BenchKind.Weapon, BenchKind.Carpenter,
                               BenchKind.Vehicle, BenchKind.Office, BenchKind.Oven,
                               BenchKind.Mill, BenchKind.SmallMill, BenchKind.Drafting }.All(n => n != k))
                    return Say($"    {k} took one of the first nine numbers");
            }
            // (2)
            string oven = DrafterCells(Benches.Build(BenchKind.Oven, Benches.AssetOf(BenchKind.Oven)));
            // (3)
            string shut = Trainings.ShutMessage(BenchKind.Carpenter);
            // The names are compared ignoring case, so 'bench_x' and 'Bench_X' would count as one
            // asset name given to two benches.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BenchKind k in Enum.GetValues<BenchKind>())
            {
                // The oven is the one kind allowed to match the oven's own values: cooking_range,
                // OVEN, COOK and the dome drawing.
                bool placed = k == BenchKind.Oven;
                string asset = Benches.AssetOf(k);
                // the fall-through IS the bug this list is here to catch
                if (!placed && asset == "cooking_range")
                    return Say($"    {k} has no asset arm: it would be the cooking range");
                if (!names.Add(asset)) return Say($"    '{asset}' names two benches");
                // The asset name must lead back to the same kind, so the AssetOf and KindOf arms
                // agree both ways.
                if (Benches.KindOf(asset) != k) return Say($"    '{asset}' is not found again as {k}");
                if (!placed && Benches.Display(k) == "OVEN") return Say($"    {k} has no display arm: it would read OVEN");
                if (!placed && Benches.Verb(k) == "COOK") return Say($"    {k} has no verb arm: it would read COOK");
                // Mills skip the drawing comparison; every other kind must be drawn differently
                // from the oven. The drawings are compared as the strings DrafterCells gives.
                if (!placed && !Benches.IsMill(k)
                    && DrafterCells(Benches.Build(k, asset)) == oven)
                    return Say($"    {k} is drawn as the oven's dome (no Top arm)");
                // Only gated kinds other than the carpenter are held against the carpenter's shut
                // line, which was taken just above.
                if (Trainings.Gated(k) && k != BenchKind.Carpenter
                    && Trainings.ShutMessage(k) == shut)
                    return Say($"    {k} is shut with the carpenter's line (no ShutMessage arm)");
            }
            // The asset name, display name and verb must match these exact strings.
            if (Benches.AssetOf(BenchKind.Drafting) != "bench_drafting"
                || Benches.Display(BenchKind.Drafting) != "DRAFTING TABLE"
                || Benches.Verb(BenchKind.Drafting) != "DRAW A PLAN")
                return Say("    the table's asset, name or verb is not as ruled");
            if (!Trainings.Gated(BenchKind.Drafting))
                return Say("    the drafting table is not gated by a lesson");
            if (Trainings.ShutMessage(BenchKind.Drafting) != "SPEAK WITH A DRAFTER TO LEARN TO DRAFT")
                return Say($"    the table is shut with '{Trainings.ShutMessage(BenchKind.Drafting)}'");
            // every bench opens its screen, the drafting table's included
            foreach (BenchKind k in Enum.GetValues<BenchKind>())
            {
                // Ready is asked of every kind, the drafting table included.
                if (!Benches.Ready(k))
                    return Say(k == BenchKind.Drafting
                        ? "    the drafting table is still COMING SOON: its screen is package R2's and has landed"
                        : $"    the {k} bench no longer opens");
            }
            // Three knocks: nobody, a holder of another lesson and a deed, and
            // the one who learned to draft.
            var none = new HashSet<string>();
            // This holder has a helmet lesson and a plan id but not the drafting lesson, so the
            // table must stay shut for them.
            var diploma = new HashSet<string> { Trainings.For(ArmourPieceKind.Helmet), "plan_cottage_small" };
            var draft = new HashSet<string> { "learn_draft" };
            // && binds tighter than ||, so Say runs only when one of the three knocks gives the
            // wrong answer.
            return !Trainings.BenchOpen(BenchKind.Drafting, none)
                && !Trainings.BenchOpen(BenchKind.Drafting, diploma)
                && Trainings.BenchOpen(BenchKind.Drafting, draft)
                || Say("    the table opens for somebody it should not, or not for the one who learned to draft");
        })
        + Check("the drafting table's art (HR46): a bench on legs standing on the ground inside the canvas, no two cells in one place, a tilted sheet with ink on it, a lamp - and not the same drawing as any other bench; it files on the BENCHES shelf",
            () =>
        {
            // The drawing is built from the kind's own asset name, the same way the first check
            // built every bench.
            AssetBlueprint b = Benches.Build(BenchKind.Drafting, Benches.AssetOf(BenchKind.Drafting));
            List<AssetCellData> cells = b.Cells;
            if (b.Id != "bench_drafting" || b.Name != "DRAFTING TABLE")
                return Say($"    the drawing is '{b.Id}' / '{b.Name}'");
            // A drawing with fewer than 300 cells fails.
            if (cells.Count < 300) return Say($"    the drawing has only {cells.Count} cells");
            // The canvas is 32 cells on each axis, so any coordinate from 0 to 31 is inside it.
            if (cells.Any(c => c.X < 0 || c.Y < 0 || c.Z < 0
                || c.X >= 32 || c.Y >= 32 || c.Z >= 32))
                return Say("    a cell lies outside the canvas");
            // The lowest cell must be at Y 0, or the table would float above the ground.
            if (cells.Min(c => c.Y) != 0) return Say("    the table does not stand on the ground");
            // the board proper, field by field
            var top = cells.Where(c => c.Y >= 12).ToList();
            // Only cells at Y 12 and above count as the top; two of them with the same X, Y and Z
            // fail the check.
            if (top.Select(c => (c.X, c.Y, c.Z)).Distinct().Count() != top.Count)
                return Say("    two cells of the top share one place");
            int sheet = cells.Count(c => c.Block == BlockType.Plaster && c.Y >= 12);
            int ink = cells.Count(c => c.Block == BlockType.Soot && c.Y >= 12);
            // Lamp cells are counted at any height, unlike the sheet and the ink, which must be in
            // the top.
            int lamp = cells.Count(c => c.Block == BlockType.Lantern);
            if (sheet < 40 || ink < 8 || lamp < 6)
                return Say($"    the top holds {sheet} sheet cells, {ink} ink and {lamp} lamp (wanted at least 40, 8 and 6)");
            // tilted: the sheet stands higher towards the back, each depth at least as high as the last
            List<int> depths = cells.Where(c => c.Block == BlockType.Plaster && c.Y >= 12)
                .GroupBy(c => c.Z).OrderBy(g => g.Key).Select(g => g.Max(c => c.Y)).ToList();
            // depths holds the highest sheet cell for each Z, in order of Z. For example [12, 13,
            // 15] passes, while [12, 14, 13] fails at depth 2. The list cannot be empty here,
            // because at least 40 sheet cells were found above.
            for (int i = 1; i < depths.Count; i++)
                if (depths[i] < depths[i - 1]) return Say($"    the sheet falls from depth {i - 1} to {i}: the board is not tilted");
            // The back must also stand at least 3 higher than the front: a rise from 12 to 15 is
            // enough, one from 12 to 14 is not.
            if (depths[depths.Count - 1] - depths[0] < 3)
                return Say($"    the board rises only {depths[depths.Count - 1] - depths[0]} from front to back");
            // not the oven's dome, not another bench's drawing
            string top_ = DrafterCells(b);
            foreach (BenchKind k in Enum.GetValues<BenchKind>())
            {
                // The table's drawing is compared with every other kind's, so a copy of any bench
                // fails, not only a copy of the oven.
                if (k != BenchKind.Drafting
                    && DrafterCells(Benches.Build(k, Benches.AssetOf(k))) == top_)
                    return Say($"    the table is drawn exactly as the {k} bench");
            }
            // The table must be filed under BENCHES in the catalogue.
            return AssetCatalogue.CategoryOf(b) == "BENCHES"
                || Say("    the table files under " + AssetCatalogue.CategoryOf(b));
        })
        + Check("the table is a bench, not a trade (HR46): JobTrade is still the three it was, nobody is hired at the table, and no trade works it",
            () =>
        {
            // JobTrade must keep exactly three members.
            if (Enum.GetValues<JobTrade>().Length != 3)
                return Say($"    JobTrade grew to {Enum.GetValues<JobTrade>().Length}: it is the hiring enum and the drafter does not hire");
            // The table is checked both ways: no trade is returned for it here, and no trade maps
            // back to it in the loop below.
            if (TradeJobs.TradeOf(BenchKind.Drafting) is not null) return Say("    a trade works the drafting table");
            foreach (JobTrade t in Enum.GetValues<JobTrade>())
                if (TradeJobs.BenchOf(t) == BenchKind.Drafting)
                    return Say($"    the {t} trade works the drafting table");
            return true;
        });
        // f holds the sum of the three checks' results.
        return f;
    }
}
