/*
 * Turns each weather kind into an upper-case label for display, with spaces between the words of
 * multi-word kinds.
 */
namespace Belnozo.World;

using Belnozo.Core;

/// <summary>
/// The weather's names, spelled out for display.
/// </summary>
public static class WeatherKinds
{
    public static string Readable(WeatherKind kind)
    {
        // Any kind without its own arm falls back to its enum name upper-cased with the invariant
        // culture, so it still gets a label but without spaces between words.
        return kind switch
        {
            WeatherKind.Clear => "CLEAR",
            WeatherKind.LightRain => "LIGHT RAIN",
            WeatherKind.Storm => "STORM",
            WeatherKind.Blizzard => "BLIZZARD",
            WeatherKind.Tornado => "TORNADO",
            WeatherKind.LightningStorm => "LIGHTNING STORM",
            WeatherKind.AcidRain => "ACID RAIN",
            _ => kind.ToString().ToUpperInvariant(),
        };
    }
}
