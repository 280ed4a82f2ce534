using System.Numerics;
using Belnozo.Audio;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>The claim popup's own checks (HR15-HR18): the zoomed-out preview,
/// the terrain patch under keep-out shapes and the safe ground it snaps to - all
/// drawn into a recording renderer and read back, no window and no GPU. Ground
/// is the engine's own default world and the keep-out shapes are hand-written
/// test doubles; every number behind the checks is the claim tower's own rule
/// book and the semantic tuning, so moving a threshold or a view's clamps fails
/// a check by name rather than agreeing with itself.</summary>
internal static partial class HomesteadSelfTest
{
    private const float StanceFloor = 50f;

    private static HomesteadRules ClaimBook { get; } = HomesteadRules.Default;

    /// <summary>Hilly ground, twenty-five blocks to either side of a hundred,
    /// enough that a patch this checks has slopes in it.</summary>
    private static (BlockType Cover, int Height) Hills(int x, int z, int stride) =>
        (BlockType.Stone, 100 + (int)Math.Round(25.0 * Math.Sin(x / 80.0) * Math.Cos(z / 90.0)));

    /// <summary>Ground that is not straight along the stitch between the two
    /// meshes: a staircase no mesh can follow exactly, so the corners the fine
    /// mesh must reproduce on that stitch are the ones that prove it did.</summary>
    private static (BlockType Cover, int Height) Jagged(int x, int z, int stride) =>
        (BlockType.Stone, 100 + ((x * 73856093 ^ z * 19349663) >>> 5) % 11);

    /// <summary>The same claim book with only its unit changed - the one dial
    /// every self-test of the patch turns.</summary>
    private static HomesteadRules ClaimUnit(int unit) => (ClaimBook with { VoxelsPerBlock = unit }).Clamped();

    /// <summary>The area of a polygon given as its corners in order.</summary>
    private static float PolygonArea(params Vector2[] p)
    {
        float area = 0.0f;
        for (int i = 0; i < p.Length; i++) area += p[i].X * p[(i + 1) % p.Length].Y - p[(i + 1) % p.Length].X * p[i].Y;
        return MathF.Abs(area) * 0.5f;
    }

    /// <summary>A view framed the way the popup frames one, built straight: the
    /// same turn and zoom, centred at one and a half times the ground's height
    /// <paramref name="groundAt"/>.</summary>
    private static PatchView FramedView(float yaw = 0.3f, float pitch = 1.0f, float zoom = 1.0f, float groundAt = 100.0f)
    {
        PatchView view = new();
        view.Turn(yaw, pitch);
        view.Zoomed(zoom);
        view.SetCentre(new Vector3(0.0f, groundAt * 1.5f, 0.0f));
        view.Frame((524.0f, 80.0f, 948.0f, 890.0f));
        return view;
    }

    // --- the late-game claim patch (HR15): these prove the patch against the
    // live generator, fixtures and the renderer

    private static int ClaimPatch()
    {
        int result = 0;
        TerrainGenerator world = EngineWorld();
        return result + ClaimCheck("THE PATCH'S QUADS ARE UNDER A QUARTER OF THE RENDERER'S CAP AT EVERY UNIT (HR15, HR79): stride 4 out to the farthest an edge can reach and 8 beyond is 23,068 quads at the default unit; the strides are the SMALLEST from {2, 4, 8, 16} that fit the book's budget, so the unit dial (HR1) cannot break the gate; and a patch really sampled holds exactly the count the budget was worked out for",
            () =>
            {
                // Every unit from the finest dial does, including the default: the
                // predicted count, the budget it was written under and the count a
                // patch really holds at those strides all agree, and they sit under
                // the cap - so the freedom the unit dial (HR1) gives cannot break
                // the gate.
                foreach (int unit in new[] { 1, 2, 3, 4 })
                {
                    HomesteadRules book = ClaimUnit(unit);
                    var (coarse, fine, coarseExtent, fineExtent) = TerrainPatch.Strides(book);
                    long predicted = TerrainPatch.QuadsOf(coarseExtent, fineExtent, coarse, fine);
                    // Two gates. The predicted count must be within the book's own budget, and
                    // also under 32768, which is a quarter of the renderer's 131072-quad cap.
                    if (predicted > book.PatchQuadBudget || predicted >= 32768)
                        return Say($"    unit {unit}: {predicted} quads (strides {coarse}/{fine}) against a budget of {book.PatchQuadBudget}");

                    // No smaller pair from the {2, 4, 8, 16} ladder fits the
                    // budget: the chosen pair is the first whose count fits.
                    foreach (int testCoarse in new[] { 2, 4, 8, 16 })
                    {
                        foreach (int testFine in new[] { 2, 4, 8, 16 }.Where(s => s >= testCoarse))
                        {
                            // Skip the chosen pair and every pair after it in ladder order. Only a
                            // strictly smaller pair that still fits the budget counts as a
                            // failure.
                            if (testCoarse > coarse || (testCoarse == coarse && testFine >= fine)) continue;
                            // Fine-reach rounding: PatchFineExtent rounded up to a multiple of
                            // testFine. The coarse stride's extent is then the rest of
                            // PatchExtent, also rounded up to testFine. This mirrors how the
                            // chosen pair's extents are compared, so a smaller pair is priced on
                            // the same footing.
                            int testCoarseExtent = (book.PatchFineExtent + testFine - 1) / testFine * testFine;
                            int testFineExtent = testCoarseExtent + (Math.Max(0, book.PatchExtent - testCoarseExtent) + testFine - 1) / testFine * testFine;
                            if (TerrainPatch.QuadsOf(testCoarseExtent, testFineExtent, testCoarse, testFine) <= book.PatchQuadBudget)
                                return Say($"    unit {unit}: strides {testCoarse}/{testFine} would fit and {coarse}/{fine} was chosen");
                        }
                    }

                    // And the count the budget was worked out for is the count a
                    // patch really holds, not some other reading of the mesh.
                    TerrainPatch patch = TerrainPatch.Sample(Hills, 5000, -3000, book);
                    if (patch.Quads != predicted)
                        return Say($"    unit {unit}: a sampled patch holds {patch.Quads} quads, the budget counted {predicted}");
                }

                // And the default book is stride 4 out to 264 and 8 out to 400.
                var defaults = TerrainPatch.Strides(ClaimBook);
                // Pins the default book's strides to the numbers in the check's title. The default
                // strides are 4 out to 264 and 8 out to 400, giving 23,068 quads. Changing the
                // book's extents, budget or unit fails this by name.
                return defaults.Item1 == 4 && defaults.Item2 == 8 && defaults.Item3 == 264 && defaults.Item4 == 400 &&
                       TerrainPatch.QuadsOf(264, 400, 4, 8) == 23068
                    || Say($"    the default unit's strides are {defaults}, not stride 4 out to 264 and 8 out to 400 (23,068 quads)");
            }) +
        ClaimCheck("THE PATCH IS THE LIVE GENERATOR'S GROUND (HR15): every cell's cover is the map's own ink (MapSurvey.InkCell) at its corner and every land corner's height is the world's NaturalHeight - never a second generator's, never flat - and the same patch twice is the same patch",
            () =>
            {
                HomesteadRules book = ClaimBook;
                TerrainPatch patch = TerrainPatch.Sample(world, 0, 0, book);
                TerrainPatch again = TerrainPatch.Sample(world, 0, 0, book);
                List<(int X, int Z, int Size, BlockType Cover, Vector3 Base)> cells = patch.CellsForChecks().ToList();
                // The floor: the patch really is tens of thousands of quads, or the
                // comparison below is a comparison of nothing.
                if (cells.Count != patch.Quads || cells.Count < 20000) return Say($"    FLOOR: {cells.Count} cells for {patch.Quads} quads");
                if (!cells.SequenceEqual(again.CellsForChecks().ToList()))
                    return Say("    two samples of the same ground differ");
                Random random = new(77);
                int land = 0;
                int checks = 0;
                // The fine field's reach is rounded up to a multiple of 8, the same rounding the
                // seam check below uses.
                int fineReach = (book.PatchFineExtent + 7) / 8 * 8;
                for (int n = 0; n < 600; n++)
                {
                    var cell = cells[random.Next(cells.Count)];
                    MapSurvey.CellInk ink = MapSurvey.InkCell(world, cell.X, cell.Z, cell.Size);
                    // The cover colour is the map's ink.
                    if (cell.Cover != ink.Cover)
                        return Say($"    the cover at ({cell.X}, {cell.Z}) is {cell.Cover}, the map's ink {ink.Cover}");
                    checks++;
                    // Water cells and the fine cells outside the inner field are
                    // not compared by height.
                    bool inFineField = Math.Abs(cell.X) < fineReach - 8 && Math.Abs(cell.Z) < fineReach - 8;
                    bool fineCorner = cell.Size == patch.FineStride && !inFineField;
                    if (!(ink.Sea || ink.Lake || fineCorner))
                    {
                        // The height is truncated to int before comparing, because NaturalHeight
                        // is whole voxels.
                        if (!patch.TryCornerHeight(cell.X, cell.Z, out float corner) || (int)corner != world.NaturalHeight(cell.X, cell.Z))
                            return Say($"    the height at ({cell.X}, {cell.Z}) is {corner}, the world's natural ground {world.NaturalHeight(cell.X, cell.Z)}");
                        land++;
                    }
                }
                // The floor: enough land corners were compared cell by cell.
                return checks == 600 && land > 150 || Say($"    FLOOR: {land} land corners were compared");
            }) +
        ClaimCheck("THE TWO MESHES MEET WITHOUT A CRACK (HR15): a corner of the fine mesh on its outer edge between two corners of the coarse one lies on the straight line between them",
            () =>
            {
                // A fine corner that did not lie on the line between its
                // neighbours on the seam is a crack between the two meshes.
                HomesteadRules book = ClaimBook;
                TerrainPatch patch = TerrainPatch.Sample(Jagged, 0, 0, book);
                int fineReach = (book.PatchFineExtent + 7) / 8 * 8;
                int fine = patch.FineStride;
                int coarse = patch.CoarseStride;
                int bent = 0;
                // Walks the fine field's outer edge one fine stride at a time. It covers the left
                // column and the top row, skipping the two ends, where there may be no neighbours.
                for (int along = -fineReach + fine; along < fineReach; along += fine)
                {
                    // A corner on the coarse stride is shared by both meshes, so it has no line of
                    // its own to sit on.
                    if (along % coarse == 0) continue;   // a corner both meshes share
                    // One fine corner between its two neighbours, along the seam's
                    // left column and its top row.
                    foreach ((int aX, int aZ, int bX, int bZ, int cX, int cZ) in new (int, int, int, int, int, int)[]
                    {
                        (-fineReach, along, -fineReach, along - fine, -fineReach, along + fine),
                        (along, -fineReach, along - fine, -fineReach, along + fine, -fineReach)
                    })
                    {
                        if (!patch.TryCornerHeight(aX, aZ, out float between) ||
                            !patch.TryCornerHeight(bX, bZ, out float from) ||
                            !patch.TryCornerHeight(cX, cZ, out float to))
                            return Say($"    no corner at ({aX}, {aZ})");
                        // The fine corner must sit on the line within a rounding bit.
                        float midpoint = (from + to) * 0.5f;
                        // The midpoint is taken between the two fine neighbours, not between the
                        // coarse corners. With the coarse stride twice the fine, these two
                        // neighbours are the coarse corners, which is what makes the midpoint the
                        // seam's line.
                        if (MathF.Abs(between - midpoint) > 0.001f)
                            return Say($"    the corner at ({aX}, {aZ}) is {between}, not the line between {from} and {to}");
                        // Count where the fixture ground itself bends, so the check
                        // above had something to catch.
                        float ground = Jagged(aX, aZ, 4).Item2;
                        // Counts corners where the raw ground is more than 0.9 off the straight
                        // line. Such corners show that the fixture gives the stitch something to
                        // straighten.
                        if (MathF.Abs(ground - (Jagged(bX, bZ, 4).Item2 + Jagged(cX, cZ, 4).Item2) * 0.5f) > 0.9f) bent++;
                    }
                }
                // The floor: the fixture really is uneven along the seam, or the
                // check above proved only that the flat ground is flat.
                return bent > 20 || Say($"    FLOOR: the fixture ground is straight along the seam ({bent} bent corners) - the check could not see a missing stitch");
            }) +
        ClaimCheck("THE VIEW TURNS A POINTER BACK INTO A PLACE ON HILLY GROUND (HR15): the pitch is never flatter than 0.8 (the height-aware picking converges only while the view looks down steeply enough) and a point of the land seen at any yaw and any pitch from 0.8 up comes back within a voxel",
            () =>
            {
                TerrainPatch patch = TerrainPatch.Sample(Hills, 0, 0, ClaimBook);
                PatchView view = new PatchView();
                // A flatter pitch is raised to the floor and held.
                view.Turn(1.0f, 0.1f);
                // A pitch of 0.1 must be raised to the 0.8 floor. Below that floor, picking by
                // height need not converge.
                if (MathF.Abs(view.Pitch - 0.8f) > 1e-6f) return Say($"    the pitch was let down to {view.Pitch}");
                Random random = new(5);
                // Pitches from the floor up, at several turns and zooms.
                foreach (float yaw in new[] { 0.3f, 1.9f, -2.5f })
                    foreach (float pitch in new[] { 0.8f, 1.0f, 1.3f })
                        foreach (float zoom in new[] { 1.0f, 2.2f })
                        {
                            PatchView v = FramedView(yaw, pitch, zoom, 100.0f);
                            for (int n = 0; n < 40; n++)
                            {
                                // Points are kept within 160 voxels of the centre, so they stay
                                // inside the fine field and on screen at every zoom tried.
                                float x = random.Next(-160, 160);
                                float z = random.Next(-160, 160);
                                Vector2 on = v.Project(x, patch.HeightAt(x, z), z);
                                // the pointer the frame puts on that point turns back into a place
                                if (!v.Unproject(on, patch.HeightAt, out float backX, out float backZ))
                                    return Say($"    a pointer could not be turned into a place");
                                float miss = MathF.Sqrt((backX - x) * (backX - x) + (backZ - z) * (backZ - z));
                                // One voxel is the tolerance the check's title promises.
                                if (miss > 1.0f)
                                    return Say($"    ({x}, {z}) at yaw {yaw}, pitch {pitch}, zoom {zoom} came back as ({backX:0.0}, {backZ:0.0}): {miss:0.0} voxels out");
                            }
                        }
                return true;
            }) +
        ClaimCheck("THE PATCH DRAWS WITHIN ITS VIEWPORT AND WITHIN ITS BUDGET (HR15): at the plain view and zoomed right in, every polygon queued lies inside the canvas rectangle (the renderer has no clip, so the patch cuts itself), the quads are under a quarter of the cap, and a second draw of the same view queues the same polygons",
            () =>
            {
                TerrainPatch patch = TerrainPatch.Sample(world, 0, 0, ClaimBook);
                foreach (float zoom in new[] { 1.0f, 3.0f })
                {
                    PatchView view = FramedView(0.3f, 1.0f, zoom, patch.HeightAt(0, 0));
                    UiRenderer ui = new();
                    ui.Begin(1920, 1080);
                    int cells = patch.Draw(ui, view, Array.Empty<PatchTint>());
                    // The floor: the draw really drew the patch.
                    if (cells < 1000) return Say($"    FLOOR: zoom {zoom} drew {cells} polygons");
                    // 131072 is the renderer's cap; a quarter of it is 32768.
                    if (ui.QuadsQueued >= 32768) return Say($"    zoom {zoom}: {ui.QuadsQueued} quads are not under a quarter of {131072}");
                    for (int i = 0; i < ui.QuadsQueued; i++)
                    {
                        var (aP, bP, cP, dP) = ui.CornersForChecks(i);
                        // the canvas FramedView frames: from (524, 80), 948 wide and 890 high
                        foreach (Vector2 p in new[] { aP, bP, cP, dP })
                            if (p.X < 523.99f || p.X > 1472.01f ||
                                p.Y < 79.99f || p.Y > 970.01f)
                                return Say($"    zoom {zoom}: a polygon corner at ({p.X:0.0}, {p.Y:0.0}) is outside the canvas");
                    }
                    // And the drawn picture is a function of the same view: the
                    // same queue twice.
                    UiRenderer again = new();
                    again.Begin(1920, 1080);
                    if (patch.Draw(again, view, Array.Empty<PatchTint>()) != cells || again.QuadsQueued != ui.QuadsQueued)
                        return Say($"    zoom {zoom}: a second draw of the same view queued {again.QuadsQueued} polygons, not {ui.QuadsQueued}");
                }
                return true;
            }) +
        ClaimCheck("A TINT WASHES THE CELLS UNDER IT AND NO OTHERS, WITH NO EXTRA QUAD (HR17): over a fixture patch of one colour a red tint over a rectangle changes exactly the cells whose middle is in it",
            () =>
            {
                // One colour everywhere, so a cell the tint left alone keeps THAT
                // colour exactly: the change is the tint's, not the ground's.
                HomesteadRules book = ClaimBook;
                // The ground is flat stone, so every untinted cell keeps one exact colour. Any red
                // cell is then the tint's doing.
                TerrainPatch patch = TerrainPatch.Sample((_, _, _) => (BlockType.Stone, 100), 0, 0, book);
                PatchView view = FramedView(0.0f, 1.2f, 1.0f, 100.0f);
                UiRenderer plain = new(); plain.Begin(1920, 1080); patch.Draw(plain, view, Array.Empty<PatchTint>());
                // The tint rectangle is a 200 × 200 square, since its corners are inclusive.
                RectI tint = new(-100, -60, 99, 139);
                UiRenderer tinted = new(); tinted.Begin(1920, 1080);
                patch.Draw(tinted, view, new[] { new PatchTint(tint, new Vector4(1.0f, 0.0f, 0.0f, 0.9f)) });
                // A tint must recolour existing cells and never add an overlay, so the queue
                // length cannot change.
                if (tinted.QuadsQueued != plain.QuadsQueued) return Say($"    the wash queued {tinted.QuadsQueued - plain.QuadsQueued} more quads");
                List<UiRenderer.QueuedQuad> before = plain.QueuedForChecks();
                List<UiRenderer.QueuedQuad> after = tinted.QueuedForChecks();
                // cells are drawn in the same order either way: the i-th on each
                // side is the same cell, so a cell whose red now stands well above
                // its green, and did not before, is one the tint washed
                int changed = 0;
                // A cell counts as under the tint when its middle, the corner plus half its size,
                // lies in the rectangle. This is the same rule the title states.
                int under = patch.CellsForChecks().Count(c => tint.Contains(c.X + c.Size / 2, c.Z + c.Size / 2));
                for (int i = 0; i < before.Count; i++)
                    if (after[i].Colour.X > after[i].Colour.Y + 0.3f && !(before[i].Colour.X > before[i].Colour.Y + 0.3f)) changed++;
                // More than 1000 cells must be under the tint, so that an exact match cannot come
                // from an empty wash.
                return changed == under && under > 1000 || Say($"    {changed} cells went red, {under} have their middle in the tint");
            }) +
        ClaimCheck("A CELL THAT FOLDS ON A STEEP SLOPE IS DRAWN AS TWO TRIANGLES ALONG ITS INSIDE DIAGONAL (the renderer splits a polygon along one diagonal; the wrong one on a concave quad leaves a hole): a convex quad is one polygon, a concave one is two whose areas add up to the quad's", HQ8_Concave_Quads_Convex_Cells) +
        ClaimCheck("THE VIEWPORT CUTS SEGMENTS AND POLYGONS (the renderer has no clip rectangle): a segment inside is untouched, one across an edge ends ON it, one outside is gone; a polygon across an edge keeps exactly its inside's area",
            () =>
            {
                PatchView view = FramedView(0.3f, 1.0f, 1.0f, 100.0f);
                var (vx, vy, vw, vh) = view.Viewport;
                // wholly inside: endpoints untouched
                Vector2 a = new(vx + 10.0f, vy + 10.0f);
                Vector2 b = new(vx + 50.0f, vy + 70.0f);
                // The endpoints are compared exactly, so a clip that nudges a segment lying wholly
                // inside fails.
                if (!view.Clip(ref a, ref b) || a != new Vector2(vx + 10, vy + 10) || b != new Vector2(vx + 50, vy + 70))
                    return Say($"    a segment inside was changed");
                // crossing the left edge: the far end is cut ONTO the edge
                Vector2 c = new(vx - 100.0f, vy + 100.0f);
                Vector2 d = new(vx + 100.0f, vy + 100.0f);
                // Only the outside end moves, and it must land on the left edge x = vx. The inside
                // end stays as it was.
                if (!view.Clip(ref c, ref d) || MathF.Abs(c.X - vx) > 0.01f || d != new Vector2(vx + 100, vy + 100))
                    return Say($"    a segment across the left edge ends at {c}");
                // wholly outside: gone
                Vector2 e = new(vx - 50.0f, vy - 50.0f);
                Vector2 f = new(vx - 10.0f, vy - 10.0f);
                if (view.Clip(ref e, ref f)) return Say($"    a segment outside survived");
                // the polygon keeps its inside's area (a rectangle half across the edge)
                List<Vector2> half = view.ClipPolygon(new[] { new Vector2(vx - 100, vy + 100), new Vector2(vx + 100, vy + 100), new Vector2(vx + 100, vy + 300), new Vector2(vx - 100, vy + 300) });
                float area = PolygonArea(half.ToArray());
                // The rectangle is 200 wide and 200 high, with half of it left of the edge. Its
                // inside is 100 × 200 = 20,000. No vertex may stay left of the edge either.
                if (MathF.Abs(area - 200 * 100) > 1f || half.Any(p => p.X < vx - 0.01f))
                    return Say($"    a polygon across the edge keeps {area} of the 20,000 inside it");
                return view.ClipPolygon(new[] { new Vector2(vx - 50, vy - 50), new Vector2(vx - 10, vy - 50), new Vector2(vx - 10, vy - 10) }).Count == 0
                    || Say($"    a polygon outside survived");
            });
    }

    /// <summary>Opens the claim popup over a square of the engine's world for a
    /// test host holding <paramref name="deeds"/> deeds: the square is
    /// <paramref name="at"/> or the dry square at <paramref name="squareIndex"/>,
    /// the keep-out shapes come from <paramref name="shapes"/> and the patch is
    /// the hilly fixture ground.</summary>
    private static Popup OpenPopup(Func<SquareKey, IWildKeepOut[]>? shapes = null, int deeds = 3, int squareIndex = 0, SquareKey? at = null, Action<ClaimHost>? prepare = null)
    {
        TerrainGenerator world = EngineWorld();
        ClaimHost host = new(world, deeds, null);
        // An explicit square wins. Otherwise the dry square at the given index is used, so tests
        // can reach the same ground again.
        SquareKey square = at ?? DrySquares(world)[squareIndex];
        // The prepare callback runs before the host stands in the square, so it can change the
        // host's state before the popup reads it.
        prepare?.Invoke(host);
        host.StandIn(square);
        UiRenderer ui = new();
        Widgets widgets = new(ui);
        Popup popup = new() { Screen = new HomesteadScreen(widgets), Ui = ui, Widgets = widgets, Host = host, Square = square };
        popup.Screen.CloseRequested += () => popup.Closes++;
        // A missing shapes callback gives an empty list of keep-out shapes, which means open
        // ground.
        IWildKeepOut[] kept = shapes?.Invoke(square) ?? Array.Empty<IWildKeepOut>();
        popup.Screen.OpenClaim(new ClaimSession
        {
            Host = host,
            Claim = (key, scene) => HomesteadOffice.Claim(host, scene, key),
            BuildScene = (window, _) => WildScene.FromShapes(window, kept, host.Rules, null, null, null, null),
            SamplePatch = (x, z) => TerrainPatch.Sample(Hills, x, z, host.Rules),
            PlaceNear = (_, _) => "TESTHOLM",
            Settled = () => popup.Settled,
        });
        // The survey is run before anything is returned, so every check sees a popup that has
        // already settled.
        popup.Screen.SurveyAndWaitForChecks(20000);
        return popup;
    }
}
