/*
 * Edits and draws the farm plots and props of a settlement layout, and draws the mayor-upgrade
 * hold button and the prop picker. Plots are laid by dragging a rectangle (BeginPlot, then
 * FinishPlot into AddPlotBox) and removed a connected patch at a time (LiftPlotAt). Props are
 * carried, then placed or picked up with PlaceProp, and are drawn as facets in the shared _facets
 * list. Their merged surfaces come from PropSurface, which caches them per asset and rotation in
 * _propSurfaces; when the panel budget runs short, AddPlacedProps falls back to plain boxes. Most
 * editing methods do nothing while _desk is non-null.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The Forge's settlement table: lay out a village - farm plots and props around the mayor's
/// house - and save it.
/// </summary>
public sealed partial class SettlementForgeScreen : IForgeTab
{
    /// <summary>
    /// Starts with no layout and no desk, so HasUnsavedWork reads false until a layout is opened;
    /// the prop filter starts at "ALL" and the view starts at scale 2, zoom 1 and the default yaw.
    /// </summary>
    public SettlementForgeScreen(Widgets widgets, SettlementLayoutDatabase database)
    {
        _seen = new Dictionary<string, Vector2>();
        _badgesDrawn = new List<(float, float, float, float)>();
        _propFilter = "ALL";
        _propSurfaces = new Dictionary<(string, int), (AssetBlueprint, PropPanel[], Vector3)>();
        _savedPrint = "";
        _w = widgets;
        _database = database;
        _editingName = "";
        _notice = new TimedNotice();
        _renameText = "";
        _facets = new List<Facet>();
        _viewScale = 2f;
        _zoom = 1f;
        _yaw = DefaultYaw;
        _pitch = 1f;
        _brush = 2;
        _undo = new List<UndoStep>();
        _openPrint = "";
        _ghostCache = new Dictionary<string, Dictionary<(int, int, int), BlockType>>();
    }

    /// <summary>
    /// With a desk open, the mayor's dirty flag decides; otherwise the layout counts as changed
    /// when its fingerprint differs from the one taken at the last save, and a missing layout never
    /// counts.
    /// </summary>
    public bool HasUnsavedWork => _desk == null
        ? _layout != null && ForgeChrome.Fingerprint(_layout) != _savedPrint
        : MayorDirty;

    /// <summary>
    /// Reports success only if the fingerprint matches after saving, so a save that did not take
    /// still returns false.
    /// </summary>
    public bool TrySaveWork()
    {
        if (_desk != null) return false;
        if (_layout == null)
        {
            SaveSound.NotKept();
            return false;
        }
        SaveLayout();
        return !HasUnsavedWork;
    }

    /// <summary>
    /// A disabled button is drawn faded and has no hold behaviour at all.
    /// </summary>
    private void DrawUpgradeHold(float x, float y, float w, float h, string label, bool enabled)
    {
        Seen("upgrade", x, y, w, h);
        _w.Ui.Rect(x, y, w, h, Widgets.Panel);
        if (!enabled)
        {
            _w.Ui.RectOutline(x, y, w, h, 1f, Widgets.Fade(Widgets.Border, 0.45f));
            _w.LabelCentred(x + w * 0.5f, y + (h - 14f) * 0.5f, 2, label, Widgets.Fade(Widgets.Dim, 0.5f));
            return;
        }
        // The desk is captured before the hold starts, so completion upgrades only if that same
        // desk is still open; switching or closing desks mid-hold makes the finished hold do
        // nothing.
        Desk heldOn = _desk;
        float progress = GmHold.Progress("mayor_upgrade", x, y, w, h, () =>
        {
            if (ReferenceEquals(_desk, heldOn)) DoUpgrade();
        });
        bool hot = _w.Hovered(x, y, w, h);
        // The fill grows with the hold, e.g. progress 0.5 on a 100-wide button fills 49 pixels
        // inside the 1-pixel border.
        if (progress > 0f)
            _w.Ui.Rect(x + 1f, y + 1f, (w - 2f) * progress, h - 2f, Widgets.Fade(Widgets.Good, 0.45f));
        else if (hot)
            _w.Ui.Rect(x + 1f, y + 1f, w - 2f, h - 2f, Widgets.Fade(Widgets.Good, 0.16f));
        _w.Ui.RectOutline(x, y, w, h, 1f, hot || progress > 0f ? Widgets.GoodText : Widgets.Good);
        _w.LabelCentred(x + w * 0.5f, y + (h - 14f) * 0.5f, 2, label, Widgets.GoodText);
    }
    private void BeginPlot()
    {
        if (_desk != null || _layout is null || _cursor is not { } spot) return;
        // Opens the edit before remembering the corner; FinishPlot completes the drag with the
        // cursor where the button is released.
        BeginEdit("A FARM PLOT");
        _plotFrom = spot;
    }

    private void FinishPlot()
    {
        // If the cursor is off the ground at release, nothing is added, but the start corner is
        // still cleared.
        if (_desk == null && _layout is not null && _plotFrom is { } a && _cursor is { } b)
            AddPlotBox(_layout, a, b);
        _plotFrom = null;
    }

    /// <summary>
    /// Mark every empty patch of ground in the rectangle between two corner points as farmland -
    /// up to MaxPlotBox squares, each empty square once. Returns how many squares were marked.
    /// </summary>
    internal static int AddPlotBox(SettlementLayout layout,
        (int X, int Z) a, (int X, int Z) b)
    {
        // Corners may come in any order; normalising lets the loops run low to high. Example:
        // (5,2) and (3,4) give x 3..5 and z 2..4, a 3x3 box of 9 squares.
        int x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
        int z0 = Math.Min(a.Z, b.Z), z1 = Math.Max(a.Z, b.Z);
        // An oversized box is refused whole, not clipped, and marks nothing.
        if ((x1 - x0 + 1) * (z1 - z0 + 1) > MaxPlotBox) return 0;
        // Seeding the set with existing plots makes Add return false for squares already marked,
        // so they are neither duplicated nor counted.
        var stamped = new HashSet<(int, int)>(layout.Plots.Select(c => (c.X, c.Z)));
        int added = 0;
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
                if (stamped.Add((x, z)))
                {
                    layout.Plots.Add(new SettlementLayoutCell { X = x, Z = z });
                    added++;
                }
        return added;
    }

    private void LiftPlot()
    {
        if (_desk != null || _layout is null || _cursor is not { } spot) return;
        LiftPlotAt(_layout, spot);
    }

    /// <summary>
    /// Remove the farmland square under a spot along with every square connected to it edge to
    /// edge. Returns how many squares were lifted.
    /// </summary>
    internal static int LiftPlotAt(SettlementLayout layout, (int X, int Z) spot)
    {
        // ToDictionary throws if two plots share a square; AddPlotBox never adds a second plot on
        // a marked square.
        var patchAt = layout.Plots.ToDictionary(c => (c.X, c.Z));
        if (!patchAt.ContainsKey(spot)) return 0;
        // Breadth-first flood over the four edge neighbours; a square is queued only when first
        // added to gone, so each is visited once. Diagonals do not connect: lifting (0,0) leaves
        // (1,1) when (1,0) and (0,1) are empty.
        var gone = new HashSet<(int, int)> { spot };
        var queue = new Queue<(int, int)>();
        queue.Enqueue(spot);
        while (queue.Count > 0)
        {
            var (x, z) = queue.Dequeue();
            foreach (var step in new[] { (x + 1, z), (x - 1, z), (x, z + 1), (x, z - 1) })
                if (patchAt.ContainsKey(step) && gone.Add(step)) queue.Enqueue(step);
        }
        layout.Plots.RemoveAll(c => gone.Contains((c.X, c.Z)));
        return gone.Count;
    }

    private void AddPlots(SettlementLayout layout)
    {
        // Stored plots are drawn first, then the preview of a drag in progress on top.
        foreach (var c in layout.Plots)
            AddFlatQuad(c.X, c.Z, PlotFill);
        // The rectangle being dragged out, drawn square by square.
        if (_plotFrom is { } a && _cursor is { } b)
        {
            int x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
            int z0 = Math.Min(a.Z, b.Z), z1 = Math.Max(a.Z, b.Z);
            // Uses the same size limit as AddPlotBox, so an oversized drag shows no preview,
            // matching the nothing it would add.
            if ((x1 - x0 + 1) * (z1 - z0 + 1) > MaxPlotBox) return;
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    AddFlatQuad(x, z, PlotBoxFill);
        }
    }

    /// <summary>
    /// When null, DrawPropPicker closes itself and PropClick will not open it.
    /// </summary>
    public AssetDatabase? Assets { get; set; }

    internal string? HeldPropForChecks => _heldProp;
    /// <summary>
    /// Puts a prop in hand the way the picker does, after clearing other tools and station marking;
    /// ignored while a desk is open.
    /// </summary>
    internal void CarryPropForChecks(string assetId)
    {
        if (_desk != null) return;
        ClearTools();
        _markingStation = false;
        _placingProps = true;
        _heldProp = assetId;
    }
    /// <summary>Put the carried fixture on its cell, or - <paramref name="remove"/> - pick up the
    /// nearest one within three cells.</summary>
    private void PlaceProp(bool remove)
    {
        if (_desk != null || _layout is null || _cursor is not { } spot) return;
        // Finds the nearest prop within squared distance 9, a three-cell radius: dx 2, dz 2 (d 8)
        // qualifies, dx 3, dz 1 (d 10) does not. On ties the lower index wins because of the
        // strict comparison.
        int found = -1, foundD = int.MaxValue;
        for (int i = 0; i < _layout.Props.Count; i++)
        {
            var p = _layout.Props[i];
            int dx = p.X - spot.X, dz = p.Z - spot.Z, d = dx * dx + dz * dz;
            if (d <= 9 && d < foundD) { foundD = d; found = i; }
        }
        if (remove)
        {
            if (found < 0) return;
            var gone = _layout.Props[found];
            _layout.Props.RemoveAt(found);
            // The turn is masked to 0..3, so the prop goes back down facing as it was.
            _heldProp = gone.AssetId;                  // pick it up to move it
            _propTurn = gone.Rotation & 3;
            return;
        }
        // Placing does not look for a prop already on the cell; it adds a new entry with the
        // current turn.
        if (_heldProp == null) return;
        _layout.Props.Add(new SettlementLayoutProp
        {
            AssetId = _heldProp, X = spot.X, Z = spot.Z, Rotation = _propTurn,
        });
    }

    /// <summary>Click with a piece in the hand: put it down as an edit. Click with
    /// none: open the picker.</summary>
    private void PropClick()
    {
        // With nothing held, the picker opens only if an asset database is set.
        if (_heldProp == null) { _pickingProp = Assets != null; return; }
        Edit("A PROP", () => PlaceProp(false));
    }

    private void AddCarriedProp()
    {
        if (!_placingProps || _heldProp is not { } id || _cursor is not { } spot) return;
        // The carried piece is a preview at the cursor cell's centre, drawn at 0.9 alpha.
        AddPropModel(id, spot.X + 0.5f, 0f, spot.Z + 0.5f, _propTurn, 0.9f);
    }

    /// <summary>
    /// Returns how many props were drawn as boxes. Props whose asset does not resolve or has no
    /// cells are skipped and not counted.
    /// </summary>
    private int AddPlacedProps(SettlementLayout layout, Func<int> spent, Action<int, int> takeBack)
    {
        int drawn = 0;
        for (int i = 0; i < layout.Props.Count; i++)
        {
            var p = layout.Props[i];
            var asset = BuildingDesign.ResolveAsset(p.AssetId);
            if (asset is not { Cells.Count: > 0 }) continue;
            // Full models while the panel budget holds, keeping room for a box for every prop
            // still to come; past that, each prop is a solid box of its size and main colour.
            if (drawn == 0)
            {
                int mark = _facets.Count;
                int spentBefore = spent();
                AddPropModel(p.AssetId, p.X + 0.5f, 0f, p.Z + 0.5f, p.Rotation, 1f);
                int reserve = (layout.Props.Count - i - 1) * 3;
                if (spent() + reserve <= PlaneBudget) continue;
                takeBack(mark, spentBefore);
            }
            (float w, float h, float d) = PropExtent(asset, p.Rotation);
            AddSolidBox(p.X + 0.5f - w * 0.5f, 0f, p.Z + 0.5f - d * 0.5f, w, h, d,
                PropColour(asset));
            drawn++;
        }
        return drawn;
    }

    /// <summary>Overall size of a placed prop, turned for its rotation - so a box around a footprint
    /// that is not square still sits under the model (which is drawn rotated too).</summary>
    private static (float W, float H, float D) PropExtent(AssetBlueprint asset, int rotation)
    {
        // Bounding box of the cells in unrotated asset space, scaled by MinPitch.
        int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
        int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
        foreach (var c in asset.Cells)
        {
            minX = Math.Min(minX, c.X); maxX = Math.Max(maxX, c.X);
            minY = Math.Min(minY, c.Y); maxY = Math.Max(maxY, c.Y);
            minZ = Math.Min(minZ, c.Z); maxZ = Math.Max(maxZ, c.Z);
        }
        float sx = (maxX - minX + 1) * MinPitch;
        float sy = (maxY - minY + 1) * MinPitch;
        float sz = (maxZ - minZ + 1) * MinPitch;
        // Odd quarter turns swap width and depth: cells spanning x 0..3 and z 0..1 give 4 by 2
        // cells, and rotation 1 returns 2 cells wide and 4 deep.
        return (rotation & 1) == 1 ? (sz, sy, sx) : (sx, sy, sz);
    }

    /// <summary>The prop's main colour, for the low-budget box: its most common block.</summary>
    private static Vector4 PropColour(AssetBlueprint asset)
    {
        // On equal counts the block that appears first in Cells wins, since GroupBy keeps
        // first-appearance order and OrderByDescending is stable. First throws on no cells;
        // AddPlacedProps skips those assets.
        BlockType top = asset.Cells.GroupBy(c => c.Block)
            .OrderByDescending(g => g.Count()).First().Key;
        var c = Blocks.Palette[(byte)top];
        return new Vector4(c.X, c.Y, c.Z, 1f);
    }

    /// <summary>An axis-aligned box, walls shaded like the world's.</summary>
    private void AddSolidBox(float x, float y, float z, float w, float h, float d, Vector4 fill)
    {
        // Corner index bits pick the far side per axis: bit 0 for x, bit 1 for y, bit 2 for z, so
        // index 5 is (x+w, y, z+d).
        Span<Vector3> v = stackalloc Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = ToView(new Vector3(
                x + ((i & 1) == 0 ? 0f : w),
                y + ((i & 2) == 0 ? 0f : h),
                z + ((i & 4) == 0 ? 0f : d)));
        foreach (var (dir, a, b, c, e) in CellFaces)
        {
            // Faces turned away from the viewer, or nearly edge-on, are dropped.
            if (RotateDir(dir).Z <= 0.02f) continue;
            float shade = FaceShade(dir);
            // The depth key is the summed view Z of the four corners times MinPitch, the same form
            // AddPropModel uses.
            _facets.Add(new Facet((v[a].Z + v[b].Z + v[c].Z + v[e].Z) * MinPitch,
                new[] { Project(v[a]), Project(v[b]), Project(v[c]), Project(v[e]) },
                new Vector4(fill.X * shade, fill.Y * shade, fill.Z * shade, fill.W),
                false, null, null));
        }
    }

    /// <summary>The visible surface of a fixture, as walls: every panel where the asset meets the
    /// outside, coplanar cells of one colour merged into one rectangle. Returns the panels, in
    /// asset-local cells, and the size of the cell box they came out of.</summary>
    private (PropPanel[] Panels, Vector3 Size) PropSurface(AssetBlueprint asset, int rotation)
    {
        var key = (asset.Id, rotation & 3);
        // A hit counts only if the cached blueprint is the same instance, so a different blueprint
        // under the same id and turn is rebuilt.
        if (_propSurfaces.TryGetValue(key, out var hit) && ReferenceEquals(hit.Asset, asset))
            return (hit.Panels, hit.Size);

        var occupied = new Dictionary<(int X, int Y, int Z), BlockType>(asset.Cells.Count);
        foreach (var c in asset.Cells)
        {
            // Quarter turns about the asset origin in x and z, e.g. rotation 1 maps cell (2,0) to
            // (0,2).
            var (rx, rz) = (rotation & 3) switch
            {
                1 => (-c.Z, c.X),
                2 => (-c.X, -c.Z),
                3 => (c.Z, -c.X),
                _ => (c.X, c.Z),
            };
            occupied[(rx, c.Y, rz)] = c.Block;
        }
        int x0 = int.MaxValue, y0 = int.MaxValue, z0 = int.MaxValue;
        int x1 = int.MinValue, y1 = int.MinValue, z1 = int.MinValue;
        foreach (var (x, y, z) in occupied.Keys)
        {
            x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
            y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            z0 = Math.Min(z0, z); z1 = Math.Max(z1, z);
        }
        // Bounding box of the rotated cells; lo becomes the zero of the panel coordinates, so
        // corners run from 0 to size.
        var size = new[] { x1 - x0 + 1, y1 - y0 + 1, z1 - z0 + 1 };
        var lo = new[] { x0, y0, z0 };
        var panels = new List<PropPanel>();

        // For each axis and each of its two facings, every layer k gets a mask over the other two
        // axes a and b, holding the block of each exposed face on that plane.
        for (int axis = 0; axis < 3; axis++)
        {
            int a = (axis + 1) % 3, b = (axis + 2) % 3;
            int na = size[a], nb = size[b];
            var mask = new BlockType?[na * nb];
            for (int s = -1; s <= 1; s += 2)
            {
                var normal = Vector3.Zero;
                normal[axis] = s;
                for (int k = 0; k < size[axis]; k++)
                {
                    Array.Clear(mask);
                    bool any = false;
                    for (int u = 0; u < na; u++)
                        for (int v = 0; v < nb; v++)
                        {
                            var q = new int[3];
                            q[axis] = lo[axis] + k; q[a] = lo[a] + u; q[b] = lo[b] + v;
                            if (!occupied.TryGetValue((q[0], q[1], q[2]), out var block)) continue;
                            // Steps to the neighbour on the facing side; a face is exposed only if
                            // that neighbour is empty.
                            q[axis] += s;
                            // Towards another cell of the asset there is no wall.
                            if (occupied.ContainsKey((q[0], q[1], q[2]))) continue;
                            mask[u * nb + v] = block;
                            any = true;
                        }
                    if (!any) continue;

                    // Positive-facing walls sit on the far side of their layer: layer 2 facing
                    // +axis lies on plane 3.
                    float plane = k + (s > 0 ? 1f : 0f);
                    // Asset-local - the draw multiplies by MinPitch when it places the piece.
                    Vector3 Corner(float cu, float cv)
                    {
                        var p = Vector3.Zero;
                        p[axis] = plane; p[a] = cu; p[b] = cv;
                        return p;
                    }
                    for (int u = 0; u < na; u++)
                        for (int v = 0; v < nb; v++)
                        {
                            var t0 = mask[u * nb + v];
                            if (t0 is not { } block) continue;
                            // Greedy merge: extend along v while the block matches, then add rows
                            // along u while the whole run matches, each capped at 8, so a panel is
                            // at most 8 by 8 cells. A uniform strip of 10 becomes panels of 8 and
                            // 2.
                            int w = 1;
                            while (v + w < nb && w < 8 && mask[u * nb + v + w] == block) w++;
                            int h = 1;
                            while (u + h < na && h < 8)
                            {
                                bool rowMatches = true;
                                for (int i = 0; i < w && rowMatches; i++)
                                    rowMatches = mask[(u + h) * nb + v + i] == block;
                                if (!rowMatches) break;
                                h++;
                            }
                            // Consumed mask cells are cleared so no later panel covers them again.
                            for (int i = 0; i < h; i++)
                                for (int j = 0; j < w; j++)
                                    mask[(u + i) * nb + v + j] = null;
                            panels.Add(new PropPanel(
                                Corner(u, v), Corner(u + h, v),
                                Corner(u + h, v + w), Corner(u, v + w),
                                normal, block));
                        }
                }
            }
        }
        var result = (panels.ToArray(), new Vector3(size[0], size[1], size[2]));
        // The blueprint instance is stored beside the panels for the identity check above.
        _propSurfaces[key] = (asset, result.Item1, result.Item2);
        return result;
    }

    /// <summary>
    /// How many panels a prop's surface has, and how many cells of surface each facing and block
    /// covers.
    /// </summary>
    internal (int Panels, Dictionary<(Vector3 Normal, BlockType Block), int> Quads) PropSurfaceForChecks(
        AssetBlueprint asset, int rotation)
    {
        var panels = PropSurface(asset, rotation).Panels;
        var quads = new Dictionary<(Vector3, BlockType), int>();
        foreach (var p in panels)
        {
            var key = (p.Normal, p.Block);
            // Area is the two edge lengths, B-A along u and D-A along v, rounded, so a 3 by 2
            // panel adds 6 cells under its facing and block.
            quads[key] = quads.GetValueOrDefault(key) +
                (int)MathF.Round((p.B - p.A).Length() * (p.D - p.A).Length());
        }
        return (panels.Length, quads);
    }

    // One placed fixture, solid: its merged surface (PropSurface), scaled from asset-local cells
    // by MinPitch and centred on (cx, cz).
    private void AddPropModel(string assetId, float cx, float baseY, float cz, int rotation, float alpha)
    {
        var asset = BuildingDesign.ResolveAsset(assetId);
        if (asset is not { Cells.Count: > 0 }) return;
        var (panels, size) = PropSurface(asset, rotation);
        // Centres the rotated cell box on (cx, cz): a piece 3 cells wide starts 1.5 cells left of
        // cx. The base sits at baseY.
        var origin = new Vector3(cx - size.X * MinPitch * 0.5f, baseY, cz - size.Z * MinPitch * 0.5f);
        foreach (var p in panels)
        {
            // Cull threshold is exactly zero here, where boxes use 0.02.
            if (RotateDir(p.Normal).Z <= 0f) continue;
            var a = ToView(origin + p.A * MinPitch);
            var b = ToView(origin + p.B * MinPitch);
            var c = ToView(origin + p.C * MinPitch);
            var d = ToView(origin + p.D * MinPitch);
            var col = Blocks.Palette[(byte)p.Block];
            float shade = FaceShade(p.Normal);
            _facets.Add(new Facet((a.Z + b.Z + c.Z + d.Z) * MinPitch,
                new[] { Project(a), Project(b), Project(c), Project(d) },
                new Vector4(col.X * shade, col.Y * shade, col.Z * shade, alpha),
                false, null, null));
        }
    }

    /// <summary>
    /// Chests and ores are never offered. A click on the dimmed backdrop closes the picker; a click
    /// on a cell takes that asset in hand and closes it.
    /// </summary>
    private void DrawPropPicker(int width, int height)
    {
        if (Assets == null) { _pickingProp = false; return; }
        var assets = Assets.All.Where(a => !a.IsChest && !a.IsOre && AssetCatalogue.Matches(a, _propFilter)).ToList();
        _w.Dimmer(width, height);
        _w.Hot(0, 0, width, height, () => _pickingProp = false);
        float px = GmTools.PanelW - 32f, py = GmTools.PanelH - 32f;
        float left = GmTools.PanelX + GmTools.Origin(width) + 16f, top = GmTools.PanelY + 16f;
        _w.Frame(left, top, px, py);
        _w.LabelCentred(left + px * 0.5f, top + 10f, 3, "CHOOSE A PIECE FOR THE VILLAGE", Widgets.White);
        Icons.Draw(_w.Ui, Icon.Furniture, left + 12f, top + 12f, 14f, Widgets.Dim);
        float fx = left + 12f, fy = top + 34f;
        foreach (var cat in AssetCatalogue.Categories.Where(c => c != "CHESTS"))
        {
            float fw = 24f + BitmapFont.Measure(cat, 2);
            // Category buttons wrap to a new row 26 pixels down when the next would pass the
            // frame's right edge; picking one resets the scroll.
            if (fx + fw > left + px - 12f) { fx = left + 12f; fy += 26f; }
            var captured = cat;
            _w.Button(fx, fy, fw, 24f, cat, () => { _propFilter = captured; _propScroll = 0; }, _propFilter == cat ? Widgets.AccentSelect : Widgets.PanelLight);
            fx += fw + 6f;
        }
        // Cells are 96 wide on a 106 pitch, at least one column: 530 pixels of inner width gives 5
        // columns, and gx centres the grid.
        int cols = Math.Max(1, (int)((px - 24f) / 106f));
        float gx = left + (px - cols * 106f + 10f) * 0.5f;
        float ty = fy + 32f;
        int rows = Math.Max(1, (int)((top + py - 36f - ty) / 122f));
        // Rows are rounded up and the scroll is clamped so the last page stays full: 23 pieces in
        // 5 columns are 5 rows, so with 3 visible the scroll runs 0..2.
        int total = (assets.Count + cols - 1) / cols;
        _propScroll = Math.Clamp(_propScroll, 0, Math.Max(0, total - rows));
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                int i = (_propScroll + r) * cols + c;
                // Only the column loop breaks, but every later row is past the end as well.
                if (i >= assets.Count) break;
                var asset = assets[i];
                float cx = gx + c * 106f, cy = ty + r * 122f;
                bool held = asset.Id == _heldProp;
                bool hot = _w.Hovered(cx, cy, 96f, 112f);
                _w.Ui.Rect(cx, cy, 96f, 112f, held ? Widgets.AccentSelect : hot ? Widgets.AccentWash : Widgets.Panel);
                _w.Ui.RectOutline(cx, cy, 96f, 112f, 1f,
                    (held || hot) ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
                AssetThumbnail.Draw(_w, asset, cx + 6f, cy + 4f, 84f);
                // Falls back to the id when the name is empty, upper-cased and cut to 15
                // characters.
                string name = (asset.Name.Length > 0 ? asset.Name : asset.Id).ToUpperInvariant();
                if (name.Length > 15) name = name[..15];
                _w.LabelCentred(cx + 48f, cy + 96f + 2f, 1, name, Widgets.Dim);
                string id = asset.Id;
                _w.Hot(cx, cy, 96f, 112f, () => { _heldProp = id; _placingProps = true; _pickingProp = false; });
            }
        _w.LabelCentred(left + px * 0.5f, top + py - 24f, 1,
            $"{assets.Count} PIECES - WHEEL SCROLLS - CLICK OUTSIDE TO CLOSE", Widgets.Dim);
    }
}
