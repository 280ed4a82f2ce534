using System.Diagnostics;
using System.Globalization;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>
/// Command-line checks of the Farlands micro Sky places: the places the planner chooses, where they stand and what
/// they cost. <c>--farlandspois seed [at=x,z] [half=voxels] [lib=probe|dir] [census=0|1]</c> prints the Sky places the plan chose in an
/// area, which library entries stand and which are ignored (with the reason), and the host ground the
/// <see cref="FarlandsSkyRules"/> small square weighs; <c>lib=probe</c> stands the probe library in the shipped one's
/// place, so the run shows what the play chooser would choose with that library shipped.
/// </summary>
internal static class FarlandsPoiTools
{
    /// <summary>Points the process's active place library at a directory or at a named built-in library (play keeps the shipped one): probe and islands are written to a temporary directory that is removed when the process exits.</summary>
    /// <param name="spec">probe, islands, or an existing directory of POI files.</param>
    /// <returns>Null on success, otherwise the reason the arguments failed.</returns>
    public static string? UseLibrary(string spec)
    {
        PoiDatabase library;
        if (string.Equals(spec, "probe", StringComparison.OrdinalIgnoreCase))
        {
            string dir = Path.Combine(Path.GetTempPath(), "bw_farlands_probe_" + Environment.ProcessId);
            library = FarlandsProbeLibrary.Write(dir, PoiHabitat.Sky, true, true, true);
            // The directory name carries the process id, so runs at the same time do not share it.
            // Deletion failures at exit are swallowed so that cleanup never turns a finished run
            // into a crash.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            };
        }
        else if (string.Equals(spec, "islands", StringComparison.OrdinalIgnoreCase))
        {
            string dir = Path.Combine(Path.GetTempPath(), "bw_farlands_islands_" + Environment.ProcessId);
            library = FarlandsProbeLibrary.WriteIslands(dir, true, true, true);
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            };
        }
        else if (Directory.Exists(spec)) { library = new PoiDatabase(spec); library.Load(); }
        else return "--poilib " + spec + ": not a directory (use probe, islands, or a directory of POI files)";
        // This happens after the library loads, and Run reads PoiPlacementSource.Pois only after
        // this call, so the listing and the planner both see the override.
        PoiPlacementSource.UseOverride(library);
        return null;
    }

    /// <summary>Every Sky place the plan picks in the block-set area, ordered by place.</summary>
    public static List<SkySite> Find(TerrainGenerator g, FarlandsField field, int minX, int minZ, int maxX, int maxZ)
    {
        HashSet<(int, int)> seen = new();
        List<SkySite> found = new();
        var scratch = new List<WorldFeature>();
        for (int cz = FeaturePlanner.CellOf(minZ); cz <= FeaturePlanner.CellOf(maxZ); cz++)
            for (int cx = FeaturePlanner.CellOf(minX); cx <= FeaturePlanner.CellOf(maxX); cx++)
            {
                scratch.Clear();
                // Each planning cell is 1,024 blocks on a side. Collect can return features from
                // neighbouring cells, which is why the key check above is needed.
                g.Features.Collect(new RectI(cx * 1024, cz * 1024,
                                             (cx + 1) * 1024 - 1, (cz + 1) * 1024 - 1), scratch);
                foreach (WorldFeature f in scratch)
                {
                    if (f is not PoiFeature place || place.Blueprint is not { IsSky: true }) continue;
                    // A place found by several cells is reported once. The dedupe is keyed on the
                    // site location, and it runs before the area test, so a site outside the area
                    // is also remembered and skipped on later sightings.
                    if (!seen.Add((place.SiteX, place.SiteZ))) continue;
                    if (place.SiteX < minX || place.SiteX > maxX || place.SiteZ < minZ || place.SiteZ > maxZ) continue;
                    // Locate reports the plate-field distance only inside the belt; outside it T
                    // stays NaN, and because NaN >= 0 is false the plate lookup below is skipped
                    // and the plate is -1.
                    float t = field.Locate(place.SiteX, place.SiteZ, out float pos, out float t0) ? t0 : float.NaN;
                    int plate = t >= 0f
                        && field.Position(place.SiteX, place.SiteZ, pos, t, out PlateHit hit) == 0 ? hit.Id : -1;
                    found.Add(new SkySite(place.SiteX, place.SiteZ, place.Blueprint.Id, place.Name, t, plate,
                                          place.Bounds, place.GroundY, place));
                }
            }
        // Sorting by x, then z, keeps the report stable whatever order the cells and Collect
        // return places in.
        found.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z));
        return found;
    }

    /// <summary>
    /// Measures the host ground the <see cref="FarlandsSkyRules"/> small square weighs, over a block-set grid at the given step:
    /// the columns in the belt, the columns that stand on host plate at t from 540, the host columns whose small square around
    /// them the Sky verdict accepts, and every refusal the verdict gives on host ground.
    /// Columns are independent; rows are sampled in parallel and summed in index order, so the split is deterministic.
    /// </summary>
    public static (long Host, long Siteable, long InBelt) HostGround(TerrainGenerator g, FarlandsField field,
        int minX, int minZ, int maxX, int maxZ, int step, long[]? why = null)
    {
        long host = 0, siteable = 0, inBelt = 0;
        var rows = new List<int>();
        for (int z = minZ; z <= maxZ; z += step) rows.Add(z);
        var perRow = new (long, long, long)[rows.Count];
        // Each row writes only its own slot in perRow, so no locking is needed for the counts. The
        // sums are added in index order afterwards, so the totals do not depend on thread
        // scheduling. Only the shared refusal tally needs Interlocked.
        Parallel.For(0, rows.Count, i =>
        {
            int z = rows[i];
            long h = 0, s = 0, belt = 0;
            for (int x = minX; x <= maxX; x += step)
            {
                if (!field.Locate(x, z, out float pos, out float t)) continue; // outside the belt
                belt++;
                if (t < 540f
                    || field.Position(x, z, pos, t, out PlateHit hit) != 0 || !hit.Host) continue;
                // Columns before 540 on the plate-field distance, and columns not on a host plate,
                // are left out here. They are counted only as belt columns.
                h++; // host plate, whatever else stands there: the denominator the small square is a share of
                // This tests the 17-by-17 block square centred on the column, from x-8 to x+8
                // inclusive.
                SkyVerdict v = g.FarlandsSkySite(x - 8, z - 8,
                    x + 8, z + 8);
                if (v.Stands) s++;
                // The refusal tally is bumped for every host column, including accepted ones, so
                // it sums to the host count.
                if (why is not null) Interlocked.Increment(ref why[(int)v.Why]);
            }
            perRow[i] = (h, s, belt);
        });
        foreach ((long h, long s, long belt) in perRow) { host += h; siteable += s; inBelt += belt; }
        return (host, siteable, inBelt);
    }

    public static int Run(string[] args)
    {
        // A fixed culture keeps the decimal and grouping marks in the report the same on every
        // machine.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        if (args.Length < 2 || !int.TryParse(args[1], out int seed))
        {
            Console.WriteLine("usage: Belnozo --farlandspois seed [at=x,z] [half=voxels] [lib=probe|dir] [census=0|1]"
                            + "   (the micro Sky places the planner chooses in an area; with --poilib probe|dir the same library stands in the pictures)");
            return 2;
        }
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string a in args.Skip(2))
        {
            int eq = a.IndexOf('=');
            if (eq <= 0) { Console.WriteLine(a + ": expected key=value\nusage: Belnozo --farlandspois seed [at=x,z] [half=voxels] [lib=probe|dir] [census=0|1]   (the micro Sky places the planner chooses in an area; with --poilib probe|dir the same library stands in the pictures)"); return 2; }
            kv[a[..eq]] = a[(eq + 1)..];
        }
        foreach (string k in kv.Keys.Where(k => k != "at" && k != "half" && k != "lib" && k != "census"))
        { Console.WriteLine(k + ": not a farlandspois key\nusage: Belnozo --farlandspois seed [at=x,z] [half=voxels] [lib=probe|dir] [census=0|1]   (the micro Sky places the planner chooses in an area; with --poilib probe|dir the same library stands in the pictures)"); return 2; }
        int cx = 34000, cz = 0;
        if (kv.TryGetValue("at", out string? at))
        {
            string[] p = at.Split(',');
            if (p.Length != 2 || !int.TryParse(p[0], out cx) || !int.TryParse(p[1], out cz))
            { Console.WriteLine("at=" + at + ": expected x,z\nusage: Belnozo --farlandspois seed [at=x,z] [half=voxels] [lib=probe|dir] [census=0|1]   (the micro Sky places the planner chooses in an area; with --poilib probe|dir the same library stands in the pictures)"); return 2; }
        }
        // An out-of-range half is clamped to 100 through 8,000 rather than rejected. A value that
        // is missing or not a number falls back to 3000.
        int half = kv.TryGetValue("half", out string? h) && int.TryParse(h, out int hv) ? Math.Clamp(hv, 100, 8000) : 3000;
        // The census runs unless the value is exactly "0", so a census value of 1 or any other
        // value keeps it on.
        bool census = !kv.TryGetValue("census", out string? c) || c != "0";
        // The ring book the run shapes: adopted before anything reads WorldRings.
        var rings = new RingDatabase(Paths.Rings);
        rings.Load();
        // Adoption comes before FarlandsField.Of reads WorldRings.Snapshot. Otherwise the field
        // would be built from a ring book the run never loaded.
        WorldRings.Adopt(rings);
        string library = "the shipped library (content/pois)";
        if (kv.TryGetValue("lib", out string? lib))
        {
            string? bad = UseLibrary(lib);
            if (bad is not null) { Console.WriteLine(bad); return 2; }
            // Only the lower-case "probe" gets the probe description, while UseLibrary takes any
            // case. An "islands" spec is described as "the library in islands".
            library = lib == "probe" ? "the probe library (three fixtures, built in code, never content)" : "the library in " + lib;
        }
        PoiDatabase pois = PoiPlacementSource.Pois;
        TerrainGenerator g = TerrainGenerator.WithFarlands(seed, true);
        FarlandsField? field = FarlandsField.Of(seed, WorldRings.Snapshot);
        if (field is null) { Console.WriteLine("The Farlands do not apply to this ring book (it needs five rings, the fifth switched on)."); return 1; }

        Console.WriteLine($"== Farlands micro Sky places, seed {seed}, area x {cx - half}..{cx + half}, z {cz - half}..{cz + half}, from {library}");
        var sky = pois.SkyAll.ToList();
        if (sky.Count == 0) { Console.WriteLine("   The library holds no Sky place: nothing is planned on the host plates (author one in the POI forge with MICRO - SKY)."); return 0; }
        foreach (PoiBlueprint b in sky)
        {
            string why = b.SkyProblem() ?? "";
            Console.WriteLine($"   {(why.Length == 0 ? "stands " : "IGNORED")} {b.Id,-28} {b.Name,-28} share {b.Chance,3} reach {b.Reach(),2}  {(why.Length == 0 ? "" : "(" + why + ")")}");
        }

        // Find reads planned features, so the run waits until the rivers are ready before timing
        // and planning.
        g.PrepareRivers();
        while (!g.RiversReady) Thread.Sleep(10);
        var timer = Stopwatch.StartNew();
        List<SkySite> found = Find(g, field, cx - half, cz - half, cx + half, cz + half);
        Console.WriteLine();
        Console.WriteLine("        x        z   ground y       t   plate        place                         ground (min x,z .. max x,z)");
        foreach (SkySite s in found)
            Console.WriteLine($"  {s.X,8} {s.Z,8} {s.GroundY,9} {s.T,7:0}  {s.PlateId,11}  {s.PoiId,-28}  {s.Ground.MinX},{s.Ground.MinZ} .. {s.Ground.MaxX},{s.Ground.MaxZ}");
        Console.WriteLine();
        Console.WriteLine($"   {found.Count} Sky place(s) in {timer.Elapsed.TotalSeconds:F1} s: "
                        + string.Join(", ", found.GroupBy(s => s.PoiId).OrderBy(g2 => g2.Key, StringComparer.Ordinal).Select(g2 => $"{g2.Key} x{g2.Count()}")));

        if (census)
        {
            var why = new long[Enum.GetValues<SkyRefusal>().Length];
            var (host, siteable, inBelt) = HostGround(g, field, cx - half, cz - half, cx + half, cz + half, 16, why);
            // Each sample stands for a step-by-step patch of 16 by 16, which is 256 voxels². For
            // example, 4,000 host samples give 1,024,000 voxels², about 1.02 million. This holds
            // only because Run passes a step of 16.
            double area = host * 256.0, share = siteable * 256.0;
            Console.WriteLine("   host ground by the small-square verdict: " + string.Join(", ",
                Enum.GetValues<SkyRefusal>().Where(k => why[(int)k] > 0).Select(k => $"{k} {why[(int)k]:N0}")));
            Console.WriteLine($"   in this area: {inBelt * 256.0 / 1_000_000:0.00} million voxels^2 inside the belt, {area / 1_000_000:0.00} of them host plate at t from 540, {share / 1_000_000:0.00} of that a place could be centred on (the small-square test);");
            // The zero checks keep an area with no host or siteable ground reporting 0 rather than
            // infinity or NaN.
            Console.WriteLine($"   density: {(area > 0 ? found.Count / (area / 1_000_000) : 0):0.00} Sky places per 1,000 by 1,000 voxels of host plate ({(share > 0 ? found.Count / (share / 1_000_000) : 0):0.00} per 1,000 by 1,000 of the siteable part); "
                            + "the ceiling is 1 per 1,024-voxel planning cell");
        }
        return 0;
    }
}
