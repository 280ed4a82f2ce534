using Belnozo.World.Features;
using Belnozo.Items;

namespace Belnozo.World.Homesteads;


public static class HomesteadAudit
{
    /// <summary>Version of the dig model the save keeps an audit against. Bump
    /// it when the dependency set changes, so saves made under the old model
    /// are re-walked instead of trusted.</summary>
    public const int Version = 1;

    /// <summary>
    /// Always false: no save is ever reported as due for an audit.
    /// </summary>
    public static bool Due(HomesteadRecord record) => false;
}
