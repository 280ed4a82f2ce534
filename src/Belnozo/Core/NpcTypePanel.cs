/*
 * EDITS NPC TYPES IN A MODAL WINDOW. A ROSTER LISTS EVERY STORED TYPE, AND OPENING ONE OR MAKING A
 * NEW ONE PUTS A WORKING BLUEPRINT IN _EDITING, WHICH THE EDITOR CHANGES IN PLACE UNTIL SAVE HANDS
 * IT TO THE TYPE DATABASE. KEY, CHARACTER AND SCROLL INPUT ONLY CHANGE PANEL STATE AND ARE ALL
 * SWALLOWED WHILE THE WINDOW IS OPEN; CLICKS REACH THE PANEL ONLY THROUGH THE CALLBACKS DRAW HANDS
 * TO THE WIDGETS. _TYPING WITH _TYPINGLINE PICKS THE TEXT THE KEYBOARD FEEDS, _PICKER PICKS THE
 * DROP-DOWN OVER THE EDITOR, AND CHOOSE WRITES A PICKED ENTRY BACK. A FINGERPRINT TAKEN ON OPEN
 * AND ON EACH SAVE TELLS A CONFIRM WINDOW WHETHER CLOSING LOSES EDITS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// NPCTYPE FORGE: WHAT A PERSON IS. WHERE THEY LIVE, WHAT THEY SAY TO STRANGERS, AND WHAT THEY WILL SELL.
/// </summary>
public sealed class NpcTypePanel
{
    /// <summary>WHICH LIST THE PICKER IS FILLING</summary>
    private enum Picker { None, Building, Kind, Stock, Blacklist }

    /// <summary>WHICH TEXT BOX THE KEYBOARD IS WRITING INTO</summary>
    private enum Field { None, Name, Line, MayorLine }

    /// <summary>
    /// HEIGHT HELD BACK BELOW THE FIRST DIALOGUE LIST SO THE MAYOR LIST STILL GETS ITS HEADING IN -
    /// DRAWEDITOR TAKES IT OFF THE FIRST LIST'S FLOOR.
    /// </summary>
    private const float SecondListRoom = 22f;
    /// <summary>
    /// HEIGHT OF THE "MORE LINES" WARNING - IT MATCHES THE 20 LINELIST ADDS WHEN IT PRINTS THAT
    /// WARNING, SO THE RESERVE AND THE DRAWING AGREE.
    /// </summary>
    private const float CountRow = 20f;

    private readonly NpcTypeDatabase _types;
    private readonly ItemDatabase _items;
    private readonly Widgets _w;

    /// <summary>
    /// WHILE FALSE EVERY INPUT HANDLER RETURNS FALSE AND DRAW DOES NOTHING, SO INPUT FALLS THROUGH
    /// TO WHATEVER HANDLES IT NEXT.
    /// </summary>
    private bool _open;
    /// <summary>
    /// NULL MEANS THE ROSTER IS SHOWN; NON-NULL IS THE BLUEPRINT THE EDITOR CHANGES - FROM COPY()
    /// FOR AN EXISTING TYPE, SO EDITS ONLY REACH THE DATABASE THROUGH SAVE.
    /// </summary>
    private NpcTypeBlueprint? _editing;
    /// <summary>
    /// THE ID THE OPEN TYPE IS STORED UNDER, OR EMPTY FOR A NEW OR CLONED TYPE THAT HAS NOT BEEN
    /// SAVED. DELETE TARGETS THIS ID, NOT _EDITING.ID, AND IS ONLY OFFERED WHILE IT IS SET.
    /// </summary>
    private string _openedAs = "";
    /// <summary>
    /// FIRST CLICK ON DELETE ONLY SETS THIS; THE SECOND CLICK DELETES. CLOSEPICKERS AND A
    /// SUCCESSFUL SAVE RESET IT SO A STALE "SURE?" NEVER CARRIES OVER.
    /// </summary>
    private bool _confirmingDelete;
    private int _listScroll;
    private Field _typing = Field.None;
    /// <summary>
    /// INDEX INTO THE DIALOGUE OR MAYOR LIST BEING TYPED INTO; -1 WHEN NOTHING IS TYPED OR THE NAME
    /// IS. EVERY USE RANGE-CHECKS IT AGAINST THE LIST FIRST.
    /// </summary>
    private int _typingLine = -1;
    private Picker _picker = Picker.None;
    /// <summary>
    /// ONLY EVER PUSHED BELOW ZERO-CLAMP HERE; THE UPPER BOUND IS APPLIED IN DRAWPICKER ONCE THE
    /// OPTION COUNT IS KNOWN.
    /// </summary>
    private int _pickerScroll;
    /// <summary>
    /// ONE-LINE MESSAGE UNDER THE PANEL (SAVED, DELETED, WHY A SAVE FAILED); IT STAYS UNTIL
    /// SOMETHING ELSE REPLACES OR CLEARS IT.
    /// </summary>
    private string _notice = "";

    /// <summary>THE FIELD THE CLOSE CONFIRM PRINTED LAST - FINGERPRINTS ARE COMPARED, NOT OBJECTS, SO A SAVE DOES NOT LOOK LIKE AN EDIT</summary>
    private string _typeSavedPrint = "";

    public NpcTypePanel(Widgets widgets, NpcTypeDatabase types, ItemDatabase items)
    {
        _types = types;
        _items = items;
        _w = widgets;
    }

    public bool IsTyping => _open && _typing != Field.None;
    public bool IsOpen => _open;

    /// <summary>TRUE WHILE A TYPE IS OPEN INTO DIFFERENT VALUES THAN IT WAS OPENED WITH - THE CONFIRM WINDOW'S SIGNAL</summary>
    public bool HasUnsavedType => _open && _editing != null && ForgeChrome.Fingerprint(_editing) != _typeSavedPrint;

    /// <summary>
    /// TRUE WHEN NOTHING IS BEING EDITED; OTHERWISE THE RESULT OF SAVE, SO A FAILED SAVE (BLANK
    /// NAME, UNSAVEABLE ID) REPORTS FALSE WITH ITS NOTICE ON SCREEN.
    /// </summary>
    public bool TrySaveType() => _editing is null || Save();

    /// <summary>
    /// ALWAYS STARTS AT THE ROSTER WITH NO TYPE OPEN AND THE LIST SCROLLED TO THE TOP.
    /// </summary>
    public void Open()
    {
        _open = true;
        _editing = null;
        _openedAs = "";
        _listScroll = 0;
        _notice = "";
        ClosePickers();
    }

    /// <summary>
    /// DROPS THE WORKING COPY WITHOUT SAVING - CALLERS THAT CARE CHECK HASUNSAVEDTYPE OR CALL
    /// TRYSAVETYPE FIRST.
    /// </summary>
    public void Close()
    {
        _open = false;
        _editing = null;
        ClosePickers();
    }

    /// <summary>
    /// RESETS EVERY TRANSIENT MODE AT ONCE - PICKER, TYPING AND THE DELETE CONFIRM - SO SWITCHING
    /// TYPES OR SCREENS STARTS CLEAN.
    /// </summary>
    private void ClosePickers()
    {
        _picker = Picker.None;
        _pickerScroll = 0;
        _typing = Field.None;
        _typingLine = -1;
        _confirmingDelete = false;
    }

    public bool OnKeyDown(Key key)
    {
        if (!_open)
        {
            return false;
        }

        // WHILE A TEXT BOX HAS THE KEYBOARD EVERY KEY IS CONSUMED HERE, SO ESCAPE ENDS TYPING
        // INSTEAD OF LEAVING THE EDITOR.
        if (_typing != Field.None && _editing is { } typed)
        {
            if (key is Key.Enter or Key.Escape)
            {
                _typing = Field.None;
                _typingLine = -1;

                return true;
            }

            if (key == Key.Backspace)
            {
                // BACKSPACE TRIMS ONE CHARACTER FROM WHICHEVER TEXT IS ACTIVE; AN EMPTY STRING OR
                // AN OUT-OF-RANGE LINE INDEX IS LEFT ALONE RATHER THAN SLICED.
                if (_typing == Field.Name && typed.Name.Length > 0)
                {
                    typed.Name = typed.Name[..^1];
                }
                else if (_typing == Field.Line && _typingLine >= 0 && _typingLine < typed.Dialogue.Count && typed.Dialogue[_typingLine].Length > 0)
                {
                    typed.Dialogue[_typingLine] = typed.Dialogue[_typingLine][..^1];
                }
                else if (_typing == Field.MayorLine && _typingLine >= 0 && _typingLine < typed.MayorDialogue.Count && typed.MayorDialogue[_typingLine].Length > 0)
                {
                    typed.MayorDialogue[_typingLine] = typed.MayorDialogue[_typingLine][..^1];
                }
            }

            return true;
        }

        // OTHER KEYS ARE STILL SWALLOWED WHILE THE WINDOW IS OPEN SO THEY DO NOT ALSO DRIVE THE
        // GAME BEHIND IT.
        if (key != Key.Escape)
        {
            return true;
        }

        // ESCAPE PEELS ONE LAYER PER PRESS: AN OPEN PICKER FIRST, THEN THE EDITOR BACK TO THE
        // ROSTER (DROPPING UNSAVED CHANGES), THEN THE WHOLE WINDOW.
        if (_picker != Picker.None)
        {
            _picker = Picker.None;

            return true;
        }

        if (_editing is not null)
        {
            _editing = null;
            _openedAs = "";

            return true;
        }

        Close();

        return true;
    }

    public bool OnCharacter(char c)
    {
        if (!_open)
        {
            return false;
        }

        // CONTROL CHARACTERS ARE REFUSED BECAUSE ONKEYDOWN ALREADY HANDLES ENTER, ESCAPE AND
        // BACKSPACE; THE CHARACTER IS STILL REPORTED AS HANDLED.
        if (_typing == Field.None || _editing is not { } typed || char.IsControl(c))
        {
            return true;
        }

        // NAMES STOP AT 24 CHARACTERS AND DIALOGUE LINES AT 78; A CHARACTER PAST THE LIMIT IS
        // SIMPLY DROPPED.
        if (_typing == Field.Name)
        {
            if (typed.Name.Length < 24)
            {
                typed.Name += c;
            }
        }
        else if (_typing == Field.MayorLine && _typingLine >= 0 && _typingLine < typed.MayorDialogue.Count)
        {
            if (typed.MayorDialogue[_typingLine].Length < 78)
            {
                typed.MayorDialogue[_typingLine] += c;
            }
        }
        else if (_typing == Field.Line && _typingLine >= 0 && _typingLine < typed.Dialogue.Count && typed.Dialogue[_typingLine].Length < 78)
        {
            typed.Dialogue[_typingLine] += c;
        }

        return true;
    }

    public bool OnScroll(float delta)
    {
        if (!_open)
        {
            return false;
        }

        if (_picker != Picker.None)
        {
            // ONLY THE SIGN OF THE WHEEL COUNTS, SO ONE NOTCH MOVES ONE ROW WHATEVER ITS SIZE; A
            // POSITIVE DELTA MOVES TOWARD THE TOP.
            _pickerScroll = Math.Max(0, _pickerScroll - Math.Sign(delta));

            return true;
        }

        // THE EDITOR ITSELF DOES NOT SCROLL - LINES THAT DO NOT FIT ARE REPORTED BY LINELIST
        // INSTEAD.
        if (_editing is null)
        {
            _listScroll = Math.Max(0, _listScroll - Math.Sign(delta));
        }

        return true;
    }

    public void Draw(int width, int height)
    {
        if (!_open)
        {
            return;
        }

        _w.Dimmer(width, height);
        // EMPTY HANDLERS FOR BOTH MOUSE BUTTONS ACROSS THE WHOLE SCREEN, REGISTERED BEFORE ANY OF
        // THE PANEL'S OWN CONTROLS.
        _w.Hot(0, 0, width, height, static () => { });
        _w.HotRight(0, 0, width, height, static () => { });

        // THE PANEL IS AT MOST 760 BY 620 AND KEEPS A 40-PIXEL MARGIN EACH SIDE ON SMALLER
        // SCREENS, CENTRED. A 800-WIDE SCREEN GIVES 720 WIDE AT X = 40.
        float px = Math.Min(760f, width - 80f);
        float py = Math.Min(620f, height - 80f);
        float x = (width - px) * 0.5f;
        float y = (height - py) * 0.5f;

        _w.Frame(x, y, px, py);

        if (_editing is null)
        {
            DrawRoster(x, y, px, py);
        }
        else
        {
            DrawEditor(x, y, px, py);
        }

        if (_notice.Length > 0)
        {
            _w.LabelCentred(x + px * 0.5f, y + py - 62, 1, _notice, Widgets.Dim);
        }

        // THE PICKER IS DRAWN LAST SO ITS LIST AND ITS CLICK-OUTSIDE REGION SIT ABOVE THE EDITOR.
        if (_picker != Picker.None)
        {
            DrawPicker(width, height, x, y, px, py);
        }
    }

    private void DrawRoster(float x, float y, float w, float h)
    {
        _w.LabelCentred(x + w * 0.5f, y + 22, 3, "NPC TYPES", Widgets.White);
        _w.LabelCentred(x + w * 0.5f, y + 54, 1, "WHAT A PERSON IS - WHERE THEY LIVE, WHAT THEY SAY, WHAT THEY SELL", Widgets.Dim);

        // SORTED BY ID WITH ORDINAL COMPARISON SO THE ROSTER ORDER DOES NOT DEPEND ON CULTURE OR
        // STORAGE ORDER.
        var types = _types.All.OrderBy(t => t.Id, StringComparer.Ordinal).ToList();
        const float rowH = 34.0f;
        float rowsTop = y + 86;
        float rowsBottom = y + h - 110;
        // WITH A 620-HIGH PANEL THE ROWS SPAN 424 PIXELS, AND 424 / 34 GIVES 12 ROWS; AT LEAST ONE
        // ROW IS ALWAYS SHOWN.
        int visible = Math.Max(1, (int)((rowsBottom - rowsTop) / rowH));
        // CLAMPED HERE BECAUSE ONSCROLL HAS NO UPPER BOUND: 20 TYPES WITH 12 VISIBLE ALLOW A
        // SCROLL OF 0 TO 8.
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, types.Count - visible));

        for (int i = 0; i < visible && i + _listScroll < types.Count; i++)
        {
            var type = types[i + _listScroll];
            float ry = rowsTop + i * rowH;
            // THE LAMBDA CAPTURES THE LOOP'S OWN TYPE LOCAL, SO EACH ROW OPENS ITS OWN TYPE.
            _w.Button(x + 30, ry, w - 60, 28, type.Display.ToUpperInvariant() + "   -   " + Summary(type), () => OpenType(type));
        }

        _w.ScrollTrack(x + w - 24, rowsTop, visible * rowH - 6, visible, types.Count, _listScroll);

        // TWO BUTTONS SHARE THE WIDTH LESS 30 OF MARGIN EACH SIDE AND A 12 GAP: (W - 72) / 2.
        float btnW = (w - 72) * 0.5f;
        _w.Button(x + 30, y + h - 52, btnW, 36, "NEW TYPE", NewType, new Vector4(0.14f, 0.30f, 0.20f, 1f));
        _w.Button(x + 42 + btnW, y + h - 52, btnW, 36, "DONE", Close);
    }

    /// <summary>ONE ROSTER ROW - WHERE THEY LIVE AND HOW THEY TRADE, READ AT A GLANCE</summary>
    private static string Summary(NpcTypeBlueprint type)
    {
        // A TYPE THAT KEEPS A PLACE OVERRIDES ANY BUILDING SET ON IT; OTHERWISE A BLANK OR
        // WHITESPACE BUILDING MEANS ANY STALL, AND "FISH_HUT" WOULD SHOW AS "FISH HUT".
        string where = PoiKeeper.KeepsAPlace(type.Id)
            ? "AT ITS PLACE"
            : type.Building.Trim().Length > 0
                ? type.Building.Replace('_', ' ').ToUpperInvariant()
                : "ANY STALL";
        // KINDS WITHOUT THEIR OWN WORDING FALL TO THE LAST ARM AND READ AS "SELLS" PLUS THE ENUM
        // NAME, SUCH AS "SELLS WEAPONS".
        string deal = type.Merchant.Kind switch
        {
            MerchantKind.None => StorageRules.IsTeller(type.Id) ? "KEEPS THE VAULT - NO COUNTER" : "NO COUNTER",
            MerchantKind.Food => "SELLS COOKED MEAT - THE HUMBLEST FOUR",
            MerchantKind.Anything => "SELLS ANYTHING",
            MerchantKind.Assets => "SELLS FURNISHINGS",
            MerchantKind.Ammo => "SELLS AMMUNITION",
            var kind => "SELLS " + kind.ToString().ToUpperInvariant()
        };
        // A NON-ROTATING FURNISHINGS SELLER IS STILL MENTIONED, BECAUSE ITS SHELVES REFILL EVEN
        // WITHOUT ROTATION.
        string rotates = type.Merchant.Rotates ? "  /  ROTATES" : type.Merchant.Kind == MerchantKind.Assets ? "  /  SHELVES REFILL" : "";

        return where + "  /  " + deal + rotates;
    }

    private string FreshId()
    {
        // COUNTS UP FROM TYPE_1 TO THE FIRST FREE NUMBER, SO GAPS ARE REUSED: WITH TYPE_1 AND
        // TYPE_3 STORED THE RESULT IS TYPE_2.
        int next = 1;

        while (_types.Find("type_" + next) is not null)
        {
            next++;
        }

        return "type_" + next;
    }

    private void NewType()
    {
        _editing = new NpcTypeBlueprint
        {
            Id = FreshId(),
            Name = "New Type"
        };
        // AN EMPTY SAVED PRINT MAKES THE NEW TYPE COUNT AS UNSAVED, AND AN EMPTY _OPENEDAS KEEPS
        // DELETE OFF UNTIL IT IS SAVED.
        _typeSavedPrint = "";
        _openedAs = "";
        ClosePickers();
    }

    private void OpenType(NpcTypeBlueprint type)
    {
        // THE EDITOR WORKS ON THE BLUEPRINT'S COPY() AND REMEMBERS THE STORED ID SO DELETE FINDS
        // THE RIGHT ENTRY EVEN AFTER EDITING.
        _editing = CopyOf(type);
        _openedAs = type.Id;
        // TAKEN FROM THE COPY RIGHT AFTER OPENING, SO HASUNSAVEDTYPE IS FALSE UNTIL A FIELD
        // CHANGES.
        _typeSavedPrint = ForgeChrome.Fingerprint(_editing);
        ClosePickers();
    }

    private static NpcTypeBlueprint CopyOf(NpcTypeBlueprint type) => type.Copy();

    private void DrawEditor(float x, float y, float w, float h)
    {
        var type = _editing!;
        var spec = type.Merchant;
        const float rowH = 26.0f;
        const float inner = 12.0f;

        _w.LabelCentred(x + w * 0.5f, y + 18, 2, type.Display.ToUpperInvariant(), Widgets.Accent);

        float rowY = y + 48;
        float bottomEnds = y + h - 56;

        // ROWS ARE LAID DOWN TOP TO BOTTOM, EACH ROW HELPER ADVANCING ROWY, SO THE ORDER OF THESE
        // CALLS IS THE ORDER ON SCREEN.
        TextRow(x, ref rowY, w, "NAME", type.Name, "UNNAMED", () => { _typing = Field.Name; _typingLine = -1; }, _typing == Field.Name);
        FieldRow(x, ref rowY, w, "LIVES IN",
            PoiKeeper.KeepsAPlace(type.Id)
                ? PlaceWords(type.Id)
                : type.Building.Trim().Length > 0 ? type.Building.Replace('_', ' ').ToUpperInvariant() : "ANY MARKET STALL",
            type.Building.Trim().Length > 0 || PoiKeeper.KeepsAPlace(type.Id),
            () => { _picker = Picker.Building; _pickerScroll = 0; }, _picker == Picker.Building);
        FieldRow(x, ref rowY, w, "SELLS", KindLabel(spec.Kind), spec.Kind != MerchantKind.None, () => { _picker = Picker.Kind; _pickerScroll = 0; }, _picker == Picker.Kind);

        // THE ROTATION, STOCK AND BLACKLIST ROWS ONLY APPEAR FOR A TYPE THAT TRADES; THE DOORS ROW
        // IS SHOWN FOR EVERY TYPE.
        if (spec.Trades)
        {
            _w.Label(x + inner, rowY + 5, 1, "ROTATES", Widgets.Dim);
            const float boxX = 110;
            bool rotating = spec.Rotates;
            _w.Ui.Rect(x + boxX, rowY, 22, 22, rotating ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : new Vector4(0.08f, 0.09f, 0.12f, 0.95f));
            _w.Ui.RectOutline(x + boxX, rowY, 22, 22, 1.0f, rotating ? Widgets.Accent : Widgets.Border);

            if (rotating)
            {
                _w.Label(x + boxX + 7, rowY + 7, 1, "X", Widgets.White);
            }

            string rotationWords = spec.Kind == MerchantKind.Assets
                ? rotating ? "NEW GOODS AND FULL SHELVES EVERY 30 MINUTES" : "THE SAME GOODS - SHELVES REFILL EVERY 30 MINUTES"
                : rotating ? "NEW GOODS EVERY 30 MINUTES" : "THE SAME GOODS ALWAYS";

            _w.Label(x + boxX + 32, rowY + 7, 1, rotationWords, rotating ? Widgets.White : Widgets.Dim);
            // THE TICK BOX STAYS CLICKABLE EVEN WHEN ROTATIONNOTE SAYS ROTATION CHANGES NOTHING -
            // THE NOTE BELOW IS ONLY WORDS.
            _w.Hot(x + boxX, rowY, 22, 22, () => spec.Rotates = !spec.Rotates);
            rowY += rowH;

            string? note = RotationNote(spec, type.Id);

            if (note is not null)
            {
                _w.Label(x + inner, rowY, 1, Widgets.Fit(note, w - inner * 2, 1, 1).Text, Widgets.Dim);
                rowY += 18;
            }

            // A PLACE KEEPER WITH NO NAMED GOODS TAKES ITS GOODS FROM THE PLACE, SO THE CATEGORY
            // DRAW AND ITS COUNT DO NOT APPLY.
            bool placeNamesGoods = spec.Stock.Count == 0 && PoiKeeper.KeepsAPlace(type.Id);

            _w.Label(x + inner, rowY,
                1,
                spec.Stock.Count > 0
                    ? $"EXACTLY {spec.Stock.Count} NAMED GOODS - THE CATEGORY IS IGNORED"
                    : placeNamesGoods
                        ? Widgets.Fit(PlaceGoods(type.Id), w - inner * 2, 1, 1).Text
                        : $"A DRAW OF {spec.StockSize} FROM THAT CATEGORY",
                Widgets.Dim);
            rowY += 20;

            // THE DRAW SIZE ONLY MATTERS FOR A CATEGORY DRAW, SO IT IS HIDDEN WHEN GOODS ARE NAMED
            // OR THE PLACE NAMES THEM; IT RUNS FROM 1 TO 40.
            if (spec.Stock.Count == 0 && !placeNamesGoods)
            {
                StatRow(x, ref rowY, w, "HOW MANY", spec.StockSize.ToString(),
                    () => spec.StockSize = Math.Max(1, spec.StockSize - 1),
                    () => spec.StockSize = Math.Min(40, spec.StockSize + 1));
            }

            ListRow(x, ref rowY, w, "STOCK", spec.Stock, Picker.Stock);
            ListRow(x, ref rowY, w, "NEVER SELLS", spec.Blacklist, Picker.Blacklist);
        }

        _w.Label(x + inner, rowY + 5, 1, "DOORS", Widgets.Dim);
        const float doorBox = 110;
        bool canOpen = type.CanOpenDoors;
        _w.Ui.Rect(x + doorBox, rowY, 22, 22, canOpen ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : new Vector4(0.08f, 0.09f, 0.12f, 0.95f));
        _w.Ui.RectOutline(x + doorBox, rowY, 22, 22, 1.0f, canOpen ? Widgets.Accent : Widgets.Border);

        if (canOpen)
        {
            _w.Label(x + doorBox + 7, rowY + 7, 1, "X", Widgets.White);
        }

        _w.Label(x + doorBox + 32, rowY + 7, 1, canOpen ? "OPENS THEM ON THEIR WAY AND SHUTS THEM BEHIND" : "A DOOR IS A WALL TO THEM", canOpen ? Widgets.White : Widgets.Dim);
        _w.Hot(x + doorBox, rowY, 22, 22, () => type.CanOpenDoors = !type.CanOpenDoors);
        rowY += rowH;

        rowY += 6;

        // THE FIRST LIST MUST STOP SHORT OF THE BOTTOM TO LEAVE ROOM FOR THE MAYOR LIST; IF ITS
        // LINES WILL NOT ALL FIT IT ALSO GIVES UP A ROW FOR ITS "MORE LINES" WARNING.
        float cap = bottomEnds - SecondListRoom;

        // RE-DOES LINELIST'S CAPACITY SUM BEFORE DRAWING IT: ROWY 300 WITH 5 LINES STARTS ROWS AT
        // 324, AND A CAP OF 542 HOLDS (542 - 324) / 24 = 9 ROWS, SO NO WARNING ROOM IS TAKEN.
        if ((int)((cap - RowsStart(rowY, 2, type.Dialogue.Count)) / 24.0f) < type.Dialogue.Count)
        {
            cap -= CountRow;
        }

        LineList(x, ref rowY, w, cap, "WHAT THEY SAY", 2, type.Dialogue, Field.Line, "NOTHING WRITTEN - THEY WILL SPEAK THE COMMON LINES");
        rowY += 2;
        // THE MAYOR LIST GETS WHATEVER IS LEFT DOWN TO THE BUTTON ROW.
        LineList(x, ref rowY, w, bottomEnds, "TO THE TOWN'S MAYOR", 1, type.MayorDialogue, Field.MayorLine, "NOTHING WRITTEN - THEY SAY THE SAME TO THE MAYOR AS TO ANYONE");

        rowY += 4;

        if (rowY < bottomEnds)
        {
            _w.Label(x + inner, rowY, 1, "QUESTS AND JOBS COME LATER - THE TYPE ALREADY CARRIES THEM", Widgets.Dim);
        }

        float btnY = y + h - 46;
        // FIVE BUTTONS WITH A 12 GAP BEFORE EACH: ON A 760 PANEL EACH IS 137.6 WIDE, AND 12 + 5 X
        // 137.6 + 4 X 12 = 748 LEAVES A MATCHING 12 ON THE RIGHT.
        float btnW = (w - 72) / 5;
        _w.Button(x + inner, btnY, btnW, 34, "SAVE", () => Save(), new Vector4(0.14f, 0.30f, 0.20f, 1f));
        _w.Button(x + inner * 2 + btnW, btnY, btnW, 34, _confirmingDelete ? "SURE?" : "DELETE", () =>
        {
            if (!_confirmingDelete)
            {
                _confirmingDelete = true;

                return;
            }

            // A TYPE NEVER SAVED HAS NOTHING STORED, SO CONFIRMING ONLY THROWS THE WORKING COPY
            // AWAY; THE BUTTON IS ALSO TIED TO _OPENEDAS BEING SET.
            if (_openedAs.Length > 0)
            {
                _types.Delete(_openedAs);
            }

            _confirmingDelete = false;
            _editing = null;
            _openedAs = "";
            _notice = "TYPE DELETED";
        }, Widgets.Danger, _openedAs.Length > 0);
        _w.Button(x + inner * 3 + btnW * 2, btnY, btnW, 34, "CLONE", () =>
        {
            if (_editing is not { } was)
            {
                return;
            }

            // CLEARING _OPENEDAS AND THE SAVED PRINT MAKES THE CLONE A NEW UNSAVED TYPE UNDER A
            // FRESH ID, SO SAVING IT CANNOT OVERWRITE OR DELETE THE ORIGINAL.
            _openedAs = "";
            var copy = CopyOf(was);
            copy.Id = FreshId();
            copy.Name = AssetForgeScreen.Copied(was.Name);
            _editing = copy;
            _notice = "COPY - SAVE MAKES IT A SECOND TYPE";
            _typeSavedPrint = "";
        });
        _w.Button(x + inner * 4 + btnW * 3, btnY, btnW, 34, "BACK", () =>
        {
            // LEAVES WITHOUT SAVING; ANY EDITS TO THE WORKING COPY ARE DROPPED.
            _editing = null;
            _openedAs = "";
            _notice = "";
            ClosePickers();
        });
        _w.Button(x + inner * 5 + btnW * 4, btnY, btnW, 34, "DONE", Close);
    }

    /// <summary>WHERE THE FIRST LIST ROW SITS - THE HEADING'S HEIGHT CHANGES WITH ITS SIZE, AND AN EMPTY LIST PRINTS A LINE OF ITS OWN</summary>
    private static float RowsStart(float rowY, int headingScale, int count) => rowY + (headingScale == 2 ? 24 : 20) + (count == 0 ? 20 : 0);

    private void LineList(float x, ref float rowY, float w, float floorY, string title, int headingScale, List<string> list, Field field, string nothing)
    {
        const float rowH = 24.0f;

        _w.Label(x + 12, rowY, headingScale, title, Widgets.Accent);
        // AT MOST 8 LINES PER LIST; A NEW LINE STARTS EMPTY WITH THE KEYBOARD ALREADY IN IT.
        _w.Button(x + w - 112, rowY - 4, 100, 20, "ADD LINE", () =>
        {
            list.Add("");
            _typing = field;
            _typingLine = list.Count - 1;
        }, new Vector4(0.16f, 0.30f, 0.44f, 1f), list.Count < 8);

        rowY += headingScale == 2 ? 24 : 20;

        if (list.Count == 0)
        {
            _w.Label(x + 12, rowY, 1, nothing, Widgets.Dim);
            rowY += 20;
        }

        // ROWS THAT FIT ABOVE THE FLOOR, NEVER NEGATIVE: 100 PIXELS OF ROOM HOLDS FOUR 24-PIXEL
        // ROWS.
        int capacity = Math.Max(0, (int)((floorY - rowY) / rowH));
        int shown = Math.Min(list.Count, capacity);

        for (int i = 0; i < shown; i++)
        {
            bool mine = _typing == field && _typingLine == i;
            string shownLine = list[i].ToUpperInvariant() + (mine ? "_" : "");

            // ONLY AN EMPTY LINE THAT IS NOT BEING TYPED INTO GETS HERE; THE TYPED ONE ALWAYS
            // SHOWS AT LEAST ITS CURSOR.
            if (shownLine.Length == 0)
            {
                shownLine = "CLICK TO WRITE";
            }

            _w.Ui.Rect(x + 12, rowY, w - 60, 20, mine ? Widgets.PanelLight : new Vector4(0.08f, 0.09f, 0.12f, 0.95f));
            _w.Ui.RectOutline(x + 12, rowY, w - 60, 20, 1.0f, mine ? Widgets.Accent : Widgets.Border);
            _w.Label(x + 18, rowY + 6, 1, shownLine, list[i].Length > 0 ? Widgets.White : Widgets.Dim);

            // A FOR LOOP SHARES ONE VARIABLE ACROSS ITERATIONS, SO THE INDEX IS COPIED FOR THE
            // LAMBDAS TO CAPTURE; WITHOUT IT EVERY ROW WOULD ACT ON THE FINAL VALUE OF I.
            int line = i;
            _w.Hot(x + 12, rowY, w - 60, 20, () => { _typing = field; _typingLine = line; });
            _w.Button(x + w - 44, rowY, 32, 20, "X", () =>
            {
                list.RemoveAt(line);
                // TYPING IS STOPPED BECAUSE REMOVAL SHIFTS LATER INDICES AND _TYPINGLINE COULD
                // OTHERWISE POINT AT A DIFFERENT LINE OR PAST THE END.
                _typing = Field.None;
                _typingLine = -1;
            }, Widgets.Danger);

            rowY += rowH;
        }

        // LINES PAST THE CAPACITY STAY IN THE LIST BUT CANNOT BE CLICKED OR REMOVED FROM HERE.
        if (shown < list.Count)
        {
            _w.Label(x + 12, rowY, 1, $"{list.Count - shown} MORE LINE(S) - MAKE THE WINDOW TALLER TO EDIT THEM", new Vector4(1f, 0.75f, 0.35f, 1f));
            rowY += 20;
        }
    }

    /// <summary>WRITES THE OPEN TYPE TO DISK - FALSE WITH THE ARGUMENT STILL ON SCREEN</summary>
    private bool Save()
    {
        // NOTHING OPEN COUNTS AS SUCCESS, WHICH TRYSAVETYPE RELIES ON.
        if (_editing is not { } type)
        {
            return true;
        }

        // A NAME OF ONLY SPACES IS REFUSED THE SAME AS AN EMPTY ONE.
        if (type.Name.Trim().Length == 0)
        {
            _notice = "GIVE THE TYPE A NAME FIRST";
            SaveSound.NotKept();

            return false;
        }

        if (!_types.IsSaveable(type.Id))
        {
            _notice = "THIS TYPE HAS NO ID IT CAN BE SAVED UNDER";
            SaveSound.NotKept();

            return false;
        }

        // AFTER A STORE THE TYPE IS RECORDED AS OPENED UNDER ITS ID, SO A NEW TYPE CAN NOW BE
        // DELETED, AND ITS FINGERPRINT BECOMES THE NEW BASELINE FOR HASUNSAVEDTYPE.
        _types.Save(type);
        _openedAs = type.Id;
        _notice = "SAVED";
        _confirmingDelete = false;
        _typeSavedPrint = ForgeChrome.Fingerprint(type);
        SaveSound.Kept();

        return true;
    }

    /// <summary>THE WORDS FOR WHERE A KEEPER OF A HELD PLACE IS BOUND - NOT A STALL. THE FISHERMAN IS THE ONLY ONE TODAY</summary>
    internal static string PlaceWords(string typeId) =>
        string.Equals(typeId, "poi_fisherman", StringComparison.OrdinalIgnoreCase)
            ? "AT HIS HUT - NEVER A STALL"
            : "AT A HELD PLACE - NEVER A STALL";

    /// <summary>THE WORDS FOR WHAT A KEEPER OF A HELD PLACE HANDS OVER WITH NO STOCK AND NO BUILDING FORCED</summary>
    internal static string PlaceGoods(string typeId) =>
        string.Equals(typeId, "poi_fisherman", StringComparison.OrdinalIgnoreCase)
            ? "THE HUT'S RING DECIDES THE GOODS: THE POLE AND THE BAIT IT CALLS FOR (NAME GOODS BELOW TO OVERRIDE)"
            : "THE PLACE DECIDES THE GOODS: THE MATERIALS ITS GROUND, CREATURES AND CHESTS GIVE (NAME GOODS BELOW TO OVERRIDE)";

    /// <summary>
    /// ANY KIND NOT LISTED, ANYTHING INCLUDED, FALLS TO THE LAST ARM.
    /// </summary>
    private static string KindLabel(MerchantKind kind) => kind switch
    {
        MerchantKind.None => "NOTHING - THEY DO NOT TRADE",
        MerchantKind.Weapons => "WEAPONS",
        MerchantKind.Armour => "ARMOUR",
        MerchantKind.Ammo => "AMMUNITION",
        MerchantKind.Assets => "FURNISHINGS - ONE TO THREE OF EACH",
        MerchantKind.Vehicles => "VEHICLES",
        MerchantKind.Food => "FOOD - THE FOUR HUMBLEST MEATS, COOKED",
        _ => "ANYTHING"
    };

    /// <summary>
    /// THE WORDS FOR WHY A TYPE'S ROTATES FLAG HAS NO PART TO PLAY, OR NULL WHEN IT DOES. A HELD PLACE NOW NAMES ITS GOODS (THE HUT'S RING THE SAME WHOEVER KEEPS IT), SO A
    /// ROTATION SHUFFLES THEM BACK EXACTLY - LET A TYPE CLAIM ROTATION AT A HELD PLACE AND IT WOULD READ AS WORKING WHEN IT REFUSED EVERY OFFER. A NAMED STOCK IS THE SAME
    /// LIST WHENEVER IT IS DRAWN SINCE THE START; VEHICLES AND AMMUNITION KEEP ONE RANGE (THE RING / THE SPEC DECIDES IT).
    /// </summary>
    internal static string? RotationNote(MerchantSpec spec, string typeId = "")
    {
        // CHECKS RUN IN ORDER AND THE FIRST MATCH WINS: A PLACE KEEPER WITHOUT NAMED GOODS BEFORE
        // A COOK, A COOK BEFORE NAMED STOCK, NAMED STOCK BEFORE THE KIND.
        if (spec.Stock.Count == 0 && PoiKeeper.KeepsAPlace(typeId))
        {
            return "THE PLACE NAMES THE GOODS (THE SAME LIST WHENEVER DRAWN) - A ROTATION CHANGES NOTHING, SO OFF IS THE RULE";
        }

        if (spec.Kind == MerchantKind.Food)
        {
            return "A COOK'S STOCK IS FIXED - THE HUMBLEST FOUR COOKED CUTS - SO THERE IS NOTHING TO ROTATE";
        }

        if (spec.Stock.Count > 0)
        {
            return "A NAMED STOCK IS THE SAME LIST WHENEVER IT IS DRAWN - ROTATING IT CHANGES NOTHING";
        }

        // ONLY A CATEGORY DRAW OF SOME OTHER KIND REACHES NULL, AND THEN THE EDITOR PRINTS NO
        // NOTE.
        return spec.Kind switch
        {
            MerchantKind.Vehicles => "VEHICLES KEEP ONE RANGE (THE RING DECIDES IT) - A ROTATION ONLY SHUFFLES IT, SO OFF IS THE RULE",
            MerchantKind.Ammo => "AMMUNITION KEEPS ONE SMALL RANGE - A ROTATION ONLY SHUFFLES IT, SO OFF IS THE RULE",
            _ => null
        };
    }

    private void TextRow(float x, ref float rowY, float w, string label, string value, string blank, Action click, bool active)
    {
        _w.Label(x + 12, rowY + 5, 1, label, Widgets.Dim);
        const float boxX = 110;
        float boxW = w - 122;
        bool hover = _w.Hovered(x + boxX, rowY, boxW, 22);
        _w.Ui.Rect(x + boxX, rowY, boxW, 22, active || hover ? Widgets.PanelLight : new Vector4(0.08f, 0.09f, 0.12f, 0.95f));
        _w.Ui.RectOutline(x + boxX, rowY, boxW, 22, 1.0f, active || hover ? Widgets.Accent : Widgets.Border);

        // AN ACTIVE EMPTY BOX SHOWS JUST THE CURSOR INSTEAD OF THE BLANK PROMPT, SO THE PROMPT IS
        // NOT MISTAKEN FOR TYPED TEXT.
        string shown = value.Length > 0 ? value.ToUpperInvariant() + (active ? "_" : "") : active ? "_" : blank;

        _w.Label(x + boxX + 8, rowY + 7, 1, shown, value.Length > 0 ? Widgets.White : Widgets.Dim);
        _w.Hot(x + boxX, rowY, boxW, 22, click);
        rowY += 26;
    }

    private void FieldRow(float x, ref float rowY, float w, string label, string shown, bool set, Action click, bool open)
    {
        _w.Label(x + 12, rowY + 5, 1, label, Widgets.Dim);
        const float boxX = 110;
        float boxW = w - 122;
        bool hover = _w.Hovered(x + boxX, rowY, boxW, 22);
        _w.Ui.Rect(x + boxX, rowY, boxW, 22, open || hover ? Widgets.PanelLight : new Vector4(0.08f, 0.09f, 0.12f, 0.95f));
        _w.Ui.RectOutline(x + boxX, rowY, boxW, 22, 1.0f, open || hover ? Widgets.Accent : Widgets.Border);
        _w.Label(x + boxX + 8, rowY + 7, 1, shown, set ? Widgets.White : Widgets.Dim);
        // THE ARROW POINTS UP WHILE THIS ROW'S PICKER IS OPEN.
        _w.LabelRight(x + boxX + boxW - 8, rowY + 7, 1, open ? "^" : "v", Widgets.Dim);
        _w.Hot(x + boxX, rowY, boxW, 22, click);
        rowY += 26;
    }

    private void StatRow(float x, ref float rowY, float w, string label, string value, Action less, Action more)
    {
        _w.Label(x + 12, rowY + 5, 1, label, Widgets.Dim);
        const float boxX = 110;
        float boxW = w - 122;
        _w.Button(x + boxX, rowY, 26, 22, "-", less);
        _w.Ui.Rect(x + boxX + 30, rowY, boxW - 64, 22, new Vector4(0.08f, 0.09f, 0.12f, 0.95f));
        _w.Ui.RectOutline(x + boxX + 30, rowY, boxW - 64, 22, 1.0f, Widgets.Border);
        _w.Label(x + boxX + 38, rowY + 7, 1, value, Widgets.White);
        _w.Button(x + boxX + boxW - 26, rowY, 26, 22, "+", more);
        rowY += 26;
    }

    private void ListRow(float x, ref float rowY, float w, string label, List<string> list, Picker which)
    {
        _w.Label(x + 12, rowY + 5, 1, label, Widgets.Dim);
        const float boxX = 110;
        // THE BOX LEAVES 140 PIXELS ON THE RIGHT FOR THE 64-WIDE ADD AND 62-WIDE CLEAR BUTTONS AND
        // THEIR GAPS.
        float boxW = w - 122 - 140;
        _w.Ui.Rect(x + boxX, rowY, boxW, 22, new Vector4(0.08f, 0.09f, 0.12f, 0.95f));
        _w.Ui.RectOutline(x + boxX, rowY, boxW, 22, 1.0f, Widgets.Border);

        // SHOWS THE FIRST THREE NAMES AND A COUNT FOR THE REST: FIVE ENTRIES READ "A, B, C +2".
        string inside = list.Count == 0
            ? "NOTHING"
            : string.Join(", ", list.Take(3).Select(NameOf)).ToUpperInvariant() + (list.Count > 3 ? $" +{list.Count - 3}" : "");

        _w.Label(x + boxX + 8, rowY + 7, 1, inside, list.Count > 0 ? Widgets.White : Widgets.Dim);
        _w.Button(x + boxX + boxW + 8, rowY, 64, 22, "ADD", () =>
        {
            _picker = which;
            _pickerScroll = 0;
        }, new Vector4(0.16f, 0.30f, 0.44f, 1f));
        _w.Button(x + boxX + boxW + 78, rowY, 62, 22, "CLEAR", () => list.Clear(), Widgets.Danger, list.Count > 0);
        rowY += 26;
    }

    /// <summary>
    /// AN ID NO LONGER IN THE ITEM DATABASE IS SHOWN AS THE RAW ID.
    /// </summary>
    private string NameOf(string id) => _items.Find(id)?.Name ?? id;

    private void DrawPicker(int width, int height, float px, float py, float pw, float ph)
    {
        // REGISTERED BEFORE THE ROWS, THIS COVERS THE SCREEN SO A CLICK OUTSIDE THE LIST CLOSES
        // THE PICKER.
        _w.Hot(0, 0, width, height, () => _picker = Picker.None);

        var (ids, options) = PickerOptions();
        float fw = Math.Min(420.0f, pw - 80);
        float fx = px + (pw - fw) * 0.5f;

        const float rowH = 22.0f;
        // BETWEEN 4 AND 16 ROWS: A 620-HIGH PANEL GIVES (620 - 120) / 22 = 22, CAPPED AT 16.
        int visible = Math.Max(4, (int)Math.Min(16, (ph - 120) / rowH));
        _pickerScroll = Math.Clamp(_pickerScroll, 0, Math.Max(0, ids.Count - visible));

        // THE FRAME SHRINKS TO THE OPTION COUNT: 30 OPTIONS WITH 16 VISIBLE GIVE 16 X 22 + 40 =
        // 392, AND THE CORNER READS "1-16 OF 30".
        float fh = Math.Min(ids.Count, visible) * rowH + 40;
        float fy = py + (ph - fh) * 0.5f;
        _w.Frame(fx, fy, fw, fh, new Vector4(0.07f, 0.08f, 0.11f, 0.99f));

        float ry = fy + 8;

        for (int i = _pickerScroll; i < Math.Min(ids.Count, _pickerScroll + visible); i++)
        {
            if (_w.Hovered(fx + 4, ry, fw - 8, rowH))
            {
                _w.Ui.Rect(fx + 4, ry, fw - 8, rowH, Widgets.PanelLight);
            }

            _w.Label(fx + 10, ry + 6, 1, options[i], Widgets.White);
            string picked = ids[i];
            _w.Hot(fx + 4, ry, fw - 8, rowH, () => Choose(picked));
            ry += rowH;
        }

        if (ids.Count > visible)
        {
            _w.LabelRight(fx + fw - 10, fy + fh - 22, 1, $"{_pickerScroll + 1}-{Math.Min(ids.Count, _pickerScroll + visible)} OF {ids.Count}", Widgets.Dim);
        }
    }

    private (List<string> ids, List<string> options) PickerOptions()
    {
        switch (_picker)
        {
            case Picker.Building:
                {
                    // THE LEADING EMPTY ID STANDS FOR NO BUILDING, WHICH THE REST OF THE PANEL
                    // SHOWS AS ANY MARKET STALL.
                    var ids = new List<string> { "" };
                    ids.AddRange(Belnozo.World.Features.StructureLibrary.All.Keys.OrderBy(n => n, StringComparer.Ordinal));
                    var options = ids.Select(id => id.Length == 0 ? "ANY MARKET STALL" : id.Replace('_', ' ').ToUpperInvariant()).ToList();

                    return (ids, options);
                }

            case Picker.Kind:
                // IDS ARE THE ENUM NAMES SO CHOOSE CAN PARSE THEM BACK; THE LABELS COME FROM
                // KINDLABEL IN THE SAME ENUM ORDER.
                return (
                    Enum.GetValues<MerchantKind>().Select(k => k.ToString()).ToList(),
                    Enum.GetValues<MerchantKind>().Select(KindLabel).ToList()
                );

            default:
                {
                    // STOCK AND BLACKLIST BOTH OFFER ONLY WEAPONS, ARMOUR AND AMMUNITION, SORTED
                    // BY NAME IGNORING CASE.
                    var items = _items.All
                        .Where(i => i.Category is ItemCategory.Weapon or ItemCategory.Armour or ItemCategory.Ammo)
                        .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    return (
                        items.Select(i => i.Id).ToList(),
                        items.Select(i => i.Name.ToUpperInvariant() + "  (" + i.Category.ToString().ToUpperInvariant() + ")").ToList()
                    );
                }
        }
    }

    private void Choose(string picked)
    {
        if (_editing is not { } type)
        {
            return;
        }

        switch (_picker)
        {
            case Picker.Building:
                type.Building = picked;
                break;

            case Picker.Kind:
                // PICKING THE CURRENT KIND AGAIN CHANGES NOTHING; A NEW KIND RESETS ROTATION TO
                // THAT KIND'S DEFAULT, BUT A PLACE KEEPER ALWAYS STARTS WITH IT OFF.
                if (Enum.TryParse(picked, out MerchantKind kind) && kind != type.Merchant.Kind)
                {
                    type.Merchant.Kind = kind;
                    type.Merchant.Rotates = MerchantSpec.RotatesByDefault(kind) && !PoiKeeper.KeepsAPlace(type.Id);
                }
                break;

            case Picker.Stock:
                // DUPLICATES ARE SKIPPED IGNORING CASE, SO THE SAME ITEM CAN BE PICKED TWICE
                // WITHOUT LISTING IT TWICE.
                if (!type.Merchant.Stock.Contains(picked, StringComparer.OrdinalIgnoreCase))
                {
                    type.Merchant.Stock.Add(picked);
                }
                break;

            case Picker.Blacklist:
                if (!type.Merchant.Blacklist.Contains(picked, StringComparer.OrdinalIgnoreCase))
                {
                    type.Merchant.Blacklist.Add(picked);
                }
                break;
        }

        // SINGLE-CHOICE PICKERS CLOSE ON A PICK; STOCK AND BLACKLIST STAY OPEN SO SEVERAL ITEMS
        // CAN BE ADDED IN A ROW.
        if (_picker is Picker.Building or Picker.Kind)
        {
            _picker = Picker.None;
        }
    }
}
