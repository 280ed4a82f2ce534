using System.Numerics;

namespace Belnozo.World.Homesteads;

/// <summary>
/// One thing an addition must keep out of: its shape, a clearance margin, the kind of
/// thing it is and the label its refusal carries.
/// </summary>
public sealed record WildKeepOut(
    KeepOutShape Shape,
    int Margin,
    OffenderKind Kind,
    string Label) : IWildKeepOut;
