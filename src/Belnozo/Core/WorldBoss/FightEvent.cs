/*
 * Describes one fight event by kind and point, with Strength defaulting to 1 and Index to -1.
 */
using System.Numerics;

namespace Belnozo.Core.WorldBoss;

public readonly record struct FightEvent(FightEventKind Kind, Vector3 At, float Strength = 1f, int Index = -1);
