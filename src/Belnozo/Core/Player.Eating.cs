using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Eating: a bite that goes down over its meal's time, the mouthful the hand carries, the
/// crop's buff and the snack slot that keeps it going.
/// </summary>
public sealed partial class Player
{
    /// <summary>How long one mouthful takes, hand to mouth and back.</summary>
    public float EatAnimationSeconds => 1f;

    // The mouthful in flight, and the short wait a refused bite leaves.
    float _eatLeft;
    float _eatWait;

    /// <summary>Whether a mouthful is on its way.</summary>
    public bool IsEating => _eatLeft > 0f;

    /// <summary>How far the mouthful has gone, 0 to 1; 0 when none is.</summary>
    public float EatProgress => _eatLeft > 0f ? 1f - _eatLeft / EatAnimationSeconds : 0f;

    /// <summary>Healing a meal gives at a cook level: the base up to 49, a quarter more at 50, half more at 99.</summary>
    public static float HealFor(FoodBlueprint food, int cookingLevel) =>
        cookingLevel < 50 ? food.Heals : food.Heals * (1.25f + 0.25f * Math.Clamp((cookingLevel - 50) / 49f, 0f, 1f));

    /// <summary>
    /// Eats a meal: raw meat is refused, a meal going down refuses another, a full captain is
    /// refused a meal with nothing else to give, and a crop is always eaten for its buff. The
    /// meal lesson's bite and a starving one go down at full health too; a content bite is
    /// eaten for the fill and restores nothing.
    /// </summary>
    public Meal Eat(ItemDefinition? meal, bool taught = false, bool content = false, bool starving = false)
    {
        if (meal?.Food is not { } food || !IsAlive || _eatWait > 0f || IsEating) return Meal.TooSoon;
        if (food.Raw) return Meal.StillRaw;
        var crop = CropOf(meal);
        bool heals = food.Heals > 0f;
        if (crop is null)
        {
            if (heals && IsDigesting) return Meal.AlreadyEating;
            bool gives = food.Stamina > 0f && Stamina < MaxStamina || food.SkeletonSeconds > 0f;
            if (!starving && !taught && !content && Health >= MaxHealth && !gives) return Meal.AlreadyFull;
        }
        _eatLeft = EatAnimationSeconds;
        float heal = HealFor(food, Attributes.Cooking);
        if (heals && !content)
        {
            if (food.Instant || food.EatSeconds <= 0f) Heal(heal);
            else AddStatus(StatusKind.Digesting, heal / food.EatSeconds, food.EatSeconds);
        }
        if (food.Stamina > 0f) RestoreStamina(food.Stamina);
        if (food.SkeletonSeconds > 0f) AddStatus(StatusKind.Skeletal, 1f, food.SkeletonSeconds);
        if (crop is { } kind) BeginFarmBuff(kind, FarmingSkill.BuffSeconds(Attributes.Farming));
        return Meal.Eaten;
    }

    /// <summary>A refused bite: the hand waits a moment before it tries again.</summary>
    public void NoteEatAttempt() => _eatWait = MathF.Max(_eatWait, 0.5f);

    void TickEating(float dt)
    {
        _eatLeft = MathF.Max(0f, _eatLeft - dt);
        _eatWait = MathF.Max(0f, _eatWait - dt);
    }

    // ------------------------------------------------------------------ a crop's buff

    /// <summary>The crop whose buff runs, and how long it has and had.</summary>
    public CropKind? FarmBuff { get; private set; }
    public float FarmBuffRemaining { get; private set; }
    public float FarmBuffTotal { get; private set; }

    public float FarmDamageMultiplier => FarmBuff == CropKind.Spinach ? 1.1f : 1f;
    public float FarmJumpSpeedMultiplier => FarmBuff == CropKind.Tomato ? MathF.Sqrt(1.5f) : 1f;
    public float FarmHealthMultiplier => FarmBuff == CropKind.Corn ? 1.05f : 1f;

    void BeginFarmBuff(CropKind? kind, float seconds)
    {
        // The bar keeps its share when a buff changes its length.
        float share = MaxHealth > 0f ? Health / MaxHealth : 1f;
        FarmBuff = kind;
        FarmBuffRemaining = kind is null ? 0f : seconds;
        FarmBuffTotal = kind is null ? 0f : seconds;
        if (IsAlive) Health = Math.Clamp(share * MaxHealth, 0.01f, MaxHealth);
    }

    /// <summary>Puts a saved buff back by its crop's name; a crop that buffs nothing is dropped.</summary>
    public void RestoreFarmBuff(string? name, float remaining, float total)
    {
        if (name is null || !Enum.TryParse<CropKind>(name, out var kind) || kind == CropKind.Flax || remaining <= 0f)
        {
            BeginFarmBuff(null, 0f);
            return;
        }
        BeginFarmBuff(kind, remaining);
        FarmBuffTotal = MathF.Max(remaining, total);
    }

    void TickFarmBuff(float dt)
    {
        if (FarmBuff is null) return;
        FarmBuffRemaining -= dt;
        // The snack is eaten just before the buff runs out, so it keeps going.
        if (FarmBuffRemaining <= 2f && SnackStack() is { } snack)
        {
            _eatLeft = 0f;
            _eatWait = 0f;
            if (Eat(snack) == Meal.Eaten)
            {
                ConsumeOne(snack);
                SnackEaten?.Invoke(snack);
                return;
            }
        }
        if (FarmBuffRemaining <= 0f) BeginFarmBuff(null, 0f);
    }

    // ------------------------------------------------------------------ the snack slot

    /// <summary>The crop kept in the snack slot, by id; null when the slot is empty.</summary>
    public string? SnackItemId { get; private set; }

    /// <summary>How many of the snack the bag holds.</summary>
    public int SnackCount
    {
        get
        {
            if (SnackItemId is null) return 0;
            int count = 0;
            for (int i = 0; i < Inventory.AddressableSlots; i++)
                if (Inventory.At(i) is { } item && item.Id == SnackItemId) count += item.Count;
            return count;
        }
    }

    /// <summary>Said when the snack slot eats, with what it ate.</summary>
    public event Action<ItemDefinition>? SnackEaten;

    /// <summary>Puts a crop that gives a buff in the snack slot, or clears it with null.</summary>
    public bool SetSnack(ItemDefinition? food)
    {
        if (food is null)
        {
            SnackItemId = null;
            return true;
        }
        if (CropOf(food) is null || food.Food is null) return false;
        SnackItemId = food.Id;
        return true;
    }

    /// <summary>The stack the snack slot eats from, or null.</summary>
    public ItemDefinition? Snack => SnackStack();

    public void RestoreSnack(string? id) => SnackItemId = string.IsNullOrEmpty(id) ? null : id;

    // The crop a food item is, by its id: "crop_" and the crop's name. Flax buffs nobody.
    static CropKind? CropOf(ItemDefinition item) =>
        item.Id.StartsWith("crop_", StringComparison.Ordinal)
        && Enum.TryParse<CropKind>(item.Id["crop_".Length..], ignoreCase: true, out var kind)
        && kind != CropKind.Flax ? kind : null;

    ItemDefinition? SnackStack()
    {
        if (SnackItemId is null) return null;
        for (int i = 0; i < Inventory.AddressableSlots; i++)
            if (Inventory.At(i) is { } item && item.Id == SnackItemId && item.Count > 0) return item;
        return null;
    }
}
