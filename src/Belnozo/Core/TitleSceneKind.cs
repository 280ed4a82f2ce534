namespace Belnozo.Core;

/// <summary>What the title screen's backdrop is built around.</summary>
public enum TitleSceneKind
{
    Bridge,
    Village,
    Spot,
}
