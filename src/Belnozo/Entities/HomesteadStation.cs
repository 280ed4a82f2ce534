using Belnozo.World;
using Belnozo.World.Homesteads;

namespace Belnozo.Entities;

/// <summary>A balloon station in someone's land - the boarding spot of the balloon that rests there.
/// <see cref="Mine"/> marks yours: only yours are on the fast-travel board.</summary>
public readonly record struct HomesteadStation(string Id, string Name, int X, int Z, int Rotation, bool Mine)
{
    /// <summary>What to call your own land.</summary>
    public const string YourLand = " (YOUR LAND)";

    /// <summary>
    /// The world spot is the founder's spot plus the station's offset, e.g. founder X 100 and
    /// station X 5 give X 105. "&amp; 3" keeps the rotation to a quarter turn from 0 to 3.
    /// </summary>
    public static HomesteadStation Of(HomesteadRecord record, BalloonStation station, bool mine)
        => new(record.Id, record.Name, record.FounderX + station.X, record.FounderZ + station.Z,
            station.Rotation & 3, mine);

    /// <summary>
    /// Built on each read, so a renamed land shows its new name at once.
    /// </summary>
    public string StopName => Name + YourLand;
}
