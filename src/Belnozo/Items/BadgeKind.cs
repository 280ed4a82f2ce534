namespace Belnozo.Items;

/// <summary>What kind of thing a badge marks: a merchant, a teacher, or work on offer.</summary>
public enum BadgeKind
{
    Merchant,
    Teacher,
    Work,
}
