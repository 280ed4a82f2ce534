/*
 * Upscaling choices, from Off at zero through UltraPerformance at five.
 */
namespace Belnozo.Rendering.Upscale;

public enum UpscaleMode
{
    Off = 0,
    Dlaa = 1,
    Quality = 2,
    Balanced = 3,
    Performance = 4,
    UltraPerformance = 5,
}
