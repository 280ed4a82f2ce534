/*
 * Immutable value record of one blow entry; Tired and Grip default to zero when omitted.
 */
using Belnozo.Items;

namespace Belnozo.Entities;

public readonly record struct BlowEntry(
    EntryKind Kind,
    SwingSet Set,
    int Blow,
    float Progress,
    SheathSlot Slot,
    float Tired = 0f,
    float Grip = 0f
);
