namespace Belnozo.World.Features;

/// <summary>
/// A stretch of a road that runs underground, as indices into the road's points:
/// <see cref="From"/> is the first point inside the bore and <see cref="To"/> the last.
/// </summary>
public readonly record struct TunnelSpan(int From, int To);
