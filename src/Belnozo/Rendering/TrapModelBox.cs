using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>A trap model's bind-pose bounds, low and high corners.</summary>
public readonly record struct TrapModelBox(Vector3 Lo, Vector3 Hi)
{
    public Vector3 Centre => (Lo + Hi) * 0.5f;

    public Vector3 Size => Hi - Lo;
}
