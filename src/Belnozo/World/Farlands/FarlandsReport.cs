using System.Numerics;

namespace Belnozo.World.Farlands;

/// <summary>
/// `--farlandsmap seed mode=… key=value…`: the Farlands drawn or measured from the command line,
/// with no window. mode=side is a straight cut with height up the page (a PNG), mode=grid the belt
/// as a character map, mode=gallery every island archetype (a PNG and its measurements), and
/// mode=census the stage table by bearing and over the whole ring (printed, and drawn with file=).
/// Also the colours every Farlands picture shares.
/// </summary>
public static class FarlandsReport
{
    /// <summary>The open sky behind the ground.</summary>
    public static readonly Vector3 SkyColour = new(0.62f, 0.78f, 0.95f);

    /// <summary>A seam: a crack between two plates.</summary>
    public static readonly Vector3 SeamColour = new(0.55f, 0.16f, 0.12f);

    /// <summary>The ring 4/5 line.</summary>
    public static readonly Vector3 RingLine = new(1.00f, 0.60f, 0.15f);

    /// <summary>The world's edge.</summary>
    public static readonly Vector3 WorldLine = new(0.85f, 0.25f, 0.85f);

    /// <summary>The panel a picture's text stands on.</summary>
    public static readonly Vector3 Panel = new(0.10f, 0.11f, 0.14f);

    /// <summary>Headings.</summary>
    public static readonly Vector3 Gold = new(0.95f, 0.78f, 0.30f);

    /// <summary>Plain text.</summary>
    public static readonly Vector3 Ink = new(0.88f, 0.88f, 0.86f);

    /// <summary>The box behind a label laid over the picture.</summary>
    public static readonly Vector3 Shade = new(0.05f, 0.05f, 0.07f);

    /// <summary>One stage of the belt: where it begins, in t, and the colour its line is drawn in.</summary>
    internal readonly record struct Level(string Name, int T, Vector3 Colour);

    /// <summary>The stages in order: the border, the first visible crack, the plates starting to
    /// die and the scatter done.</summary>
    internal static readonly Level[] Levels =
    [
        new("THE BORDER", 0, new Vector3(1.00f, 0.92f, 0.35f)),
        new("FIRST VISIBLE CRACK", FarlandsStages.FirstVisibleCrackAt(), new Vector3(1.00f, 0.55f, 0.20f)),
        new("PLATES START TO DIE", 1440, new Vector3(0.95f, 0.25f, 0.22f)),
        new("SCATTER IS DONE", 2520, new Vector3(0.70f, 0.35f, 0.95f)),
    ];

    private const string Usage = "usage: Belnozo --farlandsmap seed [mode=side|grid|gallery|census] [key=value ...]\n"
        + "  side: from=x,z to=x,z [bottom=0] [top=511] [vpp=2] [ys=1] [file=out.png]\n"
        + "  grid: [at=x,z] [half=1500] [vpp=50]\n"
        + "  gallery: [shift=0] [alt=0] [file=farlands_gallery_<seed>.png]\n"
        + "  census: [bearings=0,90,180,270] [samples=200000] [file=out.png]";

    public static int Run(string[] args)
    {
        var invariant = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        System.Globalization.CultureInfo.CurrentCulture = invariant;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = invariant;
        if (args.Length < 2 || !int.TryParse(args[1], out int seed))
        {
            Console.WriteLine(Usage);
            return 2;
        }
        var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string word in args.Skip(2))
        {
            int eq = word.IndexOf('=');
            if (eq <= 0)
            {
                Console.WriteLine($"--farlandsmap: cannot read {word}\n{Usage}");
                return 2;
            }
            keys[word[..eq]] = word[(eq + 1)..];
        }
        string mode = keys.GetValueOrDefault("mode", "side").ToLowerInvariant();
        switch (mode)
        {
            case "grid":
                return FarlandsCost.Grid(seed, keys);
            case "gallery":
                return FarlandsIslandTools.Gallery(seed, keys);
            case "side":
            case "census":
                break;
            default:
                Console.WriteLine($"--farlandsmap: no mode {mode}\n{Usage}");
                return 2;
        }

        var field = FarlandsField.Of(seed, WorldRings.Snapshot);
        if (field == null)
        {
            Console.WriteLine("--farlandsmap: the ring book has no fifth ring, or it is switched off");
            return 2;
        }
        var height = new FarlandsHeight(field);
        var nature = FarlandsNature.Real(seed);
        if (mode == "side")
            return FarlandsSide.Run(seed, keys, field, height, nature.At, keys.GetValueOrDefault("file", $"farlands_side_{seed}.png"));
        return Census(seed, keys, field, height, nature);
    }

    // The stage table along each bearing, then the whole ring from hashed columns.
    private static int Census(int seed, Dictionary<string, string> keys, FarlandsField field, FarlandsHeight height, FarlandsNature nature)
    {
        var bearings = new List<int>();
        foreach (string part in keys.GetValueOrDefault("bearings", "0,90,180,270").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(part, out int bearing))
            {
                Console.WriteLine($"--farlandsmap: bearings are whole degrees, not {part}");
                return 2;
            }
            bearings.Add(bearing);
        }
        int samples = keys.TryGetValue("samples", out string? s) && int.TryParse(s, out int n) ? Math.Clamp(n, 1000, 5_000_000) : 200_000;
        var view = field.View;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The fine pass reads every 4 voxels over a strip 256 wide; the coarse one every 16 over a
        // strip 1024 wide, out to the world's edge.
        var results = bearings.Select(b => FarlandsCensus.Measure(height, nature.At, b, view.Outer, 4, 256, 16, 1024)).ToList();
        var ring = FarlandsCensus.Ring(height, nature.At, view.R3, view.Outer, samples);
        string text = FarlandsCensus.Format(results, seed, view.R3, $"{bearings.Count} bearing(s), {clock.Elapsed.TotalSeconds:F1} s")
            + FarlandsCensus.FormatRing(ring, samples);
        Console.Write(text);
        if (keys.TryGetValue("file", out string? file))
        {
            FarlandsCensus.Draw(file, text);
            Console.WriteLine($"  -> {Path.GetFullPath(file)}");
        }
        return 0;
    }
}
