using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>The far lands as the chunk generator wires them: what a chunk column is built from.</summary>
internal static class FarlandsWireChecks
{
    /// <summary>
    /// One chunk column as the generator shapes it for building: each of its 32 by 32 columns'
    /// shape and the biome it is planted as, read from the same pad the chunks are laid from.
    /// </summary>
    internal sealed class Col
    {
        public Col(TerrainGenerator generator, int chunkX, int chunkZ)
        {
            const int Side = Chunk.Size;
            Shape = new ColumnShape[Side * Side];
            Planted = new Biome[Side * Side];
            var pad = generator.ShapePad(chunkX * Side, chunkZ * Side);
            try
            {
                for (int lz = 0; lz < Side; lz++)
                    for (int lx = 0; lx < Side; lx++)
                    {
                        int at = (lx + TerrainGenerator.PadMargin) + ((lz + TerrainGenerator.PadMargin) * TerrainGenerator.PadSide);
                        Shape[lx + (lz * Side)] = pad.Columns[at];
                        Planted[lx + (lz * Side)] = pad.Biomes[at];
                    }
            }
            finally
            {
                pad.Return();
            }
        }

        /// <summary>Each column's shape, row by row.</summary>
        public ColumnShape[] Shape { get; }

        /// <summary>The biome each column is planted as.</summary>
        public Biome[] Planted { get; }
    }
}
