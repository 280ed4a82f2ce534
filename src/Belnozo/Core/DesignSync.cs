/*
 * Checks building designs against the live structures they name as their source, re-saves the ones
 * that drift, and relocates POI placements when the re-save moves a structure's origin or size.
 * Run loads the asset, building and POI databases, then sends each sourced design through
 * Differences. A design that differs is rebuilt from the live structure's blocks plus its own
 * furniture and floor data, exported again, and checked once more with the expected shift before
 * anything is written. StampHash generates the same seeded terrain under old and current content
 * files and reports voxel changes near the named structures. UseContent swaps global content
 * state, so StampHash pairs every switch to old files with a switch back to current content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
namespace Belnozo.Core;

/// <summary> Brings building designs into line with the structures they were published from, and
/// moves the POI placements of any structure whose origin or footprint the re-save shifts.</summary>
internal static class DesignSync
{
    /// <summary> What a saved design does NOT carry of the live structure it was
    /// published from, or empty if it does.</summary>
    public static List<string> Differences(BuildingBlueprint print, StructureDefinition live)
    {
        // The design goes through the same export path that publishing uses, under the live
        // structure's name, so the comparison sees what a publish would produce.
        var saved = BuildingExport.ToStructure(FreeBuilding.Open(print), live.Name);
        BuildingExport.KeepFiling(saved);
        // A zero shift with sizeToo set means no re-origin is expected, and size and storey
        // changes count as differences.
        return Differences(live, saved, (0, 0), true);
    }

    /// <summary>
    /// Live x and z coordinates are moved into the saved frame by subtracting the shift: with shift
    /// (2,1), a live block at (10,y,5) is compared with saved (8,y,4). With sizeToo false, size,
    /// storeys and re-origin are not reported.
    /// </summary>
    static List<string> Differences(StructureDefinition live, StructureDefinition saved, (int, int) shift, bool sizeToo)
    {
        var problems = new List<string>();
        var world = StructureCells.Of(live);
        var design = StructureCells.Of(saved);

        // A cell whose value changed counts once, as lost, because added only counts keys absent
        // from before. The message lists at most three lost cells and shows the new value when the
        // key still exists.
        void diff(string what, Dictionary<(int, int, int), string> before, Dictionary<(int, int, int), string> after)
        {
            var lost = before.Where(c => !after.TryGetValue(c.Key, out var o) || o != c.Value).ToList();
            var added = after.Where(c => !before.ContainsKey(c.Key)).ToList();
            if (lost.Count + added.Count == 0)
                return;
            problems.Add($"{what} {before.Count}->{after.Count}, {lost.Count} lost or changed, {added.Count} added "
                         + $"[{string.Join(" ", lost.Take(3).Select(c => $"-{c.Key}={c.Value}" + (after.TryGetValue(c.Key, out var o) ? "->" + o : "")))}]");
        }

        diff("blocks", Shifted(world.Blocks, shift.Item1, shift.Item2), Shifted(design.Blocks, 0, 0));
        // Quarter coordinates are four per block, so a shift of (1,0) moves quarter x by 4.
        diff("quarters", Shifted(world.Quarters, shift.Item1 * 4, shift.Item2 * 4), Shifted(design.Quarters, 0, 0));

        // Doors are compared by serialized text, so order and every field matter; y is never
        // shifted because the shift is horizontal.
        if (Json(live.Doors.Select(d => new StructureDoor
        {
            X0 = d.X0 - shift.Item1, X1 = d.X1 - shift.Item1,
            Y0 = d.Y0, Y1 = d.Y1,
            Z0 = d.Z0 - shift.Item2, Z1 = d.Z1 - shift.Item2, Face = d.Face
        }).ToList()) != Json(saved.Doors))
            problems.Add($"doors {Json(live.Doors)} -> {Json(saved.Doors)}");

        // A missing spawn coordinate stays null rather than being shifted, so null only matches
        // null.
        if ((live.NpcSpawnX is { } sx ? sx - shift.Item1 : (int?)null, live.NpcSpawnZ is { } sz ? sz - shift.Item2 : (int?)null) is var spot
            && (saved.NpcSpawnX, saved.NpcSpawnZ) != spot)
            problems.Add("villager spot");

        if (live.Price != saved.Price)
            problems.Add($"price {live.Price} -> {saved.Price}");

        // With no live sign the board is null, which serializes the same as a null saved sign.
        var board = live.SaleSign is not { } sign ? null : new StructureSaleSign
        {
            X = sign.X - shift.Item1, Y = sign.Y, Z = sign.Z - shift.Item2, Face = sign.Face
        };
        if (Json(board) != Json(saved.SaleSign))
            problems.Add("sale board");
        // If live has no guard posts the null-conditional yields null, which matches only a null
        // list on the saved side.
        if (Json(live.GuardPosts?.Select(g => new StructureGuardPost
                    { X = g.X - shift.Item1, Y = g.Y, Z = g.Z - shift.Item2, Face = g.Face }).ToList())
            != Json(saved.GuardPosts))
            problems.Add("guard posts");
        // Sails are compared without any shift applied.
        if (Json(live.Rotor) != Json(saved.Rotor))
            problems.Add($"sails {Json(live.Rotor)} -> {Json(saved.Rotor)}");

        if (sizeToo)
        {
            if (live.SizeX != saved.SizeX || live.SizeY != saved.SizeY || live.SizeZ != saved.SizeZ)
                problems.Add($"size {live.SizeX}x{live.SizeY}x{live.SizeZ} -> {saved.SizeX}x{saved.SizeY}x{saved.SizeZ}");
            if (live.Storeys != saved.Storeys)
                problems.Add($"storeys {live.Storeys} -> {saved.Storeys}");
            // Run passes sizeToo as false when it supplies its own shift, so this line only fires
            // from the public overload.
            if (shift is not (0, 0))
                problems.Add($"re-origined by {shift}");
        }

        return problems;
    }

    /// <summary>
    /// Removes CLIP and GLOW cells so they never count as differences, and moves x by dx and z by
    /// dz; passing 0,0 just gives a filtered copy.
    /// </summary>
    internal static Dictionary<(int, int, int), string> Shifted(IReadOnlyDictionary<(int, int, int), string> cells, int dx, int dz)
        => cells.Where(c => c.Value is not ("CLIP" or "GLOW"))
                .ToDictionary(c => (c.Key.Item1 - dx, c.Key.Item2, c.Key.Item3 - dz), c => c.Value);

    /// <summary>
    /// Serialized text serves as structural equality for the nested door, sign, post and sail
    /// values.
    /// </summary>
    internal static string Json(object o) => System.Text.Json.JsonSerializer.Serialize(o);

    /// <summary> Generates the chunks around the named structures' placements under the old structure and
    /// POI files and under the current ones, and prints where their voxels differ. Returns 3 if any do.</summary>
    public static int StampHash(int seed, int radius, string oldStructures, string oldPois, System.Collections.Generic.HashSet<string> names)
    {
        // A square from -radius to radius on both axes, handed to feature collection.
        var area = new RectI(-radius, -radius, radius, radius);
        var boxes = new List<(string name, RectI area, int groundY)>();
        var beforeFound = new List<string>();
        var afterFound = new List<string>();
        UseContent(oldStructures, oldPois);
        var before = StampChunks(beforeFound);
        UseContent(null, null);
        var after = StampChunks(afterFound);
        // Old and current chunk sets are merged so that chunks touched under either content get
        // compared.
        before.UnionWith(after);
        System.Console.WriteLine($"{beforeFound.Count} buildings before, {afterFound.Count} after, {before.Count} chunks");
        foreach (var f in beforeFound.Except(afterFound))
            System.Console.WriteLine($"  only before: {f}");
        foreach (var f in afterFound.Except(beforeFound))
            System.Console.WriteLine($"  only after:  {f}");
        // Both generation passes below use the merged set held in before, so the two dictionaries
        // have the same keys.
        UseContent(oldStructures, oldPois);
        var beforeCells = CellsOf(before);
        UseContent(null, null);
        var afterCells = CellsOf(before);
        var differing = 0;
        var byKind = new Dictionary<string, int>();
        var reachup = new Dictionary<string, int>();
        foreach (var chunk in before.OrderBy(p => p.X).ThenBy(p => p.Z).ThenBy(p => p.Y))
        {
            var oldChunk = beforeCells[chunk];
            var newChunk = afterCells[chunk];
            var n = 0;
            var seen = new List<string>();
            for (var i = 0; i < oldChunk.Length; i++)
            {
                if (oldChunk[i] == newChunk[i])
                    continue;
                n++;
                var kind = $"{oldChunk[i]}->{newChunk[i]}";
                byKind[kind] = byKind.GetValueOrDefault(kind) + 1;
                // Raw index layout is x fastest, then z, then y: i = 1057 gives local x 1, z 1, y
                // 1.
                var wx = chunk.X * 32 + i % 32;
                var wz = chunk.Z * 32 + i / 32 % 32;
                var wy = chunk.Y * 32 + i / 1024;
                // Picks the placement box with the smallest Chebyshev distance outside its
                // footprint, which is negative inside it. boxes holds the placements from the last
                // StampChunks call, which ran under current content.
                var near = boxes.OrderBy(b => Math.Max(Math.Max(b.area.MinX - wx, wx - b.area.MaxX), Math.Max(b.area.MinZ - wz, wz - b.area.MaxZ))).FirstOrDefault();
                var far = Math.Max(Math.Max(near.area.MinX - wx, wx - near.area.MaxX), Math.Max(near.area.MinZ - wz, wz - near.area.MaxZ));
                // Inside the footprint a voxel is "under" at or below ground level, otherwise
                // "inside"; up to 6 columns out it is "yard", e.g. 3 beyond MaxX.
                var where = far <= 0 ? (wy <= near.groundY ? "under" : "inside") : far <= 6 ? "yard" : "beyond";
                // CLIP takes priority over tree parts when a voxel could be both.
                var part = newChunk[i] == BlockType.Clip || oldChunk[i] == BlockType.Clip ? "CLIP" : Blocks.IsTreePart(oldChunk[i]) || Blocks.IsTreePart(newChunk[i]) ? "tree" : "other";
                var owner = $"{near.name} {where} {part}";
                reachup[owner] = reachup.GetValueOrDefault(owner) + 1;
                if (seen.Count < 3)
                    seen.Add($"({chunk.X * 32 + i % 32},{chunk.Y * 32 + i / 1024},{chunk.Z * 32 + i / 32 % 32}) {kind}");
            }
            if (n == 0)
                continue;
            differing += n;
            System.Console.WriteLine($"  chunk {chunk}: {n} voxels differ, e.g. {string.Join("; ", seen)}");
        }
        System.Console.WriteLine($"{differing} voxels differ in all");
        foreach (var (owner, n) in reachup.OrderByDescending(p => p.Value))
            System.Console.WriteLine($"  BY {n,6} {owner}");
        foreach (var (kind, n) in byKind.OrderByDescending(p => p.Value))
            System.Console.WriteLine($"  {n,6} {kind}");
        // Exit code 3 signals at least one differing voxel.
        return differing is 0 ? 0 : 3;

        // Clears boxes so they describe only this pass. For each placement of a named structure it
        // adds every chunk covering the footprint widened by 10, from 8 below ground to 12 above
        // the prefab's height.
        HashSet<ChunkPos> StampChunks(List<string> found)
        {
            boxes.Clear();
            var generator = new TerrainGenerator(seed);
            var whole = new List<WorldFeature>();
            generator.Features.Collect(area, whole);
            var chunks = new HashSet<ChunkPos>();
            foreach (var placement in whole.OfType<StructureFeature>())
            {
                if (!names.Contains(placement.Prefab.Name))
                    continue;
                found.Add($"{placement.Prefab.Name}@{placement.OriginX},{placement.OriginZ} r{placement.Rotation} y{placement.GroundY} {placement.WorldSizeX}x{placement.WorldSizeZ}");
                boxes.Add((placement.Prefab.Name, placement.Footprint, placement.GroundY));
                var footprint = placement.Footprint;
                var box = footprint.Expanded(10);
                // DivRem truncates toward zero, so the extra -1 covers negative edges: MinX -5
                // gives 0, then -1, whose chunk spans -32..-1.
                for (var cx = Math.DivRem(box.MinX, 32, out _) - 1; cx * 32 <= box.MaxX; cx++)
                    for (var cz = Math.DivRem(box.MinZ, 32, out _) - 1; cz * 32 <= box.MaxZ; cz++)
                        for (var cy = (placement.GroundY - 8) / 32; cy * 32 <= placement.GroundY + placement.Prefab.SizeY + 12; cy++)
                            chunks.Add(new ChunkPos(cx, cy, cz));
            }
            return chunks;
        }

        Dictionary<ChunkPos, BlockType[]> CellsOf(IEnumerable<ChunkPos> chunks)
        {
            // A fresh generator with the same seed each pass, so differences come only from the
            // content chosen through UseContent.
            var generator = new TerrainGenerator(seed);
            var cells = new Dictionary<ChunkPos, BlockType[]>();
            foreach (var pos in chunks)
            {
                var generated = new Chunk(pos);
                generator.Generate(generated);
                // The raw array is cloned so the stored cells do not depend on the Chunk object.
                cells[pos] = (BlockType[])generated.Raw.Clone();
            }
            return cells;
        }
    }

    /// <summary> Re-saves every building design that no longer matches the structure it names as its
    /// source, moving the POI placements the re-save would shift. With dry set nothing is written.
    /// Returns 3 if any design was refused.</summary>
    public static int Run(bool dry, IReadOnlyCollection<string> only)
    {
        var assets = new AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        // Furniture assets are resolved through this hook later in the loop.
        BuildingDesign.ResolveAsset = assets.Find;
        var buildings = new BuildingDatabase(Paths.Buildings);
        buildings.Load();
        var pois = new PoiDatabase(Paths.Pois);
        pois.Load();
        var synced = 0;
        var refused = 0;
        var moved = 0;
        var touched = new HashSet<PoiBlueprint>();
        // Iterates a copy because the loop saves designs into the same database.
        foreach (var design in buildings.All.ToList())
        {
            // An empty filter means every design is considered.
            if (only.Count > 0 && !only.Contains(design.Id))
                continue;
            // Designs without a source, or whose source structure cannot be found, are skipped
            // without a message.
            var source = design.Source;
            if (string.IsNullOrEmpty(source))
                continue;
            var live = StructureLibrary.Find(source);
            if (live == null)
                continue;
            var problems = Differences(design, live);
            if (problems.Count == 0)
                continue;
            Console.WriteLine($"{design.Id} -> {source}: {string.Join("; ", problems)}");

            var building = FreeBuilding.FromStructure(live);
            // Live doors are removed from the building and copied verbatim onto the blueprint
            // afterwards.
            foreach (var door in building.Doors.ToList())
                building.RemoveDoor(door);
            // Furniture is moved by the design's publish offset into the live structure's frame.
            var (offX, offZ) = BuildingExport.PublishOffset(design);
            var furniture = design.Furniture.Select(item =>
            {
                var copy = item.Copy();
                copy.X -= offX;
                copy.Z -= offZ;
                return copy;
            }).ToList();
            var opened = FreeBuilding.Open(design);
            foreach (var piece in furniture)
            {
                var asset = BuildingDesign.ResolveAsset(piece.AssetId);
                if (asset == null)
                    continue;
                // Furniture cells are in quarters, so dividing by 4 gives block columns: a piece
                // at (3,5) with cell (6,_,9) covers column (4,7). CLIP and GLOW blocks in those
                // columns, from the base up to 12 above it, are removed.
                var baseY = opened.FurnitureBaseY(piece.Upper);
                var columns = BuildingDesign.FurnitureCells(asset, piece.Rotation)
                    .Select(cell => (piece.X + cell.Item1 / 4, piece.Z + cell.Item3 / 4))
                    .Distinct();
                foreach (var (x, z) in columns)
                    for (var y = baseY; y <= baseY + 12; y++)
                        if (building.BlockCells.TryGetValue((x, y, z), out var kind) && kind is ("CLIP" or "GLOW"))
                            building.RemoveBlock(x, y, z);
            }

            // Blocks come from the live structure; id, name, furniture, floor mark and wall
            // heights come from the design, and the price comes from live.
            var redone = building.ToBlueprint(design.Id, design.Name);
            redone.Source = source;
            redone.Doors = live.Doors.Select(door => new StructureDoor
            {
                X0 = door.X0, X1 = door.X1, Y0 = door.Y0, Y1 = door.Y1, Z0 = door.Z0, Z1 = door.Z1, Face = door.Face
            }).ToList();
            redone.Furniture = furniture;
            redone.SecondFloor = design.SecondFloor is not { } floor ? null : new BuildingFloorMark
            {
                Y = floor.Y, X0 = floor.X0 - offX, X1 = floor.X1 - offX, Z0 = floor.Z0 - offZ, Z1 = floor.Z1 - offZ
            };
            redone.WallHeight = design.WallHeight;
            redone.UpperWallHeight = design.UpperWallHeight;
            redone.HeadroomMeasured = design.HeadroomMeasured;
            redone.Price = live.Price;
            var reopened = FreeBuilding.Open(redone);
            // The offset of the rebuilt blueprint is how far the export will re-origin it, and it
            // is used as the expected shift.
            var shift = BuildingExport.PublishOffset(reopened);
            var saved = BuildingExport.ToStructure(reopened, source);
            BuildingExport.KeepFiling(saved);
            // Size is not checked here because size changes are handled by moving POI placements
            // below.
            var left = Differences(live, saved, shift, false);
            if (left.Count > 0)
            {
                Console.WriteLine("  REFUSED - the forge cannot carry: " + string.Join("; ", left));
                refused++;
                continue;
            }

            // Placements move only when the origin shifts or the horizontal size changes.
            if (shift is not (0, 0) || live.SizeX != saved.SizeX || live.SizeZ != saved.SizeZ)
            {
                // The first live block serves as a reference. Comparing where
                // StructureFeature.Cell places it under the old and new layouts gives the
                // correction applied to each placement's centre.
                var (refX, _, refZ) = StructureCells.Of(live).Blocks.Keys.First();
                foreach (var poi in pois.All)
                    foreach (var placed in poi.Buildings.Where(entry => entry.Structure == source))
                    {
                        var (oldX, oldZ, _, _) = StructureFeature.Anchor(placed.X, placed.Z, live.SizeX, live.SizeZ, placed.Rotation);
                        var was = StructureFeature.Cell(oldX, oldZ, live.SizeX, live.SizeZ, placed.Rotation, refX, refZ);
                        var (newX, newZ, _, _) = StructureFeature.Anchor(placed.X, placed.Z, saved.SizeX, saved.SizeZ, placed.Rotation);
                        // In the saved frame the reference block sits at its live coordinates
                        // minus the shift.
                        var now = StructureFeature.Cell(newX, newZ, saved.SizeX, saved.SizeZ, placed.Rotation, refX - shift.Item1, refZ - shift.Item2);
                        var dx = was.Item1 - now.Item1;
                        var dz = was.Item2 - now.Item2;
                        if (dx == 0 && dz == 0)
                            continue;
                        Console.WriteLine($"  {poi.Id}: {source} centre {placed.X},{placed.Z} turn {placed.Rotation} -> {placed.X + dx},{placed.Z + dz}");
                        placed.X += dx;
                        placed.Z += dz;
                        touched.Add(poi);
                        moved++;
                    }
                // Other content files that quote the source name are only reported, never edited.
                foreach (var file in Directory.EnumerateFiles(Paths.ContentRoot, "*.json", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(Paths.ContentRoot, file).Replace('\\', '/');
                    if (!relative.StartsWith("pois/") && !relative.StartsWith("structures/") && !relative.StartsWith("buildings")
                        && File.ReadAllText(file).Contains("\"" + source + "\"", StringComparison.Ordinal))
                        Console.WriteLine($"  NOTE {relative} names {source} and is not moved by this tool");
                }
            }

            // Dry runs count designs that would be synced as well.
            synced++;
            if (dry)
                continue;
            buildings.Save(redone);
            BuildingExport.Publish(FreeBuilding.Open(redone), redone.Name);
            // Both sides are reloaded after saving and publishing to confirm the written files
            // match.
            var still = Differences(buildings.Find(redone.Id), StructureLibrary.Find(source));
            if (still.Count > 0)
                Console.WriteLine("  STILL DIFFERS after the save: " + string.Join("; ", still));
        }
        // Each touched POI file is saved once, after all designs are processed.
        if (!dry)
            foreach (var poi in touched)
                pois.Save(poi);
        Console.WriteLine($"{synced} design(s) {(dry ? "would be " : "")}synced, {refused} refused, {moved} POI placement(s) {(dry ? "would be " : "")}moved");
        return refused != 0 ? 3 : 0;
    }

    /// <summary> Points the structure library and the POI placements at the given files, or back at
    /// the current content when they are null.</summary>
    internal static void UseContent(string structures, string pois)
    {
        // The library is reset right after the path changes so the next generation pass sees the
        // switched content; null restores the current files.
        Paths.StructuresOverride = structures;
        StructureLibrary.Reset();
        PoiDatabase database = null;
        if (pois != null)
        {
            database = new PoiDatabase(pois);
            database.Load();
        }
        // A null database is passed through when pois is null, returning placements to the current
        // content.
        PoiPlacementSource.UseOverride(database);
    }
}
