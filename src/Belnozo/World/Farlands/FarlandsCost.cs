/*
 * Measures what the far-lands layer costs by timing the same terrain column jobs with a generator
 * that has the layer and one that does not. The command reads a seed, a list of overrun distances
 * t and a few key=value options. For each t, PlaceAt walks out along the bearing to a column about
 * t voxels past the bent line. Time then runs an n x n block of pad-and-16-layer jobs on both
 * generators in alternating order and keeps each one's minimum. Census gives the sky and hanging
 * shares of the layered pads, and Micro can break one column's cost into its lookups. Grid is a
 * separate entry point that prints the belt as a character map.
 */
using Belnozo.World.Features;
using System;
using System.Linq;
using System.Threading;

namespace Belnozo.World.Farlands;

/// <summary>
/// <c>--farlandscost</c>: the layer's price. It times the streamer's column jobs - shape the pad,
/// generate the column's chunk layers from it - with the layer and without, at places past the
/// ring 4/5 line, and reports the ratio next to the share of sky and hanging columns there.
/// <c>Belnozo --farlandscost seed t1,t2,...</c> [<c>bearing=deg</c>] [<c>n=5</c>] [<c>rounds=7</c>] [<c>micro=1</c>].
/// </summary>
public static class FarlandsCost
{
    public static int Run(string[] args)
    {
        // The culture is set before any parsing, so the int.TryParse calls on the seed, n and
        // rounds, and the N0 separators in the output, behave the same on every machine.
        System.Threading.Thread.CurrentThread.CurrentCulture =
            System.Globalization.CultureInfo.GetCultureInfo("en-US");

        // args[0] is the command switch, so a run needs at least a seed and a distance list; every
        // input error returns 2.
        if (args.Length < 3 || !int.TryParse(args[1], out int seed))
        {
            Console.WriteLine("usage: Belnozo --farlandscost seed t1,t2,... " +
                "[bearing=deg] [n=chunks across] [rounds=k]");
            return 2;
        }

        // the overrun bands to price, in voxels past the ring 4/5 line, comma-separated
        var ts = new System.Collections.Generic.List<float>();
        // Empty and blank entries are dropped, so "100, ,200" prices 100 and 200, and an all-empty
        // list prints only the headers.
        foreach (var entry in args[2].Split(',', StringSplitOptions.RemoveEmptyEntries
                                                 | StringSplitOptions.TrimEntries))
        {
            // Distances are read with the invariant culture, and the first bad entry stops the run
            // before any generator is built.
            if (!float.TryParse(entry, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v))
            {
                Console.WriteLine($"--farlandscost: {entry} is not a number of voxels");
                return 2;
            }
            ts.Add(v);
        }

        float bearing = 0;
        int n = 5, rounds = 7;
        bool micro = false;
        foreach (var word in args.Skip(3))
        {
            int eq = word.IndexOf('=');
            // A word without '=' becomes a bare key with an empty value, so a bare "micro" turns
            // micro on because "" is not "0".
            string key = eq < 0 ? word : word[..eq], sval = eq < 0 ? "" : word[(eq + 1)..];
            switch (key)
            {
                case "bearing"
                    when float.TryParse(sval, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float b): bearing = b; continue;
                // A value that fails to parse fails the when guard and falls to the default case;
                // n=40 is clamped to 21.
                case "n" when int.TryParse(sval, out int v): n = Math.Clamp(v, 1, 21); continue;
                case "rounds" when int.TryParse(sval, out int v): rounds = Math.Clamp(v, 1, 50); continue;
                case "micro": micro = sval != "0"; continue;
                // Any unknown key, or a known key whose value does not parse, ends the run with 2.
                default: Console.WriteLine($"--farlandscost: cannot read {word}"); return 2;
            }
        }

        var rings = WorldRings.Snapshot;
        var field = FarlandsField.Of(seed, rings);
        // A null field means there is no outer ring to transform, so there is nothing to time.
        if (field == null)
        {
            Console.WriteLine("--farlandscost: the ring book has no fifth ring, or it is switched off");
            return 2;
        }
        Console.WriteLine(
            $"== Farlands cost: seed {seed}, bearing {bearing:0.#} degrees, {n}x{n} column jobs " +
            $"x 16 layers a block, best of {rounds}, " +
            $"one thread, {Environment.ProcessorCount} logical processors; " +
            $"ring 4/5 line at r = {field.View.R3:N0}, world edge {field.View.Outer:N0}");
        var legacy = TerrainGenerator.WithFarlands(seed, false);
        var withLayer = TerrainGenerator.WithFarlands(seed, true);
        // Each generator is polled until RiversReady, so no timed pass starts before both have
        // their river data.
        foreach (var g in new[] { legacy, withLayer })
        {
            g.PrepareRivers();
            while (!g.RiversReady) Thread.Sleep(10);
        }
        Console.WriteLine();
        Console.WriteLine(
            "      t asked   t got   radius  | legacy ms  layer ms   ratio | sky    plates hanging | " +
            "cold pass legacy / layer (ms, first block of the place: planning included)");
        var ratios = new System.Collections.Generic.List<(float t, double ratio)>();
        foreach (float t in ts)
        {
            var (x, z, got) = PlaceAt(field, bearing, t);
            // the n x n column jobs centred on the chunk the place lands in
            int cx0 = VoxelWorld.FloorDiv(x, 32), cz0 = VoxelWorld.FloorDiv(z, 32);
            // The block's corner: with n = 5 and cx0 = 100 the jobs cover chunks 98 to 102.
            int fpx = cx0 - n / 2, fpz = cz0 - n / 2;
            // The cold first pass on each new place is timed once and printed in the last column
            // only, so it never enters the ratio.
            double tl, tl2;                                   // order flipped between rows
            // Row parity picks who goes first, so neither generator always pays the first touch of
            // a place.
            if (ratios.Count % 2 == 0) { tl = Time(legacy, fpx, fpz, n); tl2 = Time(withLayer, fpx, fpz, n); }
            else { tl2 = Time(withLayer, fpx, fpz, n); tl = Time(legacy, fpx, fpz, n); }
            double la = double.MaxValue, lb = double.MaxValue;
            // The rounds also alternate the order, and each side keeps its minimum as its cost.
            for (int round = 0; round < rounds; round++)
            {
                // Collecting twice, with finalizers run in between, makes it less likely that
                // garbage from earlier passes is collected inside a timed pass.
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                if (round % 2 == 0)
                {
                    la = Math.Min(la, Time(legacy, fpx, fpz, n));
                    lb = Math.Min(lb, Time(withLayer, fpx, fpz, n));
                }
                else
                {
                    lb = Math.Min(lb, Time(withLayer, fpx, fpz, n));
                    la = Math.Min(la, Time(legacy, fpx, fpz, n));
                }
            }
            // The census reads only the layered generator, because the sky and hanging shares
            // describe the layer's output.
            Census(withLayer, fpx, fpz, n, out double sky, out double hang);
            // The ratio compares the best times: legacy 40 ms and layer 50 ms print as 1.25x.
            double ratio = lb / la;
            ratios.Add((t, ratio));
            Console.WriteLine(
                $"  {t,8:0}  {got,7:0}  " +
                $"{MathF.Sqrt((float)x * x + (float)z * (float)z),7:N0}  | " +
                $"{la,9:F1}  {lb,8:F1}   {ratio,5:F2}x | " +
                $"{sky * 100,3:0}%   {(1 - sky) * 100,4:0}%    {hang * 100,4:0}% | " +
                $"{tl,8:F1} / {tl2,8:F1}");
        }
        Console.WriteLine();
        Console.WriteLine(
            "The design's estimates: 1.15 to 1.30x in the belt (t 0 to 2,600), " +
            "0.45 to 0.70x deep (t 2,600 and out); the acceptance gate was belt <= 1.35x, " +
            "deep <= 0.9x of the legacy job.");
        Console.WriteLine(
            "A negative t is the control: the old country, where the layer adds one boolean " +
            "and one compare a column and the ratio is 1.00 within the noise of the clock.");
        // Only non-negative distances go to Micro; a negative t is the control row in the old
        // country.
        if (micro)
            Micro(seed, field, bearing, ts.Where(t => t >= 0).ToList());
        return 0;
    }

    /// <summary>--farlands grid: the belt as a character map; returns for Program.</summary>
    internal static int Grid(int seed, System.Collections.Generic.Dictionary<string, string> keys)
    {
        // The default centre is (34000, 0), and "at=x,z" replaces it only when both parts parse.
        int cx = 34_000, cz = 0;
        if (keys.TryGetValue("at", out string at)
            && at.Split(',') is { Length: 2 } xz && int.TryParse(xz[0], out int x)
            && int.TryParse(xz[1], out int z)) (cx, cz) = (x, z);
        // Half is clamped to 50..6000 and vpp to 1..200; the defaults give 2*1500/50+1 = 61
        // characters a side.
        int half = keys.TryGetValue("half", out string h) && int.TryParse(h, out int hv)
            ? Math.Clamp(hv, 50, 6000) : 1500;
        int vpp = keys.TryGetValue("vpp", out string vv) && int.TryParse(vv, out int vz)
            ? Math.Clamp(vz, 1, 200) : 50;     // voxels per character side
        var field = FarlandsField.Of(seed, WorldRings.Snapshot);
        if (field == null) { Console.WriteLine("the ring book has no fifth ring, or it is switched off"); return 2; }
        var model = new FarlandsHeight(field);
        var nature = FarlandsNature.Real(seed);
        Console.WriteLine($"Farlands grid, seed {seed}, centre ({cx},{cz}), {2 * half / vpp + 1} characters a side, one every {vpp} voxels; north is up, east is right");
        Console.WriteLine("  '=' the old country (the layer never reaches it), '.' sky or crack, "
            + "digit = attached ground and letter = hanging plate, by top / 40 (0 or a under 40 "
            + "... 9 or j from 360)");
        // Rows run from the largest z downward, so north is printed at the top.
        for (int z2 = cz + half; z2 >= cz - half; z2 -= vpp)
        {
            var line = new System.Text.StringBuilder($"{z2,7} ");
            for (int x2 = cx - half; x2 <= cx + half; x2 += vpp)
            {
                var nat = nature.At(x2, z2);
                var c = model.At(x2, z2, in nat);
                // A solid column's character is Top/40 clamped to 0..9, on '0' or on 'a' when
                // Floor > 0: Top 130 gives '3', or 'd' for a hanging plate.
                line.Append(c.Kind == FarKind.Natural ? '='
                    : !c.Solid ? '.'
                    : (char)((c.Floor > 0 ? 'a' : '0') + Math.Clamp(c.Top / 40, 0, 9)));
            }
            Console.WriteLine(line);
        }
        var mid = nature.At(cx, cz); var mc = model.At(cx, cz, in mid);
        Console.WriteLine($"  x from {cx - half} to {cx + half}; the middle ({cx},{cz}): nature {mid}, becomes {mc}");
        return 0;
    }

    /// <summary>
    /// Returns the wall-clock milliseconds of n*n column jobs, each of which shapes one pad and
    /// generates 16 chunk layers from it.
    /// </summary>
    static double Time(TerrainGenerator g, int cx0, int cz0, int n)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        const int layers = 16;                    // the chunk layers of one column job
        for (int cz = 0; cz < n; cz++)
            for (int cx = 0; cx < n; cx++)
            {
                int x = cx0 + cx, z = cz0 + cz;
                // ShapePad takes voxel coordinates, hence chunk index times 32.
                var pad = g.ShapePad(x * 32, z * 32);   // the streamer's job: shape the pad once
                try
                {
                    for (int cy = 0; cy < layers; cy++)
                        g.GenerateFromPad(new Chunk(new ChunkPos(x, cy, z)), pad);
                }
                finally { pad.Return(); }   // held across the chunk calls
            }
        return sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>Census over the pads of a job: fraction sky, fraction hanging.</summary>
    static void Census(TerrainGenerator g, int cx0, int cz0, int n, out double sky, out double hanging)
    {
        // sn counts every interior column; with n >= 1 it is at least 1024, so the divisions below
        // never divide by zero.
        long sn = 0, sky0 = 0, hang = 0;
        for (int cz = 0; cz < n; cz++)
            for (int cx = 0; cx < n; cx++)
            {
                var pad = g.ShapePad((cx0 + cx) * 32, (cz0 + cz) * 32);
                try
                {
                    for (int lz = 0; lz < 32; lz++)
                        for (int lx = 0; lx < 32; lx++)
                        {
                            // Pad rows are 72 wide with a 20-column margin on each side
                            // (20+32+20), and this index picks the chunk's own 32 x 32 interior.
                            ref var c = ref pad.Columns[(lx + 20) + (lz + 20) * 72];
                            sn++;
                            // A negative Height counts as sky; of the remaining columns, those
                            // with Floor > 0 count as hanging.
                            if (c.Height < 0) sky0++; else if (c.Floor > 0) hang++;
                        }
                }
                finally { pad.Return(); }
            }
        sky = (double)sky0 / sn;
        hanging = (double)hang / sn;
    }

    /// <summary>The per-column lookups' price: how many nanoseconds one column costs (best of 5,
    /// over 141 x 141 columns): Locate, Position and Seat each net of the steps before it, the two
    /// island lookups, and the legacy shaping of the same column, so the controls are in the same
    /// table.</summary>
    static void Micro(int seed, FarlandsField field, float bearing, System.Collections.Generic.List<float> ts)
    {
        var model = new FarlandsHeight(field);
        var nature = FarlandsNature.Real(seed);
        // the far ground's island book, and the legacy generator for its own islands and shaping
        var islandBook = TerrainGenerator.WithFarlands(seed, true).FarGroundFor(WorldRings.Snapshot).Islands;
        var legacy = TerrainGenerator.WithFarlands(seed, false);
        // 141 x 141 = 19,881 columns (the heading's 20,000), offsets -70 to 70 around the place.
        const int n = 141 * 141;
        Console.WriteLine();
        Console.WriteLine("  nanoseconds a column, best of 5 over 20,000 columns:  t asked | "
            + "Locate | Position (both lattices, warp, deaths) | Seat | the lens-island lookup | the generated-island lookup (step 5a: one cell read, the footprint only inside an island's reach) | the legacy shaping of the same column (ShapeColumn, no feature, no island)");
        foreach (float t in ts)
        {
            var (bx, bz, _) = PlaceAt(field, bearing, t);
            var xs = new int[n]; var zs = new int[n];
            var natures = new FarNature[n];
            // the natures are read once up front, so the seat's timing below is the seat and not the nature's
            for (int i = 0; i < n; i++) { xs[i] = bx - 70 + i % 141; zs[i] = bz - 70 + i / 141; natures[i] = nature.At(xs[i], zs[i]); }
            // Each loop adds its results to sink, and sink is printed, so every loop's work is
            // consumed.
            float sink = 0;
            PlateHit ph = default;
            int N = n;
            System.Collections.Generic.List<Belnozo.World.Features.WorldFeature> none = new();
            var rings = WorldRings.Snapshot;
            // Converts a trial to nanoseconds per column: 2 ms over 19,881 columns is about 100.6
            // ns.
            double Take(Action work)
            {
                // best of 5: the clock is noisy, the minimum is the cost
                double best = double.MaxValue;
                for (int trial = 0; trial < 5; trial++)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    work();
                    best = Math.Min(best, sw.Elapsed.TotalMilliseconds * 1e6 / N);
                }
                return best;
            }
            double MLoc() => Take(() =>
            {
                for (int i = 0; i < N; i++)
                {
                    field.Locate(xs[i], zs[i], out float r, out float tt);
                    sink += r + tt;
                }
            });
            double MPos() => Take(() =>
            {
                for (int i = 0; i < N; i++)
                {
                    // Columns inside the line are skipped here and in the Seat loop, so a
                    // subtraction nets out only the steps both loops actually ran.
                    if (!field.Locate(xs[i], zs[i], out float r, out float tt)) continue;
                    field.Position(xs[i], zs[i], r, tt, out ph);
                    sink += ph.Edge;
                }
            });
            double MSeat() => Take(() =>
            {
                for (int i = 0; i < N; i++)
                {
                    if (!field.Locate(xs[i], zs[i], out float r, out float tt)) continue;
                    var fate = field.Position(xs[i], zs[i], r, tt, out var hit);
                    sink += model.Seat(xs[i], zs[i], r, tt, fate, in hit, in natures[i]).Top;
                }
            });
            double MIslandLookup() => Take(() =>
            {
                for (int i = 0; i < N; i++) sink += islandBook.Near(xs[i], zs[i]).Clearance < 0 ? 1 : 0;
            });
            double MIsleLens() => Take(() =>
            {
                for (int i = 0; i < N; i++)
                {
                    legacy.Isles.SpanHere(xs[i], zs[i], out int a, out _); sink += a;
                }
            });
            double MLegacy() => Take(() =>
            {
                for (int i = 0; i < N; i++)
                {
                    var g = legacy;
                    g.ShapeColumn(xs[i], zs[i], none, rings, default, out var c, out _, out _);
                    sink += c.Height;
                }
            });
            // Position's loop repeats Locate, and Seat's repeats Locate and Position, so each step
            // is reported net of the ones before it; the declarators run left to right, so MLoc
            // runs first.
            double l0 = MLoc(), l1 = MPos() - l0, l2 = MSeat() - l0 - l1;
            double l3 = MIslandLookup(), l4 = MIsleLens(), l5 = MLegacy();
            Console.WriteLine($"  {t,32:0} | {l0,6:0} | {l1,38:0} | {l2,4:0} | {l4,17:0} | {l3,7:0} | {l5,6:0}   (sink {sink:0})");
        }
    }

    /// <summary>
    /// Finds the integer column along the bearing whose distance past the bent line is close to t,
    /// and returns it with the t the border actually measures there ("t got").
    /// </summary>
    internal static (int x, int z, float got) PlaceAt(FarlandsField field, float bearingDegrees, float t)
    {
        // Turn takes a fraction of a full turn: 90 degrees becomes 0.25.
        FarMath.Turn(bearingDegrees / 360f, out float ux, out float uz);
        float r = field.View.R3 + t;           // a first guess and then the border's own climb
        int lx = 0, lz = 0;
        for (int i = 0; i < 40; i++)
        {
            lx = (int)MathF.Round(r * ux);
            lz = (int)MathF.Round(r * uz);
            // The target radius includes the border's offset at the current rounded column, so the
            // target moves as r moves.
            float rr = field.View.R3 + t + field.Border.At(lx, lz);
            // The search stops once the target and the guess agree within half a voxel, or after
            // 40 steps.
            if (MathF.Abs(rr - r) < 0.5f) break;
            // Each step moves only 70% of the gap, which damps the chase when the border offset
            // changes along the ray.
            r += (rr - r) * 0.7f;
        }

        float radius = MathF.Sqrt((float)lx * lx + (float)lz * lz);
        // The returned t is re-measured at the rounded column, so it can differ from the t asked.
        return (lx, lz, field.Border.TAt(lx, lz, radius));
    }
}
