using System.Numerics;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
///   The player's property: the homes they own and the land they hold.
///   The homes page lists each house with its value, shows a thumbnail of the
///   picked one and sells it after a confirmation. The land page lists the
///   homesteads, draws the picked one's squares on a plan and offers what can
///   be done to it from here. ESC backs out of a pending confirmation first,
///   then closes the screen.
/// </summary>
public sealed class PropertiesScreen
{
    private readonly Widgets _w;
    // The homes you own, with the town and country kept beside every record.
    private readonly List<(SavedHome Home, string Town, string Country)> _deeds = new();
    private int _scroll;
    private int _confirming = -1;
    private int _coins;
    private string _note = "";
    private OwnedPage _page = OwnedPage.Homes;
    // Your land and what you are owed. _landScroll is the land page's own
    // scroll, kept apart from the homes page's.
    private readonly List<LandRow> _land = new();
    private int _landSelected;
    private int _landScroll;
    private HomesteadOwed _owed = new();
    private int _stoneBag;
    private string _visitorOf = "";
    // Giving up a homestead asks once before it happens.
    private string _confirmGiveUp = "";
    // The square picked on the plan - a lattice tile (cx, cz) of the selected
    // land, or null.
    private (int CX, int CZ)? _squareSelected;
    private string _confirmSquare = "";
    private int _selected;

    public PropertiesScreen(Widgets widgets)
    {
        _w = widgets;
    }

    public event Action? CloseRequested;
    public event Action<SavedHome>? SellRequested;

    public void Say(string line)
    {
        // A note replaces any pending confirmation, so the two are never shown together.
        _note = line;
        _confirming = -1;
        _confirmGiveUp = "";
        _confirmSquare = "";
    }

    /// <summary>A homestead of yours is to be renamed, by its id.</summary>
    public event Action<string>? RenameRequested;

    /// <summary>A homestead of yours is GIVEN UP.</summary>
    public event Action<string>? GiveUpRequested;

    /// <summary>One added square of a homestead is GIVEN UP - the rest unmoved.</summary>
    public event Action<string, int, int>? GiveUpSquareRequested;

    public event Action? CollectRequested;
    public event Action? PutStoneByRequested;

    /// <summary>Edit the picked piece of land</summary>
    public event Action<string>? EditRequested;
    /// <summary>Hire a balloonist for the picked land</summary>
    public event Action<string>? HireRequested;
    /// <summary>Take back the pieces that were set aside</summary>
    public event Action<string>? TakeBackRequested;

    /// <summary>The page the screen is showing - only for the playtest to read.</summary>
    internal OwnedPage PageForChecks => _page;

    /// <summary>
    ///   The screen's note to you - the line it shows after saying it has
    ///   done something. Only for the playtest to read.
    /// </summary>
    internal string NoteForChecks => _note;

    /// <summary>Fills the land page: your homesteads, what you are owed and the stone in your bag.</summary>
    public void SetLand(
        IReadOnlyList<LandRow> rows, HomesteadOwed owed, int stoneInBag, string visitorOf = "",
        bool? landPage = null)
    {
        // Keep the picked land by its id, not its index: the row may have
        // moved or be gone - then the list opens on the land at your own desk.
        var keep = _land.Count > 0 && _landSelected < _land.Count ? _land[_landSelected].Id : "";
        _land.Clear();
        // Rows are sorted by name, and by id where names tie, both ordinal. The order stays the
        // same across refreshes, so the kept id below finds the same row, and the list does not
        // reshuffle between calls.
        _land.AddRange(rows.OrderBy(r => r.Name, StringComparer.Ordinal)
            .ThenBy(r => r.Id, StringComparer.Ordinal));
        _owed = owed;
        _stoneBag = stoneInBag;
        // Whose land this is once a visitor is in it - the page words itself
        // for that and disables what a visitor cannot do.
        _visitorOf = visitorOf;
        var find = _land.FindIndex(r => r.Id == keep);
        // If the kept id is gone (or nothing was picked), the list falls back to the land at your
        // own desk. If that is missing too, the Math.Max below turns -1 into row 0.
        if (find < 0) find = _land.FindIndex(r => r.AtOwnDesk);
        _landSelected = Math.Max(0, find);
        // A refresh drops both pending confirmations, so a confirm strip never outlives the data
        // it was asked about.
        _confirmGiveUp = "";
        _confirmSquare = "";
        // A picked square only survives if the same land is still picked and its lattice still
        // holds that tile. Otherwise a square from another homestead, or one just given up, would
        // stay highlighted and stay aimed at by the give-up row.
        if (_squareSelected is { } told &&
            (_landSelected >= _land.Count || _land[_landSelected].Id != keep ||
             !_land[_landSelected].Lattice.Contains(told)))
            _squareSelected = null;

        // None = leave the page where it is.
        if (landPage is { } forced) _page = forced ? OwnedPage.Land : OwnedPage.Homes;
    }

    /// <summary>Which page is showing - set directly for the playtest.</summary>
    internal void ShowPageForChecks(OwnedPage page) => _page = page;

    public void Open(IEnumerable<(SavedHome Home, string Town, string Country)> deeds, int coins)
    {
        _deeds.Clear();
        // Homes are listed most valuable first. _selected and _confirming are indices into this
        // order, so Open also resets the confirmation.
        _deeds.AddRange(deeds.OrderByDescending(row => HomeKeeper.ValueOf(row.Home)));
        _coins = coins;
        _scroll = 0;
        _confirming = -1;
        _note = "";
        _page = OwnedPage.Homes;
        _confirmGiveUp = "";
        _confirmSquare = "";
        _squareSelected = null;
    }

    public void OnScroll(float wheel)
    {
        if (_page == OwnedPage.Land)
        {
            // One row per wheel event whatever its size, since only the sign of the wheel is used.
            // The upper bound is clamped when the list is drawn.
            _landScroll = Math.Max(0, _landScroll - Math.Sign(wheel));
            return;
        }
        _scroll = Math.Max(0, _scroll - Math.Sign(wheel));
    }

    public void OnKeyDown(Key key)
    {
        if (key != Key.Escape) return;
        // ESC unwinds one level at a time: a pending sale, then a pending give-up, then a pending
        // square give-up. It closes the screen only when none of them is waiting.
        if (_confirming >= 0) { _confirming = -1; return; }
        if (_confirmGiveUp.Length > 0) { _confirmGiveUp = ""; return; }
        if (_confirmSquare.Length > 0) { _confirmSquare = ""; return; }
        CloseRequested?.Invoke();
    }

    public void Draw(int width, int height)
    {
        float ox = GmTools.Shell(_w, width, height);
        // The shared band of tabs at the top; picking any tab closes this screen.
        ForgeChrome.DrawTabs(_w, width, ForgeTab.Portal, "OFFICE", _ => CloseRequested?.Invoke());
        if (_page == OwnedPage.Land)
        {
            DrawLandLibrary(GmTools.LibX + ox);
            DrawLandPlan(GmTools.ViewX + ox, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH, ox);
            DrawLandForm(GmTools.FormX + ox, GmTools.FormY, 408f, GmTools.FormH);
            return;
        }
        DrawLibrary(GmTools.LibX + ox);
        DrawPortrait(GmTools.ViewX + ox, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH, ox);
        DrawDeedForm(GmTools.FormX + ox, GmTools.FormY, 408f, GmTools.FormH);
    }

    // The left column, the shared frame (GmTools.Shell) around it.
    private void DrawLibrary(float x)
    {
        var worth = _deeds.Sum(row => HomeKeeper.ValueOf(row.Home));
        GmTools.Heading(_w, x, GmTools.HeadY, 420f,
            "YOUR PROPERTY", _deeds.Count == 1 ? "1 PROPERTY" : $"{_deeds.Count} PROPERTIES");
        // The ruled search line - not a working field here.
        GmTools.Search(_w, x, GmTools.SearchY, 420f, $"PORTFOLIO {worth}", $"PURSE {_coins}", null, false);
        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);

        int visible = (int)(GmTools.ListH / 28f);
        // The scroll is clamped here rather than in OnScroll because the row count can change
        // between frames. For example, with ListH 560 there are 20 visible rows, and 25 homes give
        // a largest scroll of 5. With fewer homes than rows it stays 0.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, _deeds.Count - visible));
        // An empty list clamps to 0. The other columns read _deeds[_selected] only after checking
        // Count, and they rely on this clamp having run earlier in the same Draw.
        _selected = Math.Clamp(_selected, 0, Math.Max(0, _deeds.Count - 1));
        for (int row = 0; row < visible && row + _scroll < _deeds.Count; row++)
        {
            // Captured per row, not read from _selected at click time: a
            // selection queued earlier this frame and not yet applied would
            // otherwise aim the confirm strip at the wrong house.
            int index = row + _scroll;
            var (home, town, country) = _deeds[index];
            float y = GmTools.ListY + row * 28f;
            // An unnamed home falls back to its structure's catalogue name.
            var name = home.Name.Length > 0
                ? home.Name
                : StructureLibrary.Find(home.Home)?.Name ?? home.Home;
            GmTools.ListRow(_w, x, y, 410f, Icon.Furniture, name.ToUpperInvariant(),
                $"{town.ToUpperInvariant()} - {HomeKeeper.ValueOf(home)}", index == _selected);
            // Clicking a row drops any pending sale and the note, so the confirm strip and message
            // always belong to the current pick.
            _w.Hot(x, y, 410f, 28f, () =>
            {
                _selected = index;
                _confirming = -1;
                _note = "";
            });
        }

        GmTools.Track(_w, x + 410f, GmTools.ListY, GmTools.ListH - 2f, visible, _deeds.Count, _scroll);
        if (_deeds.Count == 0)
        {
            _w.LabelCentred(x + 420f * 0.5f, GmTools.ListY + 20f, 1,
                "YOU DO NOT OWN ANY PROPERTY YET", Widgets.Dim);
            _w.LabelCentred(x + 420f * 0.5f, GmTools.ListY + 38f, 1,
                "HOUSES ARE BOUGHT FROM THE BOARD OUTSIDE THEM", Widgets.Dim);
        }

        DrawPageFoot(x);
    }

    // BACK and the two page buttons, side by side along the foot of the
    // left column.
    private void DrawPageFoot(float x)
    {
        GmTools.Foot(_w, x, GmTools.FootY, 100f, "BACK", () => CloseRequested?.Invoke());
        float owned = x + 100f + 8f;
        GmTools.Foot(_w, owned, GmTools.FootY, 154f, "OWNED HOMES",
            () => { _page = OwnedPage.Homes; _confirmGiveUp = ""; }, _page == OwnedPage.Homes);
        owned += 154f + 8f;
        GmTools.Foot(_w, owned, GmTools.FootY, 154f, "OWNED LAND",
            () => { _page = OwnedPage.Land; _confirming = -1; }, _page == OwnedPage.Land);
    }

    // The middle column: a thumbnail of the picked home, with where it
    // stands, its town and country, and what it is worth under it.
    private void DrawPortrait(float x, float y, float w, float h, float ox)
    {
        GmTools.Hint(_w, GmTools.CanvasX + ox, GmTools.HeadY, GmTools.CanvasW,
            _note.Length > 0 ? "" : "FURNISHED VALUE COUNTS DOUBLE - A HOUSE YOU FURNISH IS A BET THAT PAYS");
        if (_note.Length > 0)
            _w.Label(GmTools.CanvasX + ox + 12f, GmTools.HeadY + 9f, 1, _note,
                Widgets.DangerText);

        GmTools.CanvasFrame(_w, x, y, w, h);
        if (_deeds.Count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f - 4f, 1, "NOTHING TO SHOW",
                Widgets.Fade(Widgets.Dim, 0.55f));
            return;
        }

        // Safe to index: the list is non-empty here, and DrawLibrary clamped _selected before this
        // in the same frame.
        var (home, town, country) = _deeds[_selected];
        StructureThumbnail.Draw(_w, home.Home, x + (w - 420f) * 0.5f,
            y + (h - 420f) * 0.5f - 20f, 420f,
            false);
        float nx = x + 12f;
        nx += GmTools.Readout(_w, nx, y + h - 32f, $"{home.X}, {home.Z}", accent: false);
        nx += GmTools.Readout(_w, nx, y + h - 32f, town.ToUpperInvariant(), accent: false);
        nx += GmTools.Readout(_w, nx, y + h - 32f, country.ToUpperInvariant(), accent: false);
        GmTools.Readout(_w, nx, y + h - 32f, $"WORTH {HomeKeeper.ValueOf(home)}", accent: true);
    }

    // The right column: the portfolio's numbers, the picked home's numbers,
    // and the sale with its confirmation.
    private void DrawDeedForm(float x, float y, float w, float h)
    {
        float pw = w - 10f;
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1f, Widgets.Border);
        var worth = _deeds.Sum(row => HomeKeeper.ValueOf(row.Home));
        var kept = _deeds.Sum(row => HomeKeeper.FurnishingsIn(row.Home));
        GmTools.Heading(_w, x, GmTools.HeadY, w, "THE NUMBERS", $"PURSE {_coins}",
            Widgets.Accent, Widgets.WarnText);

        float row = GmTools.Group(_w, x, y, pw, "THE PORTFOLIO");
        row = GmTools.ReadOnly(_w, x, row, pw, "PROPERTIES", _deeds.Count.ToString());
        row = GmTools.ReadOnly(_w, x, row, pw, "TOTAL WORTH", worth.ToString(), "COINS", Widgets.WarnText);
        row = GmTools.ReadOnly(_w, x, row, pw, "FURNISHINGS", kept.ToString(), "COUNTS DOUBLE");
        row = GmTools.ReadOnly(_w, x, row, pw, "IN THE PURSE", _coins.ToString(), "COINS", Widgets.WarnText);

        if (_deeds.Count == 0) return;

        // The picked home: its name and the town and country kept for it.
        var (deed, town, country) = _deeds[_selected];
        int cost = HomeKeeper.CostOf(deed.Home);
        int furnishings = HomeKeeper.FurnishingsIn(deed);
        int value = HomeKeeper.ValueOf(deed);
        string deedName = deed.Name.Length > 0
            ? deed.Name
            : StructureLibrary.Find(deed.Home)?.Name ?? deed.Home;
        row = GmTools.Group(_w, x, row, pw, GmTools.Fit(deedName.ToUpperInvariant(), 1, 300f));
        row = GmTools.ReadOnly(_w, x, row, pw, "TOWN", town.ToUpperInvariant());
        row = GmTools.ReadOnly(_w, x, row, pw, "COUNTRY", country.ToUpperInvariant());
        row = GmTools.ReadOnly(_w, x, row, pw, "STANDS AT", $"{deed.X}, {deed.Z}");
        // What the HOUSE cost - furnishings are bought piecemeal by placing
        // them, so there is no one price to show for them.
        row = GmTools.ReadOnly(_w, x, row, pw, "BOUGHT FOR", cost.ToString(), "COINS", Widgets.WarnText);
        // Furnishings count double when the house is valued.
        row = GmTools.ReadOnly(_w, x, row, pw, "FURNISHINGS", $"{furnishings} X2",
            $"= {furnishings * 2}");
        row = GmTools.ReadOnly(_w, x, row, pw, "INSIDE", deed.Furniture.Count.ToString(), "PIECES");
        row = GmTools.ReadOnly(_w, x, row, pw, "WORTH", value.ToString(), "COINS", Widgets.WarnText);
        GmTools.Note(_w, x, row + 6f, pw, "SELLING IS FINAL. EVERYTHING INSIDE", Widgets.DangerText);
        GmTools.Note(_w, x, row + 24f, pw, "COMES DOWN WITH THE HOUSE.", Widgets.DangerText);

        // The confirmation is keyed by list index. Picking another row resets it, so the confirm
        // strip only ever shows for the house it was asked about.
        if (_confirming != _selected)
        {
            GmTools.Foot(_w, x, GmTools.FootY, 408f, $"SELL FOR {value}", () => _confirming = _selected,
                tint: Widgets.Danger);
            return;
        }

        GmTools.Foot(_w, x, GmTools.FootY, 196f, "CONFIRM THE SALE", () =>
        {
            // The event is raised with the record first, and only then is the local row removed.
            // The screen drops the house without waiting for an answer, and the selection is
            // clamped so it stays inside the shorter list, or goes to 0 when it becomes empty.
            SellRequested?.Invoke(deed);
            _deeds.RemoveAt(_selected);
            _confirming = -1;
            _selected = Math.Clamp(_selected, 0, Math.Max(0, _deeds.Count - 1));
        }, tint: Widgets.Danger);
        GmTools.Foot(_w, x + 196f + 8f, GmTools.FootY, 204f, "KEEP IT",
            () => _confirming = -1);
    }

    // YOUR LAND - the homesteads you hold, with the page's own scroll and
    // selection (the shared _scroll belongs to the homes page).
    private void DrawLandLibrary(float x)
    {
        GmTools.Heading(_w, x, GmTools.HeadY, 420f,
            _visitorOf.Length > 0 ? "THIS IS " + _visitorOf + "'S LAND" : "YOUR LAND", _land.Count == 1 ? "1 HOMESTEAD" : $"{_land.Count} HOMESTEADS");
        string credit = _owed.IsEmpty
            ? "NOTHING OWED"
            : "OWED " + HomesteadOffice.Paid.Words(new HomesteadOffice.Goods(_owed.Deeds, _owed.Stone, _owed.Assets));
        GmTools.Search(_w, x, GmTools.SearchY, 420f, $"PURSE {_coins}",
            credit.Length > 30 ? "SOMETHING OWED" : credit, null, false);
        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);

        int visible = (int)(GmTools.ListH / 28f);
        _landScroll = Math.Clamp(_landScroll, 0, Math.Max(0, _land.Count - visible));
        _landSelected = Math.Clamp(_landSelected, 0, Math.Max(0, _land.Count - 1));
        for (int row = 0; row < visible && row + _landScroll < _land.Count; row++)
        {
            int index = row + _landScroll;
            var land = _land[index];
            float y = GmTools.ListY + row * 28f;
            string primary = land.Name.ToUpperInvariant();
            string secondary = (land.Town.Length > 0 ? "NEAR " + land.Town.ToUpperInvariant() + " - " : "") +
                               $"{land.Squares} SQ";
            GmTools.ListRow(_w, x, y, 410f, Icon.Deed, primary, secondary,
                index == _landSelected, land.Review ? Widgets.Warn : null);
            _w.Hot(x, y, 410f, 28f, () =>
            {
                // Picking other land clears the square pick and both land confirmations, since
                // they were about the previous homestead.
                _landSelected = index;
                _confirmGiveUp = "";
                _confirmSquare = "";
                _squareSelected = null;
                _note = "";
            });
        }

        GmTools.Track(_w, x + 410f, GmTools.ListY, GmTools.ListH - 2f, visible, _land.Count, _landScroll);
        if (_land.Count == 0)
        {
            _w.LabelCentred(x + 420f * 0.5f, GmTools.ListY + 20f, 1,
                "YOU HOLD NO LAND YET", Widgets.Dim);
            _w.LabelCentred(x + 420f * 0.5f, GmTools.ListY + 38f, 1,
                "A MAYOR SELLS LAND DEEDS. HOLD ONE IN THE WILD", Widgets.Dim);
            _w.LabelCentred(x + 420f * 0.5f, GmTools.ListY + 52f, 1,
                "AND RIGHT-CLICK TO CLAIM A SQUARE.", Widgets.Dim);
        }

        DrawPageFoot(x);
    }

    /// <summary>
    ///   The plan's scale and where its top-left lands: every lattice tile is
    ///   drawn, the grid FITTED to them, so an island or a long arm is shown
    ///   whole. (min CX, min CZ, block, origin X, origin Y, width, height).
    /// </summary>
    private static (int MinCx, int MinCz, float Block, float OriginX, float OriginY, float W, float H)
        PlanOf(LandRow row, float x, float y, float w, float h)
    {
        // The lattice must not be empty, since Min and Max throw on an empty sequence. Callers
        // only reach this with a picked land. The span counts tiles, so cx from -1 to 2 gives
        // spanX 4.
        int minCx = row.Lattice.Min(l => l.AnchorX), spanX = row.Lattice.Max(l => l.AnchorX) - minCx + 1;
        int minCz = row.Lattice.Min(l => l.AnchorZ), spanZ = row.Lattice.Max(l => l.AnchorZ) - minCz + 1;
        // The larger span sets the scale, and margins are held back for the readouts. With w 600,
        // h 500 and a span of 4, min(520, 360) / 4 gives 90 per tile. The result is kept between
        // 24 and 240 so a single square does not flood the frame and a sprawling one stays
        // clickable.
        var block = Math.Clamp(Math.Min(w - 80f, h - 140f) / Math.Max(spanX, spanZ), 24f, 240f);
        float pw = block * spanX, ph = block * spanZ;
        // The plan is centred in the frame less a 40 band at the bottom for the readouts, then
        // nudged down 8.
        return (minCx, minCz, block, x + (w - pw) * 0.5f, y + (h - 40f - ph) * 0.5f + 8f,
                pw, ph);
    }

    /// <summary>Where the plan draws tile (cx, cz), at the surface's own width</summary>
    internal Vector2 TileCentreForChecks(int cx, int cz, int width = 1920)
    {
        // The screen's horizontal offset depends on the surface width, so the playtest must pass
        // the width it drew at to hit the same centre.
        float ox = GmTools.Origin(width);
        var p = PlanOf(_land[_landSelected], GmTools.ViewX + ox, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        return new Vector2(p.OriginX + (cx - p.MinCx) * p.Block + p.Block * 0.5f,
                           p.OriginY + (cz - p.MinCz) * p.Block + p.Block * 0.5f);
    }

    /// <summary>The tile picked on the plan - a playtest read only</summary>
    internal (int CX, int CZ)? SquarePickedForChecks => _squareSelected;

    // The plan: the selected land's whole lattice on its own grid, with the
    // buildings, the pieces, the desk and a north marker, and readouts under
    // it: the founding coordinates, the nearest town, the biome and the
    // number of squares.
    private void DrawLandPlan(float x, float y, float w, float h, float ox)
    {
        GmTools.Hint(_w, GmTools.CanvasX + ox, GmTools.HeadY, GmTools.CanvasW,
            _note.Length > 0 ? "" : "YOUR LAND - ADD SQUARES EDGE TO EDGE WITH MORE DEEDS, OR FOUND ANOTHER HOMESTEAD FAR FROM THIS ONE");
        if (_note.Length > 0)
            _w.Label(GmTools.CanvasX + ox + 12f, GmTools.HeadY + 9f, 1,
                _note, Widgets.DangerText);
        GmTools.CanvasFrame(_w, x, y, w, h);
        if (_land.Count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f - 4f, 1, "NOTHING TO SHOW",
                Widgets.Fade(Widgets.Dim, 0.55f));
            return;
        }

        var land = _land[_landSelected];
        var plan = PlanOf(land, x, y, w, h);
        int minCx = plan.MinCx, minCz = plan.MinCz;
        float block = plan.Block, ptX = plan.OriginX, ptZ = plan.OriginY;
        float pw = plan.W, ph = plan.H;
        // A square can only be picked when someone handles the give-up and there is more than one
        // square to lose.
        bool canGiveUp = GiveUpSquareRequested != null && land.Lattice.Count > 1;
        foreach (var (cx, cz) in land.Lattice)
        {
            float sx = ptX + (cx - minCx) * block, sy = ptZ + (cz - minCz) * block;
            // The founding square is the lattice tile (0, 0). It is drawn brighter and can never
            // be given up.
            bool first = cx == 0 && cz == 0;
            bool picked = canGiveUp && _squareSelected is { } told && told.CX == cx && told.CZ == cz;
            // Copied into locals for the click handler below.
            int square = cx, other = cz;
            _w.Ui.Rect(sx, sy, block, block, Widgets.Fade(first ? new Vector4(0.30f, 0.86f, 0.74f, 1f)
                : new Vector4(0.22f, 0.62f, 0.54f, 1f), first ? 0.34f : 0.26f));
            _w.Ui.RectOutline(sx, sy, block, block, picked ? 3 : 1,
                picked ? Widgets.White : new Vector4(0.36f, 0.92f, 0.82f, 0.9f));
            // A block too small for its words keeps only its outline.
            if (block >= 56f)
                _w.Label(sx + 6f, sy + 6f, 1,
                    picked ? first ? "PICKED - FIRST SQUARE" : "PICKED"
                    : first ? "FIRST SQUARE" : "ADDED",
                    Widgets.Fade(Widgets.White, 0.7f));
            if (canGiveUp)
                _w.Hot(sx, sy, block, block,
                    () => { _squareSelected = (square, other); _confirmSquare = ""; });
        }
        const float Unit = 1.5f;
        // Span is taken as the number of world blocks per square, which converts world positions
        // into plan pixels. Math.Max guards against a zero span. For example, a block of 90 with
        // Span 16 gives 5.625 pixels per world block.
        float perBlock = block / Math.Max(1, land.Span);
        // The plan's pixel position of square (0, 0), so building, piece and desk coordinates are
        // placed from the same origin as the tiles.
        float unitX = ptX - minCx * block, unitZ = ptZ - minCz * block;
        // Buildings as small squares, pieces as dots, then the desk.
        foreach (var (sx, sz) in land.BuildingSpots)
            _w.Ui.Rect(unitX + sx * perBlock - 3f, unitZ + sz * perBlock - 3f,
                6f, 6f, Widgets.WarnText);
        foreach (var (sx, sz) in land.PropSpots)
            _w.Ui.Rect(unitX + sx * perBlock - Unit, unitZ + sz * perBlock - Unit,
                Unit * 2f, Unit * 2f, Widgets.White);
        float dx = unitX + land.DeskX * perBlock, dz = unitZ + land.DeskZ * perBlock;
        _w.Ui.Rect(dx - 5f, dz - 5f, 10f, 10f, Widgets.Accent);
        _w.Ui.RectOutline(dx - 5f, dz - 5f, 10f, 10f, 1, Widgets.White);
        _w.Label(dx + 10f, dz - 3f, 1, "THE DESK", Widgets.Accent);
        // A north marker beside the plan
        _w.Label(ptX + pw + 10f, ptZ - 2f, 1, "N", Widgets.Dim);
        _w.Ui.Rect(ptX + pw + 10f + 3f, ptZ + 10f, 1f, 22f, Widgets.Dim);
        _w.Ui.Rect(ptX + pw + 10f, ptZ + 10f, 7f, 1f, Widgets.Dim);

        float readX = x + 12f;
        readX += GmTools.Readout(_w, readX, y + h - 32f,
            $"{land.FounderX}, {land.FounderZ}", accent: false);
        readX += GmTools.Readout(_w, readX, y + h - 32f,
            land.Town.Length > 0 ? land.Town.ToUpperInvariant() : "OPEN COUNTRY", accent: false);
        readX += GmTools.Readout(_w, readX, y + h - 32f, land.Biome.ToUpperInvariant(), accent: false);
        GmTools.Readout(_w, readX, y + h - 32f, $"{land.Squares} SQUARES", accent: true);
    }

    /// <summary>
    ///   The homestead, its counts, and the things you can do to it from
    ///   here.
    /// </summary>
    private void DrawLandForm(float x, float y, float w, float h)
    {
        float pw = w - 10f;
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1f, Widgets.Border);
        GmTools.Heading(_w, x, GmTools.HeadY, w, "THE LAND", $"PURSE {_coins}",
            Widgets.Accent, Widgets.WarnText);
        if (_land.Count == 0)
        {
            float h0 = GmTools.Group(_w, x, y, pw, "NO LAND");
            GmTools.Note(_w, x, h0 + 6f, pw, "BUY A LAND DEED FROM A MAYOR, HOLD IT", Widgets.Dim);
            GmTools.Note(_w, x, h0 + 24f, pw, "IN THE WILD AND RIGHT-CLICK.", Widgets.Dim);
            DrawOwedRows(x, h0 + 54f, pw);
            return;
        }

        var land = _land[_landSelected];
        // Invariant culture keeps the block count free of locale digit grouping.
        var squareWord = HomesteadBook.Current.SquareBlocks.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        float row = GmTools.Group(_w, x, y, pw, GmTools.Fit(land.Name.ToUpperInvariant(),
            1, 300f));
        row = GmTools.ReadOnly(_w, x, row, pw, "SQUARES", land.Squares.ToString(), $"{squareWord} X {squareWord} BLOCKS EACH");
        row = GmTools.ReadOnly(_w, x, row, pw, "NEAR",
            land.Town.Length > 0 ? land.Town.ToUpperInvariant() : "OPEN COUNTRY");
        row = GmTools.ReadOnly(_w, x, row, pw, "COUNTRY", land.Biome.ToUpperInvariant());
        row = GmTools.ReadOnly(_w, x, row, pw, "FOUNDED", Founded(land.FoundedUtc));
        row = GmTools.ReadOnly(_w, x, row, pw, "BUILDINGS", land.Buildings.ToString());
        row = GmTools.ReadOnly(_w, x, row, pw, "PIECES", land.Props.ToString());
        if (land.Review)
        {
            GmTools.Note(_w, x, row + 2f, pw,
                "THE COUNTRY ROUND THIS LAND HAS CHANGED SINCE", Widgets.WarnText);
            GmTools.Note(_w, x, row + 18f, pw,
                "YOU SETTLED - NOTHING WAS TAKEN.", Widgets.WarnText);
            row += 40f;
        }
        row += 8f;

        // What you can do to it from here. Most of it needs you at the
        // land's own desk, and none of it is open to a visitor.
        row = GmTools.Group(_w, x, row, pw, "WHAT YOU CAN DO");
        // Being at the desk counts for nothing while visiting someone else's land.
        bool atDesk = land.AtOwnDesk && _visitorOf.Length == 0;
        if (EditRequested != null)
            row = GmTools.Action(_w, x, row, pw, "THE LAND", atDesk ? "EDIT THIS LAND" : "EDIT AT ITS OWN DESK",
                () => EditRequested?.Invoke(land.Id), enabled: atDesk);
        row = GmTools.Action(_w, x, row, pw, "ITS NAME", "RENAME",
            () => RenameRequested?.Invoke(land.Id), enabled: _visitorOf.Length == 0);
        if (HireRequested != null)
            row = GmTools.Action(_w, x, row, pw, "BALLOONIST",
                land.BalloonHired ? "BALLOON STATION: MOVE IT IN EDIT" : $"HIRE A BALLOONIST - {HomesteadBook.Current.BalloonHire:N0}",
                () => HireRequested?.Invoke(land.Id), enabled: atDesk && !land.BalloonHired);
        row = GmTools.Action(_w, x, row, pw, "MORE LAND", "ADD A SQUARE",
            // A square is added out in the world; the row says how.
            () => Say("STAND BESIDE YOUR LAND WITH A DEED IN HAND AND RIGHT-CLICK"));

        // Giving up one added square, asked once before it happens. The
        // first square stays.
        if (GiveUpSquareRequested != null && land.Lattice.Count > 1)
        {
            // Only an added square that this land still holds counts as picked. The first square
            // (0, 0) never qualifies.
            var picked = _squareSelected is { } told && (told.CX != 0 || told.CZ != 0) &&
                         land.Lattice.Contains(told) ? told : ((int CX, int CZ)?)null;
            // The confirmation key includes the land id and the tile. An armed confirmation cannot
            // fire on another homestead or another square.
            string key = picked is { } chosen ? $"{land.Id}:{chosen.CX},{chosen.CZ}" : "";
            bool asked = key.Length > 0 && _confirmSquare == key;
            string row6 = picked is not null
                ? asked ? "CONFIRM - GIVE THE SQUARE UP" : "GIVE UP THIS SQUARE"
                : _squareSelected is { CX: 0, CZ: 0 } ? "THE FIRST SQUARE STAYS" : "PICK AN ADDED SQUARE ON THE PLAN";
            row = GmTools.Action(_w, x, row, pw, "ONE SQUARE", row6, () =>
            {
                if (picked is not { } chosen) return;
                // Two clicks: the first arms the key, the second gives the square up and disarms
                // it.
                if (!asked) { _confirmSquare = key; return; }
                _confirmSquare = "";
                GiveUpSquareRequested?.Invoke(land.Id, chosen.CX, chosen.CZ);
            }, picked is not null && atDesk, tint: Widgets.Danger);
        }
        // Take back the pieces that were set aside - only a land with some
        // carries the row.
        if (land.Suspended > 0 && TakeBackRequested != null)
            row = GmTools.Action(_w, x, row, pw, "SET ASIDE", $"TAKE {land.Suspended} PIECES BACK",
                () => TakeBackRequested?.Invoke(land.Id), enabled: atDesk, tint: Widgets.Warn);
        row += 8f;

        DrawOwedRows(x, row, pw);

        // A visitor gets no give-up footer at all.
        if (_visitorOf.Length > 0) return;
        // The give-up confirmation is keyed by land id. Picking another land (which clears it) or
        // a refresh never carries the question over.
        if (_confirmGiveUp != land.Id)
        {
            if (!atDesk)
                _w.Label(x + 12f, GmTools.FootY - 18f, 1,
                    "GIVING UP IS DONE AT THE LAND'S OWN DESK", Widgets.Dim);
            GmTools.Foot(_w, x, GmTools.FootY, 408f, "GIVE UP THIS LAND",
                () => _confirmGiveUp = land.Id, enabled: atDesk, tint: Widgets.Danger);
            return;
        }
        string ask = "GIVE UP " + land.Name.ToUpperInvariant() + "? YOUR DEEDS AND PIECES COME BACK";
        _w.Label(x + 12f, GmTools.FootY - 34f, 1,
            GmTools.Fit(ask, 1, pw - 24f), Widgets.DangerText);
        _w.Label(x + 12f, GmTools.FootY - 20f, 1,
            "(THE LAND GOES BACK TO THE WILD. A BALLOONIST'S HIRE IS NOT REFUNDED.)", Widgets.Dim);
        GmTools.Foot(_w, x, GmTools.FootY, 196f, "CONFIRM - GIVE IT UP", () =>
        {
            _confirmGiveUp = "";
            GiveUpRequested?.Invoke(land.Id);
        }, tint: Widgets.Danger);
        GmTools.Foot(_w, x + 196f + 8f, GmTools.FootY, 204f, "KEEP IT",
            () => _confirmGiveUp = "");
    }

    // What you are owed, the stone in your bag, and the rows to put stone
    // by and to collect.
    private void DrawOwedRows(float x, float row, float pw)
    {
        row = GmTools.Group(_w, x, row, pw, "YOUR PURSE OF LAND GOODS");
        if (_owed.IsEmpty)
        {
            row = GmTools.ReadOnly(_w, x, row, pw, "OWED", "NOTHING");
        }
        else
        {
            if (_owed.Deeds > 0)
                row = GmTools.ReadOnly(_w, x, row, pw, "OWED DEEDS", _owed.Deeds.ToString(),
                    _owed.Deeds == 1 ? "DEED" : "DEEDS", Widgets.WarnText);
            if (_owed.Stone > 0)
                row = GmTools.ReadOnly(_w, x, row, pw, "OWED STONE", _owed.Stone.ToString(), "STONE", Widgets.WarnText);
            if (_owed.Assets.Count > 0)
                row = GmTools.ReadOnly(_w, x, row, pw, "OWED PIECES",
                    _owed.Assets.Count.ToString(), "PIECES", Widgets.WarnText);
        }
        row = GmTools.ReadOnly(_w, x, row, pw, "STONE IN BAG", _stoneBag.ToString());
        row = GmTools.Action(_w, x, row, pw, "STONE", "PUT STONE BY",
            () => PutStoneByRequested?.Invoke(), enabled: _stoneBag > 0 && _visitorOf.Length == 0);
        if (!_owed.IsEmpty)
            row = GmTools.Action(_w, x, row, pw, "WHAT IS OWED", "COLLECT WHAT YOU ARE OWED",
                () => CollectRequested?.Invoke(), enabled: _visitorOf.Length == 0, tint: Widgets.Good);
    }

    // The founding date, or "LONG AGO" when none was recorded (0).
    private static string Founded(long utc) =>
        utc > 0 ? DateTimeOffset.FromUnixTimeSeconds(utc)
            .ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant()
        : "LONG AGO";
}
