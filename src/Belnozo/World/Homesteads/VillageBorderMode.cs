namespace Belnozo.World.Homesteads;

public enum VillageBorderMode
{
    /// <summary>
    /// CliffFoot is zero, the default mode.
    /// </summary>
    CliffFoot,
    WorstLayout
}
