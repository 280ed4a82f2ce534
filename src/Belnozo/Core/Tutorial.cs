using Belnozo.World;

namespace Belnozo.Core;

/// A pin on a workbench that teaches when a new player walks up to it.
public readonly record struct Tutorial(
    string Id,
    string AssetId,
    string Title,
    string Key,
    string Body,
    float RadiusMetres)
{
    /// <see cref="RadiusMetres"/> in voxel blocks.
    public float Radius => WorldScale.ToVoxels(RadiusMetres);
}
