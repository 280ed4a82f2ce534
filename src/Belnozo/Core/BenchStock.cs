using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// What a working drawer shows of the forging-out ledger. The ledger itself has no game in it - this is
/// the overlay asking what it holds and drawing that.
/// </summary>
public static class BenchStock
{
    const float RowHeight = 18f;
    const float HeaderHeight = 16f;
    const float CostRowHeight = 42f;

    /// <summary>
    /// Tall enough for what there is to say. Zero when the last bench has been left, so the drawers go
    /// back to their own size.
    /// </summary>
    public static float Height(int columns = 2)
    {
        if (!BenchSession.Active)
        {
            return 0f;
        }

        // Rows are packed across the columns, rounding up: five materials in two columns make
        // three rows.
        int rows = (Rows().Count + columns - 1) / columns;
        // With an active session but no material held or reserved, the height is zero, matching
        // Draw, which then draws nothing.
        if (rows == 0) return 0f;
        // The discount line takes one extra row only when DiscountLine has something to say, the
        // same test Draw uses to decide whether to print it.
        return HeaderHeight + rows * RowHeight + 6f + (DiscountLine() is not null ? RowHeight : 0f);
    }

    /// <summary>
    /// The one line the discount allows itself, or nothing when there is no discount to speak of.
    /// </summary>
    static string DiscountLine()
    {
        if (!BenchSession.Active) return null;
        var l = BenchSession.Ledger;
        // A discount of zero or below has no line at all, so Height does not reserve room for one.
        if (l.Discount <= 0) return null;
        int used = 0;
        foreach (ForgeMaterial m in Enum.GetValues<ForgeMaterial>()) used += l.Saved(m);
        // A discount that no material on hand can take still gets a line stating so.
        if (used <= 0) return $"FORGING {l.Forging} - {l.Discount} BLOCKS OFF, NOTHING HERE TO TAKE THEM";
        var parts = new List<string>();
        foreach (ForgeMaterial m in Enum.GetValues<ForgeMaterial>())
        {
            int n = l.Saved(m);
            if (n > 0) parts.Add($"-{n} {ForgeMaterials.Get(m).Display.ToUpperInvariant()}");
        }
        // The used count is shown only while some of the discount is still unused.
        string turn = used < l.Discount ? $"   ({used} OF {l.Discount} USED)" : "";
        return $"FORGING {l.Forging}:  {string.Join("   ", parts)}{turn}";
    }

    static List<ForgeMaterial> Rows()
    {
        var rows = new List<ForgeMaterial>();
        foreach (ForgeMaterial m in Enum.GetValues<ForgeMaterial>())
        {
            // A material with nothing held but something reserved still gets a row, so
            // reservations stay visible.
            if (BenchSession.Ledger.Held(m) > 0 || BenchSession.Ledger.Reserved(m) > 0) rows.Add(m);
        }
        return rows;
    }

    /// <summary>
    /// One line a drawer chip puts at the top of its columns when there is stock to hold, filling
    /// whatever width the drawer gave it.
    /// </summary>
    public static void Draw(Widgets w, float x, float y, float width, int columns = 2)
    {
        if (!BenchSession.Active)
        {
            return;
        }

        List<ForgeMaterial> rows = Rows();
        if (rows.Count == 0) return;

        // Above the INVENTORY band the bench draws first - the hand label belongs over the middle of
        // the belt row, not spilling down across the empty crusher notch beneath it.
        bool short_ = BenchSession.Ledger.Short;
        string scrap = BenchSession.ScrapLine();
        // Scrap outranks shortage in the header: with both present, only the scrap warning shows.
        w.Label(x, y, 1,
            scrap.Length > 0 ? "CUT OFF AND UNUSED: " + scrap + " - LOST IF YOU LEAVE"
                             : short_ ? "MATERIALS - YOU ARE SHORT" : "MATERIALS LEFT",
            scrap.Length > 0 ? Widgets.WarnText : short_ ? Widgets.DangerText : Widgets.Dim);
        w.Ui.Rect(x, y + 14f, width, 1f, Widgets.Fade(Widgets.Border, 0.5f));
        float span = width / columns;
        float top = y + HeaderHeight;
        for (int i = 0; i < rows.Count; i++)
        {
            ForgeMaterial m = rows[i];
            float cx = x + (i % columns) * span;
            float cy = top + (i / columns) * RowHeight;
            ForgeMaterialInfo info = ForgeMaterials.Get(m);
            int free = BenchSession.Ledger.Free(m);
            int reserved = BenchSession.Ledger.Reserved(m);
            w.Ui.Rect(cx, cy + 3f, 8f, 8f,
                new Vector4(World.Blocks.Palette[(byte)info.Block], 1f));
            // A negative free amount turns red; a positive reservation shows white, with the
            // reserved count in brackets.
            Vector4 tone = free < 0 ? Widgets.DangerText
                        : reserved > 0 ? Widgets.White : Widgets.Dim;
            w.Chip(cx + 12f, cy,
                reserved > 0 ? $"{info.Display.ToUpperInvariant()} {free} (-{reserved})" : $"{info.Display.ToUpperInvariant()} {free}",
                tone);
        }
        string turn = DiscountLine();
        if (turn is not null)
        {
            // The same rounded-up row count as in Height, so the line lands directly under the
            // last row.
            float line = top + ((rows.Count + columns - 1) / columns) * RowHeight;
            w.Label(x, line + 3f, 1, turn, Widgets.GoodText);
        }
    }

    /// <summary>
    /// What cutting a blank would use, set against what is to hand: a red strip where there is not enough,
    /// amber where it is just enough, green where there is more than enough. Also what a paper job will cost,
    /// before it is taken.
    /// </summary>
    public static void DrawCost(Widgets w, float x, float y, float width, float height)
    {
        w.Ui.Rect(x, y, width, height, Widgets.PanelLight);
        w.Ui.RectOutline(x, y, width, height, 1f, Widgets.Border);

        // With no session, the background and outline are still drawn, so the panel is never left
        // empty.
        if (!BenchSession.Active)
        {
            w.Label(x + 12f, y + HeaderHeight, 1, "THE PORTAL PAYS FOR NOTHING", Widgets.Dim);
            return;
        }

        var bill = BenchSession.Ledger.Bill().ToList();
        if (bill.Count == 0)
        {
            w.Label(x + 12f, y + HeaderHeight, 1, "NOTHING LAID DOWN YET", Widgets.Dim);
            return;
        }

        // Always at least one row, even when the height leaves room for less than one.
        int perColumn = Math.Max(1, (int)((height - 8f) / CostRowHeight));
        float rowY = y + 8f;
        int shown = 0;
        foreach ((ForgeMaterial m, int need, int have) in bill)
        {
            if (shown >= perColumn)
            {
                break;
            }

            // A negative gap means short, zero means exactly enough, positive means spare; have 7
            // against need 5 gives 2, green.
            int gap = have - need;
            Vector4 strip = gap < 0 ? Widgets.Danger : gap == 0 ? Widgets.Warn : Widgets.Good;
            Vector4 tone = gap < 0 ? Widgets.DangerText : gap == 0 ? Widgets.WarnText : Widgets.White;

            w.Ui.Rect(x + 1f, rowY, 3f, CostRowHeight - 1f, strip);
            // WHAT the row is comparing is unmissable - the number pairs sit larger and the arrow
            // between them leaves no doubt that one cost the other. Amounts run right-aligned in a
            // gutter of their own, so every pair lines up under the one above it.
            string left = gap.ToString();
            string right = have.ToString();
            w.LabelRight(x + width - 12f, rowY + 10f, 3, left, tone);
            // The chevron sits 20 units left of the big figure's measured width, so it follows
            // that figure's length.
            float arrowRight = x + width - 12f - BitmapFont.Measure(left, 3) - 20f;
            ForgeChrome.Chevron(w, arrowRight, rowY + 15f, 12f, Widgets.Dim);
            w.LabelRight(arrowRight - 8f, rowY + 17f, 1, right, Widgets.Dim);
            w.Label(x + 12f, rowY + 14f, 2, ForgeMaterials.Get(m).Display.ToUpperInvariant(), Widgets.White);

            w.Ui.Rect(x + 1f, rowY + CostRowHeight - 1f, width - 2f, 1f, Widgets.Fade(Widgets.Border, 0.35f));
            rowY += CostRowHeight;
            shown++;
        }

        // Rows cut off by the height limit are counted rather than silently dropped.
        if (shown < bill.Count)
        {
            w.Label(x + 12f, y + height - 14f, 1, $"+{bill.Count - shown} MORE MATERIALS", Widgets.Dim);
        }
    }

    /// <summary>
    /// An outlined discount box while a bench is working its forging-out list: which die is stamping, and
    /// how the blocks off have been put to use.
    ///
    /// Its own banner in the hand-icon style the rest of the bench's box names are drawn in - a cutter in
    /// a stamp's box beside the words FORGING. The blocks saved of each material then sit in a row beneath it.
    /// </summary>
    public static void DrawDiscount(Widgets w, float x, float y, float width, float height)
    {
        if (!BenchSession.Active) return;
        BenchLedger l = BenchSession.Ledger;

        w.Ui.Rect(x, y, width, height, Widgets.Fade(Widgets.Good, 0.18f));
        w.Ui.RectOutline(x, y, width, height, 1f, Widgets.Good);
        Icons.Draw(w.Ui, Icon.Forging, x + 12f, y + 12f, 12f, Widgets.GoodText);
        string title = $"FORGING {l.Forging}";
        w.Label(x + 32f, y + 12f, 2, title, Widgets.GoodText);
        w.Label(x + 32f + BitmapFont.Measure(title, 2) + 8f, y + HeaderHeight, 1, "TAKES BLOCKS OFF THE PRICE", Widgets.Dim);

        // The blocks off, one cell per material in the order the materials are listed, while they fit.
        int saved = 0;
        foreach (ForgeMaterial m in Enum.GetValues<ForgeMaterial>()) saved += l.Saved(m);
        const float Cell = 24f, GapX = 8f;
        float sx = x + 12f;
        float cellTop = y + HeaderHeight + 24f;
        foreach (ForgeMaterial m in Enum.GetValues<ForgeMaterial>())
        {
            int n = l.Saved(m);
            if (n <= 0) continue;
            string tally = $"-{n} {ForgeMaterials.Get(m).Display.ToUpperInvariant()}";
            float cw = BitmapFont.Measure(tally, 2) + 12f;
            // Cells stop at the first one that would overflow, so a later, shorter tally is never
            // squeezed in after a skipped one.
            if (sx + cw > x + width - 12f) break;
            w.Ui.Rect(sx, cellTop, cw, Cell, Widgets.Fade(Widgets.Good, 0.35f));
            w.Ui.RectOutline(sx, cellTop, cw, Cell, 1f, Widgets.Good);
            w.Label(sx + 6f, cellTop + 5f, 2, tally, Widgets.GoodText);
            sx += cw + GapX;
        }
        // Whether the discount is worth as much as it looks. With nothing of a named kind in the caller's
        // own hands it makes nothing cheaper, and that is stated rather than left to be found out at the
        // crusher - where the blank still comes out under the name, and nothing else differs.
        string turn = l.Discount <= 0 ? "NO BLOCKS OFF YET - RAISE FORGING"
            : saved <= 0 ? $"{l.Discount} BLOCKS OFF - NOTHING HERE TO TAKE THEM"
            : $"{saved} OF {l.Discount} BLOCKS USED";
        float tr = BitmapFont.Measure(turn, 1) + 12f;
        // The status box appears only if it fits after the cells; otherwise it is left out
        // entirely.
        if (sx + tr <= x + width - 12f)
        {
            w.Ui.Rect(sx, cellTop, tr, Cell, Widgets.Panel);
            w.Ui.RectOutline(sx, cellTop, tr, Cell, 1f, Widgets.Border);
            w.Label(sx + 6f, cellTop + 9f, 1, turn, Widgets.Dim);
        }
    }
}
