using System.Globalization;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Rendering;

public sealed partial class SceneRenderer
{
    /// <summary>One two-digit hex pair as a 0..1 channel; a pair that is not hex reads as the light grey's.</summary>
    private static float HexByte(ReadOnlySpan<char> pair) =>
        int.TryParse(pair, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value) ? value / 255f : 0.8f;

    /// <summary>Whether a block draws as a cube in a model: not air, and not a flame, a clip or a glow, which are drawn otherwise or not at all.</summary>
    private static bool IsRenderable(BlockType type) =>
        type is not (BlockType.Air or BlockType.Flame or BlockType.Clip or BlockType.Glow);

    /// <summary>
    /// Paints a house's ghost: every drawable block the prefab builds, four micro-voxels a side,
    /// and every quarter detail in the style's own material, all turned to the house's quarter.
    /// </summary>
    private static void StampHouseGhost(MicroCanvas canvas, BuildStyle style, int sx, int sy, int sz, int turn,
        VillageBuildingImport.PrefabVolume volume, StructureCells cells)
    {
        for (var y = 0; y < sy; y++)
        for (var z = 0; z < sz; z++)
        for (var x = 0; x < sx; x++)
        {
            var type = volume.Get(x, y, z);
            if (!IsRenderable(type)) continue;
            for (var yy = 0; yy < 4; yy++)
            for (var zz = 0; zz < 4; zz++)
            for (var xx = 0; xx < 4; xx++)
            {
                var (tx, tz) = TurnedQuarter(turn, sx, sz, x * 4 + xx, z * 4 + zz);
                canvas.Set(tx, y * 4 + yy, tz, type);
            }
        }
        foreach (var ((qx, qy, qz), material) in cells.Quarters)
        {
            var type = AuthoredPrefab.ResolveMaterial(material, style);
            if (!IsRenderable(type)) continue;
            var (tx, tz) = TurnedQuarter(turn, sx, sz, qx, qz);
            canvas.Set(tx, qy, tz, type);
        }
    }
}
