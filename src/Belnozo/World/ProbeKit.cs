using System.Globalization;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// The Landscape v2 probe kit: the instruments that read what the terrain is
/// before -- and while -- it is being built.
///
/// Every probe takes <c>--landform legacy|terraced</c> anywhere after its
/// name. Every flag is gone from the arguments before any positional value is
/// read, so an unsupported landform is REFUSED at its own parse site no
/// matter where the flag sits in the line.
///
/// The --terrainstats, --terraincheck and --farcensus probes also take
/// <c>--rivers legacy|none|network</c>. none (LandformHeight) reads the land
/// before any river.
///
/// The dump, the chunk bench and the chunk hash read the generator's OWN
/// chunks, so they measure the rivers the world has and REFUSE a --rivers
/// they cannot honour: a dump or a bench labelled "none" measured with the
/// river carved in would be a false label on the data. --heightdiff reads only
/// two dumps that already exist, so it generates nothing and refuses
/// --landform and --rivers both.
/// </summary>
public static class ProbeKit
{
    /// <summary>
    /// The probe names, so a probe can be told apart from the play client's
    /// own arguments.
    /// </summary>
    public static readonly string[] Probes =
    {
        "--terrainstats", "--riverstats", "--terraincheck", "--farcensus", "--heightbench", "--heightdump", "--heightdiff",
        "--chunkbench", "--chunkhash", "--rivernet", "--mouths", "--valley"
    };

    /// <summary>
    /// Probes that generate the generator's own chunks. Any --rivers other
    /// than the one the generator cuts is refused for them.
    /// </summary>
    private static readonly string[] RiversAsTheWorldHasThem =
    {
        "--heightdump", "--heightbench", "--chunkbench", "--chunkhash", "--mouths", "--valley"
    };

    private const string Usage =
        "Landscape v2 probe kit. Every probe takes --landform legacy|terraced anywhere after its name (also --landform=k).\r\n" +
        "--terrainstats, --terraincheck and --farcensus also take --rivers legacy|none|network (none = LandformHeight, the\r\n" +
        "land before any river). The benches, the dumps and the chunk hash read the generator's own chunks, so they measure\r\n" +
        "the rivers the world has and REFUSE any other --rivers; --heightdiff generates nothing and takes neither option.\r\n" +
        "  --terrainstats seed centreX centreZ radiusVoxels stride [csvPath]\r\n" +
        "  --riverstats seed x z [radius] [stride] [png] [--network]     --riverstats seed find [search radius] [png]\r\n" +
        "               --network (WP-W3) adds a section read straight from the network's own courses/depressions/falls\r\n" +
        "  --terraincheck\r\n" +
        "  --farcensus seed [halfExtentVoxels (default the world edge)] [stride (default 64)]\r\n" +
        "  --heightbench seed [timed passes (default 5)]\r\n" +
        "  --heightdump seed file\r\n" +
        "  --heightdiff fileA fileB                                 (exit 0 parity, 1 mismatch, 2 lists or probes differ)\r\n" +
        "  --chunkbench seed [places: all | comma list of plains,forest,desert,coast,mountain,ringwall,river] [--reps n (default 5)]\r\n" +
        "                    (\"all\" is the first six; river, a reach of river through terraced country, is only ever asked for by name)\r\n" +
        "                    [--compare earlierOutput.txt] [--same-places (take every place's x,z from that run)]\r\n" +
        "  --chunkhash seed [centreChunkX centreChunkZ (default 0 0) | one --chunkbench place name] [chunk columns across (default 13)]\r\n" +
        "  --mouths seed [halfExtentVoxels (0 or none: the network's core box)] [csvPath] [--at x,z] [--census]\r\n" +
        "                    walks every mouth the network sends to the sea - each ocean trunk, each lagoon strait and each\r\n" +
        "                    river into a lagoon - in GENERATED chunks, and says how many open into the sea and how far short\r\n" +
        "                    the rest stop (--at: the three drawn ends nearest a point, with every column of any gap and\r\n" +
        "                    maps of the blocks round it; --census: the lattice's sea against the voxels' water)\r\n" +
        "  --valley seed [halfExtentVoxels (default the world's own core box)] [--top n] [--csv file] [--at x,z | --col x,z | --perch [n]]\r\n" +
        "                    the river valleys on the ground the world generates: every channel's two banks read outward\r\n" +
        "                    from the water's edge for 12 columns (steps between neighbours, the ground against the land\r\n" +
        "                    alone), the water's own steps, and the worst reaches; --at x,z prints the heights round a\r\n" +
        "                    point, --col x,z one column's carve term by term; --perch [n] reads GENERATED CHUNKS round the\r\n" +
        "                    n terraced falls nearest the origin (0 or none: all in the box) for banks standing 4+ under\r\n" +
        "                    the river water beside them\r\n" +
        "  --rivernet seed [halfExtentVoxels (default the world's own core box)] [png] [--dials name=v,name=v]\r\n" +
        "                    (--dials sweeps the landform's river dials for one run and says so in the header:\r\n" +
        "                     qmin, spring, rainbase, rainmountain, rainhigh, lakedepth, lakearea, lakedeep,\r\n" +
        "                     lakefeed, stub, coastalstub - design section 3.5's \"M1 tunes Legacy until its\r\n" +
        "                     check floors pass\", measured rather than guessed)\r\n" +
        "                    [--zoom x,z,radius,file.png | --zoom fall,radius,file.png | --zoom lake,radius,file.png]\r\n" +
        "                     a close-up of the DRAWN network at one voxel a pixel - the only scale the meander\r\n" +
        "                     and the 4-voxel lake shores can be reviewed at (WP-W1b).\r\n" +
        "                    [--preview-inland-floor] samples the land as WP-W3 will leave it (design section 2.2's\r\n" +
        "                     Legacy inland floor), so a missed node row can be told apart from land that is not\r\n" +
        "                     floored yet. Says so loudly in its own output; changes nothing in the generator.";

    /// <summary>
    /// Runs a probe by name.
    /// </summary>
    /// <param name="args">The full command line; args[0] is the probe name.</param>
    public static int Run(string[] args)
    {
        // The probe ARGUMENTS are culture-neutral numbers and the probe OUTPUT
        // is stable prose, so the culture is pinned before anything is read.
        CultureInfo pinned = CultureInfo.GetCultureInfo("en-US");
        CultureInfo.CurrentCulture = pinned;
        CultureInfo.DefaultThreadCurrentCulture = pinned;

        // --landform is a PROBE choice (WP-L1): every flag is gone from the
        // arguments BEFORE any positional value is read, so every probe sees
        // the same line it always did and an unsupported landform is refused
        // at its own parse site no matter where the flag sits.
        if (!ProbeOptions.Split(args, out string[] probeArgs, out ProbeOptions probe, out string splitError))
        {
            // Echoes args[0] rather than probeArgs[0], since a failed split leaves probeArgs
            // unset; exit 2 is the argument-error code throughout.
            Console.WriteLine($"{args[0]}: {splitError}");
            Console.WriteLine(Usage);
            return 2;
        }

        ProbeTerrain.PrintHeader(args, probe);
        // Checked before Unsupported() so that --heightdiff reports why both options are
        // meaningless to it rather than a landform-specific refusal.
        if (probeArgs[0] == "--heightdiff" && (probe.LandformGiven || probe.RiversGiven))
        {
            Console.WriteLine(
                "REFUSED: --heightdiff compares two dumps that already exist and generates nothing, so --landform/--rivers would be ignored. Each dump carries the options it was taken with, and two dumps taken with different options are refused as a parity pair.");
            return 2;
        }
        // A non-null string is the refusal text for the landform and rivers chosen; null means
        // every option can be honoured.
        string optionsRefusal = probe.Unsupported();
        if (optionsRefusal != null)
        {
            Console.WriteLine($"REFUSED: {optionsRefusal}");
            return 2;
        }

        // Every probe that GENERATES chunks reads the rivers the generator cuts,
        // so any other --rivers is refused rather than ignored: a dump or a bench
        // labelled "none" measured with a river carved in is a false label on the data.
        if (Array.IndexOf(RiversAsTheWorldHasThem, probeArgs[0]) >= 0 && probe.Rivers != ProbeRivers.Network)
        {
            string asked = probe.Rivers.ToString().ToLowerInvariant();
            string refusal = $"REFUSED: {probeArgs[0]} reads the generator's own heights, biomes and chunks, and this build's generator cuts {ProbeRivers.Network.ToString().ToLowerInvariant()} rivers into all of them. " +
                             $"It cannot honour --rivers {asked} and will not ignore it: a dump, a bench or a chunk hash labelled \"{asked}\" would be {ProbeRivers.Network.ToString().ToLowerInvariant()}-river ground under a false name. " +
                             "--terrainstats, --terraincheck and --farcensus honour --rivers none today; landform-only ground for the benches arrives with the landform itself (WP-R1, docs/terrain-v2-design.md sections 2.3, 10.2).";
            Console.WriteLine(refusal);
            return 2;
        }

        try
        {
            // Each case guards on arity and on parsing its seed; a guard that fails drops to
            // default, which prints the usage and returns 2.
            switch (probeArgs[0])
        {
            case "--terrainstats" when probeArgs.Length >= 6 &&
                int.TryParse(probeArgs[1], out int ts_seed) && int.TryParse(probeArgs[2], out int ts_cx) &&
                int.TryParse(probeArgs[3], out int ts_cz) && int.TryParse(probeArgs[4], out int ts_radius) &&
                int.TryParse(probeArgs[5], out int ts_stride):
                WorldReport.TerrainStats(ts_seed, ts_cx, ts_cz,
                    Math.Clamp(ts_radius, 64, 16384), Math.Clamp(ts_stride, 1, 64),
                    probeArgs.Length > 6 ? probeArgs[6] : null, probe);
                return 0;

            case "--riverstats" when probeArgs.Length >= 3 && int.TryParse(probeArgs[1], out int rs_seed):
                // Refused here as well as by Unsupported(), because --riverstats has nothing to
                // report once the rivers are gone.
                if (probe.Rivers == ProbeRivers.None)
                {
                    Console.WriteLine("--riverstats measures rivers: --rivers none leaves nothing to measure");
                    return 2;
                }
                bool network = Array.IndexOf(probeArgs, "--network") >= 0;
                if (network)
                {
                    // Removed before the positional reads, so --network may stand anywhere after
                    // the seed without shifting x, z, radius or stride.
                    probeArgs = probeArgs.Where(t => t != "--network").ToArray();
                }
                if (probeArgs[2] == "find")
                {
                    // The search span is held to 1000..40000 and is 12000 when absent or
                    // unreadable.
                    int span = probeArgs.Length > 3 && int.TryParse(probeArgs[3], out int sr) ? Math.Clamp(sr, 1000, 40000) : 12000;
                    RiverReport.Find(rs_seed, span, probeArgs.Length > 4 ? probeArgs[4] : null, probe);
                }
                else if (int.TryParse(probeArgs[2], out int ax) && probeArgs.Length >= 4 && int.TryParse(probeArgs[3], out int az))
                {
                    // A missing or unreadable radius means 2500 and a missing stride means 1, the
                    // full-resolution read; the default png name carries the seed and point so
                    // runs do not overwrite each other.
                    int radius = probeArgs.Length > 4 && int.TryParse(probeArgs[4], out int r) ? Math.Clamp(r, 64, 8192) : 2500;
                    int stride = probeArgs.Length > 5 && int.TryParse(probeArgs[5], out int sp) ? Math.Clamp(sp, 1, 64) : 1;
                    RiverReport.Stats(rs_seed, ax, az, radius, stride, probeArgs.Length > 6 ? probeArgs[6] : $"riverstats_{rs_seed}_{ax}_{az}.png", probe, network);
                }
                else break;
                return 0;

            case "--terraincheck":
                TerrainCheckReport.Run(probe);
                return 0;

            case "--rivernet" when probeArgs.Length >= 2 && int.TryParse(probeArgs[1], out int rn_seed):
            {
                // Optional "--dials name=v,name=v" anywhere on the line: the landform's river dials
                // for THIS run, handed to the report as written.
                int dialsAt = Array.IndexOf(probeArgs, "--dials");
                // A trailing --dials with no value still has both of its slots removed below; the
                // report then gets a null dials string.
                string dialsArg = dialsAt >= 0 && dialsAt + 1 < probeArgs.Length ? probeArgs[dialsAt + 1] : null;
                string[] dialsScanned = dialsAt >= 0 ? probeArgs.Where((_, i) => i != dialsAt && i != dialsAt + 1).ToArray() : probeArgs;
                // "--zoom x,z,radius,file.png" (or fall/lake in place of x,z): a close-up of the drawn
                // network at one voxel a pixel.
                int zoomAt = Array.IndexOf(dialsScanned, "--zoom");
                string zoomArg = zoomAt >= 0 && zoomAt + 1 < dialsScanned.Length ? dialsScanned[zoomAt + 1] : null;
                if (zoomAt >= 0)
                {
                    // Zoom is taken from the list that already has the dials pair removed, so the
                    // indices it removes are correct for that list.
                    dialsScanned = dialsScanned.Where((_, i) => i != zoomAt && i != zoomAt + 1).ToArray();
                }
                // "--preview-inland-floor" samples the land as WP-W3 will leave it. It is a measurement
                // aid, not the real floor, and the report says so in its own output.
                bool previewInlandFloor = dialsScanned.Contains("--preview-inland-floor");
                string[] riverArgs = dialsScanned.Where(v => v != "--preview-inland-floor").ToArray();
                // A span of 0 means the world's own core box; a given span is held to 2048..94848.
                // Because riverArgs[2] is read after flag removal, a png file in that slot parses
                // as no number and gives 0.
                int span = riverArgs.Length > 2 && int.TryParse(riverArgs[2], out int rn) ? Math.Clamp(rn, 2048, 94848) : 0;
                // The png is found by extension rather than by position, so it may follow or stand
                // in for the span.
                string png = riverArgs.FirstOrDefault(v => v.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
                RiverNetReport.Run(rn_seed, span, png, dialsArg, previewInlandFloor, probe, zoomArg);
                return 0;
            }

            case "--mouths" when probeArgs.Length >= 2 && int.TryParse(probeArgs[1], out int mu_seed):
            {
                // --at x,z and --census are taken out first; of the rest, a .csv is the
                // output file and the third argument the span.
                int atAt = Array.IndexOf(probeArgs, "--at");
                (int x, int z)? at = null;
                if (atAt >= 0)
                {
                    // A missing value after --at gives an empty split, which fails the two-part
                    // check, so the probe stops rather than reading past the end.
                    string[] parts = atAt + 1 < probeArgs.Length ? probeArgs[atAt + 1].Split(',') : Array.Empty<string>();
                    if (parts.Length != 2 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int z))
                    {
                        Console.WriteLine("--mouths: --at needs x,z");
                        return 2;
                    }
                    at = (x, z);
                    // The --at pair is removed before --census is searched, so the span below is
                    // always read from the third slot of what remains.
                    probeArgs = probeArgs.Where((_, i) => i != atAt && i != atAt + 1).ToArray();
                }
                bool census = Array.IndexOf(probeArgs, "--census") >= 0;
                if (census)
                {
                    probeArgs = probeArgs.Where(v => v != "--census").ToArray();
                }
                MouthReport.Run(mu_seed,
                    probeArgs.Length > 2 && int.TryParse(probeArgs[2], out int mu_span) ? Math.Clamp(mu_span, 0, 94848) : 0,
                    probeArgs.FirstOrDefault(v => v.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)),
                    at, probe, census);
                return 0;
            }

            case "--valley" when probeArgs.Length >= 2 && int.TryParse(probeArgs[1], out int va_seed):
            {
                // --at x,z the heights round a point; --col x,z one column's carve term by term.
                // Absent, the report ranks.
                int atAt = Array.IndexOf(probeArgs, "--at");
                (int x, int z)? atCol = null;
                if (atAt >= 0)
                {
                    string[] parts = atAt + 1 < probeArgs.Length ? probeArgs[atAt + 1].Split(',') : Array.Empty<string>();
                    if (parts.Length != 2 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int z))
                    {
                        Console.WriteLine("--valley: --at needs x,z");
                        return 2;
                    }
                    atCol = (x, z);
                    probeArgs = probeArgs.Where((_, i) => i != atAt && i != atAt + 1).ToArray();
                }
                (int x, int z)? colCell = null;
                int colAt = Array.IndexOf(probeArgs, "--col");
                if (colAt >= 0)
                {
                    string[] parts = colAt + 1 < probeArgs.Length ? probeArgs[colAt + 1].Split(',') : Array.Empty<string>();
                    if (parts.Length != 2 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int z))
                    {
                        Console.WriteLine("--valley: --col needs x,z");
                        return 2;
                    }
                    colCell = (x, z);
                    probeArgs = probeArgs.Where((_, i) => i != colAt && i != colAt + 1).ToArray();
                }
                int topAt = Array.IndexOf(probeArgs, "--top");
                int top = 12;
                if (topAt >= 0)
                {
                    // A --top value that will not parse is an error rather than a silent 12; the
                    // value is later held to 1..200.
                    if (topAt + 1 >= probeArgs.Length || !int.TryParse(probeArgs[topAt + 1], out top))
                    {
                        Console.WriteLine("--valley: --top needs a number");
                        return 2;
                    }
                    probeArgs = probeArgs.Where((_, i) => i != topAt && i != topAt + 1).ToArray();
                }
                int csvAt = Array.IndexOf(probeArgs, "--csv");
                string csvFile = null;
                if (csvAt >= 0)
                {
                    if (csvAt + 1 >= probeArgs.Length)
                    {
                        Console.WriteLine("--valley: --csv needs a file");
                        return 2;
                    }
                    csvFile = probeArgs[csvAt + 1];
                    probeArgs = probeArgs.Where((_, i) => i != csvAt && i != csvAt + 1).ToArray();
                }
                int perchAt = Array.IndexOf(probeArgs, "--perch");
                // -1 means --perch was not given; 0 means every fall in the span.
                int perch = -1;
                if (perchAt >= 0)
                {
                    perch = 0; // all the falls in the span
                    int drop = 1;
                    // A number is taken as the count only when it parses. Otherwise the next
                    // argument stays in place, so "--perch 5000" reads 5000 falls and gives no
                    // span; the span must come before --perch.
                    if (perchAt + 1 < probeArgs.Length && int.TryParse(probeArgs[perchAt + 1], out int k))
                    {
                        perch = Math.Max(0, k);
                        drop = 2;
                    }
                    probeArgs = probeArgs.Where((_, i) => i < perchAt || i >= perchAt + drop).ToArray();
                }
                ValleyReport.Run(va_seed,
                    probeArgs.Length > 2 && int.TryParse(probeArgs[2], out int va_span) ? Math.Clamp(va_span, 0, 94848) : 0,
                    Math.Clamp(top, 1, 200), atCol, colCell, csvFile, probe, perch);
                return 0;
            }

            case "--farcensus" when probeArgs.Length >= 2 && int.TryParse(probeArgs[1], out int fc_seed):
                FarCensusReport.Run(fc_seed,
                    probeArgs.Length > 2 && int.TryParse(probeArgs[2], out int hx) ? Math.Clamp(hx, 1024, 96000) : WorldRings.EdgeRadiusVoxels,
                    probeArgs.Length > 3 && int.TryParse(probeArgs[3], out int fc_stride) ? Math.Clamp(fc_stride, 8, 1024) : 64, probe);
                return 0;

            case "--heightbench" when probeArgs.Length >= 2 && int.TryParse(probeArgs[1], out int hb_seed):
                BenchReport.HeightBench(hb_seed,
                    probeArgs.Length > 2 && int.TryParse(probeArgs[2], out int bench_passes) ? Math.Clamp(bench_passes, 1, 50) : 5, probe);
                return 0;

            case "--heightdump" when probeArgs.Length >= 3 && int.TryParse(probeArgs[1], out int hd_seed):
                BenchReport.HeightDump(hd_seed, probeArgs[2], probe);
                return 0;

            case "--heightdiff" when probeArgs.Length >= 3:
            {
                int diff = BenchReport.HeightDiff(probeArgs[1], probeArgs[2]);
                // HeightDiff returns negative when the lists or probes differ and positive on a
                // mismatch; both are mapped to the exit codes given in the usage text.
                return diff == 0 ? 0 : diff < 0 ? 2 : 1; // exit 1 only on a real cell mismatch
            }

            case "--chunkbench" when probeArgs.Length >= 2 && int.TryParse(probeArgs[1], out int cb_seed):
            {
                // --compare / --reps / --same-places anywhere after the seed.
                // --same-places reads every place at the x,z the compared run
                // printed, so two runs over the same places read the same ground.
                List<string> positional = probeArgs.Skip(2).ToList();
                string baseline = null;
                bool samePlaces = false;
                int reps = 5;
                // The i-- after each removal makes the same index get looked at again, so the
                // flags may sit anywhere among the place names.
                for (int i = 0; i < positional.Count; i++)
                {
                    // A --compare or --reps with nothing usable after it is left in the positional
                    // list and is then refused as an unknown place.
                    if (positional[i] == "--compare" && i + 1 < positional.Count)
                    {
                        baseline = positional[i + 1];
                        positional.RemoveRange(i--, 2);
                    }
                    else if (positional[i] == "--reps" && i + 1 < positional.Count && int.TryParse(positional[i + 1], out int r))
                    {
                        reps = Math.Clamp(r, 1, 20);
                        positional.RemoveRange(i--, 2);
                    }
                    else if (positional[i] == "--same-places")
                    {
                        samePlaces = true;
                        positional.RemoveAt(i--);
                    }
                }
                if (samePlaces && baseline == null)
                {
                    Console.WriteLine("--chunkbench: --same-places takes the places from an earlier run, so it needs --compare that run's output");
                    return 2;
                }
                // "--chunkbench seed river" asks for one named place; bare "--chunkbench seed"
                // still means all six.
                string[] names = positional.Count == 0 || positional[0] == "all"
                    ? BenchReport.PlaceNames
                    : positional[0].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                string unknown = names.FirstOrDefault(p => !BenchReport.IsPlace(p));
                if (unknown != null)
                {
                    Console.WriteLine($"--chunkbench: no place called {unknown}");
                    return 2;
                }
                BenchReport.ChunkBench(cb_seed, names, reps, baseline, samePlaces, probe);
                return 0;
            }

            case "--chunkhash" when probeArgs.Length >= 2 && int.TryParse(probeArgs[1], out int ch_seed):
            {
                // The place spelt as --chunkbench spells it, else the chunk centre as numbers, so
                // "--chunkhash 424242 river" and the --chunkbench line of the same seed name one grid.
                string named = probeArgs.Length > 2 && BenchReport.IsPlace(probeArgs[2]) ? probeArgs[2] : null;
                int cx = 0, cz = 0;
                // Both centre numbers must parse. With only one, the centre falls back to 0,0, and
                // that position is not then read as the column count.
                bool numericCentre = named == null &&
                    probeArgs.Length > 2 && int.TryParse(probeArgs[2], out cx) &&
                    probeArgs.Length > 3 && int.TryParse(probeArgs[3], out cz);
                // Resets cx after a partial parse, where TryParse had already written the first
                // number.
                if (!numericCentre) { cx = 0; cz = 0; }
                int span = probeArgs.Length > (named != null ? 3 : numericCentre ? 4 : 2) &&
                    int.TryParse(probeArgs[named != null ? 3 : numericCentre ? 4 : 2], out int cs) ? Math.Clamp(cs, 1, 64) : 13;
                // A false from ChunkHash becomes exit 2.
                return BenchReport.ChunkHash(ch_seed, named, cx, cz, span, probe) ? 0 : 2;
            }

            default:
                break;
        }
        }
        catch (ProbeUnsupportedException refusal)
        {
            Console.WriteLine($"REFUSED: {refusal.Message}");
            return 2;
        }
        catch (Exception fault) when (fault is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A bad input file or the report's own output file is not a bug: it is a
            // bad argument, and says so in one line rather than a stack trace.
            Console.WriteLine($"{probeArgs[0]}: {fault.GetType().Name}: {fault.Message}");
            return 2;
        }

        // Reached by default and by the break in --riverstats, in both cases because the arguments
        // did not match any usable form.
        Console.WriteLine($"{probeArgs[0]}: could not read the arguments");
        Console.WriteLine(Usage);
        return 2;
    }

    /// <summary>Reads a positional int argument; false if it is missing or not a number.</summary>
    internal static bool TryIntArg(string[] a, int index, out int value)
    {
        value = 0;
        // value stays 0 when the index is past the end.
        return a.Length > index && int.TryParse(a[index], out value);
    }
}
