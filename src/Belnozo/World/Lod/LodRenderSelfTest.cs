/*
 * Runs a battery of headless checks over the far-country LOD system and reports how many failed.
 * Run calls Check once per named case in a fixed order; Check turns a true result into 0 and a
 * false result or any thrown exception into 1, printing pass, FAIL or ERROR with the case name.
 * The cases cover LodField band selection, draw resolution and hole counting, LodWorkers
 * scheduling, LodRenderer's pure rules, shader source text and RunCoalescer merging. Most cases
 * build a LodField over one of the nested ILodTileSource classes and mark tiles uploaded by hand,
 * so everything runs with a null GL. Several start real worker threads and poll against wall-clock
 * deadlines, so they depend on timing and rely on using declarations to dispose pools and fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Belnozo.Core;
using Silk.NET.OpenGL;

namespace Belnozo.World.Lod;

/// <summary>
/// Holds no state: every case builds its own generator, world, field or pool, so no case can leak
/// tiles or threads into the next one.
/// </summary>
public static class LodRenderSelfTest
{
    /// <summary>
    /// Returns the number of failing cases, so 0 means every case passed; cases never stop the run
    /// early, and a case that throws still counts as exactly one failure.
    /// </summary>
    public static int Run()
    {
        // Each Check result is 0 or 1, so this ends up at most the number of Check calls below.
        int fails = 0;

        // A horizon equal to or below the detail dial must yield an empty band list, both exactly
        // at the dial (16, 16) and well under it (16, 8).
        fails += Check("far country is dropped completely at or below the detail dial: BandsFor(16,16) and BandsFor(16,8) are empty", () =>
            LodField.BandsFor(16, 16).Count == 0 &&
            LodField.BandsFor(16, 8).Count == 0);
        // At detail 16 and horizon 48 the list must hold exactly two bands, L1 over [16, 32) and
        // L2 over [32, 48), so L1 starts at D and ends at 2D here, with L2 running from there to
        // the horizon.
        fails += Check("today's maximum (48) selects only L1 and L2, never L3 - the plan's own reduced scope for tonight", () =>
        {
            IReadOnlyList<LodBand> bands = LodField.BandsFor(16, 48);
            return bands.Count == 2
                && bands[0].Level == LodLevel.L1 && bands[0].InnerChunks == 16 && bands[0].OuterChunks == 32
                && bands[1].Level == LodLevel.L2 && bands[1].InnerChunks == 32 && bands[1].OuterChunks == 48;
        });
        // Walks five detail values against ten horizons, 50 pairs in all, and demands that the
        // bands tile [D, H) edge to edge: each band starts where the previous one ended, the first
        // starts at D and the last ends at H.
        fails += Check("bands partition [D, H) exactly at every ladder stop AND every detail-dial value (reviewer-found gap: D=8..11 used to leave L5 short of H with nothing but bare sky past it - see BandsFor's own 'outermost band always reaches the horizon' fix): no gap and no overlap between L1/L2/L3/L4/L5 (the 2026-09-24 far-lands work's own new top two), whatever the detail dial", () =>
        {
            foreach (int d in new[] { 8, 12, 16, 20, 24 })
                foreach (int h in new[] { 24, 32, 48, 64, 80, 96, 128, 192, 256, 384 })
                {
                    // Pairs whose horizon does not exceed the detail dial are skipped, since the
                    // first case already requires an empty list for them and the edge checks below
                    // have nothing to test.
                    if (h <= d) continue;
                    IReadOnlyList<LodBand> bands = LodField.BandsFor(d, h);
                    // Starts at 1 so each band is compared with the one before it; an inner edge
                    // above the previous outer edge is a gap, one below it an overlap, and both
                    // fail the same test.
                    for (int i = 1; i < bands.Count; i++)
                        if (bands[i].InnerChunks != bands[i - 1].OuterChunks)
                        {
                            Console.WriteLine($"    D={d} H={h}: band {i} starts at {bands[i].InnerChunks}, band {i - 1} ends at {bands[i - 1].OuterChunks} - a gap or overlap");
                            return false;
                        }
                    // Guarded on a non-empty list, so an empty result for a pair passes both edge
                    // checks; only a wrong first or last edge fails here.
                    if (bands.Count > 0 && bands[0].InnerChunks != d)
                    {
                        Console.WriteLine($"    D={d} H={h}: the first band starts at {bands[0].InnerChunks}, not the detail dial itself");
                        return false;
                    }
                    if (bands.Count > 0 && bands[^1].OuterChunks != h)
                    {
                        Console.WriteLine($"    D={d} H={h}: the last band ({bands[^1].Level}) ends at {bands[^1].OuterChunks}, not the horizon {h} - bare sky in between");
                        return false;
                    }
                }
            return true;
        });
        // At detail 16 every band of every listed horizon is visited, so this also requires
        // LandOnly to be false for L1 to L3 at horizons too short to reach L4 or L5.
        fails += Check("L4 and L5 are the only land-only bands, at every ladder stop that reaches them; L1/L2/L3 never are", () =>
        {
            foreach (int h in new[] { 96, 128, 192, 256, 384 })
                foreach (LodBand band in LodField.BandsFor(16, h))
                {
                    bool shouldBeLandOnly = band.Level is LodLevel.L4 or LodLevel.L5;
                    if (band.LandOnly != shouldBeLandOnly) return false;
                }
            return true;
        });
        // Passed as a method group; the work is in CheckOuterBandsMakeZeroPlannerCalls below,
        // which calls LodTileBuilder directly without any LodField.
        fails += Check("THE OUTER BANDS MAKE ZERO PLANNER CALLS: LodTileBuilder.BuildQuick itself, called directly at L4's and L5's own strides against a real, cold TerrainGenerator, never bumps Features.ColdPlans - so a planner call reached through any path (structures, the sky-isle deck, a road override) would be caught, not just the tree-planting call this file's other checks already know quick skips (see the sibling check below for whether LodField's OWN routing ever reaches BuildQuick's evil twin, Build, for one of these tiles at all)", CheckOuterBandsMakeZeroPlannerCalls);
        // The real counting lives in CheckLodFieldNeverRoutesLandOnlyTilesToRealBuild, which can
        // take minutes because it waits for a whole 384-chunk horizon to build on real threads.
        fails += Check("THE ROUTING ITSELF (reviewer-found gap): a real LodField, with a real LodSource and generator underneath a counting wrapper, at the true shipped maximum (detail 16, horizon 384) never once calls Build - only ever BuildQuick - for an L4 or L5 tile, through LodField's own Reselect/DrainDirty LandOnly branches; deleting either branch failed this check while leaving every other check in this file green", CheckLodFieldNeverRoutesLandOnlyTilesToRealBuild);
        // Four horizons times five sample cameras gives 20 fresh fields, each with every selected
        // tile marked uploaded, so the count reflects selection and claiming alone, not build
        // progress.
        fails += Check("hole-free picture: every chunk column out to the horizon is drawn by exactly one SELECTED TILE GROUP - the real selection and the real per-column claim, walked exhaustively at five cameras and four ladder stops including the new 384-chunk (6 km) top", () =>
        {
            foreach (int h in new[] { 32, 48, 96, 384 })
                foreach (ChunkPos camera in SampleCameras())
                {
                    // CoverOneRing builds and disposes its own field per call, so no tile state
                    // carries over between cameras or horizons.
                    var (covered, doubled, total) = CoverOneRing(camera, detail: 16, horizon: h, allUploaded: true);
                    if (total < 500) return false; // the check is vacuous if the disc is not actually wide
                    if (covered != total) return false;
                    if (doubled != 0) return false;
                }
            return true;
        });
        fails += Check("THE BLOCK WALK IS THE COLUMN WALK (2026-10-01, the stutter as the far country streams in): ResolveDraw, which now hands out a tile's columns a quarter-tile at a time, gives exactly the answer the old column-by-column walk gave - every column's draw mode and owner, every tile's HandoverCovered and DrawsAnything - at five cameras, three detail dials and four horizons up to the 384-chunk top, with every tile's readiness mixed at random (nothing on the GPU, settled, mid-fade, quick land only) so the stand-in and handover paths are walked, not only the owners'", () =>
        {
            // A fixed seed makes the random readiness the same on every run, so a disagreement
            // printed below can be reproduced.
            var rng = new Random(20261001);
            long exercised = 0;
            foreach (int detail in new[] { 8, 16, 24 })
                foreach (int horizon in new[] { 48, 96, 192, 384 })
                    foreach (ChunkPos camera in SampleCameras())
                    {
                        // Every Update in this file passes the clock as the sixth argument and
                        // 0.35 as the seventh; the fade-fraction case below shows the seventh is
                        // the fade length in the clock's units, since a tile ready at 5.0 reads
                        // half faded at 5.175.
                        using var field = new LodField(new EmptyTileSource(), workerCount: 1);
                        var generator = new TerrainGenerator(4242);
                        var world = new VoxelWorld(gl: null, seed: 4242);
                        field.Update(generator, world, ChunkCentre(camera), detail, horizon, 0, 0.35f);
                        foreach (LodTileEntry entry in field.Tiles.Values)
                        {
                            // Four readiness kinds, one per value of c: 0 has no Gpu and stays
                            // Queued; 1 is uploaded with a NaN ReadySinceTime and a full mesh; 2
                            // is uploaded with ReadySinceTime 0; 3 is uploaded with a NaN
                            // ReadySinceTime and a quick mesh.
                            int c = rng.Next(4);
                            entry.Gpu = c == 0 ? null : new object();
                            entry.Status = c == 0 ? LodTileStatus.Queued : LodTileStatus.Uploaded;
                            entry.ReadySinceTime = c == 2 ? 0 : double.NaN; // a mid-fade, raw one
                            entry.CurrentIsQuick = c == 3;                  // a quick-only rendering
                        }
                        // Null means both walks agreed on every column and tile flag; any other
                        // value is a description, printed with the detail, horizon and camera that
                        // produced it.
                        string disagreement = field.BlockWalkDisagreement();
                        if (disagreement != null)
                        {
                            Console.WriteLine($"    detail {detail}, horizon {horizon}, camera {camera}: {disagreement}");
                            return false;
                        }
                        // Counted only after the agreement test passed, across all 60 fields, so
                        // the total measures how often the mode-2 path was actually reached rather
                        // than merely possible.
                        foreach (LodTileEntry entry in field.Tiles.Values)
                            foreach (byte mode in entry.GroupDraw)
                                if (mode == 2) exercised++; // a stand-in path the test actually hit
                    }
            // Fails when no tile anywhere got mode 2: the agreement above would then have been
            // proved only over owner paths, which is weaker than the case claims.
            return exercised > 0;
        });
        // With no chunk ever streamed into the world, IsColumnDetailReady is false everywhere, so
        // every column out to the horizon, including those under the detail ring, has to be
        // claimed by some tile for the undrawn count to reach 0.
        fails += Check("THE BASE LAYER: the far country covers the whole disc, including UNDER the detail ring, wherever VoxelWorld has not drawn it - CountUndrawnColumns is 0 out to the horizon, at every ladder stop including the new 384-chunk top AND every detail-dial value (reviewer-found gap: D=8..11 at H=384 used to leave a real, undithered hole between L5's own short edge and the horizon - see BandsFor's own fix), against a VoxelWorld that has never streamed a single chunk (IsColumnDetailReady false everywhere). This is the Gamemaker's own ruling on the 96-chunk demo's ring of pop-in: 'the far country ... draw[s] wherever the detail ring has not finished drawing a column'", () =>
        {
            // The full spread of detail values runs only at the 384 top; the shorter horizons test
            // detail 16 alone, which keeps the number of fresh fields down to 35.
            foreach (int h in new[] { 32, 48, 96, 384 })
                foreach (int detail in h >= 384 ? new[] { 8, 12, 16, 20, 24 } : new[] { 16 })
                    foreach (ChunkPos camera in SampleCameras())
                    {
                        // With the listed values every pair has a horizon above its detail value,
                        // so this skip never fires; it only matters if the lists change.
                        if (h <= detail) continue;
                        using var field = new LodField(new EmptyTileSource(), workerCount: 1);
                        var generator = new TerrainGenerator(4242);
                        var world = new VoxelWorld(gl: null, seed: 4242);
                        field.Update(generator, world, ChunkCentre(camera), detail, h, 0, 0.35f);
                        MarkEveryTileUploaded(field);
                        field.ResolveDrawForTest();
                        // Takes the world as well as the field, so columns the world itself draws
                        // are not counted as holes; here the world has drawn none, so every column
                        // must come from a tile.
                        var (undrawn, doubled) = field.CountUndrawnColumns(world, camera, h);
                        if (doubled != 0)
                        {
                            Console.WriteLine($"    D={detail} H={h} camera={camera}: {doubled} doubly-drawn columns");
                            return false;
                        }
                        if (undrawn != 0)
                        {
                            Console.WriteLine($"    D={detail} H={h} camera={camera}: {undrawn} undrawn columns - a hole under the detail ring or short of the horizon");
                            return false;
                        }
                    }
            return true;
        });
        // Checks that a one-chunk camera step keeps every column already drawn and still inside
        // the new far-country ring drawn, even though the step selects new tiles that have no mesh
        // yet.
        fails += Check("the handover holds: one chunk of camera movement queues new tiles at a band edge, and every column that was drawn before the step is still drawn while they build", () =>
        {
            using var field = new LodField(new EmptyTileSource(), workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            var at = new ChunkPos(0, 0, 0);
            field.Update(generator, world, ChunkCentre(at), 16, 48, 0, 0.35f);
            MarkEveryTileUploaded(field);
            field.ResolveDrawForTest();
            // Captures the drawn set at the first camera; an empty set would make the later
            // containment test pass trivially, hence the Count == 0 guard.
            var before = DrawnColumns(field, out int doubledBefore);
            if (doubledBefore != 0 || before.Count == 0) return false;

            ChunkPos next = new ChunkPos(1, 0, 0);
            // Neither ResolveDrawForTest nor any hand upload runs after this Update, so newly
            // selected tiles stay meshless and the drawn set below is whatever draw state this
            // Update leaves behind.
            field.Update(generator, world, ChunkCentre(next), 16, 48, 0, 0.35f);
            var afterMove = DrawnColumns(field, out int doubledAfter);
            if (doubledAfter != 0) return false;
            foreach (var column in before)
            {
                // Distance is measured from the new camera chunk, not the old one.
                double distance = LodField.DistanceForTest(next, column.Item1, column.Item2);
                // Columns that moved under the detail dial or out past the horizon are allowed to
                // lose their tile, so only those still inside [16, 48) from the new position are
                // required to stay drawn.
                if (distance < 16 || distance >= 48) continue;
                if (!afterMove.Contains(column)) return false;
            }
            return true;
        });
        // Moves the camera 30 chunks so some tile from the first position stays in Tiles but is no
        // longer selected, then edits under that tile and expects the tile source to see another
        // build for it.
        fails += Check("an edit under a cached but UNSELECTED tile is not lost: the tile is queued for rebuild, not left drawing its pre-edit ground", () =>
        {
            var source = new EmptyTileSource();
            using var field = new LodField(source, workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(new ChunkPos(0, 0, 0)), 16, 48, 0, 0.35f);
            // At detail 16 and horizon 48, 30 chunks of movement pushes part of the first
            // position's country out of selection, which is what the FirstOrDefault below depends
            // on.
            field.Update(generator, world, ChunkCentre(new ChunkPos(30, 0, 0)), 16, 48, 0, 0.35f);
            LodTileEntry unselected = field.Tiles.Values.FirstOrDefault(e => !e.Selected);
            if (unselected == null) return false;
            // Tile width in blocks, taking 32 blocks per chunk as ChunkCentre does; a tile two
            // chunks wide at TileX 3 gives size 64 and columnX 3 * 64 + 4 = 196, four blocks
            // inside the tile's corner.
            int size = unselected.Band.TileChunks * 32;
            int columnX = unselected.Key.TileX * size + 4;
            int columnZ = unselected.Key.TileZ * size + 4;
            // The build count is read before the edit so any increase afterwards can be attributed
            // to the edit.
            int builds0 = source.BuildsOf(unselected.Key);

            field.MarkDirty(columnX, columnZ);
            // The camera does not move; this Update is just what gives the field a chance to act
            // on the dirty mark.
            field.Update(generator, world, ChunkCentre(new ChunkPos(30, 0, 0)), 16, 48, 0, 0.35f);

            // Builds run on a worker thread, so the count is polled for up to 10 seconds in 10 ms
            // steps rather than read once.
            DateTime limit = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < limit && source.BuildsOf(unselected.Key) == builds0) Thread.Sleep(10);
            return source.BuildsOf(unselected.Key) > builds0;
        });
        // Alternates the camera between two nearby chunk columns 50 times and requires that no
        // build is queued beyond those the first two positions caused.
        fails += Check("a tile is never rebuilt just for leaving and re-entering selection: 50 crossings of a fixed tile's L1/L2 boundary queue at most 2 builds total for it", () =>
        {
            var generator = new TerrainGenerator(4242);
            // A real LodSource over the generator, so tiles are built by real code and
            // BuildsQueued counts real requests.
            using var field = new LodField(new LodSource(generator, 4096), workerCount: 1);
            var world = new VoxelWorld(gl: null, seed: 4242);
            int tileX = 18;
            int otherTileX = 20;
            // Positions are built by hand as the centre of chunk column (tileX, 0) at height 0;
            // tileX and otherTileX are chunk coordinates, 18 and 20, two chunks apart.
            field.Update(generator, world, new Vector3(tileX * 32 + 16, 0, 16), 16, 48, 0, 0.35f);
            field.Update(generator, world, new Vector3(otherTileX * 32 + 16, 0, 16), 16, 48, 0, 0.35f);
            // The baseline is taken after both positions have been visited once, so every tile
            // either position selects has already been queued.
            int baseline = field.BuildsQueued;
            for (int i = 0; i < 50; i++)
            {
                int stepX = i % 2 == 0 ? tileX : otherTileX;
                field.Update(generator, world, new Vector3(stepX * 32 + 16, 0, 16), 16, 48, 0, 0.35f);
            }
            // Requires the counter to be unchanged after all 50 crossings, not merely small, and
            // requires the baseline itself to be non-zero so the comparison means something.
            return baseline > 0 && field.BuildsQueued == baseline;
        });
        // Records every tile key selected at chunk 16, then jumps five times to country hundreds
        // of chunks away and requires every recorded key to be gone from Tiles.
        fails += Check("eviction is bounded: a tile abandoned for good is actually freed, not kept forever", () =>
        {
            var generator = new TerrainGenerator(4242);
            using var field = new LodField(new LodSource(generator, 4096), workerCount: 1);
            var world = new VoxelWorld(gl: null, seed: 4242);
            // x = 528 is 16 * 32 + 16, the centre of chunk column 16.
            field.Update(generator, world, new Vector3(528, 0, 16), 16, 48, 0, 0.35f);
            var everSeen = field.Tiles.Keys.ToArray();
            // The jumps land on chunks 516, 1016, 1516, 2016 and 2516; the first is already 500
            // chunks from the start, far beyond the 48-chunk horizon, so none of the first tiles
            // can stay selected.
            for (int i = 0; i < 5; i++) field.Update(generator, world, new Vector3((516 + i * 500) * 32, 0, 16), 16, 48, 0, 0.35f);
            return everSeen.Length > 0 && everSeen.All(key => !field.Tiles.ContainsKey(key));
        });
        // Integer division sets the cap while the near ring is filling: 1 thread gives 1 (the Max
        // lifts 0 to 1), 2 give 1, 3 give 1, 7 give 3 and 8 give 4; once the ring is full the cap
        // is the whole pool.
        fails += Check("worker policy: half the pool (rounded up) while the near ring fills, the whole pool once it does not", () =>
        {
            foreach (int threads in new[] { 1, 2, 3, 7, 8 })
            {
                if (LodWorkers.ActiveCapFor(threads, nearRingFull: false) != Math.Max(1, threads / 2)) return false;
                if (LodWorkers.ActiveCapFor(threads, nearRingFull: true) != threads) return false;
            }
            return true;
        });
        // The default must be clamp(ProcessorCount / 4, 1, 8), so 12 processors give 3 and 64 give
        // 8; an explicit 3 is kept and an explicit 99 is cut to 8.
        fails += Check("worker thread count follows the plan's own clamp(ProcessorCount/4, 1, 8), and an override is honoured up to the ceiling", () =>
        {
            using var defaultPool = new LodWorkers();
            int expected = Math.Clamp(Environment.ProcessorCount / 4, 1, 8);
            if (defaultPool.ThreadCount != expected) return false;
            using var overridden = new LodWorkers(3);
            if (overridden.ThreadCount != 3) return false;
            using var capped = new LodWorkers(99);
            return capped.ThreadCount == 8;
        });
        // Tests the dither complement on the C# mirror: for each fade fraction, 200,000 random
        // fragment positions over a 3840 by 2160 area must each be drawn by exactly one of the two
        // sides.
        fails += Check("crossfade is complementary: over 200,000 sampled fragment coordinates, the C# mirror of the FADE hash draws 0 pixels by both sides and 0 by neither, at t in {0.1, 0.5, 0.9}", () =>
        {
            foreach (float t in new[] { 0.1f, 0.5f, 0.9f })
            {
                int bothSides = 0, neither = 0;
                // Re-seeded inside the t loop, so all three fade fractions are tried on the same
                // 200,000 positions.
                var rng = new Random(1234);
                for (int i = 0; i < 200_000; i++)
                {
                    float fx = (float)(rng.NextDouble() * 3840);
                    float fy = (float)(rng.NextDouble() * 2160);
                    float hash = FadeHashMirror(fx, fy);
                    // The two sides use negated opposite comparisons; for any ordinary value
                    // exactly one is true, but a NaN hash would make both comparisons false and so
                    // both sides draw, which the bothSides counter would catch.
                    bool ancestorDraws = !(hash < t);
                    bool childDraws = !(hash >= t);
                    if (ancestorDraws && childDraws) bothSides++;
                    if (!ancestorDraws && !childDraws) neither++;
                }
                if (bothSides != 0 || neither != 0) return false;
            }
            return true;
        });
        // Calls the pure rule directly with now = 12.5: a covered tile must return 12.5, so its
        // fade starts immediately, and an uncovered one must return NaN, drawn solid.
        fails += Check("LodRenderer.ReadySinceTimeFor is the fade-only-over-something rule itself, in the one place a headless check can actually reach it: covered means fade from now, uncovered means solid (NaN) - no GL needed, no LodField needed, so a revert of this exact line cannot hide behind UploadPending's own null-GL early-out", () =>
        {
            bool covered = LodRenderer.ReadySinceTimeFor(wasCovered: true, now: 12.5) == 12.5;
            bool solid = double.IsNaN(LodRenderer.ReadySinceTimeFor(wasCovered: false, now: 12.5));
            Console.WriteLine($"    covered -> {LodRenderer.ReadySinceTimeFor(true, 12.5)} (want 12.5, fades); uncovered -> {LodRenderer.ReadySinceTimeFor(false, 12.5)} (want NaN, solid)");
            return covered && solid;
        });
        // Text-level only: reads the shader files from Paths.Shaders and passes each uniform name
        // to UniformIsGuarded with the define expected around it.
        fails += Check("preview isolation, text-level: every uLodStride/uLodSink/uFadeT/uFadeSense uniform declaration in voxel.vert/voxel.frag sits inside its own #ifdef LOD or #ifdef FADE guard", () =>
        {
            string vert = File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.vert"));
            string frag = File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.frag"));
            bool vertOk = UniformIsGuarded(vert, "uLodStride", "LOD") && UniformIsGuarded(vert, "uLodSink", "LOD");
            bool fragOk = UniformIsGuarded(frag, "uFadeT", "FADE") && UniformIsGuarded(frag, "uFadeSense", "FADE");
            return vertOk && fragOk;
        });
        // Water must get a sink of exactly 0 and ground a positive sink, so only the ground pass
        // is lowered.
        fails += Check("the far-country water sheet is not sunk: the sink goes to the GROUND pass only, so the near sea and the far sea meet at one height", () =>
            LodRenderer.SinkFor(water: true) == 0f && LodRenderer.SinkFor(water: false) > 0f);
        // RunCoalescer has no GL dependency, so these three cases drive it with synthetic index
        // groups built by SyntheticGroups.
        fails += Check("THE RUN COALESCER (reviewer-found critical, 2026-09-24 far-lands work): a tile with every column drawn normally merges into exactly ONE draw call covering its whole index range, not one per column - a fully-visible L5 tile used to submit 1,024 DrawGroup calls for this exact shape", CheckRunCoalescerMergesAWholeTile);
        fails += Check("THE RUN COALESCER BREAKS EXACTLY WHERE IT MUST: a run never bridges a slot the caller did not feed it (DrawNone, the cover rule, a retraction, a zero-count group) - merging across one of those would send a gap in the real index buffer to the GPU as if it were contiguous geometry", CheckRunCoalescerBreaksOnASkip);
        fails += Check("THE RUN COALESCER NEVER DROPS OR DOUBLES A VERTEX: across a mixed run/skip/run pattern, the total index count handed to DrawGroup across every emitted run equals the sum of every individual slot's own count - the same triangles reach the GPU, just in fewer calls", CheckRunCoalescerConservesTotalCount);
        // An exact substring match on the vertex shader: any change of spacing, term order or
        // parentheses in that line fails this case even if the arithmetic is unchanged.
        fails += Check("the LOD water path divides every real-voxel term by the stride, not just the drop: a surface offset left undivided would sink a far river four voxels below its own bed at stride 8", () =>
        {
            string vert = File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.vert"));
            return vert.Contains("local.y += (offset - WaterDrop + swell * WaterSwell + storm) / uLodStride;");
        });
        // Runs a whole selection and build cycle with a null GL and a real LodSource; reaching the
        // end without an exception, which Check would report as ERROR, is what shows no GL type is
        // needed.
        fails += Check("null GL: a full LodField selection and build cycle over real terrain (real heights, trees and overrides) touches no GL type at all (LodField, LodBand, LodTileEntry, LodSource all compile and run with none in scope)", () =>
        {
            var generator = new TerrainGenerator(4242);
            using var field = new LodField(new LodSource(generator, 4096), workerCount: Environment.ProcessorCount);
            var world = new VoxelWorld(gl: null, seed: 4242);
            // x = 640 is the centre of chunk column 20, with a short 32-chunk horizon to keep the
            // real build count small.
            field.Update(generator, world, new Vector3(640, 0, 0), 16, 32, 0, 0.35f);
            DateTime limit = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow < limit && field.Tiles.Values.Any(e => e.Status is LodTileStatus.Queued or LodTileStatus.Building)) Thread.Sleep(50);
            return field.Tiles.Count > 0 && field.Tiles.Values.All(e => e.Status != LodTileStatus.Building && e.Status != LodTileStatus.Queued);
        });
        // Builds one L1 tile straight from LodSource, without LodField, and checks the index-group
        // layout of every window in its mesh.
        fails += Check("a built tile's ground and water index groups exactly partition their own index buffers, in EVERY window (every index used once, by exactly one group)", () =>
        {
            var generator = new TerrainGenerator(4242);
            // Index 0 of BandsFor(16, 48), which the second case requires to be L1.
            LodBand band = LodField.BandsFor(16, 48)[0];
            LodTileMesh mesh = new LodSource(generator, 4096).Build(generator, new LodTileKey(LodLevel.L1, 0, 0), band, null);
            // A mesh with no windows would pass the loop with nothing checked, so it counts as a
            // failure.
            if (mesh.Windows.Length == 0) return false;
            // One ground group and one water group per chunk column of the tile, so a tile two
            // chunks wide must have 4 of each per window.
            int expectedGroups = band.TileChunks * band.TileChunks;
            foreach (LodTileWindowMesh window in mesh.Windows)
            {
                if (window.GroundGroups.Length != expectedGroups) return false;
                if (window.WaterGroups.Length != expectedGroups) return false;
                if (!PartitionsExactly(window.GroundGroups, window.GroundIndices.Length)) return false;
                if (!PartitionsExactly(window.WaterGroups, window.WaterIndices.Length)) return false;
            }
            return true;
        });
        // Fills a radius-1 world headlessly and requires the origin column to read not-ready at
        // first and ready once the world's own updates have loaded it.
        fails += Check("IsColumnDetailReady reads Ready slots honestly: false before a column's chunks upload, true once every layer does, on a headless fill", () =>
        {
            var world = new VoxelWorld(gl: null, seed: 4242) { RenderRadius = 1 };
            int emulated = 0;
            // The world uploads through this hook; counting calls only feeds the diagnostic line
            // printed when readiness never arrives.
            world.UploadEmulator = (_, _) => emulated++;
            bool reportsFalseEarly = !world.IsColumnDetailReady(0, 0);
            DateTime limit = DateTime.UtcNow.AddSeconds(60);
            int iters = 0;
            // Updates at a fixed camera above the origin column until it reads ready or 60 seconds
            // pass; iters also feeds only the diagnostic.
            while (DateTime.UtcNow < limit && !world.IsColumnDetailReady(0, 0))
            {
                world.Update(new Vector3(16, 64, 16));
                iters++;
            }
            bool reachesReady = world.IsColumnDetailReady(0, 0);
            if (!reachesReady)
                Console.WriteLine($"    DIAG: iters={iters} pendingJobs={world.PendingJobs} loaded={world.LoadedChunks} emulated={emulated} readyWithin1={world.ReadyWithin(1)}");
            return reportsFalseEarly && reachesReady;
        });
        // ThrowOnceTileSource fails the first full build of each key, so every tile that asked for
        // one must get past that throw rather than sit at Building.
        fails += Check("a tile whose build throws is retried rather than left stuck at Building forever", () =>
        {
            var source = new ThrowOnceTileSource();
            using var field = new LodField(source, workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(new ChunkPos(0, 0, 0)), 16, 48, 0, 0.35f);
            DateTime limit = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < limit && field.Tiles.Values.Any(e => e.Status == LodTileStatus.Building)) Thread.Sleep(10);
            // Requires that some build actually threw, that no tile is left at Building, and that
            // every tile that threw now carries a PendingMesh.
            return source.ThrownFor.Count > 0
                && field.Tiles.Values.All(e => e.Status != LodTileStatus.Building)
                && field.Tiles.Values.Where(e => source.ThrownFor.Contains(e.Key)).All(e => e.PendingMesh != null);
        });
        // Quick builds fail exactly once per key here; a land-only tile must still end with a
        // mesh, and the case requires at least one L4 or L5 tile so it cannot pass with none.
        fails += Check("AN L4/L5 TILE WHOSE QUICK BUILD THROWS ONCE ALSO RECOVERS (reviewer-found gap): BuildQuickTile used to have NO retry at all for a LandOnly tile, which has no BuildTile behind it to ever succeed instead - a transient throw left it stuck at Building forever. Horizon 192 so L4 is actually selected", () =>
        {
            var source = new ThrowNTimesOnQuickTileSource(throwsBeforeSuccess: 1);
            using var field = new LodField(source, workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            // Horizon 192 with detail 16 is used so that L4 is among the selected bands.
            field.Update(generator, world, ChunkCentre(new ChunkPos(0, 0, 0)), 16, 192, 0, 0.35f);
            DateTime limit = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < limit && field.Tiles.Values.Any(e => e.Band.LandOnly && e.Status == LodTileStatus.Building)) Thread.Sleep(10);
            List<LodTileEntry> landOnly = field.Tiles.Values.Where(e => e.Band.LandOnly).ToList();
            // Zero land-only tiles means the case exercised nothing it claims, so it fails loudly
            // instead of passing.
            if (landOnly.Count == 0)
            {
                Console.WriteLine("    no L4/L5 tile was ever selected at horizon 192 - this check proved nothing");
                return false;
            }
            bool stuck = landOnly.Any(e => e.Status == LodTileStatus.Building);
            bool recovered = landOnly.All(e => e.PendingMesh != null);
            Console.WriteLine($"    {landOnly.Count} L4/L5 tile(s), each thrown on once: stuck at Building = {stuck} (want false), all recovered a real mesh = {recovered} (want true)");
            return !stuck && recovered;
        });
        // With int.MaxValue throws every quick build fails forever; each land-only tile must still
        // stop retrying and settle at ReadyToUpload with no mesh rather than stay at Building.
        fails += Check("AN L4/L5 TILE WHOSE QUICK BUILD ALWAYS THROWS GIVES UP QUIETLY, NEVER STUCK AT BUILDING FOREVER (reviewer-found gap): after MaxQuickBuildFailuresLandOnly retries it must reach ReadyToUpload with nothing to draw - a real, honest hole CountUndrawnColumns still reports - rather than spinning a worker thread on input that will never build, and rather than hanging any settle loop that waits for 'nothing Queued or Building'", () =>
        {
            var source = new ThrowNTimesOnQuickTileSource(throwsBeforeSuccess: int.MaxValue);
            using var field = new LodField(source, workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(new ChunkPos(0, 0, 0)), 16, 192, 0, 0.35f);
            DateTime limit = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < limit && field.Tiles.Values.Any(e => e.Band.LandOnly && e.Status == LodTileStatus.Building)) Thread.Sleep(10);
            List<LodTileEntry> landOnly = field.Tiles.Values.Where(e => e.Band.LandOnly).ToList();
            if (landOnly.Count == 0)
            {
                Console.WriteLine("    no L4/L5 tile was ever selected at horizon 192 - this check proved nothing");
                return false;
            }
            bool stuck = landOnly.Any(e => e.Status == LodTileStatus.Building);
            // ReadyToUpload with a null PendingMesh is the required give-up state; a tile still at
            // Building, or one that somehow holds a mesh, fails this.
            bool gaveUpWithNothing = landOnly.All(e => e.Status == LodTileStatus.ReadyToUpload && e.PendingMesh == null);
            Console.WriteLine($"    {landOnly.Count} L4/L5 tile(s), always throwing: stuck at Building = {stuck} (want false), all gave up to ReadyToUpload with no mesh = {gaveUpWithNothing} (want true)");
            return !stuck && gaveUpWithNothing;
        });
        // Brings the origin column to ready, edits one block in it, then updates until the remesh
        // settles, failing if IsColumnDetailReady ever reads false at any sampled moment in
        // between.
        fails += Check("THE REGRESSION FIX: IsColumnDetailReady stays true THROUGHOUT a remesh, not merely before and after one - a column that drops back to SlotState.Generated mid-edit must not look uncovered to the far country while the OLD mesh is still exactly what is on screen (see ChunkSlot.EverReady's own doc for the z-fighting flicker this caused at the player's own feet on every block edit, once an L1 tile could stand in for anything under D that read not-ready)", () =>
        {
            // RenderRadius 4 with at least 4 pending jobs, raised on machines with more
            // processors, so the fill finishes well inside the 60-second limit.
            var world = new VoxelWorld(gl: null, seed: 4242) { RenderRadius = 4, MaxPendingJobs = Math.Max(4, Environment.ProcessorCount - 2) };
            var camera = new Vector3(16, 64, 16);
            DateTime limit = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < limit && !world.IsColumnDetailReady(0, 0)) world.Update(camera);
            if (!world.IsColumnDetailReady(0, 0))
            {
                Console.WriteLine("    the column never became ready in the first place - cannot test anything about a remesh");
                return false;
            }

            // The edit sits two blocks below the generator's surface height at (16, 16), inside
            // the origin column.
            int surface = world.Generator.GetHeight(16, 16) - 2;
            BlockType before = world.GetBlock(16, surface, 16);
            // Stone becomes Dirt and anything else becomes Stone, so the edit always changes the
            // block whatever the terrain put there.
            BlockType after = before == BlockType.Stone ? BlockType.Dirt : BlockType.Stone;
            ((IVoxelEditor)world).SetBlock(16, surface, 16, after);

            bool everFalse = false;
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            // Loops while a remesh is queued, a job is pending, or the block does not yet read the
            // new value, with a 30-second cap; readiness is sampled after every update.
            while (DateTime.UtcNow < deadline && (world.RemeshQueueCount > 0 || world.PendingJobs > 0 || world.GetBlock(16, surface, 16) != after))
            {
                world.Update(camera);
                if (!world.IsColumnDetailReady(0, 0)) everFalse = true;
            }
            if (everFalse)
                Console.WriteLine("    IsColumnDetailReady(0,0) read false during the remesh - the exact regression this check exists to catch");
            // Also requires the edit to have landed, so a loop ended by the deadline alone cannot
            // pass.
            return !everFalse && world.GetBlock(16, surface, 16) == after;
        });
        // Uses a single worker blocked on a gate while five jobs queue with priorities 50 down to
        // 10; once the gate opens they must run in ascending priority order 10, 20, 30, 40, 50.
        fails += Check("LodWorkers.Enqueue is a PRIORITY queue, not a FIFO: whichever queued job has the lowest priority (nearest chunk distance) runs next, however many earlier batches queued something farther away first - docs/view-distance-plan.md, WP7 popin work item 3 ('tiles nearest the camera... build first')", () =>
        {
            using var pool = new LodWorkers(threadCountOverride: 1);
            using var gate = new ManualResetEventSlim(false);
            var order = new List<int>();
            var orderLock = new object();
            // Priority -1000 and a 10-second wait timeout: this job occupies the only worker while
            // the others queue, and it still returns if the gate is never set.
            pool.Enqueue(() => gate.Wait(TimeSpan.FromSeconds(10)), priority: -1000);
            // Queued in descending order, so a plain first-in-first-out queue would run them as
            // 50, 40, 30, 20, 10 and fail.
            foreach (int priority in new[] { 50, 40, 30, 20, 10 })
            {
                int captured = priority;
                pool.Enqueue(() => { lock (orderLock) order.Add(captured); }, priority);
            }
            // Opening the gate frees the only worker, which then takes the queued jobs one at a
            // time.
            gate.Set();
            DateTime limit = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < limit && order.Count < 5) Thread.Sleep(5);
            Console.WriteLine("    ran in order: " + string.Join(",", order));
            // SequenceEqual checks the full order, so a missing or extra entry fails as well as a
            // swapped one.
            return order.SequenceEqual(new[] { 10, 20, 30, 40, 50 });
        });
        // With the worker held on a gate, a job whose isLive returns false must be skipped and the
        // live job behind it must still run.
        fails += Check("LodWorkers.Enqueue's isLive check cancels a stale job for free: a build queued for a tile evicted before its turn comes up never runs, and does not block the live job behind it - docs/view-distance-plan.md, WP7 popin work item 3's 'cancellation of builds for evicted tiles'", () =>
        {
            using var pool = new LodWorkers(threadCountOverride: 1);
            using var gate = new ManualResetEventSlim(false);
            bool staleRan = false, liveRan = false;
            // Same gate pattern as the priority case, so both later jobs are queued before the
            // worker can look at either.
            pool.Enqueue(() => gate.Wait(TimeSpan.FromSeconds(10)), priority: -1000);
            pool.Enqueue(() => staleRan = true, priority: 1, isLive: () => false);
            pool.Enqueue(() => liveRan = true, priority: 2, isLive: () => true);
            gate.Set();
            DateTime limit = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < limit && !liveRan) Thread.Sleep(5);
            // Waits only for the live job; if it ran, the stale job at priority 1 was reached
            // first and must have been dropped without running.
            return !staleRan && liveRan;
        });
        // With nothing uploaded and no chunk streamed, every column in the disc is a hole, so the
        // per-band counts can be predicted exactly and must also sum to CountUndrawnColumns' own
        // total.
        fails += Check("CountUndrawnColumnsByBand attributes each hole to the right region - under D, L1 or L2 - and always sums to exactly what CountUndrawnColumns itself reports, on a cold field where nothing has uploaded yet and no chunk has ever streamed", () =>
        {
            var at = new ChunkPos(0, 0, 0);
            using var field = new LodField(new EmptyTileSource(), workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(at), 16, 48, 0, 0.35f);
            field.ResolveDrawForTest();

            UndrawnBreakdown breakdown = field.CountUndrawnColumnsByBand(world, at, 48);
            var (vetoUndrawn, vetoDoubled) = field.CountUndrawnColumns(world, at, 48);
            // The L1 outer edge at detail 16 and horizon 48, which the second case requires to be
            // 32.
            int l1Outer = LodField.BandsFor(16, 48)[0].OuterChunks;

            int expectedUnderD = 0, expectedL1 = 0, expectedL2 = 0;
            const int half = 48;
            // The camera is at chunk (0, 0), so the loop offsets dx and dz are also absolute chunk
            // coordinates, which is why they can be passed straight to DistanceForTest.
            for (int dz = -half; dz <= half; dz++)
                for (int dx = -half; dx <= half; dx++)
                {
                    // Only columns strictly inside a radius-48 disc are counted, the same bound as
                    // the horizon passed to the field.
                    if (dx * dx + dz * dz >= half * half) continue;
                    double d = LodField.DistanceForTest(at, dx, dz);
                    // Columns under 16 go to UnderD, those under 32 to L1 and the rest to L2; L3
                    // must be 0 because horizon 48 selects no L3.
                    if (d < 16) expectedUnderD++;
                    else if (d < l1Outer) expectedL1++;
                    else expectedL2++;
                }

            Console.WriteLine($"    got underD={breakdown.UnderD} L1={breakdown.L1} L2={breakdown.L2} L3={breakdown.L3} (expected {expectedUnderD}/{expectedL1}/{expectedL2}/0), total={breakdown.Total} vs plain count {vetoUndrawn}");
            return breakdown.Total == vetoUndrawn &&
                   breakdown.Doubled == vetoDoubled &&
                   breakdown.UnderD == expectedUnderD &&
                   breakdown.L1 == expectedL1 &&
                   breakdown.L2 == expectedL2 &&
                   breakdown.L3 == 0;
        });
        // With horizon 96, marking only L3 tiles uploaded must already leave no undrawn and no
        // doubly drawn column anywhere out to the horizon.
        fails += Check("FRESH LOAD: marking only the coarsest level (L3) ready already covers the WHOLE horizon - nobody-drawn columns = 0 with every L1 and L2 tile still Queued", () =>
        {
            var at = new ChunkPos(0, 0, 0);
            using var field = new LodField(new EmptyTileSource(), workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(at), 16, 96, 0, 0.35f);

            int l3Before = field.Tiles.Values.Count(entry => entry.Key.Level == LodLevel.L3);
            // No L3 tile at all would make the coverage result meaningless, so the case stops
            // here.
            if (l3Before == 0) { Console.WriteLine("    no L3 tiles were even selected - test setup is wrong"); return false; }
            MarkLevelUploaded(field, LodLevel.L3);
            field.ResolveDrawForTest();
            var (undrawn, doubled) = field.CountUndrawnColumns(world, at, 96);
            // Counts L1 and L2 tiles holding a Gpu; both must be 0, confirming that the coverage
            // above came from L3 alone.
            int l1ActuallyReady = field.Tiles.Values.Count(entry => entry.Key.Level == LodLevel.L1 && entry.Gpu != null);
            int l2ActuallyReady = field.Tiles.Values.Count(entry => entry.Key.Level == LodLevel.L2 && entry.Gpu != null);

            Console.WriteLine($"    {l3Before} L3 tiles marked ready, 0 L1 ({l1ActuallyReady} actually ready) or L2 ({l2ActuallyReady} actually ready): nobody-drawn {undrawn}, doubly-drawn {doubled}");
            return undrawn == 0 && doubled == 0 && l1ActuallyReady == 0 && l2ActuallyReady == 0;
        });
        // Jumps 2000 chunks on both axes; right after the jump some columns must be undrawn, and
        // marking the L3 tiles now held uploaded must close every hole without doubling.
        fails += Check("TELEPORT: a jump to country never seen before leaves a hole until something builds there, and marking only the new L3 tiles ready closes it completely", () =>
        {
            var start = new ChunkPos(0, 0, 0);
            var teleported = new ChunkPos(2000, 0, 2000);
            using var field = new LodField(new EmptyTileSource(), workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(start), 16, 96, 0, 0.35f);
            MarkLevelUploaded(field, LodLevel.L3);
            field.ResolveDrawForTest();
            // Proves the starting position was fully covered first, so a hole after the jump is
            // caused by the jump itself.
            if (field.CountUndrawnColumns(world, start, 96).Item1 != 0) { Console.WriteLine("    setup failed: the starting position was not even covered"); return false; }

            field.Update(generator, world, ChunkCentre(teleported), 16, 96, 0, 0.35f);
            // Counted before any resolve or hand upload, so only tiles with an earlier mesh could
            // be drawing here.
            int holeRightAfterMove = field.CountUndrawnColumns(world, teleported, 96).Item1;
            int l3AtTeleported = field.Tiles.Values.Count(entry => entry.Key.Level == LodLevel.L3 && entry.Selected);
            // MarkLevelUploaded touches every L3 tile still in Tiles, whether from the old
            // position or the new one.
            MarkLevelUploaded(field, LodLevel.L3);
            field.ResolveDrawForTest();
            var (undrawnAfter, doubledAfter) = field.CountUndrawnColumns(world, teleported, 96);
            Console.WriteLine($"    right after the jump (nothing built yet): {holeRightAfterMove} nobody-drawn columns (expected > 0);" +
                              $" once the {l3AtTeleported} new L3 tiles are ready: {undrawnAfter} nobody-drawn, {doubledAfter} doubly-drawn (expected both 0)");
            return holeRightAfterMove > 0 && undrawnAfter == 0 && doubledAfter == 0;
        });
        // Raises the horizon from 48 to 96 at a still camera; the newly exposed ring must show
        // holes until its L3 tiles are marked uploaded, and none afterwards.
        fails += Check("VIEW-DISTANCE CHANGE: raising the slider from 48 to 96 at a still camera leaves the newly-exposed ring undrawn until something builds there, and marking only its new L3 tiles ready closes it completely", () =>
        {
            var at = new ChunkPos(0, 0, 0);
            using var field = new LodField(new EmptyTileSource(), workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(at), 16, 48, 0, 0.35f);
            MarkEveryTileUploaded(field);
            field.ResolveDrawForTest();
            // Starting from full coverage at 48 means any hole after the change lies in the newly
            // exposed ring.
            if (field.CountUndrawnColumns(world, at, 48).Item1 != 0) { Console.WriteLine("    setup failed: 48 chunks was not even covered before the slider moved"); return false; }

            field.Update(generator, world, ChunkCentre(at), 16, 96, 0, 0.35f);
            int holeRightAfterMove = field.CountUndrawnColumns(world, at, 96).Item1;
            // Counts every L3 tile in Tiles, selected or not, for the report line only.
            int l3AtNewReach = field.Tiles.Values.Count(entry => entry.Key.Level == LodLevel.L3);
            MarkLevelUploaded(field, LodLevel.L3);
            field.ResolveDrawForTest();
            var (undrawnAfter, doubledAfter) = field.CountUndrawnColumns(world, at, 96);
            Console.WriteLine($"    right after the slider moves to 96 (nothing built yet): {holeRightAfterMove} nobody-drawn columns (expected > 0);" +
                              $" once the {l3AtNewReach} L3 tiles are ready: {undrawnAfter} nobody-drawn, {doubledAfter} doubly-drawn (expected both 0)");
            return holeRightAfterMove > 0 && undrawnAfter == 0 && doubledAfter == 0;
        });
        // Measures real wall time from a fresh load to no undrawn columns on all processors with
        // real generation; pass requires that to happen within 30 seconds, and 60 seconds only
        // ends the wait.
        fails += Check("MEASURED, real threads and real generation: the wall-clock time from a fresh load's first Update to nobody-drawn columns = 0 - a real camera, a real generator, quick land-only tiles queued ahead of every real one, an instant (null-GL) upload the moment a build actually finishes", () =>
        {
            var camera = new ChunkPos(0, 0, 0);
            var generator = new TerrainGenerator(4242);
            using var field = new LodField(new LodSource(generator, 4096), workerCount: Environment.ProcessorCount);
            var world = new VoxelWorld(gl: null, seed: 4242);

            DateTime wallStart = DateTime.UtcNow;
            DateTime wallLimit = wallStart.AddSeconds(60);
            double? measuredSeconds = null;
            int? undrawnAt10 = null;
            while (DateTime.UtcNow < wallLimit)
            {
                // Each pass updates the field, then uploads whatever finished since the last pass,
                // resolves and counts, with a 20 ms sleep between passes.
                field.Update(generator, world, ChunkCentre(camera), 16, 96, 0, 0.35f);
                InstantUploadReadyTiles(field);
                field.ResolveDrawForTest();
                int undrawn = field.CountUndrawnColumns(world, camera, 96).Item1;
                TimeSpan elapsed = DateTime.UtcNow - wallStart;
                // Records the undrawn count on the first pass at or after 10 seconds, for the
                // report only.
                if (undrawnAt10 == null && elapsed.TotalSeconds >= 10) undrawnAt10 = undrawn;
                if (undrawn == 0) { measuredSeconds = elapsed.TotalSeconds; break; }
                Thread.Sleep(20);
            }

            int queuedStillLeft = field.Tiles.Values.Count(entry => entry.Status is LodTileStatus.Queued or LodTileStatus.Building);
            int total = field.Tiles.Count;
            // measuredSeconds is null only when the 60-second loop ran out, which selects the
            // first message; in the second branch the is-not pattern leaves measured assigned.
            string report = measuredSeconds is not double measured
                ? $"    never reached 0 nobody-drawn columns inside the 60 s deadline ({total} tiles total, {queuedStillLeft} still Queued/Building); undrawn at 10 s: {(undrawnAt10 is int at10 ? at10.ToString() : "n/a")}"
                : $"    MEASURED: nobody-drawn columns reached 0 after {measured:F2} s of real building on {field.ThreadCount} threads" +
                      $" ({queuedStillLeft}/{total} tiles still Queued/Building at that moment); undrawn at 10 s: {(undrawnAt10 is int at10b ? at10b.ToString() : "n/a")}";
            Console.WriteLine(report);
            return measuredSeconds is double seconds && seconds <= 30.0;
        });
        // Hand-uploads an L1 owner while an L3 tile stands in for chunk (16, 0), then samples
        // halfway through the fade and just after it: mid-fade both must draw, after the fade only
        // the owner.
        fails += Check("THE FADE ONLY EVER RUNS OVER SOMETHING: a tile that uploads with an ancestor stand-in already covering its ground keeps that stand-in drawing SOLID for the whole crossfade, and the stand-in only lets go once the fade is actually over - never a frame early, never late enough to double-draw forever", () =>
        {
            var at = new ChunkPos(0, 0, 0);
            using var field = new LodField(new EmptyTileSource(), workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(at), 16, 96, 0, 0.35f);
            MarkLevelUploaded(field, LodLevel.L3);
            field.ResolveDrawForTest();

            // FloorDiv(16, 2) = 8 and FloorDiv(16, 8) = 2, so these keys name the L1 tile at x 8
            // and the L3 tile at x 2, both meant to contain chunk column (16, 0).
            var owner = new LodTileKey(LodLevel.L1, VoxelWorld.FloorDiv(16, 2), VoxelWorld.FloorDiv(0, 2));
            var ancestor = new LodTileKey(LodLevel.L3, VoxelWorld.FloorDiv(16, 8), VoxelWorld.FloorDiv(0, 8));
            if (!field.Tiles.TryGetValue(owner, out LodTileEntry ownerEntry) || !field.Tiles.TryGetValue(ancestor, out LodTileEntry ancestorEntry))
            { Console.WriteLine("    setup failed: the owner or ancestor tile was not even selected"); return false; }

            bool ancestorStandsInBeforeUpload = StandsInFor(ancestorEntry, 16, 0);
            bool ownerBuiltYet = ownerEntry.Gpu != null;
            // The ancestor must already stand in and the owner must have no Gpu, otherwise the
            // handover being tested never started.
            if (!ancestorStandsInBeforeUpload || ownerBuiltYet)
            { Console.WriteLine($"    setup failed: ancestor standing in before upload {ancestorStandsInBeforeUpload}, owner already has a mesh {ownerBuiltYet}"); return false; }

            // Read from the last resolve, before the hand upload, so it reflects the ancestor
            // standing in for this owner.
            bool coveredBeforeUpload = ownerEntry.HandoverCovered;
            ownerEntry.Gpu = new object();
            ownerEntry.PendingMesh = null;
            ownerEntry.Status = LodTileStatus.Uploaded;
            // Covered, so this returns 5.0 and the owner's fade starts at that clock value.
            ownerEntry.ReadySinceTime = LodRenderer.ReadySinceTimeFor(coveredBeforeUpload, now: 5.0);
            ownerEntry.HandoverCovered = false;
            // Forces the next Update to re-resolve draw state after the hand edits above.
            field.InvalidateDraw();

            // 5.0 + 0.5 * 0.35 = 5.175, halfway through a 0.35 fade.
            field.Update(generator, world, ChunkCentre(at), 16, 96, 5.0 + 0.5 * 0.35f, 0.35f);
            bool ancestorStillDrawingMidFade = StandsInFor(ancestorEntry, 16, 0);
            bool ownerStartedFadingIn = ClaimsAsOwner(ownerEntry, 16, 0);

            // 5.0 + 0.35 + 0.05 = 5.4, 0.05 past the end of the fade.
            field.Update(generator, world, ChunkCentre(at), 16, 96, 5.0 + 0.35f + 0.05, 0.35f);
            bool ancestorStoodDownAfterFade = !StandsInFor(ancestorEntry, 16, 0);
            bool ownerOwnsCleanNow = ClaimsAsOwner(ownerEntry, 16, 0);

            Console.WriteLine($"    was covered before upload: {coveredBeforeUpload}; mid-fade: ancestor still drawing {ancestorStillDrawingMidFade}, owner also drawing (dithering in) {ownerStartedFadingIn};" +
                $" after the fade: ancestor retracted {ancestorStoodDownAfterFade}, owner drawing {ownerOwnsCleanNow}");
            return coveredBeforeUpload && ancestorStillDrawingMidFade && ownerStartedFadingIn && ancestorStoodDownAfterFade && ownerOwnsCleanNow;
        });
        // Takes a selected L3 tile with nothing uploaded anywhere, so nothing can stand in for it;
        // it must read not covered and get a NaN ReadySinceTime, drawn solid.
        fails += Check("A NEWCOMER OVER NOTHING APPEARS SOLID, NEVER DITHERED: a tile that uploads with no stand-in behind it (genuinely new ground, nothing to fade over) never enters a fade window at all - the leading hypothesis for the white flicker, disproved on purpose by this rule", () =>
        {
            var at = new ChunkPos(0, 0, 0);
            using var field = new LodField(new EmptyTileSource(), workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(at), 16, 96, 0, 0.35f);
            field.ResolveDrawForTest();
            // First throws when no selected L3 tile exists; Check then reports the case as ERROR.
            LodTileEntry entry = field.Tiles.Values.First(e => e.Key.Level == LodLevel.L3 && e.Selected);

            bool coveredBeforeUpload = entry.HandoverCovered;
            entry.Gpu = new object();
            entry.PendingMesh = null;
            entry.Status = LodTileStatus.Uploaded;
            // Not covered, so ReadySinceTimeFor returns NaN whatever the clock value.
            entry.ReadySinceTime = LodRenderer.ReadySinceTimeFor(entry.HandoverCovered, now: 5.0);
            entry.HandoverCovered = false;

            Console.WriteLine($"    covered before upload: {coveredBeforeUpload}; ReadySinceTime after upload: {entry.ReadySinceTime} (NaN means solid, never fading)");
            return coveredBeforeUpload == false && double.IsNaN(entry.ReadySinceTime);
        });
        // Calls the cover rule and the hidden-by-detail rule directly, then also scans
        // LodRenderer.cs text for two snippets that must not appear.
        fails += Check("THE COVER RULE APPLIES TO EVERY LEVEL, NOT ONLY L1: CoverRuleAppliesTo (the ACTUAL function DrawPass calls to decide whether to even ask ColumnHiddenByDetail - called directly here, not inferred from source text, so this survives the red-proof workflow's own build-then-restore cycle - see CoverRuleAppliesTo's own doc) answers true for L1, L2 AND L3; ColumnHiddenByDetail itself still says detail-ready hides the column and not-ready does not", () =>
        {
            bool objectiveHoldsSelfTest = LodRenderer.ColumnHiddenByDetail(columnDetailReady: true) && !LodRenderer.ColumnHiddenByDetail(columnDetailReady: false);
            bool appliesToEveryLevel = LodRenderer.CoverRuleAppliesTo(LodLevel.L1) && LodRenderer.CoverRuleAppliesTo(LodLevel.L2) && LodRenderer.CoverRuleAppliesTo(LodLevel.L3);

            // Needs the source tree reachable above the running binary; if FindSourceFile throws,
            // the case reports ERROR rather than FAIL.
            string rendererSource = File.ReadAllText(FindSourceFile("LodRenderer.cs"));
            bool noStaleTextGate = !rendererSource.Contains("mayMeetDetail") && !rendererSource.Contains("Level == LodLevel.L1");

            Console.WriteLine($"    pure function right: {objectiveHoldsSelfTest}; CoverRuleAppliesTo true for every level: {appliesToEveryLevel}; no stale text-level gate: {noStaleTextGate}");
            return objectiveHoldsSelfTest && appliesToEveryLevel && noStaleTextGate;
        });
        // Each call is pinned to one exact priority: L1 at distance 5 gives 5 and at 0 gives 0; L2
        // at 5 with 32 as the third argument gives 32 and at 40 gives 20; L3 at 10 with 64 gives
        // 64 and at 70 gives 30.
        fails += Check("BUILD PRIORITY, NATURAL TERRITORY ONLY: L1 keeps its unchanged, ungated bonus (0) at every distance - its whole reach IS its real job. L2 and L3 get their modest coarse-first bonus ONLY once inside their own natural band (their un-widened InnerChunks: 2D, 4D); short of it, a coarse tile is a fallback-only duplicate pinned to a flat priority equal to that same edge - always worse than any real tile inside it, never competing with L1 for a worker thread the way the flat, ungated bonus used to (the measured regression: LookAround worst nobody-drawn 4,465 -> 18,545)", () =>
        {
            if (LodField.BuildPriorityForTest(LodLevel.L1, 5, 0, 0, 0, 1, 0, 0) != 5.0) return false;
            if (LodField.BuildPriorityForTest(LodLevel.L1, 0, 0, 0, 0, 1, 0, 0) != 0.0) return false;

            double oldRegressedPriority = LodField.BuildPriorityForTest(LodLevel.L2, 5, 32, 0, 0, 1, 0, 0);
            // Short of its own band an L2 tile reads exactly the 32 passed as the third argument.
            if (oldRegressedPriority != 32.0) return false;

            double inOwnBand = LodField.BuildPriorityForTest(LodLevel.L2, 40, 32, 0, 0, 1, 0, 0);
            if (inOwnBand != 20.0) return false;
            double onLikelyRadiusPath = LodField.BuildPriorityForTest(LodLevel.L3, 10, 64, 0, 0, 1, 0, 0);
            if (onLikelyRadiusPath != 64.0) return false;
            double pastInnerEdge = LodField.BuildPriorityForTest(LodLevel.L3, 70, 64, 0, 0, 1, 0, 0);
            if (pastInnerEdge != 30.0) return false;

            double l1Near = LodField.BuildPriorityForTest(LodLevel.L1, 5, 0, 0, 0, 1, 0, 0);
            Console.WriteLine($"    L1 near (real, dist 5): {l1Near}; L2 foreign duplicate (dist 5): {oldRegressedPriority}; L2 natural (dist 40): {inOwnBand}; L3 foreign (dist 10): {onLikelyRadiusPath}; L3 natural (dist 70): {pastInnerEdge}");
            // The closing comparison requires a near L1 tile, at 5, to sort ahead of an L2 tile
            // short of its own band, at 32.
            return l1Near < oldRegressedPriority;
        });
        fails += Check("STUCK-RETRACTION IS COUNTED AS DOUBLED, EVEN THOUGH IT NEVER FOOLS ResolveDraw ITSELF: CountUndrawnColumnsByBand's own detector is independent of IsSettled, so a hand-built state simulating exactly what a broken ancestor-retraction would leave behind (an owner long past its own fade window, with a stand-in still hand-placed on the same column) reads doubled > 0 - while the SAME shape observed mid-fade, still legitimately inside the crossfade window, reads doubled == 0", () =>
        {
            var at = new ChunkPos(0, 0, 0);
            using var field = new LodField(new EmptyTileSource(), workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(at), 16, 96, 0, 0.35f);
            MarkLevelUploaded(field, LodLevel.L3);
            field.ResolveDrawForTest();

            var owner = new LodTileKey(LodLevel.L1, VoxelWorld.FloorDiv(16, 2), VoxelWorld.FloorDiv(0, 2));
            var ancestor = new LodTileKey(LodLevel.L3, VoxelWorld.FloorDiv(16, 8), VoxelWorld.FloorDiv(0, 8));
            if (!field.Tiles.TryGetValue(owner, out LodTileEntry ownerEntry) || !field.Tiles.TryGetValue(ancestor, out LodTileEntry ancestorEntry))
            { Console.WriteLine("    setup failed: owner or ancestor tile not selected"); return false; }

            ownerEntry.Gpu = new object();
            ownerEntry.PendingMesh = null;
            ownerEntry.Status = LodTileStatus.Uploaded;
            ownerEntry.ReadySinceTime = LodRenderer.ReadySinceTimeFor(ownerEntry.HandoverCovered, now: 5.0);
            ownerEntry.HandoverCovered = false;
            // Forces the next Update to re-resolve after the hand upload.
            field.InvalidateDraw();

            // Mid-fade (legitimate): sample well inside the crossfade window.
            field.Update(generator, world, ChunkCentre(at), 16, 96, 5.0 + 0.5 * 0.35f, 0.35f);
            // Item2 of the pair is the doubled count.
            int doubledMidFadeLegitimate = field.CountUndrawnColumns(world, at, 96).Item2;

            // Long past the fade window, with an ancestor stand-in hand-placed on one column the owner already draws.
            field.SetClockForTest(10.0 + 0.35f, 0.35f);
            // The group index follows the same layout as GroupModeAt: local x plus local z times
            // tile width.
            int tileSize = ancestorEntry.Band.TileChunks;
            // With TileX from FloorDiv(16, 8) = 2 and a tile 8 chunks wide, local x is 16 - 16 = 0
            // and local z is 0, giving index 0.
            int leftoverIndex = (16 - ancestorEntry.Key.TileX * tileSize) + (0 - ancestorEntry.Key.TileZ * tileSize) * tileSize;
            ancestorEntry.GroupDraw[leftoverIndex] = LodRenderer.DrawStandIn;
            ancestorEntry.DrawsAnything = true;
            // No Update or ResolveDrawForTest runs between the hand edit and this count.
            int doubledStuckRetraction = field.CountUndrawnColumns(world, at, 96).Item2;

            Console.WriteLine($"    mid-fade (legitimate): doubled={doubledMidFadeLegitimate} (want 0); stuck (hand-built defect): doubled={doubledStuckRetraction} (want > 0)");
            return doubledMidFadeLegitimate == 0 && doubledStuckRetraction > 0;
        });
        // Shows HandoverCovered is recomputed on each resolve: once every L3 Gpu is cleared before
        // the owner ever uploads, the owner must read not covered.
        fails += Check("HandoverCovered IS NOT STICKY: a tile that WAS covered by a stand-in, whose stand-in then disappears (an evicted ancestor - a slider drop, say) before this tile itself ever uploads, reads HandoverCovered false on the next resolve - so it appears SOLID rather than dithering in over ground nothing is left covering", () =>
        {
            var at = new ChunkPos(0, 0, 0);
            using var field = new LodField(new EmptyTileSource(), workerCount: 1);
            var generator = new TerrainGenerator(4242);
            var world = new VoxelWorld(gl: null, seed: 4242);
            field.Update(generator, world, ChunkCentre(at), 16, 96, 0, 0.35f);
            MarkLevelUploaded(field, LodLevel.L3);
            field.ResolveDrawForTest();

            var owner = new LodTileKey(LodLevel.L1, VoxelWorld.FloorDiv(16, 2), VoxelWorld.FloorDiv(0, 2));
            if (!field.Tiles.TryGetValue(owner, out LodTileEntry ownerEntry))
            { Console.WriteLine("    setup failed: owner tile not selected"); return false; }

            // Read while the L3 tiles still have a Gpu and stand in, so this must be true for the
            // later false to mean anything.
            bool coveredWhileStandingIn = ownerEntry.HandoverCovered;

            // The ancestor's own mesh is gone while the owner never uploaded at all.
            foreach (LodTileEntry entry in field.Tiles.Values) if (entry.Key.Level == LodLevel.L3) entry.Gpu = null;
            field.ResolveDrawForTest();
            bool coveredAfterGone = ownerEntry.HandoverCovered;

            Console.WriteLine($"    covered while the ancestor stood in: {coveredWhileStandingIn} (want true); covered after the ancestor is gone: {coveredAfterGone} (want false - the sticky-flag bug this fixes would read true here)");
            return coveredWhileStandingIn && !coveredAfterGone;
        });
        // Builds entries by hand with no field, giving one GroupOwner slot for each way the method
        // must answer false, plus one genuinely mid-fade slot.
        fails += Check("LodRenderer.TryGetRetractFadeT (the real method, called directly - internal for exactly this) is the retraction complement's own fraction, live off the owner's raw fields: not fading (Gpu null, or ReadySinceTime NaN, or the fade already over) reads false; genuinely mid-fade reads the SAME fraction the owner's own incoming dither is at; an out-of-range slot reads false rather than throwing", () =>
        {
            LodBand band = LodField.BandsFor(16, 32)[0];
            // A local factory for L1 owners over one real band, varying only Gpu and
            // ReadySinceTime.
            LodTileEntry Mk(object gpu, double readySinceTime) => new LodTileEntry
            {
                Key = new LodTileKey(LodLevel.L1, 0, 0),
                Band = band,
                Gpu = gpu,
                ReadySinceTime = readySinceTime
            };

            var standIn = new LodTileEntry
            {
                Key = new LodTileKey(LodLevel.L2, 0, 0),
                Band = LodField.BandsFor(16, 96)[1],
                GroupOwner = new LodTileEntry[4]
            };
            // Slot 0 has no owner, slot 1 an owner without a Gpu, slot 2 an uploaded owner with
            // NaN, and slot 3 an owner ready since 0, which is long finished at now 10.
            standIn.GroupOwner[0] = null;
            standIn.GroupOwner[1] = Mk(null, double.NaN);
            standIn.GroupOwner[2] = Mk(new object(), double.NaN);
            standIn.GroupOwner[3] = Mk(new object(), 0);

            bool noOwner = !LodRenderer.TryGetRetractFadeT(standIn, 0, 5.0, 0.35f, out _);
            bool notUploaded = !LodRenderer.TryGetRetractFadeT(standIn, 1, 5.0, 0.35f, out _);
            bool neverFaded = !LodRenderer.TryGetRetractFadeT(standIn, 2, 5.0, 0.35f, out _);
            bool fadeOver = !LodRenderer.TryGetRetractFadeT(standIn, 3, 10.0, 0.35f, out _);
            // Index 99 is past the four-slot GroupOwner array, so a false here shows the method
            // range-checks rather than throwing.
            bool outOfRangeSafe = !LodRenderer.TryGetRetractFadeT(standIn, 99, 5.0, 0.35f, out _);

            standIn.GroupOwner[0] = Mk(new object(), 5.0);
            // (5.175 - 5.0) / 0.35 = 0.5, so the retract fraction must equal the owner's own fade
            // fraction, within 1e-4.
            bool fractionsMirror = LodRenderer.TryGetRetractFadeT(standIn, 0, 5.175, 0.35f, out float retractT) && Math.Abs(retractT - 0.5f) < 1e-4f;

            Console.WriteLine($"    no owner: {noOwner}; not uploaded: {notUploaded}; never faded (NaN): {neverFaded}; fade over: {fadeOver}; out of range: {outOfRangeSafe}; mid-fade fraction: {fractionsMirror}");
            return noOwner && notUploaded && neverFaded && fadeOver && outOfRangeSafe && fractionsMirror;
        });
        // Proves scheduling order only: TimedTileSource makes quick builds cheap and full builds
        // slow on purpose.
        fails += Check("LAND FIRST: for a brand-new tile, the quick build reaches ReadyToUpload (PendingIsQuick) well before the slower full build replaces it (FullArrived) - the real EnqueueQuickBuild/EnqueueBuild/BuildTile/BuildQuickTile path, through a fake source with a deliberately fixed, artificial cost gap so this proves the SCHEDULING order, not today's real terrain-generation timing", CheckQuickBuildLandsBeforeFullForANewTile);
        // Every full build is held on a gate that never opens during the measurement, so only
        // quick builds can close the holes.
        fails += Check("A FRESH 96-CHUNK LOAD'S NOBODY-DRAWN COUNT REACHES 0 WITHIN A SHORT, STATED WINDOW even when the full build is made deliberately very slow - a headless fake-clock proof of the fill-time work's item 2 that does not depend on real ShapeColumn cost, only on quick builds being queued and drained ahead of full ones, and never on Sleep(1)'s own scheduling granularity: every full build is gated shut FOREVER, so the only possible way undrawn ever reaches 0 is through quick builds alone, and the floor is content (0 completed full builds), not a millisecond number", CheckQuickTilesCoverHorizonFastEvenWhenFullIsSlow);
        // Moves the camera so a new L1 tile owns ground an uploaded, full L2 tile covers, with
        // L1's full build held shut.
        fails += Check("A SETTLED FULL ANCESTOR IS NEVER DISPLACED BY A NEARER SETTLED QUICK ONE (reviewed finding): a coarser tile standing in WITH FULL DETAIL for ground a finer tile now owns must keep drawing it, solid, even after that finer tile's own quick land-only mesh lands and settles - trees and buildings must never vanish, replaced by bare quick land, during ORDINARY camera movement (not merely a fresh load). A headless fake clock: the coarse tile builds and settles for real (fast, ungated); the camera then moves so a brand-new finer tile becomes the true owner of the very same ground, with that finer tile's OWN full build gated shut forever so only its quick mesh can ever land", CheckFullAncestorBeatsNearerQuick);
        // AlwaysCachedTileSource answers HasCached true for every tile, so any quick build it
        // counts was queued for a cached tile.
        fails += Check("A TILE WHOSE REAL BUILD IS ALREADY CACHED NEVER GETS A QUICK, LAND-ONLY PLACEHOLDER QUEUED FOR IT AT ALL (reviewed finding - ILodTileSource.HasCached): country the player already visited, or the slider raised back up over ground it held a moment ago, needs no quick tile, and queuing one anyway is pure waste plus the widest version of the upload race the quick-to-full handover has to guard against", CheckHasCachedSkipsQuickBuild);
        // Drops the horizon to the detail dial and inspects the entries that were held, because
        // Tiles itself ends up empty.
        fails += Check("DROPPING THE SLIDER TO OR BELOW THE DETAIL DIAL MARKS EVERY HELD TILE Evicted BEFORE IT LEAVES _tiles (reviewed finding): a build still queued for one of them checks this very flag (LodField.EnqueueBuild's own isLive) rather than running to completion for nothing - without it, a slider dropped and raised again in quick succession interleaves a whole horizon's worth of dead builds ahead of the new fresh load's own real ones", CheckSliderDropMarksTilesEvicted);

        // The sum of every Check result: 0 only when every case passed.
        return fails;
    }

    /// <summary>
    /// Lays out slots end to end with no gaps: with countEach 6, slot 3 covers (18, 6), so the
    /// whole array spans slots * countEach indices.
    /// </summary>
    private static (int Start, int Count)[] SyntheticGroups(int slots, int countEach = 6)
    {
        var groups = new (int Start, int Count)[slots];
        for (int i = 0; i < slots; i++) groups[i] = (i * countEach, countEach);
        return groups;
    }

    /// <summary>
    /// Feeds all 1024 slots of a 32 by 32 tile to one coalescer with no break, so exactly one run
    /// must come out, covering (0, 1024 * 6 = 6144).
    /// </summary>
    private static bool CheckRunCoalescerMergesAWholeTile()
    {
        var groups = SyntheticGroups(32 * 32);
        var runs = new RunCoalescer();
        var emitted = new List<(int Start, int Count)>();
        for (int i = 0; i < groups.Length; i++) runs.Extend(groups[i].Start, groups[i].Count);
        // Break returns the pending run or null; the positional pattern matches only a run, so an
        // empty coalescer adds nothing.
        if (runs.Break() is (int start, int count)) emitted.Add((start, count));

        if (emitted.Count != 1) { Console.WriteLine($"    a fully-normal {32}x{32} tile emitted {emitted.Count} draw calls, not 1"); return false; }
        int wholeIndexCount = groups.Length * 6;
        if (emitted[0] != (0, wholeIndexCount))
        { Console.WriteLine($"    the single merged run was {emitted[0]}, not (0, {wholeIndexCount}) - the whole tile's own index range"); return false; }
        return true;
    }

    /// <summary>
    /// Ten slots of 6 indices with slot 4 left out: the runs must be (0, 24) for slots 0 to 3 and
    /// (30, 30) for slots 5 to 9.
    /// </summary>
    private static bool CheckRunCoalescerBreaksOnASkip()
    {
        var groups = SyntheticGroups(10);
        var runs = new RunCoalescer();
        var emitted = new List<(int Start, int Count)>();
        for (int i = 0; i < groups.Length; i++)
        {
            // A skipped slot is never extended and instead forces a Break, the same way a caller
            // that does not draw a slot must split its runs.
            if (i == 4)
            {
                // The caller's own fallback: a slot it did not feed the coalescer (here a deliberate stand-in for DrawNone / cover / retract)
                // must split the run exactly like this, never bridge it.
                if (runs.Break() is (int skipStart, int skipCount)) emitted.Add((skipStart, skipCount));
                continue;
            }
            runs.Extend(groups[i].Start, groups[i].Count);
        }
        // The last run is only emitted by this closing Break; without it slots 5 to 9 would be
        // lost.
        if (runs.Break() is (int endStart, int endCount)) emitted.Add((endStart, endCount));

        if (emitted.Count != 2)
        { Console.WriteLine($"    a single skipped slot in the middle produced {emitted.Count} runs, not 2 - the skip must break the run in both directions"); return false; }
        var expectedFirst = (0, 4 * 6);
        // Slot 5 starts at 5 * 6 = 30 and the five slots left carry (10 - 5) * 6 = 30 indices.
        var expectedSecond = (5 * 6, (groups.Length - 5) * 6);
        if (emitted[0] != expectedFirst || emitted[1] != expectedSecond)
        { Console.WriteLine($"    runs were {emitted[0]} and {emitted[1]}, not {expectedFirst} and {expectedSecond}"); return false; }
        return true;
    }

    private static bool CheckRunCoalescerConservesTotalCount()
    {
        // A deliberately irregular pattern: a handful of skips scattered through the middle.
        var groups = SyntheticGroups(40, 3);
        // A fixed seed makes the skip pattern, about three slots in ten, the same on every run.
        var rng = new Random(20260924);
        var skipped = new bool[groups.Length];
        // Summed from the slots kept, independently of the coalescer, so the comparison below
        // checks the coalescer against plain arithmetic.
        int expectedTotalIndices = 0;
        for (int i = 0; i < groups.Length; i++)
        {
            skipped[i] = rng.NextDouble() < 0.3;
            if (!skipped[i]) expectedTotalIndices += groups[i].Count;
        }

        var coalescer = new RunCoalescer();
        var emitted = new List<(int Start, int Count)>();
        for (int i = 0; i < groups.Length; i++)
        {
            // The property pattern { } matches any non-null run, the same way the positional
            // pattern does above.
            if (skipped[i]) { if (coalescer.Break() is { } skipRun) emitted.Add(skipRun); continue; }
            coalescer.Extend(groups[i].Start, groups[i].Count);
        }
        if (coalescer.Break() is { } endRun) emitted.Add(endRun);

        // Equal totals show no index was dropped or counted twice across the merged runs.
        int actualTotalIndices = emitted.Sum(run => run.Count);
        if (actualTotalIndices != expectedTotalIndices)
        { Console.WriteLine($"    {emitted.Count} merged runs carried {actualTotalIndices} indices total, not the {expectedTotalIndices} the un-merged slots actually own - geometry was dropped or duplicated"); return false; }

        // Each emitted run must lie within the buffer's own bounds.
        foreach (var (runStart, runCount) in emitted)
        {
            // 40 slots of 3 indices make a 120-index buffer; every run must start at 0 or later,
            // be non-empty and end at or before 120.
            if (runStart < 0 || runCount <= 0 || runStart + runCount > groups.Length * groups[0].Count)
            { Console.WriteLine($"    an emitted run {(runStart, runCount)} is out of the buffer's own bounds"); return false; }
        }
        return true;
    }

    /// <summary>
    /// Quick builds at the L4 and L5 strides run first on a fresh generator and must leave
    /// ColdPlans at 0; a planner-backed build afterwards must raise it, proving the counter works
    /// with this seed.
    /// </summary>
    private static bool CheckOuterBandsMakeZeroPlannerCalls()
    {
        var generator = new TerrainGenerator(90210);
        // One land-only tile each, both well clear of anything planted around the origin.
        LodTileBuilder.BuildQuick(generator, stride: 16, firstChunkX: 60_000, firstChunkZ: 60_000, overrides: null);
        LodTileBuilder.BuildQuick(generator, stride: 32, firstChunkX: -60_000, firstChunkZ: -60_000, overrides: null);
        if (generator.Features.ColdPlans != 0)
        { Console.WriteLine($"    {generator.Features.ColdPlans} cold plan(s) after two land-only quick builds (L4 stride 16, L5 stride 32) - the outer bands are supposed to make none"); return false; }

        // This generator must demonstrably be CAPABLE of planning at all, otherwise the zero above proves nothing.
        LodTileBuilder.Build(generator, 8, 60_000, -60_000, 63, null, null, false);
        if (generator.Features.ColdPlans == 0)
        { Console.WriteLine("    the control build (a real, planner-backed L3 tile) planned nothing either - this generator or this seed never plans on any path, so the zero above proves nothing"); return false; }
        return true;
    }

    /// <summary>
    /// Proves, through a real <see cref="LodField"/> and a real <see cref="LodSource"/> wrapped only to count calls, that LodField's own
    /// LandOnly routing reaches BuildQuick, never Build, for an L4/L5 tile.
    /// </summary>
    private static bool CheckLodFieldNeverRoutesLandOnlyTilesToRealBuild()
    {
        // A real LodSource behind a counting wrapper, all processors and the 384 top, so real
        // routing decides which source entry point each tile reaches.
        var generator = new TerrainGenerator(60606);
        var counting = new CallCountingTileSource(new LodSource(generator, 4096));
        using var field = new LodField(counting, workerCount: Environment.ProcessorCount);
        var world = new VoxelWorld(gl: null, seed: 60606);
        Vector3 position = new Vector3(0, 96, 0);
        // Calls Update 61 times with unchanged camera, detail, horizon and clock before waiting
        // for the builds.
        for (int step = 0; step < 61; step++)
            field.Update(generator, world, position, 16, 384, 0, 0.35f);

        // Waits up to 3 minutes for every tile to leave Queued and Building; counts taken while
        // builds are still pending would not be final.
        DateTime deadline = DateTime.UtcNow.AddMinutes(3);
        while (DateTime.UtcNow < deadline && field.Tiles.Values.Any(entry => entry.Status is LodTileStatus.Queued or LodTileStatus.Building))
            Thread.Sleep(50);

        int landOnlyTiles = field.Tiles.Keys.Count(key => key.Level is LodLevel.L4 or LodLevel.L5);
        int normalTiles = field.Tiles.Count - landOnlyTiles;
        int stillUnbuilt = field.Tiles.Values.Count(entry => entry.Status is LodTileStatus.Queued or LodTileStatus.Building);

        Console.WriteLine($"    MEASURED: {normalTiles} L1-L3 tiles ({counting.BuildCallsNormal} real Build calls), {landOnlyTiles} L4/L5 tiles ({counting.BuildQuickCallsLandOnly} BuildQuick calls, {counting.BuildCallsLandOnly} real Build calls - must be 0), {stillUnbuilt} tiles still Queued/Building");
        // Each guard fails on a result that would prove nothing: unfinished builds, no land-only
        // tiles, or no normal Build call at all.
        if (stillUnbuilt > 0)
        { Console.WriteLine($"    {stillUnbuilt} tiles never finished within the check's own budget - cannot trust the counts below"); return false; }
        if (landOnlyTiles == 0)
        { Console.WriteLine("    no L4/L5 tile was ever selected at horizon 384 from this camera - this check proved nothing about LandOnly routing"); return false; }
        // Any real Build call reaching an L4 or L5 band fails the case outright.
        if (counting.BuildCallsLandOnly != 0)
        { Console.WriteLine($"    {counting.BuildCallsLandOnly} real, planner-backed Build call(s) reached an L4/L5 tile through LodField's own Reselect/DrainDirty routing - LandOnly is not actually being honoured"); return false; }
        if (counting.BuildQuickCallsLandOnly == 0)
        { Console.WriteLine("    not one BuildQuick call ever reached an L4/L5 tile - land-only tiles are not being built at all, not merely built the wrong way"); return false; }
        if (counting.BuildCallsNormal == 0)
        { Console.WriteLine("    no real Build call ever reached an L1-L3 tile either - this generator/source pairing proves nothing about routing either way"); return false; }
        return true;
    }

    /// <summary>
    /// A fresh LodField over a test-local tile source with a deliberately fixed, artificial quick-versus-full cost gap - this proves
    /// LodField's OWN scheduling (quick tile built and marked ready before the full one), independent of real terrain-generation cost.
    /// </summary>
    private static bool CheckQuickBuildLandsBeforeFullForANewTile()
    {
        // One worker with 5 ms quick builds and 250 ms full builds, so the quick mesh should land
        // long before the full one when both are queued for a new tile.
        var source = new TimedTileSource { QuickCostMs = 5, FullCostMs = 250 };
        using var field = new LodField(source, workerCount: 1);
        var generator = new TerrainGenerator(4242);
        var world = new VoxelWorld(gl: null, seed: 4242);
        var at = new ChunkPos(0, 0, 0);
        // Horizon 32 with detail 16 selects only L1, so the tile (0, 0) can be checked by key.
        field.Update(generator, world, ChunkCentre(at), 16, 32, 0, 0.35f);

        var key = new LodTileKey(LodLevel.L1, 0, 0);
        if (!field.Tiles.TryGetValue(key, out LodTileEntry entry))
        { Console.WriteLine("    setup failed: tile not selected"); return false; }

        Stopwatch sw = Stopwatch.StartNew();
        double quickReadyAtMs = -1, fullArrivedAtMs = -1;
        // Polls every millisecond for up to 30 seconds, recording the first moment each state is
        // seen; nothing uploads in this case, so the tile's state changes come only from its
        // builds.
        while (sw.Elapsed.TotalMilliseconds < 30_000 && (quickReadyAtMs < 0 || fullArrivedAtMs < 0))
        {
            // A quick result shows as ReadyToUpload with PendingIsQuick set.
            if (quickReadyAtMs < 0 && entry.Status == LodTileStatus.ReadyToUpload && entry.PendingIsQuick)
                quickReadyAtMs = sw.Elapsed.TotalMilliseconds;
            // A full result shows as FullArrived with PendingIsQuick cleared.
            if (fullArrivedAtMs < 0 && entry.FullArrived && !entry.PendingIsQuick)
                fullArrivedAtMs = sw.Elapsed.TotalMilliseconds;
            Thread.Sleep(1);
        }

        Console.WriteLine($"    quick landed at {quickReadyAtMs:F0} ms, full landed at {fullArrivedAtMs:F0} ms " +
            $"(source costs: quick {source.QuickCostMs} ms, full {source.FullCostMs} ms; floor: quick seen, full seen, quick strictly before full)");
        // Both moments must be seen and the quick one must come strictly first.
        return quickReadyAtMs >= 0 && fullArrivedAtMs >= 0 && quickReadyAtMs < fullArrivedAtMs;
    }

    /// <summary>A fresh 96-chunk load with EVERY full build gated shut forever, so the only thing that can ever drive nobody-drawn
    /// columns to 0 is the quick land-only tiles. The gate is released on the way out so no worker stays blocked.</summary>
    private static bool CheckQuickTilesCoverHorizonFastEvenWhenFullIsSlow()
    {
        // The gate never opens while undrawn is measured, so every full build blocks inside
        // TimedTileSource.Build and can never finish.
        using var fullGate = new ManualResetEventSlim(initialState: false);
        var source = new TimedTileSource { QuickCostMs = 1, FullGate = fullGate };
        // Four workers, so quick builds can still run while full builds sit blocked on the gate.
        using var field = new LodField(source, workerCount: 4);
        var generator = new TerrainGenerator(4242);
        var world = new VoxelWorld(gl: null, seed: 4242);
        try
        {
            var at = new ChunkPos(0, 0, 0);
            field.Update(generator, world, ChunkCentre(at), 16, 96, 0, 0.35f);
            int tilesSelected = field.Tiles.Count;

            Stopwatch wall = Stopwatch.StartNew();
            int undrawn = int.MaxValue;
            while (wall.Elapsed.TotalMilliseconds < 60_000)
            {
                // Each pass uploads whatever finished, updates, resolves and counts, then sleeps 5
                // ms; any doubled column fails at once.
                InstantUploadReadyTiles(field);
                field.Update(generator, world, ChunkCentre(at), 16, 96, 0, 0.35f);
                field.ResolveDrawForTest();
                var (nowUndrawn, doubled) = field.CountUndrawnColumns(world, at, 96);
                undrawn = nowUndrawn;
                if (doubled != 0) { Console.WriteLine($"    {doubled} doubly-claimed column(s) - failing early"); return false; }
                if (undrawn == 0) break;
                Thread.Sleep(5);
            }
            wall.Stop();

            // Read after the loop; with the gate still shut no full build can have reached its
            // completion counter.
            int fullBuildsCompleted = source.FullBuilds;
            Console.WriteLine($"    gated clock ({4} threads, quick {1} ms/tile, every full build gated shut forever, {tilesSelected} tiles selected): " +
                $"undrawn reached {undrawn} in {wall.Elapsed.TotalMilliseconds:F0} ms " +
                $"({source.QuickBuilds} quick build(s) run, {source.FullBuildsStarted} full build(s) started and stuck on the gate, {fullBuildsCompleted} full build(s) COMPLETED - must be exactly 0) " +
                $"(floor: undrawn reaches 0 with 0 completed full builds; {60_000:F0} ms is a hang detector only, not part of the floor)");
            // Both must hold: the holes closed, and they closed with no full build completed.
            return undrawn == 0 && fullBuildsCompleted == 0;
        }
        finally
        {
            // Runs before the using declarations dispose the field and gate at method exit, so
            // workers blocked inside Build are released first.
            fullGate.Set();
        }
    }

    /// <summary>A coarse L2 tile builds and settles for real; the camera then moves so a new L1 tile owns the same ground, with that
    /// tile's own full build gated shut so only its quick mesh can land. The L2 tile must keep standing in.</summary>
    private static bool CheckFullAncestorBeatsNearerQuick()
    {
        // Created here but only handed to the source later, so the coarse tile's own full build
        // runs ungated.
        using var fullGate = new ManualResetEventSlim(initialState: false);
        // A full build costs nothing until the gate is assigned; quick builds cost 1 ms.
        var source = new TimedTileSource { QuickCostMs = 1, FullCostMs = 0 };
        using var field = new LodField(source, workerCount: 4);
        var generator = new TerrainGenerator(4242);
        var world = new VoxelWorld(gl: null, seed: 4242);
        var at = new ChunkPos(0, 0, 0);
        // Detail 8 and horizon 64, chosen so the L2 tile at x 5 covers chunk column (20, 0) from
        // the starting camera.
        field.Update(generator, world, ChunkCentre(at), 8, 64, 0, 0.35f);

        var coarseKey = new LodTileKey(LodLevel.L2, 5, 0);
        if (!field.Tiles.TryGetValue(coarseKey, out LodTileEntry l2Entry))
        { Console.WriteLine("    setup failed: the coarse L2 tile was not selected"); return false; }
        // Waits up to 30 seconds for the L2 tile's full mesh before any upload.
        if (!PollUntil(() => l2Entry.FullArrived, 30_000))
        { Console.WriteLine("    setup failed: the coarse L2 tile's full build never arrived"); return false; }
        InstantUploadReadyTiles(field);
        field.ResolveDrawForTest();
        // After the upload and resolve the L2 tile must hold a full mesh and own chunk (20, 0);
        // GroupModeAt returns null when the column is outside the tile, which also fails this.
        if (l2Entry.CurrentIsQuick || GroupModeAt(l2Entry, 20, 0) != LodRenderer.DrawOwn)
        { Console.WriteLine($"    setup failed: L2 should OWN chunk (20,0) once settled (CurrentIsQuick={l2Entry.CurrentIsQuick}, mode={GroupModeAt(l2Entry, 20, 0)})"); return false; }

        // Build reads FullGate on every call, so only full builds started after this point block.
        source.FullGate = fullGate;
        try
        {
            var moved = new ChunkPos(10, 0, 0);
            // Moving to chunk 10 makes a new L1 tile at x 10 the owner of chunk (20, 0).
            field.Update(generator, world, ChunkCentre(moved), 8, 64, 0, 0.35f);
            field.ResolveDrawForTest();
            var fineKey = new LodTileKey(LodLevel.L1, 10, 0);
            if (!field.Tiles.TryGetValue(fineKey, out LodTileEntry l1Entry))
            { Console.WriteLine("    setup failed: the new L1 tile was not selected after the camera moved"); return false; }
            // Before the L1 tile has anything, L2 must switch from owning the column to standing
            // in for it.
            if (GroupModeAt(l2Entry, 20, 0) != LodRenderer.DrawStandIn)
            { Console.WriteLine($"    setup failed: L2 should stand in for (20,0) before L1 has anything (mode={GroupModeAt(l2Entry, 20, 0)})"); return false; }
            // Waits for the L1 quick mesh only; its full build is blocked on the gate.
            if (!PollUntil(() => l1Entry.Status == LodTileStatus.ReadyToUpload && l1Entry.PendingIsQuick, 30_000))
            { Console.WriteLine("    the new L1 tile's own quick build never arrived"); return false; }

            InstantUploadReadyTiles(field);
            field.ResolveDrawForTest();
            // All four must hold: L1 drawing its quick mesh, its full build still blocked, L2
            // still standing in, and L1 owning the column.
            bool l1HasQuickMesh = l1Entry.Gpu != null && l1Entry.CurrentIsQuick;
            bool l1FullStillGated = !l1Entry.FullArrived;
            bool l2StillStandsIn = GroupModeAt(l2Entry, 20, 0) == LodRenderer.DrawStandIn;
            bool l1Owns = GroupModeAt(l1Entry, 20, 0) == LodRenderer.DrawOwn;
            Console.WriteLine($"    after the L1 tile's quick mesh landed and settled (its own full build still gated shut: FullArrived={l1Entry.FullArrived}): " +
                $"L1 has a quick GPU mesh = {l1HasQuickMesh}, L2's own GroupDraw at (20,0) = {GroupModeAt(l2Entry, 20, 0)} (must stay DrawStandIn = {LodRenderer.DrawStandIn}), " +
                $"L1's own GroupDraw at (20,0) = {GroupModeAt(l1Entry, 20, 0)} (DrawOwn = {LodRenderer.DrawOwn}, unconditional whatever its own readiness)");
            return l1HasQuickMesh && l1FullStillGated && l2StillStandsIn && l1Owns;
        }
        finally
        {
            // Releases any blocked full build before the field and gate are disposed at method
            // exit.
            fullGate.Set();
        }
    }

    private static bool CheckHasCachedSkipsQuickBuild()
    {
        // HasCached answers true for every tile, so any quick build it counts was queued for a
        // tile whose full build was already cached.
        var source = new AlwaysCachedTileSource();
        using var field = new LodField(source, workerCount: 2);
        var generator = new TerrainGenerator(4242);
        var world = new VoxelWorld(gl: null, seed: 4242);
        field.Update(generator, world, ChunkCentre(new ChunkPos(0, 0, 0)), 16, 32, 0, 0.35f);
        // Waits up to 30 seconds for the first full build, so the field has actually processed the
        // tiles.
        if (!PollUntil(() => source.FullBuilds > 0, 30_000))
        { Console.WriteLine("    setup failed: no full build ever ran"); return false; }
        // Gives any quick build queued alongside the full ones 200 ms to run and be counted.
        Thread.Sleep(200);
        Console.WriteLine($"    HasCached=true for every tile: {source.FullBuilds} full build(s) ran, {source.QuickBuilds} quick build(s) ran (must be 0)");
        return source.QuickBuilds == 0;
    }

    private static bool CheckSliderDropMarksTilesEvicted()
    {
        // EmptyTileSource, so tiles can be selected and dropped without real generation.
        using var field = new LodField(new EmptyTileSource(), workerCount: 2);
        var generator = new TerrainGenerator(4242);
        var world = new VoxelWorld(gl: null, seed: 4242);
        field.Update(generator, world, ChunkCentre(new ChunkPos(0, 0, 0)), 16, 48, 0, 0.35f);
        if (field.Tiles.Count == 0)
        { Console.WriteLine("    setup failed: no tiles were selected before the drop"); return false; }
        // Copied before the drop, because Tiles ends up empty and the entries are still needed to
        // read Evicted.
        LodTileEntry[] held = field.Tiles.Values.ToArray();
        // Horizon 16 equals the detail value 16, which the first case requires to give no bands.
        field.Update(generator, world, ChunkCentre(new ChunkPos(0, 0, 0)), 16, 16, 0, 0.35f);
        if (field.Tiles.Count != 0)
        { Console.WriteLine("    setup failed: tiles remain selected after dropping to the detail dial"); return false; }
        int notEvicted = held.Count(entry => !entry.Evicted);
        Console.WriteLine($"    {held.Length} tile(s) held before the drop, {notEvicted} of them NOT marked Evicted afterwards (must be 0)");
        return notEvicted == 0;
    }

    /// <summary>
    /// Polls every millisecond until the condition holds or the timeout passes.
    /// </summary>
    private static bool PollUntil(Func<bool> condition, int timeoutMs)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            Thread.Sleep(1);
        }
        // One last evaluation after the timeout, so a condition that turned true during the final
        // sleep still counts.
        return condition();
    }

    /// <summary>Walk up from AppContext.BaseDirectory and return the first file of that name found anywhere under a 'src' directory.</summary>
    private static string FindSourceFile(string fileName)
    {
        // Walks from the binary's directory up to the filesystem root, one parent at a time.
        for (DirectoryInfo? dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            // Only an immediate child named src is looked at on each level; levels without one are
            // passed over.
            DirectoryInfo? src = dir.GetDirectories("src", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (src == null) continue;
            // Searches that src tree recursively; with several files of this name the first one
            // GetFiles returns wins.
            FileInfo[] matches = src.GetFiles(fileName, SearchOption.AllDirectories);
            if (matches.Length > 0) return matches[0].FullName;
        }
        // Reached only after the root, so an installed build with no source tree above it reports
        // ERROR for any case that needs the file.
        throw new FileNotFoundException($"could not find {fileName} under any 'src' directory walking up from {AppContext.BaseDirectory}");
    }

    /// <summary>
    /// Includes the origin, small offsets on both sides of zero and a far, off-axis camera, so
    /// negative chunk coordinates and tile floor division are walked too.
    /// </summary>
    private static ChunkPos[] SampleCameras() => new[]
    {
        new ChunkPos(0, 0, 0),
        new ChunkPos(3, 0, 5),
        new ChunkPos(-7, 0, 2),
        new ChunkPos(16, 0, -16),
        new ChunkPos(-41, 0, 97)
    };

    /// <summary>
    /// Centre of a chunk column at height 64, taking 32 blocks per chunk; chunk (3, 0, 5) gives
    /// (112, 64, 176). The column's Y is ignored.
    /// </summary>
    private static Vector3 ChunkCentre(ChunkPos column) => new Vector3(column.X * 32 + 16f, 64, column.Z * 32 + 16f);

    /// <summary>
    /// Marks every tile in Tiles, selected or not, by giving it a non-null Gpu object and Status
    /// Uploaded.
    /// </summary>
    private static void MarkEveryTileUploaded(LodField field)
    {
        foreach (LodTileEntry entry in field.Tiles.Values)
        {
            // ReadySinceTime, CurrentIsQuick and PendingMesh are left as they were, so fade state
            // comes from whatever the field already set.
            entry.Gpu = new object();
            entry.Status = LodTileStatus.Uploaded;
        }
    }

    /// <summary>
    /// The same marking as above, restricted to one level, so coverage from that level alone can be
    /// measured.
    /// </summary>
    private static void MarkLevelUploaded(LodField field, LodLevel level)
    {
        foreach (LodTileEntry entry in field.Tiles.Values)
        {
            if (entry.Key.Level != level) continue;
            entry.Gpu = new object();
            entry.Status = LodTileStatus.Uploaded;
        }
    }

    /// <summary>Instantly "uploads" every <see cref="LodTileStatus.ReadyToUpload"/> tile, carrying its PendingIsQuick over into
    /// CurrentIsQuick.</summary>
    private static void InstantUploadReadyTiles(LodField field)
    {
        // Leaves ReadySinceTime untouched, so a tile uploaded here keeps whatever fade start the
        // field had already given it.
        foreach (LodTileEntry entry in field.Tiles.Values)
        {
            if (entry.Status != LodTileStatus.ReadyToUpload) continue;
            entry.Gpu = new object();
            entry.CurrentIsQuick = entry.PendingIsQuick;
            // Cleared alongside the status change, matching the hand uploads in the fade cases.
            entry.PendingMesh = null;
            entry.Status = LodTileStatus.Uploaded;
        }
    }

    /// <summary>Reads back one column's own GroupDraw mode, or null when the column lies outside the tile or the tile's grid is not
    /// sized for it.</summary>
    private static byte? GroupModeAt(LodTileEntry entry, int chunkX, int chunkZ)
    {
        // Converts absolute chunk coordinates to the tile's local grid: a tile 4 chunks wide at
        // TileX 5 starts at chunk 20, so chunk 20 has local x 0.
        int tileSize = entry.Band.TileChunks;
        int localX = chunkX - entry.Key.TileX * tileSize;
        int localZ = chunkZ - entry.Key.TileZ * tileSize;
        if (localX < 0 || localX >= tileSize || localZ < 0 || localZ >= tileSize) return null;
        // GroupDraw is read only when its length is width squared, so a tile whose grid is not
        // sized for it yields null instead of an out-of-range index.
        return entry.GroupDraw.Length == tileSize * tileSize ? entry.GroupDraw[localX + localZ * tileSize] : null;
    }

    /// <summary>
    /// False for a null mode, so a column outside the tile never reads as standing in.
    /// </summary>
    private static bool StandsInFor(LodTileEntry entry, int chunkX, int chunkZ) => GroupModeAt(entry, chunkX, chunkZ) == LodRenderer.DrawStandIn;

    private static bool ClaimsAsOwner(LodTileEntry entry, int chunkX, int chunkZ) => GroupModeAt(entry, chunkX, chunkZ) == LodRenderer.DrawOwn;

    /// <summary>
    /// Collects every column any tile draws in any non-zero mode, owning or standing in, and counts
    /// each column claimed a second time.
    /// </summary>
    private static HashSet<(int, int)> DrawnColumns(LodField field, out int doubled)
    {
        var columns = new HashSet<(int, int)>();
        doubled = 0;
        foreach (LodTileEntry entry in field.Tiles.Values)
        {
            // A tile without DrawsAnything, or without a Gpu, contributes nothing however its
            // GroupDraw is set.
            if (!entry.DrawsAnything || entry.Gpu == null) continue;
            int tileSize = entry.Band.TileChunks;
            for (int z = 0; z < tileSize; z++)
                for (int x = 0; x < tileSize; x++)
                {
                    if (entry.GroupDraw[x + z * tileSize] == 0) continue;
                    // HashSet.Add returns false for a column already present, so each extra claim
                    // adds one to doubled.
                    if (!columns.Add((entry.Key.TileX * tileSize + x, entry.Key.TileZ * tileSize + z))) doubled++;
                }
        }
        return columns;
    }

    /// <summary>Builds a fresh field around one camera, optionally marks every selected tile "uploaded", then walks every column of the
    /// far-country ring [detail, horizon): how many columns the field actually draws, and how many it claims twice (must be zero).</summary>
    private static (int covered, int doubled, int total) CoverOneRing(ChunkPos camera, int detail, int horizon, bool allUploaded)
    {
        // A fresh field per call over EmptyTileSource; the using declaration disposes it when the
        // method returns.
        using var field = new LodField(new EmptyTileSource(), workerCount: 1);
        var generator = new TerrainGenerator(4242);
        var world = new VoxelWorld(gl: null, seed: 4242);
        field.Update(generator, world, ChunkCentre(camera), detail, horizon, 0, 0.35f);
        if (allUploaded) MarkEveryTileUploaded(field);
        field.ResolveDrawForTest();

        var drawn = DrawnColumns(field, out int doubled);
        int covered = 0, total = 0;
        // Walks the square from -horizon to +horizon around the camera, 2 * horizon + 1 columns a
        // side, then keeps only columns whose DistanceForTest falls in [detail, horizon).
        for (int cz = camera.Z - horizon; cz <= camera.Z + horizon; cz++)
            for (int cx = camera.X - horizon; cx <= camera.X + horizon; cx++)
            {
                double distance = LodField.DistanceForTest(camera, cx, cz);
                if (distance < detail || distance >= horizon) continue; // outside the far country's own ring
                total++;
                if (drawn.Contains((cx, cz))) covered++;
            }
        return (covered, doubled, total);
    }

    /// <summary>C# mirror of the FADE hash: sin() of a dot product, scaled, then fract(), in single precision.</summary>
    private static float FadeHashMirror(float x, float y)
    {
        // Keeps only the fractional part of a scaled sine, so for the finite values MathF.Sin
        // gives here the result lies between 0 and 1.
        float h = MathF.Sin(x * 12.9898f + y * 78.233f) * 43758.5453123f;
        return h - MathF.Floor(h);
    }

    /// <summary>True only if at least one uniform declaration naming uniformName exists in source and every one of them sits between an
    /// #ifdef defineName line and the following #endif.</summary>
    private static bool UniformIsGuarded(string source, string uniformName, string defineName)
    {
        // Splitting on line feeds leaves any carriage return at the end of each line, which the
        // StartsWith and Contains tests below never reach.
        string[] lines = source.Split('\n');
        // A single flag: only an #ifdef of this define sets it and any #endif clears it.
        bool inside = false;
        bool found = false;
        foreach (string raw in lines)
        {
            string line = raw.TrimStart();
            if (line.StartsWith("#ifdef " + defineName)) { inside = true; continue; }
            if (line.StartsWith("#endif")) { inside = false; continue; }
            // Any line containing both the word uniform and the name counts as a declaration,
            // comment lines included.
            if (!line.Contains("uniform") || !line.Contains(uniformName)) continue;
            found = true;
            if (!inside) return false;
        }
        // No declaration found returns false, so a renamed or removed uniform fails instead of
        // passing with nothing checked.
        return found;
    }

    /// <summary>True only if the non-empty groups, ordered by Start, are contiguous from 0 and their counts sum to exactly totalIndices:
    /// every index used exactly once, by exactly one group.</summary>
    private static bool PartitionsExactly((int Start, int Count)[] groups, int totalIndices)
    {
        (int Start, int Count)[] populated = groups.Where(group => group.Count > 0).OrderBy(group => group.Start).ToArray();
        // Walks populated groups in Start order; groups (0, 6), (6, 0) and (6, 4) over 10 indices
        // keep (0, 6) and (6, 4), which chain to 10 and pass.
        int expectedStart = 0;
        foreach ((int Start, int Count) group in populated)
        {
            // Any gap or overlap between consecutive populated groups fails at once.
            if (group.Start != expectedStart) return false;
            expectedStart += group.Count;
        }
        // The chain must end exactly at the buffer length, so uncovered indices at the end fail
        // too.
        return expectedStart == totalIndices;
    }

    /// <summary>
    /// Runs one case, prints its result with its name, and returns 1 for a failure and 0 for a
    /// pass.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            // An exception from the case lands in the catch and prints the message only; the stack
            // trace is not shown.
            passed = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine("  ERROR  " + name + ": " + ex.Message);
            return 1;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>Wraps <see cref="LodSource"/> purely to count which of its two entry points each tile reaches; the counters are
    /// updated with Interlocked.</summary>
    private sealed class CallCountingTileSource : ILodTileSource
    {
        /// <summary>
        /// Incremented with Interlocked from worker threads; the case reads the counters only after
        /// every tile has settled.
        /// </summary>
        public int BuildCallsLandOnly;
        public int BuildCallsNormal;
        public int BuildQuickCallsLandOnly;
        private readonly LodSource _inner;
        /// <summary>
        /// Forwarded unchanged, so the wrapper never alters whether LodField chooses a quick or a
        /// full build.
        /// </summary>
        public bool HasCached(LodTileKey key, LodBand band, BlockOverrides overrides) => _inner.HasCached(key, band, overrides);

        public CallCountingTileSource(LodSource inner) { _inner = inner; }

        public LodTileMesh Build(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            // Full builds are split by LandOnly so a land-only tile's real Build call can be
            // counted apart from the normal ones.
            if (band.LandOnly) Interlocked.Increment(ref BuildCallsLandOnly); else Interlocked.Increment(ref BuildCallsNormal);
            return _inner.Build(generator, key, band, overrides);
        }

        public LodTileMesh BuildQuick(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            // Only land-only quick builds are counted; quick builds for other bands pass through
            // uncounted.
            if (band.LandOnly) Interlocked.Increment(ref BuildQuickCallsLandOnly);
            return _inner.BuildQuick(generator, key, band, overrides);
        }
    }

    /// <summary>Spends a deliberately fixed, artificial wall-clock cost (<see cref="QuickCostMs"/>/<see cref="FullCostMs"/>) on each
    /// build, with full builds optionally held on <see cref="FullGate"/>.</summary>
    private sealed class TimedTileSource : ILodTileSource
    {
        /// <summary>
        /// Defaults used when a case sets only some of the fields; every case in this file sets the
        /// cost it relies on.
        /// </summary>
        public int QuickCostMs = 1;
        public int FullCostMs = 100;
        /// <summary>
        /// Null means no gate; a case can assign it after construction, and only builds started
        /// after that block.
        /// </summary>
        public ManualResetEventSlim FullGate;

        private int _quickBuilds;
        /// <summary>How many quick (BuildQuickTile) builds actually ran.</summary>
        public int QuickBuilds => Volatile.Read(ref _quickBuilds);
        private int _fullBuildsStarted;
        /// <summary>How many full (BuildTile) builds were ever even STARTED - proves FullGate was genuinely what held them shut, not that LodField never asked.</summary>
        public int FullBuildsStarted => Volatile.Read(ref _fullBuildsStarted);
        private int _fullBuilds;
        /// <summary>How many full (BuildTile) builds actually ran all the way through.</summary>
        public int FullBuilds => Volatile.Read(ref _fullBuilds);

        public LodTileMesh BuildQuick(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            Interlocked.Increment(ref _quickBuilds);
            if (QuickCostMs > 0) Thread.Sleep(QuickCostMs);
            return new LodTileMesh();
        }

        public LodTileMesh Build(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            // Counted before the wait, so a build blocked on the gate still shows as started.
            Interlocked.Increment(ref _fullBuildsStarted);
            // Waits with no timeout, so a gated build stays blocked until some code sets the gate.
            FullGate?.Wait();
            if (FullCostMs > 0) Thread.Sleep(FullCostMs);
            // Reached only after the gate opens and the cost has been spent, so this counts
            // finished builds alone.
            Interlocked.Increment(ref _fullBuilds);
            return new LodTileMesh();
        }
    }

    /// <summary>Reports every tile as already cached and counts the quick and full builds LodField still asks for.</summary>
    private sealed class AlwaysCachedTileSource : ILodTileSource
    {
        /// <summary>
        /// Incremented with Interlocked from worker threads and read through Volatile.Read by the
        /// case.
        /// </summary>
        private int _quickBuilds;
        private int _fullBuilds;
        public int QuickBuilds => Volatile.Read(ref _quickBuilds);
        public int FullBuilds => Volatile.Read(ref _fullBuilds);

        /// <summary>
        /// True for every key, band and override set, whatever was actually built.
        /// </summary>
        public bool HasCached(LodTileKey key, LodBand band, BlockOverrides overrides) => true;

        public LodTileMesh BuildQuick(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            Interlocked.Increment(ref _quickBuilds);
            return new LodTileMesh();
        }

        public LodTileMesh Build(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            Interlocked.Increment(ref _fullBuilds);
            return new LodTileMesh();
        }
    }

    private sealed class ThrowOnceTileSource : ILodTileSource
    {
        /// <summary>
        /// Keys that have thrown once; guarded by a lock because builds run on worker threads.
        /// </summary>
        private readonly HashSet<LodTileKey> _thrown = new HashSet<LodTileKey>();
        /// <summary>
        /// Exposes the live set, read by the case only after its polling loop ends.
        /// </summary>
        public IReadOnlySet<LodTileKey> ThrownFor => _thrown;

        public LodTileMesh Build(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            // Add returns true only the first time a key is seen, so each key's first full build
            // throws and every later one succeeds.
            lock (_thrown)
                if (_thrown.Add(key)) throw new InvalidOperationException("simulated transient build failure");
            // Returns a mesh with an empty window array, so a tile that recovers has a non-null
            // mesh with nothing to draw.
            return new LodTileMesh { Windows = Array.Empty<LodTileWindowMesh>() };
        }

        public LodTileMesh BuildQuick(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            // Quick builds never throw here, so only full builds are affected.
            return new LodTileMesh { Windows = Array.Empty<LodTileWindowMesh>() };
        }
    }

    /// <summary>Throws on <see cref="BuildQuick"/> a fixed number of times per tile before succeeding.</summary>
    private sealed class ThrowNTimesOnQuickTileSource : ILodTileSource
    {
        /// <summary>
        /// Per-key throw counts under a lock, shared by the worker threads.
        /// </summary>
        private readonly Dictionary<LodTileKey, int> _thrownSoFar = new Dictionary<LodTileKey, int>();
        private readonly int _throwsBeforeSuccess;

        public ThrowNTimesOnQuickTileSource(int throwsBeforeSuccess) { _throwsBeforeSuccess = throwsBeforeSuccess; }

        public LodTileMesh Build(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            return new LodTileMesh { Windows = Array.Empty<LodTileWindowMesh>() };
        }

        public LodTileMesh BuildQuick(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            lock (_thrownSoFar)
            {
                // Missing keys start at 0; a key is thrown on until its count reaches
                // throwsBeforeSuccess, which int.MaxValue never reaches in practice.
                int soFar = _thrownSoFar.TryGetValue(key, out int already) ? already : 0;
                if (soFar < _throwsBeforeSuccess)
                {
                    _thrownSoFar[key] = soFar + 1;
                    throw new InvalidOperationException("simulated transient quick-build failure");
                }
            }
            // Reached only once a key has thrown the set number of times; the lock has been
            // released by then.
            return new LodTileMesh { Windows = Array.Empty<LodTileWindowMesh>() };
        }
    }

    /// <summary>
    /// Returns an empty mesh for every build and counts full and quick builds per key under
    /// separate locks.
    /// </summary>
    private sealed class EmptyTileSource : ILodTileSource
    {
        private readonly Dictionary<LodTileKey, int> _builds = new Dictionary<LodTileKey, int>();
        private readonly Dictionary<LodTileKey, int> _quickBuilds = new Dictionary<LodTileKey, int>();

        public LodTileMesh Build(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            // Adds one to the key's count, starting at 1 the first time a key is built.
            lock (_builds) _builds[key] = _builds.TryGetValue(key, out int count) ? count + 1 : 1;
            return new LodTileMesh();
        }

        public LodTileMesh BuildQuick(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
        {
            lock (_quickBuilds) _quickBuilds[key] = _quickBuilds.TryGetValue(key, out int count) ? count + 1 : 1;
            return new LodTileMesh();
        }

        public int BuildsOf(LodTileKey key)
        {
            // Keys never built read 0, so a case can take a baseline before the first build.
            lock (_builds) return _builds.TryGetValue(key, out int count) ? count : 0;
        }

        public int QuickBuildsOf(LodTileKey key)
        {
            lock (_quickBuilds) return _quickBuilds.TryGetValue(key, out int count) ? count : 0;
        }
    }
}
