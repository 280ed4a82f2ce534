namespace Belnozo.Items;

/// <summary>The water a fish lives in.</summary>
public enum FishWater
{
    Beach,
    DeepSea,
    Fresh,
}
