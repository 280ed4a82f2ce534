using Belnozo.World.Farlands;

namespace Belnozo.World;

/// <summary>
/// Everything the farlands paint is made of, bound to one layout.
///
/// One object rather than loose pieces because they have to agree: the field,
/// the height map, the dressing, the sites, the mirror copies and the island
/// mountains all describe the same ring. The dressing is built from the
/// field's own seed.
/// </summary>
internal sealed class FarGround
{
    public FarGround(RingsSnapshot rings, Belnozo.World.Farlands.FarlandsField field,
                     Belnozo.World.Farlands.FarlandsHeight height, Belnozo.World.Farlands.FarlandsSites sites,
                     (int Dx, int Dz)[] copies, FarIslandBook islands)
    {
        Rings = rings;
        Field = field;
        Height = height;
        // The dressing takes its seed from the field, so the two always agree on one seed; a
        // dressing built from any other seed would no longer match the field it sits on.
        Dress = new Belnozo.World.Farlands.FarlandsDress(field.Seed);
        Sites = sites;
        Copies = copies;
        Islands = islands;
    }

    public RingsSnapshot Rings { get; }
    public Belnozo.World.Farlands.FarlandsField Field { get; }
    public Belnozo.World.Farlands.FarlandsHeight Height { get; }
    public Belnozo.World.Farlands.FarlandsDress Dress { get; }
    public Belnozo.World.Farlands.FarlandsSites Sites { get; }
    /// <summary>
    /// Offsets of the mirror copies; the array is held as passed, not copied, so changing it later
    /// changes what this object reports.
    /// </summary>
    public (int Dx, int Dz)[] Copies { get; }
    public FarIslandBook Islands { get; }
}
