using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>
/// Where the story comes ashore: the landing, the resting spot beyond it, the way out to sea, the
/// funnel's foot offshore, the eye the balloon hovers at, whether it is a beach, and the tier of
/// rules it was found under.
/// </summary>
public sealed record LandfallSite(
    Vector3 Landing, Vector3 Rest, Vector3 Seaward, Vector3 FunnelFoot, Vector3 Eye, bool Beach, int Tier);
