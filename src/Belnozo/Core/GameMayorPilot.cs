namespace Belnozo.Core;

/// <summary>The mayor's hall test pilot's switches (the harness's hands, tools/mayor/run-play.ps1):
/// inert unless BW_MAYOR_PILOT names what to do, and a frame kept only where BW_MAYOR_SHOTS names
/// a folder.</summary>
public sealed partial class Game
{
    private static readonly string MayorPilot = Environment.GetEnvironmentVariable("BW_MAYOR_PILOT") ?? "";

    private static readonly string? MayorShots = Environment.GetEnvironmentVariable("BW_MAYOR_SHOTS");
}
