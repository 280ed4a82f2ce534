/*
 * Self-checks for the cloud deck. Each method builds a plan with CloudField.Plan, either from
 * WeatherTuning.Current or from a WeatherConfig with chosen dials, and fills a box list with
 * CloudField.Boxes. It then measures those boxes with CloudField.Extent, FogWeight and
 * ShellDistance. Each check prints one indented reason and returns false at the first broken rule,
 * or returns true. Box lists are reused across calls, and every check reads the list after a call
 * as that call's whole output. The rules covered are grid alignment, height under a lid,
 * repeatability, drift, reach, haze, the distance fold and buffer capacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.World;

public static partial class WeatherSelfTest
{
    private sealed partial class Checks
    {
        /// <summary>
        /// Checks that boxes sit on a grid whose cell sizes are the fine cell doubled, and that
        /// they stay between their deck level and a lid at 512. It also checks that equal inputs
        /// give equal decks, that a small drift moves boxes by exactly that much, that a half-way
        /// storm puts the deck midway, and that haze is light overhead and total at the fade edge.
        /// </summary>
        internal bool Lattice()
        {
            // TestPlan carries the plan, the fine cell size and the box list, which its helpers
            // Cells and Near and the DriftPair below all read.
            var tp = new TestPlan();
            var cfg = WeatherTuning.Current;
            tp.plan = CloudField.Plan(cfg, 512f, new Camera().FarPlane);
            tp.cell = tp.plan.FineCellVoxels;
            int lid = 512;
            tp.boxes = new List<CloudBox>();
            float drift = 5.3f;
            // Extent takes this drift offset, so the extents below are in drifted world voxels.
            // The alignment test subtracts it again before checking the X grid.
            float shift = CloudField.DriftOffsetVoxels(drift, tp.cell);
            // Arguments in order: drift, cover, plan, deck level, and two further offsets that are
            // zero here.
            CloudField.Boxes(drift, 0.6f, in tp.plan, 470, 0f, 0f, tp.boxes);
            // With no boxes, the loop below would pass without testing anything, so an empty deck
            // counts as a failure.
            if (tp.boxes.Count == 0) { Console.WriteLine("    cover 0.6 built no boxes, so the grid went untested"); return false; }
            foreach (var box in tp.boxes)
            {
                var e = CloudField.Extent(box, 470, shift);
                int size = box.CellVoxels;
                int ring = 0;
                while (tp.cell << ring < size && ring <= tp.plan.Rings) ring++;
                if (tp.cell << ring != size)
                { Console.WriteLine($"    a box at ({e.MinX},{e.MinZ}) has a {size}-voxel cell, which is not the {tp.cell}-voxel cell doubled inside the deck's {tp.plan.Rings} rings"); return false; }
                // IEEERemainder returns the remainder nearest zero, so values a hair either side
                // of a multiple both pass. With size 16, 48.0004 gives 0.0004 and 47.9996 gives
                // -0.0004. The rule is that X, less both drift offsets, is a multiple of the cell
                // size, Z is a multiple, the width is whole cells, and there is at least one cell.
                if (System.MathF.Abs(System.MathF.IEEERemainder(e.MinX - shift - box.ShiftVoxels, size)) > 0.001f
                    || System.MathF.Abs(System.MathF.IEEERemainder(e.MinZ, size)) > 0.001f
                    || System.MathF.Abs(System.MathF.IEEERemainder(e.MaxX - e.MinX, size)) > 0.001f
                    || box.LengthCells < 1)
                { Console.WriteLine($"    a box at ({e.MinX},{e.MinZ}) to {e.MaxX} is off the {size}-voxel grid"); return false; }
            }
            // The check wants no cells at cover 0, some at 0.35, and strictly more at 0.95. So
            // coverage must both switch on and grow.
            int f = tp.Cells(0.35f, 470);
            int g = tp.Cells(0.95f, 470);
            int h = tp.Cells(0f, 470);
            if (h != 0 || f <= 0 || f >= g) { Console.WriteLine($"    cover 0 gives {h} cells, 0.35 gives {f}, 0.95 gives {g}"); return false; }
            // Nine runs: three deck levels times three covers, with drift 12 and offsets of 3 and
            // -2 cells. Every box must lie between its level and the lid. On the 500 deck, only
            // 512 - 500 = 12 voxels remain, and every box must be exactly that thick.
            foreach (int level in new[] { 430, 470, 500 })
                foreach (float cover in new[] { 0f, 0.35f, 0.95f })
                {
                    CloudField.Boxes(12f, cover, in tp.plan, level, 3f * tp.cell, -2f * tp.cell, tp.boxes);
                    foreach (var box in tp.boxes)
                    {
                        var e = CloudField.Extent(box, level, 0f);
                        if (e.MinY < level || e.MaxY > lid) { Console.WriteLine($"    on the {level} deck at cover {cover} a box spans {e.MinY} to {e.MaxY}; the lid is {lid}"); return false; }
                        if (level == 500 && box.ThicknessVoxels != lid - 500) { Console.WriteLine($"    on the 500 deck a box is {box.ThicknessVoxels} thick; only {lid - 500} voxels remain under the lid"); return false; }
                    }
                }
            var first = new List<CloudBox>();
            // The same inputs go into the reused list and into a fresh one. SequenceEqual compares
            // element by element in order, so a change in box order also fails.
            CloudField.Boxes(12f, 0.35f, in tp.plan, 470, 3f * tp.cell, -2f * tp.cell, tp.boxes);
            CloudField.Boxes(12f, 0.35f, in tp.plan, 470, 3f * tp.cell, -2f * tp.cell, first);
            if (!tp.boxes.SequenceEqual(first)) { Console.WriteLine("    the same inputs built a different deck the second time"); return false; }
            // In cells, belowAt is 1.975 and shiftedAbove is 2.025, one on each side of two whole
            // cells. With a 16-voxel cell, these are 31.6 and 32.4.
            float belowAt = 3.95f * tp.cell * 0.5f;
            float shiftedAbove = belowAt + 0.1f * tp.cell * 0.5f;
            var below = new List<CloudBox>();
            CloudField.Boxes(belowAt, 0.6f, in tp.plan, 470, 0f, 0f, below);
            CloudField.Boxes(shiftedAbove, 0.6f, in tp.plan, 470, 0f, 0f, tp.boxes);
            // tp.Near picks the boxes from the first drift to compare. loX and hiX bound their
            // cell columns and fall to 0 when none are picked.
            var common = below.Where(tp.Near).ToList();
            int loX = common.Count == 0 ? 0 : common.Min(b => b.CellX);
            int hiX = common.Count == 0 ? 0 : common.Max(b => b.CellX + b.LengthCells);
            int survivors = 0;
            foreach (var box in common)
            {
                var pair = new DriftPair { outer = tp, box = box };
                // Boxes that touch either end of the picked span are skipped. Only boxes strictly
                // inside it must have a counterpart.
                if (box.CellX <= loX || box.CellX + box.LengthCells >= hiX) continue;
                // CloudBox is compared with default here, so a FirstOrDefault with no match reads
                // as a missing counterpart.
                var firstBox = tp.boxes.FirstOrDefault(pair.Counterpart);
                if (firstBox == default) { Console.WriteLine($"    the box at cell ({box.CellX},{box.CellZ}) x{box.LengthCells} had no counterpart a tenth of a cell on"); return false; }
                // Each extent uses its own drift's offset, so before and after are world
                // positions. They must differ by a tenth of a cell (1.6 voxels for a 16-voxel
                // cell), give or take 0.01.
                float before = CloudField.Extent(box, 470, CloudField.DriftOffsetVoxels(belowAt, tp.cell)).MinX;
                float after = CloudField.Extent(firstBox, 470, CloudField.DriftOffsetVoxels(shiftedAbove, tp.cell)).MinX;
                if (System.MathF.Abs(after - before - 0.1f * tp.cell) > 0.01f) { Console.WriteLine($"    a tenth of a cell of drift moved a box by {after - before} voxels, not {0.1f * tp.cell}"); return false; }
                survivors++;
            }
            // Without this guard, a window where every box was skipped would pass the drift test
            // unchecked.
            if (survivors == 0) { Console.WriteLine("    no box survived both drifts inside the window, so the drift went untested"); return false; }
            var look = WeatherLook.Of(WeatherKind.Storm, 1f);
            // With a cloud deck at 1000 m and a storm deck at 600 m, half way into a full storm
            // must give 800 m.
            float betweenDecks = (cfg.CloudDeckMetres + cfg.StormDeckMetres) / 2f;
            float mid = WeatherAirs.DeckMetres(look, 0.5f, cfg);
            if (System.MathF.Abs(mid - betweenDecks) > 0.001f) { Console.WriteLine($"    half way into a storm the deck is at {mid} m, not midway between {cfg.CloudDeckMetres} and {cfg.StormDeckMetres}"); return false; }
            float fadeFar = tp.plan.FadeFarVoxels;
            // FogWeight takes a distance, the full-fade distance and the fade start. Here it is
            // sampled at the eye and at FadeFarVoxels.
            float weightOverhead = CloudField.FogWeight(0f, fadeFar, cfg.CloudFadeStart);
            float weightAtEdge = CloudField.FogWeight(fadeFar, fadeFar, cfg.CloudFadeStart);
            if (weightOverhead >= 0.2f || weightAtEdge < 1f) { Console.WriteLine($"    a box overhead weighs {weightOverhead} of haze and one at the deck's edge weighs {weightAtEdge}"); return false; }
            return true;
        }

        /// <summary>
        /// Checks that the deck's reach ignores the view distance, covers at least
        /// cloudRadiusMetres, and puts boxes beyond the widest land.
        /// </summary>
        internal bool Reach()
        {
            var cfg = WeatherTuning.Current;
            float far = new Camera().FarPlane;
            float shortView = 256f;
            float longView = 3072f;
            // Plans for views of 256 and 3072 voxels must give the same ReachVoxels.
            var nearPlan = CloudField.Plan(cfg, shortView, far);
            var farPlan = CloudField.Plan(cfg, longView, far);
            if (nearPlan.ReachVoxels != farPlan.ReachVoxels)
            { Console.WriteLine($"    the deck reaches {nearPlan.ReachVoxels} voxels at the shortest view and {farPlan.ReachVoxels} at the longest; the render radius is not allowed a say"); return false; }
            int wanted = WorldScale.ToVoxelsInt(cfg.CloudRadiusMetres);
            if (nearPlan.ReachVoxels < wanted)
            { Console.WriteLine($"    cloudRadiusMetres asks for {wanted} voxels and the deck reaches {nearPlan.ReachVoxels}"); return false; }
            var boxes = new List<CloudBox>();
            CloudField.Boxes(0f, 0.6f, in nearPlan, 470, 0f, 0f, boxes);
            float furthest = 0f;
            foreach (var box in boxes)
            {
                var e = CloudField.Extent(box, 470, 0f);
                // Tracks the largest absolute X or Z of any box edge, which is the square distance
                // from the origin. It must end up past 3072.
                furthest = System.MathF.Max(furthest, System.MathF.Max(System.MathF.Abs(e.MinX), System.MathF.Abs(e.MaxX)));
                furthest = System.MathF.Max(furthest, System.MathF.Max(System.MathF.Abs(e.MinZ), System.MathF.Abs(e.MaxZ)));
            }
            if (furthest <= longView)
            { Console.WriteLine($"    the furthest cloud box stands {furthest} voxels out; the land at its widest draws to {longView}"); return false; }
            return true;
        }

        /// <summary>
        /// Checks that the deck's nearest rim is fully hazed, even with the eye placed just short
        /// of a grid boundary. It also checks that the fade stops short of the deck edge by no more
        /// than a tenth of the reach, and that haze is light over the furthest land.
        /// </summary>
        internal bool SnapLag()
        {
            var cfg = WeatherTuning.Current;
            var plan = CloudField.Plan(cfg, 512f, new Camera().FarPlane);
            // Despite its name, this is the slack between the deck edge and where haze becomes
            // total.
            float fadeFar = plan.ReachVoxels - plan.FadeFarVoxels;
            // near is 256 fine cells. With an 8-voxel cell, that is 2048.
            int near = plan.FineCellVoxels << 8;
            float lapMove = WorldScale.ToVoxels(17f);
            // Both coordinates sit a quarter voxel short of that multiple. X also carries the
            // whole voxels of a 17 m drift move.
            float eyeX = near - 1 + System.MathF.Floor(lapMove) + 0.75f;
            float eyeZ = near - 1 + 0.75f;
            // Centre returns the grid centre for drift 17 at this eye.
            var (gx, gz) = CloudField.Centre(in plan, 17f, eyeX, eyeZ);
            float cell = eyeX - lapMove;
            // Gives the distance from the eye, with the drift taken back off X, to the nearest of
            // the four sides of the square reaching ReachVoxels around the grid centre.
            float nearest = System.MathF.Min(System.MathF.Min(cell - (gx - plan.ReachVoxels), gx + plan.ReachVoxels - cell),
                System.MathF.Min(eyeZ - (gz - plan.ReachVoxels), gz + plan.ReachVoxels - eyeZ));
            float heaviest = CloudField.FogWeight(nearest, plan.FadeFarVoxels, cfg.CloudFadeStart);
            if (heaviest < 1f)
            { Console.WriteLine($"    the shipped deck reaches {plan.ReachVoxels} voxels and the snap can stand its nearest rim {nearest} from the eye, where the haze weighs only {heaviest:0.000}; it is not total until {plan.FadeFarVoxels}"); return false; }
            // With a reach of 3000, the slack may be at most 300 voxels.
            if (fadeFar > plan.ReachVoxels * 0.1f)
            { Console.WriteLine($"    the haze ends at {plan.FadeFarVoxels} voxels and the deck at {plan.ReachVoxels}, {fadeFar} voxels short; the fade may eat no more than the {plan.ReachVoxels * 0.1f} that is a tenth of the reach"); return false; }
            float overFurthest = CloudField.FogWeight(3072f, plan.FadeFarVoxels, cfg.CloudFadeStart);
            float overEdge = CloudField.FogWeight(plan.ReachVoxels, plan.FadeFarVoxels, cfg.CloudFadeStart);
            if (overFurthest >= 0.05f || overEdge < 1f)
            { Console.WriteLine($"    a box over the furthest land weighs {overFurthest} of haze and one at the deck's edge weighs {overEdge}"); return false; }
            return true;
        }

        /// <summary>
        /// Checks that the fade zone is at least one coarsest cell wide, and that every far-lands
        /// view distance beyond the deck's reach sees total haze there.
        /// </summary>
        internal bool HazeShell()
        {
            var cfg = WeatherTuning.Current;
            var plan = CloudField.Plan(cfg, 512f, new Camera().FarPlane);
            float slack = plan.ReachVoxels - plan.FadeFarVoxels;
            if (slack < plan.CoarsestCellVoxels)
            { Console.WriteLine($"    the fade zone is only {slack} voxels wide (ReachVoxels {plan.ReachVoxels} - FadeFarVoxels {plan.FadeFarVoxels}) - under one coarsest cell ({plan.CoarsestCellVoxels}), which is not a real fade, just a step"); return false; }
            int stopped = 0;
            foreach (int chunks in new[] { 128, 192, 256, 384 })
            {
                // Each chunk is taken as 32 voxels, so 128 chunks is 4096 voxels.
                float squareHalf = chunks * 32;
                if (squareHalf <= plan.ReachVoxels) continue;  // Render distance reaches before the deck - nothing past it to check against.
                stopped++;
                float w = CloudField.FogWeight(squareHalf, plan.FadeFarVoxels, cfg.CloudFadeStart);
                if (w < 1f)
                { Console.WriteLine($"    at {chunks} chunks ({ViewDistance.Metres(chunks) / 1000f:F1} km) a box out there still weighs only {w:0.000} of haze - the deck has not finished fading before land can see past it"); return false; }
            }
            // If every stop was skipped, no haze weight was tested, so this fails rather than
            // passing empty.
            if (stopped == 0)
            { Console.WriteLine("    none of the new far-lands ladder stops fall past the deck's own reach, so this check proved nothing - the deck must have grown to reach 6 km, which the doc comment above says cannot happen at the shipped dials"); return false; }
            return true;
        }

        /// <summary>
        /// Measures every box of a full-coverage deck against the grid centre. It counts boxes
        /// beyond the reach plus one cell, and boxes past the full-fade distance that are not fully
        /// hazed. It prints the tally and passes only when both counts are zero.
        /// </summary>
        internal bool FarField()
        {
            var cfg = WeatherTuning.Current;
            var plan = CloudField.Plan(cfg, 512f, new Camera().FarPlane);
            var boxes = new List<CloudBox>();
            CloudField.Boxes(0f, 1f, in plan, 470, 0f, 0f, boxes);
            if (boxes.Count == 0) { Console.WriteLine("    full coverage built no boxes at all - this check proved nothing about the real generator"); return false; }
            var (gx, gz) = CloudField.Centre(in plan, 0f, 0f, 0f);
            float worstEuclid = 0f, worstSquare = 0f;
            int past = 0, notFaded = 0;
            foreach (var box in boxes)
            {
                var e = CloudField.Extent(box, 470, 0f);
                float cx = (e.MinX + e.MaxX) * 0.5f;
                float cz = (e.MinZ + e.MaxZ) * 0.5f;
                float tx = cx - gx, tz = cz - gz;
                float euclid = System.MathF.Sqrt(tx * tx + tz * tz);
                // square is the Chebyshev distance, matching the deck's square footprint. euclid
                // is the straight-line distance that the haze is tested on.
                float square = System.MathF.Max(System.MathF.Abs(tx), System.MathF.Abs(tz));
                worstEuclid = System.MathF.Max(worstEuclid, euclid);
                worstSquare = System.MathF.Max(worstSquare, square);
                // One box cell of slack is allowed past the reach. Because of the else, a box
                // counted here is not also counted as unfaded.
                if (square > plan.ReachVoxels + box.CellVoxels) past++;
                else if (euclid >= plan.FadeFarVoxels && CloudField.FogWeight(euclid, plan.FadeFarVoxels, cfg.CloudFadeStart) < 1f) notFaded++;
            }
            Console.WriteLine($"    {boxes.Count} real box(es) at full coverage, farthest centre {worstSquare:F0} square-voxels / {worstEuclid:F0} Euclidean voxels (ReachVoxels {plan.ReachVoxels}, FadeFarVoxels {plan.FadeFarVoxels}): {past} box(es) past its own advertised reach (floor 0), {notFaded} past FadeFarVoxels but not yet fully faded (floor 0)");
            return past == 0 && notFaded == 0;
        }

        /// <summary>
        /// Runs the same rules on a fresh WeatherConfig rather than the tuned values: clouds stay
        /// behind the furthest summit at each view distance, haze is light over 96 chunks, and the
        /// fine window is wide enough.
        /// </summary>
        internal bool Defaults()
        {
            var cfg = new WeatherConfig();
            var plan = CloudField.Plan(cfg, 512f, new Camera().FarPlane);
            foreach (int chunks in new[] { 8, 48, 64, 80, 96, 128, 192, 256, 384 })
            {
                var far = CloudField.Plan(cfg, chunks * 32, new Camera().FarPlane);
                // One chunk past the view edge, raised by a 512-voxel eye height. At 96 chunks,
                // this is sqrt(3104² + 512²), about 3146 voxels.
                float squareHalf = chunks * 32 + 32;
                float eyeHeight = 512f;
                float euclid = System.MathF.Sqrt(squareHalf * squareHalf + eyeHeight * eyeHeight);
                // A cloud one voxel behind that summit must still be drawn behind it after the
                // fold.
                float drawnCentre = CloudField.ShellDistance(euclid + 1f, far.SquashStartVoxels, far.SquashLimitVoxels);
                if (drawnCentre <= euclid)
                { Console.WriteLine($"    at {chunks} chunks the furthest drawn summit stands {euclid:0.0} voxels off and the cloud a voxel behind it is drawn at {drawnCentre:0.0}, in front of the mountain"); return false; }
            }
            float weightAtFurthest = CloudField.FogWeight(96 * 32, plan.FadeFarVoxels, cfg.CloudFadeStart);
            if (weightAtFurthest >= 0.05f)
            { Console.WriteLine($"    a box over the furthest land (96 chunks) weighs {weightAtFurthest} of haze; the floor is under 0.05"); return false; }
            // The fine window alone must reach 576 voxels.
            if (plan.FineReachVoxels < 576)
            { Console.WriteLine($"    the fine window is {plan.FineReachVoxels} voxels; the shipped default must hold at least 576"); return false; }
            return true;
        }

        /// <summary>
        /// Repeats the 96-chunk haze floor on the tuned values.
        /// </summary>
        internal bool AuthoredFar()
        {
            var cfg = WeatherTuning.Current;
            var plan = CloudField.Plan(cfg, 512f, new Camera().FarPlane);
            float weightAtFurthest = CloudField.FogWeight(96 * 32, plan.FadeFarVoxels, cfg.CloudFadeStart);
            if (weightAtFurthest >= 0.05f)
            { Console.WriteLine($"    content/weather.json's cloudRadiusMetres ({cfg.CloudRadiusMetres} m) leaves a box over the furthest land (96 chunks) weighing {weightAtFurthest} of haze; the floor is under 0.05 - the file and the C# default (2,700 m) have drifted apart again"); return false; }
            return true;
        }

        /// <summary>
        /// Checks that tripling the reach from 600 m to 1800 m keeps the same fine cell and builds
        /// exactly the same fine boxes, in the same order.
        /// </summary>
        internal bool ReachScaling()
        {
            float far = new Camera().FarPlane;
            float squareHalf = 512f;
            // Both configs keep the default cell size, so authored is the fine cell both plans
            // must use.
            var named = new WeatherConfig { CloudRadiusMetres = 600f };
            var unnamed = new WeatherConfig();
            unnamed.CloudRadiusMetres = 1800f;
            var small = CloudField.Plan(named, squareHalf, far);
            var large = CloudField.Plan(unnamed, squareHalf, far);
            int authored = CloudField.CellVoxels(named.CloudCellMetres);
            if (small.FineCellVoxels != authored || large.FineCellVoxels != authored)
            { Console.WriteLine($"    the dial asks for a {authored}-voxel cell; a 600 m deck uses {small.FineCellVoxels} and an 1800 m deck {large.FineCellVoxels}"); return false; }
            var boxes = new List<CloudBox>();
            var largeBoxes = new List<CloudBox>();
            CloudField.Boxes(96f, 0.6f, in small, 470, 0f, 0f, boxes);
            CloudField.Boxes(96f, 0.6f, in large, 470, 0f, 0f, largeBoxes);
            // Only boxes at the fine cell size are compared. Coarser rings may differ between the
            // two reaches.
            var atSmall = boxes.Where(x => x.CellVoxels == authored).ToList();
            var atLarge = largeBoxes.Where(x => x.CellVoxels == authored).ToList();
            if (atSmall.Count == 0)
            { Console.WriteLine("    the 600 m deck built no fine boxes, so the near sky went untested"); return false; }
            if (!atSmall.SequenceEqual(atLarge))
            { Console.WriteLine($"    tripling the reach changed the near sky: {atSmall.Count} fine boxes became {atLarge.Count}"); return false; }
            return true;
        }

        /// <summary>
        /// Across 30 pairs of reach and fine window, checks that a fully covered deck is a lid that
        /// exactly tiles its square. The bounds must match 2 × reach on both axes, and the summed
        /// box area must equal the square's area.
        /// </summary>
        internal bool LidCoverage()
        {
            var boxes = new List<CloudBox>();
            foreach (float radiusMetres in new[] { 600f, 900f, 1800f, 2450f, 4000f })
                foreach (float bandMetres in new[] { 100f, 200f, 300f, 440f, 600f, 1000f })
                {
                    var plan = CloudField.Plan(new WeatherConfig { CloudRadiusMetres = radiusMetres, CloudFineRadiusMetres = bandMetres }, 512f, new Camera().FarPlane);
                    // with makes a copy that lifts the coverage cap, so cover 1 really fills the
                    // deck.
                    plan = plan with { MaxCoverage = 1f };
                    CloudField.Boxes(31f, 1f, in plan, 470, 0f, 0f, boxes);
                    // A full buffer could hide boxes that were cut off, so reaching 16384 counts
                    // as a failure.
                    if (boxes.Count >= 16384)
                    { Console.WriteLine($"    at {radiusMetres} m / {bandMetres} m the lid filled the buffer at {boxes.Count} boxes, so what was left out cannot be told from a gap"); return false; }
                    long covered = 0L;
                    // 4L makes the product long, and the covered sum casts to long, so large
                    // reaches cannot overflow int. A reach of 1024 gives 4,194,304.
                    long square = 4L * plan.ReachVoxels * plan.ReachVoxels;
                    float lX = float.MaxValue, hX = float.MinValue, lZ = float.MaxValue, hZ = float.MinValue;
                    foreach (var box in boxes)
                    {
                        var e = CloudField.Extent(box, 470, 0f);
                        covered += (long)box.LengthCells * box.CellVoxels * box.CellVoxels;
                        lX = System.MathF.Min(lX, e.MinX); hX = System.MathF.Max(hX, e.MaxX);
                        lZ = System.MathF.Min(lZ, e.MinZ); hZ = System.MathF.Max(hZ, e.MaxZ);
                    }
                    if (System.MathF.Abs(hX - lX - 2 * plan.ReachVoxels) > 0.001f || System.MathF.Abs(hZ - lZ - 2 * plan.ReachVoxels) > 0.001f)
                    { Console.WriteLine($"    at {radiusMetres} m / {bandMetres} m the lid spans {hX - lX} by {hZ - lZ} voxels; the deck's square is {2 * plan.ReachVoxels} across"); return false; }
                    // Since the bounds already match, more area means rings overlap and less area
                    // means a gap.
                    if (covered != square)
                    { Console.WriteLine($"    at {radiusMetres} m / {bandMetres} m the lid's boxes cover {covered} square voxels of the deck's {square}: {(covered > square ? "the rings overlap" : "the rings leave a gap")}"); return false; }
                }
            return true;
        }

        /// <summary>
        /// Checks the distance fold that ShellDistance applies. It leaves distances up to
        /// SquashStartVoxels unchanged and keeps a cloud behind the furthest summit at each view
        /// distance. It must also bring the furthest real box corner inside a 2400 m far plane
        /// while never drawing a further box nearer.
        /// </summary>
        internal bool Fold()
        {
            var cfg = WeatherTuning.Current;
            float far = WorldScale.ToVoxels(2400f);
            float squareHalf = 512f;
            var plan = CloudField.Plan(cfg, squareHalf, far);
            if (plan.SquashStartVoxels < squareHalf)
            { Console.WriteLine($"    the fold starts at {plan.SquashStartVoxels} voxels, inside the land's edge at {squareHalf}"); return false; }
            // 33 evenly spaced samples, from 0 up to and including SquashStartVoxels, must come
            // back within 0.001.
            for (int k = 0; k <= 32; k++)
            {
                float distance = plan.SquashStartVoxels * k / 32f;
                float drawn = CloudField.ShellDistance(distance, plan.SquashStartVoxels, plan.SquashLimitVoxels);
                if (System.MathF.Abs(drawn - distance) > 0.001f)
                { Console.WriteLine($"    a box {distance} voxels out, this side of the land's edge, is drawn at {drawn}"); return false; }
            }
            foreach (int chunks in new[] { 8, 12, 16, 20, 24, 28, 32, 36, 40, 44, 48, 64, 80, 96 })
            {
                var chunkPlan = CloudField.Plan(cfg, chunks * 32, far);
                float edge = chunks * 32 + 32;
                float eyeHeight = 512f;
                float summit = System.MathF.Sqrt(edge * edge + eyeHeight * eyeHeight);
                float behind = CloudField.ShellDistance(summit + 1f, chunkPlan.SquashStartVoxels, chunkPlan.SquashLimitVoxels);
                if (behind <= summit)
                { Console.WriteLine($"    at {chunks} chunks the furthest drawn summit stands {summit:0.0} voxels off and the cloud a voxel behind it is drawn at {behind:0.0}, in front of the mountain; the fold starts at {chunkPlan.SquashStartVoxels:0.0}"); return false; }
            }
            var boxes = new List<CloudBox>();
            CloudField.Boxes(0f, 0.9f, in plan, 470, 0f, 0f, boxes);
            var eye = new Vector3(0f, 100f, 0f);
            float furthest = 0f;
            float drawnFurthest = 0f;
            float previous = float.NegativeInfinity;
            foreach (var box in boxes)
            {
                var e = CloudField.Extent(box, 470, 0f);
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose max or min on X, Y and Z, covering all
                    // eight corners, measured from an eye 100 voxels up.
                    float distance = (new Vector3((corner & 1) == 0 ? e.MinX : e.MaxX, (corner & 2) == 0 ? e.MinY : e.MaxY, (corner & 4) == 0 ? e.MinZ : e.MaxZ) - eye).Length();
                    furthest = System.MathF.Max(furthest, distance);
                    drawnFurthest = System.MathF.Max(drawnFurthest, CloudField.ShellDistance(distance, plan.SquashStartVoxels, plan.SquashLimitVoxels));
                }
            }
            // If no corner reaches past the far plane, the fold was never exercised, so this
            // fails.
            if (furthest <= far)
            { Console.WriteLine($"    the furthest box really stands {furthest} voxels out, inside the far plane at {far}, so the fold went untested"); return false; }
            if (drawnFurthest >= far)
            { Console.WriteLine($"    a box {furthest} voxels out is drawn at {drawnFurthest}, past the far plane at {far}, where it is clipped away"); return false; }
            // 201 samples from 0 to four times the far plane must never decrease. previous starts
            // at negative infinity, so the first sample always passes.
            for (int step = 0; step <= 200; step++)
            {
                float at = step * (far * 4f / 200f);
                float drawn = CloudField.ShellDistance(at, plan.SquashStartVoxels, plan.SquashLimitVoxels);
                if (drawn < previous)
                { Console.WriteLine($"    a box {at} voxels out is drawn nearer than one closer than it ({drawn} after {previous})"); return false; }
                previous = drawn;
            }
            return true;
        }

        /// <summary>
        /// Checks box counts against the 16384-box buffer. The tuned deck must use at most 12288,
        /// which is three quarters of it. A 20 km deck must fit. Each fine-window width must fit
        /// and still span the whole square it promises.
        /// </summary>
        internal bool Capacity()
        {
            var cfg = WeatherTuning.Current;
            float far = new Camera().FarPlane;
            var plan = CloudField.Plan(cfg, 512f, far);
            var boxes = new List<CloudBox>();
            int most = 0;
            foreach (float cover in new[] { 0.35f, 0.6f, 0.9f, 1f })
                foreach (int level in new[] { 430, 470 })
                {
                    CloudField.Boxes(17f, cover, in plan, level, 0f, 0f, boxes);
                    most = Math.Max(most, boxes.Count);
                }
            // Zero also fails, because it would mean no cover or level built any box.
            if (most <= 0 || most > 12288)
            { Console.WriteLine($"    the shipped deck builds {most} boxes of the 16384 the buffer holds"); return false; }
            var wide = new WeatherConfig { CloudRadiusMetres = 20000f, CloudFineRadiusMetres = 4000f };
            float drift = 0f;
            float fullCover = 1f;
            var widePlan = CloudField.Plan(wide, 512f, far);
            CloudField.Boxes(drift, fullCover, in widePlan, 470, 0f, 0f, boxes);
            if (boxes.Count > 16384)
            { Console.WriteLine($"    a 20 km deck built {boxes.Count} boxes; the buffer holds 16384"); return false; }
            foreach (float fineMetres in new[] { 200f, 300f, 400f, 500f, 600f, 800f, 1200f })
                foreach (float cover in new[] { 0.6f, 0.9f, 1f })
                {
                    var window = CloudField.Plan(new WeatherConfig { CloudFineRadiusMetres = fineMetres }, 512f, far);
                    window = window with { MaxCoverage = 1f };
                    CloudField.Boxes(17f, cover, in window, 430, 0f, 0f, boxes);
                    float lX = float.MaxValue, hX = float.MinValue, lZ = float.MaxValue, hZ = float.MinValue;
                    foreach (var box in boxes)
                    {
                        var e = CloudField.Extent(box, 430, 0f);
                        lX = System.MathF.Min(lX, e.MinX); hX = System.MathF.Max(hX, e.MaxX);
                        lZ = System.MathF.Min(lZ, e.MinZ); hZ = System.MathF.Max(hZ, e.MaxZ);
                    }
                    if (boxes.Count > 16384)
                    { Console.WriteLine($"    a {fineMetres} m fine window at cover {cover} built {boxes.Count} boxes; the buffer holds 16384"); return false; }
                    // Unlike LidCoverage, only a short span fails here. The shortfall in the
                    // message is worked from the Z span.
                    if (hX - lX < 2 * window.ReachVoxels - 0.001f || hZ - lZ < 2 * window.ReachVoxels - 0.001f)
                    { Console.WriteLine($"    a {fineMetres} m fine window at cover {cover} built a deck {hX - lX} by {hZ - lZ} voxels of the {2 * window.ReachVoxels} it promises: it stops {window.ReachVoxels - (hZ - lZ) / 2f:0} voxels short and lopsided"); return false; }
                }
            return true;
        }

        /// <summary>
        /// Sweeps 189 configurations: 3 cell sizes, 21 reaches and 3 fine windows. At full
        /// coverage, each must build a non-empty lid under the buffer limit that spans its promised
        /// square and ends where haze is total. At thinner covers, the box count must stay under
        /// the limit.
        /// </summary>
        internal bool FarShip()
        {
            float far = new Camera().FarPlane;
            float squareHalf = 512f;
            var boxes = new List<CloudBox>();
            foreach (float fineMetres in new[] { 6f, 12f, 24f })
                foreach (float radiusMetres in new[] { 1f, 8f, 17f, 20f, 35f, 40f, 71f, 100f, 150f, 300f, 600f, 1200f, 1800f, 2400f, 3000f, 3600f, 4200f, 5000f, 6000f, 12000f, 20000f })
                    foreach (float bandMetres in new[] { 100f, 300f, 900f })
                    {
                        var cfg = new WeatherConfig
                        {
                            CloudCellMetres = fineMetres,
                            CloudRadiusMetres = radiusMetres,
                            CloudFineRadiusMetres = bandMetres,
                        };
                        var plan = CloudField.Plan(cfg, squareHalf, far);
                        float drift = 17f;
                        float cover = 1f;
                        // full is the copy with the coverage cap lifted. plan keeps its own cap
                        // for the thinner covers below.
                        var full = plan;
                        full = full with { MaxCoverage = 1f };
                        CloudField.Boxes(drift, cover, in full, 430, 0f, 0f, boxes);
                        if (boxes.Count == 0 || boxes.Count >= 16384)
                        { Console.WriteLine($"    a {fineMetres} m cell, a {radiusMetres} m reach and a {bandMetres} m fine window build {boxes.Count} boxes under a lid; the buffer holds 16384, so what was left out cannot be told from a gap"); return false; }
                        float lX = float.MaxValue, hX = float.MinValue, lZ = float.MaxValue, hZ = float.MinValue;
                        foreach (var box in boxes)
                        {
                            var e = CloudField.Extent(box, 430, 0f);
                            lX = System.MathF.Min(lX, e.MinX); hX = System.MathF.Max(hX, e.MaxX);
                            lZ = System.MathF.Min(lZ, e.MinZ); hZ = System.MathF.Max(hZ, e.MaxZ);
                        }
                        if (System.MathF.Abs(hX - lX - 2 * plan.ReachVoxels) > 0.001f || System.MathF.Abs(hZ - lZ - 2 * plan.ReachVoxels) > 0.001f)
                        { Console.WriteLine($"    a {fineMetres} m cell, a {radiusMetres} m reach and a {bandMetres} m fine window build a deck {hX - lX} by {hZ - lZ} voxels of the {2 * plan.ReachVoxels} it promises: a ring was dropped"); return false; }
                        // Taking the eye at the origin, this is the distance to the nearest side
                        // of the lid's bounding square.
                        float nearest = System.MathF.Min(System.MathF.Min(-lX, hX), System.MathF.Min(-lZ, hZ));
                        float weight = CloudField.FogWeight(nearest, plan.FadeFarVoxels, cfg.CloudFadeStart);
                        if (weight < 1f)
                        { Console.WriteLine($"    a {fineMetres} m cell, a {radiusMetres} m reach and a {bandMetres} m fine window build a deck that ends {nearest} voxels from the eye, where the haze weighs only {weight:0.000}; the haze is total at {plan.FadeFarVoxels}"); return false; }
                        foreach (float thin in new[] { 0.35f, 0.62f, 0.85f })
                        {
                            // These runs use plan with its own coverage cap, and only the box
                            // count is checked.
                            CloudField.Boxes(17f, thin, in plan, 430, 0f, 0f, boxes);
                            if (boxes.Count >= 16384)
                            { Console.WriteLine($"    a {fineMetres} m cell, a {radiusMetres} m reach and a {bandMetres} m fine window at cover {thin} build {boxes.Count} boxes; the buffer holds 16384"); return false; }
                        }
                    }
            return true;
        }
    }
}
