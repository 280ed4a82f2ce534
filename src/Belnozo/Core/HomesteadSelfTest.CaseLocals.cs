using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    private sealed partial class ColdFloorCase
    {
        /// <summary>The world whose planning cells the case warms and reads.</summary>
        public TerrainGenerator world = null!;
        /// <summary>The machines the case's vehicle keeper builds balloons from.</summary>
        public VehicleDatabase library = null!;
        /// <summary>The row the station stands on and the player waits at.</summary>
        public int midZ;
    }

    /// <summary>The locals a click through the question screens carries: which draw to call,
    /// and the hands that take the pointer.</summary>
    private struct Clicker
    {
        public string draw;
        public Hands hands;
    }

    /// <summary>Rolling ground: a step up every four columns either way, the rows folding back
    /// every seven steps.</summary>
    private static float RollingHeight(int x, int z) => x / 4 + z / 4 % 7;
}
