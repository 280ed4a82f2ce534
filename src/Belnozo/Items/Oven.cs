using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

/// <summary>
/// One unit of food on the Oven's fire, or in the larder waiting its turn.
/// A unit remembers what it cooks INTO rather than looking it up when it's done.
/// </summary>
public sealed class OvenUnit
{
    /// <summary>What's being cooked — the RAW food's id.</summary>
    public string RawId { get; set; } = "";
    /// <summary>The id it becomes when done.</summary>
    public string CookedId { get; set; } = "";
    /// <summary>How long it takes, in seconds.</summary>
    public float Seconds { get; set; }
    /// <summary>How many fall out when it's done.</summary>
    public int Yield { get; set; } = 1;
}

/// <summary>
/// The cooking range: a larder of raw food waiting, one unit on the fire, a tray of
/// cooked food, and one shared pool of fuel.
/// </summary>
public sealed class Oven
{
    public const int Capacity = 8;

    public const int TrayCapacity = 12;

    /// <summary>Seconds of cooking one log pays for.</summary>
    public const float SecondsPerLog = 30f;
    public const int FuelCapacity = 99;
    public const float FuelSecondsCapacity = FuelCapacity * SecondsPerLog;

    /// <summary>What is going in, in the order it will be cooked.</summary>
    private readonly List<OvenUnit> _larder = new();
    private readonly List<string> _tray = new();

    /// <inheritdoc cref="_larder"/>
    public IReadOnlyList<OvenUnit> Waiting => _larder;

    /// <summary>What is cooked and not yet taken.</summary>
    public IReadOnlyList<string> Tray => _tray;

    /// <summary>What is cooking RIGHT NOW — null while empty or waiting for fuel.</summary>
    public OvenUnit OnTheFire { get; private set; }

    /// <summary>How much of it is left, in seconds.</summary>
    public float Remaining { get; private set; }

    public bool Busy => OnTheFire != null || _larder.Count > 0;

    public bool HasRoom => _larder.Count < Capacity;

    /// <summary>Fuel left in the shared pool, in seconds of cooking.</summary>
    public float FuelSeconds { get; private set; }

    /// <summary>
    /// Partial logs round up, so any fuel left shows as at least one log. The 0.0001 keeps float
    /// drift from turning an exact 60s into 3 logs instead of 2.
    /// </summary>
    public int Fuel => FuelSeconds <= 0f ? 0 : (int)MathF.Ceiling((FuelSeconds / SecondsPerLog) - 0.0001f);

    /// <summary>
    /// Only whole logs of free room count. At 2965s of fuel, 35s remain free, which is one log. The
    /// epsilon keeps an exact 30s of room from flooring to zero.
    /// </summary>
    public int FuelRoom => (int)MathF.Floor((FuelSecondsCapacity - FuelSeconds) / SecondsPerLog + 0.0001f);

    /// <summary>
    /// Whole logs only, rounding down. At 45s this is 1, while Fuel reports 2. TakeFuel uses this
    /// so a partly burned log is never returned.
    /// </summary>
    public int FuelWhole => (int)MathF.Floor((FuelSeconds / SecondsPerLog) + 0.0001f);

    /// <summary>Take back whole logs only — never a fraction, never more than the pool
    /// holds. Returns how many came out.</summary>
    public int TakeFuel(int logs)
    {
        if (logs <= 0) return 0;
        int whole = Math.Min(logs, FuelWhole);
        if (whole <= 0) return 0;
        // The clamp at zero guards against float drift after subtracting exact multiples of
        // SecondsPerLog.
        FuelSeconds = MathF.Max(0f, FuelSeconds - whole * SecondsPerLog);
        return whole;
    }

    public bool HasFuelRoom => FuelRoom > 0;

    public bool Burning => OnTheFire != null && FuelSeconds > 0f;

    public int AddFuel(int logs)
    {
        if (logs <= 0) return 0;
        int taken = Math.Min(logs, FuelRoom);
        if (taken <= 0) return 0;
        // The clamp keeps FuelSeconds at or below FuelSecondsCapacity, 2970s, even if float
        // addition rounds past it.
        FuelSeconds = MathF.Min(FuelSecondsCapacity, FuelSeconds + taken * SecondsPerLog);
        return taken;
    }

    /// <summary>
    /// Put a FOOD on the range. Only raw food that HAS a cooked form goes on, only at
    /// a sufficient cooking level, and only while the larder has room. It DECLINES
    /// rather than raises — the caller keeps the food.
    /// </summary>
    public bool Put(ItemDefinition food, int cooking)
    {
        var blueprint = food.Food;
        if (blueprint == null || !blueprint.Raw) return false;
        if (blueprint.Becomes.Length == 0) return false;
        if (!CanCook(food, cooking)) return false;
        if (!HasRoom) return false;
        // Seconds and Yield are fixed here from the skill at put time. A later change in skill
        // does not affect units already waiting.
        _larder.Add(new OvenUnit
        {
            RawId = food.Id,
            CookedId = blueprint.Becomes,
            Seconds = Larder.CookSecondsFor(blueprint.CookSeconds, cooking),
            Yield = Larder.YieldAt(cooking),
        });
        return true;
    }


    /// <summary>Whether a cook can put this food on the range — its level is enough.</summary>
    public static bool CanCook(ItemDefinition food, int cooking)
    {
        var blueprint = food.Food;
        return blueprint != null && cooking >= blueprint.CookLevel;
    }

    /// <summary>Take the last thing put in back off, if nothing has taken it. Last in,
    /// first back.</summary>
    public OvenUnit TakeBack()
    {
        if (_larder.Count == 0) return null;
        // Only the larder is touched. Once a unit is on the fire it cannot be taken back.
        var unit = _larder[^1];
        _larder.RemoveAt(_larder.Count - 1);
        return unit;
    }


    /// <summary>Take one of the named cooked food off the tray, returning false when there
    /// was none there.</summary>
    public bool TakeCooked(string cookedId) => _tray.Remove(cookedId);

    /// <summary>Take the cooked food off the front of the tray, whatever it is.</summary>
    public string TakeCooked()
    {
        if (_tray.Count == 0) return null;
        var id = _tray[0];
        _tray.RemoveAt(0);
        return id;
    }

    /// <summary>Advance one tick. The unit on the fire burns fuel as it cooks; when it is
    /// done its yield goes to the tray, unless the tray has no room, and the next unit
    /// lights.</summary>
    public void Tick(float dt)
    {
        if (dt <= 0f) return;
        // Lighting first lets a unit that gained fuel since the last tick start cooking in this
        // same tick.
        Light();
        if (OnTheFire == null) return;
        if (Remaining > 0f)
        {
            if (FuelSeconds <= 0f) return;
            // Burn no more than the tick, the fuel left or the time left, whichever is least. With
            // 0.5s of fuel, 3s remaining and a 1s tick, 0.5s burns and the unit waits for more
            // fuel.
            var burned = MathF.Min(dt, MathF.Min(FuelSeconds, Remaining));
            FuelSeconds = MathF.Max(0f, FuelSeconds - burned);
            Remaining -= burned;
            if (Remaining > 0f) return;
        }
        // A unit with Yield zero or less still puts one item on the tray, so a finished unit never
        // vanishes.
        var tended = Math.Max(1, OnTheFire.Yield);
        // The whole yield must fit or none goes. The unit stays on the fire, done, with Remaining
        // at zero, and each later tick retries the move without burning fuel, so the range stalls
        // until something is taken off the tray.
        if (_tray.Count + tended > TrayCapacity)
        {
            // Pin Remaining at zero so Progress shows full and the fuel branch is skipped on
            // retry.
            Remaining = 0f;
            return;
        }
        for (int i = 0; i < tended; i++) _tray.Add(OnTheFire.CookedId);
        OnTheFire = null;
        // Light again so the next unit starts on this tick's leftover fuel rather than a tick
        // later. The time left in dt after finishing is not carried over.
        Light();
    }

    /// <summary>Clamp a unit that came OFF A SAVE back into what a unit is allowed to
    /// be, so a hand-edited file can't yield an out-of-range unit.</summary>
    private static OvenUnit Sound(OvenUnit unit) => new()
    {
        RawId = unit.RawId,
        CookedId = unit.CookedId,
        Yield = Math.Clamp(unit.Yield, 1, 2),
        Seconds = Math.Clamp(unit.Seconds, 1f, 60f),
    };

    /// <summary>Light the next waiting unit, if the fire is free and there is fuel.</summary>
    private void Light()
    {
        if (OnTheFire != null || _larder.Count == 0) return;
        if (FuelSeconds <= 0f) return;
        OnTheFire = _larder[0];
        _larder.RemoveAt(0);
        Remaining = OnTheFire.Seconds;
    }

    /// <summary>0..1 through the current unit.</summary>
    public float Progress
    {
        get
        {
            var f = OnTheFire;
            // Guards the division for units whose Seconds is zero or less, which only Put can
            // create, since Restore clamps to at least 1s.
            if (f == null || f.Seconds <= 0f) return 0f;
            return Math.Clamp(1f - Remaining / f.Seconds, 0f, 1f);
        }
    }

    /// <summary>Everything needed to save the Oven. The fire's unit travels with its
    /// remaining time, rather than re-lighting from the start.</summary>
    public Saved Capture()
    {
        var saved = new Saved
        {
            Larder = _larder.Select(Copy).ToList(),
            Tray = _tray.ToList(),
        };
        var fire = OnTheFire;
        saved.OnTheFire = fire != null ? Copy(fire) : null;
        saved.Remaining = Remaining;
        saved.FuelSeconds = FuelSeconds;
        return saved;
    }

    /// <summary>
    /// A fresh copy keeps later edits to the saved object from reaching the live units, and the
    /// reverse.
    /// </summary>
    private static OvenUnit Copy(OvenUnit unit) => new()
    {
        RawId = unit.RawId,
        CookedId = unit.CookedId,
        Seconds = unit.Seconds,
        Yield = unit.Yield,
    };

    public void Restore(Saved saved)
    {
        _larder.Clear();
        _tray.Clear();
        OnTheFire = null;
        Remaining = 0f;
        // Everything is reset before reading, so a null save leaves an empty, unfuelled range.
        FuelSeconds = default;
        if (saved == null) return;
        // Clamped on the way back in — the file is editable.
        _larder.AddRange(saved.Larder.Select(Sound));
        _tray.AddRange(saved.Tray);
        var fire = saved.OnTheFire;
        OnTheFire = fire != null ? Sound(fire) : null;
        // Remaining may not exceed the clamped unit's own Seconds, so Progress stays within 0..1.
        Remaining = OnTheFire != null
            ? Math.Clamp(saved.Remaining, 0f, OnTheFire.Seconds)
            : 0f;
        FuelSeconds = Math.Clamp(saved.FuelSeconds, 0f, FuelSecondsCapacity);
    }

    /// <summary>The saved form of an Oven.</summary>
    public sealed class Saved
    {
        public OvenUnit OnTheFire { get; set; }
        public float Remaining { get; set; }
        public float FuelSeconds { get; set; }
        public List<OvenUnit> Larder { get; set; } = new();
        public List<string> Tray { get; set; } = new();
    }
}
