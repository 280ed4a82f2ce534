namespace Belnozo.Core;

using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

/// <summary>The pieces one places on the land: the shelf of pieces the bag holds, the piece in hand
/// with its facing, and putting pieces down on the homestead and lifting them again. Every placement
/// is checked against the rules before it is kept.</summary>
internal sealed partial class HomesteadScreen
{
    /// <summary>The middle panel's own parts: the shelf of pieces the bag holds, and the piece in hand
    /// with the facing being chosen.</summary>
    private void PropPanel(EditPanel panel)
    {
        var shelf = ShelfNow();
        var px = panel.LibX;
        GmTools.Heading(_w, px, GmTools.HeadY, 420f, "YOUR PIECES",
            shelf.Count == 1 ? "1 KIND" : $"{shelf.Count} KINDS");
        GmTools.Search(_w, px, GmTools.SearchY, 420f, ShelfFilters[_shelfFilter], shelf.Count.ToString(),
            CycleShelfFilter);
        GmTools.ListGround(_w, px, GmTools.ListY, 420f, GmTools.ListH);
        // Rows are 28 units tall, so this is how many whole rows fit the list.
        var visibleRows = (int)(GmTools.ListH / 28f);
        // The top row can go no lower than the count less a full page, and never below zero, so a
        // shrinking shelf never leaves the list scrolled past its end.
        _shelfScroll = Math.Clamp(_shelfScroll, 0, Math.Max(0, shelf.Count - visibleRows));
        if (shelf.Count == 0)
        {
            _w.Label(px + 14f, GmTools.ListY + 14f, 1, "YOUR BAG HOLDS NO PIECE TO PUT DOWN", Widgets.Dim);
            _w.Label(px + 14f, GmTools.ListY + 32f, 1, "FURNISHINGS MADE AT A BENCH OR BOUGHT COME HERE", Widgets.Dim);
        }

        var rowY = GmTools.ListY;
        for (var i = _shelfScroll; i < Math.Min(shelf.Count, _shelfScroll + visibleRows); i++)
        {
            var entry = shelf[i];
            var on = string.Equals(entry.Id, _propChosen, StringComparison.OrdinalIgnoreCase);
            // A copy for the click handler, so each row's click names its own entry.
            var captured = entry;
            var hot = _w.Hovered(px, rowY, 410f, 28f);
            if (on) _w.Ui.Rect(px, rowY, 410f, 28f, Widgets.AccentSelect);
            else if (hot) _w.Ui.Rect(px, rowY, 410f, 28f, Widgets.AccentWash);
            _w.Ui.Rect(px, rowY, 3f, 27f, on || hot
                ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
            _w.Ui.Rect(px, rowY + 28f - 1f, 410f, 1f, Widgets.Fade(Widgets.Border, 0.35f));
            AssetThumbnail.Draw(_w, entry.Print, px + 9f, rowY + 3f, 22f);
            var count = entry.Left == 1 ? "1 LEFT" : $"{entry.Left} LEFT";
            var countW = BitmapFont.Measure(count, 1);
            // The name gets what is left of the row after the count and its gaps, so a long name
            // is cut short rather than running into the count.
            var rw = 366f - countW - 24f;
            _w.Label(px + 40f, rowY + 7f, 2, GmTools.Fit(entry.Name.ToUpperInvariant(), 2, rw), Widgets.White);
            _w.LabelRight(px + 410f - 12f, rowY + 10f, 1, count, on ? Widgets.Accent : Widgets.Dim);
            _w.Hot(px, rowY, 410f, 28f, () => ChooseProp(captured.Id));
            rowY += 28f;
        }
        GmTools.Track(_w, px + 410f - 8f, GmTools.ListY, GmTools.ListH, visibleRows, shelf.Count, _shelfScroll);

        var fx = panel.FormX;
        var fw = panel.FormW - 10f;
        var y = GmTools.Group(_w, fx, panel.Row, fw, "THE PIECE IN HAND");
        var chosen = shelf.FirstOrDefault(e => string.Equals(e.Id, _propChosen, StringComparison.OrdinalIgnoreCase));
        if (chosen == null)
        {
            _w.Label(fx + 12f, y + 6f, 1, "CHOOSE A PIECE FROM YOUR BAG, LEFT.", Widgets.Dim);
            y += 18f;
        }
        else
        {
            y = GmTools.ReadOnly(_w, fx, y, fw, "PIECE",
                GmTools.Fit(chosen.Name.ToUpperInvariant(), 2, fw - 200f));
            // The total is what the bag still holds plus what the plan already places of this
            // piece.
            y = GmTools.ReadOnly(_w, fx, y, fw, "LEFT", chosen.Left.ToString(),
                $"OF {chosen.InBag + HomesteadOffice.PieceCounts(_editRecord.Plan).GetValueOrDefault(chosen.Id)}");
            y = GmTools.ReadOnly(_w, fx, y, fw, "ON YOUR LAND", chosen.Placed.ToString());
        }

        y = GmTools.Choice(_w, fx, y, fw, "FACING", FacingWords(_rotation),
            () => _rotation = (_rotation + 3) & 3, () => _rotation = (_rotation + 1) & 3);

        _w.Label(fx + 12f, y + 6f, 1, "CLICK THE LAND TO PUT IT DOWN.", Widgets.Dim);
        _w.Label(fx + 12f, y + 20f, 1, "RIGHT-CLICK A PIECE TO LIFT IT.", Widgets.Dim);
        _w.Label(fx + 12f, y + 34f, 1,
            "PIECES ARE WALKED THROUGH, AS A VILLAGE'S ARE.", Widgets.Dim);
        panel.Row = y + 56f;
    }

    /// <summary>
    /// Only the low two bits count, so any value maps to one of the four facings.
    /// </summary>
    private static string FacingWords(int rotation) => (rotation & 3) switch
    {
        1 => "QUARTER TURN",
        2 => "HALF TURN",
        3 => "THREE QUARTERS",
        _ => "AS DRAWN"
    };

    private void ChooseProp(string id)
    {
        _propChosen = id;
        SetTool(EditTool.Prop);
        // Clearing the cached key makes the ghost's reason be worked out again for the new piece.
        _ghostFor = null;
    }

    /// <summary>Every piece standing on this home, drawn where it stands; a click lifts it back up. A
    /// piece the rules refused is inked red, one marked to leave is faded amber.</summary>
    private void DrawProps()
    {
        var props = _work.Props;
        for (int i = 0; i < props.Count; i++)
        {
            var prop = props[i];
            if (prop == null || string.IsNullOrEmpty(prop.Asset)) continue;
            var cx = FounderX + prop.X + 0.5f;
            var cz = FounderZ + prop.Z + 0.5f;
            if (!OnScreen(cx, cz)) continue;
            var captured = prop;
            // The red ink goes only to the prop at the very index the rules last refused.
            bool failing = _failed is { Item1: PieceKind.Prop } f && f.Item2 == i;
            float alpha = prop.Suspended ? 0.4f : 1f;
            Vector4? ink = failing ? GhostRed with { W = 0.7f }
                : prop.Suspended ? new Vector4(0.84f, 0.64f, 0.25f, 0.5f) : null;
            // Below the facet budget a piece is drawn as its model; past it, as a plain box.
            if (_facets.Count < PieceDetailBudget)
            {
                PoiPieces.AddPropModel(Pieces, prop.Asset, cx, StandE(cx, cz), cz,
                    prop.Rotation & 3, alpha, () => LiftProp(captured), ink);
                continue;
            }
            // Past the detail budget a piece stands as a box over its footprint - a single cell where
            // its asset is not known - and can still be clicked back up.
            var assets = Placement().AssetOf;
            var asset = assets(prop.Asset);
            var rect = asset == null
                ? new RectI(FounderX + prop.X, FounderZ + prop.Z, FounderX + prop.X, FounderZ + prop.Z)
                : HomesteadPlacement.PropFootprint(asset, prop.Rotation, FounderX + prop.X, FounderZ + prop.Z);
            PoiPieces.AddBox(Pieces, rect.MinX, GroundE(cx, cz), rect.MinZ,
                rect.MaxX - rect.MinX + 1, 1.5f, rect.MaxZ - rect.MinZ + 1,
                new Vector4(0.62f, 0.52f, 0.38f, alpha), () => LiftProp(captured));
        }
    }

    /// <summary>Takes a piece up off this land. One that is not marked to leave goes back into the hand
    /// with its facing, ready to be set down afresh.</summary>
    private void LiftProp(PlacedProp prop)
    {
        // A piece that is no longer in the plan is left alone, so no empty undo step is taken.
        if (!_work.Props.Contains(prop)) return;
        // The snapshot comes before the removal so that undo brings the piece back.
        Snapshot();
        _work.Props.Remove(prop);
        Changed();
        // A piece marked to leave is taken up without going back into the hand.
        if (!prop.Suspended)
        {
            _propChosen = prop.Asset;
            _rotation = prop.Rotation & 3;
            SetTool(EditTool.Prop);
        }
        _ghostFor = null;
    }

    /// <summary>
    /// The plan keeps positions relative to the founder cell, so the world cell has the founder
    /// subtracted.
    /// </summary>
    private PlacedProp Candidate(int cellX, int cellZ) => new()
    {
        Asset = _propChosen,
        X = cellX - FounderX,
        Z = cellZ - FounderZ,
        Rotation = (byte)(_rotation & 3)
    };

    /// <summary>The piece in hand as a ghost under the pointer, red with its footprint edged in danger
    /// where the rules refuse it. The reason is worked out afresh only when the hover, facing, piece or
    /// plan moves.</summary>
    private void PropGhost()
    {
        if (_hover is not (int cellX, int cellZ) || _propChosen.Length == 0) return;
        var shelf = ShelfNow();
        var entry = shelf.FirstOrDefault(e => string.Equals(e.Id, _propChosen, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            _reason = "NONE OF THAT PIECE IS LEFT IN YOUR BAG";
            return;
        }
        // Any change in cell, facing, piece, plan version or context makes a fresh check;
        // otherwise the cached reason is used.
        var recheck = (cellX, cellZ, _rotation, _propChosen, _planVersion, _ctxMade);
        if (_ghostFor != recheck)
        {
            _ghostReason = _strokesFailed
                ? "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN"
                : HomesteadPlacement.CheckCandidate(IndexNow(), _work, Candidate(cellX, cellZ));
            _ghostFor = recheck;
        }
        _reason = _ghostReason;
        var cx = cellX + 0.5f;
        var cz = cellZ + 0.5f;
        PoiPieces.AddPropModel(Pieces, _propChosen, cx, StandE(cx, cz), cz,
            _rotation & 3, 0.7f, null, _ghostReason == null ? null : GhostRed with { W = 0.75f });
        var rect = HomesteadPlacement.PropFootprint(entry.Print, _rotation, cellX, cellZ);
        // The edge runs to MaxX + 1 and MaxZ + 1 so it goes round the far side of the last cell.
        EditEdge(rect.MinX, rect.MinZ, rect.MaxX + 1, rect.MaxZ + 1, 2f,
            _ghostReason == null ? GhostGreen : Widgets.DangerText);
    }

    /// <summary>A release on the land that was not a drag puts the piece in hand down.</summary>
    private void PropPointer(in EditPointer pointer, ref bool handled)
    {
        // A release that ends a drag was a camera move or a stroke, not a placement.
        if (pointer.Kind == EditPointerKind.Up && pointer.OnLand && !pointer.Dragged)
            PlaceProp(pointer.X, pointer.Z);
    }

    /// <summary>Puts the hand's piece down when the rules allow it, a refusal shown as a banner. The
    /// shelf is read afresh each time, so a second placement sees the piece the first one took.</summary>
    private bool PlaceProp(int cellX, int cellZ)
    {
        if (!EditLive || _propChosen.Length == 0)
        {
            if (EditLive) Banner("CHOOSE A PIECE FROM YOUR BAG FIRST");
            return false;
        }
        // The shelf is read again here, so a piece the last placement used up counts as gone.
        var entry = ShelfNow().FirstOrDefault(e => string.Equals(e.Id, _propChosen, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            Banner("NONE OF THAT PIECE IS LEFT IN YOUR BAG");
            return false;
        }
        var prop = Candidate(cellX, cellZ);
        if (_strokesFailed)
        {
            Banner("THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN");
            return false;
        }
        var refusal = HomesteadPlacement.CheckCandidate(IndexNow(), _work, prop);
        if (refusal != null)
        {
            Banner(refusal);
            return false;
        }
        // The snapshot is taken only after every check passes, so a refusal leaves no undo step
        // behind.
        Snapshot();
        _work.Props.Add(prop);
        Changed();
        _ghostFor = null;
        return true;
    }

    /// <summary>The shelf's entries for the checks that drive the editor the way a hand would.</summary>
    internal IReadOnlyList<(string Id, string Name, int Left)> ShelfForChecks =>
        [.. ShelfNow().Select(e => (e.Id, e.Name, e.Left))];

    /// <summary>The chosen piece, for the checks of the loop.</summary>
    internal string ChosenForChecks => _propChosen;

    /// <summary>Checks choose a piece the way the panel does.</summary>
    internal void ChooseForChecks(string id) => ChooseProp(id);

    /// <summary>Checks put the hand's piece down the way a click does.</summary>
    internal bool PlaceForChecks(int cellX, int cellZ) => PlaceProp(cellX, cellZ);

    /// <summary>Why the piece in hand cannot be put down at the hover, or null where it can - what the
    /// ghost reports.</summary>
    internal string? GhostReasonForChecks => _ghostReason;

    /// <summary>The hand's banner words - the panel's hint line.</summary>
    internal string? HintReasonForChecks => _reason;

    /// <summary>Checks lift the piece at an index of the plan's pieces, the way a right click does.</summary>
    internal void LiftForChecks(int index) => LiftProp(_work.Props[index]);

    /// <summary>The shelf's current filter word, for the checks.</summary>
    internal string ShelfFilterForChecks => ShelfFilters[_shelfFilter];

    /// <summary>Checks cycle the shelf's own word the way its button does.</summary>
    internal void CycleShelfFilterForChecks() => CycleShelfFilter();
}
