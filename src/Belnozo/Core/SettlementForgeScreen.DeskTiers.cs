/*
 * Draws the mayor's desk for the settlement screen. It covers the side card for what is carried or
 * selected, the tone-coloured message blocks above the foot, wire boxes on the plane around
 * removed, new and selected buildings, the question window for removing a building or clearing
 * roads, the closed-desk plate, and the three-column tier page. Everything reads the shared _desk
 * state, its View and _layout, and draws through _w. DrawDeskMarks clears _badgesDrawn each frame
 * before WireBox claims label spots through ClaimPlaneWords. DeskLineBlocks measures the blocks
 * that DrawDeskLines then draws, so both must use the same heights.
 */
using System;
using System.Numerics;
using System.Linq;
using System.Collections.Generic;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
namespace Belnozo.Core;
/// <summary>
/// The mayor's desk: the village drawn on a plane, which you may change - take a building down, put a new one up,
/// clear the roads - and the tier page, where the village is bought up the ladder one step at a time.
/// </summary>
public sealed partial class SettlementForgeScreen : IForgeTab
{
    /// <summary>
    /// The card under the form: what is on the cursor, or the building picked on the plane, with a picture of it
    /// when there is room left for one.
    /// </summary>
    private float DrawDeskCard(float x, float row, float rowW, float limit)
    {
        var d = _desk;
        // A carried structure takes the card over any selection; the tuple's Item1 is the
        // structure name used for lookups and the picture.
        if (_held is { } carried)
        {
            row = GmTools.Group(_w, x, row, rowW, "ON THE CURSOR");
            row = GmTools.ReadOnly(_w, x, row, rowW, "CARRYING", DeskName(carried.Item1), "", null, false);
            // The price row appears only when an offer's structure matches the carried one exactly
            // (ordinal compare); otherwise the card shows the name alone.
            var offer = d.View.Offered.FirstOrDefault(o => string.Equals(o.Structure, carried.Item1, StringComparison.Ordinal));
            if (offer is not null)
                row = GmTools.ReadOnly(_w, x, row, rowW, "PRICE", MayorTaxes.Money(offer.Price), "COINS", null, false);
            // The picture is at most 150 tall and must leave 6 px above limit; under 56 it is
            // skipped. For example, limit 500 and row 400 give 94, but row 450 gives 44, which is
            // not drawn.
            float thumb = MathF.Min(150, limit - row - 6);
            if (thumb >= 56)
                StructureThumbnail.Draw(_w, carried.Item1, x + (rowW - thumb) * 0.5f, row + 6, thumb, false);
            // The returned row moves 160 down whether or not the picture fitted, so whatever the
            // caller stacks below keeps the same place.
            return row + 160;
        }

        // Selected below zero means nothing is picked, and an index past the layout's count is
        // ignored, so a selection that outlived its building draws the empty card instead.
        if (d.Selected >= 0 && _layout != null && d.Selected < _layout.Buildings.Count)
        {
            var picked = _layout.Buildings[d.Selected];
            row = GmTools.Group(_w, x, row, rowW, "SELECTED");
            row = GmTools.ReadOnly(_w, x, row, rowW, "BUILDING", DeskName(picked.Structure), "", null, false);
            row = GmTools.ReadOnly(_w, x, row, rowW, "KIND", KindOf(picked), "", null, false);
            string? why = WhyNotRemovable(picked);
            // With no reason against removal, the button is still drawn but is disabled while the
            // desk is locked or a question is open; with a reason, the note takes the button's
            // place.
            bool canRemove = why == null && !d.Locked && d.Asking == MayorAsk.None;
            if (why == null)
            {
                GmTools.Action(_w, x, row, rowW, "TAKE DOWN", "REMOVE BUILDING", AskRemove, canRemove, Widgets.Danger, false);
                Seen("remove", x + 12 + 150, row + 4, rowW - 24 - 150, 20);
                row += 28;
            }
            else
            {
                row = GmTools.Note(_w, x, row + 2, rowW, why, Widgets.WarnText);
            }
            // Same fitting rule as the carried card, with a cap of 120, a 4 px margin and a fixed
            // 130 step afterwards.
            float thumb = MathF.Min(120, limit - row - 4);
            if (thumb >= 56)
                StructureThumbnail.Draw(_w, picked.Structure, x + (rowW - thumb) * 0.5f, row + 4, thumb, false);
            return row + 130;
        }

        row = GmTools.Group(_w, x, row, rowW, "SELECTED");
        row = GmTools.ReadOnly(_w, x, row, rowW, "BUILDING", "NONE", "", null, false);
        // The first note's returned row is dropped; the second is placed 14 px lower, one label
        // line, so the two read as one wrapped sentence.
        GmTools.Note(_w, x, row + 4, rowW, "CLICK A BUILDING ON THE PLANE TO SELECT IT,", null);
        return GmTools.Note(_w, x, row + 18, rowW, "OR PICK ONE FROM THE LIST TO BUY IT.", null);
    }

    /// <summary>
    /// The lines the desk keeps above the foot, each a block with its tone, and where the first of them starts.
    /// </summary>
    private (List<(List<string> Lines, MayorTone Tone)> Blocks, float Top) DeskLineBlocks(float w)
    {
        // The banner is skipped when the kept line already carries these exact words, so the same
        // text never shows twice.
        const string redrawn = "THIS VILLAGE WAS REDRAWN BY THE GAMEMAKER - CHANGES SUSPENDED";
        var (kept, tone) = KeptLine();
        // Columns assume 6 px per character with 12 px padding on each side, at least 10. A width
        // of 408 gives 64 columns, and wrapping at 62 leaves room for the text's indent inside the
        // band.
        int cols = Math.Max(10, (int)((w - 24) / 6));
        var blocks = new List<(List<string> Lines, MayorTone Tone)>();
        if (_desk.View.Suspended && kept != redrawn)
            blocks.Add((PauseWords.Wrap(redrawn, cols - 2), MayorTone.Warn));
        if (kept.Length > 0)
            blocks.Add((PauseWords.Wrap(kept, cols - 2), tone));
        // Each block takes 14 px per line plus 12, with 8 px between blocks. Blocks of 2 lines and
        // 1 line give 40 + 26 + 8 = 74, so the first starts at FootY - 12 - 74.
        float height = blocks.Sum(b => b.Lines.Count * 14f + 12) + Math.Max(0, blocks.Count - 1) * 8;
        return (blocks, GmTools.FootY - 12 - height);
    }

    /// <summary>
    /// Draws the measured blocks top-down, each as a faded tinted band with a 3 px stripe on its
    /// left; the steps here must match DeskLineBlocks or the last block misses the foot.
    /// </summary>
    private void DrawDeskLines(float x, float w, List<(List<string> Lines, MayorTone Tone)> blocks, float top)
    {
        foreach (var (lines, tone) in blocks)
        {
            float h = lines.Count * 14 + 12;
            Vector4 edge = tone switch
            {
                MayorTone.Refusal => Widgets.Danger,
                MayorTone.Warn => Widgets.Warn,
                MayorTone.Good => Widgets.Good,
                _ => Widgets.Border,
            };
            _w.Ui.Rect(x + 6, top, w - 12, h, Widgets.Fade(edge, 0.3f));
            // A warning's stripe uses the brighter warning text colour instead of its edge colour.
            _w.Ui.Rect(x + 6, top, 3, h, tone == MayorTone.Warn ? Widgets.WarnText : edge);
            float ly = top + 6;
            foreach (string line in lines)
            {
                _w.Label(x + 18, ly, 1, line, ToneColour(tone));
                ly += 14;
            }
            // The 8 px step between blocks is the same gap DeskLineBlocks counted.
            top += h + 8;
        }
    }

    /// <summary>
    /// Text colour for a tone; any tone other than the three named ones is white.
    /// </summary>
    private static Vector4 ToneColour(MayorTone tone) => tone switch
    {
        MayorTone.Refusal => Widgets.DangerText,
        MayorTone.Warn => Widgets.WarnText,
        MayorTone.Good => Widgets.GoodText,
        _ => Widgets.White,
    };

    /// <summary>
    /// Boxes on the plane: red round what is coming down, green round what is new, the accent round the selection.
    /// </summary>
    private void DrawDeskMarks()
    {
        var d = _desk;
        var layout = _layout;
        // Label claims must only count words drawn this frame, so the list is emptied before any
        // box is drawn.
        _badgesDrawn.Clear();
        // Removed buildings are boxed before new ones, so where their labels overlap, REMOVING
        // claims the spot and NEW is dropped.
        foreach (var gone in VillageCatalogue.RemovedFrom(d.Baseline, layout))
            WireBox(gone, Widgets.DangerText, "REMOVING");
        foreach (var added in VillageCatalogue.AddedTo(d.Baseline, layout))
            WireBox(added, Widgets.GoodText, "NEW");
        // The selection box has no tag, so it never competes for label space.
        if (d.Selected >= 0 && d.Selected < layout.Buildings.Count)
            WireBox(layout.Buildings[d.Selected], Widgets.Accent, null);
    }

    private void WireBox(SettlementLayoutBuilding building, Vector4 colour, string? tag)
    {
        var def = StructureLibrary.Find(building.Structure);
        // A structure with no library definition gets no box and no label.
        if (def == null) return;
        // The box is centred on the building's X and Z, using the footprint for its rotation.
        var (fw, fd) = WorldFootprint(def, building.Rotation);
        float x0 = building.X - fw / 2;
        float z0 = building.Z - fd / 2;
        // Height is at least 2, so flat structures still show a visible box.
        float top = MathF.Max(2, def.SizeY);
        Span<Vector2> corners = stackalloc Vector2[8];
        // Bits of the corner index pick the far side: bit 0 for x, bit 1 for the top, bit 2 for z.
        // For example, i = 5 (binary 101) is (x0 + fw, 0, z0 + fd).
        for (int i = 0; i < 8; i++)
            corners[i] = Project(ToView(new Vector3(
                x0 + ((i & 1) == 0 ? 0 : fw),
                (i & 2) == 0 ? 0 : top,
                z0 + ((i & 4) == 0 ? 0 : fd))));
        // Each of the 12 edges is drawn once. A line runs from a corner with an axis bit clear to
        // the corner with that bit set, and of 8 corners times 3 axes only half qualify.
        for (int i = 0; i < 8; i++)
            for (int axis = 0; axis < 3; axis++)
                if ((i & (1 << axis)) == 0)
                    _w.Ui.Line(corners[i], corners[i | (1 << axis)], 2, colour);
        if (tag == null) return;
        // The tag sits 4 units above the box top at the building's centre, then 12 px higher on
        // screen.
        Vector2 at = Project(ToView(new Vector3(building.X, top + 4, building.Z)));
        // When the tag's spot is taken, the label is dropped but the box stays.
        if (!ClaimPlaneWords(tag, at.X, at.Y - 12)) return;
        _w.LabelCentred(at.X, at.Y - 12, 1, tag, colour);
    }

    /// <summary>
    /// Takes the spot for a word on the plane, unless one drawn this frame already sits over it.
    /// </summary>
    private bool ClaimPlaneWords(string text, float x, float y)
    {
        // The claimed spot is the measured text width plus 3 px each side, from 4 px above y to 11
        // px below. The tuple items are left, right, top and bottom in that order.
        float half = BitmapFont.Measure(text, 1) * 0.5f + 3;
        (float Left, float Right, float Top, float Bottom) spot = (x - half, x + half, y - 4, y + 11);
        // Strict comparisons make rectangles that only touch at an edge count as free.
        if (_badgesDrawn.Any(o => spot.Left < o.Item2 && spot.Right > o.Item1 && spot.Top < o.Item4 && spot.Bottom > o.Item3))
            return false;
        _badgesDrawn.Add(spot);
        return true;
    }

    private void DrawAsk(int width, int height)
    {
        var d = _desk;
        // Any question other than Remove is drawn as the road-clearing question.
        bool remove = d.Asking == MayorAsk.Remove;
        string title = remove ? "REMOVE BUILDING?" : "CLEAR THE ROADS?";
        string yes = remove ? "REMOVE BUILDING" : "CLEAR ROADS";
        string no = remove ? "KEEP IT" : "KEEP THEM";
        string[] says = remove
            ? new[]
            {
                d.AskName + " IS TAKEN DOWN WHEN YOU CONFIRM THE CHANGES. NO COIN IS GIVEN BACK, AND PUTTING IT UP AGAIN COSTS ITS FULL PRICE.",
                "UNTIL THEN YOU CAN TAKE THE CHANGE BACK WITH UNDO.",
            }
            : new[]
            {
                "EVERY ROAD IN THE VILLAGE IS TAKEN UP SO YOU CAN DRAW THEM AGAIN. ROADS ARE FREE.",
                "THE CHANGES CANNOT BE CONFIRMED UNTIL THE ROADS REACH EVERY GATE AGAIN.",
            };

        _w.Dimmer(width, height);
        // A click anywhere on the dimmed screen keeps things as they are. The window's own hot
        // area is registered after it with an empty action to cover the window itself.
        _w.Hot(0, 0, width, height, KeepAsking);
        // Height comes from the paragraphs; the width is fixed at 400.
        float h = PauseMenu.QuestionHeight(says);
        var (px, py) = SmallWindow.Place(width, height, h);
        _w.Frame(px, py, 400, h, null);
        _w.Hot(px, py, 400, h, () => { });
        SmallWindow.Head(_w, px, py, title);

        // Text starts 64 px below the window top, under the head. Paragraphs are 8 px apart, and
        // wrapping at 62 characters fits 6 px glyphs within 12 px margins.
        float ty = py + 64;
        for (int n = 0; n < says.Length; n++)
        {
            if (n > 0) ty += 8;
            foreach (string line in PauseWords.Wrap(says[n], 62))
            {
                _w.Label(px + 12, ty, 1, line, Widgets.Dim);
                ty += 14;
            }
        }

        // Two 184 px buttons with an 8 px gap and 12 px margins fill the 400 px window exactly,
        // and they sit 56 px above its bottom.
        const float bw = 184;
        float by = py + h - 24 - 32;
        _w.Button(px + 12, by, bw, 32, yes, remove ? ConfirmRemove : ConfirmClearRoads, Widgets.Danger, true);
        Seen("ask_confirm", px + 12, by, bw, 32);
        _w.Button(px + 12 + bw + 8, by, bw, 32, no, KeepAsking, null, true);
        Seen("ask_keep", px + 12 + bw + 8, by, bw, 32);
    }

    private void DrawShutPlate(int width, int height)
    {
        // With no refusal text the plate shows only its title and the escape hint.
        string why = _desk.View.Refusal ?? "";
        float cx = GmTools.ViewX + GmTools.ViewW * 0.5f;
        float cy = GmTools.ViewY + GmTools.ViewH * 0.4f;
        // The plate is at most 560 wide and always 40 narrower than the view, so a narrow view
        // shrinks it and the column count follows.
        float pw = MathF.Min(GmTools.ViewW - 40, 560);
        float ph = 120;
        _w.Frame(cx - pw * 0.5f, cy - ph * 0.5f, pw, ph, new Vector4(0.12f, 0.07f, 0.06f, 0.98f));
        _w.Ui.RectOutline(cx - pw * 0.5f, cy - ph * 0.5f, pw, ph, 1, Widgets.DangerText);
        _w.LabelCentred(cx, cy - 38, 3, "THE DESK IS CLOSED", Widgets.DangerText);
        int cols = Math.Max(10, (int)((pw - 24) / 6));
        float ly = cy - 6;
        foreach (string line in PauseWords.Wrap(why, cols))
        {
            _w.LabelCentred(cx, ly, 1, line, Widgets.White);
            ly += 14;
        }
        _w.LabelCentred(cx, cy + ph * 0.5f - 22, 1, "ESCAPE LEAVES", Widgets.Dim);
    }

    /// <summary>
    /// The tier page: the ladder with the village's place on it, what the next tier opens for this village, and
    /// the climb itself - its cost, the reputation it earns and what it leaves in the purse.
    /// </summary>
    private void DrawTierPage(int width, int height)
    {
        // The three columns use fixed places: the ladder in the library column, the unlocks on the
        // canvas and the climb in the form column.
        DrawTierLadder(GmTools.LibX, GmTools.HeadY, 420);
        DrawTierUnlocks(GmTools.CanvasX, GmTools.HeadY, GmTools.CanvasW);
        DrawTierBuy(GmTools.FormX, GmTools.FormY, 408, GmTools.FormH);
    }

    private void DrawTierLadder(float x, float y, float w)
    {
        var v = _desk.View;
        GmTools.Heading(_w, x, y, w, "THE LADDER",
            v.NextTier > 0 ? $"NEXT: TIER {v.NextTier}" : "");

        // The plate runs from the search row down to the bottom of the form area.
        float y0 = GmTools.SearchY, plateH = GmTools.FormY + GmTools.FormH - y0;
        _w.Ui.Rect(x, y0, w, plateH, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y0, w, plateH, 1, Widgets.Border);

        _w.Label(x + 16, y0 + 18, 3, MayorDeskWords.TierTitle(v), Widgets.White);
        // The wording depends only on whether the effective tier is above the region's tier.
        string sideNote = v.EffectiveTier > v.RegionTier
            ? $"ITS REGION IS TIER {v.RegionTier} - THE VILLAGE HAS BEEN ADVANCED PAST IT"
            : $"ITS REGION IS TIER {v.RegionTier} - THE VILLAGE TRADES AT THE REGION'S TIER";
        float sy = y0 + 52;
        foreach (string line in PauseWords.Wrap(sideNote, (int)((w - 32) / 6)))
        {
            _w.Label(x + 16, sy, 1, line, Widgets.Dim);
            sy += 14;
        }

        // The ladder itself.
        var ladder = VillageTiers.Ladder;
        const float cell = 64;
        // The gap between cells is at most 16 and shrinks to fit. With w = 420 and 5 tiers, (420 -
        // 32 - 320) / 4 = 17 becomes 16; with 6 tiers it is 0.8. A single tier needs no gap.
        float gap = ladder.Count > 1 ? MathF.Min(16, (w - 32 - ladder.Count * cell) / (ladder.Count - 1)) : 0;
        float ly = sy + 26;
        for (int i = 0; i < ladder.Count; i++)
        {
            int tier = ladder[i];
            float lx = x + 16 + i * (cell + gap);
            // Tiers above the next one are neither here, passed nor next, so they are drawn as
            // plain panels.
            bool here = tier == v.EffectiveTier, passed = tier < v.EffectiveTier, next = tier == v.NextTier;
            _w.Ui.Rect(lx, ly, cell, cell, here ? Widgets.AccentSelect : passed ? Widgets.Fade(Widgets.Good, 0.28f) : Widgets.Panel);
            _w.Ui.RectOutline(lx, ly, cell, cell, here || next ? 2 : 1,
                here ? Widgets.Accent : next ? Widgets.GoodText : passed ? Widgets.Good : Widgets.Fade(Widgets.Border, 0.7f));
            _w.LabelCentred(lx + cell * 0.5f, ly + 20, 4, tier.ToString(), here ? Widgets.White : passed ? Widgets.GoodText : next ? Widgets.White : Widgets.Dim);
            // HERE wins over NEXT, which wins over REGION, so a region tier equal to the current
            // tier shows only HERE.
            string mark = here ? "HERE" : next ? "NEXT" : tier == v.RegionTier ? "REGION" : "";
            if (mark.Length > 0)
                _w.LabelCentred(lx + cell * 0.5f, ly + cell + 6, 1, mark, here ? Widgets.Accent : next ? Widgets.GoodText : Widgets.Dim);
            // The cost appears under the next cell only when it is above zero.
            if (next && v.NextTierCost > 0)
                _w.LabelCentred(lx + cell * 0.5f, ly + cell + 20, 1, MayorTaxes.Money(v.NextTierCost), Widgets.WarnText);
        }

        // What the town pays in tax, now and after the step.
        float fy = ly + cell + 56;
        _w.Ui.Rect(x + 16, fy - 10, w - 32, 1, Widgets.Border);
        _w.Label(x + 16, fy, 1, "TAX A DAY NOW", Widgets.Dim);
        _w.LabelRight(x + w - 16, fy - 2, 2, MayorTaxes.Money(v.Rate) + " COINS", Widgets.White);
        if (v.NextTier > 0)
        {
            // Tax at the next tier is worked out for the village's current buildings and shows
            // green only when it rises.
            int nextTax = MayorBook.Current.RateFor(v.NextTier, v.Buildings);
            _w.Label(x + 16, fy + 24, 1, $"AT TIER {v.NextTier}", Widgets.Dim);
            _w.LabelRight(x + w - 16, fy + 22, 2, MayorTaxes.Money(nextTax) + " COINS",
                nextTax > v.Rate ? Widgets.GoodText : Widgets.White);
        }

        float py = fy + 64;
        _w.Ui.Rect(x + 16, py - 10, w - 32, 1, Widgets.Border);
        _w.Label(x + 16, py, 1, "YOUR PURSE", Widgets.Dim);
        _w.LabelRight(x + w - 16, py - 2, 2, MayorTaxes.Money(v.Purse) + " COINS", Widgets.White);
    }

    /// <summary>
    /// What the next tier opens for this village - what its shops sell, the lessons it teaches and what it builds -
    /// worked out from the village's own buildings.
    /// </summary>
    private void DrawTierUnlocks(float x, float y, float w)
    {
        var d = _desk; var v = d.View;
        GmTools.Heading(_w, x, y, w,
            v.NextTier > 0 ? $"WHAT TIER {v.NextTier} OPENS" : "WHAT THE TOP OF THE LADDER HOLDS", "");

        float y0 = GmTools.SearchY, h = GmTools.FormY + GmTools.FormH - y0;
        _w.Ui.Rect(x, y0, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y0, w, h, 1, Widgets.Border);

        int cols = Math.Max(12, (int)((w - 56) / 6));
        float last = y0 + 20;
        if (v.NextTier <= 0)
        {
            _w.Label(x + 20, last, 2, "NO TIER LEFT TO BUY", Widgets.White);
            last += 28;
            foreach (string line in PauseWords.Wrap(MayorDeskWords.TierNote(v), cols))
            {
                _w.Label(x + 20, last, 1, line, Widgets.WarnText);
                last += 14;
            }
            return;
        }

        // Unlocks come from the baseline buildings, so unconfirmed changes on the plane do not
        // alter this list.
        var unlocks = TierUnlocks.Between(v.EffectiveTier, v.NextTier, d.Baseline.Buildings.Select(b => b.Structure));
        _w.Label(x + 20, last, 1, $"THIS VILLAGE'S SHOPS, TEACHERS AND WRIGHT, AT TIER {v.NextTier} INSTEAD OF TIER {v.EffectiveTier}", Widgets.Dim);
        last += 30;
        if (unlocks.Count == 0)
        {
            _w.Label(x + 20, last, 2, "NOTHING NEW TO SELL, TEACH OR BUILD", Widgets.WarnText);
            return;
        }
        foreach (var group in unlocks)
        {
            _w.Ui.Rect(x + 12, last - 6, w - 24, 1, Widgets.Border);
            last += 8;
            Icons.Draw(_w.Ui, HeadingIcon(group.Heading), x + 20, last + 4, 12, Widgets.Accent);
            _w.Label(x + 42, last, 3, group.Heading, Widgets.White);
            last += 36;
            foreach (string it in group.Items)
            {
                // Scale-2 labels take 12 px per character, with 96 px reserved and at least 8
                // columns; every wrapped line gets its own bullet square.
                foreach (string line in PauseWords.Wrap(it, Math.Max(8, (int)((w - 96) / 12))))
                {
                    _w.Ui.Rect(x + 46, last + 5, 4, 4, Widgets.Accent);
                    _w.Label(x + 62, last, 2, line, Widgets.White);
                    last += 22;
                }
                last += 4;
            }
            last += 22;
        }
        // The closing note is pinned 54 px above the plate's bottom, whatever the length of the
        // list above it.
        float ny = y0 + h - 54;
        foreach (string line in PauseWords.Wrap("THESE APPLY TO THIS VILLAGE ONLY - ITS SHOPS, ITS TEACHERS AND ITS WRIGHT. THE TIER STAYS WITH THE TOWN WHEN THE SEAT CHANGES HANDS.", cols))
        {
            _w.Label(x + 20, ny, 1, line, Widgets.Dim);
            ny += 14;
        }
    }

    /// <summary>
    /// Any heading other than the two named ones gets the vehicle icon.
    /// </summary>
    private static Icon HeadingIcon(string heading) => heading switch
    {
        "SHOPS SELL" => Icon.Coin,
        "LESSONS TAUGHT" => Icon.Journal,
        _ => Icon.Vehicle,
    };

    private void DrawTierBuy(float x, float y, float w, float h)
    {
        var d = _desk; var v = d.View;
        float cw = w - 10;
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1, Widgets.Border);

        GmTools.Heading(_w, x, GmTools.HeadY, w, "THE CLIMB", d.Locked ? "CLOSED" : "");
        float cy = GmTools.Group(_w, x, y, cw,
            v.NextTier > 0 ? $"TIER {v.EffectiveTier} TO TIER {v.NextTier}" : "THE TOP OF THE LADDER");
        bool can = v.NextTier > 0;
        int cost = v.NextTierCost;
        // afford is worked out even at the top of the ladder; every use is guarded by can, so it
        // matters only when a tier is left.
        bool afford = v.Purse >= cost;
        cy = GmTools.ReadOnly(_w, x, cy, cw, "NEXT TIER",
            can ? $"{v.NextTier}" : "NONE", "", null, false);
        cy = GmTools.ReadOnly(_w, x, cy, cw, "COST",
            can ? MayorTaxes.Money(cost) : "-", can ? "COINS" : "",
            can && !afford ? Widgets.DangerText : Widgets.White, false);
        cy = GmTools.ReadOnly(_w, x, cy, cw, "REPUTATION EARNED",
            can ? "+" + MayorTaxes.Money(v.NextTierReputation) : "-", can ? "WITH THIS TOWN" : "",
            can && v.NextTierReputation > 0 ? Widgets.GoodText : Widgets.White, false);
        cy = GmTools.ReadOnly(_w, x, cy, cw, "PURSE", MayorTaxes.Money(v.Purse), "COINS", null, false);
        // The remainder is the purse minus the cost and goes below zero when short. A purse of 300
        // and a cost of 500 show -200 in red.
        cy = GmTools.ReadOnly(_w, x, cy, cw, "LEAVES YOU",
            can ? MayorTaxes.Money(v.Purse - cost) : MayorTaxes.Money(v.Purse), "COINS",
            can && !afford ? Widgets.DangerText : Widgets.White, false);

        int cols = Math.Max(10, (int)((w - 24) / 6));
        float ny = cy + 14;
        foreach (string line in PauseWords.Wrap(MayorDeskWords.TierNote(v), cols))
        {
            _w.Label(x + 12, ny, 1, line, can ? Widgets.Dim : Widgets.WarnText);
            ny += 14;
        }
        if (can && !afford)
        {
            ny += 8;
            _w.Label(x + 12, ny, 1, "YOU NEED " + MayorTaxes.Money(cost) + " COINS", Widgets.DangerText);
        }
        if (d.TierSaid.Length > 0)
        {
            // The desk's reply is placed bottom-up: its last line ends 66 px above the foot, 14 px
            // over the hold button at FootY - 52.
            float tsy = GmTools.FootY - 18 - PauseWords.Wrap(d.TierSaid, cols).Count * 14 - 48;
            foreach (string line in PauseWords.Wrap(d.TierSaid, cols))
            {
                _w.Label(x + 12, tsy, 1, line, ToneColour(d.TierTone));
                tsy += 14;
            }
        }

        string upLabel = !can ? "NO TIER LEFT" : "HOLD TO UPGRADE";
        // Holding is enabled only when a tier is left and affordable, and the desk is neither
        // locked nor busy nor asking a question.
        DrawUpgradeHold(x, GmTools.FootY - 52, w, 40, upLabel,
            can && afford && !d.Locked && !d.Busy && d.Asking == MayorAsk.None);
        // Going back only clears TierPanel; the desk state stays as it was.
        DeskFoot("tier_back", x, GmTools.FootY, 196, "BACK TO THE VILLAGE", () => d.TierPanel = false);
    }
}
