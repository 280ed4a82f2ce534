using System.Diagnostics;
using System.Numerics;

using Belnozo.Audio;
using Belnozo.Core;

namespace Belnozo.Rendering;

/// <summary>
/// The instrument panels the design is built from: quiet rectangles, one blue accent, flat buttons.
///
/// Pure C# because every rule about a panel (where its rows sit, which one the cursor is over, what
/// the cursor measures against) is the same rule the screen enforces - so the two cannot drift apart.
/// No sprites: the renderer already draws rectangles and the bitmap font.
/// </summary>
public sealed class Widgets
{
    public const float ButtonHeight = 32f;
    public const float ButtonHeightCompact = 24f;
    public const float RowHeight = 28f;
    public const float RowStripe = 3f;
    public const float Slot = 76f;
    public const float SlotGap = 6f;
    public const float SlotPitch = 82f;

    /// <summary>Text scales: a window's title, and the words of its rows.</summary>
    public const int Large = 3;
    public const int Body = 2;

    /// <summary>Panel colours. One accent, used for the one thing that matters: what is selected.</summary>
    public static readonly Vector4 Panel = new(0.06f, 0.07f, 0.09f, 0.94f);
    public static readonly Vector4 PanelLight = new(0.12f, 0.13f, 0.17f, 0.95f);
    public static readonly Vector4 Accent = new(0.45f, 0.72f, 0.98f, 1f);
    public static readonly Vector4 White = new(0.96f, 0.97f, 1f, 1f);
    public static readonly Vector4 Dim = new(0.58f, 0.63f, 0.72f, 1f);
    public static readonly Vector4 Border = new(0.25f, 0.28f, 0.34f, 1f);
    public static readonly Vector4 Danger = new(0.62f, 0.22f, 0.20f, 1f);
    public static readonly Vector4 Good = new(0.22f, 0.46f, 0.28f, 1f);
    public static readonly Vector4 Shade = new(0.02f, 0.03f, 0.05f, 0.82f);
    /// <summary>The empty track a bar fills.</summary>
    public static readonly Vector4 Track = new(0.08f, 0.08f, 0.1f, 0.9f);

    /// <summary>An amber for things that want attention without being a success or a failure.</summary>
    public static readonly Vector4 Warn = new(0.44f, 0.32f, 0.13f, 1f);

    /// <summary>The same three states, lifted off their fills until they can carry their own text.</summary>
    public static readonly Vector4 GoodText = new(0.37f, 0.75f, 0.47f, 1f);
    public static readonly Vector4 DangerText = new(0.89f, 0.43f, 0.40f, 1f);
    public static readonly Vector4 WarnText = new(0.84f, 0.64f, 0.25f, 1f);

    /// <summary>Translucent washes of the accent, for a hovered row and a selected one.</summary>
    public static readonly Vector4 AccentWash = new(0.45f, 0.72f, 0.98f, 0.10f);
    public static readonly Vector4 AccentSelect = new(0.45f, 0.72f, 0.98f, 0.18f);

    /// <summary>Violet and gold for the two highest rarities.</summary>
    public static readonly Vector4 Epic = new(0.66f, 0.47f, 0.86f, 1f);
    public static readonly Vector4 Legend = new(0.90f, 0.63f, 0.24f, 1f);

    readonly List<Hit> _hot = new();
    readonly List<Hit> _hotRight = new();
    readonly List<Hit> _hotCtrl = new();

    /// <summary>Counts clicks that actually landed on a widget, so a check can tell apart a click
    /// that opened something from one that fell through to the world.</summary>
    internal int ClicksHeardForChecks { get; private set; }

    /// <summary>Reports every enabled button after it is drawn, with its label and geometry, so a
    /// listener can find buttons by label. Null unless someone subscribes.</summary>
    public static Action<string, float, float, float, float>? ButtonSeen;

    /// <summary>What the cursor last settled on, and when - so a description waits until the player
    /// has meant to ask for it rather than appearing mid-flick. Refreshed every frame while the
    /// cursor is on its widget (<see cref="DrawTip"/>), dropped the moment it leaves, so a stale
    /// request can never be drawn somewhere the mouse no longer is.</summary>
    static TipRequest? _tip;
    static string _tipShowing = "";
    static long _tipSince;

    /// <summary>How long the cursor rests before a description is drawn, in seconds. Slow enough
    /// never to fire while the player is aiming, fast enough that a question gets a prompt answer.</summary>
    public static double TipDelay = 0.35;

    public Widgets(UiRenderer ui) { Ui = ui; }

    public UiRenderer Ui { get; }

    public Vector2 Mouse { get; private set; }

    /// <summary>Call once per frame so the next frame's hit-testing reflects where things are now.</summary>
    public void BeginFrame(Vector2 mouse)
    {
        Mouse = mouse;
        // The regions are rebuilt by whatever is drawn this frame. A widget not drawn again cannot
        // be clicked.
        _hot.Clear();
        _hotRight.Clear();
        _hotCtrl.Clear();
    }

    /// <summary>
    /// Moves the cursor without clearing the registered click regions, unlike
    /// <see cref="BeginFrame(Vector2)"/>, so clicks between frames still hit what was last drawn.
    /// </summary>
    public void SetMouse(Vector2 mouse) => Mouse = mouse;

    /// <summary>
    /// Acts on the widget under the cursor, if there is one. Later registrations win because they are
    /// drawn later and so sit on top. Reports whether it landed, so a click that missed every widget
    /// can fall through to the world instead of being swallowed by the menu.
    /// </summary>
    /// <remarks>
    /// With <paramref name="ctrl"/> held, widgets registered through <see cref="HotCtrl"/> are tested
    /// first; if none is hit, the ordinary left-click widgets are tested.
    /// </remarks>
    public bool Click(Vector2 position, bool ctrl = false)
    {
        // Ctrl regions are tried first. A ctrl-click that misses them still reaches the plain
        // left-click widgets.
        if (ctrl && Resolve(_hotCtrl, position)) return true;
        return Resolve(_hot, position);
    }

    /// <summary>The widget under the cursor on the secondary button, if one has deliberately taken
    /// it. Only widgets registered for the right button are tested.</summary>
    public bool ClickRight(Vector2 position) => Resolve(_hotRight, position);

    bool Resolve(List<Hit> list, Vector2 position)
    {
        // Records the click position as the mouse, so hover tests made after a click measure
        // against the point that was clicked.
        Mouse = position;
        // Walks the list backwards so the widget registered last, which was drawn on top, wins the
        // click when regions overlap.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (Contains(list[i], position))
            {
                if (!list[i].Silent)
                {
                    ClicksHeardForChecks++;
                    // The whole click vocabulary is this one call, so a button is audible by default and
                    // can only be made quiet deliberately (see Hit.Silent).
                    Sfx.Play("ui_click", AudioTuning.Current.UiVolume);
                }
                // Returns straight after the first hit, so one click runs at most one action, even
                // when regions are stacked.
                list[i].Action();
                return true;
            }
        }

        return false;
    }

    static bool Contains(in Hit h, Vector2 p)
    {
        Vector2[]? q = h.Quad;
        // Quad is null for every rectangular widget: test the rectangle.
        if (q is null) return p.X >= h.X && p.X <= h.X + h.W && p.Y >= h.Y && p.Y <= h.Y + h.H;
        return InQuad(q, p);
    }

    /// <summary>Inclusive, and orientation-free, so winding order can never reject a slot for being
    /// angled the wrong way round. Collinear counts as inside, which keeps every edge usable.</summary>
    public static bool InQuad(Vector2[] quad, Vector2 p)
    {
        // An inside point is on the same side of every edge, so its cross products never take both
        // signs. A mixed sign means outside. An edge giving zero casts no vote, which is why
        // points on an edge count as inside.
        bool neg = false, pos = false;
        for (int i = 0; i < 4; i++)
        {
            // The "& 3" wraps index 3 back to 0 to close the loop, so the quad must have exactly
            // four corners in order around its outline.
            Vector2 a = quad[i], b = quad[(i + 1) & 3];
            // The 2D cross product of the edge a->b with a->p. Its sign says which side of the
            // edge p lies on. For a = (0,0), b = (10,0), p = (5,5) it is 10*5 - 0*5 = 50.
            float c = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            if (c > 0) pos = true; else if (c < 0) neg = true;
            if (neg && pos) return false;
        }

        // A quad whose corners are all the same point or lie on one line gives only zeros and so
        // accepts any point on that line.
        return true;
    }

    /// <summary>
    /// Only the quad helpers pass Silent. Rectangular widgets always count the click and play the
    /// sound.
    /// </summary>
    readonly record struct Hit(float X, float Y, float W, float H, Vector2[]? Quad, Action Action, bool Silent = false);

    public void Hot(float x, float y, float w, float h, Action action) => _hot.Add(new Hit(x, y, w, h, null, action));

    /// <summary>Right-click twin of <see cref="Hot"/>; see <see cref="ClickRight"/>.</summary>
    public void HotRight(float x, float y, float w, float h, Action action) => _hotRight.Add(new Hit(x, y, w, h, null, action));

    /// <summary>Ctrl+left-click twin; tested ahead of the plain left click.</summary>
    public void HotCtrl(float x, float y, float w, float h, Action action) => _hotCtrl.Add(new Hit(x, y, w, h, null, action));

    /// <summary>A clickable angled quad, tested with <see cref="InQuad"/>.</summary>
    public void HotQuad(Vector2[] quad, Action action, bool silent = false) => _hot.Add(new Hit(0f, 0f, 0f, 0f, quad, action, silent));

    /// <summary>The second-button twin of <see cref="HotQuad"/>: tested by
    /// <see cref="ClickRight"/> and ignored by ordinary left clicks.</summary>
    public void HotQuadRight(Vector2[] quad, Action action, bool silent = false) => _hotRight.Add(new Hit(0f, 0f, 0f, 0f, quad, action, silent));

    public bool Hovered(float x, float y, float w, float h) =>
        Mouse.X >= x && Mouse.X <= x + w && Mouse.Y >= y && Mouse.Y <= y + h;

    // ------------------------------------------------------------------ pieces

    public void Dimmer(int width, int height) => Ui.Rect(0, 0, width, height, Shade);

    public void Frame(float x, float y, float w, float h, Vector4? fill = null)
    {
        Ui.Rect(x, y, w, h, fill ?? Panel);
        Ui.RectOutline(x, y, w, h, 1f, Border);
    }

    public void Label(float x, float y, int scale, string text, Vector4? colour = null) =>
        Ui.Text(x, y, scale, colour ?? White, text);

    public void LabelRight(float right, float y, int scale, string text, Vector4? colour = null) =>
        Ui.Text(right - BitmapFont.Measure(text, scale), y, scale, colour ?? White, text);

    public void LabelCentred(float centreX, float y, int scale, string text, Vector4? colour = null) =>
        Ui.Text(centreX - BitmapFont.Measure(text, scale) * 0.5f, y, scale, colour ?? White, text);

    /// <summary>The largest scale (down to the floor) the text fits, and the text itself cut short if
    /// even that is too wide. For labels whose length nothing bounds, such as names from data.</summary>
    public static (int Scale, string Text) Fit(string text, float width, int scale, int floor = 1)
    {
        // The loop stops before measuring the floor scale itself. The glyph count below decides
        // whether the text fits at the floor.
        for (; scale > floor; scale--)
            if (BitmapFont.Measure(text, scale) <= width) return (scale, text);

        // Still too wide at the floor: cut the text with an ellipsis rather than overflow.
        int glyphs = (int)(width / (6 * floor));
        if (text.Length <= glyphs) return (floor, text);
        if (glyphs <= 0) return (floor, "");
        // Fewer than four glyphs leave no room for "..." and a character, so the text is cut bare.
        if (glyphs < 4) return (floor, text[..glyphs]);
        return (floor, string.Concat(text.AsSpan(0, glyphs - 3), "..."));
    }

    // ------------------------------------------------------------------ widgets

    /// <summary>A button that draws its own hover state and registers its own click, so the screen
    /// cannot draw one frame and hit-test another.</summary>
    public bool Button(float x, float y, float w, float h, string label, Action action, Vector4? tint = null, bool enabled = true)
    {
        bool hot = enabled && Hovered(x, y, w, h);
        // Good and Danger are recognised by value equality. Any other tint is used as the raw
        // fill, with the default edge and white ink.
        bool good = tint == Good, bad = tint == Danger;

        // Hover outranks the tint for the fill and edge, but the ink keeps the good or bad colour,
        // so a hovered Danger button still reads as danger.
        Vector4 fill = !enabled    ? Panel
                     : hot         ? AccentWash
                     : good        ? Fade(Good, 0.35f)
                     : bad         ? Fade(Danger, 0.35f)
                     : tint ?? PanelLight;
        Vector4 edge = !enabled    ? Fade(Border, 0.45f)
                     : hot         ? Accent
                     : good        ? Good
                     : bad         ? Danger
                     : Border;
        Vector4 ink = !enabled     ? Fade(Dim, 0.5f)
                    : good         ? GoodText
                    : bad          ? DangerText
                    : White;

        Ui.Rect(x, y, w, h, fill);
        Ui.RectOutline(x, y, w, h, 1f, edge);
        if (hot) Ui.Rect(x, y, 2, h, Accent);

        (int scale, string text) = Fit(label, w - 12f, 2);
        // Glyphs are 7 pixels tall per scale step. A 32-pixel button at scale 2 puts the text at y
        // + (32 - 14) / 2 = y + 9.
        LabelCentred(x + w * 0.5f, y + (h - scale * 7) * 0.5f, scale, text, ink);

        // Disabled buttons register no click and are not reported to ButtonSeen, so a click on one
        // falls through to whatever lies beneath.
        if (enabled)
        {
            Hot(x, y, w, h, action);
            ButtonSeen?.Invoke(label, x, y, w, h);
        }
        return hot;
    }

    public static Vector4 Fade(Vector4 colour, float alpha) => new(colour.X, colour.Y, colour.Z, alpha);

    /// <summary>A list row, with a bar on its left edge. The bar stays dim until the row has a state,
    /// is selected or is hovered, so an idle list does not read as busy. Returns hover for a tooltip.</summary>
    public bool Row(float x, float y, float w, string name, string status, bool selected = false, Vector4? state = null, bool enabled = true)
    {
        bool hot = enabled && Hovered(x, y, w, RowHeight);

        // Marked four ways, so the row reads at a glance at any width: the bar takes the caller's state
        // colour when one is given and the accent when the row is selected or hovered, a fill says it is
        // selected or under the mouse, a state wash says what it *is*, and a hairline says where it ends.
        Vector4 bar = !enabled              ? Fade(Border, 0.3f)
                    : state ?? (selected || hot ? Accent : Fade(Border, 0.5f));

        if (selected)                        Ui.Rect(x, y, w, RowHeight, AccentSelect);
        else if (hot)                        Ui.Rect(x, y, w, RowHeight, AccentWash);
        else if (state != null)              Ui.Rect(x, y, w, RowHeight, Fade(state.Value, 0.18f));
        Ui.Rect(x, y, 3, RowHeight, bar);
        Ui.Rect(x, y + RowHeight - 1, w, 1, Fade(Border, 0.5f));

        Vector4 ink = enabled ? White : Fade(Dim, 0.5f);
        Vector4 note = !enabled ? Fade(Dim, 0.5f) : selected ? Accent : hot ? White : (Vector4)Dim;

        const int scale = 1;
        // Reserves the status text plus a 12-pixel gap, or nothing when there is no status.
        float statusW = status.Length > 0 ? BitmapFont.Measure(status, scale) + 12 : 0;
        // The 20 pixels are the 12-pixel left indent plus the 8-pixel right margin used by the
        // status label.
        string fitted = Fit(name, w - 20 - statusW, scale).Text;

        Label(x + 12, y + 8, scale, fitted, ink);
        if (status.Length > 0) LabelRight(x + w - 8, y + 8, scale, status, note);
        return hot;
    }

    /// <summary>A small tinted tag showing one thing at a glance. Returns its width so several can be
    /// laid out in a row.</summary>
    public float Chip(float x, float y, string text, Vector4 colour)
    {
        // The width is text plus 6 pixels of padding on each side, matching the label inset below.
        float w = BitmapFont.Measure(text, 1) + 12;
        Ui.Rect(x, y, w, 14, Fade(colour, 0.18f));
        Ui.RectOutline(x, y, w, 14, 1f, colour);
        Label(x + 6, y + 4, 1, text, colour);
        return w;
    }

    /// <summary>A heading over a divide - rules the eye between sections without the weight of a panel.</summary>
    public void SectionHeading(float x, float y, float w, string text)
    {
        Label(x, y, 1, text, Dim);
        Ui.Rect(x, y + 14, w, 1, Fade(Border, 0.5f));
    }

    /// <summary>A slim scroll gauge on a panel's right edge. Draws nothing when everything fits.</summary>
    public void ScrollTrack(float x, float y, float h, int shown, int total, int at)
    {
        // Besides skipping a list that fits, this keeps the division by total - shown below away
        // from zero.
        if (total <= shown || shown <= 0) return;
        const float w = 4f;
        Ui.Rect(x, y, w, h, Panel);
        // Thumb length is proportional to the visible share, but never shorter than a compact
        // button. For example, h = 200, shown = 10, total = 40 gives 50.
        float bar = MathF.Max(ButtonHeightCompact, h * shown / total);
        float travel = h - bar;
        // Position is at / (total - shown), clamped to 0..1, so an out-of-range scroll offset
        // still leaves the thumb inside the track.
        Ui.Rect(x, y + travel * Math.Clamp((float)at / (total - shown), 0f, 1f), w, bar, Border);
    }

    /// <summary>A thin gauge showing a 0..1 fraction. Flat fill with a dark track behind it, so the
    /// unfilled part reads as distance left rather than empty space.</summary>
    public void Bar(float x, float y, float w, float h, float fraction, Vector4 colour)
    {
        // The fraction is clamped, so the fill never draws past the track or with negative width.
        fraction = Math.Clamp(fraction, 0f, 1f);
        Ui.Rect(x, y, w, h, Track);
        Ui.Rect(x + 1, y + 1, (w - 2) * fraction, h - 2, colour);
    }

    // ------------------------------------------------------------------ tooltips
    /// <summary>
    /// A description of the widget under the cursor, drawn as its own small panel by the screen's
    /// last pass (<see cref="DrawTip"/>) so it sits over whatever opened it.
    /// </summary>
    public readonly record struct TipText(string Title, string Body = "", string Key = "", string WhyNot = "", int Size = 1);

    readonly record struct TipRequest(TipText Text, bool Dead, float X, float Y, float W, float H);

    /// <summary>Word-wrap width in characters at the normal scale.</summary>
    const int TipColumns = 46;

    /// <summary>The same wrap at the large scale.</summary>
    const int TipColumnsLarge = 34;

    /// <summary>Registers a description for the widget the cursor is over. The caller supplies the
    /// words; this only draws a tooltip for them. A widget with nothing to say registers nothing.</summary>
    public void Tip(float x, float y, float w, float h, TipText text, bool dead = false)
    {
        // An empty title means nothing to say. When several widgets ask in one frame, the last one
        // under the cursor is the one kept.
        if (text.Title.Length == 0 || !Hovered(x, y, w, h)) return;
        _tip = new TipRequest(text, dead, x, y, w, h);
    }

    /// <summary>Whether a widget asked for a tooltip this frame, so the frame knows to draw it last.</summary>
    public static bool TipAsked => _tip is not null;

    /// <summary>Drops any pending tooltip and its timer, so a request left over from an earlier frame
    /// is not drawn once <see cref="TipDelay"/> elapses.</summary>
    public static void ForgetTip()
    {
        _tip = null;
        _tipShowing = "";
    }

    static readonly Vector4 TipFill = new(0.035f, 0.045f, 0.065f, 0.98f);

    /// <summary>Draws the pending tooltip, if the cursor has rested on its widget long enough.
    /// Clears the request every frame, whatever it does next, because the widgets that call
    /// <see cref="Tip"/> only do so while the cursor is on them - the silence is the erase.</summary>
    public void DrawTip(int width, int height)
    {
        TipRequest? pending = _tip;
        // Cleared before anything else, so a request lives for exactly one frame unless its widget
        // calls Tip again.
        _tip = null;
        if (pending is not { } request)
        {
            _tipShowing = "";
            return;
        }

        // The position is part of the identity, so moving between two widgets with the same title
        // restarts the delay.
        string id = request.Text.Title + '@' + request.X + ',' + request.Y;
        long now = Stopwatch.GetTimestamp();
        // A new id restarts the rest timer. The same id keeps the original start, so the delay
        // counts from first hover.
        if (id != _tipShowing) { _tipShowing = id; _tipSince = now; }
        // An early return here still leaves the request cleared, and the timer keeps running while
        // the widget keeps asking.
        if (Stopwatch.GetElapsedTime(_tipSince, now).TotalSeconds < TipDelay) return;

        // Tooltip text reads at its own larger scale on request - TipText.Size - because a
        // description pane is read, not glanced at. Everything derived from the scale below flows.
        int scale = request.Text.Size >= 2 ? 2 : 1;
        int titlescale = scale + 1; // the title stands above its paragraph
        int keyscale = scale;
        float pad = scale == 1 ? 10f : 14f;
        float keyW = (request.Text.Key.Length > 0 ? BitmapFont.Measure(request.Text.Key, keyscale) + 10f : 0f);
        float lh = 7f * scale + 5f;       // body line advance at this scale
        float titleH = 7f * titlescale;   // title row height at its own scale
        float gap = scale == 1 ? 9f : 12f;
        var lines = WrapTip(request.Text.Body, scale == 1 ? TipColumns : TipColumnsLarge);
        // The reason text shows only for a dead widget, and it is drawn after the body in the
        // warning colour.
        var why = request.Dead ? WrapTip(request.Text.WhyNot, scale == 1 ? TipColumns : TipColumnsLarge) : new List<string>();

        float w = BitmapFont.Measure(request.Text.Title, titlescale)
                + (keyW > 0 ? 12f + keyW : 0f);
        // Body lines are measured at the key scale, the same scale they are drawn at.
        foreach (string line in lines.Concat(why)) w = MathF.Max(w, BitmapFont.Measure(line, keyscale));

        int rows = lines.Count + why.Count;
        // Two pixels are added for the accent stripe on the side nearest the widget.
        float w2 = w + pad * 2f + 2f;
        // The final 5 pixels drop the spacing after the last line. At scale 1 with two body lines
        // this is 10 + 14 + (9 + 2*12 - 5) + 10 = 62.
        float h = pad + titleH + (rows > 0 ? gap + rows * lh - 5f : 0f) + pad;

        float x = request.X + request.W + 8f;
        // Vertically centred on the widget. The clamps below pull it back inside the screen.
        float y = request.Y + (request.H - h) * 0.5f;

        // Flip to the other side (or below) when it would leave the screen, and never past an edge.
        bool onRight = true;
        if (x + w2 > width - 4)
        {
            x = request.X - 8f - w2; onRight = false;
            // With no room on either side, the tip is centred below the widget, or above it when
            // below would run off the bottom.
            if (x < 4) { x = request.X + (request.W - w2) * 0.5f; y = request.Y + request.H + 8f; if (y + h > height - 4) y = request.Y - 8f - h; }
        }
        // The upper bound is floored at 4 so the clamp range stays valid when the tip is wider
        // than the screen; it then hugs the left edge.
        x = Math.Clamp(x, 4f, MathF.Max(4f, width - w2 - 4f));
        y = Math.Clamp(y, 4f, MathF.Max(4f, height - h - 4f));

        Ui.Rect(x, y, w2, h, TipFill);
        Ui.RectOutline(x, y, w2, h, 1f, Border);
        // The stripe is on the left when the tip sits to the right of the widget, and on the right
        // otherwise.
        Ui.Rect(onRight ? x : x + w2 - 2, y, 2, h, Accent); // the accent that knows where it points from

        // On the right-hand side, the text is pushed past the 2-pixel stripe.
        float tx = x + pad + (onRight ? 2 : 0);
        float line0 = tx, tyy = y + pad;
        Label(line0, tyy, titlescale, request.Text.Title, request.Dead ? Dim : White);

        if (keyW > 0f)
        {
            // The key box is right-aligned within the content width w, which already reserved 12
            // pixels plus keyW beside the title.
            float bx = tx + w - keyW;
            Ui.RectOutline(bx, y + pad, keyW, titleH, 1f, Border);
            // At scale 1 the half-pixel bias rounds the centring offset to the nearest pixel
            // instead of down.
            Label(bx + 5f, y + pad + MathF.Floor((titleH - 7f * keyscale) * 0.5f + (scale == 1 ? 0.5f : 0f)), keyscale, request.Text.Key, Dim);
        }

        float ly = y + pad + titleH + gap;
        foreach (var ln in lines) { Label(tx, ly, keyscale, ln, Dim); ly += lh; }
        foreach (var ln in why) { Label(tx, ly, keyscale, ln, WarnText); ly += lh; }
    }

    /// <summary>Packs words into lines no longer than <paramref name="columns"/>, so a description
    /// reads as a pane rather than a ruler. Honours the tip text's own line breaks.</summary>
    private static List<string> WrapTip(string text, int columns = 46)
    {
        var paragraphs = new List<string>();
        if (text.Length == 0) return paragraphs;
        // Each newline starts a fresh line. An empty paragraph adds no line, so blank lines
        // collapse.
        foreach (var p in text.Split('\n'))
        {
            var line = new System.Text.StringBuilder();
            foreach (var word in p.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Wrap *before* appending, so a line is never pushed past its column count - the
                // word that would overflow opens the next line instead.
                if (line.Length > 0 && line.Length + 1 + word.Length > columns) { paragraphs.Add(line.ToString()); line.Clear(); }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            if (line.Length > 0) paragraphs.Add(line.ToString());
        }
        return paragraphs;
    }
}
