using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// speaking to a settler of a place: a greeting, and a page to give it your equipment
/// from the bag or take a piece back.
/// </summary>
internal sealed class SettlerScreen
{
    private const float GearWidth = 780f;
    private const float Row = 52f;
    private const float Pad = 14f;

    /// <summary>how many bag pieces one page of the give list holds.</summary>
    private const float ListRows = 8f;

    /// <summary>
    /// what a settler says to open this, picked by its look.
    /// </summary>
    private static readonly string[] Greetings =
    [
        "THANK YOU FOR CLEARING THIS PLACE. WE WILL HOLD IT AS BEST WE CAN.",
        "WE HEARD THE FIGHTING STOP. IT IS GOOD TO HAVE GROUND TO STAND ON AGAIN.",
        "WHATEVER COMES BACK FOR THIS PLACE, WE WILL BE HERE.",
        "I HAVE NOT MUCH TO FIGHT WITH. IF YOU CAN SPARE ANYTHING, I WOULD BE GLAD OF IT.",
    ];

    private readonly Widgets _w;

    public event Action? CloseRequested;

    /// <summary>
    /// hand a piece of gear to a settler.
    /// </summary>
    public Func<Mob, ItemDefinition, bool>? Give { get; set; }

    /// <summary>
    /// take a piece off and put it back in the bag.
    /// </summary>
    public Func<Mob, EquipSlot, bool>? TakeBack { get; set; }

    /// <summary>
    /// finds the settler this screen is speaking to again, since a give or take back
    /// can replace the stored value; null once it is gone.
    /// </summary>
    public Func<Mob, Mob?>? Current { get; set; }

    /// <summary>
    /// the settler this is up for, or null once the screen is closed.
    /// </summary>
    public Mob? Speaking => _settler;

    private Mob? _settler;
    private Player? _player;

    /// <summary>
    /// whether the give page is showing rather than the talk.
    /// </summary>
    private bool _gear;

    private string _greeting;
    private int _page;

    /// <summary>
    /// lets a test read straight which page is open.
    /// </summary>
    internal bool GearPageForChecks => _gear;

    public SettlerScreen(Widgets widgets)
    {
        _w = widgets;
        _greeting = "";
    }

    public void Open(Mob settler, Player player)
    {
        _settler = settler;
        _player = player;
        // every open starts on the talk, and on the first page of the give list.
        _gear = false;
        _page = 0;
        // the look's hash is cast to uint before the modulo so a negative hash still gives an
        // index from 0 to Greetings.Length - 1; the same look always opens with the same line.
        _greeting = Greetings[(int)((uint)settler.FolkLook.GetHashCode() % (uint)Greetings.Length)];
    }

    /// <summary>
    /// only the settler and player are cleared; _gear and _page stay as they were until the next
    /// Open resets them.
    /// </summary>
    public void Close()
    {
        _settler = null;
        _player = null;
    }

    /// <summary>
    /// every piece of gear in the bag a settler could be handed, in bag order - the list the
    /// give page shows.
    /// </summary>
    internal static List<ItemDefinition> Giftable(Player player) =>
        player.Inventory.BagItems.Where(i => SettlerGear.SlotFor(i) != null).ToList();

    public void Draw(int width, int height)
    {
        // once closed, nothing is drawn and no clicks are registered.
        if (_settler == null || _player == null) return;

        // a give or take back can replace the stored settler, so the screen asks again.
        var fresh = Current?.Invoke(_settler);
        // a null answer keeps the old settler rather than closing the screen.
        if (fresh != null) _settler = fresh;

        if (_gear)
        {
            DrawGear(width, height);
            return;
        }

        DrawTalk(width, height);
    }

    private void DrawTalk(int width, int height)
    {
        var lines = BedNoteScreen.Wrap(_greeting, 2);
        const float BtnH = 32f;
        // the height grows with the wrapped greeting, 22 per line; two lines give 64 + 44 + 24 +
        // 64 + 16 + 24 - 8 = 228.
        float h = 64 + lines.Count * 22 + 24 + BtnH * 2 + 16f + 24 - 8f;
        var (px, py) = SmallWindow.Place(width, height, h);

        _w.Frame(px, py, 400, h);
        SmallWindow.Head(_w, px, py, "SETTLER");

        for (int i = 0; i < lines.Count; i++)
            _w.Label(px + 12, py + 64 + i * 22, 2, lines[i], Widgets.White);

        // the two buttons sit 40 apart, the second ending 24 above the bottom edge minus a further
        // 40.
        float btnY = py + h - 24 - BtnH - 40f;
        _w.Button(px + 12, btnY, 376f, BtnH, "GIVE EQUIPMENT", () => { _gear = true; _page = 0; },
            Widgets.Good);
        _w.Button(px + 12, btnY + 40f, 376f, BtnH, "GOODBYE", () => CloseRequested?.Invoke());
    }

    private void DrawGear(int width, int height)
    {
        // Draw only calls this after checking both are non-null.
        var settler = _settler!;
        var player = _player!;
        var gear = PoiKeeper.GearOf(settler);

        const float BtnH = 32f;
        float h = 64 + SettlerGear.Slots.Length * Row + 30f + BtnH + 24 + 30f;
        // snapping to a multiple of 4 keeps the window on whole pixels; a width of 1000 gives (220
        // * 0.5 / 4) floored to 27, times 4, so 108.
        float px = MathF.Floor((width - GearWidth) * 0.5f / 4f) * 4f;
        float py = MathF.Floor((height - h) * 0.5f / 4f) * 4f;

        _w.Frame(px, py, GearWidth, h);
        _w.Label(px + Pad, py + 12, 3, "GIVE EQUIPMENT", Widgets.White);
        _w.Ui.Rect(px + 1, py + 48, GearWidth - 2, 1f, Widgets.Border);

        const float SlotW = 360f;
        float listY = py + 62f;
        _w.Label(px + Pad, listY - 4, 1, "THEY WEAR - CLICK A PIECE TO TAKE IT BACK", Widgets.Dim);
        for (int i = 0; i < SettlerGear.Slots.Length; i++)
        {
            var slot = SettlerGear.Slots[i];
            float y = listY + Pad + i * Row;
            var item = gear.Get(slot);
            bool hover = _w.Hovered(px + Pad, y, SlotW, 46f);

            _w.Ui.Rect(px + Pad, y, SlotW, 46f, hover && item != null ? Widgets.AccentWash : Widgets.PanelLight);
            _w.Ui.RectOutline(px + Pad, y, SlotW, 46f, 1f,
                item == null ? Widgets.Border : Rarities.Colour(item.Rarity));

            if (item != null)
                ItemIcon.Draw(_w.Ui, px + Pad + 4, y + 3, 40f, item);

            _w.Label(px + Pad + Row, y + 6, 1, SlotName(slot), Widgets.Dim);
            _w.Label(px + Pad + Row, y + 22, 2, item == null ? "NOTHING" : Truncate(item.Name, 20),
                item == null ? Widgets.WarnText : Widgets.White);
            if (item != null)
                _w.LabelRight(px + Pad + SlotW - 8f, y + 6, 1, StatLine(item), Widgets.GoodText);

            if (item != null)
            {
                // the slot is copied into a local so the click acts on this row's slot when it
                // fires.
                var taken = slot;
                _w.Hot(px + Pad, y, SlotW, 46f, () => TakeBack?.Invoke(settler, taken));
            }
        }

        // the bag list fills what is left right of the slot column, 780 - 360 - 48 = 372 wide.
        var (listX, listW) = (px + Pad + SlotW + 20f, GearWidth - SlotW - 28f - 20f);
        var pieces = Giftable(player);

        // the page clamps in one place and the draw and the hit test agree: the clamp is
        // computed once, here, before either reads _page, so a piece cannot be drawn on
        // one page and given from another.
        int pages = Math.Max(1, (pieces.Count + (int)ListRows - 1) / (int)ListRows);
        _page = Math.Clamp(_page, 0, pages - 1);

        _w.Label(listX, listY - 4, 1, pieces.Count == 0 ? "NOTHING IN YOUR BAG THEY CAN USE" : "YOUR BAG - CLICK A PIECE TO GIVE IT", Widgets.Dim);
        for (int row = 0; row < (int)ListRows; row++)
        {
            int index = _page * (int)ListRows + row;
            // the last page may be short, so the loop stops at the end of the list.
            if (index >= pieces.Count) break;

            var item = pieces[index];
            float y = listY + Pad + row * 40f;
            bool hover = _w.Hovered(listX, y, listW, 36f);

            _w.Ui.Rect(listX, y, listW, 36f, hover ? Widgets.AccentWash : Widgets.PanelLight);
            _w.Ui.RectOutline(listX, y, listW, 36f, 1f, hover ? Widgets.Accent : Rarities.Colour(item.Rarity));
            ItemIcon.Draw(_w.Ui, listX + 3, y + 3, 30f, item);
            _w.Label(listX + 40, y + 5, 1, Truncate(item.Name, 22), Widgets.White);
            // SlotFor cannot be null here, since Giftable keeps only items it returns a slot for.
            _w.Label(listX + 40, y + 20, 1, SlotName(SettlerGear.SlotFor(item)!.Value) + "  " + StatLine(item),
                Widgets.GoodText);

            // the item is held in a local so each row's click gives its own piece.
            var chosen = item;
            _w.Hot(listX, y, listW, 36f, () => Give?.Invoke(settler, chosen));
        }

        if (pages > 1)
        {
            float pgY = listY + Pad + ListRows * 40f + 2f;
            // the buttons only step the page; the clamp on the next draw keeps it in range even
            // after a give shrinks the list.
            _w.Button(listX, pgY, 70f, 28f, "PREV", () => _page--, enabled: _page > 0);
            _w.LabelCentred(listX + listW * 0.5f, pgY + 8f, 1, $"{_page + 1} / {pages}", Widgets.Dim);
            _w.Button(listX + listW - 70f, pgY, 70f, 28f, "NEXT", () => _page++,
                enabled: _page < pages - 1);
        }

        float btnY = py + h - 24 - BtnH;
        _w.Label(px + Pad, btnY - 26, 1,
            $"HEALTH x{SettlerGear.HealthFactor(gear):0.0}    BLOW x{SettlerGear.BlowFactor(gear):0.0}    WELL ARMED PEOPLE HOLD THE PLACE",
            Widgets.GoodText);
        _w.Button(px + Pad, btnY, 200f, BtnH, "BACK", () => _gear = false);
        _w.Button(px + GearWidth - Pad - 200f, btnY, 200f, BtnH, "DONE",
            () => CloseRequested?.Invoke(), Widgets.Good);
    }

    /// <summary>the one number that matters for a piece on this page: a blade swings, armour holds.</summary>
    internal static string StatLine(ItemDefinition item) => item.Category == ItemCategory.Armour
        ? $"+{item.Stat(StatKind.Armour):F0} ARM"
        : $"{item.Stat(StatKind.Damage):F0} DMG";

    private static string SlotName(EquipSlot slot) => slot == EquipSlot.MainHand
        ? "WEAPON"
        : EquipSlots.DisplayName(slot).ToUpperInvariant();

    /// <summary>
    /// a cut name keeps most - 1 characters and ends in a dot, so it is never longer than most; a
    /// 25 character name cut to 20 shows 19 and a dot.
    /// </summary>
    private static string Truncate(string text, int most) =>
        text.Length <= most ? text.ToUpperInvariant() : text[..(most - 1)].ToUpperInvariant() + ".";
}
