/*
 * Turns DepthState's true/false choices into OpenGL calls: true gives zero-to-one clip depth and a
 * greater-or-equal test, false gives negative-one-to-one depth and a less-than test.
 */
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>The three calls <see cref="DepthState"/> reaches for, over the real GL context.</summary>
public sealed class SilkDepthGl : IDepthGl
{
    private readonly GL _gl;

    public SilkDepthGl(GL gl)
    {
        _gl = gl;
    }

    /// <summary>
    /// The origin stays lower-left in both modes, so only the depth range changes.
    /// </summary>
    public void ClipControl(bool zeroToOne) =>
        _gl.ClipControl(ClipControlOrigin.LowerLeft,
            zeroToOne ? ClipControlDepth.ZeroToOne : ClipControlDepth.NegativeOneToOne);

    public void DepthFunc(bool greaterEqual) => _gl.DepthFunc(greaterEqual ? DepthFunction.Gequal : DepthFunction.Less);

    public void ClearDepth(double value) => _gl.ClearDepth(value);
}
