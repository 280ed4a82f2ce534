namespace Belnozo.Items;

/// <summary>
/// A stake of unit: how much of one material a smelt takes.
/// </summary>
public sealed class SmeltStake
{
    public string Material { get; set; } = "";

    public int Count { get; set; }
}

/// <summary>
/// The unit of the smelt: one stake of one material, turned into one thing.
/// </summary>
public sealed class SmeltUnit
{
    public string RecipeId { get; set; } = "";

    public string Output { get; set; } = "";

    public List<SmeltStake> Inputs { get; set; } = new();

    public float Seconds { get; set; }

    public int Yield { get; set; } = 1;

    /// <summary>
    /// The chance this smelt goes rich, by the Quenching skill.
    /// Rolled when the unit is lit.
    /// </summary>
    public float RichChance { get; set; }

    public int RichMultiplier { get; set; } = 1;

    /// <summary>
    /// The fuel this smelt burns per second, by the Stoking skill.
    /// </summary>
    public float FuelPerSecond { get; set; } = 1f;

    /// <summary>
    /// Whether this smelt actually went rich.
    /// </summary>
    public bool Rich { get; set; }
}

/// <summary>
/// One station's furnace, and what it holds while the forge roars:
/// its queue, the unit on the fire, the bars it has smelted and the fuel it burns.
/// </summary>
public sealed class Furnace
{
    /// <summary>
    /// How many bars may stand smelted and unclaimed.
    /// </summary>
    public const int TrayCapacity = 200;

    /// <summary>
    /// How many logs the furnace may hold in reserve.
    /// </summary>
    public const int FuelCapacity = 99;

    /// <summary>
    /// The most bars one smelt may turn out.
    /// </summary>
    public const int MostYield = 160;

    /// <summary>
    /// The least fuel a smelt may ever need per second — the peak of Stoking.
    /// </summary>
    public const float LeastFuelPerSecond = 0.2f;

    private readonly List<SmeltUnit> _queue = new();

    private readonly Dictionary<string, int> _tray = new();

    public System.Random Dice { get; set; } = new();

    /// <summary>
    /// The units waiting their turn, the first of them next.
    /// </summary>
    public IReadOnlyList<SmeltUnit> Waiting => _queue;

    /// <summary>
    /// The bars smelted and waiting to be taken, by material.
    /// </summary>
    public IReadOnlyDictionary<string, int> Tray => _tray;

    public int TrayOf(ForgeMaterial material) =>
        _tray.GetValueOrDefault(material.ToString());

    /// <summary>
    /// Every bar waiting together.
    /// </summary>
    public int TrayBars => _tray.Values.Sum();

    /// <summary>
    /// The tray, in the index's order: every smeltable material first, then
    /// any other material, each only when bars of it are waiting.
    /// </summary>
    public IEnumerable<(ForgeMaterial Material, int Count)> TrayInOrder()
    {
        foreach (var material in SmithingSkill.Recipes.Select(recipe => recipe.Output)
                     .Concat(Enum.GetValues<ForgeMaterial>()).Distinct())
        {
            var count = TrayOf(material);
            if (count > 0) yield return (material, count);
        }
    }

    /// <summary>
    /// The unit burning right now, when there is one.
    /// </summary>
    public SmeltUnit OnTheFire { get; private set; }

    /// <summary>
    /// The seconds the unit on the fire has left to burn.
    /// </summary>
    public float Remaining { get; private set; }

    /// <summary>
    /// Anything smelting or waiting to smelt.
    /// </summary>
    public bool Busy => OnTheFire != null || _queue.Count > 0;

    /// <summary>
    /// Whether another unit may join the queue when the holder may hold this
    /// many units.
    /// </summary>
    public bool HasRoom(int capacity) => _queue.Count < capacity;

    /// <summary>
    /// Seconds one log holds.
    /// </summary>
    public static float SecondsPerLog => SmithingSkill.SecondsPerLog;

    /// <summary>
    /// What the furnace holds when full: the logs, in the same seconds.
    /// </summary>
    public static float FuelSecondsCapacity => FuelCapacity * SecondsPerLog;

    /// <summary>
    /// The seconds the furnace still holds.
    /// </summary>
    public float FuelSeconds { get; private set; }

    /// <summary>
    /// The logs its seconds amount to, rounded up.
    /// </summary>
    public int Fuel
    {
        get
        {
            if (FuelSeconds <= 0f) return 0;
            // A little grace, so float error does not round up a whole log.
            const float grace = 0.0001f;
            // Subtracting the grace before rounding up keeps a reserve that sits a hair over a
            // whole number of logs from counting one log more; zero or less is caught first so it
            // reads as no logs.
            return (int)MathF.Ceiling(FuelSeconds / SecondsPerLog - grace);
        }
    }

    /// <summary>
    /// The whole logs there is still room for.
    /// </summary>
    public int FuelRoom
    {
        get
        {
            const float grace = 0.0001f;
            // Adding the grace before rounding down keeps float error from hiding a log of room,
            // so a reserve exactly one log short still reports one log of room.
            return (int)MathF.Floor((FuelSecondsCapacity - FuelSeconds) / SecondsPerLog + grace);
        }
    }

    /// <summary>
    /// The whole logs the seconds still amount to — what "sell the fuel"
    /// pays for: the logs, not the seconds.
    /// </summary>
    public int FuelWhole
    {
        get
        {
            const float grace = 0.0001f;
            // Rounds down, so a part-burnt log is never counted or sold; the grace keeps exactly
            // whole amounts from dropping a log to float error.
            return (int)MathF.Floor(FuelSeconds / SecondsPerLog + grace);
        }
    }

    public bool HasFuelRoom => FuelRoom > 0;

    /// <summary>
    /// The furnace is lit and a unit is on the fire.
    /// </summary>
    public bool Burning => OnTheFire != null && FuelSeconds > 0f;

    /// <summary>
    /// Sell whole logs' worth of fuel — only whole ones, so nothing is
    /// taken for nothing. Returns the logs sold, at most the number asked.
    /// </summary>
    public int TakeFuel(int logs)
    {
        if (logs <= 0) return 0;
        var sold = Math.Min(logs, FuelWhole);
        if (sold <= 0) return 0;
        // Only whole logs are taken off, so a partly burnt log stays in the reserve after a sale.
        FuelSeconds = MathF.Max(0f, FuelSeconds - sold * SecondsPerLog);
        return sold;
    }

    /// <summary>
    /// Put logs in the reserve, up to the room there is. Returns the logs added.
    /// </summary>
    public int AddFuel(int logs)
    {
        if (logs <= 0) return 0;
        var added = Math.Min(logs, FuelRoom);
        if (added <= 0) return 0;
        // The extra clamp keeps the reserve from creeping past capacity when the grace in FuelRoom
        // lets one more log through.
        FuelSeconds = MathF.Min(FuelSecondsCapacity, FuelSeconds + added * SecondsPerLog);
        return added;
    }

    /// <summary>
    /// Join the queue, when the holder has room for this one more.
    /// </summary>
    public bool Put(SmeltRecipe recipe, int smithing)
    {
        // A recipe the skill cannot smelt is refused before the queue is checked, so it never
        // takes a place.
        if (!SmithingSkill.CanSmelt(recipe, smithing)) return false;
        // The room depends on the smithing level, so a lower level can leave more units waiting
        // than it would now admit; they stay queued.
        if (!HasRoom(SmithingSkill.QueueSize(smithing))) return false;
        // The recipe is copied into plain strings and numbers, so the unit no longer depends on
        // the recipe once it is queued.
        _queue.Add(new SmeltUnit
        {
            RecipeId = recipe.Id,
            Output = recipe.Output.ToString(),
            Inputs = recipe.Inputs.Select(input => new SmeltStake
            {
                Material = input.Material.ToString(),
                Count = input.Count,
            }).ToList(),
            Seconds = SmithingSkill.SmeltSeconds(recipe, smithing),
            Yield = recipe.Yield,
            // What Quenching offers: how rich the bars turn out, on chance.
            RichChance = SmithingSkill.RichChance(smithing),
            RichMultiplier = SmithingSkill.RichMultiplier,
            // What Stoking offers: how much of the furnace this smelt drinks.
            FuelPerSecond = SmithingSkill.FuelPerSecond(smithing),
        });
        return true;
    }

    /// <summary>
    /// The last unit queued, taken back out of the queue.
    /// </summary>
    public SmeltUnit TakeBack()
    {
        if (_queue.Count == 0) return null;
        var last = _queue[^1];
        _queue.RemoveAt(_queue.Count - 1);
        return last;
    }

    /// <summary>
    /// Bars taken from the tray, up to what it holds.
    /// </summary>
    public int TakeBars(ForgeMaterial material, int count)
    {
        var name = material.ToString();
        // A negative count is read as zero, and the take never goes above what the tray holds.
        var take = Math.Min(Math.Max(0, count), _tray.GetValueOrDefault(name));
        if (take <= 0) return 0;
        // An emptied material is removed instead of being left at zero, which keeps TrayInOrder
        // and saves free of empty entries.
        if (take >= _tray[name]) _tray.Remove(name);
        else _tray[name] -= take;
        return take;
    }

    /// <summary>
    /// Time passes. The furnace burns while it has fuel; the unit on the
    /// fire burns its seconds down at its own rate; when those are done the
    /// bars are kicked into the tray and the next unit lights.
    /// </summary>
    public void Tick(float dt)
    {
        if (dt <= 0f) return;

        // Light a waiting unit when the fire is free.
        Light();

        var fire = OnTheFire;
        if (fire == null) return;

        // The unit burns its seconds down while the reserve lasts, drawing
        // fuel at its own rate.
        if (Remaining > 0f)
        {
            // With no fuel the unit waits on the fire with its seconds kept, and picks up again
            // once logs are added.
            if (FuelSeconds <= 0f) return;
            // Stoking: the unit burns its own fuel per second; the furnace
            // grants only what its reserve holds.
            var rate = Math.Clamp(fire.FuelPerSecond,
                LeastFuelPerSecond, 1f);
            // Burns for the shortest of the tick, the time the reserve lasts at this rate and the
            // time left. At rate 0.5 with 3 fuel seconds and a 1-second tick, burn is 1 and fuel
            // drops to 2.5.
            var burn = MathF.Min(dt, MathF.Min(FuelSeconds / rate, Remaining));
            FuelSeconds = MathF.Max(0f, FuelSeconds - burn * rate);
            Remaining -= burn;
            // Whatever is left of the tick after the unit finishes is dropped, not carried over
            // into the next unit.
            if (Remaining > 0f) return;
        }

        // Nothing is wasted on purpose: bars that will not fit are not made.
        var made = Math.Max(1, fire.Yield);
        // A full tray holds the finished unit on the fire with no time left; each tick tries again
        // until bars are taken.
        if (TrayBars + made > TrayCapacity)
        {
            Remaining = 0f;
            return;
        }

        _tray[fire.Output] = _tray.GetValueOrDefault(fire.Output) + made;
        OnTheFire = null;
        // Lights the next unit right away, so the furnace goes straight on to the next unit in the
        // same tick.
        Light();
    }

    /// <summary>
    /// A waiting unit onto an empty, lit-able furnace, the first of them to go.
    /// The odds are rolled here, once, at the lighting — not at the queueing.
    /// </summary>
    private void Light()
    {
        if (OnTheFire != null || _queue.Count == 0) return;
        // An empty reserve lights nothing.
        if (FuelSeconds <= 0f) return;
        var unit = _queue[0];
        _queue.RemoveAt(0);
        // The chance is rolled only when the multiplier can change the yield, and only once per
        // unit, since a unit is lit only once.
        unit.Rich = unit.RichMultiplier > 1 && SkillCurve.Roll(unit.RichChance, Dice);
        if (unit.Rich)
        {
            // A rich yield is capped at MostYield; for example, yield 100 with multiplier 2 gives
            // 160, not 200.
            unit.Yield = Math.Clamp(unit.Yield * unit.RichMultiplier, 1, MostYield);
        }
        OnTheFire = unit;
        Remaining = unit.Seconds;
    }

    /// <summary>
    /// How much of the burning unit is done, from 0 to 1.
    /// </summary>
    public float Progress
    {
        get
        {
            var fire = OnTheFire;
            if (fire == null || !(fire.Seconds > 0f)) return 0f;
            return Math.Clamp(1f - Remaining / fire.Seconds, 0f, 1f);
        }
    }

    /// <summary>
    /// The furnace as it would be written down: what is burning, what is
    /// queued, and the bars waiting. A snapshot, not the furnace itself.
    /// </summary>
    public Saved Capture() => new()
    {
        OnTheFire = OnTheFire == null ? null : Copy(OnTheFire),
        Remaining = Remaining,
        Queue = _queue.Select(Copy).ToList(),
        Tray = new Dictionary<string, int>(_tray),
        FuelSeconds = FuelSeconds,
    };

    private static SmeltUnit Copy(SmeltUnit unit) => new()
    {
        RecipeId = unit.RecipeId,
        Output = unit.Output,
        Inputs = unit.Inputs.Select(stake => new SmeltStake
        {
            Material = stake.Material,
            Count = stake.Count,
        }).ToList(),
        Seconds = unit.Seconds,
        Yield = unit.Yield,
        RichChance = unit.RichChance,
        RichMultiplier = unit.RichMultiplier,
        FuelPerSecond = unit.FuelPerSecond,
        Rich = unit.Rich,
    };

    /// <summary>
    /// Whether a name is exactly the name of a real material.
    /// </summary>
    private static bool IsMaterial(string name)
    {
        // The round-trip check turns away numeric strings and differently cased names that
        // TryParse would accept, so only an exact enum name counts.
        return name is { Length: > 0 }
            && Enum.TryParse<ForgeMaterial>(name, out var parsed)
            && Enum.IsDefined(parsed)
            && parsed.ToString() == name;
    }

    /// <summary>
    /// Returns a cleaned copy of a saved unit, or null when its output is not a real material;
    /// every number is clamped into the range play can produce, and a NaN or infinite value falls
    /// back to a default.
    /// </summary>
    private static SmeltUnit Sound(SmeltUnit unit)
    {
        if (unit == null || !IsMaterial(unit.Output)) return null;
        var fixed_ = Copy(unit);
        fixed_.Seconds = float.IsFinite(unit.Seconds) ? Math.Clamp(unit.Seconds, 1f, 600f) : 1f;
        fixed_.Yield = Math.Clamp(unit.Yield, 1, MostYield);
        fixed_.RichMultiplier = Math.Clamp(unit.RichMultiplier, 1, 8);
        fixed_.RichChance = float.IsFinite(unit.RichChance) ? Math.Clamp(unit.RichChance, 0f, 1f) : 0f;
        fixed_.FuelPerSecond = float.IsFinite(unit.FuelPerSecond)
            ? Math.Clamp(unit.FuelPerSecond, LeastFuelPerSecond, 1f) : 1f;
        // Stakes naming no real material are dropped, and counts are clamped to between one and
        // FuelCapacity.
        fixed_.Inputs = (unit.Inputs ?? new List<SmeltStake>())
            .Where(stake => IsMaterial(stake.Material))
            .Select(stake => new SmeltStake
            {
                Material = stake.Material,
                Count = Math.Clamp(stake.Count, 1, FuelCapacity),
            }).ToList();
        return fixed_;
    }

    /// <summary>
    /// The furnace as it stood between two moments — what a save writes down.
    /// </summary>
    public sealed class Saved
    {
        public SmeltUnit OnTheFire { get; set; }

        public float Remaining { get; set; }

        public List<SmeltUnit> Queue { get; set; } = new();

        public Dictionary<string, int> Tray { get; set; } = new();

        /// <summary>
        /// The fuel the furnace holds, in seconds.
        /// </summary>
        public float FuelSeconds { get; set; }
    }

    /// <summary>
    /// Put the furnace back as it was written down. What does not stand up
    /// to the code's own reading of a save is not taken in.
    /// </summary>
    public void Restore(Saved saved)
    {
        // Everything is reset first, so a null or partly bad save leaves an empty furnace rather
        // than leftovers from before.
        _queue.Clear();
        _tray.Clear();
        OnTheFire = null;
        Remaining = 0f;
        FuelSeconds = 0f;
        if (saved == null) return;

        foreach (var raw in saved.Queue ?? new List<SmeltUnit>())
        {
            var unit = Sound(raw);
            if (unit != null) _queue.Add(unit);
        }

        // The restored tray is capped at TrayCapacity bars in total; entries past the cap are cut
        // short or skipped in the dictionary's own order.
        var bars = TrayCapacity;
        foreach (var (name, count) in saved.Tray ?? new Dictionary<string, int>())
        {
            if (!IsMaterial(name) || count <= 0 || bars <= 0) continue;
            var took = Math.Min(count, bars);
            _tray[name] = took;
            bars -= took;
        }

        OnTheFire = Sound(saved.OnTheFire);
        // A remaining time outside the unit's cleaned seconds is clamped into them, and none is
        // kept without a unit on the fire.
        Remaining = OnTheFire != null && float.IsFinite(saved.Remaining)
            ? Math.Clamp(saved.Remaining, 0f, OnTheFire.Seconds)
            : 0f;
        FuelSeconds = float.IsFinite(saved.FuelSeconds)
            ? Math.Clamp(saved.FuelSeconds, 0f, FuelSecondsCapacity)
            : 0f;
    }
}
