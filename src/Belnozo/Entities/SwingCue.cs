/*
 * Immutable value record bundling swing state, with two embedded BlowEntry values, Entry and Last.
 */
namespace Belnozo.Entities;

/// <summary>
/// DrawGlide and ChainLength default to zero, while Air, GuardHeld and GuardGrip default to null
/// when not supplied.
/// </summary>
public readonly record struct SwingCue(
    bool Active,
    SwingSet Set,
    int Blow,
    BlowEntry Entry,
    float EntryWeight,
    BlowEntry Last,
    float LeadAge,
    float LeadSeconds,
    SmashPhase Smash,
    float SmashProgress,
    float GuardRaise,
    bool Aloft,
    float DrawGlide = 0f,
    int ChainLength = 0,
    float? Air = null,
    float? GuardHeld = null,
    float? GuardGrip = null
);
