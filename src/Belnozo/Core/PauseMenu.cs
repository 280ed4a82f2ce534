using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
///     The pause screen. It draws over the world, which keeps running behind it.
///     Settings lives in SettingsPage; this page owns the pause's own buttons.
/// </summary>
public sealed class PauseMenu
{
    private const float Pad = 12f;
    private const float RowWidth = 376f;
    private const float PanelWidth = 400f;
    private const float Row = 32f;
    private const float Step = 40f;
    private const float FootInset = 24f;
    internal const float FirstRowY = 96f;
    internal const float InterfaceGap = 16f;
    internal const float InterfaceBlock = 168f;
    private const float LinePitch = 14f;
    private const float ParagraphGap = 8f;

    private readonly Widgets _w;
    private readonly SettingsPage _settings;
    private string? _teleportNote;
    private bool _unstuckFailed;
    private bool _confirmingQuit;
    private bool _confirmingLeave;
    private bool _confirmingAbandon;
    private string? _savedNote;

    public event Action? ResumeRequested;
    public event Action? SaveRequested;
    public event Action? InventoryRequested;
    public event Action? PortalRequested;
    public event Action? QuitRequested;
    public event Action? SocialRequested;
    public event Action? LeaveServerRequested;
    public event Action? ReportRequested;
    public event Action? TeleportRequested;

    public bool LeavesFight { get; set; }

    public event Action? LeaveFightRequested;
    public event Action? UnstuckRequested;
    public float UnstuckWait { get; set; }

    public void NoteTeleported(string village)
    {
        _teleportNote = village;
    }

    // The unstuck row has a second state worth its own string: "ready in 12 s" is the
    // wrong promise when there is nowhere clear to be.
    public void NoteUnstuckFailed()
    {
        _unstuckFailed = true;
    }

    public event Action? AbandonRequested;

    // Both supplied per open. Default false: a pause that somehow wasn't told keeps the
    // abandon row hidden.
    public bool QuestActive { get; set; }
    public bool IntroOn { get; set; }

    public bool StoryHolds { get; set; }

    public bool Online { get; set; }

    public bool GamemakerOnline { get; set; }

    public bool LandingHolds { get; set; }

    public PauseWorld Situation { get; set; }

    internal bool ToolsOffered { get; set; } = Edition.GamemakerTools;

    public PauseMenu(Widgets widgets, SettingsPage settings)
    {
        _w = widgets;
        _settings = settings;
    }

    /// <summary>Call when the screen closes so it reopens on the top page.</summary>
    public void Reset()
    {
        // Everything that was open or noted ends here. The teleport note is not cleared, so "SENT
        // TO" can still show on the next open.
        _confirmingQuit = false;
        _confirmingLeave = false;
        _confirmingAbandon = false;
        _settings.Close();
        // A failure only reports on the open where it happened.
        _unstuckFailed = false;
        _savedNote = null;
    }

    /// <summary>
    ///     Record a manual save so the menu can confirm it did something. The
    ///     word changes rather than a toast so a second press is also readable.
    /// </summary>
    public void NoteSaved(string label)
    {
        _savedNote = label;
    }

    // A refusal, worded by the caller rather than invented here. Null is the normal case.
    // When set, it replaces the save row with a disabled row carrying the reason.
    public string? SaveRefusal { get; set; }

    /// <summary>
    ///     Escape on a subpage goes back a level rather than closing. Returns
    ///     true when the key was taken here.
    /// </summary>
    public bool BackOut()
    {
        // Only one confirm is open at a time, and settings opens only from the top page. So the
        // first flag found is the only one, and Escape clears it before reaching settings.
        if (_confirmingQuit)
        {
            _confirmingQuit = false;
            return true;
        }

        if (_confirmingLeave)
        {
            _confirmingLeave = false;
            return true;
        }

        if (_confirmingAbandon)
        {
            _confirmingAbandon = false;
            return true;
        }

        // This is false when settings has nothing to close, so the caller closes the whole menu.
        return _settings.BackOut();
    }

    // Which rows fill the window, and in what order.
    internal static PauseLayout LayoutFor(PauseFacts f)
    {
        // Digging, and with it the portal and teleport rows, is only for tools offline. Online,
        // the portal needs GamemakerOnline as well.
        bool dig = f.Tools && !f.Online;
        bool installTest = dig || (f.Tools && f.Online && f.GamemakerOnline);

        var rows = new List<PauseRowKind> { PauseRowKind.Resume };
        // Online swaps Save for Social in the same slot, so the row count does not change with
        // Online.
        rows.Add(f.Online ? PauseRowKind.Social : PauseRowKind.Save);
        rows.Add(PauseRowKind.Inventory);
        if (installTest) rows.Add(PauseRowKind.Portal);
        rows.Add(PauseRowKind.Report);
        rows.Add(PauseRowKind.Unstuck);
        if (f.Abandon) rows.Add(PauseRowKind.Abandon);

        // LeaveFight and Teleport share one slot, and LeaveFight wins. Online without tools,
        // LeavesFight still shows LeaveFight, while Teleport is never shown online.
        if (f.LeavesFight && (dig || f.Online)) rows.Add(PauseRowKind.LeaveFight);
        else if (dig) rows.Add(PauseRowKind.Teleport);

        rows.Add(PauseRowKind.Settings);

        // Rows sit one Step apart from FirstRowY, with a gap before INTERFACE. Offline with tools,
        // eight rows give 96 + 8*40 + 16 = 432.
        float interfaceTop = FirstRowY + rows.Count * Step + InterfaceGap;
        // Online adds one extra Step so LEAVE SERVER has room above QUIT. Offline eight rows give
        // 432 + 168 = 600; online seven rows give 392 + 168 + 40 = 600.
        float panelHeight = interfaceTop + InterfaceBlock + (f.Online ? Step : 0);
        return new PauseLayout(rows, f.Online, installTest, panelHeight, interfaceTop);
    }

    // Assembled once so the click path and the arithmetic are the same facts, not a
    // parallel set that can drift.
    private PauseFacts Facts => new(ToolsOffered, Online, GamemakerOnline,
        Intro.QuestAbandon.Shows(QuestActive, IntroOn, StoryHolds), LeavesFight);

    public void Draw(int width, int height, Player player, int seed,
        float uiScale, int viewChunks = 16, int machineMaxChunks = 384)
    {
        // The dimmer draws before any early return, so every page, settings and confirms included,
        // sits over a dimmed world.
        _w.Dimmer(width, height);

        // Settings and the confirms replace the whole panel. The checks go in the same order as in
        // BackOut.
        if (_settings.Showing)
        {
            _settings.Draw(width, height, viewChunks, machineMaxChunks);
            return;
        }

        if (_confirmingQuit)
        {
            DrawQuitConfirm(width, height);
            return;
        }

        if (_confirmingLeave)
        {
            DrawLeaveConfirm(width, height);
            return;
        }

        if (_confirmingAbandon)
        {
            DrawAbandonConfirm(width, height);
            return;
        }

        // Layout is worked out again every frame from the current properties, so a change in
        // Online or QuestActive moves rows at once.
        var layout = LayoutFor(Facts);
        float panelHeight = layout.PanelHeight;
        var (p, panelY) = SmallWindow.Place(width, height, panelHeight);

        _w.Frame(p, panelY, PanelWidth, panelHeight);
        SmallWindow.Head(_w, p, panelY, "MENU");

        float tx = p + Pad;
        var pos = player.Position;
        _w.Label(tx, panelY + 60, 1, $"LEVEL {player.Level}   X {pos.X:F0}  Y {pos.Y:F0}  Z {pos.Z:F0}", Widgets.Dim);
        _w.Label(tx, panelY + 74, 1, $"SEED {seed}", Widgets.Dim);

        float rowY = panelY + FirstRowY;
        foreach (var kind in layout.Rows)
        {
            DrawRow(kind, p, rowY);
            rowY += Step;
        }

        // INTERFACE closes off from the list above with a heading of its own, which
        // says what the next block is.
        float iy = panelY + layout.InterfaceTop;
        _w.SectionHeading(tx, iy, RowWidth, "INTERFACE");

        ScaleReadout(p, iy + FootInset, uiScale);

        _w.Label(tx, iy + 60, 1, "THE WINDOW SETS THE SCALE. EVERY PANEL IS LAID", Widgets.Dim);
        _w.Label(tx, iy + 74, 1, "OUT ON A 4PX GRID, SO IT LANDS ON WHOLE PIXELS.", Widgets.Dim);

        // What these keys do, said on the panel rather than only on the bar below it.
        _w.Label(tx, iy + 94, 1, KeyHint(layout.Portal), Widgets.Dim);

        // QUIT and LEAVE bottom-anchor together, LEAVE above QUIT. Offline QUIT lands
        // where it always did.
        float footY = panelY + panelHeight - FootInset - Row;
        if (layout.LeaveServer)
            MenuRow(p, footY - Step, "LEAVE SERVER", Icon.Close,
                () => _confirmingLeave = true, Widgets.Danger);
        MenuRow(p, footY, "QUIT TO DESKTOP", Icon.Close,
            () => _confirmingQuit = true, Widgets.Danger);
    }

    // The keys the footer repeats from the buttons.
    internal string KeyHint(bool portal) => "ESC BACK    TAB INVENTORY"
        + (Online ? "    O SOCIAL" : "")
        + (portal ? "    G PORTAL" : "");

    // One dispatch so a row costs one place.
    private void DrawRow(PauseRowKind kind, float x, float rowY)
    {
        switch (kind)
        {
            case PauseRowKind.Resume:
                MenuRow(x, rowY, "BACK TO THE GAME", null,
                    () => ResumeRequested?.Invoke());
                break;

            case PauseRowKind.Save:
                // Never clickable-and-broken: when saving is refused the row is swapped
                // for its reason, worded by the caller.
                if (SaveRefusal is { } refusal)
                    MenuRow(x, rowY, refusal, null, () => { }, labelColour: Widgets.WarnText, enabled: false);
                else
                    MenuRow(x, rowY, _savedNote == null ? "SAVE GAME" : "SAVED - " + _savedNote.ToUpperInvariant(),
                        null, () => SaveRequested?.Invoke(),
                        tint: _savedNote != null ? Widgets.Good : null,
                        enabled: !StoryHolds);
                break;

            case PauseRowKind.Social:
                MenuRow(x, rowY, "SOCIAL", Icon.People,
                    () => SocialRequested?.Invoke(), enabled: !StoryHolds);
                break;

            case PauseRowKind.Inventory:
                MenuRow(x, rowY, "INVENTORY", Icon.Bag,
                    () => InventoryRequested?.Invoke(), enabled: !StoryHolds);
                break;

            case PauseRowKind.Portal:
                MenuRow(x, rowY, "GAMEMAKERS PORTAL", Icon.Forging,
                    () => PortalRequested?.Invoke(), enabled: !StoryHolds);
                break;

            case PauseRowKind.Report:
                MenuRow(x, rowY, "REPORT THIS SPOT  F4", Icon.Map,
                    () => ReportRequested?.Invoke());
                break;

            case PauseRowKind.Unstuck:
                // A wait, not a step: counts down in the label while the row is
                // disabled, so the player sees WHY it is not ready.
                bool waiting = UnstuckWait > 0;
                MenuRow(x, rowY,
                    waiting ? $"UNSTUCK - READY IN {MathF.Ceiling(UnstuckWait):F0} S"
                    : _unstuckFailed ? "UNSTUCK - NOWHERE CLEAR NEARBY" : "UNSTUCK",
                    null, () => UnstuckRequested?.Invoke(),
                    // The warning colour only shows once the wait is over.
                    labelColour: _unstuckFailed && !waiting ? Widgets.WarnText : null,
                    enabled: !StoryHolds && !waiting);
                break;

            case PauseRowKind.Abandon:
                MenuRow(x, rowY, "ABANDON CURRENT QUEST", Icon.Close,
                    () => _confirmingAbandon = true, Widgets.Danger);
                break;

            case PauseRowKind.LeaveFight:
                MenuRow(x, rowY, "LEAVE THE WORLD BOSS FIGHT", Icon.Close,
                    () => LeaveFightRequested?.Invoke(), Widgets.Danger);
                break;

            case PauseRowKind.Teleport:
                MenuRow(x, rowY,
                    _teleportNote == null ? "TELEPORT TO NEAREST VILLAGE" : "SENT TO " + _teleportNote.ToUpperInvariant(),
                    null,
                    () => TeleportRequested?.Invoke(),
                    tint: _teleportNote != null ? Widgets.Good : null,
                    enabled: !StoryHolds && !LandingHolds);
                break;

            case PauseRowKind.Settings:
                // Open only raises Showing. Draw then hands the page over from the next frame.
                MenuRow(x, rowY, "GAME SETTINGS", null, _settings.Open);
                break;
        }
    }

    /// <summary>
    ///     One button, drawn and hovered by <see cref="SmallWindow.MenuRow" /> so
    ///     rows that look alike cannot drift apart.
    /// </summary>
    private void MenuRow(float x, float y, string label, Icon? icon, Action action,
        Vector4? tint = null, Vector4? labelColour = null, bool enabled = true)
        => SmallWindow.MenuRow(_w, x, y, label, icon, action, tint, labelColour, enabled);

    private void ScaleReadout(float x, float y, float uiScale)
    {
        // The 3px bar and the 1px rule span the 28px readout, the rule on its last pixel.
        _w.Ui.Rect(x + Pad, y, 3, 27, Widgets.Fade(Widgets.Border, 0.5f));
        _w.Ui.Rect(x + Pad, y + 28 - 1, RowWidth, 1, Widgets.Fade(Widgets.Border, 0.35f));
        _w.Label(x + Pad + Pad, y + 10, 1, "UI SCALE", Widgets.Dim);
        _w.LabelRight(x + Pad + RowWidth - Pad, y + 7, 2, $"{uiScale:F2}", Widgets.White);
    }

    private void DrawAbandonConfirm(int width, int height)
    {
        var (p, panelY) = SmallWindow.Place(width, height, 220);
        _w.Frame(p, panelY, PanelWidth, 220);
        SmallWindow.Head(_w, p, panelY, "ABANDON QUEST?");

        _w.Label(p + Pad, panelY + 64, 1, "All quest progress will be lost.".ToUpperInvariant(), Widgets.Dim);

        // Two 184 buttons with an 8 gap between them and 12 padding each side fill the 400 panel:
        // 12 + 184 + 8 + 184 + 12 = 400.
        float bw = 184;
        float by = panelY + 220 - FootInset - Row;
        // The flag is cleared before the event, so if the handler reopens or closes the menu it
        // does not find a stale confirm.
        _w.Button(p + Pad, by, bw, Row, "ABANDON", () => { _confirmingAbandon = false; AbandonRequested?.Invoke(); },
            Widgets.Danger);
        _w.Button(p + Pad + bw + 8, by, bw, Row, "CANCEL", () => _confirmingAbandon = false);
    }

    private void DrawQuitConfirm(int width, int height)
    {
        // Situation is copied with Online filled in here, so the wording follows the live
        // connection and not whatever Situation held when it was set.
        DrawQuestion(width, height, "QUIT?", PauseWords.Quit(Situation with { Online = Online }),
            "QUIT TO DESKTOP",
            () => QuitRequested?.Invoke(), () => _confirmingQuit = false);
    }

    private void DrawLeaveConfirm(int width, int height)
    {
        DrawQuestion(width, height, "LEAVE THE SERVER?",
            PauseWords.Leave(Situation with { Online = true }), "LEAVE",
            () => { _confirmingLeave = false; LeaveServerRequested?.Invoke(); },
            () => _confirmingLeave = false);
    }

    // The window's height, from the words it holds -- so it still clears its own floor
    // when the words get longer. Short questions keep 220; longer ones grow, on the 4px grid.
    internal static float QuestionHeight(IReadOnlyList<string> paragraphs)
    {
        float content = TextHeight(paragraphs);
        // The floor is 220. A longer text grows the window and the height is rounded up to a
        // multiple of 4. With 150 of text, 64 + 150 + 20 + 32 + 24 = 290, which rounds to 292.
        return MathF.Ceiling(MathF.Max(220, 64 + content + 20 + Row + FootInset) / 4) * 4;
    }

    internal void AskToQuit() => _confirmingQuit = true;
    internal void AskToLeave() => _confirmingLeave = true;
    internal bool Asking => _confirmingQuit || _confirmingLeave || _confirmingAbandon;

    private static float TextHeight(IReadOnlyList<string> paragraphs)
    {
        float total = 0;
        for (int i = 0; i < paragraphs.Count; i++)
            total += PauseWords.Wrap(paragraphs[i], 62).Count * LinePitch
                   + (i > 0 ? ParagraphGap : 0);
        return total;
    }

    private void DrawQuestion(int width, int height, string title,
        IReadOnlyList<string> paragraphs, string confirm, Action onConfirm, Action onCancel)
    {
        float panelHeight = QuestionHeight(paragraphs);
        var (p, panelY) = SmallWindow.Place(width, height, panelHeight);
        _w.Frame(p, panelY, PanelWidth, panelHeight);
        SmallWindow.Head(_w, p, panelY, title);

        float y = panelY + 64;
        for (int i = 0; i < paragraphs.Count; i++)
        {
            // The gap goes only between paragraphs, to match the sum in TextHeight.
            if (i > 0) y += ParagraphGap;
            foreach (string line in PauseWords.Wrap(paragraphs[i], 62))
            {
                _w.Label(p + Pad, y, 1, line, Widgets.Dim);
                y += LinePitch;
            }
        }

        // The buttons anchor to the bottom, so on a longer question the window grows
        // above them rather than leaving them floating mid-window.
        float bw = 184;
        // The bottom anchor is the same one the main panel footer uses.
        float by = panelY + panelHeight - FootInset - Row;
        _w.Button(p + Pad, by, bw, Row, confirm, onConfirm, Widgets.Danger);
        _w.Button(p + Pad + bw + 8, by, bw, Row, "CANCEL", onCancel);
    }
}
