using System.Runtime.CompilerServices;
using Belnozo.World;

namespace Belnozo.World.Farlands;

/// <summary>The ragged border past the ring 4/5 line: on each column it stands 0 to 800 voxels past
/// R3, set by low-frequency noise. `t` behind the border is measured from this ragged radius.</summary>
public sealed class FarlandsBorder
{
    private readonly FarlandsView _view;
    private readonly Noise _noise;

    public FarlandsBorder(FarlandsView view, int seed)
    {
        _view = view;
        // The offset gives the border its own noise stream, apart from other noise built from the
        // same far seed.
        _noise = new Noise(FarlandsRules.FarSeed(seed) + 18);
    }

    /// <summary>Voxels past R3 at which the border stands on this column: two-octave noise at a
    /// 1,400-voxel scale, stretched by 1.4 and clamped to [-1, 1], mapped onto 0 to 800, centered on
    /// 400.</summary>
    public float At(int wx, int wz)
    {
        // The 1.4 stretch drives more of the noise range into the clamp below, so the border sits
        // at 0 or 800 more often than a plain mapping would.
        float a = _noise.FbmR(wx / 1400f + 7.7f, wz / 1400f - 3.1f, 2) * 1.4f;
        a = a >  1f ?  1f : a;
        a = a < -1f ? -1f : a;
        // With a in [-1, 1] the result stays in [0, 800]: a = 0 gives 400 and a = 0.5 gives 600.
        return 800f * (0.5f + 0.5f * a);
    }

    /// <summary>t for a column at radius r: how far it lies past the ragged border.</summary>
    public float TAt(int wx, int wz, float r) => r - _view.R3 - At(wx, wz);
}
