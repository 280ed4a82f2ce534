using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The oven: a stone stove, the raw food in your bag, the queue on the fire, the firebox and the
/// tray of what is done. One piece cooks at a time and the next lights itself; pieces and logs
/// move by dragging them onto their zone or by clicking their tile.
/// </summary>
public sealed class OvenScreen
{
    private readonly Widgets _w;
    private readonly ItemDatabase _items;
    private const int Columns = 4;
    private int _scroll;

    private float _clock;
    private string _notice;
    private float _noticeFor;

    private Oven _oven;
    // Where the oven stands, as named when the screen was opened.
    private string _where;

    /// <summary>Open for the oven that was clicked. <paramref name="where"/> names where it
    /// stands.</summary>
    public void Open(Oven oven, string where)
    {
        _oven = oven;
        _where = where;
        _scroll = 0;
        _notice = "";
        _noticeFor = 0;
    }

    public event Action CloseRequested;
    /// <summary>One cooked piece moved out of the tray and into the bag, by its cooked id.</summary>
    public event Action<string> Took;

    /// <summary>Seconds since the lesson began, driving its demonstration loop.</summary>
    private float _lessonAge;

    /// <summary>The seconds one demonstrated drag takes, looped for as long as
    /// <see cref="BeginLesson"/> holds.</summary>
    private const float LessonDragSeconds = 1.9f;

    public OvenScreen(Widgets widgets, ItemDatabase items)
    {
        _w = widgets;
        _items = items;
        _notice = "";
        _where = "";
    }

    public void Update(float dt)
    {
        // The notice timer never drops below 0, however long a frame runs.
        _noticeFor = MathF.Max(0, _noticeFor - dt);
        _clock += dt;
        if (_lesson is not null) _lessonAge += dt;
    }

    /// <summary>
    /// A notice lives 3 seconds. DrawNotice fades it over the last one, with alpha equal to the
    /// seconds left, capped at 1.
    /// </summary>
    private void Say(string line) { _notice = line; _noticeFor = 3f; }

    public void OnScroll(float wheel)
    {
        // One row per wheel event whatever its size. A positive wheel moves up, and the floor is 0
        // here; Grid clamps the top.
        _scroll = Math.Max(0, _scroll - Math.Sign(wheel));
    }

    public void OnKeyDown(Key key)
    {
        if (key == Key.Escape) CloseRequested?.Invoke();
    }

    public void Draw(int width, int height, Player player)
    {
        float ox = GmTools.Shell(_w, width, height);
        // Hit-testing reads _spots and the zones from this frame's drawing. They are rebuilt from
        // empty here, so a slot drawn disabled or not drawn cannot be grabbed.
        _spots.Clear();
        ForgeChrome.DrawTabs(_w, width, ForgeTab.Portal, "OVEN", _ => CloseRequested?.Invoke());
        DrawLarder(GmTools.LibX + ox, player);
        DrawFire(GmTools.ViewX + ox, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH, ox, player);
        DrawTray(GmTools.FormX + ox, GmTools.FormY, 408f, player);
        // The lesson reads the spots and zones that the larder, fire and tray just set, so it must
        // be drawn after them.
        if (_lesson is { } lesson) DrawLesson(lesson, player);
        // This is drawn last so the carried ghost sits over everything, including the lesson.
        DrawCarried();
    }

    /// <summary>Room kept under the raw grid for the bag's wood.</summary>
    private const float WoodRowH = 110f;

    /// <summary>The raw tiles drawn this frame, sorted by name.</summary>
    private List<Tile> _rawTiles = new();
    /// <summary>Where the bag's wood tile sits, so a lesson can ring it.</summary>
    private (float X, float Y, float W, float H) _woodTile;

    /// <summary>The pieces in the oven's queue, in firing order. Every tile is
    /// <see cref="QueueTile"/> wide and stands <see cref="QueuePitch"/> apart, so all nine fit
    /// inside <see cref="QueueRowW"/>.</summary>
    private const float QueueTile = 52f;
    private const float QueuePitch = 58f;
    /// <summary>
    /// 9 slots at a 58 pitch, less the one trailing 6-unit gap, so the row is 516 wide and the last
    /// tile ends flush with its edge.
    /// </summary>
    private const float QueueRowW = 9 * QueuePitch - (QueuePitch - QueueTile);

    private int _trayScroll;

    // ---- drag-and-drop -----------------------------------------------------
    //
    // A piece moves by dragging its tile onto the zone it belongs to, or by clicking the tile.

    private readonly List<Spot> _spots = new();
    private (float X, float Y, float W, float H) _fireZone, _boxZone, _bagZone;
    /// <summary>The spot the pointer went down on. A press released on the same spot was a
    /// click; one that travels <see cref="DragThreshold"/> first was a drag.</summary>
    private Carry _armed;
    private ItemDefinition _armedItem;
    private Vector2 _armedAt;

    /// <summary>Set once the pointer travels far enough from where it was pressed that what it is
    /// carrying is the thing it pressed on. Drawing begins here and not on the press, so a slot
    /// that was only clicked never flashes its outline and ghost.</summary>
    private Carry _carrying;
    private const float DragThreshold = 6f;

    /// <summary>What kind of piece a spot holds, and so where it may be dropped.</summary>
    internal enum Carry { None, Raw, Wood, Done }

    /// <summary>The pointer's last known position.</summary>
    private Vector2 _pointer;

    public void OnPointerDown(Vector2 at)
    {
        _pointer = at;
        _carrying = Carry.None;
        Spot? to = SpotAt(at);
        if (to is { } spot)
        {
            _armed = spot.Kind;
            _armedItem = spot.Item;
            _armedAt = at;
        }
        else
        {
            _armed = Carry.None;
            _armedItem = null;
        }
    }

    public void OnPointerMove(Vector2 at)
    {
        _pointer = at;
        // The carry is fixed once: after the threshold is crossed, further moves only track the
        // pointer.
        if (_armed == Carry.None || _carrying != Carry.None) return;
        // The distance is measured from the press point and the test is inclusive. A press that
        // wanders 6 units or more becomes a drag, even if it comes back.
        if (Vector2.Distance(at, _armedAt) >= DragThreshold) _carrying = _armed;
    }

    public void OnPointerUp(Vector2 at, Player player)
    {
        _pointer = at;
        Carry dragging = _carrying;
        Carry from = _armed;
        ItemDefinition stack = _armedItem;
        // The press state is cleared before any early return, so a release that does nothing
        // leaves nothing armed for the next move.
        _carrying = Carry.None;
        _armed = Carry.None;
        _armedItem = null;
        // stack is null when the press missed every spot; there is nothing to move then.
        if (_oven is null || stack is null) return;

        // Never reached the threshold, so this was a click: the action is that spot's own.
        if (dragging == Carry.None)
        {
            // A click only counts if it lands on a spot of the same kind and the same item
            // reference as the press. _spots is rebuilt on every Draw, so this compares against
            // the frame that was last drawn.
            if (SpotAt(at) is { } spot && spot.Kind == from && (object)spot.Item == stack) Drop(from, stack, player);
            return;
        }

        bool on = dragging switch
        {
            Carry.Raw => Inside(at, _fireZone),
            Carry.Wood => Inside(at, _boxZone),
            Carry.Done => Inside(at, _bagZone),
            _ => false,
        };
        if (on) { Drop(dragging, stack, player); return; }

        // Wood has its own line; Done, and anything else, falls back to the bag line.
        Say(dragging switch { Carry.Raw => "DROP IT ON THE FIRE", Carry.Wood => "DROP IT IN THE FIREBOX", _ => "DROP IT ON YOUR BAG" });
    }

    private void Drop(Carry kind, ItemDefinition item, Player player)
    {
        switch (kind)
        {
            case Carry.Raw: Put(player, item); break;
            case Carry.Wood: AddWood(player, 1); break;
            case Carry.Done: TakeOne(player, item.Id); break;
        }
    }

    /// <summary>What the pointer is carrying, drawn under it - with the zone it would land in
    /// outlined too, so "drop it on the fire" is said by the fire lighting up rather than only in
    /// the notice.</summary>
    private void DrawCarried()
    {
        // Nothing is drawn unless a drag has begun; an armed press alone shows no ghost.
        if (_carrying == Carry.None || _armedItem is null) return;
        (float X, float Y, float W, float H) zone = _carrying switch
        {
            Carry.Raw => _fireZone,
            Carry.Wood => _boxZone,
            _ => _bagZone,
        };
        bool on = Inside(_pointer, zone);
        // The pulse swings between 0 and 1 at 1.6 cycles a second. A zone under the pointer stops
        // pulsing and holds at 0.95.
        float pulse = 0.5f + 0.5f * MathF.Cos(_clock * MathF.Tau * 1.6f);

        _w.Ui.RectOutline(zone.X - 3, zone.Y - 3, zone.W + 6, zone.H + 6, 2,
            Widgets.Fade(Widgets.Legend, on ? 0.95f : 0.35f + 0.35f * pulse));

        const float Size = 76f * 0.9f;
        float x = _pointer.X - Size * 0.5f, y = _pointer.Y - Size * 0.5f;
        _w.Ui.Rect(x, y, Size, Size, Widgets.Fade(Widgets.PanelLight, 0.85f));
        _w.Ui.RectOutline(x, y, Size, Size, 1, Widgets.Fade(Widgets.Legend, 0.9f));
        ItemIcon.Draw(_w.Ui, x + 6, y + 6, Size - 12, _armedItem);
    }

    private Spot? SpotAt(Vector2 at)
    {
        // The first spot that contains the point wins. Slots sit 82 apart but are 76 wide, so grid
        // tiles never overlap.
        foreach (Spot s in _spots) if (Inside(at, (s.X, s.Y, s.W, s.H))) return s;
        return null;
    }

    private static bool Inside(Vector2 at, (float X, float Y, float W, float H) r)
        => at.X >= r.X && at.X <= r.X + r.W && at.Y >= r.Y && at.Y <= r.Y + r.H;

    /// <summary>A grabbable tile drawn this frame, and the item it would move to the fire, into
    /// the box, or along to the bag.</summary>
    private readonly record struct Spot(float X, float Y, float W, float H, Carry Kind, ItemDefinition Item);

    /// <summary>One tile of a grid: the item, how many, whether it can be moved, and an optional
    /// badge.</summary>
    private readonly record struct Tile(ItemDefinition Item, int Count, bool Enabled, string Badge);

    private void Slot(float x, float y, ItemDefinition item, int count, bool enabled, Carry carry,
                      string badge = null)
    {
        const float Size = 76f;
        // A slot is grabbable only with an item, enabled, and a real carry kind. Empty and
        // disabled tiles add no spot.
        bool active = item is not null && enabled && carry != Carry.None;
        bool hovered = active && _w.Hovered(x, y, Size, Size);
        // Only a live slot is grabbable.
        if (active) _spots.Add(new Spot(x, y, Size, Size, carry, item));
        _w.Ui.Rect(x, y, Size, Size, item is null ? Widgets.Fade(Widgets.PanelLight, 0.55f) : Widgets.PanelLight);
        if (hovered) _w.Ui.Rect(x, y, Size, Size, Widgets.AccentWash);
        _w.Ui.RectOutline(x, y, Size, Size, 1,
            hovered ? Widgets.Accent
                    : item is null ? Widgets.Fade(Widgets.Border, 0.5f)
                                   : enabled ? Rarities.Colour(item.Rarity) : Widgets.Border);
        if (item is null) return;

        ItemIcon.Draw(_w.Ui, x + 8f, y + 8f, Size - 16f, item);
        if (!enabled) _w.Ui.Rect(x + 1, y + 1, Size - 2, Size - 2, Widgets.Fade(Widgets.Panel, 0.5f));
        // A count badge appears only above 1; a single piece shows no number.
        if (count > 1) Count(x, y, Size, $"X{count}");
        if (badge is not null)
        {
            float bw = BitmapFont.Measure(badge, 1) + 6;
            _w.Ui.Rect(x + 3, y + 3, bw, 13, new Vector4(0, 0, 0, 0.65f));
            _w.Label(x + 6, y + 5, 1, badge, Widgets.WarnText);
        }
    }

    /// <summary>A count in the corner, drawn over the icon.</summary>
    private void Count(float x, float y, float size, string count)
    {
        float cw = BitmapFont.Measure(count, 1) + 6;
        _w.Ui.Rect(x + size - 3 - cw, y + size - 16, cw, 13, new Vector4(0, 0, 0, 0.65f));
        _w.Label(x + size - cw, y + size - 14, 1, count, Widgets.White);
    }

    /// <summary>A four-wide panel that scrolls a row at a time, with a track at its edge when
    /// the rows overflow it.</summary>
    private void Grid(float x, float y, float h, IReadOnlyList<Tile> tiles, Carry carry, ref int scroll)
    {
        const float Row = 82f;
        // At least one row always shows. For example, h = 400 gives (400 - 8) / 82 = 4 rows.
        int visible = Math.Max(1, (int)((h - 8) / Row));
        // This is ceiling division: 9 tiles over 4 columns make 3 rows, and 0 tiles make 0 rows.
        int rows = (tiles.Count + Columns - 1) / Columns;
        // Scroll is clamped against this frame's rows, so a list that shrank pulls the view back.
        // With 3 rows and 4 visible, scroll is pinned to 0.
        scroll = Math.Clamp(scroll, 0, Math.Max(0, rows - visible));

        float gridX = x + 8f;
        for (int r = 0; r < visible; r++)
            for (int c = 0; c < Columns; c++)
            {
                // Tile index comes from the scrolled row. With scroll 1, row 0 column 2 shows tile
                // (0 + 1) * 4 + 2 = 6.
                int i = (r + scroll) * Columns + c;
                float tx = gridX + c * Row, ty = y + 6f + r * Row;
                if (i < tiles.Count)
                {
                    Tile t = tiles[i];
                    Slot(tx, ty, t.Item, t.Count, t.Enabled, carry, t.Badge);
                }
                else Slot(tx, ty, null, 0, false, Carry.None);
            }

        // The track is shown only when the rows overflow the visible ones.
        if (rows > visible) GmTools.Track(_w, x + 410f, y, h - 2f, visible, rows, scroll);
    }

    // ---- the larder, pitched to your bag -----------------------------------

    private void DrawLarder(float x, Player player)
    {
        Oven oven = _oven;
        // Raw stacks are sorted by name ignoring case, so the grid order stays fixed as stacks
        // change.
        List<ItemDefinition> raw = player.Inventory.Items
            .Where(i => i is { Food.Raw: true })
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        int skill = player.Attributes.Cooking;

        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "RAW",
            raw.Count == 0 ? $"NOTHING TO COOK - COOKING {skill}"
                           : $"{raw.Sum(i => i.Count)} PIECES - COOKING {skill}");
        GmTools.Search(_w, x, GmTools.SearchY, 420f,
            oven.Fuel == 0 ? "THE FIREBOX IS EMPTY - NOTHING COOKS WITHOUT WOOD"
                           : oven.HasRoom ? "DRAG A PIECE ONTO THE FIRE"
                                                               : "THE OVEN IS FULL",
            $"{oven.Waiting.Count} OF 8 WAITING");

        // The bag drop zone runs from the search row down to just above the foot buttons, covering
        // the whole larder column.
        _bagZone = (x, GmTools.SearchY, 420f, GmTools.FootY - 8f - GmTools.SearchY);
        float wood = GmTools.ListH - WoodRowH;

        GmTools.ListGround(_w, x, GmTools.ListY, 420f, wood);
        // Raw food beyond the cooking skill still shows, disabled, with the level it needs.
        var tiles = raw.Select(stack =>
        {
            int need = stack.Food?.CookLevel ?? 0;
            bool firable = Oven.CanCook(stack, skill);
            // A tile is movable only if the oven has room and the skill allows it. The level badge
            // appears only when the skill falls short, so a full oven greys tiles without a badge.
            return new Tile(stack, stack.Count, oven.HasRoom && firable, firable ? null : $"LVL {need}");
        }).ToList();
        Grid(x, GmTools.ListY, wood, tiles, Carry.Raw, ref _scroll);
        _rawTiles = tiles;
        if (raw.Count == 0)
        {
            float midX = x + 210f, midY = GmTools.ListY + 164f + 24f;
            _w.LabelCentred(midX, midY, 1, "NO RAW FOOD IN YOUR BAG", Widgets.Dim);
            _w.LabelCentred(midX, midY + 18f, 1, "MEAT COMES OFF ANIMALS YOU HUNT", Widgets.Dim);
        }

        DrawBagWood(x, GmTools.ListY + wood + 10f, player);

        GmTools.Foot(_w, x, GmTools.FootY, 148, "BACK", () => CloseRequested?.Invoke());
        // Live whenever there is raw food and room; the rules decide what goes in.
        GmTools.Foot(_w, x + 156f, GmTools.FootY, 180, "PUT ALL IN", () => PutAll(player),
            tint: Widgets.Good,
            enabled: raw.Count > 0 && oven.HasRoom);
    }

    private void DrawBagWood(float x, float y, Player player)
    {
        int wood = player.MaterialCount(ForgeMaterial.Wood);
        ItemDefinition log = _items.Find(ItemDefinition.MaterialId(ForgeMaterial.Wood));

        _w.Label(x + 8f, y, 1, "WOOD IN YOUR BAG", Widgets.Dim);
        float row = y + 16f;

        // The wood tile is drawn as an empty slot when the bag has none. It is disabled when the
        // firebox has no room, so it cannot be dragged then.
        Slot(x + 8f, row, wood > 0 ? log : null, wood, wood > 0 && _oven.HasFuelRoom, Carry.Wood);
        // The tile's rectangle is kept for the lesson ring, which points at it even when no spot
        // was added.
        _woodTile = (x + 8f, row, 76f, 76f);

        float tx = x + 8f + 82f + 8f;
        _w.Label(tx, row + 14, 1, wood > 0 ? "DRAG A LOG INTO THE FIREBOX" : "NO WOOD - GATHER SOME",
            wood > 0 ? Widgets.White : Widgets.DangerText);
        _w.Label(tx, row + 34, 1, "ONE LOG BURNS 30S", Widgets.Dim);
    }

    // ---- putting pieces on, and clearing the board -------------------------

    private void Put(Player player, ItemDefinition stack)
    {
        string id = stack.Id;
        string say = KitchenRules.OvenPut(player, _oven, stack);
        if (say is not null) Say(say);
        Report(KitchenKind.OvenPut, id, 1);
    }

    private void PutAll(Player player)
    {
        Say(KitchenRules.OvenPutAll(player, _oven));
        Report(KitchenKind.OvenPutAll, "", 0);
    }

    // ---- the fireburst, as a fireburst -------------------------------------

    private void DrawFire(float x, float y, float w, float h, float ox, Player player)
    {
        Oven oven = _oven;

        GmTools.Hint(_w, GmTools.CanvasX + ox, GmTools.HeadY, GmTools.CanvasW, "ONE PIECE AT A TIME - THE NEXT LIGHTS ITSELF, EVEN WHILE YOU ARE AWAY");

        GmTools.CanvasFrame(_w, x, y, w, h);
        float cx = x + w * 0.5f;

        OvenUnit now = oven.OnTheFire;
        bool busy = now is not null;
        bool lit = oven.Burning;

        // The stove, so what it is cooking is a thing you look AT.
        float stoveH = MathF.Min(300, h * 0.30f), stoveW = stoveH * 1.25f;
        float stoveX = cx - stoveW * 0.5f, stoveY = y + h * 0.08f;
        DrawStove(stoveX, stoveY, stoveW, stoveH, lit);

        float below = stoveY + stoveH + 18;

        if (busy)
        {
            string name = (_items.Find(now.CookedId)?.Name ?? now.CookedId).ToUpperInvariant();
            _w.LabelCentred(cx, below, 1, lit ? "ON THE FIRE" : "WAITING FOR WOOD", lit ? Widgets.Dim : Widgets.DangerText);
            _w.LabelCentred(cx, below + 18, 2, name, Widgets.White);
        }
        else
        {
            _w.LabelCentred(cx, below, 2, "THE FIRE IS OUT", Widgets.Fade(Widgets.Dim, 0.7f));
            _w.LabelCentred(cx, below + 22, 1,
                oven.Fuel == 0 ? "PUT SOMETHING RAW IN, AND WOOD UNDER IT" : "PUT SOMETHING RAW IN AND IT LIGHTS",
                Widgets.Dim);
        }

        // The burning bar.
        float barW = MathF.Min(460, w - 80), barH = 26f, barX = cx - barW * 0.5f, barY = below + 56;
        _w.Ui.Rect(barX, barY, barW, barH, Widgets.Fade(Widgets.Shade, 0.75f));
        _w.Ui.RectOutline(barX, barY, barW, barH, 1, Widgets.Border);
        if (busy) _w.Ui.Rect(barX + 1, barY + 1, (barW - 2) * oven.Progress, barH - 2,
            lit ? Widgets.Warn : Widgets.Fade(Widgets.Warn, 0.45f));

        _w.LabelCentred(cx, barY + barH + 10, 2,
            !busy ? "" : lit ? $"{MathF.Ceiling(oven.Remaining):0}S LEFT"
                             : $"NO WOOD - {MathF.Ceiling(oven.Remaining):0}S STILL TO COOK",
            lit ? Widgets.WarnText : Widgets.DangerText);

        float row = barY + barH + 44f;
        // The fire zone spans from just above the stove down past the queue row. A raw piece
        // dropped anywhere on the stove or the queue lands on the fire.
        _fireZone = (x + 10f, stoveY - 12f, w - 20f, row + QueueTile + 20f - (stoveY - 12f));
        DrawQueue(cx, row, oven);
        // The box lands directly UNDER the first queue slot.
        DrawFirebox(cx, row + QueueTile + 42, player);

        float foot = x + 12f;
        foot += GmTools.Readout(_w, foot, y + h - 32, $"WAITING {oven.Waiting.Count}");
        foot += GmTools.Readout(_w, foot, y + h - 32, $"DONE {oven.Tray.Count}");
        foot += GmTools.Readout(_w, foot, y + h - 32, $"WOOD {oven.Fuel}", oven.Fuel == 0);
        if (busy) GmTools.Readout(_w, foot, y + h - 32, $"{MathF.Ceiling(oven.Remaining):0}S", accent: true);

        DrawNotice(cx, y + h - 56);
    }

    private void DrawQueue(float midX, float y, Oven oven)
    {
        // The fire's own slot, then the eight that can wait behind it.
        const int Slots = 9;
        float totalW = QueueRowW;
        float x0 = midX - totalW * 0.5f;

        _w.Label(x0, y - 16, 1, "IN THE OVEN", Widgets.Dim);
        for (int i = 0; i < Slots; i++)
        {
            // Slot 0 is what is on the fire, and the rest are the queue behind it in firing order.
            float x = x0 + i * QueuePitch;
            // Slot 0 is OnTheFire and slot i shows Waiting[i - 1]. Slots beyond the waiting count
            // get null and draw empty.
            OvenUnit u = i == 0 ? oven.OnTheFire : i - 1 < oven.Waiting.Count ? oven.Waiting[i - 1] : null;
            var icon = u is null ? null : _items.Find(u.RawId);

            // Only an occupied fire slot gets the thicker, pulsing frame; queued pieces keep a
            // plain border.
            bool queued = i == 0 && u is not null;
            _w.Ui.Rect(x, y, QueueTile, QueueTile, u is null ? Widgets.Fade(Widgets.PanelLight, 0.45f) : Widgets.PanelLight);
            Vector4 frame = queued ? Widgets.Fade(Widgets.WarnText, 0.75f + 0.25f * MathF.Sin(_clock * 7f))
                : u is null ? Widgets.Fade(Widgets.Border, 0.45f) : Widgets.Border;
            _w.Ui.RectOutline(x, y, QueueTile, QueueTile, queued ? 2 : 1, frame);

            // An empty fire slot shows a dash. Empty queue slots stay blank.
            if (u is null) { if (i == 0) _w.LabelCentred(x + QueueTile * 0.5f, y + QueueTile * 0.5f - 5, 1, "-", Widgets.Dim); continue; }
            if (icon is not null) ItemIcon.Draw(_w.Ui, x + 6, y + 6, QueueTile - 12, icon);
            // A stack in the oven is ONE slot, so it wears a number.
            if (u.Yield > 1) Count(x, y, QueueTile, $"X{u.Yield}");
        }

        // A divider between the fire's slot and the queue behind it.
        float divider = x0 + QueueTile + (QueuePitch - QueueTile) * 0.5f;
        // The divider sits in the middle of the gap after slot 0: 52 + (58 - 52) / 2 = 55 from x0.
        _w.Ui.Rect(divider, y + 6, 1, QueueTile - 12, Widgets.Fade(Widgets.Border, 0.8f));
        // What is waiting, under the queue.
        _w.Label(x0 + QueuePitch, y + QueueTile + 6, 1,
            oven.Waiting.Count == 0 ? "NOTHING WAITING" : $"{oven.Waiting.Count} WAITING, IN ORDER", Widgets.Dim);
        // And the fire's own slot.
        _w.Label(x0, y + QueueTile + 6, 1, "FIRE", Widgets.Dim);
    }

    private void DrawFirebox(float midX, float y, Player player)
    {
        Oven oven = _oven;
        int bagWood = player.MaterialCount(ForgeMaterial.Wood);
        int box = oven.Fuel;

        // Lined up with the queue's first slot.
        float boxX = midX - 258f;
        // The 258 used for boxX is half of QueueRowW (516 / 2), so the firebox starts at the same
        // x as the queue's first slot. Change QueueRowW and the box drifts off that slot unless
        // the 258 changes too.
        _boxZone = (boxX - 6, y - 20, QueueRowW + 12f, QueueTile + 26f);

        _w.Label(boxX, y - 16, 1, "THE FIREBOX", Widgets.Dim);
        _w.Ui.Rect(boxX, y, QueueTile, QueueTile, box > 0 ? Widgets.PanelLight : Widgets.Fade(Widgets.PanelLight, 0.45f));
        _w.Ui.RectOutline(boxX, y, QueueTile, QueueTile, 1, box > 0 ? Widgets.Border : Widgets.Fade(Widgets.DangerText, 0.5f));
        var woodIcon = _items.Find(ItemDefinition.MaterialId(ForgeMaterial.Wood));
        if (woodIcon is not null) ItemIcon.Draw(_w.Ui, boxX + 6, y + 6, QueueTile - 12, woodIcon);
        if (box > 0) Count(boxX, y, QueueTile, $"X{box}");
        // Right-click take-back is wired only while at least one whole log is in the box. A
        // part-burned log alone shows a count but offers nothing.
        if (oven.FuelWhole > 0)
        {
            if (_w.Hovered(boxX, y, QueueTile, QueueTile)) _w.Ui.RectOutline(boxX, y, QueueTile, QueueTile, 1, Widgets.Accent);
            _w.HotRight(boxX, y, QueueTile, QueueTile, () => TakeWood(player, 1));
        }

        float tx = boxX + QueuePitch;
        _w.Label(tx, y + 4, 1,
            box == 0 ? $"NO WOOD - {bagWood} IN YOUR BAG" : $"{box} OF 99 LOGS - {bagWood} IN BAG",
            box == 0 ? Widgets.DangerText : Widgets.White);
        _w.Label(tx, y + 22, 1, $"{Clock(oven.FuelSeconds)} OF COOKING LEFT", Widgets.Dim);
        _w.Label(tx, y + 40, 1,
            oven.FuelWhole > 0 ? "RIGHT-CLICK TAKES ONE BACK" : "ONE LOG BURNS 30S", Widgets.Dim);

        float bx = boxX + QueueRowW - 132f;
        // Both wood buttons share the same rule: wood in the bag and room in the box.
        bool can = bagWood > 0 && oven.HasFuelRoom;
        // One log at a time, or the whole box.
        _w.Button(bx - 132 - 8, y + 4, 132, 32, "ADD ONE LOG", () => AddWood(player, 1), enabled: can);
        // Fill-the-box asks for 99 and lets the rule cap it at what the bag and box allow.
        _w.Button(bx, y + 4, 132, 32, "FILL THE BOX", () => AddWood(player, 99), tint: Widgets.Good, enabled: can);
    }

    private void AddWood(Player player, int want)
    {
        Say(KitchenRules.OvenAddWood(player, _oven, want));
        Report(KitchenKind.OvenAddWood, "", want);
    }

    private void TakeWood(Player player, int want)
    {
        Say(KitchenRules.OvenTakeWood(player, _oven, want));
        Report(KitchenKind.OvenTakeWood, "", want);
    }

    /// <summary>Test seam: the firebox's take-back action, driven by a script instead of a
    /// click.</summary>
    internal string TakeWoodForChecks(Player player, int want) { TakeWood(player, want); return _notice; }

    /// <summary>Test seam, beside <see cref="TakeWoodForChecks"/>.</summary>
    internal string AddWoodForChecks(Player player, int want) { AddWood(player, want); return _notice; }

    /// <summary>Test seam: putting one stack on the fire, and the notice it left.</summary>
    internal string PutForChecks(Player player, ItemDefinition stack) { Put(player, stack); return _notice; }
    /// <summary>Test seam, beside <see cref="PutForChecks"/>.</summary>
    internal string PutAllForChecks(Player player) { PutAll(player); return _notice; }
    /// <summary>Test seam: what taking one piece from the tray says and does, driven over no rect
    /// and no cursor.</summary>
    internal string TakeOneForChecks(Player player, string cookedId) { TakeOne(player, cookedId); return _notice; }
    /// <summary>Test seam: TAKE IT ALL, driven over no rect and no cursor.</summary>
    internal string TakeAllForChecks(Player player) { TakeAll(player); return _notice; }

    /// <summary>Test seam: TAKE ONE BACK, and what the screen reported after it.</summary>
    internal string TakeBackForChecks(Player player) { TakeBack(player); return _notice; }

    /// <summary>m:ss for the cooking left - oven cooking runs to minutes, not the seconds the
    /// rest of the screen counts in.</summary>
    private static string Clock(float seconds) { int s = (int)MathF.Ceiling(MathF.Max(0, seconds)); return $"{s / 60}:{s % 60:00}"; }

    // ---- the stove ---------------------------------------------------------
    //
    // Stone and iron rather than another tint of the panels this screen lives among, so the
    // fire reads as a thing made of different stuff. Its flames are drawn as polygons.

    private static readonly Vector4 Brick = new(0.37f, 0.27f, 0.22f, 1f);
    private static readonly Vector4 BrickDark = new(0.29f, 0.21f, 0.17f, 1f);
    private static readonly Vector4 Mortar = new(0.22f, 0.17f, 0.14f, 1f);
    private static readonly Vector4 StoneTop = new(0.40f, 0.42f, 0.46f, 1f);
    private static readonly Vector4 Iron = new(0.15f, 0.16f, 0.19f, 1f);
    private static readonly Vector4 Mouth = new(0.03f, 0.02f, 0.02f, 1f);
    private static readonly Vector4 FlameOuter = new(0.93f, 0.42f, 0.10f, 0.95f);
    private static readonly Vector4 FlameInner = new(1.00f, 0.78f, 0.24f, 0.95f);
    private static readonly Vector4 FlameCore = new(1.00f, 0.95f, 0.78f, 0.90f);
    private static readonly Vector4 Ember = new(0.85f, 0.30f, 0.06f, 1f);

    private void DrawStove(float x, float y, float w, float h, bool lit)
    {
        // The flue, up at one corner.
        float flueW = w * 0.16f, flueH = h * 0.22f;
        float stoveY = y + flueH, stoveH = h - flueH;
        _w.Ui.Rect(x + w * 0.66f, y, flueW, flueH + 4, BrickDark);
        _w.Ui.Rect(x + w * 0.66f - 4, y - 6, flueW + 8, 8, Iron);

        // Brick rows with the mortar joint offset half a brick per row.
        const float BrickW = 34f, BrickH = 18f;
        _w.Ui.Rect(x, stoveY + 10, w, stoveH - 10, Brick);
        // Only whole brick rows are drawn; any remainder is left as plain brick fill.
        int rows = (int)((stoveH - 10) / BrickH);
        for (int r = 0; r < rows; r++)
        {
            float ry = stoveY + 10 + r * BrickH;
            _w.Ui.Rect(x, ry, w, 2, Mortar);
            // Odd rows start half a brick in, so the joints alternate.
            float tum = (r & 1) == 0 ? 0f : BrickW * 0.5f;
            for (float jx = x + tum; jx < x + w; jx += BrickW) _w.Ui.Rect(jx, ry, 2, BrickH, Mortar);
        }

        // The stone hearth-top, with an iron lip under it so the head reads separate from
        // the body rather than melting into it.
        _w.Ui.Rect(x - 8, stoveY, w + 16, 10, StoneTop);
        _w.Ui.Rect(x - 8, stoveY + 10, w + 16, 3, Iron);

        // A pot on the stone top.
        _w.Ui.Rect(x + w * 0.2f, stoveY - 4, w * 0.26f, 4, Iron);

        // The mouth, framed in iron, with iron corners.
        float mw = w * 0.56f, mh = (stoveH - 10) * 0.58f;
        float mx = x + (w - mw) * 0.5f, my = stoveY + stoveH - mh - 14;
        _w.Ui.Rect(mx - 6, my - 8, mw + 12, mh + 14, Iron);
        _w.Ui.Rect(mx, my, mw, mh, Mouth);
        // The corner triangles are 14% of the mouth width, so they scale with the stove.
        float th = mw * 0.14f;
        _w.Ui.Polygon(new Vector2(mx, my), new Vector2(mx + th, my), new Vector2(mx, my + th), new Vector2(mx, my), Iron);
        _w.Ui.Polygon(new Vector2(mx + mw - th, my), new Vector2(mx + mw, my), new Vector2(mx + mw, my + th), new Vector2(mx + mw, my), Iron);

        // The coal bed across the grate.
        float coals = my + mh - 10;
        _w.Ui.Rect(mx + 8, coals, mw - 16, 6, new Vector4(0.2f, 0.18f, 0.17f, 1f));

        if (lit)
        {
            // A soak of heat up into the mouth, the coals, and tongues
            // licking up from behind the grate.
            float glow = 0.22f + 0.10f * MathF.Sin(_clock * 5.3f);
            _w.Ui.Rect(mx, my + mh * 0.35f, mw, mh * 0.65f, Widgets.Fade(Ember, glow));
            _w.Ui.Rect(mx + 8, coals - 2, mw - 16, 4, Ember);
            DrawFlames(mx + 10, coals - 2, mw - 20, mh - 24);
        }
        else
        {
            // Cold coals: a dull line where the fire was.
            _w.Ui.Rect(mx + mw * 0.4f, coals - 2, mw * 0.2f, 3, Widgets.Fade(Ember, 0.25f));
        }

        // The grate bars over the mouth, lit or not.
        for (int i = 0; i < 3; i++)
        {
            float by = my + mh - 22 - i * 9f;
            _w.Ui.Rect(mx, by, mw, 2, Iron);
        }

        // The two feet it stands on.
        _w.Ui.Rect(x + 10, y + h, w * 0.18f, 6, Iron);
        _w.Ui.Rect(x + w - 10 - w * 0.18f, y + h, w * 0.18f, 6, Iron);
    }

    /// <summary>Seven tongues, each their own phase and rate, rising behind the grate - taller
    /// through the middle of the mouth.</summary>
    private void DrawFlames(float x, float floorY, float w, float maxH)
    {
        const int N = 7;
        float spacing = w / N;
        for (int i = 0; i < N; i++)
        {
            float phase = _clock;
            float cx = x + (i + 0.5f) * spacing;
            // The envelope peaks at 1.0 for the middle tongue (i = 3) and falls to about 0.65 at
            // the edges (i = 0 and 6).
            float envelope = 0.55f + 0.45f * MathF.Sin(MathF.PI * (i + 0.5f) / N);   // taller through the middle
            float flicker = 0.5f + 0.5f * MathF.Sin(phase * (5.5f + i * 0.8f) + i * 1.3f);
            float lick = 0.5f + 0.5f * MathF.Sin(phase * 1.7f + i * 0.6f);
            float rise = maxH * envelope * (0.45f + 0.35f * flicker + 0.2f * lick);

            // The tongue leans with the air.
            float sway = MathF.Sin(phase * 3.1f + i * 0.9f) * spacing * 0.25f;
            float baseW = spacing * 1.15f;

            Tongue(cx, floorY, baseW, rise, sway, FlameOuter);
            Tongue(cx, floorY, baseW * 0.62f, rise * 0.66f, sway * 0.8f, FlameInner);
            // Only tongues above 0.75 get a core. That is i = 1 through 5; the two outer ones have
            // none.
            if (envelope > 0.75f) Tongue(cx, floorY, baseW * 0.30f, rise * 0.36f, sway * 0.6f, FlameCore);
        }
    }

    /// <summary>One licking tongue - a single polygon narrowing to a tip that leans with the
    /// sway.</summary>
    private void Tongue(float cx, float floorY, float baseW, float height, float sway, Vector4 colour)
    {
        float topX = cx + sway;
        // The tip is kept at least 2 wide so a narrow core never closes to a point.
        float tipW = MathF.Max(2, baseW * 0.12f);
        _w.Ui.Polygon(
            new Vector2(cx - baseW * 0.5f, floorY),
            new Vector2(cx + baseW * 0.5f, floorY),
            new Vector2(topX + tipW * 0.5f, floorY - height),
            new Vector2(topX - tipW * 0.5f, floorY - height),
            colour);
    }

    /// <summary>The last notice, fading out over its final second.</summary>
    private void DrawNotice(float midX, float y)
    {
        if (_noticeFor <= 0 || _notice.Length == 0) return;
        // With 0.4 seconds left, the alpha is 0.4.
        _w.LabelCentred(midX, y, 1, _notice, Widgets.Fade(Widgets.WarnText, Math.Clamp(_noticeFor / 1f, 0f, 1f)));
    }

    // ---- the tray ----------------------------------------------------------

    private void DrawTray(float x, float y, float w, Player player)
    {
        Oven oven = _oven;

        GmTools.Heading(_w, x, GmTools.HeadY, w, "DONE",
            oven.Tray.Count == 0 ? "NOTHING IS READY YET" : $"{oven.Tray.Count} OF 12");

        // One tile per cooked kind, with how many of it are ready; each drag moves ONE.
        var tiles = new List<Tile>();
        // The tray holds one id per piece. Grouping gives one tile per cooked kind, sorted by id.
        // Ids with no item definition get no tile but still count in Tray.Count.
        foreach (var g in oven.Tray.GroupBy(id => id).OrderBy(g => g.Key))
            if (_items.Find(g.Key) is { } cooked) tiles.Add(new Tile(cooked, g.Count(), true, null));

        // The grid's height leaves room under it for the three take rows, 28 apart.
        float wood = GmTools.FootY - y - 84f - 24f;
        GmTools.ListGround(_w, x, y, w, wood);
        Grid(x, y, wood, tiles, Carry.Done, ref _trayScroll);
        if (tiles.Count == 0)
            _w.LabelCentred(x + w * 0.5f, y + 164f + 24f, 1, "WHAT THE FIRE FINISHES LANDS HERE", Widgets.Dim);

        float takeY = y + wood + 12f;
        GmTools.Action(_w, x, takeY, 398f, "TAKE IT ALL",
            oven.Tray.Count == 0 ? "EMPTY" : $"{oven.Tray.Count} PIECES",
            () => TakeAll(player), oven.Tray.Count > 0, tint: Widgets.Good);
        GmTools.Action(_w, x, takeY + 28f, 398f, "TAKE ONE BACK",
            oven.Waiting.Count == 0 ? "NOTHING WAITING" : $"{oven.Waiting.Count} WAITING",
            () => TakeBack(player), oven.Waiting.Count > 0);
        GmTools.Action(_w, x, takeY + 56f, 398f, "TAKE THE WOOD BACK",
            oven.FuelWhole == 0 ? "NO WHOLE LOGS IN THE BOX"
                                          : $"{oven.FuelWhole} LOGS - {Clock(oven.FuelWhole * 30f)} OF COOKING",
            () => TakeWood(player, 99), oven.FuelWhole > 0);
    }

    /// <summary>Took fires only when the piece really moved into the bag.</summary>
    private void TakeOne(Player player, string cookedId)
    {
        Say(KitchenRules.OvenTakeOne(player, _oven, _items, cookedId, out bool moved));
        // Took fires only when the rule reports a real move. The report to the session is sent
        // either way.
        if (moved) Took?.Invoke(cookedId);
        Report(KitchenKind.OvenTakeOne, cookedId, 1);
    }

    private void TakeAll(Player player)
    {
        Say(KitchenRules.OvenTakeAll(player, _oven, _items, id => Took?.Invoke(id)));
        Report(KitchenKind.OvenTakeAll, "", 0);
    }

    /// <summary>One back per click from the queue's own tail - waiting pieces have not burned,
    /// so they come back out raw.</summary>
    private void TakeBack(Player player)
    {
        // When nothing is waiting, this returns before the rule or the report, so the session
        // hears nothing.
        if (_oven.Waiting.Count == 0) return;
        string say = KitchenRules.OvenTakeBack(player, _oven, _items);
        if (say is not null) Say(say);
        Report(KitchenKind.OvenTakeBack, "", 1);
    }

    // ---- joint eyes: several practitioners at one shared pit ----------------

    /// <summary>The joint session, if there is one.</summary>
    public Func<IKitchenLink> Link { get; set; }

    /// <summary>The oven this screen is OPEN over (null when closed).</summary>
    public Oven Showing => _oven;

    /// <summary>Re-aim the open screen at a different oven WITHOUT the open/close reset.</summary>
    public void Rebind(Oven oven) => _oven = oven;

    /// <summary>Tell the joint session what was done here.</summary>
    private void Report(KitchenKind kind, string id, int amount)
    {
        // With no oven bound, nothing is reported. Link may also be unset, or return null.
        if (_oven is null) return;
        Link?.Invoke()?.Report(kind, _oven, id, amount);
    }

    // ---- the cooking lesson ------------------------------------------------
    //
    // The teach is a checklist that follows the REAL state, a ring on the piece it is talking
    // about, and an outline on the zone it belongs in.

    private (string Raw, string Cooked)? _lesson;
    internal enum LessonStep { Wood, Meat, Cooking, Take }

    /// <summary>Begin showing how food is cooked, for the raw item named and the item it cooks
    /// to.</summary>
    public void BeginLesson(string rawId, string cookedId)
    {
        _lesson = (rawId, cookedId);
        _lessonAge = 0;
    }

    public void EndLesson()
    {
        _lesson = null;
    }

    /// <summary>Whether a cooking lesson is being shown.</summary>
    public bool LessonOn => _lesson is not null;

    /// <summary>What still needs doing, reading the REAL state rather than remembering progress
    /// - it steers on what the player did, not on what it asked for.</summary>
    internal static LessonStep StepOf(Oven oven, string rawId, string cookedId)
    {
        // Order matters here. Cooked meat in the tray wins first, so the lesson ends on Take even
        // with the firebox empty. An empty box comes before checking the meat, so running out of
        // wood sends the lesson back to Wood even while meat waits.
        if (oven.Tray.Contains(cookedId)) return LessonStep.Take;
        if (oven.Fuel == 0) return LessonStep.Wood;

        // Raw meat anywhere past the box counts - on the fire, or waiting.
        bool meat = oven.OnTheFire?.RawId == rawId || oven.Waiting.Any(u => u.RawId == rawId);
        return meat ? LessonStep.Cooking : LessonStep.Meat;
    }

    /// <summary>The line the panel shows for a lesson step, and the gesture that closes it.</summary>
    internal static (string Banner, string Gesture) WordsFor(LessonStep step) => step switch
    {
        LessonStep.Wood => ("WOOD FIRST - NOTHING COOKS WITHOUT IT", "DRAG A LOG INTO THE FIREBOX"),
        LessonStep.Meat => ("NOW THE MEAT", "DRAG THE RAW WOLF MEAT ONTO THE FIRE"),
        LessonStep.Cooking => ("IT COOKS WHILE THE FIRE BURNS", "WATCH THE BAR FILL"),
        _ => ("DONE TO A TURN", "DRAG THE COOKED MEAT BACK INTO YOUR BAG"),
    };

    private void DrawLesson((string Raw, string Cooked) lesson, Player player)
    {
        Oven oven = _oven;
        if (oven is null) return;

        LessonStep step = StepOf(oven, lesson.Raw, lesson.Cooked);
        float pulse = 0.5f + 0.5f * MathF.Cos(_clock * MathF.Tau * 1.2f);
        Vector4 legend = Widgets.Legend;

        // Which tile the step is talking about - the bag's wood, the raw piece, or the cooked
        // one in the tray.
        (float X, float Y, float W, float H)? spot = step switch
        {
            LessonStep.Wood => player.MaterialCount(ForgeMaterial.Wood) > 0 ? _woodTile : null,
            LessonStep.Meat => SpotOf(Carry.Raw, lesson.Raw),
            LessonStep.Take => SpotOf(Carry.Done, lesson.Cooked),
            _ => null,
        };
        (float X, float Y, float W, float H) zone = step switch
        {
            LessonStep.Wood => _boxZone,
            LessonStep.Meat or LessonStep.Cooking => _fireZone,
            _ => _bagZone,
        };

        // The ring that says "this is the thing", held until it is DONE.
        if (spot is { } target)
        {
            _w.Ui.Rect(target.X + 1, target.Y + 1, target.W - 2, target.H - 2, Widgets.Fade(legend, 0.10f + 0.20f * pulse));
            _w.Ui.RectOutline(target.X - 3, target.Y - 3, target.W + 6, target.H + 6, 3, Widgets.Fade(legend, 0.5f + 0.5f * pulse));
        }

        // And the destination, while nothing is in hand.
        if (_carrying == Carry.None)
            _w.Ui.RectOutline(zone.X - 3, zone.Y - 3, zone.W + 6, zone.H + 6, 2, Widgets.Fade(legend, 0.25f + 0.45f * pulse));
        DrawLessonBanner(step);

        // Nothing moves to show the action once one is in hand - DrawCarried is showing the
        // thing itself, and two of them on one pointer would only say the lesson twice.
        if (_carrying != Carry.None || spot is not { } tile || step == LessonStep.Cooking) return;
        ItemDefinition icon = step switch
        {
            LessonStep.Wood => _items.Find(ItemDefinition.MaterialId(ForgeMaterial.Wood)),
            LessonStep.Meat => _items.Find(lesson.Raw),
            _ => _items.Find(lesson.Cooked),
        };
        // An id with no item definition skips the demonstration; the ring and banner still show.
        if (icon is null) return;

        // ONE loop: the piece is lifted off its tile, carried eased to the zone and set down,
        // then the hand rests empty a beat before the next lift.
        float u = (_lessonAge % LessonDragSeconds) / LessonDragSeconds;
        // The hand is hidden for the first 8% and the last 10% of each loop, about 0.15 s and 0.19
        // s at 1.9 s. That gap is the empty beat between drags.
        if (u < 0.08f || u > 0.9f) return;

        // The slide runs from 0.15 to 0.75 of the loop and is then smoothstepped, so it eases in
        // and out. From 0.75 to 0.9 the piece rests on the zone.
        float slide = Math.Clamp((u - 0.15f) / 0.6f, 0f, 1f);
        slide = slide * slide * (3f - 2f * slide);
        // The piece lifts 10 units over 0.08 to 0.15 of the loop, and the lift shrinks to nothing
        // as the slide completes.
        float lift = Math.Clamp((u - 0.08f) / 0.07f, 0f, 1f) * 10 * (1 - slide);
        const float size = 76f * 0.9f;
        Vector2 to = new(zone.X + zone.W * 0.5f, zone.Y + zone.H * 0.5f);
        // The (76 - 68.4) / 2 = 3.8 offset centres the smaller ghost on its tile at the start and
        // fades out as it slides.
        float x = float.Lerp(tile.X, to.X - size * 0.5f, slide) + (tile.W - size) * 0.5f * (1 - slide);
        float y = float.Lerp(tile.Y, to.Y - size * 0.5f, slide) + (tile.H - size) * 0.5f * (1 - slide) - lift;

        _w.Ui.Rect(x, y, size, size, Widgets.Fade(new Vector4(0.09f, 0.10f, 0.13f, 1), 0.8f));
        _w.Ui.RectOutline(x, y, size, size, 1, Widgets.Fade(legend, 0.9f));
        ItemIcon.Draw(_w.Ui, x + 6, y + 6, size - 12, icon);
        InventoryScreen.DrawPointer(_w.Ui, x + size * 0.62f, y + size * 0.58f);
    }

    /// <summary>Where a tile of the named kind and id sits this frame - null when there is none to
    /// point at.</summary>
    internal Vector2? TileCentreForChecks(Carry kind, string itemId)
        => SpotOf(kind, itemId) is { } s ? new Vector2(s.X + s.W * 0.5f, s.Y + s.H * 0.5f) : null;
    /// <summary>Where a zone's midpoint is this frame - what a drag is headed for.</summary>
    internal Vector2 ZoneCentreForChecks(Carry kind)
    {
        (float X, float Y, float W, float H) z = kind switch { Carry.Raw => _fireZone, Carry.Wood => _boxZone, _ => _bagZone };
        return new Vector2(z.X + z.W * 0.5f, z.Y + z.H * 0.5f);
    }
    /// <summary>The bag's wood tile's centre from this frame.</summary>
    internal Vector2 WoodTileCentreForChecks => new(_woodTile.X + _woodTile.W * 0.5f, _woodTile.Y + _woodTile.H * 0.5f);

    private (float X, float Y, float W, float H)? SpotOf(Carry kind, string itemId)
    {
        // The first matching spot is returned; with one tile per raw stack or cooked kind, that is
        // the one shown.
        foreach (Spot s in _spots) if (s.Kind == kind && s.Item.Id == itemId) return (s.X, s.Y, s.W, s.H);
        return null;
    }

    /// <summary>The lesson's two lines, in a panel at the top of the view.</summary>
    private void DrawLessonBanner(LessonStep step)
    {
        var (banner, gesture) = WordsFor(step);
        const float Pw = 700f, Ph = 64f;
        float px = GmTools.ViewX + GmTools.ViewW * 0.5f - Pw * 0.5f, py = GmTools.ViewY + 8;
        _w.Ui.Rect(px, py, Pw, Ph, Widgets.Fade(Widgets.Panel, 0.94f));
        _w.Ui.RectOutline(px, py, Pw, Ph, 1, Widgets.Legend);
        _w.Ui.Rect(px, py, Pw, 3, Widgets.Legend);      // A rule along the top edge.
        _w.Ui.TextShadowed(px + Pw * 0.5f - BitmapFont.Measure(banner, 2) * 0.5f, py + 12, 2, Widgets.White, banner);
        float breathe = 0.78f + 0.22f * MathF.Cos(_clock * MathF.Tau * 0.9f);
        _w.Ui.TextShadowed(px + Pw * 0.5f - BitmapFont.Measure(gesture, 2) * 0.5f, py + 38, 2, Widgets.Fade(Widgets.Legend, breathe), gesture);
    }
}
