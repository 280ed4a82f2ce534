namespace Belnozo.Core;

/// <summary>
/// What this build of the game carries. A demo is built with DEMO defined and leaves the
/// Gamemaker's tools out: the Portal, its key and its pause row.
/// </summary>
public static class Edition
{
    /// <summary>Whether the Gamemaker's tools are built in.</summary>
#if DEMO
    public static readonly bool GamemakerTools = false;
#else
    public static readonly bool GamemakerTools = true;
#endif
}
