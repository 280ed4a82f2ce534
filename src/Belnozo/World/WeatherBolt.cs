using Belnozo.World.Lightning;

namespace Belnozo.World;

/// <summary>A bolt on the air: its shape and how long ago it struck.</summary>
public struct WeatherBolt(BoltShape shape, float ageSeconds)
{
    public BoltShape Shape { get; set; } = shape;

    public float AgeSeconds { get; set; } = ageSeconds;
}
