namespace Belnozo.Items;

using Belnozo.World;

/// <summary>
/// The resource pits laid into the asset store: rock and ore outcrops, mines, timber piles and flax
/// patches. Each pit keeps two cell lists:
///   - UNMINED - the full pit as it is first laid;
///   - MINED OUT - the same footprint once it has been worked, with the ore spent and the ground
///     around it left as gravel, moss or fern.
/// All shapes are built around the centre (16,16) of a 32-cell block from a position hash, so the
/// same inputs always give the same pit.
/// </summary>
public static class OrePits
{
    private const int Mid = 16;

    // The kind the mine pits are listed under when they are laid.
    private const ResourceKind MineKind = ResourceKind.Wood;

    /// <summary>Lays any pit the save does not have yet, so existing worlds gain one, and gives pits saved without a spent list one. Returns how many were laid or updated.</summary>
    public static int Ensure(AssetDatabase assets)
    {
        var laid = 0;
        // Mine pits are listed with MineKind, but Build checks MineShapeOf first, so the kind
        // given here never decides how a mine is built.
        var all = ResourceSpots.AllPits().Concat(ResourceSpots.AllMinePits().Select(m => (MineKind, m.Item1, m.Item2)));
        foreach (var (kind, shape, id) in all)
        {
            var existing = assets.Find(id);
            // A pit that is already present and has a spent list is left as it is, so running this
            // again changes nothing.
            if (existing == null) { assets.Save(Build(kind, shape, id)); laid++; }
            else if (existing.SpentCells == null)
            {
                // A save from before the spent lists keeps its cells and only gains the spent state.
                existing.SpentCells = Build(kind, shape, id).SpentCells;
                // Build is called again only to take its spent list. Because the hash is
                // deterministic, that list matches a freshly laid pit of the same shape.
                assets.Save(existing); laid++;
            }
        }
        return laid;
    }

    /// <summary>Builds the blueprint of one pit: its full cells and its mined-out cells.</summary>
    public static AssetBlueprint Build(ResourceKind kind, PitShape shape, string id)
    {
        var cells = new List<AssetCellData>();   // UNMINED
        var spent = new List<AssetCellData>();   // MINED OUT
        // A mine entry overrules the kind: a mine is built as a mixed-ore rock.
        if (ResourceSpots.MineShapeOf(id) is { } mineShape) Mine(mineShape, cells, spent);
        else if (kind == ResourceKind.Wood) Timber(shape, cells, spent);
        else if (kind == ResourceKind.Flax) Flax(shape, cells, spent);
        else Rock(kind, shape, cells, spent);
        // MineShapeOf is asked a second time so the name matches the path taken above. A mine is
        // always named after its stone shape, such as "Mine Pit Outcrop".
        return new AssetBlueprint { Id = id, Name = ResourceSpots.MineShapeOf(id) is { } m ? "Mine Pit " + ShapeName(ResourceKind.Stone, m) : Name(kind, shape), Cells = cells, SpentCells = spent };
    }

    public static string Name(ResourceKind kind, PitShape shape) => kind switch
    {
        ResourceKind.Wood => "Timber " + ShapeName(kind, shape),
        ResourceKind.Stone => "Stone " + ShapeName(kind, shape),
        ResourceKind.Copper => "Copper " + ShapeName(kind, shape),
        ResourceKind.Aluminum => "Aluminum " + ShapeName(kind, shape),
        ResourceKind.Flax => "Flax " + ShapeName(kind, shape),
        _ => "Iron " + ShapeName(kind, shape),
    };

    // Timber and flax name their growth; rock pits name the shape of the rock.
    private static string ShapeName(ResourceKind kind, PitShape shape) => kind == ResourceKind.Wood
        ? shape switch { PitShape.Outcrop => "Fallen", PitShape.Cluster => "Stack", _ => "Stump" }
        : kind == ResourceKind.Flax
        ? shape switch { PitShape.Outcrop => "Clump", PitShape.Cluster => "Tufts", _ => "Patch" }
        : shape switch { PitShape.Outcrop => "Outcrop", PitShape.Cluster => "Cluster", _ => "Scree" };

    /// <summary>
    /// The MINE: a copper rock whose vein cells are split by hash into copper, aluminum and iron,
    /// about a third each.
    /// </summary>
    private static void Mine(PitShape shape, List<AssetCellData> whole, List<AssetCellData> spent)
    {
        // The rock is first built as copper so every vein cell is OreCopper. The loop below then
        // splits those cells, and the spent list is left alone because its vein cells are already
        // OreSpent.
        Rock(ResourceKind.Copper, shape, whole, spent);
        for (var i = 0; i < whole.Count; i++)
        {
            if (whole[i].Block != BlockType.OreCopper) continue;
            var draw = Hash(whole[i].X, whole[i].Y, whole[i].Z, 8641);   // [0,1) over the vein
            // A draw below 1/3 stays copper, from 1/3 to 2/3 becomes aluminum, and the rest
            // becomes iron.
            if (draw >= 1f / 3f) whole[i].Block = draw < 2f / 3f ? BlockType.OreAluminum : BlockType.OreIron;
        }
    }

    /// <summary>
    /// A rock pit: the shape's solid cells, with seams of the kind's ore grown over its exposed
    /// surface, and a skirt of gravel and cobble around it. The spent state is the same rock with
    /// the seams spent and the skirt turned to gravel, plus a thinner scatter of gravel further out.
    /// </summary>
    private static void Rock(ResourceKind kind, PitShape shape, List<AssetCellData> whole, List<AssetCellData> spent)
    {
        var solid = new HashSet<(int X, int Y, int Z)>();
        switch (shape)
        {
            case PitShape.Outcrop: Outcrop(solid); break;
            case PitShape.Cluster: Cluster(solid); break;
            default: Scree(solid); break;
        }
        var ore = kind == ResourceKind.Stone ? BlockType.Gravel
                : kind == ResourceKind.Copper ? BlockType.OreCopper
                : kind == ResourceKind.Aluminum ? BlockType.OreAluminum
                : BlockType.OreIron;
        // Scree seams may start at ground level, while the other shapes need height 2 or more. A
        // cluster gets four seams and the others get three.
        var seams = Seams(solid, shape == PitShape.Scree ? 0 : 2, shape == PitShape.Cluster ? 4 : 3);
        foreach (var cell in solid)
        {
            var vein = seams.Contains(cell);
            whole.Add(New(cell, vein ? ore : Body(cell)));
            spent.Add(New(cell, vein ? BlockType.OreSpent : Body(cell)));
        }
        // The skirt around the rock; an outcrop keeps a narrower one.
        var skirt = shape == PitShape.Outcrop ? 8 : 11;
        // Spoil never yields a cell under the rock's footprint at y = 0. Rock cells higher up can
        // still sit over skirt cells, which have y = 0.
        foreach (var cell in Spoil(solid, skirt, 601))
        {
            whole.Add(New(cell, Hash(cell.X, 0, cell.Z, 613) < 0.4f ? BlockType.Gravel : BlockType.Cobble));
            spent.Add(New(cell, BlockType.Gravel));
        }
        // A thinned scatter of gravel a little further out, in the spent state only.
        foreach (var cell in Spoil(solid, skirt + 2, 619).Where(c => Hash(c.X, 1, c.Z, 631) < 0.35f))
            spent.Add(New(cell, BlockType.Gravel));
    }

    // Three overlapping lumps, with the top cut away on the +X/+Z side above height 4.
    private static void Outcrop(HashSet<(int X, int Y, int Z)> solid)
    {
        Lump(solid, Mid, 0, Mid, 5, 7, 5, 101);
        Lump(solid, Mid + 2, 1, Mid - 2, 4, 9, 4, 211);
        Lump(solid, Mid - 3, 0, Mid + 2, 4, 5, 4, 307);
        // X + Z more than 6 past the middle marks the diagonal half away from the origin. For
        // example, a cell at (21, 5, 19) gives 5 + 3 = 8, so it is cut.
        solid.RemoveWhere(c => c.X - Mid + (c.Z - Mid) > 6 && c.Y > 4);
    }

    /// <summary>Several fallen slabs close enough to read as one heap.</summary>
    private static void Cluster(HashSet<(int X, int Y, int Z)> solid)
    {
        Lump(solid, Mid - 4, 0, Mid - 3, 4, 6, 4, 401);
        Lump(solid, Mid + 5, 0, Mid + 1, 3, 4, 3, 409);
        Lump(solid, Mid, 0, Mid + 6, 3, 5, 3, 419);
        Lump(solid, Mid + 3, 0, Mid - 6, 2, 3, 2, 431);
    }

    private static void Scree(HashSet<(int X, int Y, int Z)> solid)
    {
        for (var dz = -9; dz <= 9; dz++)
        for (var dx = -9; dx <= 9; dx++)
        {
            var r = MathF.Sqrt(dx * dx + dz * dz);
            if (r < 5.5f || r > 9f) continue;                  // a ring, open in the middle
            var facing = dz + dx > 2 ? 5 : 2;                  // the rim stands higher on the +X/+Z side
            // The shelf is tallest at r = 7.2 and falls to zero 2 cells away from it. At r = 7.2
            // on the high side it is 5, and at r = 8.2 it is (int)(5 * 0.5) = 2.
            var shelf = Math.Max(0, (int)(facing * (1f - MathF.Abs(r - 7.2f) / 2f)));
            for (var y = 0; y <= shelf; y++)
            {
                // Cells above the ground are thinned out at random.
                if (y > 0 && Hash(dx, y, dz, 503) < 0.22f) continue;
                solid.Add((Mid + dx, y, Mid + dz));
            }
        }
        // A floor disc of radius 6 fills the inside of the ring at ground level, and it overlaps
        // the ring between r = 5.5 and r = 6.
        for (var dz = -6; dz <= 6; dz++)
        for (var dx = -6; dx <= 6; dx++)
            if (dx * dx + dz * dz <= 36) solid.Add((Mid + dx, 0, Mid + dz));
    }

    /// <summary>What the bulk of a rock is made of: mossy stone low down, the rest split between
    /// cobble and stone. Spent and whole share this exactly.</summary>
    private static BlockType Body((int X, int Y, int Z) cell)
    {
        // Body hashes only the cell position, so a rock cell gets the same block in the whole and
        // spent lists.
        if (cell.Y <= 2 && Hash(cell.X, cell.Y, cell.Z, 449) < 0.45f) return BlockType.MossStone;
        return Hash(cell.X, cell.Y, cell.Z, 457) < 0.3f ? BlockType.Cobble : BlockType.Stone;
    }

    /// <summary>
    /// Picks <paramref name="count"/> starting cells on the exposed surface at or above
    /// <paramref name="aboveY"/> and grows a seam out from each, so the ore forms runs rather than
    /// lone cells scattered across the rock.
    /// </summary>
    private static HashSet<(int X, int Y, int Z)> Seams(HashSet<(int X, int Y, int Z)> solid, int aboveY, int count)
    {
        var top = solid.Where(c => c.Y >= aboveY && Exposed(solid, c)).ToList();
        // Sorting highest first, then by X and Z, fixes the order of the list before the hash
        // indexes it. Without the sort, HashSet enumeration order would decide which cells become
        // seam starts.
        top.Sort((a, b) => a.Y != b.Y ? b.Y - a.Y : a.X != b.X ? a.X - b.X : a.Z - b.Z);
        var seam = new HashSet<(int X, int Y, int Z)>();
        // All seams share this pool, and Grow takes cells out of it as it goes, so no two seams
        // can claim the same cell. A start cell already used by an earlier seam is skipped.
        var open = new HashSet<(int X, int Y, int Z)>(top);
        for (var k = 0; k < count && top.Count > 0; k++)
            Grow(seam, open, top[(int)(Hash(k, 7, 13, 977) * (top.Count - 0.001f))], 10 + k * 3, 1103 + k * 17);
        return seam;
    }

    /// <summary>
    /// A timber pit: fallen trunks (or, for the stump, a round stack with two trunks beside it).
    /// The spent state keeps a scatter of mossy logs and gravel on the ground the logs covered.
    /// </summary>
    private static void Timber(PitShape shape, List<AssetCellData> whole, List<AssetCellData> spent)
    {
        var laid = new List<(int X, int Z)>();      // ground covered, for the spent scatter below
        var placed = new HashSet<(int X, int Y, int Z)>();   // trunk cells already laid; the first one wins

        // A trunk three cells across with its corners rounded off; the ends narrow to the core.
        void Trunk(int ox, int oz, bool alongX, int length, int lift, int seed)
        {
            var half = length / 2;
            for (var along = -half; along <= half; along++)
            for (var across = 0; across < 3; across++)
            for (var up = 0; up < 3; up++)
            {
                var corner = (across == 0 || across == 2) && (up == 0 || up == 2);
                // The last two steps at each end keep only the middle column below the top row,
                // which tapers the trunk.
                var end = Math.Abs(along) >= half - 1;
                if (corner) continue;
                if (end && !(across == 1 && up != 2)) continue;
                var x = Mid + ox + (alongX ? along : across - 1);
                var z = Mid + oz + (alongX ? across - 1 : along);
                // The unsigned cast rejects negatives and values of 32 or more in one comparison,
                // so a trunk running past the block edge is clipped.
                if ((uint)x >= 32u || (uint)z >= 32u) continue;
                if (!placed.Add((x, lift + up, z))) continue;
                // A position is recorded once for each cell stacked on it. The spent scatter below
                // uses Distinct so each ground position is rolled only once.
                laid.Add((x, z));
                whole.Add(new AssetCellData { X = x, Y = lift + up, Z = z,
                    Block = Hash(x, lift + up, z, seed) < 0.35f ? BlockType.LogFallenMossy : BlockType.LogFallen });
            }
        }

        switch (shape)
        {
            case PitShape.Outcrop:
                Trunk(0, -2, true, 18, 0, 733);
                Trunk(2, 3, false, 14, 0, 739);
                Trunk(-3, 1, true, 9, 3, 743);
                foreach (var (dx, dz) in new[] { (-6, -4), (5, -5), (-1, 6) })
                    whole.Add(new AssetCellData { X = Mid + dx, Y = 3, Z = Mid + dz, Block = BlockType.BushLeaves });
                break;
            case PitShape.Cluster:
                // A stack: three trunks, then two, then one, each layer two cells higher.
                int[][] rows = { new[] { -3, 0, 3 }, new[] { -2, 2 }, new[] { 0 } };
                for (var layer = 0; layer < rows.Length; layer++)
                for (var k = 0; k < rows[layer].Length; k++)
                    Trunk(0, rows[layer][k], true, 15, layer * 2, 751 + layer * 7 + k);
                break;
            default:
                for (var dz = -4; dz <= 4; dz++)
                for (var dx = -4; dx <= 4; dx++)
                {
                    if (dx * dx + dz * dz > 16) continue;
                    for (var y = 0; y <= 4; y++)
                    {
                        // Some top cells are dropped at random so the round stack has a ragged
                        // top.
                        if (y == 4 && Hash(dx, y, dz, 761) < 0.45f) continue;
                        laid.Add((Mid + dx, Mid + dz));
                        whole.Add(new AssetCellData { X = Mid + dx, Y = y, Z = Mid + dz,
                            Block = y >= 3 || Hash(dx, y, dz, 769) > 0.35f ? BlockType.LogFallen : BlockType.LogFallenMossy });
                    }
                }
                Trunk(7, 2, false, 11, 0, 773);
                Trunk(-7, -3, true, 8, 0, 787);
                break;
        }
        // About 45% of the ground the logs covered gets a spent cell, and half of those are mossy
        // logs.
        foreach (var (x, z) in laid.Distinct())
        {
            if (Hash(x, 0, z, 797) > 0.45f) continue;
            spent.Add(new AssetCellData { X = x, Y = 0, Z = z,
                Block = Hash(x, 1, z, 809) < 0.5f ? BlockType.LogFallenMossy : BlockType.Gravel });
        }
    }

    /// <summary>
    /// A flax pit: groups of bowed stems, each crowned with a flower and blooms. The spent state
    /// leaves fern and dirt at the stem bases and a short trail of fern ending in one bloom.
    /// </summary>
    private static void Flax(PitShape shape, List<AssetCellData> whole, List<AssetCellData> spent)
    {
        var taken = new HashSet<(int X, int Y, int Z)>();
        var bases = new List<(int X, int Z)>();
        switch (shape)
        {
            case PitShape.Outcrop:
                Clump(0, 0, new[] { (0, 0), (2, -1), (-2, 1), (1, 2), (-1, -2), (3, 2), (-3, -1) }, 7, 10, 1301);
                break;
            case PitShape.Cluster:
                Clump(-5, -3, new[] { (0, 0), (2, 1), (-1, 2) }, 6, 9, 1307);
                Clump(4, 2, new[] { (0, 0), (-2, 1), (1, -2) }, 6, 8, 1319);
                Clump(-1, 6, new[] { (0, 0), (2, -1) }, 6, 8, 1327);
                break;
            default:
                Clump(0, 0, new[] { (0, 0), (4, -1), (-4, 2), (1, 4), (-2, -4), (5, 3), (-5, -2), (3, -5), (-3, 5) }, 5, 7, 1361);
                break;
        }
        // The spent list has its own claim set, separate from 'taken', so spent blocks never
        // collide with cells of the whole state.
        var cleared = new HashSet<(int X, int Y, int Z)>();
        foreach (var (bx, bz) in bases)
        {
            var roll = Hash(bx, 5, bz, 1423);
            Put(spent, cleared, bx, 0, bz, roll < 0.35f ? BlockType.Fern : BlockType.Dirt);
            if (roll > 0.55f) Put(spent, cleared, bx + 1, 0, bz, BlockType.Dirt);
        }
        if (bases.Count > 0)
        {
            // Needs at least one base. The index is scaled the same way as in Seams, so a draw of
            // 1.0 stays in range.
            var (sx, sz) = bases[(int)(Hash(bases.Count, 6, 7, 1427) * (bases.Count - 0.001f))];
            var alongX = Hash(sx, 8, sz, 1429) < 0.5f;
            // The check uses sx + sz < 32 because the middle point (16, 16) sums to 32. The trail
            // then steps towards the middle diagonal, which keeps it from running off the near
            // edge.
            var step = sx + sz < 32 ? 1 : -1;   // towards the middle of the block
            for (var k = 1; k <= 3; k++)
                Put(spent, cleared, sx + (alongX ? k * step : 0), 0, sz + (alongX ? 0 : k * step), BlockType.Fern);
            Put(spent, cleared, sx + (alongX ? 4 * step : 0), 0, sz + (alongX ? 0 : 4 * step), BlockType.FlaxBloom);
        }

        // Lays one block unless the slot is outside the block or already taken.
        static void Put(List<AssetCellData> into, HashSet<(int X, int Y, int Z)> claimed, int x, int y, int z, BlockType block)
        {
            if ((uint)x >= 32u || (uint)y >= 32u || (uint)z >= 32u) return;
            // The first block laid in a slot wins. Stems, reeds and crowns that collide keep
            // whatever was placed earlier.
            if (!claimed.Add((x, y, z))) return;
            into.Add(new AssetCellData { X = x, Y = y, Z = z, Block = block });
        }

        // The flower on top of a stem with blooms around it: a cross and one cell above when open,
        // otherwise across the lean of the stem.
        void Crown(int x, int y, int z, int dx, int dz, bool open, int seed)
        {
            Put(whole, taken, x, y, z, BlockType.FlowerGold);
            if (open)
            {
                Put(whole, taken, x + 1, y, z, BlockType.FlaxBloom); Put(whole, taken, x - 1, y, z, BlockType.FlaxBloom);
                Put(whole, taken, x, y, z + 1, BlockType.FlaxBloom); Put(whole, taken, x, y, z - 1, BlockType.FlaxBloom);
                var ox = Hash(x, y, z, seed) < 0.5f ? 1 : -1; var oz = Hash(z, y, x, seed + 1) < 0.5f ? 1 : -1;
                Put(whole, taken, x + ox, y + 1, z + oz, BlockType.FlaxBloom);
            }
            else
            {
                var across = dz != 0 ? 1 : 0; var along = dz == 0 ? 1 : 0;
                Put(whole, taken, x + across, y, z + along, BlockType.FlaxBloom);
                Put(whole, taken, x - across, y, z - along, BlockType.FlaxBloom);
                Put(whole, taken, x, y + 1, z, BlockType.FlaxBloom);
                Put(whole, taken, x, y - 1, z, BlockType.FlaxBloom);
                Put(whole, taken, x - dx + across, y + 1, z - dz + along, BlockType.FlaxBloom);
            }
        }

        // One stem, leaning one cell away from the block's middle at its waist, with an occasional
        // reed on its lower part and sometimes a side shoot near the top.
        void Stem(int bx, int bz, int height, int seed)
        {
            bases.Add((bx, bz));
            var dx0 = bx - Mid; var dz0 = bz - Mid;
            // When X and Z are equal in size, the lean goes along X, because the dz check uses a
            // strict '>'.
            var dx = Math.Abs(dx0) >= Math.Abs(dz0) ? Math.Sign(dx0) : 0;
            var dz = Math.Abs(dz0) > Math.Abs(dx0) ? Math.Sign(dz0) : 0;
            // A stem at the middle leans along X, either way.
            if (dx == 0 && dz == 0) dx = Hash(bx, 1, bz, seed) < 0.5f ? 1 : -1;
            // The waist is at least row 2. For height 10 it is 6, and for height 5 it is 3.
            var bow = Math.Max(2, height * 3 / 5);       // the waist
            var x = bx; var z = bz;
            for (var i = 0; i < height; i++)
            {
                // In about 25% of stems there is no lean, and the stem stays straight.
                if (i == bow && Hash(bx, 2, bz, seed) < 0.75f) { x += dx; z += dz; }
                Put(whole, taken, x, i, z, BlockType.Fern);
                if (i > 1 && i < bow && Hash(x, i, z, seed + 11) < 0.3f)
                {
                    var side = (i & 1) == 0 ? 1 : -1;
                    Put(whole, taken, x + (dz != 0 ? side : 0), i, z + (dx != 0 ? side : 0), BlockType.Reed);
                }
            }
            Crown(x, height, z, dx, dz, Hash(bx, height, bz, seed + 3) < 0.55f, seed + 5);
            if (Hash(bx, 7, bz, seed + 7) < 0.45f)
            {
                var side = Hash(bx, 9, bz, seed) < 0.5f ? 1 : -1;
                var sx = dz != 0 ? side : 0; var sz = dx != 0 ? side : 0;
                Put(whole, taken, x + sx, height - 2, z + sz, BlockType.Fern);
                Put(whole, taken, x + sx * 2, height - 1, z + sz * 2, BlockType.Reed);
            }
        }

        // A group of stems around (cx, cz) off the middle, taller towards its centre.
        void Clump(int cx, int cz, (int Dx, int Dz)[] offsets, int low, int high, int seed)
        {
            for (var i = 0; i < offsets.Length; i++)
            {
                var (dx, dz) = offsets[i];
                // The bowl falls to 0 at 4 cells from the clump centre and stays 0 beyond that.
                var bowl = 1f - MathF.Min(1f, MathF.Sqrt(dx * dx + dz * dz) / 4f);
                // Height is blended 40% from the bowl (nearness to the clump centre) and 60% from
                // the hash. Offset (0, 0) with low 7 and high 10 gives 7 plus a value from 1 to 3.
                var height = low + (int)MathF.Round((high - low) * (0.4f * bowl + 0.6f * Hash(dx, i, dz, seed)));
                Stem(Mid + cx + dx, Mid + cz + dz, height, seed + i * 13);
            }
        }
    }

    // -- building blocks ----------------------------------------------------------------------

    private static AssetCellData New((int X, int Y, int Z) cell, BlockType block) =>
        new() { X = cell.X, Y = cell.Y, Z = cell.Z, Block = block };

    /// <summary>An irregular ellipsoid, broken at its rim so the outline is torn rather than drawn.</summary>
    private static void Lump(HashSet<(int X, int Y, int Z)> into, int cx, int cy, int cz, int rx, int ry, int rz, int seed)
    {
        for (var y = 0; y <= ry; y++)
        for (var dz = -rz; dz <= rz; dz++)
        for (var dx = -rx; dx <= rx; dx++)
        {
            var e = dx / (rx + 0.5f); var v = y / (ry + 0.5f); var n = dz / (rz + 0.5f);
            var r = e * e + v * v + n * n;
            // Cells in the outer part of the shell (r above 0.62) are dropped 30% of the time,
            // which tears the outline.
            if (r > 1f || (r > 0.62f && Hash(cx + dx, cy + y, cz + dz, seed) < 0.3f)) continue;
            var x = cx + dx; var py = cy + y; var z = cz + dz;
            // Cells outside the 32-cell block are dropped, so a lump near the edge comes out cut
            // off.
            if ((uint)x < 32u && (uint)py < 32u && (uint)z < 32u) into.Add((x, py, z));
        }
    }

    private static bool Exposed(HashSet<(int X, int Y, int Z)> solid, (int X, int Y, int Z) c) =>
        !solid.Contains((c.X + 1, c.Y, c.Z)) || !solid.Contains((c.X - 1, c.Y, c.Z)) ||
        !solid.Contains((c.X, c.Y + 1, c.Z)) || !solid.Contains((c.X, c.Y - 1, c.Z)) ||
        !solid.Contains((c.X, c.Y, c.Z + 1)) || !solid.Contains((c.X, c.Y, c.Z - 1));

    /// <summary>Grow up to <paramref name="wanted"/> ore cells out from <paramref name="from"/>, moving only to
    /// neighbouring cells that are still in <paramref name="open"/>, so the seam stays one connected run.</summary>
    private static void Grow(HashSet<(int X, int Y, int Z)> seam, HashSet<(int X, int Y, int Z)> open,
        (int X, int Y, int Z) from, int wanted, int seed)
    {
        // If the start cell was already taken by another seam, this seam adds nothing at all.
        if (!open.Remove(from)) return;
        var grown = new List<(int X, int Y, int Z)> { from };
        seam.Add(from);
        var count = 1;
        while (grown.Count > 0 && count < wanted)
        {
            // Takes a hashed cell from the frontier rather than the oldest one, so the run
            // branches in a ragged way instead of spreading out in even rings.
            var k = (int)(Hash(count, 3, grown.Count, seed) * (grown.Count - 0.001f));
            var c = grown[k];
            grown.RemoveAt(k);
            // Checks all 26 neighbours, diagonals included, so a seam can wrap around edges and
            // corners of the surface.
            for (var dy = -1; dy <= 1; dy++) for (var dz = -1; dz <= 1; dz++) for (var dx = -1; dx <= 1; dx++)
            {
                // Stopping here, inside the neighbour loop, holds the seam to exactly 'wanted'
                // cells when the open pool is large enough.
                if (count >= wanted) return;
                var next = (c.X + dx, c.Y + dy, c.Z + dz);
                if (open.Remove(next)) { seam.Add(next); grown.Add(next); count++; }
            }
        }
    }

    /// <summary>Ground cells around the pit's footprint within <paramref name="radius"/>, denser near
    /// the pit and thinner away, never inside the footprint itself.</summary>
    private static IEnumerable<(int X, int Y, int Z)> Spoil(HashSet<(int X, int Y, int Z)> solid, int radius, int seed)
    {
        for (var dz = -radius; dz <= radius; dz++)
        for (var dx = -radius; dx <= radius; dx++)
        {
            var x = Mid + dx; var z = Mid + dz;
            if ((uint)x >= 32u || (uint)z >= 32u || solid.Contains((x, 0, z)) || dx * dx + dz * dz > radius * radius) continue;
            var keep = 1f - MathF.Sqrt(dx * dx + dz * dz) / radius;   // denser near the pit, thinner away
            // The chance of keeping a cell falls from 0.55 at the centre to 0 at the radius.
            if (Hash(x, 0, z, seed) <= keep * 0.55f) yield return (x, 0, z);
        }
    }

    private static float Hash(int x, int y, int z, int seed)
    {
        // Mixes the four coordinates with large odd multipliers; the products wrap silently
        // because the project does not check arithmetic overflow. The same (x, y, z, seed) always
        // gives the same value, and that is what makes every pit repeat exactly.
        var h = seed * 73856093 ^ x * 19349663 ^ y * 83492791 ^ z * unchecked((int)2654435761u);
        var m = (h ^ (h >> 13)) * 1274126177;
        // Keeps the low 27 bits and divides by 2^27 - 1, so the result lies in [0, 1]. Exactly 1
        // is possible, so callers that index with it scale by (count - 0.001) to stay below count.
        return ((m ^ (m >> 16)) & 0x7FFFFFF) / 134217727f;
    }

    /// <summary>A text view of a set of cells: a side view looking north and a plan from above,
    /// one character per column.</summary>
    public static string Elevations(List<AssetCellData> cells)
    {
        if (cells.Count == 0) return "(empty)";
        var minX = cells.Min(c => c.X); var maxX = cells.Max(c => c.X);
        var minY = cells.Min(c => c.Y); var maxY = cells.Max(c => c.Y);
        var minZ = cells.Min(c => c.Z); var maxZ = cells.Max(c => c.Z);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"  x {minX}..{maxX}   y {minY}..{maxY}   z {minZ}..{maxZ}");
        sb.AppendLine();
        sb.AppendLine("  SIDE (looking north)");
        for (var y = maxY; y >= minY; y--)
        {
            sb.Append("  ");
            for (var x = minX; x <= maxX; x++)
            {
                var column = cells.Where(c => c.X == x && c.Y == y).ToList();
                sb.Append(column.Count == 0 ? '.' : Mark(column));
            }
            sb.AppendLine();
        }
        sb.AppendLine();
        sb.AppendLine("  PLAN (from above)");
        for (var z = maxZ; z >= minZ; z--)
        {
            sb.Append("  ");
            for (var x = minX; x <= maxX; x++)
            {
                // The plan view shows only the top cell of each column, while the side view marks
                // the most significant block in the whole row.
                var column = cells.Where(c => c.X == x && c.Z == z).OrderByDescending(c => c.Y).Take(1).ToList();
                sb.Append(column.Count == 0 ? '.' : Mark(column));
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static char Mark(List<AssetCellData> column)
    {
        // Most significant first.
        if (column.Any(c => c.Block == BlockType.OreCopper)) return 'C';
        if (column.Any(c => c.Block == BlockType.OreIron)) return 'I';
        if (column.Any(c => c.Block == BlockType.OreAluminum)) return 'A';
        if (column.Any(c => c.Block == BlockType.OreSpent)) return 'x';
        if (column.Any(c => c.Block is BlockType.LogFallen or BlockType.LogFallenMossy)) return 'L';
        if (column.Any(c => c.Block == BlockType.BushLeaves)) return 'v';
        if (column.Any(c => c.Block == BlockType.Gravel)) return ',';
        if (column.Any(c => c.Block == BlockType.MossStone)) return 'm';
        if (column.Any(c => c.Block == BlockType.Cobble)) return 'o';
        if (column.Any(c => c.Block == BlockType.FlowerGold)) return 'y';
        if (column.Any(c => c.Block is BlockType.FlowerViolet or BlockType.FlaxBloom)) return '*';
        if (column.Any(c => c.Block == BlockType.Fern)) return '|';
        if (column.Any(c => c.Block == BlockType.Flax)) return 'f';
        if (column.Any(c => c.Block == BlockType.Reed)) return '|';
        if (column.Any(c => c.Block == BlockType.Dirt)) return '_';
        if (column.Any(c => c.Block == BlockType.LinenCream)) return 'l';
        if (column.Any(c => c.Block is BlockType.ForgeIron or BlockType.AnvilIron)) return 'i';
        if (column.Any(c => c.Block == BlockType.SawnTimber)) return 'r';
        if (column.Any(c => c.Block == BlockType.LeatherTan)) return 't';
        return '#';   // anything else
    }
}
