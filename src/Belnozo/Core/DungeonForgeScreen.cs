/*
 * Handles input and drawing for the dungeon forge screen, showing either the dungeon library or
 * the editor for the open blueprint. Each input event goes first to the loot panel, music panel
 * and room picker, and each of those can consume it. Next come the text-entry modes, and only then
 * camera orbit, zoom and room nudging. Rooms are addressed by their list position, so sockets and
 * anything placed in a room must move with every insertion. Picker callbacks run later than the
 * click that opened them, so they check their bounds again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.Maths;

namespace Belnozo.Core;

public sealed partial class DungeonForgeScreen : IForgeTab
{
    // Hangs a new room off room `parent` through the named wall.
    private void AddRoomOn(int parent, string wall)
    {
        // The callback closes over this local rather than _open, so a pick lands in the blueprint
        // that was open when the chooser appeared. A bad parent index or a wall that already has a
        // socket opens no chooser at all.
        var open = _open;
        if (open is null || parent < 0 || parent >= open.Rooms.Count) return;
        if (open.Rooms[parent].Sockets.ContainsKey(wall)) return;

        // The chooser offers the rooms already in use. A null pick gets a fresh blank room.
        _roomPick.Open($"HANG A ROOM ON {wall.ToUpperInvariant()} OF {parent}", Standing(open), pick =>
        {
            // the chooser stands open while the game keeps ticking
            if (parent < 0 || parent >= open.Rooms.Count) return;
            // This check is repeated because something else may have filled this wall while the
            // chooser stood open.
            if (open.Rooms[parent].Sockets.ContainsKey(wall)) return;
            // The socket is written before the Add, so Rooms.Count is the index the new room is
            // about to take. For example, with 3 rooms, parent 1 and wall "east", Sockets["east"]
            // becomes 3, the room is appended at 3, and 3 is selected.
            open.Rooms[parent].Sockets[wall] = open.Rooms.Count;
            open.Rooms.Add(new DungeonRoomRef { Ref = pick ?? NewBlankRoom() });
            _selectedRoom = open.Rooms.Count - 1;
        });
    }

    // The rooms this dungeon already uses, each followed by the room it was copied
    // from when it is a saved copy.
    private IEnumerable<string> Standing(DungeonBlueprint open) => open.Rooms.SelectMany(r =>
    {
        // Find may miss a reference, and then only the reference itself is yielded.
        var room = _rooms.Find(r.Ref);
        return string.IsNullOrEmpty(room?.CopyOf) ? new[] { r.Ref } : new[] { r.Ref, room.CopyOf };
    });

    // Trades the room at this step for the next saved room; the room it first held
    // stays in the cycle, so swapping on comes round back to it.
    private void SwapRoom(DungeonBlueprint open, int index)
    {
        // Index 0, the entrance, is never swapped.
        if (index <= 0 || index >= open.Rooms.Count) return;
        var reference = open.Rooms[index];
        // The cycle is every saved room except those whose type is "antechamber", taken by id.
        var rooms = RoomCopies.Saved(_rooms.All).Where(r => r.Type != "antechamber").Select(r => r.Id).ToList();
        // _swapHome is keyed by the reference object and holds the first Ref it ever had. That way
        // the starting room returns even when it is not a saved room.
        if (!_swapHome.TryGetValue(reference, out var home)) _swapHome[reference] = home = reference.Ref;
        // A home missing from the saved list goes in at the front, so the list always has at least
        // one entry.
        if (!rooms.Contains(home, StringComparer.OrdinalIgnoreCase)) rooms.Insert(0, home);
        // This gives -1 when the current Ref is not in the list.
        var at = rooms.FindIndex(id => string.Equals(id, reference.Ref, StringComparison.OrdinalIgnoreCase));
        // The added Count keeps the modulo from going negative. With [A,B,C] and current C (2),
        // (2+1+3)%3 = 0 gives A. A missing current (-1) gives 0, the first entry.
        reference.Ref = rooms[(at + 1 + rooms.Count) % rooms.Count];
    }
    public void OnPointerDown(Vector2 position)
    {
        // The hold tracker is told of every press, even while generating.
        GmHold.PointerDown(position);
        if (Generating) { return; }
        // Widgets get the press first. An orbit starts only for a press in the viewport that hit
        // no widget, with a dungeon open and no panel showing.
        bool uiClick = _w.Click(position);
        if (_open is not null && !_lootPanel.IsOpen && !_musicPanel.IsOpen && !_roomPick.IsOpen && InViewport(position) && !uiClick)
        {
            // _orbitFrom follows each move to give per-move deltas, while _orbitStart stays put
            // for the drag threshold.
            _orbiting = true; _orbitMoved = false; _orbitFrom = position; _orbitStart = position;
        }
    }
    public void OnPointerMove(Vector2 position)
    {
        _w.SetMouse(position);
        if (!_orbiting) { return; }
        var delta = position - _orbitFrom;
        // Movement beyond 4 pixels (16 squared) from the press turns it into a drag, and the release
        // will then not count as a click.
        if ((position - _orbitStart).LengthSquared() > 16f) { _orbitMoved = true; }
        // Yaw is unbounded: a 100-pixel horizontal drag adds 1.0. Pitch moves 0.008 per pixel and
        // is clamped to -0.2..1.35.
        _yaw += delta.X * 0.01f;
        _pitch = Math.Clamp(_pitch + delta.Y * 0.008f, -0.2f, 1.35f);
        _orbitFrom = position;
    }
    public void OnPointerUp(Vector2 position)
    {
        // The hold tracker hears every release, including ones that started no orbit.
        bool held = GmHold.PointerUp();
        if (!_orbiting) { return; }
        _orbiting = false;
        // A viewport press that stayed within 4 pixels and was not a hold is replayed here as a
        // click.
        if (!_orbitMoved && !held) { _w.Click(position); }
    }
    public void OnPointerRightDown(Vector2 position)
    {
        // Right clicks are ignored while generating, while a geometry picker is active, or while
        // any panel is open. A held piece gets the first chance to take the click.
        if (Generating || _geomPickingAsset || _geomPickingShape || _lootPanel.IsOpen || _musicPanel.IsOpen || _roomPick.IsOpen) { return; }
        if (DropHeldPiece(position)) { return; }
        _w.ClickRight(position);
    }
    public void OnScroll(float delta)
    {
        // The panels are asked in turn, and the first to report the scroll as handled ends it.
        if (Generating) { return; }
        if (_lootPanel.OnScroll(delta)) { return; }
        if (_musicPanel.OnScroll(delta)) { return; }
        if (_roomPick.OnScroll(delta)) { return; }
        if (_open is null)
        {
            // In the library view each notch moves one row whatever its size. The upper limit is
            // applied in DrawList.
            _listScroll = Math.Max(0, _listScroll - MathF.Sign(delta));
            return;
        }
        if (_geomPickingAsset) { _geomAssetScroll = Math.Max(0, _geomAssetScroll - MathF.Sign(delta)); return; }
        if (_geomPickingShape) { _geomShapeScroll = Math.Max(0, _geomShapeScroll - MathF.Sign(delta)); return; }
        // The stored rectangles are relative to this horizontal origin, so it is added before
        // testing the mouse.
        var ox = GmTools.Origin(_screenWidth);
        // the boss list scrolls on its own once it holds more rows than it shows
        if (_w.Mouse.X >= _bossListRect.X + ox && _w.Mouse.X <= _bossListRect.X + ox + _bossListRect.W
            && _w.Mouse.Y >= _bossListRect.Y && _w.Mouse.Y <= _bossListRect.Y + _bossListRect.H
            && _bossRowCount > 5)
        {
            // Five rows are visible, so 8 boss rows allow a scroll of 0..3.
            _bossScroll = Math.Clamp(_bossScroll - MathF.Sign(delta), 0, _bossRowCount - 5);
            return;
        }
        if (ScrollShelf(delta)) { return; }
        var rx = GmTools.LibX + ox;
        // This is the 420-wide room list column. Its upper scroll limit is applied in DrawRooms.
        if (_w.Mouse.X >= rx && _w.Mouse.X <= rx + 420f
            && _w.Mouse.Y >= GmTools.ListY && _w.Mouse.Y <= GmTools.ListY + GmTools.ListH)
        {
            _roomScroll = Math.Max(0, _roomScroll - MathF.Sign(delta));
            return;
        }
        // Scrolling anywhere else changes zoom by 0.12 per notch, clamped to 0.4..2.6.
        _zoom = Math.Clamp(_zoom + MathF.Sign(delta) * 0.12f, 0.4f, 2.6f);
    }
    private bool InViewport(Vector2 p) => p.X >= _viewport.X && p.X <= _viewport.X + _viewport.W && p.Y >= _viewport.Y && p.Y <= _viewport.Y + _viewport.H;

    public void OnKeyDown(Key key, bool ctrl)
    {
        if (Generating) { return; }
        if (_lootPanel.OnKeyDown(key)) { return; }
        if (_musicPanel.OnKeyDown(key)) { return; }
        if (_roomPick.OnKeyDown(key)) { return; }
        if (_renaming)
        {
            // Backspace trims one character and can leave an empty name. Enter or Escape ends
            // renaming, and every key is swallowed while renaming.
            if (key == Key.Backspace && _open is { Name.Length: > 0 }) { _open.Name = _open.Name[..^1]; }
            if (key is Key.Enter or Key.Escape) { _renaming = false; }
            return;
        }
        if (_roomNameDraft is not null)
        {
            if (key == Key.Backspace && _roomNameDraft.Length > 0) { _roomNameDraft = _roomNameDraft[..^1]; }
            // Enter commits the draft and Escape discards it. Other keys are swallowed.
            if (key == Key.Enter) { CommitRoomName(); }
            if (key == Key.Escape) { _roomNameDraft = null; }
            return;
        }
        if (_namingBoss is not null)
        {
            if (key == Key.Backspace)
            {
                var name = _namingBoss.Override.Name;
                // Deleting the last character sets the override name to null rather than an empty
                // string.
                if (!string.IsNullOrEmpty(name)) { _namingBoss.Override.Name = name.Length == 1 ? null : name[..^1]; }
            }
            if (key is Key.Enter or Key.Escape) { _namingBoss = null; }
            return;
        }
        // Escape first closes any open picker. When ClosePickers reports nothing closed, it steps
        // back from geometry to the dungeon, from the dungeon to the list, and from the list out
        // of the screen. The key is not consumed, so the checks below still run.
        if (key == Key.Escape && !ClosePickers())
        {
            if (_geom is not null) { CloseGeometry(); }
            else if (_open is not null) { BackRequested?.Invoke(); }
            else { CloseRequested?.Invoke(); }
        }
        // Ctrl+Z undoes only inside the geometry bench.
        if (ctrl && key == Key.Z && _geom is not null) { UndoGeometry(); }
        if (key == Key.R && _geom is not null) { RotateGeomTool(); }
        // Outside the geometry bench, R turns the selected room, and the entrance counts too.
        if (key == Key.R && _geom is null && _open is { } turned && _selectedRoom >= 0 && _selectedRoom < turned.Rooms.Count) { TurnRoom(turned, _selectedRoom); }
        // Arrow nudges apply only to rooms past the entrance. Ctrl moves six units per press
        // instead of one.
        if (_open is { } open && _geom is null && _selectedRoom > 0 && _selectedRoom < open.Rooms.Count)
        {
            int step = ctrl ? 6 : 1;
            var room = open.Rooms[_selectedRoom];
            int oldY = room.ShiftY;
            switch (key)
            {
                case Key.Up: room.ShiftY += step; break;
                case Key.Down: room.ShiftY -= step; break;
                case Key.Left: room.ShiftLateral -= step; break;
                case Key.Right: room.ShiftLateral += step; break;
            }
            // Only vertical changes go to NudgeLevel, which gets the old ShiftY. Lateral shifts
            // need nothing further.
            if (room.ShiftY != oldY) { NudgeLevel(open, _selectedRoom, oldY); }
        }
    }

    public void OnCharacter(char c)
    {
        // Control characters are dropped here, because Backspace and Enter are handled in
        // OnKeyDown.
        if (char.IsControl(c)) { return; }
        if (_lootPanel.OnCharacter(c)) { return; }
        // Room names are capped at 26 characters, and extra characters are dropped.
        if (_roomNameDraft is not null) { if (_roomNameDraft.Length < 26) { _roomNameDraft += c; } return; }
        if (_namingBoss is not null)
        {
            var text = _namingBoss.Override.Name ?? "";
            // A null override name is treated as empty before a character is appended.
            if (text.Length < BossNameMax) { _namingBoss.Override.Name = text + c; }
            return;
        }
        // Dungeon names are likewise capped at 26 characters.
        if (!_renaming || _open is null || _open.Name.Length >= 26) { return; }
        _open.Name += c;
    }
    public void Draw(int width, int height)
    {
        // The width is kept for OnScroll, which needs the same origin the last frame drew with.
        _screenWidth = width;
        GmHold.Flush();
        if (_open is null)
        {
            DrawList(width, height);
            if (Generating) { DrawGenerationBar(width, height); }
            if (_notice.Showing) { _w.LabelCentred(width * 0.5f, height - 34, 2, _notice.Text, Widgets.Fade(Widgets.WarnText, _notice.Alpha)); }
        }
        else
        {
            DrawEditor(width, height);
            if (Generating) { DrawGenerationBar(width, height); }
            if (_notice.Showing) { _w.LabelCentred(width * 0.5f, height - 34, 2, _notice.Text, Widgets.Fade(Widgets.WarnText, _notice.Alpha)); }
        }
        // The panels are drawn after either view so they sit on top of it.
        _lootPanel.Draw(width, height);
        _musicPanel.Draw(width, height);
        _roomPick.Draw(width, height);
    }

    private void DrawList(int width, int height)
    {
        float ox = GmTools.Shell(_w, width, height);
        var all = _dungeons.All;
        float libW = 420f;
        float lx = GmTools.LibX + ox;

        GmTools.Heading(_w, lx, GmTools.HeadY, libW, "LIBRARY", all.Count == 1 ? "1 DUNGEON" : $"{all.Count} DUNGEONS");
        GmTools.Search(_w, lx, GmTools.SearchY, libW, "EVERY DUNGEON", $"{all.Count} OF {all.Count}");
        GmTools.ListGround(_w, lx, GmTools.ListY, libW, GmTools.ListH);
        // Rows is the list height divided by 28 and floored. With 30 dungeons and 20 rows, the
        // scroll is held to 0..10.
        int rows = (int)(GmTools.ListH / 28f);
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, all.Count - rows));
        for (int i = 0; i < rows && i + _listScroll < all.Count; i++)
        {
            var dun = all[i + _listScroll];
            // The closure below captures this copy for the row's click.
            var captured = dun;
            float ry = GmTools.ListY + i * 28f;
            // 410 wide: the last 10 pixels hold the scroll track
            GmTools.ListRow(_w, lx, ry, libW - 10f, Icon.Map, dun.Name.ToUpperInvariant(), $"T{dun.Tier} - {dun.Rooms.Count} ROOMS - {dun.Bosses.Count} BOSS");
            // Clicking a row opens that dungeon for editing.
            _w.Hot(lx, ry, libW - 10f, 28f, () => StartEditing(captured));
        }
        GmTools.Track(_w, lx + libW - 10f, GmTools.ListY, GmTools.ListH - 2f, rows, all.Count, _listScroll);
        if (all.Count == 0) { _w.LabelCentred(lx + 210f, GmTools.ListY + 20f, 1, "NO DUNGEONS YET", Widgets.Dim); }
        GmTools.Foot(_w, lx, GmTools.FootY, 148f, "NEW DUNGEON", StartNew, tint: Widgets.Good, icon: Icon.Craft);
        GmTools.Foot(_w, lx + 148f + 8f, GmTools.FootY, 190f, "GENERATE DUNGEON", BeginGeneration, tint: Widgets.Warn, icon: Icon.Forging);

        GmTools.Hint(_w, GmTools.CanvasX + ox, GmTools.HeadY, GmTools.CanvasW, "PICK A DUNGEON ON THE LEFT - ROOMS INTO RUNS, TABLES INTO TREASURE");

        GmTools.CanvasFrame(_w, GmTools.ViewX + ox, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        _w.LabelCentred(GmTools.ViewX + ox + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f - 4f, 1, "NOTHING ON THE BENCH", Widgets.Fade(Widgets.Dim, 0.55f));

        float cx = GmTools.FormX + ox;
        GmTools.Heading(_w, cx, GmTools.HeadY, 408f, "THE UNDERWORLD", "");
        _w.Ui.Rect(cx, GmTools.FormY, 408f, GmTools.FormH, Widgets.PanelLight);
        _w.Ui.RectOutline(cx, GmTools.FormY, 408f, GmTools.FormH, 1f, Widgets.Border);
        float y = GmTools.Group(_w, cx, GmTools.FormY, 398f, "WHAT IS BUILT");
        y = GmTools.ReadOnly(_w, cx, y, 398f, "DUNGEONS", all.Count.ToString());
        y = GmTools.ReadOnly(_w, cx, y, 398f, "SAVED ROOMS", RoomCopies.Saved(_rooms.All).Count().ToString());
        y = GmTools.ReadOnly(_w, cx, y, 398f, "BOSSES", all.Sum(d => d.Bosses.Count).ToString());
        y = GmTools.Group(_w, cx, y, 398f, "WHAT THIS BENCH IS");
        y += 4f;
        y = GmTools.Note(_w, cx, y, 398f, "ROOMS INTO RUNS, SPAWNERS INTO");
        GmTools.Note(_w, cx, y, 398f, "FIGHTS, TABLES INTO TREASURE.");

        GmTools.Foot(_w, cx + 408f - 130f, GmTools.FootY, 130f, "BACK", () => CloseRequested?.Invoke());
    }

    // The geometry bench is one view: no library, no rail, no sheet.
    private void DrawEditor(int width, int height)
    {
        // The geometry bench takes over the whole screen behind a dimmer.
        if (_geom is not null)
        {
            _w.Dimmer(width, height);
            DrawGeometryEditor(width, height);
            return;
        }
        float ox = GmTools.Shell(_w, width, height);
        var open = _open;
        if (open is null) { return; }
        DrawRooms(GmTools.LibX + ox, GmTools.ListY, 420f, GmTools.ListH, open);
        GmTools.Hint(_w, GmTools.CanvasX + ox, GmTools.HeadY, GmTools.CanvasW, "DRAG TO TURN - ARROWS NUDGE THE SELECTED ROOM - CTRL FOR SIX AT A TIME");

        // Swap the selected room for the library's next one, and shape it.
        GmTools.Rail(_w, GmTools.RailX + ox, GmTools.RailY, GmTools.RailH);
        // This is null when the selection is out of range or the reference is missing. Both edit
        // buttons are disabled then.
        var room = _selectedRoom >= 0 && _selectedRoom < open.Rooms.Count ? _rooms.Find(open.Rooms[_selectedRoom].Ref) : null;
        var (rx, ry) = GmTools.RailSlot(GmTools.RailX + ox, GmTools.RailY, 0);
        // Swap is enabled only past the entrance, the same rule SwapRoom checks.
        GmTools.RailTool(_w, rx, ry, Icon.Sort, new("SWAP ROOM", "CHANGE THE SELECTED ROOM FOR THE NEXT SAVED ROOM, AND ROUND BACK TO THE ONE IT WAS.", "", "SELECT A ROOM PAST THE ENTRANCE FIRST."), false, () => SwapRoom(open, _selectedRoom), _selectedRoom > 0 && _selectedRoom < open.Rooms.Count);
        (rx, ry) = GmTools.RailSlot(GmTools.RailX + ox, GmTools.RailY, 1);
        GmTools.RailTool(_w, rx, ry, Icon.Forging, new("EDIT ROOM", "OPEN THE SELECTED ROOM TO EDIT ITS BLOCKS.", "", "SELECT A ROOM FIRST."), false, () => { if (room is not null) { OpenGeometry(room); } }, room is not null);

        // The dungeon seen as a whole.
        DrawOverview(GmTools.ViewX + ox, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH, open);
        GmTools.Brackets(_w, GmTools.ViewX + ox, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        float actions = GmTools.CanvasX + ox;
        GmTools.Foot(_w, actions, GmTools.FootY, 120f, "OVERVIEW", () => { }, selected: true, enabled: true);
        GmTools.Foot(_w, actions + 128f, GmTools.FootY, 120f, "EDIT GEOMETRY", () => { if (room is not null) { OpenGeometry(room); } }, enabled: room is not null);
        GmTools.Foot(_w, actions + 256f, GmTools.FootY, 120f, "START INSTANCE", () =>
        {
            // The instance starts only if the save succeeds and an editing id exists.
            if (SaveCurrent() && _editingId is { } run) { StartInstanceRequested?.Invoke(run); }
        }, tint: Widgets.Warn);
        GmTools.Foot(_w, actions + 384f, GmTools.FootY, 150f, "START BOSS FIGHT", () =>
        {
            if (SaveCurrent() && _editingId is { } run) { StartBossFightRequested?.Invoke(run); }
        }, enabled: open.Bosses.Count > 0, tint: Widgets.Warn);
        GmTools.Foot(_w, actions + 542f, GmTools.FootY, 120f, "BACK", ReturnToList);

        DrawDials(GmTools.FormX + ox, GmTools.FormY, 408f, GmTools.FormH, open);
    }

    private void DrawRooms(float x, float y, float w, float h, DungeonBlueprint open)
    {
        GmTools.Heading(_w, x, GmTools.HeadY, w, "ROOMS", open.Rooms.Count == 1 ? "1 ROOM" : $"{open.Rooms.Count} ROOMS");
        // Missing rooms are references the room store cannot resolve, and their rows are drawn in
        // the danger colour.
        var missing = open.Rooms.Count(r => _rooms.Find(r.Ref) is null);
        GmTools.Search(_w, x, GmTools.SearchY, w, missing == 0 ? "THE RUN, IN ORDER" : "SOME ARE MISSING", missing == 0 ? $"{open.Rooms.Count} OF {open.Rooms.Count}" : $"{missing} LOST");
        GmTools.ListGround(_w, x, y, w, h);
        int rows = (int)(h / 28f);
        _roomScroll = Math.Clamp(_roomScroll, 0, Math.Max(0, open.Rooms.Count - rows));
        for (int i = 0; i < rows && i + _roomScroll < open.Rooms.Count; i++)
        {
            int index = i + _roomScroll;
            var reference = open.Rooms[index];
            var room = _rooms.Find(reference.Ref);
            // A row shows the boss mark when any boss stands on that index.
            bool boss = open.Bosses.Any(b => b.Room == index);
            var captured = index;
            float ry = y + i * 28f;
            GmTools.ListRow(_w, x, ry, 410f,
                room is null ? Icon.At : boss ? Icon.Boss : Icon.Map,
                $"{index}. {(room?.Name ?? reference.Ref).ToUpperInvariant()}",
                room is null ? "MISSING" : (room.Type ?? "?").ToUpperInvariant() + (boss ? " - BOSS" : ""),
                index == _selectedRoom,
                room is null ? Widgets.Danger : boss ? Widgets.Warn : null);
            _w.Hot(x, ry, 410f, 28f, () => { _selectedRoom = captured; });
        }
        GmTools.Track(_w, x + 410f, y, h - 2f, rows, open.Rooms.Count, _roomScroll);
        // Three cards share 410 pixels with two 8-pixel gaps: each card is about 131.3 wide and
        // placed about 139.3 apart.
        const float parting = 8f, card = (410f - parting * 2f) / 3f, across = card + parting;
        GmTools.Foot(_w, x, GmTools.FootY, card, "ADD NEXT", () =>
        {
            _roomPick.Open("ADD A ROOM AT THE END", Standing(open), pick =>
            {
                // The old last room's north socket is pointed at the index the new room will take,
                // replacing any north it had. With 4 rooms, Rooms[3].Sockets["north"] becomes 4.
                if (open.Rooms.Count > 0) { open.Rooms[^1].Sockets["north"] = open.Rooms.Count; }
                open.Rooms.Add(new DungeonRoomRef { Ref = pick ?? NewBlankRoom() });
                _selectedRoom = open.Rooms.Count - 1;
            });
        }, tint: Widgets.Good, icon: Icon.Craft);
        bool afterOk = _selectedRoom >= 0 && _selectedRoom < open.Rooms.Count;
        GmTools.Foot(_w, x + across, GmTools.FootY, card, "INSERT AFTER", () =>
        {
            // The position is fixed when the button is pressed, not when the pick arrives.
            int at = _selectedRoom + 1;
            _roomPick.Open($"PUT A ROOM IN AFTER {at - 1}", Standing(open), pick =>
            {
                InsertRoom(open, at, pick ?? NewBlankRoom());
                _selectedRoom = at;
                // With at = 2 in a list now holding 5 rooms, the notice reads "between 1 and 3".
                // At the last index it reports the end of the walk instead.
                _notice.Show(at < open.Rooms.Count - 1 ? $"A ROOM STANDS BETWEEN {at - 1} AND {at + 1}" : "A ROOM STANDS AT THE END OF THE WALK", 4f);
            });
        }, enabled: afterOk, tint: Widgets.Good, icon: Icon.Craft);
        bool removeOk = _selectedRoom > 0 && _selectedRoom < open.Rooms.Count;
        GmTools.HoldFoot(_w, "dungeon_room", x + across * 2f, GmTools.FootY, card, "HOLD: REMOVE", () =>
        {
            // Removal is refused while only two rooms remain.
            if (open.Rooms.Count <= 2) { _notice.Show("A DUNGEON KEEPS AT LEAST TWO ROOMS", 4f); return; }
            // the panels may point at a room by position, which is about to shift
            _lootPanel.Close(); _musicPanel.Close();
            RemoveRoom(open, _selectedRoom);
            // Selection moves back one room, clamped into the shortened list.
            _selectedRoom = Math.Clamp(_selectedRoom - 1, 0, open.Rooms.Count - 1);
        }, removeOk);
        _w.Label(x, GmTools.FootY - 16f, 1, "EACH ROOM S NORTH DOOR LEADS TO THE NEXT.", Widgets.Dim);
    }

    // Stands a room into the walk at `index` and joins its two neighbours to it.
    // Everything that already named a room by position -- the spawners standing in it,
    // the boss on it, the loot at its foot -- is carried past the insertion with it.
    internal static void InsertRoom(DungeonBlueprint open, int index, string reference)
    {
        // An index outside the list is clamped to 0..Count, so a large index appends.
        index = Math.Clamp(index, 0, open.Rooms.Count);
        foreach (var r in open.Rooms)
        {
            // The keys are snapshotted so values can be rewritten while looping. Any socket
            // pointing at or past the index moves up one: inserting at 2 turns a socket to 2 into
            // a socket to 3.
            foreach (var wallName in r.Sockets.Keys.ToList()) { if (r.Sockets[wallName] >= index) { r.Sockets[wallName]++; } }
        }
        foreach (var s in open.Spawners) { if (s.Room >= index) { s.Room++; } }
        foreach (var c in open.Chests) { if (c.Room >= index) { c.Room++; } }
        foreach (var b in open.Bosses) { if (b.Room >= index) { b.Room++; } }
        foreach (var r in open.Resources) { if (r.Room >= index) { r.Room++; } }
        // Levers shift both the room they stand in and the door they name.
        foreach (var l in open.Levers) { if (l.Room >= index) { l.Room++; } if (l.Door >= index) { l.Door++; } }
        // The new room starts with no sockets until the links below are set.
        open.Rooms.Insert(index, new DungeonRoomRef { Ref = reference });
        // the walk threads through the north doors: the room before leads into the new
        // room, and the new room leads on to the one after it
        if (index > 0)
        {
            // The previous room's north socket is overwritten to lead into the new room. With 4
            // rooms and index 2, room 1's north becomes 2.
            open.Rooms[index - 1].Sockets["north"] = index;
        }
        if (index + 1 < open.Rooms.Count)
        {
            // The new room leads north to the room pushed after it, which is 3 in that example. A
            // room appended at the end gets no north socket.
            open.Rooms[index].Sockets["north"] = index + 1;
        }
    }
}
