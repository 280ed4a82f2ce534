using LiteNetLib.Utils;

namespace Belnozo.Online.Voice;

/// <summary>
/// The datagram layouts for voice.
///
/// Two codes, one per direction, instead of a shared one with the sender inside
/// the body. The server knows which connection a datagram came from; the
/// sender's claim about their own identity has no value, and trusting one
/// means the server stamping from a field nobody checks. Two codes keep
/// identity where it belongs, and let the outbound path skip the id entirely.
/// </summary>
public static class VoiceWire
{
    public const int DtxFillerBytes = 2;   // frames this short carry no speech

    // -- Client to server ---------------------------------------------------

    /// <summary>A length of zero is the goodbye: the header and nothing else.</summary>
    public static void WriteFrame(NetDataWriter w, ushort seq, byte[] frame, int length)
    {
        w.Put((byte)Msg.VoiceFrame);
        w.Put(seq);
        // A goodbye is just the code and the sequence number, with no payload.
        if (length > 0) w.Put(frame, 0, length);
    }

    public static (ushort seq, ArraySegment<byte> frame) ReadFrame(NetDataReader r)
    {
        // Everything after the sequence number is the frame, so the length is implied by the
        // datagram.
        return (r.GetUShort(), r.GetRemainingBytesSegment());
    }

    // -- Server to client ---------------------------------------------------

    public static void WriteFrom(NetDataWriter w, int speaker, ushort seq, ArraySegment<byte> frame)
    {
        w.Put((byte)Msg.VoiceFrom);
        w.Put(speaker);
        w.Put(seq);
        if (frame.Count > 0) w.Put(frame.Array, frame.Offset, frame.Count);
    }

    public static (int speaker, ushort seq, ArraySegment<byte> frame) ReadFrom(NetDataReader r)
    {
        var speaker = r.GetInt();
        var seq = r.GetUShort();
        return (speaker, seq, r.GetRemainingBytesSegment());
    }

    /// <summary>
    /// Whether a received frame is one this build can decode at all: empty
    /// (goodbye), or a single mono Opus frame of 20 ms in any mode, within the
    /// packet size limit. The server relays regardless, because it never looks
    /// inside; the client decides one frame at a time.
    /// </summary>
    public static bool IsOurFrame(ReadOnlySpan<byte> frame)
    {
        if (frame.Length == 0) return true;             // goodbye
        // Frames of two bytes or fewer are DTX filler with no speech, so they are refused.
        if (frame.Length > 160 || frame.Length <= DtxFillerBytes) return false;
        var toc = frame[0];
        // In the TOC byte, the top five bits are the configuration, bit 2 is stereo, and the low
        // two bits are the frame-count code.
        var config = toc >> 3;
        var stereo = (toc & 0b100) != 0;
        var frames = toc & 0b11;
        // Only mono packets holding exactly one frame (code 0) are accepted.
        if (stereo || frames != 0) return false;

        // 20 ms configurations: SILK 1/5/9, hybrid 13/15, CELT 19/23/27/31.
        return config switch { >= 12 and <= 15 => config % 2 == 1, >= 16 => config % 4 == 3, _ => config % 4 == 1, };
    }
}
