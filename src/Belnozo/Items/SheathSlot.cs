namespace Belnozo.Items;

/// <summary>Where a weapon rides when it is put away.</summary>
public enum SheathSlot
{
    None,
    Back,
    Hip,
}
