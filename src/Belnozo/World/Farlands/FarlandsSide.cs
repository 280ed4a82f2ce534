/*
 * DRAWS A SIDE VIEW OF THE GROUND ALONG A STRAIGHT LINE BETWEEN TWO X,Z POINTS, AND WRITES IT AS A
 * PNG WITH A TEXT TABLE. RUN CHECKS THE KEYS AND SAMPLES ONE WORLD COLUMN PER PIXEL IN PARALLEL.
 * EACH SAMPLE COMES THROUGH THE NATURE CALLBACK, THE HEIGHT LAYER AND THE BORDER. IT THEN PAINTS A
 * PLOT BUFFER OF SKY, GHOST SEA, GROUND, PLATE BLOCKS, RULES AND CROSSING LINES, AND COPIES IT
 * INTO A LARGER CANVAS WITH SCALES AND A KIND STRIP. BAND STATISTICS AND FIRST-COLUMN FACTS FEED
 * BOTH THE CONSOLE REPORT AND DRAWLEGEND, SO THE REPORT IS BUILT BEFORE THE LEGEND IS DRAWN. THE
 * PNG AND ITS .TXT ARE WRITTEN LAST.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text;
using Belnozo.Core;

namespace Belnozo.World.Farlands;

/// <summary>
/// `--farlandsmap seed mode=side`: A STRAIGHT CUT THROUGH RING 5 FROM ONE POINT TO ANOTHER, WITH HEIGHT ON THE Y AXIS - WHAT THE LAYER SAYS, DRAWN ON THE GROUND THE GENERATOR PUTS THERE.
/// </summary>
internal static class FarlandsSide
{
    /// <summary>
    /// THE COLOURS OF THE CUT.
    /// </summary>
    private static readonly Vector3 SkyPlain = FarlandsReport.SkyColour;
    private static readonly Vector3 GrassTop = new(0.36f, 0.62f, 0.26f);
    private static readonly Vector3 SoilBrown = new(0.47f, 0.31f, 0.18f);
    private static readonly Vector3 StoneGrey = new(0.62f, 0.62f, 0.64f);
    private static readonly Vector3 GraniteGrey = new(0.38f, 0.38f, 0.43f);
    private static readonly Vector3 GravelTan = new(0.70f, 0.63f, 0.48f);
    private static readonly Vector3 BasaltBlack = new(0.13f, 0.13f, 0.16f);
    private static readonly Vector3 WaterBlue = new(0.14f, 0.36f, 0.78f);
    /// <summary>
    /// GHOSTLINE MARKS THE NATURAL GROUND HEIGHT UNDER COLUMNS THE LAYER CHANGED.
    /// </summary>
    private static readonly Vector3 GhostLine = new(0.85f, 0.22f, 0.18f);
    /// <summary>
    /// THE NAT COLOURS DRAW UNTOUCHED COLUMNS IN MUTED TONES, SO THEY READ APART FROM PLATE BLOCKS.
    /// </summary>
    private static readonly Vector3 NatGrass = new(0.44f, 0.55f, 0.38f);
    private static readonly Vector3 NatSoil = new(0.44f, 0.37f, 0.30f);
    private static readonly Vector3 NatStone = new(0.50f, 0.52f, 0.52f);

    /// <summary>
    /// THE COLOUR A BLOCK IS DRAWN IN.
    /// </summary>
    private static Vector3 BlockColour(BlockType b) => b switch
    {
        BlockType.GrassPlains => GrassTop,
        BlockType.Dirt        => SoilBrown,
        BlockType.Stone       => StoneGrey,
        BlockType.Granite     => GraniteGrey,
        BlockType.Gravel      => GravelTan,
        BlockType.Basalt      => BasaltBlack,
        BlockType.Water       => WaterBlue,
        _                     => SkyPlain,
    };

    /// <summary>
    /// COLOUR FOR THE KIND STRIP UNDER THE PLOT. A PLATE WITH A FLOOR ABOVE 0 GETS THE "SKY
    /// BENEATH" TEAL, AND A FLOOR OF 0 GETS THE BEDROCK GREEN. ANY KIND NOT LISTED FALLS TO THE
    /// PURPLE THE LEGEND CALLS TOO THIN. THE LEGEND REPEATS THESE SAME LITERALS, SO A CHANGE HERE
    /// MUST BE MADE THERE TOO.
    /// </summary>
    private static Vector3 KindColour(in FarColumn c) => c.Kind switch
    {
        FarKind.Natural => new Vector3(0.42f, 0.52f, 0.42f),
        FarKind.Plate   => c.Floor > 0 ? new Vector3(0.20f, 0.52f, 0.62f) : new Vector3(0.36f, 0.62f, 0.26f),
        FarKind.Seam    => FarlandsReport.SeamColour,
        FarKind.Sky     => new Vector3(0.96f, 0.98f, 1f),
        FarKind.Cut     => new Vector3(0.88f, 0.55f, 0.14f),
        _               => new Vector3(0.72f, 0.32f, 0.78f),
    };

    /// <summary>
    /// DRAWS THE PANEL TOP DOWN FROM X, Y. THE LOCAL HELPERS ALL SHARE AND ADVANCE Y, SO EACH ROW
    /// LANDS UNDER THE ONE BEFORE IT.
    /// </summary>
    private static void DrawLegend(FarlandsCanvas c, int x, int y, List<string> brief, string[] facts, int vpp, int ys)
    {
        void Heading(string text)
        {
            c.Text(x, y, text, 2, FarlandsReport.Gold);
            y += 22;
        }

        void Line(string text)
        {
            c.Text(x, y, text, 2, FarlandsReport.Ink);
            y += 18;
        }

        // A 34-PIXEL SAMPLE BOX WITH ITS TEXT 44 PIXELS TO THE RIGHT. IT STEPS Y BY 22 RATHER THAN
        // 18 TO LEAVE ROOM FOR THE BOX.
        void Swatch(Vector3 colour, string text)
        {
            c.Rect(x, y - 1, x + 34, y + 15, colour);
            c.Outline(x, y - 1, x + 34, y + 15, new(0.6f, 0.6f, 0.62f));
            c.Text(x + 44, y, text, 2, FarlandsReport.Ink);
            y += 22;
        }

        Heading("HOW TO READ THIS CUT");
        Line("A SLICE STRAIGHT DOWN THROUGH RING 5:");
        Line("GROUND DRAWN FROM THE LAYER'S NUMBERS");
        Line("AND THE GENERATOR'S OWN GROUND.");
        Line("NOTHING IN THE GAME CHANGES YET.");
        y += 8;

        Swatch(GrassTop, "GRASS: THE TOP VOXEL");
        Swatch(SoilBrown, "SOIL: DIRT, 8 VOXELS DEEP");
        Swatch(StoneGrey, "STONE BAND");
        Swatch(GraniteGrey, "GRANITE BAND");
        Swatch(GravelTan, "GRAVEL BAND");
        Swatch(BasaltBlack, "BEDROCK (A PLATE ATTACHED)");
        Swatch(WaterBlue, "WATER, WHAT THE DRAIN LEFT");
        // PRE-BLENDS SKY AND WATER AT 0.3, THE SAME ALPHA THE PLOT USES FOR THE DRAINED SEA, SO
        // THE SWATCH MATCHES WHAT IS DRAWN.
        Swatch(Vector3.Lerp(SkyPlain, WaterBlue, 0.3f), "THE SEA THE DRAIN TOOK (GHOST)");
        Swatch(SkyPlain, "SKY: NOTHING IS THERE");
        Swatch(NatGrass, "COUNTRY THE LAYER NEVER REACHES");
        // A 2-PIXEL BAR STANDS FOR THE ONE-ROW GHOST LINE IN THE PLOT.
        c.Rect(x, y + 6, x + 34, y + 8, GhostLine);
        c.Text(x + 44, y, "THE NATURAL GROUND, WHERE MOVED", 2, FarlandsReport.Ink);
        y += 26;

        Heading("THE STRIP UNDER THE CUT");
        Swatch(new(0.42f, 0.52f, 0.42f), "COUNTRY, UNTOUCHED");
        Swatch(new(0.36f, 0.62f, 0.26f), "PLATE ON BEDROCK");
        Swatch(new(0.20f, 0.52f, 0.62f), "PLATE WITH SKY BENEATH");
        Swatch(FarlandsReport.SeamColour, "SEAM: A CRACK");
        Swatch(new(0.96f, 0.98f, 1f), "MISSING PLATE");
        Swatch(new(0.88f, 0.55f, 0.14f), "LOW CUT: THE DRY SEA FLOOR");
        Swatch(new(0.72f, 0.32f, 0.78f), "TOO THIN TO BE A PLATE");
        y += 8;

        Heading("THE NUMBERS FOR THIS CUT");
        foreach (string raw in facts)
        {
            string text = raw;
            // WRAPS EACH FACT AT 38 CHARACTERS, BREAKING AT THE LAST SPACE AT OR BEFORE INDEX 38.
            // WHEN NO SPACE IS FOUND IT CUTS HARD AT 38. CONTINUATIONS GET A TWO-SPACE INDENT THAT
            // COUNTS TOWARD THE NEXT 38. E.G. 50 CHARACTERS WITH A SPACE AT 35 GIVE A 35-CHARACTER
            // LINE, THEN "  " PLUS THE REMAINING 14.
            while (text.Length > 38)
            {
                int cut = text.LastIndexOf(' ', 38);
                if (cut <= 0) cut = 38;
                Line(text[..cut]);
                text = "  " + text[cut..].TrimStart();
            }

            Line(text);
        }

        y += 8;

        Heading("BY DISTANCE (T = PAST THE BORDER)");
        // THESE COLUMN HEADINGS LINE UP WITH THE FIXED WIDTHS OF THE BRIEF ROWS BUILT IN RUN.
        Line("    T  VOID  SKY LIFT THICK");
        foreach (string row in brief) Line(row);
        y += 8;

        Line("LIFT = A PLATE'S TOP AGAINST ITS");
        Line("NATURAL GROUND. THICK = FLOOR TO TOP");
        Line("OF THE PLATES THAT HANG.");
        Line($"SEED, VERSION {1}. {vpp} VOXELS A PIXEL.");
    }

    /// <summary>
    /// BLEND ONE 0-1 VALUE OVER A BYTE CHANNEL.
    /// </summary>
    private static byte Mix(byte under, float value, float alpha)
        => (byte)Math.Clamp((int)MathF.Round((under / 255f * (1 - alpha) + value * alpha) * 255f), 0, 255);

    /// <summary>
    /// GIVES THE FALLBACK BOTH WHEN THE KEY IS ABSENT AND WHEN ITS VALUE IS NOT AN INTEGER.
    /// </summary>
    private static int Key(Dictionary<string, string> keys, string key, int fallback)
        => keys.TryGetValue(key, out string? raw) && int.TryParse(raw, out int v) ? v : fallback;

    /// <summary>
    /// ONLY EXACTLY TWO INTEGER PARTS PASS. "1,2,3" OR "1 2" FAIL.
    /// </summary>
    private static bool Point(string text, out int x, out int z)
    {
        string[] parts = text.Split(',');
        x = z = 0;
        return parts.Length == 2 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out z);
    }

    /// <summary>
    /// RETURNS 0 WHEN BOTH FILES ARE WRITTEN AND 1 WHEN THE KEYS ARE BAD, AFTER PRINTING THE USAGE.
    /// </summary>
    public static int Run(int seed, Dictionary<string, string> keys, FarlandsField field, FarlandsHeight height, Func<int, int, FarNature> nature, string file)
    {
        // WITHOUT KEYS, THE CUT RUNS ALONG THE X AXIS FROM 31000 TO 36500.
        if (!Point(keys.GetValueOrDefault("from", "31000,0"), out int fx, out int fz) || !Point(keys.GetValueOrDefault("to", "36500,0"), out int tx, out int tz))
        {
            Console.WriteLine("from= and to= are x,z points\nusage: Belnozo --farlandsmap seed mode=side from=x,z to=x,z [bottom=0] [top=511] [vpp=2] [ys=1] [file=out.png]");
            return 1;
        }

        int bottom = Key(keys, "bottom", 0);
        int top = Key(keys, "top", 511);
        int vpp = Key(keys, "vpp", 2);
        int ys = Key(keys, "ys", 1);
        // LENGTH IS THE EUCLIDEAN DISTANCE IN VOXELS, AND W IS THE PIXEL COUNT, TRUNCATED. WITH
        // THE DEFAULTS, 5500 / 2 GIVES 2750 COLUMNS. MAX(1, VPP) ONLY GUARDS THE DIVISION UNTIL
        // THE CHECK BELOW REJECTS VPP < 1.
        double length = Math.Sqrt((double)(tx - fx) * (tx - fx) + (double)(tz - fz) * (tz - fz));
        int w = (int)(length / Math.Max(1, vpp));
        // AN INCLUSIVE RANGE: 0 TO 511 GIVES 512 ROWS.
        int band = Math.Max(0, top - bottom + 1);
        // TOP <= BOTTOM + 8 ENFORCES AT LEAST 9 VOXELS, AND BAND * YS CAPS THE PLOT AT 4096 ROWS.
        // A ZERO-LENGTH CUT GIVES W = 0 AND STOPS HERE, SO THE DIVISION BY LENGTH IN THE SAMPLING
        // NEVER SEES ZERO.
        if (vpp < 1 || ys < 1 || ys > 8 || bottom < 0 || top > 511 || top <= bottom + 8 || w < 64 || w > 8192 || band * ys > 4096)
        {
            Console.WriteLine($"the cut must be 64 to 8192 pixels long (length {length:0} / vpp {vpp} = {w}), 9 to 512 voxels tall, bottom >= 0, top <= 511, ys 1 to 8\nusage: Belnozo --farlandsmap seed mode=side from=x,z to=x,z [bottom=0] [top=511] [vpp=2] [ys=1] [file=out.png]");
            return 1;
        }

        int h = band * ys;
        FarlandsView view = field.View;
        Stopwatch clock = Stopwatch.StartNew();

        // THE SAMPLES: FOR EACH PIXEL COLUMN ALONG THE CUT, ITS POSITION, NATURAL GROUND, COLUMN, DISTANCE FROM THE CENTRE AND DISTANCE PAST THE BORDER.
        FarColumn[] cols = new FarColumn[w];
        FarNature[] nats = new FarNature[w];
        int[] xs = new int[w], zs = new int[w];
        float[] tOf = new float[w], rOf = new float[w];
        // EACH ITERATION WRITES ONLY SLOT I OF THE ARRAYS. NATURE, HEIGHT.AT AND BORDER.TAT ARE
        // CALLED FROM SEVERAL THREADS AT ONCE.
        Parallel.For(0, w, i =>
        {
            // U IS THE PIXEL CENTRE AS A FRACTION OF THE CUT, AND PIXEL I COVERS VOXELS I*VPP TO
            // (I+1)*VPP. E.G. VPP 2, LENGTH 5500, I 0 GIVES U = 1/5500, ONE VOXEL IN. BECAUSE W IS
            // TRUNCATED, U STAYS BELOW 1. FLOOR ROUNDS NEGATIVE POSITIONS DOWN, NOT TOWARD ZERO.
            double u = (i + 0.5) * vpp / length;
            int px = (int)Math.Floor(fx + (tx - fx) * u);
            int pz = (int)Math.Floor(fz + (tz - fz) * u);
            xs[i] = px;
            zs[i] = pz;
            FarNature n = nature(px, pz);
            nats[i] = n;
            cols[i] = height.At(px, pz, in n);
            double r = Math.Sqrt((double)px * px + (double)pz * pz);
            rOf[i] = (float)r;
            // INSIDE VIEW.LO THE BORDER IS NOT ASKED. T BECOMES -1E9, WHICH IS BELOW EVERY
            // THRESHOLD TESTED IN CROSS.
            tOf[i] = r <= view.Lo ? -1e9f : field.Border.TAt(px, pz, (float)r);
        });
        Console.WriteLine($"Farlands side cut, seed {seed}: ({fx},{fz}) to ({tx},{tz}), {length:0} voxels, {w} columns at {vpp} voxels a pixel, heights {bottom} to {top}, {clock.Elapsed.TotalSeconds:F1} s");

        // THE PICTURE: SKY FIRST, THEN THE SEA THE DRAIN TOOK AS A GHOST, THE NATURAL GROUND WHERE THE LAYER DOES NOT REACH, THE BLOCKS OF THE PLATES, AND THE NATURAL GROUND LINE WHERE THE LAYER MOVED IT.
        byte[] plot = new byte[w * h * 3];
        // ALPHA-BLENDS ONE PLOT PIXEL AND DROPS ANYTHING OFF THE PLOT. THE UINT CASTS CATCH
        // NEGATIVE COORDINATES IN THE SAME TEST.
        void P(int x, int y, Vector3 c, float alpha = 1f)
        {
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
            int o = (y * w + x) * 3;
            plot[o] = Mix(plot[o], c.X, alpha);
            plot[o + 1] = Mix(plot[o + 1], c.Y, alpha);
            plot[o + 2] = Mix(plot[o + 2], c.Z, alpha);
        }

        // MAPS A WORLD HEIGHT TO THE FIRST PLOT ROW OF THAT VOXEL. TOP IS ROW 0, AND EACH VOXEL
        // SPANS YS ROWS DOWNWARD.
        int Y(int wy) => (top - wy) * ys;

        void Rule(int wy, Vector3 colour, float alpha)
        {
            if (wy < bottom || wy > top) return;
            // A DASHED RULE THROUGH THE VOXEL'S MIDDLE ROW, 6 PIXELS ON AND 6 OFF.
            int y0 = Y(wy) + ys / 2;
            for (int x = 0; x < w; x++) if (x / 6 % 2 == 0) P(x, y0, colour, alpha);
        }

        // WHERE A THRESHOLD IS FIRST CROSSED ALONG THE CUT.
        List<(string, Vector3, int)> lines = null!;
        // RECORDS ONLY THE FIRST X WHERE THE TEST CHANGES, IN EITHER DIRECTION. A TEST THAT NEVER
        // CHANGES ALONG THE CUT ADDS NO LINE.
        void Cross(string label, Vector3 colour, Func<int, bool> past)
        {
            for (int x = 1; x < w; x++)
                if (past(x) != past(x - 1))
                {
                    lines.Add((label, colour, x));
                    break;
                }
        }

        // THE SKY IS PAINTED OPAQUE FIRST, SO EVERY LATER BLEND HAS A KNOWN COLOUR UNDER IT.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) P(x, y, SkyPlain);

        for (int x = 0; x < w; x++)
        {
            FarColumn c = cols[x];
            FarNature n = nats[x];
            // WATER THE NATURAL GROUND HOLDS BUT THE CHANGED COLUMN DOES NOT IS DRAWN AT 0.3
            // ALPHA. PLATE BLOCKS PAINTED AFTER IT COVER IT WHERE THEY OVERLAP.
            if (c.Kind != FarKind.Natural && n.Wet && !c.Wet)
                for (int wy = Math.Max(bottom, n.Height + 1); wy <= Math.Min(top, n.WaterLevel); wy++)
                    for (int k = 0; k < ys; k++) P(x, Y(wy) + k, WaterBlue, 0.3f);

            if (c.Kind == FarKind.Natural)
            {
                // FILLS FROM 0 UP TO THE GROUND, OR UP TO THE WATER LEVEL WHEN WET AND HIGHER.
                // ROWS ABOVE THE GROUND ARE WATER.
                for (int wy = Math.Max(bottom, 0); wy <= Math.Min(top, Math.Max(n.Height, n.Wet ? n.WaterLevel : 0)); wy++)
                {
                    Vector3 colour = wy > n.Height ? WaterBlue
                        : wy == n.Height ? NatGrass
                        : wy > n.Height - 1 - 8 ? NatSoil
                        : NatStone;
                    for (int k = 0; k < ys; k++) P(x, Y(wy) + k, colour);
                }
            }
            else if (c.Kind == FarKind.Plate)
            {
                // A PLATE IS DRAWN FROM ITS FLOOR TO ITS TOP OR ITS WATER, WHICHEVER IS HIGHER.
                // THE HEIGHT LAYER IS ASKED FOR EACH BLOCK, AND A BLOCK OUTSIDE THE PALETTE SHOWS
                // AS SKY. SEAM, SKY, CUT AND OTHER KINDS GET NO BLOCKS.
                int topMost = Math.Min(top, Math.Max(c.Top, c.Wet ? c.Water : 0));
                for (int wy = Math.Max(bottom, c.Floor); wy <= topMost; wy++)
                {
                    Vector3 colour = BlockColour(height.BlockAt(xs[x], zs[x], wy, in c));
                    for (int k = 0; k < ys; k++) P(x, Y(wy) + k, colour);
                }
            }

            // A SINGLE ROW AT THE NATURAL HEIGHT SHOWS WHERE THE GROUND WOULD HAVE BEEN UNDER A
            // CHANGED COLUMN.
            if (c.Kind != FarKind.Natural && n.Height >= bottom && n.Height <= top) P(x, Y(n.Height), GhostLine, 0.9f);
        }

        // SEA PLANE 92, FLOOR MINIMUM 36, TOP CAP 360, THEN THE LINES WHERE THE RING, THE STAGES AND THE WORLD EDGE ARE CROSSED.
        Rule(92, new(0.10f, 0.30f, 0.85f), 0.85f);
        Rule(36, new(0.35f, 0.35f, 0.4f), 0.7f);
        Rule(360, new(0.35f, 0.35f, 0.4f), 0.7f);
        // LINES IS CREATED HERE, SO CROSS CANNOT BE CALLED ANY EARLIER. THE ORDER OF THE CALLS
        // BELOW SETS THE ORDER IN WHICH THEIR LABELS STACK DOWN THE PLOT.
        lines = [];
        Cross($"RING 4/5 LINE R {view.R3}", FarlandsReport.RingLine, i => rOf[i] > view.R3);
        Cross("FIRST EFFECT: THE BORDER", FarlandsReport.Levels[0].Colour, i => tOf[i] >= 0f);
        Cross($"WATER GONE T {FarlandsStages.WaterGoneAt()}", new(0.45f, 0.75f, 1f), i => tOf[i] >= FarlandsStages.WaterGoneAt());
        Cross("FIRST VISIBLE CRACK", FarlandsReport.Levels[1].Colour, i => tOf[i] >= FarlandsStages.FirstVisibleCrackAt());
        Cross("PLATES START TO DIE", FarlandsReport.Levels[2].Colour, i => tOf[i] >= 1440);
        Cross("SCATTER IS DONE", FarlandsReport.Levels[3].Colour, i => tOf[i] >= 2520);
        // THE WORLD EDGE IS LOOKED FOR ONLY WHEN SOME SAMPLE LIES PAST VIEW.OUTER.
        if (rOf.Any(r => r > view.Outer)) Cross($"WORLD EDGE R {view.Outer}", FarlandsReport.WorldLine, i => rOf[i] > view.Outer);
        // THE FULL-HEIGHT CROSSING LINES GO ON LAST, OVER THE GROUND AND RULES.
        foreach ((string _, Vector3 line, int lx) in lines)
            for (int wy = 0; wy < h; wy++) P(lx, wy, line, 0.85f);

        // THE CANVAS: THE PLOT WITH THE LEGEND PANEL TO ITS RIGHT, A HEIGHT SCALE, AND A KIND STRIP AND A DISTANCE SCALE UNDER IT.
        const int left = 84, panel = 470, top0 = 120, right = 18, kindStrip = 14, distStrip = 96, gap = 14;
        // THE LEFT MARGIN HOLDS THE HEIGHT SCALE, AND THE PANEL SITS RIGHT OF THE PLOT.
        int width = left + w + right + panel;
        const int panelMin = 1220;
        int height2 = top0 + h + gap + distStrip;
        // THE HEIGHT IS AT LEAST 1220, SO THE LEGEND FITS EVEN BESIDE A SHORT PLOT.
        int canvasHeight = Math.Max(height2, panelMin);
        var canvas = new FarlandsCanvas(width, canvasHeight);
        canvas.Fill(FarlandsReport.Panel);
        // COPIES ROW BY ROW, BECAUSE A CANVAS ROW IS WIDER THAN A PLOT ROW.
        for (int y = 0; y < h; y++)
            Array.Copy(plot, y * w * 3, canvas.Rgb, (((top0 + y) * width) + left) * 3, w * 3);

        // THE KIND STRIP: WHAT EACH COLUMN IS.
        for (int x = 0; x < w; x++)
            canvas.Rect(left + x, top0 + h + 2, left + x + 1, top0 + h + 2 + kindStrip - 2, KindColour(in cols[x]));
        canvas.Outline(left - 1, top0 - 1, left + w + 1, top0 + h + 1, new(0.45f, 0.45f, 0.5f));

        // TICKS EVERY 50 VOXELS, STARTING AT THE FIRST MULTIPLE OF 50 AT OR ABOVE BOTTOM (BOTTOM
        // 30 GIVES 50). ONLY MULTIPLES OF 100 GET NUMBERS.
        for (int wy = (bottom + 49) / 50 * 50; wy <= top; wy += 50)
        {
            int y = top0 + Y(wy) + ys / 2;
            canvas.Rect(left - 6, y, left, y + 1, FarlandsReport.Ink);
            if (wy % 100 == 0) canvas.Text(left - 10 - FarlandsCanvas.TextWidth(wy.ToString(), 2), y - 7, wy.ToString(), 2, FarlandsReport.Ink);
        }

        canvas.Text(8, top0 - 22, "HEIGHT", 2, FarlandsReport.Gold);
        int[] steps = [100, 200, 250, 500, 1000, 2000];
        // THE SMALLEST STEP THAT GIVES AT MOST 12 TICKS. 5500 VOXELS GIVE 500, AND CUTS OVER 24000
        // FALL BACK TO 2000.
        int step = steps.FirstOrDefault(s => length / s <= 12, steps[^1]);
        for (double d = 0; d <= length; d += step)
        {
            int i = Math.Min(w - 1, (int)(d / vpp));
            int x = left + i;
            canvas.Rect(x, top0 + h + kindStrip + 2, x + 1, top0 + h + kindStrip + 10, FarlandsReport.Ink);
            // THE LABEL IS R, THE DISTANCE FROM THE CENTRE, ROUNDED TO 10. IT IS NOT THE DISTANCE
            // ALONG THE CUT.
            string label = ((int)Math.Round(rOf[i] / 10d) * 10).ToString();
            canvas.Text(Math.Clamp(x - FarlandsCanvas.TextWidth(label, 2) / 2, 0, width - 60), top0 + h + kindStrip + 14, label, 2, FarlandsReport.Ink);
        }

        canvas.Text(left, top0 + h + kindStrip + 40, $"R = DISTANCE FROM THE WORLD'S CENTRE, VOXELS ({vpp} VOXELS A PIXEL ACROSS, {(ys == 1 ? "1" : ys.ToString())} PIXEL{(ys == 1 ? "" : "S")} A VOXEL UP)", 2, FarlandsReport.Gold);
        canvas.Text(left, top0 + h + kindStrip + 62, "STRIP: WHAT EACH COLUMN IS - SEE THE LEGEND", 2, FarlandsReport.Ink);

        for (int i = 0; i < lines.Count; i++)
        {
            (string label, Vector3 colour, int x) = lines[i];
            int tw = FarlandsCanvas.TextWidth(label, 2);
            int lx = left + x + 6;
            int ly = top0 + 6 + i * 24;
            // LABELS STACK 24 PIXELS APART. ONE THAT WOULD RUN PAST THE PLOT'S RIGHT EDGE MOVES TO
            // THE LEFT OF ITS LINE.
            if (lx + tw > left + w - 8) lx = left + x - tw - 8;
            canvas.Label(lx, ly, label, 2, colour, FarlandsReport.Shade);
        }

        void Note(int wy, string label, Vector3 colour)
        {
            if (wy < bottom || wy > top) return;
            // THE NOTE SITS 22 PIXELS ABOVE ITS RULE AND IS SKIPPED WHEN THE HEIGHT IS OUTSIDE THE
            // DRAWN RANGE.
            canvas.Label(left + 6, top0 + Y(wy) - 22, label, 2, colour, FarlandsReport.Shade);
        }

        Note(92, "THE SEA PLANE: 92", new(0.45f, 0.65f, 1f));
        Note(36, "FLOOR MINIMUM: 36", new(0.80f, 0.80f, 0.84f));
        Note(360, "TOP CAP: 360", new(0.80f, 0.80f, 0.84f));

        canvas.Text(left, 10, "THE FARLANDS (RING 5) - A SIDE CUT", 3, FarlandsReport.Gold);
        canvas.Text(left, 44, $"SEED {seed}   FROM {fx},{fz} TO {tx},{tz}   R {rOf[0]:0} TO {rOf[w - 1]:0}   THE LAYER'S REAL ANSWER ON THE GENERATOR'S REAL GROUND", 2, FarlandsReport.Ink);
        canvas.Text(left, 68, "LEFT IS TOWARD THE WORLD'S CENTRE. EACH PIXEL COLUMN IS ONE COLUMN OF THE WORLD. NOTHING IS DRAWN UNDER A PLATE.", 2, FarlandsReport.Ink);

        // ONE STATS BUCKET PER T BAND, FED ONLY BY CHANGED COLUMNS, SO THE PERCENTAGES EXCLUDE
        // UNTOUCHED COUNTRY.
        var bands = new BandStats[FarBands.Count];
        for (int i = 0; i < bands.Length; i++) bands[i] = new();
        for (int x = 0; x < w; x++)
            if (cols[x].Kind != FarKind.Natural) bands[FarBands.Of(cols[x].T)].Add(in cols[x], in nats[x]);
        var report = new StringBuilder();
        report.AppendLine($"THE SIDE CUT BY DISTANCE (t = voxels past the ragged border), seed {seed}, from {fx},{fz} to {tx},{tz}, {vpp} voxels a column");
        report.AppendLine("  t band        columns  void%  sky% seam%  cut%  lift mean/max  thick");
        var brief = new List<string>();
        for (int i = 0; i < bands.Length; i++)
        {
            BandStats b = bands[i];
            // BANDS WITH UNDER 8 COLUMNS ARE LEFT OUT OF BOTH THE REPORT AND THE BRIEF.
            if (b.Cols < 8) continue;
            string lift = b.Plate > 0 ? $"{b.MeanLift,5:0.0}/{b.LiftMax,4}" : "      -     ";
            string thick = b.Hanging > 0 ? $"{b.MeanThickness,5:0}" : "    -";
            report.AppendLine($"  {FarBands.Label(i)} {b.Cols,8} {100.0 * b.Share(b.Void),6:0} {100.0 * b.Share(b.Sky),5:0} {100.0 * b.Share(b.Seam),5:0} {100.0 * b.Share(b.Cut + b.Thin),5:0}  {lift}  {thick}");
            // THE BRIEF ROW HOLDS THE BAND START, WITH "+" ON THE LAST BAND, THEN VOID%, SKY%,
            // MEAN LIFT AND MEAN THICKNESS. THE LAST TWO SHOW 0 WHEN THE BAND HAS NO PLATE OR NO
            // HANGING COLUMN.
            brief.Add($"{FarBands.Lo(i),5}{(i + 1 == bands.Length ? "+" : " ")} {100.0 * b.Share(b.Void),3:0}% {100.0 * b.Share(b.Sky),3:0}% {(b.Plate > 0 ? b.MeanLift : 0.0),4:0} {(b.Hanging > 0 ? b.MeanThickness : 0.0),4:0}");
        }

        int firstWater = -1, firstSeam = -1, firstHangs = -1, firstSky = -1;
        for (int x = 0; x < w; x++)
        {
            FarColumn c = cols[x];
            if (c.Kind == FarKind.Natural) continue;
            // FIRSTWATER IS OVERWRITTEN ON EVERY WET COLUMN, SO IT ENDS AS THE LAST ONE, AS ITS
            // FACT SAYS. THE OTHER THREE KEEP THEIR FIRST HIT.
            if (c.Wet) firstWater = x;
            if (firstSeam < 0 && c.Kind == FarKind.Seam) firstSeam = x;
            if (firstHangs < 0 && c.Hangs) firstHangs = x;
            if (firstSky < 0 && c.Kind is FarKind.Sky or FarKind.Cut) firstSky = x;
        }

        // -1 MEANS NO COLUMN MATCHED.
        string At(int i) => i < 0 ? "none" : $"t {tOf[i]:0} (r {rOf[i]:0})";
        string[] facts = [$"last column with water standing: {At(firstWater)}", $"first seam: {At(firstSeam)}", $"first plate with sky under it: {At(firstHangs)}", $"first sky (a missing plate or a low cut): {At(firstSky)}"];
        foreach (string f in facts) report.AppendLine("  " + f);
        Console.Write(report);

        // THE LEGEND NEEDS BRIEF AND FACTS, SO IT IS DRAWN ONLY ONCE THE REPORT IS BUILT.
        DrawLegend(canvas, left + w + right, top0, brief, facts, vpp, ys);

        string path = Path.GetFullPath(file);
        string? dir = Path.GetDirectoryName(path);
        // MAKES THE OUTPUT FOLDER WHEN THE PATH HAS ONE.
        if (dir is { Length: > 0 }) Directory.CreateDirectory(dir);
        PngFile.Write(path, width, canvasHeight, canvas.Rgb);
        // THE TABLE GOES BESIDE THE PICTURE: OUT.PNG GIVES OUT.TXT.
        File.WriteAllText(Path.ChangeExtension(path, ".txt"), report.ToString());
        Console.WriteLine($"wrote {path} ({width}x{canvasHeight}) and its table, {clock.Elapsed.TotalSeconds:F1} s in all");
        return 0;
    }
}
