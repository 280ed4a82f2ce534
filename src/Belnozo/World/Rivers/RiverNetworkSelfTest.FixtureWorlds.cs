/*
 * Builds and audits test worlds for the river network, and holds the helpers the river self-test
 * uses. AuditFixtureWorlds writes fixture rooms, a dungeon and two place blueprints into a scratch
 * temp folder and installs them as library overrides. It then generates each seed's world and
 * counts the places, forts, dungeon mouths and rooms that meet water, and it undoes every override
 * in its finally block. The scan structs are passed by ref into per-cell and per-column callbacks,
 * which add to their counters and keep the first or worst example. Two chunk caches, keyed by seed
 * and chunk position, let repeated block reads generate each chunk only once. Check runs one named
 * test, prints its outcome and returns 1 on failure so callers can sum the results.
 */
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

public static partial class RiverNetworkSelfTest
{
    /// <summary>
    /// The seeds AuditFixtureWorlds generates and audits, in this order.
    /// </summary>
    private static readonly int[] Seeds = { 4242, 20260904 };
    private static readonly int[] VillageSeeds = { 4242, 20260904, 7 };
    private static readonly int[] LakeSeedCandidates = { 1721463370, 20260912, 4242, 20260904, 20260821, 1, 7, 314159, 557494309, 29694 };
    private static readonly int[] MouthSeedCandidates = { 4242, 20260904, 20260821, 1, 7, 1721463370, 314159, 557494309 };
    private static readonly int[] MouthEndingCandidates = { 314159, 20260912, 12345, 2026, 777 };
    /// <summary>
    /// Keyed by seed, each entry a list of (x, z) world pairs; only one seed has entries here.
    /// </summary>
    private static readonly Dictionary<int, (int, int)[]> LakeCaveFixtures = new()
    {
        [20260904] = new[] { (21834, -12710), (22131, -12505), (22163, -12385), (34334, 21460) },
    };
    private static readonly int[] LoweredLakeSeeds = { 4242, 20260821, 20260904 };
    private static readonly int[] LakeRimSeeds = { 4242, 20260821, 20260904 };

    /// <summary>
    /// Holds the first failure message. NoteFirstFailure reads first.Length, so first must be set
    /// to a string, normally empty, before the first call.
    /// </summary>
    private struct FirstFailureState
    {
        public string first;
    }

    /// <summary>
    /// Shared state for the per-cell lake callbacks below, passed by ref so their counts add up
    /// across calls.
    /// </summary>
    private struct LakeCellScan
    {
        public RiverNetwork network;
        public TerrainGenerator generator;
        /// <summary>
        /// Counts cells CountOwnDry finds wholly above the lake level; firstOwnDry is written only
        /// when this goes from zero to one.
        /// </summary>
        public int ownDry;
        public (int X, int Z, int Level) firstOwnDry;
    }

    private struct GeneratedChunkCache
    {
        /// <summary>
        /// The key includes the seed, so one dictionary can hold chunks from several worlds without
        /// two seeds sharing a chunk position.
        /// </summary>
        public Dictionary<(int Seed, ChunkPos Pos), Chunk> chunks;
    }

    /// <summary>
    /// Same shape as GeneratedChunkCache; being a separate type, the water scan gets its own
    /// dictionary rather than one shared with the terrain scan.
    /// </summary>
    private struct WaterChunkCache
    {
        public Dictionary<(int Seed, ChunkPos Pos), Chunk> chunks;
    }

    /// <summary>
    /// Tallies from CheckHighlandColumn. tested counts every column; each column then lands in at
    /// most one exempt counter or in violations. worstHeight must start above any real height so
    /// that the first violation replaces it.
    /// </summary>
    private struct HighlandScan
    {
        public TerrainGenerator generator;
        public RiverNetwork network;
        public int tested;
        public int exemptSea;
        public int exemptSeaReach;
        public int exemptLake;
        public int exemptBank;
        public int exemptRaised;
        public int violations;
        public int worstHeight;
        public int worstX;
        public int worstZ;
    }

    /// <summary>
    /// Counts from CheckInkedCourse: points whose map cell is not water, and jumps of more than two
    /// cells between inked points.
    /// </summary>
    private struct InkScan
    {
        public TerrainGenerator generator;
        public int notInkedOnCourse;
        public int gapViolations;
    }

    private struct InkTrail
    {
        /// <summary>
        /// Both stay null until the first inked point, so that point can never count as a gap.
        /// </summary>
        public int? lastInkedCx;
        public int? lastInkedCz;
    }

    /// <summary>
    /// Plants the fixture rooms, vault, camp and fort into each seed's world from a scratch library
    /// folder, and counts the places, forts, mouths and rooms that end up in or open to water.
    /// </summary>
    private static FixtureAudit AuditFixtureWorlds()
    {
        var audit = new FixtureAudit();
        // A fresh Guid per run gives each audit its own temp root, so concurrent or earlier runs
        // do not share files.
        string root = Path.Combine(Path.GetTempPath(), "belnozo_d1_fixture_" + Guid.NewGuid().ToString());
        // Kept so the finally block can put the caller's settlements path back.
        var previousSettlements = Paths.SettlementsOverride;
        try
        {
            // This folder is never created here, so the settlements override points at an empty
            // location while the audit runs.
            Paths.SettlementsOverride = Path.Combine(root, "no_layouts");
            SettlementLayouts.Reset();
            // Prefers cottage_wide. Otherwise it takes the non-special structure with the largest
            // footprint, with ties broken by ordinal name; for example 20x30 (600) beats 24x24
            // (576). It falls back to an empty string, which ProbeCampBlueprint reads as no
            // building.
            audit.Structure = StructureLibrary.Find("cottage_wide") != null
                ? "cottage_wide"
                : StructureLibrary.All.Values
                    .Where(d => !StructureLibrary.IsSpecial(d))
                    .OrderByDescending(d => d.SizeX * d.SizeZ)
                    .ThenBy(d => d.Name, StringComparer.Ordinal)
                    .Select(d => d.Name)
                    .FirstOrDefault() ?? "";

            Directory.CreateDirectory(Path.Combine(root, "rooms"));
            Directory.CreateDirectory(Path.Combine(root, "dungeons"));
            Directory.CreateDirectory(Path.Combine(root, "pois"));

            // Each database saves its blueprints to the folder and then Loads, so All reflects
            // what was written to disk.
            var rooms = new DungeonRoomDatabase(Path.Combine(root, "rooms"));
            rooms.Save(new DungeonRoomBlueprint
            {
                Id = "d1_probe_ante", Name = "Ante", Type = "antechamber", InteriorX = 16, InteriorY = 8, InteriorZ = 16,
                Sockets = new List<RoomSocket> { new RoomSocket { Wall = "north", Offset = 8 } },
            });
            rooms.Save(new DungeonRoomBlueprint
            {
                Id = "d1_probe_hall", Name = "Hall", Type = "hall", InteriorX = 20, InteriorY = 58, InteriorZ = 20,
                Sockets = new List<RoomSocket> { new RoomSocket { Wall = "south", Offset = 10 } },
            });
            rooms.Load();

            var dungeons = new DungeonDatabase(Path.Combine(root, "dungeons"));
            dungeons.Save(new DungeonBlueprint
            {
                Id = ProbeVault, Name = "D1 probe vault", Tier = 1,
                Rooms = new List<DungeonRoomRef>
                {
                    new DungeonRoomRef { Ref = "d1_probe_ante", Sockets = { ["north"] = 1 } },
                    new DungeonRoomRef { Ref = "d1_probe_hall" },
                },
            });
            dungeons.Load();

            var pois = new PoiDatabase(Path.Combine(root, "pois"));
            pois.Save(ProbeCampBlueprint(audit.Structure));
            pois.Save(ProbeFortBlueprint());
            pois.Load();

            // The overrides are installed before the load check, and the finally block clears them
            // even when the audit returns early.
            DungeonLibrary.UseOverride(rooms, dungeons);
            PoiPlacementSource.UseOverride(pois);
            // Refuses unless exactly the camp and fort places and the single vault loaded.
            if (pois.All.Count != 2 || dungeons.All.Count != 1)
            {
                audit.Refused = $"the fixture libraries did not load whole: {pois.All.Count} places, {dungeons.All.Count} dungeon(s)";
                return audit;
            }

            foreach (int seed in Seeds)
            {
                var generator = new TerrainGenerator(seed);
                // Blocks until river preparation completes, so features are collected against the
                // finished network.
                generator.PrepareRivers().Wait();
                var features = new List<WorldFeature>();
                // The collection window reaches 400 past the ±12000 site filter on each side.
                generator.Features.Collect(new RectI(-12400, -12400, 12400, 12400), features);

                foreach (var poi in features.OfType<PoiFeature>())
                {
                    // Only sites within 12000 of the origin on both axes are counted.
                    if (Math.Abs(poi.SiteX) > 12000 || Math.Abs(poi.SiteZ) > 12000) continue;
                    if (poi.Blueprint.Id == ProbeFort)
                    {
                        audit.Forts++;
                        // Each drawn wall cell is offset from the site and tested for river or
                        // lake water; sea is not counted here.
                        int wetCells = poi.Blueprint.Walls.Count(c => PlacementAudit.RiverOrLake(generator, poi.SiteX + c.X, poi.SiteZ + c.Z));
                        if (wetCells == 0) continue;
                        audit.FortsInWater++;
                        audit.FortWallCellsInWater += wetCells;
                        // Looks up the built wall whose bounds contain the point 48 north of the
                        // site, which is where the fort's Z = -48 wall row lies. Any wet column it
                        // left open counts as a gap.
                        var wall = features.OfType<VillageWallFeature>().FirstOrDefault(w => w.Bounds.Contains(poi.SiteX, poi.SiteZ - 48));
                        if (wall != null && wall.WetColumnCount > 0) audit.FortWallsWithAGap++;
                        string line = $"seed {seed}: fort at ({poi.SiteX},{poi.SiteZ}), {wetCells} of {poi.Blueprint.Walls.Count} drawn wall cells in river or lake water, "
                            + $"the wall built through them ({(wall == null ? "no wall found" : $"{wall.WetColumnCount} columns left to the water")})";
                        // The strict greater-than keeps the earliest fort when two have the same
                        // wet count.
                        if (audit.WorstFort == null || wetCells > audit.WorstFortCells)
                        {
                            audit.WorstFort = line;
                            audit.WorstFortCells = wetCells;
                        }
                    }
                    else
                    {
                        // WetContent also adds to audit.Tally. Every wet piece gets its own line,
                        // but the place counts once in WetPlaces.
                        var pieces = PlacementAudit.WetContent(poi, generator, features, audit.Tally);
                        if (pieces.Count == 0) continue;
                        audit.WetPlaces++;
                        foreach (var piece in pieces)
                        {
                            audit.WetPoiLines.Add($"    seed {seed}: {poi.Blueprint.Id} at ({poi.SiteX},{poi.SiteZ}): {piece.Kind} {piece.Name} at ({piece.X},{piece.Z}) "
                                + $"- {piece.RiverColumns} river/lake and {piece.SeaColumns} sea column(s) of {piece.Columns}");
                        }
                    }
                }

                foreach (var dungeon in features.OfType<DungeonFeature>())
                {
                    if (Math.Abs(dungeon.SiteX) > 12000 || Math.Abs(dungeon.SiteZ) > 12000) continue;
                    // A dungeon sitting exactly on some place's door cell (site plus door offset)
                    // belongs to that door. Any other dungeon is wild and counts as a mouth.
                    bool atDoor = features.OfType<PoiFeature>().Any(p =>
                        p.Blueprint.Doors.Any(d => p.SiteX + d.X == dungeon.SiteX && p.SiteZ + d.Z == dungeon.SiteZ));
                    if (!atDoor) audit.Mouths++;

                    var (riverColumns, seaColumns, padColumns) = PlacementAudit.PadWater(dungeon, generator);
                    if (riverColumns + seaColumns > 0)
                    {
                        audit.WetPadLines.Add($"    seed {seed}: {(atDoor ? "a door's" : "a wild")} dungeon mouth at ({dungeon.SiteX},{dungeon.SiteZ}): {riverColumns} river/lake and {seaColumns} sea column(s) of the {padColumns} its pad shapes");
                    }

                    // Every dungeon in range counts as a vault, door or wild.
                    audit.Vaults++;
                    // A room's roof is floor plus the room's Y plus its interior height; for
                    // example floor 40, room Y 0 and interior 58 give 98. Max throws on a layout
                    // with no rooms, and the catch turns that into Refused.
                    audit.HighestRoof = Math.Max(audit.HighestRoof, dungeon.Layout.Rooms.Max(r => dungeon.FloorY + r.Y + r.Room.InteriorY));

                    var (underRiver, underSea, underLand) = PlacementAudit.RoomsOpen(dungeon, generator);
                    if (underRiver + underSea + underLand > 0)
                    {
                        audit.OpenRoomLines.Add($"    seed {seed}: {(atDoor ? "a door's" : "a wild")} dungeon at ({dungeon.SiteX},{dungeon.SiteZ}), floor {dungeon.FloorY}: "
                            + $"room columns with the ground at or under their roof - under river/lake {underRiver}, under sea {underSea}, under dry land {underLand}");
                    }
                }
            }
            return audit;
        }
        catch (Exception ex)
        {
            audit.Refused = "the planted world threw: " + ex.GetType().Name + ": " + ex.Message;
            return audit;
        }
        finally
        {
            // Clears the place and dungeon overrides, restores the settlements path, then deletes
            // the temp root. IO and permission errors on deletion are swallowed.
            PoiPlacementSource.UseOverride(null);
            DungeonLibrary.UseOverride(null, null);
            Paths.SettlementsOverride = previousSettlements;
            SettlementLayouts.Reset();
            try
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The camp fixture: one building when a structure is available, two wolf spawners, a chest,
    /// two resources, a brazier, a short cobble wall and a door onto the probe vault.
    /// </summary>
    private static PoiBlueprint ProbeCampBlueprint(string structure)
    {
        // Chance, Tier and Size match the fort blueprint. The building list is empty when
        // structure is the empty string.
        return new PoiBlueprint
        {
            Id = ProbeCampId, Name = "D1 probe camp", Size = PoiSize.Full, Chance = 50, Tier = 1,
            Buildings = structure.Length != 0
                ? new List<PoiBuilding> { new PoiBuilding { Structure = structure, X = 0, Z = -70, Rotation = 1 } }
                : new List<PoiBuilding>(),
            Spawners = new List<PoiSpawner>
            {
                new PoiSpawner { X = 60, Z = 20, Mob = "wolf", Count = 2 },
                new PoiSpawner { X = -55, Z = 40, Mob = "wolf", Count = 2 },
            },
            Chests = new List<PoiChest> { new PoiChest { X = 45, Z = -30, Asset = "loot_chest_common" } },
            Resources = new List<PoiResource>
            {
                new PoiResource { X = -60, Z = -20 },
                new PoiResource { X = 30, Z = 65 },
            },
            Props = new List<PoiProp> { new PoiProp { AssetId = "brazier_indoor", X = 70, Z = 0 } },
            Blocks = Enumerable.Range(-44, 5)
                .SelectMany(x => new[]
                {
                    new AssetCellData { X = x, Y = 0, Z = 55, Block = BlockType.Cobble },
                    new AssetCellData { X = x, Y = 1, Z = 55, Block = BlockType.Cobble },
                })
                .ToList(),
            Doors = new List<PoiDungeonDoor> { new PoiDungeonDoor { X = 80, Z = -40, Dungeon = ProbeVault } },
        };
    }

    /// <summary>
    /// The fort fixture: a square drawn wall ring 48 out from the site on every side, gated on the south.
    /// </summary>
    private static PoiBlueprint ProbeFortBlueprint()
    {
        // For i from -48 to 48 (97 values), the Z rows add 194 cells. The X columns skip both ends
        // (95 values each, 190 cells), so each corner appears once, for 384 cells in all.
        var walls = new List<PoiCell>();
        for (int i = -48; i <= 48; i++)
        {
            walls.Add(new PoiCell { X = i, Z = -48 });
            walls.Add(new PoiCell { X = i, Z = 48 });
            if (i > -48 && i < 48)
            {
                walls.Add(new PoiCell { X = -48, Z = i });
                walls.Add(new PoiCell { X = 48, Z = i });
            }
        }
        return new PoiBlueprint
        {
            Id = ProbeFort, Name = "D1 probe fort", Size = PoiSize.Full, Chance = 50, Tier = 1, Walls = walls,
            WallGates = new List<PoiCell> { new PoiCell { X = 0, Z = 48 } },
        };
    }

    /// <summary>
    /// Stamps a feature alone into empty chunks covering the bounds, sixteen chunks tall.
    /// </summary>
    private static Dictionary<ChunkPos, Chunk> StampAll(WorldFeature feature, RectI bounds)
    {
        // Chunks are 32 blocks on a side. FloorDiv keeps negative bounds correct: MinX -40 gives
        // chunk -2, not -1. Height is fixed at chunk rows 0 to 15.
        var chunks = new Dictionary<ChunkPos, Chunk>();
        for (int cy = 0; cy < 16; cy++)
        {
            for (int cz = VoxelWorld.FloorDiv(bounds.MinZ, 32); cz <= VoxelWorld.FloorDiv(bounds.MaxZ, 32); cz++)
            {
                for (int cx = VoxelWorld.FloorDiv(bounds.MinX, 32); cx <= VoxelWorld.FloorDiv(bounds.MaxX, 32); cx++)
                {
                    var pos = new ChunkPos(cx, cy, cz);
                    var chunk = new Chunk(pos);
                    // Clearing each chunk first leaves only the feature's own blocks after Stamp.
                    Array.Fill(chunk.Raw, default(BlockType));
                    feature.Stamp(chunk);
                    chunks[pos] = chunk;
                }
            }
        }
        return chunks;
    }

    private static BlockType At(Dictionary<ChunkPos, Chunk> chunks, int wx, int wy, int wz)
    {
        var pos = new ChunkPos(VoxelWorld.FloorDiv(wx, 32), VoxelWorld.FloorDiv(wy, 32), VoxelWorld.FloorDiv(wz, 32));
        // Positions outside the stamped chunks, including any above row 15, read as air.
        if (!chunks.TryGetValue(pos, out var chunk)) return BlockType.Air;
        return chunk.Raw[Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)];
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A thrown exception prints ERROR rather than FAIL; both return 1, and a pass returns 0.
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine("  ERROR  " + name + ": " + ex.Message);
            return 1;
        }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return !ok ? 1 : 0;
    }

    private static void NoteFirstFailure(string what, ref FirstFailureState a)
    {
        // Only the first call on an empty message records; later failures leave it unchanged.
        if (a.first.Length == 0) a.first = what;
    }

    private static bool OwnsLakeLevel(in LakeWater lake, int x0, int z0, ref LakeCellScan a)
        => a.network.LakeLevel(x0 + 2, z0 + 2) == lake.Level;

    /// <summary>
    /// Null where the cell's centre is not above the lake's level; otherwise whether the lake took it.
    /// </summary>
    private static bool? TakenWhereDry(in LakeWater lake, int x0, int z0, ref LakeCellScan a)
    {
        int x = x0 + 2;
        int z = z0 + 2;
        // Land at or below the lake level gives null, so the caller can tell "not dry" apart from
        // "dry but not taken".
        if (LandAt(a.generator, x, z) <= lake.Level) return null;
        return TakenIntoTheLake(a.network, a.generator, x, z, lake.Level);
    }

    /// <summary>
    /// Counts a level-owned cell whose every column stands above the lake's level, keeping the first.
    /// </summary>
    private static void CountOwnDry(in LakeWater lake, int x0, int z0, ref LakeCellScan a)
    {
        // The centre is checked first as a cheap early exit. All sixteen columns of the 4x4 cell
        // must then stand above the level, and one low column skips the cell.
        if (LandAt(a.generator, x0 + 2, z0 + 2) <= lake.Level) return;
        for (int z = z0; z < z0 + 4; z++)
        {
            for (int x = x0; x < x0 + 4; x++)
            {
                if (LandAt(a.generator, x, z) <= lake.Level) return;
            }
        }
        // The post-increment makes this true only for the first counted cell.
        if (a.ownDry++ == 0) a.firstOwnDry = (x0, z0, lake.Level);
    }

    /// <summary>
    /// The centre of the first of the lake's cells the network gives the lake's level, giving up
    /// after 50,000 cells.
    /// </summary>
    internal static bool TryFindLakeCell(RiverNetwork network, in LakeWater lake, out int wx, out int wz)
    {
        int visited = 0;
        for (int cz = 0; cz < lake.CellsZ; cz++)
        {
            for (int cx = 0; cx < lake.CellsX; cx++)
            {
                // The cap counts every cell visited, whether or not it matches, so a very large
                // lake returns false with zeros.
                if (++visited > 50000)
                {
                    wx = wz = 0;
                    return false;
                }
                // Cell indices become world coordinates: times four, plus two for the centre,
                // minus the lattice half extent. For example, cell 10 with HalfExtent 1000 gives
                // 42 - 1000 = -958.
                int x = (lake.CellX0 + cx) * 4 + 2 - network.Lattice.HalfExtent;
                int z = (lake.CellZ0 + cz) * 4 + 2 - network.Lattice.HalfExtent;
                if (network.LakeLevel(x, z) == lake.Level)
                {
                    wx = x;
                    wz = z;
                    return true;
                }
            }
        }
        wx = wz = 0;
        return false;
    }

    private static BlockType GeneratedBlockAt(TerrainGenerator generator, int x, int y, int z, ref GeneratedChunkCache a)
    {
        var coord = new ChunkPos(
            VoxelWorld.FloorDiv(x, 32),
            VoxelWorld.FloorDiv(y, 32),
            VoxelWorld.FloorDiv(z, 32));
        // A missing chunk is generated once and stored, so later reads from the same seed and
        // position reuse it.
        if (!a.chunks.TryGetValue((generator.Seed, coord), out var chunk))
        {
            chunk = new Chunk(coord);
            generator.Generate(chunk);
            a.chunks[(generator.Seed, coord)] = chunk;
        }
        // Local coordinates subtract the chunk origin; with floor division, x = -1 falls in chunk
        // -1 at local 31.
        return chunk.Get(x - coord.X * 32, y - coord.Y * 32, z - coord.Z * 32);
    }

    /// <summary>
    /// The topmost terrain block within three of the natural height, passing over stone set above it.
    /// </summary>
    private static int TerrainTopNear(TerrainGenerator generator, int x, int z, int natural, ref GeneratedChunkCache a)
    {
        // Scans downward over seven levels, so the highest matching block wins and int.MinValue
        // means none was found.
        for (int y = natural + 3; y >= natural - 3; y--)
        {
            var block = GeneratedBlockAt(generator, x, y, z, ref a);
            // Stone or moss stone above the natural height is skipped, so the scan keeps going
            // past it to lower terrain.
            bool tree = y > natural && block is BlockType.Stone or BlockType.MossStone;
            if (IsTerrainBlock(block) && !tree) return y;
        }
        return int.MinValue;
    }

    private static BlockType WaterScanBlockAt(TerrainGenerator generator, int x, int y, int z, ref WaterChunkCache a)
    {
        var coord = new ChunkPos(
            VoxelWorld.FloorDiv(x, 32),
            VoxelWorld.FloorDiv(y, 32),
            VoxelWorld.FloorDiv(z, 32));
        if (!a.chunks.TryGetValue((generator.Seed, coord), out var chunk))
        {
            chunk = new Chunk(coord);
            generator.Generate(chunk);
            a.chunks[(generator.Seed, coord)] = chunk;
        }
        return chunk.Get(x - coord.X * 32, y - coord.Y * 32, z - coord.Z * 32);
    }

    /// <summary>
    /// The highest water block from three above the hint down to 24 below it.
    /// </summary>
    private static int WaterSurfaceNear(TerrainGenerator generator, int x, int z, int hint, ref WaterChunkCache a)
    {
        // Scans downward over 28 levels, so the highest water block in range is returned.
        for (int y = hint + 3; y >= hint - 24; y--)
        {
            if (WaterScanBlockAt(generator, x, y, z, ref a) == BlockType.Water) return y;
        }
        return int.MinValue;
    }

    /// <summary>
    /// One highland column: exempt where it is sea, sea reach, lake, river bank or a raised basin;
    /// otherwise a violation when its natural height is under 86, keeping the lowest.
    /// </summary>
    private static void CheckHighlandColumn(int x, int z, ref HighlandScan a)
    {
        a.tested++;
        // The order of the tests decides the tally. A column whose landform height is 92 or less
        // counts only as sea, even if it is also a lake or river bank.
        if (a.generator.LandformHeight(x, z) <= 92)
        {
            a.exemptSea++;
            return;
        }
        if ((a.network.Sample(x, z).Flags & WaterFlags.SeaReach) != 0)
        {
            a.exemptSeaReach++;
            return;
        }
        if (a.generator.IsLake(x, z))
        {
            a.exemptLake++;
            return;
        }
        if (a.generator.RiverWithin(x, z, 48f))
        {
            a.exemptBank++;
            return;
        }
        if (a.network.BasinRaise(x, z) >= 0)
        {
            a.exemptRaised++;
            return;
        }
        int height = a.generator.NaturalHeight(x, z);
        // Natural height 86 or more passes; anything below is a violation.
        if (height >= 86) return;
        a.violations++;
        // Strict less-than keeps the first column found at the lowest height.
        if (height < a.worstHeight)
        {
            a.worstHeight = height;
            a.worstX = x;
            a.worstZ = z;
        }
    }

    /// <summary>
    /// One point along a course: its map cell must be inked as water, and no more than two cells
    /// from the last inked one.
    /// </summary>
    private static void CheckInkedCourse(float wx, float wz, ref InkScan a, ref InkTrail b)
    {
        // Map cells are 16 blocks; Math.Floor sends wx = -0.5 to cell -1, and the water test
        // samples the cell's centre at +8.
        int cx = (int)Math.Floor(wx / 16f);
        int cz = (int)Math.Floor(wz / 16f);
        if (!MapSurvey.IsWaterCell(a.generator, cx * 16 + 8, cz * 16 + 8, 16, out _, out _))
        {
            a.notInkedOnCourse++;
            return;
        }
        // The gap is the larger of the two axis distances. For example, last (3, 4) and now (6, 4)
        // give 3, which exceeds 2 and counts. Points that are not inked never move the trail, so
        // gaps are measured from the last inked cell.
        if (b.lastInkedCx is int lastCx && b.lastInkedCz is int lastCz
            && Math.Max(Math.Abs(cx - lastCx), Math.Abs(cz - lastCz)) > 2)
        {
            a.gapViolations++;
        }
        b.lastInkedCx = cx;
        b.lastInkedCz = cz;
    }

    /// <summary>
    /// Returns 100 for every point; the coordinates are not read.
    /// </summary>
    internal static int FixedReach(int x, int z) => 100;
}
