namespace Belnozo.Entities;

/// <summary>How a person is held while at rest: on his feet, seated on a bench, leaning on a wall, or
/// lying in bed. Standing is the default: only then does the body fall and turn.</summary>
public enum Repose
{
    Standing,
    Seated,
    Leaning,
    Lying,
}
