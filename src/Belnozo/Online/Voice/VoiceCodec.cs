using Concentus;
using Concentus.Enums;

namespace Belnozo.Online.Voice;

/// <summary>
/// The one place the codec library is set up. Concentus tries a native
/// library by default; the pure managed path is used instead.
/// </summary>
internal static class OpusSetup
{
    /// <summary>
    /// The static constructor runs before Ensure's body, so the setting is in place before any
    /// codec is made.
    /// </summary>
    static OpusSetup() => OpusCodecFactory.AttemptToUseNativeLibrary = false;

    /// <summary>Touching this type's first member is what applies the setting.</summary>
    public static void Ensure() { }
}

/// <summary>
/// Voice-tuned encoder: 48 kHz mono, 20 ms frames, unconstrained VBR,
/// in-band FEC against the expected loss, and DTX when asked for.
/// </summary>
public sealed class VoiceEncoder
{
    /// <summary>The encoder complexity used unless another is given.</summary>
    public const int DefaultComplexity = 5;

    /// <summary>The one place the expected loss is stated, since it is about the network and not the speaker.</summary>
    public const int ExpectedLossPercent = 10;

    readonly IOpusEncoder _encoder;
    readonly int _complexity;
    readonly bool _dtx;

    /// <summary>A voice stream uses DTX, which sends almost nothing during silence; it is on by default.</summary>
    public VoiceEncoder(int complexity = DefaultComplexity, bool voice = true)
    {
        OpusSetup.Ensure();
        _complexity = complexity;
        _dtx = voice;
        // 48 kHz mono matches the 960-sample, 20 ms frames used everywhere.
        _encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        Configure();
    }

    void Configure()
    {
        _encoder.Bitrate = 24000;
        _encoder.UseVBR = true;
        _encoder.UseConstrainedVBR = false;
        _encoder.Complexity = _complexity;
        _encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE; // tunes the encoder for speech
        // Wideband caps the audio band, so the bitrate goes to speech.
        _encoder.MaxBandwidth = OpusBandwidth.OPUS_BANDWIDTH_WIDEBAND;
        _encoder.UseInbandFEC = true;
        _encoder.PacketLossPercent = ExpectedLossPercent;
        _encoder.UseDTX = _dtx;
    }

    /// <summary>Encodes one 20 ms frame into at most 160 bytes and returns the length.</summary>
    public int Encode(ReadOnlySpan<short> frame, byte[] output)
    {
        if (frame.Length != 960)
            throw new ArgumentException("A voice frame is exactly 20 ms.", nameof(frame));

        // Output is capped at 160 bytes, the same limit IsOurFrame applies on receipt.
        return _encoder.Encode(frame, 960, output.AsSpan(0, Math.Min(output.Length, 160)), Math.Min(output.Length, 160));
    }

    /// <summary>Clears the codec state and applies the settings again.</summary>
    public void Reset() { _encoder.ResetState(); Configure(); }
}

/// <summary>
/// Decodes voice frames, and stands in for those that never arrived.
/// </summary>
public sealed class VoiceDecoder
{
    readonly IOpusDecoder _decoder;

    public VoiceDecoder()
    {
        OpusSetup.Ensure();
        _decoder = OpusCodecFactory.CreateDecoder(48000, 1);
    }

    /// <summary>Returns the number of samples produced.</summary>
    public int Decode(ReadOnlySpan<byte> frame, Span<short> pcm)
    {
        // The last argument, false, decodes the frame itself, not the FEC copy it carries.
        return _decoder.Decode(frame, pcm, 960, false);
    }

    /// <summary>
    /// A frame that never arrived: the codec's own loss concealment, which
    /// plainly beats inventing a tone.
    /// </summary>
    public int Conceal(Span<short> pcm)
    {
        // Empty input makes Opus run its own loss concealment for one 20 ms frame.
        return _decoder.Decode(ReadOnlySpan<byte>.Empty, pcm, 960, false);
    }

    /// <summary>
    /// What to render for a frame that never arrived, when the frame that did
    /// follows it: the in-band FEC copy that frame carries. It needs the next
    /// frame in hand, which the playout delay already provides.
    /// </summary>
    public int Recover(ReadOnlySpan<byte> next, Span<short> pcm)
    {
        // true decodes the redundant copy of the previous frame carried inside next.
        return _decoder.Decode(next, pcm, 960, true);
    }

    public void Reset() => _decoder.ResetState();
}
