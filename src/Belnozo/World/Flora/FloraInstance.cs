namespace Belnozo.World.Flora;

/// <summary>What the decoration stage hands back: where one plant goes.</summary>
public struct FloraInstance
{
    public int X, Y, Z;
    /// <summary>
    /// Shape and Light are raw uints.
    /// </summary>
    public uint Shape;
    public uint Light;
}
