using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Before a centre edit is let through, checks that the features it could touch around the
/// viewer are all already planned. If they are not, the planner is warmed for that area in
/// the background and the edit waits.
///
/// The answer is remembered while the focus stays within 24 units of the last check and the
/// planner's version is unchanged. A cold answer is re-checked after 30 such asks.
/// </summary>
sealed class EditNearGuard(FeaturePlanner planner) {
    /// <summary>How far in X/Z from the centre an edit is checked.</summary>
    public const int Reach = 160;

    readonly FeaturePlanner _planner = planner;
    /// <summary>
    /// Starts far from any real focus so the first call always misses the memo and checks.
    /// </summary>
    Vector3 _at = new(float.MaxValue, 0, float.MaxValue);
    int _version = -1;
    bool _warm;
    int _askedCold;
    readonly List<WorldFeature> _scratch = [];

    /// <summary>The background planner warm-up last launched by the guard.</summary>
    public Task? Planning { get; private set; }

    /// <summary>Background warm-ups launched this session.</summary>
    public int Planned { get; private set; }

    /// <summary>True when an edit centred at <paramref name="focus"/> can be applied now.</summary>
    public bool Allows(Vector3 focus)
    {
        float dx = focus.X - _at.X;
        float dz = focus.Z - _at.Z;
        int version = _planner.Version;

        // Same cell and nothing changed since the last check: answer from the memo.
        if (dx * dx + dz * dz < 24 * 24 && version == _version)
        {
            // A warm answer is returned for as long as the memo holds; a cold one is returned for
            // 29 further asks, and the 30th falls through to a fresh check.
            if (_warm || ++_askedCold < 30) return _warm;
        }

        _at = focus;
        _version = version;
        _askedCold = 0;
        // Floor rather than a cast so negative coordinates round down; a focus at X = -0.5 gives
        // -1 - 160 = -161 as the left edge.
        var area = new RectI((int)MathF.Floor(focus.X) - Reach, (int)MathF.Floor(focus.Z) - Reach,
                             (int)MathF.Floor(focus.X) + Reach, (int)MathF.Floor(focus.Z) + Reach);
        _warm = _planner.TryCollect(area, _scratch);
        // Only the bool result is kept, so the shared list is emptied for the next check.
        _scratch.Clear();

        // At most one warm-up runs at a time; a cold check while one is running does not start
        // another.
        if (!_warm && (Planning == null || Planning.IsCompleted))
        {
            // Warm the planner for the area in the background.
            Planned++;
            Planning = Task.Run(() => _planner.Warm(area));
        }
        return _warm;
    }
}
