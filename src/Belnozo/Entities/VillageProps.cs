using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// The village props near a point, for the villagers: each placed prop's asset, its feet and
/// its rotation, read from the <see cref="VillagePropFeature"/>s around it.
/// <para>The list is rebuilt only when the point has moved 24 blocks or the feature set has
/// changed. A prop whose ground is not loaded yet is given its planned foot, and the list is
/// built again every thirtieth ask until that ground is there.</para>
/// </summary>
public sealed class VillageProps
{
    private readonly VoxelWorld _world;

    // Features are collected this far around the point.
    private const int Reach = 160;

    /// <summary>The most blocks a prop is lifted through solid ground above its planned height.</summary>
    private const int MaxClimb = 8;

    /// <summary>
    /// Reused for every rebuild, so collecting features does not allocate a new list each time.
    /// </summary>
    private readonly List<WorldFeature> _scratch = [];
    private List<(string AssetId, Vector3 Feet, bool Sitting, int Rotation)> _props = [];

    /// <summary>
    /// Starts far off on X and Z so the first ask always counts as moved and builds the list.
    /// </summary>
    private Vector3 _builtAt = new(float.MaxValue, 0, float.MaxValue);
    /// <summary>
    /// No feature set has version -1, so the first ask never matches it.
    /// </summary>
    private int _builtVersion = -1;
    // A prop stood on ground that was not loaded yet: the list is built again after thirty more
    // asks even when nothing else has changed.
    private bool _provisional;
    private int _sinceBuilt;

    /// <summary>
    /// The ground heights per feature, for features that carry none of their own, so they are
    /// not read from the generator every time. Weak: a feature that has been forgotten takes
    /// its heights with it.
    /// </summary>
    private readonly ConditionalWeakTable<VillagePropFeature, int[]> _ground = new();

    public VillageProps(VoxelWorld world) => _world = world;

    /// <summary>Drops the built list, so the next ask builds it afresh.</summary>
    public void Forget()
    {
        _builtAt = new Vector3(float.MaxValue, 0, float.MaxValue);
        _provisional = false;
    }

    public IReadOnlyList<(string AssetId, Vector3 Feet, bool Sitting, int Rotation)> Near(Vector3 position)
    {
        var dx = position.X - _builtAt.X;
        var dz = position.Z - _builtAt.Z;
        // Only X and Z count: a point moving straight up or down keeps the list. Squared, so 24
        // blocks is 576.
        bool moved = dx * dx + dz * dz >= 24f * 24f;
        var version = _world.Generator.Features.Version;
        if (!moved && version == _builtVersion)
        {
            // A list built over unloaded ground is looked at again every thirtieth ask.
            if (!_provisional) return _props;
            // The counter runs only while the list is provisional; at the thirtieth ask it falls
            // through and rebuilds.
            if (++_sinceBuilt < 30) return _props;
        }
        _builtAt = position;
        _builtVersion = version;
        _sinceBuilt = 0;
        // Cleared before building; StandOn sets it again if any prop still stands on unloaded
        // ground.
        _provisional = false;

        // A fresh list rather than clearing the old one, since callers may still hold the one
        // handed out before.
        var props = new List<(string AssetId, Vector3 Feet, bool Sitting, int Rotation)>();
        int px = (int)position.X, pz = (int)position.Z;
        _scratch.Clear();
        _world.Generator.Features.Collect(new RectI(px - Reach, pz - Reach, px + Reach, pz + Reach), _scratch);
        foreach (var prop in _scratch.OfType<VillagePropFeature>())
        {
            var placed = prop.Props;
            // Heights from the feature come first; the computed ones are indexed the same way as
            // Props, one per placed prop.
            var ground = prop.PropHeights ?? _ground.GetValue(prop,
                v => v.Props.Select(p => _world.Generator.GetHeight(p.X, p.Z)).ToArray());
            for (int i = 0; i < placed.Count; i++)
            {
                // One above the planned ground, then up past any solid blocks built there since.
                var p = placed[i];
                // A prop on unloaded ground keeps its planned foot, one above the generator's
                // height.
                int standsOn = StandOn(p.X, ground[i] + 1, p.Z);
                props.Add((p.AssetId, new Vector3(p.X + 0.5f, standsOn, p.Z + 0.5f), false, p.Rotation));
            }
        }
        _props = props;
        return _props;
    }

    /// <summary>
    /// The first block at or above <paramref name="y"/> that is not solid, climbing at most
    /// <see cref="MaxClimb"/> blocks. Where the column is not loaded yet, <paramref name="y"/>
    /// itself, and the list is marked provisional.
    /// </summary>
    private int StandOn(int x, int y, int z)
    {
        if (!_world.IsLoaded(x, y, z)) { _provisional = true; return y; }
        // Stops at MaxClimb: a prop under eight or more solid blocks stands at y + 8 even if that
        // is still solid.
        for (int drop = y + MaxClimb; y < drop && Blocks.IsSolid(_world.GetBlock(x, y, z)); y++)
        { }
        return y;
    }
}
