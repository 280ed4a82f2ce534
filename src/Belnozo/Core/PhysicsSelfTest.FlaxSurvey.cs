using System.Collections.Concurrent;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    // Finds the first site whose whole neighbourhood belongs to the given country.
    static (int X, int Z)? FlaxSite(TerrainGenerator generator, string country)
    {
        bool Wanted(int x, int z)
        {
            Biome natural = generator.NaturalBiome(x, z), landform = generator.LandformBiome(x, z);
            return country switch
            {
                "plains" => natural == Biome.Plains && landform == Biome.Plains,
                "forest" => natural == Biome.Forest && landform == Biome.Forest,
                "desert" => natural == Biome.Desert && landform == Biome.Desert,
                _ => natural == Biome.WickedPlains,
            };
        }

        bool Uniform(int x, int z)
        {
            // The samples form a five by five grid, 96 apart, over a 384 square centred on the
            // candidate, so all 25 points must be the wanted country.
            for (int ez = -192; ez <= 192; ez += 96)
                for (int ex = -192; ex <= 192; ex += 96)
                    if (!Wanted(x + ex, z + ez)) return false;
            return true;
        }

        if (country == "wicked")
        {
            // The wicked plains are searched a ring at a time out from the origin.
            for (int radius = 16_500; radius <= 40_000; radius += 500)
                for (int step = 0; step < 72; step++)
                {
                    // With 72 steps of PI/36 the ring is sampled every 5 degrees for a full turn,
                    // and rings grow by 500 from 16,500 to 40,000.
                    int x = (int)(radius * Math.Cos(step * Math.PI / 36)), z = (int)(radius * Math.Sin(step * Math.PI / 36));
                    if (Uniform(x, z)) return (x, z);
                }
            return null;
        }

        // The grid is scanned lowest z first, then lowest x, every 128, so the same generator
        // always yields the same first site.
        for (int z = -6_400; z <= 6_400; z += 128)
            for (int x = -6_400; x <= 6_400; x += 128)
                if (Uniform(x, z)) return (x, z);
        return null;
    }

    // Sows every cell of a site's block on its own ground and collects the plants.
    static FlaxBlock FlaxSurvey(string name, TerrainGenerator generator, FlaxGround ground, (int X, int Z) site, WildFlax.Gates skip)
    {
        WildFlax keeper = new(generator, ground) { Skip = skip };
        FlaxBlock block = new()
        {
            Name = name, Site = site,
            CellX = WildFlax.CellOf(site.X) - FlaxBlockSize / 2, CellZ = WildFlax.CellOf(site.Z) - FlaxBlockSize / 2,
            Cells = FlaxBlockSize * FlaxBlockSize,
        };
        for (int cz = block.CellZ; cz < block.CellZ + FlaxBlockSize; cz++)
            for (int cx = block.CellX; cx < block.CellX + FlaxBlockSize; cx++)
            {
                // A null set means the cell waited on unloaded ground; a survey's ground is
                // expected to be loaded, so that is treated as a failure.
                WildFlax.Plant[] set = keeper.SowCell(cx, cz, out _) ?? throw new InvalidOperationException($"cell ({cx},{cz}) waited on ground a survey has loaded");
                if (set.Length > 0) block.Stands++;
                block.Plants.AddRange(set);
            }
        return block;
    }

    // The natural biome under a plant's column.
    static Biome FlaxNatural(TerrainGenerator generator, WildFlax.Plant plant)
        => generator.NaturalBiome((int)MathF.Floor(plant.At.X), (int)MathF.Floor(plant.At.Z));

    // Every fault in one set of planted places, counted by kind, with a capped list of what stood out beside the counts.
    static Dictionary<string, int> FlaxAudit(TerrainGenerator generator, IVoxelSource ground, IReadOnlyList<WildFlax.Plant> plants, IReadOnlyList<RoadFeature> roads, List<string>? examples = null, Dictionary<BlockType, int>? footings = null)
    {
        static bool Grass(BlockType surface) => surface is BlockType.GrassPlains or BlockType.GrassForest or BlockType.GrassForestDeep or BlockType.GrassPlainsDry;

        // How far above a plant's foot an opaque block still counts as shading it.
        int crown = (int)(Math.Max(Biomes.Get(Biome.Plains).MaxTreeHeight, Biomes.Get(Biome.Forest).MaxTreeHeight) * 2f) + 16;
        Dictionary<string, int> faults = new();
        void Fault(string kind, WildFlax.Plant plant, string why)
        {
            // A kind's count starts from 0 the first time it is seen. Examples stop at 12, while
            // the counts keep growing.
            faults[kind] = faults.GetValueOrDefault(kind) + 1;
            if (examples != null && examples.Count < 12) examples.Add($"{kind}: plant at {plant.At} - {why}");
        }
        foreach (WildFlax.Plant plant in plants)
        {
            // The plant's course is at; under is the block it stands on, one below.
            int fx = (int)MathF.Floor(plant.At.X), fz = (int)MathF.Floor(plant.At.Z), at = (int)plant.At.Y, under = at - 1;
            // The plant must sit exactly at x.5 and z.5 of its column and on a whole y.
            if (plant.At.X - fx != 0.5f || plant.At.Z - fz != 0.5f || plant.At.Y != at) Fault("placed", plant, "not at the middle of its column, on a whole course");
            if (plant.Rotation is < 0 or > 3) Fault("turned", plant, $"rotation {plant.Rotation}");
            if (plant.AssetId != ResourceSpots.PitAsset(ResourceKind.Flax, PitShape.Outcrop) && plant.AssetId != ResourceSpots.PitAsset(ResourceKind.Flax, PitShape.Cluster) && plant.AssetId != ResourceSpots.PitAsset(ResourceKind.Flax, PitShape.Scree)) Fault("asset", plant, plant.AssetId);

            Biome natural = generator.NaturalBiome(fx, fz), landform = generator.LandformBiome(fx, fz);
            if (natural is not (Biome.Plains or Biome.Forest) || landform is not (Biome.Plains or Biome.Forest)) Fault("biome", plant, $"natural {natural}, landform {landform}");

            // Water in, under or near the foot, over a nine by nine footprint around the plant's column.
            bool wet = generator.IsRiver(fx, fz) || generator.IsLake(fx, fz) || under <= 96;
            // The !wet tests stop the footprint scan at the first water found.
            for (int dz = -4; dz <= 4 && !wet; dz++)
                for (int dx = -4; dx <= 4 && !wet; dx++)
                    wet = ground.GetBlock(fx + dx, under, fz + dz) == BlockType.Water || ground.GetBlock(fx + dx, at, fz + dz) == BlockType.Water;
            if (wet) Fault("wet", plant, "water in, under or within two metres of it");

            BlockType surface = ground.GetBlock(fx, under, fz);
            if (!Grass(surface)) Fault("grass", plant, $"stands on {surface}");
            if (footings != null) footings[surface] = footings.GetValueOrDefault(surface) + 1;

            // Only the first three courses from the foot must be air, and the break charges at
            // most one crowding fault per plant.
            for (int rise = 0; rise < 3; rise++) if (ground.GetBlock(fx, at + rise, fz) != BlockType.Air) { Fault("crowded", plant, $"{ground.GetBlock(fx, at + rise, fz)} {rise} over its foot"); break; }
            // Shading starts at three over the foot, just above the crowding range, so one block
            // is never counted by both checks.
            for (int y = at + 3; y <= at + crown; y++) if (Belnozo.World.Blocks.IsOpaque(ground.GetBlock(fx, y, fz))) { Fault("shaded", plant, $"{ground.GetBlock(fx, y, fz)} {y - at} over its foot"); break; }

            ColumnShape shape = generator.ShapedColumn(fx, fz);
            if (shape.Claimed || shape.TreesBanned) Fault("claimed", plant, "a feature owns or bans the ground");

            // Too close to any road's centre line.
            Vector2 column = new(fx, fz);
            foreach (RoadFeature road in roads)
            {
                IReadOnlyList<Vector2> points = road.Centreline;
                for (int span = 0; span + 1 < points.Count; span++)
                {
                    float reach = FlaxDistanceToSegment(column, points[span], points[span + 1]);
                    // The break stops after the first close span of a road, so a plant near two
                    // roads is counted once for each.
                    if (reach <= RoadSource.MaxCrossSection - 0.5f) { Fault("road", plant, $"{reach:0.0} voxels from a road's centre line"); break; }
                }
            }

            // A settlement's keep-out over a plant's column.
            int plantCellX = FeaturePlanner.CellOf(fx), plantCellZ = FeaturePlanner.CellOf(fz);
            // The three by three ring of cells lets a settlement in a neighbouring cell still
            // count when its keep-out reaches this column.
            for (int cellZ = plantCellZ - 1; cellZ <= plantCellZ + 1; cellZ++)
                for (int cellX = plantCellX - 1; cellX <= plantCellX + 1; cellX++)
                    if (generator.Settlements.In(cellX, cellZ) is { } nearby)
                    {
                        // A keep-out that is not finite is worked out from the footprint instead.
                        float keepOut = float.IsFinite(nearby.KeepOut) ? nearby.KeepOut : VillageFootprint.KeepOutFor(in nearby, null);
                        // The differences are widened to double before squaring so large
                        // coordinates cannot overflow an int.
                        double distance = Math.Sqrt((double)(fx - nearby.X) * (fx - nearby.X) + (double)(fz - nearby.Z) * (fz - nearby.Z));
                        if (distance < keepOut - 0.5) Fault("village", plant, $"{distance:0} voxels from a well whose keep-out is {keepOut:0}");
                    }
        }

        // The spread kept between any two plants.
        for (int i = 0; i < plants.Count; i++)
            for (int j = i + 1; j < plants.Count; j++)
            {
                float span = Vector2.Distance(new(plants[i].At.X, plants[i].At.Z), new(plants[j].At.X, plants[j].At.Z));
                if (span < 4) Fault("gap", plants[i], $"{span:0.0} voxels from another plant");
            }
        return faults;
    }

    // The distance from a column to a span of a centre line, measured to the line itself, not merely to either end of the span.
    static float FlaxDistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 span = b - a;
        float along = span.LengthSquared();
        // A span shorter than about 1e-3 is treated as its start point. For a = (0,0), b = (10,0):
        // the point (5,3) gives t = 0.5 and distance 3, while (-4,3) clamps t to 0 and gives
        // distance 5.
        float t = along < 1e-6f ? 0 : Math.Clamp(Vector2.Dot(point - a, span) / along, 0, 1);
        return Vector2.Distance(point, a + span * t);
    }

    // Every road near a block of cells, with a margin around it.
    static List<RoadFeature> FlaxRoadsNear(TerrainGenerator generator, int cellX, int cellZ)
    {
        List<WorldFeature> near = new();
        // Cells are 48 wide, so the box is the whole block plus a two-cell margin of 96 on every
        // side.
        generator.Features.Collect(new((cellX * 48) - 96, (cellZ * 48) - 96,
            ((cellX + FlaxBlockSize) * 48) + 96, ((cellZ + FlaxBlockSize) * 48) + 96), near);
        return near.OfType<RoadFeature>().ToList();
    }

    // Every plant's column, rotation and asset, ordered, so two runs of one keeper can be compared place for place and turn for turn.
    static string FlaxKey(WildFlax.Plant plant) => $"{plant.AssetId}@{plant.At.X},{plant.At.Y},{plant.At.Z}r{plant.Rotation}";
    /// <summary>
    /// Ordinal sorting makes the list independent of the order plants come out in and of the
    /// current culture.
    /// </summary>
    static List<string> FlaxKeys(IEnumerable<WildFlax.Plant> plants) => plants.Select(FlaxKey).OrderBy(static key => key, StringComparer.Ordinal).ToList();

    // The keeper's own loop: run it until nothing is pending, at most 400 ticks, and report how many ticks that was.
    static int FlaxSettle(WildFlax keeper, Vector3 player, float step = 0.25f)
    {
        int ticks = 0;
        // The keeper always gets at least one tick. A keeper still pending after 400 ticks also
        // returns 400, the same as one that settled on its last tick.
        do { keeper.Update(player, step); ticks++; } while (keeper.Pending > 0 && ticks < 400);
        return ticks;
    }

    static Vector3 FlaxCellMiddle((int X, int Z) site)
        => new((WildFlax.CellOf(site.X) + 0.5f) * 48f, 110, (WildFlax.CellOf(site.Z) + 0.5f) * 48f);
    static float FlaxFlat(Vector3 a, Vector3 b) => Vector2.Distance(new(a.X, a.Z), new(b.X, b.Z));

    // A keeper settled at the middle of the first seed's plains site.
    static FlaxRig FlaxReady(FlaxWorlds worlds, bool ownGround = false)
    {
        int seed = FlaxSeeds[0];
        TerrainGenerator generator = worlds.Open(seed);
        FlaxGround ground = ownGround ? new(generator) : worlds.OpenGround(seed);
        Vector3 player = FlaxCellMiddle(worlds.Block(seed, "plains").Site);
        ResourceKeeper resources = new(new Diggings());
        // Patience is cleared before the keeper is built so the state left by an earlier test does
        // not shape this run.
        ResourceSpots.ClearPatience();
        WildFlax keeper = new(generator, ground) { Resources = resources, Skip = WildFlax.Gates.Road };
        FlaxSettle(keeper, player);
        return new(keeper, resources, ground, player, keeper.Standing.ToList());
    }

    // The placed plant farthest from its nearest neighbour.
    static (WildFlax.Plant Plant, float Nearest) FlaxAlone(List<WildFlax.Plant> plants)
    {
        (WildFlax.Plant Plant, float Nearest) best = (plants[0], -1);
        foreach (WildFlax.Plant plant in plants)
        {
            float nearest = float.MaxValue;
            foreach (WildFlax.Plant other in plants) if (!ReferenceEquals(other, plant)) nearest = Math.Min(nearest, FlaxFlat(plant.At, other.At));
            if (nearest > best.Nearest) best = (plant, nearest);
        }
        return best;
    }
}
