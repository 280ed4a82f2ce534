/*
 * Immutable bundle of optional combat parts; any part left out defaults to null.
 */
using System.Numerics;

namespace Belnozo.Online;

public readonly record struct CombatEvent(
    MobHit? Hit = null, Said? Said = null, Shot? Shot = null, SpearState? Spear = null,
    IReadOnlyList<Cue>? Cues = null);
