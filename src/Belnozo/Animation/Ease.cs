namespace Belnozo.Animation;

/// <summary>How a curve bends on its way into a key; Snap holds the earlier value until the key.</summary>
public enum Ease
{
    Linear,
    In,
    Out,
    InOut,
    Snap,
}
