namespace Belnozo.World.Homesteads;

public enum VillageBorderMode
{
    /// <summary>
    /// CliffFoot is zero, the default mode.
    /// </summary>
    CliffFoot,
    WorstLayout,

    /// <summary>The village's own border kept where its cliff foot is: the default, CliffFoot.</summary>
    Preserve = CliffFoot,

    /// <summary>The disc round the well of the worst layout: WorstLayout.</summary>
    Disc = WorstLayout,

    /// <summary>The other mode than the cliff foot's line: WorstLayout.</summary>
    DropLine = WorstLayout
}
