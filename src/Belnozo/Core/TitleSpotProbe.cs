using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Builds the world the title screen shows at a named spot, and the same world as the game builds it,
/// and reports how the two compare.
///
/// <see cref="Run"/> says where the eye and the anchor are and which features stand near the eye, then
/// walks the same window of columns through both worlds, counting the heights that differ and the
/// features that only one of them holds. When the spot has marks, it also prints where each mark falls
/// in the frame for a few drifts of the camera.
/// </summary>
public static class TitleSpotProbe
{
    public static int Run(string id, int halfExtent, int fenceRadius, TextWriter log)
    {
        TitleSpot? spot = TitleSpot.Named(id);
        if (spot is null)
        {
            log.WriteLine(
                $"no spot called {id}; the table has {string.Join(", ", TitleSpot.All.Select(s => s.Id))}");
            // An unknown id returns 1 after listing every known id; 0 is returned only when the
            // full report has been written.
            return 1;
        }
        TitleWorldProbe.AdoptContentForProbes();

        var clock = Stopwatch.StartNew();
        // The world as the game builds it.
        var real = new TerrainGenerator(spot.Seed);
        real.PrepareRivers().Wait();
        log.WriteLine(
            $"real world on seed {spot.Seed}: rivers drawn in {clock.Elapsed.TotalSeconds:F2} s");
        log.WriteLine(spot.Pin is { } p0
            ? $"pin: {p0.Poi} at ({p0.X}, {p0.Z}) turn {p0.Turn}, laid in both"
            : "pin: none");
        // The pin is laid in the real world before the title world is built; the log line above
        // says it is laid in both.
        spot.ApplyPin(real);
        clock.Restart();
        var title = TitleWorld.LandPlanned(spot.Seed, halfExtent).Generator;
        spot.Fence(title, fenceRadius);
        log.WriteLine(
            $"title world, rivers over +-{halfExtent}: drawn in {clock.Elapsed.TotalSeconds:F2} s (fence radius {fenceRadius})");
        clock.Restart();
        spot.Plan(title, fenceRadius);
        log.WriteLine($"title world planned its fenced cells: {title.Features.OpenPlans} open, {clock.Elapsed.TotalSeconds:F2} s");

        // The cast truncates toward zero, so an eye at -3.7 samples column -3 and not -4.
        int eyeX = (int)spot.Eye.X;
        int eyeZ = (int)spot.Eye.Z;
        var near = new List<WorldFeature>();
        // Only the real world is searched near the eye, in a square reaching 500 columns each way,
        // so the landmark list reflects the game's world and not the title's.
        real.Features.Collect(new RectI(eyeX - 500, eyeZ - 500, eyeX + 500, eyeZ + 500), near);
        log.WriteLine($"eye ({spot.Eye.X:F1}, {spot.Eye.Y:F1}, {spot.Eye.Z:F1}), anchor ({spot.Target.X:F1}, {spot.Target.Y:F1}, {spot.Target.Z:F1}); ground at the eye {real.GetHeight(eyeX, eyeZ)}");
        foreach (PoiFeature poi in near.OfType<PoiFeature>())
            log.WriteLine($"   POI {poi.Blueprint.Id} site ({poi.SiteX}, {poi.SiteZ}) ground {poi.GroundY} reach {poi.ContentReach} bounds {poi.Bounds}");
        foreach (WorldFeature f in near.Where(f => f is (StructureFeature or PoiFeature or BridgeFeature or VillageWallFeature or DungeonFeature or TownBoardFeature)).OrderBy(f => f.GetType().Name))
            log.WriteLine($"   {f.GetType().Name} {f.Bounds}  centre ({f.Bounds.CentreX}, {f.Bounds.CentreZ}), ground {real.GetHeight(f.Bounds.CentreX, f.Bounds.CentreZ)}");

        RectI window = TitleSpotCheck.Window(spot);
        long total = 0, differing = 0;
        int worst = 0;
        (int X, int Z) firstAt = (0, 0);
        clock.Restart();
        // Columns are sampled every fourth one in each direction, so a window 1024 wide holds 256
        // × 256 = 65,536 samples, and a difference that falls between samples goes unseen.
        for (int wz = window.MinZ; wz < window.MaxZ; wz += 4)
        for (int wx = window.MinX; wx < window.MaxX; wx += 4)
        {
            int hr = real.GetHeight(wx, wz);
            int ht = title.GetHeight(wx, wz);
            total++;
            if (hr != ht)
            {
                // The post-increment tests the count before this column is added, so firstAt
                // records only the first differing column in row order.
                if (differing++ == 0) firstAt = (wx, wz);
                worst = Math.Max(worst, Math.Abs(hr - ht));
            }
        }
        log.WriteLine($"heights over {window} every 4: {differing} of {total} columns differ, worst {worst}" +
            (differing > 0 ? $", first at {firstAt}" : "") + $" ({clock.Elapsed.TotalSeconds:F1} s)");

        // What the two worlds say lies in the window, kind by kind, and what only one of them holds.
        var realHere = new List<WorldFeature>();
        var titleHere = new List<WorldFeature>();
        real.Features.Collect(window, realHere);
        title.Features.Collect(window, titleHere);
        var realKeys = realHere.Select(TitleSpotCheck.Key).ToHashSet();
        var titleKeys = titleHere.Select(TitleSpotCheck.Key).ToHashSet();
        log.WriteLine($"features: real {realHere.Count}, title {titleHere.Count}; in real only {realKeys.Except(titleKeys).Count()}, in title only {titleKeys.Except(realKeys).Count()}");
        // Groups come only from kinds present in the real world; a kind that only the title holds
        // appears in the counts above but gets no line here.
        foreach (IGrouping<string, WorldFeature> group in realHere.GroupBy(f => f.GetType().Name).OrderBy(g => g.Key))
            log.WriteLine($"   real {group.Key}: {group.Count()}, title {titleHere.Count(f => f.GetType().Name == group.Key)}");
        // At most twelve keys are printed each way, while the full counts appear on the features
        // line.
        foreach (string missing in realKeys.Except(titleKeys).Take(12))
            log.WriteLine("   missing from the title: " + missing);
        foreach (string extra in titleKeys.Except(realKeys).Take(12))
            log.WriteLine("   only in the title: " + extra);

        if (spot.Marks.Length > 0)
        {
            VistaSubject subject = spot.Subject(title);
            VistaShot shot = subject.Shots[0];
            // The same 70 and 16:9 go to both PoseAt and Project so that each mark is placed in
            // the frame the pose was built for.
            foreach (float drift in new float[] { -1f, 0f, 1f })
            {
                (Vector3 eye, float yaw, float pitch) = TitleShow.PoseAt(
                    title, subject.Anchor, shot, drift, 70, 16f / 9f);
                var row = new StringBuilder($"   drift {drift:+0;-0;0}: eye ({eye.X:F0}, {eye.Y:F0}, {eye.Z:F0})");
                foreach (Vector3 mark in spot.Marks)
                {
                    (float dx, float dy) = VistaFraming.Project(eye, yaw, pitch, mark, 70, 16f / 9f);
                    row.Append($"  ({dx:F2},{dy:F2})");
                }
                log.WriteLine(row.ToString());
            }
        }
        return 0;
    }
}

internal static class TitleSpotCheck
{
    /// <summary>Columns kept clear of the fence before the comparison window.</summary>
    public const int Margin = 256;

    /// <summary>
    /// The window is the fence at radius 1 shrunk by Margin on every side; if that fence spans 512
    /// columns or fewer, MinX meets or passes MaxX and the sampling loops run zero times.
    /// </summary>
    public static RectI Window(TitleSpot spot)
    {
        RectI f = spot.FenceBlock(1);
        return new RectI(f.MinX + Margin, f.MinZ + Margin, f.MaxX - Margin, f.MaxZ - Margin);
    }

    /// <summary>
    /// The key is the type name plus the bounds, so two features of one kind with the same bounds
    /// count once, and a feature that moves by a single column shows up on both sides.
    /// </summary>
    public static string Key(WorldFeature f) =>
        $"{f.GetType().Name}|{f.Bounds.MinX},{f.Bounds.MinZ},{f.Bounds.MaxX},{f.Bounds.MaxZ}";
}
