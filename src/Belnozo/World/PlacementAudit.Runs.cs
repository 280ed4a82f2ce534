/*
 * Two console runs over generated terrain. Run builds a TerrainGenerator for each seed, prepares
 * its rivers and collects the world features around a square window. For every point of interest
 * and dungeon mouth sited inside that window, it asks WetContent, PadWater and RoomsOpen how many
 * columns fall on river/lake or sea water. It adds the answers into per-seed lines and run totals,
 * and fills one Tally shared across all seeds. Decision4Shot points the global settlement and
 * placement sources at a one-fort catalogue in a temporary folder and renders the same square wall
 * twice, with and without terrain handed to it. Its finally block then restores those globals and
 * deletes the folder.
 */
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// <c>--placementaudit</c> and <c>--decision4shot</c>: the two runs the
/// placement room counts with. The audit walks a window of seeds and every
/// point of interest and dungeon mouth in it, and says which of their pieces
/// stand on river, lake or sea columns; the screenshot stands the wall the
/// decision-4 fix gives back beside the wall the build gave and saves the pair.
/// Both are off every measured path.
/// </summary>
public static partial class PlacementAudit
{
    /// <summary>
    /// args[1] is the window half-width and args[2..] hold the seeds and flags; it returns 2 on a
    /// usage error and 0 after printing the report.
    /// </summary>
    public static int Run(string[] args)
    {
        if (args.Length < 3 || !int.TryParse(args[1], out int window))
        {
            Console.WriteLine(
                "usage: Belnozo --placementaudit window seed [seed ...] [--voxels] [--riverside]");
            return 2;
        }
        // Flags are matched as exact strings anywhere in args, so their order among the seeds does
        // not matter.
        bool voxels = args.Contains("--voxels");
        bool riverside = args.Contains("--riverside");
        // Every argument from index 2 that does not start with "--" is parsed as a seed, so "-5"
        // is kept as seed -5, and a non-numeric word makes int.Parse throw FormatException.
        List<int> seeds = [.. args.Skip(2).Where(a => !a.StartsWith("--")).Select(int.Parse)];
        // Sorts by kind name, so {prop:2, building:3} prints "3 building, 2 prop".
        string Kinds(Dictionary<string, int> kinds)
            => string.Join(", ", kinds.OrderBy(e => e.Key).Select(e => $"{e.Value} {e.Key}"));

        // Filled only with --riverside: dry pieces that have river or lake nearby, with IntoWater
        // holding the distance in voxels used to pick the nearest.
        List<(int Seed, string What, int X, int Z, int IntoWater)> dryBuildings = [];
        List<(int Seed, string What, int X, int Z, int IntoWater)> dryDungeons = [];
        int placesScanned = 0, placesInRiver = 0, placesInSea = 0, padMouthsInRiver = 0, padMouthsInSea = 0;
        int drawnRoads = 0, drawnRoadPlaces = 0, drawnWalls = 0;
        int dungeonsScanned = 0;
        int dungeonsUnderRiver = 0, dungeonsUnderSea = 0, dungeonsUnderLand = 0;
        int platformsUnderwater = 0;
        Dictionary<string, int> riverBuildingsByKind = [], seaBuildingsByKind = [];
        // One tally for the whole run, passed to every WetContent call so the AUDITED line counts
        // pieces over all seeds.
        var tally = new Tally();
        foreach (int seed in seeds)
        {
            var generator = new TerrainGenerator(seed);
            // Rivers are prepared and waited on before any IsRiver or IsLake query on this
            // generator.
            generator.PrepareRivers().Wait();
            var around = new List<WorldFeature>();
            // The rectangle reaches 400 past the window on every side, so features near the
            // window's edge are also in `around`, such as a place's structures or the dungeons its
            // doors open onto; sites are filtered by the window again below.
            generator.Features.Collect(
                new RectI(-window - 400, -window - 400, window + 400, window + 400), around);
            // Chunk cache for this seed only; Peek fills it, and only the --voxels pass calls
            // Peek.
            var chunks = new Dictionary<ChunkPos, Chunk>();
            // Heights outside 0..511 read as Air. Chunks are 32 voxels a side and are generated on
            // first touch, then kept. FloorDiv and &31 keep negative coordinates right: wx = -1
            // falls in chunk -1 at local x 31.
            BlockType Peek(int wx, int wy, int wz)
            {
                if (wy < 0 || wy >= 512) return BlockType.Air;
                var pos = new ChunkPos(VoxelWorld.FloorDiv(wx, 32),
                    VoxelWorld.FloorDiv(wy, 32), VoxelWorld.FloorDiv(wz, 32));
                if (!chunks.TryGetValue(pos, out Chunk? chunk))
                {
                    chunk = new Chunk(pos);
                    generator.Generate(chunk);
                    chunks[pos] = chunk;
                }
                return chunk.Get(wx & 31, wy & 31, wz & 31);
            }
            int seedPlaces = 0, seedRiver = 0, seedSea = 0;
            foreach (PoiFeature poi in around.OfType<PoiFeature>())
            {
                // The window is a square on the site position: a place at (window+1, 0) is skipped
                // even if its pieces reach inside.
                if (Math.Abs(poi.SiteX) > window || Math.Abs(poi.SiteZ) > window) continue;
                placesScanned++; seedPlaces++;
                List<WetPiece> wet = WetContent(poi, generator, around, tally);
                List<string> report = [];
                foreach (WetPiece piece in wet)
                {
                    // A building can have both river and sea columns and then counts under both
                    // kinds; pieces from Note carry only one of the two.
                    if (piece.RiverColumns > 0)
                        riverBuildingsByKind[piece.Kind] = riverBuildingsByKind.GetValueOrDefault(piece.Kind) + 1;
                    if (piece.SeaColumns > 0)
                        seaBuildingsByKind[piece.Kind] = seaBuildingsByKind.GetValueOrDefault(piece.Kind) + 1;
                    string extra = "";
                    // The voxel check runs only for buildings already flagged with river/lake
                    // columns.
                    if (voxels && piece.Kind == "building" && piece.RiverColumns > 0)
                    {
                        // The structure is found again by matching footprint centre to the piece's
                        // position. With no match, FirstOrDefault gives the default tuple, whose
                        // Structure is null.
                        StructureFeature? surface = Buildings(poi, generator, around).FirstOrDefault(
                            b => b.Structure.Footprint.CentreX == piece.X
                                && b.Structure.Footprint.CentreZ == piece.Z).Structure;
                        if (surface != null)
                        {
                            int voxelsUnderWater = 0;
                            RectI footprint = surface.Footprint;
                            // For each footprint column, scans y from 200 down to 60 and counts
                            // the column at its first Water voxel, then stops. Water only above
                            // 200 or below 60 is not seen.
                            for (int z = footprint.MinZ; z <= footprint.MaxZ; z++)
                                for (int x = footprint.MinX; x <= footprint.MaxX; x++)
                                    for (int y = 200; y >= 60; y--)
                                        if (Peek(x, y, z) == BlockType.Water)
                                        {
                                            voxelsUnderWater++;
                                            break;
                                        }
                            if (voxelsUnderWater > 0) platformsUnderwater++;
                            extra = $"; generated Water under {voxelsUnderWater} of its columns; platform {surface.GroundY}";
                        }
                    }
                    report.Add($"      {piece.Kind} {piece.Name} at ({piece.X},{piece.Z}): {piece.RiverColumns} river/lake and {piece.SeaColumns} sea column(s) of {piece.Columns}{extra}");
                }
                // Road and wall cells are blueprint-relative, so the site position is added before
                // asking the river layer.
                int roads = poi.Blueprint.Roads.Count(c => RiverOrLake(
                    generator, poi.SiteX + c.X, poi.SiteZ + c.Z));
                if (roads > 0) { drawnRoadPlaces++; drawnRoads += roads; }
                drawnWalls += poi.Blueprint.Walls.Count(c => RiverOrLake(
                    generator, poi.SiteX + c.X, poi.SiteZ + c.Z));
                // A place counts once here however many of its pieces are wet.
                if (wet.Any(p => p.RiverColumns > 0)) { placesInRiver++; seedRiver++; }
                if (wet.Any(p => p.SeaColumns > 0)) { placesInSea++; seedSea++; }
                // The riverside search runs only for places with no wet piece at all. Their
                // footprints therefore hold no river/lake column, and the best gap found is at
                // least 1.
                if (riverside && wet.Count == 0)
                    foreach ((PoiBuilding building, StructureFeature structure) in Buildings(poi, generator, around))
                    {
                        RectI box = structure.Footprint;
                        // Chebyshev distance from the footprint edge over a ring 24 wide. For MinX
                        // 10 and MaxX 20, a cell at x 5 inside the z range has gap 5.
                        int best = int.MaxValue;
                        for (int z = box.MinZ - 24; z <= box.MaxZ + 24; z++)
                            for (int x = box.MinX - 24; x <= box.MaxX + 24; x++)
                            {
                                int gap = Math.Max(Math.Max(box.MinX - x, x - box.MaxX),
                                    Math.Max(box.MinZ - z, z - box.MaxZ));
                                if (gap < best && RiverOrLake(generator, x, z)) best = gap;
                            }
                        if (best != int.MaxValue)
                            dryBuildings.Add((seed, poi.Blueprint.Id + "'s " + building.Structure,
                                box.CentreX, box.CentreZ, best));
                    }
                // The place header is printed only when at least one piece is wet.
                if (report.Count > 0)
                {
                    Console.WriteLine($"  seed {seed}: {poi.Blueprint.Id} at ({poi.SiteX},{poi.SiteZ}), footing {poi.Blueprint.Footing}, reach {poi.ContentReach}");
                    foreach (string line in report) Console.WriteLine(line);
                }
            }
            int seedMouthHere = 0;
            foreach (DungeonFeature dungeon in around.OfType<DungeonFeature>())
            {
                if (Math.Abs(dungeon.SiteX) > window || Math.Abs(dungeon.SiteZ) > window) continue;
                dungeonsScanned++; seedMouthHere++;
                (int padRiver, int padSea, int padColumns) = PadWater(dungeon, generator);
                if (padRiver > 0) padMouthsInRiver++;
                if (padSea > 0) padMouthsInSea++;
                if (padRiver + padSea > 0)
                    Console.WriteLine($"  seed {seed}: dungeon {dungeon.Blueprint.Id} mouth ({dungeon.SiteX},{dungeon.SiteZ}): pad {padRiver} river/lake and {padSea} sea column(s) of {padColumns}");
                (int roomRiver, int roomSea, int roomLand) = RoomsOpen(dungeon, generator);
                // Each dungeon lands in one bucket, checked in order river/lake, then sea, then
                // dry land, so one river column outranks any number of sea columns.
                if (roomRiver > 0) dungeonsUnderRiver++;
                else if (roomSea > 0) dungeonsUnderSea++;
                else if (roomLand > 0) dungeonsUnderLand++;
                if (roomRiver + roomSea + roomLand > 0)
                    Console.WriteLine($"  seed {seed}: dungeon {dungeon.Blueprint.Id} mouth ({dungeon.SiteX},{dungeon.SiteZ}) floor {dungeon.FloorY}: room columns with the ground at or under their roof - " +
                        $"river/lake {roomRiver}, sea {roomSea}, dry land {roomLand}");
                // Euclidean search within 40 of a mouth whose pad is dry. Cells no closer than the
                // current best are skipped before the sampler is asked.
                if (riverside && padRiver + padSea == 0)
                {
                    int best = int.MaxValue;
                    for (int dz = -40; dz <= 40; dz++)
                        for (int dx = -40; dx <= 40; dx++)
                        {
                            // The distance is rounded up: (3,4) gives 5, and (1,1) gives 2.
                            int gap = (int)MathF.Ceiling(MathF.Sqrt(dx * dx + dz * dz));
                            if (gap > 40 || gap >= best) continue;
                            if (RiverOrLake(generator, dungeon.SiteX + dx, dungeon.SiteZ + dz)) best = gap;
                        }
                    if (best != int.MaxValue)
                        dryDungeons.Add((seed, "dungeon " + dungeon.Blueprint.Id,
                            dungeon.SiteX, dungeon.SiteZ, best));
                }
            }
            // One summary line per seed, printed after both its place loop and its dungeon loop.
            Console.WriteLine($"seed {seed}: {seedPlaces} point(s) of interest centred in +/-{window}: " +
                $"{seedRiver} with a piece in river/lake water, {seedSea} in the sea; {seedMouthHere} dungeon mouth(s)");
        }
        Console.WriteLine($"AUDITED: {tally}");
        Console.WriteLine($"TOTAL: {placesScanned} point(s) of interest; {placesInRiver} with a piece in river/lake water ({Kinds(riverBuildingsByKind)}); {placesInSea} with a piece in the sea ({Kinds(seaBuildingsByKind)}); {dungeonsScanned} dungeon mouth(s): {padMouthsInRiver} with river/lake and {padMouthsInSea} with sea under the pad; " +
            $"dungeons whose rooms reach the ground: under river/lake {dungeonsUnderRiver}, under sea {dungeonsUnderSea}, under dry land {dungeonsUnderLand}");
        Console.WriteLine($"BESIDE THE AUDIT: {drawnRoadPlaces} place(s) with {drawnRoads} drawn path cell(s) on river/lake water; {drawnWalls} drawn wall cell(s) on river/lake water (decision 4)" +
            (voxels ? $"; {platformsUnderwater} river/lake building(s) with generated Water voxels under them" : ""));
        if (riverside)
        {
            Console.WriteLine($"RIVERSIDE: {dryBuildings.Count} dry point-of-interest building(s) with river or lake within 24 of the footprint, {dryDungeons.Count} dry dungeon mouth(s) with it within 40; the nearest of each:");
            // Nearest first, then by seed and X, so the three printed are the closest and ties are
            // broken the same way on every run; each line ends with a --plot command for that
            // spot.
            foreach ((int seed, string what, int x, int z, int gap) in dryBuildings.OrderBy(n => n.IntoWater).ThenBy(n => n.Seed).ThenBy(n => n.X).Take(3))
                Console.WriteLine($"  seed {seed}: {what} centred ({x},{z}), river/lake {gap} voxel(s) from its walls - Belnozo --plot {seed} {x} {z} 2");
            foreach ((int seed, string what, int x, int z, int gap) in dryDungeons.OrderBy(n => n.IntoWater).ThenBy(n => n.Seed).ThenBy(n => n.X).Take(3))
                Console.WriteLine($"  seed {seed}: {what} mouth ({x},{z}), river/lake {gap} voxel(s) away - Belnozo --plot {seed} {x} {z} 1");
        }
        return 0;
    }

    /// <summary>One placed piece that stands on river, lake or sea columns.</summary>
    public readonly record struct WetPiece(string Kind, string Name, int X, int Z,
        int RiverColumns, int SeaColumns, int Columns);

    /// <summary>How many pieces of one place the voxel audit walked.</summary>
    public sealed class Tally
    {
        /// <summary>
        /// Incremented only inside WetContent, and only when a tally is passed; a piece is counted
        /// whether or not it turns out wet.
        /// </summary>
        public int Places, Footings, Buildings, Spawners, Chests, Resources, Props, BlockColumns, Doors;

        /// <summary>One line, for the audit's summary.</summary>
        public override string ToString() => $"{Places} place(s): {Footings} footing(s), {Buildings} building(s), "
            + $"{Spawners} spawner(s), {Chests} chest(s), {Resources} resource pit(s), {Props} prop(s), "
            + $"{BlockColumns} stamped block column(s), {Doors} dungeon door(s)";
    }

    /// <summary>
    /// The pieces of a placed point of interest that stand on river, lake or sea
    /// columns, taken where the blueprint put them: the footing, every building
    /// at its anchored footprint, every spawner, chest, resource, prop, stamped
    /// block column and dungeon door.
    /// </summary>
    public static List<WetPiece> WetContent(PoiFeature poi, ITerrainSampler terrain,
        IReadOnlyCollection<WorldFeature> around, PlacementAudit.Tally? tally = null)
    {
        var wet = new List<WetPiece>();
        PoiBlueprint blueprint = poi.Blueprint;
        int sx = poi.SiteX, sz = poi.SiteZ;
        // Records one column. River/lake wins over sea, so each WetPiece made here has exactly one
        // of the two set and Columns 1.
        void Note(string kind, string name, int x, int z)
        {
            bool river = RiverOrLake(terrain, x, z);
            bool sea = !river && Sea(terrain, x, z);
            if (river || sea)
                wet.Add(new WetPiece(kind, name, x, z, river ? 1 : 0, sea ? 1 : 0, 1));
        }

        if (tally != null) tally.Places++;
        int footing = blueprint.Footing;
        int riverFooting = 0, columns = 0;
        // Disc of radius `footing`, boundary included. Footing 2 covers 13 columns, footing 0 only
        // the site, and a negative footing covers none.
        for (int dz = -footing; dz <= footing; dz++)
            for (int dx = -footing; dx <= footing; dx++)
            {
                if (dx * dx + dz * dz > footing * footing) continue;
                columns++;
                if (RiverOrLake(terrain, sx + dx, sz + dz)) riverFooting++;
            }
        if (tally != null) tally.Footings++;
        // The footing reports river/lake only; sea under the footing is not counted.
        if (riverFooting > 0)
            wet.Add(new WetPiece("footing", blueprint.Id, sx, sz, riverFooting, 0, columns));
        foreach ((PoiBuilding building, StructureFeature structure) in Buildings(poi, terrain, around))
        {
            if (tally != null) tally.Buildings++;
            RectI box = structure.Footprint;
            int river = 0, sea = 0;
            // Same split as Sea: river/lake first, then any column under the sea level.
            for (int z = box.MinZ; z <= box.MaxZ; z++)
                for (int x = box.MinX; x <= box.MaxX; x++)
                    if (RiverOrLake(terrain, x, z)) river++;
                    else if (terrain.NaturalHeight(x, z) < terrain.SeaLevel) sea++;
            if (river + sea > 0)
                wet.Add(new WetPiece("building", building.Structure, box.CentreX, box.CentreZ,
                    river, sea, (box.MaxX - box.MinX + 1) * (box.MaxZ - box.MinZ + 1)));
        }
        foreach (PoiSpawner spawner in blueprint.Spawners)
        {
            if (tally != null) tally.Spawners++;
            Note("spawner", spawner.Mob, sx + spawner.X, sz + spawner.Z);
        }
        foreach (PoiChest chest in blueprint.Chests)
        {
            // Chests placed inside a building are skipped and left out of the tally.
            if (chest.InteriorBuilding != null) continue;
            if (tally != null) tally.Chests++;
            Note("chest", chest.Asset, sx + chest.X, sz + chest.Z);
        }
        foreach (PoiResource resource in blueprint.Resources)
        {
            if (tally != null) tally.Resources++;
            Note("resource", resource.Asset, sx + resource.X, sz + resource.Z);
        }
        foreach (PoiProp prop in blueprint.Props)
        {
            if (tally != null) tally.Props++;
            Note("prop", prop.AssetId, sx + prop.X, sz + prop.Z);
        }
        // Air blocks are dropped, and blocks stacked in one column collapse through Distinct, so
        // each stamped column is noted once.
        foreach ((int, int) cell in blueprint.Blocks.Where(b => b.Block != BlockType.Air)
            .Select(b => (sx + b.X, sz + b.Z)).Distinct())
        {
            if (tally != null) tally.BlockColumns++;
            Note("block", "stamped shape", cell.Item1, cell.Item2);
        }
        foreach (PoiDungeonDoor door in blueprint.Doors)
        {
            // A door is matched to a collected dungeon whose site equals the door's world
            // position; a door with no such dungeon is neither tallied nor checked.
            var mouth = around.OfType<DungeonFeature>().FirstOrDefault(
                d => d.SiteX == sx + door.X && d.SiteZ == sz + door.Z);
            if (mouth == null) continue;
            if (tally != null) tally.Doors++;
            (int river, int sea, int padColumns) = PadWater(mouth, terrain);
            if (river + sea > 0)
                wet.Add(new WetPiece("door", door.Dungeon,
                    mouth.SiteX, mouth.SiteZ, river, sea, padColumns));
        }
        return wet;
    }

    /// <summary>
    /// Two shots of the same probe fort's wall: today's, built with no water
    /// sampler, and option (b)'s, handed the place's terrain.
    /// </summary>
    public static int Decision4Shot(string[] args)
    {
        // Needs seed, x and z. Radius defaults to 90, pixels per voxel to 4 (clamped to 1..16),
        // and the file prefix is built from seed and position.
        if (args.Length < 4 || !int.TryParse(args[1], out int seed)
            || !int.TryParse(args[2], out int x) || !int.TryParse(args[3], out int z))
        {
            Console.WriteLine("usage: Belnozo --decision4shot seed x z [radius] [pixels a voxel] [file prefix]");
            return 2;
        }
        int radius = args.Length > 4 && int.TryParse(args[4], out int r) ? r : 90;
        int pixelsPerVoxel = args.Length > 5 && int.TryParse(args[5], out int p) ? Math.Clamp(p, 1, 16) : 4;
        string prefix = args.Length > 6 ? args[6] : $"decision4_{seed}_{x}_{z}";

        // The same square both walls draw, and the one gate in its south side.
        var cells = new List<(int, int)>();
        // A square ring of half-side 48: the north and south rows hold 97 cells each, and the side
        // columns skip the corners with 95 each, 384 cells in all.
        for (int i = -48; i <= 48; i++)
        {
            cells.Add((x + i, z - 48));
            cells.Add((x + i, z + 48));
            if (i > -48 && i < 48)
            {
                cells.Add((x - 48, z + i));
                cells.Add((x + 48, z + i));
            }
        }
        var gates = new List<(int, int)> { (x, z + 48) };

        // A fresh folder per call, named with a Guid, so concurrent or repeated runs do not share
        // a catalogue.
        string prefixPath = Path.Combine(Path.GetTempPath(),
            "belnozo_d1_decision4_" + Guid.NewGuid());
        const string poiId = "d1_probe_fort";
        // Saved so the finally block can put the global override back whatever happens below.
        string? savedOverride = Paths.SettlementsOverride;
        try
        {
            // The override points at a subfolder of the temp folder that this method never
            // creates.
            Paths.SettlementsOverride = Path.Combine(prefixPath, "no_layouts");
            SettlementLayouts.Reset();
            Directory.CreateDirectory(Path.Combine(prefixPath, "pois"));
            // A probe fort in a catalogue of its own, placed by hand at the shot's centre.
            var databasePath = Path.Combine(prefixPath, "pois");
            var forts = new PoiDatabase(databasePath);
            forts.Save(new PoiBlueprint
            {
                Id = poiId,
                Name = "D1 probe fort",
                Size = PoiSize.Full,
                Chance = 100,
                Tier = 1,
            });
            // The blueprint is saved to disk and then loaded back, so the override below serves it
            // from the catalogue.
            forts.Load();
            PoiPlacementSource.UseOverride(forts);
            // Manual is shared global state, so it is changed under its lock here and in finally.
            lock (PoiPlacementSource.Manual)
                PoiPlacementSource.Manual.Add((x, z, poiId));

            // The false pass runs first and writes the _today_no_gap file, then the true pass
            // writes _b_gap.
            foreach (bool gap in new[] { false, true })
            {
                string file = prefix + (gap ? "_b_gap" : "_today_no_gap") + ".png";
                WorldReport.Shot(seed, x, z, radius, pixelsPerVoxel, file,
                    LandformKind.Terraced, generator =>
                    {
                        generator.PrepareRivers().Wait();
                        var around = new List<WorldFeature>();
                        // Only a 17x17 box around the centre is collected. The fort must stand
                        // exactly at (x,z), or this throws and the shot fails.
                        generator.Features.Collect(new RectI(x - 8, z - 8, x + 8, z + 8), around);
                        PoiFeature poi = around.OfType<PoiFeature>().FirstOrDefault(
                            p => p.SiteX == x && p.SiteZ == z)
                            ?? throw new InvalidOperationException(
                                $"the planner did not stand the fort at ({x},{z})");
                        BuildStyle style = BuildStyle.ForBiome(generator.NaturalBiome(x, z));
                        // The sampler argument, generator or null, is the only difference between
                        // the two walls.
                        var wall = new VillageWallFeature(x, z, poi.HeightAt, style, cells, gates,
                            false, gap ? generator : null, false);
                        // Counted from the drawn cells alone, so this number is the same in both
                        // passes.
                        int inRiver = cells.Count(c => RiverOrLake(generator, c.Item1, c.Item2));
                        Console.WriteLine($"{(gap ? "OPTION (b), the wall handed the place's terrain"
                            : "TODAY, a point of interest's wall built with no water sampler")}: {inRiver} of {cells.Count} drawn wall cells are river or lake water; the wall stands on {wall.ColumnCount} columns " +
                            $"and leaves {wall.WetColumnCount} of them to the water");
                        return [wall];
                    });
            }
        }
        finally
        {
            // Teardown reverses the setup: manual sites cleared, placement override dropped,
            // settlements path restored, then layouts reset after the path is back.
            lock (PoiPlacementSource.Manual)
                PoiPlacementSource.Manual.Clear();
            PoiPlacementSource.UseOverride(null);
            Paths.SettlementsOverride = savedOverride;
            SettlementLayouts.Reset();
            // IO and access errors while deleting the folder are swallowed, so cleanup cannot
            // replace the run's result or an exception already in flight.
            try
            {
                if (Directory.Exists(prefixPath))
                    Directory.Delete(prefixPath, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return 0;
    }
}
