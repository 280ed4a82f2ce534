using System.Collections.Generic;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// The settlement's standing as the mayor sees it.
public sealed record MayorSiteView(
    int SiteX, int SiteZ, string Village, bool IsMayor, bool StoryTown,
    string Refusal,
    string MayorName,
    int RegionTier, int EffectiveTier,
    int NextTier, int NextTierCost, int NextTierReputation,
    string TierLine,
    int TierSteps,
    int Purse, int Revision, bool Suspended,
    SettlementLayout BaseLayout, SettlementLayout EffectiveLayout,
    IReadOnlyList<OfferedBuilding> Offered,
    int ChestNow, long NextLevyIn, int Rate, int Cap, int Buildings);
