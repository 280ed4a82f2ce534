/*
 * A three-panel trading window, with the merchant's stock on the left, the player's inventory on
 * the right and a basket between them. The basket holds buy lines (counter index to lots) and sell
 * lines (bag item to count) until Settle runs. Each frame the owner calls Update to tick the local
 * counters, advance the spin and ease scrolling. Draw then lays out the window, rebuilds each
 * side's boxes, gathers CounterView previews and records the hovered box, and DrawOverlay draws
 * badges and the hover card on top of that. When Link is set, stock and limits come from the
 * online shop and settling sends the basket and waits for Heard; otherwise the local
 * MerchantCounters are used and Settle trades directly, raising PurchaseRequested once per bought
 * lot.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

// The merchants' windows.
//
// Their stock is on the left, the player's bag on the right, and the basket
// sits between them. A click puts one in the basket and a right-click takes
// one back, the same on both sides. Nothing changes hands until the player
// settles up.
public sealed class TradeScreen
{
    /// <summary>
    /// Widget layer used for every label and rectangle and for the hit areas: Hot and HotRight
    /// register clicks, and Hovered tests the pointer.
    /// </summary>
    readonly Widgets _w;
    /// <summary>
    /// Null while the window is closed; Draw and DrawOverlay return at once in that case, and Stock
    /// is empty.
    /// </summary>
    Villager? _merchant;
    /// <summary>
    /// The message shown in the basket panel. When it is empty, DrawBasket shows its default hint
    /// instead.
    /// </summary>
    string _note;

    //   BUY  = lots wanted, by their index on the counter
    //   SELL = the player's own things, and how many of each
    readonly Dictionary<int, int> _buying;
    /// <summary>
    /// Keyed by the bag's own item object. Clicks never push a count past that item's current
    /// Count.
    /// </summary>
    readonly Dictionary<ItemDefinition, int> _selling;

    /// <summary>
    /// Local stock and restock timers, used whenever Link is null. Update ticks them every frame
    /// whether or not the window is open.
    /// </summary>
    readonly MerchantCounters _counters;

    // ---- The room ---------------------------------------------------
    const float CardMargin  = 16f;   // the card's distance from the screen's edge

    /// <summary>
    /// Width of each side's scroll track, and the space kept between the grid and the track.
    /// </summary>
    const float TrackWidth = 12f;
    const float TrackGap   = 12f;
    /// <summary>
    /// Pixels moved per unit of wheel delta; OnScroll scales the delta by this.
    /// </summary>
    const float WheelStep  = 120f;
    internal const float CardWidth  = 280f;
    const float CardHeight = 232f;
    /// <summary>
    /// The still preview is square and exactly as wide as the card, so the two stack into one
    /// column.
    /// </summary>
    internal const float PreviewSize   = CardWidth;
    internal const float PreviewGap    = 8f;
    const  float PreviewInset  = 14f;
    /// <summary>
    /// Besides filling 90% of the still's room, Update also uses this as the spin rate, so
    /// PreviewSpin grows by 0.9 per second.
    /// </summary>
    const  float PreviewFill   = 0.9f;           // of a well: 90%
    /// <summary>
    /// The card shows at most six stat rows and two special lines; CardSpecialY places the special
    /// lines below the full six rows.
    /// </summary>
    const int CardRowLimit    = 6;
    const int CardSpecialRows = 2;

    /// <summary>
    /// The two scrolling wells. Each keeps its own geometry, scroll and boxes across frames.
    /// </summary>
    readonly Side _stockSide;
    readonly Side _bagSide;

    // The scroll thumb in flight. It owns the pointer until the button comes
    // up, so a thumb dragged off its track keeps following.
    (Side Side, float StartY, float StartScroll)? _dragging;

    // Laid each frame; the owner draws the turning items from these.
    readonly List<CounterView> _views;
    /// <summary>
    /// Measured shapes are cached per item object, by reference. Open clears the cache.
    /// </summary>
    readonly Dictionary<ItemDefinition, CounterShape> _shapes;

    // The card for whichever box the pointer is on, for one frame. It is
    // drawn once, after everything else, beside the box it belongs to.
    (ItemDefinition Item, Box Box, Side Side, bool Stock, int Taken, int? Left)? _hovered;

    // Laid by Layout, read by the panels.
    float _top, _bottom, _sideWidth;
    /// <summary>
    /// Left edge of the basket panel. The bag panel starts at _basketX + _basketW + _gap.
    /// </summary>
    float _basketX;
    // The window never grows past this.
    const float MaxWindowW = 1820f;
    const float MaxWindowH = 1040f;

    // Under 960 pixels high, everything tightens.
    bool _compact;

    /// <summary>
    /// Window and band geometry, all recomputed by Layout at the start of every Draw.
    /// </summary>
    float _winX, _winY, _winW, _winH;
    float _innerX, _innerW, _gap, _pad;
    float _headerY, _headerH;
    float _basketW, _headBand, _subBand;

    /// <summary>
    /// Only builds empty state. Nothing is laid out until the first Draw, so Side geometry stays
    /// zero before then.
    /// </summary>
    public TradeScreen(Widgets widgets, ItemDatabase items)
    {
        _w       = widgets;
        _note    = "";
        _buying  = [];
        _selling = [];
        _counters = new MerchantCounters(items);
        _stockSide = new Side();
        _bagSide   = new Side();
        _views     = new List<CounterView>();
        _shapes    = new Dictionary<ItemDefinition, CounterShape>(
            ReferenceEqualityComparer.Instance);
    }

    /// <summary>
    /// Exposed so the owner can share the same counters, for example with the static Buy.
    /// </summary>
    public MerchantCounters Counters => _counters;

    // Under a minute left, the clock turns red.
    internal const float TimerLastSeconds = 60f;
    // ------------------------------------------------------------- Update

    public void Update(float dt)
    {
        // Counters tick even while the window is closed, so restock timers keep running between
        // visits.
        _counters.Tick(dt);
        // Each preview adds its own PhaseOf offset to this shared angle.
        PreviewSpin += dt * PreviewFill;
        // Each side's Scroll moves toward its Target. A side being dragged is skipped inside Ease.
        Ease(_stockSide, dt);
        Ease(_bagSide, dt);
    }

    /// <summary>
    /// The goods for the open merchant. Offline they come from the local counters. Online they come
    /// from the link's copy, which is empty until CounterOf returns a counter for this merchant.
    /// </summary>
    IReadOnlyList<ItemDefinition> Stock
    {
        get
        {
            if (_merchant is not { } merchant) return [];
            if (Link is not { } link) return _counters.Goods(merchant);
            return link.CounterOf(merchant)?.Goods ?? [];
        }
    }

    // The online shop, where there is one. Left null, the screen trades
    // against its own counters.
    public IShopLink? Link { get; set; }

    /// <summary>
    /// A null result means the line has no limit. DrawStock treats it as never sold out, and Buy
    /// lets it pass the stock check.
    /// </summary>
    int? LeftOf(Villager seller, int index)
        => Link is { } link ? link.CounterOf(seller)?.LeftAt(index) : _counters.Left(seller, index);

    /// <summary>
    /// Seconds until the merchant's stock turns over, or null when there is no timer; DrawHeader
    /// hides the clock on null.
    /// </summary>
    float? RotatesInOf(Villager seller)
        => Link is { } link ? link.CounterOf(seller)?.RotatesInNow : _counters.RotatesIn(seller);

    string ExplainOf(Villager seller)
    {
        // Offline, the local counters give the reason a counter is bare. Online, a missing counter
        // means the request is still unanswered.
        if (Link is not { } link) return _counters.Explain(seller);
        var counter = link.CounterOf(seller);
        return counter is null ? "ASKING FOR THEIR WARES..." : counter.Explain;
    }

    // ------------------------------------------------------------ Checks

    // Stocks the basket without clicking its boxes, replacing whatever was in
    // it, and settles.
    internal void SettleForChecks(Player player,
        IEnumerable<(ItemDefinition Item, int Count)> sells,
        IEnumerable<(int Index, int Lots)> buys)
    {
        // The basket is replaced, not merged: duplicate keys in the input keep the last count.
        _selling.Clear();
        _buying.Clear();
        foreach (var (item, count) in sells) _selling[item] = count;
        foreach (var (index, lots) in buys) _buying[index] = lots;
        Settle(player);
    }

    // The same, without settling.
    internal void FillForChecks(IEnumerable<(ItemDefinition Item, int Count)> sells,
        IEnumerable<(int Index, int Lots)> buys)
    {
        // Fills the basket exactly as SettleForChecks does, leaving settling to ConfirmForChecks.
        _selling.Clear();
        _buying.Clear();
        foreach (var (item, count) in sells) _selling[item] = count;
        foreach (var (index, lots) in buys) _buying[index] = lots;
    }

    /// <summary>
    /// Runs the same Settle path as the SETTLE UP button, including the empty and fight checks.
    /// </summary>
    internal void ConfirmForChecks(Player player) => Settle(player);

    internal IReadOnlyDictionary<ItemDefinition, int> SellingForChecks => _selling;
    internal IReadOnlyDictionary<int, int> BuyingForChecks => _buying;

    // Notes the selling lines by where they sit in the bag, and returns what
    // puts them back. A line comes back only if the same sellable thing is
    // still in that square, and never for more than it holds now.
    public Action HoldBasket(Player player)
    {
        // With nothing being sold, the restore action does nothing, and buy lines are never
        // touched either way.
        if (_selling.Count == 0) return () => { };
        // Captures each line's bag square, Id and count now. IndexOf gives a negative square for
        // an item no longer in the inventory, and restore skips that line.
        var lines = _selling
            .Select(line => (Bag: player.Inventory.IndexOf(line.Key), line.Key.Id, line.Value))
            .ToList();
        return () =>
        {
            // The restore replaces the whole sell side. Lines that no longer match a square are
            // dropped, not kept.
            _selling.Clear();
            foreach (var (bag, id, count) in lines)
            {
                if (bag < 0) continue;
                var held = player.Inventory.At(bag);
                if (held is null || !string.Equals(held.Id, id,
                        StringComparison.OrdinalIgnoreCase) || !Sellable(held)) continue;
                // Example: a line of 5 whose square now holds a stack of 3 comes back as 3. A
                // square now holding 0 adds nothing.
                var keep = Math.Min(count, held.Count);
                if (keep > 0) _selling[held] = keep;
            }
        };
    }

    internal string NoteForChecks => _note;

    // The deal, as the host worked it out: the till rings if anything changed
    // hands, and the host's line goes in the note.
    public void Heard(TradeResult result)
    {
        // The till plays only for a completed deal that moved at least one item, in either
        // direction.
        if (result.Outcome == TradeOutcome.Done && result.Bought + result.Sold > 0)
            Sfx.PlayVaried("purchase", 0.8f, 0.04f);      // the till, once, on either side
        // The host's line replaces the note whatever the outcome, so a refusal is shown too.
        _note = result.Line;
    }

    // -------------------------------------------------------------- State

    public event Action? CloseRequested;

    /// <summary>
    /// A purchase went through: the owner gives the bought item to the
    /// player. The second argument is what it cost.
    /// </summary>
    public event Action<ItemDefinition, int>? PurchaseRequested;

    public Villager? Trading => _merchant;

    /// <summary>
    /// Starting a visit resets scrolling, drag, cached shapes and both basket sides, so nothing
    /// carries over from the previous merchant.
    /// </summary>
    public void Open(Villager merchant)
    {
        _merchant = merchant;
        _note = "";
        // Both Scroll and Target are zeroed so Ease has nothing left to animate.
        _stockSide.Scroll = _stockSide.Target = _bagSide.Scroll = _bagSide.Target = 0f;
        // A trader's shelf changes between visits, so shapes measured last
        // time are dropped.
        _dragging = null;
        _shapes.Clear();
        // Online, this asks the host for the merchant's counter. Until it arrives, Stock is empty
        // and ExplainOf reports that the merchant is being asked.
        Link?.Ask(merchant);
        _buying.Clear();
        _selling.Clear();
    }

    // Closes the window and drops the basket; nothing in it changes hands.
    public void Reset()
    {
        // Unlike Open, this leaves the shape cache and the scroll positions as they are.
        _merchant = null;
        _note = "";
        _dragging = null;
        // Clearing the views stops the owner from drawing turning items after the window closes.
        _views.Clear();
        _buying.Clear();
        _selling.Clear();
    }

    // -------------------------------------------------------------- Prices

    // A stack with a stack price is sold whole, as one lot.
    public static bool SoldByStack(ItemDefinition item)
        => item.StackPrice > 0 && item.MaxStack > 1;

    /// <summary>
    /// The number of items in one bought lot. Example: MaxStack 50 with a StackPrice of 30 sells 50
    /// items for 30; otherwise a lot is one item.
    /// </summary>
    public static int LotSize(ItemDefinition item)
        => SoldByStack(item) ? item.MaxStack : 1;

    // A pair costs both its blades. Otherwise the set price, then the ladder,
    // then a guess from the item's power and rarity.
    public static int PriceOf(ItemDefinition item)
    {
        // A pair's price is the sum of its blades' prices, each worked out by this same method, so
        // a blade can itself take any branch below.
        if (item.Pair is { } pair) return PriceOf(pair.Right) + PriceOf(pair.Left);
        // Order of precedence: stack price, then the item's own price, then the ladder, and only
        // then the power estimate.
        if (SoldByStack(item)) return item.StackPrice;
        if (item.Price > 0) return item.Price;
        if (ItemPricing.Ladder(item) is { } laddered) return laddered;
        // Rarity multiplies the power estimate. Common and any unlisted rarity use 1.
        float rarity = item.Rarity switch
        {
            Rarity.Uncommon  => 1.6f,
            Rarity.Rare      => 2.6f,
            Rarity.Epic      => 4.2f,
            Rarity.Legendary => 7f,
            _                => 1f,
        };
        // Example: power score 10 on a Rare item gives 10 × 2.4 × 2.6 = 62.4, which rounds to 62.
        // Nothing computed this way goes below 8.
        return Math.Max(8, (int)MathF.Round(item.PowerScore() * 2.4f * rarity));
    }

    // Merchants pay half.
    public static int BuybackOf(ItemDefinition item)
        => Math.Max(1, PriceOf(item) / 2);

    // Sells up to count of the item; returns how many went.
    public static int Sell(Player player, ItemDefinition item, int count)
    {
        // Nothing is sold while a fight holds the player.
        if (player.FightHolds) return 0;
        // Never sells more than the stack holds. A zero or negative request returns 0 with nothing
        // changed.
        int sold = Math.Min(count, item.Count);
        if (sold <= 0) return 0;
        // The multiplication is done in long and capped at int.MaxValue before conversion.
        int coins = (int)Math.Min(int.MaxValue, (long)BuybackOf(item) * sold);
        // Selling the whole stack removes the item. If the player refuses to let it go, no coins
        // are paid.
        if (sold >= item.Count)
        {
            if (!player.RelinquishItem(item)) return 0;
        }
        else
        {
            // A partial sale shrinks the same item object in place.
            item.Count -= sold;
        }
        player.GiveCoins(coins);
        return sold;
    }

    // -------------------------------------------------------------- Bills

    // One lot off the counter. The caller hands the bought item over.
    public static Purchase Buy(Player player, MerchantCounters counters, Villager merchant,
                        int index, out ItemDefinition? bought, out int price)
    {
        // Both out values are set before any early return, so callers always get defined values.
        bought = null;
        price  = 0;
        if (player.FightHolds) return Purchase.FightIsOn;
        var goods = counters.Goods(merchant);
        // An index outside the current goods list means the line no longer exists on the counter.
        if (index < 0 || index >= goods.Count) return Purchase.NotOnTheCounter;
        var item = goods[index];
        price = PriceOf(item);
        // Only a known limit of zero or less is sold out. A null limit means unlimited and passes.
        if (counters.Left(merchant, index) is <= 0) return Purchase.SoldOut;
        // Coins are spent before the counter is taken from, so a failed spend leaves the stock
        // untouched.
        if (!player.TrySpend(price)) return Purchase.CannotAfford;
        counters.Take(merchant, index);
        // The caller receives a clone whose Count is the lot size. The counter keeps its own item.
        bought = item.Clone();
        bought.Count = LotSize(item);
        return Purchase.Bought;
    }

    // Money, ammunition, quest things and land deeds are never bought back.
    public static bool Sellable(ItemDefinition item)
        => !Coins.Is(item.Id) && item.Category != ItemCategory.Ammo && !item.Quest && !LandDeeds.Is(item);

    /// <summary>
    /// Total cost of the buy lines against the current stock. Indexes beyond the stock are skipped.
    /// </summary>
    int BuyTotal()
    {
        int total = 0;
        var stock = Stock;
        foreach (var (index, lots) in _buying)
            if (index < stock.Count) total += PriceOf(stock[index]) * lots;
        return total;
    }

    /// <summary>
    /// Buyback price times count for every sell line.
    /// </summary>
    int SellTotal()
    {
        int total = 0;
        foreach (var (item, count) in _selling) total += BuybackOf(item) * count;
        return total;
    }

    /// <summary>
    /// Purse minus buys plus sales. Example: 100 coins, two lots at 30 and one sale at 10 gives 100
    /// - 60 + 10 = 50. A negative result disables SETTLE UP.
    /// </summary>
    int BalanceAfter(Player player) => player.Coins - BuyTotal() + SellTotal();

    bool BasketEmpty => _buying.Count == 0 && _selling.Count == 0;

    /// <summary>
    /// Top of the special lines. Stat rows start 52 px below the card's top, and six rows of 16 px
    /// plus 4 px put the specials at y + 152.
    /// </summary>
    static float CardSpecialY(float y) => y + 52f + CardRowLimit * 16f + 4f;

    /// <summary>
    /// Draws one of the two five-square pixel tables, offset to (x, y).
    /// </summary>
    void Chevron(float x, float y, bool right, Vector4 colour)
    {
        foreach (var (dx, dy, w, h) in right ? ChevronRight : ChevronLeft)
            _w.Ui.Rect(x + dx, y + dy, w, h, colour);
    }

    // ---------------------------------------------------------------- Views

    public IReadOnlyList<CounterView> Views => _views;

    // How the renderer measures an item; without it, the shape is worked out
    // headless.
    public Func<ItemDefinition, CounterShape>? Measure { get; set; }

    /// <summary>
    /// Measured once per item object. The renderer's Measure is used when set, otherwise the
    /// headless shape.
    /// </summary>
    CounterShape ShapeOf(ItemDefinition item)
    {
        if (_shapes.TryGetValue(item, out var shape)) return shape;
        shape = Measure?.Invoke(item) ?? CounterPose.HeadlessShape(item);
        _shapes[item] = shape;
        return shape;
    }

    // A steady starting angle per item, so the things on a counter do not all
    // turn in step.
    static float PhaseOf(ItemDefinition item)
    {
        // A 32-bit FNV-1a hash over the Id's characters, so the phase stays the same for an Id
        // across frames and visits.
        uint hash = 2166136261u;
        foreach (char ch in item.Id) hash = (hash ^ ch) * 16777619u;
        // The remainder modulo 6283, divided by 1000, gives an angle from 0 to 6.282 radians,
        // close to one full turn.
        return hash % 6283u / 1000f;
    }

    // Drawn over the turning items: the badges and the card.
    public void DrawOverlay(int width, int height, Player player)
    {
        // Must run after Draw in the same frame, because it reads the boxes and the hover that
        // Draw recorded.
        if (_merchant is null) return;
        // Badges are drawn over both wells, after the turning items, so veils and tags cover the
        // previews.
        Badges(_stockSide);
        Badges(_bagSide);
        if (_hovered is { } hovered) DrawCard(hovered, player, width, height);
    }

    /// <summary>
    /// Lays out the stock grid, draws every visible box, and registers left and right clicks that
    /// change _buying.
    /// </summary>
    void DrawStock(Player player)
    {
        var side = _stockSide;
        var stock = Stock;
        PanelHeading(_innerX, _sideWidth, "THEIR STOCK",
            $"{stock.Count} {(stock.Count == 1 ? "THING" : "THINGS")}  BUYING",
            CharacterTheme.Muted, 1, CharacterTheme.Green);
        // A bare counter clears the old boxes and content, so the scroll range collapses and no
        // stale boxes stay hot.
        if (stock.Count == 0)
        {
            side.Boxes.Clear();
            side.Content = 0f;
            string explain = _merchant is { } merchant ? ExplainOf(merchant) : "";
            // The fight case is told apart only by the explanation matching this exact text.
            bool fight = explain == "NOT NOW - THE FIGHT IS ON";
            float mid = side.X + side.W * 0.5f;
            _w.LabelCentred(mid, side.Y + 160f, 2, fight ? "NOT NOW - THE FIGHT IS ON" : "THE COUNTER IS BARE",
                fight ? Widgets.DangerText : CharacterTheme.Gold);
            if (_merchant is not null)
            {
                var (scale, text) = Widgets.Fit(fight ? "THE SHOPS ARE SHUT WHILE A FIGHT IS ON." : explain, side.W, 2, 1);
                _w.LabelCentred(mid, side.Y + 188f, scale, text, CharacterTheme.Muted);
            }
            // The track is still drawn when the counter is bare, so the panel keeps the same look.
            DrawTrack(side);
            return;
        }

        // If any line has a limit, the sub-line warns that shelves can sell out.
        bool limited = _merchant is { } keeper
            && Enumerable.Range(0, stock.Count).Any(i => LeftOf(keeper, i).HasValue);
        SubLine(_innerX, limited ? "ONE TO THREE OF EACH - A SHELF CAN SELL OUT" : "BUYING DOES NOT EMPTY THEIR SHELVES",
            CharacterTheme.Muted);
        Stack(side, stock);
        // The balance is read once to colour prices. The click handler checks again against the
        // live basket.
        int balance = BalanceAfter(player);
        _w.Ui.ClipTo(side.X, side.Y, side.W, side.H);
        for (int n = 0; n < side.Boxes.Count; n++)
        {
            var box = side.Boxes[n];
            var item = box.Item;
            // The box key is the stock index, which is also the key in _buying.
            int index = box.Key;
            int price = PriceOf(item);
            int taken = _buying.GetValueOrDefault(index);
            int? left = _merchant is { } seller ? LeftOf(seller, index) : null;
            // Boxes scrolled fully out of view are neither drawn nor made clickable. Their stored
            // box keeps the flags Stack gave it.
            if (!Shows(side, box)) continue;

            bool hover = Pointed(side, box);
            // When boxes overlap, the last hovered one in draw order becomes the card.
            if (hover) _hovered = (item, box, side, true, taken, left);

            // Only a known limit of zero or less reaches this branch. Unlimited lines never show
            // SOLD OUT.
            if (left is <= 0)
            {
                DrawBox(side, box, false, hover, true, "SOLD OUT", CharacterTheme.Future,
                    CharacterTheme.PanelDeep, CharacterTheme.Edge, false);
                // The box is written back with its flags so Badges can veil it later in the frame.
                side.Boxes[n] = box with { Hover = hover, Veiled = true };
                // Both buttons only explain the sold-out state. Nothing enters the basket.
                HotBox(side, box, () => _note = SoldOutNote(), () => _note = SoldOutNote());
            }
            else
            {
                bool afford = balance >= price;
                DrawBox(side, box, taken > 0, hover, false, price.ToString("N0"),
                    afford ? CharacterTheme.Green : Widgets.DangerText,
                    Widgets.Fade(afford ? CharacterTheme.Green : Widgets.Danger, afford ? 0.14f : 0.3f),
                    afford ? JournalKit.GreenEdge : Widgets.Danger, true);
                // The corner number is the stock left; for an unlimited stack-priced line it is
                // the lot size; otherwise it is blank. Example: unlimited, MaxStack 20 and
                // stack-priced shows 20.
                int corner = left ?? (SoldByStack(item) ? LotSize(item) : 0);
                side.Boxes[n] = box with
                {
                    Hover  = hover,
                    Taken  = taken,
                    Corner = corner > 0 ? corner.ToString("N0") : "",
                };
                HotBox(side, box,
                    () =>
                    {
                        // A limited line can't be added past its remaining stock.
                        if (left is { } have && _buying.GetValueOrDefault(index) >= have)
                        {
                            _note = have == 1 ? "THEY ONLY HAVE THE ONE." : $"THEY ONLY HAVE {have}.";
                            return;
                        }
                        // The check uses the balance with the current basket already counted.
                        // Example: 50 coins with 30 already bought leaves 20, so a 25-coin lot is
                        // refused.
                        if (BalanceAfter(player) < price)
                        {
                            _note = "THAT WOULD COST MORE THAN YOU HAVE.";
                            return;
                        }
                        _buying[index] = _buying.GetValueOrDefault(index) + 1;
                        _note = "";
                    },
                    () =>
                    {
                        // A right-click on a line not in the basket does nothing. Taking the last
                        // lot removes the key entirely.
                        if (!_buying.TryGetValue(index, out var lots)) return;
                        if (lots <= 1) _buying.Remove(index);
                        else _buying[index] = lots - 1;
                        _note = "";
                    });
            }
        }
        _w.Ui.Unclip();
        DrawTrack(side);
    }

    /// <summary>
    /// Formats the rotation countdown in minutes and seconds. Example: 125 s gives 2:05. Without a
    /// timer the note is just SOLD OUT.
    /// </summary>
    string SoldOutNote()
    {
        if (_merchant is { } merchant && RotatesInOf(merchant) is { } seconds)
            return $"SOLD OUT - MORE IN {(int)(seconds / 60f)}:{(int)(seconds % 60f):00}.";
        return "SOLD OUT.";
    }

    /// <summary>
    /// Called only for items Sellable rejects. The checks run in the same order as the reasons, so
    /// ammunition is the only case left for the last line.
    /// </summary>
    static string Refusal(ItemDefinition item)
    {
        if (Coins.Is(item.Id)) return "THEY WILL NOT BUY YOUR MONEY.";
        if (LandDeeds.Is(item)) return "A LAND DEED IS NEVER BOUGHT BACK.";
        if (item.Quest) return "THAT BELONGS TO A QUEST - THEY WILL NOT TAKE IT.";
        return "THEY WILL NOT BUY AMMUNITION.";
    }

    /// <summary>
    /// Lays out the bag grid, marks unsellable items, and registers clicks that change _selling.
    /// </summary>
    void DrawBag(Player player)
    {
        var side = _bagSide;
        // The bag panel sits one gap to the right of the basket.
        float panelX = _basketX + _basketW + _gap;
        PanelHeading(panelX, _sideWidth, "YOUR BAG", "SELLING", CharacterTheme.Gold, -1, CharacterTheme.Gold);
        int scale = _compact ? 1 : 2;
        float lineY = _top + _pad + _headBand + 2f;
        _w.Label(panelX + _pad, lineY, scale, "THEY PAY HALF OF VALUE", CharacterTheme.Gold);
        // The trailing space in the measured text leaves a gap before the muted remainder.
        float lead = BitmapFont.Measure("THEY PAY HALF OF VALUE ", scale);
        // The longer wording is used if it fits at any scale; otherwise the short one is fitted or
        // cut.
        var (restScale, rest) = FitOne(
            ["- MONEY, AMMUNITION AND QUEST THINGS ARE NOT TAKEN", "- SOME THINGS ARE NOT TAKEN"],
            _sideWidth - _pad * 2f - lead, scale);
        // Smaller text is moved down so it centres on the full-size lead.
        _w.Label(panelX + _pad + lead, lineY + (7 * scale - 7 * restScale) * 0.5f, restScale, rest, CharacterTheme.Muted);

        // Coins never appear as boxes. Box keys index this filtered list, not inventory squares.
        var things = player.Inventory.Items.Where(i => !Coins.Is(i.Id)).ToList();
        if (things.Count == 0)
        {
            side.Boxes.Clear();
            side.Content = 0f;
            _w.LabelCentred(side.X + side.W * 0.5f, side.Y + 160f, 2, "YOUR BAG IS EMPTY.", CharacterTheme.Muted);
            DrawTrack(side);
            return;
        }

        Stack(side, things);
        _w.Ui.ClipTo(side.X, side.Y, side.W, side.H);
        for (int n = 0; n < side.Boxes.Count; n++)
        {
            var box = side.Boxes[n];
            var held = box.Item;
            if (!Shows(side, box)) continue;

            bool sellable = Sellable(held);
            // The sell count looked up by the item object itself.
            int taken = _selling.GetValueOrDefault(held);
            bool hover = Pointed(side, box);
            if (hover) _hovered = (held, box, side, false, taken, null);
            // A stack count is shown only for stackable items holding more than one.
            string corner = held.Stackable && held.Count > 1 ? held.Count.ToString("N0") : "";

            if (!sellable)
            {
                DrawBox(side, box, false, hover, true, "NOT TAKEN", Widgets.DangerText,
                    Widgets.Fade(Widgets.Danger, 0.3f), Widgets.Danger, false);
                side.Boxes[n] = box with { Hover = hover, Corner = corner, Veiled = true };
                HotBox(side, box, () => _note = Refusal(held), () => _note = Refusal(held));
            }
            else
            {
                DrawBox(side, box, taken > 0, hover, false, BuybackOf(held).ToString("N0"), CharacterTheme.Gold,
                    Widgets.Fade(CharacterTheme.Gold, 0.12f), CharacterTheme.GoldDark, true);
                side.Boxes[n] = box with { Hover = hover, Taken = taken, Corner = corner };
                HotBox(side, box,
                    () =>
                    {
                        // Sell lines are capped at the stack's current size.
                        int have = _selling.GetValueOrDefault(held);
                        if (have >= held.Count)
                        {
                            _note = "THAT IS ALL OF THEM.";
                            return;
                        }
                        _selling[held] = have + 1;
                        _note = "";
                    },
                    () =>
                    {
                        // Taking back the last one removes the line.
                        if (!_selling.TryGetValue(held, out var have)) return;
                        if (have <= 1) _selling.Remove(held);
                        else _selling[held] = have - 1;
                        _note = "";
                    });
            }
        }
        _w.Ui.Unclip();
        DrawTrack(side);
    }

    // Packs the things into the side's grid and lays out a box for each.
    void Stack(Side side, IReadOnlyList<ItemDefinition> things)
    {
        // Each item's shape is turned into a column and row span for the side's column count.
        var spans = new (int, int)[things.Count];
        for (int i = 0; i < things.Count; i++)
            spans[i] = CounterLayout.Span(ShapeOf(things[i]), side.Columns);
        // The packer returns a cell for each item and the number of rows used.
        var (placed, rows) = CounterLayout.Pack(spans, side.Columns);
        // The content height is the rows' extent plus an 8 px bottom margin, or 0 when nothing is
        // stacked. Max follows from this.
        side.Content = rows > 0 ? CounterLayout.Extent(rows) + 8f : 0f;
        // Both scroll values are clamped after content changes, so a shorter list never leaves the
        // well scrolled past its end.
        side.Target = Math.Clamp(side.Target, 0f, side.Max);
        side.Scroll = Math.Clamp(side.Scroll, 0f, side.Max);
        side.Boxes.Clear();
        for (int i = 0; i < things.Count; i++)
        {
            var at = placed[i];
            var (wellW, wellH) = CounterLayout.Well(at.Columns, at.Rows);
            // Cells are placed on a 60 px pitch and shifted up by the scroll. Each box keeps its
            // list index as its key.
            side.Boxes.Add(new Box(things[i], i,
                side.X + at.Column * 60f, side.Y + at.Row * 60f - side.Scroll,
                CounterLayout.Extent(at.Columns), CounterLayout.Extent(at.Rows),
                CounterLayout.Scale(ShapeOf(things[i]), wellW, wellH)));
        }
    }

    /// <summary>
    /// A box counts as showing if any part of it lies inside the well.
    /// </summary>
    static bool Shows(Side side, Box box) => side.Shown(box.Y, box.H).Item2 > 0f;

    /// <summary>
    /// Hover is tested only on the visible slice of a box, so the part hidden above or below the
    /// well can't be pointed at.
    /// </summary>
    bool Pointed(Side side, Box box)
    {
        var (top, height) = side.Shown(box.Y, box.H);
        return height > 0f && _w.Hovered(box.X, top, box.W, height);
    }

    /// <summary>
    /// Click areas likewise cover only the visible slice. A fully hidden box gets none.
    /// </summary>
    void HotBox(Side side, Box box, Action click, Action rightClick)
    {
        var (top, height) = side.Shown(box.Y, box.H);
        if (height <= 0f) return;
        _w.Hot(box.X, top, box.W, height, click);
        _w.HotRight(box.X, top, box.W, height, rightClick);
    }

    /// <summary>
    /// Draws the frame, name and price foot directly, and queues the turning preview as a
    /// CounterView. Dead boxes skip the rarity outline and the hover tint.
    /// </summary>
    void DrawBox(Side side, Box box, bool chosen, bool hover, bool dead, string foot,
                 Vector4 footColour, Vector4 footFill, Vector4 footEdge, bool coin)
    {
        var ui = _w.Ui;
        CharacterTheme.Recess(ui, box.X, box.Y, box.W, box.H,
            dead ? CharacterTheme.Panel : chosen ? CharacterTheme.SelectedFill : CharacterTheme.PanelDeep, 2f);
        if (!dead && box.Item.Rarity != Rarity.Common)
            ui.RectOutline(box.X + 3f, box.Y + 3f, box.W - 6f, box.H - 6f, 1f,
                Widgets.Fade(Rarities.Colour(box.Item.Rarity), 0.85f));
        if (!dead && hover && !chosen)
            ui.Rect(box.X, box.Y, box.W, box.H, CharacterTheme.Hover);

        // A chosen box narrows the name by 52 px to leave room for the basket tag that Badges
        // draws at the top right.
        var (nameScale, name) = Widgets.Fit(NameOf(box.Item), box.W - PreviewInset - (chosen ? 52f : 0f), 2, 1);
        _w.Label(box.X + 7f, box.Y + (18f - 7 * nameScale) * 0.5f + 1f, nameScale, name,
            dead ? CharacterTheme.Future : CharacterTheme.Text);

        // The foot band is the bottom 22 px of the box, with a one-pixel edge line at its top.
        float footY = box.Y + box.H - 22f;
        ui.Rect(box.X + 2f, footY, box.W - 4f, 20f, footFill);
        ui.Rect(box.X + 2f, footY, box.W - 4f, 1f, footEdge);
        // With a coin, 12 px are kept for the 8 px coin square, and the coin and text are centred
        // together.
        float coinW = coin ? 12f : 0f;
        var (footScale, footText) = Widgets.Fit(foot, box.W - 12f - coinW, 2, 1);
        float footW = coinW + BitmapFont.Measure(footText, footScale);
        float footX = box.X + (box.W - footW) * 0.5f;
        if (coin) ui.Rect(footX, footY + 7f, 8f, 8f, footColour);
        _w.Label(footX + coinW, footY + (22f - 7 * footScale) * 0.5f, footScale, footText, footColour);

        if (chosen) ui.RectOutline(box.X, box.Y, box.W, box.H, 2f, CharacterTheme.Gold);

        float viewX = box.X + 6f;
        float viewY = box.Y + 18f + 6f;
        float viewW = box.W - 12f;
        float viewH = box.H - 52f;
        // The preview is clipped to the space between the 18 px name band and the foot, cut again
        // to the part inside the well.
        var (clipY, clipH) = side.Shown(box.Y + 18f + 1f, box.H - 18f - 22f - 1f);
        // Views are added only when some of the preview shows and its area is positive.
        if (clipH > 0f && viewW > 0f && viewH > 0f)
            _views.Add(new CounterView(box.Item, viewX, viewY, viewW, viewH,
                box.X + 2f, clipY, box.W - 4f, clipH, box.Scale,
                PreviewSpin + PhaseOf(box.Item), new Vector2(0f, ShapeOf(box.Item).Lift)));
    }

    // What sits on top of the turning items: the veils, the counts, the
    // basket tags, the hover corners and the scroll fades.
    void Badges(Side side)
    {
        // Reads the flags DrawStock and DrawBag wrote into the boxes this frame, inside the well's
        // clip.
        var ui = _w.Ui;
        ui.ClipTo(side.X, side.Y, side.W, side.H);
        foreach (var box in side.Boxes)
        {
            if (!Shows(side, box)) continue;
            float viewTop = box.Y + 18f;
            float footY = box.Y + box.H - 22f;
            // The veil covers only the preview space, so the name and foot stay readable.
            if (box.Veiled)
                ui.Rect(box.X + 2f, viewTop, box.W - 4f, footY - viewTop, Widgets.Fade(CharacterTheme.PanelDeep, 0.62f));
            if (box.Corner.Length > 0)
            {
                // Boxes at least 110 px wide get the larger corner count.
                int scale = box.W >= 110f ? 2 : 1;
                ui.TextShadowed(box.X + box.W - 6f - BitmapFont.Measure(box.Corner, scale), footY - 5f - 7 * scale,
                    scale, CharacterTheme.Text, box.Corner);
            }
            // The xN basket tag sits in the top-right corner that DrawBox kept clear.
            if (box.Taken > 0)
            {
                string count = $"x{box.Taken}";
                float tagW = BitmapFont.Measure(count, 2) + 10f;
                float tagH = 18f;
                float tagX = box.X + box.W - 5f - tagW;
                ui.Rect(tagX, box.Y + 3f, tagW, tagH, CharacterTheme.PanelDeep);
                ui.RectOutline(tagX, box.Y + 3f, tagW, tagH, 1f, CharacterTheme.Gold);
                _w.Label(tagX + 5f, box.Y + 3f + (tagH - 14f) * 0.5f, 2, count, CharacterTheme.Gold);
            }
            // Eight small bars mark the hovered box's four corners.
            if (box.Hover)
            {
                float right = box.X + box.W;
                float bottom = box.Y + box.H;
                foreach (var (x, y, w, h) in new[]
                {
                    (box.X, box.Y, 8f, 2f), (box.X, box.Y, 2f, 8f),
                    (right - 8f, box.Y, 8f, 2f), (right - 2f, box.Y, 2f, 8f),
                    (box.X, bottom - 2f, 8f, 2f), (box.X, bottom - 8f, 2f, 8f),
                    (right - 8f, bottom - 2f, 8f, 2f), (right - 2f, bottom - 8f, 2f, 8f),
                })
                    ui.Rect(x, y, w, h, CharacterTheme.Gold);
            }
        }
        ui.Unclip();
        // A 28-line gradient fades from 0.92 to almost nothing. It shows at the top once the well
        // is scrolled, and at the bottom while more lies below.
        for (int t = 0; t < 28; t++)
        {
            float fade = 0.92f * (1f - t / 28f);
            if (side.Scroll > 1f)
                ui.Rect(side.X, side.Y + t, side.W, 1f, Widgets.Fade(CharacterTheme.Panel, fade));
            if (side.Scroll < side.Max - 1f)
                ui.Rect(side.X, side.Y + side.H - 1f - t, side.W, 1f, Widgets.Fade(CharacterTheme.Panel, fade));
        }
    }

    /// <summary>
    /// Also stores the thumb's size and place on the side, which OnPointerDown and OnPointerMove
    /// use later.
    /// </summary>
    void DrawTrack(Side side)
    {
        float x = side.TrackX;
        float y = side.Y;
        float h = side.H;
        float run = h - 4f;
        CharacterTheme.Recess(_w.Ui, x, y, TrackWidth, h, CharacterTheme.PanelDeep, 2f);
        // The thumb's length is proportional to the visible share, with a minimum of 28 px.
        // Example: well 400, content 800, run 396 gives 198.
        side.ThumbH = side.Content > side.H ? MathF.Max(28f, run * side.H / side.Content) : run;
        // The thumb sits at the same fraction of its free run as Scroll is of Max.
        side.ThumbY = y + 2f + (side.Max > 0f ? side.Scroll / side.Max * (run - side.ThumbH) : 0f);
        bool lit = (_dragging is { } drag && drag.Side == side)
            || _w.Hovered(x, side.ThumbY, TrackWidth, side.ThumbH);
        _w.Ui.Rect(x + 3f, side.ThumbY, 6f, side.ThumbH,
            side.Max <= 0f ? Widgets.Fade(CharacterTheme.Edge, 0.5f) : lit ? CharacterTheme.Gold : CharacterTheme.EdgeLight);
        // A click on the track pages by 85% of the well's height toward the click. This is
        // registered only when the side can scroll.
        if (side.Max > 0f)
            _w.Hot(x, y, TrackWidth, h, () =>
            {
                float way = _w.Mouse.Y < side.ThumbY ? -1f : 1f;
                side.Target = Math.Clamp(side.Target + way * side.H * 0.85f, 0f, side.Max);
            });
    }

    /// <summary>
    /// A dragged side is left alone, so the drag sets the scroll directly.
    /// </summary>
    void Ease(Side side, float dt)
    {
        if (_dragging is { } drag && drag.Side == side) return;
        // Moves toward the target at a rate of 16 per second, independent of frame rate. Example:
        // at dt = 1/60, about 23% of the gap closes each frame.
        side.Scroll += (side.Target - side.Scroll) * (1f - MathF.Exp(-dt * 16f));
        // Within half a pixel it snaps to the target, so the easing finishes.
        if (MathF.Abs(side.Target - side.Scroll) < 0.5f) side.Scroll = side.Target;
    }

    /// <summary>
    /// Scrolls whichever well is under the pointer, with the bag checked first. Positive delta
    /// moves content up.
    /// </summary>
    public void OnScroll(float delta)
    {
        var side = _bagSide.Contains(_w.Mouse) ? _bagSide : _stockSide.Contains(_w.Mouse) ? _stockSide : null;
        if (side is null) return;
        side.Target = Math.Clamp(side.Target - delta * WheelStep, 0f, side.Max);
    }

    /// <summary>
    /// Starts a drag only on the thumb of a scrollable side. It returns true so the caller can
    /// treat the press as taken.
    /// </summary>
    public bool OnPointerDown(Vector2 at)
    {
        foreach (var side in new[] { _stockSide, _bagSide })
        {
            if (side.Max <= 0f || at.X < side.TrackX || at.X > side.TrackX + TrackWidth
                || at.Y < side.ThumbY || at.Y > side.ThumbY + side.ThumbH) continue;
            _dragging = (side, at.Y, side.Scroll);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Moves the scroll by the pointer's travel since the press, scaled by Max over the thumb's
    /// free run. Example: Max 400 over a 200 px run gives 2 px of scroll per pixel.
    /// </summary>
    public void OnPointerMove(Vector2 at)
    {
        if (_dragging is not { } drag) return;
        float run = drag.Side.H - 4f - drag.Side.ThumbH;
        float to = drag.StartScroll + (at.Y - drag.StartY) * (run > 0f ? drag.Side.Max / run : 0f);
        // Setting Target as well stops Ease from pulling the scroll back once the drag ends.
        drag.Side.Scroll = drag.Side.Target = Math.Clamp(to, 0f, drag.Side.Max);
    }

    public void OnPointerUp() => _dragging = null;

    // The scroll of one side, set without the wheel.
    internal void ScrollForChecks(bool stock, float to)
    {
        // Clamped to the side's current Max, which is only known once a Draw has stacked its
        // content.
        var side = stock ? _stockSide : _bagSide;
        side.Scroll = side.Target = Math.Clamp(to, 0f, side.Max);
    }

    // Where one side's boxes were laid out this frame: item, then the box's
    // screen rectangle and the scale it was drawn at.
    internal IReadOnlyList<(ItemDefinition Item, float X, float Y, float W, float H, float Scale)> BoxesForChecks(bool stock)
        => [.. (stock ? _stockSide : _bagSide).Boxes.Select(b => (b.Item, b.X, b.Y, b.W, b.H, b.Scale))];

    // One side's well and how far it scrolls.
    internal (float X, float Y, float W, float H, float Max) WellForChecks(bool stock)
    {
        // Reports the geometry from the last Layout and the current scroll range.
        var side = stock ? _stockSide : _bagSide;
        return (side.X, side.Y, side.W, side.H, side.Max);
    }

    /// <summary>
    /// Set when a card is drawn and reset to null at the start of every Draw.
    /// </summary>
    internal (float X, float Y, float W, float H)? CardForChecks { get; private set; }

    /// <summary>
    /// The item's Name in upper case, or its Id when the name is empty.
    /// </summary>
    static string NameOf(ItemDefinition item)
        => (item.Name.Length > 0 ? item.Name : item.Id).ToUpperInvariant();

    /// <summary>
    /// Grows without bound. Each preview's spin is this plus its PhaseOf.
    /// </summary>
    public float PreviewSpin { get; private set; }

    // ----------------------------------------------------------------- Card

    // What a card says about a thing. A pair shows its kind, the speed both
    // blades swing at, and each blade's damage.
    internal static List<(string Label, string Value)> CardRows(ItemDefinition item, int held, int taken,
        bool fromStock, int lot, int? left = null)
    {
        // Stat rows come first, then held, stock and basket rows. CardContents later cuts the list
        // to six.
        var rows = new List<(string Label, string Value)>();
        if (item.Pair is { } pair)
        {
            rows.Add(("KIND", ItemCard.KindOf(item)));
            // The speed row appears only when the item has a speed value.
            if (ItemFacts.Speed(item) is { } speed) rows.Add(("BOTH SWING AT", speed.Value));
            rows.Add(BladeRow("RIGHT", pair.Right));
            rows.Add(BladeRow("LEFT", pair.Left));
        }
        else
        {
            // Each stat row is added only when the item carries that stat.
            Stat("DAMAGE", StatKind.Damage);
            Stat("ATTACK SPEED", StatKind.AttackSpeed);
            Stat("ARMOUR", StatKind.Armour);
            Stat("REACH", StatKind.Reach);
            Stat("WEIGHT", StatKind.Weight);
        }
        // An item with no stats still shows its kind as the first row.
        if (rows.Count == 0) rows.Add(("KIND", ItemCard.KindOf(item)));
        rows.Add(("YOU HAVE", held.ToString("N0")));
        if (fromStock && left is { } inStock) rows.Add(("IN STOCK", inStock.ToString("N0")));
        // The basket count takes the place of the lot size. PER LOT shows only for stock lots
        // larger than one.
        if (taken > 0) rows.Add(("IN BASKET", taken.ToString("N0")));
        else if (fromStock && lot > 1) rows.Add(("PER LOT", lot.ToString("N0")));
        return rows;

        void Stat(string label, StatKind kind)
        {
            if (ItemFacts.Carries(item, kind))
                rows.Add((label, ItemFacts.Format(kind, item.Stat(kind))));
        }
    }

    /// <summary>
    /// Gives the damage its full width and cuts the hand and name to the 254 px of card text less
    /// the damage and a 12 px gap.
    /// </summary>
    static (string, string) BladeRow(string hand, ItemDefinition blade)
    {
        string damage = "DAMAGE " + ItemFacts.Format(StatKind.Damage, blade.Stat(StatKind.Damage));
        string name = (blade.Name.Length > 0 ? blade.Name : blade.Id).ToUpperInvariant();
        float room = 254f - BitmapFont.Measure(damage, 1) - 12f;
        return (Widgets.Fit(hand + "  " + name, room, 1, 1).Item2, damage);
    }

    // The rows, cut to what the card holds, and at most two special lines;
    // when there are more, the second says how many are left over.
    internal static CardBody CardContents(ItemDefinition item, int held, int taken, bool fromStock, int lot,
        int? left = null)
    {
        // Rows are cut to CardRowLimit; special lines are gathered separately, with a pair tagging
        // each blade's lines.
        var rows = CardRows(item, held, taken, fromStock, lot, left).Take(CardRowLimit).ToList();
        List<string> special;
        if (item.Pair is { } pair)
        {
            special = new List<string>();
            special.AddRange(ItemFacts.Special(pair.Right).Select(s => "RIGHT - " + s));
            special.AddRange(ItemFacts.Special(pair.Left).Select(s => "LEFT - " + s));
        }
        else
        {
            special = ItemFacts.Special(item);
        }
        var lines = new List<(string Text, bool More)>();
        for (int i = 0; i < special.Count && i < CardSpecialRows; i++)
        {
            // With more than two specials, the second line reports the rest. Example: four
            // specials show the first and +3 MORE.
            bool more = i == 1 && special.Count > 2;
            lines.Add(more ? ($"+{special.Count - 1} MORE", true) : (special[i], false));
        }
        return new CardBody(rows, lines);
    }

    internal static List<string> CardLines(ItemDefinition item)
    {
        // The card's text flattened to lines, worked out with nothing held or in the basket and a
        // lot of one.
        var body = CardContents(item, 0, 0, true, 1);
        var lines = body.Rows.Select(row => row.Label + " " + row.Value).ToList();
        lines.AddRange(body.Special.Select(line => line.Text));
        return lines;
    }

    // The still on top, the card beneath it, beside the box and inside the
    // screen.
    void DrawCard((ItemDefinition Item, Box Box, Side Side, bool Stock, int Taken, int? Left) card,
                  Player player, int width, int height)
    {
        // Draws the still and the card as one column beside the hovered box.
        var item = card.Item;
        var box = card.Box;
        // Placed right of the box, moved to the left side if it would pass the screen margin, then
        // clamped inside the screen.
        float x = box.X + box.W + PreviewGap;
        if (x + CardWidth > width - CardMargin) x = box.X - PreviewGap - CardWidth;
        x = Math.Clamp(x, CardMargin, MathF.Max(CardMargin, width - CardMargin - CardWidth));
        // The card lines up with the visible top of the box. It is clamped so the whole column
        // stays between _top and _bottom when there is room for it.
        float y = Math.Clamp(card.Side.Shown(box.Y, box.H).Item1, _top,
            MathF.Max(_top, _bottom - (PreviewSize + PreviewGap + CardHeight)));
        CardForChecks = (x, y, CardWidth, PreviewSize + PreviewGap + CardHeight);
        DrawStill(item, x, y);

        float top = y + PreviewSize + PreviewGap;
        _w.Ui.Rect(x, top, CardWidth, CardHeight, ItemCard.Fill);
        _w.Ui.RectOutline(x, top, CardWidth, CardHeight, 1f, Widgets.Accent);
        var (nameScale, name) = Widgets.Fit(NameOf(item), 256f, 2, 1);
        _w.Label(x + 12f, top + 12f + (2 - nameScale) * 3f, nameScale, name, Widgets.White);
        _w.Ui.Rect(x + 1f, top + 40f, 278f, 1f, Widgets.Border);

        // YOU HAVE adds up every inventory stack whose Id equals the item's.
        var body = CardContents(item,
            player.Inventory.Items.Where(i => i.Id == item.Id).Sum(i => i.Count),
            card.Taken, card.Stock, LotSize(item), card.Left);
        for (int r = 0; r < body.Rows.Count; r++)
        {
            _w.Label(x + 12f, top + 52f + r * 16f, 1, body.Rows[r].Label, Widgets.Dim);
            _w.LabelRight(x + CardWidth - PreviewInset, top + 52f + r * 16f, 1, body.Rows[r].Value, Widgets.White);
        }
        for (int s = 0; s < body.Special.Count; s++)
        {
            var (text, more) = body.Special[s];
            var (scale, line) = Widgets.Fit(more ? text : "* " + text, 254f, 1, 1);
            _w.Label(x + 12f, CardSpecialY(top) + s * 14f, scale, line, more ? Widgets.Dim : Widgets.WarnText);
        }

        // The price sits below the two special-line slots, 14 px each, plus 8 px.
        float priceY = CardSpecialY(top) + 28f + 8f;
        bool sellable = Sellable(item);
        if (card.Stock)
        {
            _w.Label(x + 12f, priceY + 4f, 1, LotSize(item) > 1 ? "EACH LOT" : "EACH", Widgets.Dim);
            _w.LabelRight(x + CardWidth - PreviewInset, priceY, 2, PriceOf(item).ToString("N0"), Widgets.GoodText);
        }
        else
        {
            _w.Label(x + 12f, priceY + 4f, 1, "THEY PAY", Widgets.Dim);
            _w.LabelRight(x + CardWidth - PreviewInset, priceY, 2,
                sellable ? BuybackOf(item).ToString("N0") : "NOTHING",
                sellable ? Widgets.WarnText : Widgets.DangerText);
        }
        // The click hint shows for stock and for sellable bag items; otherwise the card gives the
        // refusal.
        string hint = card.Stock || sellable ? "CLICK ADDS ONE - RIGHT-CLICK TAKES BACK" : Refusal(item);
        _w.Label(x + 12f, priceY + 32f, 1, Widgets.Fit(hint, 256f, 1, 1).Item2, Widgets.Dim);
    }

    void DrawStill(ItemDefinition item, float x, float y)
    {
        // The frame is always drawn. Still stays null when the shape has no extent.
        _w.Ui.Rect(x, y, PreviewSize, PreviewSize, ItemCard.Fill);
        _w.Ui.RectOutline(x, y, PreviewSize, PreviewSize, 1f, ItemCard.Tint(item.Rarity));
        var shape = ShapeOf(item);
        Vector2 size = shape.StillHigh - shape.StillLow;
        float room = PreviewSize - PreviewInset * 2f;
        if (size.X <= 0f || size.Y <= 0f) return;
        // Fits the larger of the still's two extents into the inset room, then fills 90% of it.
        float scale = MathF.Min(room / size.X, room / size.Y) * PreviewFill;
        Still = new CounterView(item, x + PreviewInset, y + PreviewInset, room, room,
            x + 1f, y + 1f, PreviewSize - 2f, PreviewSize - 2f, scale, CounterPose.StillYaw(item), shape.StillMiddle);
    }

    // The card's still, when a card is up this frame.
    public CounterView? Still { get; private set; }

    // --------------------------------------------------------------- Basket

    void DrawBasket(Player player)
    {
        // The panel is built from the bottom up: hint, empty button, settle button, totals and
        // note. The line list fills the space from the tabs down to the note.
        float x = _basketX + _pad;
        float w = _basketW - _pad * 2f;
        float gap = _compact ? 6f : 8f;
        float hintY = _bottom - _pad - 24f;
        float emptyY = hintY - gap - EmptyHeight;
        float settleY = emptyY - gap - SettleHeight;
        float totalsY = settleY - gap - TotalsHeight;
        float noteH = _compact ? 38f : 58f;
        float noteY = totalsY - gap - noteH;
        float tabsH = _compact ? 20f : 26f;
        float tabsY = _top + _pad + _headBand + 2f;
        float listTop = tabsY + tabsH + gap;
        float listBottom = noteY - gap;
        // Counts every line, including buys whose index is past the current stock.
        int lines = _buying.Count + _selling.Count;

        PanelHeading(_basketX, _basketW, "THE BASKET", $"{lines} LINE{(lines == 1 ? "" : "S")}",
            CharacterTheme.Muted, 0, default);
        CharacterTheme.Recess(_w.Ui, x, tabsY, w, tabsH, CharacterTheme.PanelDeep, 2f);
        int tabScale = _compact ? 1 : 2;
        float chevronY = tabsY + (tabsH - 12f) * 0.5f;
        Chevron(x + 8f, chevronY, false, CharacterTheme.Green);
        _w.Label(x + 26f, JournalKit.Mid(tabsY, tabsH, tabScale), tabScale, "BUYING", CharacterTheme.Green);
        Chevron(x + w - 20f, chevronY, true, CharacterTheme.Gold);
        _w.LabelRight(x + w - 26f, JournalKit.Mid(tabsY, tabsH, tabScale), tabScale, "SELLING", CharacterTheme.Gold);

        var stock = Stock;
        // At least one line always fits. On overflow, the last slot is kept for the +N MORE line.
        int fits = Math.Max(1, (int)((listBottom - listTop) / LineHeight));
        int shown = lines > fits ? fits - 1 : lines;
        float lineY = listTop;
        int drawn = 0;
        if (lines == 0)
        {
            _w.LabelCentred(x + w * 0.5f, listTop + 40f, 1, "CLICK ANYTHING ON EITHER SIDE", CharacterTheme.Muted);
            _w.LabelCentred(x + w * 0.5f, listTop + 54f, 1, "TO PUT IT IN THE BASKET.", CharacterTheme.Muted);
        }
        // A copied list in index order is walked, so a line removed by its close button does not
        // change the list being looped over.
        foreach (var (index, lots) in _buying.OrderBy(entry => entry.Key).ToList())
        {
            // Buys beyond the current stock are skipped and never drawn, but still count in the
            // MORE total.
            if (index >= stock.Count || drawn >= shown) continue;
            BasketLine(x, lineY, w, true, stock[index], lots, PriceOf(stock[index]) * lots,
                () => _buying.Remove(index));
            lineY += LineHeight;
            drawn++;
        }
        // Sell lines follow the buys in the dictionary's own order.
        foreach (var (held, count) in _selling.ToList())
        {
            if (drawn >= shown) break;
            BasketLine(x, lineY, w, false, held, count, BuybackOf(held) * count,
                () => _selling.Remove(held));
            lineY += LineHeight;
            drawn++;
        }
        // Every line that was not drawn is counted here, including skipped buys.
        if (lines > drawn)
            _w.Label(x + 12f, lineY + 14f, 2, $"+{lines - drawn} MORE", CharacterTheme.Muted);

        // The note: wrapped at full size if it fits, then small, then cut.
        string note = _note.Length > 0 ? _note : "CLICK A BOX ON EITHER SIDE TO ADD IT HERE.";
        Vector4 ink = _note.Length > 0 ? CharacterTheme.Gold : CharacterTheme.Muted;
        int noteScale = _compact ? 1 : 2;
        var wrapped = JournalKit.Wrap(note, noteScale, w, 2);
        // Wrap keeps two lines at most. If the joined text is shorter than the note, words were
        // dropped, so it tries scale 1 and finally a single cut line.
        if (string.Join(' ', wrapped).Length >= note.Length)
        {
            for (int i = 0; i < wrapped.Count; i++)
                _w.Label(x, noteY + i * (7 * noteScale + (_compact ? 5f : 6f)), noteScale, wrapped[i], ink);
        }
        else
        {
            var small = JournalKit.Wrap(note, 1, w, 2);
            if (string.Join(' ', small).Length >= note.Length)
            {
                for (int i = 0; i < small.Count; i++)
                    _w.Label(x, noteY + i * 12f, 1, small[i], ink);
            }
            else
            {
                var (scale, text) = Widgets.Fit(note, w, 1, 1);
                _w.Label(x, noteY, scale, text, ink);
            }
        }
        // Pinned to the bottom of the note space, whatever the note says.
        _w.Label(x, noteY + noteH - 7f, 1, "NOTHING MOVES UNTIL YOU SETTLE UP.", CharacterTheme.Muted);

        DrawTotals(x, w, totalsY, settleY, emptyY, player);
        _w.LabelCentred(x + w * 0.5f, hintY, 1,
            FitOne(["CLICK ADDS ONE - RIGHT-CLICK TAKES ONE BACK", "CLICK ADDS - RIGHT-CLICK TAKES BACK"], w, 1).Item2,
            CharacterTheme.Muted);
        _w.LabelCentred(x + w * 0.5f, hintY + 12f, 1, "THE SAME ON BOTH SIDES", CharacterTheme.Muted);
    }

    /// <summary>
    /// Draws a plate, colour strip, mini preview, name, count and amount, plus a close button that
    /// runs the given remove action.
    /// </summary>
    void BasketLine(float x, float y, float w, bool buying, ItemDefinition item, int count, int amount, Action remove)
    {
        float h = LineHeight - 4f;
        float closeX = x + w - 26f;
        float closeY = y + (h - 20f) * 0.5f;
        bool closeHover = _w.Hovered(closeX, closeY, 20f, 20f);
        JournalKit.Plate(_w.Ui, x, y, w, h, false, closeHover);
        _w.Ui.Rect(x + 2f, y + 2f, 4f, h - 4f, buying ? CharacterTheme.Green : CharacterTheme.Gold);

        float miniX = x + 12f;
        float miniY = y + (h - Mini) * 0.5f;
        CharacterTheme.Recess(_w.Ui, miniX, miniY, Mini, Mini, CharacterTheme.PanelDeep, 2f);
        if (item.Rarity != Rarity.Common)
            _w.Ui.RectOutline(miniX + 3f, miniY + 3f, Mini - 6f, Mini - 6f, 1f,
                Widgets.Fade(Rarities.Colour(item.Rarity), 0.85f));
        float inner = Mini - 8f;
        // The mini preview joins the turning views with the same spin and phase as the grid boxes.
        _views.Add(new CounterView(item, miniX + 4f, miniY + 4f, inner, inner,
            miniX + 2f, miniY + 2f, Mini - 4f, Mini - 4f,
            CounterLayout.Scale(ShapeOf(item), inner, inner), PreviewSpin + PhaseOf(item),
            new Vector2(0f, ShapeOf(item).Lift)));

        int scale = _compact ? 1 : 2;
        string money = (buying ? "-" : "+") + amount.ToString("N0");
        float moneyW = BitmapFont.Measure(money, scale);
        float textX = miniX + Mini + 10f;
        // The name gets the space between the mini preview and the amount, with 10 px gaps.
        float room = closeX - 10f - moneyW - 10f - textX;
        var (nameScale, name) = Widgets.Fit(NameOf(item), room, _compact ? 1 : 2, 1);
        float textH = 7 * nameScale + 5f + 7f;
        float textY = y + MathF.Floor((h - textH) * 0.5f);
        _w.Label(textX, textY, nameScale, name, CharacterTheme.Text);
        _w.Label(textX, textY + 7 * nameScale + 5f, 1,
            $"{(buying ? "BUYING" : "SELLING")} x {count:N0}", CharacterTheme.Muted);
        _w.LabelRight(closeX - 10f, JournalKit.Mid(y, h, scale), scale, money,
            buying ? CharacterTheme.Green : CharacterTheme.Gold);

        CharacterTheme.Raised(_w.Ui, closeX, closeY, 20f, 20f,
            closeHover ? CharacterTheme.SelectedFill : CharacterTheme.Panel, 2f);
        Icons.Draw(_w.Ui, Icon.Close, closeX + 4f, closeY + 4f, 12f,
            closeHover ? CharacterTheme.Text : CharacterTheme.Muted, null);
        _w.Tip(closeX, closeY, 20f, 20f, new Widgets.TipText("TAKE IT BACK",
            "TAKE THIS WHOLE LINE OFF THE DEAL. RIGHT CLICK A BOX TAKES ONE AT A TIME.", "", "", 1), false);
        // The close button drops the whole line at once. Right-clicking a box takes back one.
        _w.Hot(closeX, closeY, 20f, 20f, () =>
        {
            remove();
            _note = "";
        });
    }

    /// <summary>
    /// Shows buys, sales, the net total and the purse before and after, then the settle and empty
    /// buttons.
    /// </summary>
    void DrawTotals(float x, float w, float top, float settleY, float emptyY, Player player)
    {
        int buying = BuyTotal();
        int selling = SellTotal();
        int after = BalanceAfter(player);
        // A positive net means the player gains coins.
        int net = selling - buying;
        bool compact = _compact;
        float h = TotalsHeight;
        CharacterTheme.Recess(_w.Ui, x, top, w, h, CharacterTheme.PanelDeep, 2f);
        int small = compact ? 1 : 2;
        int mid = compact ? 2 : 3;
        int big = compact ? 4 : 5;
        float buyY = top + (compact ? 8f : 12f);
        float sellY = buyY + (compact ? 22f : 30f);
        _w.Label(x + 12f, buyY + (7 * mid - 7 * small) * 0.5f, small, "BUYING", CharacterTheme.Muted);
        _w.LabelRight(x + w - 12f, buyY, mid, buying > 0 ? "-" + buying.ToString("N0") : "0",
            buying > 0 ? CharacterTheme.Green : CharacterTheme.Future);
        _w.Label(x + 12f, sellY + (7 * mid - 7 * small) * 0.5f, small, "SELLING", CharacterTheme.Muted);
        _w.LabelRight(x + w - 12f, sellY, mid, selling > 0 ? "+" + selling.ToString("N0") : "0",
            selling > 0 ? CharacterTheme.Gold : CharacterTheme.Future);

        float ruleY = sellY + 7 * mid + (compact ? 7f : 10f);
        JournalKit.Rule(_w.Ui, x + 8f, ruleY, w - 16f);
        float totalY = ruleY + (compact ? 8f : 10f);
        _w.Label(x + 12f, totalY + (7 * big - 7 * small) * 0.5f, small, "TOTAL", CharacterTheme.Muted);
        // The total is shrunk from the big scale to fit beside the TOTAL label.
        var (totalScale, total) = Widgets.Fit((net < 0 ? "-" : "+") + Math.Abs(net).ToString("N0"),
            w - 24f - BitmapFont.Measure("TOTAL", small) - 12f, big, 1);
        _w.LabelRight(x + w - 12f, totalY + (7 * big - 7 * totalScale) * 0.5f, totalScale, total,
            after < 0 ? Widgets.DangerText : CharacterTheme.Green);

        float purseY = top + h - (compact ? 16f : 22f);
        _w.Label(x + 12f, purseY, 1, "YOUR PURSE", CharacterTheme.Muted);
        _w.LabelRight(x + w - 12f, purseY, 1, $"{player.Coins:N0} -> {after:N0}", CharacterTheme.Muted);

        // SETTLE UP is active only with something in the basket and a non-negative balance.
        // Otherwise it reads NOT ENOUGH COINS in the danger style.
        bool enough = after >= 0;
        WarmButton(x, settleY, w, SettleHeight, enough ? "SETTLE UP" : "NOT ENOUGH COINS", Icon.Coin,
            () => Settle(player), !BasketEmpty && enough, enough, !enough);
        // Empties both sides and the note, and moves nothing.
        WarmButton(x, emptyY, w, EmptyHeight, "EMPTY THE BASKET", null, () =>
        {
            _buying.Clear();
            _selling.Clear();
            _note = "";
        }, !BasketEmpty, false, false);
    }

    // The deal. Online, the basket goes to the host and the answer comes back
    // through Heard; offline, the sales go first and then the buys, lot by lot.
    void Settle(Player player)
    {
        // An empty basket does nothing, and the note is left as it was.
        if (BasketEmpty) return;
        // During a fight the basket is emptied, not kept.
        if (player.FightHolds)
        {
            _buying.Clear();
            _selling.Clear();
            _note = "NOT NOW - THE FIGHT IS ON";
            return;
        }

        // Online, only a link and an open merchant together send the basket to the host.
        if (Link is { } link && _merchant is { } merchant)
        {
            var stock = Stock;
            // Sell lines for items no longer in the inventory are dropped. Each line sends its
            // square, Id, stack size (0 when not stackable) and amount.
            var sells = _selling
                .Where(line => player.Inventory.IndexOf(line.Key) >= 0)
                .Select(line => new TradeSell
                {
                    Square = (short)player.Inventory.IndexOf(line.Key),
                    Id     = line.Key.Id,
                    Count  = line.Key.Stackable ? line.Key.Count : 0,
                    Amount = line.Value,
                })
                .ToList();
            // Buy lines outside the current stock are dropped.
            var buys = _buying
                .Where(line => line.Key >= 0 && line.Key < stock.Count)
                .Select(line => new TradeBuy
                {
                    Index = (short)line.Key,
                    Id    = stock[line.Key].Id,
                    Lots  = line.Value,
                })
                .ToList();
            // The basket is cleared before sending, so the result shows up only through Heard's
            // note.
            _selling.Clear();
            _buying.Clear();
            if (sells.Count == 0 && buys.Count == 0)
            {
                _note = "THE BASKET HAS NOTHING IN IT NOW.";
                return;
            }
            // The note shows whether SendBasket accepted the basket.
            _note = link.SendBasket(merchant, sells, buys) ? "WAITING FOR THEM..." : "NOT CONNECTED.";
            return;
        }

        int sold = 0;
        int bought = 0;
        // Sales run first, so their coins are already in the purse when the buys spend.
        foreach (var (item, count) in _selling) sold += Sell(player, item, count);
        _selling.Clear();

        if (_merchant is { } seller)
        {
            foreach (var (index, lots) in _buying)
            {
                // Each lot is bought separately. The first failure ends that line, and the loop
                // moves on to the next line.
                for (int n = 0; n < lots; n++)
                {
                    var outcome = Buy(player, _counters, seller, index, out var item, out var price);
                    if (outcome == Purchase.SoldOut) _note = "THEY HAVE NO MORE OF THOSE.";
                    if (outcome == Purchase.CannotAfford) _note = "YOU RAN OUT OF COINS.";
                    if (outcome == Purchase.FightIsOn) _note = "NOT NOW - THE FIGHT IS ON";
                    if (outcome != Purchase.Bought) break;
                    // The item is non-null here, since only the Bought outcome gets this far.
                    PurchaseRequested?.Invoke(item!, price);
                    bought++;
                }
            }
        }
        _buying.Clear();
        // Offline, the till plays once after the whole exchange.
        Sfx.PlayVaried("purchase", 0.8f, 0.04f);
        // The counts replace whatever note the loop set.
        _note = (bought, sold) switch
        {
            (0, 0)   => "",
            (> 0, 0) => $"BOUGHT {bought}.",
            (0, > 0) => $"SOLD {sold}.",
            _        => $"BOUGHT {bought}, SOLD {sold}.",
        };
    }

    // --------------------------------------------------------------- Layout

    // Where the window is drawn, in screen pixels.
    internal (float X, float Y, float W, float H) WindowRect
        => (_winX, _winY, _winW, _winH);

    internal (float X, float Y, float W, float H) HeaderRect
        => (_innerX, _headerY, _innerW, _headerH);

    internal (float X, float Y, float W, float H) StockPanelRect
        => (_innerX, _top, _sideWidth, _bottom - _top);

    internal (float X, float Y, float W, float H) BasketPanelRect
        => (_basketX, _top, _basketW, _bottom - _top);

    internal (float X, float Y, float W, float H) BagPanelRect
        => (_basketX + _basketW + _gap, _top, _sideWidth, _bottom - _top);

    // The timer chip, where one is on the header's right; zeroes otherwise.
    internal (float X, float Y, float W, float H) TimerRect { get; private set; }

    /// <summary>
    /// Sizes that shrink in compact layouts.
    /// </summary>
    float LineHeight   => _compact ? 44f : 52f;
    float Mini         => _compact ? 34f : 40f;
    float TotalsHeight => _compact ? 124f : 164f;
    float SettleHeight => _compact ? 34f : 44f;
    float EmptyHeight  => _compact ? 28f : 36f;

    /// <summary>
    /// Centres a window of at most 1820 × 1040 with a 16 px margin on each side. Example: 1920 ×
    /// 1080 is not compact and gives a 1820 × 1040 window at (50, 20).
    /// </summary>
    void Layout(int width, int height)
    {
        _compact = height < 960;
        float frame = 7f;
        float margin = _compact ? 10f : 20f;
        _winW = MathF.Min(MaxWindowW, width - 32f);
        _winX = MathF.Floor((width - _winW) * 0.5f);
        _winH = MathF.Min(height - margin * 2f, MaxWindowH);
        _winY = MathF.Floor((height - _winH) * 0.5f);
        float inset = frame + (_compact ? 14f : 22f);
        _innerX = _winX + inset;
        _innerW = _winW - inset * 2f;
        _gap = _compact ? 10f : 14f;
        _pad = (_compact ? 12f : 16f) + 3f;
        _headBand = _compact ? 28f : 36f;
        _subBand = _compact ? 18f : 24f;
        _headerY = _winY + frame + (_compact ? 6f : 8f);
        _headerH = _compact ? 56f : 74f;
        _top = _headerY + _headerH + _gap;
        _bottom = _winY + _winH - frame - (_compact ? 10f : 16f);
        _basketW = _compact ? 280f : 320f;
        // Each side is wide enough for two columns and its scroll track.
        float least = CounterLayout.Extent(2) + _pad * 2f + TrackWidth + TrackGap;
        // The two sides split what the basket and two gaps leave, but never drop below two columns
        // plus the track. Example: an inner width of 1762 gives (1762 - 28 - 320) / 2 = 707.
        _sideWidth = MathF.Max(least, (_innerW - _gap * 2f - _basketW) * 0.5f);
        _basketX = _innerX + _sideWidth + _gap;
        Place(_stockSide, _innerX);
        Place(_bagSide, _basketX + _basketW + _gap);
    }

    void Place(Side side, float left)
    {
        // The column count comes from the side's width less padding, track and gap. W then fits
        // those columns exactly.
        side.Columns = CounterLayout.ColumnsFor(_sideWidth - _pad * 2f - TrackWidth - TrackGap);
        side.X = left + _pad;
        // Wells start below the heading band and the sub-line band.
        side.Y = _top + _pad + _headBand + _subBand + (_compact ? 4f : 6f);
        side.W = CounterLayout.Extent(side.Columns);
        side.H = MathF.Max(0f, _bottom - _pad - side.Y);
        side.TrackX = left + _sideWidth - _pad - TrackWidth;
    }

    /// <summary>
    /// Per-frame outputs are cleared before anything is laid out. Stock, basket and bag then run in
    /// that order, so a hover on the bag overrides one on the stock.
    /// </summary>
    public void Draw(int width, int height, Player player)
    {
        if (_merchant is not { } merchant) return;
        _hovered = null;
        _views.Clear();
        CardForChecks = null;
        Still = null;
        TimerRect = default;
        Layout(width, height);
        _w.Dimmer(width, height);
        CharacterTheme.WindowFrame(_w.Ui, _winX, _winY, _winW, _winH);
        DrawHeader(merchant, player);
        float h = _bottom - _top;
        CharacterTheme.Raised(_w.Ui, _innerX, _top, _sideWidth, h, null, 3f);
        CharacterTheme.Raised(_w.Ui, _basketX, _top, _basketW, h, null, 3f);
        CharacterTheme.Raised(_w.Ui, _basketX + _basketW + _gap, _top, _sideWidth, h, null, 3f);
        DrawStock(player);
        DrawBasket(player);
        DrawBag(player);
    }

    // The merchant's name and trade on the left; the timer, the purse and the
    // way out on the right.
    void DrawHeader(Villager merchant, Player player)
    {
        // The leave button is placed at the right edge; the purse and timer are placed leftward
        // from it.
        CharacterTheme.Raised(_w.Ui, _innerX, _headerY, _innerW, _headerH, null, 3f);
        float right = _innerX + _innerW - (_compact ? 14f : 24f);
        float pad = _compact ? 6f : 8f;
        float leaveW = _compact ? 116f : 150f;
        float leaveH = _compact ? 28f : 38f;
        float leaveX = right - leaveW;
        float leaveY = _headerY + pad;
        WarmButton(leaveX, leaveY, leaveW, leaveH, "LEAVE", Icon.Close, () => CloseRequested?.Invoke(),
            true, false, false);
        _w.LabelCentred(leaveX + leaveW * 0.5f, leaveY + leaveH + (_compact ? 3f : 5f), 1, "ESC", CharacterTheme.Muted);

        // The purse is drawn left of the leave button and returns its own left edge, so the timer
        // can be placed beside it.
        float purseX = WarmControls.Purse(_w, leaveX - _gap, _headerY, _headerH, _compact, player.Coins);
        float timerW = _compact ? 210f : 300f;
        float timerH = _headerH - pad * 2f;
        float timerX = purseX - _gap - timerW;
        float timerY = _headerY + pad;
        // A clock shows when there is a rotation timer. An untimed merchant type shows that the
        // stock never changes, and otherwise the space stays empty.
        if (RotatesInOf(merchant) is { } left)
        {
            DrawTimer(timerX, timerY, timerW, timerH, left, merchant.Type?.Merchant.Rotates ?? false);
            TimerRect = (timerX, timerY, timerW, timerH);
        }
        else if (merchant.Type?.Merchant.Timed == false)
        {
            var (scale, text) = Widgets.Fit("THEIR STOCK NEVER CHANGES", timerW, _compact ? 1 : 2, 1);
            _w.LabelRight(timerX + timerW, JournalKit.Mid(timerY, timerH, scale), scale, text, CharacterTheme.Muted);
        }

        float nameX = _innerX + (_compact ? 16f : 26f);
        float nameW = timerX - _gap - nameX;
        int nameScale = _compact ? 3 : 4;
        int tradeScale = _compact ? 1 : 2;
        float between = _compact ? 4f : 6f;
        // The name and trade lines are centred together in the header.
        float nameY = _headerY + MathF.Floor((_headerH - (7 * nameScale + between + 7 * tradeScale)) * 0.5f);
        var (fitName, name) = Widgets.Fit(merchant.Name.ToUpperInvariant(), nameW, nameScale, 1);
        _w.Label(nameX, nameY, fitName, name, CharacterTheme.Text);
        var (fitTrade, trade) = Widgets.Fit(TradeLabel(merchant), nameW, tradeScale, 1);
        _w.Label(nameX, nameY + 7 * fitName + between, fitTrade, trade, CharacterTheme.Muted);
    }

    static string TradeLabel(Villager merchant)
    {
        // The type's display name wins. Otherwise the wording comes from the merchant kind, with
        // MERCHANT as the fallback.
        string trade = merchant.Type is { } type && type.Display.Length > 0
            ? type.Display.ToUpperInvariant()
            : merchant.Type?.Merchant.Kind switch
            {
                MerchantKind.Weapons  => "WEAPONS MERCHANT",
                MerchantKind.Armour   => "ARMOUR MERCHANT",
                MerchantKind.Ammo     => "AMMUNITION MERCHANT",
                MerchantKind.Assets   => "FURNISHINGS MERCHANT",
                MerchantKind.Vehicles => "VEHICLE MERCHANT",
                _                     => "MERCHANT",
            };
        return merchant.Village.Length > 0 ? trade + " - " + merchant.Village.ToUpperInvariant() : trade;
    }

    // The time left, as a clock, rounded up to the whole second.
    internal static string Clock(float seconds)
    {
        // Rounds up and never goes below zero. Example: 59.2 s gives 60, shown as 1:00.
        int whole = Math.Max(0, (int)MathF.Ceiling(seconds));
        return $"{whole / 60}:{whole % 60:00}";
    }

    // A merchant that rotates its goods out gets new stock; the rest restock.
    internal static string TimerWords(bool rotates) => rotates ? "NEW STOCK IN" : "RESTOCK IN";

    // At zero the clock reads NOW; the bar fills over the last half hour.
    void DrawTimer(float x, float y, float w, float h, float left, bool rotates)
    {
        CharacterTheme.Recess(_w.Ui, x, y, w, h, CharacterTheme.PanelDeep, 2f);
        // At zero the clock reads NOW; the ink turns red once 60 seconds or less remain.
        bool now = left <= 0f;
        Vector4 ink = left <= TimerLastSeconds ? Widgets.DangerText : CharacterTheme.Gold;
        int small = _compact ? 1 : 2;
        int big = _compact ? 3 : 4;
        float pad = _compact ? 10f : PreviewInset;
        float textY = y + (_compact ? 5f : 7f);
        _w.Label(x + pad, textY + (7 * big - 7 * small) * 0.5f, small, TimerWords(rotates), CharacterTheme.Muted);
        _w.LabelRight(x + w - pad, textY, big, now ? "NOW" : Clock(left), ink);
        float barH = _compact ? 4f : 6f;
        // The bar fills over 1800 seconds. Example: 900 s left gives a bar half full.
        JournalKit.Line(_w.Ui, x + pad, y + h - barH - (_compact ? 6f : 8f), w - pad * 2f, barH,
            1f - Math.Clamp(left / 1800f, 0f, 1f), ink);
    }

    // A panel's heading, with a chevron on the left (chevron < 0), on the
    // right (chevron > 0) or none. Where the two texts do not fit, the right
    // one shrinks first, then the heading.
    void PanelHeading(float panelX, float panelW, string left, string right, Vector4 rightInk,
                      int chevron, Vector4 chevronInk)
    {
        // Headings sit in the band at the top of each panel. A chevron takes 18 px from the side
        // it is on.
        int leftScale = _compact ? 2 : 3;
        int rightScale = _compact ? 1 : 2;
        float x = panelX + _pad;
        float y = _top + _pad;
        float from = x;
        float to = x + panelW - _pad * 2f;
        float chevronY = y + (_headBand - 12f) * 0.5f;
        if (chevron < 0)
        {
            Chevron(from, chevronY, false, chevronInk);
            from += 18f;
        }
        else if (chevron > 0)
        {
            Chevron(to - 12f, chevronY, true, chevronInk);
            to -= 18f;
        }
        // Shrinks the right text down to scale 1 first, then the heading down to 2. It stops there
        // even if the pair still does not fit.
        while (right.Length > 0
               && BitmapFont.Measure(left, leftScale) + 16f + BitmapFont.Measure(right, rightScale) > to - from)
        {
            if (rightScale > 1) rightScale--;
            else if (leftScale > 2) leftScale--;
            else break;
        }
        _w.Label(from, JournalKit.Mid(y, _headBand, leftScale), leftScale, left, CharacterTheme.Text);
        if (right.Length > 0)
            _w.LabelRight(to, JournalKit.Mid(y, _headBand, rightScale), rightScale, right, rightInk);
    }

    // The first wording that fits at any size from scale down; the last one
    // cut to fit when none does.
    static (int, string) FitOne(IReadOnlyList<string> options, float width, int scale)
    {
        // Each wording is tried at every scale from the given one down to 1 before the next
        // wording is tried.
        foreach (var option in options)
            for (int s = scale; s >= 1; s--)
                if (BitmapFont.Measure(option, s) <= width) return (s, option);
        return Widgets.Fit(options[options.Count - 1], width, 1, 1);
    }

    /// <summary>
    /// The line under a side's heading, fitted to the panel's inner width.
    /// </summary>
    void SubLine(float panelX, string text, Vector4 ink)
    {
        var (scale, fitted) = Widgets.Fit(text, _sideWidth - _pad * 2f, _compact ? 1 : 2, 1);
        _w.Label(panelX + _pad, _top + _pad + _headBand + 2f, scale, fitted, ink);
    }

    /// <summary>
    /// All buttons here go through one shared control.
    /// </summary>
    void WarmButton(float x, float y, float w, float h, string label, Icon? icon, Action action,
                    bool enabled = true, bool gold = false, bool danger = false)
        => WarmControls.Button(_w, x, y, w, h, label, icon, action, enabled, gold, danger, null, true);

    /// <summary>
    /// Five 2 × 2 squares each, forming an arrow inside a 12 px box.
    /// </summary>
    static readonly (float X, float Y, float W, float H)[] ChevronRight =
    [
        (3f, 1f, 2f, 2f), (5f, 3f, 2f, 2f), (7f, 5f, 2f, 2f), (5f, 7f, 2f, 2f), (3f, 9f, 2f, 2f),
    ];

    static readonly (float X, float Y, float W, float H)[] ChevronLeft =
    [
        (7f, 1f, 2f, 2f), (5f, 3f, 2f, 2f), (3f, 5f, 2f, 2f), (5f, 7f, 2f, 2f), (7f, 9f, 2f, 2f),
    ];

    // ---------------------------------------------------------------- Types

    // One side's well and its scroll.
    sealed class Side
    {
        /// <summary>
        /// X, Y, W and H give the well's screen rectangle; Scroll is how far the content is moved
        /// up.
        /// </summary>
        public float X, Y, W, H;
        public float Scroll, Target, Content;
        public float TrackX, ThumbY, ThumbH;
        public int Columns;

        // The content less the well: how far the side can scroll.
        public float Max => MathF.Max(0f, Content - H);

        /// <summary>
        /// Used by OnScroll to choose the well under the pointer; edges count as inside.
        /// </summary>
        public bool Contains(Vector2 p)
            => p.X >= X && p.X <= X + W && p.Y >= Y && p.Y <= Y + H;

        // The part of a span that shows inside the well: its top and height.
        public (float Top, float Height) Shown(float top, float height)
        {
            // Example: for a well at Y 100 with height 300 and a box at 380 with height 60, the
            // visible slice is from 380 to 400, so 20 px show.
            float from = MathF.Max(top, Y);
            float to = MathF.Min(top + height, Y + H);
            return (from, MathF.Max(0f, to - from));
        }

        /// <summary>
        /// Rebuilt by Stack each frame, then updated with hover and basket flags as each box is
        /// drawn.
        /// </summary>
        public readonly List<Box> Boxes = new List<Box>();
    }

    /// <summary>
    /// Key is the box's index in the list given to Stack. The last four fields are filled in after
    /// drawing, for Badges.
    /// </summary>
    readonly record struct Box(ItemDefinition Item, int Key, float X, float Y, float W, float H, float Scale,
        bool Hover = false, int Taken = 0, string Corner = "", bool Veiled = false);

    /// <summary>
    /// One turning item to draw: where it goes, what it is clipped to, its
    /// scale in pixels per voxel, its spin and its middle.
    /// </summary>
    public readonly record struct CounterView(ItemDefinition Item, float X, float Y, float W, float H,
        float ClipX, float ClipY, float ClipW, float ClipH, float PxPerVoxel, float Spin, Vector2 Middle);

    /// <summary>
    /// The card's cut rows, and its special lines with a flag marking the +N MORE line.
    /// </summary>
    internal readonly record struct CardBody(List<(string Label, string Value)> Rows,
        List<(string Text, bool More)> Special);

    /// <summary>
    /// What Buy reports. Only Bought leaves an item in the out value.
    /// </summary>
    public enum Purchase
    {
        Bought,
        SoldOut,
        CannotAfford,
        NotOnTheCounter,
        FightIsOn,
    }
}
