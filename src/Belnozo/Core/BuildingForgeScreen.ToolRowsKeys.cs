/*
 * Draws the forge's building-tab panel rows for each tool and for furnishing, plus the form's foot
 * buttons, and handles keys, scrolling and the player's plan shelf. Each drawing method threads a
 * running y value, `row`, through the GmTools calls: every call draws at that y and returns the y
 * below what it drew, so rows stack in call order. Keys and scroll go to the first open state that
 * wants them, such as pickers, a stroke or the load list, before reaching the view. When a player
 * rather than a game master sits at the bench, leaving, the foot buttons and saving use the
 * plan-shelf path. StartPlan, LayDrawing and StartCopy each set the design, editing id and name,
 * mode and tool, then call KeepMaterialInThePalette and Reset.
 */
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Belnozo.Core;

/// <summary>
/// The forge's BUILDING tab: making a structure, inside the forge.
/// </summary>
public sealed partial class BuildingForgeScreen : IForgeTab
{
    /// <summary>The panel rows of the chosen tool.</summary>
    float DrawToolRows(float x, float row, float rowW, FreeBuilding design)
    {
        // Each case draws a group header and its rows, then returns the final y. A tool with no
        // case of its own falls to the default LAYING rows; Detail is the one tool that reads
        // QUARTER there, and every other reads BLOCK.
        switch (_tool)
        {
            case Tool.Piece:
            {
                row = GmTools.Group(_w, x, row, rowW, "THE PIECE");
                row = GmTools.Action(_w, x, row, rowW, "PIECE", PieceName(), () => _pickingPiece = true, true, null, false);
                // Facing stays in 0..3 by masking with 3. Adding 3 is one turn back, so 0 becomes
                // 3 (NORTH); adding 1 is one turn on, so 3 becomes 0 (EAST).
                row = GmTools.Choice(_w, x, row, rowW, "FACING", FacingName(_pieceFacing),
                    () => _pieceFacing = (_pieceFacing + 3) & 3,
                    () => _pieceFacing = (_pieceFacing + 1) & 3,
                    "R TURNS", false, false, true, null);
                // Dials says which of the three size steppers this piece takes. Each stepper
                // clamps its size to 1..40, so a press at 40 or at 1 leaves the value unchanged.
                var (wide, tall, deep) = BuildingPieces.Dials(_piece);
                if (wide)
                    row = GmTools.Stepper(_w, x, row, rowW, "WIDE", _pieceW.ToString(),
                        () => _pieceW = Math.Max(1, _pieceW - 1),
                        () => _pieceW = Math.Min(40, _pieceW + 1),
                        "BLOCKS", false, false, true);
                if (tall)
                    row = GmTools.Stepper(_w, x, row, rowW, "TALL", _pieceH.ToString(),
                        () => _pieceH = Math.Max(1, _pieceH - 1),
                        () => _pieceH = Math.Min(40, _pieceH + 1),
                        "BLOCKS", false, false, true);
                if (deep)
                    row = GmTools.Stepper(_w, x, row, rowW, "DEEP", _pieceD.ToString(),
                        () => _pieceD = Math.Max(1, _pieceD - 1),
                        () => _pieceD = Math.Min(40, _pieceD + 1),
                        "BLOCKS", false, false, true);
                // The extra 4 on row opens a small gap between the steppers and the notes.
                row = GmTools.Note(_w, x, row + 4f, rowW, "ITS MAIN FABRIC IS THE CHOSEN MATERIAL", null);
                if (WallMounted(_piece))
                    row = GmTools.Note(_w, x, row, rowW, "AIMED AT A WALL IT GOES IN AND FACES OUT", null);
                return row;
            }
            case Tool.Door:
            {
                row = GmTools.Group(_w, x, row, rowW, "DOORS");
                // With no front door, the count row shows warning text in the warning colour.
                bool noFront = design.FrontDoor is null;
                row = GmTools.ReadOnly(_w, x, row, rowW, "MARKED", design.Doors.Count.ToString(),
                    noFront ? "NONE OPENS ON +X" : "THE FRONT OPENS ON +X",
                    noFront ? Widgets.WarnText : Widgets.White, false);
                // The property pattern binds front only when its Y0 is above 1. Raised counts the
                // courses above 1: Y0 = 3 gives "2 UP" and the plural note.
                if (design.FrontDoor is { Y0: > 1 } front)
                {
                    int raised = front.Y0 - 1;
                    row = GmTools.ReadOnly(_w, x, row, rowW, "RAISED", $"{raised} UP",
                        raised == 1 ? "1 COURSE GOES UNDERGROUND" : $"{raised} COURSES GO UNDERGROUND",
                        Widgets.WarnText, false);
                }
                // The hover is cleared on every draw, then set to the door whose 28-high row holds
                // the mouse. The test runs before Action advances row, so it checks that door's
                // own row.
                _doorRowHover = null;
                for (int i = 0; i < design.Doors.Count; i++)
                {
                    StructureDoor door = design.Doors[i];
                    if (_w.Hovered(x, row, rowW, 28f)) _doorRowHover = door;
                    // Each pass copies its door into a fresh local, so every UNMARK callback
                    // unmarks its own door; the index i is not captured.
                    row = GmTools.Action(_w, x, row, rowW, DoorName(design, i), "UNMARK", () => UnmarkDoor(door), true, Widgets.Danger, false);
                }
                row = GmTools.Note(_w, x, row + 4f, rowW, "EVERYTHING INSIDE A DOOR OPENS AS ONE.", null);
                row = GmTools.Note(_w, x, row, rowW, "POINT AT A DOOR AND RIGHT CLICK TO UNMARK IT.", null);
                return GmTools.Note(_w, x, row, rowW, "THE FRONT DOOR FACES +X, THE STREET.", null);
            }
            case Tool.Floor:
            {
                row = GmTools.Group(_w, x, row, rowW, "THE SECOND FLOOR");
                BuildingFloorMark mark = design.UpperMark;
                row = GmTools.ReadOnly(_w, x, row, rowW, "STARTS", mark is not null ? $"COURSE {mark.Y}" : "NOT MARKED", "",
                    mark is null ? Widgets.Dim : Widgets.White, false);
                // Hold fires only after a held press. It takes a checkpoint, clears the mark,
                // keeps the change and marks the view for redraw. Hold does not advance row, so
                // the 28 is added by hand.
                if (design.UpperMark is not null)
                {
                    // The second item of RowStart's result is the x where the control begins. The
                    // hold bar fills the rest of the row width, less 12.
                    float holdX = GmTools.RowStart(_w, x, row, rowW, "UNMARK IT", false, false, true).Item2;
                    GmTools.Hold(_w, "building_floor_clear", holdX, row + 4f, rowW - (holdX - x) - 12f, 20f, "HOLD - UPSTAIRS PIECES GO", () =>
                    {
                        Checkpoint();
                        design.ClearUpperMark();
                        Keep();
                        MarkViewDirty();
                    }, true);
                    row += 28f;
                }
                return GmTools.Note(_w, x, row + 4f, rowW, "UPSTAIRS FURNITURE STANDS ON IT.", null);
            }
            case Tool.Npc:
            {
                row = GmTools.Group(_w, x, row, rowW, "WHERE THE VILLAGER STANDS");
                (int, int)? spawn = design.NpcSpawn;
                // A set spot shows its two coordinates in the good colour; an unset one shows NOT
                // SET, dimmed.
                return GmTools.ReadOnly(_w, x, row, rowW, "SPOT", spawn is { } at ? $"{at.Item1}, {at.Item2}" : "NOT SET", "",
                    spawn is null ? Widgets.Dim : Widgets.GoodText, false);
            }
            case Tool.Guard:
            {
                row = GmTools.Group(_w, x, row, rowW, "THE TOWN GUARDS");
                int posts = design.GuardPosts.Count;
                // The "OF 6" is fixed text in this row; this method does not enforce the count.
                row = GmTools.ReadOnly(_w, x, row, rowW, "POSTED", posts == 0 ? "NONE" : $"{posts} OF 6", "",
                    posts == 0 ? Widgets.Dim : Widgets.GoodText, false);
                row = GmTools.Choice(_w, x, row, rowW, "FACING", FacingName(_guardFacing),
                    () => _guardFacing = (_guardFacing + 3) & 3,
                    () => _guardFacing = (_guardFacing + 1) & 3,
                    "R TURNS", false, false, true, null);
                return GmTools.Note(_w, x, row + 4f, rowW, "IN A VILLAGE A GUARD STANDS ON EACH POST.", null);
            }
            case Tool.Sign:
            {
                row = GmTools.Group(_w, x, row, rowW, "THE FOR SALE SIGN");
                StructureSaleSign sign = design.SaleSign;
                // Problem is null both when no sign is marked and when SaleSignProblem finds
                // nothing. The colour below tells the cases apart: dim when unmarked, good when
                // clear, warning when there is a problem.
                string problem = sign is null ? null : design.SaleSignProblem(sign.X, sign.Y, sign.Z, sign.Face);
                row = GmTools.ReadOnly(_w, x, row, rowW, "BOARD",
                    sign is null ? "BY THE DOOR" : $"{sign.X}, {sign.Z}",
                    sign is null ? "NOT MARKED" : FacingName(Array.IndexOf(StructureSaleSign.Faces, sign.Face)),
                    sign is null ? Widgets.Dim : problem is null ? Widgets.GoodText : Widgets.WarnText, false);
                row = GmTools.Choice(_w, x, row, rowW, "FACING", FacingName(_signFacing),
                    () => _signFacing = (_signFacing + 3) & 3,
                    () => _signFacing = (_signFacing + 1) & 3,
                    "R TURNS", false, false, true, null);
                // The price row is drawn only outside a POI interior.
                if (!InteriorOnly) row = PriceRow(x, row, rowW, design);
                if (problem is not null)
                    row = GmTools.Note(_w, x, row + 4f, rowW, problem + " - IT WOULD BE STAMPED OVER IT.", Widgets.WarnText);
                row = GmTools.Note(_w, x, row + 4f, rowW,
                    design.Price > 0 ? "A HOUSE IN A VILLAGE SHOWS THIS BOARD." : "NO PRICE - NOT FOR SALE, SO NO BOARD IN A VILLAGE.",
                    design.Price > 0 ? Widgets.Dim : Widgets.WarnText);
                return GmTools.Note(_w, x, row, rowW, "UNMARKED IT STANDS BESIDE THE FRONT DOOR. EAST IS THE STREET.", null);
            }
            default:
                row = GmTools.Group(_w, x, row, rowW, "LAYING");
                // Shows the palette entry's label, or the raw material name when the palette has
                // no such entry.
                return GmTools.ReadOnly(_w, x, row, rowW, "MATERIAL", BuildingPalette.Find(_material)?.Label ?? _material,
                    _tool == Tool.Detail ? "QUARTER" : "BLOCK", null, false);
        }
    }

    /// <summary>The panel rows while furnishing: the piece on the cursor,
    /// and in a POI's interior the chest and dungeon-door tools.</summary>
    float DrawFurnishRows(float x, float row, float rowW, FreeBuilding design)
    {
        row = GmTools.Group(_w, x, row, rowW, "ON THE CURSOR");
        AssetBlueprint chosen = ChosenAsset();
        if (chosen is not null)
        {
            // An empty name falls back to the asset's Id. Either is shown uppercased.
            string name = (chosen.Name.Length > 0 ? chosen.Name : chosen.Id).ToUpperInvariant();
            row = GmTools.ReadOnly(_w, x, row, rowW, "PIECE", name, "", chosen.IsChest ? Widgets.WarnText : Widgets.White, false);
            // The footprint takes the largest first and third cell coordinates, divides each by 4
            // with truncation, and adds 1. A largest value of 7 gives 7 / 4 + 1 = 2 blocks. With
            // no cells, the row is skipped.
            var cells = BuildingDesign.FurnitureCells(chosen, _furnitureRotation);
            if (cells.Count > 0)
                row = GmTools.ReadOnly(_w, x, row, rowW, "FOOTPRINT",
                    $"{cells.Max(c => c.Item1) / 4 + 1}X{cells.Max(c => c.Item3) / 4 + 1}", "BLOCKS", null, false);
        }
        // Turning also clears _status, so an earlier message does not linger.
        row = GmTools.Choice(_w, x, row, rowW, "FACING", FacingName(_furnitureRotation), () =>
        {
            _furnitureRotation = (_furnitureRotation + 3) & 3;
            _status = "";
        }, () =>
        {
            _furnitureRotation = (_furnitureRotation + 1) & 3;
            _status = "";
        }, "R TURNS", false, false, true, null);
        // Opening the shelf turns off chest placing, so two click tools are never active at once.
        row = GmTools.Action(_w, x, row, rowW, "THE SHELF", "CHOOSE PIECE", () =>
        {
            _pickingFurniture = true;
            _placingChest = false;
            _status = "";
        }, true, null, false);
        // Everything below is drawn only for a POI interior.
        if (!InteriorOnly) return row;

        row = GmTools.Group(_w, x, row, rowW, "THIS POI ALONE");
        // The chest toggle clears the dungeon-door choice and closes the furniture picker. The
        // door toggle below clears chest placing in the same way.
        row = GmTools.Toggle(_w, x, row, rowW, "CHEST TOOL", _placingChest, () =>
        {
            _placingChest = !_placingChest;
            _pickingFurniture = false;
            _doorDungeon = "";
            _status = _placingChest ? "CLICK A FLOOR CELL - RIGHT-CLICK LIFTS" : "";
        }, "PLACING", "OFF", "", false, true);
        if (_placingChest)
        {
            AssetBlueprint chest = _assets.Find(_chestAssetId);
            string chestName = chest?.Name is { Length: > 0 } named ? named.ToUpperInvariant() : "CHOOSE CHEST";
            row = GmTools.Action(_w, x, row, rowW, "WHICH CHEST", chestName, () =>
            {
                _pickingChestAsset = true;
                _status = "";
            }, true, null, false);
        }

        IReadOnlyList<DungeonBlueprint> dungeons = DungeonLibrary.Dungeons.All;
        if (dungeons.Count > 0)
        {
            row = GmTools.Toggle(_w, x, row, rowW, "DUNGEON DOOR", PlacingDoors, () =>
            {
                // PlacingDoors is read before _doorDungeon changes: when it is true the choice is
                // cleared, otherwise it starts at the first dungeon. The status check runs after
                // the change.
                _doorDungeon = PlacingDoors ? "" : dungeons[0].Id;
                _pickingFurniture = false;
                _placingChest = false;
                _status = PlacingDoors ? "CLICK A FLOOR CELL - RIGHT-CLICK LIFTS" : "";
            }, "PLACING", "OFF", "", false, true);
            if (PlacingDoors)
            {
                // Shows the name of the dungeon whose Id matches, ignoring case, or the raw id
                // when none matches.
                string leadsInto = dungeons.FirstOrDefault(d =>
                    string.Equals(d.Id, _doorDungeon, StringComparison.OrdinalIgnoreCase))?.Name ?? _doorDungeon;
                row = GmTools.Choice(_w, x, row, rowW, "LEADS INTO", leadsInto.ToUpperInvariant(),
                    () => WalkDoorDungeon(-1), () => WalkDoorDungeon(1), "", false, false, true, null);
            }
        }
        return row;
    }

    /// <summary>Step the dungeon a placed door leads into, wrapping round.</summary>
    void WalkDoorDungeon(int step)
    {
        IReadOnlyList<DungeonBlueprint> dungeons = DungeonLibrary.Dungeons.All;
        if (dungeons.Count == 0) return;
        // At is -1 when the current id is not in the list. Step 1 then lands on index 0.
        int at = dungeons.ToList().FindIndex(d => string.Equals(d.Id, _doorDungeon, StringComparison.OrdinalIgnoreCase));
        // The double modulo keeps the index non-negative, because C# % keeps the sign of the left
        // side. With 3 dungeons, at 0 and step -1: (-1 % 3 + 3) % 3 = 2, the last one.
        _doorDungeon = dungeons[((at + step) % dungeons.Count + dungeons.Count) % dungeons.Count].Id;
    }

    /// <summary>The buttons at the foot of the form.</summary>
    void DrawFormFoot(float x, FreeBuilding design)
    {
        // In player mode the foot is drawn entirely by DrawPlanFoot.
        if (PlayerMode)
        {
            DrawPlanFoot(x, design);
            return;
        }
        if (InteriorOnly)
        {
            // DONE FURNISHING commits the POI interior. The second button puts the furniture back
            // from _villageInterior and redraws.
            GmTools.Foot(_w, x, GmTools.FootY, 196f, "DONE FURNISHING", CommitPoiInterior, false, true, Widgets.Good, null);
            GmTools.Foot(_w, x + 196f + 8f, GmTools.FootY, 204f, "USE THE VILLAGE INTERIOR", () =>
            {
                design.AdoptFurniture(_villageInterior);
                _status = "BACK TO THE VILLAGE ARRANGEMENT";
                MarkViewDirty();
            }, false, true, null, null);
            return;
        }
        // Saving is disabled while the design has no blocks. A null _editingId marks a new design,
        // so the label reads SAVE TO WORLD.
        GmTools.Foot(_w, x, GmTools.FootY, 196f, _editingId is null ? "SAVE TO WORLD" : "SAVE CHANGES",
            SaveDesign, false, design.BlockCount > 0, Widgets.Good, null);
        GmTools.HoldFoot(_w, "building_discard", x + 196f + 8f, GmTools.FootY, 204f,
            _editingId is null ? "HOLD TO DISCARD" : "HOLD TO START OVER", DiscardDesign, true);
    }

    /// <summary>The asking price, in steps of 25 - none means not for sale.</summary>
    float PriceRow(float x, float row, float rowW, FreeBuilding design) =>
        GmTools.Stepper(_w, x, row, rowW, "PRICE", design.Price > 0 ? design.Price.ToString() : "-", () =>
        {
            // Price moves in steps of 25 between 0 and 100000, and 0 means not for sale. A price
            // of 30 steps down to 5 and then to 0, since the result is floored at 0.
            design.Price = Math.Max(0, design.Price - 25);
            _status = design.Price == 0 ? "NOT FOR SALE" : $"PRICE {design.Price}";
        }, () =>
        {
            design.Price = Math.Min(100000, design.Price + 25);
            _status = $"PRICE {design.Price} - A HOUSE FOR SALE";
        }, design.Price > 0 ? "COINS" : "NOT FOR SALE", false, false, true);

    /// <summary>
    /// Masking with 3 maps any int into 0..3, negatives included: -1 reads NORTH. The order east,
    /// south, west, north matches one +1 turn per step.
    /// </summary>
    static string FacingName(int turns) => (turns & 3) switch
    {
        0 => "EAST",
        1 => "SOUTH",
        2 => "WEST",
        _ => "NORTH",
    };

    public void OnKeyDown(Key key, bool ctrl = false)
    {
        // TypedKey gets the first claim on the key; when it returns true, nothing below sees the
        // key.
        if (TypedKey(key)) return;
        switch (key)
        {
            case Key.R:
                // R turns the facing of the current context. Furnishing comes first, then the
                // piece, sign and guard tools.
                if (Furnishing) _furnitureRotation = (_furnitureRotation + 1) & 3;
                else if (_tool == Tool.Piece) _pieceFacing = (_pieceFacing + 1) & 3;
                else if (_tool == Tool.Sign) _signFacing = (_signFacing + 1) & 3;
                else if (_tool == Tool.Guard) _guardFacing = (_guardFacing + 1) & 3;
                _status = "";
                return;
            // The ctrl guard means plain Z or Y leave the switch and fall to the checks below.
            // Those return without action because neither key is Escape.
            case Key.Z when ctrl:
                Undo();
                return;
            case Key.Y when ctrl:
                Redo();
                return;
            case Key.Left:
                Pan(-2f, 0f);
                return;
            case Key.Right:
                Pan(2f, 0f);
                return;
            case Key.Up:
                Pan(0f, 2f);
                return;
            case Key.Down:
                Pan(0f, -2f);
                return;
            case Key.PageDown:
                // A _cutY of 64 means no cut. PageDown from 64 starts one below TopCourse, and the
                // result is clamped to 0..64. With a top course of 10, 64 becomes 9.
                _cutY = Math.Clamp((_cutY >= 64 ? TopCourse() : _cutY) - 1, 0, 64);
                MarkViewDirty();
                return;
            case Key.PageUp:
                // PageUp past the top course returns to 64. With a top course of 10, 9 becomes 10,
                // and 10 becomes 64.
                _cutY = _cutY + 1 > TopCourse() ? 64 : _cutY + 1;
                MarkViewDirty();
                return;
        }
        // Key 0 picks Guard. Keys 1..9 map to tool values 0..8 by their offset from Number1. Both
        // work only with a design open and not while furnishing.
        if (_design is not null && !Furnishing && key == Key.Number0)
        {
            ChooseTool(Tool.Guard);
            return;
        }
        if (_design is not null && !Furnishing && key >= Key.Number1 && key <= Key.Number9)
        {
            ChooseTool((Tool)(key - Key.Number1));
            return;
        }
        // Escape undoes one layer per press: it closes pickers, drops a stroke, hides the load
        // list, then commits the interior, asks to go back, or closes.
        if (key != Key.Escape) return;

        if (_pickingFurniture || _pickingChestAsset || _pickingPiece)
        {
            _pickingFurniture = false;
            _pickingChestAsset = false;
            _pickingPiece = false;
            return;
        }
        if (_stroke is not null)
        {
            _stroke = null;
            return;
        }
        if (_showLoadList)
        {
            _showLoadList = false;
            return;
        }
        if (InteriorOnly)
        {
            CommitPoiInterior();
            return;
        }
        if (_design is not null)
        {
            BackRequested?.Invoke();
            return;
        }
        Close();
    }

    public void OnScroll(float delta)
    {
        // The step is the negated sign of delta, so a positive delta lowers list offsets. Offsets
        // are floored at 0; this method sets no upper bound.
        int step = -MathF.Sign(delta);
        if (_showLoadList)
        {
            _loadScroll = Math.Max(0, _loadScroll + step);
            return;
        }
        if (_pickingPiece)
        {
            _pieceScroll = Math.Max(0, _pieceScroll + step);
            return;
        }
        if (_pickingFurniture || _pickingChestAsset)
        {
            _furnitureScroll = Math.Max(0, _furnitureScroll + step);
            return;
        }
        Vector2 mouse = _w.Mouse;
        var (px, py, pw, ph) = _paletteRect;
        // The palette hit test is inclusive on all four edges of _paletteRect.
        if (_design is not null && !Furnishing && mouse.X >= px && mouse.X <= px + pw && mouse.Y >= py && mouse.Y <= py + ph)
        {
            _paletteScroll = Math.Max(0, _paletteScroll + step);
            return;
        }
        if (_design is not null && InViewport(mouse))
        {
            // Zooming in multiplies by 1.12 and zooming out by about 1/1.12, so one of each
            // roughly cancels. The result is clamped to 0.35..6.
            _zoom = Math.Clamp(_zoom * (delta > 0f ? 1.12f : 0.89285713f), 0.35f, 6f);
            MarkViewDirty();
            return;
        }
        // With no design open, any other scroll moves the load list.
        if (_design is null) _loadScroll = Math.Max(0, _loadScroll + step);
    }

    /// <summary>True while a player, not a game master, sits at the bench.</summary>
    static bool PlayerMode => BenchSession.Active;

    /// <summary>Asks to leave the bench, in player mode.</summary>
    public event Action LeaveRequested;

    public event Action Struck;

    /// <summary>Fires when a plan is saved.</summary>
    public event Action<SavedPlan> PlanKept;

    /// <summary>The player's own plans, made on first use.</summary>
    PlanShelf Shelf => _shelf ??= new PlanShelf(Paths.PlayerBuildings);

    /// <summary>
    /// Sets the shelf directly, so Shelf returns this one and does not build one on
    /// Paths.PlayerBuildings.
    /// </summary>
    internal void ShelfForChecks(PlanShelf shelf) { _shelf = shelf; }

    /// <summary>The plan shelf as the screen holds it - a view for checks.</summary>
    internal PlanShelf ShelfOfChecks => Shelf;

    /// <summary>Fresh every time you sit at the anvil - re-read from disk.</summary>
    public void OpenedAtTable()
    {
        // Re-reads the shelf, leaves naming, returns to the menu and clears notices.
        Shelf.Load();
        _naming = false;
        ReturnToMenu();
        _notice.Clear();
    }

    void Close()
    {
        // Player mode raises LeaveRequested; otherwise CloseRequested is raised.
        if (PlayerMode) LeaveRequested?.Invoke();
        else CloseRequested?.Invoke();
    }

    /// <summary>Every listed plan the player owns, paired with its standing
    /// design, the one it was measured from.</summary>
    IEnumerable<(HomesteadPlans.Listing Plan, BuildingBlueprint Design)> OwnedCopies()
    {
        // Without a player the sequence is empty. Each owned listing is paired with the first
        // design whose Source matches its Structure, ignoring case; a listing with no such design
        // is skipped.
        if (BenchSession.Player is not { } player) yield break;
        foreach (HomesteadPlans.Listing listing in HomesteadPlans.Catalogue)
        {
            if (!HomesteadPlans.Owns(player, listing.Structure)) continue;
            BuildingBlueprint design = _database.All.FirstOrDefault(d =>
                string.Equals(d.Source, listing.Structure, StringComparison.OrdinalIgnoreCase));
            if (design is not null) yield return (listing, design);
        }
    }

    /// <summary>A new personal plan - refused at the shelf's limit, since a
    /// plan that cannot be kept is not a plan at all.</summary>
    void StartNewPlan()
    {
        // A full shelf refuses a new plan with a note, before any design is started.
        if (Shelf.Full)
        {
            Note($"YOU KEEP {PlayerPlans.MaxPlans} PLANS - OPEN ONE TO DELETE IT");
            return;
        }
        StartNew();
        KeepMaterialInThePalette();
        _status = "CLICK THE GROUND TO LAY THE FIRST BLOCK - DRAG TO LAY A ROW";
    }

    /// <summary>Open a kept plan - the full design, so every tool edits it
    /// and it saves back over itself.</summary>
    void StartPlan(SavedPlan plan)
    {
        // Open returns null with its reason in why, and the reason is shown as a note.
        FreeBuilding design = PlayerPlans.Open(plan, out string why);
        if (design is null) { Note(why); return; }
        _design = design;
        // Keeping the plan's Id means SavePlan passes it to Shelf.Save.
        _editingId = plan.Id;
        _editingName = plan.Name;
        _mode = Mode.Build;
        _tool = Tool.Block;
        KeepMaterialInThePalette();
        Reset();
    }

    /// <summary>
    /// Open a design already drawn. It goes through the same path as a
    /// shelf plan - the Reset and every tool; only <see cref="_editingId"/>
    /// stays null, so it saves as a NEW plan.
    /// </summary>
    internal void LayDrawing(FreeBuilding design, string name)
    {
        _design = design;
        // A null id makes the next save a new plan, not an overwrite.
        _editingId = null;
        _editingName = BenchRequests.CleanName(name);
        _mode = Mode.Build;
        _tool = Tool.Block;
        KeepMaterialInThePalette();
        Reset();
        _status = "HALF DRAWN - CARRY ON: CLICK TO LAY BLOCKS, PIECES FOR WALLS, WINDOWS AND THE ROOF";
    }

    /// <summary>The design a STRUCTURE came from - when its record still
    /// says where it came from.</summary>
    internal BuildingBlueprint DesignOf(string structure) => _database.All.FirstOrDefault(d =>
        string.Equals(d.Source, structure, StringComparison.OrdinalIgnoreCase));

    /// <summary>Open a copy of an owned plan's design - a new, unsaved plan
    /// under its own name.</summary>
    void StartCopy(HomesteadPlans.Listing plan, BuildingBlueprint design)
    {
        // The copy is opened with a null id and a cleaned name ending in " COPY", so it saves as a
        // plan of its own.
        _design = PlayerPlans.Copy(design);
        _editingId = null;
        _editingName = BenchRequests.CleanName(plan.Display + " COPY");
        _mode = Mode.Build;
        _tool = Tool.Block;
        KeepMaterialInThePalette();
        Reset();
        _status = "A COPY OF YOUR PLAN - NOTHING ON IT IS THE ORIGINAL'S. SAVE IT AS YOUR OWN";
    }

    void SavePlan()
    {
        if (_design is null) return;
        // Save returns null with a reason when it refuses, and a sound plays either way. On
        // success the screen leaves naming, returns to the menu, shows the name and raises
        // PlanKept.
        SavedPlan plan = Shelf.Save(_design, _editingName, _editingId, out string why);
        if (plan is null) { Note(why); SaveSound.NotKept(); return; }
        SaveSound.Kept();
        _naming = false;
        ReturnToMenu();
        Note($"PLAN KEPT - {plan.Name.ToUpperInvariant()}");
        PlanKept?.Invoke(plan);
    }

    void DeletePlan()
    {
        // Only a plan opened from the shelf, with a non-null id, can be deleted.
        if (_editingId is null) return;
        Shelf.Delete(_editingId);
        _naming = false;
        ReturnToMenu();
        Note("PLAN DELETED - HOUSES ALREADY STANDING KEEP THEIRS");
    }

    /// <summary>What about a design is past a plan's limits - in words, or
    /// empty if it measures up.</summary>
    string PlanOverCaps(FreeBuilding design)
    {
        // Checks run in order, blocks first, then detail cells, then the grid, and the first
        // failure is returned.
        if (design.BlockCount > PlayerPlans.MaxBlocks) return $"A PLAN HOLDS {PlayerPlans.MaxBlocks:N0} BLOCKS AT MOST";
        if (design.QuarterCount > PlayerPlans.MaxDetail) return $"A PLAN HOLDS {PlayerPlans.MaxDetail:N0} DETAIL CELLS AT MOST";
        return PlayerPlans.GridProblem(design);
    }

    void KeepMaterialInThePalette()
    {
        var palette = PaletteFor();
        // When the current material is not in the palette, it switches to the first entry. An
        // empty palette leaves the material unchanged.
        if (palette.Count > 0 && palette.All(e => e.Name != _material)) _material = palette[0].Name;
    }

    /// <summary>True while typing a plan's NAME.</summary>
    public bool IsTyping => PlayerMode && _naming && _design is not null;

    /// <summary>A typed character into the name, up to 22 characters.</summary>
    public void OnCharacter(char c)
    {
        // Names stop at 22 characters.
        if (!IsTyping || _editingName.Length >= 22) return;
        // Control characters are dropped. Each half of a surrogate pair is also rejected, so
        // characters outside the basic plane never enter the name.
        if (!char.IsControl(c) && !char.IsSurrogate(c)) _editingName += c;
    }
}
