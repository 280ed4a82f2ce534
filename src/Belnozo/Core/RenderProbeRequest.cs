using System.Globalization;
using Belnozo.World;
using Belnozo.Rendering.Upscale;

namespace Belnozo.Core;

/// One render probe as given on the command line: view distance in chunks, the site or spawn point to
/// render, and the settings the frame is drawn with.
public sealed record RenderProbeRequest(int Chunks, string SiteName, (int X, int Z)? Spawn, bool Post)
{
    /// Probes always use the same world seed, so captures of one probe are comparable.
    public const int Seed = 4242;

    /// The ambient-occlusion setting the probe renders with; null leaves the configured setting.
    public bool? Ao { get; init; }

    /// The render's own pixel size. Left unset, the probe renders at the window's own size.
    public int? Width { get; init; }

    /// <see cref="Width"/>'s other half.
    public int? Height { get; init; }

    /// The resolution as named on the command line, used to label the probe's output.
    public string? ResolutionLabel { get; init; }
    /// <summary>
    /// Upper bound on worker threads for the probe; parsing only lets through values of 1 or more,
    /// and null leaves the normal count.
    /// </summary>
    public int? ThreadCap { get; init; }

    /// <summary>The ratio the render target runs above the display resolution - 1 is a plain render, 4 twice
    /// the width and height, 9 three times.</summary>
    public double Supersample { get; init; } = 1;

    /// The render target's framebuffer size for a window of that size at these settings.
    public (int Width, int Height) FramebufferFor(int windowWidth, int windowHeight)
    {
        // An explicit size wins over the window's; either side is raised to at least 1 so a
        // zero-sized window still gives a valid target.
        int width = Math.Max(1, Width ?? windowWidth);
        int height = Math.Max(1, Height ?? windowHeight);
        if (Supersample == 1) return (width, height);

        // Supersample is an area ratio, so each edge scales by its square root: 4 on 1920x1080
        // gives edge 2 and 3840x2160; 2 gives edge about 1.414 and 2715x1527.
        double edge = Math.Sqrt(Supersample);
        return (Math.Max(1, (int)Math.Round(width * edge)), Math.Max(1, (int)Math.Round(height * edge)));
    }

    /// <summary>
    /// How many times the opaque pass is drawn per frame; parsing keeps it within 1 to 64.
    /// </summary>
    public int OpaqueRepeat { get; init; } = 1;

    public bool Paced { get; init; }

    /// The upscaler in UpscaleMath's Key form.
    public string Upscaler { get; init; } = "off";

    /// --renderprobe &lt;Chunks&gt; [&lt;site-name&gt; | &lt;X,Z&gt;], plus these named axes in any
    /// combination: post &lt;on|off&gt;, ao &lt;on|off&gt;, res &lt;WxH|1080p|1440p|4k&gt;, threads &lt;n&gt;,
    /// supersample &lt;x&gt;, opaquerepeat &lt;n&gt;, dlss &lt;mode&gt;, pace &lt;on|off&gt;.
    private static readonly Dictionary<string, (int Width, int Height)> NamedResolutions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["1080p"] = (1920, 1080), ["1440p"] = (2560, 1440), ["4k"] = (3840, 2160)
        };

    public static RenderProbeRequest? Parse(IReadOnlyList<string> args)
    {
        // Null means this is not a probe request at all, so any unreadable chunk count falls back
        // to a normal start.
        if (args.Count < 2 || args[0] != "--renderprobe" || !int.TryParse(args[1], out int chunks)) return null;

        string siteName = "spawn";
        (int X, int Z)? spawn = null;
        // Post effects default to on; for post, ao and pace any value other than the exact word
        // "off" counts as on.
        bool post = true;
        bool? ao = null;
        int? width = null, height = null;
        string? widthLabel = null;
        int? threads = null;
        double supersample = 1;
        int opaqueRepeat = 1;
        bool paced = false;
        string upscaler = "off"; // UpscaleMath's Key form
        for (int i = 2; i < args.Count; i++)
        {
            string arg = args[i];
            if (arg == "post" && i + 1 < args.Count) post = args[++i] != "off";
            else if (arg == "ao" && i + 1 < args.Count) ao = args[++i] != "off";
            else if (arg == "res" && i + 1 < args.Count)
            {
                // A named resolution is looked up; anything else must be WxH.
                string value = args[++i];
                // Named sizes match case-insensitively but are stored lowercased, so "4K" and "4k"
                // label the output the same way.
                if (NamedResolutions.TryGetValue(value, out var named))
                {
                    (width, height) = named;
                    widthLabel = value.ToLowerInvariant();
                }
                else
                {
                    string[] wh = value.Split('x', 'X');
                    // Sizes under 64 on either side, or text not split into exactly two integers,
                    // reject the whole request rather than being clamped.
                    if (wh.Length != 2 || !int.TryParse(wh[0], out int w) || !int.TryParse(wh[1], out int h) || w < 64 || h < 64)
                        return null;
                    (width, height) = (w, h);
                    widthLabel = $"{w}x{h}";
                }
            }
            else if (arg == "threads" && i + 1 < args.Count)
            {
                if (!int.TryParse(args[++i], out int t) || t < 1) return null;
                threads = t;
            }
            else if (arg == "supersample" && i + 1 < args.Count)
            {
                // Parsed with the invariant culture so "1.5" reads the same on machines using a
                // comma decimal separator.
                if (!double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out double factor)
                    || factor < 0.1 || factor > 8) return null;
                supersample = factor;
            }
            else if (arg == "opaquerepeat" && i + 1 < args.Count)
            {
                if (!int.TryParse(args[++i], out int n) || n < 1 || n > 64) return null;
                opaqueRepeat = n;
            }
            else if (arg == "dlss" && i + 1 < args.Count)
            {
                // The mode is normalised through UpscaleMath, so Upscaler always holds its Key
                // form rather than the raw argument.
                upscaler = UpscaleMath.Key(UpscaleMath.Parse(args[++i]));
            }
            else if (arg == "pace" && i + 1 < args.Count)
            {
                paced = args[++i] != "off";
            }
            else
            {
                // Any word that is not a known option is taken as a location: first as "X,Z"
                // coordinates, then as part of a site name.
                string[] coord = arg.Split(',');
                if (coord.Length == 2 && int.TryParse(coord[0], out int x) && int.TryParse(coord[1], out int z))
                {
                    siteName = $"{x}_{z}";
                    spawn = (x, z);
                }
                else
                {
                    var site = WorldPrint.Sites.FirstOrDefault(s => s.Name.Contains(arg, StringComparison.OrdinalIgnoreCase));
                    // FirstOrDefault on a tuple-like site yields a default with a null Name when
                    // nothing matches, which rejects the request.
                    if (site.Name == null) return null;
                    siteName = arg;
                    // The first listed site is the world spawn, so it leaves Spawn null rather
                    // than pinning explicit coordinates.
                    spawn = site.Name == WorldPrint.Sites[0].Name ? null : (site.X, site.Z);
                }
            }
        }
        // The chunk count is clamped to 4..384 instead of rejected, unlike the other numeric
        // options.
        return new RenderProbeRequest(Math.Clamp(chunks, 4, 384), siteName, spawn, post) { Ao = ao, Width = width, Height = height, ResolutionLabel = widthLabel, ThreadCap = threads, Supersample = supersample, OpaqueRepeat = opaqueRepeat, Paced = paced, Upscaler = upscaler };
    }
}
