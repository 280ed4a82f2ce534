using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The title's village shot: a village with two mountains standing over it and a gap between
/// them, seen from the far side so both peaks rise behind its roofs. The candidates are the
/// villages round the world's middle, nearest first, each judged on the peaks round it; a
/// candidate is staged when a camera can stand where both peaks land in the frame, clear of the
/// menu and the figure, with the ground and no crown across the lines to them.
/// </summary>
public static class TitleVillage
{
    /// <summary>A village worth framing: its settlement cell and site, its two peaks and how high
    /// each stands over it in degrees, how low the ridge between them falls, its score (how far
    /// the lower peak stands over the ridge) and the share of the ground toward the peaks that is
    /// wooded.</summary>
    public sealed record Choice(
        (int X, int Z) Cell, SettlementSite Site,
        Vector3 LeftPeak, Vector3 RightPeak,
        float LeftElevation, float RightElevation, float GapElevation,
        float Score = 0f, float Woods = 0f);

    /// <summary>How many settlement cells out from the middle villages are looked for.</summary>
    public const int ReachCells = 8;

    /// <summary>The least a peak stands over the village, in degrees.</summary>
    public const float LeastElevation = 9f;

    /// <summary>The ridge between the peaks falls to at most this share of the lower one.</summary>
    public const float GapShare = 0.6f;

    /// <summary>Where the village sits in the frame, and the field the shot is framed for.</summary>
    public const float FrameX = 0.40f;
    public const float FrameY = 0.62f;
    public const float Fov = 70f;
    public const float Aspect = 16f / 9f;

    /// <summary>The window the peaks must land in: left of the menu, above the figure.</summary>
    private const float PeakLeft = 0.05f, PeakRight = 0.74f, PeakTop = 0.06f, PeakBottom = 0.55f;

    /// <summary>The bearings round a village the peaks are looked for in: 5 degrees apart.</summary>
    private const int Bins = 72;

    /// <summary>How far out a peak is looked for, and the step, in voxels.</summary>
    private const float NearestPeak = 160f, FarthestPeak = 960f, PeakStep = 16f;

    /// <summary>How far apart the two peaks stand round the village, in bins.</summary>
    private const int LeastApart = 3, MostApart = 12;

    /// <summary>How far above the village's ground the shot aims: its roofs.</summary>
    private const float RoofLift = 6f;

    private static readonly float[] StandOffs = [110f, 150f, 200f, 260f];
    private static readonly float[] Lifts = [12f, 20f, 30f, 42f];
    private static readonly float[] Turns = [0f, -0.15f, 0.15f, -0.3f, 0.3f];
    private const float Sweep = 0.1f;

    /// <summary>The villages that have two peaks over them, nearest the middle first.</summary>
    public static IEnumerable<Choice> Candidates(TerrainGenerator world)
    {
        var cells = new List<(int X, int Z)>();
        for (int cz = -ReachCells; cz <= ReachCells; cz++)
            for (int cx = -ReachCells; cx <= ReachCells; cx++)
                cells.Add((cx, cz));
        foreach (var cell in cells.OrderBy(c => c.X * c.X + c.Z * c.Z).ThenBy(c => c.Z).ThenBy(c => c.X))
        {
            if (world.Settlements.In(cell.X, cell.Z) is not { IsSky: false } site) continue;
            if (Judge(world, cell, site) is { } choice) yield return choice;
        }
    }

    /// <summary>
    /// Stage a candidate: a camera on the far side of the village from its peaks, at the first
    /// stand-off, lift and turn where the shot holds through its whole drift; null when none does,
    /// with what went wrong counted in <paramref name="misses"/>.
    /// </summary>
    public static VistaSubject? Stage(TerrainGenerator world, Choice village, out Dictionary<string, int> misses)
    {
        misses = new Dictionary<string, int>();
        var anchor = new Vector3(village.Site.X, village.Site.GroundY + RoofLift, village.Site.Z);
        float toPeaks = MathF.Atan2(
            (village.LeftPeak.Z + village.RightPeak.Z) * 0.5f - anchor.Z,
            (village.LeftPeak.X + village.RightPeak.X) * 0.5f - anchor.X);
        var trees = TitleSight.TreesAround(world, (int)anchor.X, (int)anchor.Z, (int)StandOffs[^1] + 40);

        foreach (float standOff in StandOffs)
            foreach (float lift in Lifts)
                foreach (float turn in Turns)
                {
                    float bearing = toPeaks + MathF.PI + turn;
                    var shot = new VistaShot("THE VILLAGE", standOff, lift, FrameX, FrameY, Sweep, 90f, bearing);
                    if (Miss(world, anchor, shot, village, trees) is { } why)
                    {
                        misses[why] = misses.GetValueOrDefault(why) + 1;
                        continue;
                    }
                    var eye = TitleShow.EyeAtShot(world, anchor, shot, bearing);
                    return new VistaSubject(anchor, [shot])
                    {
                        Foot = new Vector3(eye.X, eye.Y - lift, eye.Z),
                        Focus = anchor,
                        ElevationDegrees = MathF.Min(village.LeftElevation, village.RightElevation),
                        SpanDegrees = AngleBetween(anchor, village.LeftPeak, village.RightPeak),
                        Score = MathF.Min(village.LeftElevation, village.RightElevation) - village.GapElevation,
                    };
                }
        return null;
    }

    /// <summary>Why a shot does not hold anywhere along its drift; null when it does.</summary>
    private static string? Miss(TerrainGenerator world, Vector3 anchor, VistaShot shot, Choice village,
        List<TerrainGenerator.GrownTree> trees)
    {
        foreach (float along in new[] { 0f, -1f, 1f })
        {
            var (eye, yaw, pitch) = TitleShow.PoseAt(world, anchor, shot, along, Fov, Aspect);
            if (TitleSpot.SolidAt(world, eye) is not null) return "in the ground";
            foreach (var peak in new[] { village.LeftPeak, village.RightPeak })
            {
                var (px, py) = VistaFraming.Project(eye, yaw, pitch, peak, Fov, Aspect);
                if (float.IsNaN(px) || px < PeakLeft || px > PeakRight || py < PeakTop || py > PeakBottom)
                    return "out of the frame";
                if (TitleSight.Crowned(trees, eye, peak)) return "behind a crown";
            }
        }
        return null;
    }

    /// <summary>
    /// The two peaks round a village: in each bearing the point standing highest over it, and of
    /// the pairs a few bearings apart, the one whose lower peak stands highest over the ridge
    /// between them.
    /// </summary>
    private static Choice? Judge(TerrainGenerator world, (int X, int Z) cell, SettlementSite site)
    {
        var peaks = new Vector3[Bins];
        var elevations = new float[Bins];
        for (int b = 0; b < Bins; b++)
        {
            float angle = b * MathF.Tau / Bins;
            float best = float.NegativeInfinity;
            for (float d = NearestPeak; d <= FarthestPeak; d += PeakStep)
            {
                float x = site.X + MathF.Cos(angle) * d, z = site.Z + MathF.Sin(angle) * d;
                int h = world.GetHeight((int)MathF.Floor(x), (int)MathF.Floor(z));
                float elevation = float.RadiansToDegrees(MathF.Atan2(h - site.GroundY, d));
                if (elevation <= best) continue;
                best = elevation;
                peaks[b] = new Vector3(x, h, z);
            }
            elevations[b] = best;
        }

        Choice? chosen = null;
        float chosenScore = float.NegativeInfinity;
        for (int a = 0; a < Bins; a++)
        {
            for (int apart = LeastApart; apart <= MostApart; apart++)
            {
                int b = (a + apart) % Bins;
                float lower = MathF.Min(elevations[a], elevations[b]);
                if (lower < LeastElevation) continue;
                float gap = float.PositiveInfinity;
                for (int k = 1; k < apart; k++) gap = MathF.Min(gap, elevations[(a + k) % Bins]);
                if (gap > GapShare * lower) continue;
                float score = lower - gap;
                if (score <= chosenScore) continue;
                chosenScore = score;
                // Seen from the far side, looking at the village, the bearing further round is on the left.
                chosen = new Choice(cell, site, peaks[b], peaks[a], elevations[b], elevations[a], gap, score);
            }
        }
        return chosen is null ? null : chosen with { Woods = WoodsToward(world, chosen) };
    }

    /// <summary>The share of the ground on the two lines from the village to its peaks, read every
    /// 32 voxels, where trees grow.</summary>
    private static float WoodsToward(TerrainGenerator world, Choice village)
    {
        int read = 0, wooded = 0;
        foreach (var peak in new[] { village.LeftPeak, village.RightPeak })
        {
            var from = new Vector2(village.Site.X, village.Site.Z);
            var to = new Vector2(peak.X, peak.Z);
            int steps = Math.Max(1, (int)(Vector2.Distance(from, to) / 32f));
            for (int i = 1; i <= steps; i++)
            {
                var at = Vector2.Lerp(from, to, i / (float)steps);
                int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Y);
                read++;
                if (world.HasTrees(new RectI(x - 8, z - 8, x + 8, z + 8))) wooded++;
            }
        }
        return read == 0 ? 0f : wooded / (float)read;
    }

    private static float AngleBetween(Vector3 from, Vector3 a, Vector3 b)
    {
        var da = Vector2.Normalize(new Vector2(a.X - from.X, a.Z - from.Z));
        var db = Vector2.Normalize(new Vector2(b.X - from.X, b.Z - from.Z));
        return float.RadiansToDegrees(MathF.Acos(Math.Clamp(Vector2.Dot(da, db), -1f, 1f)));
    }
}
