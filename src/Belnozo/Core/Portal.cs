using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// A headless capture of the character screen: optionally presses the
/// UNLOCK ALL button, hovers a point, writes a PNG and prints whether the
/// character ended up unlocked or locked.
/// </summary>
internal static class PortalShot
{
    /// <summary>Run the captures and print the verdicts.</summary>
    public static int Run(string[] args)
    {
        var weapon = args.Length > 1 ? args[1] : "";
        var unlocked = args.Length > 2 && args[2].Equals("unlocked", StringComparison.OrdinalIgnoreCase);
        // A missing or unparsable coordinate becomes -1, which puts the pointer off the screen.
        var hover = new Vector2(
            args.Length > 3 && float.TryParse(args[3], out var pointerX) ? pointerX : -1f,
            args.Length > 4 && float.TryParse(args[4], out var pointerY) ? pointerY : -1f);
        var out_ = args.Length > 5 ? args[5] : "portal.png";
        // Only the item files, copied to a scratch folder.
        var here = Path.Combine(Path.GetTempPath(), "belnozo_portalshot_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(here);
        try
        {
            // Every item file is copied into the scratch folder, so the database loads only these
            // files and nothing else from the content root.
            foreach (var file in Directory.GetFiles(Path.Combine(Paths.ContentRoot, "items"), "*.json"))
                File.Copy(file, Path.Combine(here, Path.GetFileName(file)));
            // The database is built without keys.
            var items = new ItemDatabase(here, false);
            items.Load();
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var player = new Player();
            var portal = new Portal(items, ui)
            {
                UnlockAll = player.ToggleUnlockAll,
                AllUnlocked = () => player.UnlockedAll,
            };
            // An empty weapon argument opens the screen with no chosen item.
            portal.Open(weapon.Length > 0 ? items.Find(weapon) : null);
            if (unlocked)
            {
                GmTools.Layout(1920, 1080);
                ui.Begin(1920, 1080);
                // The screen must be drawn once before the click so the UNLOCK ALL button has a
                // laid-out rectangle to hit.
                portal.Draw(1920, 1080);
                var (px, py, pw, ph) = Portal.UnlockAllButton;
                // Press and release at the button's centre, as a real click would, so the toggle
                // fires.
                portal.OnClick(new Vector2(px + pw * 0.5f, py + ph * 0.5f));
                portal.OnRelease(new Vector2(px + pw * 0.5f, py + ph * 0.5f));
            }
            // With no delay the tooltip appears on the first drawn frames instead of after a wait.
            Widgets.TipDelay = 0;
            portal.OnMouseMove(hover);
            // The frame is laid out and drawn twice so the tooltip raised by the hover, shown at
            // once because the delay is zero, is in place before the capture.
            for (var pass = 0; pass < 2; ++pass)
            {
                GmTools.Layout(1920, 1080);
                ui.Begin(1920, 1080);
                portal.Draw(1920, 1080);
                widgets.DrawTip(1920, 1080);
            }
            UiShot.Write(ui, 1920, 1080, out_);
            // The button rectangle is read again after drawing, so the printed bounds match the
            // captured frame.
            var (bx, by, bw, bh) = Portal.UnlockAllButton;
            Console.WriteLine(
                $"Wrote {out_}: {portal.Preview.Name} on the bench, UNLOCK ALL at " +
                $"{bx:0},{by:0} {bw:0}x{bh:0}, the character {(player.UnlockedAll ? "unlocked" : "locked")}.");
            return 0;
        }
        finally
        {
            // The scratch folder is removed even when loading or drawing throws; the process then
            // exits by that exception rather than returning.
            Directory.Delete(here, true);
        }
    }
}

/// <summary>
/// Options for exporting one weapon's frame sheet.
/// </summary>
public sealed record SheetOptions
{
    /// <summary>Item id of the weapon to export.</summary>
    public string Weapon { get; init; } = "Sword";
    /// <summary>Style name whose clips feed the rollout; empty is the combo.</summary>
    public string Style { get; init; } = "";
    /// <summary>Export the default combo rollout instead of one style.</summary>
    public bool Combo { get; init; }
    /// <summary>Opt-in style state clip: breathing, strafing, walking or crouch.</summary>
    public string Clip { get; init; } = "";
    /// <summary>Pin the whole character pass to exactly this state clip.</summary>
    public string State { get; init; } = "";
    /// <summary>Frames in the exported sheet.</summary>
    public int Frames { get; init; } = 8;
    /// <summary>Views to export.</summary>
    public string[] Views { get; init; } = ["side", "three"];
    /// <summary>Pixel scale of the export.</summary>
    public float Px { get; init; } = 1f;
    /// <summary>Pin the player's travel speed.</summary>
    public float Moving { get; init; }
    /// <summary>Pin the player's airborne state.</summary>
    public float? Air { get; init; }
    /// <summary>Seconds of locomotion to stage before capture.</summary>
    public float Travel { get; init; } = 6f;
    /// <summary>Force a swim wake around the character.</summary>
    public float Swim { get; init; }
    /// <summary>Pin a camera pitch for the capture.</summary>
    public float Pitch { get; init; }
    /// <summary>Start of the exported rollout range.</summary>
    public float From { get; init; }
    /// <summary>End of the exported rollout range.</summary>
    public float To { get; init; } = 1f;
    /// <summary>Overlay colour setting; empty by default.</summary>
    public string Under { get; init; } = "";
}

/// <summary>Measurements of one exported frame.</summary>
public sealed record FrameReport(
    string Row, int Index, float Progress, float Seconds, CharacterRig.Pose Pose,
    Vector3 HandMetres, Vector3 TipMetres, bool HasWeapon, float GripGapCentimetres,
    float HeightMetres, BlowPose? Blow = null, float LeftSoleCentimetres = float.NaN,
    float RightSoleCentimetres = float.NaN, float LowestSolidMetres = float.NaN,
    Vector3? OffTipMetres = null, float OffGripGapCentimetres = float.NaN,
    float OffLowestSolidMetres = float.NaN);

/// <summary>
/// The Gamemaker's item portal: the library of every item by kind, the piece open on the bench
/// turning in the preview, and the card that names, clones and saves it. Gone live on a server
/// it becomes the pages that send, start and list (<c>Portal.Online.cs</c>).
/// </summary>
public sealed partial class Portal : IDisposable
{
    /// <summary>The kinds the library is sorted under, a tab each.</summary>
    public static readonly IReadOnlyList<(string Label, ItemCategory Category)> Kinds = new (string, ItemCategory)[]
    {
        ("WEAPONS", ItemCategory.Weapon), ("ARMOUR", ItemCategory.Armour), ("MATERIALS", ItemCategory.Material),
        ("FOOD", ItemCategory.Food), ("ASSETS", ItemCategory.Asset), ("AMMO", ItemCategory.Ammo),
        ("VEHICLES", ItemCategory.Vehicle), ("TOOLS", ItemCategory.Tool),
    };

    private const float RowH = 28f, ButtonH = 24f;

    private readonly ItemDatabase _database;
    private readonly UiRenderer _ui;
    private readonly Widgets _w;
    private readonly PreviewTurn _turn = new(0.9f, 0f);
    private readonly TimedNotice _notice = new();

    /// <summary>The buttons this frame drew, with what a press on each does; popup ones on top.</summary>
    private readonly List<(string Label, float X, float Y, float W, float H, Action Press, bool Popup)> _buttons = new();

    private ItemDefinition? _current;
    private ItemCategory? _kind;   // null lists every kind
    private int _scroll;
    private bool _renaming;
    private Vector2 _mouse;
    private Vector2? _pressed;
    private VoxelModel? _styleModel;
    private ItemDefinition? _modelOf;

    /// <summary>A stand-in for the preview while nothing is open, so the studio always has a piece.</summary>
    private static readonly ItemDefinition Blank = ItemDefinition.NewWeapon(Archetype.Sword);

    public Portal(ItemDatabase database, UiRenderer ui)
    {
        _database = database;
        _ui = ui;
        _w = new Widgets(ui);
    }

    public event Action? CloseRequested;

    /// <summary>Fired with an item the card has just written to the library.</summary>
    public event Action<ItemDefinition>? Saved;

    /// <summary>Fired with the forge tab picked on the strip over the portal.</summary>
    public event Action<ForgeTab>? TabPicked;

    /// <summary>Opens or shuts every gate on the character for the session.</summary>
    public Action? UnlockAll { get; set; }

    /// <summary>Whether the character stands unlocked.</summary>
    public Func<bool>? AllUnlocked { get; set; }

    /// <summary>Where UNLOCK ALL was last drawn.</summary>
    public static (float X, float Y, float W, float H) UnlockAllButton { get; private set; }

    /// <summary>The middle of the preview, in device coordinates, for the studio pass.</summary>
    public static (float X, float Y) PreviewNdc
    {
        get
        {
            float width = Math.Max(1f, GmTools.PanelW), height = Math.Max(1f, GmTools.PanelY + GmTools.PanelH);
            float cx = GmTools.ViewX + GmTools.ViewW * 0.5f, cy = GmTools.ViewY + GmTools.ViewH * 0.45f;
            return (cx / width * 2f - 1f, 1f - cy / height * 2f);
        }
    }

    public bool IsOpen { get; private set; }

    public bool IsTyping => _renaming || PopupOpen;

    /// <summary>The piece on the bench, or a plain sword while there is none.</summary>
    public ItemDefinition Preview => _current ?? Blank;

    public float PreviewSpin => _turn.Spin;

    public float PreviewTilt => _turn.Tilt;

    /// <summary>The model a drawn weapon becomes, built by <see cref="EnsureModelCurrent"/>.</summary>
    public VoxelModel? StyleModel => _styleModel;

    /// <summary>The studio turns the piece only while the page shows it and nothing covers it.</summary>
    public bool ShowsPreview => IsOpen && !PopupOpen && (!IsLive || LivePageName == "SEND");

    internal ItemDefinition? CurrentForChecks => _current;

    internal bool SaveForChecks() => Save();

    /// <summary>Whether a piece has a drawing the forges can open.</summary>
    public static bool CanEditDesign(ItemDefinition item) => item.Forge != null || item.ArmourForge != null;

    /// <summary>+1 LEVEL: one whole level for the character, or why there is none.</summary>
    public static string Gift(Func<string>? grant) =>
        grant == null ? "NO CHARACTER TO GIVE A LEVEL TO" : grant();

    /// <summary>UNLOCK ALL: flips the character's gates, and says which way they now stand.</summary>
    public static string Unlock(Action? toggle, Func<bool>? unlocked = null)
    {
        if (toggle == null) return "NO CHARACTER TO UNLOCK";
        toggle();
        return unlocked?.Invoke() == false
            ? "LOCKED AGAIN - ONLY WHAT THE CHARACTER LEARNT IS OPEN"
            : "UNLOCKED - EVERYTHING OPEN FOR THIS SESSION, NOTHING LEARNT";
    }

    /// <summary>Opens the portal on a piece (or none), the library under the tab given or every kind.</summary>
    public void Open(ItemDefinition? item, ItemCategory? kind = null)
    {
        IsOpen = true;
        // A roll of a library piece opens on the piece as it was made, never on the roll.
        _current = item is not null && _database.Find(item.Id) is { } made && item.IsCopyOf(made) ? made : item;
        _kind = kind;
        _renaming = false;
        _scroll = 0;
        ClosePopup();
    }

    public void Close()
    {
        IsOpen = false;
        _renaming = false;
        ClosePopup();
    }

    public void Update(float dt)
    {
        _turn.Tick(dt);
        _notice.Tick(dt);
        if (IsLive) TickLive(dt);
    }

    /// <summary>Builds the model the open piece becomes, once each time the piece changes.</summary>
    public void EnsureModelCurrent(GL gl)
    {
        if (ReferenceEquals(_modelOf, _current)) return;
        _styleModel?.Dispose();
        _styleModel = _current?.Forge is { } drawing ? ForgeModelBuilder.BuildModel(gl, drawing) : null;
        _modelOf = _current;
    }

    public void Dispose() => _styleModel?.Dispose();

    // ---------------- INPUT ----------------

    public void OnMouseMove(Vector2 position)
    {
        _mouse = position;
        _w.SetMouse(position);
    }

    public void OnClick(Vector2 position) => _pressed = position;

    /// <summary>A press lands on release, on the button under both; behind a popup only the popup answers.</summary>
    public void OnRelease(Vector2 position)
    {
        if (_pressed is not { } from) return;
        _pressed = null;
        bool popup = PopupOpen;
        for (int i = _buttons.Count - 1; i >= 0; i--)
        {
            var b = _buttons[i];
            if (popup && !b.Popup) continue;
            if (Inside(b, from) && Inside(b, position))
            {
                b.Press();
                return;
            }
        }
        // The forge's tab strip answers when no popup covers it.
        if (!popup) _w.Click(position);
    }

    private static bool Inside((string Label, float X, float Y, float W, float H, Action Press, bool Popup) b, Vector2 p) =>
        p.X >= b.X && p.X <= b.X + b.W && p.Y >= b.Y && p.Y <= b.Y + b.H;

    public void OnScroll(float delta) => _scroll = Math.Max(0, _scroll - MathF.Sign(delta));

    public void OnKeyDown(Key key)
    {
        if (PopupOpen)
        {
            PopupKey(key);
            return;
        }
        if (_renaming && _current != null)
        {
            if (key == Key.Backspace && _current.Name.Length > 0) _current.Name = _current.Name[..^1];
            if (key is Key.Escape or Key.Enter) _renaming = false;
            return;
        }
        if (key == Key.Escape) CloseRequested?.Invoke();
    }

    public void OnCharacter(char c)
    {
        // Names are held to 26 letters; control characters are the keys' business.
        if (!_renaming || _current == null || _current.Name.Length >= 26 || char.IsControl(c)) return;
        _current.Name += c;
    }

    // ---------------- DRAWING ----------------

    /// <summary>A button: drawn, and kept for this frame's presses.</summary>
    private void Button(float x, float y, float w, string label, Action press, Vector4? tint = null, bool popup = false)
    {
        bool hover = _mouse.X >= x && _mouse.X <= x + w && _mouse.Y >= y && _mouse.Y <= y + ButtonH;
        _ui.Rect(x, y, w, ButtonH, hover ? Widgets.AccentWash : tint ?? Widgets.PanelLight);
        _ui.RectOutline(x, y, w, ButtonH, 1f, hover ? Widgets.Accent : Widgets.Border);
        _w.LabelCentred(x + w * 0.5f, y + 8f, 1, GmTools.Fit(label, 1, w - 8f), Widgets.White);
        _buttons.Add((label, x, y, w, ButtonH, press, popup));
    }

    public void Draw(int width, int height)
    {
        _buttons.Clear();
        float o = GmTools.Shell(_w, width, height);
        DrawLibrary(o);
        GmTools.CanvasFrame(_w, GmTools.ViewX + o, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        if (_current == null)
            _w.LabelCentred(GmTools.ViewX + o + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f, 1,
                "PICK A PIECE FROM THE LIBRARY", Widgets.Fade(Widgets.Dim, 0.6f));
        if (IsLive) DrawLive(o);
        else DrawCard(o);
        if (_notice.Showing)
            _w.LabelCentred(GmTools.ViewX + o + GmTools.ViewW * 0.5f, GmTools.FootY - 20f, 1, _notice.Text,
                Widgets.White with { W = _notice.Alpha });
        // The forge's tab strip, the portal's tab lit, as over every forge screen.
        _w.BeginFrame(_mouse);
        ForgeChrome.DrawTabs(_w, width, ForgeTab.Portal, "Item Stats", tab => TabPicked?.Invoke(tab));
    }

    private void DrawLibrary(float o)
    {
        float x = GmTools.LibX + o;
        var shelf = _database.All.Where(i => _kind == null || i.Category == _kind)
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        GmTools.Heading(_w, x, GmTools.HeadY, GmTools.LibW, "LIBRARY", $"{shelf.Count} PIECES");
        // ALL and the kinds run as two rows of tabs over the list.
        float tabW = (GmTools.LibW - 4 * 4f) / 5f;
        for (int i = 0; i <= Kinds.Count; i++)
        {
            ItemCategory? category = i == 0 ? null : Kinds[i - 1].Category;
            Button(x + (i % 5) * (tabW + 4f), GmTools.SearchY + (i / 5) * (ButtonH + 4f), tabW, i == 0 ? "ALL" : Kinds[i - 1].Label,
                () => { _kind = category; _scroll = 0; }, category == _kind ? Widgets.AccentSelect : null);
        }
        float top = GmTools.SearchY + 2 * (ButtonH + 4f) + 4f;
        float listH = GmTools.FootY - GmTools.FootGap - top;
        GmTools.ListGround(_w, x, top, GmTools.LibW, listH);
        int rows = Math.Max(1, (int)(listH / RowH));
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, shelf.Count - rows));
        for (int i = 0; i < rows && i + _scroll < shelf.Count; i++)
        {
            var item = shelf[i + _scroll];
            Button(x + 4f, top + 2f + i * RowH, GmTools.ListRowW - 8f, item.Name.ToUpperInvariant(),
                () => PickFromLibrary(item), ReferenceEquals(item, _current) ? Widgets.AccentSelect : null);
        }
        GmTools.Track(_w, x + GmTools.ListRowW, top, listH - 2f, rows, shelf.Count, _scroll);
        if (shelf.Count == 0) _w.LabelCentred(x + GmTools.LibW * 0.5f, top + 20f, 1, "NOTHING OF THIS KIND", Widgets.Dim);
    }

    private void PickFromLibrary(ItemDefinition item)
    {
        _current = item;
        _renaming = false;
        PickedLive();
    }

    /// <summary>The editor's card: the piece's name and what it is, and what the bench can do to it.</summary>
    private void DrawCard(float o)
    {
        float fx = GmTools.FormX + o;
        float bottom = GmTools.FootY + GmTools.FootH;
        GmTools.Heading(_w, fx, GmTools.HeadY, GmTools.FormW, "THE PIECE", _current == null ? "NONE OPEN" : _current.Id);
        _ui.Rect(fx, GmTools.FormY, GmTools.FormW, bottom - GmTools.FormY, Widgets.PanelLight);
        _ui.RectOutline(fx, GmTools.FormY, GmTools.FormW, bottom - GmTools.FormY, 1f, Widgets.Border);
        float r = GmTools.FormY;
        if (_current is { } item)
        {
            r = GmTools.Field(_w, fx, r, GmTools.FormRowW, "NAME", item.Name.ToUpperInvariant(), () => _renaming = true, _renaming, "26 MAX");
            _buttons.Add(("NAME", fx, r - RowH, GmTools.FormRowW, RowH, () => _renaming = true, false));
            r = GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "KIND", item.Category.ToString().ToUpperInvariant());
            r = GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "RARITY", item.Rarity.ToString().ToUpperInvariant(),
                "", Rarities.Colour(item.Rarity));
            r = GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "PRICE", item.Price.ToString(), "COINS");
            r = GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "STACK", item.MaxStack.ToString(), "AT MOST");
            r = GmTools.ReadOnly(_w, fx, r, GmTools.FormRowW, "DRAWING", CanEditDesign(item) ? "YES" : "NONE");
            r += 8f;
            Button(fx + 6f, r, 126f, "SAVE", () => Save(), Widgets.Good);
            Button(fx + 138f, r, 126f, "CLONE", Clone);
            r += ButtonH + 6f;
        }
        Button(fx + 6f, r, 126f, "NEW WEAPON", () => Begin(ItemDefinition.NewWeapon(Archetype.Sword)));
        Button(fx + 138f, r, 126f, "NEW ARMOUR", () => Begin(ItemDefinition.NewArmour(EquipSlot.Head)));
        r += ButtonH + 14f;

        bool unlocked = AllUnlocked?.Invoke() == true;
        Button(fx + 6f, r, 258f, "UNLOCK ALL", () => _notice.Show(Unlock(UnlockAll, AllUnlocked), 3f),
            unlocked ? Widgets.Fade(Widgets.Good, 0.35f) : null);
        UnlockAllButton = (fx + 6f, r, 258f, ButtonH);
        _w.Label(fx + 272f, r + 8f, 1, unlocked ? "ON" : "OFF", unlocked ? Widgets.GoodText : Widgets.Dim);
        Button(fx + GmTools.FormW - 126f, bottom - ButtonH - 6f, 120f, "CLOSE", () => CloseRequested?.Invoke());
    }

    private void Begin(ItemDefinition item)
    {
        item.Id = "";
        _current = item;
        _renaming = true;
    }

    private void Clone()
    {
        if (_current == null) return;
        var copy = System.Text.Json.JsonSerializer.Deserialize<ItemDefinition>(System.Text.Json.JsonSerializer.Serialize(_current))!;
        copy.Id = "";
        copy.Name = AssetForgeScreen.Copied(copy.Name);
        _current = copy;
        _notice.Show("A COPY - SAVE MAKES IT A PIECE OF ITS OWN", 2.5f);
    }

    /// <summary>Writes the open piece to the library under its id, or a fresh one from its name.</summary>
    private bool Save()
    {
        if (_current is not { } item) return false;
        if (item.Name.Trim().Length == 0)
        {
            _notice.Show("A PIECE NEEDS A NAME", 3f);
            SaveSound.NotKept();
            return false;
        }
        if (item.Id.Length == 0) item.Id = _database.MakeId(item.Name);
        _database.Save(item);
        _renaming = false;
        Saved?.Invoke(item);
        _notice.Show("SAVED - " + item.Name.ToUpperInvariant(), 2f);
        SaveSound.Kept();
        return true;
    }
}
