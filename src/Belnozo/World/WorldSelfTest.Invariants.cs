/*
 * Runs a suite of headless world checks and reports whether all of them held. Each check is a
 * lambda returning true or false, handed to Check with a label and the shared ok flag by
 * reference; RunInvariants returns that flag after every check has run. The checks cover map
 * surveys, chunk meshing, the remesh request state machine, block and sky light propagation,
 * column refresh, biome search and biome rules, terrain report logging, and structure placement
 * under rotation. BiomeRules is process-wide state: one check resets it before searching, and
 * another adopts an edited library and resets it in a finally block so later checks see the
 * default rules.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>--selftest: build the world headlessly and assert its invariants.</summary>
public static partial class WorldSelfTest
{
    /// <summary>
    /// Runs every check in sequence; no check can stop the later ones, because the method has no
    /// early return and only the lambdas return early.
    /// </summary>
    public static bool RunInvariants()
    {
        // Starts true and is passed by reference into each Check call; the method's result is
        // whatever this flag holds once the last check has run.
        bool ok = true;
        Check("the map surveys sea, land, rivers, roads and villages", ref ok, () =>
        {
            // Everything the map paints must mesh as a plain opaque cube.
            foreach (var type in new[] { BlockType.WoolBlue, BlockType.ClothBolt, BlockType.Plaster, BlockType.Stone,
                                         BlockType.Thatch, BlockType.Eye, BlockType.LeavesOak, BlockType.Cobble })
            {
                // A type that is non-opaque, or is ground cover, fails the check at once, and the
                // offending type is printed.
                if (!Blocks.IsOpaque(type) || Blocks.IsGroundCover(type))
                {
                    Console.WriteLine($"    the map paints with {type}, which is not an opaque cube");
                    return false;
                }
            }
            // Repeats the opaque-cube test for the wall and roof block of every biome's build
            // style, so a biome whose village buildings use a non-cube block fails here before any
            // survey is built.
            foreach (Biome biome in Enum.GetValues<Biome>())
            {
                var style = BuildStyle.ForBiome(biome);
                foreach (var type in new[] { style.Wall, style.Roof })
                {
                    if (!Blocks.IsOpaque(type) || Blocks.IsGroundCover(type))
                    {
                        Console.WriteLine($"    {biome}'s build style paints {type}, which is not an opaque cube");
                        return false;
                    }
                }
            }
            // Each biome's surface block is what a land cell shows on the map, so it must pass the
            // same opaque, non-ground-cover test.
            foreach (Biome biome in Enum.GetValues<Biome>())
            {
                var surface = Biomes.Get(biome).Surface;
                if (!Blocks.IsOpaque(surface) || Blocks.IsGroundCover(surface))
                {
                    Console.WriteLine($"    {biome}'s surface {surface} would not mesh on the map");
                    return false;
                }
            }

            // Search outward ring by ring for one survey that holds everything at once.
            var gen = new TerrainGenerator(1721463370);
            // Stays null until a candidate survey holds sea, land, a river, a road and a village
            // together; foundX and foundZ keep the world origin it was built at so it can be
            // surveyed again later.
            MapSurvey? found = null;
            int foundX = 0, foundZ = 0;
            // Walks square rings of candidate offsets outward from ring 0 to ring 24; every loop
            // condition also tests found, so the search stops at the first survey that qualifies.
            for (int ring = 0; found is null && ring <= 24; ring++)
                for (int rz = -ring; rz <= ring && found is null; rz++)
                    for (int rx = -ring; rx <= ring && found is null; rx++)
                    {
                        // Keeps only cells on the ring's perimeter (Chebyshev distance equal to
                        // ring): ring 0 visits one cell, ring 1 visits 8, ring 2 visits 16, and no
                        // cell is visited twice across rings.
                        if (Math.Max(Math.Abs(rx), Math.Abs(rz)) != ring) continue;
                        // Candidates sit 700 blocks apart around (-620, -468); for example rx = 1,
                        // rz = -1 gives x = 80, z = -1168.
                        int x = -620 + rx * 700;
                        int z = -468 + rz * 700;
                        // Starts with a 128-cell survey at stride 16 and, while it has no village,
                        // doubles the size to 256, 512 and 1024; once 1024 is tried, the next
                        // doubling fails the size test, so at most three larger surveys are built
                        // per candidate.
                        var survey = new MapSurvey(gen, x, z, 128, 16);
                        for (int size = 256; survey.Villages.Count == 0 && size <= 1024; size *= 2)
                            survey = new MapSurvey(gen, x, z, size, 16);
                        // A cell counts as sea only when its cover is WoolBlue; every other cover
                        // counts as land.
                        int seaCells = 0, landCells = 0;
                        for (int cz = 0; cz < survey.Cells; cz++)
                            for (int cx = 0; cx < survey.Cells; cx++)
                            {
                                if (survey.CoverAt(cx, cz) == BlockType.WoolBlue) seaCells++;
                                else landCells++;
                            }
                        // All five features must be present in the same survey for the candidate
                        // to be kept.
                        if (seaCells != 0 && landCells != 0 && survey.RiverCells != 0
                            && survey.RoadCells != 0 && survey.Villages.Count != 0)
                        {
                            found = survey;
                            foundX = x;
                            foundZ = z;
                        }
                    }
            // Null here means all 2401 candidate positions in the 49 by 49 square failed.
            if (found is null)
            {
                Console.WriteLine("    no spot within the search spiral holds sea, land, a river, a road and a village at once");
                return false;
            }

            var map = found;
            Console.WriteLine($"    picked ({foundX},{foundZ}) on seed 1721463370: surveyed {map.Cells} cells " +
                              $"at stride 16, {map.Villages.Count} village(s) on it");
            // Fewer than two layers means the surveyed heights show no relief.
            if (map.Layers < 2)
            {
                Console.WriteLine($"    the survey came out {map.Layers} layers tall - no relief at all");
                return false;
            }

            // Sea and land are counted over the picked survey with the same WoolBlue rule the
            // search used, and each missing feature below gets its own message.
            int sea = 0, land = 0;
            for (int z = 0; z < map.Cells; z++)
                for (int x = 0; x < map.Cells; x++)
                {
                    if (map.CoverAt(x, z) == BlockType.WoolBlue) sea++;
                    else land++;
                }
            if (sea == 0 || land == 0)
            {
                Console.WriteLine($"    a coastal survey found sea={sea} land={land} - one of them is missing");
                return false;
            }
            if (map.RiverCells == 0)
            {
                Console.WriteLine("    no river reached the map - the coarse survey missed them all");
                return false;
            }
            if (map.RoadCells == 0)
            {
                Console.WriteLine("    no road reached the map, though the planner lays them here");
                return false;
            }
            if (map.Villages.Count == 0)
            {
                Console.WriteLine("    no settlement reached the map, though the planner sites them here");
                return false;
            }

            // Counts the cells whose TreeAt is true; a survey with no such cell fails.
            int trees = 0;
            for (int z = 0; z < map.Cells; z++)
                for (int x = 0; x < map.Cells; x++)
                {
                    if (map.TreeAt(x, z)) trees++;
                }
            if (trees == 0)
            {
                Console.WriteLine("    a forested coast surveyed treeless - the woods never reached the map");
                return false;
            }
            if (map.BiomeRegions.Count == 0)
            {
                Console.WriteLine("    no biome region earned a name on a map this varied");
                return false;
            }

            // Zoom onto the first village: its buildings must show up close.
            var (villageX, villageZ, _, _) = map.Villages[0];
            // Converts a grid cell to world blocks as origin plus cell times stride; for example,
            // with an origin of -620, cell 10 at stride 16 lands on -460.
            int worldX = map.OriginX + villageX * map.Stride;
            int worldZ = map.OriginZ + villageZ * map.Stride;
            // The close survey is centred in scale on the village at stride 4, four times finer
            // than the stride-16 map, so individual buildings can register.
            var close = new MapSurvey(gen, worldX, worldZ, 128, 4);
            if (close.Buildings.Count == 0)
            {
                Console.WriteLine("    zoomed onto a village, the map found none of its buildings");
                return false;
            }

            // The same ground surveyed twice must come out the same.
            var again = new MapSurvey(gen, foundX, foundZ, map.Cells, 16);
            // Rebuilds the picked survey from the same generator, origin, size and stride, then
            // requires top height and cover to match in every cell; this uses map.Cells, which may
            // be larger than 128 if the size was doubled.
            for (int z = 0; z < map.Cells; z++)
                for (int x = 0; x < map.Cells; x++)
                {
                    if (map.TopAt(x, z) != again.TopAt(x, z) || map.CoverAt(x, z) != again.CoverAt(x, z))
                    {
                        Console.WriteLine($"    two surveys of the same ground disagree at ({x},{z})");
                        return false;
                    }
                }
            return true;
        });

        // Paints one block into a 1×1×1 MicroCanvas and meshes it with the canvas's own
        // neighbourhood.
        Check("ground-free model builds with a sole", ref ok, () =>
        {
            var c = new MicroCanvas(1, 1, 1);
            c.Set(16, 0, 16, BlockType.Fur);
            c.SoleChunk.MarkGenerated();
            var m = ChunkMesher.Build(c.SoleChunk, c.NeighborhoodOf(0, 0, 0));
            // Each quad face takes six indices (two triangles), so dividing the index count by six
            // gives the face count; a lone block must keep all six faces, including its bottom.
            int n = m.OpaqueIndices.Length / 6;
            if (n != 6) { Console.WriteLine($"    a model's bottom block meshed {n} faces, not 6 - no sole"); return false; }
            // The world's own floor is y=0, and the block sitting on it loses its
            // bottom face. The sole is for the freestanding model, not the ground.
            var ch = new Chunk(new ChunkPos(0, 0, 0));
            ch.Raw[Chunk.Index(16, 0, 16)] = BlockType.Fur;
            ch.MarkGenerated();
            // A bare chunk at the origin with an empty 27-slot neighbourhood marks a world-floor
            // block at y = 0, and that block must drop its bottom face and mesh only five.
            int floored = ChunkMesher.Build(ch, new Neighborhood(new Chunk[27], 0, true)).OpaqueIndices.Length / 6;
            if (floored != 5)
            {
                Console.WriteLine($"    a world-floor block meshed {floored} faces, not 5");
                return false;
            }
            return true;
        });

        Check("mesher emits one colour per block type", ref ok, () =>
        {
            // Visits the last ten block types, or fewer when Blocks.Count is small, and never
            // reaches type 0; with Count = 40 it tests 39 down to 30.
            for (int t = Blocks.Count - 1; t >= Math.Max(1, Blocks.Count - 10); t--)
            {
                var type = (BlockType)t;
                // Non-opaque types are skipped because they do not take part in the per-vertex
                // colour check.
                if (!Blocks.IsOpaque(type)) continue;
                var chunk = new Chunk(new ChunkPos(0, 0, 0));
                chunk.Raw[Chunk.Index(4, 4, 4)] = type;
                chunk.MarkGenerated();
                var mesh = ChunkMesher.Build(chunk, new Neighborhood(new Chunk[27], 0, true));
                if (mesh.OpaqueVertices.Length == 0)
                    return false;
                foreach (var v in mesh.OpaqueVertices)
                {
                    // Every opaque vertex must decode through BlockOf back to the type that
                    // produced it; one vertex with another type fails the check.
                    if (ChunkMesher.BlockOf(v) != t)
                        return false;
                }
            }
            return true;
        });

        Check("the fire plant meshes as a crossed double-slab", ref ok, () =>
        {
            var chunk = new Chunk(new ChunkPos(0, 0, 0));
            chunk.Raw[Chunk.Index(4, 4, 4)] = BlockType.FlowerRed;
            chunk.MarkGenerated();
            var mesh = ChunkMesher.Build(chunk, new Neighborhood(new Chunk[27], 0, true));
            // Eight vertices means two crossed quads sharing vertices, not a cube's 24.
            if (mesh.OpaqueVertices.Length != 8) return false;
            // Four quads, both windings - it reads every way round.
            if (mesh.OpaqueIndices.Length != 24) return false;
            bool lower = false, upper = false;
            foreach (var v in mesh.OpaqueVertices)
            {
                // Reads the 6-bit y field at bits 6 to 11 of the packed vertex; the plant at y = 4
                // must have vertices at 4 and at 5, so its quads span the full block height.
                uint y = (v >> 6) & 63u;
                if (y == 4u) lower = true;
                if (y == 5u) upper = true;
            }
            if (!lower || !upper) return false; // two slabs, not one

            // A plain cube still meshes as six faces.
            var cover = new Chunk(new ChunkPos(0, 0, 0));
            cover.Raw[Chunk.Index(4, 4, 4)] = BlockType.Stone;
            cover.MarkGenerated();
            var ground = ChunkMesher.Build(cover, new Neighborhood(new Chunk[27], 0, true));
            // A stone cube must keep 4 vertices and 6 indices per face: 24 vertices and 36 indices
            // in total.
            return ground.OpaqueVertices.Length == 24 && ground.OpaqueIndices.Length == 36;
        });

        // Drives the remesh state pair directly, where s is the chunk's mesh state and r counts a
        // deferred request.
        Check("mid-mesh remesh requests are not lost", ref ok, () =>
        {
            // No GL context - exercise the same core the public method uses.
            int s = 4, r = 0;
            // State 4 goes to 2 on a request, with nothing deferred.
            VoxelWorld.RequestRemesh(ref s, ref r);           // idle: mesh now
            if (s != 2 || r != 0) return false;

            s = 3; r = 0;
            // While s is 3 a request leaves the state alone and sets r to 1 instead.
            VoxelWorld.RequestRemesh(ref s, ref r);           // building: deferred
            if (s != 3) return false;
            if (r != 1) { Console.WriteLine("    mid-mesh request was dropped"); return false; }

            // Finishing an upload with a deferral pending returns to state 2 and clears r, so the
            // chunk meshes once more.
            VoxelWorld.CompleteUpload(ref s, ref r);          // upload: honour deferral
            if (s != 2) { Console.WriteLine("    deferred request was not honoured on upload"); return false; }
            if (r != 0) return false;

            // Finishing again from state 2 with nothing deferred reaches state 4.
            VoxelWorld.CompleteUpload(ref s, ref r);          // next pass: dirty clears
            if (s != 4) { Console.WriteLine("    chunk re-dirtied forever: the flag was not cleared"); return false; }

            s = 3; r = 0;                                     // upload, no defer
            // An upload from state 3 with r at 0 goes straight to 4.
            VoxelWorld.CompleteUpload(ref s, ref r);
            if (s != 4) return false;

            s = 1; r = 0;                                     // a request here changes nothing
            // A request in state 1 must change neither value.
            VoxelWorld.RequestRemesh(ref s, ref r);
            return s == 1 && r == 0;
        });

        Check("skylight and blocklight fill in", ref ok, () =>
        {
            // The chunk sits at chunk Y 4, and its OriginY is passed to the solver so light is
            // computed in that chunk's frame.
            var col = new Chunk(new ChunkPos(0, 4, 0));
            col.Raw[Chunk.Index(16, 16, 16)] = BlockType.Flame;
            col.MarkGenerated();

            using var field = LightField.Solve(SurroundedChunks(col), col.OriginY);

            int reach = 25;
            // The emitting cell itself holds the full level of 255.
            if (field.Block(16, 16, 16) != 255) return false;

            // Block light loses ten a step.
            if (field.Block(17, 16, 16) != 245) return false;
            // The point (20,18,16) is 4 + 2 = 6 steps from the flame, so 255 - 60 = 195; distance
            // is counted in axis steps, not straight-line.
            if (field.Block(20, 18, 16) != 195) return false;

            // It reaches this far and no further.
            if (field.Block(16, 16 + reach, 16) <= 0) return false;
            // With ten lost per step, 25 steps leaves 255 - 250 = 5 and 26 steps would go below
            // zero, which reads as 0.
            if (field.Block(16, 16 + reach + 1, 16) != 0) return false;

            // The flame does not shade the sky.
            return field.Sky(16, 16, 16) == 255 && field.Sky(0, 0, 0) == 255;
        });

        Check("a lantern lights a shut stone room and nothing outside it", ref ok, () =>
        {
            var chunk = new Chunk(new ChunkPos(0, 4, 0));
            // Builds a hollow stone cube with its shell at GateDip and 20 on every axis; only the
            // shell cells are set, and the inside stays air.
            for (int x = GateDip; x <= 20; x++)
                for (int y = GateDip; y <= 20; y++)
                    for (int z = GateDip; z <= 20; z++)
                    {
                        bool shell = x == GateDip || x == 20
                                  || y == GateDip || y == 20
                                  || z == GateDip || z == 20;
                        if (shell)
                            chunk.Raw[Chunk.Index(x, y, z)] = BlockType.Stone;
                    }
            chunk.Raw[Chunk.Index(16, 13, 16)] = BlockType.Lantern;
            chunk.MarkGenerated();

            using var field = LightField.Solve(SurroundedChunks(chunk), chunk.OriginY);
            int emission = Blocks.Emission(BlockType.Lantern);
            // The cell directly above the lantern is one step away, so it must read the lantern's
            // emission minus ten.
            if (field.Block(16, 14, 16) != emission - 10) return false;
            if (field.Block(19, 19, 19) <= 0) return false;      // the far corner still sees it
            if (field.Sky(16, 16, 16) != 0) return false;        // no sky inside
            if (field.Block(11, 13, 16) != 0) return false;      // none through the wall
            if (field.Block(16, 22, 16) != 0) return false;      // none through the roof
            // Above the roof the sky stays at 255, so the room shades only what lies under it.
            return field.Sky(16, 22, 16) == 255;
        });

        Check("sky light spills through a hole and fades with distance", ref ok, () =>
        {
            var chunk = new Chunk(new ChunkPos(0, 4, 0));
            // Lays a full 32×32 stone slab at y = 20 with a single gap at (16,16).
            for (int x = 0; x <= 31; x++)
                for (int z = 0; z <= 31; z++)
                {
                    if (x != 16 || z != 16)
                        chunk.Raw[Chunk.Index(x, 20, z)] = BlockType.Stone;
                }
            chunk.MarkGenerated();

            using var field = LightField.Solve(SurroundedChunks(chunk), chunk.OriginY);
            // The column under the gap receives sky light at full strength.
            if (field.Sky(16, GateDip, 16) != 255) return false;
            // Sky light spreading sideways loses ten per step: two steps give 235 and five steps
            // along z give 205.
            if (field.Sky(18, GateDip, 16) != 235) return false;
            if (field.Sky(16, GateDip, 21) != 205) return false;
            if (field.Sky(GateDip, GateDip, GateDip) != 175) return false;
            return field.Sky(2, GateDip, 2) == 225;
        });

        Check("a lantern reaches the far wall of a room, and the shipped light curve stays readable", ref ok, () =>
        {
            var chunk = new Chunk(new ChunkPos(0, 4, 0));
            // Builds a stone room with its shell at 6 and 25 on x and z and at 6 and 18 on y.
            for (int x = 6; x <= 25; x++)
                for (int y = 6; y <= 18; y++)
                    for (int z = 6; z <= 25; z++)
                    {
                        bool shell = x == 6 || x == 25 || y == 6 || y == 18 || z == 6 || z == 25;
                        if (shell)
                            chunk.Raw[Chunk.Index(x, y, z)] = BlockType.Stone;
                    }
            // The lantern hugs the inside of the west wall, so (24,11,15), the last air cell
            // before the east wall, is 17 steps away.
            chunk.Raw[Chunk.Index(7, 11, 15)] = BlockType.Lantern;
            chunk.MarkGenerated();

            using var field = LightField.Solve(SurroundedChunks(chunk), chunk.OriginY);
            int farWall = field.Block(24, 11, 15);
            if (farWall <= 0)
            {
                Console.WriteLine("    the far wall of a 19-voxel room is unlit");
                return false;
            }

            // The curves mirrored here must be the ones the shader ships.
            string shader = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "voxel.vert"), null);
            // The match is exact and ordinal, so any change of spacing or constants in these
            // expressions fails the check.
            foreach (string curve in new[] { "blockL * (0.40 + 0.60 * blockL)", "sky * (0.30 + 0.70 * sky)" })
            {
                if (!shader.Contains(curve, StringComparison.Ordinal))
                {
                    Console.WriteLine("    voxel.vert no longer reads \"" + curve + "\", so the curve mirrored here is not the curve that ships");
                    return false;
                }
            }

            // The far wall's raw level must stay at least 0.05 once it passes through the
            // block-light curve.
            float lit = BlockCurve(farWall);
            if (lit < 0.05f)
            {
                Console.WriteLine($"    the far wall lights to only {lit:F3}");
                return false;
            }
            // InteriorFloor comes from the current graphics tuning; a surface with no sky must
            // still stay at 0.15 or above under it.
            float floor = GraphicsTuning.Current.InteriorFloor;
            if (SkyCurve(0f, floor) < 0.15f)
            {
                Console.WriteLine($"    a sky-less surface sits at {SkyCurve(0f, floor):F3} — too close to black");
                return false;
            }
            // A surface at 0.7 sky must read at least 0.6, and full sky must map to 1 within
            // 0.001.
            float shade = SkyCurve(0.7f, floor);
            if (shade < 0.6f)
            {
                Console.WriteLine($"    under light shade a character renders at {shade:F3} — too dark");
                return false;
            }
            return MathF.Abs(SkyCurve(1f, floor) - 1f) < 0.001f;
        });

        Check("the mesher carries light for every vertex", ref ok, () =>
        {
            var chunk = new Chunk(new ChunkPos(0, 4, 0));
            chunk.Raw[Chunk.Index(16, 16, 16)] = BlockType.Stone;
            chunk.MarkGenerated();

            using var field = LightField.Solve(SurroundedChunks(chunk), chunk.OriginY);
            // Meshes the stone block with the solved light field so each vertex carries a light
            // word.
            var mesh = ChunkMesher.Build(chunk, Surrounded(chunk), field);
            // The light arrays run parallel to the vertex arrays, one word per vertex in the
            // opaque, water and glass passes.
            if (mesh.OpaqueLight.Length != mesh.OpaqueVertices.Length) return false;
            if (mesh.WaterLight.Length != mesh.WaterVertices.Length) return false;
            if (mesh.GlassLight.Length != mesh.GlassVertices.Length) return false;
            for (int i = 0; i < mesh.OpaqueLight.Length; i++)
            {
                // Every opaque vertex of the lone block must have a sky value of at least 13 and
                // no block light.
                if (ChunkMesher.SkyOf(mesh.OpaqueLight[i]) < 13) return false;
                if (ChunkMesher.BlockLightOf(mesh.OpaqueLight[i]) != 0) return false;
                // Where the 3-bit field at bits 18 to 20 of a vertex equals 2, that vertex must
                // carry full sky.
                if (((mesh.OpaqueVertices[i] >> 18) & 7u) == 2u && ChunkMesher.SkyOf(mesh.OpaqueLight[i]) != 255)
                    return false;
            }

            // Without a light field every vertex is fully lit.
            return ChunkMesher.Build(chunk, Surrounded(chunk)).OpaqueLight.All(w => w == 255u);
        });

        Check("emitters are tracked and flames do not mesh as cubes", ref ok, () =>
        {
            // Places one Flame, one Lantern and one Ember; MarkGenerated must then list all three
            // among the emitters.
            var chunk = new Chunk(new ChunkPos(0, 4, 0));
            chunk.Raw[Chunk.Index(16, 16, 16)] = BlockType.Flame;
            chunk.Raw[Chunk.Index(10, 16, 16)] = BlockType.Lantern;
            chunk.Raw[Chunk.Index(GateDip, 16, 16)] = BlockType.Ember;
            chunk.MarkGenerated();
            if (chunk.Emitters.Count != 3) return false;

            var mesh = ChunkMesher.Build(chunk, Surrounded(chunk));
            // Counts vertices by decoded block type: the flame must contribute none to the opaque
            // mesh, while the lantern must contribute some.
            int flames = mesh.OpaqueVertices.Count(v => ChunkMesher.BlockOf(v) == (int)BlockType.Flame);
            int lanterns = mesh.OpaqueVertices.Count(v => ChunkMesher.BlockOf(v) == (int)BlockType.Lantern);
            if (flames != 0 || lanterns == 0) return false;
            return !Blocks.IsOpaque(BlockType.Flame) && !Blocks.IsOpaque(BlockType.Ember)
                && !Blocks.IsSolid(BlockType.Flame) && Blocks.Emission(BlockType.Lantern) > 0;
        });

        Check("a refreshed column agrees with its blocks", ref ok, () =>
        {
            var chunk = new Chunk(new ChunkPos(0, 0, 0));
            // Seed 99 makes the scatter repeatable; about one write in three is Glass, and
            // repeated positions overwrite each other, so fewer than 600 cells may end up filled.
            var random = new Random(99);
            for (int i = 0; i < 600; i++)
                chunk.Raw[Chunk.Index(random.Next(32), random.Next(32), random.Next(32))] =
                    random.Next(3) == 0 ? BlockType.Glass : BlockType.Stone;
            chunk.MarkGenerated();
            for (int z = 0; z < 32; z++)
                for (int x = 0; x < 32; x++)
                {
                    // Every one of the 32×32 columns must agree with its blocks straight after
                    // MarkGenerated.
                    if (!ColumnAgrees(chunk, x, z)) return false;
                }

            // Placing and then clearing a block must both be picked up.
            chunk.Raw[Chunk.Index(5, 30, 5)] = BlockType.Stone;
            // The raw write is followed by an explicit RefreshColumn, and both placing and
            // clearing the block are checked.
            chunk.RefreshColumn(5, 5);
            if (!ColumnAgrees(chunk, 5, 5)) return false;
            chunk.Raw[Chunk.Index(5, 30, 5)] = BlockType.Air;
            chunk.RefreshColumn(5, 5);
            return ColumnAgrees(chunk, 5, 5);
        });

        Check("the world's seed names its land and its biomes", ref ok, () =>
        {
            var gen = new TerrainGenerator(20260829);
            // Clears any adopted biome rules so the search sees the seed's own biome layout.
            BiomeRules.Reset();

            foreach (Biome b in Enum.GetValues<Biome>())
            {
                // A null site fails the check, because that biome could not be shown in a preview.
                var site = BiomeForgeScreen.FindBiome(gen, b);
                if (site is not (int x, int z)) { Console.WriteLine($"    {b} is nowhere to be found - it cannot be previewed"); return false; }
                // The floating islands hang above their column's ground, so the
                // biome at the search point does not name them; a deck must hang there.
                if (b == Biome.FloatingIslands)
                {
                    // A negative IsleTop means no island deck hangs over that column.
                    if (gen.IsleTop(x, z) < 0)
                    {
                        Console.WriteLine($"    the search returned {x},{z} for the floating islands, and no deck hangs there");
                        return false;
                    }
                }
                else if (gen.GetBiome(x, z) != b)
                {
                    Console.WriteLine($"    the search returned {x},{z} for {b}, which is not it");
                    return false;
                }
            }
            return true;
        });

        Check("a terrain fault caught in play leaves a report that can be read back", ref ok, () =>
        {
            // The world is built without a renderer, passing null, and with seed 8891, which the
            // report must record.
            var world = new VoxelWorld(null, 8891);
            var pos = new Vector3(512, 70, 512);

            // No GL context: the report only reads the terrain.
            var report = TerrainReport.Capture(
                world, pos, new Vector3(1, 0, 0),
                "BRIDGE", "the bridge crosses dry ground",
                "2026-08-29 03:00:00", "PROBLEM",
                96, 4);

            // Seed, note, kind and verdict must come back as they were passed in.
            if (report.Seed != 8891) { Console.WriteLine("    the seed was not recorded"); return false; }
            if (report.Note.Length == 0) { Console.WriteLine("    the note was lost"); return false; }
            if (report.Kind != "BRIDGE") { Console.WriteLine("    the kind was lost"); return false; }
            if (report.Verdict != "PROBLEM") { Console.WriteLine("    the default verdict is not PROBLEM"); return false; }
            // A second capture with the verdict GOOD must keep it, so the verdict argument is not
            // ignored.
            if (TerrainReport.Capture(world, pos, new Vector3(1, 0, 0),
                    "ROAD", "the road meets the bridge square on",
                    "2026-08-29 03:01:00", "GOOD", 96, 4).Verdict != "GOOD")
            {
                Console.WriteLine("    a good example was not recorded as one");
                return false;
            }

            // Each per-cell grid must hold Cells × Cells entries; for example, 24 cells a side
            // means 576 entries in every grid.
            int cells = report.Cells * report.Cells;
            if (report.NaturalHeight.Count != cells || report.SurfaceHeight.Count != cells
                || report.SurfaceBlock.Count != cells || report.BiomeGrid.Count != cells
                || report.River.Count != cells || report.UnderWater.Count != cells)
            {
                Console.WriteLine($"    the grids disagree: {report.NaturalHeight.Count}, " +
                                  $"{report.SurfaceHeight.Count}, {report.SurfaceBlock.Count}, " +
                                  $"{report.BiomeGrid.Count}, {report.River.Count}, " +
                                  $"{report.UnderWater.Count} against {cells}");
                return false;
            }

            // The natural ground must be ground, not a flat line.
            if (report.NaturalHeight.Distinct().Count() < 2)
            {
                Console.WriteLine("    the natural terrain came back flat");
                return false;
            }

            // A fresh GUID-named temporary directory keeps runs apart, and the finally block
            // deletes it whether the checks pass or fail.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_reports_" + Guid.NewGuid());
            try
            {
                // Appending the same report twice must leave exactly two entries in the log.
                TerrainReport.Append(dir, report);
                TerrainReport.Append(dir, report);

                if (TerrainReport.Count(dir) != 2)
                {
                    Console.WriteLine($"    the log holds {TerrainReport.Count(dir)} reports, not 2");
                    return false;
                }

                // One report per line: the file is JSON Lines, not an array.
                foreach (string line in File.ReadLines(Path.Combine(dir, "terrain-reports.jsonl")))
                {
                    if (line.Contains('\n'))
                    { Console.WriteLine("    a report spanned lines"); return false; }
                    // Each line must deserialize alone as a TerrainReport, matching property names
                    // case-insensitively, and keep its seed and grid size.
                    var back = JsonSerializer.Deserialize<TerrainReport>(line,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (back is null || back.Seed != 8891 || back.NaturalHeight.Count != cells)
                    { Console.WriteLine("    a logged report did not read back"); return false; }
                }
                return true;
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
        });

        Check("a biome can be moved on its way in or out of existence", ref ok, () =>
        {
            // Points the database at a fresh temporary path so Load starts from an empty location
            // and must fill in one entry per Biome value.
            var library = new BiomeDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_biomes_" + Guid.NewGuid()));
            library.Load();
            if (library.All.Count != Enum.GetValues<Biome>().Length)
            {
                Console.WriteLine($"    the library filled in {library.All.Count} biomes, not {Enum.GetValues<Biome>().Length}");
                return false;
            }

            var gen = new TerrainGenerator(31337);
            (int x, int z)? hot = null;
            // Searches circles of radius 400 to 3800 in steps of 200, at 32 angles 11.25 degrees
            // apart, for the first desert column.
            for (int r = 400; r < 4000 && hot is null; r += 200)
                for (int a = 0; a < 32 && hot is null; a++)
                {
                    int x = (int)(r * MathF.Cos(a * MathF.PI * 2 / 32));
                    int z = (int)(r * MathF.Sin(a * MathF.PI * 2 / 32));
                    if (gen.GetBiome(x, z) == Biome.Desert) hot = (x, z);
                }
            if (hot is not (int hx, int hz)) { Console.WriteLine("    no desert to hold back"); return false; }
            // Holds half the desert point's distance from the origin, and the next step doubles it
            // back; for (300, 400), dist is 250 and StartsAtMetres becomes 600.
            float dist = MathF.Sqrt(hx * (float)hx + hz * (float)hz) / 2f;

            // Hold the desert back past where it stands: it must give way to
            // the rest of the list.
            library.Find(Biome.Desert).StartsAtMetres = (int)(dist * 2f) + 100;
            // Adopt applies the edited library to the global rules, which GetBiome then reads.
            BiomeRules.Adopt(library);
            try
            {
                if (gen.GetBiome(hx, hz) == Biome.Desert)
                {
                    Console.WriteLine("    the desert stood inside the distance it was held back to");
                    return false;
                }

                // Disabling drops it out everywhere, and switching it back on
                // restores the seed's own answer.
                library.Find(Biome.Desert).StartsAtMetres = 0;
                // The start distance is cleared before disabling, so the next result depends only
                // on the Enabled flag.
                library.Find(Biome.Desert).Enabled = false;
                BiomeRules.Adopt(library);
                if (gen.GetBiome(hx, hz) == Biome.Desert)
                {
                    Console.WriteLine("    a disabled biome still stood");
                    return false;
                }
                // Re-enabling with no start distance must give back the original desert answer at
                // the same point.
                library.Find(Biome.Desert).Enabled = true;
                BiomeRules.Adopt(library);
                if (gen.GetBiome(hx, hz) != Biome.Desert)
                {
                    Console.WriteLine("    the desert did not come back when the rules were cleared");
                    return false;
                }
                return true;
            }
            finally
            {
                // Restores the default rules even when a check fails, so later checks are not
                // affected by this one's edits.
                BiomeRules.Reset();
            }
        });

        Check("a structure prefab lands where it is asked", ref ok, () =>
        {
            // The footprint and the point mapping must agree on where the
            // structure stands, whichever way it is turned.
            var prefab = new ProbePrefab();
            // The terrain and the feature both take MinTorchlight, and the feature is placed at
            // (200, 300) with seed 1.
            var terrain = new FakeTerrain(MinTorchlight);
            foreach (int rotation in new[] { 0, 1, 2, 3 })
            {
                // Builds the same prefab at each of the four rotations and tests each one
                // separately.
                var f = new StructureFeature(prefab, terrain, 200, 300, MinTorchlight, rotation, 1ul);
                for (int lz = 0; lz < prefab.SizeZ; lz++)
                    for (int lx = 0; lx < prefab.SizeX; lx++)
                    {
                        // Each cell's centre maps to the centre of the cell it lands on.
                        var (cellX, cellZ) = f.ToWorldCell(lx, lz);
                        // The centre of a local cell, at +0.5 on each axis, must map within 0.001
                        // of the centre of the world cell that ToWorldCell gives it.
                        var (hereX, hereZ) = f.ToWorldPoint(lx + 0.5f, lz + 0.5f);
                        if (MathF.Abs(hereX - (cellX + 0.5f)) > 1e-3f
                         || MathF.Abs(hereZ - (cellZ + 0.5f)) > 1e-3f)
                        {
                            Console.WriteLine($"    rotation {rotation}, cell {lx},{lz}: the point landed at " +
                                              $"{hereX:0.###},{hereZ:0.###} but its cell centre is " +
                                              $"{cellX + 0.5f:0.###},{cellZ + 0.5f:0.###}");
                            return false;
                        }
                    }

                // Maps the two opposite local corners (0,0) and (SizeX,SizeZ); rotation can swap
                // which one is smaller, so min and max are taken.
                var (ax, az) = f.ToWorldPoint(0, 0);
                var (bx, bz) = f.ToWorldPoint(prefab.SizeX, prefab.SizeZ);
                float x0 = MathF.Min(ax, bx), x1 = MathF.Max(ax, bx);
                float z0 = MathF.Min(az, bz), z1 = MathF.Max(az, bz);
                // Footprint maxima are inclusive cell indices while the mapped span ends at the
                // far edge, hence the +1; a footprint of 200..204 must match a span of 200..205.
                if (MathF.Abs(x0 - f.Footprint.MinX) > 1e-3f || MathF.Abs(x1 - (f.Footprint.MaxX + 1)) > 1e-3f
                 || MathF.Abs(z0 - f.Footprint.MinZ) > 1e-3f || MathF.Abs(z1 - (f.Footprint.MaxZ + 1)) > 1e-3f)
                {
                    Console.WriteLine($"    rotation {rotation}: the local span mapped to {x0}..{x1} x {z0}..{z1}, " +
                                      $"not the footprint {f.Footprint.MinX}..{f.Footprint.MaxX + 1} x " +
                                      $"{f.Footprint.MinZ}..{f.Footprint.MaxZ + 1}");
                    return false;
                }
            }
            return true;
        });

        // True only if no check cleared the flag.
        return ok;
    }
}
