namespace Belnozo.Core.Intro;

/// <summary>Which part of the opening the picture is in.</summary>
public enum IntroPart
{
    Title,
    Opening,
    Card,
    Landing,
    Run,
    Done,
    Skeleton,
    Marks,
    Chest,
}
