namespace Belnozo.Core;

public readonly record struct MapMate(int X, int Z, string Name, string Chip);

public readonly record struct MapHomestead(int X, int Z, string Name, string Owner, int Squares, bool Mine);

/// <summary>
/// Off-screen rendering of the main map, for checking what the screen draws without starting a window.
/// <c>dotnet run -- mapshot [mode[@{w}x{h}]] [outfile]</c> - modes are <c>map</c> (the default), <c>nofog</c> (paints as
/// though the keeper knew every village, so both renderings can be compared), <c>card</c> (opens the card a villager
/// hands over), <c>cardrumour</c> (rumour from a village never visited) and <c>filter</c> (opens with the supply filter
/// on). The map renders at 1920x1080 unless <c>@{w}x{h}</c> says otherwise. Relief is a crude software march through the
/// painted plate's voxels, with the map's names and tabs drawn over it by the same code the screen uses.
/// </summary>
internal static class MapShot
{
    private const int Seed = 4242;
    private const string Subtitle = "DRAG TO PAN - WHEEL TO ZOOM - RIGHT-CLICK TO MARK - CLICK A PLACE YOU HAVE BEEN TO TRAVEL";

    public static int Run(string[] args)
    {
        var label = args.Length > 1 ? args[1].ToLowerInvariant() : "map";
        int width = 1920, height = 1080;
        // Reads a suffix of the form "mode@WxH". If the suffix does not parse, the whole label is
        // kept as the mode and the size stays at 1920x1080.
        if (label.Split('@') is [string name, string size] && size.Split('x') is [string w, string h]
            && int.TryParse(w, out var sw) && int.TryParse(h, out var sh))
        {
            label = name;
            width = sw;
            height = sh;
        }
        string output = args.Length > 2 ? args[2] : $"map_{label}.png";

        var scene = Scene.Build(verbose: true);
        if (scene == null)
        {
            Console.WriteLine("No country with villages and places to show was found round the origin.");
            return 1;
        }

        var (map, camera, widgets, renderer) = scene.Open(width, height, label);
        // The relief is worked out before the UI is drawn, and UiShot later lays the widgets over
        // these pixels.
        var relief = Relief(scene.Canvas, camera, map.Transform(camera), map.Anchor(camera), width, height);

        renderer.Begin(width, height);
        widgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
        map.DrawNames(width, height, camera);
        PlayerChrome.ShowSocial = false;
        PlayerChrome.DrawTabs(widgets, width, PlayerTab.Map, Subtitle, _ => { }, () => { });

        Belnozo.World.PngFile.Write(output, width, height, Rendering.UiShot.Paint(renderer, width, height, relief));
        Console.WriteLine($"Wrote {output}: {scene.Survey.Villages.Count} villages, {scene.Survey.Pois.Count} places, {map.PanelsForChecks.Count} panels.");
        return 0;
    }

    /// <summary>
    /// Sea colour, then the plate's blocks in their palette colours, shaded by the face struck and a little by height.
    /// </summary>
    internal static byte[] Relief(Rendering.MicroCanvas canvas, Rendering.Camera camera, System.Numerics.Matrix4x4 transform,
        System.Numerics.Vector3 anchor, int width, int height)
    {
        var pixels = new byte[width * height * 3];
        var sea = new System.Numerics.Vector3(0.075f, 0.063f, 0.051f);
        for (int i = 0; i < width * height; i++)
        {
            pixels[i * 3] = (byte)(sea.X * 255);
            pixels[i * 3 + 1] = (byte)(sea.Y * 255);
            pixels[i * 3 + 2] = (byte)(sea.Z * 255);
        }
        // A transform that cannot be inverted has no voxel space to march through, so only the sea
        // is returned.
        if (!System.Numerics.Matrix4x4.Invert(transform, out var inverse)) return pixels;

        var eye = camera.Position;
        var palette = World.Blocks.Palette;
        for (int py = 0; py < height; py += 2)
            for (int px = 0; px < width; px += 2)
            {
                // Casts one ray through the centre of each 2x2 pixel block to the far plane. For
                // example, px 0 of a width of 1920 gives an NDC x of 1/1920*2-1, about -0.999.
                var aim = camera.PointAtNdc((px + 1f) / width * 2f - 1f, 1f - (py + 1f) / height * 2f, 1f);
                // The eye and the ray direction are carried into the plate's own voxel space. The
                // anchor is taken off first, and the direction goes through TransformNormal so
                // that the translation does not move it.
                var o = System.Numerics.Vector3.Transform(eye - anchor, inverse);
                var d = System.Numerics.Vector3.TransformNormal(aim - eye, inverse);
                var hit = Walk(canvas, o, d);
                if (hit == null) continue;
                var (x, y, z, face) = hit.Value;
                var block = canvas.Get(x, y, z);
                // A block value that falls outside the palette is painted mid grey rather than
                // read past the end of the array.
                var colour = (byte)block < palette.Length ? palette[(byte)block] : new System.Numerics.Vector3(0.5f, 0.5f, 0.5f);
                // Tops are lit fully, X faces at 0.78 and Z faces at 0.62. Height then scales the
                // result from 0.82 at the bottom to 1.0 at the top; the Max keeps an empty plate
                // from dividing by zero.
                float shade = (face == 1 ? 1f : face == 0 ? 0.78f : 0.62f) * (0.82f + 0.18f * y / System.MathF.Max(1, canvas.SizeY));
                byte r = (byte)System.Math.Clamp(colour.X * shade * 255f, 0, 255);
                byte g = (byte)System.Math.Clamp(colour.Y * shade * 255f, 0, 255);
                byte b = (byte)System.Math.Clamp(colour.Z * shade * 255f, 0, 255);
                // Fills the 2x2 block that the single ray stands for, clipped at the right and
                // bottom edges when the width or height is odd.
                for (int dy = 0; dy < 2 && py + dy < height; dy++)
                    for (int dx = 0; dx < 2 && px + dx < width; dx++)
                    {
                        int idx = ((py + dy) * width + px + dx) * 3;
                        pixels[idx] = r;
                        pixels[idx + 1] = g;
                        pixels[idx + 2] = b;
                    }
            }
        return pixels;
    }

    /// <summary>Amanatides and Woo over unit voxels; the first full voxel and the face it was entered through.</summary>
    private static (int X, int Y, int Z, int Face)? Walk(Rendering.MicroCanvas canvas, System.Numerics.Vector3 o, System.Numerics.Vector3 d)
    {
        // Copies the ray into arrays so the slab test and the voxel walk below can loop over the
        // three axes by index.
        float[] p = [o.X, o.Y, o.Z];
        float[] dir = [d.X, d.Y, d.Z];
        int[] size = [canvas.SizeX, canvas.SizeY, canvas.SizeZ];
        float tEnter = 0f, tExit = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            // A ray parallel to an axis never crosses that axis's slabs, so it meets the plate
            // only if it already lies between them.
            if (System.MathF.Abs(dir[axis]) < 1e-9f)
            {
                if (p[axis] < 0f || p[axis] > size[axis]) return null;
                continue;
            }
            // Slab test: t1 and t2 are where the ray crosses the plate's two faces on this axis,
            // and are swapped when the ray runs towards lower coordinates.
            float t1 = -p[axis] / dir[axis], t2 = (size[axis] - p[axis]) / dir[axis];
            if (t1 > t2) (t1, t2) = (t2, t1);
            tEnter = System.MathF.Max(tEnter, t1);
            tExit = System.MathF.Min(tExit, t2);
            // The entry distance has passed the exit distance, so the ray misses the plate's box
            // altogether.
            if (tEnter > tExit) return null;
        }
        int[] cell = new int[3], step = new int[3];
        float[] tMax = new float[3], tDelta = new float[3];
        for (int axis = 0; axis < 3; axis++)
        {
            // Steps a little past the entry point so that a ray entering exactly on a face is
            // floored into the voxel inside, not the one outside.
            float position = p[axis] + dir[axis] * (tEnter + 1e-4f);
            // The clamp holds the starting cell inside the plate even when rounding at the edge
            // puts the position just beyond it.
            cell[axis] = System.Math.Clamp((int)System.MathF.Floor(position), 0, size[axis] - 1);
            step[axis] = dir[axis] > 0 ? 1 : -1;
            tDelta[axis] = System.MathF.Abs(dir[axis]) < 1e-9f ? float.MaxValue : System.MathF.Abs(1f / dir[axis]);
            float boundary = dir[axis] > 0f ? cell[axis] + 1 : cell[axis];
            // tMax is the distance along the ray to the next boundary on this axis, and tDelta is
            // the distance between boundaries. An axis the ray is parallel to gets MaxValue, so it
            // is never chosen as the next step.
            tMax[axis] = System.MathF.Abs(dir[axis]) < 1e-9f ? float.MaxValue : tEnter + (boundary - position) / dir[axis];
        }
        int face = 1; // The ceiling, when the eye is overhead; otherwise whichever boundary is struck first.
        for (; ; )
        {
            if (canvas.Get(cell[0], cell[1], cell[2]) != World.BlockType.Air) return (cell[0], cell[1], cell[2], face);
            // The axis whose boundary is nearest is the one crossed next, and it is also the face
            // the next voxel is entered through: 0 is X, 1 is Y and 2 is Z.
            face = tMax[0] < tMax[1] ? (tMax[0] < tMax[2] ? 0 : 2) : (tMax[1] < tMax[2] ? 1 : 2);
            // The next boundary lies beyond where the ray leaves the box, so nothing along the ray
            // is solid.
            if (tMax[face] > tExit) return null;
            cell[face] += step[face];
            if (cell[face] < 0 || cell[face] >= size[face]) return null;
            tMax[face] += tDelta[face];
        }
    }

    private static readonly System.Lazy<Items.AssetDatabase> Pieces = new(() =>
    {
        var designs = new Items.AssetDatabase(Core.Paths.AssetDesigns); designs.Load(); return designs;
    });

    /// <summary>A pitch laid out with a few villages and the places round them.</summary>
    internal sealed class Scene
    {
        public required World.TerrainGenerator Terrain { get; init; }
        public required World.MapSurvey Survey { get; init; }
        public required Entities.ExplorationKeeper Fog { get; init; }
        public required System.Numerics.Vector3 Standing { get; init; }

        private Rendering.MicroCanvas? _canvas;
        public Rendering.MicroCanvas Canvas => _canvas ??= Paint();

        private Rendering.MicroCanvas Paint()
        {
            // One chunk for every 32 survey cells, rounded up. For example, 200 cells gives
            // (200+31)/32 = 7 chunks on X and on Z.
            int per = (Survey.Cells + 32 - 1) / 32;
            var canvas = new Rendering.MicroCanvas(per, MapScreen.PlateChunksY(Survey), per);
            MapScreen.PaintPlate(canvas, Survey, Fog, [], null);
            return canvas;
        }

        /// <summary>
        /// Earliest scene that has a handful of villages close together; cached, since finding it walks the terrain.
        /// </summary>
        private static Scene? _built;
        public static Scene? Build(bool verbose = false)
        {
            // The first scene found is kept for the life of the process. Later calls return it
            // whatever verbose is set to.
            if (_built != null) return _built;
            // The rule tables are reset before the generator is built, so every run from the same
            // seed finds the same sites.
            World.BiomeRules.Reset();
            World.WorldRings.Reset();
            var terrain = new World.TerrainGenerator(Seed);
            var sites = new System.Collections.Generic.List<World.Features.SettlementSite>();
            terrain.Settlements.Collect(World.Features.FeaturePlanner.CellOf(0), World.Features.FeaturePlanner.CellOf(0), 6, sites);
            if (verbose) foreach (var site in sites) Console.WriteLine($"  site {site.Name} at {site.X},{site.Z}");

            // Try the pair of sites closest together first: they make the clearest picture.
            var pairs = new System.Collections.Generic.List<(int X, int Z, int Distance)>();
            for (int i = 0; i < sites.Count; i++)
                for (int j = i + 1; j < sites.Count; j++)
                    pairs.Add(((sites[i].X + sites[j].X) / 2, (sites[i].Z + sites[j].Z) / 2,
                        System.Math.Max(System.Math.Abs(sites[i].X - sites[j].X), System.Math.Abs(sites[i].Z - sites[j].Z))));
            if (verbose) Console.WriteLine($"{sites.Count} settlement sites round the origin; closest pair {(pairs.Count == 0 ? -1 : pairs.Min(p => p.Distance))} voxels apart.");

            // Only the two closest pairs are tried. If neither survey turns up two villages and
            // two places, the result is null.
            foreach (var (X, Z, Distance) in pairs.OrderBy(p => p.Distance).Take(2))
            {
                // The survey covers the pair's distance plus a margin, in 16-voxel cells, rounded
                // to a multiple of 8 and capped at 512. For example, a Distance of 600 gives
                // 2000/16 = 125, then 125/8 = 15, then 15*8+8 = 128 cells.
                int cells = System.Math.Min(512, ((Distance + 1400) / 16 / 8) * 8 + 8);
                var survey = new World.MapSurvey(terrain, X, Z, cells, 16);
                if (verbose) Console.WriteLine($"survey at {X},{Z} ({cells} cells): {survey.Villages.Count} villages, {survey.Pois.Count} places");
                if (survey.Villages.Count < 2 || survey.Pois.Count < 2) continue;

                // The keeper stands 60 voxels off the midpoint of the pair, on both X and Z.
                var standing = new System.Numerics.Vector3(X + 60f, 70f, Z + 60f);
                var fog = new Entities.ExplorationKeeper();
                fog.Update(standing);
                // Reveal the villages the keeper would know by name - the first and the third in settlement order.
                foreach (int n in new[] { 0, 2 })
                {
                    if (n >= survey.Villages.Count) continue;
                    var (x, z, _, _) = survey.Villages[n];
                    fog.Reveal(new System.Numerics.Vector3(survey.OriginX + x * survey.Stride, 0f, survey.OriginZ + z * survey.Stride), 420f);
                }
                _built = new Scene { Terrain = terrain, Survey = survey, Fog = fog, Standing = standing };
                return _built;
            }
            return null;
        }

        /// <summary>
        /// A synthetic opening of the map at the given size and mode, for the checks and the shot tool alike. The card
        /// modes (<c>card</c>, <c>cardrumour</c> and <c>cardmayor</c>) point the keeper at a village and lay a report
        /// over it.
        /// </summary>
        public (MapScreen Map, Rendering.Camera Camera, Rendering.Widgets Widgets, Rendering.UiRenderer Renderer) Open(
            int width, int height, string mode, Items.NpcTypeDatabase? types = null)
        {
            var renderer = new Rendering.UiRenderer();
            var widgets = new Rendering.Widgets(renderer);
            var map = new MapScreen(widgets);
            var camera = new Rendering.Camera { Position = new System.Numerics.Vector3(0f, 100f, 0f), AspectRatio = (float)width / height };
            Rendering.ItemIcon.Pieces = Pieces.Value;
            var npcs = types ?? new Items.NpcTypeDatabase(Core.Paths.NpcTypes);
            // A database that was passed in is used as it stands. One made here is loaded only
            // when its folder exists, otherwise it stays empty.
            if (types == null && System.IO.Directory.Exists(Core.Paths.NpcTypes)) npcs.Load();
            map.NpcLibrary = npcs;
            map.OverlayForChecks(Terrain, Survey, Standing, mode == "nofog" ? null : Fog, 6);
            // The villages in world coordinates, each with its name.
            var towns = Survey.Villages.Select(v => ((int X, int Z, string Name))(Survey.OriginX + v.X * Survey.Stride, Survey.OriginZ + v.Z * Survey.Stride, v.Name)).ToList();
            // The places the keeper has been: the first and the third village, or the first two when there are fewer.
            var visited = towns.Count > 2 ? new[] { towns[0], towns[2] } : towns.Take(2).ToArray();
            // Two villages with different cards between them; any other is known only by rumour.
            Entities.VillageReport Report(int x, int z)
            {
                int nearest = 0;
                for (int n = 1; n < towns.Count; n++)
                    if (Math.Abs(towns[n].X - x) + Math.Abs(towns[n].Z - z) < Math.Abs(towns[nearest].X - x) + Math.Abs(towns[nearest].Z - z)) nearest = n;
                if (nearest == 0)
                    return new Entities.VillageReport(towns[0].Name, towns[0].X, towns[0].Z, true, 62, Items.Standing.Popular, false,
                        ["BLACKSMITH", "CARPENTER", "MAYOR"], ["ARMOUR", "WEAPONS"], 3, 2, "");
                // The count check keeps the third-village card from being picked when there are
                // only two villages, where index 2 would not exist.
                if (nearest == 2 && towns.Count > 2)
                    return new Entities.VillageReport(towns[2].Name, towns[2].X, towns[2].Z, true, 35, Items.Standing.WellKnown, false,
                        ["DRAFTER", "ENGINEER", "MAYOR", "TELLER"], ["COOKING", "FURNISHING", "VEHICLES"], 1, 2, "");
                return Entities.VillageReport.Rumour(towns[nearest].Name);
            }
            map.VillageReport = Report;

            // Frames the view on the stretch between the first and the last place visited.
            void FixPeople()
            {
                var from = visited[0];
                var to = visited[^1];
                float span = System.MathF.Sqrt((float)(from.X - to.X) * (from.X - to.X) + (float)(from.Z - to.Z) * (from.Z - to.Z));
                // The view spans 2.4 times the gap between the two places, and never less than
                // 1800.
                map.ViewForChecks((from.X + to.X) * 0.5f, (from.Z + to.Z) * 0.5f, System.MathF.Max(1800f, span * 2.4f));
            }

            switch (mode)
            {
                case "people" or "peoplenone":
                    FixPeople();
                    map.PeopleFilterForChecks(mode == "people" ? ["WEAPONS", "DRAFTER"] : ["ARMORER"]);
                    break;
                case "picking" or "pickingpoor":
                    FixPeople();
                    // In pickingpoor the amount to travel with is 5 instead of 140.
                    map.OpenForTravel(visited.Select(t => (t.X, t.Z, t.Name)), 25, mode == "pickingpoor" ? 5 : 140, (towns[0].X, towns[0].Z));
                    break;
                case "cardrumour" or "card" or "cardmayor":
                    var anchor = towns[mode == "cardrumour" ? 1 : 0];
                    map.ViewForChecks(anchor.X, anchor.Z, Survey.Cells * Survey.Stride / 3f);
                    // This replaces the general Report set above, so every village shows the
                    // anchor's card in these modes.
                    map.VillageReport = (_, _) => mode == "cardrumour"
                        ? Entities.VillageReport.Rumour(anchor.Name)
                        : new Entities.VillageReport(anchor.Name, anchor.X, anchor.Z, true, 62, Items.Standing.Popular, mode == "cardmayor",
                            ["BLACKSMITH", "BAKER", "WEAVER", "CARPENTER"], ["WEAPON MERCHANT", "FOOD MERCHANT", "ARMOUR MERCHANT"], 3, 2, "");
                    map.ShowTown(anchor.X, anchor.Z);
                    break;
                case "lesson" or "lessonfly":
                    // The tutorial's notes over the map: fast travel from the first village, or town standing.
                    map.Lesson = mode == "lessonfly"
                        ? ("FAST TRAVEL", Core.Intro.LeatherStone.TravelLines(towns[0].Name))
                        : ("TOWN STANDING", Core.Intro.Raid.StandingLines);
                    break;
                case "filter":
                    map.FilterForChecks([MapGood.Iron, MapGood.Wood, MapGood.Wool]);
                    break;
                case "surveying":
                    map.SurveyingForChecks(true);
                    break;
                case "marker":
                    // A place the keeper marked with a right-click, off the centre of the survey.
                    map.PlayerMarker = (Survey.CentreX + 480, Survey.CentreZ - 320);
                    break;
                case "armed":
                    map.ArmForChecks(true, false);
                    break;
            }
            return (map, camera, widgets, renderer);
        }
    }
}
