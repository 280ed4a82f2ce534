using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The Dungeons tab: lay out a room as a set of blocks, click faces to grow it, and pick which
/// block it is made of.
/// </summary>
public sealed partial class DungeonForgeScreen : IForgeTab
{
    private void EmitFloorStrips(DungeonRoomBlueprint geom)
    {
        // The floor only shows from above, so nothing is drawn while the camera is below it.
        if (TowardCamera(0, 1, 0) <= 0f) return;

        for (var z = 0; z < geom.InteriorZ; z++)
        for (var x = 0; x < geom.InteriorX;)
        {
            // A floor tile shows where there is soil at y = -1 and nothing above it at y = 0. Any
            // other cell is skipped and ends no run.
            if (!_geomCells!.TryGetValue((x, -1, z), out var soil) || _geomCells.ContainsKey((x, 0, z)))
            {
                x++;
                continue;
            }

            // One facet per run of equal cells along X, rather than one per cell.
            var start = x;
            // This inner loop moves x past the run, so the outer loop carries on from the first
            // cell that differs or is covered.
            while (x < geom.InteriorX
                   && _geomCells.TryGetValue((x, -1, z), out var at) && at == soil
                   && !_geomCells.ContainsKey((x, 0, z)))
            {
                x++;
            }

            // The corners run from start to x, which is one past the run. A run of cells 2..4
            // spans x = 2 to 5.
            var corners = new[]
            {
                View(start, 0, z), View(x, 0, z), View(x, 0, z + 1), View(start, 0, z + 1),
            };
            var tint = Blocks.Palette[(byte) soil];
            _facets.Add(new Facet(FloorDepth,
                new[] { Project(corners[0]), Project(corners[1]), Project(corners[2]), Project(corners[3]) },
                new Vector4(tint.X, tint.Y, tint.Z, 1f), false,
                // A floor cell under the pointer takes the pointer's own editing.
                () =>
                {
                    // One facet covers a whole run, so it can't hold a single cell. The cell is
                    // taken from the pointer when clicked. Place fills y = 0 above the tile, and
                    // carve digs the soil at y = -1.
                    var under = FloorCellUnderMouse(0f);
                    if (under is var (ux, uz) && GeomInBounds(ux, 0, uz)) GeomPlace(ux, 0, uz);
                },
                () =>
                {
                    var under = FloorCellUnderMouse(0f);
                    if (under is var (ux, uz) && GeomInBounds(ux, -1, uz)) GeomCarve(ux, -1, uz);
                }));
        }
    }

    /// <summary>Which floor cell the cursor is over, for the cells below the grid.</summary>
    private (int X, int Z)? FloorCellUnderMouse(float planeY)
    {
        var cosPitch = MathF.Cos(_pitch);
        var sinPitch = MathF.Sin(_pitch);
        if (MathF.Abs(sinPitch) < 0.05f) return null;

        // Screen back to world, turning pixels into the same grid units View() works in.
        var sx = (_w.Mouse.X - _viewOrigin.X) / _viewScale;
        var sy = (_viewOrigin.Y - _w.Mouse.Y) / _viewScale;
        // The cursor ray meets the plane y = planeY at this depth along the view axis. The pitch
        // check above keeps a near-level camera from dividing by an almost-zero sine, which would
        // throw the hit far off.
        var depth = ((planeY - _centre.Y) * cosPitch - sy) / sinPitch;
        var cosYaw = MathF.Cos(_yaw);
        var sinYaw = MathF.Sin(_yaw);
        var rx = sx * cosYaw - depth * sinYaw;
        var rz = sx * sinYaw + depth * cosYaw;

        // Floor rather than truncate, so a point at -0.3 lands in cell -1 and not 0. Cells left of
        // or behind the origin would otherwise be off by one.
        return ((int) MathF.Floor(rx + _centre.X), (int) MathF.Floor(rz + _centre.Z));
    }

    private void DrawGhost(DungeonRoomBlueprint geom)
    {
        var target = _geomHover;
        // The floor fallback is used only when no face is hovered, the camera is above the floor,
        // and the cell is in bounds, empty at y = 0 and not a pit.
        if (target is null && InViewport(_w.Mouse) && TowardCamera(0f, 1f, 0f) > 0f
            && FloorCellUnderMouse(0f) is var (hx, hz) && GeomInBounds(hx, 0, hz)
            && !_geomCells!.ContainsKey((hx, 0, hz)) && !_geomPits.Contains((hx, hz)))
        {
            // With no face under the cursor, the empty floor cell it points at is the target.
            target = (hx, 0, hz, 0f);
        }

        if (target is not var (x, y, z, _)) return;

        if (_geomTool == GeomTool.Build)
        {
            // Tinted like the block it will become.
            var palette = Blocks.Palette;
            var tint = new Vector4(palette[(byte) _geomBlock], 0.55f);
            // Limestone or marble placed on an empty ground-level cell previews as a thin plate
            // from -0.02 to 0.1, not a full cube.
            if (y == 0 && _geomBlock is BlockType.Sand or BlockType.Clay
                && !_geomCells!.ContainsKey((x, 0, z)))
            {
                AddBox(new Vector3(x, -0.02f, z), new Vector3(x + 1, 0.1f, z + 1), tint);
            }
            else AddBox(new Vector3(x, y, z), new Vector3(x + 1, y + 1, z + 1), tint);
        }
        else if (_geomTool == GeomTool.Marker)
        {
            var tint = MarkerColours.GetValueOrDefault(MarkerKinds[_geomMarker], new Vector4(1f, 1f, 1f, 0.4f));
            AddBox(new Vector3(x + 0.15f, y, z + 0.15f), new Vector3(x + 0.85f, y + 1.2f, z + 0.85f), tint);
        }
        else if (_geomTool == GeomTool.Furnish)
        {
            // If the chosen prop id is not found, the first prop is previewed. If there are no
            // props, nothing is drawn.
            var prop = _assets.Find(_geomAssetId) ?? _assets.All.FirstOrDefault();
            if (prop is not null) AddPropModel(prop.Id, x + 0.5f, Math.Max(0, y), z + 0.5f, _geomAssetRot, 0.55f);
        }
        else if (_geomTool == GeomTool.Lever)
        {
            AddPropModel("lever_post", x + 0.5f, Math.Max(0, y), z + 0.5f, _geomAssetRot, 0.55f);
        }
        else if (_geomTool == GeomTool.Chest)
        {
            // No ghost is drawn when the chest id resolves to nothing.
            var chest = ChestFor(_geomChestId);
            if (chest is not null) AddPropModel(chest.Id, x + 0.5f, Math.Max(0, y), z + 0.5f, _geomAssetRot, 0.55f);
        }
        else if (_geomTool == GeomTool.Exit)
        {
            var tint = MarkerColours["exitPortal"];
            AddBox(new Vector3(x + 0.15f, y, z + 0.15f), new Vector3(x + 0.85f, y + 1.2f, z + 0.85f), tint);
        }
        else if (_geomTool == GeomTool.Trap)
        {
            AddTrapGhost(geom, x, y, z);
        }
        else if (_geomTool == GeomTool.Shape)
        {
            // The whole stamped volume at the target cell, so what you see here is what the click lays down.
            var y0 = Math.Max(0, y);
            var fill = new Vector4(Blocks.Palette[(byte) _geomBlock], 0.5f);
            var hollow = new Vector4(0.9f, 0.35f, 0.3f, 0.35f);
            foreach (var cell in DungeonShapes.Cells(_geomShape, _stampW, _stampH, _stampD))
            {
                // Each shape offset is turned like the stamp itself, so the ghost matches the
                // placed cells after rotation.
                var (dx, dz) = Turn(cell.X, cell.Z);
                var cx = x + dx;
                var cz = z + dz;
                var cy = y0 + cell.Y;
                AddBox(new Vector3(cx, cy, cz), new Vector3(cx + 1, cy + 1, cz + 1), cell.Air ? hollow : fill, false);
            }
        }
    }

    private void DrawShapePicker(int width, int height)
    {
        _w.Dimmer(width, height);
        _w.Hot(0, 0, width, height, () => _geomPickingShape = false);

        var panelW = Math.Min(width - 60f, 980f);
        var panelH = height - ForgeChrome.Height - 50f;
        var left = (width - panelW) * 0.5f;
        var top = ForgeChrome.Height + 16f;
        _w.Frame(left, top, panelW, panelH);
        _w.LabelCentred(left + panelW * 0.5f, top + 12, 2, "CHOOSE A SHAPE", Widgets.Accent);

        const float cell = 112f;
        const float cardWidth = 96f;
        const float stride = 106f;
        var columns = Math.Max(1, (int) ((panelW - 24f) / stride));
        var x0 = left + (panelW - columns * stride + 10f) * 0.5f;
        var y0 = top + 44f;
        var rows = Math.Max(1, (int) ((top + panelH - 36f - y0) / (cell + 10f)));
        // This counts rows of cards. The scroll is clamped so the last row can sit at the bottom
        // but no lower. For example, 23 shapes in 5 columns make 5 rows; with 3 visible, the
        // scroll is 0..2.
        var pages = (DungeonShapes.All.Length + columns - 1) / columns;
        _geomShapeScroll = Math.Clamp(_geomShapeScroll, 0, Math.Max(0, pages - rows));

        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < columns; c++)
            {
                var i = (_geomShapeScroll + r) * columns + c;
                if (i >= DungeonShapes.All.Length) break;

                var (shape, label) = DungeonShapes.All[i];
                var x = x0 + c * stride;
                var y = y0 + r * (cell + 10f);
                var chosen = shape == _geomShape;
                var hovered = _w.Hovered(x, y, cardWidth, cell);
                _w.Ui.Rect(x, y, cardWidth, cell, chosen ? new Vector4(0.16f, 0.30f, 0.44f, 1f)
                                                    : hovered ? Widgets.PanelLight : new Vector4(0.07f, 0.08f, 0.11f, 1f));
                AssetThumbnail.Draw(_w, DungeonShapes.Portrait(shape, _geomBlock), x + 6f, y + 4f, cell - 28f);
                _w.LabelCentred(x + cardWidth * 0.5f, y + cell - 14f, 1, label, Widgets.Dim);
                // The lambda stores this copy, so each card sets its own shape.
                var captured = shape;
                _w.Hot(x, y, cardWidth, cell, () =>
                {
                    _geomShape = captured;
                    _geomTool = GeomTool.Shape;
                    _geomPickingShape = false;
                });
            }
        }

        _w.LabelCentred(left + panelW * 0.5f, top + panelH - 24, 1,
            "SCROLL FOR MORE - CLICK OUTSIDE TO CLOSE - THEY STAMP IN THE CHOSEN BLOCK", Widgets.Dim);
    }

    private void AddFlatCell(int x, int y, int z, Vector4 fill, Action click, Action? rightClick)
    {
        var corners = new[]
        {
            Project(View(x, y, z)), Project(View(x + 1, y, z)),
            Project(View(x + 1, y, z + 1)), Project(View(x, y, z + 1)),
        };
        // Slightly above the grid planes, so a floor tile shows rather than the grid it is cut from.
        var depth = (View(x, y, z).Z + View(x + 1, y, z + 1).Z) * 0.5f - 0.01f;
        _facets.Add(new Facet(depth, corners, fill, true, click, rightClick));
    }

    /// <summary>
    /// Every open face of the block that faces the camera, as a clickable facet: a click builds
    /// in the neighbouring cell, a right click carves.
    /// </summary>
    private void AddCellFaces(int x, int y, int z, Vector4 tint, Action<int, int, int> build, Action carve)
    {
        // Bridge and Slab tools don't set the hovered face, so they get no face ghost or face
        // target.
        var haunted = _geomTool is not (GeomTool.Bridge or GeomTool.Slab);
        // {dx, dy, dz, how bright the face is}
        var faces = new (int dx, int dy, int dz, float bright)[]
        {
            (0, 1, 0, 1f), (0, -1, 0, 0.45f),
            (1, 0, 0, 0.64f), (-1, 0, 0, 0.64f),
            (0, 0, 1, 0.82f), (0, 0, -1, 0.82f),
        };
        foreach (var (dx, dy, dz, bright) in faces)
        {
            var nx = x + dx;
            var ny = y + dy;
            var nz = z + dz;
            // A face against a filled cell is hidden, and building into that cell would overlap
            // it.
            if (_geomCells!.ContainsKey((nx, ny, nz))) continue;
            if (TowardCamera(dx, dy, dz) <= 0f) continue; // faces turned away are not drawn

            var quad = FaceQuad(x, y, z, dx, dy, dz, out var depth);
            // When faces overlap under the cursor, the one with the larger view depth wins. That
            // keeps one face per frame, whatever order the faces are drawn in.
            if (haunted && Widgets.InQuad(quad, _w.Mouse)
                && (_geomHover is not var (_, _, _, front) || depth > front))
            {
                _geomHover = (nx, ny, nz, depth);
            }

            _facets.Add(new Facet(depth, quad,
                new Vector4(tint.X * bright, tint.Y * bright, tint.Z * bright, tint.W), false,
                () => build(nx, ny, nz), carve));
        }
    }

    /// <summary>
    /// Each face's corners are listed in one winding order, so InQuad and filling treat them alike.
    /// Depth is the mean view Z of the four corners.
    /// </summary>
    private Vector2[] FaceQuad(int x, int y, int z, int dx, int dy, int dz, out float depth)
    {
        // The four corners of the block's face in that direction.
        var c = (dx, dy, dz) switch
        {
            (0, 1, 0) => new[] { new Vector3(x, y + 1, z), new Vector3(x + 1, y + 1, z), new Vector3(x + 1, y + 1, z + 1), new Vector3(x, y + 1, z + 1) },
            (0, -1, 0) => new[] { new Vector3(x, y, z + 1), new Vector3(x + 1, y, z + 1), new Vector3(x + 1, y, z), new Vector3(x, y, z) },
            (1, 0, 0) => new[] { new Vector3(x + 1, y, z), new Vector3(x + 1, y, z + 1), new Vector3(x + 1, y + 1, z + 1), new Vector3(x + 1, y + 1, z) },
            (-1, 0, 0) => new[] { new Vector3(x, y, z + 1), new Vector3(x, y, z), new Vector3(x, y + 1, z), new Vector3(x, y + 1, z + 1) },
            (0, 0, 1) => new[] { new Vector3(x + 1, y, z + 1), new Vector3(x, y, z + 1), new Vector3(x, y + 1, z + 1), new Vector3(x + 1, y + 1, z + 1) },
            _ => new[] { new Vector3(x, y, z), new Vector3(x + 1, y, z), new Vector3(x + 1, y + 1, z), new Vector3(x, y + 1, z) },
        };

        var v = new[] { View(c[0].X, c[0].Y, c[0].Z), View(c[1].X, c[1].Y, c[1].Z), View(c[2].X, c[2].Y, c[2].Z), View(c[3].X, c[3].Y, c[3].Z) };
        var quad = new[] { Project(v[0]), Project(v[1]), Project(v[2]), Project(v[3]) };
        depth = (v[0].Z + v[1].Z + v[2].Z + v[3].Z) * 0.25f;
        return quad;
    }

    private void Grow(DungeonRoomBlueprint geom, string how, int dx, int dy, int dz)
    {
        // A null result means the room cannot grow that way, and nothing changes.
        var grown = RoomGrowth.Next(geom, dx, dy, dz);
        if (grown is null)
        {
            return;
        }

        // Growth the dungeon's layout would refuse is refused here too, with the reason shown.
        var open = _open;
        // The check runs only while an open dungeon is loaded and the room index is valid. A room
        // edited on its own grows with no check.
        if (open is not null && _geomRoomIndex >= 0 && _geomRoomIndex < open.Rooms.Count)
        {
            var refusal = Belnozo.World.Features.DungeonLayout.GrowthRefusal(
                open, grown,
                r => Belnozo.World.Features.DungeonPlacementSource.Resolve(r, new Belnozo.World.Features.StructureRandom(42ul)),
                open.Rooms[_geomRoomIndex]);
            if (refusal is not null)
            {
                Belnozo.Audio.Sfx.Play("ui_deny", AudioTuning.Current.UiVolume, 1f);
                _notice.Show("NO " + how + " - " + refusal, 2.5f);
                return;
            }
        }

        // The size is written only after the check passes, so a refused growth leaves the room as
        // it was.
        geom.InteriorX = grown.InteriorX;
        geom.InteriorY = grown.InteriorY;
        geom.InteriorZ = grown.InteriorZ;

        // A new floor is laid only when growing along +X or +Z. Other directions leave the floor
        // as it is.
        if (dx > 0 || dz > 0) MaterialiseFloor();
    }

    /// <summary>
    /// Row height and visible rows for the shelf: as roomy as will fit between its top and its
    /// foot, kept between the tightest and roomiest spacing, and the count of rows that fit at it.
    /// </summary>
    internal static (float RowHeight, int Visible) ShelfLayout(float top, float footY, int count)
    {
        // Rows are spaced so the last row's top sits 16 px above the foot, hence count - 1 gaps.
        // For example, top 100, foot 416 and 5 blocks give 300 / 4 = 75 px. That height is then
        // clamped, and floor(300 / height) + 1 rows show, capped at count.
        var available = footY - 16f - top;
        // A single block has no gap to divide, so it gets the roomiest spacing.
        var rowHeight = count > 1 ? MathF.Floor(available / (count - 1)) : ShelfRoomy;
        rowHeight = Math.Clamp(rowHeight, ShelfTightest, ShelfRoomy);
        return (rowHeight, Math.Clamp((int) MathF.Floor(available / rowHeight) + 1, 1, count));
    }

    // Internals the layout checks reach for.

    internal void DrawGeomSideForChecks(float x, float y, float w, float h) => DrawGeomSide(x, y, w, h);

    internal IReadOnlyList<(BlockType Block, float Y, float H)> ShelfForChecks => _geomShelfShown;

    internal float ShelfFootYForChecks => _geomShelfFootY;

    internal void DrawGeometryEditorForChecks(int width, int height) => DrawGeometryEditor(width, height);

    /// <summary>Scrolls the block shelf if the pointer is over it and it has hidden blocks. Returns whether the wheel was consumed.</summary>
    private bool ScrollShelf(float delta)
    {
        // When every palette block is already shown, there is nothing to scroll, and the wheel
        // passes on.
        if (_geom is null || _geomShelfShown.Count >= DungeonPalette.Length) return false;
        var mx = _w.Mouse.X;
        var my = _w.Mouse.Y;
        // The region is kept from when the shelf was drawn.
        if (mx < _geomShelfRect.Item1 || mx > _geomShelfRect.Item1 + _geomShelfRect.Item3
            || my < _geomShelfRect.Item2 || my > _geomShelfRect.Item2 + _geomShelfRect.Item4) return false;
        // A positive delta scrolls up. The scroll stays between 0 and the number of hidden blocks.
        _geomShelfScroll = Math.Clamp(_geomShelfScroll - Math.Sign(delta), 0, DungeonPalette.Length - _geomShelfShown.Count);
        return true;
    }
}
