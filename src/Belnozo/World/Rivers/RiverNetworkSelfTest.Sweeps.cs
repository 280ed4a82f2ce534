/*
 * Exercises the river network against walls, creature spawning, settlement keep-outs, lake rims,
 * banks, mouths and straits, over one or more seeds. Each sweep class holds its inputs and running
 * tallies in public fields that are set before its per-seed, per-lake, per-segment or per-inlet
 * method is called. Methods that may run side by side gather results in locals and merge them
 * under a lock, through Interlocked, or into concurrent bags. The four chunk caches generate each
 * 32-cube chunk on first use, keyed by seed and chunk position, so repeated block lookups reuse
 * generated terrain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Belnozo.World.Rivers;

public static partial class RiverNetworkSelfTest
{
    private sealed partial class Probes
    {
        /// <summary>
        /// Builds two walls that differ only in their river sampler, stamps both over the same
        /// bounds, and compares them column by column across the full 0..511 height.
        /// </summary>
        internal bool RiverBandLeavesWallOut()
        {
            var band = new List<(int X, int Z)>();
            // The band is one row at z = -200, running from x = -20 to MouthFloorOcean.
            for (int x = -20; x <= MouthFloorOcean; x++) band.Add((x, -200));
            // Same wall, same band, only the band's waterness differs.
            Features.BuildStyle plains = Features.BuildStyle.ForBiome(Biome.Plains);
            var wet = new Features.VillageWallFeature(0, 0, LevelHeight, plains, band, Array.Empty<(int, int)>(),
                false, new BandRiverSampler(100, 5000, 5000, 0), false);
            var dry = new Features.VillageWallFeature(0, 0, LevelHeight, plains, band, Array.Empty<(int, int)>(),
                false, new BandRiverSampler(100, -2, 2, 0), false);
            // Both volumes are stamped over wet.Bounds so the two loops index the same columns.
            var wetVol = StampAll(wet, wet.Bounds);
            var dryVol = StampAll(dry, wet.Bounds);
            int bandColumns = 0, builtOnAnyway = 0, dryDiffers = 0, wetVoxels = 0;
            Features.RectI box = wet.Bounds;
            for (int z = box.MinZ; z <= box.MaxZ; z++)
                for (int x = box.MinX; x <= box.MaxX; x++)
                {
                    // Columns with x in -2..2 form the band, the same bounds given to the second
                    // sampler; every other column must match exactly between the two walls.
                    bool band5 = x >= -2 && x <= 2;
                    int wallUnderRiver = 0, wallOnDryLand = 0, diff = 0;
                    for (int y = 0; y < 512; y++)
                    {
                        BlockType a = At(wetVol, x, y, z);
                        BlockType b = At(dryVol, x, y, z);
                        if (a != BlockType.Air) wallUnderRiver++;
                        if (b != BlockType.Air) wallOnDryLand++;
                        if (a != b) diff++;
                    }
                    wetVoxels += wallUnderRiver;
                    if (band5)
                    {
                        if (wallUnderRiver > 0)
                        {
                            bandColumns++;
                            if (wallOnDryLand > 0)
                            {
                                builtOnAnyway++;
                                // Only the first four offending columns are printed, so a large
                                // failure does not flood the log.
                                if (builtOnAnyway <= 4) Console.WriteLine($"    ({x},{z}) is river, and the wall still stamped {wallOnDryLand} voxel(s) there");
                            }
                        }
                    }
                    else if (diff > 0)
                    {
                        dryDiffers++;
                        if (dryDiffers <= 4) Console.WriteLine($"    ({x},{z}) is dry land, and {diff} voxel(s) there differ from the dry wall's");
                    }
                }

            // One column inside the band at (0,-200) is shaped by each wall to compare their tree
            // bans.
            var shaped = new Features.ColumnShape();
            dry.ShapeColumn(0, -200, ref shaped);
            var wetShape = new Features.ColumnShape();
            wet.ShapeColumn(0, -200, ref wetShape);
            Console.WriteLine($"    the dry wall stamps {wetVoxels} voxels; {bandColumns} of its columns lie in the river band, {builtOnAnyway} of them still built on by the wet wall [gate 0]; {dryDiffers} dry-land column(s) differ [gate 0]; "
                + $"the wet wall reports {dry.WetColumnCount} river column(s); trees banned at (0,-200): dry {wetShape.TreesBanned}, wet {shaped.TreesBanned}");
            // Passing needs at least ten band columns stamped by the first wall, no band column
            // stamped by both walls, identical dry columns, the second wall's wet count equal to
            // the band column count, a zero wet count on the first, and trees banned only by the
            // first wall's shape.
            return bandColumns >= 10 && builtOnAnyway == 0 && dryDiffers == 0
                && dry.WetColumnCount == bandColumns && wet.WetColumnCount == 0
                && wetShape.TreesBanned && !shaped.TreesBanned;
        }

        /// <summary>
        /// Returns 110 for every column.
        /// </summary>
        internal int FlatHeight(int x, int z) => 110;

        /// <summary>
        /// Returns 110 for every column; the walls built above take it as their height source.
        /// </summary>
        internal int LevelHeight(int x, int z) => 110;

        /// <summary>
        /// For each seed, stands a player by the nearest river and audits every wild creature
        /// spawned near it, failing if any lands on a river or lake column.
        /// </summary>
        internal bool NoSpawnsInWater()
        {
            bool clean = true;
            int found = 0, sites = 0;
            foreach (int seed in Seeds)
            {
                var eCand = new VoxelWorld(null, seed);
                int wx, wz;
                // Seeds with no river found are skipped and are not counted in sites.
                if (!NearestRiverTile(eCand.Generator, out wx, out wz))
                {
                    Console.WriteLine($"    seed {seed}: no river found near the origin to stand the player by - skipped");
                    continue;
                }
                // The player stands at the centre of the river tile, 40 blocks above the generated
                // height.
                var where = new System.Numerics.Vector3(wx + 0.5f, eCand.Generator.GetHeight(wx, wz) + 40f, wz + 0.5f);
                eCand.Update(where);
                // Waits up to 2000 sleeps of 5 ms, about 10 s, for pending chunk jobs before
                // spawning starts.
                for (int i = 0; i < 2000 && eCand.PendingJobs > 0; i++) System.Threading.Thread.Sleep(5);
                // Each seed gets its own item database under a fresh GUID folder in the temp
                // directory.
                var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                    "belnozo_d1_spawn_" + System.Guid.NewGuid()), true);
                var em = new Belnozo.Entities.EntityManager(eCand, items, 99, null);
                var player = new Belnozo.Core.Player { Position = where };
                var seen = new HashSet<Belnozo.Entities.Mob>();
                int inThisSeed = 0;
                // Runs 25 batches; each batch updates the manager one second at a time, at most 30
                // times, and stops early once 40 mobs exist, then clears them.
                for (int batch = 0; batch < 25; batch++)
                {
                    for (int guard = 0; guard < 30 && em.Mobs.Count < 40; guard++)
                    {
                        em.Update(1f, player);
                        foreach (var m in em.Mobs)
                        {
                            // The set keeps each mob from being counted or checked twice while it
                            // stays alive across updates.
                            if (!seen.Add(m)) continue;
                            inThisSeed++;
                            // A mob's column is the floor of its position, so x = -0.3 maps to
                            // column -1.
                            int x = (int)MathF.Floor(m.Position.X), z = (int)MathF.Floor(m.Position.Z);
                            if (eCand.Generator.IsRiver(x, z) || eCand.Generator.IsLake(x, z))
                            {
                                clean = false;
                                Console.WriteLine($"    seed {seed}: a creature spawned at ({x},{z}), which is water");
                            }
                        }
                    }
                    em.ClearMobs();
                }
                sites++;
                found += inThisSeed;
                Console.WriteLine($"    seed {seed}: player stood by a river at ({wx},{wz}); {inThisSeed} wild creatures spawned nearby");
            }
            Console.WriteLine($"    {found} wild spawns audited over {sites} of {Seeds.Length} seeds with a river found nearby [gate: 0 in water]");
            // Passing also needs at least one river site and at least one spawn, so a run that
            // audited nothing fails.
            return clean && sites > 0 && found > 0;
        }
    }
    /// <summary>
    /// Matches a lake whose depression index equals d.
    /// </summary>
    private sealed class LakeOfDepression
    {
        public int d;
        public LakeOfDepression() {}
        internal bool Matches(LakeWater l) => l.Depression == d;
    }
    /// <summary>
    /// Accumulates, over the seeds passed to SweepSeed, bend, mouth and lowered-lake counts plus
    /// checks on lake rims, settlement keep-outs, basin raises and segment levels.
    /// </summary>
    private sealed class BendSweep
    {
        public List<int> swept;
        public int totalBends, totalMouths, totalLakesLowered, lakesSurviving, rimIncisionViolations;
        public int columnsChecked, columnViolations, raiseChecked, raiseViolations, raiseUnclaimed;
        public int levelChecked, monotoneBreaks;
        /// <summary>
        /// Builds uncached drainage and network for the seed over a VillageWindow half extent, then
        /// tallies stats and runs three checks against them.
        /// </summary>
        internal void SweepSeed(int seed)
        {
            swept.Add(seed);
            var gen = new TerrainGenerator(seed);
            var nw = gen.NetworkLandform;
            var options = DrainageBuildOptions.Default;
            options.HalfExtent = VillageWindow;
            var d0 = DrainageCache.BuildUncached(gen, WorldRings.Snapshot, nw, options);
            var net = RiverNetworkCache.BuildUncached(d0, gen, WorldRings.Snapshot, 0,
                SitingContext.NoLayouts);
            var s = net.Stats;
            totalBends += s.BendsPlaced;
            totalMouths += s.BendMouthEndings + s.BendLagoonMouthEndings;
            totalLakesLowered += s.LakesLoweredForAVillage;
            // A lake that stays a lake after the build may have settled to a yield level; lowering
            // it by more than 18 below its drainage level counts as a rim violation.
            for (int d = 0; d < net.Depressions.Length && d < d0.Depressions.Length; d++)
                if (d0.Depressions[d].Kind == DepressionKind.Lake && net.Depressions[d].Kind == DepressionKind.Lake)
                {
                    lakesSurviving++;
                    int level = s.YieldLevels.TryGetValue(d, out int settled) ? settled : d0.Depressions[d].Level;
                    if (d0.Depressions[d].Level - level > 18) rimIncisionViolations++;
                }
            // Sites are scanned over 31 by 31 slots, from -15 to 15 on each axis.
            var sites = new Features.SettlementSites(seed, gen.LandformSampler, gen.Isles,
                true, SitingContext.NoLayouts, null, null, true, null, null);
            int sweepRadius = 15;
            for (int cz = -sweepRadius; cz <= sweepRadius; cz++)
                for (int cx = -sweepRadius; cx <= sweepRadius; cx++)
                {
                    var slot = sites.In(cx, cz);
                    if (slot is not Features.SettlementSite site) continue;
                    // Columns are sampled on a 4-block grid inside a disc one block smaller than
                    // KeepOut; with KeepOut 40.7, rh is 39 and offset (36,16) is skipped because
                    // 1552 exceeds 1521.
                    int rh = (int)MathF.Floor(site.KeepOut) - 1;
                    int rHard = (int)MathF.Floor(Features.VillageFootprint.RHard(site, SitingContext.NoLayouts.Layouts));
                    for (int oz = -rh; oz <= rh; oz += 4)
                        for (int ox = -rh; ox <= rh; ox += 4)
                        {
                            if (ox * ox + oz * oz > rh * rh) continue;
                            int X = site.X + ox, Z = site.Z + oz;
                            var w = net.Sample(X, Z);
                            columnsChecked++;
                            // Submerged channel, lake or estuary water inside the disc is a
                            // violation unless it is flagged as an inlet or sea reach.
                            if (w.Clearance < 0f && (w.Flags & (WaterFlags.Channel | WaterFlags.Lake | WaterFlags.Estuary)) != 0
                                && (w.Flags & (WaterFlags.Inlet | WaterFlags.SeaReach)) == 0)
                            {
                                columnViolations++;
                                if (Environment.GetEnvironmentVariable("BW_V1_DIAG") == "1" && columnViolations <= 15)
                                    Console.WriteLine($"    [diag] seed {seed} site ({site.X},{site.Z}) KeepOut {site.KeepOut:0} "
                                        + $"at ({X},{Z}) dist {MathF.Sqrt(ox * ox + oz * oz):0} flags {w.Flags} clearance {w.Clearance:0.0}");
                            }
                            // Inside the smaller hard radius, a column whose nearest lattice node
                            // belongs to a raised basin must be claimed by the keep-out table.
                            if (ox * ox + oz * oz <= rHard * rHard)
                            {
                                raiseChecked++;
                                int flat = d0.Lattice.Nearest(X, Z);
                                short dFlat = d0.DepId[flat];
                                if (dFlat >= 0 && net.BasinRaiseLevel[dFlat] != 0)
                                {
                                    raiseViolations++;
                                    slot = net.KeepOutAt(X, Z);
                                    if (slot is null)
                                    {
                                        raiseUnclaimed++;
                                        if (raiseUnclaimed <= 5) Console.WriteLine($"    [diag] seed {seed} site ({site.X},{site.Z}) rHard {rHard} KeepOut {site.KeepOut:0}: "
                                            + $"({X},{Z}) at {MathF.Sqrt(ox * ox + oz * oz):0} sits over a raised basin and the keep-out table does not claim it");
                                    }
                                }
                            }
                        }
                }
            // Only neighbouring entries in the segment array that share a course are compared; a
            // break is a segment starting higher than the previous one ended.
            for (int i = 1; i < net.Segments.Length; i++)
            {
                var a = net.Segments[i - 1]; var b = net.Segments[i];
                if (a.Course != b.Course) continue;
                levelChecked++;
                if (b.SA > a.SB) monotoneBreaks++;
            }
        }
        internal bool PlacedBends() => totalBends >= 3;
        /// <summary>
        /// Passes trivially when no bends were placed.
        /// </summary>
        internal bool EndedInMouths() => totalMouths >= 1 || totalBends == 0;
        internal bool LoweredALake() => totalLakesLowered >= 1;
        internal bool KeptOutOfSites() => columnsChecked > 0 && columnViolations == 0;
        /// <summary>
        /// Requires at least one raised basin under a site, so a sweep that never met one fails.
        /// </summary>
        internal bool ClaimedRaises() => raiseViolations > 0 && raiseUnclaimed == 0;
        /// <summary>
        /// Passes when no neighbouring pair shared a course.
        /// </summary>
        internal bool LevelsMonotone() => levelChecked == 0 || monotoneBreaks == 0;
        internal bool RimsIntact() => lakesSurviving > 0 && rimIncisionViolations == 0;
    }
    /// <summary>
    /// Matches a lake by its basin's Id.
    /// </summary>
    private sealed class LakeOfBasin
    {
        public Depression basin;
        internal bool Matches(LakeWater l) => l.Depression == basin.Id;
    }
    /// <summary>
    /// Matches a lake by its basin's Id.
    /// </summary>
    private sealed class LakeOfFlatBasin
    {
        public Depression basin;
        internal bool Matches(LakeWater l) => l.Depression == basin.Id;
    }
    /// <summary>
    /// Lazily generated chunk cache for rim surveys; entries are never evicted.
    /// </summary>
    private sealed class RimChunks
    {
        public Dictionary<(int, ChunkPos), Chunk> chunks;
        /// <summary>
        /// FloorDiv keeps negative coordinates in the right chunk: x = -1 lands in chunk -1 at
        /// local 31.
        /// </summary>
        internal BlockType BlockAt(TerrainGenerator generator, int x, int y, int z)
        {
            var cp = new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32));
            if (!chunks.TryGetValue((generator.Seed, cp), out var chunk))
            { chunk = new Chunk(cp); generator.Generate(chunk); chunks[(generator.Seed, cp)] = chunk; }
            return chunk.Get(x - cp.X * 32, y - cp.Y * 32, z - cp.Z * 32);
        }
    }
    /// <summary>
    /// Surveys the rim of one lake at a time, collecting columns below lake level, sampled rim
    /// points and raised columns outside any carving corridor.
    /// </summary>
    private sealed class RimSweep
    {
        public RiverNetwork network;
        public TerrainGenerator generator;
        public object gate;
        public long sweptHere;
        public List<(int X, int Z, int Bx, int Bz, int Level, int Natural)> lows;
        public List<(int Lake, int Bx, int Bz, int Sx, int Sz, int Level)> spread;
        public List<(int X, int Z, int Level, int Natural, int Surface)> carvedDams;
        public long outsideCorridor;
        public RimChunks cache;
        public Func<int, int, int, BlockType> surveyBlock;
        public Func<int, int, int, BlockType> worldBlock;
        internal void SweepLake(int li)
        {
            var l = network.Lakes[li];
            // Lakes with no wet cells have no rim to check.
            if (l.WetCells == 0) return;
            var rim = new List<(int, int, int, int)>();
            LakeRimColumns(network, in l, rim);
            if (rim.Count == 0) return;
            var localLows = new List<(int, int, int, int, int, int)>();
            var localDams = new List<(int, int, int, int, int)>();
            long localOutside = 0;
            foreach (var (X, Z, Bx, Bz) in rim)
            {
                int n = generator.NaturalHeight(X, Z);
                // A rim column whose natural height is below the lake level is recorded as a low
                // point.
                if (n < l.Level) localLows.Add((X, Z, Bx, Bz, l.Level, n));
                var s = network.Sample(X, Z);
                // A column lies outside the corridor when it has no segment, its clearance is not
                // below 48 (this also catches NaN), or both ends of its segment sit at or above
                // the lake level.
                if (s.Segment < 0 || !(s.Clearance < 48f)
                    || Math.Min(network.Segments[s.Segment].SA, network.Segments[s.Segment].SB) >= l.Level)
                {
                    localOutside++;
                    int natural = generator.LandformHeight(X, Z);
                    // Outside the corridor, a natural height more than 3 above the landform height
                    // is recorded as a dam.
                    if (n - natural > 3) localDams.Add((X, Z, l.Level, n, natural));
                }
            }
            var localSpread = new List<(int, int, int, int, int, int)>();
            // Every 64th rim column is kept as a spread sample, starting with the first.
            for (int k = 0; k < rim.Count; k += 64) localSpread.Add((li, rim[k].Item1, rim[k].Item2, rim[k].Item3, rim[k].Item4, l.Level));
            // Results are built in locals and merged in one locked step, so several lakes can be
            // swept at once.
            lock (gate) { sweptHere += rim.Count; lows.AddRange(localLows); spread.AddRange(localSpread); carvedDams.AddRange(localDams); outsideCorridor += localOutside; }
        }
        /// <summary>
        /// Both block readers go through the same chunk cache and generator.
        /// </summary>
        internal BlockType SurveyBlockAt(int bx, int by, int bz) => cache.BlockAt(generator, bx, by, bz);
        internal BlockType WorldBlockAt(int bx, int by, int bz) => cache.BlockAt(generator, bx, by, bz);
    }
    /// <summary>
    /// Lazily generated chunk cache for bank surveys, keyed by seed and chunk position.
    /// </summary>
    private sealed class BankChunks
    {
        public Dictionary<(int, ChunkPos), Chunk> chunks;
        internal BlockType BlockAt(TerrainGenerator generator, int x, int y, int z)
        {
            var cp = new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32));
            if (!chunks.TryGetValue((generator.Seed, cp), out var chunk))
            { chunk = new Chunk(cp); generator.Generate(chunk); chunks[(generator.Seed, cp)] = chunk; }
            return chunk.Get(x - cp.X * 32, y - cp.Y * 32, z - cp.Z * 32);
        }
    }
    /// <summary>
    /// Classifies each rim column of a lake by its natural height against the lake level, the
    /// column one step further out, and the landform beneath it.
    /// </summary>
    private sealed class BankSweep
    {
        public RiverNetwork network;
        public TerrainGenerator generator;
        public ConcurrentBag<(int X, int Z, int Bx, int Bz, int Natural, int Level)> spread;
        public ConcurrentBag<(int X, int Z, int Bx, int Bz, int Natural, int Lifted, int Under, (int Level, bool Intended) Lift)> raised;
        public long evaluatedHere, slotsHere, riverHere, floorHere;
        public BankChunks cache;
        public Func<int, int, int, BlockType> blockAt;
        internal void SweepLake(int li)
        {
            var l = network.Lakes[li];
            if (l.WetCells == 0) return;
            var rim = new List<(int X, int Z, int Bx, int Bz)>();
            LakeRimColumns(network, in l, rim);
            long e = 0, slots = 0, river = 0, floor = 0;
            for (int k = 0; k < rim.Count; k++)
            {
                var (X, Z, Bx, Bz) = rim[k];
                // The step from the basin cell to the rim column gives the outward direction used
                // to probe one and two steps beyond the rim.
                int dx = X - Bx, dz = Z - Bz;
                int natural = generator.NaturalHeight(X, Z), outside = generator.NaturalHeight(X + dx, Z + dz);
                e++;
                // A slot is a rim at least one above the lake level with a dip of two or more just
                // outside and a rise of two after it; for level 100, heights 103, 101, 103
                // qualify.
                if (natural >= l.Level + 1 && outside <= natural - 2 && generator.NaturalHeight(X + 2 * dx, Z + 2 * dz) >= outside + 2) slots++;
                if (k % 64 == 0)
                {
                    spread.Add((X, Z, Bx, Bz, natural, (int)l.Level));
                }
                int land = generator.LandformHeight(X, Z);
                // A natural height above the landform means the column was built up.
                bool overWater = natural > land;
                if (overWater)
                {
                    // A finite crest means a river bank term claims the column; otherwise a basin
                    // raise above the landform does; anything left is recorded with whether its
                    // lift looks intended.
                    network.CollectDryBankTerms(X, Z, out _, out float crest, out _, out _);
                    if (crest > float.NegativeInfinity) river++;
                    else if (network.BasinRaise(X, Z) > land) floor++;
                    else raised.Add((X, Z, Bx, Bz, natural, land, outside, (l.Level, natural >= l.Level + 1 && outside <= l.Level)));
                }
            }
            // Per-lake tallies are added atomically, so lakes can be swept in parallel.
            Interlocked.Add(ref evaluatedHere, e);
            Interlocked.Add(ref slotsHere, slots);
            Interlocked.Add(ref riverHere, river);
            Interlocked.Add(ref floorHere, floor);
        }
        internal BlockType BlockAt(int bx, int by, int bz) => cache.BlockAt(generator, bx, by, bz);
    }
    /// <summary>
    /// Lazily generated chunk cache for mouth surveys, keyed by seed and chunk position.
    /// </summary>
    private sealed class MouthChunks
    {
        public Dictionary<(int, ChunkPos), Chunk> chunks;
        internal BlockType BlockAt(TerrainGenerator generator, int x, int y, int z)
        {
            var cp = new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32));
            if (!chunks.TryGetValue((generator.Seed, cp), out var chunk))
            { chunk = new Chunk(cp); generator.Generate(chunk); chunks[(generator.Seed, cp)] = chunk; }
            return chunk.Get(x - cp.X * 32, y - cp.Y * 32, z - cp.Z * 32);
        }
    }
    /// <summary>
    /// Walks outward from each river segment to the first dry column on either side and checks it
    /// against the highest neighbouring water surface.
    /// </summary>
    private sealed class MouthSweep
    {
        public RiverNetwork network;
        public int margin;
        public (int, int)[] offsets;
        public TerrainGenerator generator;
        public ConcurrentBag<(int X, int Z, int Bx, int Bz, int Surface, int Natural)> lows;
        public ConcurrentBag<(int Seg, int X, int Z, int Bx, int Bz, int Surface)> picks;
        public long swept;
        public MouthChunks cache;
        public Func<int, int, int, BlockType> blockAt;
        /// <summary>
        /// Returns the same set it was given, cleared for this segment, so one set can serve
        /// successive calls.
        /// </summary>
        internal HashSet<long> SweepSegment(int si, ParallelLoopState state, HashSet<long> seen)
        {
            var seg = network.Segments[si];
            float llx = seg.BX - seg.AX, llz = seg.BZ - seg.AZ;
            float llen = MathF.Sqrt(llx * llx + llz * llz);
            // Segments shorter than 0.001 have no direction and are skipped without clearing the
            // set.
            if (llen < 1e-3f) return seen;
            seen.Clear();
            // The unit normal is the segment direction turned a quarter turn, so a side of -1 or
            // +1 picks a bank.
            float nx = -llz / llen, nz = llx / llen;
            long localSwept = 0;
            // Segments starting more than 12000 out on either axis begin with overReach set, so
            // they add no picks.
            bool overReach = MathF.Abs(seg.AX) > 12000f || MathF.Abs(seg.AZ) > 12000f;
            for (float t = 0f; t <= llen; t++)
            {
                float cx = seg.AX + llx * t / llen, cz = seg.AZ + llz * t / llen;
                for (int side = -1; side <= 1; side += 2)
                    for (int d = 0; d <= seg.Width + 4; d++)
                    {
                        int X = (int)MathF.Round(cx + nx * side * d), Z = (int)MathF.Round(cz + nz * side * d);
                        if (Math.Abs(X) > margin || Math.Abs(Z) > margin) break;
                        var w = network.Sample(X, Z);
                        // Submerged columns are stepped over; the ray continues until it reaches
                        // dry ground.
                        if (w.Clearance < 0f) continue;
                        // The key packs X into the high 32 bits and Z as unsigned into the low
                        // bits, so a negative Z cannot bleed into X; lakes and columns already
                        // visited end the ray.
                        if ((w.Flags & WaterFlags.Lake) != 0 || !seen.Add(((long)X << 32) | (uint)Z)) break;
                        int ds = -1, bx = 0, bz = 0;
                        // Finds the highest surface among submerged neighbours at the given
                        // offsets, starting from -1.
                        foreach (var (ox, oz) in offsets)
                        {
                            var o = network.Sample(X + ox, Z + oz);
                            if (o.Clearance >= 0f || o.Surface <= ds) continue;
                            ds = o.Surface; bx = X + ox; bz = Z + oz;
                        }
                        // Surfaces of 92 or lower, or no water neighbour at all, end the ray
                        // without a check.
                        if (ds <= 92) break;
                        localSwept++;
                        int nat = generator.NaturalHeight(X, Z);
                        // A dry column whose natural height is below the nearby surface is
                        // recorded as a low.
                        if (nat < ds) lows.Add((X, Z, bx, bz, ds, nat));
                        else
                        {
                            if (overReach) break;
                            // At most one pick is taken per segment; the flag then stops further
                            // picks.
                            picks.Add((si, X, Z, bx, bz, ds));
                            overReach = true;
                        }
                        // Only the first dry column on each ray is examined.
                        break;
                    }
            }
            Interlocked.Add(ref swept, localSwept);
            return seen;
        }
        internal BlockType BlockAt(int bx, int by, int bz) => cache.BlockAt(generator, bx, by, bz);
    }
    /// <summary>
    /// Helpers for choosing falls that are spread apart, grouped by course.
    /// </summary>
    private sealed class FallPicks
    {
        public Dictionary<int, List<RiverFall>> byCourse;
        public List<RiverFall> picks;
        public Func<RiverFall, (RiverFall, float)> withGap;
        /// <summary>
        /// Returns the smallest distance to another fall on the same course, ignoring falls within
        /// 0.01 of this one, or float.MaxValue when there is none.
        /// </summary>
        internal float GapToNeighbour(RiverFall f)
        {
            float g = float.MaxValue;
            foreach (var o in byCourse[f.Course])
            {
                float d = MathF.Sqrt(Sq(o.X - f.X) + Sq(o.Z - f.Z));
                if (d > 1e-2f) g = MathF.Min(g, d);
            }
            return g;
        }
        /// <summary>
        /// A fall is far when no pick lies within 128 on both axes, a square test rather than a
        /// circle.
        /// </summary>
        internal bool FarFromPicks(RiverFall f) => !picks.Any(p => MathF.Abs(p.X - f.X) < 128f && MathF.Abs(p.Z - f.Z) < 128f);
        internal (RiverFall, float) WithGap(RiverFall f) => (f, GapToNeighbour(f));
    }
    /// <summary>
    /// Lazily generated chunk cache for strait surveys; fours holds the neighbour offsets used by
    /// the strait sweep.
    /// </summary>
    private sealed class StraitChunks
    {
        public Dictionary<(int, ChunkPos), Chunk> chunks;
        public (int, int)[] fours;
        internal BlockType BlockAt(TerrainGenerator generator, int x, int y, int z)
        {
            var cp = new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32));
            if (!chunks.TryGetValue((generator.Seed, cp), out var chunk))
            { chunk = new Chunk(cp); generator.Generate(chunk); chunks[(generator.Seed, cp)] = chunk; }
            return chunk.Get(x - cp.X * 32, y - cp.Y * 32, z - cp.Z * 32);
        }
    }
    /// <summary>
    /// For each inlet, looks for sharp water steps between different courses that no fall explains.
    /// </summary>
    private sealed class StraitSweep
    {
        public Drainage d;
        public RiverNetwork network;
        public object gate;
        public int straitsSwept, straitsWithWater;
        public long pairs;
        public int steps;
        public List<(int, int, int, int, int, int)> found;
        public TerrainGenerator generator;
        public StraitChunks cache;
        internal void SweepInlet(int ii)
        {
            var nodes = d.NodesOf(d.Inlets[ii]);
            if (nodes.Length == 0) return;
            long localPairs = 0; int localSteps = 0; bool localWater = false;
            var localFound = new List<(int, int, int, int, int, int)>();
            foreach (int id in nodes)
            {
                int nx = d.Lattice.WorldX(id), nz = d.Lattice.WorldZ(id);
                // Each node is sampled on a 4-block grid over a 65-block square, 17 by 17 points.
                for (int z = nz - 32; z <= nz + 32; z += 4)
                    for (int x = nx - 32; x <= nx + 32; x += 4)
                    {
                        var s = network.Sample(x, z);
                        if (s.Clearance >= 0f || s.Surface < 0 || s.Segment < 0) continue;
                        localWater = true;
                        foreach (var (ox, oz) in cache.fours)
                        {
                            var o = network.Sample(x + ox, z + oz);
                            // Only neighbours with a lower water surface are compared, so each
                            // pair is counted once, from its higher side.
                            if (o.Clearance >= 0f || o.Surface < 0 || o.Segment < 0 || s.Surface <= o.Surface) continue;
                            var a = network.Segments[s.Segment];
                            var b = network.Segments[o.Segment];
                            if (a.Course == b.Course) continue;
                            localPairs++;
                            // A drop of more than 2 is a step unless either segment carries a fall
                            // flag or a fall lies within 2 of either column.
                            if (s.Surface - o.Surface > 2 && (a.Flags & (SegmentFlags.FallAtStart | SegmentFlags.FallAtEnd)) == 0
                                && (b.Flags & (SegmentFlags.FallAtStart | SegmentFlags.FallAtEnd)) == 0
                                && !network.FallWithin(x, z, 2f) && !network.FallWithin(x + ox, z + oz, 2f))
                            {
                                localSteps++;
                                localFound.Add((x, z, x + ox, z + oz, s.Surface, o.Surface));
                            }
                        }
                    }
            }
            // Per-inlet tallies merge under the lock so inlets can be swept in parallel.
            lock (gate) { straitsSwept++; if (localWater) straitsWithWater++; pairs += localPairs; steps += localSteps; found.AddRange(localFound); }
        }
        /// <summary>
        /// Scans downward from hi + 4 to lo - 4 and returns the first water block's height, or -1.
        /// </summary>
        internal int WaterTop(int x, int z, ref WaterTopScan scan)
        {
            for (int y = scan.hi + 4; y >= scan.lo - 4; y--)
                if (cache.BlockAt(generator, x, y, z) == BlockType.Water) return y;
            return -1;
        }
        /// <summary>
        /// Memoizes the scan per column, including -1 results, in the scan's table.
        /// </summary>
        internal int CachedWaterTop(int x, int z, ref WaterTopScan scan) => scan.tops.TryGetValue((x, z), out var t) ? t : scan.tops[(x, z)] = WaterTop(x, z, ref scan);
    }
    private sealed partial class SiteRiverWalk
    {
        public RiverNetwork network;
        public int layer0;
        public TerrainGenerator generator;
        public int walked, layer1, outsideWater, insideWater;
        public string first;
        /// <summary>
        /// A river counts as near when it lies within KeepOut plus 96 of the site centre.
        /// </summary>
        internal bool RiverNearSite(Features.SettlementSite s) => network.RiverWithin(s.X, s.Z, s.KeepOut + 96f);
    }
}
