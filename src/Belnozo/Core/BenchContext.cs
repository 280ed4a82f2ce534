namespace Belnozo.Core;

using System;
using Belnozo.Items;
using Belnozo.Rendering;

// The settings for one bench, each with a default that answers "nothing".
public sealed class BenchContext
{
    /// <summary>What a PLAY swing is worth.</summary>
    public PlayXpRules Rules { get; init; } = PlayXpRules.Default;

    /// <summary>
    /// Both default to false, so a bench built without them treats nothing as a Games asset or
    /// machine.
    /// </summary>
    public Func<string, bool> IsGamesAsset { get; init; } = _ => false;
    public Func<string, bool> IsGamesMachine { get; init; } = _ => false;

    /// <summary>The shell a Games placement plays, or null for one this build cannot build.</summary>
    public Func<VehicleKind, VehicleBlueprint?> MachineBase { get; init; } = _ => null;

    /// <summary>Whether the machine library is already full.</summary>
    public Func<bool> MachineLibraryFull { get; init; } = () => false;
}
