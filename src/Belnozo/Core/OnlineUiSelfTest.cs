
/*
 * Private constants: a 1920 by 1080 size, and 8, which divides both evenly.
 */
namespace Belnozo.Core;

public static partial class OnlineUiSelfTest
{
    private const int Width = 1920;
    private const int Height = 1080;
    private const int Grid = 8;
}
