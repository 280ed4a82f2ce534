using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

internal sealed partial class HomesteadScreen
{
    private void EditKey(Key key, bool ctrl, bool shift)
    {
        if (Asked) return;             // the office decides; the keys wait
        if (_eSettling) return;
        float step = _edit.Host.Rules.V(shift ? PanBigStepBlocks : PanStepBlocks);
        switch (key)
        {
            // Masking with 3 wraps the quarter turn, so 3 steps back to 0 and the rotation stays
            // in 0..3.
            case Key.R: _rotation = (_rotation + 1) & 3; break;
            case Key.Z when ctrl: Undo(); break;
            // WASD and the arrow keys pan the view across the land.
            case Key.W or Key.Up:    Pan(View.Forward,  step); break;
            case Key.S or Key.Down:  Pan(-View.Forward, step); break;
            case Key.D or Key.Right: Pan(View.Right,    step); break;
            case Key.A or Key.Left:  Pan(-View.Right,   step); break;
            // Q and E turn the camera and T switches the look, on the real surface only.
            case Key.Q when _real: View.Turn(View.Yaw - 0.3f, View.Pitch); break;
            case Key.E when _real: View.Turn(View.Yaw + 0.3f, View.Pitch); break;
            case Key.T when _real: ToggleLook(); break;
            case Key.Escape:
                PressDone();
                break;
        }
    }

    /// <summary>
    /// Switch between the straight-down look and the side look.
    /// </summary>
    private void ToggleLook()
    {
        if (_land is null) return;
        if (_land.IsTop) _land.PerspectiveView();
        else _land.TopView();
    }

    private void Pan(Vector2 direction, float amount)
    {
        HomesteadRules rules = _edit.Host.Rules;
        var land = HomesteadPlacement.Bounds(_editRecord, rules)
                                     .Expanded(rules.V(PanMarginBlocks));
        var f = View.Focus;
        // The upper bound is MaxX + 1 because cells are inclusive and the far edge of the last
        // cell sits one past its index. The focus can never leave the land widened by the pan
        // margin.
        float x = Math.Clamp(f.X + direction.X * amount, land.MinX, land.MaxX + 1);
        float z = Math.Clamp(f.Z + direction.Y * amount, land.MinZ, land.MaxZ + 1);
        View.CentreOn(x, z, GroundE(x, z));
    }

    private void ResetEditView()
    {
        _eview.Reset();
        _eview.Zoomed(EditStartZoom);
        _land?.Reset();
    }

    private void CentreOnDesk()
    {
        int x = _editRecord.FounderX + _editRecord.Desk.X;
        int z = _editRecord.FounderZ + _editRecord.Desk.Z;
        View.CentreOn(x, z, GroundE(x, z));
    }

    private void EditScroll(float wheel)
    {
        if (Asked) return;
        // Each wheel notch scales the zoom by 1.12, so two notches give about 1.25 and a negative
        // wheel zooms out by the same factor.
        if (View.Holds(_w.Mouse)) View.Zoomed(View.Zoom * MathF.Pow(1.12f, wheel));
        else ShelfScroll(wheel);
    }

    // ---------------------------------------------------------------- pointer

    private EditPointer PointerAt(EditPointerKind kind, Vector2 screen, bool dragged)
    {
        // The ground function is cached in a field on first use so each pointer event does not
        // allocate a new delegate.
        if (LandUp && View.Holds(screen)
            && View.Unproject(screen, _groundFunc ??= GroundE, out float fx, out float fz))
            return new EditPointer(kind, screen, true, (int)MathF.Floor(fx), (int)MathF.Floor(fz), fx, fz, dragged);
        return new EditPointer(kind, screen, false, 0, 0, 0, 0, dragged);
    }

    private void EditDown(Vector2 position)
    {
        // A press while the office is asking cancels any pointer state instead of starting a drag.
        if (Asked) { CancelPointer(); return; }    // an answer is not the world's
        _edragFrom = _edragStart = position;
        _edragMoved = false;
        _edrag = EditDrag.None;
        _toolDragging = false;
        // Drag state is reset before this early exit, so a press outside the land leaves no stale
        // drag behind.
        if (_eSettling || !LandUp || !View.Holds(position)) { _w.Click(position); return; }

        var point = PointerAt(EditPointerKind.Down, position, false);
        bool drawing = false;
        if (point.OnLand) ArmedPointer(point, ref drawing);
        // A tool that starts drawing keeps the drag for itself. Otherwise the press becomes a
        // ground drag that may later turn into an orbit.
        if (drawing) _toolDragging = true;
        else _edrag = EditDrag.Ground;
    }

    private void EditMove(Vector2 position)
    {
        if (Asked) { CancelPointer(); return; }    // a held answer is cancelled
        if (LandUp && View.Holds(position))
        {
            var point = PointerAt(EditPointerKind.Move, position, _edragMoved);
            _hover = point.OnLand ? (point.X, point.Z) : null;
            if (point.OnLand && _toolDragging) { bool drawing = false; ArmedPointer(point, ref drawing); }
        }
        else _hover = null;

        if (_edrag == EditDrag.None && !_toolDragging) return;
        // Movement under five pixels still counts as a click; past it, a ground press becomes an
        // orbit for the rest of the drag.
        if (!_edragMoved && Vector2.Distance(position, _edragStart) > 5f)
        {
            _edragMoved = true;
            if (_edrag == EditDrag.Ground) _edrag = EditDrag.Orbit;
        }
        if (_edragMoved && _edrag == EditDrag.Orbit)
        {
            // With Shift held the drag pans the land instead of turning it.
            if (_land is not null
                && _realOptions?.KeyDown is { } dragHeld
                && (dragHeld(Key.ShiftLeft) || dragHeld(Key.ShiftRight)))
            {
                DragPan(position - _edragFrom);
                // The anchor moves on every pan step, so each step uses only the newest delta and
                // the pan never builds up on itself.
                _edragFrom = position;
                return;
            }
            // Horizontal motion turns the yaw faster (0.012 per pixel) than vertical motion tilts
            // the pitch (0.008 per pixel).
            View.Turn(View.Yaw + (position.X - _edragFrom.X) * 0.012f,
                      View.Pitch + (position.Y - _edragFrom.Y) * 0.008f);
        }
        _edragFrom = position;
    }

    /// <summary>
    /// Pull the land with the mouse, so the spot under the cursor stays under
    /// it. One pixel is the height of the view at the focus over the canvas
    /// height; the step into the depth is stretched by the pitch.
    /// </summary>
    private void DragPan(Vector2 delta)
    {
        if (_land is null) return;
        // One pixel in world units at the focus: the full view height there
        // (2·tan(fov/2)·distance) over the canvas height. For a 60° field, distance 100, zoom 2
        // and a 500-pixel canvas, that is about 2·0.577·50/500 ≈ 0.115 per pixel.
        float worldPerPixel = 2f * MathF.Tan(_land.FovDegrees * (MathF.PI / 180f) * 0.5f)
                              * (_land.BaseDistance / _land.Zoom)
                              / MathF.Max(1, _land.CanvasSize.Y);
        // Depth is foreshortened by the pitch, so a vertical pixel covers more ground. The floor
        // of 0.3 keeps a near-flat pitch from dividing by almost zero; at pitch 0.3 radians the
        // stretch is about 1/0.296 ≈ 3.4.
        float depthPerPixel = worldPerPixel / MathF.Max(0.3f, MathF.Sin(_land.Pitch));
        Vector2 right = _land.Right, forward = _land.Forward;
        // The x delta is negated so the land follows the cursor instead of running away from it.
        Pan(right, -delta.X * worldPerPixel);
        Pan(forward, delta.Y * depthPerPixel);
    }

    private void EditUp(Vector2 position)
    {
        if (Asked) { CancelPointer(); return; }
        // Drag state is copied and cleared before the settling check, so an early return never
        // leaves a drag armed.
        var drag = _edrag;
        bool moved = _edragMoved;
        bool toolDragging = _toolDragging;
        _edrag = EditDrag.None;
        _toolDragging = false;
        if (_eSettling || !LandUp) return;
        // A tool drag, or a press that never moved past the drag threshold,
        // releases on the land as a click.
        if (toolDragging || drag == EditDrag.Ground && !moved)
        {
            var point = PointerAt(EditPointerKind.Up, position, moved);
            if (point.OnLand) { bool drawing = false; ArmedPointer(point, ref drawing); }
        }
    }

    private void EditRightDown(Vector2 position)
    {
        if (Asked) return;             // office first
        if (_eSettling || !LandUp || !View.Holds(position)) return;
        // The right button takes the THING beneath it back, whatever it is,
        // and otherwise cancels what you are pointing with.
        if (_real ? PickAndLift(position) : _w.ClickRight(position)) return;
        var point = PointerAt(EditPointerKind.Right, position, false);
        bool drawing = false;
        if (point.OnLand) ArmedPointer(point, ref drawing);
    }

    // ---------------------------------------------------------------- drawing

    private void DrawEdit(int width, int height)
    {
        float offset = ShellEdit(width, height);
        if (_land is not null) _land.Canvas(width, height);
        else Surface.Frame();

        DrawEditHeader(width);
        DrawEditView(GmTools.ViewX + offset, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        DrawEditForm(GmTools.FormX + offset, GmTools.FormY, 408f, GmTools.FormH);
        DrawEditFoot(GmTools.LibX + offset);
    }

    /// <summary>
    /// Everything the editor paints around the view: on the real surface the
    /// panel bands around the view's cut and the panel outline; offline, the
    /// shared shell.
    /// </summary>
    private float ShellEdit(int width, int height)
    {
        if (!_real) return GmTools.Shell(_w, width, height);

        // Held draws are flushed before the bands are laid, so they paint under the panel bands
        // rather than over them.
        GmHold.Flush();
        GmTools.Layout(width, height);
        float top = GmTools.PanelY;
        float sideEnd = GmTools.ViewX, stripEnd = GmTools.ViewX + GmTools.ViewW;
        float viewEnd = GmTools.ViewY + GmTools.ViewH;
        var ui = _w.Ui;
        ui.Rect(0, top, sideEnd, height - top, Widgets.Panel);
        ui.Rect(stripEnd, top, width - stripEnd, height - top, Widgets.Panel);
        ui.Rect(sideEnd, top, stripEnd - sideEnd, GmTools.ViewY - top, Widgets.Panel);
        ui.Rect(sideEnd, viewEnd, stripEnd - sideEnd, height - viewEnd, Widgets.Panel);
        ui.RectOutline(GmTools.PanelX, GmTools.PanelY, GmTools.PanelW, GmTools.PanelH,
                       1, Widgets.Border);
        // The real surface offsets nothing, while the offline shell returns its own horizontal
        // offset for the panels.
        return 0;
    }

    /// <summary>
    /// The piece your pointer is over, outlined as a single box, so what you
    /// would remove is clear before you commit.
    /// </summary>
    private void DrawPieceHover()
    {
        if (_land is null || _edrag != EditDrag.None || _toolDragging
            || !View.Holds(_w.Mouse)) return;
        var (origin, direction) = _land.Ray(_w.Mouse);
        // Only the first two values of the pick are used. When nothing is hit, no box is drawn.
        if (_landScene.PickBox(origin, direction) is not var (min, max, _)) return;
        EditBox(min, max, Widgets.Accent);
    }

    /// <summary>
    /// The twelve edges of a box, each a thick line over a dark one, so the
    /// outline reads against any surface.
    /// </summary>
    private void EditBox(Vector3 min, Vector3 max, Vector4 colour)
    {
        // Bits 0, 1 and 2 of the index pick max over min on X, Y and Z, so indices 0..7 name the
        // eight corners.
        Vector3 Corner(int i) => new(
            (i & 1) == 0 ? min.X : max.X,
            (i & 2) == 0 ? min.Y : max.Y,
            (i & 4) == 0 ? min.Z : max.Z);
        // Pairs of corner indices: the first row holds the four edges along X (the two indices
        // differ in bit 0), the second the four along Y (bit 1), the third the four along Z (bit
        // 2). Twelve edges in all.
        ReadOnlySpan<int> edges = stackalloc[] { 0, 1, 2, 3, 4, 5, 6, 7,
                                                 0, 2, 1, 3, 4, 6, 5, 7,
                                                 0, 4, 1, 5, 2, 6, 3, 7 };
        for (int i = 0; i < edges.Length; i += 2)
        {
            var a = Corner(edges[i]);
            var b = Corner(edges[i + 1]);
            Vector2 p = View.Project(a.X, a.Y, a.Z), q = View.Project(b.X, b.Y, b.Z);
            // Edges clipped fully out of the view are skipped, not drawn.
            if (!View.Clip(ref p, ref q)) continue;
            // Thicker than the grid lines, with a dark line under it, so the
            // outline holds its shape even where the surface under it is every
            // colour at once.
            _w.Ui.Line(p, q, 4.5f, new Vector4(0.02f, 0.03f, 0.04f, 0.50f));
            _w.Ui.Line(p, q, 2f, colour);
        }
    }

    /// <summary>
    /// Lift the thing the right button is pointing at. Returns whether there
    /// was anything to lift.
    /// </summary>
    private bool PickAndLift(Vector2 position)
    {
        if (_land is null) return false;
        var (origin, direction) = _land.Ray(position);
        if (_landScene.PickRight(origin, direction) is not var (_, remove, _)) return false;
        // The pick hands back its own removal action, so this screen never needs to know what kind
        // of thing was lifted.
        remove();
        return true;
    }

    private void DrawEditHeader(int width)
    {
        // Centred with the panel, so the title and its divider move with it.
        float x = GmTools.PanelX + GmTools.Origin(width);
        float h = ForgeChrome.Height;
        _w.Ui.Rect(x, 0, GmTools.PanelW, h, Widgets.Panel);
        _w.Ui.Rect(x, h - 2, GmTools.PanelW, 2, Widgets.Accent);
        const string eyebrow = "YOUR LAND";
        _w.Label(x + 14f, (h - 21f) * 0.5f, 3, eyebrow, Widgets.White);
        // The subtitle starts after the measured width of the eyebrow at scale 3, plus a 24-pixel
        // gap.
        float right = x + 14f + BitmapFont.Measure(eyebrow, 3) + 24f;
        _w.Label(right, (h - 7f) * 0.5f, 1,
                 $"{_editRecord.Name} - NOTHING IS SPENT UNTIL YOU PRESS DONE", Widgets.Dim);
    }

    /// <summary>
    /// Where the land view sits on screen: the view, less the hint band
    /// under it.
    /// </summary>
    private (float X, float Y, float W, float H) EditViewRect() =>
        (GmTools.ViewX, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH - 40f);

    private void DrawEditView(float x, float y, float w, float h)
    {
        var session = _edit;
        DrawEditRail();
        // Live: the one island border, drawn bare - no second brass frame. Fallback
        // (no surface): the demo's own brass.
        if (_real) _w.Ui.RectOutline(x, y, w, h, 1, Widgets.Border);
        else GmTools.CanvasFrame(_w, x, y, w, h);
        var v = EditViewRect();
        View.Frame(v);
        if (!_real) Surface.Frame();

        // Before the server has given us a survey there is no ground to put the
        // land on. Say what is happening instead, over a dark cover, and draw the
        // chrome so the view does not look broken.
        if (!LandUp || _ephase == EditPhase.Surveying)
        {
            _w.Ui.Rect(v.X, v.Y, v.W, v.H, new Vector4(0.02f, 0.03f, 0.05f, _real ? 0.35f : 0.70f));
            _w.LabelCentred(v.X + v.W * 0.5f, v.Y + v.H * 0.5f - 14f, 3,
                            "SURVEYING THE LAND" + new string('.', 1 + (int)(_eclock * 2.5) % 3),
                            Widgets.White);
            _w.LabelCentred(v.X + v.W * 0.5f, v.Y + v.H * 0.5f + 20f, 1,
                            "THE ROADS NEAR YOUR LAND ARE BEING MEASURED", Widgets.Dim);
            // Counts are zeroed here so the readouts do not show the last frame's totals while the
            // land is down.
            _equadsDrawn = _efacetsDrawn = 0;
            DrawEditHint(GmTools.CanvasX, GmTools.HeadY, GmTools.CanvasW);
            return;
        }

        IHomesteadHost host = session.Host;
        HomesteadRules rules = host.Rules;
        // The facet and scene lists are rebuilt from scratch each frame, and the refusal reason is
        // cleared so only this frame's draws can set it again.
        _facets.Clear();
        _landScene.Clear();
        _reason = null;
        if (_real)
        {
            // The world pass has laid the land; this pass adds the editor's
            // overlays on top of the same geometry.
            _equadsDrawn = 0;
            DrawEditSquares(host);
            DrawDesk();
            DrawPlacedPieces();
            DrawRemovedHouses();
            ArmedGhost();           // the work in the hand, where it will land
            DrawPieceHover();       // and what the pointer is over, as a whole
            _efacetsDrawn = _landScene.Props.Count + _landScene.Houses.Count + _landScene.Quads.Count;
        }
        else
        {
            var tints = new List<PatchTint>();
            // Every square of every record gets a tint: the land being edited at alpha 0.20, the
            // others at 0.12.
            foreach (HomesteadRecord other in host.Keeper.Snapshot.Records)
                foreach (Lattice square in other.Squares)
                {
                    bool you = other.Id == _editRecord.Id;
                    var ink = other.Owner == host.Account ? EditOwnInk : Widgets.WarnText;
                    tints.Add(new(other.SquareRect(square, rules.Span),
                                  new Vector4(ink.X, ink.Y, ink.Z, you ? 0.20f : 0.12f)));
                }
            // The ground (with the road along it) is the cached patch. The
            // TINTS and fences below move every frame, so they go through the
            // no-cache path.
            _equadsDrawn = _epatch.Draw(_w.Ui, _eview, tints);
            DrawEditSquares(host);
            DrawDesk();
            DrawPlacedPieces();
            ArmedGhost();           // the outline of the piece before it is paid for
            PoiPieces.EmitFacets(_w, _facets, Clip);
            _efacetsDrawn = _facets.Count;
        }
        DrawEditHint(GmTools.CanvasX, GmTools.HeadY, GmTools.CanvasW);
        GmTools.Brackets(_w, x, y, w, h);

        float readoutX = x + 12f;
        float readoutY = y + h - 32f;
        readoutX += GmTools.Readout(_w, readoutX, readoutY,
            _hover is var (cx, cz) ? $"CELL {cx}, {cz}" : "CELL -");
        readoutX += GmTools.Readout(_w, readoutX, readoutY, $"PIECES {_work.Props.Count}");
        readoutX += GmTools.Readout(_w, readoutX, readoutY, $"UNDO {_undo.Count}");
        readoutX += GmTools.Readout(_w, readoutX, readoutY, ToolWords(_tool).Name, accent: true);

        // While the land is being built, or the office is checking it, the
        // view is held under a cover.
        if (_eBuilding)
        {
            _w.Ui.Rect(v.X, v.Y, v.W, v.H, new Vector4(0.02f, 0.03f, 0.05f, 0.55f));
            _w.LabelCentred(v.X + v.W * 0.5f, v.Y + v.H * 0.5f - 14f, 3,
                            "BUILDING" + new string('.', 1 + (int)(_eclock * 2.5) % 3),
                            Widgets.White);
            _w.LabelCentred(v.X + v.W * 0.5f, v.Y + v.H * 0.5f + 20f, 1,
                            "YOUR LAND IS BEING MADE", Widgets.Dim);
        }
        // Both covers can be up at once; the settling cover is drawn last, so it sits on top.
        if (_eAsking)
        {
            _w.Ui.Rect(v.X, v.Y, v.W, v.H, new Vector4(0.02f, 0.03f, 0.05f, 0.55f));
            _w.LabelCentred(v.X + v.W * 0.5f, v.Y + v.H * 0.5f - 14f, 3,
                            "SETTLING" + new string('.', 1 + (int)(_eclock * 2.5) % 3),
                            Widgets.White);
            _w.LabelCentred(v.X + v.W * 0.5f, v.Y + v.H * 0.5f + 20f, 1,
                            "THE LAND OFFICE IS CHECKING YOUR LAND", Widgets.Dim);
        }
    }

    /// <summary>
    /// What the hint band should say, and whether it is a warning: the survey
    /// in progress first, then a refusal, then a failed survey, then the line
    /// for the tool in hand.
    /// </summary>
    private (string text, bool warn) HintNow()
    {
        if (_ephase == EditPhase.Surveying) return ("SURVEYING THE LAND...", false);
        // The reason takes priority over a failed survey, so a refusal is never hidden by the
        // survey warning.
        if (_reason is { } reason) return (reason, true);
        // The roads around the land could not be surveyed.
        if (_strokesFailed)
            return ("THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED"
                    + " - CLOSE THIS AND OPEN IT AGAIN", true);
        // The default line names the tool in hand and the controls that
        // matter while drawing.
        return (ToolWords(_tool).Help + "  R TURNS - CTRL-Z UNDOES"
                + " - WASD MOVES THE VIEW - THE WHEEL ZOOMS", false);
    }

    private void DrawEditHint(float x, float y, float w)
    {
        var (text, warn) = HintNow();
        string line = text;
        Vector4 colour = warn ? Widgets.DangerText : Widgets.Dim;
        _w.Ui.Rect(x, y, w, 24f, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, 24f, 1, Widgets.Border);
        _w.Label(x + 12f, y + 9f, 1, GmTools.Fit(line, 1, w - 24f), colour);
    }

    private void DrawEditRail()
    {
        float x = GmTools.RailX, y = GmTools.RailY;
        GmTools.Rail(_w, x, y, GmTools.RailH);

        // Icon buttons, each lit when it is the one in use, named in words
        // under the pointer.
        int slot = 0;
        (float rx, float ry) = GmTools.RailSlot(x, y, slot++);
        GmTools.RailTool(_w, rx, ry, Icon.Map,
            new Widgets.TipText("RESET VIEW", "TURN AND ZOOM THE VIEW BACK TO WHERE IT STARTED."),
            false, ResetEditView, true);
        (rx, ry) = GmTools.RailSlot(x, y, slot++);
        GmTools.RailTool(_w, rx, ry, Icon.Equip,
            new Widgets.TipText("TO THE DESK", "PUT THE VIEW BACK ON YOUR PROPERTY DESK."),
            false, CentreOnDesk, true);
        (rx, ry) = GmTools.RailSlot(x, y, slot++);
        GmTools.RailTool(_w, rx, ry, Icon.Undo,
            new Widgets.TipText("UNDO", "TAKE BACK THE LAST THING YOU DID.", "CTRL-Z",
                                _undo.Count == 0 ? "NOTHING TO UNDO" : ""),
            false, Undo, _undo.Count > 0);
        // THE TWO WAYS TO LOOK AT THE LAND, named for what they ARE, each lit
        // while it is the look in use.
        if (_land is { } perspective)
        {
            (rx, ry) = GmTools.RailSlot(x, y, slot++);
            GmTools.RailTool(_w, rx, ry, Icon.Floor,
                new Widgets.TipText("TOP VIEW", "LOOK STRAIGHT DOWN ON THE LAND.", "T"),
                perspective.IsTop, perspective.TopView, true);
            (rx, ry) = GmTools.RailSlot(x, y, slot++);
            GmTools.RailTool(_w, rx, ry, Icon.Quarter,
                new Widgets.TipText("SIDE VIEW", "LOOK ACROSS THE LAND FROM ABOVE, AS A PERSON SEES IT.", "T"),
                !perspective.IsTop, perspective.PerspectiveView, true);
        }
        ++slot;  // a gap before the tools
        foreach (EditTool tool in ToolsOnTheRail())
        {
            var (label, icon, detail) = ToolWords(tool);
            // The loop variable is copied to a local so each button's lambda holds its own tool.
            EditTool captured = tool;
            (rx, ry) = GmTools.RailSlot(x, y, slot++);
            GmTools.RailTool(_w, rx, ry, icon, new Widgets.TipText(label, detail),
                _tool == tool, () => SetTool(captured));
        }

    }

    private void SetTool(EditTool tool)
    {
        _tool = tool;
        // Switching tools ends any drawing drag still held by the old one.
        _toolDragging = false;
    }

    /// <summary>
    /// The outline of every square on the map: yours in your own ink, everyone
    /// else's in warning ink, and the land being edited drawn thicker.
    /// </summary>
    private void DrawEditSquares(IHomesteadHost host)
    {
        int span = host.Rules.Span;
        foreach (HomesteadRecord record in host.Keeper.Snapshot.Records)
        {
            Vector4 ink = record.Owner == host.Account ? EditOwnInk : Widgets.WarnText;
            foreach (Lattice square in record.Squares)
            {
                RectI r = record.SquareRect(square, span);
                // Only the part in view is there to draw.
                if (!_real && _epatch is not null && (r.MaxX < _epatch.Bounds.MinX
                    || r.MinX > _epatch.Bounds.MaxX || r.MaxZ < _epatch.Bounds.MinZ
                    || r.MinZ > _epatch.Bounds.MaxZ)) continue;
                if (_real && !SquareNearCanvas(r)) continue;
                // No fill: the land showing through is the answer. The OUTLINE
                // says whose square it is.
                EditEdge(r.MinX, r.MinZ, r.MaxX + 1, r.MaxZ + 1,
                         record.Id == _editRecord.Id ? 2.5f : 1.5f, ink);
            }
        }
    }

    /// <summary>
    /// Whether a square is on or near the view. Its four corners are projected
    /// onto the ground and their screen bounds checked against the viewport,
    /// widened by a margin. Corners, not the centre, because a square can
    /// straddle the edge with its centre outside.
    /// </summary>
    internal bool SquareNearCanvas(RectI r)
    {
        var (vx, vy, vw, vh) = View.Viewport;
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        foreach (var (cx, cz) in new (int, int)[]
                 { (r.MinX, r.MinZ), (r.MaxX + 1, r.MinZ),
                   (r.MinX, r.MaxZ + 1), (r.MaxX + 1, r.MaxZ + 1) })
        {
            Vector2 at = OnLandE(cx, cz);
            // Behind the camera: keep the square rather than guess where it is.
            if (float.IsNaN(at.X) || float.IsNaN(at.Y)) return true;
            minX = MathF.Min(minX, at.X); maxX = MathF.Max(maxX, at.X);
            minY = MathF.Min(minY, at.Y); maxY = MathF.Max(maxY, at.Y);
        }
        // The 120-pixel margin keeps squares just off screen, so outlines do not pop in at the
        // edges.
        return maxX >= vx - 120f && minX <= vx + vw + 120f
               && maxY >= vy - 120f && minY <= vy + vh + 120f;
    }


    /// <summary>
    /// A cell point lifted to where the ground is, on screen.
    /// </summary>
    private Vector2 OnLandE(float x, float z, float lift = 0f) =>
        View.Project(x, GroundE(x, z) + lift, z);

    /// <summary>
    /// Where a player actually STANDS at this point: the first air cell at or
    /// above the ground, which for a point under a house is the roof.
    /// </summary>
    private float StandE(float x, float z)
    {
        float ground = GroundE(x, z);
        if (!_real) return ground;
        var test = _realOptions?.Solid;
        // Without a solid-cell test there is nothing to climb through, so the bare ground height
        // is used.
        if (test is null) return ground;
        // From the ground up: the first air cell is the deck. At most eight
        // cells up, so the loop always ends.
        int cx = (int)MathF.Floor(x), cz = (int)MathF.Floor(z);
        // The climb starts at the cell holding the ground height, truncated toward zero.
        int air = (int)ground;
        // The climb stops at eight cells above the ground even if every cell is solid, so a deep
        // stack returns ground plus eight rather than the true top.
        for (int up = (int)ground + 8; air < up && test(cx, air, cz); air++) { }
        return air;
    }

    /// <summary>
    /// The ground column height at a cell, or zero where nothing is cached.
    /// </summary>
    private float ColumnE(int x, int z) => _ground?.Column(x, z) ?? 0f;

    /// <summary>
    /// Wash a rectangle of the real land with an ink.
    /// </summary>
    private void WashLandReal(float x0, float z0, float x1, float z1, Vector4 ink)
    {
        if (_ground is null) return;
        _landScene.WashRect(
            _columnFunc ??= ColumnE, _ground.Version, x0, z0, x1, z1, ink,
            0.07f);
    }


    /// <summary>
    /// Wash, in removed ink, the cells that were laid but are no longer in the
    /// work, so the player sees what comes down.
    /// </summary>
    private void WashRemoved(
        IReadOnlyList<CellRun> laid, IReadOnlyList<CellRun> working)
    {
        // With nothing laid, nothing can have come down.
        if (!_real || laid.Count == 0) return;
        int originX = FounderX, originZ = FounderZ;
        var placed = RunSet.FromRuns(laid, originX, originZ);
        var kept = RunSet.FromRuns(working, originX, originZ);
        var gone = new List<CellRun>();
        // Laid runs minus kept runs gives the removed cells; the added side of the difference is
        // thrown away.
        RunSet.Difference(placed, kept, gone, new List<CellRun>());
        foreach (CellRun run in gone)
            WashLandReal(run.X0, run.Z, run.X0 + run.Len, run.Z + 1, RemovedInk);
    }


    /// <summary>
    /// What counts as the land the editor can draw. Offline that is the cached
    /// patch's bounds; otherwise the land's own bounds, widened.
    /// </summary>
    private RectI EditLandBounds()
    {
        if (!_real && _epatch is not null) return _epatch.Bounds;
        HomesteadRules rules = _edit.Host.Rules;
        return HomesteadPlacement.Bounds(_editRecord, rules)
                                 .Expanded(rules.V(100));
    }

    // ---------------------- the elevation the view actually shows -------

    /// <summary>
    /// The surface the view draws at a point: the cached ground on the real
    /// surface, the patch's height offline, zero where neither has it.
    /// </summary>
    private float GroundE(float x, float z)
    {
        if (!_real) return _epatch?.HeightAt(x, z) ?? 0f;
        return _ground?.Top(x, z) ?? 0f;
    }



    /// <summary>
    /// A line drawn ON the ground, in steps so it follows the surface.
    /// <paramref name="lift"/> sits it slightly proud of the surface.
    /// </summary>
    private void EditLine(float ax, float az, float bx, float bz,
        float thickness, Vector4 colour, float lift = 0.6f)
    {
        // One step per ten cells of length, held to between 1 and 64. For example, a 35-cell edge
        // gets 3 steps, so it follows the ground without wasting segments.
        int steps = Math.Clamp((int)(MathF.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az)) / 10f),
                               1, 64);
        var previous = OnLandE(ax, az, lift);
        for (int i = 1; i <= steps; i++)
        {
            float f = (float)i / steps;
            var next = OnLandE(ax + (bx - ax) * f, az + (bz - az) * f, lift);
            var a = previous; var b = next;
            if (View.Clip(ref a, ref b))
            {
                if (_real)
                {
                    // A dark line under the coat, so it reads against the world.
                    _w.Ui.Line(a, b, thickness + 2.5f,
                        new Vector4(0.02f, 0.03f, 0.04f, 0.55f));
                    // The ghost's faint green is too faint on the world; draw it
                    // brighter here.
                    if (colour == GhostGreen) colour = new Vector4(0.62f, 1f, 0.76f, 1f);
                }
                _w.Ui.Line(a, b, thickness, colour);
            }
            previous = next;
        }
    }

    /// <summary>
    /// Four land edges around a rectangle of cells, cell aligned.
    /// </summary>
    private void EditEdge(float x0, float z0, float x1, float z1,
        float thickness, Vector4 colour)
    {
        EditLine(x0, z0, x1, z0, thickness, colour);
        EditLine(x1, z0, x1, z1, thickness, colour);
        EditLine(x1, z1, x0, z1, thickness, colour);
        EditLine(x0, z1, x0, z0, thickness, colour);
    }

}
