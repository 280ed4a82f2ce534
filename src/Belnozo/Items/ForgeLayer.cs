namespace Belnozo.Items;

/// <summary>The three sheets of a forged weapon, back to front.</summary>
public enum ForgeLayer
{
    Back,
    Middle,
    Front,
}
