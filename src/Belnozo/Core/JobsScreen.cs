using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>What you have taken on, as a page of the journal:
/// <b>one job is worth one row and one honest progress line, and what to do about it</b>. A bounty
/// wants you to go and kill; a commission wants the stuff in your bags.</summary>
public sealed class JobsScreen
{
    private readonly Widgets _w;
    private int _scroll;
    private int _selected;

    // Outer padding and the share of the width the list column takes.
    private const float Pad = 16f;
    private const float ListFraction = 0.46f;

    public JobsScreen(Widgets widgets) => _w = widgets;

    /// <summary>
    /// Wheel delta is rounded to whole rows and subtracted, so a positive delta moves the list up.
    /// DrawPage clamps the result, so overshoot here is harmless.
    /// </summary>
    public void OnScroll(float delta) => _scroll -= (int)MathF.Round(delta);

    /// <summary>
    /// Returns to the first row at the top; DrawPage clamps both values again against the current
    /// ledger.
    /// </summary>
    public void Reset()
    {
        _scroll = 0;
        _selected = 0;
    }

    /// <summary>Giving a job up should ask first, so the caller owns the prompt.</summary>
    public event Action<SavedTownJob>? AbandonRequested;

    /// <summary>
    /// Full-screen form: a dimmed backdrop and a panel from y 40 down, with the page inset by Pad
    /// on every side.
    /// </summary>
    public void Draw(int width, int height, TownBoardKeeper keeper, Player player)
    {
        _w.Dimmer(width, height);
        const float top = 40f;
        float panelH = height - top;
        _w.Ui.Rect(0f, top, width, panelH, CharacterTheme.Panel);
        _w.Ui.RectOutline(0f, top, width, panelH, 1f, CharacterTheme.Edge);

        // Height runs from top + Pad down to height - Pad, so a 720-high window gives the page 720
        // - 16 - 56 = 648 and the roomy layout.
        DrawPage(Pad, top + Pad, width - 2f * Pad, height - Pad - (top + Pad), keeper, player);
    }

    /// Everything from the tab row down, so the one journal can hand this screen a column to draw
    /// in.
    public void DrawPage(float x, float y, float w, float h, TownBoardKeeper keeper, Player player)
    {
        // Below 640 pixels of page height every size steps down: shorter rows, smaller text scales
        // and tighter gaps.
        bool compact = h < 640f;
        float rowH = compact ? 50f : 74f;
        // The extra 3 keeps text clear of the raised plate's edge.
        float pad = (compact ? 12f : Pad) + 3f;
        float columnGap = compact ? 10f : 14f;
        float headingH = compact ? 24f : 36f;
        const float rowGap = 6f;

        // By village, then by title.
        var ordered = keeper.Ledger.OrderBy(j => j.Village, StringComparer.OrdinalIgnoreCase)
                                   .ThenBy(j => j.Title, StringComparer.OrdinalIgnoreCase)
                                   .ToList();

        // Floored so the detail column starts on a whole pixel. For example, w = 1000 with a 14
        // gap gives floor(986 * 0.46) = 453.
        float listW = MathF.Floor((w - columnGap) * ListFraction);
        float detailX = x + listW + columnGap;
        float detailW = x + w - detailX;

        // The heading figure reads "5 - 2 READY" when some jobs can be handed in, just the count
        // otherwise, and NONE when the ledger is empty.
        int ready = ordered.Count(j => j.Complete);

        // One plate for the whole of the left column.
        CharacterTheme.Raised(_w.Ui, x, y, listW, h);
        float lx = x + pad, ly = y + pad;
        float lInnerW = listW - 2f * pad, lInnerH = h - 2f * pad;

        JournalKit.Heading(_w, lx, ly, lInnerW, headingH, "WORK IN HAND",
            compact ? 3 : 4,
            ordered.Count == 0 ? "NONE" : ready > 0 ? $"{ordered.Count} - {ready} READY" : $"{ordered.Count}",
            ready > 0 ? CharacterTheme.Green : CharacterTheme.Muted, compact ? 1 : 2);

        // With no jobs there is nothing to select, so this returns before any index into the list;
        // the empty right plate keeps the page's shape.
        if (ordered.Count == 0)
        {
            _w.Label(lx + 4f, ly + headingH + 14f, compact ? 2 : 3,
                "YOU HAVE TAKEN ON NO WORK.", CharacterTheme.Muted);
            _w.Label(lx + 4f, ly + headingH + (compact ? 34f : 50f), compact ? 1 : 2,
                "TOWN BOARDS STAND BESIDE THE HALL DOOR IN EVERY VILLAGE.", CharacterTheme.Muted);
            CharacterTheme.Raised(_w.Ui, detailX, y, detailW, h);
            return;
        }

        // The ledger can shrink between frames, for instance after a give-up, so the selection is
        // pulled back into range before it is used.
        _selected = Math.Clamp(_selected, 0, ordered.Count - 1);
        float listY = ly + headingH + (compact ? 6f : 10f);
        float listH = ly + lInnerH - listY;
        // Counts whole rows that fit, with one gap fewer than rows. For example, listH 400, rowH
        // 74 and gap 6 gives (406 / 80) = 5. There is always at least one row, even when the
        // column is tiny.
        int visible = Math.Max(1, (int)((listH + rowGap) / (rowH + rowGap)));
        // Scroll stops once the last job is on the bottom row; when everything fits, it is held at
        // 0.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, ordered.Count - visible));

        // Rows narrow by 14 only when a scroll track is drawn, so the track never sits over the
        // row text.
        float innerW = lInnerW - (ordered.Count > visible ? 14f : 0f);
        for (int row = 0; row < visible && row + _scroll < ordered.Count; row++)
        {
            int index = row + _scroll;
            DrawRow(lx, listY + row * (rowH + rowGap), innerW, rowH,
                ordered[index], keeper.Ahead(ordered[index]), index == _selected, index, compact);
        }
        if (ordered.Count > visible)
            _w.ScrollTrack(lx + lInnerW - 8f, listY, listH, visible, ordered.Count, _scroll);

        DrawCard(detailX, y, detailW, h, ordered[_selected], keeper.Ahead(ordered[_selected]), player, compact, pad, headingH);
    }

    /// One job: what it is, how far along it is, and why it is not handed in yet. Pressing the row
    /// selects it.
    private void DrawRow(float x, float y, float w, float h, SavedTownJob job, SavedTownJob? ahead, bool selected, int index, bool compact)
    {
        bool hover = _w.Hovered(x, y, w, h);
        JournalKit.Plate(_w.Ui, x, y, w, h, selected, hover);

        // The tick box is the row height less a margin, floored: 74 - 28 = 46 roomy and 50 - 18 =
        // 32 compact.
        float check = MathF.Floor(h - (compact ? 18f : 28f));
        float cx = x + (compact ? 10f : 16f);
        float cy = y + (h - check) * 0.5f;
        if (job.Complete) JournalSprites.TickBox(_w.Ui, cx, cy, check, JournalKit.GreenFill, JournalKit.GreenEdge);
        else
        {
            _w.Ui.Rect(cx, cy, check, check, CharacterTheme.PanelDeep);
            // A gold edge means the job is free to progress; the future ink means another job
            // ranks ahead of it.
            _w.Ui.RectOutline(cx, cy, check, check, 3f, ahead is null ? CharacterTheme.Gold : CharacterTheme.Future);
        }

        // Right hand first: only what is left of the row is left for the title and place names.
        string progress = TownBoardKeeper.ProgressLine(job);
        int progressScale = compact ? 1 : 2;
        float left = cx + check + (compact ? 12f : 20f);
        float right = x + w - (compact ? 12f : 20f);
        // Title width is what remains after the progress text, measured at its own scale, plus a
        // Pad gap.
        float textW = right - BitmapFont.Measure(progress, progressScale) - Pad - left;

        // Title and place stacked as a pair, centred in the row.
        int titleScale = compact ? 2 : 3;
        int subScale = compact ? 1 : 2;
        // Glyphs are 7 units tall per scale, so a roomy title and subtitle stack to 21 + 8 + 14 =
        // 43 pixels.
        float blockH = (7 * titleScale) + 8f + (7 * subScale);
        float textY = y + MathF.Floor((h - blockH) * 0.5f);

        var (tFit, tText) = Widgets.Fit(job.Title.ToUpperInvariant(), textW, titleScale, 1);
        _w.Label(left, textY, tFit, tText, CharacterTheme.Text);
        var (sFit, sText) = Widgets.Fit(ahead is null
            ? job.Village.ToUpperInvariant()
            : job.Village.ToUpperInvariant() + " - WAITING ON " + ahead.Village.ToUpperInvariant(),
            textW, subScale, 1);
        // The subtitle's y uses the fitted title scale, so a shrunk title pulls the subtitle up
        // with it.
        _w.Label(left, textY + (7 * tFit) + 8f, sFit, sText,
            ahead is null ? CharacterTheme.Muted : Widgets.WarnText);

        _w.LabelRight(right, JournalKit.Mid(y, h, progressScale), progressScale, progress,
            job.Complete ? CharacterTheme.Green : CharacterTheme.Muted);

        // The loop index is copied before the lambda captures it, so the click selects this row.
        int captured = index;
        _w.Hot(x, y, w, h, () => _selected = captured);
    }

    /// The detail card: what is wanted and where to find it, how far along the work is, and the
    /// one thing to do next.
    private void DrawCard(float x, float y, float w, float h, SavedTownJob job, SavedTownJob? ahead, Player player, bool compact, float pad, float titleH)
    {
        CharacterTheme.Raised(_w.Ui, x, y, w, h);
        float px = x + pad, py = y + pad;
        float innerW = w - 2f * pad, innerH = h - 2f * pad;

        int titleScale = compact ? 3 : 4;
        var (tFit, tText) = Widgets.Fit(job.Title.ToUpperInvariant(), innerW, titleScale, 1);
        _w.Label(px, py, tFit, tText, CharacterTheme.Text);

        // Complete outranks waiting: a finished job reads READY even when another job is ahead of
        // it.
        string status = job.Complete ? "READY TO HAND IN" : ahead is null ? "OUTSTANDING" : "WAITING";
        float pillY = py + (7 * tFit) + 10f;
        JournalKit.Pill(_w, px, pillY, status,
            job.Complete ? CharacterTheme.Green : ahead is null ? CharacterTheme.Gold : Widgets.WarnText, compact ? 1 : 2);

        float ruleY = pillY + JournalKit.PillHeight(compact ? 1 : 2) + (compact ? 8f : 14f);
        JournalKit.Rule(_w.Ui, px, ruleY, innerW);

        float y2 = ruleY + (compact ? 8f : 14f);
        float rowH = compact ? 28f : 40f;
        Fact(px, y2, innerW, rowH, "POSTED BY", job.Village.ToUpperInvariant(), compact); y2 += rowH;
        Fact(px, y2, innerW, rowH, "ASKED FOR", Asked(job), compact); y2 += rowH;
        Fact(px, y2, innerW, rowH, "PROGRESS", TownBoardKeeper.ProgressLine(job), compact,
            job.Complete ? CharacterTheme.Green : CharacterTheme.Text); y2 += rowH;
        // Kinds with no place get no row, and everything below moves up.
        if (job.PlaceName.Length > 0)
        {
            string label = job.Kind == TownNeedKind.Deliver ? "DELIVER TO" : "THE PLACE";
            Fact(px, y2, innerW, rowH, label, job.PlaceName, compact); y2 += rowH;
        }
        Fact(px, y2, innerW, rowH, "PAYS", $"{job.RewardCoins} COINS", compact, CharacterTheme.Gold); y2 += rowH;
        Fact(px, y2, innerW, rowH, "STANDING", $"+{job.RewardReputation} REPUTATION", compact, CharacterTheme.Green); y2 += rowH + (compact ? 6f : 12f);

        // Counted work gets a bar: what is done so far, against what is asked.
        if (job.Kind is TownNeedKind.Cull or TownNeedKind.Contribute)
        {
            // Guards against a zero or negative Amount; Line clamps progress past the amount to a
            // full bar.
            JournalKit.Line(_w.Ui, px, y2, innerW, compact ? 8f : 12f,
                job.Amount <= 0 ? 0f : (float)job.Progress / job.Amount,
                job.Complete ? CharacterTheme.Green : CharacterTheme.Gold);
            y2 += compact ? 18f : 28f;
        }

        // The action, and the one thing standing between it and becoming progress.
        int actionScale = compact ? 1 : 2;
        var (nFit, nText) = Widgets.Fit(NextStep(job, ahead, player), innerW, actionScale, 1);
        _w.Label(px, y2, nFit, nText, ahead is null ? CharacterTheme.Muted : Widgets.WarnText);

        // Anchored to the card's own floor.
        float buttonH = compact ? 30f : 44f;
        // The button is anchored to the card's bottom rather than the running y, so long content
        // can run under it.
        WarmButton(px, y + h - pad - buttonH, compact ? 120f : 180f, buttonH, "GIVE UP", () => AbandonRequested?.Invoke(job));
    }

    /// A quiet button on a raised plate, its label in the danger ink.
    private void WarmButton(float x, float y, float w, float h, string label, Action action)
    {
        bool hover = _w.Hovered(x, y, w, h);
        CharacterTheme.Raised(_w.Ui, x, y, w, h, hover ? CharacterTheme.SelectedFill : CharacterTheme.Panel, 2f);
        var (scale, text) = Widgets.Fit(label, w - 12f, 2, 1);
        _w.LabelCentred(x + w * 0.5f, JournalKit.Mid(y, h, scale), scale, text, Widgets.DangerText);
        // Fires the shared button hook before the hot zone is registered, if anything is
        // listening.
        Widgets.ButtonSeen?.Invoke(label, x, y, w, h);
        _w.Hot(x, y, w, h, action);
    }

    private static string Asked(SavedTownJob job) => job.Kind switch
    {
        TownNeedKind.Cull => $"{job.Amount} {job.TargetName}",
        TownNeedKind.Contribute => $"{job.Amount} {job.TargetName}",
        TownNeedKind.ClearPoi => "CLEAR " + job.PlaceName,
        _ => "THE POST TO " + job.PlaceName,
    };

    /// The one thing that will make the number move. If somebody ranks ahead of this job, that comes
    /// first - and saying so is the reason the order is visible at all.
    private static string NextStep(SavedTownJob job, SavedTownJob? ahead, Player player)
    {
        if (job.Complete) return "TAKE IT BACK TO THE BOARD IN " + job.Village.ToUpperInvariant();
        if (ahead is not null)
        {
            string jum = ahead.Village.ToUpperInvariant();
            // For a cull ahead, the line says how many kills that job still needs; for other
            // kinds, it says this job counts next time.
            return ahead.Kind == TownNeedKind.Cull
                ? $"KILLS GO TO {jum} FIRST - {ahead.Amount - ahead.Progress} MORE THERE, THEN THIS COUNTS"
                : "CLEARING IT GOES TO " + jum + " FIRST - THIS COUNTS THE NEXT TIME";
        }

        return job.Kind switch
        {
            TownNeedKind.Cull => $"{job.Amount - job.Progress} MORE TO KILL",
            TownNeedKind.Contribute =>
                Enum.TryParse<ForgeMaterial>(job.Target, true, out var metal)
                    ? $"YOU CARRY {player.MaterialCount(metal)} - HAND IT IN AT THE BOARD"
                    : "HAND IT IN AT THE BOARD",
            TownNeedKind.ClearPoi => "PUT DOWN EVERY PACK AT " + job.PlaceName,
            _ => "THE BOARD IN " + job.PlaceName + " TAKES THE LETTER",
        };
    }

    private void Fact(float x, float y, float w, float h, string label, string value, bool compact, System.Numerics.Vector4? ink = null)
    {
        int labelScale = compact ? 1 : 2;
        int valueScale = compact ? 2 : 3;
        _w.Label(x + 4f, JournalKit.Mid(y, h, labelScale), labelScale, label, CharacterTheme.Muted);
        // Values start at a fixed column, so the facts line up whatever their label widths.
        float valueX = x + (compact ? 110f : 200f);
        // The value shrinks to fit between its column and 8 pixels short of the right edge.
        var (fit, text) = Widgets.Fit(value, x + w - 8f - valueX, valueScale, 1);
        _w.Label(valueX, JournalKit.Mid(y, h, fit), fit, text, ink ?? CharacterTheme.Text);
    }
}
