namespace Belnozo.World.Features;

/// <summary>
/// Ground that floats in the void rather than standing on the page.
/// </summary>
public interface ISkyGround
{
    /// <summary>Whether any column of the cell at this origin can produce sky ground.</summary>
    bool Governs(int cellX, int cellZ);

    /// <summary>
    /// The verdict sky ground gives at the column, or null where it has nothing to say.
    /// </summary>
    SkyPadVerdict? Judge(int x, int z);
}
