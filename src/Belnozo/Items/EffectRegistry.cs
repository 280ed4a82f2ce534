namespace Belnozo.Items;

/// <summary>
/// Every weapon effect this build knows, by the name an item's <see cref="EffectInstance"/> calls
/// it: a burn and a poison laid on what is struck, a push, a finishing bonus on the weak, and a
/// share of the blow drunk back.
/// </summary>
public static class EffectRegistry
{
    private static readonly Dictionary<string, IEffectHandler> Handlers = new IEffectHandler[]
    {
        new StatusEffect("burn", "Burn", StatusKind.Burning, 5f, 4f),
        new StatusEffect("poison", "Poison", StatusKind.Poisoned, 3f, 8f),
        new KnockbackEffect(),
        new ExecuteEffect(),
        new LifestealEffect(),
    }.ToDictionary(h => h.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>The handler called <paramref name="id"/>, or null when this build has none.</summary>
    public static IEffectHandler? Find(string? id)
        => id is not null && Handlers.TryGetValue(id, out var handler) ? handler : null;

    /// <summary>An effect of <paramref name="handler"/> carrying each of its numbers at its default.</summary>
    public static EffectInstance CreateDefault(IEffectHandler? handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var effect = new EffectInstance { Handler = handler.Id };
        foreach (var parameter in handler.Parameters) effect.Params[parameter.Name] = parameter.Default;
        return effect;
    }

    private static float Read(IReadOnlyDictionary<string, float> parameters, EffectParameter parameter)
        => parameters.TryGetValue(parameter.Name, out float value) ? value : parameter.Default;

    /// <summary>A status laid on what the blow leaves standing: it bites for its damage each second.</summary>
    private sealed class StatusEffect(string id, string display, StatusKind kind, float dps, float seconds) : IEffectHandler
    {
        private readonly EffectParameter _dps = new("dps", "Damage", dps, "/s");
        private readonly EffectParameter _duration = new("duration", "Duration", seconds, "s");

        public string Id => id;
        public string Display => display;
        public IReadOnlyList<EffectParameter> Parameters => [_dps, _duration];

        public void BeforeDamage(HitContext context, IReadOnlyDictionary<string, float> parameters) { }

        public void AfterDamage(HitContext context, IReadOnlyDictionary<string, float> parameters)
        {
            if (context.Target is not { IsAlive: true } target) return;
            target.AddStatus(kind, Read(parameters, _dps), Read(parameters, _duration));
        }
    }

    /// <summary>A push along the blow, on top of the weapon's own knockback.</summary>
    private sealed class KnockbackEffect : IEffectHandler
    {
        private readonly EffectParameter _force = new("force", "Force", 8f, "");

        public string Id => "knockback";
        public string Display => "Knockback";
        public IReadOnlyList<EffectParameter> Parameters => [_force];

        public void BeforeDamage(HitContext context, IReadOnlyDictionary<string, float> parameters) { }

        public void AfterDamage(HitContext context, IReadOnlyDictionary<string, float> parameters)
        {
            if (context.Target is not { IsAlive: true } target) return;
            target.ApplyDamage(0f, context.Direction * Read(parameters, _force), context.Attacker);
        }
    }

    /// <summary>More damage on a target already brought under a share of its health.</summary>
    private sealed class ExecuteEffect : IEffectHandler
    {
        private readonly EffectParameter _threshold = new("threshold", "Below", 0.25f, "%");
        private readonly EffectParameter _bonus = new("bonus", "Damage", 1.5f, "x");

        public string Id => "execute";
        public string Display => "Execute";
        public IReadOnlyList<EffectParameter> Parameters => [_threshold, _bonus];

        public void BeforeDamage(HitContext context, IReadOnlyDictionary<string, float> parameters)
        {
            if (context.Target is not { IsAlive: true } target || target.MaxHealth <= 0f) return;
            if (target.Health <= target.MaxHealth * Read(parameters, _threshold))
                context.DamageMultiplier *= Read(parameters, _bonus);
        }

        public void AfterDamage(HitContext context, IReadOnlyDictionary<string, float> parameters) { }
    }

    /// <summary>A share of the damage dealt, healed back to the striker.</summary>
    private sealed class LifestealEffect : IEffectHandler
    {
        private readonly EffectParameter _percent = new("percent", "Healed", 0.1f, "%");

        public string Id => "lifesteal";
        public string Display => "Lifesteal";
        public IReadOnlyList<EffectParameter> Parameters => [_percent];

        public void BeforeDamage(HitContext context, IReadOnlyDictionary<string, float> parameters) { }

        public void AfterDamage(HitContext context, IReadOnlyDictionary<string, float> parameters)
            => context.Attacker?.Heal(context.FinalDamage * Read(parameters, _percent));
    }
}
