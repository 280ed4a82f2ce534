namespace Belnozo.Core;

using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Items;
using Belnozo.Rendering;

/// <summary>
/// The shared chrome of the Forge: the strip of bench tabs along the top, the header a bench's own
/// page draws instead (its name, the latest line, the materials bill and the LEAVE button), and the
/// buttons, rows, notices and prompts the pages are built from.
/// </summary>
public static class ForgeChrome
{
    public const float PanelWidth = 1600;
    public const float BenchHeaderY = 0;
    public const float BenchHeaderHeight = 72;
    public const float TabStripY = 0;
    public const float TabStripHeight = 40;
    public const float TabWidth = 145;
    public const float NoticeY = 72;
    public const float NoticeHeight = 28;
    public const float MaterialsX = 16;
    public const float MaterialsW = 332;
    public const float ReadoutW = 440;

    /// <summary>The latest line shown under the bench name. Cleared every time the tabs are drawn.</summary>
    public static string? BenchLine;

    /// <summary>What clicking the latest line does, if anything. Cleared with the line.</summary>
    public static Action? BenchLineAction;

    private const float LineWidth = 700;

    /// <summary>The canvas itself. Set every frame from the window.</summary>
    public static Vector2 Canvas = new Vector2(1920, 1080);

    /// <summary>How far the panel runs down - the bottom of the canvas.</summary>
    public static float PanelBottom => Canvas.Y;

    /// <summary>The x the panel starts at for a window this wide - centred, or 0 when the window is
    /// narrower than the panel.</summary>
    public static float PanelX(float width) => MathF.Max(0, (width - PanelWidth) * 0.5f);

    /// <summary>
    /// How tall the chrome above a page is: the bench header plus its notice line on a bench's own
    /// page, the tab strip everywhere else.
    /// </summary>
    public static float Height => BenchSession.Bench.HasValue
        ? BenchHeaderHeight + NoticeHeight
        : TabStripHeight;

    /// <summary>
    /// The frame behind the editable region. On a bench's own page it starts just under the bench
    /// header; elsewhere it starts at <paramref name="top"/>.
    /// </summary>
    public static void DrawPanel(Widgets w, float top)
    {
        // On a bench's page the top argument is ignored; the frame always starts under the header.
        float y = BenchSession.Bench.HasValue ? BenchHeaderHeight : top;
        w.Ui.Rect(0, y, Canvas.X, PanelBottom - y, Widgets.Panel);
        w.Ui.RectOutline(0, y, Canvas.X, PanelBottom - y, 1, Widgets.Border);
    }

    public static float ReadoutX => Canvas.X - MaterialsX - ReadoutW;
    public static float CanvasLeft => 348;
    /// <summary>
    /// With a 1920 canvas, ReadoutX is 1920 - 16 - 440 = 1464, and the span is 1464 - 24 - 348 =
    /// 1092.
    /// </summary>
    public static float CanvasSpan => ReadoutX - 24 - CanvasLeft;

    /// <summary>The floor of the canvas column.</summary>
    public static float CanvasFloor => PanelBottom - MaterialsX - 24 - 8;

    /// <summary>The scene fingerprint - the document serialised compactly, with enums written as
    /// names. Two snapshots are the same scene exactly when their strings are equal.</summary>
    public static string Fingerprint(object? document) => document is null
        ? ""
        : JsonSerializer.Serialize(document, FingerprintJson);

    /// <summary>
    /// Enums are written as names, so the fingerprint depends on member names, not their numeric
    /// values. Compact output keeps whitespace out of the comparison.
    /// </summary>
    private static readonly JsonSerializerOptions FingerprintJson = new ()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    internal static readonly (ForgeTab Tab, string Label, Icon Glyph)[] Tabs =
    {
        (ForgeTab.Portal, "PORTAL", Icon.Damage),
        (ForgeTab.Weapons, "WEAPON", Icon.Weapon),
        (ForgeTab.Armour, "ARMOUR", Icon.Armour),
        (ForgeTab.Assets, "ASSET", Icon.Furniture),
        (ForgeTab.Mobs, "MOB", Icon.Character),
        (ForgeTab.Vehicles, "VEHICLE", Icon.Stamina),
        (ForgeTab.Buildings, "BUILDING", Icon.Craft),
        (ForgeTab.Settlements, "SETTLEMENT", Icon.Map),
        (ForgeTab.Pois, "POI", Icon.Drop),
        (ForgeTab.Dungeons, "DUNGEON", Icon.Salvage),
        (ForgeTab.Biomes, "BIOME", Icon.Harvesting),
        (ForgeTab.Quests, "QUEST", Icon.Jobs),
    };

    /// <summary>One tab's cell on the strip - its hover wash, the icon and label, and the click that
    /// sends the player to that bench. Returns whether it is hovered.</summary>
    internal static bool TabCell(Widgets w, Action<float, float, float, float, Action> hot,
        float x, string label, Icon glyph, bool active, Action? go)
    {
        // The active tab and a tab with no action never count as hovered.
        bool hover = !active && go is not null && w.Hovered(x, TabStripY, TabWidth, TabStripHeight);

        w.Ui.Rect(x, TabStripY, TabWidth, TabStripHeight,
            active ? Widgets.Panel : Widgets.Shade);
        if (active)
        {
            // Three-sided frame, open at the bottom - so the active tab reads as joined to the
            // panel beneath it rather than floating above it.
            w.Ui.Rect(x, TabStripY, TabWidth, 1, Widgets.Border);
            w.Ui.Rect(x, TabStripY, 1, TabStripHeight, Widgets.Border);
            w.Ui.Rect(x + TabWidth - 1, TabStripY, 1, TabStripHeight, Widgets.Border);
        }
        float underline = active ? 3 : 1;
        // The underline stops 2px short of the cell, which leaves a visible break between
        // neighbouring tabs.
        w.Ui.Rect(x, TabStripHeight - underline, TabWidth - 2, underline,
            active || hover ? Widgets.Accent : Widgets.Border);

        Vector4 tint = active || hover ? Widgets.White : Widgets.Dim;

        // Icon and caption centred together in the cell.
        float labelW = 18 + BitmapFont.Measure(label);
        // The 18 is the 12px icon plus a 6px gap, so the icon and caption centre as one block.
        float lx = x + (TabWidth - labelW) * 0.5f;
        Icons.Draw(w.Ui, glyph, lx, 14, 12, tint);
        w.Label(lx + 18, 16.5f, 1, label, tint);

        if (go is not null) hot(x, TabStripY, TabWidth, TabStripHeight, go);
        return hover;
    }

    /// <summary>The top of every Forge page: the bench header while a bench is open, the tab strip
    /// otherwise.</summary>
    public static void DrawTabs(Widgets w, int width, ForgeTab active, string title, Action<ForgeTab> onPick)
    {
        if (BenchSession.Bench is { } bench)
        {
            DrawBenchHeader(w, 0f, bench, onPick);
        }
        else
        {
            DrawTabStrip(w, 0, active, onPick);
        }

        // Every page starts with its own say-so cleared - a line says something only while the
        // page keeps saying it.
        BenchLine = null;
        BenchLineAction = null;
    }

    /// <summary>The strip of bench tabs, with a rule running on from the last tab to the canvas
    /// edge.</summary>
    private static void DrawTabStrip(Widgets w, float x, ForgeTab active, Action<ForgeTab> onPick)
    {
        for (int index = 0; index < Tabs.Length; index++)
        {
            var (tab, label, glyph) = Tabs[index];
            // Each lambda closes over this iteration's tab, so every cell picks its own bench.
            var captured = tab;
            TabCell(w, w.Hot, x + index * TabWidth, label, glyph, tab == active,
                () => onPick(captured));
        }
        float end = x + Tabs.Length * TabWidth;
        // This rule continues the strip's bottom border from the last tab to the canvas edge.
        w.Ui.Rect(end, TabStripHeight - 1, Canvas.X - end, 1, Widgets.Border);
    }

    /// <summary>
    /// The header for a bench's own page - the bench name, the LATEST LINE about what the player
    /// just did, the materials bill whenever the design costs something, and the LEAVE button, all
    /// on this one strip.
    /// </summary>
    private static void DrawBenchHeader(Widgets w, float x, BenchKind bench, Action<ForgeTab> onPick)
    {
        BenchLedger ledger = BenchSession.Ledger;
        w.Ui.Rect(0, 0, Canvas.X, BenchHeaderHeight, Widgets.Panel);
        w.Ui.RectOutline(0, 0, Canvas.X, BenchHeaderHeight, 1, Widgets.Border);

        bool makes = MakesFromMaterials(bench);
        bool short_ = ledger.Short;

        w.Label(x + 12, 12, 3, Benches.Display(bench), Widgets.White);

        // The latest line about what the player just did; when nothing has been said, what this
        // bench is about.
        string line = BenchLine is { Length: > 0 }
            ? BenchLine
            : Benches.IsMill(bench)
                ? "NO FUEL - THE WIND TURNS THE SAILS, AND THE FLAX IS WORKED WHILE YOU ARE AWAY"
                : bench switch
                {
                    BenchKind.Furnace => "WHAT IS ON THE FIRE GOES ON SMELTING WHILE YOU ARE AWAY - IT BURNS WOOD",
                    BenchKind.Oven => "WHAT IS ON THE FIRE GOES ON COOKING WHILE YOU ARE AWAY",
                    _ => bench == BenchKind.Drafting
                        ? "A PLAN COSTS NOTHING TO DRAW - KEEP IT HERE, AND PLACE IT ON YOUR LAND"
                        : makes
                            ? short_
                                ? "YOU ARE SHORT - RUB OUT WHAT YOU CANNOT PAY FOR, OR GO AND GATHER MORE"
                                : "MATERIALS ARE RESERVED - NOTHING LEAVES YOUR BAG UNTIL IT IS MADE"
                            : "WHAT YOU OWN, WHAT IT IS WORTH, AND WHAT IT WOULD FETCH TODAY",
                };
        // The hit box spans 38 to 58 so it sits around the label drawn at 44, and it is only live
        // while an action is set.
        bool hot = BenchLineAction is not null && w.Hovered(x + 12, 38, LineWidth, 20);
        w.Label(x + 12, 44, 1, line, hot ? Widgets.Accent : BenchLine is { Length: > 0 } ? Widgets.White
            : makes && short_ ? Widgets.DangerText : Widgets.Dim);
        if (BenchLineAction is { } act) w.Hot(x + 12, 38, LineWidth, 20, act);

        // What the design costs, to the right of the latest line.
        if (makes)
        {
            w.Label(x + 740, 12, 1, "THIS DESIGN COSTS", Widgets.Dim);
            // The bill stops at 1444, 12px short of the LEAVE button at 1456, so the chips never
            // run under it.
            DrawBill(w, x + 740, 32, x + 1444, ledger);
        }

        ChromeButton(w, x + 1456, 20, 120, 32, Icon.Close, "LEAVE", () => onPick(ForgeTab.Portal));
        w.LabelCentred(x + 1516, 56, 1, "ESC", Widgets.Dim);
    }

    /// <summary>Whether a bench makes a thing OUT OF the player's materials - so whether the header
    /// shows the cost. Mills are never such benches.</summary>
    public static bool MakesFromMaterials(BenchKind bench)
        => bench is not (BenchKind.Office or BenchKind.Oven or BenchKind.Furnace or BenchKind.Drafting or BenchKind.Altar)
            && !Benches.IsMill(bench);

    /// <summary>
    /// The materials bill, packed between its left edge and <paramref name="right"/> - at most as
    /// many chips as fit, with a "+N more" for the rest.
    /// </summary>
    private static void DrawBill(Widgets w, float left, float y, float right, BenchLedger ledger)
    {
        var rows = ledger.Bill().ToList();
        if (rows.Count == 0)
        {
            w.Label(left, y + 8, 1, "NOTHING LAID DOWN YET", Widgets.Dim);
            return;
        }
        float x = left;
        int drawn = 0;
        foreach (var (material, need, have) in rows)
        {
            ForgeMaterialInfo info = ForgeMaterials.Get(material);
            string name = info.Display.ToUpperInvariant();
            string haveText = have.ToString(), needText = "/ " + need;
            float width = BillChipWidth(name, haveText, needText);
            // Chips are laid out in bill order, and the first one that does not fit stops the run.
            // A narrower chip later in the bill is not pulled forward, so the "+N MORE" count
            // covers everything from that point on.
            if (x + width > right) break;
            // A material counts as met when the player holds at least the amount needed; an exact
            // match shows green.
            bool enough = need <= have;
            Vector4 tone = enough ? Widgets.GoodText : Widgets.DangerText;
            w.Ui.Rect(x, y, width, 24, Widgets.Fade(enough ? Widgets.Good : Widgets.Danger, 0.35f));
            w.Ui.RectOutline(x, y, width, 24, 1, enough ? Widgets.Good : Widgets.Danger);
            Icons.Draw(w.Ui, Icon.Material, x + 6, y + 6, 12, tone);
            w.Label(x + 24, y + 9, 1, name, Widgets.Dim);
            float cx = x + 24 + BitmapFont.Measure(name) + 6;
            w.Label(cx, y + 5, 2, haveText, tone);
            w.Label(cx + BitmapFont.Measure(haveText, 2) + 6, y + 9, 1, needText, tone);
            x += width + 8;
            drawn++;
        }
        if (drawn < rows.Count) w.Label(x, y + 9, 1, $"+{rows.Count - drawn} MORE", Widgets.Dim);
    }

    private static float BillChipWidth(string label, string have, string need)
        => 24 + BitmapFont.Measure(label) + 6 + BitmapFont.Measure(have, 2) + 6 + BitmapFont.Measure(need) + 6;

    /// <summary>A section heading with a rule to its right, ending at <c>x + width</c> rather than
    /// running to the panel - so it can head a list drawn inside a narrower column.</summary>
    public static void Heading(Widgets w, float x, float y, float width, string left, string right = "")
    {
        w.Label(x, y + 4, 1, left, Widgets.Dim);
        float rule = x + BitmapFont.Measure(left) + 8;
        float end = x + width;
        if (right.Length > 0)
        {
            end -= BitmapFont.Measure(right);
            w.Label(end, y + 4, 1, right, Widgets.Dim);
            end -= 8;
        }
        if (end > rule) w.Ui.Rect(rule, y + 7, end - rule, 1, Widgets.Border);
    }

    /// <summary>
    /// A scroll track 8px wide. The track is always drawn; the thumb only when there is something
    /// to scroll.
    /// </summary>
    public static void Track(Widgets w, float x, float y, float h, int shown, int total, int at)
    {
        w.Ui.Rect(x, y, 8, h, Widgets.PanelLight);
        w.Ui.Rect(x, y, 1, h, Widgets.Border);
        // Returning here also keeps total - shown above zero below, so the thumb position never
        // divides by zero. A non-positive shown draws the bare track.
        if (total <= shown || shown <= 0) return;
        // The thumb never gets shorter than 24px, so it stays grabbable on long lists. For
        // example, h = 200, shown = 10 and total = 40 give a 50px thumb and 150px of travel; at =
        // 15 out of 30 scrollable rows puts it 75px down.
        float thumb = MathF.Max(24, h * shown / total);
        float travel = h - thumb;
        // The clamp pins the thumb inside the track even when at runs past the last scrollable row
        // or below zero.
        w.Ui.Rect(x, y + travel * Math.Clamp(at / (float)(total - shown), 0, 1), 8, thumb, Widgets.Border);
    }

    /// <summary>
    /// Each pair is an x, y cell on a 12-unit grid; Chevron scales the grid by size / 12 and draws
    /// a 2-by-2 block at each cell. Both arrays must keep an even length.
    /// </summary>
    private static readonly int[] ChevronRightMask = { 3,1, 5,3, 7,5, 5,7, 3,9 };
    private static readonly int[] ChevronLeftMask = { 7,1, 5,3, 3,5, 5,7, 7,9 };

    /// <summary>A " › " drawn from a small pixel mask, pointing right or, when asked, left.</summary>
    public static void Chevron(Widgets w, float x, float y, float size, Vector4 colour, bool left = false)
    {
        // p is one grid unit. For size 12 it is 1px and each block is 2px square; for size 24 the
        // same shape is twice as big.
        float p = size / 12;
        int[] mask = left ? ChevronLeftMask : ChevronRightMask;
        for (int i = 0; i < mask.Length; i += 2)
            w.Ui.Rect(x + mask[i] * p, y + mask[i + 1] * p, 2 * p, 2 * p, colour);
    }

    /// <summary>
    /// One row of a panel's own state: the word on the left, the number on the right, over a
    /// hairline.
    /// </summary>
    public static void StatRow(Widgets w, float x, float y, float width, string key, string value, string unit,
        int scale, Vector4? tone = null)
    {
        w.Label(x + 12, y + 11, 1, key, Widgets.Dim);
        float end = x + width - 12;
        if (unit.Length > 0)
        {
            end -= BitmapFont.Measure(unit);
            // The unit drops lower beside a scale-3 value, so it sits near that value's baseline
            // rather than its top.
            w.Label(end, y + (scale >= 3 ? 19 : 15), 1, unit, Widgets.Dim);
            end -= 8;
        }
        w.LabelRight(end, y + (scale >= 3 ? 5 : 8), scale, value, tone ?? Widgets.White);
        w.Ui.Rect(x + 1, y + 29, width - 2, 1, Widgets.Fade(Widgets.Border, 0.35f));
    }

    /// <summary>
    /// A small ON/OFF marker, lit or not. Returns its own width so a row can be packed against
    /// whatever edge it happens to be under.
    /// </summary>
    public static float StateChip(Widgets w, float x, float y, string text, bool lit = false)
    {
        float width = BitmapFont.Measure(text) + 8;
        w.Ui.Rect(x, y, width, 20, lit ? Widgets.Fade(Widgets.Accent, 0.14f) : Widgets.Panel);
        w.Ui.RectOutline(x, y, width, 20, 1, lit ? Widgets.Accent : Widgets.Border);
        w.Label(x + 4, y + 7, 1, text, lit ? Widgets.Accent : Widgets.Dim);
        return width;
    }

    /// <summary>
    /// A forge button. Hovered, it washes to the accent with an accent bar down its left edge; a
    /// GOOD tint marks a side action and a DANGER tint a destructive one, any other tint is the
    /// face itself. A disabled button stays the bare panel so it never reads as pressable.
    /// Returns whether it is hovered.
    /// </summary>
    public static bool ChromeButton(Widgets w, float x, float y, float width, float height,
        Icon? icon, string label, Action action, bool enabled = true,
        Vector4? tint = null, string note = "", Vector4? noteColour = null)
    {
        bool hot = enabled && w.Hovered(x, y, width, height);
        // Tints are compared by value. Any tint equal to Good or Danger is styled as a side or
        // destructive action, whichever colour object it came from.
        bool good = tint == Widgets.Good, bad = tint == Widgets.Danger;

        // Disabled wins over hover, and hover wins over the good and bad tints. An enabled good or
        // bad button washes to the accent while hovered.
        Vector4 fill;
        if (!enabled) fill = Widgets.Panel;
        else if (hot) fill = Widgets.AccentWash;
        else if (good) fill = Widgets.Fade(Widgets.Good, 0.35f);
        else if (bad) fill = Widgets.Fade(Widgets.Danger, 0.35f);
        else fill = tint ?? Widgets.PanelLight;

        Vector4 edge = !enabled ? Widgets.Fade(Widgets.Border, 0.45f)
            : hot ? Widgets.Accent
            : good ? Widgets.Good
            : bad ? Widgets.Danger
            : Widgets.Border;
        Vector4 text = !enabled ? Widgets.Fade(Widgets.Dim, 0.5f)
            : good ? Widgets.GoodText
            : bad ? Widgets.DangerText
            : Widgets.White;

        w.Ui.Rect(x, y, width, height, fill);
        w.Ui.RectOutline(x, y, width, height, 1, edge);
        if (hot) w.Ui.Rect(x, y, 2, height, Widgets.Accent);

        // Content is the scale-2 label, plus 20 for an icon (12 glyph and an 8 gap), plus 12 and
        // the note when there is one. For example, a 100px label with an icon is 120 wide and
        // starts 40px in on a 200px button.
        float contentW = BitmapFont.Measure(label, 2)
            + (icon.HasValue ? 20 : 0)
            + (note.Length > 0 ? 12 + BitmapFont.Measure(note) : 0);
        float left = x + (width - contentW) / 2;
        if (icon.HasValue)
        {
            Icons.Draw(w.Ui, icon.Value, left, y + (height - 12) / 2, 12, text);
            left += 20;
        }
        w.Label(left, y + (height - 14) / 2, 2, label, text);
        left += BitmapFont.Measure(label, 2) + 12;
        if (note.Length > 0) w.Label(left, y + (height - 7) / 2, 1, note, noteColour ?? Widgets.DangerText);
        // Only an enabled button registers its click, so a disabled one never fires its action.
        if (enabled) w.Hot(x, y, width, height, action);
        return hot;
    }

    /// <summary>
    /// A full-width row for a tool bar, whose entries are list rows rather than buttons - a
    /// sprite and a name, highlighted while hovered.
    /// </summary>
    public static void EntryRow(Widgets w, float x, float y, float width, Icon icon, string label,
        Action action, bool enabled = true, string note = "", Vector4? noteColour = null)
    {
        bool hot = enabled && w.Hovered(x, y, width, 32);
        w.Ui.Rect(x, y, width, 32,
            !enabled ? Widgets.Panel
            : hot ? Widgets.AccentWash
            : Widgets.PanelLight);
        w.Ui.RectOutline(x, y, width, 32, 1, !enabled ? Widgets.Fade(Widgets.Border, 0.45f)
            : hot ? Widgets.Accent : Widgets.Border);
        if (hot) w.Ui.Rect(x, y + 1, 2, 30, Widgets.Accent);

        Vector4 text = enabled ? Widgets.White : Widgets.Fade(Widgets.Dim, 0.5f);
        Icons.Draw(w.Ui, icon, x + 12, y + 4, 24, text);
        w.Label(x + 44, y + 9, 2, label, text);
        if (note.Length > 0) w.LabelRight(x + width - 12, y + 12, 1, note, noteColour ?? Widgets.Dim);
        if (enabled) w.Hot(x, y, width, 32, action);
    }

    /// <summary>A notice strip - green, or red when it is bad news - faded by
    /// <paramref name="alpha"/>. Nothing is drawn once it has faded out or when there is no
    /// text.</summary>
    public static void Notice(Widgets w, float x, float y, float width, string text, float alpha, bool bad)
    {
        // Anything with zero or negative alpha, or an empty text, draws nothing at all, not even
        // the frame.
        if (alpha <= 0 || text.Length == 0) return;
        Vector4 edge = bad ? Widgets.Danger : Widgets.Good;
        Vector4 wash = bad ? Widgets.DangerText : Widgets.GoodText;
        // The fill stays at most 18% opaque while the edge and bar fade with the full alpha.
        w.Ui.Rect(x, y, width, NoticeHeight, Widgets.Fade(edge, 0.18f * alpha));
        w.Ui.RectOutline(x, y, width, NoticeHeight, 1, Widgets.Fade(edge, alpha));
        w.Ui.Rect(x, y + 1, 4, NoticeHeight - 2, Widgets.Fade(edge, alpha));
        w.Label(x + 12, y + 7, 2, text, Widgets.Fade(wash, alpha));
    }

    /// <summary>
    /// A bench with nothing on it - the page title, an empty tools column whose share of the width
    /// is <paramref name="toolsFraction"/>, and a framed slot with a prompt where the work would go.
    /// Nothing fills the slot itself, so it cannot be hit by accident.
    /// </summary>
    public static void DrawEmptyBench(Widgets w, int width, int height, string title, float toolsFraction = 0.19f)
    {
        // A short canvas gets a smaller title and a tighter heading.
        bool stacked = height < 560;
        // Height changes with whether a bench is open, so everything below moves with the header
        // height.
        float heading = Height + (stacked ? 30f : 44);

        w.Frame(MaterialsX / 2f, Height + 4, width - MaterialsX, height - Height - 8, new Vector4(0.05f, 0.06f, 0.08f, 0.9f));

        float margin = width < 900 ? 8 : 14;
        // For example, a 1000px canvas at 0.19 gives 190. Very narrow or very wide canvases are
        // held between 150 and 240.
        float toolsW = Math.Clamp(width * toolsFraction, 150, 240);
        float viewX = 12 + toolsW + margin;
        w.LabelCentred(width * 0.5f, Height + (stacked ? 4 : 8), stacked ? 2 : 3, title,
            Widgets.Fade(Widgets.White, 0.35f));
        w.Frame(12, heading, toolsW, height - heading - 12, new Vector4(0.07f, 0.08f, 0.11f, 0.55f));
        w.Frame(viewX, heading, width - 12 - viewX, height - heading - 12, new Vector4(0.06f, 0.07f, 0.09f, 0.55f));
        w.LabelCentred(viewX + (width - 12 - viewX) * 0.5f, heading + (height - heading - 12) * 0.5f,
            1, "NOTHING ON THE BENCH", Widgets.Fade(Widgets.Dim, 0.35f));
    }

    // ---- Confirmation prompts -----------------------------------------------------------------

    /// <summary>
    /// Asked when navigating away from a bench would throw away unsaved work.
    /// </summary>
    public static void DrawUnsavedPrompt(Widgets w, int width, int height, string what,
        Action onSave, Action onDiscard, Action onCancel)
    {
        w.Dimmer(width, height);
        const float pw = 460, ph = 172;
        float px = (width - pw) * 0.5f, py = (height - ph) * 0.5f;
        w.Hot(0, 0, width, height, onCancel); // the backdrop must not leak to the page beneath
        w.Frame(px, py, pw, ph, new Vector4(0.1f, 0.09f, 0.07f, 0.98f));
        w.Ui.RectOutline(px, py, pw, ph, 1, Widgets.WarnText);
        w.LabelCentred(width * 0.5f, py + 20, 3, "UNSAVED CHANGES", Widgets.WarnText);
        w.LabelCentred(width * 0.5f, py + 56, 1, what.ToUpperInvariant(), Widgets.White);
        w.LabelCentred(width * 0.5f, py + 76, 1, "LEAVING THIS BENCH WILL LOSE IT", Widgets.Dim);

        // Three buttons share the width after 12px outer margins and two 12px gaps; for 460 that
        // is 137.33 each.
        float bw = (pw - 24 - 24) / 3;
        // Buttons are bh - 14 = 32 tall and leave 14px between them and the prompt's bottom edge.
        float bh = 46, by = py + ph - bh;
        w.Button(px + 12, by, bw, bh - 14, "SAVE", onSave, Widgets.Good);
        w.Button(px + 12 + bw + 12, by, bw, bh - 14, "DISCARD", onDiscard, Widgets.Danger);
        w.Button(px + 12 + (bw + 12) * 2, by, bw, bh - 14, "STAY", onCancel, Widgets.PanelLight);
    }

    /// <summary>
    /// Asked when leaving would lose material still on the bench - it does not go back into the
    /// bag.
    /// </summary>
    public static void DrawScrapPrompt(Widgets w, int width, int height, string scrap,
        Action onLeave, Action onStay)
    {
        w.Dimmer(width, height);
        const float pw = 520, ph = 190;
        float px = (width - pw) * 0.5f, py = (height - ph) * 0.5f;
        w.Hot(0, 0, width, height, onStay); // the backdrop must not leak to the page beneath
        w.Frame(px, py, pw, ph, new Vector4(0.12f, 0.07f, 0.06f, 0.98f));
        w.Ui.RectOutline(px, py, pw, ph, 1, Widgets.DangerText);
        w.LabelCentred(width * 0.5f, py + 20, 3, "MATERIAL ON THE BENCH", Widgets.DangerText);
        w.LabelCentred(width * 0.5f, py + 58, 2, scrap, Widgets.White);
        w.LabelCentred(width * 0.5f, py + 84, 1, "CUT OFF WHAT YOU BROUGHT IN AND NOT PUT BACK", Widgets.Dim);
        w.LabelCentred(width * 0.5f, py + 102, 1,
            "IT DOES NOT GO IN YOUR BAG - LEAVE NOW AND IT IS GONE", Widgets.Dim);

        // Two buttons share the width after 12px margins and one 12px gap; for 520 that is 242
        // each.
        float bw = (pw - 12 - 24) / 2;
        float bh = 46, by = py + ph - bh;
        w.Button(px + 12, by, bw, bh - 14, "LEAVE ANYWAY", onLeave, Widgets.Danger);
        w.Button(px + 24 + bw, by, bw, bh - 14, "STAY AND USE IT", onStay, Widgets.PanelLight);
    }
}
