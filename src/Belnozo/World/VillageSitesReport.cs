using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using static Belnozo.World.Biomes;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// Builds the village site table for a seed without starting the game, and reports the
/// site count and a hash of the sites, optionally dumping one line per site.
/// </summary>
public static class VillageSitesReport
{
    public const string Usage = "usage: Belnozo --villagesites seed [live|none|synthetic] [dump.txt]";

    /// <summary>
    /// Parses <c>--villagesites seed [live|none|synthetic] [dump.txt]</c>. The second
    /// word picks the siting context: <c>live</c> (default), <c>none</c>, or
    /// <c>synthetic</c>, which uses <see cref="VillageSitingFixture"/>'s layouts.
    /// </summary>
    public static (int seed, string layouts, string dumpPath)? Parse(string[] args)
    {
        // Two to four words; a seed that does not fit an int makes the whole parse fail.
        if (args.Length is < 2 or > 4 || args[0] != "--villagesites" ||
            !int.TryParse(args[1], out int seed))
            return null;
        string layouts = "live";
        // Null means no dump; Run skips writing when the path is null or empty.
        string dump = null!;
        for (int i = 2; i < args.Length; i++)
        {
            // Only the first extra word may name the layouts; a layouts word in the fourth slot is
            // rejected unless it ends in .txt.
            if (i == 2 && args[i] is "live" or "none" or "synthetic")
                layouts = args[i];
            else if (dump == null && args[i].EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                dump = args[i];
            else
                return null;
        }
        return (seed, layouts, dump);
    }

    /// <param name="log">Where the report lines go.</param>
    public static int Run(int seed, string layouts, string? dumpPath, TextWriter log)
    {
        var t = new TerrainGenerator(seed);
        RingsSnapshot rings = WorldRings.Snapshot;
        var total = Stopwatch.StartNew();
        SitingContext siting = layouts switch
        {
            "none" => SitingContext.NoLayouts,
            "synthetic" => VillageSitingFixture.Context(),
            "live" => SitingContext.Capture(),
            _ => throw new ArgumentOutOfRangeException(nameof(layouts), layouts, Usage)
        };
        // Capture time covers building the terrain generator and reading the ring snapshot too,
        // since the stopwatch starts before the switch.
        double captureMs = total.Elapsed.TotalMilliseconds;
        log.WriteLine($"== village sites: seed {seed}, landform {t.Landform}, layouts {layouts} "
            + $"({siting.Layouts.Count} held, {VillageFootprint.Choosable(siting.Layouts).Count(l => l != null)} choosable),"
            + $" {Environment.ProcessorCount} logical processors");
        log.WriteLine($"  layouts captured in {captureMs:F0} ms (fingerprint {siting.Fingerprint:x16})");
        var build = Stopwatch.StartNew();
        // Synthetic layouts are built with the structure library held empty.
        VillageTable table = layouts == "synthetic"
            ? VillageSitingFixture.WithEmptyLibrary(
                () => VillageTableCache.BuildUncached(t, rings, siting))
            : VillageTableCache.BuildUncached(t, rings, siting);
        double buildMs = build.Elapsed.TotalMilliseconds;
        // Same X-then-Z order as HashOf, so dump lines line up with the hashed order and two dumps
        // diff line for line.
        var sites = table.Sites.OrderBy(s => s.X).ThenBy(s => s.Z).ToList();
        log.WriteLine($"  table built in {buildMs:F0} ms");
        log.WriteLine($"  sites {sites.Count}");
        log.WriteLine($"  hash {HashOf(sites):x16}");
        if (dumpPath is { Length: > 0 })
        {
            File.WriteAllLines(dumpPath, sites.Select(Line));
            log.WriteLine($"  wrote {dumpPath}");
        }
        return 0;
    }

    /// <summary>One site, field for field — for diffing two dumps.</summary>
    public static string Line(SettlementSite s)
        => $"{s.X} {s.Z} {s.GroundY} {s.Radius} {s.Biome} {s.KeepOut:R} [{s.Name}] [{s.Layout}]";

    /// <summary>FNV-1a over every field of every site, ordered by X, then Z.</summary>
    public static ulong HashOf(IEnumerable<SettlementSite> sites)
    {
        // FNV-1a 64-bit offset basis; 1099511628211 below is the matching prime. Changing either
        // changes every reported hash.
        ulong h = 14695981039346656037UL;
        static void Mix(long v, ref ulong a)
        {
            // Each field is XORed in as a whole 64-bit value, not byte by byte, so hashes differ
            // from a byte-wise FNV-1a over the same data.
            a ^= (ulong)v;
            a *= 1099511628211UL;
        }
        static void MixStr(string? s, ref ulong a)
        {
            foreach (char c in s ?? "")
                Mix(c, ref a);
            // A -1 terminator keeps adjacent strings apart, so "ab"+"c" and "a"+"bc" hash
            // differently; a null name hashes the same as an empty one.
            Mix(-1, ref a);
        }
        // Sorting here makes the hash independent of the order the caller passes sites in.
        foreach (var s in sites.OrderBy(s => s.X).ThenBy(s => s.Z))
        {
            Mix(s.X, ref h);
            Mix(s.Z, ref h);
            Mix(s.GroundY, ref h);
            Mix(s.Radius, ref h);
            MixStr(s.Name, ref h);
            Mix((int)s.Biome, ref h);
            // The float's raw bits are hashed, so 0.0 and -0.0 (or two NaN payloads) give
            // different hashes.
            Mix(BitConverter.SingleToInt32Bits(s.KeepOut), ref h);
            MixStr(s.Layout, ref h);
            // A -2 marks the end of each site so fields cannot shift across site boundaries.
            Mix(-2, ref h);
        }
        return h;
    }
}
