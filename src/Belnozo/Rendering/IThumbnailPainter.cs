/*
 * Item thumbnails: Draw yields colour and depth buffers, and FinishAll takes such a pair with a
 * size list and a 0.07 default margin.
 */
using Belnozo.Items;

namespace Belnozo.Rendering;

public interface IThumbnailPainter
{
    (byte[] Colour, float[] Depth) Draw(ItemDefinition item);
    byte[][] FinishAll(byte[] colour, float[] depth, int[] sizes, float margin = 0.07f);
}
