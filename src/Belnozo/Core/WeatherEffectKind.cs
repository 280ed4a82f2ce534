namespace Belnozo.Core;

/// <summary>What the weather did to a body; sent as a byte.</summary>
public enum WeatherEffectKind
{
    Seared,
    Caught,
    Thrown,
    Struck,
}
