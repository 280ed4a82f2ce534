using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using Silk.NET.Input;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The game's face when it opens. On the left, the game's commands in the
/// manner of a game rather than an operating system's: no lettered keys badged
/// at every line, because a menu is first met by a pointer. The right of the
/// screen is left for what the camera is doing.
/// </summary>
public sealed class MainMenu
{
    private readonly Widgets _w;
    private readonly OnlineScreen _online;
    private readonly SettingsPage _settings;
    // Wired once, on the first Update rather than at construction.
    private bool _onlineUpdateWired;
    private float _acceptUpdateIn;
    // How long, after the Online sheet asks for the update, the menu keeps
    // trying to accept it.
    private const float AcceptUpdateWait = 3f;
    private List<(string Path, SaveData Data)> _saves = new();
    private bool _browsing;
    // Which page of the save list is showing. 0 is the newest, and the
    // opener puts the cursor there.
    private int _savePage;

    public MainMenu(Widgets widgets, SettingsPage settings, OnlineScreen? online = null)
    {
        _w = widgets;
        _online = online ?? new OnlineScreen(widgets);
        _settings = settings;
        Updater = new GameUpdate(UpdateIdentity.Current, TestChannel.Current);
        WornName = "";
    }

    /// <summary>
    /// The Online sheet - the one handed in, or the one made here when none was.
    /// </summary>
    public OnlineScreen Online => _online;

    /// <summary>
    /// Raised by the menu's buttons; the host decides what each one does.
    /// </summary>
    public event Action? NewGameRequested;
    public event Action<string>? LoadRequested;
    public event Action? OnlineRequested;
    public event Action? QuitRequested;
    /// <summary>The character screen. The host brings it up, the same as it
    /// does for OnlineRequested above.</summary>
    public event Action? CharacterRequested;
    /// <summary>Whether the Settings sheet is up - the host's pointer and
    /// typing routines need to know, exactly as they do for the Online
    /// one.</summary>
    public bool SettingsShowing => _settings.Showing;

    /// <summary>
    /// The game's update check, built here from this copy's identity and its
    /// test channel.
    /// </summary>
    public GameUpdate Updater { get; internal set; }

    /// <summary>
    /// The banner is presented only when the menu is up and the Settings sheet is not, so it never
    /// draws under Settings.
    /// </summary>
    public void PresentUpdate(bool menuUp) => Updater.Present(menuUp && !_settings.Showing);
    /// <summary>
    /// Refused while either sheet is showing; Update relies on the same rule for Online, closing
    /// the sheet before it retries.
    /// </summary>
    public bool AcceptUpdate() => !_settings.Showing && !_online.Showing && Updater.Accept();

    /// <summary>
    /// Settings gets the first chance to back out; Online is asked only if Settings did not take
    /// it.
    /// </summary>
    public bool BackOut() => _settings.BackOut() || _online.BackOut();

    public bool OnlineShowing => _online.Showing;

    public bool OnlineTyping => _online.IsTyping;

    /// <summary>A clock for the avatar's turn on the menu; it only ever
    /// counts up.</summary>
    public float AvatarSpin { get; private set; }

    /// <summary>
    /// Advances what animates, and hands an update the Online sheet asked for
    /// to the updater once the sheet has closed.
    /// </summary>
    public void Update(float dt)
    {
        AvatarSpin += dt * 0.6f;
        // Set before the Online sheet's own Update so its offer reflects the updater's phase this
        // frame; a failed update is offered again, so the player can retry from the sheet.
        _online.UpdateOffered = Updater.Phase is UpdatePhase.Offered or UpdatePhase.Failed;
        if (!_onlineUpdateWired)
        {
            _onlineUpdateWired = true;
            // Subscribed here rather than in the constructor, and guarded by the flag so the
            // handler is attached exactly once however many frames run.
            _online.UpdateRequested += () =>
            {
                // The sheet closes first because Accept is only tried below while the sheet is not
                // showing.
                _online.Close();
                _acceptUpdateIn = AcceptUpdateWait;
            };
        }
        _online.Update(dt);
        // The countdown keeps retrying Accept each frame for up to AcceptUpdateWait seconds; a
        // success zeroes it so the update is accepted once, and if no attempt succeeds in that
        // time the request simply lapses.
        if (_acceptUpdateIn > 0f)
        {
            _acceptUpdateIn -= dt;
            if (!_online.Showing && Updater.Accept()) _acceptUpdateIn = 0f;
        }
    }

    /// <summary>
    /// The host's space for the avatar: resting on the rail's top edge, at
    /// the screen's right, so a bigger drawing takes the space above the rail
    /// rather than forcing the rail down onto the buttons.
    /// </summary>
    public static (float X, float Y, float MaxWidth, float MaxHeight) AvatarWell(
        int width, int height, float top = 0f)
    {
        // The rail is the band's top edge less a Margin. With a 1080 high screen, 1080 - 424 - 56
        // = 600.
        float rail = height - BandHeight - Margin;
        // The drawing's own ceiling is 520, bounded by four fifths of the
        // room above the rail and by what is left below `top`; its width by
        // 30% of the screen's.
        float cap = MathF.Min(MathF.Min(520f, rail * 0.8f), rail - top);
        // Width is the lesser of 30% of the screen and 85% of the height cap, and the well's right
        // edge sits one Margin in from the screen's. With cap 480 on a 1920 wide screen, width is
        // min(576, 408) = 408 and X is 1920 - 56 - 408 = 1456.
        return (width - Margin - MathF.Min(width * 0.3f, cap * 0.85f),
                rail - cap, MathF.Min(width * 0.3f, cap * 0.85f), cap);
    }

    public void Refresh() => ShowSaves(SaveSystem.ListAll());

    internal void ShowSaves(List<(string Path, SaveData Data)> saves)
    {
        _saves = saves;
        // A new list always opens showing the newest, whatever page was
        // left before it.
        _browsing = false;
        _savePage = 0;
    }

    internal void BrowseSaves() => _browsing = true;

    /// <summary>Which page of the save list is showing - 0 is the
    /// newest.</summary>
    internal int SavePage { get => _savePage; set => _savePage = value; }

    /// <summary>Whether the player has opened the save list.</summary>
    internal bool Browsing => _browsing;

    /// <summary>
    /// The title cards' near-black plate, at the given alpha.
    /// </summary>
    public static Vector4 PlateWith(float alpha) => new(0.02f, 0.02f, 0.03f, alpha);

    /// <summary>
    /// 'BUILT BY / PELLENO WORKS / IN PARTNERSHIP WITH CLAUDE AI' for the few
    /// seconds before the menu.
    /// </summary>
    public const float SplashSeconds = 3.5f;

    /// <summary>
    /// Draws the splash with <paramref name="left"/> seconds to go; it fades
    /// out over the last 1.225 seconds.
    /// </summary>
    public void DrawSplash(int width, int height, float left)
    {
        // Alpha stays 1 until 1.225 seconds remain, then falls linearly to 0. At 0.6 seconds left
        // it is about 0.49.
        float a = Math.Clamp(left / 1.225f, 0f, 1f);
        _w.Ui.Rect(0, 0, width, height, PlateWith(a));
        float cx = width * 0.5f, cy = height * 0.5f;
        _w.Ui.TextCentred(cx, cy - 46f, 2, new Vector4(0.62f, 0.67f, 0.76f, a), "BUILT BY");
        _w.Ui.TextCentred(cx, cy - 12f, 6,
            new Vector4(Widgets.Accent.X, Widgets.Accent.Y, Widgets.Accent.Z, a), "PELLENO WORKS");
        float name = BitmapFont.Measure("PELLENO WORKS", 6);
        _w.Ui.Rect(cx - name * 0.5f, cy + 44f, name, 2f,
            new Vector4(0.62f, 0.67f, 0.76f, a * 0.55f));
        _w.Ui.TextCentred(cx, cy + 62f, 1, new Vector4(0.55f, 0.6f, 0.7f, a * 0.85f),
            "IN PARTNERSHIP WITH CLAUDE AI");
    }

    public void Draw(int width, int height, string sceneName = "", int viewChunks = 16,
        int machineMaxChunks = 384)
    {
        // The Online sheet is drawn in place of the menu until Back - unless
        // an update is under way, which closes it.
        if (_online.Showing && !_settings.Showing)
        {
            // Closing here, before the band is drawn, lets the menu and its update banner draw in
            // the same frame rather than one frame later.
            if (Updater.Busy) _online.Close();
            else { _online.Draw(width, height); return; }
        }

        float bandY = height - BandHeight;

        DrawScrim(width, bandY);

        _w.Label(Margin, bandY + 26f, 5, "BELNOZO", Widgets.White);
        _w.Label(Margin, bandY + 78f, 1, "A WORLD WORTH EXPLORING", Widgets.Dim);
        DrawByline(width, bandY, sceneName);

        // Settings takes the rest of the frame over a dimmer; the update banner, avatar caption
        // and buttons are not drawn under it.
        if (_settings.Showing)
        {
            _w.Dimmer(width, height);
            _settings.Draw(width, height, viewChunks, machineMaxChunks);
            return;
        }

        // An update under way closes the save list and the Online sheet:
        // left open, they would sit with none of their buttons working.
        if (Updater.Busy) { _browsing = false; _online.Close(); }

        if (Updater.Showing)
        {
            UpdateBanner.Draw(_w, Updater, width, height);
        }

        DrawWhoseFace(width, bandY);
        DrawVersion(width, bandY);

        if (_browsing)
        {
            DrawSaveList(width, bandY);
            return;
        }

        DrawMain(bandY);
    }

    /// <summary>
    /// The build the player is on, in small type at the band's right - only
    /// on an official build.
    /// </summary>
    private void DrawVersion(int width, float bandY)
    {
        if (!Updater.Official) return;
        string v = Updater.Mine.Version.Length > 0
            ? "VERSION " + Updater.Mine.Version
            : $"RELEASE {Updater.Release}";
        _w.LabelRight(width - Margin, bandY + 108f, 1, v,
            Widgets.Fade(Widgets.Dim, 0.8f));
    }

    // Fixed bands rather than fractions of the screen: a gradient that adapts
    // to window size is one whose eye you lose. A Margin-high strip above the
    // band fades the shade in, so the band never starts with a step.
    private void DrawScrim(int width, float bandY)
    {
        // smoothstep over t - zero by the strip's top edge, ScrimTop at its
        // bottom, so there is never a step where the band takes over.
        Strips(width, bandY - Margin, Margin, t => ScrimTop * t * t * (3f - 2f * t));
        // Picks up at ScrimTop where the feathered strip above ended, then deepens linearly to
        // ScrimFoot at the screen's bottom.
        Strips(width, bandY, BandHeight, t => float.Lerp(ScrimTop, ScrimFoot, t));

        _w.Ui.Rect(0, bandY, width, 1, Widgets.Fade(Widgets.Border, 0.55f));
    }

    private void Strips(int width, float top, float height, Func<float, float> shadeAt)
    {
        // One 1-pixel rect per row, each shaded at its own midpoint. A zero height draws nothing.
        int rows = (int)MathF.Round(height);
        for (int i = 0; i < rows; i++)
            _w.Ui.Rect(0, top + i, width, 1, ScrimColour(shadeAt((i + 0.5f) / rows)));
    }

    internal static Vector4 ScrimColour(float alpha) =>
        new(0.02f, 0.025f, 0.035f, alpha);

    private void DrawByline(int width, float bandY, string sceneName)
    {
        float right = width - Margin;

        _w.LabelRight(right, bandY + FootClear, 1, "MADE BY", Widgets.Dim);
        _w.LabelRight(right, bandY + 48f, 3, "PELLENO WORKS", Widgets.White);
        _w.LabelRight(right, bandY + 84f, 1, "IN PARTNERSHIP WITH CLAUDE AI", Widgets.Dim);

        if (sceneName.Length == 0)
        {
            return;
        }

        _w.LabelRight(right, bandY + BandHeight - 48f, 1, "NOW SHOWING",
            Widgets.Fade(Widgets.Dim, 0.75f));
        _w.LabelRight(right, bandY + BandHeight - FootClear, 2,
            sceneName.ToUpperInvariant(), Widgets.Accent);
    }

    /// <summary>The worn name, right-aligned just above the band.</summary>
    private void DrawWhoseFace(int width, float bandY)
    {
        if (WornName.Length == 0) return;
        _w.LabelRight(width - Margin, bandY - 56f + 4f, 2,
            WornName.ToUpperInvariant(), Widgets.White);
    }

    /// <summary>The name shown above the band's right end; empty shows none.
    /// Set by the host.</summary>
    public string WornName { get; set; } = "";

    private void DrawMain(float bandY)
    {
        // The newest save, and whether an update leaves the buttons free, are
        // settled up front.
        var newest = _saves.Count > 0 ? _saves[0] : default;
        bool hasSaves = _saves.Count > 0;
        bool free = !Updater.Busy;
        float y = bandY + ColumnTop;
        _w.Button(Margin, y, ColumnWidth, 32f, "CONTINUE",
            () => { if (hasSaves && free) LoadRequested?.Invoke(newest.Path); }, enabled: hasSaves && free);
        _w.Label(Margin, y + 38f, 1,
            hasSaves
            ? $"{newest.Data.Name.ToUpperInvariant()}  -  LEVEL {newest.Data.Player.Level}  -  {newest.Data.SavedAt:MMM d HH:mm}"
            : "NO WORLDS SAVED YET", Widgets.Dim);
        y += 58f;

        _w.Button(Margin, y, ColumnWidth, 32f, "NEW GAME",
            () => NewGameRequested?.Invoke(), enabled: free);
        y += Pitch;
        _w.Button(Margin, y, ColumnWidth, 32f, "LOAD GAME", () => { _browsing = true; _savePage = 0; },
            enabled: hasSaves && free);
        y += Pitch;
        _w.Button(Margin, y, ColumnWidth, 32f, "ONLINE", OpenOnline, enabled: free);
        y += Pitch;
        _w.Button(Margin, y, ColumnWidth, 32f, "CHARACTER", () => CharacterRequested?.Invoke(), enabled: free);
        y += Pitch;
        // Settings and Quit stay enabled while an update is busy; every other button is disabled.
        _w.Button(Margin, y, ColumnWidth, 32f, "SETTINGS", _settings.Open);
        y += Pitch;
        _w.Button(Margin, y, ColumnWidth, 32f, "QUIT", () => QuitRequested?.Invoke(), Widgets.Danger);
    }

    /// <summary>
    /// Opens the Online sheet and tells the host to bring it up.
    /// </summary>
    internal void OpenOnline()
    {
        // From the save list as readily as from the main column: the two
        // are a page apiece, and everything else here already leaves the
        // list the way it opened it.
        _browsing = false;
        _online.Open();
        OnlineRequested?.Invoke();
    }

    internal void CloseOnline()
    {
        _online.Close();
    }


    public void OnlinePointerUp() => _online.OnPointerUp();
    public void OnlineCharacter(char c) => _online.OnCharacter(c);
    public void OnlineKeyDown(Key key, bool shift, bool ctrl, string? clipboard)
        => _online.OnKeyDown(key, shift, ctrl, clipboard);

    private void DrawSaveList(int width, float bandY)
    {
        _w.SectionHeading(Margin, bandY + ColumnTop, ColumnWidth, "LOAD GAME");

        // The band's width holds more than one column of six - to the right
        // of the first - so more saves wait in the same space rather than a
        // scroll that has to be discovered before it pays off.
        const float listTop = ColumnTop + 24f;
        float colStep = ColumnWidth + 24f;
        // Columns are 380 wide with 24 between them, so the count is (width - 112 + 24) / 404. At
        // 1920 that gives 4, never fewer than 1.
        int cols = Math.Max(1, (int)((width - Margin * 2 + 24f) / colStep));
        // Never more than Listed per page, however many columns would fit. At 1920, min(12, 4 * 6)
        // = 12.
        int listed = Math.Min(Listed, cols * ListRows);
        // Ceiling division; an empty list still counts as one page so the clamp below has a valid
        // range.
        int pages = Math.Max(1, (_saves.Count + listed - 1) / listed);
        // The page is clamped on every draw, so a page left too high by a shorter list or by the
        // OLDER button is pulled back before it is used.
        _savePage = Math.Clamp(_savePage, 0, pages - 1);
        int first = _savePage * listed;
        // On the last page this is the remainder. With 14 saves and 12 per page, page 1 shows 2.
        int count = Math.Min(listed, _saves.Count - first);
        for (int i = 0; i < count; i++)
        {
            var (path, data) = _saves[first + i];
            // The handler keeps its own copy of the path for this row.
            string captured = path;
            // Fills a column of ListRows top to bottom before stepping right: index 7 goes to
            // column 1, row 1.
            float x = Margin + i / ListRows * colStep, y = bandY + listTop + i % ListRows * 28f;
            _w.Row(x, y, ColumnWidth, $"{data.Name.ToUpperInvariant()}  -  LVL {data.Player.Level}",
                $"SEED {data.Seed}  {data.SavedAt:MMM d HH:mm}");
            _w.Hot(x, y, ColumnWidth, 28f, () => LoadRequested?.Invoke(captured));
        }

        float backY = bandY + BandHeight - 52f;
        if (pages > 1)
        {
            // The count and the page buttons, only when there is more than
            // one page: the count under the list, the buttons right above
            // BACK.
            string indicator = $"SAVES {_savePage * listed + 1} TO " +
                $"{_savePage * listed + count} OF {_saves.Count}  -  NEWEST FIRST";
            _w.Label(Margin, bandY + listTop + ListRows * 28f + 6f,
                1, indicator, Widgets.Dim);

            const float half = 186f;
            float neighbourY = backY - Pitch;
            // The handlers may push the page out of range; the clamp on the next draw corrects it.
            _w.Button(Margin, neighbourY, half, Row, "NEWER", () => _savePage--,
                enabled: _savePage > 0);
            _w.Button(Margin + half + 8f, neighbourY, half, Row,
                "OLDER", () => _savePage++, enabled: _savePage < pages - 1);
        }

        _w.Button(Margin, backY, ColumnWidth, Row, "BACK", () => _browsing = false);
    }

    internal const float Margin = 56f;
    private const float ColumnWidth = 380f;
    private const float Row = 32f;
    private const float ColumnTop = 104f;
    // Between button rows.
    private const float Pitch = 40f;
    private const float CaptionRoom = 18f;
    private const float FootClear = 30f;

    private const int ColumnRows = 7;
    private const float BandHeight = 424f;
    /// <summary>
    /// Equal to Margin, matching the feathered strip DrawScrim draws above the band.
    /// </summary>
    private const float Feather = Margin;
    // Saves shown per list page - at most two columns of six rows.
    private const int Listed = 12;
    private const int ListRows = 6;
    // The band's shade at its top edge and at its foot.
    private const float ScrimTop = 0.52f;
    private const float ScrimFoot = 0.9f;
}

/// <summary>
/// The maker's note, held over a plain card when the game opens, long enough
/// to read every word of it.
/// </summary>
public static class MakerNote
{
    private const string Eyebrow = "BEFORE YOU BEGIN";
    private const string Prompt = "PRESS ANY KEY TO CONTINUE";
    // An unhurried reading pace, so the hold suits a slow reader.
    private const float WordsPerSecond = 4f;
    private const float FadeIn = 0.4f;
    private const float FadeOut = 0.6f;
    private const int BodyScale = 3;
    private const int SmallScale = 2;
    private const float LineStep = 35.7f;
    private const float ParagraphGap = 24.99f;

    /// <summary>The plate: solid until the last FadeOut seconds, then gone
    /// by the end.</summary>
    public static float PlateAlpha(float left) => Math.Clamp(left / FadeOut, 0f, 1f);

    /// <summary>The words: in over FadeIn from the start, and never above the
    /// plate they sit on.</summary>
    public static float InkAlpha(float left) =>
        MathF.Min(Math.Clamp((HoldSeconds - left) / FadeIn, 0f, 1f), PlateAlpha(left));

    private static float Reading()
    {
        int words = 0;
        foreach (string p in Paragraphs)
            words += p.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // Words at the reading pace plus both fades. For example, 40 words at 4 a second give 10 +
        // 0.4 + 0.6 = 11 seconds.
        return words / WordsPerSecond + FadeIn + FadeOut;
    }

    /// <summary>Greedy word wrap: as many whole words to a line as fit in
    /// <paramref name="perLine"/> characters, one space between them.</summary>
    public static List<string> Wrap(string paragraph, int perLine)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        // Runs of spaces collapse to one. A single word longer than perLine still takes a line of
        // its own and overflows it.
        foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word goes onto a new line only when the current line already holds something, so a
            // line is never emitted empty.
            if (line.Length > 0 && line.Length + 1 + word.Length > perLine)
            {
                lines.Add(line.ToString());
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) lines.Add(line.ToString());
        return lines;
    }

    public static void Draw(Widgets w, int width, int height, float left)
    {
        float ink = InkAlpha(left);
        w.Ui.Rect(0, 0, width, height, MainMenu.PlateWith(PlateAlpha(left)));

        float column = MathF.Min(width * 0.64f, 1220f);
        // Character count per line assumes about 18 pixels per glyph at BodyScale, and never drops
        // below 20.
        int perLine = Math.Max(20, (int)(column / 18f));
        var wrapped = new List<List<string>>();
        int lineCount = 0;
        foreach (string p in Paragraphs)
        {
            var lines = Wrap(p, perLine);
            wrapped.Add(lines);
            lineCount += lines.Count;
        }

        // The eyebrow, the body and the rule with its prompt, centred as one
        // block.
        float body = lineCount * LineStep + (wrapped.Count - 1) * ParagraphGap;
        const float eyebrowStep = 60f;
        const float footRoom = 86f;
        float y = (height - (eyebrowStep + body + footRoom)) * 0.5f;
        float cx = width * 0.5f;

        w.Ui.TextCentred(cx, y, SmallScale,
            new Vector4(Widgets.Accent.X, Widgets.Accent.Y, Widgets.Accent.Z, ink * 0.85f), Eyebrow);
        y += eyebrowStep;
        foreach (var lines in wrapped)
        {
            foreach (string line in lines)
            {
                w.Ui.TextCentred(cx, y, BodyScale, new Vector4(0.9f, 0.92f, 0.97f, ink), line);
                y += LineStep;
            }
            y += ParagraphGap;
        }

        // Combined with the trailing ParagraphGap this leaves 40 pixels above the rule.
        y += 15.01f;
        float rule = column * 0.3f;
        w.Ui.Rect(cx - rule * 0.5f, y, rule, 2f, new Vector4(0.62f, 0.67f, 0.76f, ink * 0.45f));
        w.Ui.TextCentred(cx, y + 30f, SmallScale, new Vector4(0.55f, 0.6f, 0.7f, ink * 0.8f), Prompt);
    }

    public static readonly string[] Paragraphs =
    {
        "YOU ARE ABOUT TO PLAY A GAME MADE COMPLETELY WITH AI. IT IS THE RESULT OF SEVERAL THOUSAND PROMPTS AND HUNDREDS OF HOURS OF TESTING AND PLANNING.",
        "I AM A SUPER AVERAGE GUY WHO REALLY LIKES OPEN WORLD EXPLORATION GAMES. I CAN'T CODE, I DON'T KNOW WHAT A RED PROOF MEANS, BUT I KNOW WHAT IS FUN.",
        "I DID THIS TO SHOW WHAT IS POSSIBLE BY ORDINARY PEOPLE WITH A PASSION. I HOPE YOU ENJOY.",
    };

    // After Paragraphs: it is read from them.
    public static readonly float HoldSeconds = Reading();
}
