using System.Diagnostics;

namespace Belnozo.World;

/// <summary>
/// `--oceanplain seed [halfExtent=22528] [--landform legacy|terraced]`: the plain the sea lies on,
/// read every 64 voxels over the square round the heart - how much of it is under the sea, how
/// deep, how flat its floor lies and how far the shelf runs out from the coast. With
/// `--lakeinflows` the rivers that drain into the drawn lakes are walked instead
/// (<see cref="LakeInflowWalk"/>).
/// </summary>
public static class OceanPlainReport
{
    private const int Step = 64;

    public static int Run(string[] args)
    {
        if (Array.IndexOf(args, "--lakeinflows") >= 0)
            return LakeInflowWalk.Run(args);

        var invariant = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        System.Globalization.CultureInfo.CurrentCulture = invariant;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = invariant;
        if (args.Length < 2 || !int.TryParse(args[1], out int seed))
        {
            Console.WriteLine("usage: Belnozo --oceanplain seed [halfExtent=22528] [--landform legacy|terraced]\n" +
                "       Belnozo --oceanplain seed --lakeinflows [halfExtent=22528] [--landform legacy|terraced]");
            return 2;
        }
        int halfExtent = args.Length > 2 && int.TryParse(args[2], out int half) ? Math.Clamp(half, Step, 98304) : 22528;
        int landformAt = Array.IndexOf(args, "--landform");
        var landform = landformAt >= 0 && landformAt + 1 < args.Length && Enum.TryParse<LandformKind>(args[landformAt + 1], ignoreCase: true, out var named)
            ? named : LandformKind.Terraced;

        var clock = Stopwatch.StartNew();
        var generator = new TerrainGenerator(seed, landform);
        int sea = generator.SeaLevel;
        int n = (2 * (halfExtent / Step)) + 1;
        int origin = -(halfExtent / Step) * Step;
        var heights = new int[n * n];
        System.Threading.Tasks.Parallel.For(0, n, j =>
        {
            for (int i = 0; i < n; i++)
                heights[(j * n) + i] = generator.NaturalHeight(origin + (i * Step), origin + (j * Step));
        });

        // The distance out from the coast, in samples, of every sea sample: a flood from the land.
        var reach = new int[n * n];
        Array.Fill(reach, -1);
        var queue = new Queue<int>();
        for (int k = 0; k < heights.Length; k++)
            if (heights[k] >= sea) { reach[k] = 0; queue.Enqueue(k); }
        while (queue.Count > 0)
        {
            int k = queue.Dequeue();
            int i = k % n, j = k / n;
            foreach (var (di, dj) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                int ni = i + di, nj = j + dj;
                if (ni < 0 || nj < 0 || ni >= n || nj >= n || reach[(nj * n) + ni] >= 0) continue;
                reach[(nj * n) + ni] = reach[k] + 1;
                queue.Enqueue((nj * n) + ni);
            }
        }

        var depths = new List<int>();
        int flat = 0, shelf = 0, open = 0;
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                int h = heights[(j * n) + i];
                if (h >= sea) continue;
                depths.Add(sea - h);
                // The floor is flat where no neighbouring sample stands more than two voxels off.
                bool level = true;
                foreach (var (di, dj) in new[] { (1, 0), (0, 1) })
                {
                    int ni = i + di, nj = j + dj;
                    if (ni < n && nj < n && Math.Abs(heights[(nj * n) + ni] - h) > 2) level = false;
                }
                if (level) flat++;
                int outward = reach[(j * n) + i];
                if (outward >= 0 && outward * Step <= 512) shelf++;
                else open++;
            }
        Console.WriteLine($"ocean plain: seed {seed} ({landform}), within {halfExtent} of the heart, every {Step} voxels: {n * n} samples, {clock.ElapsedMilliseconds} ms");
        if (depths.Count == 0)
        {
            Console.WriteLine("  no sample lies under the sea");
            return 0;
        }
        depths.Sort();
        Console.WriteLine($"  under the sea {depths.Count * 100.0 / (n * n):F1}%; depth median {depths[depths.Count / 2]}, p90 {depths[(int)(0.9 * (depths.Count - 1))]}, deepest {depths[^1]}");
        Console.WriteLine($"  the floor lies flat (neighbours within 2 voxels) over {flat * 100.0 / depths.Count:F1}% of the sea;" +
            $" {shelf * 100.0 / depths.Count:F1}% is shelf within 512 voxels of land, {open * 100.0 / depths.Count:F1}% open sea beyond");
        foreach (int band in new[] { 4, 8, 16, 32, 64 })
            Console.WriteLine($"  depth up to {band,2}: {depths.Count(d => d <= band) * 100.0 / depths.Count,5:F1}% of the sea");
        return 0;
    }
}
