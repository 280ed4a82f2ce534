using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// What the captain knows: the abilities a boss or an altar taught and the tier of each,
/// the two buttons they are worn on, their cooldowns, the lessons a trainer taught, and a
/// quest's balancing.
/// </summary>
public sealed partial class Player
{
    /// <summary>How a lesson in an ability went.</summary>
    public enum AbilityLesson
    {
        Nothing,
        Learned,
        Raised,
        // Nothing new was taught: the ability was already held at that tier or higher.
        AlreadyKnew = Nothing,
    }

    readonly List<string> _learned = [];
    readonly Dictionary<string, int> _tiers = new(StringComparer.Ordinal);
    readonly Dictionary<string, float> _cooldowns = new(StringComparer.Ordinal);

    /// <summary>The abilities known, in the order they were learned.</summary>
    public IReadOnlyList<string> Learned => _learned;

    /// <summary>Each known ability's tier.</summary>
    public IReadOnlyDictionary<string, int> AbilityTiers => _tiers;

    /// <summary>The abilities worn on F and on Q; empty when a key wears nothing.</summary>
    public string SkillF { get; set; } = "";
    public string SkillQ { get; set; } = "";

    /// <summary>Moves on whenever what is known changes.</summary>
    public int AbilityRevision { get; private set; }

    public bool Knows(string ability) => _tiers.ContainsKey(ability);

    /// <summary>An ability's tier; 0 for one never taught.</summary>
    public int TierOf(string ability) => _tiers.GetValueOrDefault(ability);

    /// <summary>
    /// Teaches an ability at a tier: the first lesson learns it at that tier and wears it on
    /// the first empty key; a higher tier raises it; anything else changes nothing.
    /// </summary>
    public AbilityLesson TeachAbility(string ability, int tier)
    {
        if (string.IsNullOrEmpty(ability)) return AbilityLesson.Nothing;
        tier = Math.Clamp(tier, 1, Items.AbilityTiers.MaxTier);
        if (_tiers.TryGetValue(ability, out int had))
        {
            if (tier <= had) return AbilityLesson.AlreadyKnew;
            _tiers[ability] = tier;
            Wear(ability);
            AbilityRevision++;
            return AbilityLesson.Raised;
        }
        _learned.Add(ability);
        _tiers[ability] = tier;
        Wear(ability);
        AbilityRevision++;
        return AbilityLesson.Learned;
    }

    // An ability that wears no key takes the first empty one, F before Q.
    void Wear(string ability)
    {
        if (SkillF == ability || SkillQ == ability) return;
        if (SkillF.Length == 0) SkillF = ability;
        else if (SkillQ.Length == 0) SkillQ = ability;
    }

    /// <summary>The old lesson: tier 1, and whether it was new.</summary>
    public bool LearnAbility(string ability) => TeachAbility(ability, 1) == AbilityLesson.Learned;

    /// <summary>Puts back what a save knew: the abilities, the keys they were worn on, and their tiers.</summary>
    public void RestoreAbilities(IEnumerable<string>? learned, string skillF, string skillQ, Dictionary<string, int>? tiers)
    {
        _learned.Clear();
        _tiers.Clear();
        foreach (var ability in learned ?? [])
        {
            if (string.IsNullOrEmpty(ability) || _tiers.ContainsKey(ability)) continue;
            _learned.Add(ability);
            _tiers[ability] = Math.Clamp(tiers?.GetValueOrDefault(ability) ?? 1, 1, Items.AbilityTiers.MaxTier);
        }
        // A key may only wear something known.
        SkillF = Knows(skillF) ? skillF : "";
        SkillQ = Knows(skillQ) && skillQ != SkillF ? skillQ : "";
        AbilityRevision++;
    }

    public void ForgetAbilities()
    {
        _learned.Clear();
        _tiers.Clear();
        SkillF = SkillQ = "";
        _cooldowns.Clear();
        AbilityRevision++;
    }

    /// <summary>Seconds before an ability may be used again.</summary>
    public float CooldownOf(string ability) => _cooldowns.GetValueOrDefault(ability);

    /// <summary>Puts an ability on its cooldown.</summary>
    public void StartCooldown(string ability, float seconds) =>
        _cooldowns[ability] = MathF.Max(_cooldowns.GetValueOrDefault(ability), seconds);

    public float LongestCooldown => _cooldowns.Count == 0 ? 0f : _cooldowns.Values.Max();

    public void ClearCooldowns() => _cooldowns.Clear();

    void TickCooldowns(float dt)
    {
        if (_cooldowns.Count == 0) return;
        foreach (var key in _cooldowns.Keys.ToList())
        {
            float left = _cooldowns[key] - dt;
            if (left <= 0f) _cooldowns.Remove(key);
            else _cooldowns[key] = left;
        }
    }

    // ------------------------------------------------------------------ moves in flight

    /// <summary>Who the chains hold this cast, and who they have stunned.</summary>
    public HashSet<Mob> ChainTargets { get; } = [];
    public HashSet<Mob> ChainStunned { get; } = [];

    /// <summary>How much of the legs a whirlwind spin keeps.</summary>
    public float SpinMoveShare { get; set; } = 1f;

    /// <summary>A leap that may be taken again while its window is open.</summary>
    public float ReLeapLeft { get; private set; }
    public bool ReLeapChained { get; set; }

    public void OpenReLeap(float seconds) => ReLeapLeft = MathF.Max(0f, seconds);
    public void CloseReLeap() => ReLeapLeft = 0f;

    void TickReLeap(float dt) => ReLeapLeft = MathF.Max(0f, ReLeapLeft - dt);

    /// <summary>A cast that lets the legs walk on at a share of their pace.</summary>
    public void WalkWhileHeld(float share) => SpinMoveShare = Math.Clamp(share, 0f, 1f);

    // ------------------------------------------------------------------ lessons

    readonly HashSet<string> _trained = new(StringComparer.Ordinal);

    /// <summary>The lessons a trainer taught.</summary>
    public IReadOnlySet<string> Trained => _trained;

    public void Learn(string training)
    {
        if (!string.IsNullOrEmpty(training)) _trained.Add(training);
    }

    public bool KnowsTraining(string training) => _trained.Contains(training);

    public void RestoreTraining(IEnumerable<string> trained)
    {
        _trained.Clear();
        foreach (var id in trained) Learn(id);
    }

    /// <summary>Everything open at once: the Gamemaker's switch.</summary>
    public bool UnlockedAll { get; private set; }

    public void ToggleUnlockAll()
    {
        UnlockedAll = !UnlockedAll;
        // Locked again, what only the unlock let on comes off into the bag.
        if (!UnlockedAll) StowWhatIsNotLearned();
    }

    /// <summary>Takes off what is worn without having learnt to use it; says what came off.</summary>
    public List<ItemDefinition> StowWhatIsNotLearned()
    {
        var stowed = new List<ItemDefinition>();
        foreach (var (slot, item) in Equipment.Worn.ToList())
        {
            if (item is null || GearTier.Allows(this, item)) continue;
            if (UnequipToInventory(slot)) stowed.Add(item);
        }
        return stowed;
    }

    // ------------------------------------------------------------------ a quest's balancing

    /// <summary>A group quest's cap on the health bar, or null.</summary>
    public float? QuestHealthCap { get; private set; }

    /// <summary>What a group quest scales the captain's blows by.</summary>
    public float QuestDamageScale { get; private set; } = 1f;

    /// <summary>Whether a quest's balancing stands on the captain.</summary>
    public bool Balanced => QuestHealthCap is not null || QuestDamageScale != 1f;

    /// <summary>
    /// Caps the bar and scales the blows for a group quest; a cap that would not lower the bar
    /// and a scale outside (0, 1] are no clamp. The bar keeps its share through the change.
    /// </summary>
    public void SetQuestClamp(float? cap, float damageScale)
    {
        float share = MaxHealth > 0f ? Health / MaxHealth : 1f;
        float raw = RawMaxHealth;
        QuestHealthCap = cap is { } c && float.IsFinite(c) && c > 0f && c < raw ? c : null;
        QuestDamageScale = float.IsFinite(damageScale) && damageScale > 0f && damageScale < 1f ? damageScale : 1f;
        if (IsAlive) Health = Math.Clamp(share * MaxHealth, 0.01f, MaxHealth);
    }

    // ------------------------------------------------------------------ a line in the water

    /// <summary>Whether a line is out: the hands are on the pole.</summary>
    public bool Fishing { get; set; }
}
