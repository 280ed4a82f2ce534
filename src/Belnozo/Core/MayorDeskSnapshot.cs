using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// A snapshot of the Mayor desk's observable state: every field the desk shows is a field here.
/// </summary>
internal sealed record MayorDeskSnapshot(
    MayorSiteView View,
    MayorResult Judged,
    bool Dirty,
    int Selected,
    MayorAsk Asking,
    string AskName,
    bool TierPage,
    string Line,
    MayorTone Tone,
    string TierLine,
    bool LeaveArmed,
    (string Id, int Rotation)? Held,
    string Mode,
    SettlementLayout Plan,
    SettlementLayout Baseline,
    bool Busy = false,
    bool CanConfirm = false);
