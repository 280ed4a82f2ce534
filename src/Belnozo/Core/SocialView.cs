using System.Numerics;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// What the social tab draws from, taken fresh each frame: the group as the host last told it,
/// who this player is and where he stands, the session's clock, the group quest and the
/// dungeons open to join.
/// </summary>
public readonly record struct SocialView(
    RemoteGroup Group,
    int SelfNetId,
    string SelfName,
    double Now,
    Vector3 SelfPosition,
    RemoteGroupQuest? Party = null,
    IReadOnlyList<DungeonOffer>? Dungeons = null);
