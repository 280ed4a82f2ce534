using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// The settlement layouts a siting is made against, with their fingerprint. The layouts size each
/// village's keep-out and decide which town halls must stand dry; the fingerprint keys every cache
/// built from the siting, so the same world under another library is another entry.
/// </summary>
public sealed record SitingContext(IReadOnlyList<SettlementLayout> Layouts, ulong Fingerprint)
{
    /// <summary>No layouts at all: every village is sited on its own radius.</summary>
    public static SitingContext NoLayouts { get; } = new(Array.Empty<SettlementLayout>(), VillageTable.LayoutFingerprintOf(Array.Empty<SettlementLayout>()));

    /// <summary>The library as it stands now, fingerprinted, for a build that may run later.</summary>
    public static SitingContext Capture()
    {
        IReadOnlyList<SettlementLayout> layouts = SettlementLayouts.All;
        return new SitingContext(layouts, VillageTable.LayoutFingerprintOf(layouts));
    }
}
