using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Items;

/// <summary>
/// What a merchant has on his counter, kept by where he stands, his type and his name. Timed
/// merchants restock or refill once their time is up; the others keep what they were given.
///
/// Counters saved from an earlier session wait until their merchant is met again, and are then
/// restored with the goods that were still left on them.
/// </summary>
public sealed class MerchantCounters
{
    internal const float RotationSeconds = 1800f;
    /// <summary>
    /// MaxStockSize caps the number of goods drawn for one counter, whatever the merchant's data
    /// asks for.
    /// </summary>
    private const int MaxStockSize = 40;

    /// <summary>
    /// Merchants of the same type and name at one site share a single counter.
    /// </summary>
    private readonly record struct Who(int X, int Z, string Type, string Name);

    private sealed class Counter
    {
        public required List<ItemDefinition> Goods;
        public float StockedAt;
        public int Turn;
        public int Refills;
        /// <summary>How many of each good is left on the shelf; null while the chart is still open.</summary>
        public int[]? Left;
        /// <summary>The village tier version this counter was stocked against.</summary>
        public int Stamp;
    }

    private readonly Dictionary<Who, Counter> _counters = new();
    private readonly Dictionary<Who, SavedMerchantCounter> _waiting = new();
    private ItemDatabase _items;

    public MerchantCounters(ItemDatabase items)
    {
        _items = items;
        SellsSeed = true;
    }

    /// <summary>Whether food merchants here also sell seed.</summary>
    public bool SellsSeed { get; init; }

    /// <summary>Clock used to decide when timed rotations happen.</summary>
    public float Clock { get; private set; }

    private static Who Identify(Villager merchant) =>
        new(merchant.Site.X, merchant.Site.Z, merchant.TypeId, merchant.CounterName);

    /// <summary>
    /// Clock only moves through Tick. Timed rotations compare against it, so a counter never turns
    /// over while the game is not ticking.
    /// </summary>
    public void Tick(float dt) { Clock += dt; }

    /// <summary>The goods this merchant has on offer right now.</summary>
    public IReadOnlyList<ItemDefinition> Goods(Villager merchant) => CounterFor(merchant).Goods;

    /// <summary>How many of a good the customer hasn't bought yet; null while the list is open.</summary>
    public int? Left(Villager merchant, int index)
    {
        var left = CounterFor(merchant).Left;
        return left is null ? null : (index >= 0 && index < left.Length ? left[index] : 0);
    }

    /// <summary>Sells one of a good off the shelf, reporting whether there was one left to sell.</summary>
    public bool Take(Villager merchant, int index)
    {
        var counter = CounterFor(merchant);
        if (index < 0 || index >= counter.Goods.Count) return false;
        var left = counter.Left;
        if (left is null) return true; // an open list has no limit
        if (left[index] <= 0) return false;
        left[index]--;
        return true;
    }

    private Counter CounterFor(Villager merchant)
    {
        var who = Identify(merchant);
        var spec = merchant.Type?.Merchant;
        // A change in village tiers since the counter was stocked is reconciled before the
        // counter is handed over.
        var stamp = VillageTiers.Version;

        if (!_counters.TryGetValue(who, out var counter))
        {
            // Turn starts at 0 so that Stock draws turn 0 and then leaves Turn at 1.
            counter = new Counter { Goods = [], StockedAt = Clock, Turn = 0, Stamp = stamp };
            _counters[who] = counter;
            // A saved counter is used once: removing it means the next meeting uses the live
            // counter.
            if (_waiting.Remove(who, out var saved)) Resume(merchant, counter, saved);
            else Stock(merchant, counter);
        }
        else
        {
            // A tier change can add goods to the shelf or take them away. Reconcile redraws the
            // goods and keeps the amounts left for goods that are still offered.
            if (counter.Stamp != stamp)
            {
                Reconcile(merchant, counter, stamp);
            }

            // A timed counter turns over at most once per call, however long it has been left
            // waiting.
            if (spec?.Timed == true && Clock - counter.StockedAt >= RotationSeconds)
            {
                if (spec.Rotates) Stock(merchant, counter);
                else Refill(merchant, counter);
            }
        }

        return counter;
    }

    private void Reconcile(Villager merchant, Counter counter, int stamp)
    {
        var saved = new SavedMerchantCounter
        {
            Turn = counter.Turn,
            Refills = counter.Refills,
            StockedAt = counter.StockedAt,
        };
        var was = counter.Left;
        if (was is not null)
            for (var i = 0; i < counter.Goods.Count && i < was.Length; i++)
                saved.Left.TryAdd(counter.Goods[i].Id, was[i]);

        counter.Stamp = stamp;
        Resume(merchant, counter, saved);
    }

    private void Stock(Villager merchant, Counter counter)
    {
        counter.Goods = Draw(merchant, counter.Turn).ToList();
        counter.StockedAt = Clock;
        counter.Refills = 0;
        // Shelves are drawn with the turn being stocked, before Turn is increased. Refill and
        // Resume rely on this when they pass Turn - 1.
        counter.Left = Shelves(merchant, counter.Turn, counter.Refills, counter.Goods);
        counter.Turn++;
    }

    /// <summary>The same goods again, with fresh shelves.</summary>
    private void Refill(Villager merchant, Counter counter)
    {
        counter.StockedAt = Clock;
        counter.Refills++;
        counter.Left = Shelves(merchant, counter.Turn - 1, counter.Refills, counter.Goods);
    }

    /// <summary>
    /// Puts back what a merchant had on his counter, and whatever the player had not yet bought.
    /// </summary>
    private void Resume(Villager merchant, Counter counter, SavedMerchantCounter saved)
    {
        // At least 1, so that Turn - 1 is never below turn 0.
        counter.Turn = Math.Max(1, saved.Turn);
        counter.Refills = Math.Max(0, saved.Refills);
        // A stock time ahead of the restored clock is pulled back to it, so the age is never
        // negative and the rotation is not put off.
        counter.StockedAt = Math.Min(saved.StockedAt, Clock);

        // The goods are drawn again from the seed rather than read from the save, so an item that
        // is gone or changed drops out on its own.
        counter.Goods = Draw(merchant, counter.Turn - 1).ToList();

        var left = Shelves(merchant, counter.Turn - 1, counter.Refills, counter.Goods);
        if (left is null) return; // no shelves to restore

        // Saved amounts are clamped to the highest shelf depth the data gives now. Goods with no
        // saved entry keep their fresh draw.
        var depth = merchant.Type?.Merchant.ShelfDepth?.Item2 ?? 0;
        for (var i = 0; i < counter.Goods.Count; i++)
            if (saved.Left.TryGetValue(counter.Goods[i].Id, out var was))
                left[i] = Math.Clamp(was, 0, depth);

        counter.Left = left;
    }

    /// <summary>
    /// How many of each good is on his shelf: a number within his merchant's range, drawn afresh
    /// for each turn and refill, if his data gives a range. Null means there is no limit.
    /// </summary>
    private static int[]? Shelves(Villager merchant, int turn, int refills, List<ItemDefinition> goods)
    {
        if (merchant.Type?.Merchant.ShelfDepth is not { } depth) return null;
        // The refill count is mixed into the seed so that each refill draws new amounts, while the
        // same turn and refill always draw the same amounts.
        var rng = new StructureRandom(Seed(merchant, turn) ^ 0x5E1F5E1F5E1F5E1FUL ^ (uint)refills * 0x94D049BB133111EBUL);
        var left = new int[goods.Count];
        // Range is upper-exclusive here, so 1 is added to make the maximum depth possible.
        for (var i = 0; i < left.Length; i++) left[i] = rng.Range(depth.Item1, depth.Item2 + 1);
        return left;
    }

    /// <summary>
    /// Seconds until a timed merchant's offer turns over, from the last time he stocked.
    /// Null for a trader whose offer never changes.
    /// </summary>
    public float? RotatesIn(Villager merchant)
    {
        if (merchant.Type?.Merchant.Timed != true) return null;
        var who = Identify(merchant);
        float age;
        if (_counters.TryGetValue(who, out var live)) age = Clock - live.StockedAt;
        else if (_waiting.TryGetValue(who, out var saved)) age = Clock - Math.Min(saved.StockedAt, Clock);
        else age = 0f;
        return MathF.Max(0, RotationSeconds - age);
    }

    /// <summary>Everything the counters know, for the save file, with the clock they are measured against.</summary>
    public void CaptureTo(List<SavedMerchantCounter> into, out float clock)
    {
        clock = Clock;
        foreach (var (who, counter) in _counters)
        {
            var saved = new SavedMerchantCounter
            {
                X = who.X,
                Z = who.Z,
                Type = who.Type,
                Name = who.Name,
                Turn = counter.Turn,
                Refills = counter.Refills,
                StockedAt = counter.StockedAt,
            };
            var left = counter.Left;
            if (left is not null)
                for (var i = 0; i < counter.Goods.Count && i < left.Length; i++)
                    saved.Left.TryAdd(counter.Goods[i].Id, left[i]);
            into.Add(saved);
        }
        // Counters whose merchants were not met this session are kept as they were loaded, so they
        // are not lost on saving.
        into.AddRange(_waiting.Values);
    }

    /// <summary>Takes on what an earlier session's counters left, measured against that session's clock.</summary>
    public void RestoreFrom(IEnumerable<SavedMerchantCounter>? saved, float clock)
    {
        _counters.Clear();
        _waiting.Clear();
        // Live counters are dropped. Each saved counter is only rebuilt when its merchant is next
        // met.
        Clock = Math.Max(0f, clock);
        foreach (var counter in saved ?? [])
            _waiting[new Who(counter.X, counter.Z, counter.Type ?? "", counter.Name ?? "")] = counter;
    }

    /// <returns>A short line explaining a merchant's stock.</returns>
    public string Explain(Villager merchant)
    {
        if (merchant.Type is null) return "THIS PERSON HAS NO TYPE AT ALL";
        var spec = merchant.Type.Merchant;
        if (!spec.Trades) return "THEIR TYPE IS NOT A MERCHANT";

        if (spec.Stock.Count > 0)
        {
            var found = spec.Stock.Count(id => _items.Find(id) is not null);
            return $"THEIR STOCK LISTS {spec.Stock.Count} ITEM(S) AND {found} STILL EXIST";
        }

        var couldSell = _items.All.Count(spec.Carries);
        return $"{_items.All.Count} ITEMS IN THE LIBRARY, {couldSell} OF THEIR KIND"
                + (spec.Blacklist.Count > 0 ? $", {spec.Blacklist.Count} BLACKLISTED" : "");
    }

    private List<ItemDefinition> Draw(Villager merchant, int turn)
    {
        var spec = merchant.Type?.Merchant;
        if (spec is null || !spec.Trades) return [];

        // Food merchants carry the larder's stock and, where seed is sold, the seed; everyone
        // else sells what matches their data, without uniques.
        // The village's tier decides what its merchants will carry: a good above it is not on his
        // shelf yet.
        var villageTier = VillageTiers.Of(merchant.Site.X, merchant.Site.Z);

        if (spec.Kind == MerchantKind.Food)
            return Larder.MerchantStock(_items).Where(i => RingGear.Allowed(i, villageTier))
                .Concat(SellsSeed ? Farm.SeedStock(_items) : []).ToList();

        // A named offer sells what it lists, in list order, as far as he carries it.
        if (spec.Stock.Count > 0)
            return spec.Stock.Select(_items.Find).OfType<ItemDefinition>()
                .Where(spec.Carries).Where(item => RingGear.Allowed(item, villageTier)).Select(item => item).ToList();

        var pool = _items.All.Where(spec.Carries)
            .Where(i => !i.Unique).Where(i => RingGear.Allowed(i, villageTier))
            .OrderBy(i => i.Id, StringComparer.Ordinal).ToList();
        if (pool.Count == 0) return [];

        var rng = new StructureRandom(Seed(merchant, turn));
        var draw = new List<ItemDefinition>(pool);
        var bag = new List<ItemDefinition>();
        var size = Math.Clamp(spec.StockSize, 1, MaxStockSize);
        // Drawing without putting back, so a good is never offered twice. A pool smaller than the
        // stock size is offered in full.
        for (var n = 0; n < size && draw.Count > 0; n++)
        {
            var at = rng.Next(draw.Count);
            bag.Add(draw[at]);
            draw.RemoveAt(at);
        }

        return bag;
    }

    private static ulong Seed(Villager merchant, int turn)
    {
        var mixed = (uint)merchant.Site.X * 11400714819323198485UL
            ^ (uint)turn * 461845907UL
            ^ (uint)merchant.Site.Z * 14029467366897019727UL
            ^ Fnv(merchant.TypeId) * 15485907386658061715UL
            ^ Fnv(merchant.CounterName) * 11694633085474628615UL;
        mixed = (mixed ^ (mixed >> 29)) * 13787848793156543929UL;
        mixed = (mixed ^ (mixed >> 32)) * 10723151780598845931UL;
        // The low bit is forced on so that the seed is never zero.
        return (mixed ^ (mixed >> 29)) | 1UL;
    }

    private static ulong Fnv(string text)
    {
        var hash = 14695981039346656037UL;
        foreach (var ch in text)
        {
            // Ids are folded to lower case, so types and names that differ only in case seed the
            // same draw.
            hash ^= char.ToLowerInvariant(ch);
            hash *= 1099511628211UL;
        }
        return hash;
    }
}
