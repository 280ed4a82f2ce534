namespace Belnozo.Rendering;

/// <summary>
/// What a depth-testing pass is, stated as one word, instead of its three raw commands.
/// </summary>
public sealed class DepthState
{
    private readonly IDepthGl _gl;

    public DepthState(IDepthGl gl, bool enabled)
    {
        _gl = gl;
        Enabled = enabled;
    }

    /// <summary>Whether any of this is applied.</summary>
    public bool Enabled { get; }

    /// <summary>
    /// The frame's global state while the scene is drawn: reversed on depth.
    /// Everything after this that DOES want the old convention restores it locally, with
    /// <see cref="Standard"/>.
    /// </summary>
    public void Scene()
    {
        // With this switched off every call here does nothing, so the frame keeps whatever depth
        // setup it already had.
        if (!Enabled) return;
        _gl.ClipControl(true);
        _gl.DepthFunc(true);
        // Reversed depth clears to 0 and keeps fragments that are greater or equal, so near is 1
        // and far is 0.
        _gl.ClearDepth(0.0);
    }

    /// <summary>The textbook convention, for the one stage that needs it.</summary>
    public void Standard()
    {
        if (!Enabled) return;
        // The three settings must change together; a 1.0 clear with a greater-or-equal test would
        // reject every fragment.
        _gl.ClipControl(false);
        _gl.DepthFunc(false);
        _gl.ClearDepth(1.0);
    }
}
