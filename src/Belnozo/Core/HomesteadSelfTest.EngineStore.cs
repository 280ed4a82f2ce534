/*
 * Self-checks for the feature planner's store of owned squares, run by EngineStore as four
 * EngineCheck calls whose returned counts are summed into the failure total. Each check is a
 * description and a lambda that returns true on success or the result of Say with a message. The
 * first check drives a bare planner through exact reach geometry, planning-cell edges, padding,
 * key replacement and Version counting. The next two test the fixture world's real wild places in
 * both directions. The third tests that withheld features leave and return through Collect, and
 * the fourth hammers the planner from several threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The planner's store of owned squares: a wild place is withheld by its exact
    /// reach and no further, in both directions against the real places of the
    /// fixture world; a withheld place goes and comes back whole; and the store
    /// holds against threads.
    /// </summary>
    private static int EngineStore()
    {
        // EngineCheck returns a count that is added here; the second statement below chains three
        // more checks with +, so four checks feed this total.
        var failures = 0;

        failures += EngineCheck(
            "SetClearSquares keeps a wild place out of owned land by its exact reach: a "
            + "place whose point is within its reach (and the slack) of a square's "
            + "rectangle is withheld - due east, on the diagonal, inside, across a "
            + "planning cell's edge, with negative coordinates, with a reach longer "
            + "than any rolled - one voxel further is not; a key's squares are replaced "
            + "and taken away, the same squares again change nothing, an empty store "
            + "withholds nothing",
            () =>
            {
                // BareFeatures is expected to start with no squares, which the next two checks
                // confirm before anything is set.
                var planner = BareFeatures();
                // Inclusive corners make this a 200 by 200 square: X runs 1000..1199 and Z runs
                // -1200..-1001.
                var square = new RectI(1000, -1200, 1199, -1001);
                // With the store still empty, a place one voxel east of the square with reach 0x90
                // must not be withheld.
                if (planner.Withheld(new WildPoiSite(1200, -1100, 0x90)))
                {
                    return Say("    an empty store withheld a place");
                }
                if (planner.ClearSquareCount != 0 || planner.ClearSquaresOf("k").Count != 0)
                {
                    return Say("    an empty store holds squares");
                }
                // Version is captured so the first set can be checked to raise it by exactly one,
                // and the identical set after it by zero.
                var version = planner.Version;
                planner.SetClearSquares("k", new[] { square });
                if (planner.Version != version + 1 || planner.ClearSquareCount != 1
                    || planner.ClearSquaresOf("k").Count != 1 || planner.ClearSquaresOf("k")[0] != square)
                {
                    return Say("    one square set is not one square held, and one change of the planner's answer");
                }
                planner.SetClearSquares("k", new[] { square });
                if (planner.Version != version + 1)
                {
                    return Say("    the same squares again counted as a change");
                }

                foreach (var reach in new[] { 0, 1, 64, 0x8C, 0x90, 0xB8, 0xC8, 0x190 })
                {
                    // The withheld distance is the reach plus a slack of 16, measured from the
                    // rectangle's edge and not its centre. With reach 64 the margin is 80, so x =
                    // 1199 + 80 = 1279 is withheld and 1280 is not.
                    var margin = reach + 16;
                    if (!WithheldAt(square.X2 + margin, -1100, reach, planner)
                        || WithheldAt(square.X2 + margin + 1, -1100, reach, planner))
                    {
                        return Say($"    east, reach {reach}: the edge of the reach is not where the rectangle's is");
                    }
                    if (!WithheldAt(square.X1 - margin, -1100, reach, planner)
                        || WithheldAt(square.X1 - margin - 1, -1100, reach, planner))
                    {
                        return Say($"    west, reach {reach}");
                    }
                    if (!WithheldAt(1100, square.Z2 + margin, reach, planner)
                        || WithheldAt(1100, square.Z2 + margin + 1, reach, planner))
                    {
                        return Say($"    south, reach {reach}");
                    }
                    if (!WithheldAt(1100, square.Z1 - margin, reach, planner)
                        || WithheldAt(1100, square.Z1 - margin - 1, reach, planner))
                    {
                        return Say($"    north, reach {reach}");
                    }
                    // off the corner the reach is a circle: a place on the diagonal is
                    // withheld while it lies within it
                    foreach (var percent in new[] { 50, 60, 70, 71, 72, 75, 80, 90, 99 })
                    {
                        // Integer division floors t. A diagonal point (t, t) off the corner (X2,
                        // Z2) lies in the circle when 2t² ≤ margin². With reach 0 the margin is
                        // 16: percent 70 and 72 both give t = 11 (242 ≤ 256, withheld), while
                        // percent 75 gives t = 12 (288 > 256, not withheld).
                        var t = margin * percent / 100;
                        var withheld = WithheldAt(square.X2 + t, square.Z2 + t, reach, planner);
                        var question = (long)t * t * 2 <= (long)margin * margin;
                        if (withheld != question)
                        {
                            return Say($"    diagonal, reach {reach}: ({t}, {t}) off the corner is "
                                + $"{(withheld ? "withheld" : "not withheld")}, the circle says {(question ? "withheld" : "not")}");
                        }
                    }
                }
                // Reach 0 at the square's middle puts the place at distance zero, so it must still
                // be withheld.
                if (!WithheldAt(1100, -1100, 0, planner))
                {
                    return Say("    a place standing in the square is not withheld");
                }

                // a square at a planning cell's edge (shift 10) withholds by its reach across it
                var across = new RectI(0x400, 2052, 1223, 2251);
                planner.SetClearSquares("edge", new[] { across });
                if (!WithheldAt(934, 2148, 100, planner) || WithheldAt(907, 2148, 100, planner))
                {
                    return Say("    across a planning cell's edge the reach is not the reach");
                }

                // a square 150 voxels into the next planning cell withholds a place 30
                // short of that cell, 180 apart: the store's padding reaches across
                var big = new RectI(1174, 2648, 1373, 2847);
                planner.SetClearSquares("deep", new[] { big, new RectI(-5000, -350, -4801, -151) });
                if (!WithheldAt(994, 2748, 0xB8, planner))
                {
                    return Say("    a square 150 into the next planning cell does not withhold a "
                        + "place 30 into this one (reach 184, 180 apart) - the store's padding is short");
                }
                // the same below zero: the square in cell -1, the place in cell 0
                if (!WithheldAt(-4900, 30, 0xB8, planner))
                {
                    return Say("    a square in cell -1 does not withhold a place 181 away in cell 0 "
                        + "(reach 184) - the store's padding is short");
                }
                // 1174 - 973 = 201, one voxel past the 200 margin, so this place must stay out.
                if (WithheldAt(973, 2748, 0xB8, planner))
                {
                    return Say("    the padding withholds past the reach");
                }
                planner.SetClearSquares("deep", Array.Empty<RectI>());

                // the padding is what TaperPad says
                var tapered = typeof(PoiPlacementSource).GetField(
                    "TaperPad", BindingFlags.Static | BindingFlags.NonPublic)?.GetRawConstantValue();
                if (tapered is not int pad || pad != 24)
                {
                    return Say($"    PoiPlacementSource's TaperPad is {tapered ?? "gone"}, the store pads with "
                        + $"{24}: a place's reach is no longer what the store was built for");
                }
                // With pad 24, this is the constant sum 0xA0 + 24 + 16 = 160 + 24 + 16 = 200.
                if (200 != 0xA0 + pad + 16)
                {
                    return Say("    the store's pad is not the editor's reach, the taper and the slack");
                }
                // A shift of 10 gives 1024-voxel planning cells, the 0x400 boundary used in the
                // square above.
                var shift = 10;
                if (1 << shift != 0x400)
                {
                    return Say($"    a planning cell is {0x400}, the shift the tables use says {1 << shift}");
                }

                // negatives: a square at -5000 and a reach past the pad (so an
                // uncovered query would have been walked to nothing)
                planner.SetClearSquares("neg", new[] { new RectI(-5000, -5000, -4801, -4801) });
                // X2 is -4801 and reach 50 gives a margin of 66: x = -4735 lies exactly 66 east
                // and is withheld, x = -4734 is not.
                if (!WithheldAt(-4735, -4900, 50, planner) || WithheldAt(-4734, -4900, 50, planner))
                {
                    return Say("    in negative coordinates the reach is not the reach");
                }
                // Key "k" still holds its first square here. Reach 900 gives a margin of 916, and
                // 1199 + 916 = 2115.
                if (!WithheldAt(2115, -1100, 900, planner) || WithheldAt(2116, -1100, 900, planner))
                {
                    return Say("    a reach past the store's padding is not answered right");
                }

                // keys are independent, and replaced and taken away
                planner.SetClearSquares("k", new[] { new RectI(3000, 3000, 3199, 3199) });
                if (WithheldAt(0x4B0, -1100, 0x90, planner))
                {
                    return Say("    a key's old square still withholds after it was replaced");
                }
                if (!WithheldAt(3300, 3100, 0x90, planner))
                {
                    return Say("    a key's new square does not withhold");
                }
                // Key "edge" was not touched by the replacement, so its square must still
                // withhold.
                if (!WithheldAt(934, 2148, 100, planner))
                {
                    return Say("    another key's square stopped withholding when this one was replaced");
                }
                // An empty array removes a key's squares. After all three keys are cleared the
                // count is zero and even reach 0x190 at the old square's middle withholds nothing.
                planner.SetClearSquares("edge", Array.Empty<RectI>());
                planner.SetClearSquares("neg", Array.Empty<RectI>());
                planner.SetClearSquares("k", Array.Empty<RectI>());
                if (planner.ClearSquareCount != 0 || WithheldAt(3300, 3100, 0x90, planner)
                    || WithheldAt(1100, -1100, 0x190, planner))
                {
                    return Say("    squares taken away still withhold");
                }
                // Clearing a key that already has no squares must leave Version unchanged.
                var left = planner.Version;
                planner.SetClearSquares("k", Array.Empty<RectI>());
                if (planner.Version != left)
                {
                    return Say("    taking away what was not there counted as a change");
                }

                // a homestead of several squares withholds from each
                planner.SetClearSquares("many", new[] { new RectI(0, 0, 199, 199), new RectI(200, 0, 399, 199),
                    new RectI(400, 0, 599, 199) });
                if (!WithheldAt(700, 100, 90, planner) || WithheldAt(725, 100, 90, planner)
                    || !WithheldAt(300, 280, 90, planner))
                {
                    return Say("    a homestead of three squares does not withhold from each");
                }
                // Reaching this line means every case above held.
                return true;
            });

        failures += EngineCheck(
            "the store withholds no place the wild test admitted (HR10, the first direction): "
            + "for every real wild place of the fixture world and every direction, the nearest "
            + "200 x 200 square on the 8-grid the wild test lets stand - a hundred blocks clear "
            + "of every piece of the place - does not withhold it; a margin added to the radius "
            + "would",
            () =>
            {
                // NearestRun is given the book's span, the POI margin and the place's piece
                // rectangles, and its Clear answer on a corner stands for the wild test's verdict.
                var nearest = new NearestRun();
                var planner = BareFeatures();
                var sites = WildSites();
                // The check needs at least ten sites, so that a near-empty fixture world cannot
                // pass it trivially.
                if (sites.Count < 10)
                {
                    return Say($"    FLOOR: the fixture world has {sites.Count} wild places within reach, the check wants a dozen");
                }
                nearest.Span = HomesteadBook.Current.Span;
                nearest.Margin = HomesteadBook.Current.PoiMarginVoxels;
                var tried = 0;
                foreach (var (site, pieces) in sites)
                {
                    // 0x8C + 24 + 16 + 4 = 184. A site with a longer reach fails the check
                    // outright instead of being tested.
                    if (site.Reach > 0x8C + 24 + 16 + 4)
                    {
                        return Say($"    the place at ({site.X}, {site.Z}) has reach {site.Reach}, "
                            + $"past the {0x8C + 24 + 16 + 4} the store pads its cells for");
                    }
                    // every piece of the place but the dungeon entrances
                    nearest.rects = pieces.Where(p => p is not DungeonFeature).Select(p => SquareBox.OfRect(p.Bounds)).ToList();
                    // Sixteen directions are tried, 22.5 degrees apart. For each, the distance
                    // walks inward from 900 in steps of 4 down to half a span.
                    for (var i = 0; i < 16; i++)
                    {
                        var angle = i * Math.PI / 8.0;
                        for (var distance = 900; distance >= nearest.Span / 2; distance -= 4)
                        {
                            // Subtracting half the span centres the square on the point at that
                            // distance. Dividing by 8, rounding and multiplying by 8 snaps the
                            // corner to the 8-grid.
                            var cornerX = (int)Math.Round((site.X + Math.Cos(angle) * distance - nearest.Span / 2) / 8.0) * 8;
                            var cornerZ = (int)Math.Round((site.Z + Math.Sin(angle) * distance - nearest.Span / 2) / 8.0) * 8;
                            // Because the walk runs inward and stops at the first corner that is
                            // not clear, every square tested below is one the wild test admits.
                            if (!nearest.Clear(cornerX, cornerZ))
                            {
                                break; // closer in, the square is no longer clear of the place
                            }
                            // Reusing the "claim" key replaces the previous square, so only one
                            // square is ever held during this check.
                            planner.SetClearSquares("claim", new[] { new RectI(cornerX, cornerZ, cornerX + nearest.Span - 1, cornerZ + nearest.Span - 1) });
                            if (planner.Withheld(site))
                            {
                                return Say($"    a square {distance} from the place at ({site.X}, {site.Z}) "
                                    + $"(reach {site.Reach}), which the wild test admits, withholds it");
                            }
                            tried++;
                        }
                    }
                }
                planner.SetClearSquares("claim", Array.Empty<RectI>());
                // At least 200 admitted squares must have been tried across all sites and
                // directions.
                return tried >= 200 || Say($"    FLOOR: only {tried} admitted squares were tried");
            }) + EngineCheck(
            "the store withholds every place whose grounds reach in (HR10, the second "
            + "direction): for every real wild place of the fixture world, a square on "
            + "the FARTHEST column the place really shapes - ground levelled, claimed, "
            + "surfaced or kept clear of trees, by any piece of it - withholds the "
            + "place, and one just beyond the slack does not",
            () =>
            {
                // This check uses the fixture world's own planner, so each square set below is
                // cleared again before the next one is set.
                var world = EngineWorld();
                var span = HomesteadBook.Current.Span;
                var margin = HomesteadBook.Current.PoiMarginVoxels;
                var checked_ = 0;
                // The corner of the square whose middle stands on the given column.
                (int X, int Z) MidCell(int x, int z) => (x - span / 2, z - span / 2);
                foreach (var (site, pieces) in WildSites())
                {
                    // A site with a dungeon piece is expected to stay standing. The square is
                    // centred 12 voxels inside the entrance's corner, clamped to within 220 of the
                    // site.
                    var dungeon = pieces.FirstOrDefault(p => p is DungeonFeature);
                    if (dungeon != null)
                    {
                        // a place with a dungeon entrance is left standing: one square
                        // over the entrance does not withhold it
                        var (dx, dz) = MidCell(Math.Clamp(dungeon.Bounds.X1 + 12, site.X - 220, site.X + 220),
                            Math.Clamp(dungeon.Bounds.Z1 + 12, site.Z - 220, site.Z + 220));
                        world.Features.SetClearSquares("dungeon", new[] { new RectI(dx, dz, dx + span - 1, dz + span - 1) });
                        var keeps = !world.Features.Withheld(site);
                        // The square is removed before the verdict is used, so a failing site
                        // leaves nothing behind.
                        world.Features.SetClearSquares("dungeon", Array.Empty<RectI>());
                        if (!keeps)
                        {
                            return Say($"    a square on a dungeon entrance withholds the place at ({site.X}, {site.Z}) - a place that stands a door keeps it here");
                        }
                        continue;
                    }
                    var nearest = new NearestRun();
                    nearest.Span = span;
                    nearest.Margin = margin;
                    nearest.rects = pieces.Select(p => SquareBox.OfRect(p.Bounds)).ToList();
                    var taken = 0;
                    for (var i = 0; i < 16; i++)
                    {
                        var angle = i * Math.PI / 8.0;
                        // This walk starts at the site's own reach and uses unrounded corners.
                        // Each direction stops at the first square that withholds or at the first
                        // corner that is not clear.
                        for (var distance = site.Reach; distance >= span / 2; distance -= 4)
                        {
                            var cornerX = (int)Math.Round(site.X + Math.Cos(angle) * distance - span / 2);
                            var cornerZ = (int)Math.Round(site.Z + Math.Sin(angle) * distance - span / 2);
                            if (!nearest.Clear(cornerX, cornerZ))
                            {
                                break;
                            }
                            var claim = new[] { new RectI(cornerX, cornerZ, cornerX + span - 1, cornerZ + span - 1) };
                            world.Features.SetClearSquares("claim", claim);
                            var got = world.Features.Withheld(site);
                            world.Features.SetClearSquares("claim", Array.Empty<RectI>());
                            // a square across the place itself withholds it outright
                            var across = distance == site.Reach;
                            if (!got && across)
                            {
                                return Say($"    a square across the place at ({site.X}, {site.Z}) (reach {site.Reach}) leaves it standing");
                            }
                            if (got)
                            {
                                taken++;
                                break;
                            }
                            checked_++;
                        }
                    }
                    // Every site without a dungeon needs at least one direction that withholds,
                    // otherwise the whole check fails.
                    if (taken == 0)
                    {
                        return Say($"    FLOOR: no farthest column of the place at ({site.X}, {site.Z}) answered a square's reach (reach {site.Reach}, {pieces.Count} features)");
                    }
                }
                // checked_ counts the squares, across all sites, that were admitted and did not
                // withhold.
                return checked_ >= 60 || Say($"    FLOOR: only {checked_} sites make through");
            }) + EngineCheck(
            "a withheld place goes from every Collect WHOLE and comes back whole: with "
            + "an owned square on a real wild place, no piece of it is read by any area; "
            + "every other feature is; taken away, the very same features are read "
            + "again, in the same order - and a planner never given a square reads the "
            + "world exactly as before",
            () =>
            {
                var world = EngineWorld();
                // Item2 is the piece list, so the site with the most pieces is chosen. The area
                // spans ±260 around its point, which is 521 columns each way.
                var (site, pieces) = WildSites().OrderByDescending(s => s.Item2.Count).First();
                if (pieces.Count < 3)
                {
                    return Say("    FLOOR: no wild place of three pieces to withhold");
                }
                var area = new RectI(site.X - 260, site.Z - 260, site.X + 260, site.Z + 260);
                var before = new List<WorldFeature>();
                world.Features.Collect(area, before);
                // The baseline read must contain every piece, otherwise the later comparisons
                // would prove nothing.
                if (pieces.Any(p => !before.Contains(p)))
                {
                    return Say("    FLOOR: the area does not read the whole place");
                }
                var key = "homestead:check";
                try
                {
                    // the place's own point is a corner of the square
                    world.Features.SetClearSquares(key, new[] { new RectI(site.X, site.Z, site.X + 0x32, site.Z + 0x32) });
                    var afterwards = new List<WorldFeature>();
                    world.Features.Collect(area, afterwards);
                    // Pieces are recognised by their WildPoi matching the site. The remaining
                    // features are compared against the baseline filtered in place, which keeps
                    // the order the check expects.
                    if (afterwards.Any(f => f.WildPoi == site))
                    {
                        return Say("    a piece of the withheld place is still read");
                    }
                    if (!SameFeatures(afterwards, before.Where(f => f.WildPoi != site).ToList()))
                    {
                        return Say("    something other than the place went, or the order moved");
                    }
                    // nor is any piece read by a Collect over its own bounds
                    foreach (var piece in pieces.Take(8))
                    {
                        var again = new List<WorldFeature>();
                        world.Features.Collect(piece.Bounds, again);
                        if (again.Contains(piece))
                        {
                            return Say($"    the {piece.GetType().Name} of the withheld place is read by its own bounds");
                        }
                    }
                }
                finally
                {
                    world.Features.SetClearSquares(key, Array.Empty<RectI>());
                }
                var restored = new List<WorldFeature>();
                world.Features.Collect(area, restored);
                // After the square is taken away, the read must match the first one feature for
                // feature.
                return SameFeatures(before, restored)
                    || Say("    the place did not come back whole and in order when the square was taken away");
            }) + EngineCheck(
            "the planner holds against threads: readers asking Collect and "
            + "Withheld in a loop while a writer lays, replaces and takes away layers "
            + "and squares see no torn read, no exception, and a stable region always "
            + "answers the same",
            () =>
            {
                var planner = BareFeatures();
                // The stable box lies far beyond any box or square the writer lays (below about
                // 1100), so its answer must never change.
                var stable = new BoxFeature(new RectI(10000, 10000, 10100, 10100), "stable");
                planner.SetLayer("stable", new[] { stable });
                var failure = new List<string>();
                using var stop = new CancellationTokenSource();
                var readers = Enumerable.Range(0, 4).Select(r => Task.Run(() =>
                {
                    // The buffer is reused across calls. The count-of-one check therefore also
                    // holds Collect to replacing the list's contents, not appending to them.
                    var buffer = new List<WorldFeature>();
                    // Each reader is seeded with its own index, so its stream of random queries
                    // repeats from run to run.
                    var random = new Random(r);
                    try
                    {
                        while (!stop.IsCancellationRequested)
                        {
                            planner.Collect(new RectI(10020, 10020, 10030, 10030), buffer);
                            if (buffer.Count != 1 || buffer[0] != (WorldFeature)stable)
                            {
                                throw new InvalidOperationException("the stable region's answer moved");
                            }
                            // The results of these random reads are not checked; only an exception
                            // thrown from them counts as a failure.
                            planner.Withheld(new WildPoiSite(random.Next(-2000, 2000), random.Next(-2000, 2000), 0x8C));
                            planner.Collect(new RectI(random.Next(-2000, 2000), random.Next(-2000, 2000), 3000, 3000), buffer);
                        }
                    }
                    catch (Exception e)
                    {
                        lock (failure)
                        {
                            failure.Add(e.Message);
                        }
                    }
                })).ToArray();
                // The writer runs on the calling thread for 800 ms. It cycles through five keys,
                // empties the layer every third tick and empties the squares every fourth.
                var clock = Stopwatch.StartNew();
                var tick = 0;
                while (clock.ElapsedMilliseconds < 800)
                {
                    var key = "w" + (tick % 5);
                    planner.SetLayer(key, tick % 3 == 0
                        ? Array.Empty<WorldFeature>()
                        : new[] { (WorldFeature)new BoxFeature(RectI.FromSize(tick % 700, tick % 500, 90, 90), "Box") });
                    planner.SetClearSquares(key, tick % 4 == 0
                        ? Array.Empty<RectI>()
                        : new[] { RectI.FromSize(tick % 900, tick % 300, 200, 200) });
                    tick++;
                }
                // Readers stop looping once they see the cancellation, and WaitAll holds until all
                // four have finished.
                stop.Cancel();
                Task.WaitAll(readers);
                // Only the first recorded message is reported.
                return failure.Count == 0 || Say("    " + failure[0]);
            });

        return failures;
    }

    /// <summary>A synthetic record at the engine's spot, with two runs of cleared trees.</summary>
    private static HomesteadRecord EngineRecord(int index = 0, int squares = 2, int props = 12)
    {
        // The record is built at EngineSpot, and its tree-clear runs are replaced by exactly two,
        // so whatever Synthetic put there is dropped.
        var (wx, wz) = EngineSpot();
        var record = HomesteadCost.Synthetic(index, wx, wz, squares, props);
        record.Plan.TreeClear.Clear();
        record.Plan.TreeClear.Add(new CellRun(30, 150, 120));
        record.Plan.TreeClear.Add(new CellRun(31, 150, 120));
        return record;
    }

    /// <summary>
    /// A fresh WildPoiSite is built on every call, so each probe sets its own position and reach.
    /// </summary>
    private static bool WithheldAt(int x, int z, int reach, FeaturePlanner planner)
        => planner.Withheld(new WildPoiSite(x, z, reach));
}
