namespace Belnozo.Items;

/// <summary>Which half of a two-sided armour piece a cell belongs to; a one-piece plate is Whole.</summary>
public enum ArmourSide
{
    Whole,
    Left,
    Right,
}
