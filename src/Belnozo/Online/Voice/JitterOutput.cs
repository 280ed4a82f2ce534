namespace Belnozo.Online.Voice;

/// <summary>
/// Data holds the bytes this output carries; what they mean depends on Kind. An output with
/// nothing to carry (nothing due, a loss with no next frame, the end) has none.
/// </summary>
public readonly record struct JitterOutput(JitterKind Kind, byte[]? Data = null);
