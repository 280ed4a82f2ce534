namespace Belnozo.Audio.Nature;

/// <summary>
/// Every bed the stage can sound. The stage and the keeper index their arrays by the value cast to
/// int, so the kinds run from zero without gaps; the breezes sit between GustOfWind and SeaStorm,
/// which the keeper reads as one run.
/// </summary>
public enum NatureBedKind
{
    StreamWater,
    FallSpray,
    Surf,
    Lapping,
    GustOfWind,
    BreezeGrass,
    BreezeLeaves,
    BreezeSea,
    BreezeDry,
    BreezeFaint,
    BreezeHigh,
    BreezeCold,
    BreezeGale,
    BreezeFins,
    BreezeStill,
    BreezeDeadGrass,
    BreezeUpdraft,
    BreezeHollow,
    BreezeOpenAir,
    BreezeGlassy,
    SeaStorm,
    CricketsField,
    CricketsWoodland,
    CricketsDesert,
    CricketsSparse,
    FrogsMarsh,
    FrogsMarshDay,
    FrogsRiverbank,
    EarthRumble,
    CrystalHum,
}
