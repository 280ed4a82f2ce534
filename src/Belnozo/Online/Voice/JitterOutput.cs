namespace Belnozo.Online.Voice;

/// <summary>
/// Data holds the bytes this output carries; what they mean depends on Kind.
/// </summary>
public readonly record struct JitterOutput(JitterKind Kind, byte[] Data);
