using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using Belnozo.Audio;
using Belnozo.Rendering;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// <summary>
/// A small picture of an asset, projected from the asset's own cells as a three-quarter view.
/// </summary>
/// <remarks>
/// Every visible face of a cell is shaded by the side it faces and drawn farthest-first, so the
/// near side lands on top. Pictures are cached per asset id and cut again when the blueprint changes.
/// </remarks>
public static class AssetThumbnail
{
    const float Yaw = 3.927f;
    const float TilePitch = 0.6155f;
    const float PreviewPitch = 0.6155f;

    /// <summary>
    /// How many coarse cells the longest side of the asset is reduced to, for a tile and for the preview.
    /// </summary>
    const int TileCap = 10, PreviewCap = 18;

    /// <summary>
    /// A picture with more quads than this is coarsened a step further until it fits.
    /// </summary>
    const int MaxQuadsPerThumb = 700;

    static readonly Dictionary<string, (AssetBlueprint Print, Thumb? Tile, Thumb? Preview)> Cache = new();

    sealed record Thumb(Vector2[][] Quads, Vector4[] Fills);

    /// <summary>The silhouette fitted to a square of the given side, in the owning panel's units.</summary>
    public static void Draw(Widgets w, AssetBlueprint print, float x, float y, float size,
        bool preview = false)
    {
        var thumb = Get(print, preview);
        if (thumb is null) return;
        for (var k = 0; k < thumb.Quads.Length; k++)
        {
            var p = thumb.Quads[k];
            w.Ui.Polygon(
                new(x + p[0].X * size, y + p[0].Y * size),
                new(x + p[1].X * size, y + p[1].Y * size),
                new(x + p[2].X * size, y + p[2].Y * size),
                new(x + p[3].X * size, y + p[3].Y * size), thumb.Fills[k]);
        }
    }

    /// <summary>
    /// The picture as corner coordinates within a unit square, with each quad's fill, at the given cap.
    /// </summary>
    public static (Vector2[][] Quads, Vector4[] Fills)? DebugProject(AssetBlueprint print, int cap)
    {
        var thumb = Build(print, cap);
        return thumb is null ? null : (thumb.Quads, thumb.Fills);
    }

    /// <summary>The tile or the preview picture, cut out on first use.</summary>
    static Thumb? Get(AssetBlueprint print, bool preview)
    {
        // A cached entry only counts when it holds this very blueprint object. A replaced
        // blueprint with the same id rebuilds both pictures.
        if (Cache.TryGetValue(print.Id, out var hit) && ReferenceEquals(hit.Print, print))
        {
            var asked = preview ? hit.Preview : hit.Tile;
            if (asked is not null) return asked;
        }
        else
        {
            // Starting fresh drops the other picture of the stale entry, so it is rebuilt from the
            // new blueprint on its own first use.
            hit = (print, null, null);
        }
        var thumb = Build(print, preview ? PreviewCap : TileCap);
        // Only the asked-for slot is filled, keeping the other cached picture. A null result is
        // stored too, but it is rebuilt on every call, since null never counts as a hit.
        Cache[print.Id] = preview ? hit with { Preview = thumb } : hit with { Tile = thumb };
        return thumb;
    }

    static Thumb? Build(AssetBlueprint print, int cap)
    {
        // Empty assets have no picture, and the Max and Min calls below would throw on an empty
        // set.
        if (print.Cells.Count == 0) return null;
        // Cells are grouped into cubes of the step's side; each group takes its most common block.
        // Each further round grows the step by one until the picture is small enough.
        for (var grow = 0; ; grow++)
        {
            var span = Math.Max(print.Cells.Max(c => c.X) - print.Cells.Min(c => c.X) + 1,
                Math.Max(print.Cells.Max(c => c.Y) - print.Cells.Min(c => c.Y) + 1,
                print.Cells.Max(c => c.Z) - print.Cells.Min(c => c.Z) + 1));
            // The step starts at the smallest that brings the longest side within the cap, then
            // grows by one per round. For example, a span of 25 with a cap of 10 starts at step 3,
            // so 9 coarse cells.
            var step = Math.Max(1, (int)MathF.Ceiling(span / (float)cap)) + grow;
            var reduced = new Dictionary<(int, int, int), Dictionary<BlockType, int>>();
            foreach (var cell in print.Cells)
            {
                // Integer division truncates toward zero, so negative coordinates share a group
                // with the positives around zero. The -1 and 1 cells both land in group 0 at step
                // 2.
                var key = (cell.X / step, cell.Y / step, cell.Z / step);
                if (!reduced.TryGetValue(key, out var votes)) reduced[key] = votes = new();
                votes[cell.Block] = votes.GetValueOrDefault(cell.Block) + 1;
            }
            var thumb = Project(
                reduced.ToDictionary(g => g.Key, g => g.Value.OrderByDescending(p => p.Value).First().Key),
                cap == PreviewCap ? PreviewPitch : TilePitch);
            // Once the step reaches the span, everything collapses into very few coarse cells, so
            // this bound ends the loop even when the quad limit is never met.
            if (thumb.Quads.Length <= MaxQuadsPerThumb || step >= span) return thumb;
        }
    }

    /// <summary>
    /// Projects a set of cells: every exposed face that turns towards the viewer is shaded by its
    /// direction, the faces are drawn farthest-first, and the whole is fitted and centred in a unit square.
    /// </summary>
    static Thumb Project(Dictionary<(int, int, int), BlockType> cells, float pitch)
    {
        // Turn about the vertical axis by the yaw, then tilt by the pitch.
        var sinY = MathF.Sin(Yaw); var cosY = MathF.Cos(Yaw);
        var sinP = MathF.Sin(pitch); var cosP = MathF.Cos(pitch);
        Vector3 View(float x, float y, float z)
        {
            var ex = x * cosY + z * sinY;
            var ez = -x * sinY + z * cosY;
            return new(ex, y * cosP - ez * sinP, ez * cosP + y * sinP);
        }

        // Faces of the unit cube: outward normal, shade, and the four corner indices
        // (corners 0-3 on the bottom, 4-7 on the top).
        var outwards = new (int nx, int ny, int nz, float Shade, int[] Quad)[]
        {
            (0, 1, 0, 1.00f, [4, 5, 6, 7]), (0, -1, 0, 0.45f, [3, 2, 1, 0]),
            (1, 0, 0, 0.64f, [1, 2, 6, 5]), (-1, 0, 0, 0.64f, [3, 0, 4, 7]),
            (0, 0, 1, 0.82f, [2, 3, 7, 6]), (0, 0, -1, 0.82f, [0, 1, 5, 4])
        };
        var faces = new List<(float Depth, Vector3[] Corners, Vector4 Shade)>();
        foreach (var ((x, y, z), block) in cells)
        {
            var pts = new[] { View(x, y, z), View(x + 1, y, z), View(x + 1, y, z + 1), View(x, y, z + 1),
                              View(x, y + 1, z), View(x + 1, y + 1, z), View(x + 1, y + 1, z + 1), View(x, y + 1, z + 1) };
            foreach (var (nx, ny, nz, shade, i) in outwards)
            {
                // A face is only drawn when no neighbouring coarse cell covers it. Interior faces
                // never reach the quad count.
                if (cells.ContainsKey((x + nx, y + ny, z + nz))) continue; // buried under another cell of the same asset
                // This is the Z component of View applied to the normal. A face turned towards the
                // viewer has a positive view depth along it.
                var nView = ny * sinP + (-nx * sinY + nz * cosY) * cosP;
                if (nView <= 0) continue;                                  // pointing away from the viewer
                var corners = new[] { pts[i[0]], pts[i[1]], pts[i[2]], pts[i[3]] };
                faces.Add(((corners[0].Z + corners[1].Z + corners[2].Z + corners[3].Z) * 0.25f, // the mean depth of the corners
                    corners, new(Blocks.Palette[(int)block] * shade, 1f)));
            }
        }
        // Depth sorting per face is a painter's approximation. Intersecting or long faces can
        // still overlap wrongly, but unit faces on a grid keep this rare.
        faces.Sort((a, b) => a.Depth.CompareTo(b.Depth));                  // far faces first, near ones on top
        // Fit the picture into the unit square, centred along its shorter side.
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        foreach (var f in faces) foreach (var p in f.Corners)
        {
            minX = MathF.Min(minX, p.X); maxX = MathF.Max(maxX, p.X);
            // Screen Y grows downward, so the projected Y is negated before the bounds are taken.
            minY = MathF.Min(minY, -p.Y); maxY = MathF.Max(maxY, -p.Y);
        }
        var span = MathF.Max(maxX - minX, maxY - minY);
        // A zero span would divide by zero below, so a fallback keeps the quads finite.
        if (span <= 0) span = 1;
        // The shorter extent is padded by half its shortfall on each side. A width of 0.5 against
        // a span of 1 gives an offset of 0.25.
        var dx = (1 - (maxX - minX) / span) * 0.5f;
        var dy = (1 - (maxY - minY) / span) * 0.5f;
        var quads = new Vector2[faces.Count][];
        var fills = new Vector4[faces.Count];
        for (var i = 0; i < faces.Count; i++)
        {
            var (_, p, s) = faces[i];
            // X is mirrored with maxX minus the value, so the picture is flipped left to right
            // within the square.
            quads[i] = [new((maxX - p[0].X) / span + dx, (-p[0].Y - minY) / span + dy),
                        new((maxX - p[1].X) / span + dx, (-p[1].Y - minY) / span + dy),
                        new((maxX - p[2].X) / span + dx, (-p[2].Y - minY) / span + dy),
                        new((maxX - p[3].X) / span + dx, (-p[3].Y - minY) / span + dy)];
            fills[i] = s;
        }
        return new(quads, fills);
    }
}

/// <summary>The pictures drawn for the attributes, read from PNG files in the UI art folder.</summary>
public static class AttributeArt
{
    /// <summary>The UI art folder the cached pictures were read from.</summary>
    static string? _from;

    /// <summary>The largest side a picture is shrunk to.</summary>
    public const int Side = 128;

    /// <summary>The attribute's file: <c>&lt;attribute, lower-cased&gt;.png</c> in <c>ui/skills/</c>.</summary>
    public static string FileOf(Attribute which) =>
        Path.Combine(Paths.UiArt, "skills", which.ToString().ToLowerInvariant() + ".png");

    /// <summary>
    /// The pictures read so far, null where the file was missing or could not be read.
    /// </summary>
    static readonly Dictionary<Attribute, UiPicture?> Pictures = new();


    /// <summary>
    /// The attribute's picture, trimmed to its content and shrunk to <see cref="Side"/>; null while its file is not there.
    /// </summary>
    public static UiPicture? Of(Attribute which)
    {
        // A change of art folder empties the cache without releasing the old pictures. Forget is
        // what releases them.
        if (_from != Paths.UiArt) { Pictures.Clear(); _from = Paths.UiArt; }
        // Missing or unreadable files are cached as null as well, so they are not tried again
        // until the cache is cleared.
        if (Pictures.TryGetValue(which, out var known)) return known;
        UiPicture? made = null;
        try
        {
            var file = FileOf(which);
            if (File.Exists(file))
            {
                var figure = PngReader.Load(file);
                figure = PngReader.CropToContent(figure, 12);
                var at = PngReader.Shrink(figure, Side);
                made = new(at.Width, at.Height) { Transparent = true };
                at.Rgba.CopyTo(made.Rgba, 0);
                // The version is bumped so whatever draws the picture knows the pixels were
                // filled.
                made.Version++;
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException
                or UnauthorizedAccessException or OverflowException)
        {
            // Log it and draw the vector shape instead.
            Console.WriteLine($"The {which} icon could not be read ({e.Message}); its vector icon is drawn instead.");
        }
        // The result is stored even on failure, which stops the error from being logged on every
        // frame.
        Pictures[which] = made;
        return made;
    }

    /// <summary>Releases the pictures read so far, so they are read again on next sight.</summary>
    public static void Forget()
    {
        // Pictures are released before the clear, since afterwards nothing holds them.
        foreach (var picture in Pictures.Values) picture?.Release();
        Pictures.Clear();
        _from = null;
    }
}

/// <summary>
/// The rules for spending an unspent point on an <see cref="Attribute"/>.
/// </summary>
public static class AttributeRequests
{
    /// <summary>Nothing to spend.</summary>
    public const string NoPoints = "NO POINTS TO SPEND";
    /// <summary>Not a stat.</summary>
    public const string NotOne = "THAT IS NOT AN ATTRIBUTE";
    /// <summary>A life skill - points are not how those grow.</summary>
    public const string LevelByDoing = "LIFE SKILLS LEVEL UP BY DOING";

    /// <summary>One stat is as high as the game goes.</summary>
    public static string AtTheTop(Attribute which) =>
        PlayerAttributes.NameOf(which) + " IS AS HIGH AS IT GOES";

    /// <summary>What a spend came to, and the line to put back in front of the player.</summary>
    /// <param name="Done">Whether a point was actually taken.</param>
    /// <param name="Line">What to say about the attempt - on success, the new total.</param>
    public readonly record struct Verdict(bool Done, string Line);

    /// <summary>
    /// Spends a point on a stat, if there is one to spend and the stat is not already at the top.
    /// </summary>
    public static Verdict Spend(Player player, Attribute which)
    {
        // Undefined values are refused before any lookup, so a raw cast integer never reaches the
        // attribute store.
        if (!Enum.IsDefined(which)) return new(false, NotOne);
        if (LifeSkills.Is(which)) return new(false, LevelByDoing);
        // Points are checked before the cap, so a player with no points is told that rather than
        // the cap.
        if (player.Attributes.Unspent <= 0) return new(false, NoPoints);
        // The cap here is 99, checked by the caller independently of the store's own Spend.
        if (player.Attributes.Get(which) >= 99) return new(false, AtTheTop(which));
        // The store can still refuse after these checks. That case is reported as having no
        // points.
        if (!player.Attributes.Spend(which)) return new(false, NoPoints);
        // The total is read after spending, so the line shows the new value.
        return new(true, $"{PlayerAttributes.NameOf(which)} {player.Attributes.Get(which)}");
    }
}
