namespace Belnozo.Animation;

/// <summary>
/// One key on a curve: a time, a value, and the easing that shapes the curve at it.
/// </summary>
public readonly record struct Key(float T, float V, Ease Ease = Ease.Linear);
