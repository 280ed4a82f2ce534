using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The Dungeon Forge's Room Geometry Editor: the room's own cells, plus its
/// markers, levers, chests, exits, furnishings and traps.
/// </summary>
public sealed partial class DungeonForgeScreen : IForgeTab
{
    /// <summary>
    /// Opens a room for build-modifying in its own geometry editor, taking its dimensions and contents from
    /// what stands now. On save, SaveGeometry hands what was built back to the dungeon.
    /// </summary>
    private void OpenGeometry(DungeonRoomBlueprint room)
    {
        // A sandbox copy, not a working model: the room as it stood in the library is left alone
        // until the edit is saved.
        _geom = JsonSerializer.Deserialize<DungeonRoomBlueprint>(JsonSerializer.Serialize(room))!;
        _geomRoomIndex = _selectedRoom;
        _geomDoorKey = "";
        // The markers as they stand now are the baseline that DungeonBindings.CommitRoom compares
        // against on save. They are copied so that edits to the sandbox cannot change that
        // baseline.
        _geomMarkersAtOpen = _geom.Markers.Select(DungeonBindings.Copy).ToList();
        _lootPanel.Close();
        _renaming = false;
        _namingBoss = null;
        _roomNameDraft = null;
        _geomCells = new Dictionary<(int X, int Y, int Z), BlockType>();
        _geomPits.Clear();
        _geomDefaultFloor.Clear();
        foreach (AssetCellData cell in _geom.Cells)
        {
            // A pit cell the player cleared comes back as air below the floor.
            if (cell.Y == -1 && cell.Block == BlockType.Air) _geomPits.Add((cell.X, cell.Z));
            else if (cell.Block != BlockType.Air) _geomCells[(cell.X, cell.Y, cell.Z)] = cell.Block;
        }
        // This runs after the pit and cell loop on purpose: a pit column must already be known so
        // that it is left as air, not given a theme floor cell.
        MaterialiseFloor();
        _geomUndo.Clear();
        _geomTool = GeomTool.Build;
        _zoom = 1f;
    }

    /// <summary>
    /// Every floor column without a saved cell gets the theme's floor cell.
    /// A pit keeps its air, and a cell the saved room had keeps its material,
    /// so opening and closing a room changes nothing.
    /// </summary>
    private void MaterialiseFloor()
    {
        DungeonRoomBlueprint? geom = _geom;
        if (geom is null) return;
        DungeonTheme theme = DungeonTheme.For(_open?.Theme);
        for (int z = 0; z < geom.InteriorZ; z++)
            for (int x = 0; x < geom.InteriorX; x++)
            {
                if (_geomPits.Contains((x, z))) continue;
                // A saved floor cell is not a default one, so it leaves the default set and
                // BakedCells will write it out.
                if (_geomCells.ContainsKey((x, -1, z))) _geomDefaultFloor.Remove((x, z));
                else { _geomCells[(x, -1, z)] = theme.FloorAt(x, z); _geomDefaultFloor.Add((x, z)); }
            }
    }

    /// <summary>Headless-check access: runs the default-floor materialisation the editor uses on open.</summary>
    internal void MaterialiseFloorForChecks() => MaterialiseFloor();

    /// <summary>Headless-check access: the floor block at a column (Air when none — a pit).</summary>
    internal BlockType FloorBlockForChecks(int x, int z)
        => _geomCells.TryGetValue((x, -1, z), out BlockType b) ? b : BlockType.Air;

    /// <summary>Headless-check access: whether the baked cells hold a solid floor cell at a column.</summary>
    internal bool FloorColumnSavedForChecks(int x, int z)
        => BakedCells().Any(c => c.Y == -1 && c.X == x && c.Z == z && c.Block != BlockType.Air);

    /// <summary>Headless-check access: the shell fill parameters of the last shell stamp.</summary>
    internal (Vector4 Fill, int Bands) ShellForChecks => (_shellFill, _shellBands);

    /// <summary>
    /// Closes the editor, dropping the sandbox copy, its cells and its undo history.
    /// </summary>
    private void CloseGeometry()
    {
        _roomNameDraft = null;
        _geom = null;
        _geomCells = new Dictionary<(int, int, int), BlockType>();
        _geomUndo.Clear();
        _geomPickingAsset = false;
        _geomPickingChest = false;
        _lootPanel.Close();
        _layoutCache = null;
    }

    /// <summary>Banks the geometry before a change lands, so a misaimed ray is undone rather than tidied up later.</summary>
    private void GeomSnapshot()
    {
        // The newest snapshot goes at index 0, and UndoGeometry always pops index 0. Cells and
        // both sets are copied, so later edits cannot reach into a banked state.
        _geomUndo.Insert(0, (
            _geomCells.Select(p => new AssetCellData { X = p.Key.X, Y = p.Key.Y, Z = p.Key.Z, Block = p.Value }).ToList(),
            new HashSet<(int X, int Z)>(_geomPits),
            new HashSet<(int X, int Z)>(_geomDefaultFloor)));
        // Past GeomUndoDepth entries, the oldest snapshot (the last index) is dropped.
        if (_geomUndo.Count > GeomUndoDepth) _geomUndo.RemoveAt(_geomUndo.Count - 1);
    }

    private void UndoGeometry()
    {
        if (_geomUndo.Count == 0) return;
        (List<AssetCellData> cells, HashSet<(int X, int Z)> pits, HashSet<(int X, int Z)> defaults) = _geomUndo[0];
        _geomCells = cells.ToDictionary(c => (c.X, c.Y, c.Z), c => c.Block);
        _geomPits.Clear();
        _geomPits.UnionWith(pits);
        _geomDefaultFloor.Clear();
        _geomDefaultFloor.UnionWith(defaults);
        _geomUndo.RemoveAt(0);
        _notice.Show("UNDONE", 1.2f);
    }

    /// <summary>
    /// What does not fit the footprint is put away: shaped cells and pit notes
    /// past the far walls, and any marker or trap that now stands outside the room.
    /// </summary>
    private void TrimToBounds()
    {
        DungeonRoomBlueprint? geom = _geom;
        if (geom is null) return;
        // ToList takes the keys first, because removing from a dictionary while enumerating it
        // throws. Only the far walls are trimmed; low coordinates are left alone.
        foreach ((int x, int y, int z) in _geomCells.Keys.Where(k => k.X >= geom.InteriorX || k.Y >= geom.InteriorY || k.Z >= geom.InteriorZ).ToList())
            _geomCells.Remove((x, y, z));
        _geomPits.RemoveWhere(p => p.X >= geom.InteriorX || p.Z >= geom.InteriorZ);
        _geomDefaultFloor.RemoveWhere(p => p.X >= geom.InteriorX || p.Z >= geom.InteriorZ);
        // This walks backwards so that removing a marker does not shift the indices still to be
        // visited.
        for (int i = geom.Markers.Count - 1; i >= 0; i--)
        {
            RoomMarker marker = geom.Markers[i];
            if (marker.X >= geom.InteriorX || marker.Z >= geom.InteriorZ || marker.Y >= geom.InteriorY)
                RemoveMarkerAt(i);
        }
        DropTrapsOutside(geom);
    }

    private bool GeomInBounds(int x, int y, int z)
    {
        DungeonRoomBlueprint? geom = _geom;
        // y may be -1, the floor layer below the interior, so floor cells and pits count as inside
        // the room.
        return geom is not null && x >= 0 && y >= -1 && z >= 0
            && x < geom.InteriorX && y < geom.InteriorY && z < geom.InteriorZ;
    }

    private void GeomPlace(int x, int y, int z)
    {
        if (_geom is null || !GeomInBounds(x, y, z)) { _notice.Show("OUTSIDE THE ROOM", 4f); return; }
        if (_geomTool == GeomTool.Marker)
        {
            string kind = MarkerKinds[_geomMarker];
            _geom.Markers.Add(new RoomMarker { Kind = kind, X = x, Y = y, Z = z });
            EnsureRoomBindings();
            return;
        }
        if (_geomTool == GeomTool.Lever)
        {
            // A lever belongs to the dungeon, so it needs the room opened from one
            // - the dungeon index is what points it at the right room.
            if (_open is null || _geomRoomIndex < 0) { _notice.Show("OPEN THIS ROOM FROM A DUNGEON TO HANG A LEVER", 4f); return; }
            // A lever never sits in the floor layer, so a click at y = -1 hangs it at y = 0.
            _open.Levers.Add(new DungeonLever { Room = _geomRoomIndex, X = x, Y = Math.Max(0, y), Z = z, Rotation = _geomAssetRot, Door = -1 });
            return;
        }
        if (_geomTool == GeomTool.Chest)
        {
            // A loot chest as a marker naming the library chest; the placement rotation turns it.
            string wanted = ChestFor(_geomChestId)?.Id ?? _geomChestId!;
            _geom.Markers.Add(new RoomMarker { Kind = "chest", X = x, Y = Math.Max(0, y), Z = z, Asset = wanted, Rotation = _geomAssetRot });
            EnsureRoomBindings();
            return;
        }
        if (_geomTool == GeomTool.Exit)
        {
            // The way out of the dungeon, as a room marker.
            _geom.Markers.Add(new RoomMarker { Kind = "exitPortal", X = x, Y = Math.Max(0, y), Z = z });
            EnsureRoomBindings();
            return;
        }
        if (_geomTool == GeomTool.Furnish)
        {
            AssetBlueprint? furniture = _assets.Find(_geomAssetId) ?? _assets.All.FirstOrDefault();
            if (furniture is null) { _notice.Show("THE ASSET LIBRARY IS EMPTY", 4f); return; }
            _geom.Furniture.Add(new BuildingFurnitureItem { AssetId = furniture.Id, X = x, Y = Math.Max(0, y), Z = z, Rotation = _geomAssetRot });
            return;
        }
        if (_geomTool == GeomTool.Trap)
        {
            PlaceTrap(x, y, z);
            return;
        }
        if (_geomTool == GeomTool.Shape) { StampShape(x, Math.Max(0, y), z); return; }
        // A click on top of the ground with sand or clay replaces the floor cell
        // instead of stacking on it, unless something already stands there.
        if (y == 0 && _geomBlock is BlockType.Sand or BlockType.Clay && !_geomCells.ContainsKey((x, 0, z))) y = -1;
        // The snapshot is taken only once the click is known to change cells, so undo never holds
        // a no-op for the other tools.
        GeomSnapshot();
        _geomCells[(x, y, z)] = _geomBlock;
        // A solid floor cell is neither a pit nor theme default, so it will be baked with its own
        // material.
        if (y == -1) { _geomPits.Remove((x, z)); _geomDefaultFloor.Remove((x, z)); }
    }

    /// <summary>Headless checks only: open a room without the UI so placement can be called directly.</summary>
    internal void OpenRoomForChecks(DungeonRoomBlueprint room, DungeonBlueprint? dungeon, int roomIndex)
    {
        _geom = room;
        _open = dungeon;
        _geomRoomIndex = roomIndex;
        _geomCells = new Dictionary<(int, int, int), BlockType>();
        // The floor is laid in the dungeon's theme, as opening the room lays it.
        _geomPits.Clear();
        _geomDefaultFloor.Clear();
        MaterialiseFloor();
    }

    /// <summary>Headless checks only: place one of the Geometry Editor's own tools at a
    /// cell, the way its 3D canvas does (tool selected, asset chosen, then placed).</summary>
    internal void PlaceForChecks(string tool, string assetId, int x, int y, int z)
    {
        _geomTool = Enum.Parse<GeomTool>(tool, ignoreCase: true);
        _geomAssetId = assetId;
        GeomPlace(x, y, z);
    }

    /// <summary>Turns a stamp cell to face the way the stamp does.</summary>
    private (int X, int Z) Turn(int dx, int dz) => _stampDir switch
    {
        1 => (-dz, dx),
        2 => (-dx, -dz),
        3 => (dz, -dx),
        _ => (dx, dz),
    };

    private void StampShape(int ox, int oy, int oz)
    {
        if (_geom is null) return;
        GeomSnapshot();
        int placed = 0;
        {
            void Put(int dx, int dy, int dz, BlockType block)
            {
                (int x, int z) = Turn(dx, dz);
                // Stamp offsets are turned about the origin cell. With _stampDir 1, offset (2, 0)
                // lands at ox + 0, oz + 2.
                int y = oy + dy, wz = oz + z, wx = ox + x;
                if (!GeomInBounds(wx, y, wz)) return;
                // An air cell of the shape clears whatever stood there.
                if (block == BlockType.Air) _geomCells.Remove((wx, y, wz));
                else _geomCells[(wx, y, wz)] = _geomBlock;
                // Air cells count as placed even when nothing stood there, so a stamp of only air
                // that lands inside the room still keeps its snapshot.
                placed++;
            }
            foreach (ShapeCell c in DungeonShapes.Cells(_geomShape, _stampW, _stampH, _stampD))
                Put(c.X, c.Y, c.Z, c.Air ? BlockType.Air : _geomBlock);
        }
        // When every cell fell outside the room, the snapshot just banked is popped, so undo does
        // not land on an unchanged state.
        if (placed == 0) { _geomUndo.RemoveAt(0); _notice.Show("OUTSIDE THE ROOM", 4f); }
    }

    private void GeomCarve(int x, int y, int z)
    {
        if (_geom is null) return;
        // A marker standing in the cell is removed in place of the cell, and the cell is kept.
        int marker = _geom.Markers.FindIndex(m => m.X == x && m.Y == y && m.Z == z);
        if (marker >= 0) { RemoveMarkerAt(marker); return; }
        // Nothing to carve means no snapshot is taken.
        if (!_geomCells.ContainsKey((x, y, z))) return;
        GeomSnapshot();
        _geomCells.Remove((x, y, z));
        // Carving a floor cell leaves a pit, which BakedCells saves as air at y = -1 so the theme
        // floor does not reappear on reopening.
        if (y == -1) { _geomPits.Add((x, z)); _geomDefaultFloor.Remove((x, z)); }
    }

    private bool SaveGeometry()
    {
        if (_geom is null) return false;
        // A pending name is applied right before the room is saved. Bad text just keeps the old name -
        // the save never stops on a half-typed field.
        if (_roomNameDraft is not null)
        {
            var cleaned = RoomLabels.CleanName(_roomNameDraft);
            if (cleaned is not null) _geom.Name = cleaned;
            _roomNameDraft = null;
        }
        // Cells are baked first, then markers, sockets and traps are fitted to the same bounds
        // before the copy and bindings are committed.
        _geom.Cells = BakedCells();
        for (int i = _geom.Markers.Count - 1; i >= 0; i--)
            if (!MarkerFits(_geom.Markers[i])) RemoveMarkerAt(i);
        foreach (RoomSocket socket in _geom.Sockets) ClampSocket(_geom, socket);
        int trapsDropped = DropTrapsOutside(_geom);
        RoomTraps.Normalise(_geom);
        // The dungeon keeps its own copy of the room, and the bindings are committed against the
        // markers as they were when the room was opened.
        string? ownRoom = _open is null ? null
            : RoomCopies.MakeOwn(_rooms, _dungeons.All, _open, _geomRoomIndex, _geom);
        // A room opened with no marker baseline commits against an empty list.
        int dropped = DungeonBindings.CommitRoom(_geom, _geomMarkersAtOpen ?? new List<RoomMarker>(), _rooms, _dungeons, _open);
        // The (possibly broken) pairs are the next comparison's baseline, so the save is not re-reported.
        _geomMarkersAtOpen = _geom.Markers.Select(DungeonBindings.Copy).ToList();
        _layoutCache = null;
        bool wroteOwn = SaveDraftQuietly();
        _notice.Show(dropped > 0 ? $"ROOM SAVED - {dropped} BINDING(S) DROPPED WITH THEIR MARKERS"
            : ownRoom is not null
                ? wroteOwn ? "SAVED AS THIS DUNGEON'S OWN ROOM - NO OTHER DUNGEON CHANGED"
                           : "SAVED AS THIS DUNGEON'S OWN ROOM - SAVE THE DUNGEON TO KEEP IT"
                : wroteOwn ? "ROOM AND DUNGEON SAVED - THE CHESTS KEEP THEIR ITEMS" : "ROOM SAVED - SAVE THE DUNGEON TO KEEP ITS CHESTS", 3f);
        if (trapsDropped > 0)
            _notice.Show($"ROOM SAVED - {trapsDropped} TRAP(S) OUTSIDE THE ROOM WERE DROPPED", 3f);
        SaveSound.Kept();
        return true;
    }

    /// <summary>
    /// The editor's cells as the room stores them: a default floor cell is left
    /// out, and each pit is noted as an air cell below the floor. Sorted so the
    /// file reads floor-up.
    /// </summary>
    private List<AssetCellData> BakedCells()
    {
        // Theme default floor cells are left out, so they are regenerated by MaterialiseFloor on
        // the next open. The order is y, then z, then x.
        var list = _geomCells
            .Where(p => p.Key.Y >= 0 || !_geomDefaultFloor.Contains((p.Key.X, p.Key.Z)))
            .OrderBy(p => p.Key.Y).ThenBy(p => p.Key.Z).ThenBy(p => p.Key.X)
            .Select(p => new AssetCellData { X = p.Key.X, Y = p.Key.Y, Z = p.Key.Z, Block = p.Value })
            .ToList();
        // Pits go after the solid cells, in z then x order, each as an air cell at y = -1.
        foreach ((int x, int z) in _geomPits.OrderBy(p => p.Z).ThenBy(p => p.X))
            list.Add(new AssetCellData { X = x, Y = -1, Z = z, Block = BlockType.Air });
        return list;
    }

    /// <summary>A marker is kept when the cell below it (or its own cell, at floor level) is inside the room.</summary>
    private bool MarkerFits(RoomMarker marker) => GeomInBounds(marker.X, Math.Max(0, marker.Y - 1), marker.Z);

    /// <summary>
    /// Keeps a door socket on its wall, at least one cell in from either corner.
    /// </summary>
    private static void ClampSocket(DungeonRoomBlueprint room, RoomSocket socket)
        => socket.Offset = Math.Clamp(socket.Offset, 1, (socket.Wall is "east" or "west" ? room.InteriorZ : room.InteriorX) - 2);

    /// <summary>Adds the room being made to the saved rooms list, so it is on the + menu the next time a dungeon
    /// is opened. A pending name in the toolbar is the name the copy is saved under.</summary>
    private void AddToSavedRooms()
    {
        DungeonRoomBlueprint? geom = _geom;
        if (geom is null) return;
        // The library entry is built from a copy, so the open sandbox keeps its markers, traps and
        // sockets untouched.
        var toSave = DungeonBindings.Copy(geom);
        toSave.Cells = BakedCells();
        toSave.Markers = toSave.Markers.Where(MarkerFits).ToList();
        DropTrapsOutside(toSave);
        foreach (RoomSocket socket in toSave.Sockets) ClampSocket(toSave, socket);
        var named = _roomNameDraft is null ? null : RoomLabels.CleanName(_roomNameDraft);
        if (named is not null) toSave.Name = named;
        (DungeonRoomBlueprint room, bool added) = RoomCopies.AddToSaved(_rooms, toSave, DateTime.UtcNow);
        if (!added)
        {
            _notice.Show($"ALREADY IN SAVED ROOMS AS {room.Name.ToUpperInvariant()}", 2.5f);
            SaveSound.NotKept();
            return;
        }
        _notice.Show(
            string.Equals(room.Type, "antechamber", StringComparison.OrdinalIgnoreCase)
                ? $"ADDED TO SAVED ROOMS AS {room.Name.ToUpperInvariant()} - NEW DUNGEONS START IN IT"
                : $"ADDED TO SAVED ROOMS AS {room.Name.ToUpperInvariant()} - ON THE + LIST NOW", 3f);
        SaveSound.Kept();
    }

    /// <summary>
    /// Applies a pending room name under the room's current kind; the pending
    /// name is kept when the relabel does not go through.
    /// </summary>
    private void CommitRoomName()
    {
        if (_geom is not { } geom || _roomNameDraft is not { } name) return;
        // The relabel keeps the room's current kind. On failure, the draft stays for another try.
        if (RelabelRoom(geom, name, geom.Type)) _roomNameDraft = null;
    }

    /// <summary>
    /// Relabels a room with a new name and kind. When the room is opened from
    /// a dungeon, the dungeon first gets its own copy of the room, and the
    /// dungeon draft is saved quietly.
    /// </summary>
    private bool RelabelRoom(DungeonRoomBlueprint geom, string name, string category)
    {
        // This runs before Relabel because it may repoint geom.Id at a new own copy. The relabel
        // then lands on that copy, not the record other dungeons share.
        var before = OwnBeforeRelabel(geom, name, category);
        bool kept = RoomLabels.Relabel(_rooms, geom, name, category);
        if (kept) _layoutCache = null;
        // The dungeon draft is saved only when a copy was split off; otherwise SaveDraftQuietly is
        // not called.
        bool wroteOwn = before is not null && SaveDraftQuietly();
        _notice.Show(kept
            ? $"ROOM KEPT AS {geom.Name.ToUpperInvariant()} - {geom.Type.ToUpperInvariant()}"
                + (before is null ? "" : wroteOwn ? " - THIS DUNGEON'S OWN NOW" : " - SAVE THE DUNGEON TO KEEP IT")
            : _rooms.Find(geom.Id) is null ? "THAT ROOM IS NOT IN THE LIBRARY - SAVE ROOM FIRST" : "A ROOM NEEDS A NAME - THE OLD ONE STANDS", 2.5f);
        SaveSound.Report(kept);
        return kept;
    }

    /// <summary>When the new name or kind differs from the library record, gives the open dungeon its own
    /// copy of the room and points the sandbox copy at it. Returns what RoomCopies.MakeOwn returned; null
    /// when nothing was split off (no dungeon, an unusable name, no library record, or nothing changed).</summary>
    private string? OwnBeforeRelabel(DungeonRoomBlueprint geom, string name, string category)
    {
        string? cleaned = RoomLabels.CleanName(name);
        if (_open is null || cleaned is null) return null;
        DungeonRoomBlueprint? library = _rooms.Find(geom.Id);
        if (library is null) return null;
        // A blank category means the kind is left as it is.
        bool sameKind = string.IsNullOrWhiteSpace(category)
            || string.Equals(category.Trim(), library.Type, StringComparison.OrdinalIgnoreCase);
        // The name is compared exactly, so a change in letter case alone still splits off a copy.
        if (cleaned == library.Name && sameKind) return null;
        DungeonRoomBlueprint own = DungeonBindings.Copy(library);
        string? id = RoomCopies.MakeOwn(_rooms, _dungeons.All, _open, _geomRoomIndex, own);
        // MakeOwn returning null leaves both the library and the sandbox untouched.
        if (id is null) return null;
        // The own copy is stored in the library before the sandbox points at it, so
        // _rooms.Find(geom.Id) in Relabel finds it.
        _rooms.Save(own);
        geom.Id = own.Id;
        // The sandbox now stands for the dungeon's own copy. It is marked as not in saved rooms
        // and not yet saved, with its origin taken from the copy.
        geom.InSavedRooms = false;
        geom.CopyOf = own.CopyOf;
        geom.SavedAt = null;
        return id;
    }

    private void DrawGeometryEditor(int width, int height)
    {
        DungeonRoomBlueprint geom = _geom!;
        float top = ForgeChrome.Height + 4f;
        _w.Frame(8f, top, width - 16f, height - top - 8f,
            new Vector4(0.05f, 0.06f, 0.08f, 0.9f));
        _w.LabelCentred(width * 0.5f, top + 6f, 2, geom.Name.ToUpperInvariant() + " - GEOMETRY", Widgets.White);
        _w.LabelCentred(width * 0.5f, top + 24f, 1,
            "LEFT CLICK BUILDS ON A FACE - RIGHT CLICK CARVES GAPS - CTRL-Z UNDOES", Widgets.Dim);

        // Tools on the left, the side panel on the right, the canvas between
        // them, and the room contents strip below.
        float padB = top + 40f;
        // Side widths scale with the window but are capped. At width 1000, tools take 200 and the
        // panel 220. At width 1400, they take 230 and 250.
        float toolsW = Math.Min(230f, width * 0.20f);
        float panelW = Math.Min(250f, width * 0.22f);
        float cx = ShelfTightest + toolsW + 8f;
        float cw = width - ShelfTightest - panelW - 8f - cx;
        // The contents strip takes 30% of the height below the header, up to 196. The canvas gets
        // what is left after the shelf and a 6-pixel gap.
        float topH = Math.Min(196f, (height - padB) * 0.30f);
        float canvasH = height - padB - ShelfTightest - topH - 6f;
        DrawGeomTools(ShelfTightest, padB, toolsW, canvasH);
        DrawGeomViewport(cx, padB, cw, canvasH);
        DrawGeomSide(width - ShelfTightest - panelW, padB, panelW, canvasH);
        DrawRoomContents(ShelfTightest, padB + canvasH + 6f, width - 24f, topH);
        // The pickers are drawn last so they sit over the canvas and panels.
        if (_geomPickingAsset) DrawRoomAssetPicker(width, height);
        if (_geomPickingShape) DrawShapePicker(width, height);
    }
}
