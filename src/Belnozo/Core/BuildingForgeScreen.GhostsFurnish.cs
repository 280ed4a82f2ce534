/*
 * Lays building pieces into the free-form design, draws the piece and furniture pickers, previews
 * what the active tool would do, and handles furnishing clicks. BuildOverlay is the entry point
 * for previews. In furnishing mode it hands off to FurnishGhost. Otherwise it draws sign and guard
 * marks, the hovered door, any stroke in progress, or the hover preview for the current tool, in
 * that order. Furniture edits take a Checkpoint first, then call Keep if the design accepted the
 * change or Drop if it did not. Changes to furniture call MarkViewDirty, and changes to interior
 * doors call MarkSceneDirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core
{
    public sealed partial class BuildingForgeScreen : IForgeTab
    {
        // Lays a piece into the design: carvings first, then whole blocks, then the
        // quarters on top of them, and finally the piece's doors. Returns how much changed.
        private int StampPiece((int, int, int) at, int facing)
        {
            var design = _design;
            // Each entry is (x, y, z, quarter, kind), and a null kind means a carving. The list is
            // built once because the three passes below each filter it again.
            var parts = PlacedPiece(at, facing).ToList();
            int changed = 0;

            // Carvings are removed as a quarter or a whole block according to the quarter flag.
            // Only removals the design reports as real are counted.
            foreach (var (x, y, z, quarter, _) in parts.Where(p => p.Item5 == null))
            {
                if (quarter ? design.RemoveQuarter(x, y, z) : design.RemoveBlock(x, y, z))
                    changed++;
            }

            // Whole blocks go in only after every carving of the piece is done, and before any
            // quarter, so the quarter pass runs last.
            foreach (var (x, y, z, _, kind) in parts.Where(p => p.Item5 != null && !p.Item4))
            {
                if (design.SetBlock(x, y, z, kind))
                    changed++;
            }

            foreach (var (x, y, z, _, kind) in parts.Where(p => p.Item5 != null && p.Item4))
            {
                if (design.SetQuarter(x, y, z, kind))
                    changed++;
            }

            // Doors are counted apart from other changes, because a marked door changes the final
            // status message.
            int doors = 0;
            foreach (var door in PlacedDoors(at, facing))
            {
                if (design.AddDoor(door, out var why))
                {
                    doors++;
                    changed++;
                }
                else
                {
                    // A later door that succeeds overwrites this message through the status line
                    // below.
                    _status = "THE PIECE STANDS, BUT ITS DOOR IS NOT MARKED: " + why;
                }
            }

            // && binds tighter than ||, so this reads as (changed and no status yet) or any door
            // marked. For example, with two doors where the first fails and the second succeeds,
            // doors is 1 and the failure text is replaced.
            if (changed > 0 && _status.Length == 0 || doors > 0)
                _status = doors > 0 ? PieceName() + " STANDS - ITS DOOR IS MARKED" : PieceName() + " STANDS";

            // The count includes doors that were added, so a piece that only adds a door still
            // reports one change.
            return changed;
        }

        private void DrawPiecePicker(int width, int height)
        {
            // The full-screen hot region closes the picker. Each tile below registers its own hot
            // region on top of it.
            _w.Dimmer(width, height);
            _w.Hot(0f, 0f, width, height, () => { _pickingPiece = false; });

            float panelW = GmTools.PanelW - 32f;
            float panelH = GmTools.PanelH - 32f;
            float panelX = GmTools.PanelX + GmTools.Origin(width) + 16f;
            float panelY = GmTools.PanelY + 16f;
            _w.Frame(panelX, panelY, panelW, panelH, null);
            _w.LabelCentred(panelX + panelW * 0.5f, panelY + 10f, 3, "CHOOSE A PIECE", Widgets.White);
            Icons.Draw(_w.Ui, Icon.Piece, panelX + 12f, panelY + 12f, 14f, Widgets.Dim, null);

            const float tileW = 112f;
            const float tileH = 142f;
            const float stepX = 124f;
            const float stepY = 154f;

            // Counts how many tile steps fit across the panel, with at least one. For example, a
            // 600-wide panel gives (600 - 24) / 124 = 4.6, which rounds down to 4 columns.
            int columns = Math.Max(1, (int)((panelW - 24f) / stepX));
            // Centres the grid. Adding 12 drops the gap after the last tile, because the step is
            // 12 wider than a tile. With 600 and 4 columns, left = panelX + (600 - 496 + 12) / 2 =
            // panelX + 58.
            float left = panelX + (panelW - columns * stepX + 12f) * 0.5f;
            float top = panelY + 48f;
            // Counts the rows that fit between the grid top and a 40-pixel footer, with at least
            // one.
            int rows = Math.Max(1, (int)((panelY + panelH - 40f - top) / stepY));
            var pieces = BuildingPieces.All;
            // Rounds the division up, so 10 pieces in 4 columns make 3 rows.
            int totalRows = (pieces.Length + columns - 1) / columns;
            // Keeps the scroll between 0 and the last full page. When every row fits on screen,
            // the scroll is 0.
            _pieceScroll = Math.Clamp(_pieceScroll, 0, Math.Max(0, totalRows - rows));

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    // The scroll counts whole rows, so the first tile shown is at scroll times
                    // columns.
                    int index = (_pieceScroll + row) * columns + col;
                    // Past the end of the list this leaves only the current row; the rows after it
                    // start past the end too.
                    if (index >= pieces.Length)
                        break;

                    var (piece, name, blurb) = pieces[index];
                    float x = left + col * stepX;
                    float y = top + row * stepY;
                    bool selected = piece == _piece;
                    bool hovered = _w.Hovered(x, y, tileW, tileH);
                    _w.Ui.Rect(x, y, tileW, tileH,
                        selected ? Widgets.AccentSelect : hovered ? Widgets.AccentWash : Widgets.Panel);
                    _w.Ui.RectOutline(x, y, tileW, tileH, 1f,
                        selected || hovered ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
                    AssetThumbnail.Draw(_w, PiecePortrait(piece), x + 8f, y + 6f, 96f, false);
                    _w.LabelCentred(x + 56f, y + 112f + 2f, 1, GmTools.Fit(name, 1, 106f), Widgets.White);
                    _w.LabelCentred(x + 56f, y + 112f + 14f, 1, GmTools.Fit(blurb, 1, 106f), Widgets.Dim);

                    // Picking a piece resets its width, height and depth to that piece's defaults
                    // and switches to the piece tool.
                    _w.Hot(x, y, tileW, tileH, () =>
                    {
                        _piece = piece;
                        (_pieceW, _pieceH, _pieceD) = BuildingPieces.Defaults(piece);
                        _tool = Tool.Piece;
                        _pickingPiece = false;
                        _status = "CLICK A FACE TO STAND IT THERE - R TURNS IT";
                    });
                }
            }

            // The scroll track is sized to the visible rows, minus the 12-pixel gap after the last
            // row.
            _w.ScrollTrack(panelX + panelW - 14f, top, rows * stepY - 12f, rows, totalRows, _pieceScroll);
            _w.LabelCentred(panelX + panelW * 0.5f, panelY + panelH - 24f, 1,
                "PIECES ARE BUILT IN THE CHOSEN MATERIAL - SCROLL FOR MORE - CLICK OUTSIDE TO CLOSE", Widgets.Dim);
        }

        // Portrait of a piece in the current material, made once and kept.
        private AssetBlueprint PiecePortrait(BuildPiece piece)
        {
            // Portraits are keyed by piece and material, so changing the material builds and
            // stores a new portrait instead of reusing the old one.
            var key = (piece, _material);
            if (!_portraits.TryGetValue(key, out var portrait))
                _portraits[key] = portrait = BuildingPieces.Portrait(piece, _material);
            return portrait;
        }

        private void BuildOverlay()
        {
            var design = _design;
            // Furnishing shows only the furniture ghost; the building marks and tool previews
            // below are skipped.
            if (Furnishing)
            {
                FurnishGhost(design);
                return;
            }

            if (_showMarks)
            {
                var sign = design.SaleSign;
                // Marks above the cut height _cutY are hidden, so they never float over a storey
                // that has been sliced away.
                if (sign != null && sign.Y <= _cutY)
                {
                    var c = SignMark;
                    c.W = 0.85f;
                    SignBoxes(sign.X, sign.Y, sign.Z, sign.Face, c);
                }

                foreach (var post in design.GuardPosts)
                {
                    if (post.Y <= _cutY)
                    {
                        var c = GuardMark;
                        c.W = 0.55f;
                        GuardBoxes(post.X, post.Y, post.Z, post.Face, c);
                    }
                }
            }

            var door = _doorHover;
            if (door != null)
            {
                var c = DoorMark;
                c.W = 0.35f;
                // The door's bounds are inclusive cell indices, so each max corner gets +1 to
                // cover the last cell.
                OverlayBox(new Vector3(door.X0, door.Y0, door.Z0),
                    new Vector3(door.X1 + 1, door.Y1 + 1, door.Z1 + 1), c);
            }

            var stroke = _stroke;
            // A stroke in progress replaces the per-tool hover preview. TrackStroke runs before
            // the ghost is drawn from that stroke.
            if (stroke != null)
            {
                TrackStroke(stroke);
                StrokeGhost(stroke);
                return;
            }

            switch (_tool)
            {
                case Tool.Block:
                {
                    var cell = BlockTarget();
                    if (cell != null)
                    {
                        var (x, y, z, _) = cell.Value;
                        var c = Belnozo.Items.BuildingPalette.Colour(_material);
                        c.W = 0.55f;
                        OverlayBox(new Vector3(x, y, z), new Vector3(x + 1, y + 1, z + 1), c);
                    }

                    break;
                }
                case Tool.Detail:
                {
                    var cell = QuarterTarget();
                    if (cell != null)
                    {
                        // Detail targets are in quarter-cell indices, and the 0.25 factor turns
                        // them into world units. For example, q = 5 spans 1.25 to 1.5.
                        var (q, qy, qz, _) = cell.Value;
                        var c = Belnozo.Items.BuildingPalette.Colour(_material);
                        c.W = 0.75f;
                        OverlayBox(new Vector3(q, qy, qz) * 0.25f,
                            new Vector3(q + 1, qy + 1, qz + 1) * 0.25f, c);
                    }

                    break;
                }
                case Tool.Piece:
                {
                    // The whole piece, before it is laid down - so you stand it where you
                    // mean to and reach for R while you can still see that you meant it.
                    var at = PieceAnchor();
                    if (at != null)
                        PieceGhost((at.Value.X, at.Value.Y, at.Value.Z), at.Value.Facing);

                    break;
                }
                case Tool.Npc:
                {
                    var cell = BlockTarget();
                    if (cell != null)
                    {
                        var (x, y, z, _) = cell.Value;
                        // The NPC marker appears only when the target cell is at y == 1. It is
                        // drawn as a column from height 1 to 4, inset by 0.2 on x and z.
                        if (y == 1)
                        {
                            var c = NpcMark;
                            c.W = 0.4f;
                            OverlayBox(new Vector3(x + 0.2f, 1f, z + 0.2f), new Vector3(x + 0.8f, 4f, z + 0.8f), c);
                        }
                    }

                    break;
                }
                case Tool.Guard:
                {
                    var cell = BlockTarget();
                    if (cell != null)
                    {
                        var (x, y, z, _) = cell.Value;
                        // A spot counts as fine if a post already covers that x and z, or if
                        // GuardProblem finds nothing. Otherwise the carve colour marks the spot as
                        // refused.
                        bool ok = _design.GuardCovers(x, z) || _design.GuardProblem(x, y, z) == null;
                        Vector4 c;
                        if (ok)
                        {
                            c = GuardMark;
                            c.W = 0.45f;
                        }
                        else
                        {
                            c = CarveFill;
                        }

                        GuardBoxes(x, y, z, GuardFace, c);
                    }

                    break;
                }
                case Tool.Sign:
                {
                    var cell = BlockTarget();
                    if (cell != null)
                    {
                        var (x, y, z, _) = cell.Value;
                        // Uses the same rule as guards: any problem reported for this face shows
                        // the carve colour.
                        bool ok = _design.SaleSignProblem(x, y, z, SignFace) == null;
                        Vector4 c;
                        if (ok)
                        {
                            c = SignMark;
                            c.W = 0.55f;
                        }
                        else
                        {
                            c = CarveFill;
                        }

                        SignBoxes(x, y, z, SignFace, c);
                    }

                    break;
                }
            }
        }

        private void StrokeGhost(Stroke stroke)
        {
            // Quarter strokes store quarter indices and are scaled down to world units. Block
            // strokes stay at scale 1.
            float scale = stroke.Quarter ? 0.25f : 1f;
            var (sx, sy, sz) = stroke.Start;
            var (ex, ey, ez) = stroke.End;
            // Start and end can lie in any direction, so the box is taken from their per-axis
            // minimum and maximum. The +1 on the max includes the end cell. For example, start
            // (3,0,5) and end (1,2,5) give a box from (1,0,5) to (4,3,6).
            var min = new Vector3(Math.Min(sx, ex), Math.Min(sy, ey), Math.Min(sz, ez)) * scale;
            var max = (new Vector3(Math.Max(sx, ex), Math.Max(sy, ey), Math.Max(sz, ez)) + Vector3.One) * scale;
            // Carve and paint boxes are grown by 0.02 on every side, so they enclose the affected
            // cells.
            var pad = new Vector3(0.02f);

            switch (stroke.Tool)
            {
                case Tool.Block:
                case Tool.Detail:
                {
                    var c = Belnozo.Items.BuildingPalette.Colour(_material);
                    c.W = 0.55f;
                    OverlayBox(min, max, c);
                    break;
                }
                case Tool.Carve:
                    OverlayBox(min - pad, max + pad, CarveFill);
                    break;
                case Tool.Paint:
                {
                    var c = Belnozo.Items.BuildingPalette.Colour(_material);
                    c.W = 0.45f;
                    OverlayBox(min - pad, max + pad, c);
                    break;
                }
                case Tool.Door:
                {
                    var c = DoorMark;
                    c.W = 0.3f;
                    OverlayBox(min, max, c);
                    break;
                }
                case Tool.Floor:
                {
                    var c = FloorMarkColour;
                    c.W = 0.3f;
                    OverlayBox(min, max, c);
                    break;
                }
                case Tool.Piece:
                    // A piece stroke shows the ghost only at the stroke's start, facing the
                    // stroke's facing.
                    PieceGhost(stroke.Start, stroke.Facing);
                    break;
            }
        }

        private void PieceGhost((int, int, int) at, int facing)
        {
            int count = 0;
            foreach (var (x, y, z, quarter, kind) in PlacedPiece(at, facing))
            {
                // Drawing stops after 4000 cells, so a larger piece shows only part of its ghost.
                if (++count > 4000)
                    return;

                var min = quarter ? new Vector3(x, y, z) * 0.25f : new Vector3(x, y, z);
                var max = min + new Vector3(quarter ? 0.25f : 1f);
                Vector4 colour;
                // Cells with a kind are drawn in that material's colour, half transparent.
                // Carvings are drawn in the carve colour.
                if (kind != null)
                {
                    colour = Belnozo.Items.BuildingPalette.Colour(kind);
                    colour.W = 0.5f;
                }
                else
                {
                    colour = CarveFill;
                }

                OverlayBox(min, max, colour);
            }
        }

        private void FurnishGhost(FreeBuilding design)
        {
            var hover = _hover;
            // Only a hovered floor gets a furniture ghost.
            if (hover == null || hover.Value.Kind != Hit.Floor)
                return;

            var cellAt = hover.Value;
            // While interior doors are being placed the asset is null, so no furniture ghost is
            // drawn.
            var asset = _placingChest ? _assets.Find(_chestAssetId) : PlacingDoors ? null : ChosenAsset();
            if (asset == null)
                return;

            var cells = BuildingDesign.FurnitureCells(asset, _furnitureRotation);
            if (cells.Count == 0)
                return;

            // The span in whole cells comes from the largest quarter index. An index of 7 gives 7
            // / 4 + 1 = 2 cells.
            int spanX = cells.Max(c => c.Item1) / 4 + 1;
            int spanZ = cells.Max(c => c.Item3) / 4 + 1;
            // Centres the footprint on the hovered cell, so a span of 2 starts one cell before it.
            // FurnishClick uses the same arithmetic, so the ghost lands where the click will place
            // the piece.
            int x0 = cellAt.X - spanX / 2;
            int z0 = cellAt.Z - spanZ / 2;
            // Tests the same placement FurnishClick would try, with the same origin, rotation and
            // floor.
            bool fits = design.CanPlaceFurniture(asset.Id, x0, z0, _furnitureRotation, FurnishingUpper, out _);
            int baseY = design.FurnitureBaseY(FurnishingUpper);
            int mount = design.MountFor(asset, FurnishingUpper);

            foreach (var (qx, qy, qz, type) in cells)
            {
                // Cells that fit take their block type's palette colour. If the placement would
                // fail, every cell is drawn in translucent red.
                var colour = fits
                    ? new Vector4(Blocks.Palette[(byte)type], 0.55f)
                    : new Vector4(0.9f, 0.25f, 0.2f, 0.45f);
                // Vertical position is the floor's base height plus the cell's quarter height,
                // raised by the mount offset, in quarters.
                var at = new Vector3(x0 + qx * 0.25f, baseY + (qy + mount) * 0.25f, z0 + qz * 0.25f);
                OverlayBox(at, at + new Vector3(0.25f), colour);
            }
        }

        private void FurnishClick(Facet hit)
        {
            var design = _design;
            if (hit.Kind != Hit.Floor)
                return;

            bool upper = FurnishingUpper;
            // Door placement skips the furniture lookup entirely.
            if (PlacingDoors)
            {
                PlaceInteriorDoor(hit.X, hit.Z, upper);
                return;
            }

            var asset = _placingChest ? _assets.Find(_chestAssetId) : ChosenAsset();
            if (asset == null)
            {
                _status = _placingChest ? "NO CHEST ASSET IN THE LIBRARY" : "THE ASSET LIBRARY IS EMPTY";
                return;
            }

            var cells = BuildingDesign.FurnitureCells(asset, _furnitureRotation);
            if (cells.Count == 0)
            {
                _status = "THAT ASSET IS EMPTY";
                return;
            }

            int spanX = cells.Max(c => c.Item1) / 4 + 1;
            int spanZ = cells.Max(c => c.Item3) / 4 + 1;
            // The checkpoint is kept only if the design accepts the furniture. If it refuses, the
            // checkpoint is dropped and the design's reason is shown.
            Checkpoint();
            if (design.PlaceFurniture(asset.Id, hit.X - spanX / 2, hit.Z - spanZ / 2, _furnitureRotation, upper, out var why))
            {
                Keep();
                _status = "";
            }
            else
            {
                Drop();
                _status = why;
            }

            MarkViewDirty();
        }

        private void FurnishRightClick(Facet hit)
        {
            var design = _design;
            switch (hit.Kind)
            {
                case Hit.Piece:
                    // The payload is treated as an index into the design's furniture, so it is
                    // checked against that list before use.
                    if (hit.Payload >= 0 && hit.Payload < design.Furniture.Count)
                        PickUp(design.Furniture[hit.Payload]);
                    break;
                case Hit.Floor:
                {
                    var taken = TakeAt(design, hit.X, hit.Z);
                    if (taken != null)
                    {
                        // The taken piece becomes the current selection, so the next left click
                        // puts it back down with the same rotation.
                        _furnitureId = taken.AssetId;
                        _furnitureRotation = taken.Rotation;
                        _status = "PICKED UP - CLICK TO PUT IT BACK DOWN";
                        MarkViewDirty();
                    }

                    break;
                }
                case Hit.DungeonDoor:
                {
                    var interior = _poiInterior;
                    // The payload is used as an index into the interior's doors. Nothing happens
                    // when there is no interior or the index is past the end.
                    if (interior != null && hit.Payload < interior.Doors.Count)
                    {
                        interior.Doors.RemoveAt(hit.Payload);
                        _status = "DOOR LIFTED";
                        MarkSceneDirty();
                    }

                    break;
                }
            }
        }

        private BuildingFurnitureItem TakeAt(FreeBuilding design, int x, int z)
        {
            // The checkpoint is dropped when there was nothing to take at x and z, and the method
            // returns null.
            Checkpoint();
            var taken = design.RemoveFurnitureAt(x, z, FurnishingUpper);
            if (taken == null)
            {
                Drop();
                return taken;
            }

            Keep();
            return taken;
        }

        private void PickUp(BuildingFurnitureItem piece)
        {
            Checkpoint();
            // The checkpoint is dropped if the design does not hold this piece, and the selection
            // stays as it was.
            if (!_design.RemoveFurniture(piece))
            {
                Drop();
                return;
            }

            Keep();
            _furnitureId = piece.AssetId;
            _furnitureRotation = piece.Rotation;
            _status = "PICKED UP - CLICK TO PUT IT BACK DOWN";
            MarkViewDirty();
        }

        private void PlaceInteriorDoor(int x, int z, bool upper)
        {
            var interior = _poiInterior;
            if (interior == null)
                return;

            // Only one door may stand at each x, z and floor. A second door there is refused with
            // a status message.
            if (interior.Doors.Any(d => d.X == x && d.Z == z && d.Upper == upper))
            {
                _status = "A DOOR ALREADY STANDS THERE";
                return;
            }

            // The new door leads into whichever dungeon is currently chosen in _doorDungeon.
            interior.Doors.Add(new PoiInteriorDoor { X = x, Z = z, Upper = upper, Dungeon = _doorDungeon });
            _status = "DOOR INTO " + _doorDungeon.ToUpperInvariant();
            MarkSceneDirty();
        }

        private AssetBlueprint ChosenAsset()
        {
            // Falls back in order: the current choice if it is not a chest, then the first asset
            // passing the filter, then any non-chest asset. The result is null only when the
            // library has no non-chest asset.
            var chosen = _assets.Find(_furnitureId);
            if (chosen != null && !chosen.IsChest)
                return chosen;

            return FilteredAssets().FirstOrDefault() ?? _assets.All.FirstOrDefault(a => !a.IsChest);
        }

        private List<AssetBlueprint> FilteredAssets()
        {
            // Chests never appear on the furniture shelf; they are chosen through the separate
            // chest picker.
            return _assets.All.Where(a => !a.IsChest && AssetCatalogue.Matches(a, _furnitureFilter)).ToList();
        }

        private void DrawFurniturePicker(int width, int height)
        {
            // The chest picker lists every chest sorted by id with ordinal ordering. The furniture
            // picker lists the filtered non-chest assets.
            var shelf = _pickingChestAsset
                ? _assets.All.Where(a => a.IsChest).OrderBy(a => a.Id, StringComparer.Ordinal).ToList()
                : FilteredAssets();

            _w.Dimmer(width, height);
            _w.Hot(0f, 0f, width, height, () =>
            {
                _pickingFurniture = false;
                _pickingChestAsset = false;
            });

            float panelW = GmTools.PanelW - 32f;
            float panelH = GmTools.PanelH - 32f;
            float panelX = GmTools.PanelX + GmTools.Origin(width) + 16f;
            float panelY = GmTools.PanelY + 16f;
            _w.Frame(panelX, panelY, panelW, panelH, null);
            _w.LabelCentred(panelX + panelW * 0.5f, panelY + 10f, 3,
                _pickingChestAsset ? "CHOOSE A CHEST" : "CHOOSE A PIECE", Widgets.White);
            Icons.Draw(_w.Ui, _pickingChestAsset ? Icon.Bag : Icon.Furniture,
                panelX + 12f, panelY + 12f, 14f, Widgets.Dim, null);

            // The category tabs, wrapping onto a new line when the row is full.
            float tabX = panelX + 12f;
            float tabY = panelY + 34f;
            // The chest picker shows no category tabs, and the furniture picker leaves out the
            // CHESTS category.
            IEnumerable<string> categories = _pickingChestAsset
                ? Array.Empty<string>()
                : AssetCatalogue.Categories.Where(c => c != "CHESTS");
            foreach (var category in categories)
            {
                // Each tab is its measured text width plus 24. A tab that would cross the right
                // margin moves to a new row 26 pixels lower.
                float tabW = 24f + BitmapFont.Measure(category, 2);
                if (tabX + tabW > panelX + panelW - 12f)
                {
                    tabX = panelX + 12f;
                    tabY += 26f;
                }

                _w.Button(tabX, tabY, tabW, 24f, category, () =>
                {
                    // Switching category jumps back to the first row, since the old scroll may
                    // point past the new shelf.
                    _furnitureFilter = category;
                    _furnitureScroll = 0;
                }, _furnitureFilter == category ? Widgets.AccentSelect : Widgets.PanelLight, true);
                tabX += tabW + 6f;
            }

            const float tileW = 96f;
            const float tileH = 112f;
            const float stepX = 106f;
            const float stepY = 122f;

            int columns = Math.Max(1, (int)((panelW - 24f) / stepX));
            float left = panelX + (panelW - columns * stepX + 10f) * 0.5f;
            // The grid starts below the last row of tabs, so wrapped tabs push the tiles down and
            // leave fewer visible rows.
            float top = tabY + 32f;
            int rows = Math.Max(1, (int)((panelY + panelH - 36f - top) / stepY));
            int totalRows = (shelf.Count + columns - 1) / columns;
            _furnitureScroll = Math.Clamp(_furnitureScroll, 0, Math.Max(0, totalRows - rows));

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    int index = (_furnitureScroll + row) * columns + col;
                    if (index >= shelf.Count)
                        break;

                    var asset = shelf[index];
                    float x = left + col * stepX;
                    float y = top + row * stepY;
                    // Selection is compared against the chest id or the furniture id, depending on
                    // which picker is open.
                    bool selected = asset.Id == (_pickingChestAsset ? _chestAssetId : _furnitureId);
                    bool hovered = _w.Hovered(x, y, tileW, tileH);
                    _w.Ui.Rect(x, y, tileW, tileH,
                        selected ? Widgets.AccentSelect : hovered ? Widgets.AccentWash : Widgets.Panel);
                    _w.Ui.RectOutline(x, y, tileW, tileH, 1f,
                        selected || hovered ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
                    AssetThumbnail.Draw(_w, asset, x + 6f, y + 4f, 84f, false);

                    // Shows the name, or the id when the name is empty, in capitals and cut to 15
                    // characters to fit the tile.
                    string label = (asset.Name.Length > 0 ? asset.Name : asset.Id).ToUpperInvariant();
                    if (label.Length > 15)
                        label = label.Substring(0, 15);
                    _w.LabelCentred(x + 48f, y + 96f + 2f, 1, label, asset.IsChest ? Widgets.WarnText : Widgets.Dim);

                    _w.Hot(x, y, tileW, tileH, () =>
                    {
                        // Picking sets only the id that belongs to the open picker and closes both
                        // pickers.
                        if (_pickingChestAsset)
                            _chestAssetId = asset.Id;
                        else
                            _furnitureId = asset.Id;
                        _pickingFurniture = false;
                        _pickingChestAsset = false;
                        _status = "";
                        MarkViewDirty();
                    });
                }
            }

            _w.ScrollTrack(panelX + panelW - 14f, top, rows * stepY - 10f, rows, totalRows, _furnitureScroll);
            // The footer says when the shelf is empty, for example when a category filter matches
            // no asset.
            _w.LabelCentred(panelX + panelW * 0.5f, panelY + panelH - 24f, 1,
                shelf.Count == 0 ? "NOTHING ON THIS SHELF" : "CLICK OUTSIDE TO CLOSE", Widgets.Dim);
        }
    }
}
