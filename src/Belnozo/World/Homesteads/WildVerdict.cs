/*
 * Carries a spot's verdict: a pass flag, the offenders with the first as Nearest, and dry and
 * unstandable shares, with Reason and Reasons turning offenders into printed words.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// The verdict on a homestead spot: whether it fits, every offender in order,
/// and the share of sampled ground that is dry.
/// 
/// Reason is the first offender's words; Reasons names as many as asked for.
public sealed record WildVerdict(bool Ok, Offender[] Offenders, float DryShare)
{
    /// The share of sampled ground with nothing to stand on. Zero unless set.
    public float UnstandableShare { get; init; }

    /// <summary>
    /// Defaults to true, so a verdict built without setting it reports a dry middle.
    /// </summary>
    public bool MiddleDry { get; init; } = true;

    /// <summary>
    /// With no offenders, Nearest is null and Reason falls back to empty.
    /// </summary>
    public Offender Nearest => Offenders.Length > 0 ? Offenders[0] : null;
    public string Reason => Nearest?.Words ?? "";
    /// <summary>
    /// A negative count is treated as zero and yields nothing.
    /// </summary>
    public IEnumerable<string> Reasons(int count) => Offenders.Take(System.Math.Max(0, count)).Select(o => o.Words);

    /// <summary>
    /// A pass always has no offenders and a dry middle.
    /// </summary>
    public static WildVerdict Pass(float dryShare, float unstandableShare) => new(true, System.Array.Empty<Offender>(), dryShare)
    { UnstandableShare = unstandableShare, MiddleDry = true };
}
