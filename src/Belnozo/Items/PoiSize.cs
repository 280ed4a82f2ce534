namespace Belnozo.Items;

/// <summary>How big a point of interest is: a full placement, or a micro one squeezed into the
/// gaps between the full ones.</summary>
public enum PoiSize
{
    Full,
    Micro,
}
