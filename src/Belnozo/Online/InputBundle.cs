using System.Collections.Generic;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>Several ticks of input in one message, in the order given. The reader takes at most
/// <see cref="Max"/> frames.</summary>
public static class InputBundle
{
    public const int Max = 24;

    public static void Write(NetDataWriter w, IReadOnlyList<InputFrame> frames, int start, int count)
    {
        w.Put((byte)64);
        // The count is sent as one byte, so it must stay within 0..255. The reader takes only Max
        // of them.
        w.Put((byte)count);
        // The caller must ensure that start + count lies within frames.
        for (int i = 0; i < count; i++) frames[start + i].Write(w);
    }

    /// <summary>Appends up to <see cref="Max"/> frames to <paramref name="into"/> and returns how
    /// many were read; frames past the cap are not read.</summary>
    public static int Read(NetDataReader r, List<InputFrame> into)
    {
        // If the sender claimed more than 24 frames, the rest stay unread in the reader. Nothing
        // after them in this message can be read in order.
        int n = System.Math.Min((int)r.GetByte(), Max);
        for (int i = 0; i < n; i++) into.Add(InputFrame.Read(r));
        return n;
    }
}
