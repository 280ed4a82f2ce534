using System.Globalization;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// A history village's windmill, in full, at one size.
///
/// The view is the building with its sails and the stretcher under them, and on either side the
/// two panels you actually put things in and take things out of: flax on the left, linen on the
/// right. What these windmills make is linen.
/// </summary>
public sealed class MillScreen
{
    /// <summary>Sail turns a second at full speed.</summary>
    private const float SailTurnsPerSecond = 0.22f;

    /// <summary>In world units a second, so the linen slides past at the pace it is spun and does
    /// not lerp to a fixed point. Only while the sails are turning.</summary>
    private const float SheetSpeed = 24f;

    /// <summary>The wind taking hold is quick, and running out is slower than coming on.</summary>
    private const float SpinUp = 1.6f;
    private const float SpinDown = 0.8f;

    private readonly Widgets _w;
    private readonly ItemDatabase _items;

    private Mill _mill;
    private string _title;
    private string _where;

    /// <summary>Seconds of animation: the motion, and only the motion. The work is the world's
    /// clock and does not live in here.</summary>
    private float _clock;

    private string _notice;
    private float _noticeFor;

    /// <summary>Where the sails are.</summary>
    private float _angle;

    /// <summary>The sails' own speed, a fraction of full speed, and how far the linen has slid.
    /// The speed eases in and out.</summary>
    private float _speed;
    private double _travel;

    /// <summary>Everything you can carry, where it is laid out this frame (world units). Refilled as
    /// the board is drawn, so it is never stale.</summary>
    private readonly List<Spot> _spots;

    /// <summary>The zone the flax is dropped onto.</summary>
    private (float X, float Y, float W, float H) _millZone;

    /// <summary>The bag's zone, where linen is dropped.</summary>
    private (float X, float Y, float W, float H) _bagZone;

    private Carry _armed;
    private Vector2 _armedAt;
    private Carry _carrying;
    private Vector2 _pointer;

    private const float DragThreshold = 6f;

    private const float StretcherH = 144f;
    private const float RollerR = 30f;
    private const float BundleW = 22f;
    private const float BundleH = 9f;
    private const float WeaveCell = 6f;

    public MillScreen(Widgets widgets, ItemDatabase items)
    {
        _w = widgets;
        _items = items;
        _title = "";
        _where = "";
        _notice = "";
        _spots = [];
    }

    public event Action CloseRequested;

    /// <summary>Linen taken off the tray, so it shows in the journal.</summary>
    public event Action<int> LinenTaken;

    /// <summary>The mill to stand in.</summary>
    public void Open(Mill mill, string title, string where)
    {
        _mill = mill;
        _title = Plain(title);
        _where = Plain(where);
        _notice = "";
        _noticeFor = 0f;
        _carrying = _armed = Carry.None;
        // The speed is snapped rather than eased, so reopening a working mill does not show the
        // sails spinning up from rest.
        _speed = mill.Turning ? 1f : 0f;
    }

    /// <summary>The drawing is pixel sized, so the text is upper cased: the font has no lower case.</summary>
    private static string Plain(string text) => text.ToUpperInvariant();

    private void Say(string line)
    {
        _notice = line;
        _noticeFor = 3f;
    }

    /// <summary>Nothing here scrolls.</summary>
    public void OnScroll(float wheel)
    {
    }

    public void OnKeyDown(Key key)
    {
        if (key == Key.Escape)
        {
            CloseRequested?.Invoke();
        }
    }

    /// <summary>Moves the sails and the linen. The work itself runs on the world's clock.</summary>
    public void Update(float dt)
    {
        // Clamped at zero so the notice's fade alpha is never negative.
        _noticeFor = MathF.Max(0f, _noticeFor - dt);
        _clock += dt;

        float want = _mill is { Turning: true } ? 1f : 0f;
        // Eases the speed towards its target by a share of the gap that depends only on dt, so the
        // frame rate does not change the feel. Coming on uses SpinUp and running out uses
        // SpinDown. At SpinUp 1.6 and dt 1/60 that closes about 2.6% of the gap each frame.
        _speed += (want - _speed) * (1f - MathF.Exp(-(want > _speed ? SpinUp : SpinDown) * dt));
        // The easing only approaches zero and never reaches it, so the speed is snapped to zero
        // once it is small. Otherwise the sails and the sheet would creep on forever.
        if (want == 0f && _speed < 0.004f)
        {
            _speed = 0f;
        }

        // Wrapped to one turn so the angle stays small and keeps its float precision. At full
        // speed, 0.22 turns a second is about 4.5 seconds a turn.
        _angle = (_angle + _speed * SailTurnsPerSecond * MathF.Tau * dt) % MathF.Tau;
        // A double that is never wrapped. It grows by 24 world units a second at full speed and
        // drives both the rollers and the sheet cells.
        _travel += _speed * SheetSpeed * dt;
    }

    public void Draw(int width, int height, Player player)
    {
        float ox = GmTools.Shell(_w, width, height);
        // The spots are refilled on every draw. SpotAt therefore uses the last frame's layout and
        // hits nothing before the first Draw.
        _spots.Clear();

        // The room's tabs at the top right; any of them closes, with Escape as before.
        ForgeChrome.DrawTabs(_w, width, ForgeTab.Portal, "WINDMILL", _ => CloseRequested?.Invoke());

        // Comes after the tabs so the screen can still be closed when no mill is open.
        if (_mill == null)
        {
            return;
        }

        DrawFlax(GmTools.LibX + ox, player);
        DrawMill(GmTools.ViewX + ox, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH, ox);
        DrawLinen(GmTools.FormX + ox, GmTools.FormY, 408f, player);
        DrawCarried();
    }

    private static bool Inside(Vector2 at, (float X, float Y, float W, float H) r) =>
        at.X >= r.X && at.X <= r.X + r.W && at.Y >= r.Y && at.Y <= r.Y + r.H;

    /// <summary>Thing you can carry under the pointer, if any.</summary>
    private Spot? SpotAt(Vector2 at)
    {
        foreach (Spot spot in _spots)
        {
            if (Inside(at, (spot.X, spot.Y, spot.W, spot.H)))
            {
                return spot;
            }
        }

        return null;
    }

    public void OnPointerDown(Vector2 at)
    {
        _pointer = at;
        _carrying = Carry.None;
        // A press only arms what is under it. Nothing is carried until the pointer moves.
        _armed = SpotAt(at)?.Kind ?? Carry.None;
        _armedAt = at;
    }

    public void OnPointerMove(Vector2 at)
    {
        _pointer = at;
        // The pointer must move 6 units before a press becomes a drag, so a slightly shaky click
        // still counts as a click.
        if (_armed != Carry.None && _carrying == Carry.None && Vector2.Distance(at, _armedAt) >= DragThreshold)
        {
            _carrying = _armed;
        }
    }

    public void OnPointerUp(Vector2 at, Player player)
    {
        _pointer = at;
        // The carry state is cleared before anything else, so every return below leaves nothing
        // carried or armed.
        Carry was = _carrying;
        Carry picked = _armed;
        _carrying = _armed = Carry.None;

        if (_mill == null || picked == Carry.None)
        {
            return;
        }

        if (was == Carry.None)
        {
            // A click is the same thing the two buttons do, on the side it was clicked.
            if (SpotAt(at) is { } spot && spot.Kind == picked)
            {
                Act(picked, carried: false, player);
            }

            return;
        }

        // Put it down on the other side and it goes the same way the buttons put it: into the mill,
        // or into the bag. Anywhere else and it stays where it was.
        bool begun = Inside(at, was == Carry.Flax ? _millZone : _bagZone);
        if (begun)
        {
            Act(was, carried: true, player);
        }
        else
        {
            Say(was == Carry.Flax ? "DROP IT ON THE MILL" : "DROP IT ON YOUR BAG");
        }
    }

    private void Act(Carry kind, bool carried, Player player)
    {
        // A carried drop puts in everything that fits, and a click puts in one batch of 5.
        if (kind == Carry.Flax)
        {
            // Carried in, everything that fits. Clicked, one batch.
            Put(player, carried ? int.MaxValue : 5);
        }
        else if (kind == Carry.Linen)
        {
            // Linen is always taken all at once, however it is moved.
            TakeLinen(player, int.MaxValue);
        }
    }

    /// <summary>The thing that follows the pointer. Drawn on top of everything, so the board is not
    /// clipped to its own zone, and so long as the button is down: that is what held down means.</summary>
    private void DrawCarried()
    {
        if (_carrying == Carry.None)
        {
            return;
        }

        (float X, float Y, float W, float H) zone = _carrying == Carry.Flax ? _millZone : _bagZone;
        bool above = Inside(_pointer, zone);

        // Uses SpinUp as a frequency, so the outline pulses 1.6 times a second while it waits
        // outside the zone.
        float pulse = 0.5f + 0.5f * MathF.Cos(_clock * MathF.Tau * SpinUp);
        _w.Ui.RectOutline(zone.X - 3, zone.Y - 3, zone.W + 6, zone.H + 6, 2f,
            Widgets.Fade(Widgets.Legend, above ? 0.95f : 0.35f + 0.35f * pulse));

        const float pull = 68.4f;
        // The carried square is centred on the pointer.
        float at = pull, x = _pointer.X - at / 2f, y = _pointer.Y - at / 2f;
        _w.Ui.Rect(x, y, at, at, Widgets.Fade(Widgets.PanelLight, 0.85f));
        _w.Ui.RectOutline(x, y, at, at, 1f, Widgets.Fade(Widgets.Legend, 0.9f));
        ItemIcon.Draw(_w.Ui, x + 6, y + 6, at - 12, _carrying == Carry.Flax ? FlaxItem : LinenItem, 1f);
    }

    private ItemDefinition FlaxItem =>
        _items.Find("material_flax") ?? ItemDefinition.NewMaterial(ForgeMaterial.Flax);

    private ItemDefinition LinenItem =>
        _items.Find("material_linencream") ?? ItemDefinition.NewMaterial(ForgeMaterial.LinenCream);

    /// <summary>A framed item slot. Something you can carry only when <paramref name="carry"/> is
    /// not <see cref="Carry.None"/> and it holds an item, so an empty tray is not something you can drag.</summary>
    private void Slot(float x, float y, ItemDefinition item, int count, bool dim, Carry carry)
    {
        const float size = 76f;

        // An empty slot adds no spot, so an empty tray or bag cannot be picked up.
        bool filled = item != null && carry != Carry.None;
        bool ready = filled && _w.Hovered(x, y, size, size);
        if (filled)
        {
            _spots.Add(new Spot(x, y, size, size, carry));
        }

        _w.Ui.Rect(x, y, size, size, item == null ? Widgets.Fade(Widgets.PanelLight, 0.55f) : Widgets.PanelLight);
        if (ready)
        {
            _w.Ui.Rect(x, y, size, size, Widgets.AccentWash);
        }

        _w.Ui.RectOutline(x, y, size, size, 1f,
            ready ? Widgets.Accent
            : item == null ? Widgets.Fade(Widgets.Border, 0.5f)
            : dim ? Widgets.Border
            : Rarities.Colour(item.Rarity));

        if (item == null)
        {
            return;
        }

        ItemIcon.Draw(_w.Ui, x + 8f, y + 8f, size - 16f, item, 1f);
        if (dim)
        {
            _w.Ui.Rect(x + 1, y + 1, size - 2, size - 2, Widgets.Fade(Widgets.Panel, 0.5f));
        }

        if (count > 1)
        {
            Count(x, y, size, $"X{count}");
        }
    }

    private void Count(float x, float y, float size, string count)
    {
        float width = BitmapFont.Measure(count, 1) + 6;
        _w.Ui.Rect(x + size - 3 - width, y + size - 16, width, 13, new Vector4(0, 0, 0, 0.65f));
        _w.Label(x + size - width, y + size - 14, 1, count, Widgets.White);
    }

    // --- the flax side -------------------------------------------------------------------------

    private void DrawFlax(float x, Player player)
    {
        Mill mill = _mill;
        int have = player.MaterialCount(ForgeMaterial.Flax);
        bool can_put = have > 0 && mill.Room > 0;

        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "FLAX", $"{have} IN YOUR BAG");

        GmTools.Search(_w, x, GmTools.SearchY, 420f, have == 0
                ? "NO FLAX IN YOUR BAG"
                : mill.Room == 0 ? "THE MILL IS FULL" : "DRAG IT ONTO THE MILL",
            $"{mill.Waiting} OF {99} WAITING");
        // The bag's drop zone runs from the search row down to 8 units above the footer.
        _bagZone = (x, GmTools.SearchY, 420f, GmTools.FootY - 8 - GmTools.SearchY);

        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);
        float pad = x + 8, py = GmTools.ListY + 6;
        Slot(pad, py, have > 0 ? FlaxItem : null, have, mill.Room == 0, Carry.Flax);

        float column = pad + 76f + 14f;
        if (have > 0)
        {
            _w.Label(column, py + 6, 2, "FLAX", Widgets.White);
            _w.Label(column, py + 30, 1, "DRAG IT ONTO THE MILL - ALL THAT FITS GOES IN", Widgets.Dim);
            _w.Label(column, py + 46, 1, "OR CLICK IT FOR ONE BATCH OF " + Number(5), Widgets.Dim);
        }

        float action_y = py + 76f + 12;
        GmTools.Action(_w, x, action_y, 410f, "PUT " + Number(5) + " IN",
            have == 0 ? "NO FLAX" : mill.Room == 0 ? "THE MILL IS FULL" : $"{Math.Min(5, Math.Min(have, mill.Room))} FLAX",
            () => Put(player, 5), can_put);

        if (have == 0)
        {
            float mid = x + 210f;
            float y = action_y + 28 + 28;
            _w.LabelCentred(mid, y, 1, "NO FLAX IN YOUR BAG", Widgets.Dim);
            _w.LabelCentred(mid, y + 18, 1, "FLAX GROWS WILD ON PLAINS AND IN FORESTS - PULL IT WITH E", Widgets.Dim);
        }

        GmTools.Foot(_w, x, GmTools.FootY, 148f, "BACK", () => CloseRequested?.Invoke(), false, true);
        GmTools.Foot(_w, x + 156f, GmTools.FootY, 180f, "PUT ALL IN",
            () => Put(player, int.MaxValue), false, can_put, Widgets.Good);
    }

    private void Put(Player player, int want)
    {
        Mill mill = _mill;
        if (mill == null)
        {
            return;
        }

        Say(KitchenRules.MillPut(player, mill, want));
        // Reports the amount asked for, not the amount that moved. The host runs the same request
        // itself.
        Report(KitchenKind.MillPut, "", want);
    }

    /// <summary>What the screen says when it puts flax in, without drawing it. The click and the
    /// drag are the same rule, so the checks hold the rule rather than one of its two paths.</summary>
    internal string PutForChecks(Player player, int count)
    {
        Put(player, count);
        return _notice;
    }

    // --- the wind ------------------------------------------------------------------------------

    private void DrawMill(float x, float y, float w, float h, float ox)
    {
        Mill mill = _mill;

        GmTools.Hint(_w, GmTools.CanvasX + ox, GmTools.HeadY, GmTools.CanvasW,
            _where.Length > 0 ? _title + " - " + _where : _title);
        GmTools.CanvasFrame(_w, x, y, w, h);

        // The whole canvas counts as the mill for a drop.
        _millZone = (x, y, w, h);

        float cx = x + w * 0.5f;
        bool has = mill.Working > 0;
        bool turning = mill.Turning;

        float length = MathF.Min(150f, h * 0.165f);
        float hub = y + 14 + length + 8;
        float top = hub + length + 22;
        float bottom = top + StretcherH;

        DrawTower(cx, hub - 26, bottom);
        DrawSails(cx, hub, length);
        DrawStretcher(cx, top, MathF.Min(580f, w - 60), mill);

        float below = bottom + 30;
        if (has)
        {
            _w.LabelCentred(cx, below, 2, $"{Number(mill.Working)} ON THE STRETCHER", Widgets.White);
            _w.LabelCentred(cx, below + 24, 1,
                turning ? "THE SAILS ARE TURNING" : "DONE - THE TRAY IS FULL, TAKE SOME LINEN",
                turning ? Widgets.Dim : Widgets.DangerText);
        }
        else
        {
            _w.LabelCentred(cx, below, 2, "THE STRETCHER IS BARE", Widgets.Fade(Widgets.Dim, 0.7f));
            _w.LabelCentred(cx, below + 24, 1, "PUT FLAX IN AND THE SAILS TURN", Widgets.Dim);
        }

        // The batch timer.
        float bar_w = MathF.Min(460f, w - 80), bar_h = 26;
        float bx = cx - bar_w * 0.5f, by = below + 56;
        _w.Ui.Rect(bx, by, bar_w, bar_h, Widgets.Fade(Widgets.Shade, 0.75f));
        _w.Ui.RectOutline(bx, by, bar_w, bar_h, 1, Widgets.Border);
        if (has)
        {
            float left = (bar_w - 2) * mill.Progress;
            _w.Ui.Rect(bx + 1, by + 1, left, bar_h - 2,
                turning ? Widgets.Warn : Widgets.Fade(Widgets.Warn, 0.45f));
        }
        _w.LabelCentred(cx, by + bar_h + 10, 2,
            !has ? "" : turning ? $"{MathF.Ceiling(mill.Remaining):0}S LEFT" : "TRAY FULL - TAKE LINEN",
            turning ? Widgets.WarnText : Widgets.DangerText);

        float queue_y = by + bar_h + 52;
        DrawQueue(bx, queue_y, bar_w, mill);
        _w.LabelCentred(cx, queue_y + 62, 1,
            $"NO FUEL - THE WIND DOES THE WORK. {Number(5)} AT A TIME, {Seconds(mill.BatchSeconds)} A BATCH",
            Widgets.Dim);

        float rx = x + 12;
        rx += GmTools.Readout(_w, rx, y + h - 32, $"WAITING {mill.Waiting}", false);
        rx += GmTools.Readout(_w, rx, y + h - 32, $"STRETCHING {mill.Working}", false);
        rx += GmTools.Readout(_w, rx, y + h - 32, $"LINEN {mill.Tray}", mill.Tray >= 99);
        if (turning)
        {
            GmTools.Readout(_w, rx, y + h - 32, $"{MathF.Ceiling(mill.Remaining):0}S", true);
        }

        DrawNotice(cx, y + h - 56);
    }

    private void DrawQueue(float x, float y, float w, Mill mill)
    {
        _w.Label(x, y - 16, 1, "IN THE QUEUE", Widgets.Dim);
        _w.Ui.Rect(x, y, w, 14, Widgets.Fade(Widgets.Shade, 0.75f));
        _w.Ui.RectOutline(x, y, w, 14, 1, Widgets.Border);

        // The fill is the share of 99 that is waiting.
        _w.Ui.Rect(x + 1, y + 1, (w - 2) * mill.Waiting / 99f, 12, Straw);

        // A tick mark at every batch.
        for (int i = 1; i * 5 < 99; i++)
        {
            _w.Ui.Rect(x + w * i * 5f / 99f, y + 1, 1, 12, Widgets.Fade(Widgets.Border, 0.8f));
        }

        _w.LabelCentred(x + w * 0.5f, y + 24, 2, $"{mill.Waiting} OF {99} WAITING",
            mill.Waiting > 0 ? Widgets.White : Widgets.Dim);
    }

    private void DrawNotice(float midX, float y)
    {
        // A notice shows only while its timer runs, and it fades out over its last second.
        if (_noticeFor <= 0 || _notice.Length == 0)
        {
            return;
        }

        _w.LabelCentred(midX, y, 1, _notice, Widgets.Fade(Widgets.WarnText, Math.Clamp(_noticeFor, 0f, 1f)));
    }

    // --- the linen side ------------------------------------------------------------------------

    private void DrawLinen(float x, float y, float w, Player player)
    {
        Mill mill = _mill;

        GmTools.Heading(_w, x, GmTools.HeadY, w, "LINEN", $"{mill.Tray} OF {99} READY");

        float below = GmTools.FootY - y - 56 - 24;
        GmTools.ListGround(_w, x, y, w, below);

        float pad = x + 8;
        float py = y + 6;
        Slot(pad, py, mill.Tray > 0 ? LinenItem : null, mill.Tray, false, Carry.Linen);

        float column = pad + 76f + 14f;
        if (mill.Tray > 0)
        {
            _w.Label(column, py + 6, 2, "LINEN", Widgets.White);
            _w.Label(column, py + 30, 1, "CLICK IT TO TAKE ALL THAT FITS", Widgets.Dim);
            _w.Label(column, py + 46, 1, "OR DRAG IT ONTO YOUR BAG", Widgets.Dim);
        }
        else
        {
            _w.LabelCentred(x + w * 0.5f, py + 76 + 24, 1, "WHAT THE WIND FINISHES LANDS HERE", Widgets.Dim);
        }

        float action_y = y + below + 12;
        GmTools.Action(_w, x, action_y, 398f, "TAKE IT ALL",
            mill.Tray == 0 ? "NOTHING READY" : $"{mill.Tray} LINEN",
            () => TakeLinen(player, int.MaxValue), mill.Tray > 0, Widgets.Good);
        // Returns waiting flax to the bag. Quiet until something waits.
        GmTools.Action(_w, x, action_y + 28, 398f, "TAKE THE FLAX BACK",
            mill.Waiting == 0 ? "NOTHING WAITING" : $"{mill.Waiting} WAITING",
            () => TakeBack(player, int.MaxValue), mill.Waiting > 0);
    }

    /// <summary>Takes linen off the tray and counts it in the journal.</summary>
    private void TakeLinen(Player player, int want)
    {
        Mill mill = _mill;
        if (mill == null)
        {
            return;
        }

        Say(KitchenRules.MillTakeLinen(player, mill, want, landed => LinenTaken?.Invoke(landed)));
        Report(KitchenKind.MillTakeLinen, "", want);
    }

    /// <summary>Returns waiting flax to the bag and reports it.</summary>
    private void TakeBack(Player player, int want)
    {
        Mill mill = _mill;
        if (mill == null)
        {
            return;
        }

        Say(KitchenRules.MillTakeBack(player, mill, want));
        Report(KitchenKind.MillTakeBack, "", want);
    }

    /// <summary>The open world's link: what is done to the mill here is reported through it to the
    /// host, which runs it.</summary>
    public Func<IKitchenLink> Link { get; set; }

    /// <summary>The mill on show.</summary>
    public Mill Showing => _mill;

    /// <summary>
    /// Swaps the mill without resetting the notice, the carry state or the sail speed, unlike Open.
    /// </summary>
    public void Rebind(Mill mill) => _mill = mill;

    private void Report(KitchenKind kind, string id = "", int amount = 0)
    {
        Mill mill = _mill;
        if (mill != null)
        {
            // Nothing is reported when there is no link, or when the link gives back null.
            Link?.Invoke()?.Report(kind, mill, id, amount);
        }
    }

    internal string TakeLinenForChecks(Player player, int count)
    {
        TakeLinen(player, count);
        return _notice;
    }

    internal string TakeBackForChecks(Player player, int count)
    {
        TakeBack(player, count);
        return _notice;
    }

    private static readonly string[] Words = ["NO", "ONE", "TWO", "THREE", "FOUR", "FIVE", "SIX", "SEVEN", "EIGHT", "NINE"];

    /// <summary>
    /// Numbers 0 to 9 are shown as words, with 0 as NO. Anything else is shown as digits, so 10
    /// shows as 10.
    /// </summary>
    private static string Number(int n) =>
        n >= 0 && n < Words.Length ? Words[n] : n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Shows at most one decimal: 12.5 gives 12.5S and 12 gives 12S.
    /// </summary>
    private static string Seconds(float seconds) =>
        seconds.ToString("0.#", CultureInfo.InvariantCulture) + "S";

    // --- the machine ---------------------------------------------------------------------------

    private static readonly Vector4 Timber = new(0.42f, 0.29f, 0.17f, 1f);
    private static readonly Vector4 TimberLight = new(0.56f, 0.41f, 0.25f, 1f);
    private static readonly Vector4 TimberDark = new(0.26f, 0.18f, 0.11f, 1f);
    private static readonly Vector4 Stone = new(0.47f, 0.45f, 0.43f, 1f);
    private static readonly Vector4 StoneDark = new(0.40f, 0.38f, 0.37f, 1f);
    private static readonly Vector4 Roof = new(0.36f, 0.24f, 0.19f, 1f);
    private static readonly Vector4 Iron = new(0.15f, 0.16f, 0.19f, 1f);
    private static readonly Vector4 Hole = new(0.04f, 0.03f, 0.03f, 1f);
    private static readonly Vector4 Leather = new(0.45f, 0.30f, 0.17f, 1f);
    private static readonly Vector4 Straw = new(0.75f, 0.71f, 0.42f, 1f);
    private static readonly Vector4 StrawDark = new(0.63f, 0.59f, 0.33f, 1f);
    private static readonly Vector4 Cream = new(0.88f, 0.84f, 0.75f, 1f);
    private static readonly Vector4 CreamShade = new(0.76f, 0.71f, 0.60f, 1f);
    private static readonly Vector4 Sailcloth = new(0.88f, 0.84f, 0.75f, 0.9f);

    /// <summary>
    /// Moves d along angle a and o across it, measured from c. The sails are drawn with it.
    /// </summary>
    private static Vector2 Rot(Vector2 c, float a, float d, float o) =>
        new(c.X + MathF.Cos(a) * d - MathF.Sin(a) * o, c.Y + MathF.Sin(a) * d + MathF.Cos(a) * o);

    private void Disc(float cx, float cy, float r, Vector4 colour)
    {
        const int steps = 16;
        Vector2 centre = new(cx, cy);
        Vector2 previous = new(cx + r, cy);
        for (int i = 1; i <= steps; i++)
        {
            float a = MathF.Tau * i / steps;
            Vector2 next = new(cx + MathF.Cos(a) * r, cy + MathF.Sin(a) * r);
            // Each slice is a triangle, given as a quad with its last corner repeated.
            _w.Ui.Polygon(centre, previous, next, next, colour);
            previous = next;
        }
    }

    /// <summary>Four sails from one hub, each a tapered plank of canvas with ropes across it,
    /// turned by <see cref="_angle"/>.</summary>
    private void DrawSails(float cx, float cy, float length)
    {
        Vector2 hub = new(cx, cy);
        float near = length * 0.2f;
        float width = length * 0.27f;
        const float lean = -6f;

        for (int i = 0; i < 4; i++)
        {
            float a = _angle + i * MathF.PI * 0.5f;
            float far = length;

            _w.Ui.Polygon(Rot(hub, a, near, lean), Rot(hub, a, far, lean),
                Rot(hub, a, far, lean - width), Rot(hub, a, near, lean - width), Sailcloth);

            // The ropes that make a sail a sail rather than a board.
            const int ropes = 5;
            for (int r = 0; r <= ropes; r++)
            {
                float t = near + (far - near) * r / ropes;
                _w.Ui.Line(Rot(hub, a, t, lean), Rot(hub, a, t, lean - width), 2f, TimberDark);
            }

            _w.Ui.Line(Rot(hub, a, near, lean - width), Rot(hub, a, far, lean - width), 3f, Timber);

            // The sweep: the timber the sail is fixed onto.
            _w.Ui.Line(hub, Rot(hub, a, far + 6, 0), 7f, Timber);
        }

        Disc(cx, cy, 17, Iron);
        Disc(cx, cy, 9, Timber);
    }

    /// <summary>The mill's tower: coursed masonry tapering up to the cap, with the spindle hole and
    /// the door.</summary>
    private void DrawTower(float cx, float top, float bottom)
    {
        // Coursed masonry under the sails, alternate courses shaded, wider at the foot.
        int courses = (int)MathF.Ceiling((bottom - top) / 14f);
        for (int i = 0; i < courses; i++)
        {
            float cy = top + i * 14f;
            // The course width goes from 80 at the top to 150 at the foot. Each course is sampled
            // at its own middle.
            float taper = float.Lerp(80f, 150f, (i + 0.5f) / courses);
            // The last course is cut short so it does not pass the bottom.
            _w.Ui.Rect(cx - taper * 0.5f, cy, taper, MathF.Min(14f, bottom - cy),
                (i & 1) == 0 ? Stone : StoneDark);
        }

        _w.Ui.Polygon(new Vector2(cx - 52.8f, top), new Vector2(cx + 52.8f, top),
            new Vector2(cx + 8, top - 40), new Vector2(cx - 8, top - 40), Roof);

        // The sail spindle through the lintel.
        _w.Ui.Rect(cx - 6, top + 46, 12, 22, Hole);

        // The door at the foot.
        _w.Ui.Rect(cx - 13, bottom - 42, 26, 42, Hole);
        _w.Ui.Rect(cx - 16, bottom - 46, 32, 5, Iron);
    }

    /// <summary>The stretcher: a frame with a feed roller and a drawing roller, the sheet running
    /// between them and turning from straw to cream past the middle, the batch in progress on top,
    /// the queued bundles stacked to the left and the finished linen piled at the right.</summary>
    private void DrawStretcher(float cx, float top, float width, Mill mill)
    {
        float left = cx - width * 0.5f, right = cx + width * 0.5f;
        float bottom = top + StretcherH;

        float frame_left = left + 120, frame_right = right;
        float feed = frame_left + 44, draw = frame_right - 44;
        float sheet_y = top + 34;
        const float sheet_h = 8;
        float axle = sheet_y + sheet_h + RollerR;
        float beam = axle + 16;
        float floor = bottom - 16;
        float mid = (feed + draw) * 0.5f;

        _w.Ui.Rect(left - 12, bottom, width + 24, 3, Widgets.Fade(Widgets.Border, 0.9f));

        _w.Ui.Rect(frame_left + 6, beam, 14, bottom - beam, TimberDark);
        _w.Ui.Rect(frame_right - 20, beam, 14, bottom - beam, TimberDark);
        _w.Ui.Rect(frame_left + 6, floor, frame_right - frame_left - 12, 6, TimberDark);
        _w.Ui.Rect(frame_left, beam, frame_right - frame_left, 12, Timber);
        _w.Ui.Rect(frame_left, beam, frame_right - frame_left, 3, TimberLight);
        _w.Ui.Rect(mid - 4, sheet_y - 26, 8, beam - sheet_y + 26, TimberDark);

        // Dividing the travel by the roller radius turns distance into an angle, so the roller rim
        // moves at the same pace as the sheet.
        float roll = (float)(_travel / RollerR % MathF.Tau);
        DrawRoller(feed, axle, roll, cog: false);
        DrawRoller(draw, axle, roll, cog: true);

        // The sheet, in cells that slide with the linen.
        double cells = _travel / WeaveCell;
        // The travel is split into whole cells and a fraction. The fraction shifts the drawing,
        // and the whole count gives each cell a fixed identity.
        long whole = (long)Math.Floor(cells);
        float frac = (float)(cells - whole);
        // Starts at -1 so a part cell is still drawn at the feed end as the sheet slides in. The
        // sheet is clipped to the span between the rollers.
        for (int s = -1; feed + s * WeaveCell < draw; s++)
        {
            float from = MathF.Max(feed, feed + (s + frac) * WeaveCell);
            float to = MathF.Min(draw, feed + (s + frac + 1f) * WeaveCell);
            if (to <= from)
            {
                continue;
            }

            // How far along the span the cell sits, mapped so that 0.38 of the way gives 0 and
            // 0.62 gives 1. At the middle, 0.5 gives 0.5, so about half the cells there show
            // cream.
            float spun = Math.Clamp((((from + to) * 0.5f - feed) / (draw - feed) - 0.38f) / 0.24f, 0f, 1f);
            // The cell number is the slot minus the whole cells travelled. A cell therefore keeps
            // its speck, and its colour, as it slides along.
            long cell = s - whole;
            _w.Ui.Rect(from, sheet_y, to - from, sheet_h, Speck(cell) < spun ? Cream : Straw);
            // Every fourth cell carries a faint seam, and the seams slide with the cells.
            if ((cell & 3L) == 0L)
            {
                _w.Ui.Rect(from, sheet_y + 1, 1.5f, sheet_h - 2, Widgets.Fade(TimberDark, 0.3f));
            }
        }

        _w.Ui.Rect(mid - 13, sheet_y - 30, 26, 6, Iron);
        _w.Ui.Rect(mid - 1, sheet_y - 24, 3, 26, Iron);

        DrawBatch(feed, draw, sheet_y, mill);

        // Queued flax: bundles stacked left of the frame, narrowing as they climb.
        int queued = (mill.Waiting + 5 - 1) / 5;
        float room = frame_left - 10 - left;
        int tier = 0;
        int placed = 0;
        while (placed < queued)
        {
            // Each row loses one bundle every two tiers and never holds fewer than one. Tiers 0
            // and 1 hold 5 bundles, and tiers 2 and 3 hold 4.
            int columnN = Math.Max(1, 5 - tier / 2);
            float span = columnN * 24f;
            for (int j = 0; j < columnN && placed < queued; j++, placed++)
            {
                Bundle(left + (room - span) * 0.5f + j * 24f, bottom - (tier + 1) * 10f,
                    (placed & 1) == 0 ? Straw : StrawDark);
            }

            tier++;
        }

        // Finished linen, folded in a pile at the drawing end.
        int stock = (mill.Tray + 9) / 10;
        for (int i = 0; i < stock; i++)
        {
            _w.Ui.Rect(frame_right - 40, floor - (i + 1) * 3, 58, 3,
                (i & 1) == 0 ? Cream : CreamShade);
        }
    }

    /// <summary>A roller with two spokes, turned by <paramref name="roll"/>; the drawing roller
    /// carries a cog.</summary>
    private void DrawRoller(float cx, float cy, float roll, bool cog)
    {
        Vector2 centre = new(cx, cy);
        Disc(cx, cy, RollerR, TimberDark);
        Disc(cx, cy, 27, Timber);
        for (int i = 0; i < 2; i++)
        {
            float a = roll + i * MathF.PI * 0.5f;
            _w.Ui.Line(Rot(centre, a, -24, 0), Rot(centre, a, 24, 0), 5f, TimberLight);
        }

        if (cog)
        {
            const int teeth = 12;
            for (int i = 0; i < teeth; i++)
            {
                float a = roll + i * MathF.Tau / teeth;
                _w.Ui.Polygon(Rot(centre, a, 29, -3.5f), Rot(centre, a, 36, -2.5f),
                    Rot(centre, a, 36, 2.5f), Rot(centre, a, 29, 3.5f), Iron);
            }
        }

        Disc(cx, cy, 5, Iron);
    }

    /// <summary>The batch in progress: a stack of strips riding along the sheet from the feed roller
    /// towards the drawing roller, turning from straw to cream as it goes.</summary>
    private void DrawBatch(float feedX, float drawX, float sheetY, Mill mill)
    {
        if (mill.Working <= 0)
        {
            return;
        }

        float progress = mill.Progress;
        // 38 is the strip width, and 10 is kept clear at each end. At progress 1 the strip's right
        // edge sits 10 short of the drawing roller.
        float at = feedX + 10 + (drawX - feedX - 20 - 38) * progress;

        Vector4 cloth = Vector4.Lerp(Straw, Cream, progress);
        for (int i = 0; i < mill.Working; i++)
        {
            // Offsets each strip by -4, -2, 0, 2 or 4 so the stack looks uneven. The first strip
            // gets -4 and the second gets 0.
            float jog = (i * 7 % 5 - 2) * 2f;
            float sy = sheetY - (i + 1) * 4f;
            _w.Ui.Rect(at + jog, sy, 38, 3, cloth);
            _w.Ui.Rect(at + jog, sy + 3, 38, 1, Widgets.Fade(TimberDark, 0.35f));
        }

        // The strap is as tall as the stack, at 4 units a strip.
        _w.Ui.Rect(at + 19 - 1.5f, sheetY - mill.Working * 4f, 3, mill.Working * 4f, Leather);
    }

    private void Bundle(float x, float y, Vector4 tone)
    {
        _w.Ui.Rect(x, y, BundleW, BundleH, tone);
        _w.Ui.Rect(x, y, BundleW, 2, Widgets.Fade(Cream, 0.25f));
        _w.Ui.Rect(x + BundleW / 2 - 2, y, 4, BundleH, Leather);
    }

    /// <summary>Deterministic specks so the sheet does not swim between frames.</summary>
    private static float Speck(long cell) =>
        (float)((uint)(cell & 0x3ffL) * 2654435761u >> 24) / 255f;

    private readonly record struct Spot(float X, float Y, float W, float H, Carry Kind);

    internal enum Carry
    {
        None,
        Flax,
        Linen,
    }
}
