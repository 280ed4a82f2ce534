using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class DungeonForgeScreen : IForgeTab
{
    // ----------------------------------------------------------------------------------
    // The 3D geometry editor for ONE dungeon room.
    // ----------------------------------------------------------------------------------

    private static string DirName(int dir) => dir switch { 0 => "EAST", 1 => "SOUTH", 2 => "WEST", _ => "NORTH" };

    /// <summary>Closes the asset and shape pickers. True when one of them was open.</summary>
    private bool ClosePickers()
    {
        // Closing also clears the chest-picking flag, which is not part of the open test.
        if (!_geomPickingAsset && !_geomPickingShape) return false;
        _geomPickingAsset = _geomPickingChest = _geomPickingShape = false;
        return true;
    }

    /// <summary>Drops any held piece when the pointer is inside the viewport, going back to the
    /// build tool. True consumes the stamp.</summary>
    private bool DropHeldPiece(Vector2 position)
    {
        if (_geom == null || !InViewport(position)) return false;
        var t = _geomTool;
        // Only the held-piece tools are dropped; any other tool leaves the stamp to its usual
        // handler.
        if (t is GeomTool.Chest or GeomTool.Furnish or GeomTool.Lever)
        {
            _geomTool = GeomTool.Build;
            _notice.Show("PUT IT DOWN", 1.2f);
            return true;
        }
        return false;
    }

    /// <summary>[ — the held piece's rotation, the shape's stamp direction or the trap's facing.</summary>
    private void RotateGeomTool()
    {
        var t = _geomTool;
        // Every facing value wraps with & 3, keeping it in 0..3.
        if (t is GeomTool.Chest or GeomTool.Furnish or GeomTool.Lever)
            _geomAssetRot = (_geomAssetRot + 1) & 3;
        else if (_geomTool == GeomTool.Shape) _stampDir = (_stampDir + 1) & 3;
        else if (_geomTool == GeomTool.Trap) { _geomTrapRot = (_geomTrapRot + 1) & 3; _geomTrapTurned = true; }
    }

    /// <summary>
    /// The room's interior volume in 3D: the four inner walls in the theme's shell colour, the floor,
    /// the placed cells, pits, furniture, levers, traps and markers, the held piece's ghost and the
    /// doorways into this room.
    /// </summary>
    private void DrawGeomViewport(float x, float y, float w, float h)
    {
        var geom = _geom!;
        _w.Frame(x, y, w, h, new Vector4(0.04f, 0.05f, 0.07f, 1));

        // Camera fit to the whole interior volume.
        var center = new Vector3(geom.InteriorX * 0.5f, geom.InteriorY * 0.35f, geom.InteriorZ * 0.5f);
        var span = MathF.Max(geom.InteriorX, geom.InteriorZ) * 0.72f;
        FitView(center, span, x + 4, y + 4, w - 8, h - 8);

        // Per-frame state is reset before drawing: facets, hover, prop cell budget and the trim
        // band count.
        _facets.Clear();
        _geomHover = null;
        _propCellBudget = PropCellsPerFrame;
        _shellBands = 0;
        // Four room faces.
        AddInnerWall(new Vector3(0, -1, 0), new Vector3(0, geom.InteriorY, geom.InteriorZ), 1, 0);            // west
        AddInnerWall(new Vector3(geom.InteriorX, -1, 0), new Vector3(geom.InteriorX, geom.InteriorY, geom.InteriorZ), -1, 0); // east
        AddInnerWall(new Vector3(0, -1, 0), new Vector3(geom.InteriorX, geom.InteriorY, 0), 0, 1);            // north
        AddInnerWall(new Vector3(0, -1, geom.InteriorZ), new Vector3(geom.InteriorX, geom.InteriorY, geom.InteriorZ), 0, -1); // south

        // Placed cells, each in its own block colour: a click on a face places against it, a
        // right-click carves the cell.
        foreach (var ((cx, cy, cz), type) in _geomCells!)
        {
            // Cells at y = -1 are floor-level entries and are left to the floor and pit drawing
            // below.
            if (cy == -1) continue;
            AddCellFaces(cx, cy, cz, new Vector4(Blocks.Palette[(int)type], 1),
                (fx, fy, fz) => GeomPlace(fx, fy, fz),
                () => GeomCarve(cx, cy, cz));
        }

        EmitFloorStrips(geom);

        // Pits: a hole in the floor at y = -1, drawn as a dark quad behind everything else.
        foreach (var (cx, cz) in _geomPits)
        {
            // The pit uses a fixed depth so it sorts behind every solid face instead of by its
            // projected distance.
            const float depth = PitDepth; // pit floor: every solid face is nearer
            var pn = new Vector2[]
            {
                Project(View(cx, -1, cz)), Project(View(cx + 1, -1, cz)),
                Project(View(cx + 1, -1, cz + 1)), Project(View(cx, -1, cz + 1)),
            };
            _facets.Add(new Facet(depth, pn, new Vector4(0.03f, 0.02f, 0.02f, 0.95f), true,
                () => GeomPlace(cx, -1, cz), null));
        }

        // Furnish: selectable assets sitting at the floor. Right-click the piece picks it up.
        foreach (var piece in geom.Furniture.ToList())
        {
            var captured = piece;
            // Pieces below the floor are drawn at floor level.
            AddPropModel(piece.AssetId, piece.X + 0.5f, Math.Max(0, piece.Y), piece.Z + 0.5f, piece.Rotation,
                rightClick: () =>
                {
                    geom.Furniture.Remove(captured);
                    _geomAssetId = captured.AssetId;
                    _geomAssetRot = captured.Rotation;
                    // Picking a piece up puts it back in the pen with its asset and rotation,
                    // ready to place again.
                    _geomTool = GeomTool.Furnish;
                });
        }
        // Levers: posts on the floor; right-click removes one.
        if (_open != null && _geomRoomIndex >= 0)
            foreach (var lever in _open.Levers.Where(l => l.Room == _geomRoomIndex).ToList())
            {
                var held = lever;
                AddPropModel("lever_post", held.X + 0.5f, Math.Max(0, held.Y), held.Z + 0.5f, held.Rotation,
                    rightClick: () => _open.Levers.Remove(held));
            }

        AddTrapModels(geom);

        // Markers: a coloured box with the kind's initial above it.
        foreach (var marker in geom.Markers)
        {
            var colour = MarkerColours.GetValueOrDefault(marker.Kind, new Vector4(1, 1, 1, 0.5f));
            var mx = marker.X; var my = marker.Y; var mz = marker.Z;
            // A chest marker also shows the container itself, with the pickable box on top.
            if (string.Equals(marker.Kind, "chest", StringComparison.OrdinalIgnoreCase))
                AddPropModel(marker.Asset.Length > 0 ? marker.Asset : "loot_chest_common",
                    mx + 0.5f, Math.Max(0, my - 1), mz + 0.5f, marker.Rotation);
            AddBox(new Vector3(mx + 0.15f, my, mz + 0.15f), new Vector3(mx + 0.85f, my + 1.2f, mz + 0.85f), colour, true,
                rightClick: () => GeomCarve(mx, my, mz));
            // The label is the kind's first character; an empty kind would throw here.
            _labels.Add((Project(View(mx + 0.5f, my + 1.6f, mz + 0.5f)), marker.Kind[..1].ToUpperInvariant(), Widgets.White));
        }

        // The piece in the pen.
        DrawGhost(geom);

        // Doorway ghosts: where the connections touching this room sit inside the interior.
        foreach (var (x0, y0, z0, x1, y1, z1) in GeomDoorways(geom))
            AddBox(new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), new Vector4(0.85f, 0.85f, 0.3f, 0.35f),
                outline: true);

        EmitFacets();
    }

    /// <summary>
    /// The editing room's doorways: the edges touching its index in the assembled dungeon, each a
    /// box in interior space, flattened to a thin slab (±0.1) on the wall, floor or ceiling plane it
    /// crosses. Cached behind the blueprint fingerprint plus the interior size.
    /// </summary>
    private List<(float X0, float Y0, float Z0, float X1, float Y1, float Z1)> GeomDoorways(
        Items.DungeonRoomBlueprint geom)
    {
        var bp = _open;
        if (bp == null) { _geomDoors.Clear(); return _geomDoors; }
        // The key covers every room's fingerprint and this room's interior size; changing either
        // rebuilds the doorway list, anything else reuses the cached one.
        var key = ForgeChrome.Fingerprint(bp.Rooms) + $":{geom.InteriorX}:{geom.InteriorY}:{geom.InteriorZ}";
        if (key == _geomDoorKey) return _geomDoors;
        _geomDoorKey = key;
        _geomDoors.Clear();
        // An out-of-range room index still stores the key, so the empty list stays cached until
        // the rooms or size change.
        if (_geomRoomIndex < 0 || _geomRoomIndex >= bp.Rooms.Count) return _geomDoors;

        // Assemble the dungeon with the edited blueprint for this room and each sibling resolved
        // with the same fixed seed.
        var editing = bp.Rooms[_geomRoomIndex];
        // Sibling rooms are resolved with a fixed seed of 42 so the assembled layout, and
        // therefore the doorway positions, stay the same from one rebuild to the next while only
        // the cache key decides when to rebuild.
        var layout = DungeonLayout.Assemble(bp, r =>
            ReferenceEquals(r, editing) ? geom
            : DungeonPlacementSource.Resolve(r, new StructureRandom(42)));
        // Assembly can yield fewer rooms than the blueprint lists; the index is checked again
        // before it is used.
        if (_geomRoomIndex >= layout.Rooms.Count) return _geomDoors;
        var room = layout.Rooms[_geomRoomIndex];
        foreach (var door in layout.Doorways)
        {
            if (door.FromRoom != _geomRoomIndex && door.ToRoom != _geomRoomIndex) continue;
            float lx0 = door.X0 - room.X;
            // Doorway bounds are inclusive block coordinates, so one is added to make the far edge
            // exclusive; a single-block door at X 5 spans 5..6.
            float lx1 = door.X1 + 1 - room.X; // exclusive end
            float ly0 = door.Y0 - room.Y;
            float ly1 = door.Y1 + 1 - room.Y;
            float lz0 = door.Z0 - room.Z;
            float lz1 = door.Z1 + 1 - room.Z;
            if (door.Axis == 0) // along X: a short X box at the west or east wall
            {
                // The midpoint test: lx0 + lx1 is twice the doorway's centre, so a centre past
                // half the interior width puts the slab on the east wall, otherwise on the west.
                // With InteriorX 10 and a door spanning local 9..10, 19 > 10 gives east.
                if (lx0 + lx1 > geom.InteriorX) { lx0 = geom.InteriorX - 0.1f; lx1 = geom.InteriorX + 0.1f; }
                else { lx0 = -0.1f; lx1 = 0.1f; }
            }
            else if (door.Axis == 2) // along Z: a short Z box at the north or south wall
            {
                if (lz0 + lz1 > geom.InteriorZ) { lz0 = geom.InteriorZ - 0.1f; lz1 = geom.InteriorZ + 0.1f; }
                else { lz0 = -0.1f; lz1 = 0.1f; }
            }
            else // Y (stairwell): a marker at the floor or ceiling plane
            {
                if (ly0 + ly1 > geom.InteriorY) { ly0 = geom.InteriorY - 0.1f; ly1 = geom.InteriorY + 0.1f; }
                else { ly0 = -0.1f; ly1 = 0.1f; }
            }
            _geomDoors.Add((lx0, ly0, lz0, lx1, ly1, lz1));
        }
        return _geomDoors;
    }

    /// <summary>A placed asset drawn as ITSELF: every cell the asset is made of as a quarter-block
    /// cube, rotated, centred on (cx, cz) with its bottom at baseY. Past the per-frame budget it
    /// falls back to the bounding-box silhouette, so one dense asset cannot stall a frame.</summary>
    private void AddPropModel(string assetId, float cx, float baseY, float cz, int rotation,
        float alpha = 1f, Action? rightClick = null)
    {
        var asset = BuildingDesign.ResolveAsset(assetId);
        if (asset == null || asset.Cells.Count == 0) return;
        // The budget is spent whole assets at a time: an asset that does not fit falls back to its
        // silhouette even when part of the budget remains, and later smaller assets can still be
        // drawn in full.
        if (_propCellBudget < asset.Cells.Count)
        {
            AddPropSilhouette(assetId, cx, baseY, cz, new Vector4(0.6f, 0.5f, 0.35f, alpha), rightClick, rotation);
            return;
        }
        _propCellBudget -= asset.Cells.Count;
        // The asset in room space: integer cell positions, rotated.
        var rotCells = new Dictionary<(int, int, int), BlockType>(asset.Cells.Count);
        foreach (var c in asset.Cells)
        {
            // Quarter turns about the vertical axis; rotation is masked to 0..3, so any integer
            // value maps to one of the four facings.
            var (rx, rz) = (rotation & 3) switch
            {
                1 => (-c.Z, c.X),
                2 => (-c.X, -c.Z),
                3 => (c.Z, -c.X),
                _ => (c.X, c.Z),
            };
            // Two source cells can only land on the same key if the asset repeats a position; the
            // last one written wins.
            rotCells[(rx, c.Y, rz)] = c.Block;
        }
        var minX = int.MaxValue; var minY = int.MaxValue; var minZ = int.MaxValue;
        var maxX = int.MinValue; var maxZ = int.MinValue;
        foreach (var p in rotCells.Keys)
        {
            minX = Math.Min(minX, p.Item1); minY = Math.Min(minY, p.Item2); minZ = Math.Min(minZ, p.Item3);
            maxX = Math.Max(maxX, p.Item1); maxZ = Math.Max(maxZ, p.Item3);
        }
        // Centres the rotated footprint on (cx, cz) in quarter-block units: a footprint 8 cells
        // wide spans 2 blocks, so x0 = cx - 1.
        var x0 = cx - (maxX - minX + 1) * 0.25f / 2f;
        var z0 = cz - (maxZ - minZ + 1) * 0.25f / 2f;
        // Per-face masking against the asset's own occupied cells: a face whose neighbour the asset
        // occupies is interior and not drawn; every other face toward the camera is, shaded by side.
        ReadOnlySpan<(int, int, int, int, int, int, int, float)> faces =
        [
            (0, 1, 0, 4, 5, 6, 7, 1f),      // top
            (0, -1, 0, 3, 2, 1, 0, 0.45f),   // bottom
            (1, 0, 0, 1, 2, 6, 5, 0.64f),    // east
            (-1, 0, 0, 3, 0, 4, 7, 0.64f),   // west
            (0, 0, 1, 2, 3, 7, 6, 0.82f),    // south
            (0, 0, -1, 0, 1, 5, 4, 0.82f),   // north
        ];
        foreach (var ((lx, ly, lz), block) in rotCells)
        {
            var ax = x0 + (lx - minX) * 0.25f; var bx = ax + 0.25f;
            // The lowest occupied cell sits at baseY, whatever the asset's own Y origin.
            var ay = baseY + (ly - minY) * 0.25f; var by = ay + 0.25f;
            var az = z0 + (lz - minZ) * 0.25f; var bz = az + 0.25f;
            Span<Vector3> corners =
            [
                View(ax, ay, az), View(bx, ay, az), View(bx, ay, bz), View(ax, ay, bz),
                View(ax, by, az), View(bx, by, az), View(bx, by, bz), View(ax, by, bz),
            ];
            var colour = Blocks.Palette[(int)block];
            foreach (var (nx, ny, nz, i0, i1, i2, i3, shade) in faces)
            {
                // A face is skipped when its neighbour cell is part of the same asset or it faces
                // away from the camera.
                if (rotCells.ContainsKey((lx + nx, ly + ny, lz + nz)) || TowardCamera(nx, ny, nz) <= 0) continue;
                var pts = new Vector2[] { Project(corners[i0]), Project(corners[i1]), Project(corners[i2]), Project(corners[i3]) };
                var depth = (corners[i0].Z + corners[i1].Z + corners[i2].Z + corners[i3].Z) * 0.25f;
                _facets.Add(new Facet(depth, pts,
                    new Vector4(colour.X * shade, colour.Y * shade, colour.Z * shade, alpha), false, null, rightClick));
            }
        }
    }

    /// <summary>
    /// A placed asset's recognisable OUTLINE — not its exact blocks: its bounding box as one box in
    /// one tint, at the rotated footprint, with its bottom at baseY.
    /// </summary>
    private void AddPropSilhouette(string assetId, float cx, float baseY, float cz, Vector4 tint,
        Action? rightClick = null, int rotation = 0)
    {
        var asset = BuildingDesign.ResolveAsset(assetId);
        if (asset == null || asset.Cells.Count == 0) return;
        var sx = (asset.Cells.Max(c => c.X) - asset.Cells.Min(c => c.X) + 1) * 0.25f;
        var sy = (asset.Cells.Max(c => c.Y) - asset.Cells.Min(c => c.Y) + 1) * 0.25f;
        var sz = (asset.Cells.Max(c => c.Z) - asset.Cells.Min(c => c.Z) + 1) * 0.25f;
        // An odd quarter turn swaps the footprint's X and Z extents so the box matches the rotated
        // prop.
        if ((rotation & 1) != 0) (sx, sz) = (sz, sx);
        AddBox(new Vector3(cx - sx * 0.5f, baseY, cz - sz * 0.5f), new Vector3(cx + sx * 0.5f, baseY + sy, cz + sz * 0.5f),
            tint, true, rightClick: rightClick);
    }

    /// <summary>One inner wall from (a) to (b) in the theme's shell colour, with its grid outline;
    /// with a trim block, neon bands along the floor and ceiling rows, and corner lines where the
    /// theme asks for them.</summary>
    private void AddInnerWall(Vector3 a, Vector3 b, int nx, int nz)
    {
        var shell = DungeonTheme.For(_open?.Theme);
        // With a trim block the shell colour is brightened by half and clamped to one per channel
        // so it stays readable; without trim a fixed dark grey is used.
        _shellFill = shell.Trim.HasValue
            ? new Vector4(Vector3.Min(Blocks.Palette[(int)shell.Shell] * 1.5f, Vector3.One), 1) // readable
            : new Vector4(0.16f, 0.165f, 0.19f, 1f);
        // A culled wall gets no bands either, so trim never floats over a wall facing away.
        if (!AddWallRect(a, b, nx, nz, _shellFill, outline: true, ShellDepth)) return;
        if (shell.Trim is not BlockType trim || _geom is not Items.DungeonRoomBlueprint geom) return;
        var neon = new Vector4(Blocks.Palette[(int)trim], 1);
        var y = geom.InteriorY;
        // nx non-zero means an X-facing wall lying in a constant-X plane, so the band spans along
        // Z.
        var along = nx != 0;
        void Band(float y0, float y1, float lo, float hi)
        {
            // A band on the wall's own plane, drawn just in front of the shell.
            var bp0 = along ? new Vector3(a.X, y0, lo) : new Vector3(lo, y0, a.Z);
            var bp1 = along ? new Vector3(a.X, y1, hi) : new Vector3(hi, y1, a.Z);
            if (AddWallRect(bp0, bp1, nx, nz, neon, outline: false, depth: ShellLineDepth))
                _shellBands++;
        }
        var lo0 = along ? a.Z : a.X; var hi0 = along ? b.Z : b.X;
        Band(0, 1, lo0, hi0);                        // bottom band (flush floor row)
        Band(y - 1, y, lo0, hi0);                    // top band (flush ceiling)
        // Neon verticals at the wall's two ends, floor to ceiling (X-facing walls only).
        if (along && shell.CornerLines)
        {
            // Corner lines are one block wide at each end and only drawn on the X-facing walls.
            Band(0, y, lo0, lo0 + 1);
            Band(0, y, hi0 - 1, hi0);
        }
    }

    /// <summary>Adds one wall rectangle at the given depth if its normal faces the camera.
    /// False when the wall is culled.</summary>
    private bool AddWallRect(Vector3 a, Vector3 b, int nx, int nz, Vector4 fill, bool outline, float depth)
    {
        var a3 = a;
        var b1 = nx != 0 ? new Vector3(a.X, a.Y, b.Z) : new Vector3(b.X, a.Y, a.Z);
        var b2 = b;
        var b3 = nx != 0 ? new Vector3(a.X, b.Y, a.Z) : new Vector3(a.X, b.Y, b.Z);
        Span<Vector3> c =
        [
            View(a3.X, a3.Y, a3.Z), View(b1.X, b1.Y, b1.Z),
            View(b2.X, b2.Y, b2.Z), View(b3.X, b3.Y, b3.Z),
        ];
        // The corners are projected before the facing test, so a culled wall still pays for the
        // View calls but adds no facet.
        if (TowardCamera(nx, 0, nz) <= 0) return false;
        var pts = new Vector2[] { Project(c[0]), Project(c[1]), Project(c[2]), Project(c[3]) };
        _facets.Add(new Facet(depth, pts, fill, outline, null, null));
        return true;
    }
}
