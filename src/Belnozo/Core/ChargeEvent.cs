using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// One fire of a press-and-hold charge, handed to the engine the way the
/// swing lunge arrives as a <see cref="Lunge"/>: plain data, for it to do
/// with as its presentation decides.
/// </summary>
public readonly record struct ChargeEvent(
    ChargeEventKind Kind,
    ChargeStyle Style,
    SwingSet Set,
    /// <summary>
    /// The weapon itself, not its archetype: styles read what differs between
    /// two weapons of one class, not only what they share.
    /// </summary>
    ItemDefinition? Weapon,
    /// <summary>How full the charge is.</summary>
    float Level,
    int Pulse,
    int Pulses,
    /// <summary>The feet.</summary>
    Vector3 At,
    /// <summary>Horizontal facing.</summary>
    Vector3 Forward);
