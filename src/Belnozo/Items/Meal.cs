namespace Belnozo.Items;

/// <summary>
/// What came of eating. Eaten, Ate and Full are the same answer: the meal went down.
/// The rest are refusals, and leave the meal where it was.
/// </summary>
public enum Meal
{
    Eaten,
    Ate = Eaten,
    Full = Eaten,
    AlreadyFull,
    AlreadyEating,
    StillRaw,
    TooSoon,
}
