namespace Belnozo.Items;

/// <summary>What a point of interest is for, which is which biome dial weighs its chance.</summary>
public enum PoiPurpose
{
    Looting,
    Resources,
    Both,
}
