namespace Belnozo.Online.Voice;

/// <summary>
/// Repackages whatever a capture device delivers into frames the codec takes:
/// 960 mono samples, exactly 20 ms. A device that asks for a different buffer
/// size still yields frames an encoder accepts, rather than refusing a
/// configuration that maps cleanly to 20 ms.
///
/// Kept free of the device on purpose; it is the part of the pipeline that
/// would otherwise be untestable, and the frame size must not silently drift.
/// </summary>
public sealed class FrameChunker
{
    readonly short[] _frame = new short[960];
    int _have;

    /// <param name="bytes">16-bit little-endian mono from the device.</param>
    /// <param name="frame">Receives each completed 960-sample frame.</param>
    public void Add(ReadOnlySpan<byte> bytes, Action<short[]> frame)
    {
        // An odd trailing byte is dropped, not carried into the next call.
        var samples = bytes.Length / 2;
        for (var i = 0; i < samples; i++)
        {
            // Two bytes, low byte first, make one sample.
            _frame[_have++] = (short)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
            if (_have != _frame.Length) continue;

            _have = 0;
            // The same array is handed out for every frame and refilled at once, so the receiver
            // must finish with it or copy it before returning.
            frame(_frame);
        }
    }

    /// <summary>Drops a part-finished frame, for when capture is restarted.</summary>
    public void Clear() => _have = 0;
}
