using System;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Plays the mayor office in a solo save: every call goes straight to a local
/// office and is answered at once.
/// </summary>
public sealed class MayorHostSp : IMayorHost
{
    /// <summary>The name a solo mayor is shown under.</summary>
    public const string SeatHolder = "YOU";

    private readonly MayorOffice _office;
    private readonly Func<int, int, bool> _isStoryTown;

    public MayorHostSp(Player player, MayorKeeper keeper, TerrainGenerator world,
        Func<int, int, bool> isMayor, Func<int, int, bool> isStoryTown,
        Func<int, int, bool> owns, Action<int, int, string, int> award,
        Action save, int tierSteps = int.MaxValue, Func<long>? now = null)
    {
        _isStoryTown = isStoryTown;
        _office = new MayorOffice(new MayorFacts
        {
            Player = player,
            Keeper = keeper,
            World = world,
            IsMayor = isMayor,
            IsStoryTown = isStoryTown,
            Owners = owns,
            Award = award,
            TierSteps = tierSteps,
            MayorName = (x, z) => isStoryTown(x, z) || !isMayor(x, z) ? null : SeatHolder,
            Now = now,
            Saved = save,
        });
    }

    /// <summary>The underlying office, for hosts that need its concrete surface.</summary>
    public MayorOffice Office => _office;

    /// <summary>True when this town keeps its own mayor.</summary>
    public bool KeepsItsOwnMayor(int siteX, int siteZ) => _isStoryTown(siteX, siteZ);

    public MayorSiteView ViewOf(int siteX, int siteZ) => _office.ViewOf(siteX, siteZ);

    public MayorResult Judge(int siteX, int siteZ, VillageEdit proposed)
        => _office.Judge(siteX, siteZ, proposed);

    public MayorResult Commit(int siteX, int siteZ, VillageEdit proposed, int baseRevision)
        => _office.Commit(siteX, siteZ, proposed, baseRevision);

    public MayorResult BuyTier(int siteX, int siteZ, int baseRevision)
        => _office.BuyTier(siteX, siteZ, baseRevision);

    public MayorResult Collect(int siteX, int siteZ) => _office.Collect(siteX, siteZ);
}
