using System.Diagnostics;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

// "--homesteadcost": Collect over the land's core, once with an empty ledger and once with synthetic homesteads laid in, over sixteen rounds. The gate is the median of the rounds' ratios, which must stay under 5% with the homesteads spread a planning cell in sixteen (HR79). A dense layout, and the layers and the squares kept clear on their own, are reported beside it with the breakdown of where the cost comes from
static class HomesteadCost
{
    // the prop assets spread across each record, eight to a ring, the rings sixteen voxels apart
    internal static readonly string[] PropAssets = ["chair_plain", "bench_long", "crate_stack", "bucket_wood",
                                                    "firewood_stack", "floor_lantern", "square_lamp", "cooking_hearth"];

    // a record as the desk would sign it - `squares` squares in a row from the corner, `props` decorations in rings round the desk, twelve runs of tree clearance
    internal static HomesteadRecord Synthetic(int index, int x, int z, int squares = 1, int props = 30)
    {
        int span = HomesteadBook.Current.Span;
        var record = new HomesteadRecord
        {
            Id = HomesteadRecord.IdFor(0, x, z, 1700000000 + index),
            Name = "SYNTHETIC " + index,
            FounderX = x, FounderZ = z,
            Squares = Enumerable.Range(0, squares).Select(i => new Lattice((short)i, 0)).ToList(),
            Desk = new DeskSpot { X = span / 2, Z = span / 2, Rotation = index & 3 },
            Revision = 1, FoundedUtc = 1700000000 + index
        };
        for (int i = 0; i < props; i++)
        {
            // Ring one holds props 0 to 7, ring two props 8 to 15; thirty props fill four rings,
            // the last holding six.
            int ring = 1 + i / 8;
            // Each ring is turned 0.3 radians more than the one inside it, so its props do not
            // line up with the ring inside.
            double angle = (i % 8) * Math.PI / 4 + ring * 0.3;
            int px = span / 2 + (int)Math.Round(Math.Cos(angle) * ring * 16);
            int pz = span / 2 + (int)Math.Round(Math.Sin(angle) * ring * 16);
            // Offsetting the asset by the index gives neighbouring homesteads different props in
            // the same slots.
            record.Plan.Props.Add(new PlacedProp { Asset = PropAssets[(i + index) % PropAssets.Length], X = px, Z = pz, Rotation = (byte)(i & 3) });
        }
        // Every record gets the same twelve runs, so the clearance cost is equal across
        // homesteads.
        for (int i = 0; i < 12; i++) record.Plan.TreeClear.Add(new CellRun(20 + i, 20, 30));
        return record;
    }

    internal static int Run(string[] args)
    {
        // A missing or unparsable seed falls back to 4242, and a missing count to 100.
        int seed = args.Length > 1 && int.TryParse(args[1], out int s) ? s : 4242;
        // A count outside 1 to 1000 is clamped rather than rejected.
        int count = args.Length > 2 && int.TryParse(args[2], out int c) ? Math.Clamp(c, 1, 1000) : 100;
        Console.WriteLine($"--homesteadcost: seed {seed}, {count} synthetic homesteads (decisions HR79: a Collect that touches none costs under 5% more)");
        var clock = Stopwatch.StartNew();
        var generator = new TerrainGenerator(seed);
        // the rivers first, then the whole core is planned, then the asks are laid out once (a seeded Random, so every pass asks the same rectangles)
        generator.PrepareRivers().GetAwaiter().GetResult();
        while (!generator.RiversReady) Thread.Sleep(20);
        var core = new RectI(-1500, -1500, 1500, 1500);
        // Warming a margin of 2,048 voxels past the core means later timings never include cold
        // planning of cells the asks touch.
        generator.Features.Warm(core.Expanded(2048));
        Console.WriteLine($"  the core {core.MinX}..{core.MaxX} planned ({generator.Features.ColdPlans} cells, {clock.Elapsed.TotalSeconds:0.0} s)");
        // Seeding from the same seed as the terrain makes a given seed ask the same rectangles on
        // every run.
        var rng = new Random(seed);
        var asks = new List<RectI>();
        // single-point asks scattered over the core
        for (int i = 0; i < 60000; i++)
        {
            int qx = rng.Next(core.MinX, core.MaxX + 1), qz = rng.Next(core.MinZ, core.MaxZ + 1);
            asks.Add(new RectI(qx, qz, qx, qz));
        }
        // chunk-sized asks on a 32-voxel grid, padded by 24 voxels
        for (int i = 0; i < 6000; i++)
        {
            // Masking with ~31 snaps the corner down to a multiple of 32, and stopping 64 short of
            // the edge keeps the 80-voxel padded ask near the core.
            int qx = rng.Next(core.MinX, core.MaxX - 64) & ~31, qz = rng.Next(core.MinZ, core.MaxZ - 64) & ~31;
            asks.Add(new RectI(qx - 24, qz - 24, qx + 56, qz + 56));
        }
        var ratios = new List<double>();
        // the GATE is the spread layout (a planning cell in sixteen, HR79); the DENSE layout is reported beside it, and the layers and the squares kept clear are measured on their own
        var spread = Observe(4096);
        // The dense step never falls below the second-homestead gap or five spans, whichever is
        // larger.
        var dense = Observe(Math.Max(HomesteadBook.Current.SecondHomesteadGapVoxels, HomesteadBook.Current.Span * 5));
        var layersOnly = Observe(4096, 1);
        var squaresOnly = Observe(4096, 2);
        bool gate = spread.Ratio < 1.05, denseGate = dense.Ratio < 1.05;
        Console.WriteLine($"  Collect over the core {core.MinX}..{core.MaxX}, {asks.Count:N0} asks a pass:");
        Row("SPREAD (the gate)", $"{count} homesteads 4,096 apart, a planning cell in sixteen holds one", spread);
        Row("DENSE (beside the gate)", $"{count} homesteads 1,000 apart (the second-homestead gap), a planning cell in each", dense);
        Console.WriteLine($"  where the SPREAD cost comes from: the layers alone {layersOnly.Ratio:0.000}, the squares kept clear alone {squaresOnly.Ratio:0.000} (medians over every ask)");
        Console.WriteLine($"  DENSE {(denseGate ? "would pass" : "would FAIL")} the same gate: {dense.Ratio * 100 - 100:+0.0;-0.0}% (not gated - which layout HR79 means is the Gamemaker's ruling)");
        Console.WriteLine($"  {(gate ? "PASS" : "FAIL")}: {spread.Ratio * 100 - 100:+0.0;-0.0}% over an empty ledger with {count} homesteads spread over the map (the median of {Rounds} rounds; the gate is under 5%)  [{clock.Elapsed.TotalSeconds:0.0} s]");
        // The exit code follows only the spread gate; the dense result is printed but never fails
        // the run.
        return gate ? 0 : 1;

        // microseconds an ask, over the given asks
        double Span(IReadOnlyList<RectI> over)
        {
            var into = new List<WorldFeature>();
            long t1 = Stopwatch.GetTimestamp();
            foreach (var q in over) generator.Features.Collect(q, into);
            // Timestamp ticks become microseconds per ask: for example 3,000,000 ticks at a 10 MHz
            // frequency over 60,000 asks is 5 microseconds each.
            return (Stopwatch.GetTimestamp() - t1) * 1_000_000.0 / Stopwatch.Frequency / over.Count;
        }

        // a layout laid in `step` voxels apart and measured: the least of Rounds rounds empty and full over every ask, over the asks clear of every held cell and over the points inside a square, what laying in cost, and the median of the rounds' ratios; `what` 1 keeps the layers alone, 2 the squares kept clear alone
        (double Empty, double Full, double FullClear, double EmptyClear, int ClearAsks, double FullInstant, double EmptyInstant, int InstantAsks, double LaidMs, int Squares, double Ratio) Observe(int step, int what = 0)
        {
            var records = new List<HomesteadRecord>();
            // A square grid of side ceil(sqrt(count)): 100 homesteads make a 10 by 10 grid, and
            // 101 make 11 by 11.
            int side = (int)Math.Ceiling(Math.Sqrt(count));
            for (int i = 0; i < count; i++)
            {
                // Subtracting half the side centres the grid on the origin before the fixed 504
                // offset.
                int cx = (i % side - side / 2) * step + 504, cz = (i / side - side / 2) * step + 504;
                // Square counts cycle 1, 2, 3 so the layout mixes homestead sizes.
                records.Add(Synthetic(i, cx, cz, squares: 1 + i % 3));
            }
            int span = HomesteadBook.Current.Span;
            // Only single-point asks that fall inside some square count as instant asks.
            var instant = asks.Where(a => a.MinX == a.MaxX && records.Any(r => r.SquareRects(span).Any(q => q.Contains(a.MinX, a.MinZ)))).ToList();
            // Shifting right by 10 maps a voxel to its 1,024-voxel planning cell; every cell any
            // square overlaps is marked held.
            var held = new HashSet<(int, int)>(records.SelectMany(r => r.SquareRects(span)).SelectMany(q => Enumerable.Range(q.MinX >> 10, (q.MaxX >> 10) - (q.MinX >> 10) + 1)
                .SelectMany(cx => Enumerable.Range(q.MinZ >> 10, (q.MaxZ >> 10) - (q.MinZ >> 10) + 1).Select(cz => (cx, cz)))));
            // Only the two corners are checked, so a wide ask whose middle crosses a held cell can
            // still count as clear.
            var clear = asks.Where(a => !held.Contains((a.MinX >> 10, a.MinZ >> 10)) && !held.Contains((a.MaxX >> 10, a.MaxZ >> 10))).ToList();
            double empty = double.MaxValue, emptyClear = double.MaxValue, emptyInstant = double.MaxValue, full = double.MaxValue, fullClear = double.MaxValue, fullInstant = double.MaxValue, laidMs = 0;
            int squares = 0;
            // The ratios list is shared by every layout and is cleared here, so it holds only this
            // layout's rounds.
            ratios.Clear();
            // One untimed warm-up pass, so the first round does not pay for first-run costs.
            Span(asks);
            for (int n = 0; n < Rounds; n++)
            {
                double e = Span(asks);
                empty = Math.Min(empty, e);
                if (clear.Count > 0) emptyClear = Math.Min(emptyClear, Span(clear));
                if (instant.Count > 0) emptyInstant = Math.Min(emptyInstant, Span(instant));
                long t0 = Stopwatch.GetTimestamp();
                var installed = HomesteadWorks.Install(generator, records, null);
                laidMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                squares = installed.Squares;
                if (what == 1) foreach (var r in records) generator.Features.SetClearSquares(r.LayerKey, []);
                if (what == 2) foreach (var r in records) generator.Features.SetLayer(r.LayerKey, []);
                double x = Span(asks);
                // Each round's full time is divided by that same round's empty time, so drift
                // between rounds cancels out.
                full = Math.Min(full, x); ratios.Add(x / e);
                if (clear.Count > 0) fullClear = Math.Min(fullClear, Span(clear));
                if (instant.Count > 0) fullInstant = Math.Min(fullInstant, Span(instant));
                // every arm's work removed again for the next round's empty and overlaid measurements
                foreach (var r in records) generator.Features.SetLayer(r.LayerKey, []);
                // Both kinds of overlay are wiped after every round, whatever `what` kept, so the
                // next empty pass starts from an empty ledger.
                foreach (var r in records) generator.Features.SetClearSquares(r.LayerKey, []);
            }
            ratios.Sort();
            // With an even Rounds, the median is the mean of the two middle ratios; this needs
            // Rounds to be at least 2.
            double ratio = (ratios[Rounds / 2 - 1] + ratios[Rounds / 2]) / 2;
            return (empty, full, fullClear, emptyClear, clear.Count, fullInstant, emptyInstant, instant.Count, laidMs, squares, ratio);
        }

        // a row: what laying in cost, the median of the rounds' ratios, and the least full round against the least empty one over every ask, over the asks clear of every held cell and over the points inside a square
        void Row(string name, string what, (double Empty, double Full, double FullClear, double EmptyClear, int ClearAsks, double FullInstant, double EmptyInstant, int InstantAsks, double LaidMs, int Squares, double Ratio) m)
        {
            Console.WriteLine($"  {name}: {what}; laid in {m.LaidMs:0.0} ms ({m.LaidMs / count:0.00} ms each, a worker's), {m.Squares} squares");
            Console.WriteLine($"    every ask          median of {Rounds} rounds' ratios {m.Ratio:0.000}   least {m.Full:0.000} against {m.Empty:0.000} empty  ratio {m.Full / m.Empty:0.000}   (microseconds an ask, {asks.Count:N0} asks a round)");
            if (m.ClearAsks > 0)
                Console.WriteLine($"    clear of every cell{m.FullClear,7:0.000} against {m.EmptyClear:0.000} empty  ratio {m.FullClear / m.EmptyClear:0.000}   ({m.ClearAsks:N0} asks in no planning cell a homestead is in)");
            if (m.InstantAsks > 0)
                Console.WriteLine($"    inside a square    {m.FullInstant,7:0.000} against {m.EmptyInstant:0.000} empty  ratio {m.FullInstant / m.EmptyInstant:0.000}   ({m.InstantAsks:N0} points; the homestead's own features are read - reported, not gated)");
        }
    }

    const int Rounds = 16;
}
