using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The land deed a player sees after clicking a home sign.
///
/// Click the sign, read what you would own, buy. The size shown is taken from the
/// structure the home is built from, so it is the true size in blocks.
///
/// One screen for both states: the sign either starts as yours or not. An owned home
/// can be furnished, renamed and chosen as respawn point.
/// </summary>
public sealed class HomeDeedScreen
{
    private readonly Widgets _w;
    private int _price;
    private bool _owned;

    private int _coins;
    private string _name = "";
    private bool _renaming;
    private string _renameText = "";

    /// <summary>Whether this home is already the player's respawn point.</summary>
    private bool _respawn;

    /// <summary>What the screen was last told to say, shown in place of the ownership
    /// stamp. Empty when there is nothing to say.</summary>
    private string _note = "";

    public HomeDeedScreen(Widgets widgets)
    {
        _w = widgets;
        _name = "";
    }

    public HomeSignFeature? Sign { get; private set; }

    public event Action? CloseRequested;

    /// <summary>BUY / buy the catalogued home. The game has the wallet.</summary>
    public event Action<HomeSignFeature>? PurchaseRequested;

    /// <summary>FURNISH. The game walks you into the home and starts decorating.</summary>
    public event Action<HomeSignFeature>? ManageRequested;

    /// <summary>SAVE SPAWN for this home. The game stores it.</summary>
    public event Action<HomeSignFeature>? RespawnRequested;

    public event Action<string>? RenameRequested;

    /// <summary>True while the name box has the keyboard. The game reads this to stop
    /// movement keys walking you away from the sign while you type.</summary>
    public bool IsTyping => _renaming;

    public void OnKeyDown(Key key)
    {
        // Keys are ignored unless the name box has the keyboard.
        if (!_renaming) return;
        if (key == Key.Escape) { _renaming = false; return; }
        if (key == Key.Enter) { CommitName(); return; }
        // Backspace on an empty field does nothing.
        if (key == Key.Backspace && _renameText.Length > 0)
            _renameText = _renameText[..^1];
    }

    public void OnCharacter(char c)
    {
        // Control characters are handled by OnKeyDown, so only printable input is appended here.
        if (!_renaming || char.IsControl(c)) return;
        // Names are capped at 24 characters; further typing is dropped.
        if (_renameText.Length < 24)
            _renameText += c;
    }

    private void CommitName()
    {
        // Trimmed before storing, so a name of only spaces becomes empty and the title falls back
        // to the catalogued name on the next draw.
        _name = _renameText.Trim();
        _renaming = false;
        RenameRequested?.Invoke(_name);
    }
    /// <summary>Shows <paramref name="line"/> until the screen closes.</summary>
    public void Say(string line) => _note = line;

    /// <param name="respawn">Whether this home is already the respawn point.</param>
    /// <param name="name">What the deed is called - yours, or the home's catalogued name.</param>
    public void Open(HomeSignFeature sign, int price, bool owned, int coins,
                     bool respawn = false, string name = "")
    {
        Sign = sign;
        _price = price;
        _owned = owned;
        _coins = coins;
        _respawn = respawn;
        _name = name;
        // Reopening always leaves rename mode and clears the note, so neither carries over from a
        // previous sign.
        _renaming = false;
        _note = "";
    }

    public void Close()
    {
        // Clearing Sign is what hides the screen: Draw returns at once while it is null.
        Sign = null;
        _note = "";
    }

    /// <summary>What the screen is currently saying, for checks to read.</summary>
    internal string NoteForChecks => _note;

    // ---- Drawing -------------------------------------------------------

    // Width, depth, height and storey count of the home's structure.
    private (int x, int y, int z, int storeys) Dimensions()
    {
        if (Sign == null) return (0, 0, 0, 0);
        StructureDefinition? def = StructureLibrary.Find(Sign.Home);
        if (def == null) return (0, 0, 0, 0);
        // Returns size as (x, y, z) = (SizeX, SizeZ, SizeY): the deed's second figure is the depth
        // and its third the height, so SIZE reads width by depth and HEIGHT reads SizeY. Storeys
        // below 1 are shown as one floor.
        return (def.SizeX, def.SizeZ, def.SizeY, Math.Max(1, def.Storeys));
    }

    public void Draw(int width, int height)
    {
        if (Sign == null) return;
        _w.Dimmer(width, height);

        const float pw = 460f, ph = 510f;
        float x = (width - pw) * 0.5f, y = (height - ph) * 0.5f;
        _w.Frame(x, y, pw, ph);

        (int dx, int dy, int dz, int storeys) = Dimensions();

        // An empty name falls back to the catalogued name, with underscores turned into spaces.
        var title = _name.Length > 0 ? _name : Title(Sign.Home);
        if (_renaming)
        {
            // The title IS the field while renaming.
            _w.Frame(x + 60, y + 12, 340, 30f, Widgets.PanelLight);
            _w.Ui.RectOutline(x + 60, y + 12, 340, 30f, 1f, Widgets.Accent);
            _w.LabelCentred(x + pw * 0.5f, y + 20,
                2, (_renameText + "_").ToUpperInvariant(), Widgets.White);
        }
        else
            _w.LabelCentred(x + pw * 0.5f, y + 18, 3, title.ToUpperInvariant(), Widgets.White);

        // The note if there is one, otherwise whether the home is yours.
        var stamp = _note.Length > 0 ? _note
            : _owned ? "YOUR HOME"
            : "FOR SALE";
        // Centres the chip under the title: its width is the text width plus 12 of padding.
        _w.Chip(x + pw * 0.5f - (BitmapFont.Measure(stamp, 1) + 12f) * 0.5f, y + 46, stamp,
                _note.Length > 0 ? Widgets.DangerText
                : _owned ? Widgets.GoodText : Widgets.WarnText);

        if (_owned && !_renaming)
            _w.Button(x + pw - 96, y + 12, 72, 24, "RENAME",
                () => { _renaming = true; _renameText = _name.Length > 0 ? _name : title; },
                Widgets.PanelLight);
        else if (_renaming)
            _w.Button(x + pw - 96, y + 12, 72, 24, "DONE", CommitName, Widgets.Good);

        // The floor plan of the home's structure.
        StructureThumbnail.Draw(_w, Sign.Home, x + (pw - 210) * 0.5f, y + 66, 210f, false);

        // Info rows from the same structure the build used.
        _w.Ui.Rect(x + 24, y + 284, pw - 48, 1, Widgets.Fade(Widgets.Border, 0.5f));
        float ry = y + 292;
        Fact(x + 24, ry, pw - 48, "SIZE", $"{dx} X {dy} BLOCKS"); ry += 28;
        Fact(x + 24, ry, pw - 48, "HEIGHT", $"{dz} BLOCKS"); ry += 28;
        // Any storey count other than one is shown as "TWO".
        Fact(x + 24, ry, pw - 48, "FLOORS", storeys == 1 ? "ONE" : "TWO"); ry += 28;
        Fact(x + 24, ry, pw - 48, "PRICE",
             _price > 0 ? $"{_price} COINS" : "NOT FOR SALE",
             _price > 0 ? Widgets.WarnText : Widgets.Dim, Icon.Coin);
        ry += 28;
        // What the wallet holds, beside what the home costs.
        Fact(x + 24, ry, pw - 48, "YOU HAVE", $"{_coins} COINS", Widgets.WarnText,
             Icon.Coin);

        float by = y + ph - 54;
        float bw = 200;
        if (_owned)
        {
            _w.Button(x + 24, by, bw, 36, "FURNISH",
                      () => ManageRequested?.Invoke(Sign), Widgets.Good);
            // Sits one row above the bottom buttons; disabled once this home is already the
            // respawn point, so it cannot be set twice.
            _w.Button(x + 24, by - 42, pw - 48, 32,
                      _respawn ? "RESPAWN POINT - SET" : "SET RESPAWN POINT",
                      () => RespawnRequested?.Invoke(Sign),
                      _respawn ? Widgets.Good : Widgets.PanelLight, enabled: !_respawn);
        }
        else
        {
            // A price of zero or less means not for sale, so it never counts as affordable even
            // with coins in hand; the PURCHASE button still fires its event, so the game decides
            // whether a click goes through.
            bool canAfford = _price > 0 && _coins >= _price;
            _w.Button(x + 24, by, bw, 36, "PURCHASE",
                      () => PurchaseRequested?.Invoke(Sign),
                      canAfford ? Widgets.Good : Widgets.PanelLight);
            // Shown only when there is a price and the wallet is short, so the difference is
            // always positive: a price of 500 with 320 coins reads "YOU NEED 180 MORE".
            if (!canAfford && _price > 0)
                _w.LabelCentred(x + pw * 0.5f, by - 18, 1,
                    $"YOU NEED {_price - _coins} MORE", Widgets.WarnText);
        }

        _w.Button(x + pw - (24 + bw), by, bw, 36, "BACK", () => CloseRequested?.Invoke());
    }

    /// <summary>
    /// Without an icon the label starts at the row's left; with one, two spaces of padding leave
    /// room for the icon drawn at x + 12.
    /// </summary>
    private void Fact(float x, float y, float w, string label, string value, Vector4? tint = default, Icon? mark = default)
    {
        // RowStart draws the label and gives where the value starts.
        float lo = GmTools.RowStart(_w, x, y - 10f, w, mark == null ? label : "  " + label).Item2;
        // The row's icon, in the value's colour.
        if (mark != null)
            Icons.Draw(_w.Ui, mark.Value, x + 12f, y - 2f, 12f,
                       tint ?? Widgets.Dim, null);
        // The value is fitted to the space left after the label, less 12 of margin.
        _w.Label(lo, y - 3f, 2,
                 GmTools.Fit(value, 2, w - (lo - x) - 12f),
                 tint ?? Widgets.White);
    }

    private static string Title(string slug)
    {
        var parts = slug.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // Empty parts from repeated or edge underscores are dropped; a slug with nothing else is
        // returned unchanged.
        return parts.Length > 0 ? string.Join(' ', parts) : slug;
    }
}
