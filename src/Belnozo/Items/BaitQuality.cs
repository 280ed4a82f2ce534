namespace Belnozo.Items;

/// <summary>
/// The tier of bait on a line, from the poorest up.
/// </summary>
public enum BaitQuality
{
    Poor = 0,
    Medium = 1,
    High = 2,
}
