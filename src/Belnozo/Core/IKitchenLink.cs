using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>Where an oven or a mill reports the work done at it when the game is online.</summary>
public interface IKitchenLink
{
    /// <summary>One press at a station: what kind of work, the station, the item and how many.</summary>
    void Report(KitchenKind kind, object station, string id, int amount);
}
