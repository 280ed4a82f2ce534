namespace Belnozo.Core;

/// <summary>The legs of the render probe's scripted run, in the order they play.</summary>
public enum ProbePhase
{
    LookAround,
    Walk,
    Flight,
    Hover,
    Done,
}
