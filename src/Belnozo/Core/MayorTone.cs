namespace Belnozo.Core;

/// <summary>How the desk's line reads: nothing to say, plain word, good news, a warning, or a refusal.</summary>
public enum MayorTone
{
    None,
    Info,
    Good,
    Warn,
    Refusal,
}
