using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;
namespace Belnozo.Core;

/// <summary>
/// The lift golden probe: on the same world every run, plan each of the gallery's places
/// near the spawn and record what every feature SHAPES, STAMPS and anchors, so a change is
/// read as a diff of the canonical lines and their hash.
/// </summary>
public static partial class PhysicsSelfTest
{
    // Float fields are hashed rounded and in the invariant culture, so the golden reads the
    // same on any machine's locale and an unrounded last ulp cannot move it.
    private static string Inv(float v) => v.ToString("F3", CultureInfo.InvariantCulture);

    /// <summary>
    /// Plan every gallery place and return the canonical lines. Every value in them comes out
    /// of world data, so two runs of the same code agree byte for byte.
    /// </summary>
    private static List<string> LiftGoldenLines()
    {
        var lines = new List<string>();
        // A fixed seed keeps the world, spawn and sites the same on every run, which the golden
        // hash depends on.
        var world = new VoxelWorld(null!, 4242);
        Vector3 spawn = world.FindSpawn();

        var plan = StoryFarmstead.Source(world.Generator);
        // With no place source, the result is a single line, which still hashes to a stable value.
        if (plan is null) { lines.Add("no place source"); return lines; }
        foreach (string id in LiftGoldenPlaces)
        {
            var blueprint = PoiPlacementSource.Pois.Find(id);
            if (blueprint is null) { lines.Add($"{id}: not in the library"); continue; }
            // Try successive 40-block steps from the spawn, in both orderings, until one plans.
            List<WorldFeature>? features = null;
            int sx = 0, sz = 0;
            // Ordering 1 runs all 60 steps again with the flag set, so the site found depends on
            // the order of this search.
            for (int ordering = 0; ordering < 2 && features == null; ordering++)
                for (int step = 0; step < 60 && features == null; step++)
                {
                    // Each step moves 40 blocks east and cycles 0, 25 or 50 blocks south, so step
                    // 4 is at spawn plus (160, 25); because the offset is added after truncation,
                    // a negative spawn coordinate rounds toward zero.
                    sx = (int)spawn.X + 40 * step;
                    sz = (int)spawn.Z + 25 * (step % 3);
                    features = plan.PlanStory(blueprint, sx, sz, ordering == 1, null);
                }
            if (features is null) { lines.Add($"{id}: no site near the spawn would plan it"); continue; }
            // sx and sz hold the site that planned, because both loops stop as soon as features is
            // set.
            lines.Add($"{id} at {sx},{sz}: {features.Count} feature(s)");
            foreach (var feature in features)
            {
                var bounds = feature.Bounds;
                lines.Add($"  {feature.GetType().Name} {feature.Name} bounds {bounds.MinX},{bounds.MinZ},{bounds.MaxX},{bounds.MaxZ}");
                // The plan: every fifth column's shape.
                for (int z = bounds.MinZ; z <= bounds.MaxZ; z += 5)
                    for (int x = bounds.MinX; x <= bounds.MaxX; x += 5)
                    {
                        var shape = new ColumnShape
                        {
                            Height = 100 + ((x * 13 + z * 7) & 7),
                            Surface = BlockType.Dirt,
                            Filler = BlockType.Stone,
                        };
                        // The shape is passed by ref, so the logged fields are the values after
                        // the feature has changed them.
                        bool keep = feature.ShapeColumn(x, z, ref shape);
                        lines.Add($"    col {x},{z}: {keep} h{shape.Height} {(byte)shape.Surface}/{(byte)shape.Filler} c{(shape.Claimed ? 1 : 0)} t{(shape.TreesBanned ? 1 : 0)} p{(shape.PlantTree ? 1 : 0)}");
                    }
                // Every anchored thing the PoiFeature answers with: the stand surface, whether a
                // column is built, and every chest / spawner / boss / pit as a resolved world
                // position, plus the prop and flame counts.
                if (feature is PoiFeature poi)
                {
                    lines.Add($"    poi ground {poi.GroundY} reach {poi.ContentReach}");
                    for (int z = bounds.MinZ; z <= bounds.MaxZ; z += 4)
                        for (int x = bounds.MinX; x <= bounds.MaxX; x += 4)
                            lines.Add($"    at {x},{z}: height {poi.HeightAt(x, z)} stands {poi.StandsAt(x, z)} built {(poi.Built(x, z) ? 1 : 0)}");
                    foreach (var chest in poi.Blueprint.Chests)
                    {
                        var at = poi.ChestWorld(chest);
                        lines.Add($"    chest {Inv(at.Item1)},{Inv(at.Item2)},{Inv(at.Item3)}");
                    }
                    foreach (var spawner in poi.Blueprint.Spawners)
                    {
                        var at = poi.SpawnerWorld(spawner);
                        lines.Add($"    pack {Inv(at.Item1)},{Inv(at.Item2)},{Inv(at.Item3)}");
                    }
                    foreach (var boss in poi.Blueprint.Bosses)
                    {
                        var at = poi.BossWorld(boss);
                        lines.Add($"    boss {Inv(at.X)},{Inv(at.Y)},{Inv(at.Z)}");
                    }
                    foreach (var pit in poi.Blueprint.Resources)
                    {
                        var at = poi.ResourceWorld(pit);
                        lines.Add($"    pit {Inv(at.X)},{Inv(at.Y)},{Inv(at.Z)}");
                    }
                    lines.Add($"    props {poi.Props().Count} flames {poi.Flames().Count}");
                }
                // The building's placement: origin, size, ground, turn, threshold, doorway pad
                // and footprint.
                if (feature is StructureFeature building)
                {
                    var fp = building.Footprint;
                    string pad = building.DoorPad is { } door ? $"{door.MinX},{door.MinZ},{door.MaxX},{door.MaxZ}" : "none";
                    lines.Add($"    building at {building.OriginX},{building.OriginZ} size {building.WorldSizeX}x{building.WorldSizeZ} ground {building.GroundY} turn {building.Rotation} threshold {building.ThresholdY} pad {pad} footprint {fp.MinX},{fp.MinZ},{fp.MaxX},{fp.MaxZ}");
                }
                // And every chunk the feature stamps, hashed as its (chunk position, raw
                // column).
                lines.Add("    stamp " + StampHash(feature, bounds));
            }
        }
        return lines;
    }

    /// <summary>Hash every stamped chunk the feature covers into a count and a digest.</summary>
    private static string StampHash(WorldFeature feature, RectI bounds)
    {
        // Stamp every chunk layer from just below the ground to above the feature's top.
        int lowY = feature is StructureFeature doorway ? doorway.GroundY - 2
            : feature is PoiFeature authored ? authored.GroundY - 2 : 0;
        // A building is stamped to four blocks above its prefab's top, and a place to a fixed 80
        // blocks above its ground, so taller authored content above that is not hashed.
        int highY = feature is StructureFeature lifted ? lifted.GroundY + lifted.Prefab.SizeY + 4
            : feature is PoiFeature standing ? standing.GroundY + 80 : 0;
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        int cx0 = VoxelWorld.FloorDiv(bounds.MinX, 32), cx1 = VoxelWorld.FloorDiv(bounds.MaxX, 32);
        int cz0 = VoxelWorld.FloorDiv(bounds.MinZ, 32), cz1 = VoxelWorld.FloorDiv(bounds.MaxZ, 32);
        // Negative bounds are clamped to layer zero, and a feature that is neither a building nor
        // a place gets 0 for both, so only layer zero is stamped.
        int cy0 = VoxelWorld.FloorDiv(Math.Max(0, lowY), 32), cy1 = VoxelWorld.FloorDiv(Math.Max(0, highY), 32);
        int stampedBlocks = 0;
        for (int cy = cy0; cy <= cy1; cy++)
            for (int cz = cz0; cz <= cz1; cz++)
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    feature.Stamp(chunk);
                    var raw = chunk.Raw;
                    bool any = false;
                    // Chunks the feature leaves all air are skipped, so neither their position nor
                    // their contents enter the digest, and a feature that stamps nothing yields
                    // "0:" followed by the empty-input hash prefix.
                    foreach (var block in raw) if (block != BlockType.Air) { any = true; break; }
                    if (!any) continue;
                    // Chunk coordinates go in ahead of the data, so the same blocks stamped into a
                    // different chunk change the digest.
                    digest.AppendData(BitConverter.GetBytes(cx));
                    digest.AppendData(BitConverter.GetBytes(cy));
                    digest.AppendData(BitConverter.GetBytes(cz));
                    var data = new byte[raw.Length * 2];
                    for (int i = 0; i < raw.Length; i++)
                    {
                        // Each block is widened to two little-endian bytes before hashing, but
                        // only the low byte of the block type is kept, so types above 255 would
                        // hash the same as their low byte.
                        ushort v = (ushort)(byte)raw[i];
                        data[i * 2] = (byte)v; data[i * 2 + 1] = (byte)(v >> 8);
                        if (v != 0) stampedBlocks++;
                    }
                    digest.AppendData(data);
                }
        // Only the first 16 hex characters (64 bits) of the digest are kept, behind the count of
        // non-air blocks.
        return $"{stampedBlocks}:{Convert.ToHexString(digest.GetHashAndReset())[..16]}";
    }

    private static (int Min, int Max)? StampedYRange(WorldFeature feature, RectI over, int fromY, int toY)
    {
        // The lowest and highest world Y the feature stamps a block at, within the named
        // chunk layers over the rectangle.
        int min = int.MaxValue, max = int.MinValue;
        for (int cy = VoxelWorld.FloorDiv(Math.Max(0, fromY), 32); cy <= VoxelWorld.FloorDiv(Math.Max(0, toY), 32); cy++)
            for (int cz = VoxelWorld.FloorDiv(over.MinZ, 32); cz <= VoxelWorld.FloorDiv(over.MaxZ, 32); cz++)
                for (int cx = VoxelWorld.FloorDiv(over.MinX, 32); cx <= VoxelWorld.FloorDiv(over.MaxX, 32); cx++)
                {
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    feature.Stamp(chunk);
                    var raw = chunk.Raw;
                    for (int i = 0; i < raw.Length; i++)
                        if (raw[i] != BlockType.Air)
                        {
                            // This assumes Y is the slowest axis of a 32 by 32 by 32 chunk, so
                            // index / 1024 is the layer within it; for example, index 2050 is at
                            // OriginY + 2.
                            int wy = chunk.OriginY + i / 1024;
                            min = Math.Min(min, wy); max = Math.Max(max, wy);
                        }
                }
        // When nothing is stamped, min stays at int.MaxValue and max at int.MinValue, so the check
        // fails and the result is null.
        return max >= min ? (min, max) : null;
    }

    private static RectI LiftFootprint(PoiBuilding b, StructureDefinition def, int siteX, int siteZ)
    {
        // Anchor takes the rotation, so the returned origin and size can differ from the raw
        // offset and the definition size.
        var (ox, oz, sx, sz) = StructureFeature.Anchor(siteX + b.X, siteZ + b.Z, def.SizeX, def.SizeZ, b.Rotation);
        return RectI.FromSize(ox, oz, sx, sz);
    }

    private static PoiBlueprint LiftStack(StructureDefinition def, bool joined)
    {
        int wx = def.SizeX, wz = def.SizeZ;
        // When joined, each copy gets lift 0 and a fifth copy is raised by SizeY; otherwise the
        // lift is left null.
        int? ground = joined ? 0 : null;
        var blueprint = new PoiBlueprint { Id = "lift_probe", Name = "Lift Probe" };
        blueprint.Buildings.Add(new PoiBuilding { Structure = def.Name, X = 0, Z = 0, Lift = ground });
        // The four copies are set one definition-size apart in X and Z, so the unrotated copies
        // tile a 2 by 2 grid.
        blueprint.Buildings.Add(new PoiBuilding { Structure = def.Name, X = wx, Z = 0, Lift = ground });
        blueprint.Buildings.Add(new PoiBuilding { Structure = def.Name, X = 0, Z = wz, Lift = ground });
        blueprint.Buildings.Add(new PoiBuilding { Structure = def.Name, X = wx, Z = wz, Lift = ground });
        if (joined) // a fifth copy lifted by one full building height
            blueprint.Buildings.Add(new PoiBuilding { Structure = def.Name, X = 0, Z = 0, Lift = def.SizeY });
        return blueprint;
    }

    /// <summary>SHA256 (uppercase hex) of the canonical lines, joined by newlines.</summary>
    private static string LiftGoldenOf(List<string> lines) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', lines))));
}
