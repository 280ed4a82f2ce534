using System.Diagnostics;
using Belnozo.Core.Intro;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>The story sources' keep-outs: the camp keeps its margin off its ground even where the planner laid none of it,
    /// a save and a world record each bring the story sites they hold, and the landing beach is a disc round the landing
    /// that a record with a number missing does not lay.</summary>
    private static int WildStoryChecks(TerrainGenerator planned)
    {
        int fails = 0;
        HomesteadRules rules = WildBook;

        // One camp of the register, at the same spot, for both versions: its ground, and a window that holds it with room,
        // so a square falling short of the bounds is refused for proximity and nothing else (no road within reach either).
        SavedStorySite camp = new() { Poi = "poi_blackstake_hold", X = 2600, Z = -1800, Turn = 0 };
        RectI? area = StoryCamp.Area(planned, camp);
        RectI window = new(1_800, -2_600, 3_400, -1_000);

        // The camp holds NOTHING on the ground, yet the story source keeps its hundred off the bounds - and names it.
        fails += Check("BLACKSTAKE HOLD IS A KEEP-OUT IN EVERY STATE: the planner holds nothing of the camp (it is laid only for a player in PAYBACK), yet the story source keeps a hundred off the bounds of both its versions - and names it", () =>
        {
            // The default rectangle is only read after the null check below refuses a missing
            // area.
            RectI ground = area ?? default(RectI);
            if (area is null) return Say("    FLOOR: the fixture camp planned no features");
            if (planned.Features.Layer("blackstake_hold").Count != 0)
                return Say("    the camp is laid - this check is about the state where it is not");
            WildScene scene = WildScene.Build(planned, window, [HomesteadStory.ForSave(new[] { camp })], rules, ledgerVersion: 0);
            // The first square past the camp's ground starts one voxel beyond MaxX. If MaxX is
            // 2699, onEdge is 2700 and the first probe sits at 2800, exactly the margin away.
            int onEdge = ground.MaxX + 1;
            // This probe lies exactly StoryMarginVoxels from the ground, so no story offender may
            // appear for it.
            WildVerdict tooNear = scene.Check(new SquareKey(onEdge + rules.StoryMarginVoxels, ground.MinZ + 8));
            // One voxel closer than the margin, so the story offender must report a gap of 99
            // against the 100 needed.
            WildVerdict almost = scene.Check(new SquareKey(onEdge + rules.StoryMarginVoxels - 1, ground.MinZ + 8));
            Offender? storyOffender = OffenderOf(tooNear, OffenderKind.Story);
            Offender? storyAlmost = OffenderOf(almost, OffenderKind.Story);
            // The label and words are compared letter for letter, so any change to how the source
            // names the camp or phrases the gap fails here.
            if (storyOffender is not null || storyAlmost is not { } gap || gap.Gap != 99 || gap.Needed != 100 ||
                gap.Label != "BLACKSTAKE HOLD" || gap.Words != "TOO NEAR BLACKSTAKE HOLD - 99 BLOCKS, NEEDS 100")
                return Say($"    clear '{Describe(tooNear)}' tooNear '{Describe(almost)}' (the camp's ground is {ground})");
            return true;
        });

        // The store's page of the field: a save's own sites bring the camp through as a keep-out over ITS ground, the
        // world's record (id and landing) brings both, and a save with neither brings nothing.
        fails += Check("the story as a save has it and as the world's record tells it: the camp's site is found among the story sites (the farm's and the mills' are not it); a record gives the camp AND the landing; with no camp there is nothing to keep", () =>
        {
            SavedStorySite other = new() { Poi = "story_farmstead", X = 100, Z = 100 };
            HomesteadStory fromSave = HomesteadStory.ForSave(new[] { other, camp });
            HomesteadStory justMills = HomesteadStory.ForSave(new[] { other });
            LandingRecord record = new(new float[] { -3000f, 0f, 3200f }, new float[] { -3010f, 0f, 3190f },
                new float[] { 1f, 0f, 0f }, new float[] { -2990f, 0f, 3200f }, new float[] { -3000f, 20f, 3200f }, true, 1);
            HomesteadStory fromWorld = HomesteadStory.ForWorld(new StoryWorldRecord { Landing = record, Camp = camp });
            var context = new WildContext(planned, new RectI(-9_000, -9_000, 9_000, 9_000), rules);
            var sourced = fromWorld.KeepOuts(context);
            IWildKeepOut? beach = sourced.FirstOrDefault(k => k.Label == "THE LANDING BEACH");
            // The disc's centre and radius are expected from the record's first point (-3000,
            // 3200) with a radius of 120. A save alone gives one keep-out and a world record gives
            // two.
            bool ok = ReferenceEquals(fromSave.Camp, camp) && justMills.Camp is null && justMills.KeepOuts(context).Count == 0 &&
                      fromSave.KeepOuts(context).Count == 1 && fromWorld.KeepOuts(context).Count == 2 &&
                      HomesteadStory.ForWorld(null).Camp is null && HomesteadStory.ForWorld(null).KeepOuts(context).Count == 0 &&
                      beach is not null && beach.Shape.Type == KeepOutKind.Disc &&
                      Math.Abs(beach.Shape.CentreX + 3_000) < 1e-6 && Math.Abs(beach.Shape.CentreZ - 3_200) < 1e-6 &&
                      Math.Abs(beach.Shape.Radius - 120) < 1e-6;
            return ok || Say($"    camp {fromSave.Camp is not null}/{justMills.Camp is null}, keep-outs {fromSave.KeepOuts(context).Count}/{fromWorld.KeepOuts(context).Count}/{justMills.KeepOuts(context).Count}");
        });

        // THE LANDING BEACH: the disc the record names, a hundred off it, and a record that does not measure up
        // (a number missing) is not laid.
        fails += Check("THE LANDING BEACH is a disc of 120 round the landing, a hundred off; a record that is not sound (a number missing) is not laid", () =>
        {
            LandingRecord record = new(new float[] { -3000f, 0f, 3200f }, new float[] { -3010f, 0f, 3190f },
                new float[] { 1f, 0f, 0f }, new float[] { -2990f, 0f, 3200f }, new float[] { -3000f, 20f, 3200f }, true, 1);
            // Only the Rest entry changes, cut to two numbers; the scene built from it must hold
            // no story keep-out at all.
            LandingRecord broken = record with { Rest = new[] { 1f, 2f } };
            RectI window = new(-3_800, 2_400, -2_200, 4_000);
            WildScene scene = WildScene.Build(planned, window,
                [new HomesteadStory(null, record)], rules, ledgerVersion: 0);
            // The beach edge is at -3000 + 120 = -2880 and the margin ends at -2780. Snapping up
            // keeps the square's west side at or past that line, so it must be clear.
            int east = SnapUp8(-2_780);
            WildVerdict inside = scene.Check(new SquareKey(east, SnapDown8(3_100)));
            // Eight voxels further west falls inside the margin by up to eight, so the gap is
            // expected between 92 and 99 rather than one exact number.
            WildVerdict onTheBeach = scene.Check(new SquareKey(east - 8, SnapDown8(3_100)));
            // The measure again, with the one number missing: no story keep-out is laid at all.
            WildScene none = WildScene.Build(planned, window,
                [new HomesteadStory(null, broken)], rules, ledgerVersion: 0);
            return OffenderOf(inside, OffenderKind.Story) is null &&
                   OffenderOf(onTheBeach, OffenderKind.Story) is { } off && off.Label == "THE LANDING BEACH" && off.Gap is >= 92 and <= 99 &&
                   none.KeepOuts.All(k => k.Kind != OffenderKind.Story)
                ? true : Say($"    clear '{Describe(inside)}' tooNear '{Describe(onTheBeach)}'");
        });

        return fails;
    }

    // --- the world's shape (hermetic checks over the shipped field) ---
    private static string Describe(Offender o) =>
        $"{o.Kind}|{o.Label}|{o.Gap}|{o.Needed}|{o.OnShape.X:F2},{o.OnShape.Y:F2}|{o.OnSquare.X:F2},{o.OnSquare.Y:F2}";

    /// <summary>
    /// Shares are fixed to five decimals so two verdicts compare as text, byte for byte.
    /// </summary>
    private static string Fingerprint(WildVerdict v) =>
        $"{v.Ok}|{v.DryShare:F5}|{v.UnstandableShare:F5}|{string.Join(";", v.Offenders.Select(Describe))}";

    /// <summary>Two freshly prepared generators, judged over different windows round a village, give the same verdict for
    /// every square both can judge, and enough of those squares are refused for several kinds of offender; and a check costs
    /// well under a millisecond, with a scene built twice over one window keyed alike.</summary>
    private static int WildDeterminismChecks(TerrainGenerator first)
    {
        int fails = 0;
        HomesteadRules rules = WildBook;

        // The village nearest the spawn home, with the land round it judged from two generators and two windows.
        fails += Check("THE SAME VERDICT FROM TWO FRESH GENERATORS AND TWO WINDOWS: two worlds of one seed, built over different windows, give byte-for-byte the same verdict (accepted or refused, every offender, its gap, its words, its points, the dry share) for every square both can judge - and the squares are not all easy", () =>
        {
            SettlementSite site = NearestSite(first, 4)!.Value;
            var second = new TerrainGenerator(4242);
            // River preparation is awaited before any scene is built from the second generator.
            second.PrepareRivers().Wait();
            var windowFirst = new RectI(site.X - 1_400, site.Z - 1_400, site.X + 1_400, site.Z + 1_400);
            // The two windows overlap only in part; squares outside either are skipped below, not
            // counted.
            var windowSecond = new RectI(site.X - 1_000, site.Z - 1_250, site.X + 1_700, site.Z + 1_100);
            WildScene A = WildScene.Build(first, windowFirst, null, rules, ledgerVersion: 0), B = WildScene.Build(second, windowSecond, null, rules, ledgerVersion: 0);
            int compared = 0, agreed = 0, refused = 0; var kindsMet = new HashSet<OffenderKind>();
            for (int x = site.X - 900; x <= site.X + 900; x += 56)
                for (int z = site.Z - 900; z <= site.Z + 900; z += 56)
                {
                    var square = new SquareKey(SnapDown8(x), SnapDown8(z));
                    if (!A.Covers(square) || !B.Covers(square)) continue;
                    WildVerdict va = A.Check(square), vb = B.Check(square);
                    compared++;
                    if (Fingerprint(va) != Fingerprint(vb))
                    {
                        return Say($"    ({square.MinX},{square.MinZ}) disagrees:\n      {Fingerprint(va)}\n      {Fingerprint(vb)}");
                    }
                    if (va.Ok) agreed++; else refused++;
                    foreach (Offender o in va.Offenders) kindsMet.Add(o.Kind);
                }
            Console.WriteLine($"    {compared} squares compared; {agreed} accepted, {refused} refused; kinds met: {string.Join(", ", kindsMet.OrderBy(k => k))}");
            // These floors make sure the agreement is not trivial: enough squares, both outcomes,
            // villages and at least three offender kinds.
            return compared >= 300 && agreed >= 10 && refused >= 100 && kindsMet.Contains(OffenderKind.Village) && kindsMet.Count >= 3
                ? true : Say($"    FLOOR: {compared} compared, {agreed} accepted, {refused} refused");
        });

        // The claim judge's gate is 1 ms: a check round a village, its roads and the places beside it must cost far less,
        // and two scenes built over the same window carry the same key.
        fails += Check("A CHECK IS MICROSECONDS: a scene with a village, its roads and the places round it answers a square in well under a millisecond (the claim judge's gate is 1 ms on the loop) - measured over 20,000 squares, and the same scene keyed twice is the same key", () =>
        {
            SettlementSite site = NearestSite(first, 4)!.Value;
            RectI window = WildScene.WindowAround(site.X, site.Z, rules);
            WildScene scene = WildScene.Build(first, window, null, rules, ledgerVersion: 0), keyedAgain = WildScene.Build(first, window, null, rules, ledgerVersion: 0);
            var rng = new Random(77);
            var probes = new List<SquareKey>();
            while (probes.Count < 20_000)
            {
                // Probes fall within ClaimReach of the village and are snapped to the 8-voxel
                // grid. The loop keeps drawing until 20,000 covered squares are found, so the
                // window must cover part of that span.
                var key = new SquareKey(SnapDown8(site.X - rules.ClaimReach + rng.Next(2 * rules.ClaimReach)),
                    SnapDown8(site.Z - rules.ClaimReach + rng.Next(2 * rules.ClaimReach)));
                if (scene.Covers(key)) probes.Add(key);
            }
            // The first 500 probes are run once untimed so first-call costs stay out of the
            // measured pass.
            foreach (SquareKey warm in probes.Take(500)) scene.Check(warm);    // no first-call costs in the timed pass
            var clock = Stopwatch.StartNew();
            int refusedCount = 0;
            foreach (SquareKey p in probes) if (!scene.Check(p).Ok) refusedCount++;
            // Total milliseconds times 1,000 over the probe count gives microseconds per check;
            // the gate is 1,000.
            double microsPerCheck = clock.Elapsed.TotalMilliseconds * 1_000 / probes.Count;
            Console.WriteLine($"    {microsPerCheck:F1} microseconds a square ({scene.KeepOuts.Count} keep-outs, {scene.LandSamples} land samples, {refusedCount} of {probes.Count} refused)");
            // Two builds over the same window must give equal keys, and over 1,000 refusals show
            // the timed squares were not all easy.
            return microsPerCheck < 1_000 && scene.Key == keyedAgain.Key && refusedCount > 1_000
                ? true : Say($"    {microsPerCheck} us, {refusedCount} refused");
        });

        return fails;
    }

    // --- the WORLD scale of the same field (hermetic checks over the shipped field) ---
    private static double ReachOf(OffenderKind kind) => kind switch
    {
        OffenderKind.Village => 30.0, OffenderKind.Road or OffenderKind.Tunnel => 24.0, _ => 0.0,
    };

    private static bool IsBuilt(TerrainGenerator generator, int x, int z, IReadOnlyDictionary<(int, int), BlockType> made)
    {
        if (made.ContainsKey((x, z))) return true;                       // something was built on the column
        ColumnShape shape = generator.ShapedColumn(x, z);
        // A column also counts as built when the shaped column is claimed or its height strays
        // more than 2 from the natural height, even with nothing placed on it.
        return shape.Claimed || Math.Abs(shape.Height - generator.NaturalHeight(x, z)) > 2;
    }

    /// <summary>The land's own cover, not something a settlement put on it: trees and ground cover, grass, stone, soil, ice.</summary>
    private static bool IsLandMaterial(BlockType b) =>
        Blocks.IsTreePart(b) || Blocks.IsGroundCover(b) || b is
            BlockType.Stone or BlockType.Dirt or BlockType.GrassPlains or BlockType.GrassForest or BlockType.GrassSavanna or
            BlockType.GrassTundra or BlockType.Sand or BlockType.RedSand or BlockType.Snow or BlockType.Ice or BlockType.Water or
            BlockType.Granite or BlockType.Sandstone or BlockType.Clay or BlockType.Cactus or BlockType.Basalt or BlockType.MossStone or
            BlockType.GrassPlainsDry or BlockType.GrassForestDeep or BlockType.OreCopper or BlockType.OreIron or BlockType.OreSpent or
            BlockType.LogFallen or BlockType.LogFallenMossy or BlockType.CrystalBloom or BlockType.FungalCap or BlockType.Mycelium or
            BlockType.SaltCrust;

    /// <summary>
    /// Air is neither land nor made, so a column that was only dug out records no block.
    /// </summary>
    private static bool IsMade(BlockType b) => b != BlockType.Air && !IsLandMaterial(b);

    private static bool IsTravelFeature(WorldFeature f) => f is RoadFeature or BridgeFeature or TunnelFeature;

    /// <summary>Every column within the region where the planned world differs from the bare one at or above SurfaceFloor,
    /// and how many block entries differ in all.</summary>
    private static HashSet<(int, int)> FeatureColumns(TerrainGenerator planned, TerrainGenerator bare, SquareBox region, out long voxels) =>
        FeatureColumns(planned, bare, region, out voxels, null);

    private static HashSet<(int, int)> FeatureColumns(
        TerrainGenerator planned, TerrainGenerator bare, SquareBox region, out long voxels,
        Dictionary<(int x, int z), BlockType>? made)
    {
        // The region's maximum is exclusive: a MaxX of 64.0 gives a last column of 63.
        int x0 = (int)Math.Floor(region.MinX), x1 = (int)Math.Ceiling(region.MaxX) - 1;
        int z0 = (int)Math.Floor(region.MinZ), z1 = (int)Math.Ceiling(region.MaxZ) - 1;
        // FloorDiv keeps negative coordinates in the right chunk, so -1 maps to chunk -1, not 0.
        int cx0 = VoxelWorld.FloorDiv(x0, 32), cx1 = VoxelWorld.FloorDiv(x1, 32);
        int cz0 = VoxelWorld.FloorDiv(z0, 32), cz1 = VoxelWorld.FloorDiv(z1, 32);
        int topNatural = 0;
        // The height is sampled every 24 voxels; it only sets how many layers are scanned.
        for (int x = x0; x <= x1; x += 24)
            for (int z = z0; z <= z1; z += 24)
                topNatural = Math.Max(topNatural, planned.NaturalHeight(x, z));
        // Chunk layers to scan are derived from the highest sampled natural ground plus 110,
        // capped at 16. A top of 200 gives 310 / 32 + 1 = 10 layers, so rows 2 to 9 are compared.
        int layers = Math.Min(16, (topNatural + 110) / 32 + 1);
        int firstLayer = 2;     // below this layer nothing of a column can be changed
        // Each chunk column is compared on its own, in parallel, into sets of its own, which are merged into the results
        // under a lock. With made given, every changed column whose planned block is built (not the land's own material)
        // records that block; the first one recorded for a column stays.
        var columns = new HashSet<(int x, int z)>();
        long total = 0;
        object mergeGate = new();                          // the only shared state below is merged under it
        int across = cx1 - cx0 + 1, down = cz1 - cz0 + 1;
        Parallel.For(0, across * down, i =>
        {
            // The flat index walks chunk columns row by row: i % across is the x step and i /
            // across the z step.
            int cx = cx0 + i % across, cz = cz0 + i / across;
            // Each chunk column is a separate task with sets of its own, so the inner loops take
            // no lock.
            var sharedColumns = new HashSet<(int, int)>();                                  // this chunk's pairs, merged at the end
            var claimed = made is null ? null : new Dictionary<(int x, int z), BlockType>();
            long sharedTotal = 0;
            for (int cy = firstLayer; cy < layers; cy++)
            {
                var pc = new Chunk(new ChunkPos(cx, cy, cz));
                var pb = new Chunk(new ChunkPos(cx, cy, cz));
                planned.Generate(pc);
                bare.Generate(pb);
                // If both generators left the chunk empty there is nothing to differ.
                if (pc.IsEmpty && pb.IsEmpty) continue;
                for (int y = 0; y < 32; y++)
                {
                    int gy = pc.OriginY + y;
                    // Blocks below SurfaceFloor are never counted, even when they differ.
                    if (gy < SurfaceFloor) continue;
                    for (int z = 0; z < 32; z++)
                    {
                        int gz = pc.OriginZ + z;
                        if (gz < z0 || gz > z1) continue;
                        for (int x = 0; x < 32; x++)
                        {
                            int gx = pc.OriginX + x;
                            BlockType want = pc.Get(x, y, z);
                            // Chunks overhang the region, so voxels outside x0..x1 and z0..z1 are
                            // dropped before comparing.
                            if (gx < x0 || gx > x1 || want == pb.Get(x, y, z)) continue;
                            sharedTotal++;
                            sharedColumns.Add((gx, gz));
                            // Within a chunk column the scan runs from lower layers and rows
                            // upward, so TryAdd keeps the lowest built block that differs.
                            if (claimed is not null && IsMade(want)) claimed.TryAdd((gx, gz), want);
                        }
                    }
                }
            }
            // A chunk column with no difference skips the lock entirely.
            if (sharedTotal == 0) return;
            lock (mergeGate)
            {
                total += sharedTotal;
                columns.UnionWith(sharedColumns);
                // Each column belongs to one chunk column only, so TryAdd here only yields to
                // entries the caller's dictionary already held.
                if (claimed is not null) foreach ((var column, BlockType b) in claimed) made!.TryAdd(column, b);
            }
        });
        voxels = total;
        return columns;
    }
}
