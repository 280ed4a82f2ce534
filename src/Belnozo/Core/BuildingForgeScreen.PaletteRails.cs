/*
 * Draws the building forge's side columns, tool rails, mode buttons and details form, and turns
 * clicks on them into changes to the screen's shared editing state. That state includes the
 * current tool, material, mode, cut height, status line and the picking and placing flags. Click
 * handlers change these fields and then call MarkViewDirty, so the 3D view is rebuilt on the next
 * draw. ChooseTool and SwitchMode are the gates for changing tool and mode: they refuse what
 * player mode does not allow and clear the half-made stroke, pickers and status. The palette list
 * and the build rail both lay out fixed-size rows or slots and hide what player mode may not use.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;
using static Belnozo.Core.GmTools;

namespace Belnozo.Core;

public sealed partial class BuildingForgeScreen : IForgeTab
{
    /// <summary>
    /// Flattens the palette into rows, with a title row before each shelf, and draws one 28-pixel
    /// row at a time from _paletteScroll down. Title rows count toward scrolling just like material
    /// rows: with h = 280 there are 10 visible rows, and 14 rows in total clamp the scroll to 0..4.
    /// </summary>
    private void DrawPalette(float x, float y, float w, float h)
    {
        var palette = PaletteFor();
        Heading(_w, x, HeadY, w, "MATERIALS", $"{palette.Count} TO CHOOSE FROM", null, null);
        Search(_w, x, SearchY, w, _tool == Tool.Detail ? "QUARTER DETAIL" : "BLOCKS", BuildingPalette.Find(_material)?.Label ?? _material, null, false);
        ListGround(_w, x, y, w, h);
        _paletteRect = (x, y, w, h);

        // Each shelf opens with a header row: an entry of null carrying the shelf's title.
        var rows = new List<(PaletteEntry? Entry, string Header)>();
        PaletteShelf? shelf = null;
        foreach (var entry in palette)
        {
            // A title is added whenever the shelf differs from the previous entry's. The entries
            // of one shelf must therefore sit together in palette order, or that shelf's title
            // appears again further down.
            if (entry.Shelf != shelf)
            {
                shelf = entry.Shelf;
                rows.Add((null, entry.Shelf switch
                {
                    PaletteShelf.Role => "ROLES - CHANGE WITH THE BIOME",
                    PaletteShelf.Fixed => "FIXED - THE SAME EVERYWHERE",
                    PaletteShelf.Special => "BLOCKS THAT DO A JOB",
                    _ => "FINISHING - QUARTER DETAIL ONLY",
                }));
            }
            rows.Add((entry, ""));
        }

        // Truncated, so a part row at the bottom is never drawn.
        int visible = (int)(h / 28f);
        _paletteScroll = Math.Clamp(_paletteScroll, 0, Math.Max(0, rows.Count - visible));
        for (int i = 0; i < visible && i + _paletteScroll < rows.Count; i++)
        {
            var (entry, header) = rows[i + _paletteScroll];
            float rowY = y + i * 28f;
            if (entry == null)
            {
                _w.Label(x + 10f, rowY + 10f, 1, header, Widgets.Dim);
                continue;
            }

            // The name is copied to a local so the click handler keeps this row's material, not
            // whatever the loop variable holds later.
            bool chosen = entry.Name == _material;
            string name = entry.Name;
            ListRow(_w, x, rowY, 410f, null, entry.Label, "", chosen, null, true);
            var swatch = BuildingPalette.Colour(entry.Name);
            // Alpha is forced to fully opaque so the swatch shows the colour solidly whatever
            // alpha the palette colour carries.
            swatch.W = 1f;
            _w.Ui.Rect(x + 410f - 44f, rowY + 6f, 32f, 16f, swatch);
            _w.Ui.RectOutline(x + 410f - 44f, rowY + 6f, 32f, 16f, 1f, chosen ? Widgets.Accent : new Vector4(0f, 0f, 0f, 0.4f));
            _w.Hot(x, rowY, 410f, 28f, () =>
            {
                _material = name;
                // Tools that lay no material hand over to laying blocks.
                if (_tool is Tool.Carve or Tool.Door or Tool.Floor or Tool.Npc or Tool.Sign or Tool.Guard)
                    _tool = Tool.Block;
                // Falls back to an empty status when the name has no palette entry.
                _status = BuildingPalette.Find(name)?.Note ?? "";
            });
        }

        // The scroll track is sized by all rows, title rows included, matching the scroll clamp
        // above.
        Track(_w, x + 410f, y, h - 2f, visible, rows.Count, _paletteScroll);
        // In interior-only editing, BACK commits the interior instead of raising BackRequested.
        Foot(_w, x, FootY, 148f, "BACK", () =>
        {
            if (InteriorOnly)
            {
                CommitPoiInterior();
                return;
            }
            BackRequested?.Invoke();
        }, false, true, null, null);
    }

    private void DrawCursorColumn(float x, float y, float w, float h)
    {
        Heading(_w, x, HeadY, w, "FURNISHING", FurnishingUpper ? "THE SECOND FLOOR" : "THE GROUND FLOOR", null, null);
        Search(_w, x, SearchY, w, _placingChest ? "PLACING A CHEST" : PlacingDoors ? "PLACING A DUNGEON DOOR" : "PLACING FURNITURE", "", null, false);
        ListGround(_w, x, y, w, h);

        // While a chest is being placed, the cursor shows the chest asset; otherwise it shows the
        // chosen furniture.
        var asset = _placingChest ? _assets.Find(_chestAssetId) : ChosenAsset();
        if (asset != null)
        {
            float top = Group(_w, x, y, 410f, "ON THE CURSOR");
            AssetThumbnail.Draw(_w, asset, x + 95f, top + 8f, 220f, true);
            // Falls back to the asset's Id when its name is empty.
            string title = (asset.Name.Length > 0 ? asset.Name : asset.Id).ToUpperInvariant();
            _w.LabelCentred(x + 205f, top + 236f, 1, Fit(title, 1, 400f), asset.IsChest ? Widgets.WarnText : Widgets.White);
        }

        Foot(_w, x, FootY, 148f, "BACK", () =>
        {
            if (InteriorOnly)
            {
                CommitPoiInterior();
                return;
            }
            // Returns to building with the cut height at 64, the value the view stepper shows as
            // ALL.
            _mode = Mode.Build;
            _cutY = 64;
            MarkViewDirty();
        }, false, true, null, null);
    }

    /// <summary>
    /// In player mode, tools the player lacks are dropped, so the remaining ones close up into
    /// slots 0 onward. Undo and redo sit one slot after the last tool, leaving a gap, and reset
    /// view two slots after redo. With all ten tools, undo is slot 11, redo slot 12 and view slot
    /// 14.
    /// </summary>
    private void DrawBuildRail(float x, float y)
    {
        (Tool Tool, Icon Icon, Widgets.TipText Tip)[] tools =
        [
            (Tool.Block, Icon.Block, new("LAY BLOCKS", "CLICK A FACE TO LAY A BLOCK ON IT. DRAG FOR A ROW OR A SHEET. RIGHT CLICK TAKES ONE AWAY.", "1", "")),
            (Tool.Detail, Icon.Quarter, new("QUARTER BLOCKS", "LAY QUARTER-SIZE DETAIL ON TOP OF AND BESIDE THE BLOCKS. DRAG FOR A RUN. RIGHT CLICK TAKES ONE AWAY.", "2", "")),
            (Tool.Carve, Icon.Carve, new("CARVE", "CLICK OR DRAG ACROSS BLOCKS TO CARVE THEM OUT.", "3", "")),
            (Tool.Paint, Icon.Paint, new("PAINT", "CLICK OR DRAG ACROSS BLOCKS TO CHANGE WHAT THEY ARE MADE OF. RIGHT CLICK PICKS UP A MATERIAL.", "4", "")),
            (Tool.Piece, Icon.Piece, new("PIECES", "READY-MADE WALL PANELS - WINDOWS - DOORS - ROOFS. WALL PIECES GO INTO THE WALL THEY ARE AIMED AT. R TURNS ONE.", "5", "")),
            (Tool.Door, Icon.Door, new("MARK A DOOR", "DRAG ACROSS A DOOR ONE BLOCK DEEP - IT OPENS AS ONE. KEEP A WALL BLOCK EITHER SIDE FOR THE HINGES. POINT AT A DOOR AND RIGHT CLICK TO UNMARK IT.", "6", "")),
            (Tool.Floor, Icon.Floor, new("SECOND FLOOR", "DRAG ALONG THE UPSTAIRS FLOOR TO MARK WHERE THE SECOND FLOOR STARTS.", "7", "")),
            (Tool.Npc, Icon.Character, new("VILLAGER SPOT", "CLICK THE GROUND FLOOR WHERE THE VILLAGER SHOULD STAND.", "8", "")),
            (Tool.Sign, Icon.Sign, new("FOR SALE SIGN", "CLICK THE GROUND WHERE THE BOARD STANDS WHEN THIS BUILDING IS A HOUSE IN A VILLAGE. R TURNS IT TO FACE THE STREET - RIGHT CLICK TAKES IT DOWN. IT SHOWS ONLY WHILE THE BUILDING HAS A PRICE.", "9", "")),
            (Tool.Guard, Icon.Armour, new("TOWN GUARD", "CLICK THE GROUND WHERE A TOWN GUARD STANDS WHEN THIS BUILDING IS BUILT IN A VILLAGE. R TURNS THEM - CLICKING ONE THAT STANDS TURNS THEM TOO - RIGHT CLICK TAKES ONE DOWN. GUARDS FIGHT ANY WILD CREATURE THAT COMES NEAR THEIR POST.", "0", "")),
        ];
        if (PlayerMode)
            tools = tools.Where(t => PlayerHasTool(t.Tool)).ToArray();

        for (int i = 0; i < tools.Length; i++)
        {
            var (tool, icon, tip) = tools[i];
            var (slotX, slotY) = RailSlot(x, y, i);
            RailTool(_w, slotX, slotY, icon, tip, _tool == tool, () => ChooseTool(tool), true);
        }

        var (undoX, undoY) = RailSlot(x, y, tools.Length + 1);
        // Undo and redo are enabled only while their stacks hold something.
        RailTool(_w, undoX, undoY, Icon.Undo, new Widgets.TipText("UNDO", "TAKE BACK THE LAST CHANGE.", "CTRL+Z", "NOTHING TO UNDO YET."), false, Undo, _undo.Count > 0);
        var (redoX, redoY) = RailSlot(x, y, tools.Length + 2);
        RailTool(_w, redoX, redoY, Icon.Redo, new Widgets.TipText("REDO", "PUT BACK WHAT WAS LAST UNDONE.", "CTRL+Y", "NOTHING TO REDO."), false, Redo, _redo.Count > 0);
        var (viewX, viewY) = RailSlot(x, y, tools.Length + 4);
        RailTool(_w, viewX, viewY, Icon.Map, ResetViewTip, false, ResetView, true);
    }

    /// <summary>
    /// Changing tool drops any stroke in progress and the status text. The Piece tool also opens
    /// the piece picker scrolled to the top.
    /// </summary>
    private void ChooseTool(Tool tool)
    {
        if (PlayerMode && !PlayerHasTool(tool))
            return;

        _tool = tool;
        _stroke = null;
        _status = "";
        if (tool == Tool.Piece)
        {
            _pickingPiece = true;
            _pieceScroll = 0;
        }

        // A tool that lays a material needs one its palette offers.
        var palette = PaletteFor();
        bool laysMaterial = tool is Tool.Block or Tool.Detail or Tool.Paint;
        if (laysMaterial && palette.All(e => e.Name != _material))
            _material = palette[0].Name;
        MarkViewDirty();
    }

    /// <summary>
    /// Furniture picking, chest placing and dungeon-door placing exclude one another: each handler
    /// switches the other two off. Reset view sits at slot 6, leaving slots 4 and 5 empty.
    /// </summary>
    private void DrawFurnishRail(float x, float y)
    {
        var (slotX, slotY) = RailSlot(x, y, 0);
        RailTool(_w, slotX, slotY, Icon.Furniture, new Widgets.TipText("FURNITURE", "PICK A PIECE FROM THE LIBRARY - THEN CLICK OPEN FLOOR TO STAND IT THERE.", "", ""), _pickingFurniture, () =>
        {
            _pickingFurniture = true;
            _placingChest = false;
            _doorDungeon = "";
            _status = "";
        }, true);

        (slotX, slotY) = RailSlot(x, y, 1);
        RailTool(_w, slotX, slotY, Icon.Equip, new Widgets.TipText("TURN", "TURN THE PIECE A QUARTER BEFORE YOU STAND IT.", "R", ""), false, () =>
        {
            // Masking with 3 wraps the quarter turns through 0 to 3: 3 + 1 = 4 becomes 0.
            _furnitureRotation = (_furnitureRotation + 1) & 3;
            _status = "";
        }, true);

        (slotX, slotY) = RailSlot(x, y, 2);
        RailTool(_w, slotX, slotY, Icon.Coin, new Widgets.TipText("LOOT CHEST", "STAND A CHEST ON THE FLOOR. RIGHT CLICK LIFTS ONE.", "", PoiOnly), _placingChest, () =>
        {
            // Chest placing is a toggle, and its button is enabled only in interior-only editing.
            _placingChest = !_placingChest;
            _pickingFurniture = false;
            _doorDungeon = "";
            _status = _placingChest ? "CLICK A FLOOR CELL - RIGHT-CLICK LIFTS" : "";
        }, InteriorOnly);

        (slotX, slotY) = RailSlot(x, y, 3);
        var dungeons = DungeonLibrary.Dungeons.All;
        RailTool(_w, slotX, slotY, Icon.Map, new Widgets.TipText("DUNGEON DOOR", "A DOOR DOWN INTO A DUNGEON. CLICK A FLOOR CELL - RIGHT CLICK LIFTS ONE.", "", InteriorOnly ? "THERE ARE NO DUNGEONS TO LEAD INTO YET." : PoiOnly), PlacingDoors, () =>
        {
            // Works as a toggle. If doors are being placed, the dungeon id is cleared; otherwise
            // the first dungeon is picked. The button is enabled only when editing interior-only
            // and at least one dungeon exists, so dungeons[0] is present. PlacingDoors is read
            // again after the assignment to set the status.
            _doorDungeon = PlacingDoors ? "" : dungeons[0].Id;
            _pickingFurniture = false;
            _placingChest = false;
            _status = PlacingDoors ? "CLICK A FLOOR CELL - RIGHT-CLICK LIFTS" : "";
        }, InteriorOnly && dungeons.Count > 0);

        (slotX, slotY) = RailSlot(x, y, 6);
        RailTool(_w, slotX, slotY, Icon.Map, ResetViewTip, false, ResetView, true);
    }

    /// <summary>
    /// Player mode gets BUILD, always shown as current, plus PLANS and LEAVE. Otherwise BUILD is
    /// disabled for interior-only editing, the ground floor needs at least one block, and the
    /// second floor needs an upper floor.
    /// </summary>
    private void DrawModeSwitcher(float x)
    {
        var design = _design;
        if (PlayerMode)
        {
            Foot(_w, x, FootY, 120f, "BUILD", () => SwitchMode(Mode.Build), true, true, null, null);
            Foot(_w, x + 128f, FootY, 120f, "PLANS", () => BackRequested?.Invoke(), false, true, null, null);
            Foot(_w, x + 256f, FootY, 120f, "LEAVE", Close, false, true, null, null);
            return;
        }

        Foot(_w, x, FootY, 120f, "BUILD", () => SwitchMode(Mode.Build), _mode == Mode.Build, !InteriorOnly, null, null);
        Foot(_w, x + 128f, FootY, 120f, "GROUND FLOOR", () => SwitchMode(Mode.FurnishGround), _mode == Mode.FurnishGround, design.BlockCount > 0, null, null);
        Foot(_w, x + 256f, FootY, 120f, "SECOND FLOOR", () => SwitchMode(Mode.FurnishUpper), _mode == Mode.FurnishUpper, design.HasUpperFloor, null, null);
        // Interior-only editing commits the interior as DONE instead of closing.
        Foot(_w, x + 384f, FootY, 120f, InteriorOnly ? "DONE" : "CLOSE", () =>
        {
            if (InteriorOnly)
            {
                CommitPoiInterior();
                return;
            }
            Close();
        }, false, true, InteriorOnly ? Widgets.Good : null, null);
    }

    /// <summary>
    /// Player mode can only be in Build. Furnishing modes cut the view at the top of the chosen
    /// storey so its floor is visible; Build uses 64 to show everything.
    /// </summary>
    private void SwitchMode(Mode mode)
    {
        if (PlayerMode && mode != Mode.Build)
            return;

        _mode = mode;
        _stroke = null;
        _pickingFurniture = false;
        _pickingPiece = false;
        _status = "";
        _cutY = mode switch
        {
            Mode.FurnishGround => _design.StoreyTop(false),
            Mode.FurnishUpper => _design.StoreyTop(true),
            _ => 64,
        };
        MarkViewDirty();
    }

    private void DrawForm(float x, float y, float w, float h)
    {
        var design = _design;
        float inner = w - 10f;
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1f, Widgets.Border);

        string title = PlayerMode
            ? (_editingName.Length > 0 ? _editingName : "A NEW PLAN")
            : (_editingId == null ? "A NEW BUILDING" : _editingName);
        Heading(_w, x, HeadY, w, title.ToUpperInvariant(), HasUnsavedWork ? "UNSAVED" : "", Widgets.Accent, Widgets.WarnText);

        float row = Group(_w, x, y, inner, PlayerMode ? "THE PLAN" : "THE BUILDING");
        // Height counts from course 0, so only the top course is used. Bounds (2,0,3,6,4,5) give
        // "5 X 5 X 3": width by height by depth.
        string size = design.Bounds() is { } b
            ? $"{b.Item4 - b.Item1 + 1} X {b.Item5 + 1} X {b.Item6 - b.Item3 + 1}"
            : "EMPTY";
        row = ReadOnly(_w, x, row, inner, "SIZE", size, "BLOCKS", null, false);
        row = ReadOnly(_w, x, row, inner, "MADE OF", $"{design.BlockCount} BLOCKS", $"{design.QuarterCount} DETAIL", null, false);
        // Doors shown with no front door are flagged in warning colour.
        row = ReadOnly(_w, x, row, inner, "DOORS", design.Doors.Count.ToString(), design.FrontDoor == null ? "NO FRONT DOOR" : "FRONT ON +X",
            design.FrontDoor == null && design.Doors.Count > 0 ? Widgets.WarnText : Widgets.White, false);
        var upper = design.UpperMark;
        // The mark's Y is shown plus one, so Y 0 reads as course 1.
        row = ReadOnly(_w, x, row, inner, "STOREYS", design.HasUpperFloor ? "2" : "1", upper != null ? $"UPSTAIRS ON COURSE {upper.Y + 1}" : "", null, false);

        if (PlayerMode)
            row = DrawPlanRows(x, row, inner, design);

        if (!InteriorOnly && !PlayerMode)
        {
            row = GmTools.Action(_w, x, row, inner, "COPY IT", "CLONE BUILDING", () =>
            {
                // Clearing the id and the source makes the next save add a new building, as the
                // status message tells the user.
                _editingId = null;
                _editingName = AssetForgeScreen.Copied(_editingName.Length > 0 ? _editingName : "Building");
                design.Source = null;
                _status = "COPY - SAVE ADDS IT AS A SECOND BUILDING";
            }, true, null, false);
            row = PriceRow(x, row, inner, design);
            row = ReadOnly(_w, x, row, inner, "SALE SIGN", design.SaleSign == null ? "BY THE DOOR" : "MARKED", design.Price > 0 ? "" : "NOT FOR SALE", Widgets.White, false);
        }

        row = Furnishing ? DrawFurnishRows(x, row, inner, design) : DrawToolRows(x, row, inner, design);

        row = Group(_w, x, row, inner, "THE VIEW");
        // Stepping down from ALL starts one below the top course. Stepping up past the top course
        // returns to ALL. With a top course of 9: ALL becomes 8 going down, and 9 becomes ALL
        // going up.
        row = Stepper(_w, x, row, inner, "SHOW UP TO", _cutY >= 64 ? "ALL" : _cutY.ToString(), () =>
        {
            _cutY = Math.Clamp((_cutY >= 64 ? TopCourse() : _cutY) - 1, 0, 64);
            MarkViewDirty();
        }, () =>
        {
            _cutY = _cutY + 1 > TopCourse() ? 64 : _cutY + 1;
            MarkViewDirty();
        }, "PG UP / PG DN", false, false, true);
        row = Toggle(_w, x, row, inner, "MARKS", _showMarks, () =>
        {
            _showMarks = !_showMarks;
            MarkViewDirty();
        }, "SHOWN", "HIDDEN", "", false, true);

        // The status note takes a row only when there is a message.
        if (_status.Length > 0)
            row = GmTools.Note(_w, x, row + 4f, inner, _status, Widgets.GoodText);

        DrawNotice(x + w * 0.5f, FootY - 20f);
        DrawFormFoot(x, design);
    }

    // The highest course the design reaches; 0 when it is empty.
    private int TopCourse() => _design?.Bounds() is { } bounds ? bounds.Item5 : 0;
}
