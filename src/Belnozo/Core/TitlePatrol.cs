using System.Numerics;

namespace Belnozo.Core;

/// <summary>The walk a title spot's creatures keep: the route, the pause at each point, and how
/// many walk it.</summary>
public sealed record TitlePatrol(Vector3[] Route, float[] Pauses, int Walkers);
