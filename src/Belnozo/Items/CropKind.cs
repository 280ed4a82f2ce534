namespace Belnozo.Items;

/// <summary>The field crops a plot grows. Saves name them, so a new one goes at the end.</summary>
public enum CropKind
{
    Corn,
    Spinach,
    Flax,
    Tomato,
}
