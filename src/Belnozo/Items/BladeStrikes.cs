namespace Belnozo.Items;

/// <summary>Which blade of a pair a blow lands with: the right, the left, or both at once.</summary>
[Flags]
public enum BladeStrikes
{
    Right = 1,
    Left = 2,
    Both = Right | Left,
}
