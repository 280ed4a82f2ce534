using Belnozo.Items;

namespace Belnozo.World.Farlands
{
    /// <summary>
    /// What, if anything, the world has placed on the far waters.
    /// <see cref="FarIslandBook"/> asks this once per cell, in the Occupant
    /// probe, and the answer follows from the cell and the seed alone.
    /// </summary>
    public interface IIslandOccupants
    {
        /// <summary>
        /// Whether the occupant claims this cell. A forced cell skips the
        /// chance draw and the village refusal.
        /// </summary>
        bool Forces(int cellX, int cellZ);

        /// <summary>
        /// What the island is given, and who occupies it. Null refuses the cell.
        /// </summary>
        IslandSpec Occupy(IslandBody body, int cellX, int cellZ,
            int centreX, int centreZ, float t, out IslandOccupant occupant);

        /// <summary>
        /// What stands on a cell whose occupant is <see cref="IslandOccupant.Poi"/>.
        /// Null when the occupant has nothing to say.
        /// </summary>
        PoiBlueprint PlaceOf(int cellX, int cellZ, int centreX, int centreZ, float t) => null;

        /// <summary>
        /// Where a forced cell's island stands. Null means the book's own
        /// deterministic cell-centre draw.
        /// </summary>
        public (int x, int z)? CentreOf(int cellX, int cellZ) => null;
    }

    /// <summary>The world's answer today: nothing stands on any far water.</summary>
    public sealed class WildOccupants : IIslandOccupants
    {
        /// <summary>
        /// One shared instance serves every book built without its own occupants.
        /// </summary>
        public static readonly WildOccupants Instance = new WildOccupants();

        /// <summary>
        /// Never forcing means every cell goes through the chance draw and the village refusal.
        /// </summary>
        public bool Forces(int cellX, int cellZ) => false;

        public IslandSpec Occupy(IslandBody body, int cellX, int cellZ,
            int centreX, int centreZ, float t, out IslandOccupant occupant)
        {
            // Every island it accepts is wild, so a book using it never asks for a place.
            occupant = IslandOccupant.Wild;
            // The spec comes from the body alone, so it stays a function of the cell and the seed.
            return body.WildSpec(cellX, cellZ);
        }
    }
}
