using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The wild scene's own checks (E3 S2): a window's key moves with
/// everything the answer depends on — the features, the ledger, the ring
/// book, the rules, the story sources, the window — and stays put with
/// nothing; the scene reads the planner's roads, places and clearings and
/// each keep-out ONCE, and its verdict names what a square is too close to;
/// its land shares are the world's own ground counted by hand, and a
/// village whose foot reaches into the window is in it.
/// </summary>
internal static partial class HomesteadSelfTest
{
    private static int WildPlumbingChecks()
    {
        int f = 0;
        // The scene waits for the rivers (HR4): built on a world whose network
        // is not ready it refuses rather than block on it.
        var not_ready = TerrainGenerator.Unplanned(4243);
        f += Check("THE SCENE WAITS FOR THE RIVERS: built on a world whose rivers are not ready it refuses (a cold ask would block on the river network for seconds, HR4), and it says why", () =>
        {
            try
            {
                // Unplanned(4243) has never had PrepareRivers called, so Build must throw here.
                // Only an InvalidOperationException whose message names the rivers counts as a
                // pass; any other exception escapes the check.
                WildScene.Build(not_ready, new RectI(0, 0, 999, 999), null, WildBook, 0);
                return Say("    it built on a world with no rivers ready");
            }
            catch (InvalidOperationException e) when (e.Message.Contains("rivers"))
            {
                return true;
            }
        });

        var world = TerrainGenerator.Unplanned(4242);
        world.PrepareRivers().Wait();
        var window = new RectI(-1500, -1500, 1500, 1500);
        // The first ask may refuse (HR59): over cells nobody has planned
        // IsWarm is false and nothing is built — the server waits.
        f += Check("THE SERVER ASKS BEFORE IT PLANS (HR59): over country nobody has planned IsWarm is false and TryBuild builds nothing; once the cells are planned it is true and TryBuild gives the very scene Build gives; a world that plans nothing is always warm", () =>
        {
            var cold = new TerrainGenerator(4242);
            cold.PrepareRivers().Wait();
            var far = new RectI(30000, 30000, 31500, 31500);
            // The far window lies well beyond anything the cold world has planned, so the first
            // IsWarm and TryBuild see unplanned cells. Build then plans them, which is why the
            // second asks must succeed.
            bool was_cold = !WildScene.IsWarm(cold, far, WildBook);
            bool none = WildScene.TryBuild(cold, far, null, WildBook, 0) == null;
            var built = WildScene.Build(cold, far, null, WildBook, 0);
            bool now_warm = WildScene.IsWarm(cold, far, WildBook);
            var warmed = WildScene.TryBuild(cold, far, null, WildBook, 0);
            // A world that plans nothing has no cells to fall behind on. IsWarm must hold for it
            // even over the far window that was cold on the planned world.
            var warm = TerrainGenerator.Unplanned(4242);   // plans nothing, so nothing to be behind
            warm.PrepareRivers().Wait();
            // Comparing the key and the keep-out count shows that TryBuild on warm cells gives the
            // same scene Build gave.
            return was_cold && none && now_warm && warmed != null
                   && warmed.Key == built.Key && warmed.KeepOuts.Count == built.KeepOuts.Count
                   && WildScene.IsWarm(warm, far, WildBook)
                ? true : Say($"    cold {!was_cold}, null {none}, warm after {now_warm}, again {warmed != null}");
        });
        f += Check("THE SCENE'S KEY changes with everything the answer depends on - a layer swapped, a feature overlaid, a stroke cleared, a building withheld (NONE of the last three bumps the planner's version), the ledger's version, the ring book, the window - and not with nothing", () =>
        {
            var w = TerrainGenerator.Unplanned(4242);
            w.PrepareRivers().Wait();
            // Asked twice with nothing changed, the key must be equal. Otherwise every later
            // inequality would prove nothing.
            var basis = WildScene.KeyFor(w, window, WildBook, 0, null);
            if (basis != WildScene.KeyFor(w, window, WildBook, 0, null))
                return Say("    the key moved with nothing");
            var keys = new List<WildScene.SceneKey> { basis };

            long version = w.Features.Version;
            w.Features.Overlay([new StrayFeature(new RectI(0, 0, 10, 10))]);
            keys.Add(WildScene.KeyFor(w, window, WildBook, 0, null));
            w.Features.Clear(0f, 0f, 100f, 100f, 30f);
            keys.Add(WildScene.KeyFor(w, window, WildBook, 0, null));
            w.Features.WithholdBuilding(10, 10, 50, "cottage_small");
            keys.Add(WildScene.KeyFor(w, window, WildBook, 0, null));
            // This is a floor for the check, not its subject. If any of the three changes above
            // bumped Features.Version, the version alone would move the key, and the test could
            // not show that the key tracks them separately.
            if (w.Features.Version != version)
                return Say("    FLOOR: an overlay, a clearing or a withheld building bumped the planner's version - then the key needs no separate counts");

            w.Features.SetLayer("wild_probe", [new StrayFeature(new RectI(0, 0, 5, 5))]);
            keys.Add(WildScene.KeyFor(w, window, WildBook, 0, null));
            // The same layer state with another ledger version (7 against 0) must give a new key.
            keys.Add(WildScene.KeyFor(w, window, WildBook, 7, null));
            // Widening the window by a single voxel on MaxX is enough to change the key.
            keys.Add(WildScene.KeyFor(w, new RectI(-1500, -1500, 1501, 1500), WildBook, 0, null));
            WorldRings.Reset();
            // After WorldRings.Reset the ring book differs, so the same arguments as the key
            // before must still give a new key.
            keys.Add(WildScene.KeyFor(w, window, WildBook, 7, null));
            // Both worlds are prepared again after the ring reset. The later checks build scenes
            // on the shared world, and the rest of this check still uses w.
            w.PrepareRivers().Wait();
            world.PrepareRivers().Wait();

            return keys.Distinct().Count() == keys.Count
                ? true : Say($"    {keys.Count - keys.Distinct().Count()} keys repeated");
        });

        // The key is taken at the PRODUCER's seam (review m4): the geometry
        // knobs two scenes agree on but a village answers differently over (the
        // margin, the unit, the border reading) move it, the story source by
        // what it was told, its landing and its place, and a change to NONE of
        // them leaves it.
        f += Check("THE SCENE'S KEY CHANGES WITH THE BOOK AND THE SOURCES TOO (the L0 review's m4): a margin dial turned, the unit flipped, a camp told late, another landing or no story at all is another key; the same book and the same holdings (new objects) are the same key; and a built scene carries exactly the key a cache would ask for", () =>
        {
            var site = new SavedStorySite
                { Poi = "poi_blackstake_hold", X = 2600, Z = -1800, Turn = 0 };
            var moved = new SavedStorySite
                { Poi = "poi_blackstake_hold", X = 2608, Z = -1800, Turn = 0 };
            var shore = new LandingRecord(new[] { -3000f, 0f, 3200f }, new[] { -3010f, 0f, 3190f },
                new[] { 1f, 0f, 0f }, new[] { -2990f, 0f, 3200f }, new[] { -3000f, 20f, 3200f }, true, 1);
            // Every changed key below is compared with this one. It is taken with one story source
            // built from the unmoved site.
            var basis = WildScene.KeyFor(world, window, WildBook, 0, [HomesteadStory.ForSave([site])]);
            // The same book and the same story, as new objects: equal.
            if (basis != WildScene.KeyFor(world, window, WildBook with { },
                    0, [HomesteadStory.ForSave([new SavedStorySite
                    { Poi = site.Poi, X = site.X, Z = site.Z, Turn = site.Turn }])]))
                return Say("    the same book and the same camp, as new objects, gave another key");
            // Each entry changes exactly one input: the margin, the unit, the border reading, the
            // site moved 8 voxels in X, a landing added, an extra ring source, or no story at all.
            // All must differ from the first key and from each other.
            var bumped = new[]
            {
                WildScene.KeyFor(world, window,
                    WildBook with { PoiMargin = 150 }, 0, [HomesteadStory.ForSave([site])]),
                WildScene.KeyFor(world, window,
                    WildBook with { VoxelsPerBlock = 2 }, 0, [HomesteadStory.ForSave([site])]),
                WildScene.KeyFor(world, window,
                    WildBook with { VillageBorder = VillageBorderMode.WorstLayout }, 0, [HomesteadStory.ForSave([site])]),
                WildScene.KeyFor(world, window, WildBook, 0, [HomesteadStory.ForSave([moved])]),
                WildScene.KeyFor(world, window, WildBook, 0, [new HomesteadStory(site, shore)]),
                WildScene.KeyFor(world, window, WildBook, 0,
                    [HomesteadStory.ForSave([site]), new InstanceRingSource(4242, true, 40000)]),
                WildScene.KeyFor(world, window, WildBook, 0, null),
            };
            if (bumped.Any(k => k == basis) || bumped.Distinct().Count() != bumped.Length)
                return Say($"    {bumped.Count(k => k == basis)} of the changed keys equal the first; {bumped.Length - bumped.Distinct().Count()} repeat");

            // And a scene this producer built carries the ask's own key — the
            // cache would find its head under it.
            var built = WildScene.Build(world, window,
                [HomesteadStory.ForSave([site])], WildBook, 0);
            // The built scene must carry the first key and not the key of a neighbouring book. A
            // cache looking under the ask's key then finds this scene.
            return built.Key == basis
                   && built.Key != WildScene.KeyFor(world, window, WildBook with { PoiMargin = 150 }, 0,
                       [HomesteadStory.ForSave([site])])
                ? true : Say("    the scene's key is not the cache's");
        });

        // A keep-out's shape is read once (review m6, HR59): however many
        // squares are checked afterwards its getters are not asked again, and a
        // keep-out that moved after the scene was built is judged where it
        // stood at the build.
        f += Check("THE SCENE READS A KEEP-OUT ONCE (the L0 review's m6): a keep-out whose shape moves after the scene is built is judged where it stood at the build, its getters are never asked again however many squares are checked, and the scene names its margin resolved", () =>
        {
            var keepout = new ShiftyKeepOut(new RectI(0, 0, 199, 199), margin: 100);
            // The scene is built from this single keep-out. Reads is sampled right after the
            // build, so any getter call made while checking squares would raise it.
            var scene = Pure([keepout], null, null, null, null);
            int reads = keepout.Reads;
            // The keep-out ends at x = 199 with margin 100. A square starting at x = 299 is
            // therefore 99 off, one short of the 100 it needs.
            var near = new SquareKey(299, 0);
            var first = scene.Check(near);
            // Moved changes what the getters would report from now on. The scene must ignore this
            // because it read the shape at the build.
            keepout.Moved = true;
            var again = Enumerable.Range(0, 50).Select(_ => scene.Check(near)).ToList();
            // x = 3250 is where the moved keep-out claims to be. A Travel offender there would
            // show the scene had read the shape again.
            var far = scene.Check(new SquareKey(3250, 0));
            return OffenderOf(first, OffenderKind.Travel) is { Gap: 99, Needed: 100 }
                   && again.All(v => OffenderOf(v, OffenderKind.Travel) is { Gap: 99 })
                   && OffenderOf(far, OffenderKind.Travel) is null && keepout.Reads == reads && reads >= 1
                   && scene.KeepOuts.Single().Margin == 100   // the margin the scene HOLDS is its own
                ? true : Say($"    before '{Describe(first)}', after '{Describe(again[0])}', where it says it went '{Describe(far)}'; reads {reads} at the build, {keepout.Reads} after");
        });

        // A keep-out that names a margin of its own is held at the most a scene
        // can see (WildScene.MaxOwnMargin): a window that holds it and one whose
        // edge stops short of it judge a square between them alike.
        f += Check("TWO WINDOWS AGREE ON A KEEP-OUT THAT NAMES A MARGIN OF ITS OWN (the L0 review's m6, HR59): a railway that asks to be kept 1,000 voxels off is held at the most a scene can see (MaxOwnMargin: the book's widest margin and the 60 the scene collects past it - 160), so a square 600 off it is judged alike by a window that holds the railway and by one whose edge stops 500 short of it", () =>
        {
            // The expected 160 is the book's widest margin (100) plus the 60 the scene collects
            // past it.
            if (WildScene.MaxOwnMargin(WildBook) != WildBook.WidestMarginVoxels + 60
                || WildScene.MaxOwnMargin(WildBook) != 160)
                return Say($"    MaxOwnMargin is {WildScene.MaxOwnMargin(WildBook)}, not 100 + 60");

            // A fresh generator keeps the railway overlay off the shared world used by the other
            // checks.
            var w = new TerrainGenerator(4242);
            w.PrepareRivers().Wait();
            var rail = new RectI(6000, -100, 6200, 100);
            w.Features.Overlay([new RailFeature(rail, margin: 1000)]);
            // The wide window holds the railway; the narrow one ends 500 short of it.
            var built_wide = WildScene.Build(w,
                new RectI(rail.MinX - 1500, -1500, rail.MaxX + 1500, 1500), null, WildBook, 0);
            // The narrow window's MaxX is rail.MinX - 500, so the railway itself lies outside it.
            var built_narrow = WildScene.Build(w,
                new RectI(rail.MinX - 500 - 2500, -1500, rail.MinX - 500, 1500), null, WildBook, 0);
            // The square both judge: the last one the narrow window covers.
            var narrowWindow = built_narrow.Window;
            // The window's far edge less the cover pad and one span, snapped down to the 8-voxel
            // lattice, gives the last square the narrow window still judges.
            var q = new SquareKey(SnapDown8(narrowWindow.MaxX + 1 - WildScene.CoverPad(WildBook) - WildBook.Span), -100);
            if (!built_wide.Covers(q) || !built_narrow.Covers(q))
                return Say($"    FLOOR: the square ({q.MinX},{q.MinZ}) is not judged by both windows");
            var railwayIn = built_wide.KeepOuts.FirstOrDefault(k => k.Label == "A RAILWAY");
            var verdict_wide = built_wide.Check(q);
            var verdict_narrow = built_narrow.Check(q);
            // The railway asked for 1,000 but is held at 160. The narrow scene must not hold it at
            // all, and both windows must give the same verdict for q.
            if (railwayIn is not null && railwayIn.Margin == 160
                && !built_narrow.KeepOuts.Any(k => k.Label == "A RAILWAY")
                && Fingerprint(verdict_wide) == Fingerprint(verdict_narrow)
                && OffenderOf(verdict_wide, OffenderKind.Travel) is null
                && OffenderOf(built_wide.Check(new SquareKey(
                    rail.MinX - 159 - WildBook.Span, -100)), OffenderKind.Travel) is { Needed: 160 })
                return true;
            return Say($"    the railway {(railwayIn is null ? "is not in the scene that holds it" : $"is kept {railwayIn.Margin} off")}; the two windows say\n      {Fingerprint(verdict_wide)}\n      {Fingerprint(verdict_narrow)}");
        });

        // The roads, the places and the cleared ground are the PLANNER's own
        // (HR61, review m3): the scene reads them off the world's features
        // through Collect — each once (two pieces of one road are one road) —
        // and a stroke as a capsule, not a box round its bounding circle.
        f += Check("BUILD READS THE PLANNER: a road, a place and a cleared stroke laid over a planned world are in the scene built over them - found through Collect, each once (two pieces of one road are one road), the stroke as a capsule - and a square judged against the scene names them", () =>
        {
            var w = new TerrainGenerator(4242);
            w.PrepareRivers().Wait();
            // Both road pieces share one points and half-width array, each clipped to its own half
            // of the plane. The scene must report them as one road.
            var points = Vertical(900, -900, 900, 40);
            var half = Enumerable.Repeat(100f, points.Length).ToArray();
            var camp_book = WildLibrary().First(p => p.Id == "e3_fixture_camp");
            var camp = new PoiFeature(camp_book, -900, 0, 100, w);
            w.Features.Overlay([
                new RoadFeature(points, half, new RectI(0, -2000, 2000, 0), BlockType.Gravel, padding: 1),
                new RoadFeature(points, half, new RectI(0, 1, 2000, 2000), BlockType.Gravel, padding: 1),
                camp,
            ]);
            // This clears a stroke from (0,700) to (400,700). The scene must hold it as a
            // two-point capsule whose half-width is 50.
            w.Features.Clear(0, 700, 400, 700, StanceFloor);
            var scene = WildScene.Build(w, new RectI(-1500, -1500, 1500, 1500), null, WildBook, 0);
            int roads = scene.KeepOuts.Count(k => k.Kind == Belnozo.World.Homesteads.OffenderKind.Road
                && k.Shape.Points.Count == points.Length && k.Shape.Points[0] == points[0]);
            // The place must come in as the rectangle of the camp feature's own bounds.
            int places = scene.KeepOuts.Count(k => k.Kind == OffenderKind.Poi
                && k.Shape.Type == KeepOutKind.Rect
                && k.Shape.Bounds == SquareBox.OfRect(camp.Bounds));
            int strokes = scene.KeepOuts.Count(k => k.Kind == OffenderKind.Story
                && k.Shape.Type == KeepOutKind.Stroke
                && k.Shape.Points.Count == 2 && k.Shape.Points[1] == new System.Numerics.Vector2(400, 700)
                && k.Shape.HalfWidth == 50);
            var near = scene.Check(new SquareKey(977, -100));
            var story = scene.Check(new SquareKey(0, 849));
            // Each kind is counted exactly once. The square near the road must name it with a gap
            // of 74 and the road's full point list.
            return roads == 1 && places == 1 && strokes == 1
                   && near.Offenders.Any(o => o is { Kind: Belnozo.World.Homesteads.OffenderKind.Road,
                       Gap: 74, Shape.Points.Count: var paths } && paths == points.Length)
                   && story.Offenders.Any(IsStoryOffender)
                ? true : Say($"    roads {roads}, places {places}, strokes {strokes}; near '{Describe(near)}'; story '{Describe(story)}'");
        });

        // The land gate is read off the world's own ground: along coasts, lakes
        // and rivers the scene's shares are what counting the lattice by hand
        // gives.
        f += Check("THE LAND GATE READS THE WORLD'S OWN GROUND: for 60 squares along the coasts, lakes and rivers of the fixture world, the scene's dry share, unstandable share and 'middle under water' are exactly what counting the lattice (x = 8k + 4, z = 8m + 4) by hand from NaturalHeight, IsRiver, IsLake, IsChasm and Breached gives", () =>
        {
            // This wide window covers every sample below, so each square is judged inside the
            // scene.
            var scene = WildScene.Build(world, new RectI(-3600, -3600, 3600, 3600), null, WildBook, 0);
            var partly_dry = new List<(SquareKey Key, WildVerdict Verdict)>();
            // The 104 step spreads the samples over the window. Only squares that are partly dry
            // (between 5% and 97%) are kept, because they lie along water edges.
            for (int x = -3200; x <= 3000; x += 104)
            for (int z = -3200; z <= 3000; z += 104)
            {
                var k = new SquareKey(SnapDown8(x), SnapDown8(z));
                var v = scene.Check(k);
                float share = v.DryShare;
                if (share > 0.05f && share < 0.97f) partly_dry.Add((k, v));
            }
            // This is a floor. With fewer than 30 edge squares the comparison would say too
            // little.
            if (partly_dry.Count < 30)
                return Say($"    FLOOR: only {partly_dry.Count} squares with partly dry land");
            int wet_middle = 0;
            int done = 0;
            // This takes about 60 samples spread evenly through the list. Math.Max keeps the step
            // at least 1 when fewer than 60 were found.
            foreach (var (k, v) in partly_dry.Where((_, i) => i % Math.Max(1, partly_dry.Count / 60) == 0).Take(60))
            {
                int dry = 0, unstandable = 0, cells = 0;
                // The lattice runs x = 8k + 4 and z = 8m + 4 inside the square, using the same dry
                // rule as the scene: height above 93 and neither river nor lake.
                for (int z = k.MinZ + 4; z < k.MinZ + WildBook.Span; z += 8)
                for (int x = k.MinX + 4; x < k.MinX + WildBook.Span; x += 8)
                {
                    int ground = world.NaturalHeight(x, z);
                    if (ground > 93 && !world.IsRiver(x, z) && !world.IsLake(x, z)) dry++;
                    if (world.IsChasm(x, z) || world.Breached(x, z, ground)) unstandable++;
                    cells++;
                }
                int mx = k.MinX + WildBook.Span / 2, mz = k.MinZ + WildBook.Span / 2;
                bool wet = world.NaturalHeight(mx, mz) <= 93
                           || world.IsRiver(mx, mz) || world.IsLake(mx, mz);
                // 625 cells is 25 by 25 lattice points. Shares must match the hand count to within
                // 1e-6, and the Middle offender must appear exactly when the middle column is wet.
                if (cells != 625 || Math.Abs(v.DryShare - (float)dry / cells) > 1e-6f
                    || Math.Abs(v.UnstandableShare - (float)unstandable / cells) > 1e-6f
                    || v.Offenders.Any(o => o.Kind == OffenderKind.Middle) != wet)
                    return Say($"    ({k.MinX},{k.MinZ}): the scene says dry {v.DryShare} unstandable {v.UnstandableShare} middle wet {v.Offenders.Any(o => o.Kind == OffenderKind.Middle)}; counted by hand dry {dry}/{cells} unstandable {unstandable} middle wet {wet}");
                done++;
                if (wet) wet_middle++;
            }
            // At least 3 wet middles are required so that the Middle branch is exercised in both
            // directions.
            return done >= 30 && wet_middle >= 3 ? true : Say($"    FLOOR: {done} squares checked, {wet_middle} with a wet middle");
        });

        // The far country may leave nothing standable — a chasm in the ice, a
        // breach in the Hollows — and a scene built over it counts what cannot
        // be stood on the way it counts wet land. The search starts well away
        // from the middle and takes the first such column it finds.
        f += Check("THE FAR COUNTRY'S UNSTANDABLE GROUND (a chasm in the ice, a breach in the Hollows) is counted: round the first such column the fixture world has, the scene's unstandable share is what counting IsChasm and Breached by hand gives, and a square that is too much of it is 'THE GROUND HERE CANNOT BE STOOD ON'", () =>
        {
            (int X, int Z)? spot = null;
            // The search walks rings 96 apart, from 8,000 out to 38,000. Each ring has about one
            // probe per 96 voxels of its circumference, and the loop stops at the first
            // unstandable column.
            for (int r = 8000; r <= 38000 && spot is null; r += 96)
                for (int s = (int)(2 * Math.PI * r / 96.0), i = 0; i < s && spot is null; i++)
                {
                    double a = i * 2 * Math.PI / s;
                    int px = (int)(Math.Cos(a) * r), pz = (int)(Math.Sin(a) * r);
                    if (world.IsChasm(px, pz) || world.Breached(px, pz, world.NaturalHeight(px, pz)))
                        spot = (px, pz);
                }
            var (sx, sz) = spot ?? default;
            // This is a floor. Without such a column the check has nothing to count.
            if (spot is null) return Say("    FLOOR: no chasm or breach found within 38,000 voxels of the middle of the fixture world");
            var scene = WildScene.Build(world,
                new RectI(sx - 700, sz - 700, sx + 700, sz + 700), null, WildBook, 0);
            int worst = 0, checked_squares = 0;
            for (int dz = -400; dz <= 400; dz += 40)
                for (int dx = -400; dx <= 400; dx += 40)
                {
                    // Each square is shifted back 100 so it sits round the offset point. The
                    // squares step 40 apart across a 21 by 21 grid.
                    var k = new SquareKey(SnapDown8(sx + dx - 100), SnapDown8(sz + dz - 100));
                    var v = scene.Check(k);
                    int bad = 0, total = 0;
                    for (int z = k.MinZ + 4; z < k.MinZ + WildBook.Span; z += 8)
                    for (int x = k.MinX + 4; x < k.MinX + WildBook.Span; x += 8)
                    {
                        if (world.IsChasm(x, z) || world.Breached(x, z, world.NaturalHeight(x, z))) bad++;
                        total++;
                    }
                    if (Math.Abs(v.UnstandableShare - (float)bad / total) > 1e-6f)
                        return Say($"    ({k.MinX},{k.MinZ}): the scene says {v.UnstandableShare}, counted by hand {bad}/{total}");
                    // More than a quarter unstandable (bad * 4 > total) must be refused with an
                    // Unstandable offender.
                    if (bad * 4 > total && OffenderOf(v, OffenderKind.Unstandable) is null)
                        return Say($"    ({k.MinX},{k.MinZ}): {bad} of {total} cannot be stood on and the square is not refused for it");
                    // This is an integer percent, used only for the report and the final floor.
                    worst = Math.Max(worst, bad * 100 / total);
                    checked_squares++;
                }
            Console.WriteLine($"    unstandable ground found at ({sx}, {sz}); of {checked_squares} squares round it the worst is {worst}% unstandable");
            return worst > 0 ? true : Say("    FLOOR: no square round it holds any");
        });

        // A village whose well lies outside the window but whose cliff foot
        // reaches into it is in the scene; a village wholly beyond the window's
        // margin is not.
        f += Check("THE SCENE'S WINDOW: a village whose well lies OUTSIDE the window but whose foot reaches into it is in the scene; and nothing wholly further from the window than its margin is kept", () =>
        {
            var site = NearestSite(world, 4)!.Value;
            float foot = VillageGroundFeature.CliffFootToward(site, 1, 0);
            // The window starts 60 voxels short of the cliff foot on the side toward +X. The
            // village's well stays outside it while its foot polygon reaches in.
            var edge = new RectI((int)(site.X + foot - 60), site.Z - 400,
                (int)(site.X + foot + 900), site.Z + 400);
            var reach = WildScene.Build(world, edge, null, WildBook, 0);
            // This window is 20,000 voxels off in both axes, far beyond any margin, so the same
            // village must not be kept.
            var far = WildScene.Build(world, new RectI(
                site.X + 20000, site.Z + 20000, site.X + 21000, site.Z + 21000), null, WildBook, 0);
            // The village is matched by kind, polygon shape and its upper-cased name. The kind is
            // compared as an int.
            return reach.KeepOuts.Any(k => (int)k.Kind == (int)OffenderKind.Village
                                           && k.Shape.Type == KeepOutKind.Polygon
                                           && k.Label == site.Name.ToUpperInvariant())
                   && !far.KeepOuts.Any(k => k.Label == site.Name.ToUpperInvariant())
                ? true : Say($"    the edge window holds {reach.KeepOuts.Count} keep-outs");
        });
        return f;
    }
}
