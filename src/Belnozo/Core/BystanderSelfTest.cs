/*
 * Runs three townsfolk checks against one fixed seed's generated terrain, prints a pass or FAIL
 * line for each, and returns how many failed. Check wraps every check so that a throw counts as a
 * failure, and Say prints a detail line and returns false. Towns feeds the first two checks the
 * seed's villages with their buildings. PlacesStand reads blocks through Generated, which builds
 * chunks from the generator on demand, while GroundNear uses the flat synthetic Floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// The townsfolk's own checks, printed without a window: where a town's people gather
// (Entities/Bystanders.cs), read against the generator's own world, and the seat of one
// place on the ground it is given.
public static class BystanderSelfTest
{
    const int Seed = 4242;

    /// <summary>
    /// Each failed check adds one, so the result runs from 0 to 3, and 0 means all passed.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        failures += Check("a town's gatherings are its own: the same town plans the same ring, benches and lone spots every time, " +
                          "and the ring stands at the well", SamePlans);
        failures += Check("every place a town's plan settles on the generated world is a footing: solid under the feet, " +
                          "open at the feet and the head", PlacesStand);
        failures += Check("ground is found near the height asked, not a storey away, and a column not loaded has none", GroundNear);
        Console.WriteLine(failures == 0 ? "All townsfolk checks passed." : $"{failures} townsfolk check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Returning false lets a check print why it failed and stop in one statement, as in return
    /// Say(...).
    /// </summary>
    static bool Say(string line) { Console.WriteLine(line); return false; }

    static int Check(string what, Func<bool> check)
    {
        bool ok;
        // A check that throws counts as failed, and its exception is printed.
        try { ok = check(); }
        catch (Exception exception)
        { Console.WriteLine($"    threw {exception.GetType().Name}: {exception.Message}"); ok = false; }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>The seed's villages near the origin, each with its buildings.</summary>
    static IEnumerable<(SettlementSite Site, List<StructureFeature> Buildings)> Towns(TerrainGenerator terrain)
    {
        // Scans an 11 by 11 grid of cells, 121 in all, and yields only the cells that hold a
        // settlement.
        for (int cz = -5; cz <= 5; cz++)
            for (int cx = -5; cx <= 5; cx++)
                if (terrain.Settlements.In(cx, cz) is { } site)
                    yield return (site, VillagerSpawner.BuildingsIn(terrain, site, true));
    }

    static bool SamePlans()
    {
        var terrain = new TerrainGenerator(Seed);
        var towns = 0;
        foreach (var (site, buildings) in Towns(terrain))
        {
            towns++;
            var first = Bystanders.PlansFor(site, buildings).ToList();
            var again = Bystanders.PlansFor(site, buildings).ToList();
            // Planning twice and comparing the two sequences shows that the plans for a town do
            // not change from one run to the next.
            if (!first.SequenceEqual(again)) return Say($"    {site.Name}: two plans of one town differ");
            // The first Circle in the plans must be anchored at exactly the site's X, GroundY and
            // Z.
            if (first.OfType<Bystanders.Circle>().FirstOrDefault() is not { } ring || ring.Anchor != (site.X, site.GroundY, site.Z))
                return Say($"    {site.Name}: no ring at the well");
        }
        // Through ||, Say runs only when no town was found, so a seed with no village fails
        // instead of passing with nothing tested.
        return towns > 0 || Say($"    no village near the origin of seed {Seed}");
    }

    static bool PlacesStand()
    {
        var terrain = new TerrainGenerator(Seed);
        var world = new Generated(terrain);
        var places = 0;
        // Only the first three towns are settled, which bounds how many chunks Generated has to
        // build.
        foreach (var (site, buildings) in Towns(terrain).Take(3))
            foreach (var plan in Bystanders.PlansFor(site, buildings))
                foreach (var place in Bystanders.Settle(plan, world))
                {
                    places++;
                    // MathF.Floor rounds toward negative infinity, so -0.5 maps to -1, the cell
                    // the feet are actually in.
                    int x = (int)MathF.Floor(place.Feet.X), y = (int)MathF.Floor(place.Feet.Y), z = (int)MathF.Floor(place.Feet.Z);
                    // A footing needs a solid block under the feet and open cells at the feet and
                    // at the head.
                    if (!Blocks.IsSolid(world.GetBlock(x, y - 1, z)) || Blocks.IsSolid(world.GetBlock(x, y, z))
                        || Blocks.IsSolid(world.GetBlock(x, y + 1, z)))
                        return Say($"    {site.Name}: a {place.Repose} place at {place.Feet} has no footing");
                }
        return places > 0 || Say("    no place was settled in any village");
    }

    static bool GroundNear()
    {
        var floor = new Floor(10);
        // With stone through y 10, a ground search near 12 must return 11, while a search at 20, a
        // storey above, must return null.
        bool near = Bystanders.GroundAt(floor, 3, 3, 12, 3) == 11 && Bystanders.GroundAt(floor, 3, 3, 20, 3) == null;
        // The same stone, when reported as unloaded, must yield no ground even at height 11.
        bool unloaded = Bystanders.GroundAt(new Floor(10, loaded: false), 3, 3, 11, 3) == null;
        return near && unloaded || Say($"    near {near}, unloaded {unloaded}");
    }

    /// <summary>Solid stone up to a height, air over it.</summary>
    sealed class Floor(int top, bool loaded = true) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz) => wy <= top ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => loaded;
    }

    /// <summary>
    /// The generator's own world, read without a streamer: each chunk is generated the first time
    /// a cell of it is asked for, and kept.
    /// </summary>
    public sealed class Generated(TerrainGenerator generator) : IVoxelSource
    {
        readonly Dictionary<(int, int, int), Chunk> _chunks = [];

        Chunk At(int cx, int cy, int cz)
        {
            // Each chunk is generated once and reused on every later read.
            if (_chunks.TryGetValue((cx, cy, cz), out var chunk)) return chunk;
            chunk = new Chunk(new ChunkPos(cx, cy, cz));
            generator.Generate(chunk);
            _chunks[(cx, cy, cz)] = chunk;
            return chunk;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Above and below the world is air, not a chunk generated beyond it.
            if (wy < 0 || wy >= VoxelWorld.Height) return BlockType.Air;
            // Floor division keeps negative coordinates in the chunk below, so wx -1 falls in
            // chunk -1 rather than chunk 0, and the mask then picks the local cell.
            return At(VoxelWorld.FloorDiv(wx, Chunk.Size), VoxelWorld.FloorDiv(wy, Chunk.Size), VoxelWorld.FloorDiv(wz, Chunk.Size))
                .Get(wx & Chunk.SizeMask, wy & Chunk.SizeMask, wz & Chunk.SizeMask);
        }

        /// <summary>
        /// Every cell counts as loaded, because a chunk is generated whenever one of its cells is
        /// read.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
