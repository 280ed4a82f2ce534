namespace Belnozo.Core;

/// <summary>
/// Which way a dodge goes, read off the keys against the facing: a front flip, a back step,
/// a roll to either side, or the back flip a taught dodge throws.
/// </summary>
public enum DodgeStyle
{
    Back,
    Front,
    Left,
    Right,
    BackFlip,
}
