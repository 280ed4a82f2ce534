using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// A town's public notice board. Two parts:
///   - the TAKEN ON sheet: the chores in hand, and what is left of each
///   - the notice: work the town board has ready
/// Each chore is its own tile on the sheet with its take/hand-in button
/// sitting on it. Works the same with one town or many.
public sealed class TownBoardScreen
{
    /// The board this opened at - which notices it shows, who they are from,
    /// and the site its chores bind to.
    public sealed record Posting(int SiteX, int SiteZ, string Village,
        string From, Func<List<SavedTownJob>> Offers);

    private readonly Widgets _w;
    private TownBoardKeeper? _keeper;
    private Player? _player;

    public Posting? Showing { get; private set; }

    public event Action? CloseRequested;
    public event Action<SavedTownJob>? AcceptRequested;
    public event Action<SavedTownJob>? TurnInRequested;
    public event Action<SavedTownJob>? ContributeRequested;
    public event Action<SavedTownJob>? AbandonRequested;

    public TownBoardScreen(Widgets widgets)
    {
        _w = widgets;
    }

    public void Open(TownBoardKeeper keeper, TownBoardFeature board, Player player)
    {
        // Opening any board closes the podium so the board is what Draw shows.
        _podium = null;
        _keeper = keeper;
        _player = player;
        // This board's own notices, read fresh each time they are drawn.
        Showing = new Posting(board.SiteX, board.SiteZ, keeper.Read(board).Village, "",
            () => keeper.Read(board).Posted);
    }

    /// A person's own request board - the chores they want done at their site.
    public void OpenFrom(TownBoardKeeper keeper, Player player, string person,
        SettlementSite site, IReadOnlyList<string> needIds)
    {
        _podium = null;
        _keeper = keeper;
        _player = player;
        Showing = new Posting(site.X, site.Z, site.Name, person,
            () => keeper.PersonJobs(person, needIds, site));
    }

    public void OpenOffers(TownBoardKeeper keeper, Player player, string person,
        SettlementSite site, Func<List<SavedTownJob>> offers)
    {
        _podium = null;
        _keeper = keeper;
        _player = player;
        Showing = new Posting(site.X, site.Z, site.Name, person, offers);
    }

    public void Close()
    {
        Showing = null;
        _podium = null;
    }

    public void Draw(int width, int height)
    {
        // An open podium is drawn in place of the board and ends the frame.
        if (_podium is { } podiumInfo) { DrawPodium(width, height, podiumInfo); return; }
        // With no posting, keeper or player the board draws nothing; the podium takes precedence
        // over a posting.
        if (Showing is not { } posting || _keeper is not { } keeper || _player is not { } player) return;
        _w.Dimmer(width, height);

        // The chores in hand at this site, and the notices not yet taken.
        var taken = keeper.Ledger.Where(j => j.VillageX == posting.SiteX
            && j.VillageZ == posting.SiteZ).ToList();
        // Notices already in the ledger are dropped here, so a chore never shows both as taken and
        // as offered.
        var offers = posting.Offers().Where(p => !keeper.Taken(p)).ToList();

        // Panel height is 136 of chrome plus each section's heading and tile rows; the offers
        // section always reserves at least one row for its empty message. Five taken and two
        // offers give 136 + 26 + 2*154 + 8 + 26 + 154 = 658, then clamped to 360 and to height -
        // 80.
        float panelH = Math.Clamp(136 + (taken.Count > 0 ? HeadingPitch + Rows(taken.Count) * TilePitch + 8 : 0)
            + HeadingPitch + Math.Max(1, Rows(offers.Count)) * TilePitch, 360, Math.Max(360, height - 80));
        float panelX = (width - PanelWidth) * 0.5f, panelY = (height - panelH) * 0.5f;
        _w.Frame(panelX, panelY, PanelWidth, panelH);

        string village = posting.Village.Length > 0 ? posting.Village : "THE TOWN";
        _w.LabelCentred(panelX + PanelWidth * 0.5f, panelY + 18, 3,
            posting.From.Length > 0 ? posting.From.ToUpperInvariant() : "TOWN BOARD", Widgets.White);
        _w.LabelCentred(panelX + PanelWidth * 0.5f, panelY + 46, 2, village.ToUpperInvariant(),
            Widgets.Accent);

        // This town's own % and reputation, and the points that make it full.
        int percent = keeper.PercentAt(posting.SiteX, posting.SiteZ);
        int fullPoints = keeper.PointsForFullAt(posting.SiteX, posting.SiteZ);
        int earned = keeper.ReputationAt(posting.SiteX, posting.SiteZ);
        // Where the climb is worked here, the shown reputation is capped at
        // the town's full points.
        if (keeper.Authoritative) earned = Math.Min(earned, fullPoints);
        _w.Chip(panelX + 24, panelY + 20,
            keeper.Authoritative
                ? Reputation.ChipText(earned, fullPoints)
                : Reputation.PlainChipText(percent, earned, fullPoints),
            percent >= 50 ? Widgets.GoodText : Widgets.Dim);
        string due = Countdown(keeper.UntilRestock);
        // The countdown chip is right-aligned by measuring its text at scale 1 plus the chip's
        // inset.
        _w.Chip(panelX + PanelWidth - 24 - (BitmapFont.Measure(due, 1) + TileInset), panelY + 20, due, Widgets.Dim);

        float y = panelY + HeaderHeight;
        float gridX = panelX + 25;
        if (taken.Count > 0)
        {
            _w.SectionHeading(panelX + 24, y, PanelWidth - 48, "TAKEN ON");
            y += HeadingPitch;
            for (int i = 0; i < taken.Count; i++)
            {
                var (cx, cy) = Cell(gridX, y, i);
                DrawTaken(cx, cy, taken[i], player);
            }
            y += Rows(taken.Count) * TilePitch + 8;
        }

        _w.SectionHeading(panelX + 24, y, PanelWidth - 48,
            posting.From.Length > 0 ? "WORK THEY WANT DOING" : "TOWN NEEDS");
        y += HeadingPitch;
        if (offers.Count == 0)
        {
            _w.LabelCentred(panelX + PanelWidth * 0.5f, y + 40, 2,
                taken.Count > 0 ? "EVERY NOTICE HERE IS TAKEN"
                    : "NOTHING NEEDS DOING RIGHT NOW",
                Widgets.Dim);
        }
        for (int i = 0; i < offers.Count; i++)
        {
            var (cx, cy) = Cell(gridX, y, i);
            DrawOffer(cx, cy, offers[i]);
        }

        _w.Button(panelX + PanelWidth - 24 - TileHeight, panelY + panelH - 48, TileHeight, 34,
            "CLOSE", () => CloseRequested?.Invoke());
    }

    // ---- the layout ----

    public const float PanelWidth = 840f;
    public const int Columns = 3;

    /// Tile size - every chore is one tile.
    public const float TileWidth = 254f;
    public const float TileHeight = 140f;
    public const float TileGap = 14f;

    /// Row spacing - the tile's height and its gap.
    private const float TilePitch = TileHeight + TileGap;

    /// How far the chrome inside a tile keeps off its own edges.
    public const float TileInset = 12f;

    /// Where its button sits, down from the tile's top edge.
    private const float ButtonTop = TileHeight - 44;

    /// Where its reward sits, down from the tile's top edge - above the button.
    private const float PayTop = TileHeight - 72;

    internal const float BarHeight = 4f;

    /// Where a taken chore's progress bar sits, below its head.
    private const float BarTop = 52f;

    /// TAKEN ON / WORK THEY WANT DOING headings sit 26 from the section top,
    /// each cell 154 tall under them (140 + 14).
    private const float HeadingPitch = 26;

    /// The room the title, town name and chips take at the top of the panel.
    private const float HeaderHeight = 76f;

    /// The podium's footer height when the player is not on the board.
    private const float FooterHeight = 60f;

    /// Rows a section of this many tiles takes.
    public static int Rows(int count) => (count + Columns - 1) / Columns;

    /// <summary>
    /// Tiles run left to right, Columns per row; index 4 with 3 columns lands in column 1 of row 1,
    /// one TilePitch down.
    /// </summary>
    public static (float X, float Y) Cell(float gridX, float gridY, int index)
        => (gridX + index % Columns * (TileWidth + TileGap), gridY + index / Columns * TilePitch);

    private void DrawOffer(float x, float y, SavedTownJob job)
    {
        Tile(x, y, job, null);
        Head(x, y, job, Asked(job), Widgets.Dim);
        Reward(x, y, job);
        TileButton(x, y, "TAKE", () => AcceptRequested?.Invoke(job), Widgets.Good);
    }

    private void DrawTaken(float x, float y, SavedTownJob job, Player player)
    {
        Tile(x, y, job, job.Complete ? Widgets.Good : null);
        // A chore with another ahead of it names that one's village.
        var behind = _keeper?.Ahead(job);
        Head(x, y, job, behind is null ? TownBoardKeeper.ProgressLine(job)
            : TownBoardKeeper.ProgressLine(job) + " - AFTER " + behind.Village.ToUpperInvariant(),
            job.Complete ? Widgets.GoodText : behind is null ? Widgets.Dim : Widgets.WarnText);
        // A zero amount has no bar, which also keeps the fraction from dividing by zero.
        if (job.Amount > 0)
        {
            _w.Bar(x + TileInset, y + BarTop, 230f, BarHeight,
                (float)job.Progress / job.Amount, job.Complete ? Widgets.GoodText : Widgets.Accent);
        }
        Reward(x, y, job);

        if (job.Complete)
            TileButton(x, y, "HAND IN", () => TurnInRequested?.Invoke(job), Widgets.Good);
        else if (job.Kind == TownNeedKind.Contribute
                 && Enum.TryParse<ForgeMaterial>(job.Target, true, out var material))
        {
            int held = player.MaterialCount(material);
            int missing = job.Amount - job.Progress;
            // Offers what is held or what is still missing, whichever is less; with 7 held and 3
            // missing the button reads GIVE 3. At zero the button is disabled.
            int give = Math.Min(held, missing);
            TileButton(x, y, give > 0 ? $"GIVE {give}" : "NONE HELD",
                () => ContributeRequested?.Invoke(job), give > 0 ? Widgets.PanelLight : null, give > 0);
        }
        else
            TileButton(x, y, "GIVE UP", () => AbandonRequested?.Invoke(job), Widgets.Danger);
    }

    // ---- the tile ----

    /// A button sized and placed for a chore tile.
    private void TileButton(float x, float y, string label, Action press, Vector4? tint, bool enabled = true)
        => _w.Button(x + TileInset, y + ButtonTop, 230f, 32, label, press, tint, enabled);

    /// The tile itself - light panel, a state wash over it so a finished chore
    /// reads before the words about it, and its chore's stripe down the left
    /// edge. Every head, button and readout sits ON this.
    private void Tile(float x, float y, SavedTownJob job, Vector4? state)
    {
        // A state colour, when given, replaces the kind's tint on the stripe as well as washing
        // the tile.
        Vector4 tint = state ?? Tint(job.Kind);
        _w.Ui.Rect(x, y, TileWidth, TileHeight, Widgets.PanelLight);
        if (state is { } bed)
            _w.Ui.Rect(x, y, TileWidth, TileHeight,
                Widgets.Fade(bed, 0.16f)); // THIN WASH SO TILE READ CLEARLY
        _w.Ui.RectOutline(x, y, TileWidth, TileHeight, 1,
            Widgets.Fade(Widgets.Border, 0.8f));
        _w.Ui.Rect(x, y, 3, TileHeight, tint); // CHORE'S TINT
    }

    /// A chore's head - its icon and its two lines of text at their fixed
    /// place, so the bar under it never moves.
    private void Head(float x, float y, SavedTownJob job, string under, Vector4 underColour)
    {
        Vector4 tint = Tint(job.Kind);
        _w.Ui.Rect(x + 10, y + 10, 34, 34, Widgets.Fade(tint, 0.16f));
        Icons.Draw(_w.Ui, Mark(job.Kind), x + 15, y + 15, 24, tint, Widgets.White);

        float textX = x + 52;
        float textWidth = 190f;
        // The title tries scale 2 and falls back to 1 to fit 190 wide; the text starts at 52 to
        // clear the 34-wide icon box at 10.
        var (subjectScale, subject) = Widgets.Fit(job.Title.ToUpperInvariant(), textWidth, 2, 1);
        _w.Label(textX, y + TileInset, subjectScale, subject, Widgets.White);

        var (lineScale, line) = Widgets.Fit(under, textWidth, 1, 1);
        _w.Label(textX, y + 32, lineScale, line, underColour);
    }

    private void Reward(float x, float y, SavedTownJob job)
    {
        var coins = $"{job.RewardCoins}";
        Icons.Draw(_w.Ui, Icon.Coin, x + TileInset, y + PayTop, 14, Widgets.WarnText);
        _w.Label(x + TileInset + 18, y + PayTop + 1, 2, coins, Widgets.WarnText);
        if (job.RewardReputation > 0)
        {
            _w.LabelRight(x + TileWidth - TileInset, y + PayTop + 3, 1,
                $"+{job.RewardReputation} REP", Widgets.GoodText);
        }
    }

    // ---- what each chore reads as ----

    public static Icon Mark(TownNeedKind kind) => kind switch
    {
        TownNeedKind.Cull => Icon.Cull,
        TownNeedKind.Contribute => Icon.Material,
        TownNeedKind.ClearPoi => Icon.Ruin,
        _ => Icon.Post,
    };

    public static Vector4 Tint(TownNeedKind kind) => kind switch
    {
        TownNeedKind.Cull => Widgets.DangerText,
        TownNeedKind.Contribute => Widgets.WarnText,
        TownNeedKind.ClearPoi => Widgets.Epic,
        _ => Widgets.GoodText,
    };

    private static string Asked(SavedTownJob job) => job.Kind switch
    {
        TownNeedKind.Cull => $"KILL {job.Amount} {job.TargetName}",
        TownNeedKind.Contribute => $"BRING {job.Amount} {job.TargetName}",
        TownNeedKind.ClearPoi => "CLEAR " + job.PlaceName,
        _ => "CARRY THE POST TO " + job.PlaceName,
    };

    /// How long until this board posts new work, worded for the board.
    public static string Countdown(double seconds)
    {
        // Whole hours and the leftover minutes, truncated: 5400 seconds reads 1H 30M. Under a
        // minute reads as due.
        if (seconds >= 3600) return $"NEW NOTICES IN {(int)(seconds / 3600)}H {(int)(seconds % 3600 / 60)}M";
        if (seconds >= 60) return $"NEW NOTICES IN {(int)(seconds / 60)}M";
        return "NEW NOTICES DUE";
    }

    // ---- The podium ----

    /// The podium shown in place of the board while one is open, and when
    /// it was opened.
    private Online.PodiumIs? _podium;
    private DateTime _podiumOpenedAt;

    public void OpenPodium(Online.PodiumIs info)
    {
        // Opening the podium clears the posting, so Close or a later Open is needed to show a
        // board again.
        Showing = null;
        _podium = info;
        // Stamped so the server time in the reply can be advanced while the podium stays open.
        _podiumOpenedAt = DateTime.UtcNow;
    }

    public Online.PodiumIs? Podium => _podium;

    private const float PodiumWidth = 780f, PodiumHeight = 640f;
    private const int PodiumSlots = 5;

    private void DrawPodium(int width, int height, Online.PodiumIs info)
    {
        _w.Dimmer(width, height);

        // A place without a town has nothing to show - say so instead of
        // drawing an empty card.
        float cardH = !info.Found ? 260
            : info.Reserved ? 390
            : PodiumHeight;
        float px = (width - PodiumWidth) * 0.5f, py = (height - cardH) * 0.5f;
        _w.Frame(px, py, PodiumWidth, cardH);
        if (!info.Found)
        {
            _w.LabelCentred(px + PodiumWidth * 0.5f, py + 60, 2, "THERE IS NO TOWN HERE",
                Widgets.White);
            PodiumBack(px, py, cardH);
            return;
        }

        // Title
        _w.LabelCentred(px + PodiumWidth * 0.5f, py + 20, 3,
            info.Town.ToUpperInvariant() + " - THE PODIUM", Widgets.White);

        // -- A town that keeps its own mayor holds no election; said plainly
        //   instead of the mayor's tenure and the leaderboard.
        if (info.Reserved)
        {
            float x = px + PodiumWidth * 0.5f;
            _w.Ui.Rect(px + 28, py + 96, PodiumWidth - 56, 150, Widgets.PanelLight);
            _w.Ui.RectOutline(px + 28, py + 96, PodiumWidth - 56, 150, 1, Widgets.Border);
            _w.Ui.Rect(px + 28, py + 96, 4, 150, Widgets.GoodText);
            _w.LabelCentred(x, py + 130, 3, "THIS TOWN KEEPS ITS OWN MAYOR", Widgets.GoodText);
            _w.LabelCentred(x, py + 176, 1, "NO ELECTION IS HELD HERE", Widgets.Dim);
            _w.LabelCentred(x, py + 200, 1,
                "ITS MAYOR IS PART OF THE STORY - NO DESK, NO CHEST AND NO TAXES", Widgets.Dim);
            PodiumBack(px, py, cardH);
            return;
        }

        // -- INCUMBENT and the election date, side by side.
        float left = px + 28, right = px + PodiumWidth - 28;
        float rowY = py + 78;

        // The clock ticked forward since the reply was read, so the count down
        // and the tenure stay live while the popup is open.
        long elapsed = (long)(DateTime.UtcNow - _podiumOpenedAt).TotalSeconds;
        long serverNow = info.ServerNow + elapsed;

        float rowH = 104;
        _w.Ui.Rect(left, rowY, right - left, rowH, Widgets.PanelLight);
        _w.Ui.RectOutline(left, rowY, right - left, rowH, 1, Widgets.Border);
        _w.Ui.Rect(left, rowY, 4, rowH, info.Mayor.Length > 0 ? Widgets.GoodText : Widgets.Border);

        float colW = (right - left) * 0.5f;
        _w.Label(left + 20, rowY + 14, 1, "MAYOR", Widgets.Dim);
        _w.Label(left + 20, rowY + 34, 3,
            info.Mayor.Length > 0 ? info.Mayor.ToUpperInvariant() : "NOBODY YET",
            info.Mayor.Length > 0 ? Widgets.GoodText : Widgets.Dim);
        // Tenure shows only when a mayor is named and a start time is known; a named mayor without
        // a start time gets no third line.
        if (info.Mayor.Length > 0 && info.MayorSince > 0)
        {
            // Negative gaps count as zero days; 1 day is singular, 0 reads 0 DAYS.
            long days = Math.Max(0, serverNow - info.MayorSince) / 86400;
            _w.Label(left + 20, rowY + 72, 1,
                "IN OFFICE SINCE " + DateOf(info.MayorSince) + " - " + (days == 1 ? "1 DAY" : $"{days} DAYS"),
                Widgets.White);
        }
        else if (info.Mayor.Length == 0)
            _w.Label(left + 20, rowY + 72, 1, "THE TOWN'S OWN MAYOR STANDS", Widgets.Dim);
        _w.Ui.Rect(left + colW, rowY + 14, 1, rowH - 28, Widgets.Fade(Widgets.Border, 0.6f));
        
        // Clamped at zero so an election already past reads as the shortest span rather than
        // negative.
        long untilVote = Math.Max(0, info.NextElection - serverNow);
        _w.Label(left + colW + 20, rowY + 14, 1, "NEXT ELECTION", Widgets.Dim);
        _w.Label(left + colW + 20, rowY + 34, 3, Span(untilVote), Widgets.White);
        _w.Label(left + colW + 20, rowY + 72, 1, "MONDAY " + DateOf(info.NextElection) + " - 00:00 UTC",
            Widgets.Dim);

        // -- THE LEADERBOARD.
        float listY = rowY + rowH + 22;
        _w.Label(left, listY, 2, "THE LEADERBOARD", Widgets.White);
        _w.LabelRight(right, listY + 4, 1, "POINTS PAST 100%", Widgets.Dim);

        float rowsTop = listY + 30;
        int rows = PodiumSlots;
        float rowPitch = 32;
        for (int i = 0; i < rows; i++)
        {
            float y = rowsTop + i * rowPitch;
            // Always five rows; rows past the list are drawn faded, and the very first empty row
            // explains an empty board instead of numbering.
            bool filled = i < info.Top.Count;
            _w.Ui.Rect(left, y, right - left, 28, filled && info.Top[i].You ? Widgets.AccentWash
                : Widgets.Fade(Widgets.PanelLight, filled ? 0.55f : 0.25f));
            if (!filled)
            {
                if (i == 0 && info.Top.Count == 0)
                    _w.Label(left + TileGap, y + 8, 1,
                        "NOBODY IS PAST 100% HERE YET - HAND IN WORK AT THE TOWN BOARD", Widgets.Dim);
                else
                    _w.Label(left + TileGap, y + 8, 1, $"{i + 1}",
                        Widgets.Fade(Widgets.Dim, 0.5f));
                continue;
            }
            var row = info.Top[i];
            var colour = row.You ? Widgets.Accent : i == 0 ? Widgets.Legend : Widgets.White;
            _w.Label(left + TileGap, y + 6, 2, $"{i + 1}", colour);
            _w.Label(left + 54, y + 6, 2, row.Name.ToUpperInvariant(), colour);
            _w.LabelRight(right - TileGap, y + 6, 2, $"+{row.Overflow} POINTS", colour);
        }

        // Under the five rows.
        float footerY = rowsTop + rows * rowPitch + 12;
        // A positive rank means the player is on the board; otherwise the taller footer shows
        // their percent and bar.
        bool your = info.YourRank > 0;
        float footerH = your ? 40 : FooterHeight;
        _w.Ui.Rect(left, footerY, right - left, footerH, Widgets.PanelLight);
        _w.Ui.RectOutline(left, footerY, right - left, footerH, 1, Widgets.Border);
        if (your)
        {
            _w.Label(left + 16, footerY + TileGap, 1,
                $"YOU ARE {Ordinal(info.YourRank)} ON THE BOARD WITH +{info.YourOverflow} POINTS",
                info.YourRank == 1 ? Widgets.GoodText : Widgets.White);
        }
        else
        {
            // Only the bar is clamped to 0..100; the text shows the raw percent.
            int percent = Math.Clamp(info.YourPercent, 0, 100);
            _w.Label(left + 16, footerY + TileInset, 1,
                $"YOU ARE AT {info.YourPercent}% - PASS 100% TO ENTER THE BOARD", Widgets.White);
            _w.Ui.Rect(left + 16, footerY + 36, right - left - 32, 8, Widgets.Panel);
            _w.Ui.Rect(left + 16, footerY + 36, (right - left - 32) * percent / 100f, 8, Widgets.Accent);
        }

        float lastRunAt = footerY + footerH + TileInset;
        if (info.LastKind.Length > 0)
        {
            string lastRun = info.LastKind switch
            {
                "NOBODY" => "THE LAST ELECTION FOUND NOBODY ON THE BOARD - NOTHING CHANGED",
                "COIN FLIP" => $"THE LAST ELECTION WAS A TIE BETWEEN {info.LastTied.ToUpperInvariant()}" +
                       $" - THE COIN (ROLL {info.LastRoll:F3}) CHOSE {info.LastWinner.ToUpperInvariant()}",
                "KEPT" => "THE LAST ELECTION KEPT " + info.LastWinner.ToUpperInvariant(),
                _ => "THE LAST ELECTION SEATED " + info.LastWinner.ToUpperInvariant(),
            };
            // Joined names and winner can run long, so the line is cut to one line.
            _w.Label(left, lastRunAt, 1, Fit(lastRun), Widgets.Dim);
        }

        _w.Label(left, py + cardH - 90, 1,
            "EVERY MONDAY THE LEADER OF THE BOARD HOLDS THE SEAT - A MAYOR WHO LEADS KEEPS IT", Widgets.Dim);

        PodiumBack(px, py, cardH);
    }

    /// The podium's one action, centred at the foot of every card.
    private void PodiumBack(float px, float py, float cardH)
    {
        float bx = px + (PodiumWidth - 200) / 2.0f;
        _w.Button(bx, py + cardH - 62, 200, 36, "BACK", () => CloseRequested?.Invoke());
    }

    /// A last-election line must fit the card in one line.
    private static string Fit(string text) => text.Length <= 96 ? text : text[..93] + "...";


    /// <summary>
    /// Unix seconds to a UTC date in a fixed culture, so the format does not follow the user's
    /// locale.
    /// </summary>
    internal static string DateOf(long unix)
        => DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);

    /// A short span, in the largest unit that says something - tenure reads
    /// 2D 4H, the count down reads 6H 12M.
    public static string Span(long seconds)
    {
        // Shows only the two largest units; 187000 seconds reads 2D 3H. Anything under a minute,
        // including zero, reads 1M.
        long days = seconds / 86400, hours = seconds % 86400 / 3600, minutes = seconds % 3600 / 60;
        if (days > 0) return $"{days}D {hours}H";
        if (hours > 0) return $"{hours}H {minutes}M";
        return $"{Math.Max(1, minutes)}M";
    }

    /// "1ST", "2ND" for a rank - 11-13 are the odd ones out.
    public static string Ordinal(int n)
    {
        // 11, 12, 13 and 111 to 113 take TH; otherwise the last digit decides, so 22 reads 22ND.
        int mod = n % 100;
        string suffix = mod is >= 11 and <= 13 ? "TH" : (n % 10) switch
        {
            1 => "ST",
            2 => "ND",
            3 => "RD",
            _ => "TH",
        };
        return n + suffix;
    }
}
