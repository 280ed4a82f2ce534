using System.Buffers;
using System.Collections.Generic;
using Belnozo;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// One finished span waiting to be handed to BlockStore.
/// </summary>
internal sealed class PadData
{
    public required ColumnShape[] Columns;
    public required Biome[] Biomes;
    public ColumnShape[] Isle;          // ArrayPool, Length == Columns.Length while InIsle
    public Biome[] IsleBiomes;          // dominant clipmap biome per column while InIsle
    public required List<WorldFeature> Overlapping;
    public FarGround Far;               // the farlands, if this span produced any

    /// <summary>
    /// Gives the noise arrays back to the pool.
    /// </summary>
    public void Return()
    {
        // Arrays are returned without clearing, so the next renter may see stale columns and must
        // write every slot it reads.
        ArrayPool<ColumnShape>.Shared.Return(Columns, clearArray: false);
        ArrayPool<Biome>.Shared.Return(Biomes, clearArray: false);
        // Isle and IsleBiomes are only rented while on an isle; null means there is nothing to
        // give back. Return must be called once only, since a second call would put the same
        // arrays into the pool twice.
        if (Isle != null) ArrayPool<ColumnShape>.Shared.Return(Isle, clearArray: false);
        if (IsleBiomes != null) ArrayPool<Biome>.Shared.Return(IsleBiomes, clearArray: false);
    }
}
