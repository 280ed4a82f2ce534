using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Items;

/// <summary>
/// Turns a forged building into a structure definition and publishes it to the
/// structure library.
/// </summary>
public static class BuildingExport
{
    /// <summary>
    /// Files in this group never count as taken when a free slug is sought, so a forged building
    /// can be republished under its own name.
    /// </summary>
    public const string ForgeGroup = "F — forged in the building forge";

    /// <summary>
    /// Cells from y 1 to this height at the spawn column are cleared, so the settler has three free
    /// cells to stand in.
    /// </summary>
    internal const int StandingHeight = 3;

    /// <summary>
    /// Sizes, spawn and every box are shifted so that the smallest published x, y and z become
    /// zero; cells at x 5 to 9 give SizeX 5 and boxes from 0 to 4.
    /// </summary>
    public static StructureDefinition ToStructure(BuildingDesign design, string name)
    {
        var cells = PublishedCells(design);
        var def = new StructureDefinition
        {
            Name = name, Group = ForgeGroup,
            Storeys = design.HasUpperFloor ? 2 : 1, Price = design.Price, Role = "home"
        };
        // With no cells the definition keeps its default sizes and no ops, and Min would throw on
        // an empty set.
        if (cells.Count == 0) return def;
        int minX = cells.Keys.Min(c => c.x), minY = cells.Keys.Min(c => c.y),
            minZ = cells.Keys.Min(c => c.z);
        def.SizeX = cells.Keys.Max(c => c.x) - minX + 1;
        def.SizeY = cells.Keys.Max(c => c.y) - minY + 1;
        def.SizeZ = cells.Keys.Max(c => c.z) - minZ + 1;
        if (design.NpcSpawn is { } sp)
        {
            def.NpcSpawnX = sp.X - minX;
            def.NpcSpawnZ = sp.Z - minZ;
        }
        // One single-cell box per published cell, layer by layer.
        var runs = cells.OrderBy(c => c.Key.y).ThenBy(c => c.Key.z).ThenBy(c => c.Key.x);
        foreach (var (p, block) in runs)
            def.Ops.Add(new StructureOp
            {
                Op = "box", X0 = p.x - minX, X1 = p.x - minX,
                Y0 = p.y - minY, Y1 = p.y - minY, Z0 = p.z - minZ, Z1 = p.z - minZ,
                Material = NameOf(block)
            });
        return def;
    }

    /// <summary>Every cell the design publishes: the built shell, the interior cells,
    /// the furniture glow where the building stands, and a clear standing spot above
    /// a cobble floor at the settler's spawn.</summary>
    public static Dictionary<(int x, int y, int z), BlockType> PublishedCells(
        BuildingDesign design)
    {
        var cells = new Dictionary<(int x, int y, int z), BlockType>();
        // Later sources overwrite earlier ones at the same cell, so interior cells win over the
        // shell.
        design.Build((x, y, z, block) => cells[(x, y, z)] = block, includeRoof: true);
        foreach (var ((x, y, z), block) in design.InteriorCells)
            cells[(x, y, z)] = block;
        // Each furniture piece's glow, only over the building's own columns and only
        // where nothing solid stands.
        foreach (var item in design.Furniture)
            foreach (var p in design.FurnitureGlow(item))
                if (design.HasColumn(p.x, p.z) &&
                    (!cells.TryGetValue(p, out var inside) || inside == BlockType.Clip
                                                           || !Blocks.IsSolid(inside)))
                    cells[p] = BlockType.Glow;
        // This runs last so the clearing and the cobble floor win over shell, interior and glow.
        if (design.NpcSpawn is { } spawn)
        {
            for (int y = 1; y <= StandingHeight; y++) cells.Remove((spawn.X, y, spawn.Z));
            // The floor is always at y 0, whatever height the spawn itself has.
            cells[(spawn.X, 0, spawn.Z)] = BlockType.Cobble;
        }
        return cells;
    }

    // Remembers each blueprint's measured offset for as long as the blueprint lives.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            BuildingBlueprint,
            System.Runtime.CompilerServices.StrongBox<(int cx, int cz)>>
        Offsets = new();

    /// <summary>The smallest x and z of the blueprint's published cells.</summary>
    public static (int ox, int oz) PublishOffset(BuildingBlueprint blueprint)
    {
        // A blueprint is measured once; later calls return the stored offset until the blueprint
        // is collected.
        if (Offsets.TryGetValue(blueprint, out var remembered)) return remembered.Value;
        var measured = Measure(blueprint);
        Offsets.AddOrUpdate(blueprint,
            new System.Runtime.CompilerServices.StrongBox<(int, int)>(measured));
        return measured;
    }

    private static (int ox, int oz) Measure(BuildingBlueprint blueprint)
    {
        // Free-form blueprints are measured through the free building, which also counts quarter
        // cells.
        if (blueprint.IsFreeForm) return PublishOffset(FreeBuilding.Open(blueprint));
        // Special buildings keep their original zero coordinate.
        string owned = blueprint.Source;
        // Special buildings are published at zero, so their offset must not move them.
        if (owned != null && owned.Length > 0 && StructureLibrary.IsSpecial(owned))
            return (0, 0);
        var cells = PublishedCells(new BuildingDesign(blueprint));
        // Only x and z are returned; y is never shifted on publish.
        return cells.Count == 0 ? (0, 0) : (cells.Keys.Min(c => c.x), cells.Keys.Min(c => c.z));
    }

    /// <summary>The smallest x and z over the design's published cells and its quarter
    /// cells, the latter divided back into whole cells.</summary>
    public static (int ox, int oz) PublishOffset(FreeBuilding design)
    {
        // Special buildings keep their original zero coordinate.
        string source = design.Source;
        if (source != null && source.Length > 0 && StructureLibrary.IsSpecial(source))
            return (0, 0);
        var published = design.PublishedCells();
        int minX = int.MaxValue, minZ = int.MaxValue;
        foreach (var ((px, _, pz), _) in published)
        {
            minX = Math.Min(minX, px);
            minZ = Math.Min(minZ, pz);
        }
        // Quarter cells are four to a cell.
        foreach (var ((qx, _, qz), _) in design.QuarterCells)
        {
            // Division rounds down, so a negative quarter cell such as -1 gives -1 here, not 0.
            minX = Math.Min(minX, (int)Math.Floor(qx / 4.0));
            minZ = Math.Min(minZ, (int)Math.Floor(qz / 4.0));
        }
        // int.MaxValue still in minX means neither published nor quarter cells existed.
        return minX != int.MaxValue ? (minX, minZ) : (0, 0);
    }

    /// <summary>The forged file: the published cells and quarter cells as boxes, moved
    /// by <see cref="PublishOffset(FreeBuilding)"/>, together with the settler's spawn,
    /// the sale sign, the guard posts and the doors.</summary>
    public static StructureDefinition ToStructure(FreeBuilding design, string name)
    {
        var def = new StructureDefinition
        {
            Name = name, Group = ForgeGroup,
            Storeys = design.HasUpperFloor ? 2 : 1, Price = design.Price, Role = "home"
        };
        var published = design.PublishedCells();
        var quarters = design.QuarterCells;
        // QuarterCount is checked rather than the quarters dictionary, so both empty counts mean
        // no sizes are set.
        if (published.Count == 0 && design.QuarterCount == 0) return def;
        var (ox, oz) = PublishOffset(design);
        var cells = published.ToDictionary(
            c => (x: c.Key.px - ox, y: c.Key.py, z: c.Key.pz - oz), c => c.Value);
        // Quarter cells shift by four times the cell offset to stay aligned with whole cells.
        var work = quarters.ToDictionary(
            c => (x: c.Key.qx - ox * 4, y: c.Key.qy, z: c.Key.qz - oz * 4), c => c.Value);
        // Starting at zero means sizes are at least one in each axis even if every shifted
        // coordinate is negative.
        int maxX = 0, maxY = 0, maxZ = 0;
        foreach (var (p, _) in cells)
        {
            maxX = Math.Max(maxX, p.x);
            maxY = Math.Max(maxY, p.y);
            maxZ = Math.Max(maxZ, p.z);
        }
        foreach (var ((qx, qy, qz), _) in work)
        {
            maxX = Math.Max(maxX, qx / 4);
            // Quarter y is divided by four as well, while published y is used as it stands.
            maxY = Math.Max(maxY, qy / 4);
            maxZ = Math.Max(maxZ, qz / 4);
        }
        def.SizeX = maxX + 1;
        def.SizeY = maxY + 1;
        def.SizeZ = maxZ + 1;
        if (design.NpcSpawn is { } sp)
        {
            def.NpcSpawnX = sp.X - ox;
            def.NpcSpawnZ = sp.Z - oz;
        }
        if (design.SaleSign is { } sale)
        {
            def.SaleSign = new StructureSaleSign { X = sale.X - ox, Y = sale.Y, Z = sale.Z - oz,
                                                   Face = sale.Face };
        }
        // An empty guard list is stored as null, not as an empty list.
        def.GuardPosts = design.GuardPosts.Count == 0 ? null
            : design.GuardPosts.Select(g => new StructureGuardPost
            {
                X = g.X - ox, Y = g.Y, Z = g.Z - oz, Face = g.Face
            }).ToList();
        def.Ops = StructureCells.Boxes(cells);
        def.QuarterOps = StructureCells.Boxes(work);
        def.Doors = design.Doors.Select(d => new StructureDoor
        {
            X0 = d.X0 - ox, X1 = d.X1 - ox, Y0 = d.Y0, Y1 = d.Y1,
            Z0 = d.Z0 - oz, Z1 = d.Z1 - oz,
            Face = design.FaceOf(d)
        }).ToList();
        return def;
    }

    /// <summary>Publishes the forged building under its source name, or else under a
    /// free slug of the given name, allowing a built-in file to be overwritten.
    /// Returns the name the file was saved under.</summary>
    public static string Publish(FreeBuilding design, string name)
    {
        // A design with a source republishes over that file; only a new design gets a fresh slug.
        string full = design.Source is { Length: > 0 } source ? source : FreeSlug(Slug(name));
        var definition = ToStructure(design, full);
        KeepFiling(definition);
        // Unlike the blueprint path, special buildings are saved here too, over built-in files.
        StructureLibrary.Save(definition, overSpecial: true);
        return full;
    }

    /// <summary>Publishes the design under its source name, or else under a free slug
    /// of the given name. A special building is left unpublished. Returns the name
    /// used.</summary>
    public static string Publish(BuildingDesign design, string name)
    {
        string full = design.Source is { Length: > 0 } source ? source : FreeSlug(Slug(name));
        // This check runs on the chosen name, so a new slug that matches a special file is skipped
        // too.
        if (StructureLibrary.IsSpecial(full))
        {
            System.Console.WriteLine(
                $"  kept {full}: a special building - its own file is the original, the forge's copy is not published");
            return full;
        }
        var definition = ToStructure(design, full);
        KeepFiling(definition);
        StructureLibrary.Save(definition);
        return full;
    }

    /// <summary>Carries over from the standing file of the same name its group, role
    /// and rotor, keeps its sizes where the new cells are smaller, and keeps its door
    /// block when neither file has grid doors and the new file lacks that door.</summary>
    public static void KeepFiling(StructureDefinition definition)
    {
        var standing = StructureLibrary.Find(definition.Name);
        if (standing == null) return;
        // Group and role always come from the standing file, overriding the forge group and
        // "home".
        definition.Group = standing.Group;
        definition.Role = standing.Role;
        // A rotor set by the new definition is kept; otherwise a copy of the standing one is
        // taken.
        if (definition.Rotor == null) definition.Rotor = standing.Rotor?.Copy();
        var keys = StructureCells.Of(definition).Blocks.Keys;
        if (keys.Any())
        {
            // Sizes only grow: where the largest new cell index lies inside the standing size, the
            // standing size is kept.
            if (keys.Max(k => k.Item1) < standing.SizeX)
                definition.SizeX = standing.SizeX;
            if (keys.Max(k => k.Item2) < standing.SizeY)
                definition.SizeY = standing.SizeY;
            if (keys.Max(k => k.Item3) < standing.SizeZ)
                definition.SizeZ = standing.SizeZ;
        }
        // A door box is carried over only when neither file uses grid doors.
        if (definition.Doors.Count == 0 && standing.Doors.Count == 0)
        {
            var standingDoor = standing.Ops.FirstOrDefault(
                op => op.Op == "box" && op.Material == "DOOR");
            if (standingDoor != null)
            {
                var own = definition.Ops.FirstOrDefault(op => op.Material == "DOOR");
                bool same = own != null &&
                            own.X0 == standingDoor.X0 && own.X1 == standingDoor.X1 &&
                            own.Y0 == standingDoor.Y0 && own.Y1 == standingDoor.Y1 &&
                            own.Z0 == standingDoor.Z0 && own.Z1 == standingDoor.Z1;
                // A door box already at the same place is not added twice.
                if (!same)
                {
                    // Only where every cell of the standing door is covered by the new file.
                    var footprint = StructureCells.Of(definition).Blocks;
                    // The standing door is restored only if every one of its cells is filled in
                    // the new file.
                    bool floored = true;
                    for (int fy = standingDoor.Y0; fy <= standingDoor.Y1 && floored; fy++)
                        for (int fz = standingDoor.Z0; fz <= standingDoor.Z1 && floored; fz++)
                            for (int fx = standingDoor.X0; fx <= standingDoor.X1 && floored; fx++)
                                floored = footprint.ContainsKey((fx, fy, fz));
                    if (floored)
                        definition.Ops.Insert(0, new StructureOp
                        {
                            Op = "box", X0 = standingDoor.X0, X1 = standingDoor.X1,
                            Y0 = standingDoor.Y0, Y1 = standingDoor.Y1,
                            Z0 = standingDoor.Z0, Z1 = standingDoor.Z1,
                            Material = "DOOR"
                        });
                }
            }
        }
    }

    /// <summary>The wanted slug if no file outside the forge group holds it, else the
    /// first free "_2" to "_999" variant; the wanted slug when none is free.</summary>
    private static string FreeSlug(string wanted)
    {
        bool Taken(string slug)
        {
            var def = StructureLibrary.Find(slug);
            return def != null && def.Group != ForgeGroup;
        }
        // Only a file outside the forge group blocks a name; an earlier forged file with it is
        // overwritten.
        if (!Taken(wanted)) return wanted;
        for (int i = 2; i < 1000; i++)
        {
            string next = wanted + "_" + i;
            if (!Taken(next)) return next;
        }
        // With all 998 variants taken, the wanted slug is reused and saving overwrites that file.
        return wanted;
    }

    /// <summary>The material name a block is saved under in a structure file.</summary>
    internal static string NameOf(BlockType block) => block switch
    {
        BlockType.Plaster => "WALL",
        BlockType.DarkPlank => "FRAME",
        BlockType.Thatch => "ROOF",
        BlockType.Plank => "FLOOR",
        BlockType.Cobble => "COBBLE",
        BlockType.Glass => "GLASS",
        BlockType.Door => "DOOR",
        BlockType.Lantern => "LANTERN",
        BlockType.Flame => "FLAME",
        BlockType.Clip => "CLIP",
        BlockType.Glow => "GLOW",
        BlockType.Ember => "EMBER",
        BlockType.Stone => "STONE",
        BlockType.Gravel => "GRAVEL",
        BlockType.MossStone => "MOSS_STONE",
        BlockType.Sandstone => "SANDSTONE",
        BlockType.Clay => "CLAY",
        BlockType.RoofTile => "ROOF_TILE",
        BlockType.ShingleDark => "SHINGLE_DARK",
        BlockType.AnvilIron => "ANVIL_IRON",
        BlockType.CoalPile => "COAL_PILE",
        BlockType.AwningRed => "AWNING_RED",
        BlockType.AwningCream => "AWNING_CREAM",
        BlockType.SawnTimber => "SAWN_TIMBER",
        BlockType.ClothBolt => "CLOTH_BOLT",
        BlockType.WaterBlock => "WATER_BLOCK",
        BlockType.Produce => "PRODUCE",
        BlockType.Pottery => "POTTERY",
        BlockType.Canvas => "CANVAS",
        BlockType.LinenCream => "LINEN_CREAM",
        BlockType.LeatherTan => "LEATHER_TAN",
        BlockType.LeatherDark => "LEATHER_DARK",
        BlockType.WoolRust => "WOOL_RUST",
        BlockType.Soot => "SOOT",
        BlockType.BarkOak => "BARK",
        BlockType.LeavesOak => "LEAVES",
        BlockType.Dirt => "DIRT",
        BlockType.Brass => "BRASS",
        BlockType.WoolBlue => "WOOL_BLUE",
        BlockType.WoolGreen => "WOOL_GREEN",
        BlockType.FeltBlack => "FELT_BLACK",
        BlockType.GrassTuft => "GRASS_TUFT",
        BlockType.DryTuft => "DRY_TUFT",
        BlockType.Fern => "FERN",
        BlockType.Reed => "REED",
        BlockType.FlowerRed => "FLOWER_RED",
        BlockType.FlowerGold => "FLOWER_GOLD",
        BlockType.FlowerWhite => "FLOWER_WHITE",
        BlockType.FlowerViolet => "FLOWER_VIOLET",
        _ => "STONE"
    };

    /// <summary>
    /// "My  House!" gives "my_house"; a name with no letters or digits gives "forged_building".
    /// </summary>
    public static string Slug(string name)
    {
        string s = new string(name.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        while (s.Contains("__")) s = s.Replace("__", "_");
        s = s.Trim('_');
        return s.Length > 0 ? s : "forged_building";
    }
}
