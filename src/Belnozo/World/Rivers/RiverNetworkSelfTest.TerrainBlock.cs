/*
 * Classifies block types for the river self-test, sorting listed earth and stone blocks plus a
 * byte range as solid ground and water, wood, leaves and cactus as not ground.
 */
using System.Numerics;
using System.Text.Json;
using static Belnozo.World.Biomes;

namespace Belnozo.World.Rivers;

/// <summary>
/// Headless check for the river-network pipeline.
/// </summary>
public static partial class RiverNetworkSelfTest
{
    private static bool IsTerrainBlock(BlockType b)
    {
        switch (b)
        {
            case BlockType.Stone: case BlockType.Dirt: case BlockType.GrassPlains:
            case BlockType.GrassForest: case BlockType.GrassSavanna: case BlockType.GrassTundra:
            case BlockType.Sand: case BlockType.RedSand: case BlockType.Snow: case BlockType.Ice:
            case BlockType.Gravel: case BlockType.Granite:
            case BlockType.Sandstone: case BlockType.Clay:
            case BlockType.Basalt:
                return true;
            // Water and vegetation return false explicitly, so they never reach the byte-range
            // check in the default branch.
            case BlockType.Water: case BlockType.Wood: case BlockType.PineWood:
            case BlockType.LeavesOak: case BlockType.LeavesPine: case BlockType.LeavesJungle:
            case BlockType.LeavesSavanna: case BlockType.Cactus:
                return false;
            // Any unlisted value counts as terrain only when its byte value is 70, 71 or 72; for
            // example, 73 returns false.
            default:
                // Ores (70–72)
                return (byte)b >= 70 && (byte)b <= 72;
        }
    }
}
