using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The smelting furnace: the smelts your smithing knows, with what each costs out of the bag, on
/// the left; the fire, the queue behind it and the firebox in the middle; the tray of bars on the
/// right. One batch smelts at a time and the next lights itself, while the firebox has wood.
/// Every move here is a button, and what the buttons do is <see cref="FurnaceRules"/>.
/// </summary>
public sealed class FurnaceScreen
{
    private readonly Widgets _w;
    private readonly ItemDatabase _items;

    private Furnace _furnace;
    private string _title;
    private string _where;

    private string _notice;
    private float _noticeFor;
    private float _clock;

    /// <summary>The first smelt shown in the list.</summary>
    private int _scroll;

    /// <summary>How tall one smelt's row stands in the list.</summary>
    private const float RecipeRowH = 92f;

    /// <summary>One queue tile, and the step from one to the next.</summary>
    private const float QueueTile = 52f;
    private const float QueuePitch = 58f;

    public FurnaceScreen(Widgets widgets, ItemDatabase items)
    {
        _w = widgets;
        _items = items;
        _title = "";
        _where = "";
        _notice = "";
    }

    public event Action CloseRequested;

    /// <summary>Open for the furnace that was clicked; <paramref name="where"/> names the station
    /// it stands at.</summary>
    public void Open(Furnace furnace, string title, string where)
    {
        _furnace = furnace;
        _title = (title ?? "").ToUpperInvariant();
        _where = (where ?? "").ToUpperInvariant();
        _notice = "";
        _noticeFor = 0f;
        _scroll = 0;
    }

    /// <summary>The open world's link: what is done to the furnace here is reported through it to
    /// the host, which runs it.</summary>
    public Func<IKitchenLink> Link { get; set; }

    /// <summary>The furnace on show; null while the screen is closed.</summary>
    public Furnace Showing => _furnace;

    /// <summary>Swaps the furnace without resetting the notice or the list, unlike Open.</summary>
    public void Rebind(Furnace furnace) => _furnace = furnace;

    /// <summary>A notice lives three seconds and fades over its last one.</summary>
    private void Say(string line)
    {
        if (line is null) return;
        _notice = line;
        _noticeFor = 3f;
    }

    /// <summary>One smelt per wheel event, up or down the list.</summary>
    public void OnScroll(float wheel)
    {
        int most = Math.Max(0, SmithingSkill.Recipes.Count - 1);
        _scroll = Math.Clamp(_scroll - Math.Sign(wheel), 0, most);
    }

    /// <summary>The flames move; the smelting itself runs on the world's clock.</summary>
    public void Update(float dt)
    {
        _noticeFor = MathF.Max(0f, _noticeFor - dt);
        _clock += dt;
    }

    public void Draw(int width, int height, Player player)
    {
        float ox = GmTools.Shell(_w, width, height);
        ForgeChrome.DrawTabs(_w, width, ForgeTab.Portal, "FURNACE", _ => CloseRequested?.Invoke());
        // After the tabs, so the screen can still be closed with no furnace open.
        if (_furnace == null) return;

        DrawSmelts(GmTools.LibX + ox, player);
        DrawFire(GmTools.ViewX + ox, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH, ox, player);
        DrawTray(GmTools.FormX + ox, GmTools.FormY, 408f, player);
    }

    // --- the smelts ----------------------------------------------------------------------------

    private void DrawSmelts(float x, Player player)
    {
        int skill = player.Attributes.Smithing;
        int room = SmithingSkill.QueueSize(skill);
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "SMELTS", $"SMITHING {skill}");
        GmTools.Search(_w, x, GmTools.SearchY, 420f,
            _furnace.HasRoom(room) ? "PUT ORE IN, A BATCH AT A TIME" : "THE FURNACE IS FULL",
            $"{_furnace.Waiting.Count} OF {room} WAITING");

        float listH = GmTools.FootY - 8 - GmTools.ListY;
        GmTools.ListGround(_w, x, GmTools.ListY, 420f, listH);
        var recipes = SmithingSkill.Recipes;
        float y = GmTools.ListY + 6;
        for (int i = _scroll; i < recipes.Count && y + RecipeRowH <= GmTools.ListY + listH; i++)
        {
            DrawSmelt(x + 8, y, 404f, recipes[i], player, skill);
            y += RecipeRowH;
        }

        GmTools.Foot(_w, x, GmTools.FootY, 148f, "BACK", () => CloseRequested?.Invoke());
    }

    private void DrawSmelt(float x, float y, float w, SmeltRecipe recipe, Player player, int skill)
    {
        bool known = SmithingSkill.CanSmelt(recipe, skill);
        int batches = FurnaceRules.BatchesInBag(player, recipe);
        bool room = _furnace.HasRoom(SmithingSkill.QueueSize(skill));
        bool can = known && batches > 0 && room;

        ItemIcon.DrawMaterial(_w.Ui, x, y, 52f, recipe.Output);
        if (!known) _w.Ui.Rect(x, y, 52f, 52f, Widgets.Fade(Widgets.Panel, 0.5f));
        float tx = x + 60f;
        _w.Label(tx, y + 2, 2, recipe.Name.ToUpperInvariant(), known ? Widgets.White : Widgets.Dim);
        _w.Label(tx, y + 24, 1, FurnaceRules.Cost(recipe), Widgets.Dim);
        _w.Label(tx, y + 38, 1,
            !known ? "ASKS FOR SMITHING " + recipe.Level
            : $"{recipe.Yield} {FurnaceRules.Name(recipe.Output)} - {batches} IN YOUR BAG",
            known ? Widgets.Dim : Widgets.DangerText);

        _w.Button(tx, y + 56, 140f, 28f, "ONE BATCH", () => Put(player, recipe, 1), enabled: can);
        _w.Button(tx + 148f, y + 56, 140f, 28f, "ALL THAT FITS", () => Put(player, recipe, int.MaxValue),
            Widgets.Good, can);
    }

    private void Put(Player player, SmeltRecipe recipe, int batches)
    {
        if (_furnace == null) return;
        Say(FurnaceRules.Put(player, _furnace, recipe, batches));
        // The host runs the same request itself, so the amount asked for is what is reported.
        Report(KitchenKind.FurnacePut, recipe.Id, batches);
    }

    // --- the fire ------------------------------------------------------------------------------

    private void DrawFire(float x, float y, float w, float h, float ox, Player player)
    {
        Furnace furnace = _furnace;
        GmTools.Hint(_w, GmTools.CanvasX + ox, GmTools.HeadY, GmTools.CanvasW,
            _where.Length > 0 ? _title + " - " + _where : _title);
        GmTools.CanvasFrame(_w, x, y, w, h);
        float cx = x + w * 0.5f;

        SmeltUnit now = furnace.OnTheFire;
        bool busy = now != null;
        bool lit = furnace.Burning;

        // The mouth of the furnace, glowing while it burns.
        float mouthW = MathF.Min(320f, w * 0.4f), mouthH = MathF.Min(200f, h * 0.22f);
        float mouthX = cx - mouthW * 0.5f, mouthY = y + h * 0.08f;
        DrawMouth(mouthX, mouthY, mouthW, mouthH, lit);

        float below = mouthY + mouthH + 18;
        if (busy)
        {
            string name = Enum.TryParse(now.Output, out ForgeMaterial metal) ? FurnaceRules.Name(metal) : now.Output.ToUpperInvariant();
            _w.LabelCentred(cx, below, 1, lit ? "ON THE FIRE" : "WAITING FOR WOOD", lit ? Widgets.Dim : Widgets.DangerText);
            _w.LabelCentred(cx, below + 18, 2, now.Rich ? $"{now.Yield} {name} - RICH" : $"{now.Yield} {name}", Widgets.White);
        }
        else
        {
            _w.LabelCentred(cx, below, 2, "THE FIRE IS OUT", Widgets.Fade(Widgets.Dim, 0.7f));
            _w.LabelCentred(cx, below + 22, 1,
                furnace.Fuel == 0 ? "PUT ORE IN, AND WOOD UNDER IT" : "PUT ORE IN AND IT LIGHTS", Widgets.Dim);
        }

        // The smelting bar.
        float barW = MathF.Min(460f, w - 80), barH = 26f, barX = cx - barW * 0.5f, barY = below + 56;
        _w.Ui.Rect(barX, barY, barW, barH, Widgets.Fade(Widgets.Shade, 0.75f));
        _w.Ui.RectOutline(barX, barY, barW, barH, 1, Widgets.Border);
        if (busy) _w.Ui.Rect(barX + 1, barY + 1, (barW - 2) * furnace.Progress, barH - 2,
            lit ? Widgets.Warn : Widgets.Fade(Widgets.Warn, 0.45f));
        _w.LabelCentred(cx, barY + barH + 10, 2,
            !busy ? "" : lit ? $"{MathF.Ceiling(furnace.Remaining):0}S LEFT"
            : furnace.Remaining > 0f ? $"NO WOOD - {MathF.Ceiling(furnace.Remaining):0}S STILL TO SMELT"
            : "TRAY FULL - TAKE SOME BARS",
            lit ? Widgets.WarnText : Widgets.DangerText);

        float row = barY + barH + 44f;
        DrawQueue(cx, row, furnace, QueueSlots(player));
        DrawFirebox(cx, row + QueueTile + 42f, player);

        float foot = x + 12f;
        foot += GmTools.Readout(_w, foot, y + h - 32, $"WAITING {furnace.Waiting.Count}");
        foot += GmTools.Readout(_w, foot, y + h - 32, $"BARS {furnace.TrayBars}", furnace.TrayBars >= Furnace.TrayCapacity);
        foot += GmTools.Readout(_w, foot, y + h - 32, $"WOOD {furnace.Fuel}", furnace.Fuel == 0);
        if (busy) GmTools.Readout(_w, foot, y + h - 32, $"{MathF.Ceiling(furnace.Remaining):0}S", true);

        DrawNotice(cx, y + h - 56);
    }

    /// <summary>The fire's own slot and as many behind it as the smithing lets wait, at most ten
    /// in all so the row fits the canvas.</summary>
    private static int QueueSlots(Player player) =>
        Math.Clamp(1 + SmithingSkill.QueueSize(player.Attributes.Smithing), 2, 10);

    private void DrawQueue(float midX, float y, Furnace furnace, int slots)
    {
        float rowW = slots * QueuePitch - (QueuePitch - QueueTile);
        float x0 = midX - rowW * 0.5f;
        _w.Label(x0, y - 16, 1, "IN THE FURNACE", Widgets.Dim);
        for (int i = 0; i < slots; i++)
        {
            // Slot 0 is what is on the fire; the rest are the queue behind it in firing order.
            float x = x0 + i * QueuePitch;
            SmeltUnit unit = i == 0 ? furnace.OnTheFire : i - 1 < furnace.Waiting.Count ? furnace.Waiting[i - 1] : null;
            bool fire = i == 0 && unit != null;
            _w.Ui.Rect(x, y, QueueTile, QueueTile, unit == null ? Widgets.Fade(Widgets.PanelLight, 0.45f) : Widgets.PanelLight);
            Vector4 frame = fire ? Widgets.Fade(Widgets.WarnText, 0.75f + 0.25f * MathF.Sin(_clock * 7f))
                : unit == null ? Widgets.Fade(Widgets.Border, 0.45f) : Widgets.Border;
            _w.Ui.RectOutline(x, y, QueueTile, QueueTile, fire ? 2 : 1, frame);
            if (unit == null)
            {
                if (i == 0) _w.LabelCentred(x + QueueTile * 0.5f, y + QueueTile * 0.5f - 5, 1, "-", Widgets.Dim);
                continue;
            }
            if (Enum.TryParse(unit.Output, out ForgeMaterial metal))
                ItemIcon.DrawMaterial(_w.Ui, x + 6, y + 6, QueueTile - 12, metal);
            if (unit.Yield > 1) Count(x, y, QueueTile, $"X{unit.Yield}");
        }
        _w.Label(x0, y + QueueTile + 6, 1, "FIRE", Widgets.Dim);
        _w.Label(x0 + QueuePitch, y + QueueTile + 6, 1,
            furnace.Waiting.Count == 0 ? "NOTHING WAITING" : $"{furnace.Waiting.Count} WAITING, IN ORDER", Widgets.Dim);
    }

    private void DrawFirebox(float midX, float y, Player player)
    {
        Furnace furnace = _furnace;
        int bagWood = player.MaterialCount(ForgeMaterial.Wood);
        int box = furnace.Fuel;
        float boxX = midX - 258f;

        _w.Label(boxX, y - 16, 1, "THE FIREBOX", Widgets.Dim);
        _w.Ui.Rect(boxX, y, QueueTile, QueueTile, box > 0 ? Widgets.PanelLight : Widgets.Fade(Widgets.PanelLight, 0.45f));
        _w.Ui.RectOutline(boxX, y, QueueTile, QueueTile, 1, box > 0 ? Widgets.Border : Widgets.Fade(Widgets.DangerText, 0.5f));
        var log = _items.Find(ItemDefinition.MaterialId(ForgeMaterial.Wood));
        if (log != null) ItemIcon.Draw(_w.Ui, boxX + 6, y + 6, QueueTile - 12, log);
        if (box > 0) Count(boxX, y, QueueTile, $"X{box}");

        float tx = boxX + QueuePitch;
        _w.Label(tx, y + 4, 1,
            box == 0 ? $"NO WOOD - {bagWood} IN YOUR BAG" : $"{box} OF {Furnace.FuelCapacity} LOGS - {bagWood} IN BAG",
            box == 0 ? Widgets.DangerText : Widgets.White);
        _w.Label(tx, y + 22, 1, $"{Clock(furnace.FuelSeconds)} OF BURNING LEFT", Widgets.Dim);
        _w.Label(tx, y + 40, 1, $"ONE LOG BURNS {MathF.Round(Furnace.SecondsPerLog):0}S", Widgets.Dim);

        float bx = boxX + 516f - 132f;
        bool can = bagWood > 0 && furnace.HasFuelRoom;
        _w.Button(bx - 140f, y + 4, 132f, 32f, "ADD ONE LOG", () => AddWood(player, 1), enabled: can);
        _w.Button(bx, y + 4, 132f, 32f, "FILL THE BOX", () => AddWood(player, Furnace.FuelCapacity), Widgets.Good, can);
    }

    private void AddWood(Player player, int want)
    {
        if (_furnace == null) return;
        Say(FurnaceRules.AddWood(player, _furnace, want));
        Report(KitchenKind.FurnaceAddWood, "", want);
    }

    private void TakeWood(Player player, int want)
    {
        if (_furnace == null) return;
        Say(FurnaceRules.TakeWood(player, _furnace, want));
        Report(KitchenKind.FurnaceTakeWood, "", want);
    }

    // --- the tray ------------------------------------------------------------------------------

    private void DrawTray(float x, float y, float w, Player player)
    {
        Furnace furnace = _furnace;
        GmTools.Heading(_w, x, GmTools.HeadY, w, "BARS",
            furnace.TrayBars == 0 ? "NOTHING IS READY YET" : $"{furnace.TrayBars} OF {Furnace.TrayCapacity}");

        float listH = GmTools.FootY - y - 84f - 24f;
        GmTools.ListGround(_w, x, y, w, listH);
        float ry = y + 6;
        var bars = furnace.TrayInOrder().ToList();
        foreach (var (metal, count) in bars)
        {
            if (ry + 60f > y + listH) break;
            ItemIcon.DrawMaterial(_w.Ui, x + 8, ry, 52f, metal);
            Count(x + 8, ry, 52f, $"X{count}");
            _w.Label(x + 68, ry + 6, 2, FurnaceRules.Name(metal), Widgets.White);
            var take = metal;
            _w.Button(x + w - 8 - 96f, ry + 12, 96f, 28f, "TAKE", () => TakeBars(player, take), Widgets.Good);
            ry += 60f;
        }
        if (bars.Count == 0)
            _w.LabelCentred(x + w * 0.5f, y + 60f, 1, "WHAT THE FIRE FINISHES LANDS HERE", Widgets.Dim);

        float takeY = y + listH + 12f;
        GmTools.Action(_w, x, takeY, 398f, "TAKE IT ALL",
            furnace.TrayBars == 0 ? "EMPTY" : $"{furnace.TrayBars} BARS",
            () => TakeBars(player, null), furnace.TrayBars > 0, Widgets.Good);
        GmTools.Action(_w, x, takeY + 28f, 398f, "TAKE ONE BACK",
            furnace.Waiting.Count == 0 ? "NOTHING WAITING" : $"{furnace.Waiting.Count} WAITING",
            () => TakeBack(player), furnace.Waiting.Count > 0);
        GmTools.Action(_w, x, takeY + 56f, 398f, "TAKE THE WOOD BACK",
            furnace.FuelWhole == 0 ? "NO WHOLE LOGS IN THE BOX" : $"{furnace.FuelWhole} LOGS",
            () => TakeWood(player, Furnace.FuelCapacity), furnace.FuelWhole > 0);
    }

    /// <summary>Bars off the tray into the bag: one metal, or every metal when
    /// <paramref name="metal"/> is null.</summary>
    private void TakeBars(Player player, ForgeMaterial? metal)
    {
        if (_furnace == null) return;
        Say(FurnaceRules.TakeBars(player, _furnace, metal));
        Report(KitchenKind.FurnaceTakeBars, metal?.ToString() ?? "", 0);
    }

    /// <summary>The last batch queued comes back out as the ore it was; nothing waiting, nothing
    /// is said or reported.</summary>
    private void TakeBack(Player player)
    {
        if (_furnace == null || _furnace.Waiting.Count == 0) return;
        Say(FurnaceRules.TakeBack(player, _furnace));
        Report(KitchenKind.FurnaceTakeBack, "", 1);
    }

    private void Report(KitchenKind kind, string id, int amount)
    {
        // Nothing is reported with no furnace bound, no link, or a link that gives back null.
        if (_furnace == null) return;
        Link?.Invoke()?.Report(kind, _furnace, id, amount);
    }

    // --- drawing -------------------------------------------------------------------------------

    private static readonly Vector4 Brick = new(0.33f, 0.25f, 0.22f, 1f);
    private static readonly Vector4 Mortar = new(0.20f, 0.16f, 0.14f, 1f);
    private static readonly Vector4 Mouth = new(0.03f, 0.02f, 0.02f, 1f);
    private static readonly Vector4 Glow = new(1.00f, 0.55f, 0.14f, 1f);

    /// <summary>The furnace's brick face and its mouth, lit from inside while it burns.</summary>
    private void DrawMouth(float x, float y, float w, float h, bool lit)
    {
        _w.Ui.Rect(x, y, w, h, Brick);
        // Courses of brick, each row offset half a brick from the one below it.
        const float course = 14f, brick = 36f;
        for (float row = y + course; row < y + h; row += course)
        {
            _w.Ui.Rect(x, row, w, 1, Mortar);
            float offset = ((int)((row - y) / course) & 1) == 0 ? 0f : brick * 0.5f;
            for (float bx = x + offset; bx < x + w; bx += brick)
                _w.Ui.Rect(bx, row - course, 1, course, Mortar);
        }
        float mw = w * 0.46f, mh = h * 0.42f, mx = x + (w - mw) * 0.5f, my = y + h - mh - 10f;
        _w.Ui.Rect(mx, my, mw, mh, Mouth);
        if (lit)
        {
            // The glow breathes a little, so a burning furnace reads as alive.
            float breath = 0.65f + 0.2f * MathF.Sin(_clock * 3.1f) + 0.1f * MathF.Sin(_clock * 7.7f);
            _w.Ui.Rect(mx + 4, my + mh * 0.35f, mw - 8, mh * 0.65f - 4, Widgets.Fade(Glow, breath));
        }
        _w.Ui.RectOutline(x, y, w, h, 1, Widgets.Border);
    }

    private void Count(float x, float y, float size, string count)
    {
        float width = BitmapFont.Measure(count, 1) + 6;
        _w.Ui.Rect(x + size - 3 - width, y + size - 16, width, 13, new Vector4(0, 0, 0, 0.65f));
        _w.Label(x + size - width, y + size - 14, 1, count, Widgets.White);
    }

    private void DrawNotice(float midX, float y)
    {
        if (_noticeFor <= 0 || _notice.Length == 0) return;
        _w.LabelCentred(midX, y, 1, _notice, Widgets.Fade(Widgets.WarnText, Math.Clamp(_noticeFor, 0f, 1f)));
    }

    /// <summary>m:ss for the burning left.</summary>
    private static string Clock(float seconds)
    {
        int s = (int)MathF.Ceiling(MathF.Max(0, seconds));
        return $"{s / 60}:{s % 60:00}";
    }
}
