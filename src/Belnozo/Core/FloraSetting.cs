namespace Belnozo.Core;

/// <summary>One of the plant switches on the graphics settings page.</summary>
public enum FloraSetting
{
    Grass,
    Flowers,
    Ferns,
    Mushrooms,
    Reeds,
    Bushes,
    GroundClutter,
    Sway,
}
