namespace Belnozo.Core;

/// <summary>
/// What the game knows about an available update: its release, version, build and commit, where to download it,
/// its size and hash, and its date.
/// </summary>
public sealed record UpdateManifest(int Release, string Version, int Build, string Commit, string Url, long Size, string Sha256, string Date)
{
    /// <summary>
    /// The label comes from ReleaseInfo, given the release number and version.
    /// </summary>
    public string Label => ReleaseInfo.LabelOf(Release, Version);
    /// <summary>
    /// The download's size in megabytes, rounded.
    /// </summary>
    public int Megabytes => (int)Math.Round(Size / 1_000_000.0);
}
