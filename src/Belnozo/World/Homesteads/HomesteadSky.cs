using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

public static class HomesteadSky
{
    /// <summary>The lowest keel of the sky isles near <paramref name="area"/>, <c>null</c> where there are none.</summary>
    public static int? KeelOver(TerrainGenerator generator, RectI area)
    {
        List<SkyIsle> isles = [];
        generator.Isles.Near(area, isles);

        // Null stays until the first isle is seen, so having no isles differs from a keel at zero.
        int? keel = null;
        foreach (SkyIsle isle in isles)
            keel = keel is { } lowest ? Math.Min(lowest, isle.Keel) : isle.Keel;
        return keel;
    }
}
