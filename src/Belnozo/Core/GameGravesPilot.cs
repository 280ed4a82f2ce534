namespace Belnozo.Core;

/// <summary>The graves test pilot's switches (the harness's hands, tools/graves/run.ps1): off unless
/// BW_GRAVES_PILOT is set, and a frame kept only where BW_GRAVES_SHOTS names a folder.</summary>
public sealed partial class Game
{
    private static readonly bool GravesPilot = Environment.GetEnvironmentVariable("BW_GRAVES_PILOT") is { Length: > 0 };

    private static readonly string? GravesShots = Environment.GetEnvironmentVariable("BW_GRAVES_SHOTS");
}
