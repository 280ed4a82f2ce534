/*
 * Trunk and branch point paths of one bolt; Foot ends the trunk.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Belnozo.World;

public sealed record Bolt(Vector3[] Trunk, IReadOnlyList<Vector3[]> Branches)
{
    public Vector3 Foot => Trunk[^1];
}
