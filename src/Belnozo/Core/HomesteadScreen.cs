/*
 * Runs the land office window and routes every input and draw call to one of four states: the
 * rename field, the owner's editor, the claim form, or a plain placeholder notice. The rename
 * field takes input first whenever it is open. The editor comes next, then the claim form, and the
 * notice shows only when none of these is live. Opening resets the claim, rename and edit states,
 * and closing tears down the claim and edit states as well. The claim form's survey has to finish
 * before it gives a verdict, and the seal can only be pressed by a finished hold. The members
 * marked ForChecks drive the same private paths from outside, so tests can run them without
 * pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The land office as its own window: the claim form over the wild, a name
/// field for a deed, and the owner's editor once the land is held.
/// </summary>
internal sealed partial class HomesteadScreen
{
    public HomesteadScreen(Widgets widgets)
    {
        _view = new PatchView();
        _deskFits = new Dictionary<SquareKey, bool>();
        _note = "";
        _settledLine = "";
        _settledMode = "";
        _magnets = new List<SquareKey>();
        _magnetsFor = -1;
        _w = widgets;
        _editRecord = new HomesteadRecord();
        _work = new HomesteadPlan();
        _undo = new List<HomesteadPlan>();
        _eview = new PatchView();
        _landScene = new LandScene();
        _strokes = Array.Empty<IWildKeepOut>();
        _banner = "";
        _indexFor = -1;
        _ctxMade = -10;
        _billFor = -1;
        _billMade = -10;
        _facets = new List<PoiPieces.Facet>();
        _ghost = new PoiPieces.GhostCache();
        _hoverFor = -1;
        _removedFor = -1;
        _removed = new();
        _planChosen = "datuk_pond_animal_shed";
        _plansFor = -1;
        _plansMade = -10;
        _houseGhostAdvice = Array.Empty<string>();
        _houseAdvice = Array.Empty<string>();
        // Plan names used as cost keys are matched by exact characters and case.
        _houseCost = new(StringComparer.Ordinal);
        _houseFloors = new();
        _plotLast = "";
        _plotLastFor = -1;
        _plotGroundFor = -1;
        _plotAbove = Array.Empty<Vector2>();
        _plotBelow = Array.Empty<Vector2>();
        _shelfFor = -1;
        _shelfMade = -10;
        _propChosen = "";
        // The road and tree brushes start at 3 and 2.
        _roadBrush = 3;
        _roadSetFor = -1;
        _roadRects = new List<RectI>();
        _roadRectsFor = -1;
        _roadAdvice = RoadAdvice.None;
        _roadAdviceFor = -1;
        _roadAdviceAsked = -1;
        _treeBrush = 2;
        _treeWorld = RunSet.Empty;
        _treeWorldFor = -1;
        _wallPieces = Array.Empty<WallPiece>();
        _wallPiecesFor = -1;
        _wallGhostCells = new List<(int, int)>();
    }

    public HomesteadMode Mode { get; private set; }

    public bool IsOpen { get; private set; }

    public event System.Action CloseRequested;

    public bool IsTyping { get; private set; }

    /// <summary>A name kept: the deed's id and the name typed for it.</summary>
    public event System.Action<string, string> RenameDone;

    /// <summary>The name field given up. Without a listener the window
    /// asks to close instead.</summary>
    public event System.Action RenameCancelled;

    /// <summary>
    /// Clears every sub-state, so whatever opened last (claim, rename or editor) has to set its own
    /// state up again after this call.
    /// </summary>
    public void Open(HomesteadMode mode)
    {
        Mode = mode;
        IsOpen = true;
        IsTyping = false;
        _claim = null;
        _rename = null;
        _edit = null;
    }

    /// <summary>
    /// Besides hiding the window, this hands the claim and edit states to their own teardown
    /// routines.
    /// </summary>
    public void Close()
    {
        IsOpen = false;
        IsTyping = false;
        _rename = null;
        CloseClaim();
        CloseEdit();
    }

    /// <summary>
    /// Both the editor and the claim form get the wheel if both are live, because neither branch
    /// returns early.
    /// </summary>
    public void OnScroll(float wheel)
    {
        if (EditLive)
        {
            EditScroll(wheel);
        }

        if (ClaimLive)
        {
            ClaimScroll(wheel);
        }
    }

    /// <summary>
    /// Input goes by priority. The editor takes every key, Escape included, unless the name field
    /// is open. The name field takes every key next. Any other key except Escape goes to a live
    /// claim form. Escape itself first leaves typing mode, and only a second press asks to close.
    /// </summary>
    public void OnKeyDown(Key key, bool ctrl, bool shift = false)
    {
        if (EditLive && _rename is null)
        {
            EditKey(key, ctrl, shift);
            return;
        }

        if (_rename is not null)
        {
            RenameKey(key);
            return;
        }

        if (key != Key.Escape)
        {
            if (ClaimLive)
            {
                ClaimKey(key, shift);
            }

            return;
        }

        if (IsTyping)
        {
            IsTyping = false;
            return;
        }

        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Typed characters matter only to the name field and are dropped otherwise.
    /// </summary>
    public void OnCharacter(char c)
    {
        if (_rename is not null)
        {
            RenameChar(c);
        }
    }

    /// <summary>
    /// The hold button is told about every press before the press is routed, so a hold can start
    /// even while another part owns the click.
    /// </summary>
    public void OnPointerDown(Vector2 position)
    {
        GmHold.PointerDown(position);
        if (_rename is not null)
        {
            _w.Click(position, false);
            return;
        }

        // Returns after each handler, so one press reaches only one consumer.
        if (EditLive)
        {
            EditDown(position);
            return;
        }

        if (ClaimLive)
        {
            ClaimDown(position);
            return;
        }

        _w.Click(position, false);
    }

    public void OnPointerMove(Vector2 position)
    {
        if (EditLive)
        {
            EditMove(position);
        }

        if (ClaimLive)
        {
            ClaimMove(position);
        }
    }

    /// <summary>
    /// The hold is released before the handlers run, so any hold in progress ends on every release.
    /// </summary>
    public void OnPointerUp(Vector2 position)
    {
        GmHold.PointerUp();
        if (EditLive)
        {
            EditUp(position);
        }

        if (ClaimLive)
        {
            ClaimUp(position);
        }
    }

    public void OnPointerRightDown(Vector2 position)
    {
        if (EditLive)
        {
            EditRightDown(position);
        }
    }

    public void Update(float dt)
    {
        if (EditLive)
        {
            EditUpdate(dt);
        }

        if (ClaimLive)
        {
            ClaimUpdate(dt);
        }
    }

    /// <summary>
    /// Drawing uses the same priority as clicks: rename, then editor, then claim form. The fallback
    /// is a 400 by 168 notice. Its close button sits at y + 168 - 24 - 32 = y + 112, which leaves a
    /// 24 pixel bottom margin under a 32 pixel button.
    /// </summary>
    public void Draw(int width, int height)
    {
        if (_rename is not null)
        {
            DrawRename(width, height);
            return;
        }

        if (EditLive)
        {
            DrawEdit(width, height);
            return;
        }

        if (ClaimLive)
        {
            DrawClaim(width, height);
            return;
        }

        var (x, y) = SmallWindow.Place(width, height, 168);
        _w.Dimmer(width, height);
        _w.Frame(x, y, 400, 168);
        SmallWindow.Head(_w, x, y, Mode == HomesteadMode.Claim ? "CLAIM LAND" : "YOUR LAND");
        _w.Label(x + 12, y + 64, 2, "THE LAND OFFICE IS NOT OPEN YET", Widgets.White);
        _w.Label(x + 12, y + 88, 1, "THIS WINDOW COMES WITH THE CLAIM", Widgets.Dim);
        var footY = y + 168 - 24 - 32;
        _w.Button(x + 12, footY, 376, 32, "CLOSE", () => CloseRequested?.Invoke());
    }

    /// <summary>Escape and Cancel do the same thing: the name field is handed
    /// back to whoever listens, or else the window asks to close.</summary>
    private void CancelRename()
    {
        // A listener, if there is one, takes over entirely. CloseRequested then does not fire.
        if (RenameCancelled is { } cancelled)
        {
            cancelled();
            return;
        }

        CloseRequested?.Invoke();
    }

    /// <summary>Opens the name field over a deed's current name.</summary>
    public void OpenRename(string id, string current)
    {
        // Opening in claim mode first clears the other states. The rename state is set after that,
        // so Open does not wipe it.
        Open(HomesteadMode.Claim);
        // The shown text is upper-cased to fit the allowed character set. Original keeps the name
        // exactly as it was passed in.
        _rename = new RenameState { Id = id, Text = current.ToUpperInvariant(), Original = current };
        IsTyping = true;
    }

    /// <summary>
    /// Runs only when the name field is open, because OnCharacter checks _rename first. Input stops
    /// once the text reaches PanStepBlocks characters.
    /// </summary>
    private void RenameChar(char c)
    {
        var rename = _rename;
        if (rename.Text.Length >= PanStepBlocks)
        {
            return;
        }

        // The character is upper-cased before the test, so 'a' is kept as 'A'. Letters outside A
        // to Z, and any symbol not in the list, are dropped.
        var u = char.ToUpperInvariant(c);
        var keep = u is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or ' ' or '!' or '&'
            or '\'' or ',' or '-' or '.';
        if (keep)
        {
            // Builds a one-character span over the local u, so no temporary string is made for the
            // character.
            rename.Text = string.Concat(rename.Text, new ReadOnlySpan<char>(ref u));
        }
    }

    private void RenameKey(Key key)
    {
        var rename = _rename;
        switch (key)
        {
            case Key.Escape:
                CancelRename();
                break;

            // Backspace on an empty field falls through the switch and does nothing.
            case Key.Backspace when rename.Text.Length > 0:
                rename.Text = rename.Text[..^1];
                break;

            case Key.Enter or Key.KeypadEnter:
                KeepName();
                break;
        }
    }

    /// <summary>
    /// Only reports the name. The field stays open until a listener closes or replaces it, and with
    /// no RenameDone listener pressing Enter has no visible effect.
    /// </summary>
    private void KeepName()
    {
        var rename = _rename;
        // Trimming applies only to the name sent out. The field's own text keeps its spaces.
        var name = rename.Text.Trim();
        if (name.Length == 0)
        {
            return; // a name has to be SOMETHING - walk out to ESCAPE it
        }

        RenameDone?.Invoke(rename.Id, name);
    }

    /// <summary>What the field reads, so a typed name is checkable from
    /// outside the window.</summary>
    internal string RenameTextForChecks => _rename?.Text ?? "";

    /// <summary>Keeps the field's name through the same road the button does.</summary>
    internal void KeepNameForChecks()
    {
        KeepName();
    }

    /// <summary>
    /// The window is 400 by 214. Its field spans x + 12 to x + 388, and each button is (400 - 8) /
    /// 2 - 12 = 184 wide, so the two buttons, with an 8 pixel gap, cover the field's width exactly.
    /// </summary>
    private void DrawRename(int width, int height)
    {
        var (x, y) = SmallWindow.Place(width, height, 214);
        var rename = _rename;
        // The blink clock moves a fixed 0.016 per draw, whatever the real frame time is.
        _clock += 0.016;

        _w.Dimmer(width, height);
        _w.Frame(x, y, 400, 214);
        SmallWindow.Head(_w, x, y, "NAME YOUR LAND");

        _w.Label(x + 12, y + 62, 1, "TYPE A NAME - UP TO 24 LETTERS", Widgets.Dim);
        var fieldX = x + 12;
        var fieldY = y + 82;
        var fieldW = 376f;
        const float fieldH = 40;
        _w.Ui.Rect(fieldX, fieldY, fieldW, fieldH, Widgets.PanelLight);
        _w.Ui.RectOutline(fieldX, fieldY, fieldW, fieldH, 1, Widgets.Accent);

        var text = rename.Text;
        _w.Label(fieldX + 12, fieldY + 13, 2, text, Widgets.White);
        // The caret shows while the clock's whole half-units are even. That gives 0.5 on and 0.5
        // off, about 31 draws each at 0.016 per draw.
        if ((int)(_clock * 2) % 2 == 0)
        {
            // The caret sits 2 pixels past the measured width of the text at scale 2.
            _w.Ui.Rect(fieldX + 12 + Rendering.BitmapFont.Measure(text, 2) + 2, fieldY + 9, 2, 22,
                Widgets.Accent);
        }

        // The character counter is right-aligned: its measured width is taken off the field's
        // right edge, less 12 pixels of padding.
        _w.Label(fieldX + fieldW - 12
                 - Rendering.BitmapFont.Measure($"{rename.Text.Length}/{PanStepBlocks}", 1),
            fieldY + fieldH + 6, 1, $"{rename.Text.Length}/{PanStepBlocks}",
            Widgets.Dim);

        var footY = y + 214 - 24 - 32;
        var halfW = (400 - 8) / 2f - 12;
        // The save button is disabled while the text holds only spaces, which matches KeepName
        // refusing a blank name.
        _w.Button(x + 12, footY, halfW, 32, "SAVE THE NAME", KeepName, Widgets.Good,
            enabled: rename.Text.Trim().Length > 0);
        _w.Button(x + 12 + halfW + 8, footY, halfW, 32, "CANCEL",
            CancelRename);
    }

    private void DrawClaimForm(float x, float y, float w, float h)
    {
        var host = _claim.Host;
        var rules = host.Rules;

        // There is no judgement while surveying. Every section below then treats null as
        // "checking".
        var judgement = _phase == ClaimPhase.Surveying ? null : Judge();

        var inner = w - 10;
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1, Widgets.Border);

        var deeds = HomesteadOffice.DeedsHeld(host.Player);
        var head = $"DEEDS {deeds}";

        GmTools.Heading(_w, x, GmTools.HeadY, w,
            "THE LAND OFFICE", head,
            Widgets.Accent,
            deeds > 0 ? Widgets.WarnText : Widgets.DangerText);

        // -- the square
        var rows = GmTools.Group(_w, x, y, inner, "THE SQUARE");
        rows = GmTools.ReadOnly(_w, x, rows, inner, "MODE", ModeWords(judgement), "");
        rows = GmTools.ReadOnly(_w, x, rows, inner, "SIZE",
            $"{rules.SquareBlocks} X {rules.SquareBlocks}", "BLOCKS");
        rows = GmTools.ReadOnly(_w, x, rows, inner, "CORNER",
            $"{_square.MinX}, {_square.MinZ}");
        // The place name is looked up at the square's middle. Span / 2 is integer division, so a
        // span of 15 puts the point 7 blocks in from the corner.
        var near = _claim.PlaceNear(_square.MinX + rules.Span / 2, _square.MinZ + rules.Span / 2);
        if (near.Length > 0)
        {
            rows = GmTools.ReadOnly(_w, x, rows, inner, "NEAR", near.ToUpperInvariant());
        }

        if (judgement?.Wild is { } v)
        {
            // The shares are shown rounded to whole percent. A share of 0.684 reads 68%, and the
            // colour compares the unrounded values.
            rows = GmTools.ReadOnly(_w, x, rows, inner, "DRY LAND",
                $"{(int)Math.Round(v.DryShare * 100)}%",
                $"NEEDS {(int)Math.Round(rules.MinDryShare * 100)}%",
                v.DryShare >= rules.MinDryShare ? Widgets.GoodText : Widgets.DangerText);
        }

        rows = GmTools.ReadOnly(_w, x, rows, inner, "DEEDS IN BAG", deeds.ToString(),
            deeds == 1 ? "DEED" : "DEEDS", deeds > 0 ? Widgets.WarnText : Widgets.DangerText);

        // -- the verdict, in words
        rows += 10;
        rows = GmTools.Group(_w, x, rows, inner, "THE VERDICT");
        rows += 6;

        if (_phase == ClaimPhase.Settling)
        {
            _w.Label(x + 12, rows + 2, 2, "THIS LAND IS YOURS", Widgets.GoodText);
            rows += 28;
            _w.Label(x + 12, rows, 1,
                "THE DESK IS BEING SET DOWN AT ITS MIDDLE.", Widgets.Dim);
        }
        else if (judgement is null || judgement.Checking)
        {
            _w.Label(x + 12, rows + 2, 2, "CHECKING...", Widgets.Dim);
            rows += 28;
            _w.Label(x + 12, rows, 1,
                "THE COUNTRY ROUND THE SQUARE IS BEING MEASURED.", Widgets.Dim);
        }
        else if (judgement.Ok)
        {
            _w.Label(x + 12, rows + 2, 2, "THIS LAND IS GOOD", Widgets.GoodText);
            rows += 28;
            _w.Label(x + 12, rows, 1,
                "NOTHING IS TOO NEAR AND THE GROUND IS DRY ENOUGH.", Widgets.Dim);
            rows += 14;
            _w.Label(x + 12, rows, 1,
                judgement.Kind == ClaimKind.AddOn
                    ? "IT JOINS YOUR HOMESTEAD."
                    : "HOLD THE BUTTON BELOW TO CLAIM IT.", Widgets.Dim);
        }
        else
        {
            var gate = GmTools.Fit(judgement.Gate ?? "THIS LAND IS REFUSED", 2, inner - 24);
            _w.Label(x + 12, rows + 2, 2, gate, Widgets.DangerText);
            rows += 28;

            // At most three refusal reasons are shown, and the rest are counted in an "AND N MORE"
            // line.
            var shown = 0;
            foreach (var reason in judgement.Reasons)
            {
                if (shown >= 3)
                {
                    break;
                }

                // The wrap width assumes about 6 pixels per character at scale 1 inside the
                // indented area. The first reason is drawn in danger text and the rest in white.
                foreach (var line in Wrap(reason.Words, (int)((inner - 36) / 6f)))
                {
                    _w.Ui.Rect(x + 12, rows + 1, 3, 11, Widgets.Danger);
                    _w.Label(x + 22, rows + 3, 1, line, shown == 0 ? Widgets.DangerText : Widgets.White);
                    rows += 15;
                }

                rows += 5;
                shown++;
            }

            if (judgement.Reasons.Count > shown)
            {
                _w.Label(x + 22, rows, 1, $"AND {judgement.Reasons.Count - shown} MORE",
                    Widgets.Dim);
            }
        }

        // -- what holding it amounts to, under any verdict but the seal's own
        if (_phase != ClaimPhase.Settling)
        {
            rows += 22;
            rows = GmTools.Group(_w, x, rows, inner, "WHAT A CLAIM GIVES YOU");

            // Blank lines still advance the cursor by 14, so the empty entry below becomes a
            // paragraph gap.
            void Say(string line)
            {
                if (line.Length > 0)
                {
                    _w.Label(x + 12, rows + 6, 1, line, Widgets.Dim);
                }

                rows += 14;
            }

            var lines = new[]
            {
                "A PROPERTY DESK AT THE MIDDLE OF THE SQUARE",
                "THE LAND LISTED UNDER OWNED LAND AT ANY DESK",
                "A MARK ON YOUR MAP, AND YOUR LAND'S NAME ON",
                "SCREEN WHEN YOU WALK ONTO IT",
                "THE WILD KEEPS OFF - NOTHING SPAWNS THERE",
                "",
                $"MORE SQUARES JOIN EDGE TO EDGE, ONE DEED EACH,",
                $"OR START A NEW HOMESTEAD {rules.SecondHomesteadGap:N0}+ BLOCKS OFF.",
            };
            foreach (var line in lines)
            {
                Say(line);
            }
        }

        // -- the footer: the seal, then cancel
        const float holdH = 48;
        // The seal bar sits 8 pixels above the footer, and any note is drawn 20 pixels above the
        // seal.
        var holdY = GmTools.FootY - 8 - holdH;
        var live = HoldLive;

        if (_note.Length > 0 && _phase != ClaimPhase.Settling)
        {
            _w.Label(x + 12, holdY - 20, 1,
                GmTools.Fit(_note, 1, inner - 24), Widgets.DangerText);
        }

        HoldClaim(x, holdY, 408, holdH, live,
            judgement?.Kind == ClaimKind.AddOn ? "HOLD TO ADD THIS SQUARE" : "HOLD TO CLAIM THIS LAND");
        // Cancel is greyed out while the claim is being settled, so the window cannot be closed in
        // the middle of the seal.
        GmTools.Foot(_w, x, GmTools.FootY, 408, "CANCEL", () => CloseRequested?.Invoke(),
            enabled: _phase != ClaimPhase.Settling);
    }

    /// <summary>The seal, a declaration the player holds to make.</summary>
    private void HoldClaim(float x, float y, float w, float h, bool live, string label)
    {
        _w.Ui.Rect(x, y, w, h, Widgets.Panel);
        if (!live)
        {
            _w.Ui.RectOutline(x, y, w, h, 1, Widgets.Fade(Widgets.Border, 0.6f));
            _w.LabelCentred(x + w * 0.5f, y + (h - 14) * 0.5f, 2,
                GmTools.Fit(label, 2, w - 16), Widgets.Fade(Widgets.Dim, 0.55f));
            return;
        }

        // The hold is keyed by the "claim-land" id, and PressClaim is passed as the action it
        // runs.
        var progress = GmHold.Progress("claim-land", x, y, w, h, PressClaim);
        if (progress > 0)
        {
            _w.Ui.Rect(x + 1, y + 1, (w - 2) * progress, h - 2,
                Widgets.Fade(Widgets.Good, 0.6f));
        }
        else
        {
            _w.Ui.Rect(x + 1, y + 1, w - 2, h - 2, Widgets.Fade(Widgets.Good, 0.22f));
        }

        _w.Ui.RectOutline(x, y, w, h, 1, Widgets.GoodText);
        _w.LabelCentred(x + w * 0.5f, y + (h - 14) * 0.5f, 2,
            GmTools.Fit(label, 2, w - 16), Widgets.GoodText);
    }

    /// <summary>
    /// Greedy word wrap. Runs of spaces collapse, and a word longer than chars gets its own line
    /// unbroken. Empty text gives no lines. For example, "NOTHING IS TOO NEAR" at 10 gives "NOTHING
    /// IS", since 7 + 1 + 2 = 10 is not over the limit, and then "TOO NEAR".
    /// </summary>
    private static List<string> Wrap(string text, int chars)
    {
        var lines = new List<string>();
        var current = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current.Length > 0 && current.Length + 1 + word.Length > chars)
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = current.Length == 0 ? word : current + " " + word;
            }
        }

        if (current.Length > 0)
        {
            lines.Add(current);
        }

        return lines;
    }

    /// <summary>Surveyed? Only for the state-dump probe and its checks.</summary>
    internal SquareKey SquareForChecks => _square;
    internal bool SurveyedForChecks => _phase != ClaimPhase.Surveying;
    internal bool SettlingForChecks => _phase == ClaimPhase.Settling;
    internal TerrainPatch PatchForChecks => _patch;
    internal World.Homesteads.WildScene SceneForChecks => _scene;
    internal int QuadsDrawnForChecks => _quadsDrawn;

    /// <summary>The verdict said GOOD and the button currently holds.</summary>
    private bool HoldLive => _phase == ClaimPhase.Ready && Judge() is { Ok: true };
    /// <summary>
    /// Reaches Judge().Ok only in the Ready phase, where the short-circuit lets the call happen.
    /// </summary>
    internal bool VerdictOkForChecks => _phase == ClaimPhase.Ready && Judge().Ok;
    internal bool HoldLiveForChecks => HoldLive;

    /// <summary>The refusals as words, so the checks can read them without
    /// poking the judgement's structure. Empty while the land is still
    /// being surveyed.</summary>
    internal IReadOnlyList<string> ReasonsForChecks => _phase == ClaimPhase.Surveying
        ? Array.Empty<string>()
        : Judge().Reasons.Select(r => r.Words).ToList();

    /// <summary>What the footer line is saying, exactly - the checks must be
    /// able to tell "checking" from "good" without reading pixels.</summary>
    internal string NoteForChecks => _note;

    /// <summary>The window's own view, for the checks' projection.</summary>
    internal PatchView ViewForChecks => _view;

    /// <summary>Moves the square over the wild, for checks that name a place
    /// rather than aim at pixels.</summary>
    internal void MoveSquareForChecks(int minX, int minZ)
    {
        MoveSquare(minX, minZ);
    }

    /// <summary>Whether the claim form is mid-drag - for the checks, which
    /// release the button so one action never leaks into the next.</summary>
    internal bool DraggingForChecks => _drag != DragKind.None;

    /// <summary>Presses the office's own seal the same way a finished hold does.</summary>
    internal void PressClaimForChecks() => PressClaim();

    /// <summary>A key, through the claim form's own key handling.</summary>
    internal void KeyForChecks(Key key, bool shift)
    {
        ClaimKey(key, shift);
    }

    /// <summary>Drags from one spot to another in one gesture - press, two
    /// moves, release.</summary>
    internal void DragForChecks(Vector2 from, Vector2 to)
    {
        // The midpoint move gives the drag an intermediate position, so handlers that track motion
        // see it go through a point between the two ends.
        ClaimDown(from);
        ClaimMove(from + (to - from) * 0.5f);
        ClaimMove(to);
        ClaimUp(to);
    }

    /// <summary>A press and release in place.</summary>
    internal void PressForChecks(Vector2 at)
    {
        ClaimDown(at);
        ClaimUp(at);
    }

    /// <summary>Whether a screen point lands on ground inside the square,
    /// without pressing.</summary>
    internal bool SquareHoldsForChecks(float screenX, float screenY)
    {
        // The screen point is turned back into ground coordinates using the patch's heights. Those
        // are floored to whole blocks, so 12.9 counts as block 12, and then tested against the
        // square's rectangle.
        if (_patch is null
            || !_view.Unproject(new Vector2(screenX, screenY), _patch.HeightAt, out var groundX, out var groundZ))
        {
            return false;
        }

        var rect = _square.Rect(_claim.Host.Rules.Span);
        return rect.Contains((int)System.MathF.Floor(groundX), (int)System.MathF.Floor(groundZ));
    }

    /// <summary>The window-space position of a block's ground point.</summary>
    internal Vector2 ScreenOfForChecks(float x, float z) => OnLand(x, z);

    /// <summary>Pumps the window until the survey has landed or the budget is
    /// spent, sleeping between pumps so the patch can be filled.</summary>
    internal void SurveyAndWaitForChecks(int milliseconds = 60000)
    {
        // Each pump steps the window by a fixed 0.016 seconds. The 10 ms sleep is skipped once the
        // phase has left Surveying, so the loop exits at once.
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (_phase == ClaimPhase.Surveying && DateTime.UtcNow < deadline)
        {
            Update(0.016f);
            if (_phase == ClaimPhase.Surveying)
            {
                System.Threading.Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// This part sets the flag to true without checking any condition.
    /// </summary>
    partial void BuildingAvailable(ref bool available)
    {
        available = true;
    }

    /// <summary>The plan's buildings, nearest to the view's focus first:
    /// set aside ones as a plain mass, the one that failed in red, the rest
    /// as houses. Clicking any of them lifts it.</summary>
    partial void BuildingDraw()
    {
        // Runs the session check before the empty-plan test, so it happens on every draw even when
        // there are no buildings.
        HouseSessionCheck();
        var buildings = _work.Buildings;
        if (buildings.Count == 0)
        {
            return;
        }

        var plans = Placement().Plans;
        var focus = View.Focus;
        var visible = new List<(int Index, float Distance, StructureDefinition Definition, RectI Rect, float Base)>();
        // Skips buildings that are null, that name an unknown plan, or that are off screen. The
        // squared distance from the view's focus is used only for sorting.
        for (var i = 0; i < buildings.Count; i++)
        {
            var building = buildings[i];
            if (building is null)
            {
                continue;
            }

            var definition = plans.Structure(building.Plan ?? "");
            if (definition is null)
            {
                continue;
            }

            // Building positions are offsets from the founder point. Anchor returns the rotated
            // footprint's minimum corner and size for the on-screen test.
            var worldX = FounderX + building.X;
            var worldZ = FounderZ + building.Z;
            var (minX, minZ, width, depth) = StructureFeature.Anchor(worldX, worldZ,
                definition.SizeX, definition.SizeZ, building.Rotation & 3);
            var rect = RectI.FromSize(minX, minZ, width, depth);
            var baseY = HouseBase(building);
            if (!HouseOnScreen(rect, baseY, definition.SizeY))
            {
                continue;
            }

            var dx = worldX - focus.X;
            var dz = worldZ - focus.Z;
            visible.Add((i, dx * dx + dz * dz, definition, rect, baseY));
        }

        // Ascending distance order draws the nearest building first. The rect carried in the list
        // is not needed here.
        foreach (var (index, _, definition, _, baseY) in visible.OrderBy(v => v.Distance))
        {
            var building = buildings[index];
            var x = FounderX + building.X;
            var z = FounderZ + building.Z;
            var rotation = building.Rotation & 3;
            // Only a building failure with a matching index turns this building red. A failure of
            // another kind, or on another index, leaves it drawn normally.
            var failed = _failed is (PieceKind.Building, var failedIndex) && failedIndex == index;
            // Each lambda captures its own building object, so clicking lifts that building even
            // if indices change later.
            System.Action lift = () => LiftBuilding(building);

            if (building.Suspended)
            {
                PoiPieces.AddMassing(Pieces, definition, x, z, rotation, HouseAside, lift, baseY);
            }
            else if (failed)
            {
                var red = HouseRed;
                // The red massing has its W component set to 0.7 before drawing. Buildings set
                // aside keep the HouseAside colour.
                red.W = 0.7f;
                PoiPieces.AddMassing(Pieces, definition, x, z, rotation, red, lift, baseY);
            }
            else
            {
                DrawHouse(definition, building.Plan ?? "", x, z, rotation, lift, baseY);
            }
        }
    }
}
