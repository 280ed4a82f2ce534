namespace Belnozo.Core.Intro;

/// <summary>How far a fighter has strayed from the camp's fight.</summary>
public enum Stray
{
    None,
    PastTheRing,
    PastTheWall,
}
