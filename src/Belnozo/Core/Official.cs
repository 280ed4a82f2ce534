namespace Belnozo.Core;

/// <summary>
/// Sent defaults to false when omitted; equality compares all three values.
/// </summary>
public readonly record struct OfficialNotice(string Text, bool Bad, bool Sent = false);

/// <summary>
/// Refused defaults to null when omitted.
/// </summary>
public sealed record OfficialPending(long Id, string Path, string Sha, string At, string Where,
	string Refused = null);

public sealed record OfficialLocal(string Sha, long Size, long Ticks, string Base);
