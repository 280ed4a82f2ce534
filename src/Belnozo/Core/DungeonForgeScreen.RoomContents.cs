/*
 * Draws the dungeon room editor's side panels and its picker overlay: a paged strip of content
 * cards for the open room, per-card editors for levers and resource spots, a piece or loot-chest
 * picker, and the geometry tool column. All of it reads and writes shared screen state: `_open`
 * (the dungeon), `_geomRoomIndex` and `_geom` (the room being edited), plus page, scroll, picking
 * and tool fields. Drawing happens every frame, and changes are made only inside button callbacks.
 * The picker appears while `_geomPickingAsset` is set, and `_geomPickingChest` switches it to loot
 * chests. The tool buttons set both flags, and a tile click or a click outside clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using static Belnozo.Rendering.Widgets;

namespace Belnozo.Core;

public sealed partial class DungeonForgeScreen : IForgeTab
{
    /// <summary>
    /// Snaps `seconds` to the nearest entry of `RespawnSteps` and returns the entry after it,
    /// wrapping to the first. On a tie the lower index wins, because the test is a strict
    /// less-than. With a table such as {30, 60, 300}, 50 snaps to 60 and returns 300, while 300
    /// wraps back to 30. `RespawnSteps` must not be empty.
    /// </summary>
    internal static float NextRespawn(float seconds)
    {
        int at = 0;
        for (int i = 1; i < RespawnSteps.Length; i++)
            if (MathF.Abs(RespawnSteps[i] - seconds) < MathF.Abs(RespawnSteps[at] - seconds)) at = i;
        return RespawnSteps[(at + 1) % RespawnSteps.Length];
    }

    /// <summary>
    /// Truncates toward zero in the largest unit that fits. 59.9 gives "59 SEC", 90 gives "1 MIN"
    /// and 5400 gives "1 HOUR".
    /// </summary>
    internal static string RespawnName(float seconds) => seconds < 60f
        ? $"{(int)seconds} SEC" : seconds < 3600f ? $"{(int)(seconds / 60f)} MIN" : $"{(int)(seconds / 3600f)} HOUR";

    // What the open room holds: its chests, spawners, levers, resources and traps.
    private void DrawRoomContents(float x, float y, float w, float h)
    {
        // The frame is drawn before any early return, so the panel keeps its background even when
        // it is empty.
        _w.Frame(x, y, w, h, new Vector4(0.05f, 0.06f, 0.08f, 0.95f));
        if (_geom is null) return;
        // Traps are read from the room geometry rather than the dungeon, so they are listed even
        // when no dungeon room is open.
        var inspected = _geom.Traps ?? [];
        // A room counts as open only when a dungeon is loaded and the index falls inside its room
        // list.
        bool roomOpen = _open is not null && _geomRoomIndex >= 0 && _geomRoomIndex < _open.Rooms.Count;
        if (!roomOpen && inspected.Count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f - 4f, 1, "OPEN THIS ROOM FROM A DUNGEON TO FILL ITS CHESTS AND SPAWNERS", Dim);
            return;
        }
        // Pull this room's bindings into the dungeon first, so a marker style that was only
        // ever painted - never placed from the extras shelf - still shows up here.
        if (roomOpen) EnsureRoomBindings();
        // Each list keeps only the entries whose `Room` is this room; with no open room they stay
        // empty, so only traps can be counted.
        var chests = roomOpen ? _open!.Chests.Where(c => c.Room == _geomRoomIndex).ToList() : [];
        var spawners = roomOpen ? _open!.Spawners.Where(s => s.Room == _geomRoomIndex).ToList() : [];
        var levers = roomOpen ? _open!.Levers.Where(l => l.Room == _geomRoomIndex).ToList() : [];
        var resources = roomOpen ? _open!.Resources.Where(r => r.Room == _geomRoomIndex).ToList() : [];
        int count = chests.Count + spawners.Count + levers.Count + resources.Count + inspected.Count;
        if (count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f - 4f,
                1, "PLACE A CHEST, RESOURCE OR SPAWNER MARKER - ITS SETTINGS APPEAR HERE", Dim);
            return;
        }
        // The cards are shown as many to a page as the width holds, with buttons to turn the page.
        int perPage = Math.Max(1, (int)((w - 76f) / ContentsCardWidth));
        // Ceiling division: 7 items at 3 per page make 3 pages. `count` is above zero here, so
        // `pages` is at least 1 and the clamp below stays valid.
        int pages = (count + perPage - 1) / perPage;
        // The clamp keeps a stored page in range after items are removed or the panel narrows.
        _contentsPage = Math.Clamp(_contentsPage, 0, pages - 1);
        for (int i = 0; i < perPage; i++)
        {
            // `index` runs over one virtual list in the order chests, spawners, levers, resources,
            // traps, and the branches below peel each range off.
            int index = _contentsPage * perPage + i;
            if (index >= count) break;
            float cardX = x + 38f + i * ContentsCardWidth;
            if (index < chests.Count)
            {
                _w.Label(cardX + 10f, y + 6f, 1, "CHEST " + (index + 1), Warn);
                DrawChestRow(cardX, y + 20f, ContentsCardWidth, _open!, chests[index]);
            }
            else if (index < chests.Count + spawners.Count)
            {
                _w.Label(cardX + 10f, y + 6f, 1, "SPAWNER " + (index - chests.Count + 1), Dim);
                DrawSpawnerRow(cardX, y + 20f, ContentsCardWidth, _open!, spawners[index - chests.Count]);
            }
            else if (index >= chests.Count + spawners.Count + levers.Count + resources.Count)
            {
                int n = index - chests.Count - spawners.Count - levers.Count - resources.Count;
                _w.Label(cardX + 10f, y + 6f, 1, "TRAP " + (n + 1), WarnText);
                DrawTrapRow(cardX, y + 20f, ContentsCardWidth, inspected[n]);
            }
            else if (index < chests.Count + spawners.Count + levers.Count)
            {
                int n = index - chests.Count - spawners.Count;
                _w.Label(cardX + 10f, y + 6f, 1, "LEVER " + (n + 1), Good);
                DrawLeverRow(cardX, y + 20f, ContentsCardWidth, levers[n]);
            }
            else
            {
                int n = index - chests.Count - spawners.Count - levers.Count;
                _w.Label(cardX + 10f, y + 6f, 1, "RESOURCE " + (n + 1), Warn);
                DrawResourceRow(cardX, y + 20f, ContentsCardWidth, resources[n]);
            }
        }
        if (pages > 1)
        {
            // The turn buttons sit in the panel's edges at the middle of its height.
            _w.Button(x + 6f, y + h * 0.5f - 14f, 26f, 28f, "<",
                () => _contentsPage = Math.Max(0, _contentsPage - 1), PanelLight);
            _w.Button(x + w - 32f, y + h * 0.5f - 14f, 26f, 28f, ">",
                () => _contentsPage = Math.Min(pages - 1, _contentsPage + 1), PanelLight);
        }
        _w.LabelCentred(x + w * 0.5f, y + h - 13f,
            1, pages > 1 ? $"{count} IN THIS ROOM - PAGE {_contentsPage + 1} OF {pages}" : $"{count} IN THIS ROOM", Dim);
    }

    private void DrawLeverRow(float x, float y, float w, DungeonLever lever)
    {
        if (_open is null) return;
        _w.Ui.Rect(x + 8f, y, w - 16f, 78f, new Vector4(0.08f, 0.09f, 0.12f, 0.9f));
        // The door choices are the distinct doorway targets, sorted, keeping only indexes inside
        // the room list and excluding room 0.
        var doors = LayoutFor(_open).Doorways.Select(d => d.ToRoom)
            .Where(r => r > 0 && r < _open.Rooms.Count).Distinct().OrderBy(r => r).ToList();
        // A door that is unset or no longer among the doorway targets reads as nothing.
        string door = lever.Door < 0 || !doors.Contains(lever.Door) ? "OPENS: NOTHING YET" : "OPENS: " + RoomName(lever.Door);
        _w.Button(x + 12f, y + 6f, w - 60f, 20f, door, () =>
        {
            if (doors.Count == 0) { _notice.Show("NO DOORS TO LOCK YET", 4f); return; }
            // `IndexOf` gives -1 for an unset or stale door, so the first click picks the first
            // door, and later clicks cycle and wrap.
            var at = doors.IndexOf(lever.Door);
            lever.Door = doors[(at + 1) % doors.Count];
        }, Good with { W = 0.35f });
        // This removes the lever from the dungeon itself; its card goes away once the panel
        // rebuilds its filtered lists.
        _w.Button(x + w - 44f, y + 6f, 24f, 20f, "X", () => _open.Levers.Remove(lever), Danger);
        _w.Label(x + 12f, y + 32f, 1, lever.Door < 0 ? "PICK THE DOOR IT HOLDS" : "THAT DOOR STAYS SHUT", Dim);
        _w.Label(x + 12f, y + 46f, 1, "UNTIL THIS LEVER IS PULLED", Dim);
        _w.Label(x + 12f, y + 60f, 1, "STANDS AT " + lever.X + ", " + lever.Y + ", " + lever.Z, Dim);
    }

    private void DrawResourceRow(float x, float y, float w, DungeonResource spot)
    {
        _w.Ui.Rect(x + 8f, y, w - 16f, 78f, new Vector4(0.08f, 0.09f, 0.12f, 0.9f));
        _w.Button(x + 12f, y + 6f, (w - 40f) / 2f, 20f, NodeName(spot), () =>
        {
            // `Item3` of each pit tuple is its asset id. If the current asset is not found, `at`
            // is -1 and the click picks the first pit; adding `pits.Count` keeps the modulus
            // non-negative.
            var pits = ResourceSpots.AllPits().ToList();
            int at = pits.FindIndex(n => n.Item3 == spot.AssetFor());
            (ResourceKind kind, PitShape shape, string id) next = pits[(at + 1 + pits.Count) % pits.Count];
            spot.Kind = next.kind; spot.Asset = next.id;
        }, PanelLight);
        // A `RespawnSeconds` of zero or less means the kind's default applies. The first click
        // steps on from that default and stores an explicit value, so the "(DEFAULT)" label
        // disappears.
        _w.Button(x + 20f + (w - 40f) / 2f, y + 6f, (w - 40f) / 2f, 20f, spot.RespawnSeconds > 0f
            ? "BACK IN " + RespawnName(spot.RespawnSeconds) : "BACK IN " + RespawnName(ResourceSpots.DefaultRespawnSeconds(spot.Kind)) + " (DEFAULT)",
            () => spot.RespawnSeconds = NextRespawn(spot.RespawnSeconds > 0f ? spot.RespawnSeconds : ResourceSpots.DefaultRespawnSeconds(spot.Kind)), PanelLight);
        _w.Label(x + 12f, y + 32f, 1, "A ROCK GIVES ITS RING'S ORE; A LOG IS WOOD.", Dim);
        _w.Label(x + 12f, y + 46f, 1, "WORKED OUT, IT STAYS WORKED OUT UNTIL", Dim);
        _w.Label(x + 12f, y + 60f, 1, "ITS OWN TIMER RUNS DOWN - INSTANCE OR NO.", Dim);
    }

    // The spot's name: its piece's own name, or the kind's display name when it has none.
    private string NodeName(DungeonResource spot)
    {
        // A missing piece or an empty name falls back to the kind's display name.
        string? than = _assets.Find(spot.AssetFor())?.Name;
        return (than is { Length: > 0 } ? than : ResourceSpots.Display(spot.Kind)).ToUpperInvariant();
    }

    private string RoomName(int index)
    {
        // Gives "?" for any index outside the open dungeon's rooms.
        if (_open is null || index < 0 || index >= _open.Rooms.Count) return "?";
        // Falls back to the raw room reference when the room library has no entry for it.
        return (_rooms.Find(_open.Rooms[index].Ref)?.Name ?? _open.Rooms[index].Ref).ToUpperInvariant();
    }

    // Drops levers whose room is gone or whose door no longer leads anywhere.
    private void PruneLevers(DungeonLayout layout)
    {
        if (_open is null || _open.Levers.Count == 0) return;
        // A lever whose `Door` is -1 is unset and is kept; only a door index that no doorway
        // targets causes removal.
        var doors = layout.Doorways.Select(d => d.ToRoom).ToHashSet();
        _open.Levers.RemoveAll(l => l.Room < 0 || l.Room >= _open.Rooms.Count || (l.Door >= 0 && !doors.Contains(l.Door)));
    }

    private void EnsureRoomBindings()
    {
        if (_geom is null || _open is null) return;
        // Delegates to `DungeonBindings.Ensure` for the current room and its geometry.
        DungeonBindings.Ensure(_open, _geomRoomIndex, _geom);
    }

    private void RemoveMarkerAt(int index)
    {
        if (_geom is null) return;
        // The loot panel is closed before the marker is removed, so it is not left showing a
        // removed marker.
        _lootPanel.Close();
        DungeonBindings.RemoveMarker(_geom, index, _open, _geomRoomIndex);
    }

    private List<AssetBlueprint> LootChests() =>
        _assets.All.Where(a => a.IsChest).OrderBy(a => a.Id, StringComparer.Ordinal).ToList();

    private AssetBlueprint? ChestFor(string id)
    {
        var a = _assets.Find(id);
        // An unknown or non-chest id falls back to the first loot chest. The result is null only
        // when the library holds no chests.
        return a is not null && a.IsChest ? a : LootChests().FirstOrDefault();
    }

    // The piece or loot-chest shelf, paged through as many rows as the window can hold.
    private void DrawRoomAssetPicker(int width, int height)
    {
        // Chest mode lists every loot chest and ignores the category filter.
        var list = _geomPickingChest ? LootChests() : _assets.All.Where(a => AssetCatalogue.Matches(a, _geomAssetFilter)).ToList();
        _w.Dimmer(width, height);
        // The full-window hot area lets a click on the dimmed surroundings close the picker.
        _w.Hot(0, 0, width, height, () => { _geomPickingAsset = false; _geomPickingChest = false; }); // dark beyond it dismisses
        float panelW = Math.Min(width - 60f, 980f);
        float panelH = height - ForgeChrome.Height - 50f;
        float panelX = (width - panelW) * 0.5f;
        float panelY = ForgeChrome.Height + 16f;
        _w.Frame(panelX, panelY, panelW, panelH);
        _w.LabelCentred(panelX + panelW * 0.5f, panelY + 12f, 2, _geomPickingChest ? "CHOOSE A LOOT CHEST" : "CHOOSE A PIECE", Accent);
        // Category filter row, wrapping when it runs out of width.
        float chipX = panelX + 12f, chipY = panelY + 34f;
        // Chest mode draws no category chips; `chipY` keeps its start value, so the grid still
        // begins just under the title.
        foreach (string cat in _geomPickingChest ? Array.Empty<string>() : AssetCatalogue.Categories)
        {
            float cw = 24f + BitmapFont.Measure(cat, 2);
            if (chipX + cw > panelX + panelW - 12f) { chipX = panelX + 12f; chipY += 26f; }
            string captured = cat;
            // Changing the category resets the scroll to the top.
            _w.Button(chipX, chipY, cw, 22f, cat, () => { _geomAssetFilter = captured; _geomAssetScroll = 0; },
                _geomAssetFilter == cat ? new Vector4(0.16f, 0.3f, 0.44f, 1f) : PanelLight);
            chipX += cw + 6f;
        }
        // The column pitch of 106 is a 96-pixel tile plus a 10-pixel gap. `cols * 106 - 10` is the
        // grid's true width, and `gridX` centres it in the panel.
        int cols = Math.Max(1, (int)((panelW - 24f) / 106f));
        float gridX = panelX + (panelW - (cols * 106f - 10f)) / 2f;
        float gridY = chipY + 32f;
        // The row pitch of 122 is a 112-pixel tile plus a gap. The 36 pixels reserve space for the
        // footer label.
        int rows = Math.Max(1, (int)((panelY + panelH - 36f - gridY) / 122f));
        int total = (list.Count + cols - 1) / cols;
        // `_geomAssetScroll` counts rows, and it is clamped so the last page is still full: 25
        // items in 5 columns with 3 visible rows gives a maximum scroll of 2.
        _geomAssetScroll = Math.Clamp(_geomAssetScroll, 0, Math.Max(0, total - rows));
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                // The index is row-major from the first visible row. `break` leaves only the inner
                // loop, but every later row also starts past the end and breaks at once.
                int i = (_geomAssetScroll + r) * cols + c;
                if (i >= list.Count) break;
                var item = list[i];
                var captured = item;
                float tx = gridX + c * 106f, ty = gridY + r * 122f;
                bool chosen = item.Id == (_geomPickingChest ? _geomChestId : _geomAssetId), hot = _w.Hovered(tx, ty, 96f, 112f);
                _w.Ui.Rect(tx, ty, 96f, 112f, chosen ? new Vector4(0.16f, 0.3f, 0.44f, 1f) : hot ? PanelLight : new Vector4(0.07f, 0.08f, 0.11f, 1f));
                AssetThumbnail.Draw(_w, item, tx + 6f, ty + 4f, 84f, false);
                string tName = (item.Name.Length > 0 ? item.Name : item.Id).ToUpperInvariant();
                // Names are cut to 15 characters to fit under the 96-pixel tile.
                if (tName.Length > 15) tName = tName[..15];
                _w.LabelCentred(tx + 48f, ty + 98f, 1, tName, item.IsChest ? Warn : Dim);
                _w.Hot(tx, ty, 96f, 112f, () =>
                {
                    // Picking a tile also switches to the tool that places it, then closes the
                    // picker.
                    if (_geomPickingChest) { _geomChestId = captured.Id; _geomTool = GeomTool.Chest; }
                    else { _geomAssetId = captured.Id; _geomTool = GeomTool.Furnish; }
                    _geomPickingAsset = false; _geomPickingChest = false;
                });
            }
        _w.LabelCentred(panelX + panelW * 0.5f, panelY + panelH - 24f, 1, list.Count == 0 ? _geomPickingChest ? "NO LOOT CHESTS IN THE LIBRARY" : "NOTHING ON THIS SHELF" : "SCROLL FOR MORE - CLICK OUTSIDE TO CLOSE", Dim);
    }

    private void DrawGeomTools(float x, float y, float w, float h)
    {
        _w.Frame(x, y, w, h);
        _w.Label(x + 10f, y + 8f, 2, "TOOLS");
        float ry = y + 28f, bw = w - 20f;
        foreach ((var tool, string label) in ToolRows)
        {
            var captured = tool;
            _w.Button(x + 10f, ry, bw, 21f, label, () => _geomTool = captured, _geomTool == tool ? new Vector4(0.16f, 0.3f, 0.44f, 1f) : PanelLight);
            ry += 24f;
        }
        DrawTrapToolRow(x, ref ry, bw);
        // The first click only selects the marker tool; clicks made while it is already selected
        // cycle through `MarkerKinds`.
        _w.Button(x + 10f, ry, bw, 21f, "MARKER: " + MarkerKinds[_geomMarker].ToUpperInvariant(), () =>
        { if (_geomTool == GeomTool.Marker) _geomMarker = (_geomMarker + 1) % MarkerKinds.Length; _geomTool = GeomTool.Marker; }, _geomTool == GeomTool.Marker ? new Vector4(0.16f, 0.3f, 0.44f, 1f) : PanelLight);
        ry += 24f; ry += 6f;
        // This opens the shape picker at its top and selects the shape tool.
        _w.Button(x + 10f, ry, bw, 26f, "SHAPES: " + DungeonShapes.All.First(s => s.Item1 == _geomShape).Item2, () => { _geomPickingShape = true; _geomShapeScroll = 0; _geomTool = GeomTool.Shape; }, _geomTool == GeomTool.Shape ? new Vector4(0.16f, 0.3f, 0.44f, 1f) : PanelLight);
        ry += 30f;
        if (_geomTool == GeomTool.Shape)
        {
            var dials = DungeonShapes.Dials(_geomShape);
            // `& 3` wraps the facing through 0 to 3.
            _w.Button(x + 10f, ry, bw, 20f, "FACING " + DirName(_stampDir) + " (R)", () => _stampDir = (_stampDir + 1) & 3, PanelLight); ry += 24f;
            // The dials flags say which sizes the current shape uses. Width and depth run from 1
            // to 40, and height from 1 to 30.
            if (dials.Item1) { Step(x + 10f, ry, "WIDE " + _stampW, () => _stampW = Math.Max(1, _stampW - 1), () => _stampW = Math.Min(40, _stampW + 1)); ry += 20f; }
            if (dials.Item2) { Step(x + 10f, ry, "TALL " + _stampH, () => _stampH = Math.Max(1, _stampH - 1), () => _stampH = Math.Min(30, _stampH + 1)); ry += 20f; }
            if (dials.Item3) { Step(x + 10f, ry, "DEEP " + _stampD, () => _stampD = Math.Max(1, _stampD - 1), () => _stampD = Math.Min(40, _stampD + 1)); ry += 20f; }
            _w.Label(x + 10f, ry + 2f, 1, "SHAPES OVERWRITE - THEY CLIP", Dim); ry += 16f;
        }
        else if (_geomTool == GeomTool.Furnish)
        {
            _w.Label(x + 10f, ry, 1, "PIECE", Dim); ry += 14f;
            // An unknown piece id falls back to the library's first piece; nothing is drawn when
            // the library is empty.
            var pick = _assets.Find(_geomAssetId) ?? _assets.All.FirstOrDefault();
            if (pick is not null)
            {
                float sz = Math.Min(bw, 104f);
                AssetThumbnail.Draw(_w, pick, x + 10f + (bw - sz) / 2f, ry, sz, true);
                ry += sz + 4f;
                string pName = (pick.Name.Length > 0 ? pick.Name : pick.Id).ToUpperInvariant();
                _w.LabelCentred(x + 10f + bw / 2f, ry, 1, pName.Length > 22 ? pName[..22] : pName, White);
                ry += 16f;
            }
            _w.Button(x + 10f, ry, bw, 22f, "CHOOSE PIECE", () => _geomPickingAsset = true, new Vector4(0.16f, 0.3f, 0.44f, 1f)); ry += 26f;
            _w.Button(x + 10f, ry, bw, 20f, "TURN " + DirName(_geomAssetRot) + " (R)", () => _geomAssetRot = (_geomAssetRot + 1) & 3, PanelLight); ry += 24f;
            _w.Label(x + 10f, ry, 1, "RIGHT CLICK A PIECE LIFTS IT", Dim); ry += 16f;
        }
        else if (_geomTool == GeomTool.Chest)
        {
            // A chest that the dungeon fills with loot.
            _w.Label(x + 10f, ry, 1, "LOOT CHEST", Dim); ry += 14f;
            var chest = ChestFor(_geomChestId);
            if (chest is not null)
            {
                float sz = Math.Min(bw, 104f);
                AssetThumbnail.Draw(_w, chest, x + 10f + (bw - sz) / 2f, ry, sz, true);
                ry += sz + 4f;
                string cName = (chest.Name.Length > 0 ? chest.Name : chest.Id).ToUpperInvariant();
                _w.LabelCentred(x + 10f + bw / 2f, ry, 1, cName.Length > 22 ? cName[..22] : cName, Warn);
                ry += 16f;
            }
            // Both flags are set: `_geomPickingAsset` opens the overlay, and `_geomPickingChest`
            // makes it list loot chests.
            _w.Button(x + 10f, ry, bw, 22f, "CHOOSE CHEST", () => { _geomPickingChest = true; _geomPickingAsset = true; _geomAssetScroll = 0; }, new Vector4(0.16f, 0.3f, 0.44f, 1f)); ry += 26f;
            _w.Button(x + 10f, ry, bw, 20f, "TURN " + DirName(_geomAssetRot) + " (R)", () => _geomAssetRot = (_geomAssetRot + 1) & 3, PanelLight); ry += 24f;
            _w.Label(x + 10f, ry, 1, "THE DUNGEON FILLS IT WITH LOOT", Dim); ry += 14f;
            _w.Label(x + 10f, ry, 1, "RIGHT CLICK REMOVES IT", Dim); ry += 16f;
        }
        else if (_geomTool == GeomTool.Trap) ry = DrawTrapControls(x, ry, bw);
        // The counts are placed from the bottom edge, so they stay put however tall the tool
        // section above grows. `_geom` is taken to be non-null here.
        _w.Label(x + 10f, y + h - 48f, 1, $"TRAPS: {_geom!.Traps?.Count ?? 0}", Dim);
        _w.Label(x + 10f, y + h - 34f, 1, $"CELLS: {_geomCells.Count}", Dim);
        _w.Label(x + 10f, y + h - 20f, 1, $"MARKERS: {_geom.Markers.Count} - PIECES: {_geom.Furniture.Count}", Dim);
    }
}
