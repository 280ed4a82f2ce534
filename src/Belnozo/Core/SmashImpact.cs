using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The release of an overhead smash, handed to the engine the way a swing's
/// lunge arrives as a <see cref="Lunge"/>: plain data, because what the ring
/// does with it is the engine's presentation business. Carries the feet and
/// the set, not a point — the engine resolves the struck ground itself.
/// </summary>
public readonly record struct SmashImpact(
    Vector3 Feet,
    SwingSet Set,
    ItemDefinition Weapon,
    Vector3 Forward = default);
