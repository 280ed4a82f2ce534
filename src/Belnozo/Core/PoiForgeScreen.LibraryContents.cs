/*
 * Draws the point-of-interest editor and holds the camera maths its view uses. With no point open
 * it shows either the library of saved points with counts by habitat, or the list of kinds a new
 * point can be. With a point open it lays out a heading, the tool rack, the 3D view and a contents
 * column of cards, then at most one picker on top. The contents column is a paged list built
 * through one local row helper, and most edits on a card call Snapshot before changing the
 * blueprint. The camera helpers turn world points by yaw and pitch, scale them onto the screen,
 * and pick the ground cell under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Farlands;

namespace Belnozo.Core;

/// <summary>
/// The POI Forge's frame: the library of points, the choice of kind for a new one, and the
/// open point - the rack of tools, the view and the contents column - with the camera the view
/// is drawn through.
/// </summary>
public sealed partial class PoiForgeScreen : IForgeTab, PoiPieces.IView
{
    /// <summary>
    /// Width of the tool rack; the view starts 16 units to its right.
    /// </summary>
    private const float RackW = 232f;

    public void Draw(int width, int height)
    {
        _screenWidth = width;
        // Every x below is shifted by the offset Shell returns, so the whole layout slides as one.
        float o = GmTools.Shell(_w, width, height);
        // With no point open, the notice is centred in the empty view, 16 units below its middle,
        // under the placeholder label.
        if (_open == null)
        {
            if (_choosingSize) DrawKinds(o);
            else DrawLibrary(o);
            DrawNotice(GmTools.ViewX + o + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f + 16f);
            return;
        }

        var poi = _open;
        float x = GmTools.LibX + o;
        // The rack, the view and the contents column all run from the search row down to the
        // bottom of the foot row.
        float bottom = GmTools.FootY + GmTools.FootH;
        // Counted once, so the subtitle reads "UNSAVED - n ENTRIES CHANGED" only when n is above
        // zero, and plain "UNSAVED" otherwise.
        int changed = ChangedCount();
        GmTools.Heading(_w, x, GmTools.HeadY, GmTools.FormX + o + GmTools.FormW - x,
            $"{KindLabel(poi)} - {poi.Name.ToUpperInvariant()}",
            HasUnsavedWork ? (changed > 0 ? $"UNSAVED - {changed} ENTRIES CHANGED" : "UNSAVED") : "SAVED",
            Widgets.Accent, HasUnsavedWork ? Widgets.WarnText : Widgets.Dim);
        DrawTools(x, GmTools.SearchY, RackW, bottom - GmTools.SearchY);
        float vx = x + RackW + 16f;
        // The view fills the gap from 16 units past the rack to 24 units short of the contents
        // column; the notice is centred in that same gap, 48 units above the bottom.
        DrawViewport(vx, GmTools.SearchY, GmTools.FormX + o - 24f - vx, bottom - GmTools.SearchY);
        DrawContents(poi, GmTools.FormX + o, GmTools.FormY, bottom);
        DrawNotice(vx + (GmTools.FormX + o - 24f - vx) * 0.5f, bottom - 48f);

        // One picker at a time, over everything else.
        if (_pickingBuilding) DrawBuildingPicker(width, height);
        else if (_pickingInterior) DrawInteriorPicker(width, height);
        else if (_pickingAsset) DrawAssetPicker(width, height);
        else if (_pickingShape) DrawShapePicker(width, height);
        else if (_pickingLoot is { } entry) DrawLootPicker(width, height, entry);
    }

    private void DrawNotice(float centreX, float y)
    {
        // Nothing is drawn while the notice is hidden; its fade is carried by the alpha of the
        // text colour.
        if (!_notice.Showing) return;
        _w.LabelCentred(centreX, y, 1, _notice.Text, Widgets.White with { W = _notice.Alpha });
    }

    // ---------------- THE LIBRARY ----------------

    private void DrawLibrary(float o)
    {
        // Rows index into this case-insensitive sorted copy, so the scroll offset and the row
        // clicks both follow the sorted order.
        var places = _pois.All.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        float x = GmTools.LibX + o;
        GmTools.Heading(_w, x, GmTools.HeadY, GmTools.LibW, "POINTS OF INTEREST",
            places.Count == 1 ? "1 PLACE" : $"{places.Count} PLACES");
        GmTools.Search(_w, x, GmTools.SearchY, GmTools.LibW, "THE PLACES YOUR WORLD SCATTERS", "");
        GmTools.ListGround(_w, x, GmTools.ListY, GmTools.LibW, GmTools.ListH);
        // The cast truncates: with a list 400 tall and rows 28 tall, 14 rows show, and with 20
        // places the scroll can reach at most 6.
        int visible = (int)(GmTools.ListH / GmTools.RowH);
        // Clamped each frame, so a shorter library after a delete never leaves the list past its end.
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, places.Count - visible));
        // Stops at whichever comes first, the last visible slot or the end of the list.
        for (int i = 0; i < visible && i + _listScroll < places.Count; i++)
        {
            var poi = places[i + _listScroll];
            float rowY = GmTools.ListY + i * GmTools.RowH;
            GmTools.ListRow(_w, x, rowY, GmTools.ListRowW, Icon.Map, poi.Name.ToUpperInvariant(),
                poi.Story ? "STORY" : KindLabel(poi));
            var captured = poi;
            // A click on a row opens the point drawn in it.
            _w.Hot(x, rowY, GmTools.ListRowW, GmTools.RowH, () => StartEditing(captured));
        }
        GmTools.Track(_w, x + GmTools.ListRowW, GmTools.ListY, GmTools.ListH - 2f, visible, places.Count, _listScroll);
        if (places.Count == 0)
            _w.LabelCentred(x + GmTools.LibW * 0.5f, GmTools.ListY + 20f, 1, "NO POINTS OF INTEREST YET", Widgets.Dim);
        // NEW POINT only switches to the list of kinds; nothing is created until a kind is picked.
        GmTools.Foot(_w, x, GmTools.FootY, 148f, "NEW POINT", () => _choosingSize = true, tint: Widgets.Good, icon: Icon.Craft);
        // Does nothing when no handler is attached.
        GmTools.Foot(_w, x + 156f, GmTools.FootY, 120f, "CLOSE", () => CloseRequested?.Invoke());

        GmTools.Hint(_w, GmTools.CanvasX + o, GmTools.HeadY, GmTools.CanvasW,
            "PICK A POINT OF INTEREST ON THE LEFT, OR START A NEW ONE");
        GmTools.CanvasFrame(_w, GmTools.ViewX + o, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        _w.LabelCentred(GmTools.ViewX + o + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f - 4f, 1,
            "NOTHING ON THE TABLE", Widgets.Fade(Widgets.Dim, 0.55f));

        float fx = GmTools.FormX + o;
        GmTools.Heading(_w, fx, GmTools.HeadY, GmTools.FormW, "THE WILDS", "");
        _w.Ui.Rect(fx, GmTools.FormY, GmTools.FormW, GmTools.FormH, Widgets.PanelLight);
        _w.Ui.RectOutline(fx, GmTools.FormY, GmTools.FormW, GmTools.FormH, 1f, Widgets.Border);
        // Group and ReadOnly each return the y of the next row, so r threads down the panel.
        float r = GmTools.Group(_w, fx, GmTools.FormY, GmTools.FormRowW, "WHERE THEY STAND");
        // The share total turns to the warning colour whenever the wild chances are not balanced.
        r = GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "IN THE WILDS", _pois.Wild.Count().ToString(),
            $"SHARES {_pois.TotalChance()}%", _pois.ChancesBalanced() ? Widgets.White : Widgets.WarnText);
        r = GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "BY BRIDGES", _pois.BesideBridges.Count().ToString());
        r = GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "ON ISLANDS", _pois.IslandAll.Count().ToString());
        r = GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "IN THE SKY", _pois.SkyAll.Count().ToString());
        // Story points are counted from the same full list the library shows.
        GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "STORY", places.Count(p => p.Story).ToString());
    }

    /// <summary>The kinds a new point can be: where it stands and how big it is.</summary>
    private static readonly (string Label, string Hint, PoiSize Size, PoiHabitat Habitat)[] Kinds =
    {
        ("FULL SIZE", "A PLACE IN THE WILDS, WITH ROOM FOR A KEEP", PoiSize.Full, PoiHabitat.Land),
        ("MICRO", "A SMALL PLACE IN THE WILDS - A CAMP, A SHRINE", PoiSize.Micro, PoiHabitat.Land),
        ("MICRO - SKY", "A PLACE ON A HOST PLATE OF RING 5", PoiSize.Micro, PoiHabitat.Sky),
        ("ISLAND", "A PLACE THE FARLANDS' ISLANDS CARRY", PoiSize.Full, PoiHabitat.Island),
        ("ISLET", "A SMALL PLACE ON A FARLANDS ISLET", PoiSize.Micro, PoiHabitat.Island),
    };

    /// <summary>
    /// Lists the kinds in fixed row slots with no scrolling, each hint beside its row to the right
    /// of the column; a click starts a new point of that size and habitat.
    /// </summary>
    private void DrawKinds(float o)
    {
        float x = GmTools.LibX + o;
        GmTools.Heading(_w, x, GmTools.HeadY, GmTools.LibW, "A NEW POINT OF INTEREST", "WHAT KIND");
        GmTools.ListGround(_w, x, GmTools.ListY, GmTools.LibW, GmTools.ListH);
        for (int i = 0; i < Kinds.Length; i++)
        {
            var (label, hint, size, habitat) = Kinds[i];
            float rowY = GmTools.ListY + i * GmTools.RowH;
            GmTools.ListRow(_w, x, rowY, GmTools.ListRowW, Icon.Map, label, "");
            _w.Hot(x, rowY, GmTools.ListRowW, GmTools.RowH, () => StartNew(size, habitat));
            _w.Label(x + GmTools.LibW + 24f, rowY + 10f, 1, hint, Widgets.Dim);
        }
        // Returns to the library without creating anything.
        GmTools.Foot(_w, x, GmTools.FootY, 120f, "BACK", () => _choosingSize = false);
    }

    // ---------------- THE CONTENTS COLUMN ----------------

    /// <summary>How a building's lift reads: unset stands at its door, zero joins the ground.</summary>
    private static string LiftName(int? lift) => lift switch
    {
        null => "AT DOOR",
        0 => "JOINED",
        _ => $"{lift} UP",
    };

    /// <summary>
    /// The open point's contents, a card for each piece placed on the view, paged a row at a
    /// time by the wheel over the column.
    /// </summary>
    private void DrawContents(PoiBlueprint poi, float fx, float top, float bottom)
    {
        const float rowW = GmTools.FormRowW;
        _w.Ui.Rect(fx, top, GmTools.FormW, bottom - top, Widgets.PanelLight);
        _w.Ui.RectOutline(fx, top, GmTools.FormW, bottom - top, 1f, Widgets.Border);

        var edge = Widgets.Border;
        // State shared with Row below: index counts every row asked for, y is where the next drawn
        // row goes, and more records that a row was cut off.
        int index = 0;
        float y = top;
        bool more = false;
        // Rows before the page are skipped and rows past the bottom are left for the next page;
        // every row is one form row tall.
        void Row(Action<float> draw)
        {
            // The count rises even for skipped rows, so index ends as the total row count; with a
            // page of 3 the fourth row is drawn at the top.
            if (index++ < _contentsPage) return;
            // Once a row does not fit, y stops advancing, so every later row also fails this test
            // and is only counted.
            if (y + GmTools.RowH > bottom) { more = true; return; }
            draw(y);
            y += GmTools.RowH;
        }

        // The name field is always the first row.
        Row(r => GmTools.Field(_w, fx, r, rowW, "NAME", poi.Name.ToUpperInvariant(), () => _renaming = true, _renaming, "26 MAX"));

        for (int i = 0; i < poi.Buildings.Count; i++)
        {
            var b = poi.Buildings[i];
            int at = i;
            // Removal goes through RemoveBuilding so that bosses pointing at buildings by position
            // stay correct.
            Row(r => ChestGroup(fx, r, $"BUILDING {at + 1} - {b.Structure.Replace('_', ' ').ToUpperInvariant()}", true,
                $"poi_building_{at}", () => RemoveBuilding(poi, b)));
            // The lift steps through StepLift and reads through LiftName, with a snapshot before
            // each step.
            Row(r => GmTools.Choice(_w, fx, r, rowW, "LIFT", LiftName(b.Lift),
                () => { Snapshot(); b.Lift = StepLift(b.Lift, -1); },
                () => { Snapshot(); b.Lift = StepLift(b.Lift, 1); }));
        }

        for (int i = 0; i < poi.Chests.Count; i++)
        {
            var chest = poi.Chests[i];
            int at = i;
            // Uses the asset library's name when it is non-empty, and the raw asset id otherwise.
            string asset = _assets.Find(chest.Asset)?.Name is { Length: > 0 } name ? name : chest.Asset;
            Row(r => ChestGroup(fx, r, $"CHEST {at + 1} - {asset.Replace('_', ' ').ToUpperInvariant()}", true,
                $"poi_chest_{at}", () => { Snapshot(); poi.Chests.Remove(chest); }));
            // The chest's loot rows go through the same Row, so they page with the rest of the
            // column.
            LootRows(chest.Loot, Row, fx, edge);
        }

        for (int i = 0; i < poi.Spawners.Count; i++)
        {
            var s = poi.Spawners[i];
            int at = i;
            // Decides the card's header, the SPAWNS label and the size hint.
            bool foe = SpawnerFamilies.IsFoe(_mobs, s.Mob);
            Row(r => ChestGroup(fx, r, $"{(foe ? "FOE SPAWNER" : "SPAWNER")} {at + 1}", true,
                $"poi_spawner_{at}", () => { Snapshot(); poi.Spawners.Remove(s); }));
            Row(r => GmTools.Action(_w, fx, r, rowW, "SPAWNS", foe ? "NPC FOES" : "CREATURES", () => SwitchFamily(s)));
            Row(r => SpawnerRow(fx, r, s, edge));
            // The numbers after each setter are the bounds handed to OverridePair for that field.
            Row(r => OverridePair(fx, r, "CARD",
                "HP", s.Override.HealthPoints, v => s.Override.HealthPoints = v, 5f, 50f,
                "DMG", s.Override.DamagePoints, v => s.Override.DamagePoints = v, 1f, 10f, edge));
            // A person is one size whatever the card says; a creature may be drawn bigger.
            Row(r => OverridePair(fx, r, "SIZE",
                "X", s.Override.SizeMultiplier, v => s.Override.SizeMultiplier = v, 0.25f, 1.5f,
                "", null, _ => { }, 0f, 0f, edge, foe ? "PEOPLE: ONE SIZE" : "TIMES ITS HEIGHT"));
        }

        for (int i = 0; i < poi.Doors.Count; i++)
        {
            var door = poi.Doors[i];
            int at = i;
            Row(r => ChestGroup(fx, r, $"DUNGEON DOOR {at + 1}", true,
                $"poi_door_{at}", () => { Snapshot(); poi.Doors.Remove(door); }));
            // Same fallback as chests; an empty reference shows as NONE.
            string dungeon = _dungeons.Find(door.Dungeon)?.Name is { Length: > 0 } name ? name : door.Dungeon;
            Row(r => GmTools.Choice(_w, fx, r, rowW, "DUNGEON", dungeon.Length > 0 ? dungeon.ToUpperInvariant() : "NONE",
                () => WalkDoor(door, -1), () => WalkDoor(door, 1), "", false, dungeon.Length == 0));
        }

        for (int i = 0; i < poi.Resources.Count; i++)
        {
            var res = poi.Resources[i];
            int at = i;
            Row(r => ChestGroup(fx, r, $"{res.Kind.ToString().ToUpperInvariant()} PIT {at + 1}", true,
                $"poi_pit_{at}", () => { Snapshot(); poi.Resources.Remove(res); }));
            // A respawn time of zero or less defers to the world's own timing; each click moves to
            // NextRespawn.
            Row(r => GmTools.Action(_w, fx, r, rowW, "COMES BACK",
                res.RespawnSeconds <= 0f ? "AS THE WORLD SAYS" : "EVERY " + RespawnName(res.RespawnSeconds),
                () => { Snapshot(); res.RespawnSeconds = NextRespawn(res.RespawnSeconds); }));
        }

        foreach (var boss in poi.Bosses)
        {
            var card = boss.Card;
            // Removing a boss also clears the boss being named, so the name field never points at
            // a card that is gone.
            Row(r => ChestGroup(fx, r, "THE BOSS", true, "poi_boss",
                () => { Snapshot(); poi.Bosses.Remove(boss); _namingBoss = null; }));
            Row(r => GmTools.Field(_w, fx, r, rowW, "NAME", (card.Override.Name ?? "").ToUpperInvariant(),
                () => _namingBoss = boss, _namingBoss == boss, $"{BossNameMax} MAX"));
            Row(r => GmTools.Choice(_w, fx, r, rowW, "MOB", MobLabel(card.Mob),
                () => WalkTheBoss(card, -1), () => WalkTheBoss(card, 1)));
            Row(r => GmTools.Choice(_w, fx, r, rowW, "STANDS AT", BuildingLabel(poi, boss),
                () => WalkTheBuilding(poi, boss, -1), () => WalkTheBuilding(poi, boss, 1)));
            Row(r => GmTools.Toggle(_w, fx, r, rowW, "APPEARS", boss.WaitsForTheClear, () => FlipTheShow(boss),
                "CLEARED", "ALWAYS"));
            // Inverted from OnceOnly, so AGAIN shows when the boss is not once-only.
            Row(r => GmTools.Toggle(_w, fx, r, rowW, "RETURNS", !boss.OnceOnly, () => FlipTheReturn(boss),
                "AGAIN", "ONCE"));
            Row(r => GmTools.Choice(_w, fx, r, rowW, "MUSIC", boss.Music is { Length: > 0 } song ? song.ToUpperInvariant() : "NONE",
                () => WalkTheSong(boss, -1), () => WalkTheSong(boss, 1)));
            Row(r => GmTools.Choice(_w, fx, r, rowW, "OFF HAND", OffHandLabel(card),
                () => WalkTheOffHand(card, -1), () => WalkTheOffHand(card, 1)));
            Row(r => GmTools.Choice(_w, fx, r, rowW, "TEACHES", card.Teaches is { Length: > 0 } skill ? skill.ToUpperInvariant() : "NOTHING",
                () => WalkWhatHeTeaches(card, -1), () => WalkWhatHeTeaches(card, 1)));
            Row(r => OverridePair(fx, r, "CARD",
                "HP", card.Override.HealthPoints, v => card.Override.HealthPoints = v, 25f, 400f,
                "DMG", card.Override.DamagePoints, v => card.Override.DamagePoints = v, 2f, 20f, edge));
            LootRows(card.Loot, Row, fx, edge);
        }

        // When the point has no pieces at all, the column shows a single hint row.
        if (poi.Buildings.Count + poi.Chests.Count + poi.Spawners.Count + poi.Doors.Count
            + poi.Resources.Count + poi.Bosses.Count == 0)
            Row(r => GmTools.Note(_w, fx, r, rowW, "PLACE A PIECE ON THE VIEW - ITS CARD COMES UP HERE"));

        // The page never runs past the last row, and a page that was scrolled on a longer list
        // comes back.
        if (!more && index <= _contentsPage) _contentsPage = Math.Max(0, index - 1);
        // The furthest page that still fills the column: with 30 rows and room for 10, the last
        // page is 20.
        _contentsLastPage = Math.Max(0, index - (int)((bottom - top) / GmTools.RowH));
    }

    /// <summary>A table's lines, the rarity under each rolled one, and a row to add a line.</summary>
    private void LootRows(List<LootEntry> table, Action<Action<float>> row, float fx, Vector4 edge)
    {
        // Walks a copy, so the table may change while its rows are drawn without breaking the
        // loop.
        foreach (var entry in table.ToList())
        {
            row(r => LootRow(fx, r, table, entry, edge));
            // Only entries that take a rarity get the extra row under them.
            if (LootTable.TakesRarity(entry)) row(r => RarityRow(fx, r, entry));
        }
        row(r => GmTools.Action(_w, fx, r, GmTools.FormRowW, "LOOT", "ADD A LINE", () =>
        {
            Snapshot();
            // A new line starts as the any-roll wildcard at a chance of 50, and the loot picker
            // opens on it.
            var line = new LootEntry { ItemId = "rolled", Chance = 50f };
            table.Add(line);
            ChooseLoot(line);
        }));
    }

    /// <summary>Takes a building off the point, as a right click on it on the view does.</summary>
    private void RemoveBuilding(PoiBlueprint poi, PoiBuilding building)
    {
        int index = poi.Buildings.IndexOf(building);
        // A building not on the point leaves everything untouched, and no snapshot is taken.
        if (index < 0) return;
        Snapshot();
        // Bosses refer to buildings by position. Removing index 1 of 3 unsets a boss at 1 and
        // moves a boss at 2 down to 1.
        poi.Buildings.RemoveAt(index);
        // A boss standing at a building keeps standing at the same one after the list closes up.
        foreach (PoiBoss bs in poi.Bosses)
            if (bs.Building == index) bs.Building = null;
            else if (bs.Building > index) bs.Building--;
    }

    private string MobLabel(string reference)
    {
        var name = _mobs.Find(reference)?.Name ?? reference;
        // Falls back to the raw reference when the mob is unknown, and cuts the name to 16
        // characters.
        return name.Length <= 16 ? name.ToUpperInvariant() : name[..16].ToUpperInvariant();
    }

    private string LootLabel(string id)
    {
        var wildcard = LootTable.Wildcard(id);
        // A wildcard id gives a non-null category; an empty category reads as any roll. Other ids
        // use the item's name, cut to 17 characters.
        if (wildcard is not null) return wildcard.Length == 0 ? "RANDOM ROLL" : "A ROLLED " + wildcard.ToUpperInvariant();
        var name = _items.Find(id)?.Name ?? id;
        return name.Length <= 17 ? name.ToUpperInvariant() : name[..17].ToUpperInvariant();
    }

    /// <summary>The wildcard lines a table can hold: any roll, then a roll of each kind.</summary>
    private IEnumerable<string> LootRoster() =>
        LootCategories.Names.Select(LootTable.WildcardFor).Prepend("rolled");

    // ---------------- THE ISLAND CARD ----------------

    /// <summary>One step round a cycle of <paramref name="count"/> values, either way.</summary>
    private static int Cycle(int value, int step, int count) => ((value + step) % count + count) % count;

    /// <summary>
    /// Cycle's double modulo keeps a step back from zero in range: with a count of 3, Cycle(0, -1,
    /// 3) gives ((-1 % 3) + 3) % 3 = 2.
    /// </summary>
    private static readonly int BandCount = Enum.GetValues<IslandBand>().Length;

    /// <summary>
    /// Depth names are built once, in the enum's value order.
    /// </summary>
    private static readonly string[] DepthNames = Enum.GetValues<IslandDepth>().Select(DepthName).ToArray();

    private static readonly string[] DebrisNames = Enum.GetNames<PoiIslandDebris>();

    // ---------------- WHAT IS HELD ----------------

    private bool AnyPickerOpen =>
        _pickingAsset || _pickingShape || _pickingBuilding || _pickingInterior || _pickingLoot != null;

    /// <summary>Lets go of whatever is on the cursor and puts the tool down.</summary>
    private void DropHeld()
    {
        // Clears the held building and tool, along with the pending wall, plot and paint anchors
        // and any open stroke, so the next click starts fresh.
        _held = null;
        _tool = PoiTool.None;
        _wallFrom = null;
        _plotFrom = null;
        _strokeOpen = false;
        _paintFrom = null;
    }

    /// <summary>R: a quarter turn for what is held - the building, the piece or the stamp.</summary>
    private void RotateHeld()
    {
        if (_held is { } held)
        {
            // A held building wins over the tool; the mask keeps the turn in 0 to 3, so 3 + 1
            // wraps to 0.
            _held = (held.Structure, (held.Rotation + 1) & 3);
            return;
        }
        // Tools other than props, chests and shapes have nothing to turn.
        switch (_tool)
        {
            case PoiTool.Props:
            case PoiTool.Chests:
                _heldRotation = (_heldRotation + 1) & 3;
                break;
            case PoiTool.Shapes:
                _stampDir = (_stampDir + 1) & 3;
                break;
        }
    }

    // ---------------- THE CAMERA ----------------

    /// <summary>Back to the default framing; a place stacked tall is fitted on the next frame.</summary>
    private void ResetView()
    {
        _yaw = DefaultYaw;
        _pitch = DefaultPitch;
        // An island opens at its own zoom, and every other point at 1.
        _zoom = _open is { IsIsland: true } ? IslandZoom : 1f;
        // The fit is deferred to the next frame, which can then frame a tall place.
        _fitPending = true;
    }

    private Vector3 RotateDir(Vector3 d) => SettlementForgeScreen.Rotate(d, _yaw, _pitch);

    /// <summary>
    /// The view has rotation only and no translation, so world and view share an origin.
    /// </summary>
    private Vector3 ToView(Vector3 point) => RotateDir(point);

    /// <summary>
    /// Screen y grows downward, hence the minus. With origin (100, 200) and scale 10, view point
    /// (2, 3) lands at (120, 170).
    /// </summary>
    private Vector2 Project(Vector3 view) =>
        new(_viewOrigin.X + view.X * _viewScale, _viewOrigin.Y - view.Y * _viewScale);

    /// <summary>
    /// The viewport tuple is x, y, width, height, and its edges count as inside.
    /// </summary>
    private bool InViewport(Vector2 p) =>
        p.X >= _viewport.Item1 && p.X <= _viewport.Item1 + _viewport.Item3 &&
        p.Y >= _viewport.Item2 && p.Y <= _viewport.Item2 + _viewport.Item4;

    /// <summary>The ground cell under the pointer, or null with the view edge-on.</summary>
    private (int, int)? PlanePointUnder(Vector2 screen)
    {
        // Below a pitch of about three degrees, the sight lines barely meet the ground, so no cell
        // is picked.
        if (MathF.Sin(_pitch) < 0.05f) return null;
        // Undoes Project's offset, scale and y flip before intersecting the ground plane.
        var (px, pz) = SettlementForgeScreen.PlanePoint((screen.X - _viewOrigin.X) / _viewScale,
            (_viewOrigin.Y - screen.Y) / _viewScale, _yaw, _pitch);
        // A cell spans from its own coordinate to the next, so the point is floored, then held to
        // the reach the plan is drawn over.
        int reach = _open?.EditorReach ?? PoiBlueprint.DefaultEditorReach;
        // Flooring sends -0.3 to cell -1, where a plain cast would give 0.
        return (Math.Clamp((int)MathF.Floor(px), -reach, reach), Math.Clamp((int)MathF.Floor(pz), -reach, reach));
    }

    /// <summary>The blocks laid straight into the world, as voxels in their own colours.</summary>
    private void AddBlocks(PoiBlueprint poi)
    {
        // Keyed by cell, so a later block at the same cell replaces an earlier one.
        var cells = new Dictionary<(int X, int Y, int Z), Vector4>();
        foreach (AssetCellData b in poi.Blocks) cells[(b.X, b.Y, b.Z)] = new Vector4(Blocks.Palette[(byte)b.Block], 1f);
        // Unit voxels at the world origin, so faces shared by neighbouring blocks are left out.
        PoiPieces.AddVoxels(this, cells, Vector3.Zero, 1f, null);
    }
}
