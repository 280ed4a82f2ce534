using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// The mayor's desk: the village editor, with the village in the viewport, the
/// buildings for sale down one side, the tool rail and mode buttons, and the
/// form with the purse, the village and the confirm / discard buttons.
/// </summary>
public sealed partial class SettlementForgeScreen : IForgeTab
{
    /// <summary>The tool in hand, by name.</summary>
    private string ModeName()
    {
        if (_markingStation) return "balloon";
        if (_drawingRoads) return "roads";
        if (_plantingTrees) return "trees";
        if (_markingGates) return "gates";
        if (_drawingCliffs) return "cliffs";
        if (_drawingWalls) return "walls";
        if (_markingWallGates) return "wallgates";
        if (_placingProps) return "props";
        if (_drawingPlots) return "plots";
        return "place";
    }

    internal void SelectForChecks(int index) => Select(index);

    internal void TierPageForChecks(bool on)
    {
        var d = _desk;
        if (d != null) d.TierPanel = on;
    }

    internal void AskRemoveForChecks() => AskRemove();

    internal void AskClearRoadsForChecks() => AskClearRoads();

    internal void ConfirmForChecks() => DoConfirm();

    internal Vector2 ScreenOfBuildingForChecks(int index)
    {
        var b = _layout.Buildings[index];
        int height = Belnozo.World.Features.StructureLibrary.Find(b.Structure)?.SizeY ?? 2;
        return Project(ToView(new Vector3(b.X + 0.5f, height * 0.5f, b.Z + 0.5f)));
    }

    internal float YawForChecks => _yaw;

    /// <summary>Whether a building is on the cursor.</summary>
    internal bool CarryingForChecks => _held != null;

    internal IReadOnlyDictionary<string, Vector2> SeenForChecks => _seen;

    private void Seen(string name, float x, float y, float w, float h) => _seen[name] = new Vector2(x + w * 0.5f, y + h * 0.5f);

    private void DrawDesk(int width, int height)
    {
        var d = _desk;
        // Seen is rebuilt on every draw, so checks only see controls that were drawn in this
        // frame.
        _seen.Clear();
        GmTools.Shell(_w, width, height);
        if (d.TierPanel) DrawTierPage(width, height);
        else DrawVillagePage(width, height);
        DrawDeskHeader(width);
        // The shut plate and the question are drawn after the page and the header, so they land on
        // top of both.
        if (d.Locked) DrawShutPlate(width, height);
        if (d.Asking != MayorAsk.None) DrawAsk(width, height);
    }

    /// <summary>The village page: the viewport, the shelves, the tools, the form.</summary>
    private void DrawVillagePage(int width, int height)
    {
        DrawViewport(GmTools.ViewX, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        DrawViewportMask(width, height);
        DrawNotice(GmTools.ViewX + GmTools.ViewW * 0.5f, GmTools.ViewY + 14f);

        DrawDeskSidebar(GmTools.LibX, GmTools.ListY, 420f, GmTools.ListH);
        GmTools.Hint(_w, GmTools.CanvasX, GmTools.HeadY, GmTools.CanvasW, HintOf());
        GmTools.Rail(_w, GmTools.RailX, GmTools.RailY, GmTools.RailH);
        DrawDeskRail(GmTools.RailX, GmTools.RailY);
        DrawDeskModes(GmTools.CanvasX);
        DrawDeskForm(GmTools.FormX, GmTools.FormY, 408f, GmTools.FormH);
    }

    // The panel colour on all four sides of the viewport, so the village shows
    // only through it.
    private void DrawViewportMask(int width, int height)
    {
        var panel = new Vector4(Belnozo.Rendering.Widgets.Panel.X, Belnozo.Rendering.Widgets.Panel.Y,
                                Belnozo.Rendering.Widgets.Panel.Z, 1f);
        float l = GmTools.ViewX, t = GmTools.ViewY, r = GmTools.ViewX + GmTools.ViewW, b = GmTools.ViewY + GmTools.ViewH;
        // Four strips around the viewport rather than one full fill, so the viewport is left
        // uncovered; they go on after the scene and before the sidebar and form.
        _w.Ui.Rect(0, 0,       width,         t,            panel);
        _w.Ui.Rect(0, b,       width,         height - b,   panel);
        _w.Ui.Rect(0, t,       l,             b - t,        panel);
        _w.Ui.Rect(r, t,       width - r,     b - t,        panel);
    }
    /// <summary>What the panel says above the viewport - closed first, then what the
    /// cursor out in the scene is doing.</summary>
    private string HintOf()
    {
        if (_desk.Locked) return "THE DESK IS CLOSED TO YOU - ESCAPE LEAVES";
        if (_markingStation) return "CLICK TO MOVE THE BALLOON - IT CANNOT BE REMOVED";
        if (_drawingRoads) return "DRAG TO PAVE - RIGHT CLICK ERASES - ROADS ARE FREE";
        if (_held != null) return "CLICK SETS IT DOWN - R TURNS IT - RIGHT CLICK PUTS IT BACK";
        return "CLICK A BUILDING TO SELECT IT, OR PICK ONE TO BUY";
    }

    /// <summary>The desk's bar: the mayor's desk, the village, the tabs, close.</summary>
    private void DrawDeskHeader(int width)
    {
        var d = _desk;
        const float h = 40f;
        _w.Ui.Rect(0f, 0f, width, h, new Vector4(0.022f, 0.027f, 0.040f, 1f));
        _w.Ui.Rect(0f, h - 1f, width, 1f, Belnozo.Rendering.Widgets.Border);
        string village = d.View.Village.ToUpperInvariant();
        _w.Label(16f, 13f, 2, "THE MAYOR'S DESK", Belnozo.Rendering.Widgets.White);
        float vx = 16f + Belnozo.Rendering.BitmapFont.Measure("THE MAYOR'S DESK", 2);
        _w.Label(vx + 14f, 13f, 2, GmTools.Fit(village, 2, 300f), Belnozo.Rendering.Widgets.Accent);
        // The bar's tabs start just past the village name, with the name's width capped at the
        // same 300 that Fit trims it to, and never left of 480, so a short name does not pull the
        // tabs under the title.
        float tabsX = MathF.Max(vx + 14f + MathF.Min(Belnozo.Rendering.BitmapFont.Measure(village, 2), 300f) + 28f,
                                480f);
        const float tabW = 145f;
        // A locked desk passes a null click, so the tabs still draw but cannot change the page.
        bool canged = !d.Locked; // the tabs are out of reach while the desk is locked
        // The village and its tier: the desk's two pages, as tabs in the bar.
        ForgeChrome.TabCell(_w, _w.Hot, tabsX, "THE VILLAGE", Belnozo.Rendering.Icon.Map, active: !d.TierPanel,
            go: canged ? () => d.TierPanel = false : null);
        Seen("tab_village", tabsX, 0f, tabW, h);
        ForgeChrome.TabCell(_w, _w.Hot, tabsX + tabW, $"VILLAGE TIER {d.View.EffectiveTier}",
            Belnozo.Rendering.Icon.Trophy, active: d.TierPanel,
            go: canged ? () => d.TierPanel = true : null);
        Seen("tab_tier", tabsX + tabW, 0f, tabW, h);
        // The close button lives in the tab band, at the right edge of the bar.
        float closeX = width - tabW;
        ForgeChrome.TabCell(_w, _w.Hot, closeX, "CLOSE", Belnozo.Rendering.Icon.Close, active: false, go: RequestLeave);
        Seen("close", closeX, 0f, tabW, h);
        // THE PURSE, read off the game rather than kept in a second number.
        string money = Belnozo.Items.MayorTaxes.Money(d.View.Purse);
        float chipW = Belnozo.Rendering.BitmapFont.Measure(money, 2) + 22f;
        float chip = closeX - 18f - chipW;
        Belnozo.Rendering.Icons.Draw(_w.Ui, Belnozo.Rendering.Icon.Coin,
            chip, h * 0.5f - 6f, 12f, Belnozo.Rendering.Widgets.WarnText);
        _w.Label(chip + 20f, 13f, 2, money, Belnozo.Rendering.Widgets.White);
    }
    /// <summary>The lines the library shows: a header, then each shelf's structures -
    /// each with what is wrong with it.</summary>
    private List<DeskLine> DeskLines()
    {
        var d = _desk;
        var lines = new List<DeskLine>();
        var shelves = new[] { (Belnozo.World.Features.VillageClass.Home, "HOMES"),
                              (Belnozo.World.Features.VillageClass.Special, "SPECIAL BUILDINGS"),
                              (Belnozo.World.Features.VillageClass.Stall, "MERCHANT STALLS") };
        foreach (var (shelf, title) in shelves)
        {
            // A shelf with nothing offered on it gets no header at all, so an empty shelf never
            // shows as a title with no rows.
            var of = d.View.Offered.Where(o => o.Class == shelf).ToList();
            if (of.Count == 0) continue;
            // The header's price comes from the shelf's first offer, so it reads right only while
            // every building on a shelf costs the same.
            lines.Add(new DeskLine(title, Belnozo.Items.MayorTaxes.Money(of[0].Price) + " EACH", null, null));
            // Header lines carry a null Row, and a null Row is what the sidebar uses to draw a
            // header instead of a building row.
            foreach (var o in of) lines.Add(new DeskLine("", "", o, WhyNotBuyable(o)));
        }
        return lines;
    }

    /// <summary>The library: everything the villagers could build, what each costs, and
    /// a note on each for what is wrong with it - kept out of the row itself so the
    /// columns and the price never shift with the wording.</summary>
    private void DrawDeskSidebar(float x, float y, float w, float h)
    {
        var d = _desk;
        var lines = DeskLines();
        // Only building rows are counted as kinds; the shelf headers do not add to the count.
        int kinds = lines.Count(l => l.Row != null);
        GmTools.Heading(_w, x, GmTools.HeadY, w, "FOR SALE", kinds == 1 ? "1 KIND" : $"{kinds} KINDS");
        GmTools.Search(_w, x, GmTools.SearchY, w, _held is (string heldKind, _) ? DeskName(heldKind) : "PICK A BUILDING TO BUY",
            _held != null ? "CARRIED" : "");
        GmTools.ListGround(_w, x, y, w, h);
        // Rows are a fixed 28 high and the count rounds down; a list 300 high shows 10 rows,
        // leaving 20 unused.
        int count = (int)(h / 28f);
        // The scroll is clamped against the current line count every frame, because lines can
        // vanish between frames; with fewer lines than fit, the upper bound falls to zero and the
        // list starts at the top.
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, lines.Count - count));
        // The hit rect covers only the whole rows that fit, count * 28, not the full height h, so
        // a partial row at the bottom never takes a wheel or a click.
        _listRect = (x, y, w, count * 28f);
        for (int i = 0; i < count && i + _listScroll < lines.Count; i++)
        {
            var l = lines[i + _listScroll];
            float ry = y + i * 28f;
            if (l.Row == null) DrawShelfHeader(x, ry, 410f, l.Header!, l.Right!);
            else DrawDeskRow(x, ry, l.Row, l.Why);
        }
        // A THIN RAIL IN THE GROUND, not a track parked on the list.
        GmTools.Track(_w, x + 410f, y, h - 2f, count, lines.Count, _listScroll);
        if (lines.Count == 0)
            _w.LabelCentred(x + w * 0.5f, y + 20f, 1, "NOTHING IS FOR SALE HERE", Belnozo.Rendering.Widgets.Dim);

        // Leaving, tinted while there are unconfirmed changes on an open desk.
        DeskFoot("leave", x, GmTools.FootY, 148f, "LEAVE THE DESK", RequestLeave,
                 tint: d.Dirty && !d.Locked ? Belnozo.Rendering.Widgets.Warn : null);
    }

    /// <summary>The shelf header is flat: a strip of panel with the shelf's name at the
    /// left and its price at the right, a rule between the name and the price, and a
    /// border under it.</summary>
    private void DrawShelfHeader(float x, float y, float w, string title, string price)
    {
        _w.Ui.Rect(x, y, w, 28f, Belnozo.Rendering.Widgets.Panel);
        _w.Ui.Rect(x, y + 28f - 1f, w, 1f, Belnozo.Rendering.Widgets.Border);
        _w.Label(x + 12f, y + 10f, 1, title, Belnozo.Rendering.Widgets.White);
        float nameW = Belnozo.Rendering.BitmapFont.Measure(title, 1);
        float priceW = Belnozo.Rendering.BitmapFont.Measure(price, 1);
        // The rule runs from 8 past the name to 16 short of the price's left edge; when a long
        // name or price closes that gap, the rule is left out rather than drawn with a negative
        // width.
        float tx = x + 12f + nameW + 8f, te = x + w - 8f - priceW - 16f;
        if (te - tx > 0f) _w.Ui.Rect(tx, y + 28f * 0.5f, te - tx, 1f, Belnozo.Rendering.Widgets.Border);
        _w.LabelRight(x + w - 8f, y + 10f, 1, price, Belnozo.Rendering.Widgets.Dim);
    }

    /// <summary>One row of the library: the building's name, and its price or why it
    /// cannot be bought. A row that can be bought is picked up with a click, and the
    /// row of the building being carried shows as selected.</summary>
    private void DrawDeskRow(float x, float y, Belnozo.World.Features.OfferedBuilding row, string? why)
    {
        bool can = why == null;
        bool sel;
        string name;
        if (_held != null && string.Equals(_held.Value.Name, row.Structure, StringComparison.Ordinal))
            sel = true; else sel = false;
        name = DeskName(row.Structure);
        GmTools.ListRow(_w, x, y, 410f, IconOf(row.Class), name, "", sel, null, can);
        string sub = can ? Belnozo.Items.MayorTaxes.Money(row.Price) : why!;
        // A reason that starts with "YOU NEED" shows in the danger colour and any other reason in
        // the warning colour, so the wording of WhyNotBuyable decides the colour.
        var c = can
            ? (sel ? Belnozo.Rendering.Widgets.Accent : Belnozo.Rendering.Widgets.Dim)
            : (why!.StartsWith("YOU NEED", StringComparison.Ordinal) ? Belnozo.Rendering.Widgets.DangerText : Belnozo.Rendering.Widgets.WarnText);
        // The reason is trimmed to the room left of the name at size 2, out of 379, keeping 20
        // clear between them; a long name can leave this negative, and Fit then has that to work
        // with.
        float avail = 379f - Belnozo.Rendering.BitmapFont.Measure(name, 2) - 20f;
        _w.LabelRight(x + 410f - 8f, y + 10f, 1, GmTools.Fit(sub, 1, avail), c);
        // Only a buyable row is clickable; a row with a reason is still recorded in Seen, so
        // checks can find it, but pressing it does nothing.
        if (can) _w.Hot(x, y, 410f, 28f, () => PickRow(row));
        Seen("row_" + row.Structure, x, y, 410f, 28f);
    }

    /// <summary>The icon a row wears for its shelf - passed to the tool, which paints
    /// it for the row it is drawing rather than in the caller's voice.</summary>
    private static Belnozo.Rendering.Icon IconOf(Belnozo.World.Features.VillageClass shelf) => shelf switch
    {
        Belnozo.World.Features.VillageClass.Home => Belnozo.Rendering.Icon.Furniture,
        Belnozo.World.Features.VillageClass.Special => Belnozo.Rendering.Icon.Craft,
        _ => Belnozo.Rendering.Icon.Bag
    };

    /// <summary>A footer button, recorded under its name for the checks that press it.</summary>
    private void DeskFoot(string name, float x, float y, float w, string label, Action action,
                          bool selected = false, bool enabled = true, Vector4? tint = null, Belnozo.Rendering.Icon? icon = null)
    {
        GmTools.Foot(_w, x, y, w, label, action, selected, enabled, tint, icon);
        Seen(name, x, y, w, 24f);
    }

    /// <summary>The three mode buttons under the viewport: place, roads, balloon.</summary>
    private void DrawDeskModes(float x)
    {
        var d = _desk;
        float step = MathF.Min(176f, GmTools.CanvasW / 3f);
        float bw = step - 8f;
        float y = GmTools.FootY;
        bool open = !d.Locked;
        DeskFoot("mode_place", x, y, bw, "PLACE", () =>
        {
            ClearTools();
            _markingStation = false;
        }, selected: !_drawingRoads && !_markingStation, enabled: open, icon: Belnozo.Rendering.Icon.Furniture);
        DeskFoot("mode_roads", x + step, y, bw, "ROADS", () =>
        {
            // Read before ClearTools, since ClearTools may reset _drawingRoads and the toggle
            // would then always turn the tool on.
            bool on = !_drawingRoads;
            ClearTools();
            _markingStation = false;
            _drawingRoads = on;
        }, selected: _drawingRoads, enabled: open, icon: Belnozo.Rendering.Icon.Floor);
        // Green once the balloon has a station, while the tool is not in hand.
        DeskFoot("mode_balloon", x + step * 2f, y, bw, "BALLOON", () =>
        {
            // Same order as the roads toggle: take the current state before ClearTools, so
            // pressing the balloon button again puts the tool down.
            bool on = !_markingStation;
            ClearTools();
            _markingStation = on;
        }, selected: _markingStation, enabled: open,
           tint: _layout?.BalloonStation != null && !_markingStation ? Belnozo.Rendering.Widgets.Good : null,
           icon: Belnozo.Rendering.Icon.Vehicle);
    }

    /// <summary>The tool rail: road width, clear roads, undo, reset view.</summary>
    private void DrawDeskRail(float x, float y)
    {
        var d = _desk;
        bool open = !d.Locked;

        var (sx, sy) = GmTools.RailSlot(x, y, 0);
        GmTools.RailTool(_w, sx, sy, Belnozo.Rendering.Icon.Material,
            new Belnozo.Rendering.Widgets.TipText("ROAD WIDTH",
                $"HOW WIDE THE ROAD BRUSH PAINTS - NOW {_brush}. CLICK FOR THE NEXT WIDTH.", "",
                "ONLY WHILE DRAWING ROADS.", 1),
            false, () =>
            {
                // IndexOf returns -1 when _brush is not in BrushSizes, and -1 + 1 wraps to the
                // first size, so an unknown width resets to the smallest.
                int at = Array.IndexOf(BrushSizes, _brush);
                _brush = BrushSizes[(at + 1) % BrushSizes.Length];
            }, _drawingRoads & open);
        _w.LabelCentred(sx + 20f, sy + 44f, 1, $"{_brush}",
            _drawingRoads ? Belnozo.Rendering.Widgets.White : Belnozo.Rendering.Widgets.Dim);
        Seen("rail_brush", sx, sy, 40f, 40f);

        (sx, sy) = GmTools.RailSlot(x, y, 1);
        GmTools.RailTool(_w, sx, sy, Belnozo.Rendering.Icon.Close,
            new Belnozo.Rendering.Widgets.TipText("CLEAR ROADS",
                "TAKE UP EVERY ROAD IN THE VILLAGE TO DRAW THEM AGAIN. ROADS ARE FREE - BUT EVERY GATE MUST BE REACHED BEFORE YOU CAN CONFIRM.", "",
                "THERE ARE NO ROADS TO CLEAR.", 1),
            d.Asking == MayorAsk.ClearRoads, AskClearRoads, open && (_layout?.Roads.Count ?? 0) > 0);
        Seen("rail_clear", sx, sy, 40f, 40f);

        (sx, sy) = GmTools.RailSlot(x, y, 2);
        GmTools.RailTool(_w, sx, sy, Belnozo.Rendering.Icon.Undo,
            new Belnozo.Rendering.Widgets.TipText("UNDO", "TAKE BACK THE LAST CHANGE TO THE PLAN (CTRL-Z).", "",
                "NOTHING TO UNDO.", 1),
            false, Undo, open && _undo.Count > 0);
        Seen("rail_undo", sx, sy, 40f, 40f);

        (sx, sy) = GmTools.RailSlot(x, y, 3);
        GmTools.RailTool(_w, sx, sy, Belnozo.Rendering.Icon.Map,
            new Belnozo.Rendering.Widgets.TipText("RESET VIEW", "TURN AND ZOOM THE VIEW BACK TO WHERE IT STARTED.", "", "", 1),
            false, () =>
            {
                _yaw = DefaultYaw;
                _pitch = 1f;
                _zoom = d.FitZoom;
            }, true);
        Seen("rail_view", sx, sy, 40f, 40f);
    }

    /// <summary>The form: the purse and what the plan costs, the village's figures,
    /// the mayor's ruling, and the confirm / discard buttons.</summary>
    private void DrawDeskForm(float x, float y, float w, float h)
    {
        var d = _desk;
        MayorSiteView v = d.View;
        float fw = w - 10f;
        _w.Ui.Rect(x, y, w, h, Belnozo.Rendering.Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1f, Belnozo.Rendering.Widgets.Border);
        GmTools.Heading(_w, x, GmTools.HeadY, w, GmTools.Fit(v.Village.ToUpperInvariant(), 1, w - 120f),
            d.Locked ? "CLOSED" : v.Suspended ? "SUSPENDED" : d.Dirty ? "UNCONFIRMED" : "",
            Belnozo.Rendering.Widgets.Accent,
            d.Dirty && !v.Suspended ? Belnozo.Rendering.Widgets.WarnText : Belnozo.Rendering.Widgets.DangerText);

        float cy = y;
        int cost = PlanCost();
        int purse = v.Purse;
        bool judgedOk = d.Judged != null && d.Judged.Ok;

        // THE PURSE: what there is, what the changes cost, what is left after them.
        cy = GmTools.Group(_w, x, cy, fw, "THE PURSE");
        cy = GmTools.ReadOnly(_w, x, cy, fw, "PURSE", Belnozo.Items.MayorTaxes.Money(purse), "COINS", null, false);
        cy = GmTools.ReadOnly(_w, x, cy, fw, "COST OF CHANGES",
            d.Dirty ? Belnozo.Items.MayorTaxes.Money(cost) : "NONE", d.Dirty ? "COINS" : "",
            d.Dirty && cost > purse ? Belnozo.Rendering.Widgets.DangerText : Belnozo.Rendering.Widgets.White, false);
        // Cost is subtracted only while there are unconfirmed changes; a clean plan leaves the
        // whole purse. A negative result is drawn in the danger colour.
        int left = purse - (d.Dirty ? cost : 0);
        cy = GmTools.ReadOnly(_w, x, cy, fw, "LEAVES YOU", Belnozo.Items.MayorTaxes.Money(left), "COINS",
            left < 0 ? Belnozo.Rendering.Widgets.DangerText : Belnozo.Rendering.Widgets.White, false);
        var judged = d.Judged;
        // Reputation counts only from a ruling that passed; a failed or missing ruling shows zero
        // so that no stale figure is left on screen.
        int rep = judged != null && judged.Ok ? judged.Reputation : 0;
        cy = GmTools.ReadOnly(_w, x, cy, fw, "REPUTATION EARNED",
            d.Dirty && judgedOk ? "+" + Belnozo.Items.MayorTaxes.Money(rep) : "NONE",
            d.Dirty && judgedOk && rep > 0 ? "WITH THIS TOWN" : "",
            rep > 0 && judgedOk ? Belnozo.Rendering.Widgets.GoodText : Belnozo.Rendering.Widgets.White, false);

        // THE VILLAGE: its tier, what is taxed, the roads, the gates and the balloon.
        cy = GmTools.Group(_w, x, cy, fw, "THE VILLAGE");
        cy = GmTools.ReadOnly(_w, x, cy, fw, "VILLAGE TIER", v.EffectiveTier.ToString(),
            v.EffectiveTier > v.RegionTier ? "BOUGHT" : $"OF {Math.Max(v.EffectiveTier, Belnozo.World.VillageTiers.Highest)}",
            null, false);
        cy = GmTools.ReadOnly(_w, x, cy, fw, "BUILDINGS", v.Buildings.ToString(), "COUNTED FOR TAX", null, false);
        cy = GmTools.ReadOnly(_w, x, cy, fw, "TAX A DAY", Belnozo.Items.MayorTaxes.Money(v.Rate), "COINS", null, false);
        cy = GmTools.ReadOnly(_w, x, cy, fw, "ROADS", d.RoadsRedrawn ? "REDRAWN" : "AS BUILT", "FREE TO REDRAW",
            d.RoadsRedrawn ? Belnozo.Rendering.Widgets.WarnText : null, false);
        cy = GmTools.ReadOnly(_w, x, cy, fw, "ROAD GATES", $"{_layout?.Gates.Count ?? 0}", "FIXED", null, false);
        var station = _layout?.BalloonStation;
        var seeded = d.Seeded;
        // The balloon reads as automatic while it still sits on its seeded spot, comparing X and Z
        // only; moving it anywhere else shows it as placed.
        bool asSeeded = station != null && seeded != null && station.X == seeded.X && station.Z == seeded.Z;
        cy = GmTools.ReadOnly(_w, x, cy, fw, "BALLOON", station == null || asSeeded ? "AUTOMATIC" : "PLACED", "MOVE ONLY",
            null, false);

        // The mayor's ruling, in a card under the figures.
        var (blocks, linesH) = DeskLineBlocks(w);
        DrawDeskCard(x, cy, fw, linesH - 8f);
        DrawDeskLines(x, w, blocks, linesH);

        float confirmW = 232f;
        // The price goes on the button only when there is a passed ruling, unconfirmed changes and
        // a positive cost; a free plan shows plain CONFIRM.
        string confirm = d.Dirty && judgedOk && cost > 0 ? "CONFIRM - " + Belnozo.Items.MayorTaxes.Money(cost) : "CONFIRM";
        DeskFoot("confirm", x, GmTools.FootY, confirmW, confirm, DoConfirm, false, CanConfirm(),
                 Belnozo.Rendering.Widgets.Good);
        // Discard is off while the desk is locked, busy or asking a question, so it cannot undo
        // the plan in the middle of a confirm or a prompt.
        DeskFoot("discard", x + confirmW + 8f, GmTools.FootY, 148f, "DISCARD", DiscardPlan, false,
                 d.Dirty && !d.Locked && !d.Busy && d.Asking == MayorAsk.None);
    }
}
