/*
 * Process-wide weather values held in static fields, so every reader and writer shares one state;
 * Funnel starts null.
 */
using System.Numerics;

namespace Belnozo.World;

public static class Weather
{
    public static bool FlashActive;
    public static WeatherKind Current;
    public static float Intensity;
    public static float Strength;
    public static Vector3? Funnel;
}

public enum WeatherKind : byte
{
    Clear = 0,
    LightRain = 1,
    Storm = 2,
    Blizzard = 3,
    Tornado = 4,
    LightningStorm = 5,
    AcidRain = 6,
}
