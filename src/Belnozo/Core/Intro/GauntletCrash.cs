using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>What the convoy gave up: the obstacle's index and hazard, how far down it, how far across it, and the share.</summary>
public readonly record struct GauntletCrash(int Index, Hazard Hazard, float Along, float Across, float Share);
