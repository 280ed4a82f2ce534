/*
 * Reads the Farlands island layout for one seed and reports on it in text and pictures. Run loads
 * the ring book, builds the far ground and lists every island whose record falls in a square, with
 * an optional body profile per island and an optional census of the whole ring from Measure.
 * Gallery builds fixed archetypes, or three slots of one library place, through IslandBody, then
 * paints each with DrawTile into a PNG and writes a text file of measurements. Overlay tints map
 * columns from the book, and Hash folds the book's decisions on a cell grid into one FNV-1a
 * number.
 */
using System.Globalization;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>
/// The islands inspection tools. The listing measures what the real pure body generates, with no
/// game and no GPU. The gallery fires every archetype through the real <see cref="IslandBody"/>
/// and paints pictures for the eye.
/// </summary>
internal static class FarlandsIslandTools
{
    /// <summary>The sky, the moat and the colours.</summary>
    internal static readonly System.Numerics.Vector3 Sky = new(0.77f, 0.85f, 0.93f);
    internal static readonly System.Numerics.Vector3 Moat = new(0.69f, 0.77f, 0.84f);
    internal static readonly System.Numerics.Vector3 HullRed = new(0.85f, 0.23f, 0.2f);
    internal static readonly System.Numerics.Vector3 PadWhite = new(1f, 1f, 1f);
    internal static readonly System.Numerics.Vector3 WildGreen = new(0.2f, 0.62f, 0.26f);
    internal static readonly System.Numerics.Vector3 VillageGold = new(0.95f, 0.78f, 0.25f);
    internal static readonly System.Numerics.Vector3 PoiMagenta = new(0.85f, 0.25f, 0.8f);

    /// <summary>
    /// Tints a map column by the island book. Island ground takes its occupant's colour: brighter
    /// on the pad, darker on rocks. The moat goes most of the way to the moat colour. Returns
    /// false where no island reaches.
    /// </summary>
    internal static bool Overlay(FarIslandBook book, int wx, int wz, System.Numerics.Vector3 under,
        out System.Numerics.Vector3 colour)
    {
        // The column keeps its own colour unless a branch below replaces it, so a false return
        // leaves colour equal to under.
        colour = under;
        var hit = book.Near(wx, wz);
        if (hit.Record is null) return false;
        if (hit.Solid)
        {
            var rec = hit.Record;
            // The offset from the island centre is measured in voxels, so the pad test compares
            // distance from the centre with the hull radius at that bearing plus the pad margin.
            float ox = wx - rec.CentreX, oz = wz - rec.CentreZ;
            bool inPad = System.MathF.Sqrt(ox * ox + oz * oz)
                <= IslandBody.HullAt(rec.HullNodes, ox, oz) + rec.PadMargin;
            // Rock is darkened to 0.6, pad ground is brightened to 1.12 and the other island
            // ground is dimmed to 0.92 of the occupant colour.
            colour = OccupantColour(rec.Occupant) * (hit.Rock ? 0.6f : inPad ? 1.12f : 0.92f);
            // Brightening can pass 1, so each channel is clamped. For example, VillageGold times
            // 1.12 gives (1.064, 0.874, 0.28), which becomes (1, 0.874, 0.28).
            colour = System.Numerics.Vector3.Min(colour, System.Numerics.Vector3.One);
            return true;
        }
        // A column that is not solid but has negative clearance counts as moat, and it is blended
        // 80% of the way from under to the moat colour.
        if (hit.Clearance < 0f)
        {
            colour = System.Numerics.Vector3.Lerp(under, Moat, 0.8f);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Any occupant other than Village or Poi falls to the default arm and is painted wild green.
    /// </summary>
    private static System.Numerics.Vector3 OccupantColour(IslandOccupant o) => o switch
    {
        IslandOccupant.Village => VillageGold,
        IslandOccupant.Poi => PoiMagenta,
        _ => WildGreen,
    };

    /// <returns>0 done, 1 could not, 2 the library could not be used.</returns>
    public static int Run(string[] args)
    {
        // The current culture is set before anything is printed, so the interpolated numbers and
        // N0 group separators below format the same way on any machine.
        System.Globalization.CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        // The seed is the second argument and is parsed with the invariant culture. args[0] is not
        // read here.
        if (args.Length < 2
            || !int.TryParse(args[1], System.Globalization.CultureInfo.InvariantCulture, out int seed))
        {
            System.Console.WriteLine("usage: Belnozo --farlandsislands seed [at=x,z] [half=voxels] [census=0|1] [lib=probe|islands|dir]");
            return 1;
        }
        // Defaults: a 6,000-voxel square centred on 36000,0, with no census and no profile.
        int atX = 36000, atZ = 0, half = 3000; bool census = false, profile = false;
        string? lib = null;
        foreach (string raw in args.Skip(2))
        {
            // A key without '=' gets an empty value, so a bare "census" or "profile" turns that
            // option on, because "" is not "0".
            int e = raw.IndexOf('=');
            string key = e < 0 ? raw : raw[..e];
            string value = e < 0 ? "" : raw[(e + 1)..];
            switch (key)
            {
                case "at":
                    var xy = value.Split(',');
                    if (xy.Length == 2 && int.TryParse(xy[0], System.Globalization.CultureInfo.InvariantCulture, out int x)
                        && int.TryParse(xy[1], System.Globalization.CultureInfo.InvariantCulture, out int z))
                    {
                        atX = x; atZ = z;
                        // continue moves on to the next argument, while break leaves the switch
                        // and falls into the usage error below.
                        continue;
                    }
                    break;
                case "half":
                    if (int.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out int h))
                    { half = System.Math.Clamp(h, 100, 45000); continue; }
                    break;
                case "census": census = value != "0"; continue;
                case "profile": profile = value != "0"; continue;
                case "lib":
                    if (value.Length > 0) { lib = value; continue; }
                    break;
            }
            // Any unknown key, or a known key with a malformed value, ends the run with exit code
            // 1.
            System.Console.WriteLine($"{raw}: not a --farlandsislands key\nusage: Belnozo --farlandsislands seed [at=x,z] [half=voxels] [census=0|1] [lib=probe|islands|dir]");
            return 1;
        }
        // The ring book from disk. The book reads the library that lib= names: the built-in
        // probes, the islands set, or a folder.
        var store = new RingDatabase(Paths.Rings);
        store.Load();
        WorldRings.Adopt(store);
        // UseLibrary reports a problem as a string. Any string here stops the run with exit code
        // 2.
        if (lib is not null && FarlandsPoiTools.UseLibrary(lib) is string problem)
        { System.Console.WriteLine(problem); return 2; }
        var snapshot = WorldRings.Snapshot;
        // A null far ground means the ring book gives no Farlands, and the run stops with exit
        // code 1.
        FarGround? app = TerrainGenerator.WithFarlands(seed, true).FarGroundFor(snapshot);
        if (app == null)
        {
            System.Console.WriteLine("The Farlands do not apply to this ring book (it needs five rings, the fifth switched on).");
            return 1;
        }
        var book = app.Islands;
        // Records are sorted by cell row, then by cell column, so the listing order does not
        // depend on the order InRect returns them.
        var list = book.InRect(atX - half, atZ - half, atX + half, atZ + half)
            .OrderBy(r => r.CellZ).ThenBy(r => r.CellX).ToList();
        System.Console.WriteLine($"Farlands islands, seed {seed}, square {atX - half},{atZ - half} to {atX + half},{atZ + half}: {list.Count} islands");
        System.Console.WriteLine("  cell        middle           r      t   family      keel    extent  pad y  rocks  hull / margin  style   occupant");
        foreach (var r in list)
        {
            // The field locates each centre, giving the r and t columns of the listing.
            app.Field.Locate(r.CentreX, r.CentreZ, out float r3, out float t);
            System.Console.WriteLine($"  {r.CellX,4},{r.CellZ,-4} {r.CentreX,7},{r.CentreZ,-7} {r3,7:0} {t,6:0}  {r.Family,-10} {r.Keel,-7} {r.Extent,6:0}  {r.PadY,5}  {r.RockCount,4}   {r.Spec.MaxHull,4} / {r.PadMargin,-4}  {r.Spec.Style,-7} {r.Occupant}" + (r.Place is { } p ? $" {p.Id}" : ""));
            if (profile)
            {
                // The body's extent: the farthest the humped surface reaches along every bearing.
                float rMin = float.MaxValue, rMax = 0f;
                // There are 120 bearings, each 1/120 of a turn apart. Along each bearing, the body
                // is sampled every 2 voxels out to 340.
                for (int k = 0; k < 120; k++)
                {
                    FarMath.Turn(k / 120f, out float cx, out float cz);
                    float far = 0f;
                    for (float d = 0; d <= 340f; d += 2f)
                    {
                        var hh = r.Body.Sample(r, r.CentreX + (int)System.MathF.Floor(cx * d + 0.5f),
                            r.CentreZ + (int)System.MathF.Floor(cz * d + 0.5f));
                        // far keeps the last distance that hit solid, non-rock ground, so ground
                        // beyond a gap along the bearing still extends the reach.
                        if (hh.Solid && !hh.Rock) far = d;
                    }
                    rMin = System.MathF.Min(rMin, far);
                    rMax = System.MathF.Max(rMax, far);
                }
                // The out-of-round figure is the spread divided by the mean radius. For example,
                // radii of 60 and 80 give 20 / 70, which prints as 29 %.
                System.Console.WriteLine($"        body radius {rMin:0} to {rMax:0} ({(rMax - rMin) / ((rMax + rMin) / 2f) * 100f:0} % out of round)");
            }
        }
        // The census always covers the whole ring, whatever square at= and half= chose.
        if (census) System.Console.Write(Measure(book, app.Field).Text($"CENSUS of the whole ring (seed {seed})"));
        return 0;
    }

    /// <summary>The scatter's census: whether it hits its own targets.</summary>
    internal sealed class Census
    {
        /// <summary>
        /// Cells counts the planning cells that overlap the ring band, and Islands counts the cells
        /// whose decision gave a record.
        /// </summary>
        public int Cells, Islands;
        /// <summary>
        /// Refused has one counter for each Refusal value and is indexed by the enum's integer
        /// value.
        /// </summary>
        public readonly int[] Refused = new int[System.Enum.GetValues<FarIslandBook.Refusal>().Length];
        public readonly int[] Families = new int[8];
        public readonly int[] Keels = new int[4];
        /// <summary>
        /// Altitude has 27 bins of 8 voxels, starting at pad height 128, so the last bin starts at
        /// 128 + 26 × 8 = 336.
        /// </summary>
        public readonly int[] Altitude = new int[27];
        public readonly int[] Bearings = new int[8];
        public double SumExtent, SumRocks;
        public int Villages, Pois, Wild, Hulls;
        /// <summary>
        /// MinT starts at float.MaxValue so the first island's t replaces it. Text prints 0 for
        /// both ends when there are no islands.
        /// </summary>
        public float MinT = float.MaxValue, MaxT;

        public string Text(string title)
        {
            var b = new System.Text.StringBuilder();
            b.AppendLine(title);
            // The island share is guarded against zero cells, so an empty census prints 0 %
            // instead of dividing by zero.
            b.AppendLine($"  {Cells:N0} planning cells in ring 5 (a cell is 1,024 voxels square), {Islands:N0} islands = {(Cells > 0 ? 100.0 * Islands / Cells : 0):0.#} % of the cells; {Wild} wild, {Pois} points of interest, {Villages} villages");
            // Refusal.None is left out of the list, which names only the refusal reasons.
            b.AppendLine("  why a cell has none: " + string.Join(", ",
                System.Enum.GetValues<FarIslandBook.Refusal>().Where(x => x != FarIslandBook.Refusal.None)
                    .Select(x => $"{x} {Refused[(int)x]:N0}")));
            b.AppendLine("  families: " + string.Join(", ",
                System.Enum.GetValues<IslandFamily>().Select(f => $"{f} {Families[(int)f]}")));
            b.AppendLine("  keels: " + string.Join(", ",
                System.Enum.GetValues<IslandKeel>().Select(k => $"{k} {Keels[(int)k]}")));
            b.AppendLine("  by octant of bearing (east counter-clockwise): " + string.Join(" ", Bearings));
            var hist = new System.Text.StringBuilder("  pad height (steps of 8, 128 to 336): ");
            // Only non-empty bins are printed, each labelled by its lower bound. For example, a
            // pad at 203 lands in bin 9, printed as 200.
            for (int k = 0; k < Altitude.Length; k++) if (Altitude[k] > 0) hist.Append($"{128 + k * 8}:{Altitude[k]} ");
            b.AppendLine(hist.ToString());
            b.AppendLine($"  mean reach {(Islands > 0 ? SumExtent / Islands : 0):0} voxels, mean rocks {(Islands > 0 ? SumRocks / Islands : 0.0):0.0}; the middle's t runs {(Islands > 0 ? MinT : 0):0} to {(Islands > 0 ? MaxT : 0):0}");
            return b.ToString();
        }
    }

    /// <summary>
    /// Visits every planning cell that overlaps the band between the field's R3 radius and its
    /// outer radius, asks the book to decide each one, and tallies refusals or island properties
    /// into a new Census.
    /// </summary>
    internal static Census Measure(FarIslandBook book, FarlandsField field)
    {
        var c = new Census();
        int outer = field.View.Outer;
        // The cell range runs one cell past CellOf of each outer edge, so cells that only partly
        // reach the ring are still visited.
        int minCell = FarIslandBook.CellOf(-outer) - 1, maxCell = FarIslandBook.CellOf(outer) + 1;
        double ring = field.View.R3;
        for (int cz = minCell; cz <= maxCell; cz++)
        for (int cx = minCell; cx <= maxCell; cx++)
        {
            // A cell spans 1024 voxels, from x0 to x0 + 1023 inclusive.
            double x0 = cx * 1024.0, x1 = x0 + 1023;
            double z0 = cz * 1024.0, z1 = z0 + 1023;
            // The nearest coordinate to the origin is 0 when the span straddles 0, and otherwise
            // the smaller absolute end. For example, cx = -1 spans -1024..-1, giving near 1 and
            // far 1024.
            double nearX = x0 <= 0 && x1 >= 0 ? 0 : System.Math.Min(System.Math.Abs(x0), System.Math.Abs(x1));
            double nearZ = z0 <= 0 && z1 >= 0 ? 0 : System.Math.Min(System.Math.Abs(z0), System.Math.Abs(z1));
            double farX = System.Math.Max(System.Math.Abs(x0), System.Math.Abs(x1));
            double farZ = System.Math.Max(System.Math.Abs(z0), System.Math.Abs(z1));
            double near = System.Math.Sqrt(nearX * nearX + nearZ * nearZ);
            double far = System.Math.Sqrt(farX * farX + farZ * farZ);
            // A cell is skipped when its nearest point lies beyond the outer radius or its
            // farthest point lies within R3, so only cells touching the band are counted.
            if (near > outer || far <= ring) continue;
            c.Cells++;
            var rec = book.Decide(cx, cz, out var refusal);
            // A refused cell adds one to the counter of its refusal reason.
            if (rec is null) { c.Refused[(int)refusal]++; continue; }
            c.Islands++;
            c.Families[(int)rec.Family]++;
            c.Keels[(int)rec.Keel]++;
            // The bin index needs PadY between 128 and 343. For example, PadY 200 gives (200 -
            // 128) / 8 = bin 9.
            c.Altitude[(rec.PadY - 128) / 8]++;
            c.SumExtent += rec.Extent;
            c.SumRocks += rec.RockCount;
            if (rec.Occupant == IslandOccupant.Wild) c.Wild++;
            else if (rec.Occupant == IslandOccupant.Poi) c.Pois++;
            else c.Villages++;
            // Diamond scaled by 8 and floored picks the bearing octant. The & 7 folds an index of
            // 8 back to octant 0.
            int bearing = (int)System.MathF.Floor(IslandBody.Diamond(rec.CentreX, rec.CentreZ) * 8f);
            c.Bearings[bearing & 7]++;
            // Only t is kept, to track the range of t over all island centres.
            field.Locate(rec.CentreX, rec.CentreZ, out float r3, out float t);
            c.MinT = System.MathF.Min(c.MinT, t);
            c.MaxT = System.MathF.Max(c.MaxT, t);
        }
        return c;
    }

    /// <summary>The hull of a point set: the farthest point in each of 32 bearing slots.
    /// Empty slots count as hull 0.</summary>
    internal static float[] HullOfPoints(System.Collections.Generic.IEnumerable<(float X, float Z)> points)
    {
        // Each point lands in one of 32 slots by its Diamond bearing, and the slot keeps the
        // largest distance from the origin seen so far.
        var hull = new float[32];
        foreach (var p in points)
        {
            int octant = (int)System.MathF.Floor(IslandBody.Diamond(p.X, p.Z) * 32f) & 31;
            float rho = System.MathF.Sqrt(p.X * p.X + p.Z * p.Z);
            if (rho > hull[octant]) hull[octant] = rho;
        }
        return hull;
    }

    // A rectangle's outline, one point a voxel along each side.
    private static System.Collections.Generic.IEnumerable<(float X, float Z)> RectPoints(float hw, float hd)
    {
        // For example, RectPoints(48, 30) yields 97 points on each of the two long sides and 61 on
        // each short side, 316 in all, with the corners repeated. A repeat does not change a slot
        // maximum.
        for (float x = -hw; x <= hw; x += 1f) { yield return (x, -hd); yield return (x, hd); }
        for (float z = -hd; z <= hd; z += 1f) { yield return (-hw, z); yield return (hw, z); }
    }

    /// A circle wobbled on three and five lobes, as points 1/720 of a turn apart.
    private static System.Collections.Generic.IEnumerable<(float X, float Z)> WobbleRim(
        float radius, float a3, float a5)
    {
        // There are 720 rim points, one for each 1/720 of a turn. The direction comes from
        // Turn(a), and the radius ripples with the x outputs of Turn at 3a and at 5a + 0.16.
        const int steps = 720;
        for (int i = 0; i < steps; i++)
        {
            float a = i / (float)steps;
            FarMath.Turn(a, out float ux, out float uz);
            FarMath.Turn(3f * a, out float x3, out _);
            FarMath.Turn(5f * a + 0.16f, out float x5, out _);
            // For example, WobbleRim(165, 16, 9) keeps each radius within 165 ± 25, so between 140
            // and 190 voxels.
            float rho = radius + a3 * x3 + a5 * x5;
            yield return (ux * rho, uz * rho);
        }
    }

    /// <summary>A gallery slot: its caption, family, hull spec and pad height. A free slot takes
    /// its pad height from the body.</summary>
    private readonly record struct Archetype(string Name, IslandFamily Family, IslandSpec Spec, int PadY, bool Free = false);

    /// <summary>
    /// Eight fixed slots fill two rows of four. Index 6 (DEEP GROVE) and index 7 (MICRO ISLET) keep
    /// their own pad heights even when alt= is given.
    /// </summary>
    private static Archetype[] Archetypes() =>
    [
        new("1 HANGING GROVE", IslandFamily.Lobed,
            IslandSpec.Circle(44, 32, IslandStyle.Grove, IslandBand.Any, IslandDepth.Any, true, 1, false), 200),
        new("2 CRESCENT RUIN", IslandFamily.Crescent,
            new IslandSpec(HullOfPoints(RectPoints(48, 30)), 32, IslandStyle.Ruin, IslandBand.Any, IslandDepth.Any, true, 1, false), 200),
        new("3 TABLE MOUNTAIN", IslandFamily.Table,
            IslandSpec.Circle(150, 32, IslandStyle.Rocky | IslandStyle.Meadow, IslandBand.Any, IslandDepth.Any, true, 1, false), 200),
        new("4 TWIN ROCKS", IslandFamily.Twin,
            IslandSpec.Circle(28, 30, IslandStyle.Rocky, IslandBand.Any, IslandDepth.Any, true, 1, false), 200),
        new("5 LONG SHELF", IslandFamily.Peninsula,
            IslandSpec.Circle(50, 30, IslandStyle.None, IslandBand.Any, IslandDepth.Any, true, 1, false), 200),
        new("6 BROKEN HAMLET (VILLAGE)", IslandFamily.Fragmented,
            new IslandSpec(HullOfPoints(WobbleRim(165, 16, 9)), 56, IslandStyle.None, IslandBand.Any, IslandDepth.Any, true, 1, false), 200),
        new("7 DEEP GROVE (PAD Y 300)", IslandFamily.Lobed,
            IslandSpec.Circle(44, 32, IslandStyle.Grove, IslandBand.Any, IslandDepth.Any, true, 1, false), 300),
        new("8 MICRO ISLET", IslandFamily.Round,
            IslandSpec.Circle(18, 24, IslandStyle.Rocky, IslandBand.Any, IslandDepth.Any, true, 1, true), 160),
    ];

    /// <summary>An island's top colour by style.</summary>
    private static System.Numerics.Vector3 RowColour(IslandStyle style) => (style & IslandStyle.Grove) != 0
        ? new(0.2f, 0.44f, 0.18f) : (style & IslandStyle.Meadow) != 0
        ? new(0.44f, 0.68f, 0.3f) : new(0.34f, 0.6f, 0.26f);

    /// <summary>The island gallery: every archetype built through the real body. Each gets a
    /// top-down portrait and two cross-sections. Writes a PNG and a text file of the
    /// measurements.</summary>
    internal static int Gallery(int seed, System.Collections.Generic.Dictionary<string, string> keys)
    {
        // shift and alt parse with int.TryParse, and a missing or malformed value falls back to 0.
        int shift = keys.TryGetValue("shift", out string? ss) && int.TryParse(ss, out int si) ? si : 0;
        int alt = keys.TryGetValue("alt", out string? alts) && int.TryParse(alts, out int ai) ? ai : 0;
        string file = keys.GetValueOrDefault("file", $"farlands_gallery_{seed}.png");
        var snapshot = WorldRings.Snapshot;
        var field = FarlandsField.Of(seed, snapshot);
        if (field == null) { System.Console.WriteLine("The Farlands do not apply to this ring book."); return 1; }
        var model = new FarlandsHeight(field);
        var body = new IslandBody(seed, model);
        var archetypes = Archetypes();
        const int S = 420, gap = 8;
        PoiBlueprint? place = null;
        if (keys.TryGetValue("poi", out string? placeId))
        {
            // A library's Island place: three slots of its own hull, each at the pad height the body picks.
            place = PoiPlacementSource.Pois.Find(placeId);
            // A place that is not found, or that reports an island problem, ends the gallery with
            // exit code 2 and the reason.
            if (place == null || place.IslandProblem() != null)
            { System.Console.WriteLine($"poi={placeId}: not an Island place of the library" + (place == null ? "" : $" ({place.IslandProblem()})")); return 2; }
            var poiSpec = IslandHulls.Spec(place);
            // The three slots share the place's hull spec and are marked Free, so their pad height
            // of 0 is replaced by the body's choice below.
            archetypes = [.. Enumerable.Range(0, 3).Select(i => new Archetype($"{place.Name.ToUpperInvariant()} - SLOT {i + 1}", IslandFamily.Round, poiSpec, 0, Free: true))];
        }
        // Each tile is S wide plus a gap, so cellX is 428. A row holds a 34-pixel caption, the
        // S-pixel portrait and two cross-sections with gaps: 420 + 34 + 2 × 188 = 830.
        const int gh = 180, cellX = 428, rowH = S + 34 + 2 * (gh + gap);
        int cols = place == null ? 4 : 3, rows = (archetypes.Length + cols - 1) / cols;
        // With four columns and eight archetypes, the canvas is 4 × 420 + 5 × 8 = 1720 pixels wide
        // and 2 × 830 + 3 × 8 = 1684 pixels high. A place gallery is 1292 × 846.
        int W = cols * S + (cols + 1) * gap, H = rows * rowH + (rows + 1) * gap;
        var canvas = new FarlandsCanvas(W, H);
        canvas.Fill(new(0.12f, 0.12f, 0.14f));
        var meas = new System.Text.StringBuilder();
        meas.AppendLine($"Farlands island gallery, seed {seed}, shift {shift}: the REAL pure body, 0.5 pixel a voxel; the hull is red, the pad white, the moat grey-blue");
        for (int k = 0; k < archetypes.Length; k++)
        {
            var a = archetypes[k];
            // alt= overrides the pad height of every slot except indices 6 and 7.
            int pad = alt > 0 && k != 6 && k != 7 ? alt : a.PadY;
            // Each slot gets its own planning cell, and shift moves all of them by 17 cells in x
            // and 11 in z. For example, k = 0 with shift 0 sits in cell 3,2, centred at 3572,2548.
            int capCX = 3 + 5 * k + 17 * shift, capCZ = 2 + 3 * k + 11 * shift;
            int x = capCX * 1024 + 500, z = capCZ * 1024 + 500;
            if (a.Free)
            { // cells of their own, at the pad height the body picks
                capCX = 12 + 9 * k + 17 * shift; capCZ = 5 + 4 * k + 11 * shift;
                x = capCX * 1024 + 510; z = capCZ * 1024 + 510;
                // A free slot moves to a separate run of cells and takes the pad height the body
                // picks for that cell and its spec's altitude.
                pad = body.PadHeight(capCX, capCZ, x, z, a.Spec.Altitude);
            }
            // Passing a null family lets the body choose the family of a free slot. A fixed slot
            // forces its archetype's family.
            var rec = body.Build(capCX, capCZ, x, z, a.Spec, pad, a.Free ? null : a.Family);
            // Tiles are laid out left to right, then top to bottom, starting 8 pixels in from the
            // canvas edge.
            int cx = 8 + (k % cols) * cellX, cz = 8 + (k / cols) * (rowH + gap);
            canvas.Rect(cx, cz, cx + cellX - 8, cz + rowH, new(0.2f, 0.2f, 0.23f));
            // The tile is drawn 34 pixels below the cell's top, leaving room for the two caption
            // lines.
            var met = DrawTile(canvas, cx, cz + 34, body, rec, model, S, gh, gap);
            if (place != null) DrawPlaceOnTile(canvas, cx, cz + 34, S, place);
            canvas.Text(cx + 4, cz + 4, a.Name, 2, new(0.95f, 0.78f, 0.38f));
            canvas.Text(cx + 4, cz + 20, $"{rec.Family} {rec.Keel} PAD Y {rec.PadY} REACH {met.MaxRho:0} ROCKS {rec.RockCount}", 1, new(0.92f, 0.92f, 0.9f));
            meas.AppendLine($"  {a.Name,-26} {rec.Family,-10} {rec.Keel,-6} area {met.Area / 1000.0,4:0}k (body {met.BodyArea / 1000.0,4:0}k, rocks {(met.Area - met.BodyArea) / 1000.0,3:0}k)  Rmax {met.MaxRho,4:0}  " +
                $"pad: {met.PadSamples} samples, {met.PadOutside} outside the island, {met.PadNotFlat} not flat  thickness {met.MinThick,3}..{met.MaxThick,3}  top {met.MinTop}..{met.MaxTop}  lowest {met.Lowest}  hull R {a.Spec.MaxHull} -> pad R {a.Spec.MaxHull + rec.PadMargin:0}");
        }
        // The output folder is created if it is missing. The measurements go to a .txt file of the
        // same name next to the PNG.
        string path = System.IO.Path.GetFullPath(file);
        string? dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
        PngFile.Write(path, W, H, canvas.Rgb);
        System.IO.File.WriteAllText(System.IO.Path.ChangeExtension(path, ".txt"), meas.ToString());
        System.Console.Write(meas.ToString());
        System.Console.WriteLine($"wrote {path} ({W}x{H}) and its text");
        return 0;
    }

    /// <summary>Stamps a place's layout onto a gallery tile: roads, plots, trees, blocks, walls,
    /// buildings, chests, spawners and resources. A voxel offset w lands at pixel S/2 + w/2.</summary>
    private static void DrawPlaceOnTile(FarlandsCanvas canvas, int tx, int ty, int S, PoiBlueprint place)
    {
        // Two voxels make one pixel, and the centre sits at S/2. For example, with S = 420, w = -7
        // gives Floor(-3.5) = -4, which is pixel 206.
        int Px(float w) => S / 2 + (int)System.MathF.Floor(w / 2);
        foreach (var c in place.Roads) canvas.Rect(tx + Px(c.X), ty + Px(c.Z), tx + Px(c.X) + 1, ty + Px(c.Z) + 1, new(0.7f, 0.62f, 0.45f));
        foreach (var c in place.Plots) canvas.Rect(tx + Px(c.X), ty + Px(c.Z), tx + Px(c.X) + 1, ty + Px(c.Z) + 1, new(0.5f, 0.36f, 0.2f));
        foreach (var c in place.Trees) canvas.Rect(tx + Px(c.X) - 2, ty + Px(c.Z) - 2, tx + Px(c.X) + 2, ty + Px(c.Z) + 2, new(0.1f, 0.35f, 0.12f));
        foreach (var c in place.Blocks) canvas.Rect(tx + Px(c.X), ty + Px(c.Z), tx + Px(c.X) + 1, ty + Px(c.Z) + 1, new(0.55f, 0.55f, 0.58f));
        foreach (var c in place.Walls) canvas.Rect(tx + Px(c.X), ty + Px(c.Z), tx + Px(c.X) + 1, ty + Px(c.Z) + 1, new(0.4f, 0.4f, 0.44f));
        foreach (var b in place.Buildings)
        {
            var def = StructureLibrary.Find(b.Structure);
            if (def == null) continue;
            // Anchor turns the building's point, size and rotation into a corner and a footprint.
            // A structure missing from the library is skipped.
            var (x0, z0, sx, sz) = StructureFeature.Anchor(b.X, b.Z, def.SizeX, def.SizeZ, b.Rotation);
            canvas.Rect(tx + Px(x0), ty + Px(z0), tx + Px(x0 + sx), ty + Px(z0 + sz), new(0.45f, 0.3f, 0.18f));
            canvas.Outline(tx + Px(x0), ty + Px(z0), tx + Px(x0 + sx), ty + Px(z0 + sz), new(0.95f, 0.85f, 0.6f));
        }
        foreach (var ch in place.Chests) canvas.Rect(tx + Px(ch.X) - 1, ty + Px(ch.Z) - 1, tx + Px(ch.X) + 2, ty + Px(ch.Z) + 2, new(0.95f, 0.78f, 0.25f));
        foreach (var sp in place.Spawners) canvas.Rect(tx + Px(sp.X) - 2, ty + Px(sp.Z) - 2, tx + Px(sp.X) + 2, ty + Px(sp.Z) + 2, new(0.85f, 0.23f, 0.2f));
        foreach (var r in place.Resources) canvas.Rect(tx + Px(r.X) - 2, ty + Px(r.Z) - 2, tx + Px(r.X) + 2, ty + Px(r.Z) + 2, new(0.3f, 0.62f, 0.9f));
    }

    private readonly record struct TileMetrics(long Area, long BodyArea, float MaxRho, int PadSamples,
        int PadOutside, int PadNotFlat, int MinThick, int MaxThick, int MinTop, int MaxTop, int Lowest);

    /// <summary>One tile: the island from above with its hull, pad and moat, then two
    /// cross-sections with the debris stones, and the measurements of a 4-voxel sample grid.</summary>
    private static TileMetrics DrawTile(FarlandsCanvas canvas, int tx, int ty, IslandBody body, IslandRecord rec,
        FarlandsHeight model, int S, int SecH, int gap)
    {
        var colour = RowColour(rec.Spec.Style);
        // The debris voxels are computed once and reused for both cross-sections.
        IReadOnlyList<(int, int, int, BlockType)> voxels = new IslandDebrisFeature(rec, FarFault.None).Voxels;
        // Top-down: one pixel per sample two voxels apart, S/2 either side of the centre.
        for (int iz = 0; iz < S; iz++)
        for (int ix = 0; ix < S; ix++)
        {
            // Samples run from -420 to +418 voxels around the centre, two voxels apart.
            int px = (ix - S / 2) * 2, pz = (iz - S / 2) * 2;
            var hit = body.Sample(rec, rec.CentreX + px, rec.CentreZ + pz);
            float rho = System.MathF.Sqrt((float)px * px + (float)pz * pz);
            float hull = IslandBody.HullAt(rec.HullNodes, px, pz);
            float pad = hull + rec.PadMargin;
            var col = Sky;
            if (hit.Solid)
            {
                // The ground is lightened by 0.012 for each voxel above the pad. For example, 10
                // voxels above gives +0.12.
                float tone = (hit.Top - rec.PadY) * 0.012f;
                // Solid ground is darkened when depth falls below 10, where depth is -(clearance +
                // 40). For example, clearance -45 gives depth 5 and a factor of 0.62 + 0.19 =
                // 0.81.
                float depth = -(hit.Clearance + 40);
                col = hit.Rock ? new(0.30f, 0.46f, 0.24f) : colour;
                if (hit.Patch) col = new(0.52f, 0.5f, 0.44f);  // the outwash's exposed grey
                if (!hit.Rock) col += new System.Numerics.Vector3(tone, tone, tone);
                if (!hit.Rock && rho <= pad) col = System.Numerics.Vector3.Lerp(col, new(0.62f, 0.78f, 0.38f), 0.55f);
                if (depth < 10) col *= 0.62f + 0.038f * depth;
            }
            else if (hit.Clearance < 0) col = Moat;
            // The hull and pad rims are drawn only over solid samples. Where both bands match, the
            // hull red wins.
            if (hit.Solid && System.MathF.Abs(rho - hull) < 1.6f) col = HullRed;
            else if (hit.Solid && System.MathF.Abs(rho - pad) < 1.4f) col = PadWhite;
            canvas.Rect(tx + ix, ty + iz, tx + ix + 1, ty + iz + 1, col);
        }
        // The cross-sections through the centre, east-west then north-south: grass on top, nine
        // voxels of soil, the strata below, and the debris stones within 70 voxels of the cut.
        int c = rec.PadY + 24;
        // c = PadY + 24 is the voxel height shown at a section's top pixel row. With two voxels
        // per pixel, a 180-pixel section reaches 360 voxels down from there.
        for (int row = 0; row < 2; row++)
        {
            // Row 0 cuts east-west along z = centre, and row 1 cuts north-south along x = centre.
            // Both share the horizontal scale of the portrait.
            int oy = ty + S + gap + row * (SecH + gap);
            canvas.Rect(tx, oy, tx + S, oy + SecH, Sky);
            for (int ix = 0; ix < S; ix++)
            {
                int px = (ix - S / 2) * 2;
                int x = rec.CentreX + (row == 0 ? px : 0), z = rec.CentreZ + (row == 0 ? 0 : px);
                var hit = body.Sample(rec, x, z);
                if (!hit.Solid) continue;
                float warp = model.StrataWarp(x, z);
                for (int v = hit.Floor; v <= hit.Top; v++)
                {
                    int sy = (c - v) / 2;
                    if (sy < 0 || sy >= SecH) continue;
                    // The Top voxel is grass, voxels Top-8 to Top-1 are soil, and anything lower
                    // takes its band block from the palette.
                    var bc = v == hit.Top ? new System.Numerics.Vector3(0.28f, 0.6f, 0.25f)
                        : v > hit.Top - 9 ? new System.Numerics.Vector3(0.48f, 0.34f, 0.21f)
                        : Blocks.Palette[(int)model.BandBlock(FarlandsHeight.BandOf(v - rec.StrataLift, warp))];
                    canvas.Rect(tx + ix, oy + sy, tx + ix + 1, oy + sy + 1, bc);
                }
            }
            foreach (var (vx, vy, vz, _) in voxels)
            {
                int across = row == 0 ? vx - rec.CentreX : vz - rec.CentreZ;
                // Only debris within 70 voxels of the cut plane shows in a section.
                if (System.Math.Abs(row == 0 ? vz - rec.CentreZ : vx - rec.CentreX) > 70) continue;
                int ix = across / 2 + S / 2, sy = (c - vy) / 2;
                // The bounds leave one pixel spare, so the 2×2 stone stamp stays inside the
                // section.
                if (ix < 0 || ix >= S - 1 || sy < 1 || sy >= SecH - 1) continue;
                canvas.Rect(tx + ix, oy + sy, tx + ix + 2, oy + sy + 2, new(0.45f, 0.42f, 0.4f));
            }
        }
        // These measurements use their own grid and do not depend on the pictures above.
        long area = 0, bodyArea = 0;
        float maxRho = 0f;
        int padN = 0, padOut = 0, padBad = 0, lo = int.MaxValue, hiT = 0, lowest = int.MaxValue, hiTop = 0, pLow = int.MaxValue;
        // The grid runs from -460 to 460 in steps of 4, which is 231 samples per axis. Each sample
        // stands for a 4×4 patch of 16 voxels, hence area += 16.
        for (int z = -460; z <= 460; z += 4)
        for (int x = -460; x <= 460; x += 4)
        {
            var hit = body.Sample(rec, rec.CentreX + x, rec.CentreZ + z);
            float rho = System.MathF.Sqrt((float)x * x + (float)z * z);
            // Pad samples are those inside hull plus margin. A pad sample counts as outside when
            // it is not solid or is rock, and as not flat when its top differs from PadY.
            if (rho <= IslandBody.HullAt(rec.HullNodes, x, z) + rec.PadMargin)
            {
                padN++;
                if (!hit.Solid || hit.Rock) padOut++;
                else if (hit.Top != rec.PadY) padBad++;
            }
            if (!hit.Solid) continue;
            area += 16;
            if (!hit.Rock) bodyArea += 16;
            if (rho > maxRho) maxRho = rho;
            // Thickness is Top - Floor. MinTop and MaxTop and the lowest Floor are taken over
            // solid samples only.
            lo = System.Math.Min(lo, hit.Top - hit.Floor);
            hiT = System.Math.Max(hiT, hit.Top - hit.Floor);
            pLow = System.Math.Min(pLow, hit.Top); hiTop = System.Math.Max(hiTop, hit.Top);
            lowest = System.Math.Min(lowest, hit.Floor);
        }
        return new TileMetrics(area, bodyArea, maxRho, padN, padOut, padBad, lo, hiT, pLow, hiTop, lowest);
    }

    /// FNV-1a over the islands the book decides on every third cell from -40 to 40 on both axes.
    /// It takes their cells, centres, families, keels, pads, rock counts, extents and hull
    /// signatures, plus forty scattered reads around each: the seed's islands in one number.
    public static ulong Hash(FarlandsField field)
    {
        static ulong Isl(ulong h, ulong v) { for (int k = 0; k < 64; k += 8) { h ^= (byte)(v >> k); h *= 1099511628211ul; } return h; }
        var model = new FarlandsHeight(field);
        // The book is built here from the field alone, with an empty list as its third argument.
        var book = new FarIslandBook(field, model, System.Array.Empty<(int, int)>());
        ulong h = 14695981039346656037ul;
        // The cell values run -40, -37, ... 38, which is 27 per axis, so 729 cells are visited in
        // a fixed order.
        for (int cz = -40; cz < 40; cz += 3)
        for (int cx = -40; cx < 40; cx += 3)
        {
            var r = book.In(cx, cz);
            if (r is null) continue;
            // Signed values are cast to uint, so negative coordinates hash as their 32-bit
            // two's-complement pattern with four zero high bytes.
            h = Isl(h, (uint)cx); h = Isl(h, (uint)cz);
            h = Isl(h, (uint)r.CentreX); h = Isl(h, (uint)r.CentreZ);
            h = Isl(h, (byte)r.Family); h = Isl(h, (byte)r.Keel);
            h = Isl(h, (uint)r.PadY); h = Isl(h, (uint)r.RockCount);
            // Floats are hashed by their bit pattern, so any change in the exact value changes the
            // hash.
            h = Isl(h, (ulong)System.BitConverter.SingleToInt32Bits(r.Extent));
            h = Isl(h, r.Spec.Signature);
            // A fan of samples in the hull's own vocabulary, solid or not.
            for (int q = 0; q < 40; q++)
            {
                // Each q changes the Hash2 input, and the salts 77 and 78 keep x and z apart. The
                // 660 scale and the -330 shift place the forty reads around the centre.
                int x = r.CentreX - 330 + (int)(Noise.Hash2(cx, cz * 64 + q, 77) * 660f);
                int z = r.CentreZ - 330 + (int)(Noise.Hash2(cx * 64 + q, cz, 78) * 660f);
                var hit = book.Near(x, z);
                // Every read is hashed whether solid or not, including clearance, top and floor,
                // so moat and open-air results count too.
                h = Isl(h, hit.Solid ? 1u : 0u);
                h = Isl(h, (ulong)System.BitConverter.SingleToInt32Bits(hit.Clearance));
                h = Isl(h, (uint)hit.Top);
                h = Isl(h, (uint)hit.Floor);
            }
        }
        return h;
    }
}
