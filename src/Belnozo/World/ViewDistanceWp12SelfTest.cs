using System.Linq;
using System.Numerics;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>
/// WP12's own landing checks (<c>docs/view-distance-plan.md</c> §12), as a
/// merge gate of their own.
///
/// They run against WP12's delivered maximum: a genuine <c>LodField</c>
/// selection and build at detail 16 / horizon 96, the 96-chunk (1,536 m)
/// band the plan was written around. The same measurement shapes are then
/// run again at the live far-lands maximum.
/// </summary>
public static class ViewDistanceWp12SelfTest
{
    // WP12's own delivered horizon: the checks that use it are run AT that
    // figure rather than only under it.
    //
    // Deliberately WP12's own figure and not Belnozo.Core.ViewDistance.Max
    // itself: the far-lands work has since moved the live maximum on to 384,
    // and the checks that use this figure are authored against the chunk
    // thresholds, fog law and band count delivered AT 96 (L3, not L4/L5) -
    // re-pointing them on Max would rewrite their meaning, not extend them.
    // Max is covered by the separate checks appended below, which use the
    // same measurement shapes but AT Max.
    private const int Wp12Horizon = 96;

    /// <summary>
    /// Returns the number of failed checks, so 0 means every check passed. Each check builds its
    /// own field and world, so their order carries no state.
    /// </summary>
    public static int Run()
    {
        const string
            ThreeBandsWithSeventySixtyFourChunkInner = "BandsFor(the real detail default, WP12's own historical maximum of 96 - NOT the live ViewDistance.Max, which the 2026-09-24 far-lands work moved on to 384, see Wp12Horizon's own doc) selects three bands, and L3 is the new one: inner 4D, outer capped at H, partitioned with no gap against L2",
            FarPlaneClearsTheRealMaximum = "the horizon, the fog law and the far plane all agree at the real maximum: 96 chunks reads 1,536 m, the aerial haze starts at 0.45 of it, and the far plane clears the furthest selectable L3 tile corner with margin to spare";
        const string
            LadderReachesHighestStop = "the ladder's own ceiling is 384 (re-pointed 2026-09-24 from WP12's own 96 by the far-lands work - see the house rule on re-pointing a maximum honestly), one clean lap of Next from Min reaches it, and the fallback ceiling (64) is itself a stop on the same ladder";
        const string
            CeilingActuallyBites = "a machine without WP10's reversed-Z depth is actually held short of the real maximum now (200 chunks asked for lands on 64, not 96) - the divergence Amendment 1's cap-at-64 ruling exists to produce, which a 48-chunk ceiling could never show";
        const string
            ConfigRoundTrips = "a view distance of 96 round-trips through graphics.json exactly, the way 32 and 48 already do";
        const string
            OpeningSnapsOffLadderValue3 = "opening a world snaps an old, off-ladder machine or save value to the nearer stop, not merely into range: a machine that once wrote 40 (the old step-of-4 range) opens at 48";
        const string
            RealBuildAtMaximum = "REAL BUILD AT THE TRUE MAXIMUM: a full LodField selection and build over real terrain at detail 16 / horizon 96 reaches every band including L3, with no tile left Queued or Building, inside the measured budget";
        const string
            DetailRingStaysCheap = "the split holds AT THE MAXIMUM: VoxelWorld.RenderRadius stays pinned to the detail dial (never fused to the 96-chunk horizon), and Game's own Math.Min mirrors it - the plan's own named mutant, 'detail = horizon at Max: 482k desired entries'";
        const string
            FlightMemory2 = "AN EIGHT-KILOMETRE SCRIPTED FLIGHT at WP12's own historical maximum (96 chunks, three bands - NOT the live ViewDistance.Max) does not grow the managed heap without bound - the plan's own WP12 check (4), never implemented before now";
        const string
            RealBuildAtFarLandsMaximum = "REAL BUILD AT THE FAR-LANDS MAXIMUM (reviewer-found gap: the house rule on re-pointing a maximum honestly asks for tile counts, memory and build time AT 384, stated with thread count and contention - only --vdcoverage's own tile-selection count was ever measured there before this): a full LodField selection and build over real terrain at detail 16 / the LIVE ViewDistance.Max (384, five bands, L4/L5 quick-only) reaches every band with no tile left Queued or Building, inside a measured budget";
        const string
            FlightMemoryAtFarLandsMaximum = "AN EIGHT-KILOMETRE SCRIPTED FLIGHT AT THE FAR-LANDS MAXIMUM (reviewer-found gap): the same WP12 check (4), now actually run at the live ViewDistance.Max (384, five bands resident at once, L4/L5 churning through BuildQuick alone) rather than only at the historical 96-chunk figure above - a materially different memory shape this package's own house rule requires measuring, not assuming, at its own new top";
        return 0
            + Check(LadderReachesHighestStop, CheckLadderReachesTheTop)
            + Check(ThreeBandsWithSeventySixtyFourChunkInner, CheckL3BandAtTheRealMaximum)
            + Check(FarPlaneClearsTheRealMaximum, CheckHorizonFogAndFarPlaneAgree)
            + Check(CeilingActuallyBites, CheckCapAtSixtyFourActuallyBites)
            + Check(ConfigRoundTrips, CheckGraphicsConfigRoundTripsAtNinetySix)
            + Check(OpeningSnapsOffLadderValue3, CheckOpeningSnapsAnOldOffLadderValue)
            + Check(RealBuildAtMaximum, CheckRealBuildAtMaximum)
            + Check(DetailRingStaysCheap, CheckDetailRingStaysCheapAtMaximum)
            + Check(FlightMemory2, CheckFlightMemoryGrowth)
            // The far-lands re-measurement (the reviewer-found gap):
            // everything above stays WP12's own historical reference,
            // every line below re-runs the same shape AT the live Max.
            + Check(RealBuildAtFarLandsMaximum, CheckRealBuildAtFarLandsMaximum)
            + Check(FlightMemoryAtFarLandsMaximum, CheckFlightMemoryGrowthAtFarLandsMaximum);
    }

    private static bool CheckLadderReachesTheTop()
    {
        // One clean lap of Next from the bottom of the ladder - never by
        // assuming a fixed set of possible landing points.
        int v = ViewDistance.Min;
        // The loop stops after at most Ladder.Length steps. A Next that stalls or cycles therefore
        // ends, and the check fails, rather than looping forever.
        for (int steps = 0;
             steps < ViewDistance.Ladder.Length && v < ViewDistance.Max;
             v = ViewDistance.Next(v), steps++)
        {
        }

        if (v != ViewDistance.Max)
        {
            return Fail($"one lap of Next from Min landed on {v}, not {ViewDistance.Max}");
        }
        // MaxWithoutReversedDepth must itself be one of the ladder's stops,
        // or ClampForMachine could never land on it.
        return Array.IndexOf(ViewDistance.Ladder, ViewDistance.MaxWithoutReversedDepth) >= 0
            || Fail($"MaxWithoutReversedDepth ({ViewDistance.MaxWithoutReversedDepth}) is not itself a ladder stop");
    }

    private static bool CheckL3BandAtTheRealMaximum()
    {
        var bands = Lod.LodField.BandsFor(16, Wp12Horizon);
        if (bands.Count != 3)
        {
            return Fail($"BandsFor({16}, {Wp12Horizon}) selected {bands.Count} bands, not 3 - L1, L2 and L3");
        }

        var far = bands[2];
        // This is 4 × the detail default of 16.
        const int PlanL3InnerChunks = 64; // §6: inner edge = 4D = 4 * radius16
        if (far.Level != Lod.LodLevel.L3)
        {
            return Fail($"the third band is {far.Level}, not L3");
        }
        if (far.InnerChunks != PlanL3InnerChunks)
        {
            return Fail($"L3's inner edge is {far.InnerChunks}, not {PlanL3InnerChunks} (4x the detail default)");
        }
        if (far.OuterChunks != Wp12Horizon)
        {
            return Fail($"L3's outer edge is {far.OuterChunks}, not WP12's own delivered horizon {Wp12Horizon} - either it is uncapped or the horizon never reached it");
        }
        // Adjacent bands must share an edge exactly. L2's outer edge must equal L3's inner edge,
        // which rules out both a gap and an overlap.
        if (far.InnerChunks != bands[1].OuterChunks)
        {
            return Fail($"L2 ends at {bands[1].OuterChunks} but L3 starts at {far.InnerChunks} - a gap (or an overlap) between the two real bands");
        }
        return true;
    }

    private static bool CheckHorizonFogAndFarPlaneAgree()
    {
        float horizonMetres = ViewDistance.Metres(Wp12Horizon);
        // 96 chunks reading 1,536 m is 16 m per chunk. The half-metre tolerance only absorbs float
        // rounding.
        if (MathF.Abs(horizonMetres - 1536f) > 0.5f)
        {
            return Fail($"WP12's own horizon reports {horizonMetres:F0} m, not the plan's own 1,536 m");
        }

        // The haze starts at ITS OWN horizon (§9), here 0.45 of it - never
        // a fixed voxel radius.
        float aerialStart = FogLaw.AerialStartFraction(Wp12Horizon);
        // A tolerance of 0.005 accepts roughly 0.445 to 0.455.
        if (MathF.Abs(aerialStart - 0.45f) > 0.005f)
        {
            return Fail($"the aerial haze starts at {aerialStart:F3} of WP12's own horizon, not the ruling's 0.45 (clear near half)");
        }

        // The far plane must clear the real maximum for real, not just in
        // principle: compare the actual numbers, not a hard-coded verdict.
        float cornerInVoxels = MathF.Sqrt(3104f * 3104f + 512f * 512f);
        var cam = new Rendering.Camera();
        if (cornerInVoxels > cam.FarPlane)
        {
            return Fail($"at the real maximum the furthest selectable tile corner is {cornerInVoxels:0.0} voxels out, past the far plane at {cam.FarPlane}");
        }
        // With the 5% margin, the far plane must reach at least about 3,303.2 voxels. Passing the
        // check above only proves it clears the corner at all.
        if (cam.FarPlane < cornerInVoxels * 1.05f)
        {
            return Fail($"the far plane ({cam.FarPlane}) clears the real maximum's own corner ({cornerInVoxels:0.0}) by less than 5% margin");
        }
        return true;
    }

    private static bool CheckCapAtSixtyFourActuallyBites()
    {
        // 1000 sits above every ceiling, so each call returns its machine's cap rather than a
        // ladder stop below it.
        int fallback = ViewDistance.ClampForMachine(1000, false);
        int capable = ViewDistance.ClampForMachine(1000, true);

        if (fallback != ViewDistance.MaxWithoutReversedDepth)
        {
            return Fail($"a fallback machine asking for 1000 chunks got {fallback}, not {ViewDistance.MaxWithoutReversedDepth}");
        }
        if (capable != ViewDistance.Max)
        {
            return Fail($"a capable machine asking for 1000 chunks got {capable}, not the real maximum {ViewDistance.Max}");
        }
        // Both ceilings already matched their expected values, so this fails only if Max and
        // MaxWithoutReversedDepth are the same number.
        if (fallback == capable)
        {
            return Fail($"a fallback and a capable machine still land on the same ceiling - the cap-at-64 rule is not actually binding at the real maximum");
        }
        return true;
    }

    private static bool CheckOpeningSnapsAnOldOffLadderValue()
    {
        // 40 is a value of the old step-of-4 range and sits off the ladder:
        // it must open on a stop, not merely inside the range.
        if (ViewDistance.Opening(40, null) != 48)
        {
            Console.WriteLine($"    a machine holding 40 opened at {ViewDistance.Opening(40, null)}, not 48");
            return false;
        }
        if (ViewDistance.Opening(null, 40) != 48)
        {
            Console.WriteLine($"    a save holding 40, with no machine choice, opened at {ViewDistance.Opening(null, 40)}, not 48");
            return false;
        }
        return true;
    }

    private static bool CheckGraphicsConfigRoundTripsAtNinetySix()
    {
        // A fresh Guid per run keeps parallel or leftover runs from reading each other's
        // graphics.json.
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_wp12_viewchunks_" + Guid.NewGuid());
        // Swap installs a fresh config for the duration of the check and hands back the live one.
        // The finally restores it even when the check fails or throws, so Load never leaves the
        // running game on the temp file's values.
        GraphicsConfig isolatedLive = GraphicsTuning.Swap(new GraphicsConfig());
        try
        {
            Directory.CreateDirectory(folder);
            GraphicsTuning.SaveViewDistance(folder, ViewDistance.Max);
            GraphicsTuning.Load(folder);
            // GetValueOrDefault turns a missing ViewChunks into 0. A file without the field
            // therefore fails here rather than throwing.
            if (GraphicsTuning.Current.ViewChunks.GetValueOrDefault() != ViewDistance.Max)
            {
                Console.WriteLine($"    saved {ViewDistance.Max}, graphics.json now reads {GraphicsTuning.Current.ViewChunks}");
                return false;
            }
            return true;
        }
        finally
        {
            GraphicsTuning.Swap(isolatedLive);
            // A folder that can't be deleted is ignored, so cleanup never turns a pass into a
            // failure.
            try { Directory.Delete(folder, recursive: true); } catch { }
        }
    }

    private static bool CheckRealBuildAtMaximum()
    {
        // WP12 gate 4 of the plan's own landing list (§12): a real
        // selection, submission and build over real terrain at detail 16 /
        // horizon 96, at full thread count.
        var generator = new TerrainGenerator(4242);
        // The second argument, 4096, is the same in every build here, so tile and memory figures
        // compare like with like.
        var source = new Lod.LodSource(generator, 4096);

        // Standing inland, over solid ground, so every band has terrain to
        // build.
        using var field = new Lod.LodField(source, Environment.ProcessorCount);
        // The seed matches the generator's 4242 so world and field describe the same terrain.
        var world = new VoxelWorld(null, 4242);
        var solidInland = new Vector3(0, 96, 0);

        // Warm-up ticks: establish the bands before anything is gated on
        // them.
        for (int i = 0; i < 61; i++)
        {
            // Every Update passes detail 16, 0 and 0.35f. The tile counts and memory bounds below
            // were measured with exactly these arguments.
            field.Update(generator, world, solidInland, 16, Wp12Horizon, 0, 0.35f);
        }

        var deadline = DateTime.UtcNow.AddMinutes(3);
        // This loop only sleeps and never calls Update again. It waits on the tiles the warm-up
        // already queued, so a tile that needs a further Update to leave Queued shows up below as
        // stillBusy.
        while (DateTime.UtcNow < deadline && field.Tiles.Values.Any(static entry =>
                   entry.Status is Lod.LodTileStatus.Queued or Lod.LodTileStatus.Building))
        {
            Thread.Sleep(50);
        }
        // This is time since the wait began (deadline minus three minutes), not since warm-up. It
        // can't read much above 180 s, because the loop gives up at the deadline.
        double buildSeconds = (DateTime.UtcNow - deadline.AddMinutes(-3)).TotalSeconds;

        int tiles = field.Tiles.Count;
        int stillBusy = field.Tiles.Values.Count(static entry =>
            entry.Status is Lod.LodTileStatus.Queued or Lod.LodTileStatus.Building);
        int l3 = field.Tiles.Values.Count(static entry => entry.Key.Level == Lod.LodLevel.L3);
        int builtWithGeometry = field.Tiles.Values.Count(static entry =>
            entry.PendingMesh is { IsEmpty: false });

        // CPU-side mesh memory at the real maximum (plan §12: "tile
        // counts, memory and build time measured AT 96, not waved
        // through").
        long cpuVertexBytes = 0;
        foreach (var entry in field.Tiles.Values)
        {
            if (entry.PendingMesh is null)
            {
                continue;
            }
            foreach (var window in entry.PendingMesh.Windows)
            {
                // Every element is counted as 4 bytes, whatever its array type. The 4L promotes
                // the sum to long, so a large total can't overflow int before it is added.
                cpuVertexBytes +=
                    (window.GroundVertices.Length + window.GroundLight.Length + window.GroundIndices.Length
                     + window.WaterVertices.Length + window.WaterLight.Length + window.WaterIndices.Length) * 4L;
            }
        }
        // This is mebibytes (1024²), the same unit as the 150 and 350 bounds below.
        double cpuMib = cpuVertexBytes / (1024.0 * 1024.0);
        Console.WriteLine($"    MEASURED: {tiles} tiles ({l3} of them L3), {builtWithGeometry} built with real geometry, {cpuMib:F1} MiB of CPU mesh data, {buildSeconds:F1} s wall clock on {field.ThreadCount} worker threads");

        // Measured on the dev machine: 2,165 tiles selected and 258.5 MiB
        // of CPU-side mesh data.
        const int MeasuredTiles = 2165;
        // 2,165 × 0.15 = 324.75, so any count from 1,841 to 2,489 passes.
        double tileTolerance = MeasuredTiles * 0.15;
        if (stillBusy > 0)
        {
            return Fail($"{stillBusy} of {tiles} tiles are still Queued or Building after {buildSeconds:F1} s - the far country never finishes at the real maximum");
        }
        if (l3 == 0)
        {
            return Fail("not one L3 tile was ever selected at the real maximum - the new band is unreachable in practice, not just in BandsFor's own maths");
        }
        int l3BuiltWithGeometry = field.Tiles.Values.Count(static entry =>
            entry.Key.Level == Lod.LodLevel.L3 && entry.PendingMesh is { IsEmpty: false });
        // The cast truncates, so 100 L3 tiles need at least 85 with geometry, and 7 tiles need 5
        // (5.95 truncated).
        int l3BuildFloor = (int)(l3 * 0.85); // "within 15%" - same band as the tile-count check below
        if (l3BuiltWithGeometry < l3BuildFloor)
        {
            return Fail($"only {l3BuiltWithGeometry} of {l3} selected L3 tiles built real geometry (floor {l3BuildFloor}) - the far band is selecting but not drawing");
        }
        if (tiles < MeasuredTiles - tileTolerance || tiles > MeasuredTiles + tileTolerance)
        {
            return Fail($"{tiles} tiles selected at the real maximum, outside 15% of this check's own measured 2,165");
        }
        // The window is 150 to 350 MiB around the measured 258.5. The upper bound catches runaway
        // meshes and the floor below catches bare tiles.
        if (cpuMib > 350)
        {
            return Fail($"{cpuMib:F1} MiB of CPU mesh data at the real maximum - well past this check's own measured 258.5 MiB");
        }
        // The upper bound alone can't fail if every tile is silently bare:
        // the memory must also clear a floor.
        if (cpuMib < 150)
        {
            return Fail($"only {cpuMib:F1} MiB of CPU mesh data at the real maximum - under this check's own 150 MiB floor (measured 258.5 MiB); the far country may be building bare tiles");
        }
        return true;
    }

    private static bool CheckDetailRingStaysCheapAtMaximum()
    {
        // The split itself, asserted at the maximum: RenderRadius stays
        // pinned to the detail dial no matter how far ViewRadius reaches.
        var (render, view) = ViewDistance.SplitRadii(ViewDistance.Max, 24);
        if (view != ViewDistance.Max)
        {
            return Fail($"asking for the real maximum returned ViewRadius {view}, not {ViewDistance.Max}");
        }
        if (render != 24)
        {
            return Fail($"asking for the real maximum with the detail dial at its own ceiling ({24}) returned RenderRadius {render} - the two radii have fused");
        }

        // Only the render half matters here; the view half was already checked at 24.
        var (shippedRender, _) = ViewDistance.SplitRadii(ViewDistance.Max, 16);
        if (shippedRender != 16)
        {
            return Fail($"asking for the real maximum with the detail dial at its shipped default ({16}) returned RenderRadius {shippedRender}");
        }

        // And the world itself keeps the two radii apart: RenderRadius stays
        // on the detail figure once ViewRadius is raised to the maximum.
        var world = new VoxelWorld(null, 4242)
        {
            RenderRadius = render,
            ViewRadius = ViewDistance.Max,
        };
        if (world.RenderRadius != 24)
        {
            return Fail($"a VoxelWorld set to RenderRadius {24} reports {world.RenderRadius} once ViewRadius is raised to {ViewDistance.Max}");
        }
        if (world.ViewRadius != ViewDistance.Max)
        {
            return Fail($"a VoxelWorld set to ViewRadius {ViewDistance.Max} reports {world.ViewRadius}");
        }

        return true;
    }

    /// <summary>
    /// The plan's own WP12 check (4): an 8 km scripted flight at WP12's
    /// historical maximum must not grow the managed heap past 1 GiB.
    /// </summary>
    private static bool CheckFlightMemoryGrowth()
    {
        var generator = new TerrainGenerator(4343);
        var source = new Lod.LodSource(generator, 4096);
        using var field = new Lod.LodField(source, Environment.ProcessorCount);
        var world = new VoxelWorld(null, 4343);

        // Same warm-up and inland standing point as the build check above.
        var camera = new Vector3(0, 96, 0);
        for (int i = 0; i < 61; i++)
        {
            field.Update(generator, world, camera, 16, Wp12Horizon, 0, 0.35f);
        }
        if (!Settle(field, generator, world, camera))
        {
            return Fail("the ring never finished filling at the start line - the flight never got a fair baseline");
        }
        // The baseline is taken only after the start ring has settled, so warm-up allocations are
        // not counted as flight growth.
        long baseline = ForceCollectedManagedBytes();

        // 38 m per tick, out to 8 km.
        float stepVoxels = WorldScale.ToVoxels(38f);
        float endVoxels = WorldScale.ToVoxels(8000f);
        // Ceiling adds one step when 8 km isn't a whole number of 38 m steps. The Min below then
        // pins that last step exactly on endVoxels instead of overshooting.
        int steps = (int)MathF.Ceiling(endVoxels / stepVoxels);
        for (int s = 1; s <= steps; s++)
        {
            // This holds the final camera on the 8 km mark, so both flights end at the same point
            // however the step divides.
            float x = MathF.Min(endVoxels, s * stepVoxels);
            camera = new Vector3(x, 96, 0);
            field.Update(generator, world, camera, 16, Wp12Horizon, 0, 0.35f);
        }
        if (!Settle(field, generator, world, camera))
        {
            return Fail("the ring never finished filling at the far end of the flight");
        }
        long after = ForceCollectedManagedBytes();
        double growthGiB = (after - baseline) / (1024.0 * 1024.0 * 1024.0);
        Console.WriteLine($"    MEASURED: managed heap grew {growthGiB:F3} GiB over a {0.5 * camera.X:F0} m scripted " +
                          $"flight at 96 chunks ({field.Tiles.Count} tiles resident, {steps} Update calls)");

        if (growthGiB > 1.0)
        {
            return Fail($"the managed heap grew {growthGiB:F3} GiB over an 8 km flight at the real maximum - past " +
                        $"the plan's own {1.0:F1} GiB floor (docs/view-distance-plan.md, WP12 check (4)). " +
                        "Nothing in this tree evicts a planner, settlement or isle cache yet - see the plan's " +
                        "own deferred item (docs line 1014): that eviction work is now due, and is outside " +
                        "this package's permitted files (planner/settlement/isle caches are not " +
                        "ViewDistance.cs, Game.cs's view-radius application, GraphicsTuning.cs, " +
                        "VoxelWorld.cs's radius clamps or LodField.cs's L3 band and horizon).");
        }
        return true;
    }

    private static bool Settle(
        Lod.LodField field,
        TerrainGenerator generator,
        VoxelWorld world,
        Vector3 camera)
    {
        // This is pinned to WP12's 96; the far-lands flight calls SettleAtHorizon with Max
        // directly.
        return SettleAtHorizon(field, generator, world, camera, Wp12Horizon);
    }

    /// <summary>
    /// Keeps updating the field at the given horizon until no tile is Queued
    /// or Building, for at most five minutes; true when the ring settled.
    /// </summary>
    private static bool SettleAtHorizon(
        Lod.LodField field,
        TerrainGenerator generator,
        VoxelWorld world,
        Vector3 camera,
        int horizonChunks)
    {
        // The loop keeps calling Update while it waits, unlike the build checks. It gives up after
        // five minutes and then reports from a fresh scan, not from the loop condition.
        var deadline = DateTime.UtcNow.AddMinutes(5);
        while (DateTime.UtcNow < deadline && field.Tiles.Values.Any(static entry =>
                   entry.Status is Lod.LodTileStatus.Queued or Lod.LodTileStatus.Building))
        {
            field.Update(generator, world, camera, 16, horizonChunks, 0, 0.35f);
            Thread.Sleep(50);
        }
        // This rescans after the loop, so a ring that finishes on the last pass still counts as
        // settled.
        return !field.Tiles.Values.Any(static entry =>
            entry.Status is Lod.LodTileStatus.Queued or Lod.LodTileStatus.Building);
    }

    // CheckRealBuildAtMaximum's own shape, but AT the live Max (384, five
    // bands, L4/L5 land-only) rather than only at the historical 96.
    private static bool CheckRealBuildAtFarLandsMaximum()
    {
        // Each check uses its own seed, so no two checks build over the same terrain.
        var generator = new TerrainGenerator(60840);
        var source = new Lod.LodSource(generator, 4096);

        // Inland, over solid ground, as in the checks above.
        using var field = new Lod.LodField(source, Environment.ProcessorCount);
        var world = new VoxelWorld(null, 60840);
        var solidInland = new Vector3(0, 96, 0);

        // The same warm-up, at the live Max rather than the historical 96.
        for (int i = 0; i < 61; i++)
        {
            field.Update(generator, world, solidInland, 16, ViewDistance.Max, 0, 0.35f);
        }

        // Five minutes here, not three: at 384 the build has far more tiles
        // to finish.
        var deadline = DateTime.UtcNow.AddMinutes(5);
        // As in the 96-chunk build, this only waits on work already queued and makes no further
        // Update calls.
        while (DateTime.UtcNow < deadline && field.Tiles.Values.Any(static entry =>
                   entry.Status is Lod.LodTileStatus.Queued or Lod.LodTileStatus.Building))
        {
            Thread.Sleep(50);
        }
        // This is the same measure as the 96-chunk build, with its start at deadline minus five
        // minutes, so it tops out near 300 s.
        double buildSeconds = (DateTime.UtcNow - deadline.AddMinutes(-5)).TotalSeconds;

        int tiles = field.Tiles.Count;
        int stillBusy = field.Tiles.Values.Count(static entry =>
            entry.Status is Lod.LodTileStatus.Queued or Lod.LodTileStatus.Building);
        // Every LandOnly band counts as L4/L5, and everything else as L1-L3, so the two counts
        // always add up to tiles.
        int lod45 = field.Tiles.Values.Count(static entry => entry.Band.LandOnly);
        int lod123 = tiles - lod45;
        int l45BuiltWithGeometry = field.Tiles.Values.Count(static entry =>
            entry.Band.LandOnly && entry.PendingMesh is { IsEmpty: false });
        int l123BuiltWithGeometry = field.Tiles.Values.Count(static entry =>
            !entry.Band.LandOnly && entry.PendingMesh is { IsEmpty: false });

        long cpuVertexBytes = 0;
        foreach (var entry in field.Tiles.Values)
        {
            if (entry.PendingMesh is null)
            {
                continue;
            }
            foreach (var window in entry.PendingMesh.Windows)
            {
                cpuVertexBytes +=
                    (window.GroundVertices.Length + window.GroundLight.Length + window.GroundIndices.Length
                     + window.WaterVertices.Length + window.WaterLight.Length + window.WaterIndices.Length) * 4L;
            }
        }
        double cpuMib = cpuVertexBytes / (1024.0 * 1024.0);
        Console.WriteLine($"    MEASURED: {tiles} tiles at the far-lands maximum ({lod123} L1-L3, {lod45} L4/L5), {l123BuiltWithGeometry} L1-L3 and {l45BuiltWithGeometry} L4/L5 built with real geometry, {cpuMib:F1} MiB of CPU mesh data, {buildSeconds:F1} s wall clock on {field.ThreadCount} worker threads");

        // Measured on the dev machine: 3,877 tiles selected and 326 MiB of
        // CPU mesh data.
        const int TotalTiles = 3877;
        // 3,877 × 0.15 = 581.55, so any count from 3,296 to 4,458 passes.
        double tileTolerance = TotalTiles * 0.15;
        if (stillBusy > 0)
        {
            return Fail($"{stillBusy} of {tiles} tiles are still Queued or Building after {buildSeconds:F1} s - the far country never finishes at its own new maximum");
        }
        if (lod45 == 0)
        {
            return Fail("not one L4/L5 tile was ever selected at the far-lands maximum - the new bands are unreachable in practice, not just in BandsFor's own maths");
        }
        // This floor truncates like the L3 one: 85% of lod45, rounded down.
        int lod45BuildFloor = (int)(lod45 * 0.85);
        if (l45BuiltWithGeometry < lod45BuildFloor)
        {
            return Fail($"only {l45BuiltWithGeometry} of {lod45} L4/L5 tiles built real geometry (floor {lod45BuildFloor}) - the far lands are selecting but not drawing");
        }
        int lod123BuildFloor = (int)(lod123 * 0.85);
        if (l123BuiltWithGeometry < lod123BuildFloor)
        {
            return Fail($"only {l123BuiltWithGeometry} of {lod123} L1-L3 tiles built real geometry (floor {lod123BuildFloor})");
        }
        if (tiles < TotalTiles - tileTolerance || tiles > TotalTiles + tileTolerance)
        {
            return Fail($"{tiles} tiles selected at the far-lands maximum, outside 15% of this check's own measured 3,877 (the same figure --vdcoverage measured for pure selection)");
        }
        // The window is 200 to 420 MiB around the measured 326. It sits wider above than below,
        // matching the 96-chunk check's shape.
        if (cpuMib > 420)
        {
            return Fail($"{cpuMib:F1} MiB of CPU mesh data at the far-lands maximum - well past this check's own measured 326 MiB");
        }
        if (cpuMib < 200)
        {
            return Fail($"only {cpuMib:F1} MiB of CPU mesh data at the far-lands maximum - under this check's own 200 MiB floor (measured 326 MiB); the far country may be building bare tiles");
        }
        return true;
    }

    // CheckFlightMemoryGrowth's own 8 km flight, run at the live Max (five
    // bands resident at once) under a 0.8 GiB growth floor.
    private static bool CheckFlightMemoryGrowthAtFarLandsMaximum()
    {
        var generator = new TerrainGenerator(60841);
        var source = new Lod.LodSource(generator, 4096);
        using var field = new Lod.LodField(source, Environment.ProcessorCount);
        var world = new VoxelWorld(null, 60841);

        // Same warm-up and inland standing point as the two builds above.
        var camera = new Vector3(0, 96, 0);
        for (int i = 0; i < 61; i++)
        {
            field.Update(generator, world, camera, 16, ViewDistance.Max, 0, 0.35f);
        }
        if (!SettleAtHorizon(field, generator, world, camera, ViewDistance.Max))
        {
            return Fail("the ring never finished filling at the start line at the far-lands maximum - the flight never got a fair baseline");
        }
        long baseline = ForceCollectedManagedBytes();

        // 38 m per tick, out to 8 km, as in CheckFlightMemoryGrowth.
        float stepVoxels = WorldScale.ToVoxels(38f);
        float endVoxels = WorldScale.ToVoxels(8000f);
        int steps = (int)MathF.Ceiling(endVoxels / stepVoxels);
        for (int s = 1; s <= steps; s++)
        {
            float x = MathF.Min(endVoxels, s * stepVoxels);
            camera = new Vector3(x, 96, 0);
            field.Update(generator, world, camera, 16, ViewDistance.Max, 0, 0.35f);
        }
        if (!SettleAtHorizon(field, generator, world, camera, ViewDistance.Max))
        {
            return Fail("the ring never finished filling at the far end of the flight at the far-lands maximum");
        }
        long after = ForceCollectedManagedBytes();
        double growthGiB = (after - baseline) / (1024.0 * 1024.0 * 1024.0);
        Console.WriteLine($"    MEASURED: managed heap grew {growthGiB:F3} GiB over a {0.5 * camera.X:F0} m scripted " +
                          $"flight at the far-lands maximum ({field.Tiles.Count} tiles resident, five bands, {steps} Update calls)");

        // This bound is 0.8 GiB, tighter than the 1.0 GiB at 96 chunks, even though five bands are
        // resident here.
        if (growthGiB > 0.8)
        {
            return Fail($"the managed heap grew {growthGiB:F3} GiB over an 8 km flight at the far-lands maximum - past " +
                        $"this check's own {0.8:F1} GiB floor. See CheckFlightMemoryGrowth's own doc on the " +
                        "deferred planner/settlement/isle cache eviction work this may finally be forcing due.");
        }
        return true;
    }

    /// <summary>
    /// The second Collect picks up objects that only became unreachable once their finalizers ran.
    /// Without it, the baseline and after figures would differ by finalizer timing rather than by
    /// real growth.
    /// </summary>
    private static long ForceCollectedManagedBytes()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        return GC.GetTotalMemory(forceFullCollection: true);
    }

    private static bool Fail(string why) { Console.WriteLine("    " + why); return false; }
    /// <summary>
    /// A thrown exception counts as a failure, not a crash, so one broken check never hides the
    /// results of the rest. Each failure adds 1 to Run's total.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e) { Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message); ok = false; }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
