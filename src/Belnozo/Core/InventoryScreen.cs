using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The character panel. A header carries the level and experience. The BACKPACK sits on
/// the left with filter chips, a scrolling grid and the coin purse. The worn EQUIPMENT
/// is in the middle, and the CHARACTER view with its attributes is on the right. Along
/// the bottom are an info strip for the selected item, the snack square and the six
/// hotbar squares.
///
/// Ways to manage items, every move going through the bag's requests:
///   1. DRAG AND DROP - onto a gear square to equip, onto the bar to store,
///      onto another square to rearrange, out of the panel to drop.
///   2. RIGHT-CLICK - eat food, equip armour, separate a pair, take off a worn piece.
///   3. SELECT, then EQUIP / UNEQUIP / DROP in the info strip.
///   4. SPLIT - Ctrl-click a stack to peel part of it into a fresh stack.
/// </summary>
public sealed partial class InventoryScreen
{
    private readonly Widgets _w;
    private ItemDefinition? _selected;
    private bool _selectedIsWorn;
    private ItemCategory? _filter;
    private ItemDefinition? _splitting;
    private int _splitAmount;
    private bool _splitFailed;
    private Combining? _combining;

    private int _dragFrom = -1;
    private ItemDefinition? _dragItem;
    private Vector2 _dragStart;
    private bool _dragging;
    private const float DragThreshold = 5f;

    // Where the bag's slots were last drawn, so drags can be hit-tested.
    private float _gridX, _gridY;
    private bool _gridKnown;
    private readonly int[] _cells;

    // The hotbar squares as last drawn - the drag hit-test reads the same numbers.
    private float _barX, _barY, _barSlot, _barGap;

    // Where the snack square was last drawn, so a drag can be routed into it.
    private float _snackX, _snackY;

    // Where a drag of a hotbar square began, or -1.
    private int _dragFromBar = -1;

    private float _lessonAge;
    private LessonCard? _lessonCard;
    internal const float LessonCardHalfWidth = 280f;
    private const float LessonDragSeconds = 1.9f;

    private string _note = "";
    private string _noteTitle = "";
    private float _noteLeft;

    private int _scrollRow;

    private const float ChipPad = 8f;
    private const float ChipGap = 4f;
    private const float ChipIcon = 12f;
    private const float ChipIconGap = 6f;

    public InventoryScreen(Widgets widgets)
    {
        _w = widgets;
        _cells = new int[24];
        SnackShown = true;
    }

    /// <summary>Whether the snack square is drawn and accepts drops.</summary>
    public bool SnackShown { get; set; }

    private bool OverSnack(Vector2 at) =>
        SnackShown && SnackW > 0 && at.X >= _snackX && at.X <= _snackX + SnackW && at.Y >= _snackY && at.Y <= _snackY + SnackH;

    /// <summary>The avatar turns on. The only motion the panel makes in its own right.</summary>
    public float AvatarSpin { get; private set; }

    /// <summary>The panel's own clock - the hover preview's turn, the notice and the lesson all read it.</summary>
    public void Update(float dt)
    {
        _hoverTurn.Tick(dt);
        AvatarSpin += dt * 0.7f;
        if (_noteLeft > 0f)
            _noteLeft = MathF.Max(0f, _noteLeft - dt);
        if (FoodLesson)
            _lessonAge += dt;
    }

    /// <summary>
    /// Shows the panel reduced to the one task of a lesson: the food squares and the
    /// empty bar squares are marked, and the drag between them is played out.
    /// </summary>
    public bool FoodLesson { get; private set; }

    public void BeginFoodLesson(LessonCard? card = null)
    {
        FoodLesson = true;
        _lessonAge = 0f;
        _lessonCard = card;
        _filter = null;
        Reset();
    }

    public void EndFoodLesson()
    {
        FoodLesson = false;
        TeachesShield = false;
        _lessonCard = null;
    }

    /// <summary>The shield's version of the lesson - the same panel under it.</summary>
    public bool TeachesShield { get; private set; }

    public void BeginShieldLesson(LessonCard? card = null)
    {
        BeginFoodLesson(card);
        TeachesShield = true;
    }

    public void EndShieldLesson() => EndFoodLesson();

    /// <summary>Where the lesson's card sits - the middle of the character column,
    /// kept inside the canvas.</summary>
    internal static (float X, float Y) LessonCardCentre(int height) =>
        (Math.Clamp(CharX + CharW / 2, LessonCardHalfWidth, Math.Max(LessonCardHalfWidth, CanvasW - LessonCardHalfWidth)),
         ViewY + ViewH / 2);

    /// <summary>What the lesson accepts - an equip or a drop goes back to the bag, and so
    /// does a store onto a bar square that is already taken.</summary>
    internal static DragOutcome LessonOutcome(DragOutcome outcome, bool barSquareFull) => outcome switch
    {
        DragOutcome.Equip or DragOutcome.Drop => DragOutcome.Back,
        DragOutcome.Store when barSquareFull => DragOutcome.Back,
        _ => outcome
    };

    private void DrawFoodLesson(Player player)
    {
        var pulse = 0.5f + 0.5f * MathF.Cos(_lessonAge * 2f * MathF.PI * 1.2f);
        var highlight = Widgets.Legend;

        // Every cooked food on screen is marked; the first one is where the shown drag starts.
        (float X, float Y, ItemDefinition Item)? foodSquare = null;
        for (int n = 0; n < _cells.Length; n++)
        {
            var cell = _cells[n];
            if (cell < 0) continue;
            var item = player.Inventory.At(cell);
            if (item?.Food is not { } food || food.Raw) continue;
            int row = n / Columns - _scrollRow;
            if (row < 0 || row >= RowsShown) continue;
            float x = BagX + n % Columns * SlotPitch;
            float y = ColumnTop + row * SlotPitch;
            _w.Ui.Rect(x + 1, y + 1, SlotSize - 2, SlotSize - 2, Widgets.Fade(highlight, 0.1f + 0.2f * pulse));
            _w.Ui.RectOutline(x - 3, y - 3, SlotSize + 6, SlotSize + 6, 3f, Widgets.Fade(highlight, 0.5f + 0.5f * pulse));
            foodSquare ??= (x, y, item);
        }
        // The empty bar squares are where the food may go; the first one ends the shown drag.
        (float X, float Y)? barSquare = null;
        for (int n = 0; n < 6 && _barSlot > 0; n++)
        {
            if (player.Hotbar[n] is not null) continue;
            float x = _barX + n * (_barSlot + _barGap);
            _w.Ui.RectOutline(x - 3, _barY - 3, _barSlot + 6, _barSlot + 6, 2f, Widgets.Fade(highlight, 0.25f + 0.45f * pulse));
            barSquare ??= (x, _barY);
        }
        if (_lessonCard is { } card)
        {
            var (cardX, cardY) = LessonCardCentre(CanvasH);
            card.Draw(_w.Ui, CanvasW, CanvasH, cardY, cardX);
        }

        // The gesture itself, played between the two squares - only once both exist.
        if (_dragging || foodSquare is not { } from || barSquare is not { } to)
            return;
        var phase = _lessonAge % LessonDragSeconds / LessonDragSeconds;
        if (phase is < 0.08f or > 0.9f)
            return;
        // Ease-in-out, with a small lift at the start.
        var travel = Math.Clamp((phase - 0.15f) / 0.6f, 0f, 1f);
        travel = travel * travel * (3 - 2 * travel);
        var lift = Math.Clamp((phase - 0.08f) / (0.15f - 0.08f), 0f, 1f) * 10f * (1f - travel);
        var held = SlotSize * 0.9f;
        var xPos = float.Lerp(from.X, to.X, travel) + (SlotSize - held) / 2f;
        var yPos = float.Lerp(from.Y, to.Y + 4f, travel) + (SlotSize - held) / 2f - lift;
        _w.Ui.Rect(xPos, yPos, held, held, Widgets.Fade(GhostWell, 0.8f));
        _w.Ui.RectOutline(xPos, yPos, held, held, 1f, Widgets.Fade(highlight, 0.9f));
        ItemIcon.Draw(_w.Ui, xPos + 5, yPos + 5, held - 10, from.Item);
        DrawPointer(_w.Ui, xPos + held * 0.62f, yPos + held * 0.58f);
    }

    /// <summary>
    /// The drawn square an item is currently in - scroll, filter and the bar all
    /// taken into account. Null for anything not on screen right now.
    /// </summary>
    private (float X, float Y, float Size)? SquareOf(Player player, ItemDefinition? item)
    {
        var cell = player.Inventory.IndexOf(item);
        if (cell < 0)
            return null;
        // Bar squares sit past the bag's own cells.
        if (Inventory.IsReserve(cell))
        {
            var bar = cell - 24;
            return _barSlot <= 0
                ? null
                : (_barX + bar * (_barSlot + _barGap), _barY, _barSlot);
        }
        for (int shown = 0; shown < _cells.Length; shown++)
        {
            if (_cells[shown] != cell)
                continue;
            var row = shown / Columns - _scrollRow;
            return row < 0 || row >= RowsShown
                ? null
                : (BagX + shown % Columns * SlotPitch, ColumnTop + row * SlotPitch, SlotSize);
        }
        return null;
    }

    private void DrawShieldLesson(Player player)
    {
        var pulse = 0.5f + 0.5f * MathF.Cos(_lessonAge * 2f * MathF.PI * 1.2f);
        var highlight = Widgets.Legend;

        // The shield is dragged from its square onto the sword's.
        (float X, float Y, float Size, ItemDefinition Item)? shieldSquare = null;
        (float X, float Y, float Size, ItemDefinition Item)? swordSquare = null;
        if (Intro.ShieldLesson.CoupleOf(player) is { } couple)
        {
            var (sword, shield) = couple;
            if (SquareOf(player, shield) is { } shieldAt)
            {
                _w.Ui.Rect(shieldAt.X + 1, shieldAt.Y + 1, shieldAt.Size - 2, shieldAt.Size - 2, Widgets.Fade(highlight, 0.1f + 0.2f * pulse));
                _w.Ui.RectOutline(shieldAt.X - 3, shieldAt.Y - 3, shieldAt.Size + 6, shieldAt.Size + 6, 3f, Widgets.Fade(highlight, 0.5f + 0.5f * pulse));
                shieldSquare = (shieldAt.X, shieldAt.Y, shieldAt.Size, shield);
            }
            if (SquareOf(player, sword) is { } swordAt)
            {
                _w.Ui.RectOutline(swordAt.X - 3, swordAt.Y - 3, swordAt.Size + 6, swordAt.Size + 6, 2f, Widgets.Fade(highlight, 0.25f + 0.45f * pulse));
                swordSquare = (swordAt.X, swordAt.Y, swordAt.Size, sword);
            }
        }
        if (_lessonCard is { } card)
        {
            var (cardX, cardY) = LessonCardCentre(CanvasH);
            card.Draw(_w.Ui, CanvasW, CanvasH, cardY, cardX);
        }

        if (_dragging || BoxUp || shieldSquare is not { } from || swordSquare is not { } to)
            return;
        var phase = _lessonAge % LessonDragSeconds / LessonDragSeconds;
        if (phase is < 0.08f or > 0.9f)
            return;
        var travel = Math.Clamp((phase - 0.15f) / 0.6f, 0f, 1f);
        travel = travel * travel * (3 - 2 * travel);
        var lift = Math.Clamp((phase - 0.08f) / (0.15f - 0.08f), 0f, 1f) * 10f * (1f - travel);
        var held = SlotSize * 0.9f;
        var xPos = float.Lerp(from.X + from.Size / 2f, to.X + to.Size / 2f, travel) - held / 2f;
        var yPos = float.Lerp(from.Y + from.Size / 2f, to.Y + to.Size / 2f + 4f, travel) - held / 2f - lift;
        _w.Ui.Rect(xPos, yPos, held, held, Widgets.Fade(GhostWell, 0.8f));
        _w.Ui.RectOutline(xPos, yPos, held, held, 1f, Widgets.Fade(highlight, 0.9f));
        ItemIcon.Draw(_w.Ui, xPos + 5, yPos + 5, held - 10, from.Item);
        DrawPointer(_w.Ui, xPos + held * 0.62f, yPos + held * 0.58f);
    }

    /// <summary>A mouse pointer drawn in outline - dark under, white over.</summary>
    internal static void DrawPointer(UiRenderer ui, float x, float y)
    {
        var shadow = new Vector4(0.05f, 0.05f, 0.06f, 0.95f);
        var ink = Widgets.White;
        Vector2[] points =
        {
            new(x, y), new(x, y + 26), new(x + 7, y + 20), new(x + 12, y + 30),
            new(x + 17, y + 28), new(x + 12, y + 18), new(x + 20, y + 18)
        };
        for (var i = 0; i < points.Length; i++)
            ui.Line(points[i], points[(i + 1) % points.Length], 4f, shadow);
        for (var i = 0; i < points.Length; i++)
            ui.Line(points[i], points[(i + 1) % points.Length], 2f, ink);
    }

    /// <summary>Shows a one-line notice for a few seconds.</summary>
    public void Say(string line)
    {
        _noteTitle = "";
        _note = line;
        _noteLeft = NoteSeconds;
    }

    /// <summary>
    /// Says why the item was refused, under a title naming the item.
    /// </summary>
    public void Refuse(ItemDefinition item, string why)
    {
        _noteTitle = RefusalTitle(item);
        _note = why;
        _noteLeft = NoteSeconds;
    }

    internal static string RefusalTitle(ItemDefinition item) =>
        "CANNOT " + (item.Category == ItemCategory.Weapon ? "WIELD" : "WEAR") + " " + item.Name.ToUpperInvariant();

    // How long a notice stays up, and the fade at its end.
    internal const float NoteSeconds = 4f;
    internal const float NoteFade = 0.5f;

    /// <summary>The notice's title and line while it is up.</summary>
    internal (string Title, string Line)? Notice =>
        _noteLeft > 0 && _note.Length > 0 ? (_noteTitle, _note) : null;

    /// <summary>
    /// What to show the player about an item they cannot wear: the sentence the
    /// tier rule refuses with. Null for anything that is not gear, or that they could wear.
    /// </summary>
    internal static (string, Vector4)? WearWarning(Player player, ItemDefinition item) =>
        Equipment.CanEquip(item) && !GearTier.Allows(player, item)
            ? (GearTier.Refusal(item), Widgets.DangerText)
            : null;

    public event Action<ItemDefinition>? EquipRequested;

    public event Action<EquipSlot>? UnequipRequested;

    public event Action? DropCoinRequested;

    /// <summary>
    /// Wired by the game: drop the item on the ground and tell the server.
    /// </summary>
    public event Action<ItemDefinition>? DropRequested;

    public event Action<ItemDefinition>? EatRequested;

    public event Action? CloseRequested;

    public void Reset()
    {
        _selected = null;
        _selectedIsWorn = false;
        _splitting = null;
        _splitFailed = false;
        _combining = null;
        _note = "";
        _noteLeft = 0f;
        _scrollRow = 0;
        CancelDrag();
    }

    /// <summary>
    /// Remembers what is selected - and where, worn or in the bag - and hands back
    /// the way to put it back. Called when the player's sheet is about to be swapped:
    /// the selection is re-found in the new sheet, by square and id, or cleared.
    /// </summary>
    public Action HoldChoice(Player player)
    {
        var chosen = _selected;
        var worn = _selectedIsWorn;
        var id = chosen?.Id ?? "";
        var square = chosen is null | worn ? -1 : player.Inventory.IndexOf(chosen);
        EquipSlot? slot = null;
        if (chosen is not null & worn)
            foreach (var (candidate, held) in player.Equipment.Worn)
                if (ReferenceEquals(held, chosen))
                    slot = candidate;
        CancelDrag();
        _splitting = null;
        _splitFailed = false;
        _combining = null;
        return () =>
        {
            if (chosen is null) return;
            var held = !worn ? (square >= 0 ? player.Inventory.At(square) : null)
                             : slot is { } at ? player.Equipment.Get(at) : null;
            _selected = held is not null && string.Equals(held.Id, id, StringComparison.OrdinalIgnoreCase)
                ? held : null;
            _selectedIsWorn = _selected is not null & worn;
        };
    }

    private void CancelDrag()
    {
        _dragFrom = -1;
        _dragFromBar = -1;
        _dragItem = null;
        _dragging = false;
    }

    private const int Columns = 6;

    /// <summary>The rows the bag has.</summary>
    private static int Rows => 4;

    private static float GridWidth => Columns * SlotPitch - SlotGap;

    // The drawn grid's extent, whatever rows it happens to show.
    private static float GridHeight => RowsShown * SlotPitch - SlotGap;

    private bool OverGrid(Vector2 at) =>
        _gridKnown && at.X >= _gridX && at.X <= _gridX + GridWidth && at.Y >= _gridY && at.Y <= _gridY + GridHeight;

    private int SlotAt(Vector2 at)
    {
        if (!OverGrid(at))
            return -1;
        var dx = at.X - _gridX;
        var dy = at.Y - _gridY;
        const int columns = Columns;
        var column = (int)(dx / SlotPitch);
        var row = (int)(dy / SlotPitch);
        if (column < 0 || column >= columns || row < 0 || row >= RowsShown)
            return -1;
        // The gap between slots is dead air - hovering it picks up nothing.
        if (dx - column * SlotPitch > SlotSize || dy - row * SlotPitch > SlotSize)
            return -1;
        // The drawn square maps through _cells, so under a filter a packed square still resolves
        // to the real bag cell it shows, and an unused square gives -1.
        var shown = (row + _scrollRow) * columns + column;
        return shown < _cells.Length ? _cells[shown] : -1;
    }

    private int HotbarAt(Vector2 at)
    {
        if (_barSlot <= 0f || at.Y < _barY || at.Y > _barY + _barSlot)
            return -1;
        var dx = at.X - _barX;
        if (dx < 0)
            return -1;
        var column = (int)(dx / (_barSlot + _barGap));
        // Same dead-gap rule as the grid: a point past the square's own width but inside its gap
        // belongs to no bar square.
        return column is >= 0 and < 6 && dx - column * (_barSlot + _barGap) <= _barSlot ? column : -1;
    }

    public void OnPointerDown(Vector2 at, Player player)
    {
        // Every press starts clean, so a drag left over from a release outside the window cannot
        // carry into this one.
        CancelDrag();
        if (BoxUp)
            return;
        var cell = SlotAt(at);
        if (cell >= 0 && player.Inventory.At(cell) is { } item)
        {
            _dragFrom = cell;
            _dragItem = item;
            _dragStart = at;
            return;
        }
        var bar = HotbarAt(at);
        if (bar >= 0 && player.Hotbar[bar] is { } held)
        {
            _dragFromBar = bar;
            _dragItem = held;
            _dragStart = at;
        }
    }

    public void OnPointerUp(Vector2 at, Player player)
    {
        // A press that never moved past the drag threshold is a click; the click handlers deal
        // with it, and the drag state is just cleared.
        if (!_dragging || _dragItem is not { } item)
        {
            CancelDrag();
            return;
        }
        // A drop on the snack square sets the item aside as the snack - only a crop goes there.
        if (OverSnack(at))
        {
            Say(player.SetSnack(item) ? "SET ASIDE AS YOUR SNACK" : "ONLY A CROP CAN BE A SNACK");
            CancelDrag();
            return;
        }
        var barTarget = HotbarAt(at);
        // A drag that started on the bar follows its own rules: it can only pair, swap with
        // another bar square, or go back into the bag.
        if (_dragFromBar >= 0)
        {
            // Two blades dropped onto each other are offered as a pair.
            if (ReferenceEquals(player.Hotbar[_dragFromBar], item))
            {
                var partner = UnderPointer(player, at);
                if (partner is not null && DualPairs.CanPair(partner, item))
                {
                    OpenCombine(player, partner, item);
                    CancelDrag();
                    return;
                }
            }
            // Dropped on another bar square: the two swap. Dropped on the grid: it goes back to the bag.
            if (barTarget >= 0 && barTarget != _dragFromBar)
                MoveSquare(player, Inventory.ReserveIndex(_dragFromBar), Inventory.ReserveIndex(barTarget), ItemFlags.None);
            else if (OverGrid(at))
                MoveSquare(player, Inventory.ReserveIndex(_dragFromBar), SlotAt(at));
            CancelDrag();
            return;
        }
        // The square no longer holds what was picked up: nothing to move.
        if (_dragFrom < 0 || !ReferenceEquals(player.Inventory.At(_dragFrom), item))
        {
            CancelDrag();
            return;
        }
        var under = UnderPointer(player, at);
        var outcome = OutcomeOf(item, at, barTarget >= 0, OverGrid(at), under);
        // The lesson narrows the outcome to what it teaches; a refused move becomes Back, and the
        // player is told why.
        if (FoodLesson)
        {
            var allowed = LessonOutcome(outcome, barTarget >= 0 && player.Hotbar[barTarget] is not null);
            if (allowed != outcome)
                Say(TeachesShield ? "DROP THE SHIELD ONTO YOUR SWORD"
                    : outcome == DragOutcome.Store ? "ONTO AN EMPTY SQUARE OF THE BAR"
                    : "ONTO THE BAR BELOW");
            outcome = allowed;
        }
        switch (outcome)
        {
            case DragOutcome.Combine:
                // A Combine outcome comes only from a non-null partner in OutcomeOf, so under is
                // set here.
                OpenCombine(player, under!, item);
                break;
            case DragOutcome.Store:
                MoveSquare(player, _dragFrom, Inventory.ReserveIndex(barTarget));
                break;
            case DragOutcome.Rearrange:
                if (SlotAt(at) is var toCell && toCell >= 0)
                    MoveSquare(player, _dragFrom, toCell);
                break;
            case DragOutcome.Equip:
                EquipRequested?.Invoke(item);
                break;
            case DragOutcome.Back:
                break;
            default: // Drop: out of the bag.
                DropRequested?.Invoke(item);
                // The dropped item leaves the bag, so a selection still pointing at it is cleared
                // along with the rest of the panel state.
                if (ReferenceEquals(_selected, item))
                    Reset();
                break;
        }
        CancelDrag();
    }

    /// <summary>
    /// One place a manual move is asked for - through the bag's requests, and
    /// reported so the server is told exactly once.
    /// </summary>
    private void MoveSquare(Player player, int from, int to, ItemFlags extra = ItemFlags.None)
    {
        // During a lesson nothing merges.
        var flags = extra | (FoodLesson ? ItemFlags.NoMerge : ItemFlags.None);
        // The request is built before the move runs, so it describes the squares as they were; it
        // is reported only when the move is Done, so a refused move never reaches the server.
        var request = BagRequests.MoveOf(player, from, to, flags);
        if (BagRequests.Move(player, from, to, (flags & ItemFlags.NoMerge) != 0, (flags & ItemFlags.NoFollow) == 0).Done)
            Report?.Invoke(request);
    }

    /// <summary>The app's report, passed every request this panel makes.</summary>
    public Action<ItemRequest>? Report { get; set; }

    /// <summary>
    /// What is under the pointer - a bar square or a bag square. During the food
    /// lesson nothing counts, and during the shield lesson only a piece the dragged
    /// shield can join.
    /// </summary>
    private ItemDefinition? UnderPointer(Player player, Vector2 at)
    {
        // During the food lesson nothing under the pointer counts, which keeps combine and stack
        // out of that lesson.
        if (FoodLesson && !TeachesShield)
            return null;
        var under = HotbarAt(at) is var bar and >= 0 ? player.Hotbar[bar]
                  : SlotAt(at) is var cell and >= 0 ? player.Inventory.At(cell) : null;
        // In the shield lesson only a piece the held shield can join is seen; anything else reads
        // as empty.
        return TeachesShield && (under is null || _dragItem is not { } held || !Shields.CanJoin(under, held))
            ? null : under;
    }

    private void OpenCombine(Player player, ItemDefinition target, ItemDefinition dragged)
    {
        // The dialog keeps the cells it was opened on, so BladesStillThere can later spot either
        // piece moving. A piece not in the bag opens no dialog.
        var targetCell = player.Inventory.IndexOf(target);
        var draggedCell = player.Inventory.IndexOf(dragged);
        if (targetCell >= 0 && draggedCell >= 0)
            _combining = new Combining(target, dragged, targetCell, draggedCell, null);
    }

    private static bool WithinSquare(Vector2 at, float x, float y) =>
        at.X >= x && at.X <= x + SlotSize && at.Y >= y && at.Y <= y + SlotSize;

    internal enum DragOutcome { Rearrange, Store, Equip, Back, Drop, Combine }

    /// <summary>
    /// Where a released drag lands. Onto a blade it can pair with, it combines. Over the bar
    /// it stores, back in the bag it rearranges, over a gear square it equips (or goes
    /// back when it does not belong there), and anywhere else it is dropped.
    /// </summary>
    internal static DragOutcome OutcomeOf(ItemDefinition item, Vector2 at, bool overBar, bool overGrid, ItemDefinition? under = null)
    {
        // Pairing beats every other target, so a blade dropped on its partner on the bar combines
        // instead of storing.
        if (under is not null && DualPairs.CanPair(under, item))
            return DragOutcome.Combine;
        if (overBar) return DragOutcome.Store;
        if (overGrid) return DragOutcome.Rearrange;
        if (WornSlotAt(at) is { } slot)
            return Equipment.CanEquip(item) && Inventory.SlotOf(item) == slot ? DragOutcome.Equip : DragOutcome.Back;
        // The equipment column away from its squares still counts as inside the panel, so a miss
        // there never drops the item.
        return OverWorn(at) ? DragOutcome.Back : DragOutcome.Drop;
    }

    /// <summary>A press turns into a drag once the pointer has moved far enough.</summary>
    public void OnPointerMove(Vector2 at)
    {
        // Nothing happens unless a press picked something up, and once the drag is live it stays
        // live until release.
        if (_dragging || (_dragFrom < 0 && _dragFromBar < 0))
            return;
        if (Vector2.Distance(at, _dragStart) >= DragThreshold)
            _dragging = true;
    }

    // The item under the pointer, the card placed for it and the preview well beside it.
    private (ItemDefinition Item, float X, float Y)? _hovered;
    private (ItemDefinition Item, float X, float Y, float W, float H)? _hoverWell;
    private (ItemDefinition Item, float X, float Y, int Width, int Height, (string, Vector4)? WearNote)? _cardShown;
    private const float HoverPreviewSize = 168;

    // The hover preview turns slowly on its own.
    private readonly PreviewTurn _hoverTurn = new(1.1f, 0f, 1.35f);

    /// <summary>Draws the hover card and the preview's backing, as placed by the last Draw.</summary>
    public void DrawHoverCard()
    {
        if (_cardShown is not { } card || _hoverWell is not { } well)
            return;
        ItemCard.Draw(_w.Ui, card.Item, card.X, card.Y, card.Width, card.Height, card.WearNote);
        _w.Ui.Rect(well.X, well.Y, well.W, well.H, ItemCard.Fill);
        _w.Ui.RectOutline(well.X, well.Y, well.W, well.H, 1f, ItemCard.Tint(card.Item.Rarity));
    }

    public float HoverSpin => _hoverTurn.Spin;
    public float HoverTilt => _hoverTurn.Tilt;

    /// <summary>The item under the pointer and where its preview well came out - when the card is drawn.</summary>
    public bool TryHoverPreview(out ItemDefinition item, out (float X, float Y, float W, float H) well)
    {
        if (_hoverWell is { } shown)
        {
            item = shown.Item;
            well = (shown.X, shown.Y, shown.W, shown.H);
            return true;
        }
        item = null!;
        well = default;
        return false;
    }

    /// <summary>
    /// Where the notice sits - centred, just above the bottom strip, sized to its words.
    /// </summary>
    internal static (float X, float Y, float W, float H) NoticeRect(int width, int height, string title, string line)
    {
        Layout(width, height);
        float wide = BitmapFont.Measure(line, 1);
        if (title.Length > 0)
            wide = MathF.Max(wide, BitmapFont.Measure(title, 2));
        // The 28 is padding and the 4 is the red bar on the left edge. The width is capped at the
        // canvas less 32, so long text stays 16 pixels clear of each edge.
        var w = MathF.Min(wide + 28f + 4f, width - 32f);
        var h = title.Length > 0 ? 54f : 36f;
        return (MathF.Round((width - w) / 2), height - HotbarReserve - h - 12f, w, h);
    }

    private void DrawNotice(int width, int height)
    {
        if (Notice is not { } notice) return;
        var (x, y, w, h) = NoticeRect(width, height, notice.Title, notice.Line);
        // The notice keeps full strength until its last NoteFade seconds, then fades. At 0.25 s
        // left, alpha is 0.25 / 0.5 = 0.5.
        var alpha = Math.Clamp(_noteLeft / NoteFade, 0f, 1f);
        Vector4 Faded(Vector4 c) => new(c.X, c.Y, c.Z, c.W * alpha);
        _w.Ui.Rect(x, y, w, h, Faded(CharacterTheme.Panel));
        _w.Ui.RectOutline(x, y, w, h, 2f, Faded(CharacterTheme.EdgeLight));
        _w.Ui.Rect(x, y, 4f, h, Faded(Widgets.Danger));
        // The 1.5 shift centres the words in the part of the box right of the 4-pixel bar.
        var wordsCentre = x + w / 2f + 1.5f;
        if (notice.Title.Length > 0)
        {
            _w.Ui.TextCentred(wordsCentre, y + 12f, 2, Faded(Widgets.DangerText), notice.Title);
            _w.Ui.TextCentred(wordsCentre, y + 34f, 1, Faded(CharacterTheme.Text), notice.Line);
            return;
        }
        _w.Ui.TextCentred(wordsCentre, y + 14f, 1, Faded(Widgets.WarnText), notice.Line);
    }

    /// <summary>Whether the item is still where the panel thinks it is - worn or in the bag.</summary>
    internal static bool PanelSurvives(Player player, ItemDefinition item, bool worn) =>
        !worn
            ? player.Inventory.Contains(item)
            : player.Equipment.Worn.Any(e => ReferenceEquals(e.Item2, item));

    /// <summary>
    /// Callers must check _selected for null first.
    /// </summary>
    private bool StillValid(Player player) => PanelSurvives(player, _selected!, _selectedIsWorn);

    /// <summary>
    /// What a right-click on an occupied square does, by what is there: food is
    /// eaten, armour is equipped, a pair is separated. Null does nothing.
    /// </summary>
    internal static Action? GridSlotRightPress(
        ItemDefinition item, Action<ItemDefinition>? equipRequested,
        Action<ItemDefinition>? eatRequested = null, Action<ItemDefinition>? separateRequested = null) =>
        item.Food is not null && eatRequested is not null
            ? () => eatRequested(item)
            : item.Category == ItemCategory.Armour && equipRequested is not null
                ? () => equipRequested(item)
                : item.Pair is not null && separateRequested is not null
                    ? () => separateRequested(item)
                    : null;

    /// <summary>
    /// What a right-click on a worn slot does: ask to take it off.
    /// </summary>
    internal static Action? WornSlotRightPress(EquipSlot slot, Action<EquipSlot>? unequipRequested) =>
        () => unequipRequested?.Invoke(slot);

    /// <summary>What a left-click on a worn slot does: select what is worn there. Null when empty.</summary>
    internal static Action? WornSlotPress(WornRow row, Action<ItemDefinition, bool>? choose)
    {
        var item = row.Item;
        return item is not null ? () => choose?.Invoke(item, true) : null;
    }

    /// <summary>
    /// The worn rows, as pure data - the slot's label, what is worn there and its speed.
    /// </summary>
    internal static List<WornRow> WornRows(Player player) =>
        WornOrder.Select(slot =>
        {
            var main = slot == EquipSlot.MainHand;
            var item = player.Equipment.Get(slot);
            var lines = new List<string>
            {
                main ? "MAIN HAND" : slot.DisplayName().ToUpperInvariant(),
                item is null ? (main ? "EMPTY HANDED" : "EMPTY") : Truncate(item.Name, 15).ToUpperInvariant()
            };
            if (item is not null && ItemFacts.Speed(item) is { } speed)
                lines.Add("SPEED " + speed.Value);
            return new WornRow(slot, item, main, lines);
        }).ToList();

    /// <summary>
    /// True when the held weapon can be named: nothing is held, or it is on the bar,
    /// in the bag, or named by the hand line.
    /// </summary>
    internal static bool NamesHeldWeapon(Player player)
    {
        var main = player.Equipment.MainHand;
        if (main is null)
            return true;
        for (var bar = 0; bar < 6; bar++)
            if (ReferenceEquals(player.Hotbar[bar], main))
                return true;
        // The last check never holds here: the weapon is not on the bar, so NeedsHandLine is true
        // exactly when it is also absent from the bag.
        return player.Inventory.Contains(main) || NeedsHandLine(player);
    }

    /// <summary>
    /// True when IN HAND must name what is worn: the weapon is neither on the bar
    /// nor in the bag.
    /// </summary>
    internal static bool NeedsHandLine(Player player)
    {
        var main = player.Equipment.MainHand;
        if (main is null || player.Inventory.Contains(main))
            return false;
        for (var bar = 0; bar < 6; bar++)
            if (ReferenceEquals(player.Hotbar[bar], main))
                return false;
        return true;
    }

    // How many attribute rows there are - measured once.
    internal static int CharacterRowCount => _rowCount ??= CharacterRows(new Player()).Count;
    private static int? _rowCount;

    /// <summary>
    /// The attribute rows exactly as they are drawn. Vital rows read current over
    /// maximum; damage and the skills are shown against 99; speed against the
    /// stat's own maximum.
    /// </summary>
    internal static List<BodyRow> CharacterRows(Player player)
    {
        var attributes = player.Attributes;
        var equipment = player.Equipment.Totals;

        return new List<BodyRow>
        {
            new("HEALTH", $"{player.MaxHealth:F0}",
                player.Health / MathF.Max(1f, player.MaxHealth), true, Icon.Health),
            new("STAMINA", $"{player.MaxStamina:F0}",
                player.Stamina / MathF.Max(1f, player.MaxStamina), true, Icon.Stamina),
            new("DAMAGE", $"{equipment[StatKind.Damage]:F0}", attributes.Damage / 99f, false, Icon.Damage),
            new("SPEED", ItemFacts.Format(StatKind.AttackSpeed, equipment[StatKind.AttackSpeed]),
                equipment[StatKind.AttackSpeed] / StatCatalog.MetaFor(StatKind.AttackSpeed).Max, false, Icon.Weapon),
            new("FORGING", $"{attributes.Forging}", attributes.Forging / 99f, false, Icon.Forging),
            new("HARVESTING", $"{attributes.Harvesting}", attributes.Harvesting / 99f, false, Icon.Harvesting),
            new("COOKING", $"{attributes.Cooking}", attributes.Cooking / 99f, false, Icon.Cooking),
            new("FISHING", $"{attributes.Fishing}", attributes.Fishing / 99f, false, Icon.Fishing),
            new("FARMING", $"{attributes.Farming}", attributes.Farming / 99f, false, Icon.Farming),
            new("SMITHING", $"{attributes.Smithing}", attributes.Smithing / 99f, false, Icon.Smithing)
        };
    }

    internal static List<string> CharacterLines(Player player)
    {
        var rows = CharacterRows(player).Select(row => row.Label + " " + row.Value).ToList();
        rows.Add($"ARMOUR {player.Equipment.Totals[StatKind.Armour]:F0}");
        return rows;
    }

    // The icon square that moves with the cursor and says what the release would do.
    private void DrawDragGhost(Player player)
    {
        if (!_dragging || _dragItem is not { } item)
            return;
        var fromBar = _dragFromBar >= 0;
        // The press recorded a cell, but the bag can change before the next frame; no ghost is
        // drawn for an item that has moved.
        if (!fromBar && !ReferenceEquals(player.Inventory.At(_dragFrom), item))
            return; // the dragged item left its square between frames
        var mouse = _w.Mouse;
        var size = SlotSize * 0.9f;
        var x = mouse.X - size / 2f;
        var y = mouse.Y - size / 2f;
        var overBar = HotbarAt(mouse) >= 0;
        // The item in the main hand is treated apart: from the bar it reads STOW over the grid,
        // and it never reads STACK.
        var wouldBe = ReferenceEquals(player.Equipment.MainHand, item);
        var under = UnderPointer(player, mouse);
        var outcome = fromBar
            ? under is not null && DualPairs.CanPair(under, item) ? DragOutcome.Combine : DragOutcome.Rearrange
            : OutcomeOf(item, mouse, overBar, OverGrid(mouse), under);
        if (FoodLesson && !fromBar)
            outcome = LessonOutcome(outcome, HotbarAt(mouse) is var bar && bar >= 0 && player.Hotbar[bar] is not null);
        var combines = outcome == DragOutcome.Combine;
        var stacks = !combines && under is not null && !wouldBe
            && Inventory.CanMerge(item, under)
            && (fromBar ? overBar || OverGrid(mouse) : outcome is DragOutcome.Rearrange or DragOutcome.Store);
        var moves = fromBar && wouldBe && OverGrid(mouse) && !combines;
        var clears = fromBar && !overBar && !wouldBe && !combines && !stacks;
        var dropping = outcome == DragOutcome.Drop;
        var equips = outcome == DragOutcome.Equip;
        var refuses = outcome == DragOutcome.Back;
        _w.Ui.Rect(x, y, size, size, Widgets.Fade(GhostWell, 0.85f));
        _w.Ui.RectOutline(x, y, size, size, 1f,
            dropping ? Widgets.DangerText : clears || refuses ? Widgets.WarnText : moves || equips || stacks ? Widgets.GoodText : CharacterTheme.Gold);
        ItemIcon.Draw(_w.Ui, x + 5, y + 5, size - 10, item);
        if (combines)
            _w.LabelCentred(mouse.X, y - 14, 1, CombineLabel, CharacterTheme.Gold);
        else if (stacks)
            _w.LabelCentred(mouse.X, y - 14, 1, "STACK", Widgets.GoodText);
        else if (dropping)
            _w.LabelCentred(mouse.X, y - 14, 1, "DROP", Widgets.DangerText);
        else if (clears)
            _w.LabelCentred(mouse.X, y - 14, 1, "CLEAR SLOT", Widgets.WarnText);
        else if (moves)
            _w.LabelCentred(mouse.X, y - 14, 1, "STOW", Widgets.GoodText);
        else if (equips)
            _w.LabelCentred(mouse.X, y - 14, 1, "EQUIP", Widgets.GoodText);
        else if (refuses)
            _w.LabelCentred(mouse.X, y - 14, 1, "BACK TO THE BAG", Widgets.WarnText);
    }

    private void DrawSplitDialog(int width, int height, Player player)
    {
        var stack = _splitting!;
        // The split always takes at least one and leaves at least one; Draw has already closed the
        // dialog for a stack of fewer than two.
        _splitAmount = Math.Clamp(_splitAmount, 1, stack.Count - 1);

        var (x, y, w, h) = SplitDialogBox(width, height);
        // The full-screen hot area is laid first, under the buttons, so a click anywhere outside
        // them closes the dialog.
        _w.Hot(0, 0, width, height, () => { _splitting = null; _splitFailed = false; });
        _w.Frame(x, y, w, h, DialogFill);
        _w.LabelCentred(x + w / 2f, y + 12, 3, "SPLIT STACK", Widgets.White);
        _w.LabelCentred(x + w / 2f, y + 40, 1, $"{Truncate(stack.Name, 22).ToUpperInvariant()}  -  {stack.Count} IN THE STACK", Widgets.Dim);

        var rowY = y + 62;
        var cx = x + w / 2f;
        _w.Button(x + 24, rowY, 44, 32, "-10", () => _splitAmount -= 10, Widgets.PanelLight);
        _w.Button(x + 74, rowY, 36, 32, "-1", () => _splitAmount--, Widgets.PanelLight);
        _w.LabelCentred(cx, rowY + 8, 3, $"{_splitAmount}", Widgets.White);
        _w.Button(x + w - 110, rowY, 36, 32, "+1", () => _splitAmount++, Widgets.PanelLight);
        _w.Button(x + w - 68, rowY, 44, 32, "+10", () => _splitAmount += 10, Widgets.PanelLight);
        _w.LabelCentred(cx, rowY + 40, 1, $"TAKE {_splitAmount} - LEAVE {stack.Count - _splitAmount}", Widgets.Dim);
        if (_splitFailed) _w.LabelCentred(cx, rowY + 56, 1, "THE BAG IS FULL - NO SLOT FOR THE NEW STACK", Widgets.DangerText);

        var pad = 24f;
        var gap = 12f;
        var halfW = (w - pad * 2 - gap) / 2;
        var buttonY = y + h - 46;
        _w.Button(x + pad, buttonY, halfW, 32, "SPLIT", () =>
        {
            // The amount is clamped again because the buttons change it after this frame's clamp.
            var take = Math.Clamp(_splitAmount, 1, stack.Count - 1);
            var request = BagRequests.AtSquare(player, ItemKind.Split, stack, take);
            // On a refusal the dialog stays open with the full-bag line instead of closing
            // quietly.
            if (BagRequests.Split(player, request.From, take).Done)
            {
                Report?.Invoke(request);
                _splitting = null;
                _splitFailed = false;
            }
            else
                _splitFailed = true;
        }, Widgets.Good);
        _w.Button(x + pad + halfW + gap, buttonY, halfW, 32, CancelLabel, () => { _splitting = null; _splitFailed = false; }, Widgets.PanelLight);
    }

    internal static DialogRect SplitDialogBox(int width, int height) =>
        new((width - SplitBoxW) / 2, (height - SplitBoxH) / 2, SplitBoxW, SplitBoxH);

    // The sizes of the split and combine dialogs.
    internal const float SplitBoxW = 340f;
    internal const float SplitBoxH = 190f;
    internal const float CombineBoxW = 480f;
    internal const float CombineBoxH = 210f;

    /// <summary>Drawn caps, kept in one place so the fit tests can read them.</summary>
    internal const string CombineTitle = "COMBINE FOR DUAL WIELD";
    internal const string RightHandLabel = "RIGHT HAND";
    internal const string LeftHandLabel = "LEFT HAND";
    internal const string CombineHint = "BOTH BLADES SWING TOGETHER - RIGHT-CLICK THE PAIR TO SEPARATE";
    internal const string CombineLabel = "COMBINE";
    internal const string CancelLabel = "CANCEL";

    /// <summary>The shield's version of the dialog - the arm rather than the hand.</summary>
    internal const string ShieldTitle = "TAKE UP THE SHIELD";
    internal const string ShieldArmLabel = "LEFT ARM";
    internal const string ShieldHint = "RIGHT BUTTON RAISES IT - RIGHT-CLICK THE PAIR TO SEPARATE";

    /// <summary>The combine dialog and its two buttons, from its own sizes.</summary>
    internal static (DialogRect Box, DialogRect Fold, DialogRect Close) CombineDialogLayout(int width, int height)
    {
        var x = MathF.Round((width - CombineBoxW) / 2);
        var y = MathF.Round((height - CombineBoxH) / 2);
        // Each button is as wide as the box is tall: two buttons of 210 with margins of 24 and a
        // gap of 12 fill the 480 wide box, since 24 + 210 + 12 + 210 + 24 = 480.
        var buttonW = CombineBoxH;
        var by = y + CombineBoxH - 46;
        return (new(x, y, CombineBoxW, CombineBoxH), new(x + 24, by, buttonW, 32), new(x + 36 + buttonW, by, buttonW, 32));
    }

    /// <summary>Every word the combine dialog draws.</summary>
    internal static IReadOnlyList<string> CombineOwnWords => [CombineTitle, RightHandLabel, LeftHandLabel, CombineHint, CombineLabel, CancelLabel, "WAIT FOR YOUR HANDS TO BE FREE", "THE BLADES MOVED - NOTHING COMBINED", ShieldTitle, ShieldArmLabel, ShieldHint];

    /// <summary>A hand's line - the label padded to the longer of the two labels, so the
    /// blades under it start on the same column.</summary>
    private static string HandLine(string label, ItemDefinition blade) =>
        label.PadRight(Math.Max(RightHandLabel.Length, LeftHandLabel.Length) + 3) + Truncate(blade.Name, 30).ToUpperInvariant();

    /// <summary>
    /// Whether both pieces are still in the squares the dialog was opened on, and still pair.
    /// </summary>
    private static bool BladesStillThere(Player player, Combining box) =>
        ReferenceEquals(player.Inventory.At(box.TargetCell), box.Target)
        && ReferenceEquals(player.Inventory.At(box.DraggedCell), box.Dragged)
        && DualPairs.CanPair(box.Target, box.Dragged);

    /// <summary>The dialog's words: the target in the right hand, the dragged one in the
    /// left - or, for a sword and shield, the shield on the left arm.</summary>
    internal static (string Title, string Right, string Left, string Hint) CombineWords(ItemDefinition target, ItemDefinition dragged)
    {
        if (!Shields.CanJoin(target, dragged))
            return (CombineTitle, HandLine(RightHandLabel, target), HandLine(LeftHandLabel, dragged), CombineHint);
        // For a sword and a shield the order comes from Ordered, not from which piece was dragged.
        var (sword, shield) = Shields.Ordered(target, dragged);
        return (ShieldTitle, HandLine(RightHandLabel, sword), HandLine(ShieldArmLabel, shield), ShieldHint);
    }

    /// <summary>Drops the selection when it points at one of the pieces being combined,
    /// or at something that is no longer there.</summary>
    private void ReleaseSelectionOf(Player player, Combining box)
    {
        if (_selected is null)
            return;
        if (ReferenceEquals(_selected, box.Target) || ReferenceEquals(_selected, box.Dragged)
            || !StillValid(player))
        {
            _selected = null;
            _selectedIsWorn = false;
        }
    }

    private void PressCombine(Player player)
    {
        if (_combining is not { } box)
            return;
        // The selection is let go before combining, because both pieces may be replaced by the
        // pair.
        ReleaseSelectionOf(player, box);
        var request = BagRequests.CombineOf(player, box.Target, box.Dragged);
        var result = PairDoors.Combine(player, box.Target, box.Dragged);
        if (result.Done)
            Report?.Invoke(request);
        // Hands busy: the dialog stays open with the reason until they are free.
        if (result.Refusal == PairRefusal.HandsBusy)
        {
            _combining = box with { Problem = result.Notice };
            return;
        }
        _combining = null;
        if (!result.Done)
            Say(result.Notice);
    }

    private void CancelCombine(Player player)
    {
        if (_combining is { } box)
            ReleaseSelectionOf(player, box);
        _combining = null;
    }

    private void SeparatePressed(Player player, ItemDefinition pair)
    {
        // The pair is about to vanish from under whatever still points at it.
        if (ReferenceEquals(_selected, pair))
        {
            _selected = null;
            _selectedIsWorn = false;
        }
        var request = BagRequests.AtSquare(player, ItemKind.Separate, pair, 0);
        var result = PairDoors.Separate(player, pair);
        if (result.Done)
            Report?.Invoke(request);
        else
            Say(result.Notice);
    }

    /// <summary>
    /// Rings a square while a blade is dragged that it could pair with.
    /// </summary>
    private void MarkCombinePartner(float x, float y, float size, ItemDefinition item)
    {
        if (!_dragging || (FoodLesson && !TeachesShield) || _dragItem is not { } held || !DualPairs.CanPair(item, held))
            return;
        var pulse = 0.5f + 0.5f * MathF.Sin(AvatarSpin * 5);
        _w.Ui.RectOutline(x - 3, y - 3, size + 6, size + 6, 2f, Widgets.Fade(CharacterTheme.Gold, 0.55f + 0.45f * pulse));
    }

    private void DrawCombineDialog(int width, int height, Player player)
    {
        // This runs only from Draw after a check that _combining is set.
        var combining = _combining!.Value;
        var (box, fold, close) = CombineDialogLayout(width, height);
        _w.Hot(0, 0, width, height, () => CancelCombine(player));
        _w.Frame(box.X, box.Y, box.W, box.H, DialogFill);
        var cx = box.X + box.W / 2f;
        var (title, right, left, hint) = CombineWords(combining.Target, combining.Dragged);
        _w.LabelCentred(cx, box.Y + 12, 3, title, Widgets.White);
        // Both hand lines start on one column, centred on the longer of the two.
        var lineLeft = cx - MathF.Max(BitmapFont.Measure(right, 1), BitmapFont.Measure(left, 1)) / 2f;
        _w.Label(lineLeft, box.Y + 52, 1, right, Widgets.Dim);
        _w.Label(lineLeft, box.Y + 68, 1, left, Widgets.Dim);
        _w.LabelCentred(cx, box.Y + 94, 1, hint, Widgets.Fade(Widgets.Dim, 0.8f));
        if (combining.Problem is { } problem)
            _w.LabelCentred(cx, box.Y + 124, 1, problem, Widgets.DangerText);
        _w.Button(fold.X, fold.Y, fold.W, fold.H, CombineLabel, () => PressCombine(player), Widgets.Good);
        _w.Button(close.X, close.Y, close.W, close.H, CancelLabel, () => CancelCombine(player), Widgets.PanelLight);
    }

    /// <summary>
    /// Where a square of the drawn grid is, for a test to aim a mouse at it -
    /// null while scrolled out of view or before the first frame.
    /// </summary>
    internal Vector2? SquareCentre(int index)
    {
        if (!_gridKnown)
            return null;
        for (var shown = 0; shown < _cells.Length; shown++)
        {
            if (_cells[shown] != index)
                continue;
            var row = shown / Columns - _scrollRow;
            return row < 0 || row >= RowsShown ? null
                : new Vector2(_gridX + shown % Columns * SlotPitch + SlotSize / 2f, _gridY + row * SlotPitch + SlotSize / 2f);
        }
        return null;
    }

    /// <summary>
    /// Where a bar square is, for a test to aim a mouse at it - null only before the first frame.
    /// </summary>
    internal Vector2? BarCentre(int bar) =>
        _barSlot <= 0 || bar < 0 || bar >= 6 ? null
            : new Vector2(_barX + bar * (_barSlot + _barGap) + _barSlot / 2f, _barY + _barSlot / 2f);

    /// <summary>The two pieces the combine dialog is up for, and its problem line.</summary>
    internal (ItemDefinition Target, ItemDefinition Dragged, string? Problem)? CombineBox =>
        _combining is { } box ? (box.Target, box.Dragged, box.Problem) : null;

    /// <summary>True while a drag gesture is live.</summary>
    internal bool IsDragging => _dragging;

    /// <summary>True while the split dialog is up.</summary>
    internal bool SplitBoxUp => _splitting is not null;

    /// <summary>True while the split or the combine dialog is up over the bag.</summary>
    private bool BoxUp => _splitting is not null || _combining is not null;

    private static string Truncate(string text, int max) =>
        text.Length > max ? text[..(max - 1)] + "." : text;

    private static float SlotPitch => SlotSize + SlotGap;

    private static float PurseW => GridWidth + TrackGap + TrackW;

    private static int StatsLines => (CharacterRowCount + 1) / 2;

    internal static float HotbarReserve => CanvasH - StripY;

    internal const float MaxWindowW = 1820;
    internal const float MaxWindowH = 1040;
    private static bool Compact;
    private static float WinX, WinY, WinW, WinH;
    private static float InnerX, InnerW;
    private static float HeaderY, HeaderH;
    private static float BodyY, BodyH;
    private static float StripY, StripH;
    private static float PanelGap, PanelPad, TitleH, RowGap;
    private const float TrackW = 8;
    private const float TrackGap = 8;
    private static float BagPanelX, BagPanelW;
    private static float BagX, ColumnTop, TrackX;
    private static float TitleY, FiltersY, FilterH, PurseY, PurseH;
    private static float EquipX, EquipW, WornSize, WornGap, ArmourY, ArmourH, ArmourPlate, MountBoxY, MountBoxH, SummaryY, SummaryH;
    private static float CharX, CharW, ViewY, ViewH, StatsTop, StatsH;
    private const float StatsHeadFull = 32;
    private const float StatsHeadCompact = 22;
    private static float InfoX, InfoW, HandX, HandW;
    private static float BarSlotSize, BarSlotGap, BarLeft, BarTop, SnackW, SnackH, SnackLeft, SnackTop;

    /// <summary>
    /// Where the panel is drawn, for a test to aim at it - start and size.
    /// </summary>
    internal static (float X, float Y, float W, float H) PanelRect => (WinX, WinY, WinW, WinH);

    /// <summary>
    /// Where the character column ends.
    /// </summary>
    internal static float CharRight(int width) => CharX + CharW;

    /// <summary>
    /// What the last Draw measured, by name.
    /// </summary>
    internal static (float BagX, float GridW, float GridH, float BagTop, float PurseW, float PurseY, float PurseH,
        (float CharX, float CharW, float ViewH) Avatar) Measured
        => (BagX, GridWidth, GridHeight, ColumnTop, PurseW, PurseY, PurseH, (CharX, CharW, ViewH));

    /// <summary>
    /// The live panel rects, so the tests hit-test what is drawn.
    /// </summary>
    internal static IReadOnlyDictionary<string, (float X, float Y, float W, float H)> Panels => new Dictionary<string, (float, float, float, float)>
    {
        ["window"] = (WinX, WinY, WinW, WinH),
        ["header"] = (InnerX, HeaderY, InnerW, HeaderH),
        ["backpack"] = (BagPanelX, BodyY, BagPanelW, BodyH),
        ["equipment"] = (EquipX, BodyY, EquipW, BodyH),
        ["character"] = (CharX, BodyY, CharW, BodyH),
        ["info"] = (InfoX, StripY, InfoW, StripH),
        ["hand"] = (HandX, StripY, HandW, StripH)
    };

    /// <summary>
    /// The item squares' side as the last Draw left them - bag, bar, worn.
    /// </summary>
    internal static (float Bag, float Bar, float Worn) SquareSizes => (SlotSize, BarSlotSize, WornSize);

    internal static void Layout(int width, int height)
    {
        CanvasW = width;
        CanvasH = height;
        // Canvases under 960 pixels tall use the tighter Compact sizes everywhere.
        Compact = height < 960;

        var bevel = 3f;
        var frame = 7f;
        WinW = MathF.Min(MaxWindowW, width - 32f);
        WinX = MathF.Floor((width - WinW) / 2);
        // The window starts 40 pixels down, plus a little more on tall screens, and is centred in
        // the room left below that.
        WinY = 40 + (Compact ? 8f : 14f);
        var spare = height - WinY - (Compact ? 10 : 24);
        WinH = MathF.Min(spare, MaxWindowH);
        WinY += MathF.Floor((spare - WinH) / 2);
        var innerInset = frame + (Compact ? 14f : 22f);
        InnerX = WinX + innerInset;
        InnerW = WinW - innerInset * 2;
        PanelGap = Compact ? 10 : 14;
        PanelPad = Compact ? 12 : 16;
        TitleH = Compact ? 22 : 30;
        RowGap = Compact ? 6 : 12;

        HeaderY = WinY + frame + (Compact ? 6 : 8);
        HeaderH = Compact ? 56 : 74;

        StripH = Compact ? 100 : 134;
        StripY = WinY + WinH - frame - (Compact ? 10 : 16) - StripH;
        BodyY = HeaderY + HeaderH + PanelGap;
        BodyH = StripY - PanelGap - BodyY;

        // Three columns: backpack, equipment, character.
        var inner = InnerW - PanelGap * 2;
        BagPanelW = MathF.Floor(inner * 0.42f);
        EquipW = MathF.Floor(inner * 0.2f);
        CharW = inner - BagPanelW - EquipW;
        BagPanelX = InnerX;
        EquipX = BagPanelX + BagPanelW + PanelGap;
        CharX = EquipX + EquipW + PanelGap;

        var pad = PanelPad + bevel;
        var padBottom = BodyY + BodyH - pad;
        TitleY = BodyY + pad;

        // Backpack: filter chips, the grid sized to fit both ways, the purse below.
        FilterH = Compact ? 28 : 38;
        FiltersY = TitleY + TitleH + RowGap;
        PurseH = Compact ? 56 : 108;
        SlotGap = Compact ? 6 : 8;
        var gridTop = FiltersY + FilterH + RowGap + 2;
        var purseGap = Compact ? 8f : 18f;
        var gridRoom = padBottom - PurseH - purseGap - gridTop;
        // RowsShownCap can hide rows below Rows; the grid then scrolls.
        RowsShown = Math.Max(1, Math.Min(Rows, RowsShownCap));
        var byHeight = MathF.Floor((gridRoom - (RowsShown - 1) * SlotGap) / RowsShown);
        var byWidth = MathF.Floor((BagPanelW - pad * 2 - TrackGap - TrackW - (Columns - 1) * SlotGap) / Columns);
        // A square fits both the grid's height and its width, clamped to 36-112. For example, 300
        // pixels of room over 4 rows with gaps of 8 gives floor((300 - 24) / 4) = 69.
        SlotSize = Math.Clamp(MathF.Min(byHeight, byWidth), 36f, 112f);
        // The grid and its track are centred in the panel as one block as wide as the purse.
        BagX = MathF.Floor(BagPanelX + (BagPanelW - PurseW) / 2);
        TrackX = BagX + GridWidth + TrackGap;
        ColumnTop = gridTop;
        PurseY = padBottom - PurseH;

        // Gear column: ARMOUR (four worn pieces), a MOUNT box, TOTAL ARMOUR.
        var columnTop = TitleY + TitleH + RowGap;
        MountBoxH = Compact ? 54 : 96;
        SummaryH = Compact ? 66 : 106;
        var gap = Compact ? 8f : 12f;
        SummaryY = padBottom - SummaryH;
        MountBoxY = SummaryY - gap - MountBoxH;
        ArmourY = columnTop;
        ArmourH = MountBoxY - gap - columnTop;
        ArmourPlate = Compact ? 8 : 12;
        WornGap = Compact ? 6 : 8;
        // The four armour squares and their three gaps share the armour frame, less the plate
        // above and below.
        WornSize = Math.Clamp(MathF.Floor((ArmourH - ArmourPlate * 2 - WornGap * 3) / 4), 32f, 104f);

        // Character column: the attributes at the bottom, the avatar view filling the rest.
        StatsH = StatsHead + StatsLines * StatsRow + (Compact ? 8 : 14);
        StatsTop = padBottom - StatsH;
        ViewY = TitleY + TitleH + RowGap;
        ViewH = MathF.Max(60, StatsTop - RowGap - ViewY);

        // Bottom strip: the info panel, then the hand block with the snack square and the bar.
        var stripPad = Compact ? 10f : 16f;
        InfoX = InnerX;
        InfoW = MathF.Floor(InnerW * 0.265f);
        HandX = InfoX + InfoW + PanelGap;
        HandW = InnerW - InfoW - PanelGap;

        // Bar squares match the bag squares but must fit the strip's height less padding and
        // bevel.
        BarSlotSize = Math.Clamp(MathF.Min(SlotSize, StripH - stripPad * 2 - bevel * 2), 32f, 112f);
        BarSlotGap = Compact ? 6 : 10;

        BarTop = StripY + MathF.Floor((StripH - BarSlotSize) / 2);
        var snackRoom = Compact ? 100f : 128f;
        SnackLeft = HandX + stripPad + bevel;
        SnackW = snackRoom - 4;
        SnackH = MathF.Floor(BarSlotSize * 0.66f);
        SnackTop = BarTop + BarSlotSize - SnackH;
        BarLeft = HandX + stripPad + bevel + snackRoom + (Compact ? 10 : 14);
    }
    private static float StatsRow => Compact ? 28 : 40;
    private static float StatsHead => Compact ? StatsHeadCompact : StatsHeadFull;

    private static float WornSizeOf(EquipSlot slot) => slot == EquipSlot.Mount ? MathF.Min(WornSize, MountBoxH - ArmourPlate * 2) : WornSize;

    /// <summary>
    /// The origin of a worn square - where its drawn plate starts.
    /// </summary>
    internal static Vector2 WornSlotOrigin(EquipSlot slot)
    {
        var size = WornSizeOf(slot);
        if (slot == EquipSlot.Mount)
            return new(EquipX + PanelPad + 3f + ArmourPlate, MountBoxY + (MountBoxH - size) / 2);
        // A slot not among the four armour slots falls back to index 0, the head square's place.
        var index = Math.Max(0, Array.IndexOf(Wearable, slot));
        return new(MathF.Floor(EquipX + (EquipW - WornSize) / 2),
            ArmourY + ArmourPlate + index * (WornSize + WornGap));
    }

    /// <summary>
    /// Where a worn square is, for a test to aim a mouse at it.
    /// </summary>
    internal static Vector2 WornSlotCentre(EquipSlot slot)
    {
        var size = WornSizeOf(slot);
        return WornSlotOrigin(slot) + new Vector2(size / 2f, size / 2f);
    }

    /// <summary>
    /// The worn square at a point, using the same origins the draw uses.
    /// </summary>
    internal static EquipSlot? WornSlotAt(Vector2 at)
    {
        foreach (var slot in new[] { EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet, EquipSlot.Mount })
        {
            var origin = WornSlotOrigin(slot);
            var size = WornSizeOf(slot);
            if (at.X >= origin.X && at.X <= origin.X + size && at.Y >= origin.Y && at.Y <= origin.Y + size)
                return slot;
        }
        return null;
    }

    /// <summary>Whether a point is over the equipment column at all.</summary>
    internal static bool OverWorn(Vector2 at) =>
        at.X >= EquipX && at.X <= EquipX + EquipW && at.Y >= BodyY && at.Y <= BodyY + BodyH;

    public void Draw(int width, int height, Player player)
    {
        // Layout runs every frame before anything else, because the layout statics and the
        // hit-tests read what the last Layout measured.
        Layout(width, height);
        _w.Dimmer(width, height);

        // The combine dialog only stands while both pieces are still where they were.
        if (_combining is { } combining && !BladesStillThere(player, combining))
        {
            ReleaseSelectionOf(player, combining);
            _combining = null;
            Say("THE BLADES MOVED - NOTHING COMBINED");
        }

        // The selected item may have left: back to no selection.
        if (_selected is not null && !StillValid(player))
            Reset();

        // A split pending on a stack that has gone or is no longer a stack is dropped.
        if (_splitting is not null && (!player.Inventory.Contains(_splitting) || _splitting.Count < 2))
        {
            _splitting = null;
            _splitFailed = false;
        }

        // The window's edge turns red while a release would drop the dragged item.
        var dropping = _dragging && _dragFrom >= 0 && _dragItem is { } carried && !OverSnack(_w.Mouse)
            && ReleaseWouldDrop(player, carried, _w.Mouse);
        CharacterTheme.WindowFrame(_w.Ui, WinX, WinY, WinW, WinH);
        if (dropping)
            _w.Ui.RectOutline(WinX, WinY, WinW, WinH, 3f, Widgets.DangerText);

        DrawHeader(player);
        DrawBackpack(player);
        DrawEquipment(player);
        DrawCharacter(player);
        DrawInfo(player);
        DrawHotbar(player);
        if (TeachesShield)
            DrawShieldLesson(player);
        else if (FoodLesson)
            DrawFoodLesson(player);
        DrawNotice(width, height);

        // Place the hover card and its preview well beside it, kept on screen.
        _hoverWell = null;
        _cardShown = null;
        if (_hovered is { } hovered && !BoxUp)
        {
            var wears = WearWarning(player, hovered.Item);
            var (cardX, cardY, cardW, _) = ItemCard.Place(hovered.Item, hovered.X, hovered.Y, width, height, wears);
            var previewX = cardX + cardW + 8;
            if (previewX + HoverPreviewSize > width - 4)
                previewX = Math.Max(4, hovered.X - SlotSize - 6 - 8 - HoverPreviewSize);
            var previewY = Math.Clamp(cardY, 4, MathF.Max(4, height - HoverPreviewSize - 4));
            _cardShown = (hovered.Item, hovered.X, hovered.Y, width, height, wears);
            _hoverWell = (hovered.Item, previewX, previewY, HoverPreviewSize, HoverPreviewSize);
        }
        _hovered = null;

        // The ghost and the dialogs are drawn last, so they sit over every panel.
        DrawDragGhost(player);

        if (_splitting is not null)
            DrawSplitDialog(width, height, player);
        if (_combining is not null)
            DrawCombineDialog(width, height, player);
    }

    private bool ReleaseWouldDrop(Player player, ItemDefinition item, Vector2 at)
    {
        var underPointer = UnderPointer(player, at);
        var outcome = OutcomeOf(item, at, HotbarAt(at) >= 0, OverGrid(at), underPointer);
        if (FoodLesson)
        {
            var barTarget = HotbarAt(at);
            outcome = LessonOutcome(outcome, barTarget >= 0 && player.Hotbar[barTarget] is not null);
        }
        return outcome == DragOutcome.Drop;
    }

    /// <summary>
    /// Scrolls the bag list by wheel notches - returns false when the wheel
    /// should keep scrolling the game instead.
    /// </summary>
    public bool OnScroll(float wheel)
    {
        if (BoxUp || RowsShown >= Rows)
            return false;
        // Wheel up, a positive value, scrolls one row toward the top; only the sign counts, so one
        // notch is one row.
        _scrollRow = Math.Clamp(_scrollRow - Math.Sign(wheel), 0, Rows - RowsShown);
        return true;
    }

    // Column heading: the title on the left, a muted note on the right. Both shrink
    // until they fit the width.
    private void Heading(float x, float y, float w, string left, string right = "", Vector4? rightColour = null)
    {
        var scale = Compact ? 2 : 3;
        var smallScale = 2;
        // The title gives way first, down to scale 2, then the note down to scale 1; after that
        // the text may overflow.
        while (right.Length > 0 && BitmapFont.Measure(left, scale) + 12 + BitmapFont.Measure(right, smallScale) > w)
        {
            if (scale > 2) scale--;
            else if (smallScale > 1) smallScale--;
            else
                break;
        }
        _w.Label(x, y + (TitleH - 7 * scale) / 2, scale, left, CharacterTheme.Text);
        if (right.Length > 0)
            _w.LabelRight(x + w, y + (TitleH - 7 * smallScale) / 2, smallScale, right, rightColour ?? CharacterTheme.Muted);
    }

    // One item square - the gear, the grid cells and the hotbar all draw here.
    private void DrawSlot(float x, float y, float size, bool selected, bool hover, Rarity? rarity = null)
        => DrawWell(x, y, size, size, selected, hover, rarity);

    /// <summary>
    /// Any item well - square or wide.
    /// </summary>
    private void DrawWell(float x, float y, float w, float h, bool selected, bool hover, Rarity? rarity = null)
    {
        CharacterTheme.Recess(_w.Ui, x, y, w, h, selected ? CharacterTheme.SelectedFill : CharacterTheme.PanelDeep, 2f);
        // A rarity above common rings the well.
        if (rarity is { } tier && tier != Rarity.Common)
            _w.Ui.RectOutline(x + 3, y + 3, w - 6, h - 6, 1f, Widgets.Fade(tier.Colour(), 0.85f));
        if (hover && !selected)
            _w.Ui.Rect(x, y, w, h, CharacterTheme.Hover);
        if (selected)
            _w.Ui.RectOutline(x, y, w, h, 2f, CharacterTheme.Gold);
    }

    /// <summary>Where an item's icon goes inside a square - inset on every side, optionally dropped.</summary>
    internal static (float X, float Y, float Size) IconBox(float x, float y, float size, float dropBy = 0f)
    {
        var inset = MathF.Floor(size * 0.07f);
        return (x + inset, y + inset + dropBy, size - inset * 2);
    }

    internal static (float X, float Y, float Size) BarIconBox(float x, float y, float size) =>
        IconBox(x, y, size, MathF.Floor(size * 0.03f));

    // A stack count in the square's bottom right corner, with a shadow.
    private void DrawCount(float x, float y, float size, string count, Vector4 colour)
    {
        var (scale, text) = Widgets.Fit(count, size - 8, size >= 70 ? 2 : 1, 1);
        var right = x + size - 6;
        var top = y + size - 6 - 7 * scale;
        _w.LabelRight(right + scale, top + scale, scale, text, new Vector4(0f, 0f, 0f, 0.8f));
        _w.LabelRight(right, top, scale, text, colour);
    }

    // The green mark on an item that would be better than what is worn.
    private void DrawUpgradePip(float x, float y, float size)
    {
        var pip = MathF.Max(8, MathF.Floor(size * 0.095f));
        _w.Ui.Rect(x + size - pip - 4, y + 4, pip, pip, CharacterTheme.Green);
        _w.Ui.RectOutline(x + size - pip - 4, y + 4, pip, pip, 1f, CharacterTheme.EdgeDark);
    }

    private void WarmButton(float x, float y, float w, float h, string label, Action action, bool enabled = true, bool gold = false, bool danger = false)
    {
        var hot = enabled && _w.Hovered(x, y, w, h);
        if (gold && enabled)
            CharacterTheme.GoldButton(_w.Ui, x, y, w, h, hot);
        else
            CharacterTheme.Raised(_w.Ui, x, y, w, h, hot ? CharacterTheme.SelectedFill : CharacterTheme.Panel, 2f);
        var ink = !enabled ? CharacterTheme.Future : gold ? CharacterTheme.GoldInk : danger ? Widgets.DangerText : CharacterTheme.Text;
        var (scale, text) = Widgets.Fit(label, w - 12, 2, 1);
        _w.LabelCentred(x + w / 2f, y + (h - 7 * scale) / 2f, scale, text, ink);
        if (!enabled)
            return;
        Widgets.ButtonSeen?.Invoke(label, x, y, w, h);
        _w.Hot(x, y, w, h, action);
    }

    // The header: the title on the left, the level and the experience bar on the right.
    private void DrawHeader(Player player)
    {
        var x = InnerX;
        var y = HeaderY;
        var w = InnerW;
        var h = HeaderH;
        CharacterTheme.Raised(_w.Ui, x, y, w, h, null, 3f);
        var titleScale = Compact ? 4 : 5;
        _w.Label(x + 26, y + (h - 7 * titleScale) / 2f, titleScale, "INVENTORY", CharacterTheme.Text);

        var barW = Compact ? 220f : 290f;
        var barH = Compact ? 12f : 16f;
        var barX = x + w - 28 - barW;
        var barY = y + h - (Compact ? 17f : 24f);
        var progress = player.IsMaxLevel || player.ExperienceForNextLevel <= 0
            ? 1f
            : Math.Clamp((float)player.Experience / player.ExperienceForNextLevel, 0f, 1f);
        _w.Ui.Rect(barX, barY, barW, barH, CharacterTheme.PanelDeep);
        _w.Ui.RectOutline(barX, barY, barW, barH, 2f, CharacterTheme.Edge);
        if (progress > 0f)
            _w.Ui.Rect(barX + 2, barY + 2, (barW - 4) * progress, barH - 4, CharacterTheme.Gold);
        _w.LabelRight(barX + barW, y + (Compact ? 7 : 12), 2,
            player.IsMaxLevel ? "MAX LEVEL" : $"{player.Experience:N0} / {player.ExperienceForNextLevel:N0} XP", CharacterTheme.Text);

        var level = player.Level.ToString();
        var levelScale = Compact ? 4 : 5;
        var captionScale = Compact ? 2 : 3;
        var levelX = barX - 28 - BitmapFont.Measure(level, levelScale);
        _w.Label(levelX, y + (h - 7 * levelScale) / 2f, levelScale, level, CharacterTheme.Gold);
        _w.Label(levelX - 18 - BitmapFont.Measure("LEVEL", captionScale), y + (h - 7 * captionScale) / 2f, captionScale, "LEVEL", CharacterTheme.Text);
    }

    private void DrawBackpack(Player player)
    {
        CharacterTheme.Raised(_w.Ui, BagPanelX, BodyY, BagPanelW, BodyH, null, 3f);
        var pad = PanelPad + 3f;
        var left = BagPanelX + pad;
        var right = BagPanelX + BagPanelW - pad;
        var sortW = Compact ? 78f : 112f;
        var sortH = Compact ? 26f : 38f;
        var sortX = right - sortW;
        var sortY = TitleY + (TitleH - sortH) / 2f;
        WarmButton(sortX, sortY, sortW, sortH, "SORT", () =>
        {
            // The sort request is reported before the local sort runs.
            Report?.Invoke(BagRequests.SortOf());
            BagRequests.Sort(player);
        });
        Heading(left, TitleY, sortX - 14 - left, "BACKPACK", $"{player.Inventory.Count} / 24");
        DrawFilters(player, left, right - left);

        _gridX = BagX;
        _gridY = ColumnTop;
        _gridKnown = true;

        // Which bag cell each drawn square shows - all of them in order, or the matches packed together.
        Array.Fill(_cells, -1);
        if (_filter is null)
        {
            for (var i = 0; i < 24; i++)
                _cells[i] = i;
        }
        else
        {
            // Under a filter, matching items are packed from the first square in bag order, and
            // the squares after them hold -1.
            for (int packed = 0, cell = 0; cell < 24 && packed < _cells.Length; cell++)
                if (player.Inventory.At(cell) is { } candidate && Matches(candidate))
                    _cells[packed++] = cell;
        }
        // The clamp runs after the squares are filled, so a scroll row left from another filter
        // stays in range.
        _scrollRow = Math.Clamp(_scrollRow, 0, Math.Max(0, Rows - RowsShown));

        for (var row = 0; row < RowsShown; row++)
        {
            for (var column = 0; column < Columns; column++)
            {
                var shown = (row + _scrollRow) * Columns + column;
                if (shown >= _cells.Length)
                    continue;
                var x = BagX + column * SlotPitch;
                var y = ColumnTop + row * SlotPitch;
                var cell = _cells[shown];
                var item = cell >= 0 ? player.Inventory.At(cell) : null;
                var selected = item is not null && !_selectedIsWorn && ReferenceEquals(item, _selected);
                var hot = _w.Hovered(x, y, SlotSize, SlotSize);
                // A lifted square keeps its icon but is dimmed while its item is being dragged.
                var lifted = _dragging && _dragFromBar < 0 && cell >= 0 && cell == _dragFrom;
                if (hot && item is not null)
                    _hovered = (item, x + SlotSize + 6, y);
                DrawSlot(x, y, SlotSize, selected, hot, item?.Rarity);
                if (item is null)
                    continue;

                var (iconX, iconY, iconSize) = IconBox(x, y, SlotSize);
                ItemIcon.Draw(_w.Ui, iconX, iconY, iconSize, item);
                if (lifted)
                    _w.Ui.Rect(x + 1, y + 1, SlotSize - 2, SlotSize - 2, Widgets.Fade(CharacterTheme.Panel, 0.6f));
                MarkCombinePartner(x, y, SlotSize, item);
                if (EntityManager.IsUpgrade(item, player.Equipment.Get(Inventory.SlotOf(item))))
                    DrawUpgradePip(x, y, SlotSize);
                if (item.Stackable)
                    DrawCount(x, y, SlotSize, item.Count.ToString(), CharacterTheme.Text);

                var captured = item;
                _w.Hot(x, y, SlotSize, SlotSize, () =>
                {
                    _selected = captured;
                    _selectedIsWorn = false;
                });
                if (!BoxUp)
                {
                    // The lesson turns off separating and eating, but not equipping.
                    Action<ItemDefinition>? separate = FoodLesson ? null : pair => SeparatePressed(player, pair);
                    var press = GridSlotRightPress(captured, EquipRequested, FoodLesson ? null : EatRequested, separate);
                    if (press is not null)
                        _w.HotRight(x, y, SlotSize, SlotSize, press);
                }
                // Ctrl-click opens the split for a stack of two or more, starting at half: 7 gives
                // 3.
                if (item.Stackable && item.Count > 1 && !FoodLesson && !BoxUp)
                    _w.HotCtrl(x, y, SlotSize, SlotSize, () =>
                    {
                        _splitting = captured;
                        _splitAmount = captured.Count / 2;
                        _splitFailed = false;
                    });
            }
        }
        DrawScrollTrack();
        DrawPurse(player);
    }

    private void DrawScrollTrack()
    {
        var height = GridHeight;
        CharacterTheme.Recess(_w.Ui, TrackX, ColumnTop, TrackW, height, CharacterTheme.PanelDeep, 1f);
        // The thumb's share is RowsShown / Rows, kept between 0.1 and 1, and is never shorter than
        // 24 pixels.
        var share = Math.Clamp((float)RowsShown / Math.Max(1, Rows), 0.1f, 1f);
        var thumb = MathF.Max(24, (height - 2) * share);
        var travel = height - 2 - thumb;
        // At _scrollRow 0 the thumb is at the top; at Rows - RowsShown it is at the bottom.
        var offset = Rows > RowsShown ? travel * _scrollRow / (Rows - RowsShown) : 0f;
        _w.Ui.Rect(TrackX + 1, ColumnTop + 1 + offset, TrackW - 2, thumb, CharacterTheme.EdgeLight);
    }

    // How many bag items the current filter lets through.
    private int Shown(Player player)
    {
        var count = 0;
        for (var cell = 0; cell < 24; cell++)
            if (player.Inventory.At(cell) is { } item && Matches(item))
                count++;
        return count;
    }

    private bool Matches(ItemDefinition item) => _filter switch
    {
        null => true,
        ItemCategory.Asset => item.Category is ItemCategory.Asset or ItemCategory.Asset,
        var only => item.Category == only
    };

    /// <summary>Where a filter chip is drawn, for a test to aim at it.</summary>
    internal static Vector2? FilterChipCentre(ItemCategory? only)
    {
        var pad = PanelPad + 3f;
        var widths = ChipPlan(BagPanelW - pad * 2).Widths;
        var x = BagPanelX + pad;
        for (var i = 0; i < FilterChips.Length; i++)
        {
            if (FilterChips[i].Only == only)
                return new Vector2(x + widths[i] / 2f, FiltersY + FilterH / 2f);
            x += widths[i] + ChipGap;
        }
        return null;
    }

    internal static float FilterRoom => BagPanelW - (PanelPad + 3f) * 2;
    internal static (float X, float Y, float Size, float Gap) BarLayout => (BarLeft, BarTop, BarSlotSize, BarSlotGap);

    /// <summary>Where SORT sits.</summary>
    internal static Vector2 SortCentre => new(BagPanelX + BagPanelW - PanelPad - 3f - (Compact ? 39f : 56f), TitleY + TitleH / 2);

    internal ItemCategory? FilterForChecks => _filter;
    internal ItemDefinition? SelectedForChecks => _selected;
    internal bool SelectedIsWornForChecks => _selectedIsWorn;

    /// <summary>
    /// How the chips are laid out across `room`, drawn and measured by the same
    /// code. Tried in order: large with icons, large without, small with, small
    /// without - the last always taken. Spare width is shared out evenly.
    /// </summary>
    internal static (int Scale, bool Icons, float[] Widths) ChipPlan(float room)
    {
        foreach (var (scale, icons) in new[] { (2, true), (2, false), (1, true), (1, false) })
        {
            var widths = new float[FilterChips.Length];
            var needed = ChipGap * (FilterChips.Length - 1);
            for (var i = 0; i < FilterChips.Length; i++)
            {
                // Subtracting the scale removes the spacing after the last glyph from the measured
                // width.
                widths[i] = ChipPad * 2 + (icons ? ChipIcon + ChipIconGap : 0) + BitmapFont.Measure(FilterChips[i].Label, scale) - scale;
                needed += widths[i];
            }
            // The last plan is taken even if it overflows, so the loop always returns; the throw
            // after it is never reached.
            if (needed <= room || (scale == 1 && !icons))
            {
                // Spare room is shared evenly and each width is floored, so the chips may fall a
                // few pixels short of the full room.
                var grow = MathF.Max(0, room - needed) / FilterChips.Length;
                for (var i = 0; i < widths.Length; i++)
                    widths[i] = MathF.Floor(widths[i] + grow);
                return (scale, icons, widths);
            }
        }
        throw new InvalidOperationException("unreachable: the last plan always returns");
    }

    private void DrawFilters(Player player, float left, float room)
    {
        var (scale, icons, widths) = ChipPlan(room);

        var x = left;
        for (var i = 0; i < FilterChips.Length; i++)
        {
            var (label, only, mark) = FilterChips[i];
            var w = widths[i];
            var active = _filter == only;
            var hot = _w.Hovered(x, FiltersY, w, FilterH);
            if (active)
                CharacterTheme.GoldButton(_w.Ui, x, FiltersY, w, FilterH, hot);
            else
            {
                CharacterTheme.Recess(_w.Ui, x, FiltersY, w, FilterH, CharacterTheme.PanelDeep, 2f);
                if (hot)
                    _w.Ui.Rect(x, FiltersY, w, FilterH, CharacterTheme.Hover);
            }
            var colour = active ? CharacterTheme.GoldInk : hot ? CharacterTheme.Text : CharacterTheme.Muted;
            // Icon and label sit centred as one unit in the chip.
            var textW = BitmapFont.Measure(label, scale) - scale + (icons ? ChipIcon + ChipIconGap : 0);
            var content = x + MathF.Floor((w - textW) / 2);
            if (icons)
            {
                Icons.Draw(_w.Ui, mark, content, FiltersY + (FilterH - ChipIcon) / 2, ChipIcon, colour);
                content += ChipIcon + ChipIconGap;
            }
            _w.Label(content, FiltersY + (FilterH - 7 * scale) / 2, scale, label, colour);
            var captured = only;
            _w.Hot(x, FiltersY, w, FilterH, () => _filter = captured);
            x += w + ChipGap;
        }

        if (_filter is not null)
        {
            var shown = Shown(player);
            var note = $"{shown} OF {player.Inventory.Count} SHOWN - PRESS ALL TO SEE EVERYTHING";
            var (noteScale, line) = Widgets.Fit(note, room, 1, 1);
            _w.Label(left, FiltersY + FilterH + 4, noteScale, line, Widgets.WarnText);
        }
    }

    /// <summary>The purse at the foot of the backpack - a caption, the coin and the count.
    /// Right-click drops a coin.</summary>
    private void DrawPurse(Player player)
    {
        CharacterTheme.Recess(_w.Ui, BagX, PurseY, PurseW, PurseH);
        var hot = _w.Hovered(BagX, PurseY, PurseW, PurseH);
        const int smallScale = 2;
        var pad = Compact ? 10f : 16f;
        _w.Label(BagX + pad, PurseY + (Compact ? 6 : 10), smallScale, "PURSE", CharacterTheme.Muted);
        var amount = player.Coins.ToString();
        var coin = Compact ? 24f : 48f;
        var readScale = Compact ? 3 : 5;
        Icons.Draw(_w.Ui, Icon.Coin, BagX + pad, PurseY + PurseH - coin - (Compact ? 6 : 12), coin, CharacterTheme.Gold);
        _w.Label(BagX + pad + coin + (Compact ? 10 : 16), PurseY + PurseH - coin / 2 - 7 * readScale / 2f - (Compact ? 6 : 12),
            readScale, amount, CharacterTheme.Gold);
        if (hot && player.Coins > 0)
            _w.LabelRight(BagX + PurseW - pad, PurseY + (Compact ? 6 : 10) + 2, 1, "RIGHT-CLICK TO DROP COIN", CharacterTheme.Muted);
        if (player.Coins > 0 && !BoxUp)
            _w.HotRight(BagX, PurseY, PurseW, PurseH, () => DropCoinRequested?.Invoke());
    }

    /// <summary>
    /// The equipment column: the ARMOUR frame with the four armour slots, the
    /// MOUNT box below it, and the running total under that.
    /// </summary>
    private void DrawEquipment(Player player)
    {
        CharacterTheme.Raised(_w.Ui, EquipX, BodyY, EquipW, BodyH, null, 3f);

        var pad = PanelPad + 3f;
        var left = EquipX + pad;
        var width = EquipW - pad * 2;
        Heading(left, TitleY, width, "EQUIPMENT", $"{player.Equipment.Worn.Count(x => x.Item2 is not null)} / 5");

        CharacterTheme.Recess(_w.Ui, left, ArmourY, width, ArmourH);
        var rows = WornRows(player).ToDictionary(r => r.Slot);
        // One label scale and one value scale for all four rows, the largest that fits each.
        var labelRoom = WornSlotOrigin(EquipSlot.Head).X - 8 - (left + 10);
        var valueRoom = left + width - 10 - (WornSlotOrigin(EquipSlot.Head).X + WornSize + 8);
        // One scale serves all four rows: the smallest that any slot name needs.
        var labelScale = Wearable.Min(slot => Widgets.Fit(slot.DisplayName().ToUpperInvariant(), labelRoom, 2, 1).Item1);
        var valueScale = Widgets.Fit("+99 ARM", valueRoom, 2, 1).Item1;
        foreach (var slot in Wearable)
            DrawArmourSlot(rows[slot], left, width, labelScale, valueScale);

        CharacterTheme.Recess(_w.Ui, left, MountBoxY, width, MountBoxH);
        DrawMountSlot(rows[EquipSlot.Mount], left, width);

        DrawTotalArmour(left, SummaryY, width, SummaryH, player);
    }

    private void DrawArmourSlot(WornRow row, float plateLeft, float plateWidth, int labelScale, int valueScale)
    {
        var item = row.Item;
        var slot = WornSlotOrigin(row.Slot);
        var size = WornSize;
        var selected = item is not null && _selectedIsWorn && ReferenceEquals(item, _selected);
        var hot = _w.Hovered(slot.X, slot.Y, size, size);
        if (hot && item is not null)
            _hovered = (item, EquipX + EquipW + 6, slot.Y);
        DrawSlot(slot.X, slot.Y, size, selected, hot, item?.Rarity);
        if (item is not null)
        {
            var (iconX, iconY, iconSize) = IconBox(slot.X, slot.Y, size);
            ItemIcon.Draw(_w.Ui, iconX, iconY, iconSize, item);
        }

        // The slot's name on the left and its armour value on the right, both centred on the square.
        var labelRoom = slot.X - 8 - (plateLeft + 10);
        var (_, label) = Widgets.Fit(row.Slot.DisplayName().ToUpperInvariant(), labelRoom, labelScale, 1);
        _w.Label(plateLeft + 10, slot.Y + (size - 7 * labelScale) / 2, labelScale, label, item is null ? CharacterTheme.Muted : CharacterTheme.Text);
        var valueText = item is null ? "BARE" : $"+{item.Stat(StatKind.Armour):F0} ARM";
        var valueRoom = plateLeft + plateWidth - 10f - (slot.X + size + 8);
        var (valueFit, value) = Widgets.Fit(valueText, valueRoom, valueScale, 1);
        _w.LabelRight(plateLeft + plateWidth - 10, slot.Y + (size - 7 * valueFit) / 2, valueFit,
            value, item is null ? Widgets.WarnText : CharacterTheme.Text);

        if (item is null)
            return; // nothing worn - nothing to select or take off.
        var packed = WornSlotPress(row, (chosen, worn) => (_selected, _selectedIsWorn) = (chosen, worn));
        if (packed is not null)
            _w.Hot(slot.X, slot.Y, size, size, packed);
        if (!BoxUp)
        {
            var slotUnequip = WornSlotRightPress(row.Slot, UnequipRequested);
            if (slotUnequip is not null)
                _w.HotRight(slot.X, slot.Y, size, size, slotUnequip);
        }
    }

    // The mount's square, with its name and what is mounted beside it.
    private void DrawMountSlot(WornRow row, float boxLeft, float boxWidth)
    {
        var item = row.Item;
        var plate = WornSlotOrigin(EquipSlot.Mount);
        var size = WornSizeOf(EquipSlot.Mount);
        var x = plate.X;
        var y = plate.Y;

        var selected = item is not null && _selectedIsWorn && ReferenceEquals(item, _selected);
        var hot = _w.Hovered(x, y, size, size);
        if (hot && item is not null)
            _hovered = (item, EquipX + EquipW + 6, plate.Y);
        if (item is null)
            CharacterTheme.Recess(_w.Ui, x, y, size, size, CharacterTheme.PanelDeep, 2f);
        else
        {
            DrawSlot(x, y, size, selected, hot, item.Rarity);
            var (iconX, iconY, iconSize) = IconBox(x, y, size);
            ItemIcon.Draw(_w.Ui, iconX, iconY, iconSize, item);
        }

        var right = plate.X + size + (Compact ? 8 : 16);
        var room = boxLeft + boxWidth - 8 - right;
        var (labelScale, label) = Widgets.Fit("MOUNT", room, 2, 1);
        _w.Label(right, plate.Y + size / 2 - 7 * labelScale - 2, labelScale, label, CharacterTheme.Text);
        if (row.Lines.Count > 1)
        {
            var (detailScale, detail) = Widgets.Fit(row.Lines[1], room, 2, 1);
            _w.Label(right, plate.Y + size / 2 + 4, detailScale, detail,
                item is null ? CharacterTheme.Future : item.Rarity.Colour());
        }

        if (item is null)
            return; // nothing mounted - nothing to select or take off.
        var packed = WornSlotPress(row, (chosen, worn) => (_selected, _selectedIsWorn) = (chosen, worn));
        if (packed is not null)
            _w.Hot(plate.X, plate.Y, size, size, packed);
        if (!BoxUp)
        {
            var mountUnequip = WornSlotRightPress(row.Slot, UnequipRequested);
            if (mountUnequip is not null)
                _w.HotRight(plate.X, plate.Y, size, size, mountUnequip);
        }
    }

    private void DrawTotalArmour(float x, float y, float w, float h, Player player)
    {
        // The total armour, the damage it mitigates, and how much of the set is worn.
        CharacterTheme.Recess(_w.Ui, x, y, w, h);
        var pad = Compact ? 8f : 14f;
        var captionScale = Compact ? 1 : 2;
        _w.Label(x + pad, y + (Compact ? 6 : 10), captionScale, "TOTAL ARMOUR", CharacterTheme.Muted);
        var valueScale = Compact ? 3 : 5;
        var total = player.Equipment.Totals[StatKind.Armour];
        var valueText = $"{total:F0}";
        _w.Label(x + pad, y + h - pad - 7 * valueScale, valueScale, valueText, CharacterTheme.Text);
        // The bar starts at least 40 pixels past the value, so a one-digit total does not shift
        // it.
        var barLeft = x + pad + MathF.Max(BitmapFont.Measure(valueText, valueScale), 40) + 14;
        var barRight = x + w - pad;
        var barWidth = MathF.Max(40, barRight - barLeft);

        var mitigatedPercent = ArmourMitigatedPercent(total);
        var percentText = $"{mitigatedPercent:F0}%";
        var percentScale = Compact ? 2 : 3;
        var lineY = y + (Compact ? 16 : 34);
        _w.Label(barLeft, lineY, percentScale, percentText,
            mitigatedPercent > 0 ? CharacterTheme.Gold : CharacterTheme.Muted);
        var room = barRight - (barLeft + BitmapFont.Measure(percentText, percentScale) + 8);
        var mitigatedLabel = BitmapFont.Measure("DAMAGE MITIGATED", 1) <= room ? "DAMAGE MITIGATED" : "MITIGATED";
        _w.LabelRight(barRight, lineY + (7 * percentScale - 7) / 2f, 1, mitigatedLabel, CharacterTheme.Muted);

        var pieces = Wearable.Count(slot => player.Equipment.Get(slot) is not null);
        var coverage = pieces < Wearable.Length
            ? Wearable.First(slot => player.Equipment.Get(slot) is null).DisplayName().ToUpperInvariant() + " BARE"
            : "FULLY ARMOURED";
        var coverageColour = pieces < Wearable.Length ? Widgets.WarnText : CharacterTheme.Green;
        var (coverageScale, coverageReport) = Widgets.Fit(coverage, barWidth, 1, 1);
        _w.LabelRight(barRight, y + (Compact ? 33 : 60), coverageScale, coverageReport, coverageColour);
        var barHeight = Compact ? 6f : 8f;
        var barY = y + (Compact ? 42f : 72f);
        _w.Ui.Rect(barLeft, barY, barWidth, barHeight, CharacterTheme.PanelDeep);
        _w.Ui.RectOutline(barLeft, barY, barWidth, barHeight, 1f, CharacterTheme.Edge);
        _w.Ui.Rect(barLeft + 1, barY + 1, (barWidth - 2) * pieces / Wearable.Length, barHeight - 2f, CharacterTheme.Green);
        // Integer division: 3 of 4 pieces shows 75%, 1 of 3 would show 33%.
        var (rateScale, rateLine) = Widgets.Fit($"{pieces * 100 / Wearable.Length}% COVERED", barWidth, 1, 1);
        _w.LabelRight(barRight, barY + barHeight + 4, rateScale, rateLine, CharacterTheme.Muted);
    }

    /// <summary>
    /// The damage mitigated by the given armour, in percent: armour over armour plus
    /// the combat constant, capped at the combat's mitigation cap.
    /// </summary>
    internal static float ArmourMitigatedPercent(float armour)
    {
        var combat = CombatTuning.Current;
        // The constant is floored at 1, so a zero constant cannot give 0/0 at zero armour. With a
        // constant of 100, 50 armour mitigates 50 / 150, about 33%, before the cap.
        var constant = MathF.Max(1, combat.ArmourConstant);
        var fraction = armour <= 0 ? 0 : armour / (constant + armour);
        return MathF.Min(fraction, combat.MitigationCap) * 100;
    }

    // The avatar view's inner rectangle, recorded by the last Draw so the game can draw
    // the figure into it.
    private (float X, float Y, float W, float H) _avatarWell;
    private bool _avatarKnown;

    /// <summary>
    /// Where the game should draw the character figure - false while a dialog or a
    /// lesson card is up.
    /// </summary>
    public bool TryAvatarWell(out (float X, float Y, float W, float H) well)
    {
        well = _avatarWell;
        return _avatarKnown && !BoxUp && _lessonCard is null;
    }

    // The character column: the avatar view on top, the attributes beneath it.
    private void DrawCharacter(Player player)
    {
        CharacterTheme.Raised(_w.Ui, CharX, BodyY, CharW, BodyH, null, 3f);

        var pad = PanelPad + 3f;
        var left = CharX + pad;
        var width = CharW - pad * 2;
        Heading(left, TitleY, width, "CHARACTER");

        CharacterTheme.Recess(_w.Ui, left, ViewY, width, ViewH);
        const float doll = 3f;
        _avatarWell = (left + doll, ViewY + doll, width - doll * 2, ViewH - doll * 2);
        _avatarKnown = true;
        DrawAttributes(left, width, player);
    }

    // The attribute rows in two columns: icon, name, bar, value.
    private void DrawAttributes(float x, float width, Player player)
    {
        CharacterTheme.Recess(_w.Ui, x, StatsTop, width, StatsH);
        _w.Label(x + 14, StatsTop + (StatsHead - 14) / 2 + 2, 2, "ATTRIBUTES", CharacterTheme.Muted);

        var rows = CharacterRows(player);
        var columnGap = Compact ? 12f : 20f;
        var inset = 14f;
        var col = (width - inset * 2 - columnGap) / 2;
        var nameScale = Compact ? 1 : 2;

        // The bar starts past the icon and the widest name.
        var nameWidth = rows.Max(r => BitmapFont.Measure(r.Label, nameScale)) - nameScale;
        // 24 is the icon and 8 the gap after it; the bar starts 14 past the widest name.
        var barX = 24f + 8f + nameWidth + 14;

        // Values read at 2x when the bars keep enough room; otherwise they drop to 1x.
        var valueScale = 2;
        var valueWidths = new float[2];
        while (true)
        {
            for (var half = 0; half < 2; half++)
                valueWidths[half] = rows.Where((_, i) => i % 2 == half).Max(r => BitmapFont.Measure(r.Value, valueScale)) - valueScale;
            // Values drop to scale 1 only when scale 2 would leave either column's bar under 36
            // pixels.
            if (valueScale == 1 || col - barX - 10 - valueWidths.Max() >= 36)
                break;
            valueScale = 1;
        }

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var side = i % 2;
            var line = i / 2;
            var ox = x + inset + side * (col + columnGap);
            var centre = StatsTop + StatsHead + line * StatsRow + StatsRow / 2;
            Icons.Draw(_w.Ui, row.Mark, ox, centre - 12, 24, row.Vital ? CharacterTheme.Green : CharacterTheme.Muted);
            var (nameFit, name) = Widgets.Fit(row.Label, nameWidth + 2, nameScale, 1);
            _w.Label(ox + 24 + 8, centre - 7 * nameFit / 2f, nameFit, name, CharacterTheme.Text);
            var trackX = ox + barX;
            var trackY = centre - 5;
            var trackW = MathF.Max(16, col - barX - 10 - valueWidths[side]);
            _w.Ui.Rect(trackX, trackY, trackW, 10, CharacterTheme.PanelDeep);
            _w.Ui.RectOutline(trackX, trackY, trackW, 10, 1f, CharacterTheme.Edge);
            var fill = Math.Clamp(row.Fraction, 0f, 1f);
            if (fill > 0f)
                _w.Ui.Rect(trackX + 1, trackY + 1, (trackW - 2) * fill, 8, row.Vital ? CharacterTheme.Green : CharacterTheme.Future);
            _w.LabelRight(ox + col, centre - 7 * valueScale / 2f, valueScale, row.Value, CharacterTheme.Text);
        }
    }

    /// <summary>
    /// The item card's lines as plain text, without the marked hints; what the item itself does
    /// is marked on the card too, and stays.
    /// </summary>
    internal static List<string> Describe(ItemDefinition item)
    {
        var lines = new List<string>();
        var does = ItemFacts.Special(item).Select(special => "* " + special).ToHashSet();
        foreach (var (text, _) in ItemCard.Lines(item))
            if (!text.StartsWith('*'))
                lines.Add(text);
            else if (does.Contains(text))
                lines.Add(text[2..]);
        return lines;
    }

    /// <summary>
    /// The description packed into at most `lines` lines of at most `columns`
    /// characters, joined with dashes; a part too long for a line is cut short.
    /// </summary>
    internal static List<string> DescribeLines(ItemDefinition item, int columns, int lines)
    {
        var result = new List<string>();
        var current = "";
        foreach (var part in Describe(item))
        {
            var joined = current.Length == 0 ? part : current + " - " + part;
            if (joined.Length <= columns)
            {
                current = joined;
                continue;
            }
            if (current.Length > 0)
            {
                result.Add(current);
                if (result.Count == lines)
                    return result;
            }
            // A single part longer than a line is cut to columns - 1 characters plus a dot, so it
            // still fits.
            current = part.Length <= columns ? part : part[..Math.Max(1, columns - 1)] + ".";
        }
        if (current.Length > 0 && result.Count < lines)
            result.Add(current);
        return result;
    }

    /// <summary>
    /// Words into at most `lines` lines of at most `columns` characters - never
    /// a word bitten in half where a space allows it.
    /// </summary>
    internal static List<string> WrapWords(string text, int columns, int lines)
    {
        var result = new List<string>();
        var line = text.Trim();
        while (line.Length > 0 && result.Count < lines)
        {
            if (line.Length <= columns)
            {
                result.Add(line);
                break;
            }
            var cut = line.LastIndexOf(' ', columns);
            // With no space to break at, the line is cut hard at the column limit.
            if (cut <= 0)
                cut = columns;
            result.Add(line[..cut].TrimEnd());
            line = line[cut..].TrimStart();
        }
        return result;
    }

    // The info strip: the selected item's name and description with EQUIP / UNEQUIP
    // and DROP, or a hint when nothing is selected.
    private void DrawInfo(Player player)
    {
        CharacterTheme.Raised(_w.Ui, InfoX, StripY, InfoW, StripH, null, 3f);
        var pad = Compact ? 12f : 18f;
        var left = InfoX + pad;
        var width = InfoW - pad * 2;
        var item = _selected;
        if (item is null)
        {
            var (titleScale, title) = Widgets.Fit("SELECT AN ITEM", width, Compact ? 2 : 3, 1);
            _w.Label(left, StripY + (Compact ? 12 : 22), titleScale, title, CharacterTheme.Text);
            var bodyScale = Compact ? 1 : 2;
            var columns = Math.Max(8, (int)(width / BitmapFont.Measure("W", bodyScale)));
            var lineY = StripY + (Compact ? 12 : 22) + 7 * titleScale + (Compact ? 8 : 14);
            foreach (var line in WrapWords("EQUIP, INSPECT OR DROP ITEMS FROM YOUR BACKPACK.", columns, 3))
            {
                _w.Label(left, lineY, bodyScale, line, CharacterTheme.Muted);
                lineY += 7 * bodyScale + 6;
            }
            return;
        }

        var slot = Inventory.SlotOf(item);
        var (nameScale, name) = Widgets.Fit(item.Name.ToUpperInvariant(), width, Compact ? 2 : 3, 1);
        var nameY = StripY + (Compact ? 8 : 14);
        _w.Label(left, nameY, nameScale, name, item.Rarity.Colour());
        var descScale = Compact ? 1 : 2;
        var descColumns = Math.Max(8, (int)(width / BitmapFont.Measure("W", descScale)));
        var descY = nameY + 7 * nameScale + (Compact ? 4 : 8);
        foreach (var line in DescribeLines(item, descColumns, Compact ? 1 : 2))
        {
            _w.Label(left, descY, descScale, line, CharacterTheme.Muted);
            descY += 7 * descScale + 4;
        }

        var buttonH = Compact ? 26f : 36f;
        var buttonY = StripY + StripH - pad * 0.6f - buttonH;
        var buttonW = (width - 10) / 2;
        if (_selectedIsWorn)
        {
            // UNEQUIP stays off for the main hand and for a full bag, since the piece taken off
            // needs a free square.
            var canUnequip = slot != EquipSlot.MainHand && !player.Inventory.IsFull && !FoodLesson;
            WarmButton(left, buttonY, buttonW, buttonH, "UNEQUIP", () => UnequipRequested?.Invoke(slot), canUnequip);
        }
        else
        {
            var canEquip = Equipment.CanEquip(item) && !FoodLesson;
            WarmButton(left, buttonY, buttonW, buttonH, "EQUIP", () => EquipRequested?.Invoke(item), canEquip, gold: true);
        }
        WarmButton(left + buttonW + 10, buttonY, buttonW, buttonH, "DROP", () => DropRequested?.Invoke(item),
            !_selectedIsWorn && !FoodLesson, danger: true);
    }

    // The hand block: the snack square and the six bar squares, then the hints.
    private void DrawHotbar(Player player)
    {
        CharacterTheme.Raised(_w.Ui, HandX, StripY, HandW, StripH, null, 3f);
        _barX = BarLeft;
        _barY = BarTop;
        _barSlot = BarSlotSize;
        _barGap = BarSlotGap;
        var titleScale = Compact ? 2 : 3;
        _w.Label(SnackLeft, BarTop + 2, titleScale, "IN HAND", CharacterTheme.Text);
        if (SnackShown)
            DrawSnackSlot(player);

        for (var bar = 0; bar < 6; bar++)
        {
            var x = BarLeft + bar * (BarSlotSize + BarSlotGap);
            var item = player.Hotbar[bar];
            var selected = bar == player.Hotbar.SelectedIndex;
            var hot = _w.Hovered(x, BarTop, BarSlotSize, BarSlotSize);
            if (hot && item is not null)
                _hovered = (item, x, BarTop - 140);
            DrawSlot(x, BarTop, BarSlotSize, selected, hot, item?.Rarity);
            _w.Label(x + 6, BarTop + 6, Compact ? 1 : 2, (bar + 1).ToString(), selected ? CharacterTheme.Gold : CharacterTheme.Muted);
            if (item is not null)
            {
                var (iconX, iconY, iconSize) = BarIconBox(x, BarTop, BarSlotSize);
                ItemIcon.Draw(_w.Ui, iconX, iconY, iconSize, item);
                if (item.Stackable)
                    DrawCount(x, BarTop, BarSlotSize, item.Count.ToString(), CharacterTheme.Text);
                MarkCombinePartner(x, BarTop, BarSlotSize, item);
                if (!BoxUp && !FoodLesson)
                {
                    var press = GridSlotRightPress(item, null, null, pair => SeparatePressed(player, pair));
                    if (press is not null)
                        _w.HotRight(x, BarTop, BarSlotSize, BarSlotSize, press);
                }
            }
            // A click on a bar square moves the selected bag item onto it.
            var index = bar;
            // The selection is read now, while the bar is drawn, so the click acts on what was
            // selected when the square was laid out.
            var selection = _selected;
            _w.Hot(x, BarTop, BarSlotSize, BarSlotSize, () =>
            {
                // A release on the bar square the drag began from does not count as a click.
                if (_dragFromBar == index)
                    return;
                if (selection is not null && player.Inventory.Contains(selection)
                    && (!FoodLesson || player.Hotbar[index] is null))
                    MoveSquare(player, player.Inventory.IndexOf(selection), Inventory.ReserveIndex(index), ItemFlags.NoMerge | ItemFlags.NoFollow);
            });
        }
        DrawHandHints(player);
    }

    // Past the bar: how to use it, and the held weapon when it is on neither the bar nor in the bag.
    private void DrawHandHints(Player player)
    {
        var left = BarLeft + 6 * BarSlotSize + 5 * BarSlotGap + (Compact ? 14 : 28);
        var room = HandX + HandW - (Compact ? 10 : 20) - left;
        if (room < 60)
            return;
        var (titleScale, title) = Widgets.Fit("1 - 6 TO EQUIP", room, Compact ? 2 : 3, 1);
        var y = BarTop + 2;
        _w.Label(left, y, titleScale, title, CharacterTheme.Text);
        y += 7 * titleScale + (Compact ? 6 : 12);
        var scale = Compact ? 1 : 2;
        if (NeedsHandLine(player) && player.Equipment.MainHand is { } main)
        {
            _w.Label(left, y, scale, "IN HAND", CharacterTheme.Muted);
            y += 7 * scale + (Compact ? 4 : 7);
            var (nameScale, name) = Widgets.Fit(Truncate(main.Name, 18).ToUpperInvariant(), room, scale, 1);
            _w.Label(left, y, nameScale, name, main.Rarity.Colour());
            return;
        }
        foreach (var hint in HandHints)
        {
            var (hintScale, line) = Widgets.Fit(hint, room, scale, 1);
            _w.Label(left, y, hintScale, line, CharacterTheme.Muted);
            y += 7 * hintScale + (Compact ? 4 : 7);
        }
    }

    // The snack square: a click sets the selected item aside as the snack, or clears it.
    private void DrawSnackSlot(Player player)
    {
        _snackX = SnackLeft;
        _snackY = SnackTop;
        var snack = player.Snack;
        var hot = _w.Hovered(SnackLeft, SnackTop, SnackW, SnackH);
        if (hot && snack is not null)
            _hovered = (snack, SnackLeft, SnackTop - 140);
        DrawWell(SnackLeft, SnackTop, SnackW, SnackH, false, hot, snack?.Rarity);
        _w.Label(SnackLeft + 6, SnackTop + 6, Compact ? 1 : 2, "SNACK", CharacterTheme.Muted);
        if (snack is not null)
        {
            // The snack's icon takes a square of side SnackH at the well's right end, leaving room
            // for the SNACK label on the left.
            var (iconX, iconY, iconSize) = IconBox(SnackLeft + SnackW - SnackH, SnackTop, SnackH, MathF.Floor(SnackH * 0.06f));
            ItemIcon.Draw(_w.Ui, iconX, iconY, iconSize, snack);
            DrawCount(SnackLeft + SnackW - SnackH, SnackTop, SnackH, player.SnackCount.ToString(), CharacterTheme.Text);
        }
        var selection = _selected;
        _w.Hot(SnackLeft, SnackTop, SnackW, SnackH, () =>
        {
            if (selection is not null)
            {
                Say(player.SetSnack(selection) ? "SET ASIDE AS YOUR SNACK" : "ONLY A CROP CAN BE A SNACK");
                return;
            }
            // With nothing selected, a click clears the snack.
            if (player.SnackItemId is not null)
                player.SetSnack(null);
        });
    }

    // Gear in wear order, top to bottom.
    private static readonly EquipSlot[] WornOrder =
    {
        EquipSlot.MainHand, EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet, EquipSlot.Mount
    };

    // The dialogs are filled opaque.
    internal static readonly Vector4 DialogFill = Widgets.Fade(Widgets.Panel, 1f);

    internal static int RowsShownCap = 4;

    /// <summary>The canvas the layout was last measured for.</summary>
    private static int CanvasW = 1920, CanvasH = 1080;
    private static float SlotSize = 104f, SlotGap = 8f;
    private static int RowsShown = 4;

    // The filter chips of the backpack.
    private static readonly (string Label, ItemCategory? Only, Icon Mark)[] FilterChips =
    {
        ("ALL", null, Icon.Sort),
        ("WEAPONS", ItemCategory.Weapon, Icon.Weapon),
        ("ARMOUR", ItemCategory.Armour, Icon.Armour),
        ("MATERIALS", ItemCategory.Material, Icon.Material),
        ("AMMO", ItemCategory.Ammo, Icon.Ammunition),
        ("FURNITURE", ItemCategory.Asset, Icon.Furniture)
    };

    // The icon well behind the drag ghost.
    private static readonly Vector4 GhostWell = new(0.09f, 0.08f, 0.06f, 1f);

    // The four armour slots, top to bottom of the ARMOUR frame.
    private static readonly EquipSlot[] Wearable = { EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet };

    // The hints shown beside the bar.
    internal static readonly string[] HandHints = { "DRAG TO ARRANGE", "RIGHT-CLICK TO EQUIP", "DRAG OUT TO DROP" };

    // The two pieces a combine dialog is open for, the squares they were in, and the reason it could not go through yet.
    private readonly record struct Combining(ItemDefinition Target, ItemDefinition Dragged, int TargetCell, int DraggedCell, string? Problem);

    internal readonly record struct WornRow(EquipSlot Slot, ItemDefinition? Item, bool Mirror, List<string> Lines);

    internal readonly record struct BodyRow(string Label, string Value, float Fraction, bool Vital, Icon Mark);

    internal readonly record struct DialogRect(float X, float Y, float W, float H)
    {
        public float Right => X + W;
        public float Bottom => Y + H;
        public Vector2 Centre => new(X + W / 2f, Y + H / 2f);

        public bool Contains(Vector2 p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;
    }
}
