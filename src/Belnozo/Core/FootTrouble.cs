namespace Belnozo.Core;

/// <summary>What the footing watch found wrong with a story mob's way, if anything.</summary>
public enum FootTrouble
{
    None,
    UpATree,
    NoHeadway,
}
