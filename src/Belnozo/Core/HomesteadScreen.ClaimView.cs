using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// Stage one of claiming a homestead: FIND the land.
///
/// The one idea this whole aspect is in: the player finds the land, they do
/// not read about it. A failure is therefore never a list of what is wrong -
/// it is the square TURNED RED, with a line from it to the thing that broke
/// it, and the line saying by how much it would have to move.
internal sealed partial class HomesteadScreen
{
    private void DrawClaimHeader(int width)
    {
        var x = GmTools.PanelX + GmTools.Origin(width);
        var h = ForgeChrome.Height;
        _w.Ui.Rect(x, 0f, GmTools.PanelW, h, Widgets.Panel);
        _w.Ui.Rect(x, h - 2f, GmTools.PanelW, 2f, Widgets.Accent);
        var host = _claim.Host;

        const string title = "CLAIM LAND";
        // The font is 7 pixels high per scale step, so at scale 3 the title is 21 high and (h -
        // 21) / 2 centres it in the bar.
        _w.Label(x + 14f, (h - 7f * 3) * 0.5f, 3, title, Widgets.White);
        var tx = x + 14f + BitmapFont.Measure(title, 3) + 24f;
        // Scale 1 is 7 pixels high, centred the same way.
        _w.Label(tx, (h - 7f) * 0.5f, 1,
            $"A {host.Rules.SquareBlocks} X {host.Rules.SquareBlocks} BLOCK SQUARE OF THE WILD - ONE DEED A SQUARE", Widgets.Dim);
    }

    /// The colour a thing that keeps land out is known by, the same in the
    /// picture and in the key.
    private static Vector4 InkOf(OffenderKind kind)
    {
        // Kinds without a case, and any added later, fall to Dim.
        switch (kind)
        {
            case OffenderKind.Village:
                return VillageInk;
            case OffenderKind.Poi:
                return Widgets.WarnText;
            case OffenderKind.Dungeon:
                return TunnelInk;
            case OffenderKind.Road:
            case OffenderKind.Bridge:
                return RoadInk;
            case OffenderKind.Tunnel:
                return TunnelInk;
            case OffenderKind.Story:
                return StoryInk;
            case OffenderKind.Travel:
            case OffenderKind.Instance:
                return TunnelInk;
            default:
                return Widgets.Dim;
        }
    }

    // -- the land, in the picture the player is working from ----

    /// The height under the homestead's own floor rather than under the GM's
    /// feet, so the wire travels with the right of WAY rather than with the
    /// march beneath whoever is standing inside it.
    private Vector2 OnLand(float x, float z, float lift = 0f) =>
        _view.Project(x, (_patch?.HeightAt(x, z) ?? 0f) + lift, z);

    /// A line laid ALONG the sampled ground. A straight chord between two far
    /// corners leaves the ground whenever the land between them rises and
    /// falls, which reads as wire floating rather than as a name on a square.
    /// One segment every few blocks is cheap and sits on the cliff and runs
    /// over the water instead.
    private void Draped(float ax, float az, float bx, float bz, float thickness, Vector4 colour, float lift = 0.6f)
    {
        // One segment per ten blocks of run, kept between 1 and 64: a 35-block edge gets 3
        // segments, a 1000-block one stops at 64, and a zero-length line still draws one.
        int steps = Math.Clamp((int)(MathF.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az)) / 10f), 1, 64);
        var prev = OnLand(ax, az, lift);
        for (int i = 1; i <= steps; i++)
        {
            float t = i / (float)steps;
            var cur = OnLand(ax + (bx - ax) * t, az + (bz - az) * t, lift);
            var shown = prev;
            var to = cur;
            // Clip works on the copies, so prev keeps the unclipped projected point and the next
            // segment starts from where the ground really is.
            if (_view.Clip(ref shown, ref to)) _w.Ui.Line(shown, to, thickness, colour);
            prev = cur;
        }
    }

    /// Whether a box of land lies anywhere near the picture. Drawing only the
    /// land in view is the same decision the TERRAIN makes.
    private bool OnPatch(SquareBox box)
    {
        // Inclusive on every side, so a box just touching the patch edge still counts as near.
        return _patch != null
            && box.MaxX >= _patch.Bounds.MinX && box.MinX <= _patch.Bounds.MaxX
            && box.MaxZ >= _patch.Bounds.MinZ && box.MinZ <= _patch.Bounds.MaxZ;
    }

    /// A single point, for the lines that join two of them.
    private bool InPatch(float x, float z, float pad = 0f) =>
        _patch != null && x >= _patch.Bounds.MinX - pad && x <= _patch.Bounds.MaxX + pad
        && z >= _patch.Bounds.MinZ - pad && z <= _patch.Bounds.MaxZ + pad;

    /// A shape, in the colour a thing of its kind is known by. A keep-out is
    /// not a house's line on a map - it is drawn in the colour of the thing
    /// in the way, so a village reads as a village and a road as a road.
    private void DrawShape(KeepOutShape shape, float thickness, Vector4 colour)
    {
        switch (shape.Type)
        {
            case KeepOutKind.Rect:
            {
                var b = shape.Bounds;
                Draped((float)b.MinX, (float)b.MinZ, (float)b.MaxX, (float)b.MinZ, thickness, colour);
                Draped((float)b.MaxX, (float)b.MinZ, (float)b.MaxX, (float)b.MaxZ, thickness, colour);
                Draped((float)b.MaxX, (float)b.MaxZ, (float)b.MinX, (float)b.MaxZ, thickness, colour);
                Draped((float)b.MinX, (float)b.MaxZ, (float)b.MinX, (float)b.MinZ, thickness, colour);
                break;
            }
            case KeepOutKind.Disc:
            {
                // A disc is a place - a centre and a radius.
                const int segs = 40;
                // Starts at angle zero. The last step lands on 2π, back at the start, so the 40
                // chords close the ring.
                float px = (float)(shape.CentreX + shape.Radius), pz = (float)shape.CentreZ;
                for (int i = 1; i <= segs; i++)
                {
                    float t = i * (MathF.PI * 2f) / segs;
                    float cx = (float)(shape.CentreX + Math.Cos(t) * shape.Radius);
                    float cz = (float)(shape.CentreZ + Math.Sin(t) * shape.Radius);
                    Draped(px, pz, cx, cz, thickness, colour);
                    px = cx; pz = cz;
                }
                break;
            }
            case KeepOutKind.Stroke:
            case KeepOutKind.Polygon:
            {
                var pts = shape.Points;
                int n = pts.Count;
                // Fewer than two points give no edge to draw.
                if (n < 2) break;
                // A polygon has one edge per point, the last joining back to the first through the
                // modulo. A stroke has one fewer and stays open.
                int edges = shape.Type == KeepOutKind.Polygon ? n : n - 1;
                for (int i = 0; i < edges; i++)
                {
                    var a = pts[i];
                    var b = pts[(i + 1) % n];
                    // An edge is skipped only when both ends lie more than 48 blocks outside the
                    // patch.
                    if (!InPatch(a.X, a.Y, 48f) && !InPatch(b.X, b.Y, 48f)) continue;
                    Draped(a.X, a.Y, b.X, b.Y, thickness, colour);
                }
                break;
            }
        }
    }

    /// WHO and WHAT the land is reserved for - villages, places, roads,
    /// bridges, tunnels, the story's country and this world's own travel and
    /// dungeon lines - is each something the world deliberately put on the
    /// ground, so it draws as itself in its own colour.
    ///
    /// WHICH ones are drawn is the thing that makes the picture understandable:
    /// the ones the land being judged would FAULT have their own red shape on
    /// top, and are left out here so the same wall is not drawn twice and in
    /// two colours.
    private void DrawKeepOuts(Judgement? judged)
    {
        if (_scene == null) return;
        // Matched by reference, so only the very shape objects named by an offender are held back;
        // another shape with the same values still draws in its own colour.
        var faulted = new HashSet<KeepOutShape>(ReferenceEqualityComparer.Instance);
        // With no judgement or no wild result the set stays empty and every keep-out draws in its
        // kind's colour.
        foreach (var o in judged?.Wild?.Offenders ?? Array.Empty<Offender>())
            if (o.Shape is not null) faulted.Add(o.Shape);
        foreach (var ko in _scene.KeepOuts)
        {
            var shape = ko.Shape;
            if (faulted.Contains(shape)) continue;
            if (!OnPatch(shape.Bounds)) continue;
            var ink = InkOf(ko.Kind);
            DrawShape(shape, 2f, Widgets.Fade(ink, 0.85f));
        }

        // The faults themselves, in red and thicker - the player is shown the
        // SHAPE the square is in trouble with, not just an arrow at it.
        if (judged?.Wild is not { } wild) return;
        // Drawn after the ordinary keep-outs so the red lies on top. These are not tested against
        // the patch.
        foreach (var o in wild.Offenders.Where(o => o.Shape is not null))
            DrawShape(o.Shape!, 3.5f, Widgets.DangerText);
    }

    private void DrawLand(IHomesteadHost host)
    {
        int span = host.Rules.Span;
        foreach (var r in host.Keeper.Snapshot.Records)
        {
            var ink = r.Owner == host.Account ? OwnInk : Widgets.WarnText;

            foreach (var lattice in r.Squares)
            {
                var rect = r.SquareRect(lattice, span);
                // _patch is non-null here because DrawClaimView returns before this call when
                // there is no patch.
                if (rect.MaxX < _patch!.Bounds.MinX || rect.MinX > _patch.Bounds.MaxX
                    || rect.MaxZ < _patch.Bounds.MinZ || rect.MinZ > _patch.Bounds.MaxZ) continue;
                // One past MaxX and MaxZ, so the outline sits on the far face of the last row of
                // blocks.
                RectEdge(rect.MinX, rect.MinZ, rect.MaxX + 1, rect.MaxZ + 1, 2f, ink);
            }
            // Labelled at the centre of the founding square: with a span of 16 that is 8 blocks in
            // on each axis.
            var p = OnLand(r.FounderX + span / 2f, r.FounderZ + span / 2f);
            if (_view.Holds(p)) _w.LabelCentred(p.X, p.Y - 6f, 1, r.Name, ink);
        }
    }

    /// Draw the four edges of a rectangle, projected once per corner so the
    /// two passes agree and the shape does not skew with the camera.
    private void RectEdge(float x0, float z0, float x1, float z1, float thickness, Vector4 colour)
    {
        // Draped, so a cliff on the line of a square's edge cannot leave the
        // edge floating over air - which is exactly where the line was and
        // therefore exactly where it was hardest to tell.
        Draped(x0, z0, x1, z0, thickness, colour);
        Draped(x1, z0, x1, z1, thickness, colour);
        Draped(x1, z1, x0, z1, thickness, colour);
        Draped(x0, z1, x0, z0, thickness, colour);
    }

    /// The square the player is placing: its footprint on the ground and its
    /// four posts, which is what makes "where will this be" a question that
    /// needs no arrow to answer.
    private void DrawSquare(HomesteadRules rules, Vector4 ink, Judgement judged)
    {
        // The far corner is Span blocks from the near one.
        float x0 = _square.MinX, z0 = _square.MinZ, x1 = x0 + rules.Span, z1 = z0 + rules.Span;
        // Thicker while it is being dragged, so the held square stands out.
        bool lifted = _drag == DragKind.Square;
        RectEdge(x0, z0, x1, z1, lifted ? 4f : 3f, ink);

        foreach (var (cx, cz) in new[] { (x0, z0), (x1, z0), (x1, z1), (x0, z1) })
        {
            var ground = OnLand(cx, cz);
            var top = OnLand(cx, cz, PostHeight);
            var a = ground; var b = top;
            // Copies again, so clipping the post cannot move the ground and top points.
            if (_view.Clip(ref a, ref b)) _w.Ui.Line(a, b, 3f, ink);
        }

        // The desk in the middle, so the postcode is readable as LAND and
        // DESK.
        var centre = OnLand((x0 + x1) * 0.5f, (z0 + z1) * 0.5f, 1f);
        if (_view.Holds(centre))
        {
            _w.Ui.Rect(centre.X - 3f, centre.Y - 3f, 6f, 6f, ink);
            _w.LabelCentred(centre.X, centre.Y + 8f, 1, "DESK", Widgets.Fade(ink, 0.9f));
        }
    }

    /// The player, because "are YOU on it" is the first question anyone asks
    /// and the picture should not make them go looking for themselves.
    private void DrawFeet(IHomesteadHost host)
    {
        var feet = OnLand(host.Feet.X, host.Feet.Z, 1f);
        // If the feet are out of view, none of the marker is drawn, not even the label.
        if (!_view.Holds(feet)) return;
        var top = OnLand(host.Feet.X, host.Feet.Z, 22f);
        _w.Ui.Line(feet, top, 2f, Widgets.Accent);
        _w.Ui.Rect(top.X - 4f, top.Y - 4f, 8f, 8f, Widgets.Accent);
        _w.LabelCentred(top.X, top.Y - 16f, 1, "YOU", Widgets.Accent);
    }

    /// The fault line: from the square to whatever broke it, and the words
    /// over it say how far wrong and how far it would have to move.
    private void DrawLeaders(Judgement? judged)
    {
        if (judged is null || judged.Checking) return;
        // The first reason in list order that has something to point at, either an offender or
        // another homestead. Reasons with neither are passed over, and with none left no line is
        // drawn.
        var worst = judged.Reasons.FirstOrDefault(r =>
            r.Offender is not null || (r.Ledger is { OtherHomestead: not null }));
        if (worst is null) return;

        Vector2 onOffender, onSquare;
        string measure;
        if (worst.Offender is { } o)
        {
            onOffender = o.OnShape; onSquare = o.OnSquare;
            // Water shows the other part of Percent: a Percent of 70 reads "30% WET".
            measure = o.IsKeepOut ? $"{o.Gap} / {o.Needed}"
                : o.Kind == OffenderKind.Water ? $"{100 - o.Percent}% WET" : "";
        }
        else
        {
            var l = worst.Ledger!;
            onOffender = l.OnOther; onSquare = l.OnSquare;
            // A ledger reason with no required distance gets the line but no words. N0 groups
            // thousands, so 1250 shows as "1,250".
            measure = l.Needed > 0 ? $"{l.Gap:N0} / {l.Needed:N0}" : "";
        }

        // Only a line that has somewhere to go is worth drawing - a fault that
        // is on the square's own edge against nothing would be a red mark
        // sitting on the outline for no reason the player could read.
        float gap = onOffender.X - onSquare.X, dz = onOffender.Y - onSquare.Y;
        // The line needs the two points more than one block apart. The end markers below are drawn
        // either way.
        bool separated = MathF.Sqrt(gap * gap + dz * dz) > 1f;
        if (separated)
            Draped(onSquare.X, onSquare.Y, onOffender.X, onOffender.Y, 2.5f, Widgets.DangerText, 2f);

        var a = OnLand(onSquare.X, onSquare.Y, 2f);
        var b = OnLand(onOffender.X, onOffender.Y, 2f);
        foreach (var p in new[] { a, b })
            if (_view.Holds(p)) _w.Ui.Rect(p.X - 3f, p.Y - 3f, 6f, 6f, Widgets.DangerText);

        if (measure.Length == 0) return;
        // The words sit 14 pixels above the midpoint so they do not cover the line.
        var mid = (a + b) * 0.5f - new Vector2(0, 14);
        if (!_view.Holds(mid)) return;
        float mw = BitmapFont.Measure(measure, 2) + 16f;
        _w.Ui.Rect(mid.X - mw * 0.5f, mid.Y - 10, mw, 22, Widgets.Fade(Widgets.Panel, 0.92f));
        _w.Ui.RectOutline(mid.X - mw * 0.5f, mid.Y - 10, mw, 22, 1f, Widgets.DangerText);
        _w.LabelCentred(mid.X, mid.Y - 4, 2, measure, Widgets.DangerText);
    }

    private void DrawClaimView(float x, float y, float w, float h)
    {
        var host = _claim!.Host;
        var rules = host.Rules;
        bool settling = _phase == ClaimPhase.Settling;
        // Judge is not run while surveying or settling. Everything below treats a null judgement
        // as "nothing to say yet".
        var judged = _phase == ClaimPhase.Surveying || settling ? null : Judge();

        // The hint lives over the canvas, centred to IT not to the page - it
        // is a sentence about what is in that picture.
        GmTools.Hint(_w, GmTools.CanvasX, GmTools.HeadY, GmTools.CanvasW, HintLine(judged));

        GmTools.Rail(_w, GmTools.RailX, GmTools.RailY, GmTools.RailH);
        var (sx, sy) = GmTools.RailSlot(GmTools.RailX, GmTools.RailY, 0);
        GmTools.RailTool(_w, sx, sy, Icon.Map, new Widgets.TipText(
            "RESET VIEW", "TURN AND ZOOM THE VIEW BACK TO WHERE IT STARTED.", Key: "R"), false, _view.Reset);
        var (ox, oy) = GmTools.RailSlot(GmTools.RailX, GmTools.RailY, 1);
        GmTools.RailTool(_w, ox, oy, Icon.Equip, new Widgets.TipText(
            "ON ME", "PUT THE SQUARE BACK ON THE GROUND YOU STAND ON."), false, OnMe);

        // The snap tool is offered only to an account that already owns a homestead. Otherwise
        // slot 2 stays empty.
        bool ownALot = host.Keeper.Snapshot.Records.Any(r => r.Owner == host.Account);
        var (bx, by) = GmTools.RailSlot(GmTools.RailX, GmTools.RailY, 2);
        if (ownALot) GmTools.RailTool(_w, bx, by, Icon.Furniture, new Widgets.TipText(
            "BESIDE MY LAND", "SNAP THE SQUARE TO THE NEAREST FREE EDGE OF YOUR OWN LAND TO ADD IT TO THAT HOMESTEAD."), false, BesideMyLand);

        GmTools.CanvasFrame(_w, x, y, w, h);
        var view = ViewRect();
        _view.Frame(view);

        // With no picture nothing was drawn, so the count is reset rather than left at the last
        // frame's value.
        if (_patch == null || _phase == ClaimPhase.Surveying)
        {
            DrawSurveying(view);
            _quadsDrawn = 0;
            return;
        }

        // Every square of every holding is tinted, your own slightly stronger than others'. The
        // square being placed is added last.
        var tints = new List<PatchTint>();
        foreach (var r in host.Keeper.Snapshot.Records)
            foreach (var lattice in r.Squares)
                tints.Add(new PatchTint(r.SquareRect(lattice, rules.Span),
                    r.Owner == host.Account
                        ? new Vector4(OwnInk.X, OwnInk.Y, OwnInk.Z, 0.22f)
                        : new Vector4(Widgets.WarnText.X, Widgets.WarnText.Y, Widgets.WarnText.Z, 0.2f)));

        var inkLand = settling ? OwnInk
            : judged is null or { Checking: true } ? Widgets.Dim
            : judged.Ok ? Widgets.GoodText : Widgets.DangerText;
        tints.Add(new PatchTint(_square.Rect(rules.Span),
            new Vector4(inkLand.X, inkLand.Y, inkLand.Z,
                settling ? 0.26f : judged is null or { Checking: true } ? 0.16f : judged.Ok ? 0.2f : 0.3f)));

        // Draw order sets what covers what: ground, keep-outs, holdings, the square, the player,
        // and the fault line on top.
        _quadsDrawn = _patch.Draw(_w.Ui, _view, tints);
        DrawKeepOuts(judged);
        DrawLand(host);
        DrawSquare(rules, inkLand, judged!);
        DrawFeet(host);
        DrawLeaders(judged);

        GmTools.Brackets(_w, x, y, w, h);
        float rx = x + 12f, ry = y + h - 32f;
        // The postcode in the picture - a thing answering to its own label,
        // which no aspect of this screen carries on its own.
        rx += GmTools.Readout(_w, rx, ry, $"SQUARE {_square.MinX}, {_square.MinZ}");
        if (judged is { Wild: { } wild })
            rx += GmTools.Readout(_w, rx, ry, $"DRY {(int)Math.Round(wild.DryShare * 100)}%");
        rx += GmTools.Readout(_w, rx, ry, ModeWords(judged));

        // The before-and-after, said once, over the picture rather than as a
        // single number under it.
        if (_phase == ClaimPhase.Settling)
        {
            _w.Ui.Rect(x + w * 0.5f - 190f, y + h * 0.5f - 44f, 380f, 88f, Widgets.Fade(Widgets.Panel, 0.92f));
            _w.Ui.RectOutline(x + w * 0.5f - 190f, y + h * 0.5f - 44f, 380f, 88f, 1f, Widgets.GoodText);
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f - 28f, 3, _settledLine.Length > 0 ? _settledLine : "THIS LAND IS YOURS", Widgets.GoodText);
            // One to three dots, cycling as _clock advances: (int)(_clock * 2.5) % 3 is 0, 1 or 2,
            // and one more is added.
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f + 12f, 2, "BUILDING" + new string('.', 1 + (int)(_clock * 2.5) % 3), Widgets.White);
        }
    }

    /// While the land is still being measured the picture is not yet
    /// trustworthy, so the canvas says what it is waiting for, where the
    /// picture will be.
    private void DrawSurveying(in (float X, float Y, float W, float H) rect)
    {
        _w.Ui.Rect(rect.X, rect.Y, rect.W, rect.H, new Vector4(0.02f, 0.03f, 0.05f, 0.7f));
        _w.LabelCentred(rect.X + rect.W * 0.5f, rect.Y + rect.H * 0.5f - 14f, 3,
            "SURVEYING THE LAND" + new string('.', 1 + (int)(_clock * 2.5) % 3), Widgets.White);
        _w.LabelCentred(rect.X + rect.W * 0.5f, rect.Y + rect.H * 0.5f + 20f, 1,
            "THE ROADS, TOWNS AND PLACES ROUND YOU ARE BEING MEASURED", Widgets.Dim);
    }

    private string HintLine(Judgement? judged)
    {
        // Order matters: settling wins, then checking, then any note, which shows over both the
        // red and the green line.
        if (_phase == ClaimPhase.Settling) return "THE LAND IS BEING LAID";
        if (judged is null or { Checking: true }) return "CHECKING THE LAND...";
        if (_note.Length > 0) return _note;
        if (!judged.Ok) return "DRAG THE SQUARE ONTO GOOD GROUND - THE NEAREST FAULT IS MARKED IN RED";
        return "GREEN - THIS LAND MAY BE CLAIMED - HOLD CLAIM THIS LAND";
    }

    /// Whether the claim would make a new homestead or add to an existing
    /// one; once the land is settling, the mode it was settled as.
    private string ModeWords(Judgement? judged)
    {
        if (_phase == ClaimPhase.Settling) return _settledMode;
        // Without a ledger the mode is not known yet.
        if (judged is null or { Checking: true } or { Ledger: null }) return "MODE ...";
        var host = _claim!.Host;
        return judged.Kind switch
        {
            ClaimKind.AddOn => $"ADD TO {(judged.Ledger.Homestead is { } home ? host.Keeper.Snapshot.Find(home)?.Name : null) ?? "YOUR LAND"}",
            ClaimKind.NewHomestead => "NEW HOMESTEAD",
            _ => "FIRST HOMESTEAD",
        };
    }

    // -- the key: what keeps land out, in blocks, and what is here ----

    private void DrawClaimKey(float x)
    {
        var host = _claim!.Host;
        var rules = host.Rules;
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "WHAT KEEPS LAND OUT", "IN BLOCKS");
        GmTools.Hint(_w, x, GmTools.SearchY, 420f, _scene == null ? "THE KEY TO THE LAND"
            : $"THE KEY TO THE LAND - {_scene.KeepOuts.Count} THINGS IN VIEW");

        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);

        // The margins that are WORLD rules, drawn in the colour of the thing
        // each keeps the land clear of - the same colours the picture uses.
        var lines = new (string Name, Vector4 Ink, string Measure, OffenderKind[] Kinds)[]
        {
            ("TOWNS", VillageInk, $"{rules.VillageMargin} BLOCKS", new[] { OffenderKind.Village }),
            ("PLACES AND DUNGEONS", Widgets.WarnText, $"{rules.PoiMargin} BLOCKS", new[] { OffenderKind.Poi, OffenderKind.Dungeon }),
            ("ROADS", RoadInk, $"{rules.RoadMargin} BLOCKS", new[] { OffenderKind.Road }),
            ("BRIDGES", RoadInk, $"{rules.BridgeMargin} BLOCKS", new[] { OffenderKind.Bridge }),
            ("TUNNELS", TunnelInk, $"{rules.TunnelMargin} BLOCKS", new[] { OffenderKind.Tunnel }),
            ("THE STORY'S COUNTRY", StoryInk, $"{rules.StoryMargin} BLOCKS", new[] { OffenderKind.Story }),
        };

        float ry = GmTools.ListY;
        foreach (var (name, ink, measure, kinds) in lines)
        {
            // A row lights only when something of its kinds touches the patch. The rest are
            // dimmed, not hidden, so the key keeps its shape.
            int shown = _scene?.KeepOuts.Count(k => kinds.Contains(k.Kind) && OnPatch(k.Shape.Bounds)) ?? 0;
            _w.Ui.Rect(x, ry, 410f, 27f, shown > 0 ? Widgets.Fade(Widgets.PanelLight, 0.5f) : Widgets.Fade(Widgets.Panel, 0.2f));
            _w.Ui.Rect(x, ry, 3f, 27f, shown > 0 ? ink : Widgets.Fade(ink, 0.3f));
            _w.Ui.Rect(x + 14f, ry + 9f, 22f, 3f, shown > 0 ? ink : Widgets.Fade(ink, 0.35f));
            _w.Label(x + 46f, ry + 10f, 1, GmTools.Fit(name, 1, 190f), shown > 0 ? Widgets.White : Widgets.Dim);
            _w.LabelRight(x + 410f - 12f, ry + 10f, 1, measure, Widgets.Dim);
            ry += 28f;
        }

        _w.Ui.Rect(x, ry, 410f, 27f, Widgets.Fade(Widgets.PanelLight, 0.5f));
        _w.Ui.Rect(x, ry, 3f, 27f, OwnInk);
        _w.Ui.Rect(x + 14f, ry + 9f, 22f, 3f, OwnInk);
        _w.Label(x + 46f, ry + 10f, 1, "YOUR LAND", Widgets.White);
        _w.LabelRight(x + 410f - 12f, ry + 10f, 1,
            $"{host.Keeper.Snapshot.Records.Count(r => r.Owner == host.Account)} HOMESTEADS", Widgets.Dim);
        // A wider step than the 28 between rows leaves a gap before the next group.
        ry += 42f;

        ry = GmTools.Group(_w, x, ry, 410f, "HOW TO CLAIM");
        foreach (var line in new[]
        {
            "DRAG THE SQUARE - OR CLICK THE LAND",
            "TO PUT IT THERE. WASD OR THE ARROWS",
            $"MOVE IT {rules.Snap}, SHIFT MOVES IT {rules.Snap * 5}.",
            "",
            "DRAG THE LAND AROUND IT TO TURN THE",
            "VIEW. THE WHEEL ZOOMS.",
            "",
            "RED: THE NEAREST FAULT IS MARKED",
            "AND SAYS HOW NEAR IT IS / HOW NEAR",
            "IT MAY BE. GREEN: HOLD CLAIM.",
        })
        {
            if (line.Length > 0) _w.Label(x + 12f, ry + 6f, 1, line, Widgets.Dim);
            ry += 14f;
        }

        GmTools.Foot(_w, x, GmTools.FootY, 148f, "CANCEL", () => { CloseRequested?.Invoke(); }, selected: false);
        // Cancel closes the screen through CloseRequested.
        _w.Label(x + 148f + 14f, GmTools.FootY + 9f, 1, "ESCAPE KEEPS THE DEED", Widgets.Dim);
    }
}
