using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core.Intro;

/// What one wreck chest will give you, and where it lies on the beach.
public sealed class WreckChest
{
    /// The model the chest is drawn with.
    public const string AssetId = "loot_chest_ironbound";

    /// The boat's turn, a quarter round.
    public const float BoatYaw = MathF.PI / 2f;

    /// The sword it gives.
    public const string SwordId = "forged_sword_3";

    /// The shield it gives.
    public const string ShieldId = "wooden_roundshield";

    public const int CoinCount = 120, FoodCount = 3;

    /// The cell and the size of the boat.
    public static readonly Vector3 BoatCell = new(11f, 4f, 11.5f), BoatSize = new(1.0714285f, 0.7f, 0.5f);

    public Vector3 Position { get; }
    public int Rotation { get; }
    public bool Opened { get; private set; }
    public bool Looted { get; private set; }

    readonly List<ItemDefinition> _given = [];

    /// What it gave that is still counted as lying about.
    internal IReadOnlyList<ItemDefinition> Given => _given;

    public const float ReachVoxels = 3.4f, BelowVoxels = 2f, AboveVoxels = 4f, LootRadiusVoxels = 4f, HalfVoxels = 1.8f;

    public WreckChest(Vector3 position, int rotation)
    {
        Position = position;
        // Any whole number folds into 0..3, so -1 becomes 3.
        Rotation = ((rotation % 4) + 4) % 4;
    }

    internal static float FlatDistance(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();

    /// The turn (which whole turn of the four) that points it from where it is toward where someone is.
    public static int RotationFacing(Vector3 at, Vector3 toward)
    {
        var to = new Vector2(toward.X - at.X, toward.Z - at.Z);
        // When the two points stand together in the plane no way is favoured, and turn 0 is given
        // back.
        if (to.LengthSquared() < 1e-6f) return 0;
        // Index i matches turn i: 0 faces +Z, 1 faces -X, 2 faces -Z and 3 faces +X.
        ReadOnlySpan<Vector2> forward = [new(0, 1), new(-1, 0), new(0, -1), new(1, 0)];
        var best = 0;
        var score = float.MinValue;
        for (var i = 0; i < forward.Length; i++)
        {
            var s = Vector2.Dot(forward[i], to);
            // A strict test means a tie keeps the lower turn.
            if (s > score) { score = s; best = i; }
        }
        return best;
    }

    public bool InReach(Vector3 feet)
    {
        var dx = feet.X - Position.X;
        var dz = feet.Z - Position.Z;
        var dy = feet.Y - Position.Y;
        // Reach is measured in the plane; the height must fall strictly within BelowVoxels below
        // and AboveVoxels above.
        return dx * dx + dz * dz <= ReachVoxels * ReachVoxels && dy > -BelowVoxels && dy < AboveVoxels;
    }

    /// Everything it gives, in order: a stack of cooked food (the first of FoodIds the catalogue
    /// has, else any cooked food it holds), then its coins, then the shield and then the sword.
    public static List<ItemDefinition> Contents(ItemDatabase items)
    {
        var loot = new List<ItemDefinition>();
        var food = FoodIds.Select(items.Find).FirstOrDefault(f => f != null)
                ?? items.All.FirstOrDefault(i => i.Food is { Raw: false });
        if (food != null)
        {
            var meal = food.Clone();
            // The food count is kept to the stack limit and never below one, even when MaxStack is
            // 0.
            meal.Count = Math.Min(FoodCount, Math.Max(1, meal.MaxStack));
            loot.Add(meal);
        }
        // Without a catalogue coin, a new one is minted, so coins are always in the loot.
        var coins = items.Find("coin")?.Clone() ?? Coins.Mint();
        coins.Count = CoinCount;
        loot.Add(coins);
        var shield = items.Find(ShieldId)?.Clone() ?? ForgeSeeds.ShieldItem(ShieldId);
        if (shield != null) loot.Add(shield);
        var sword = items.Find(SwordId);
        if (sword != null) loot.Add(sword.Clone());
        return loot;
    }

    /// The cooked foods it gives, in the order they are looked for.
    public static readonly string[] FoodIds = ["cooked_meat_boar", "cooked_meat_sheep", "cooked_meat_stag", "cooked_meat_wolf"];

    public List<ItemDefinition> Open(ItemDatabase items, bool empty = false)
    {
        // A chest opens once only; later calls give nothing.
        if (Opened) return [];
        Opened = true;
        var loot = empty ? [] : Contents(items);
        _given.Clear();
        _given.AddRange(loot);
        // An empty opening counts as looted at once, since nothing is left lying about.
        if (loot.Count == 0) Looted = true;
        return loot;
    }

    ///The chest counts as looted once nothing it gave is still lying on the ground — true when
    /// that happens now.
    public bool TakeUp(IEnumerable<ItemDefinition> onGround)
    {
        if (!Opened || Looted) return false;
        var lying = onGround.ToList();
        // Items are matched by identity, so an equal clone on the ground does not keep the chest
        // from being looted.
        if (_given.Any(g => lying.Any(d => ReferenceEquals(d, g)))) return false;
        Looted = true;
        _given.Clear();
        return true;
    }

    public SavedWreckChest Save() => new()
        { X = Position.X, Y = Position.Y, Z = Position.Z, Rotation = Rotation, Opened = Opened, Looted = Looted };

    ///A chest from the save; one opened but not yet emptied counts what lies near it as given.
    public static WreckChest Restore(SavedWreckChest saved, IEnumerable<(ItemDefinition Item, Vector3 At)> drops)
    {
        var chest = new WreckChest(new Vector3(saved.X, saved.Y, saved.Z), saved.Rotation)
            { Opened = saved.Opened, Looted = saved.Looted };
        // Identity is lost across a save, so anything that dropped within the loot radius is
        // counted as given.
        if (chest.Opened && !chest.Looted)
            foreach (var (item, at) in drops)
                if (Vector3.Distance(at, chest.Position) <= LootRadiusVoxels) chest._given.Add(item);
        return chest;
    }

    ///A dry spot among the pieces that came down on land, clear of every one of them and of the
    /// captain: rings around the piece nearest to all the others, half a metre wider each time.
    public static Vector3? AmongPieces(IReadOnlyList<(Vector3 Position, float Reach, float Span, bool Afloat)> rests,
        Vector3 captain, Func<float, float, bool> wet, float clearOfCaptain)
    {
        var landed = rests.Where(r => !r.Afloat).ToList();
        if (landed.Count == 0) return null;
        // The centre is the landed piece with the least total flat distance to all the others.
        var centre = landed.OrderBy(a => landed.Sum(b => FlatDistance(a.Position, b.Position))).First().Position;
        var ringStep = WorldScale.ToVoxels(0.5f);
        var margin = WorldScale.ToVoxels(0.2f);
        // Rings 0 to 20 reach out ten metres; ring 0 tests only the centre.
        for (var ring = 0; ring <= 20; ring++)
        {
            var count = ring == 0 ? 1 : 16;
            for (var i = 0; i < count; i++)
            {
                var angle = i * MathF.Tau / count;
                var at = centre + new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * (ring * ringStep);
                if (wet(at.X, at.Z) || FlatDistance(at, captain) < clearOfCaptain) continue;
                // The spot must clear each piece by the chest's half width, the piece's reach and
                // a small margin.
                if (landed.Any(r => FlatDistance(at, r.Position) < HalfVoxels + r.Reach + margin)) continue;
                return at;
            }
        }
        return null;
    }

    ///The ground's height where a landing is wanted; if it is wet there, step toward inland half
    /// a metre at a time until the sand is dry, or run out of steps and give back wherever it is.
    public static Vector3 Stand(Vector3 landing, Vector3 inland, Func<float, float, float> groundTop, Func<float, float, bool> wet)
    {
        var step = new Vector2(inland.X - landing.X, inland.Z - landing.Z);
        var length = step.Length();
        // If inland is the landing itself there is no direction to step in, and the landing is
        // given back as is.
        step = length > 1e-3f ? step / length : Vector2.Zero;
        var xz = new Vector2(landing.X, landing.Z);
        // Twenty-four half-metre steps reach at most twelve metres inland.
        for (var i = 0; i < 24 && wet(xz.X, xz.Y); i++) xz += step * WorldScale.ToVoxels(0.5f);
        return new(xz.X, groundTop(xz.X, xz.Y), xz.Y);
    }
}
