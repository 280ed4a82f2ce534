namespace Belnozo.Items;

/// <summary>One number an effect reads: its key in <see cref="EffectInstance.Params"/>, the word a
/// player sees, what it is when the item sets none, and the unit shown after it ("/s", "s", "%").</summary>
public sealed record EffectParameter(string Name, string Display, float Default, string Suffix);

/// <summary>
/// What a weapon effect does to a blow: it reads the <see cref="HitContext"/> before the damage is
/// dealt (and may raise its multiplier) and after it (and may lay on a status, heal or push). Found
/// by its <see cref="Id"/> in <see cref="EffectRegistry"/>.
/// </summary>
public interface IEffectHandler
{
    /// <summary>The name an <see cref="EffectInstance.Handler"/> calls it by ("burn").</summary>
    string Id { get; }

    /// <summary>The name a player sees ("Burn").</summary>
    string Display { get; }

    /// <summary>The numbers it reads, in the order they are shown.</summary>
    IReadOnlyList<EffectParameter> Parameters { get; }

    void BeforeDamage(HitContext context, IReadOnlyDictionary<string, float> parameters);

    void AfterDamage(HitContext context, IReadOnlyDictionary<string, float> parameters);
}
