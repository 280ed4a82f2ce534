namespace Belnozo.Core;

/// <summary>What the stager is doing with a download: fetching it, checking it against the manifest's
/// sha256, or unpacking it beside the running release.</summary>
public enum UpdateStep
{
    Downloading,
    Verifying,
    Unpacking,
}
