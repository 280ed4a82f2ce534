using System;

namespace Belnozo.Core;

public static class ProbeShot
{
    /// <summary>
    /// Turns bottom-up RGB rows, as GL reads them back, into top-down rows.
    /// </summary>
    public static byte[] FlipRows(byte[] bottomUpRgb, int width, int height)
    {
        byte[] flipped = new byte[bottomUpRgb.Length];
        // Rows are tightly packed RGB, 3 bytes per pixel, with no padding. Rows in GL readback
        // line up with this only when the pack alignment is 1.
        int stride = width * 3;
        for (int row = 0; row < height; row++)
            Array.Copy(bottomUpRgb, (height - 1 - row) * stride, flipped, row * stride, stride);
        return flipped;
    }
}
